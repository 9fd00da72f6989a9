/*
 * Moves brush entities between positions: CalcMove records a destination and a completion action,
 * and each Tick the world calls Physics, which steps Origin toward that destination at Speed. A
 * step that would enter the player's core box while the player is not riding is refused and sent
 * to Blocked, and on arrival the completion action runs once.
 */
using System;

namespace QuakeLoader.Quake
{
    /// <summary>
    /// A brush entity that moves between resting positions, driven by CalcMove/Physics.
    /// Subclasses decide what happens at the ends of a move and who may start it.
    /// </summary>
    public abstract class QMover : QThing
    {
        public int Model;           // brush model index
        public Vec3 Mins;
        public Vec3 Maxs;
        public int Sounds;          // 0 = silent
        public float Speed;         // speed keyfield; 0 falls back to 100
        public float Wait;          // reopen delay
        public float Lip;           // lip keyfield
        public int Health;          // >0 means shoot the mover open instead of touching it
        public int MaxHealth;       // health as spawned
        public Vec3 Origin;         // current offset from Mins/Maxs-local geometry

        /// <summary>
        /// Example: Mins (0,0,0), Maxs (64,8,128) and Origin (10,0,0) give a box from (10,0,0) to
        /// (74,8,128).
        /// </summary>
        public Box Abs { get { return new Box(Mins + Origin, Maxs + Origin); } }
        public Vec3 Size { get { return Maxs - Mins; } }
        public Vec3 SoundPos { get { return Abs.Center; } }

        public bool Moving { get { return _moving; } }

        public virtual bool Shootable { get { return Health > 0; } }

        public MoverState State = MoverState.Bottom;

        public override void Init()
        {
            // Needs E, which Create sets before calling Init.
            Origin = E.Origin;
            Sounds = E.Int("sounds", 0);
            Speed = E.Float("speed", 0f);
            Wait = E.Float("wait", 0f);
            Lip = E.Float("lip", 0f);
            Health = MaxHealth = E.Int("health", 0);
        }

        private Vec3 _dest;
        private bool _moving;
        private Action _done;

        /// <summary>CalcMove: start moving toward dest at speed; call done once it arrives.</summary>
        public void CalcMove(Vec3 dest, float speed, Action done)
        {
            // Replaces any move in progress; that move's completion action is dropped.
            _dest = dest;
            _done = done;
            _moving = true;
            if (speed <= 0f) speed = 100f; // QC's own fallback
            Speed = speed;
        }

        /// <summary>
        /// Steps toward the destination. A step that would run into the player (who is not
        /// riding the mover) is refused and reported through Blocked.
        /// </summary>
        public void Physics(float dt)
        {
            if (!_moving)
            {
                return;
            }
            Vec3 delta = _dest - Origin;
            float dist = (float)Math.Sqrt(Vec3.Dot(delta, delta));
            // At speed 100 and dt 0.02 the step is 2 units; with 2 or less remaining the mover
            // snaps to the destination.
            float step = Speed * dt;
            Vec3 next = dist <= step ? _dest : Origin + delta * (step / dist);
            Box moved = Abs.Moved(next - Origin);
            // The riding test uses the box before the step.
            if (W.PlayerPresent && moved.Intersects(W.PlayerCore) && !W.PlayerRides(Abs))
            {
                // The mover stays put and keeps moving, so it retries and calls Blocked again each
                // tick.
                Blocked();
                return;
            }
            Origin = next;
            if (dist <= step)
            {
                _moving = false;
                // The action is cleared before it runs, so it may start a new CalcMove.
                Action done = _done;
                _done = null;
                done?.Invoke();
            }
        }

        protected virtual void Blocked()
        {
        }

        /// <summary>A hand reaching into the mover: shoots it if it is shootable, touches it otherwise.</summary>
        public virtual void HandTouch()
        {
            if (Shootable)
            {
                Shot();
                return;
            }
            Touch();
        }

        public override Box? TouchBox
        {
            // Only movers with HasTouch are touchable, through their box grown by 1 unit.
            get { return HasTouch ? Abs.Grow(1, 1, 1) : (Box?)null; }
        }

        protected virtual bool HasTouch { get { return false; } }

        protected void Snd(string s)
        {
            W.PlaySound(s, SoundPos);
        }
    }
}
