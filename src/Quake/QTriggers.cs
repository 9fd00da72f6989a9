/*
 * Level rules that are not movers: the brush triggers (multiple, once, secret, onlyregistered,
 * teleport, hurt, push, setskill, changelevel), keys, counters and relays. The world touches them
 * while the player's box overlaps, uses them through targetnames, and replays a peer's firings
 * through RemoteTouch in deathmatch.
 */
using System;

namespace QuakeLoader.Quake
{
    /// <summary>What a brush trigger does; Touch is trigger_multiple.</summary>
    public enum TriggerKind { Touch, Once, Secret, OnlyRegistered, Teleport, Hurt, Push, SetSkill, ChangeLevel }

    /// <summary>worldtype values that pick the key models (m_, b_) and key names.</summary>
    public static class QGame
    {
        public const int Metal = 1, Base = 2;
    }

    /// <summary>A brush trigger. Its Kind comes from the classname in Init.</summary>
    public sealed class QTrigger : QThing
    {
        public int Model;
        public Box Bounds;              // absolute
        public TriggerKind Kind;
        public int MaxHealth;           // health keyfield: shot (or hit by a hand) instead of touched

        Vec3 _moveDir;                  // facing / push direction; zero when the angle is unset
        float _wait, _rearm, _next, _activeUntil, _speed, _dmg;
        bool _noTouch;
        string _noise = "";

        public override bool HasNoise => _noise != "";
        public override Box? TouchBox => _noTouch ? (Box?)null : Bounds;

        bool Multi => Kind == TriggerKind.Touch || Kind == TriggerKind.Once || Kind == TriggerKind.Secret;

        public override void Init()
        {
            switch (E.ClassName)
            {
                case "trigger_once": Kind = TriggerKind.Once; break;
                case "trigger_secret": Kind = TriggerKind.Secret; break;
                case "trigger_onlyregistered": Kind = TriggerKind.OnlyRegistered; break;
                case "trigger_teleport": Kind = TriggerKind.Teleport; break;
                case "trigger_hurt": Kind = TriggerKind.Hurt; break;
                case "trigger_push": Kind = TriggerKind.Push; break;
                case "trigger_setskill": Kind = TriggerKind.SetSkill; break;
                case "trigger_changelevel": Kind = TriggerKind.ChangeLevel; break;
                default: Kind = TriggerKind.Touch; break;
            }
            // An angle of 0 (or none) sets no direction.
            if (E.Float("angle", 0f) != 0f) _moveDir = QuakeWorld.MoveDir(E);
            _speed = E.Float("speed", 0f);
            if (_speed == 0) _speed = 1000;
            _dmg = E.Float("dmg", 0f);
            if (_dmg == 0) _dmg = 5;
            if (!Multi) return;

            int sounds = E.Int("sounds", 0);
            _wait = E.Float("wait", 0f);
            if (_wait == 0) _wait = 0.2f;
            if (Kind != TriggerKind.Touch) _wait = -1;  // once and secret fire once
            if (Kind == TriggerKind.Secret)
            {
                W.SecretsTotal++;
                if (string.IsNullOrEmpty(Message)) Message = "You found a secret area!";
                if (sounds == 0) sounds = 1;
            }
            switch (sounds)
            {
                case 1: _noise = "misc/secret.wav"; break;
                case 2: _noise = "misc/talk.wav"; break;
                case 3: _noise = "misc/trigger1.wav"; break;
            }
            MaxHealth = E.Int("health", 0);
            // Flag 1 (no touch) leaves it to be used only.
            _noTouch = MaxHealth > 0 || (E.SpawnFlags & 1) != 0;
        }

        /// <summary>Multiple, once and secret: fires unless it is still waiting to re-arm.</summary>
        void Fire(bool byPlayer)
        {
            if (W.Time < _rearm) return;
            if (Kind == TriggerKind.Secret)
            {
                // Only a player finds a secret.
                if (!byPlayer) return;
                W.SecretsFound++;
            }
            if (_noise != "") W.PlaySound(_noise, Bounds.Center);
            W.ReportFired(this);
            W.UseTargets(this, byPlayer);
            if (_wait > 0) _rearm = W.Time + _wait;
            else W.Remove(this);
        }

        public override void Use(bool byPlayer)
        {
            // A named teleporter works for a moment after it is used.
            if (Kind == TriggerKind.Teleport) _activeUntil = W.Time + 0.2f;
            else if (Multi) Fire(byPlayer);
        }

        public override void Shot()
        {
            if (MaxHealth > 0) Fire(true);
        }

        /// <summary>A peer's firing replayed: no player checks, and nothing for the kinds that
        /// act on the player's own body or level.</summary>
        public void RemoteTouch()
        {
            if (Multi) Fire(true);
            else if (Kind == TriggerKind.OnlyRegistered) Touch();
        }

