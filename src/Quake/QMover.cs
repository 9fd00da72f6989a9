/*
 * Moves brush entities between positions: CalcMove records a destination and a completion action,
 * and each Tick the world calls Physics, which steps Origin toward that destination at Speed. A
 * step that would enter the player's core box while the player is not riding is refused and sent
 * to Blocked, and on arrival the completion action runs once.
 */
using System;
using System.Collections.Generic;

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

    /// <summary>func_door. Touching doors are linked into one door; the first of them
    /// (Owner) holds its health, name and message.</summary>
    public sealed class QDoor : QMover
    {
        public bool Toggle;
        public int Items;               // key bits needed to open
        public bool DontLink;
        public Vec3 Pos1, Pos2;          // bottom / top
        public Vec3 MoveDir;

        public QDoor Owner;
        public QDoor Enemy;
        public QDoorField Field;

        float _attackFinished;

        string _noise1 = "", _noise2 = "", _noise3 = "", _noise4 = "";

        public override bool HasNoise => true;

        public override void Init()
        {
            base.Init();
            int flags = E.SpawnFlags;
            MoveDir = QuakeWorld.MoveDir(E);

            switch (Sounds)
            {
                case 1: _noise1 = "doors/drclos4.wav"; _noise2 = "doors/doormv1.wav"; break;
                case 2: _noise1 = "doors/hydro2.wav"; _noise2 = "doors/hydro1.wav"; break;
                case 3: _noise1 = "doors/stndr2.wav"; _noise2 = "doors/stndr1.wav"; break;
                case 4: _noise1 = "doors/ddoor2.wav"; _noise2 = "doors/ddoor1.wav"; break;
            }
            // key sounds follow the world type
            var keyTry = W.WorldType == QGame.Metal ? "doors/runetry.wav" : W.WorldType == QGame.Base ? "doors/basetry.wav" : "doors/medtry.wav";
            var keyUse = W.WorldType == QGame.Metal ? "doors/runeuse.wav" : W.WorldType == QGame.Base ? "doors/baseuse.wav" : "doors/meduse.wav";
            _noise3 = keyTry; _noise4 = keyUse;

            // Flag 16 needs the silver key, 8 the gold key, and gold wins if both are set. Flag 32
            // makes a toggle, and 4 stops linking.
            if ((flags & 16) != 0) Items = QuakeWorld.SilverKey;
            if ((flags & 8) != 0) Items = QuakeWorld.GoldKey;
            Toggle = (flags & 32) != 0;
            DontLink = (flags & 4) != 0;

            // Zero counts as unset, so a map cannot ask for a literal 0.
            if (Speed == 0) Speed = 100;
            if (Wait == 0) Wait = 3;
            if (Lip == 0) Lip = 8;

            Pos1 = Origin;
            // The travel is the extent along the direction minus the lip. For example, a 64-tall
            // door moving up with lip 8 travels 56.
            Pos2 = Pos1 + MoveDir * (QuakeWorld.Abs(Vec3.Dot(MoveDir, Size)) - Lip);
            // Flag 1 starts the door open by swapping the two end positions.
            if ((flags & 1) != 0) { Origin = Pos2; Pos2 = Pos1; Pos1 = Origin; }
            State = MoverState.Bottom;

            // With Wait -1, HitTop never closes the door and Blocked does nothing.
            if (Items != 0) Wait = -1; // key doors stay open
        }

        public override bool Shootable => Owner != null && Owner.Health > 0;
        protected override bool HasTouch => true; // touching shows the message and checks keys

        // ---- linking ---------------------------------------------------

        public static void LinkAll(QuakeWorld w)
        {
            var doors = new List<QDoor>();
            foreach (var m in w.Movers) if (m is QDoor d) doors.Add(d);
            // Sorting by entity index makes the first door of each group its owner.
            doors.Sort((a, b) => a.E.Index.CompareTo(b.E.Index)); // spawn order

            for (int i = 0; i < doors.Count; i++)
            {
                var d = doors[i];
                // This door was already taken into an earlier group.
                if (d.Enemy != null) continue;
                // A non-linking door forms a one-door ring that owns itself.
                if (d.DontLink) { d.Owner = d.Enemy = d; continue; }

                var mins = d.Mins; var maxs = d.Maxs;
                var cur = d;
                for (int j = i + 1; ; j++)
                {
                    cur.Owner = d;
                    // Health, name and message from any part move to the owner, and later parts
                    // override earlier ones.
                    if (cur.Health != 0) d.Health = d.MaxHealth = cur.Health;
                    if (!string.IsNullOrEmpty(cur.TargetName)) d.TargetName = cur.TargetName;
                    if (!string.IsNullOrEmpty(cur.Message)) d.Message = cur.Message;

                    // The last part points back to the first, closing the ring that Ring() walks.
                    if (j >= doors.Count) { cur.Enemy = d; break; }
                    var next = doors[j];
                    // Only a door touching the most recently added part joins. Overlap with the
                    // group's union bounds is not enough.
                    if (!new Box(cur.Mins, cur.Maxs).Intersects(new Box(next.Mins, next.Maxs))) continue;
                    if (next.Enemy != null) { w.Note(next + ": cross connected doors"); continue; }
                    cur.Enemy = next;
                    cur = next;
                    mins = new Vec3(Math.Min(mins.X, next.Mins.X), Math.Min(mins.Y, next.Mins.Y), Math.Min(mins.Z, next.Mins.Z));
                    maxs = new Vec3(Math.Max(maxs.X, next.Maxs.X), Math.Max(maxs.Y, next.Maxs.Y), Math.Max(maxs.Z, next.Maxs.Z));
                }

                // doors without health, name or key open from a trigger field around them
                if (d.Health == 0 && string.IsNullOrEmpty(d.TargetName) && d.Items == 0)
                {
                    // The field covers the union of all parts, grown 60 horizontally and 8
                    // vertically. It is added after Init and indexing, so it gets neither.
                    var f = new QDoorField { Door = d, Bounds = new Box(mins, maxs).Grow(60, 60, 8), W = w };
                    d.Field = f;
                    w.Things.Add(f);
                }
            }
        }

        // ---- state machine -----------------------------------------------

        void GoUp(bool byPlayer)
        {
            // A door already rising ignores the call. One at the top only restarts its wait before
            // closing.
            if (State == MoverState.Up) return;
            if (State == MoverState.Top) { SetThink(Wait, GoDown); return; }

            Snd(_noise2);
            State = MoverState.Up;
            CalcMove(Pos2, Speed, HitTop);
            // Targets fire as the door starts opening, not when it arrives.
            W.UseTargets(this, byPlayer);
        }

        void HitTop()
        {
            Snd(_noise1);
            State = MoverState.Top;
            if (Toggle) return;
            if (Wait >= 0) SetThink(Wait, GoDown);
        }

        void GoDown()
        {
            Snd(_noise2);
            // Health is restored on closing, so a shootable door can be shot again.
            if (MaxHealth != 0) Health = MaxHealth;
            State = MoverState.Down;
            CalcMove(Pos1, Speed, () => { Snd(_noise1); State = MoverState.Bottom; });
        }

        /// <summary>Opens every part of the door, or closes an open toggle door.
        /// </summary>
        public void Fire(bool byPlayer)
        {
            if (Items != 0) Snd(_noise4);
            // Clearing the message shows it only until the first opening.
            Message = "";

            if (Toggle && (State == MoverState.Up || State == MoverState.Top))
            {
                foreach (var d in Ring()) d.GoDown();
                return;
            }
            foreach (var d in Ring()) d.GoUp(byPlayer);
        }

        // ---- inputs -------------------------------------------------

        public override void Use(bool byPlayer)
        {
            Message = "";
            if (Owner != null)
            {
                Owner.Message = "";
                Owner.Fire(byPlayer);
            }
        }

        public override void Shot()
        {
            // Any hit on a door with health opens it at once, and its health is reset first.
            if (Owner == null || Owner.Health <= 0) return;
            Owner.Health = Owner.MaxHealth;
            Use(true);
        }

        /// <summary>Player touching the door: shows its message and checks for keys.</summary>
        public override void Touch()
        {
            // The 2 s cooldown lives on the owner, so touching any part starts it for the whole
            // door.
            var o = Owner ?? this;

            if (o._attackFinished > W.Time) return;
            o._attackFinished = W.Time + 2;

            if (!string.IsNullOrEmpty(o.Message))
            {
                W.Say(o.Message);
                W.PlaySound("misc/talk.wav", W.PlayerCenter);
            }

            if (Items == 0) return;

            // The key check uses this part's own key bits.
            if ((Items & W.Keys) != Items)
            {
                W.Say("You need the " + QuakeWorld.KeyName(o.Items != 0 ? o.Items : Items, W.WorldType));
                Snd(_noise3);
                return;
            }

            // The key is consumed, and every part stops needing it, so later touches just open.
            W.Keys &= ~Items;
            foreach (var d in Ring()) d.Items = 0;
            Use(true);
        }

        // ---- blocked (player in the way) ---------------------------------

        protected override void Blocked()
        {
            // Doors with a negative wait are never sent back.
            if (Wait < 0) return;
            // blocked on the way down it reopens, otherwise it goes back down
            if (State == MoverState.Down) GoUp(false);
            else GoDown();
        }

        /// <summary>Door, plus everything reachable through the .enemy links: the whole door.</summary>
        public IEnumerable<QDoor> Ring()
        {
            var start = this;
            var cur = start;
            // The cap of 256 stops a broken Enemy chain from looping forever.
            for (int i = 0; i < 256; i++)
            {
                yield return cur;
                cur = cur.Enemy;
                if (cur == null || cur == start) yield break;
            }
        }
    }

    /// <summary>Where a mover is in its cycle: resting low, rising, resting high, or going back.</summary>
    public enum MoverState { Bottom, Up, Top, Down }

    /// <summary>The trigger box that LinkAll puts around a door without health, name or key:
    /// walking into it opens the whole door.</summary>
    public sealed class QDoorField : QThing
    {
        public QDoor Door;
        public Box Bounds;

        float _attackFinished;

        public override Box? TouchBox => Door.Dead ? (Box?)null : Bounds;

        public override void Touch()
        {
            // One opening per second at most, as the door keeps being touched.
            if (_attackFinished > W.Time) return;
            _attackFinished = W.Time + 1;
            Door.Use(true);
        }
    }

    /// <summary>func_button. Pushed in along its angle by a touch, a use or a shot (when it has
    /// health); fires its targets at the end of the push and comes back after its wait.</summary>
    public sealed class QButton : QMover
    {
        public Vec3 Pos1, Pos2;         // out / pushed in
        /// <summary>True from the end of the push until it starts back: the +a textures show.</summary>
        public bool Pressed;

        string _noise = "";
        bool _byPlayer;

        public override bool HasNoise => true;

        public override void Init()
        {
            base.Init();
            switch (Sounds)
            {
                case 0: _noise = "buttons/airbut1.wav"; break;
                case 1: _noise = "buttons/switch21.wav"; break;
                case 2: _noise = "buttons/switch02.wav"; break;
                case 3: _noise = "buttons/switch04.wav"; break;
            }
            if (Speed == 0) Speed = 40;
            if (Wait == 0) Wait = 1;
            if (Lip == 0) Lip = 4;
            var dir = QuakeWorld.MoveDir(E);
            Pos1 = Origin;
            Pos2 = Pos1 + dir * (QuakeWorld.Abs(Vec3.Dot(dir, Size)) - Lip);
            State = MoverState.Bottom;
        }

        // A button with health is shot (or hit by a hand), one without is touched.
        public override bool Shootable => MaxHealth > 0;
        protected override bool HasTouch => MaxHealth == 0;

        void Fire(bool byPlayer)
        {
            if (State == MoverState.Up || State == MoverState.Top) return;
            _byPlayer = byPlayer;
            Snd(_noise);
            State = MoverState.Up;
            CalcMove(Pos2, Speed, HitTop);
        }

        void HitTop()
        {
            State = MoverState.Top;
            Pressed = true;
            // Wait -1 keeps it pressed for good.
            if (Wait >= 0) SetThink(Wait, Return);
            W.UseTargets(this, _byPlayer);
        }

        void Return()
        {
            State = MoverState.Down;
            Pressed = false;
            CalcMove(Pos1, Speed, () => State = MoverState.Bottom);
        }

        public override void Use(bool byPlayer) => Fire(byPlayer);
        public override void Touch() => Fire(true);
        public override void Shot() { if (MaxHealth > 0) Fire(true); }
    }

    /// <summary>func_plat. Rests low and rises when the player steps into its inner trigger;
    /// waits at the top and comes back down. One with a targetname starts high until used.</summary>
    public sealed class QPlat : QMover
    {
        public Vec3 Pos1, Pos2;         // top / bottom

        Box _trigger;
        string _noise = "", _noise1 = "";

        public override void Init()
        {
            base.Init();
            if (Sounds == 0) Sounds = 2;
            if (Sounds == 1) { _noise = "plats/plat1.wav"; _noise1 = "plats/plat2.wav"; }
            if (Sounds == 2) { _noise = "plats/medplat1.wav"; _noise1 = "plats/medplat2.wav"; }
            if (Speed == 0) Speed = 150;

            // Travel is the height keyfield, or the plat's own height less 8.
            float height = E.Float("height", 0f);
            Pos1 = Pos2 = Origin;
            Pos2.Z = Origin.Z - (height != 0 ? height : Size.Z - 8);

            // The inner trigger: 25 in from the sides, from 8 above the top down over the travel
            // (just 8 high with flag 1); thin plats get a 1-unit strip through the middle.
            var min = Mins + Origin + new Vec3(25, 25, 0);
            var max = Maxs + Origin - new Vec3(25, 25, -8);
            min.Z = max.Z - (Pos1.Z - Pos2.Z + 8);
            if ((E.SpawnFlags & 1) != 0) max.Z = min.Z + 8;
            if (Size.X <= 50) { min.X = Origin.X + (Mins.X + Maxs.X) / 2; max.X = min.X + 1; }
            if (Size.Y <= 50) { min.Y = Origin.Y + (Mins.Y + Maxs.Y) / 2; max.Y = min.Y + 1; }
            _trigger = new Box(min, max);

            if (string.IsNullOrEmpty(TargetName))
            {
                Origin = Pos2;
                State = MoverState.Bottom;
            }
            else State = MoverState.Up;     // high, waiting for its use
        }

        public override Box? TouchBox => _trigger;

        void GoUp()
        {
            Snd(_noise);
            State = MoverState.Up;
            CalcMove(Pos1, Speed, () => { Snd(_noise1); State = MoverState.Top; SetThink(3, GoDown); });
        }

        void GoDown()
        {
            Snd(_noise);
            State = MoverState.Down;
            CalcMove(Pos2, Speed, () => { Snd(_noise1); State = MoverState.Bottom; });
        }

        public override void Touch()
        {
            // Standing on it at the top keeps putting off the trip down.
            if (State == MoverState.Bottom) GoUp();
            else if (State == MoverState.Top) SetThink(1, GoDown);
        }

        public override void Use(bool byPlayer)
        {
            if (Think != null || Moving || State == MoverState.Bottom) return;
            GoDown();
        }

        protected override void Blocked()
        {
            // Crushes for 1 and turns back.
            QTrigger.HurtPlayer(W, 1);
            if (State == MoverState.Up) GoDown();
            else if (State == MoverState.Down) GoUp();
        }
    }

    /// <summary>func_train. Follows its chain of path_corners (its mins corner on each), pausing
    /// for each corner's wait; one with a targetname waits at the first corner until used.</summary>
    public sealed class QTrain : QMover
    {
        int _dmg;
        bool _waiting;
        float _attackFinished;
        string _noise = "", _noise1 = "";

        public override void Init()
        {
            base.Init();
            if (Speed == 0) Speed = 100;
            _dmg = E.Int("dmg", 0);
            if (_dmg == 0) _dmg = 2;
            if (Sounds == 1) { _noise = "plats/train2.wav"; _noise1 = "plats/train1.wav"; }
            // The corners are looked up once every name is indexed.
            SetThink(0, FindStart);
        }

        QThing Corner()
        {
            var c = W.FindFirst(Target);
            if (c == null || c.E == null) { W.Note(this + ": train can't find path_corner " + Target); return null; }
            // The train's target walks along the chain.
            Target = c.Target;
            return c;
        }

        void FindStart()
        {
            var c = Corner();
            if (c == null) return;
            Origin = c.E.Origin - Mins;
            if (string.IsNullOrEmpty(TargetName)) SetThink(0.1f, Next);
            else _waiting = true;
        }

        void Next()
        {
            var c = Corner();
            if (c == null) return;
            Wait = c.E.Float("wait", 0f);
            Snd(_noise1);
            CalcMove(c.E.Origin - Mins, Speed, Arrived);
        }

        void Arrived()
        {
            if (Wait == 0) { SetThink(0.1f, Next); return; }
            Snd(_noise);
            // A corner with wait -1 stops the train for good.
            if (Wait > 0) SetThink(Wait, Next);
        }

        public override void Use(bool byPlayer)
        {
            if (!_waiting) return;
            _waiting = false;
            Next();
        }

        protected override void Blocked()
        {
            if (W.Time < _attackFinished) return;
            _attackFinished = W.Time + 0.5f;
            QTrigger.HurtPlayer(W, _dmg);
        }
    }

    /// <summary>func_door_secret. Opens in two steps, sideways (or down) and then back along its
    /// angle, and returns the same way after its wait unless flag 1 keeps it open. Shot open
    /// when it has no targetname or flag 16.</summary>
    public sealed class QSecretDoor : QMover
    {
        Vec3 _oldOrigin, _dest1, _dest2;
        int _dmg;
        bool _shootable, _busy;
        float _attackFinished;
        string _noise1 = "", _noise2 = "", _noise3 = "";

        public override void Init()
        {
            base.Init();
            if (Sounds == 0) Sounds = 3;
            switch (Sounds)
            {
                case 1: _noise1 = "doors/latch2.wav"; _noise2 = "doors/winch2.wav"; _noise3 = "doors/drclos4.wav"; break;
                case 2: _noise1 = "doors/airdoor2.wav"; _noise2 = "doors/airdoor1.wav"; _noise3 = "doors/airdoor2.wav"; break;
                case 3: _noise1 = "doors/basesec2.wav"; _noise2 = "doors/basesec1.wav"; _noise3 = "doors/basesec2.wav"; break;
            }
            _dmg = E.Int("dmg", 0);
            if (_dmg == 0) _dmg = 2;
            Speed = 50;
            if (Wait == 0) Wait = 5;
            _shootable = string.IsNullOrEmpty(TargetName) || (E.SpawnFlags & 16) != 0;
            _oldOrigin = Origin;
        }

        public override bool Shootable => _shootable && !_busy;
        protected override bool HasTouch => true;

        public override void Use(bool byPlayer)
        {
            // Ignored until it is back in place.
            if (_busy) return;
            _busy = true;
            Message = "";
            W.UseTargets(this, byPlayer);
            Snd(_noise1);

            int flags = E.SpawnFlags;
            double yaw = E.Float("angle", 0f) * Math.PI / 180.0;
            var fwd = new Vec3((float)Math.Cos(yaw), (float)Math.Sin(yaw), 0);
            var right = new Vec3((float)Math.Sin(yaw), -(float)Math.Cos(yaw), 0);
            bool down = (flags & 4) != 0;
            float width = E.Float("t_width", 0f), length = E.Float("t_length", 0f);
            if (width == 0) width = down ? QuakeWorld.Abs(Size.Z) : QuakeWorld.Abs(Vec3.Dot(right, Size));
            if (length == 0) length = QuakeWorld.Abs(Vec3.Dot(fwd, Size));
            // Flag 4 moves down first, flag 2 to the left; then it slides back along its angle.
            _dest1 = down ? Origin - new Vec3(0, 0, width) : Origin + right * ((flags & 2) != 0 ? -width : width);
            _dest2 = _dest1 + fwd * length;

            Snd(_noise2);
            CalcMove(_dest1, Speed, () => Pause(_dest2, Opened));
        }

        /// <summary>Stops a second between the two steps.</summary>
        void Pause(Vec3 next, Action done)
        {
            Snd(_noise3);
            SetThink(1, () => { Snd(_noise2); CalcMove(next, Speed, done); });
        }

        void Opened()
        {
            Snd(_noise3);
            if ((E.SpawnFlags & 1) == 0) SetThink(Wait, () =>
            {
                Snd(_noise2);
                CalcMove(_dest1, Speed, () => Pause(_oldOrigin, () => { Snd(_noise3); _busy = false; }));
            });
        }

        public override void Shot()
        {
            if (Shootable) Use(true);
        }

        public override void Touch()
        {
            if (_attackFinished > W.Time) return;
            _attackFinished = W.Time + 2;
            if (!string.IsNullOrEmpty(Message))
            {
                W.Say(Message);
                W.PlaySound("misc/talk.wav", W.PlayerCenter);
            }
        }

        protected override void Blocked()
        {
            if (W.Time < _attackFinished) return;
            _attackFinished = W.Time + 0.5f;
            QTrigger.HurtPlayer(W, _dmg);
        }
    }
}