        public override void Touch()
        {
            switch (Kind)
            {
                case TriggerKind.Touch:
                case TriggerKind.Once:
                case TriggerKind.Secret:
                    // With an angle, only a player facing along it sets it off.
                    if (Vec3.Dot(W.PlayerForward, _moveDir) < 0) return;
                    Fire(true);
                    break;

                case TriggerKind.OnlyRegistered:
                    if (W.Time < _next) return;
                    _next = W.Time + 2;
                    if (W.Registered)
                    {
                        Message = "";
                        W.UseTargets(this, true);
                        W.Remove(this);
                    }
                    else if (!string.IsNullOrEmpty(Message))
                    {
                        W.Say(Message);
                        W.PlaySound("misc/talk.wav", W.PlayerCenter);
                    }
                    break;

                case TriggerKind.Teleport:
                    var d = Destination();
                    if (d == null) return;
                    W.UseTargets(this, true);
                    Move(d, W.PlayerCenter, (org, yaw) => W.Teleport?.Invoke(org - new Vec3(0, 0, 24), yaw));
                    break;

                case TriggerKind.Hurt:
                    if (W.Time < _next) return;
                    _next = W.Time + 1;
                    HurtPlayer(W, _dmg);
                    break;

                case TriggerKind.Push:
                    W.Push?.Invoke(_moveDir * (_speed * 10));
                    if (_next < W.Time)
                    {
                        _next = W.Time + 1.5f;
                        W.PlaySound("ambience/windfly.wav", W.PlayerCenter);
                    }
                    // Flag 1 pushes once.
                    if ((E.SpawnFlags & 1) != 0) W.Remove(this);
                    break;

                case TriggerKind.SetSkill:
                    int skill;
                    int.TryParse(Message, out skill);
                    W.SetSkill?.Invoke(skill);
                    break;

                case TriggerKind.ChangeLevel:
                    // Exits once; flag 1 skips the intermission outside deathmatch.
                    _noTouch = true;
                    W.NoIntermission = (E.SpawnFlags & 1) != 0 && !W.Deathmatch;
                    W.UseTargets(this, true);
                    W.ChangeLevel?.Invoke(E.Get("map"));
                    break;
            }
        }

        /// <summary>The info_teleport_destination, or null while a named teleporter is idle.</summary>
        QThing Destination()
        {
            if (!string.IsNullOrEmpty(TargetName) && W.Time > _activeUntil) return null;
            var d = W.FindFirst(Target);
            return d != null && d.E != null ? d : null;
        }

        /// <summary>Fog and sound at both ends, telefrag at the landing spot, then the move to
        /// the destination's origin (27 up) facing its angle.</summary>
        void Move(QThing d, Vec3 from, Action<Vec3, float> move)
        {
            float yaw = d.E.Float("angle", 0f);
            Vec3 org = d.E.Origin + new Vec3(0, 0, 27);
            double r = yaw * Math.PI / 180.0;
            Fog(from);
            Fog(org + new Vec3((float)Math.Cos(r), (float)Math.Sin(r), 0) * 32);
            W.Telefrag?.Invoke(org);
            move(org, yaw);
        }

        void Fog(Vec3 at)
        {
            W.PlaySound("misc/r_tele" + (W.Random(5) + 1) + ".wav", at);
        }

        /// <summary>Teleport triggers move the live monsters inside them, every tick.</summary>
        public void TeleportMonsters()
        {
            // Flag 1 is for the player only.
            if ((E.SpawnFlags & 1) != 0) return;
            foreach (var m in W.Monsters)
            {
                if (m.Dead || m.Killed || m.Teleported == null || !Bounds.Intersects(m.Abs)) continue;
                var d = Destination();
                if (d == null) return;
                W.UseTargets(this, false);
                Move(d, m.Abs.Center, (org, yaw) =>
                {
                    m.Origin = org;
                    m.Yaw = yaw;
                    m.Teleported(org, yaw);
                });
            }
        }

        /// <summary>Hurts the player unless the pentagram is up (the world's own Damage is private).</summary>
        internal static void HurtPlayer(QuakeWorld w, float dmg)
        {
            if (!w.Inv.Has(QPowerup.Pent, w.Time)) w.Hurt?.Invoke(dmg);
        }
    }

    /// <summary>item_key1 (silver) and item_key2 (gold).</summary>
    public sealed class QKey : QThing
    {
        public int Key;
        public Vec3 Origin;             // the host moves it to the floor

        public override void Init()
        {
            Origin = E.Origin;
        }

        public override Box? TouchBox => new Box(Origin + new Vec3(-16, -16, -24), Origin + new Vec3(16, 16, 32));

        public override void Touch()
        {
            if ((W.Keys & Key) != 0) return;    // already held
            W.Keys |= Key;
            W.Tell("You got the " + QuakeWorld.KeyName(Key, W.WorldType));
            W.PlaySound(W.WorldType == QGame.Metal ? "misc/runekey.wav" : W.WorldType == QGame.Base ? "misc/basekey.wav" : "misc/medkey.wav", W.PlayerCenter);
            W.UseTargets(this, true);
            W.KeyPicked?.Invoke(this);
            W.Remove(this);
        }
    }

    /// <summary>trigger_counter: fires its targets on the count-th use; flag 1 keeps it quiet.</summary>
    public sealed class QCounter : QThing
    {
        int _count;

        public override void Init()
        {
            _count = E.Int("count", 0);
            if (_count == 0) _count = 2;
        }

        public override void Use(bool byPlayer)
        {
            _count--;
            if (_count < 0) return;
            bool say = byPlayer && (E.SpawnFlags & 1) == 0;
            if (_count != 0)
            {
                if (say) W.Say(_count >= 4 ? "There are more to go..." : "Only " + _count + " more to go...");
                return;
            }
            if (say) W.Say("Sequence completed!");
            W.UseTargets(this, byPlayer);
        }
    }

    /// <summary>trigger_relay: passes a use on to its targets.</summary>
    public sealed class QRelay : QThing
    {
        public override void Use(bool byPlayer)
        {
            W.UseTargets(this, byPlayer);
        }
    }
}
