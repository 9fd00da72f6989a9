/*
 * Builds and runs the live state of one map. Create turns each entity into a typed object, files
 * it in the typed lists, initialises it, indexes it by targetname and links doors. Tick then
 * advances Time and works in a fixed order: dropped backpacks, due delayed firings, mover physics,
 * monster teleports, thinks and the inventory timer. After that come the player-dependent steps:
 * water, touch and hand tests. The host supplies the player box and feet height and plugs in the
 * Action callbacks, each of which is skipped when null. Things fire one another by name through
 * UseTargets and FireTargets.
 */
using System;
using System.Collections.Generic;

namespace QuakeLoader.Quake
{
    /// <summary>
    /// Simulation state for one loaded Quake map. Spawns QThing instances from
    /// the map's entities and ticks them once a frame.
    /// </summary>
    public sealed class QuakeWorld
    {
        public QuakeWorld()
        {
            // Seeded with the fixed value 1, so Random gives the same sequence on every run and
            // the drown and burn sound picks repeat identically.
            _rng = new Random(1);
        }
        /// <summary>
        /// Seconds accumulated by Tick; delays, thinks, air supply and damage timers are all
        /// absolute times compared against it.
        /// </summary>
        public float Time;

        /// <summary>0 = medieval (gold/silver key), 1 = metal (runes), 2 = base (keycards).</summary>
        public int WorldType;

        /// <summary>Held keys as bit flags (SilverKey, GoldKey).</summary>
        public int Keys;

        /// <summary>
        /// Bit values for Keys; KeyName treats any value other than GoldKey as silver.
        /// </summary>
        public const int SilverKey = 1;
        public const int GoldKey = 2;

        public int SecretsFound;
        public int SecretsTotal;
        /// <summary>
        /// Counted in Create from the classname prefix, not the spawned type; MonstersWithTargets
        /// adds only those with a target or killtarget.
        /// </summary>
        public int TotalMonsters;
        public int MonstersWithTargets;
        public BspFile Bsp;

        public bool WeaponsByGrab;
        public int MonstersKilled;

        public bool Registered = true;

        /// <summary>True once the player has been set up; movers then also check for them under their base.</summary>

        public bool PlayerPresent;
        /// <summary>
        /// The player's box, fed by the host. Tick reads it only after PlayerPresent is set, but
        /// PlayerCenter reads it regardless.
        /// </summary>
        public Box Player;
        /// <summary>
        /// Kept separately from Player.Min.Z; the water probe starts at feet + 1 and PlayerCore at
        /// feet + 2.
        /// </summary>
        public float PlayerFeetZ;
        public Quake.QuakePlayer Inv = new Quake.QuakePlayer();
        public bool MonsterTargetsOnApproach = true;
        public Vec3 PlayerForward = new Vec3(1, 0, 0);
        /// <summary>
        /// Points tested each tick against movers and shootable triggers, both grown by 2 units.
        /// </summary>
        public readonly List<Vec3> Hands = new List<Vec3>();
        /// <summary>
        /// Host callbacks; every call site checks for null first, so any of them may be left unset.
        /// </summary>
        public Action<string, Vec3> Sound;
        public Action<string> Message;
        public Action<Vec3, float> Teleport;
        public Action<string> ChangeLevel;

        public bool NoIntermission;
        public Action<int> SetSkill;
        public Action<float> Hurt;
        public Action<Vec3> Push;
        public Action<QThing> Removed;
        public Action<QKey> KeyPicked;
        public Action<string> Notify;
        public Action<QItem> ItemTaken;
        public Action<string> Log;
        public Action<QItem> ItemDropped;          // a backpack appeared

        public Action<Vec3> Telefrag;

        /// <summary>
        /// Every spawned object. The lists below are typed views of it filled by Create, and one
        /// thing can sit in several. Remove only sets Dead, so the lists keep dead entries and
        /// every loop skips them.
        /// </summary>
        public readonly List<QThing> Things = new List<QThing>();
        public readonly List<QMover> Movers = new List<QMover>();
        public readonly List<QTrigger> Triggers = new List<QTrigger>();
        public readonly List<QKey> KeyItems = new List<QKey>();
        public readonly List<QItem> Items = new List<QItem>();
        public readonly List<QMonster> Monsters = new List<QMonster>();

        // ---- skill visibility (original spawn table filter) -------------------

        /// <summary>Drops every entity except worldspawn whose not-in-skill flag
        /// (256 easy, 512 normal, 1024 hard) is set for this skill, and every
        /// func_episodegate.</summary>
        public static List<Entity> FilterSkill(List<Entity> ents, int skill)
        {
            // Skill 0 or below tests 256, skill 1 tests 512, anything higher tests 1024. For
            // example, spawnflags 1536 drops the entity on skill 2 but keeps it on skill 0.
            int bit = skill <= 0 ? 256 : skill == 1 ? 512 : 1024;
            var keep = new List<Entity>();
            foreach (var e in ents)
            {
                // worldspawn survives whatever its flags are.
                if (e.ClassName != "worldspawn" && (e.SpawnFlags & bit) != 0) continue;

                if (e.ClassName == "func_episodegate") continue;
                keep.Add(e);
            }
            return keep;
        }

        // ---- setup ------------------------------------------------------------

        readonly Dictionary<string, List<QThing>> _byName = new Dictionary<string, List<QThing>>();
        /// <summary>
        /// Firings queued by UseTargets when the source has a delay, drained by Tick.
        /// </summary>
        readonly List<Delayed> _delayed = new List<Delayed>();

        /// <summary>
        /// Copies the source's fields at queue time, so later changes to the source don't alter a
        /// queued firing.
        /// </summary>
        sealed class Delayed
        {
            public float At;
            public string Target, KillTarget, Message;
            public bool ByPlayer;
        }

        /// <summary>
        /// WorldType is read before any spawning, so it is already set when Init runs. If there are
        /// several worldspawn entities, the last one wins.
        /// </summary>
        public static QuakeWorld Create(BspFile bsp, List<Entity> ents)
        {
            var w = new QuakeWorld { Bsp = bsp };
            foreach (var e in ents)
                if (e.ClassName == "worldspawn") w.WorldType = e.Int("worldtype", 0);

            foreach (var e in ents)
            {
                var t = w.Spawn(bsp, e);
                // Spawn returns null for brush classes without a usable model; those entities get
                // no object at all.
                if (t == null) continue;
                t.W = w; t.E = e;
                t.TargetName = e.Get("targetname");
                t.Target = e.Get("target");
                t.KillTarget = e.Get("killtarget");
                t.Message = e.Get("message");
                t.Delay = e.Float("delay", 0);
                w.Things.Add(t);
                if (t is QMover mv) w.Movers.Add(mv);
                if (t is QTrigger tr) w.Triggers.Add(tr);
                if (t is QKey k) w.KeyItems.Add(k);
                if (t is QItem it) w.Items.Add(it);
                if (t is QMonster mo) w.Monsters.Add(mo);
                if (e.ClassName.StartsWith("monster_")) { w.TotalMonsters++; if (!string.IsNullOrEmpty(t.Target) || !string.IsNullOrEmpty(t.KillTarget)) w.MonstersWithTargets++; }
            }
            // Init runs over a snapshot, so anything added to Things during Init is not
            // initialised here. _byName is still empty at this point, so Find returns empty lists
            // during Init.
            foreach (var t in w.Things.ToArray()) t.Init();
            // Indexing reads TargetName after Init has run.
            foreach (var t in w.Things) w.Index(t);
            // Door linking runs last, when all things are initialised and findable by name.
            QDoor.LinkAll(w);
            return w;
        }

        QThing Spawn(BspFile bsp, Entity e)
        {
            int model = e.BrushModel;
            // Model 0 and out-of-range indices count as no brush; mins and maxs then stay zero.
            bool brush = model > 0 && model < bsp.Models.Length;
            Vec3 mins = brush ? bsp.Models[model].Mins : new Vec3();
            Vec3 maxs = brush ? bsp.Models[model].Maxs : new Vec3();

            switch (e.ClassName)
            {
                case "func_door": return brush ? new QDoor { Model = model, Mins = mins, Maxs = maxs } : null;
                case "func_door_secret": return brush ? new QSecretDoor { Model = model, Mins = mins, Maxs = maxs } : null;
                case "func_plat": return brush ? new QPlat { Model = model, Mins = mins, Maxs = maxs } : null;
                case "func_button": return brush ? new QButton { Model = model, Mins = mins, Maxs = maxs } : null;
                case "func_train": return brush ? new QTrain { Model = model, Mins = mins, Maxs = maxs } : null;

                case "trigger_multiple":
                case "trigger_teleport":
                case "trigger_setskill":
                case "trigger_once":
                case "trigger_hurt":
                case "trigger_push":
                case "trigger_secret":
                case "trigger_changelevel":
                case "trigger_onlyregistered":
                    // Trigger bounds are stored as absolute coordinates (model bounds plus entity
                    // origin), while movers recompute Abs from Origin each time.
                    return brush ? new QTrigger { Model = model, Bounds = new Box(mins + e.Origin, maxs + e.Origin) } : null;
                // Counters, relays, keys and lightning need no brush model.
                case "trigger_counter": return new QCounter();
                case "trigger_relay": return new QRelay();

                case "item_key1": return new QKey { Key = 1 };
                case "item_key2": return new QKey { Key = 2 };

                case "event_lightning": return new QEventLightning();

                default:
                    // Anything unrecognised still becomes a plain QThing, so it can be found and
                    // used by name.
                    if (e.ClassName.StartsWith("monster_")) return new QMonster();
                    var def = ItemDef.For(e);
                    return def != null ? new QItem { Def = def } : new QThing();
            }
        }

        void Index(QThing t)
        {
            // Nameless things are not indexed. A name can map to several things, in spawn order.
            if (string.IsNullOrEmpty(t.TargetName)) return;
            if (!_byName.TryGetValue(t.TargetName, out var list)) _byName[t.TargetName] = list = new List<QThing>();
            list.Add(t);
        }

        public List<QThing> Find(string targetName)
        {
            // Returns the indexed list itself when found, otherwise a fresh empty list, so callers
            // should snapshot it before acting on it, as FireTargets does.
            return !string.IsNullOrEmpty(targetName) && _byName.TryGetValue(targetName, out var l) ? l : new List<QThing>();
        }

        public QThing FindFirst(string targetName)
        {
            var l = Find(targetName);
            return l.Count > 0 ? l[0] : null;
        }

        // ---- ticking ----------------------------------------------------------

        public void Tick(float dt)
        {
            Time += dt;
            // Backpacks from DropBackpack join Things and Items only here, at the start of the
            // next tick, so no list grows while it is being iterated.
            if (_added.Count > 0) { foreach (var it in _added) { Things.Add(it); Items.Add(it); } _added.Clear(); }

            // Iterating backwards keeps RemoveAt from skipping entries. Firings queued by
            // FireTargets land at the end and carry a positive delay, so they are not due in this
            // pass.
            for (int i = _delayed.Count - 1; i >= 0; i--)
            {
                var d = _delayed[i];
                if (Time < d.At) continue;
                _delayed.RemoveAt(i);
                // src is null here, so the talk sound is not suppressed by HasNoise for delayed
                // messages.
                FireTargets(d.Target, d.KillTarget, d.Message, d.ByPlayer, null);
            }
            // Movers advance before thinks run, so a think sees this tick's positions.
            foreach (var m in Movers) if (!m.Dead) m.Physics(dt);
            foreach (var t in Triggers) if (!t.Dead && t.Kind == TriggerKind.Teleport) t.TeleportMonsters();

            foreach (var t in Things) if (!t.Dead) t.RunThink();

            string snd;
            // A non-null result is shown through Tell, and its sound is played at the player's
            // center.
            var old = Inv.Tick(Time, out snd);
            if (old != null) { Tell(old); PlaySound(snd, PlayerCenter); }

            // Everything below needs the player's box.
            if (!PlayerPresent) return;

            WaterMove();

            foreach (var t in Things)
            {
                if (t.Dead) continue;
                var tb = t.TouchBox;
                // Only things that expose a TouchBox take part, and Touch fires on every tick the
                // boxes overlap.
                if (tb != null && Player.Intersects(tb.Value)) t.Touch();
            }
            if (Hands.Count > 0)
            {
                foreach (var m in Movers)
                {
                    if (m.Dead) continue;
                    var big = m.Abs.Grow(2, 2, 2);
                    foreach (var p in Hands) if (big.Contains(p)) { m.HandTouch(); break; }
                }
                foreach (var t in Triggers)
                {
                    // Only triggers with MaxHealth above zero can be shot by a hand.
                    if (t.Dead || t.MaxHealth <= 0) continue;
                    foreach (var p in Hands) { var b = t.Bounds.Grow(2, 2, 2); if (b.Contains(p)) { t.Shot(); break; } }
                }
            }
        }

        public bool PickUp(QItem it)
        {
            if (it == null || it.Dead) return false;
            // A null message means the item was refused; the item then stays in the world
            // untouched.
            var msg = it.Def.Apply(Inv, Time);
            if (msg == null) return false;
            // Sigils go through Say, everything else through Tell.
            if (it.Def.Kind == QItemKind.Sigil) Say(msg); else Tell(msg);
            PlaySound(it.Def.Sound, PlayerPresent ? PlayerCenter : it.Origin);
            // Counts as player-activated, so the item's message prints and its delay, if any,
            // applies.
            UseTargets(it, true);
            if (ItemTaken != null) ItemTaken(it);
            Remove(it);
            return true;
        }

        /// <summary>
        /// Backpacks waiting to be merged into Things and Items by the next Tick.
        /// </summary>
        readonly List<QItem> _added = new List<QItem>();

        public QItem DropBackpack(Vec3 origin, QAmmo ammo, int amount)
        {
            // A zero or negative amount creates nothing and returns null.
            if (amount <= 0) return null;
            // W is set here because Create never handles this item; it is also never Init'd or
            // indexed by name.
            var it = new QItem { W = this, Def = ItemDef.Backpack(ammo, amount), Origin = origin };
            _added.Add(it);
            if (ItemDropped != null) ItemDropped(it);
            return it;
        }

        /// <summary>
        /// Empty or null messages are dropped.
        /// </summary>
        public void Tell(string msg) { if (Notify != null && !string.IsNullOrEmpty(msg)) Notify(msg); }

        // ---- water ----------------------------------------------------------

        public int WaterLevel;
        public int WaterType = -1; // empty

        /// <summary>
        /// Probes contents at three heights. With feet at 0 and Player.Max.Z at 56, the probes sit
        /// at 1, 24.5 and 48. If the low probe is solid (-2), it climbs 6 units up to three times,
        /// reaching 19 at most, and the mid probe shifts with it. A liquid at one level is needed
        /// before the next level is tested.
        /// </summary>
        void WaterMove()
        {
            if (Bsp == null) return;

            var c = Player.Center;
            float eyeZ = PlayerFeetZ + 1;
            float top = Player.Max.Z - 8;

            int cont = Bsp.PointContents(new Vec3(c.X, c.Y, eyeZ));
            // Nudge up out of a solid.
            for (int i = 0; i < 3 && cont == -2; i++)
            {
                eyeZ += 6;
                cont = Bsp.PointContents(new Vec3(c.X, c.Y, eyeZ));
            }

            // liquids: -3 water, -4 slime, -5 lava
            WaterLevel = 0;
            WaterType = cont;
            if (cont <= -3 && cont >= -5)
            {
                WaterLevel = 1;
                cont = Bsp.PointContents(new Vec3(c.X, c.Y, (eyeZ + top) * 0.5f));
                if (cont <= -3 && cont >= -5)
                {
                    WaterLevel = 2;
                    cont = Bsp.PointContents(new Vec3(c.X, c.Y, top));
                    if (cont <= -3 && cont >= -5) WaterLevel = 3;
                }
            }

            bool suit = Inv.Has(QPowerup.Suit, Time);
            // The suit keeps the air supply topped up at 12 seconds.
            if (suit) _airFinished = Time + 12;

            // Breathing: gasps on surfacing, drowning damage once the air runs out.
            if (WaterLevel != 3)
            {
                // Gasp2 if the air had already run out, gasp1 if less than 9 of the 12 seconds
                // were left; air then refills.
                if (_airFinished < Time) PlaySound("player/gasp2.wav", c);
                else if (_airFinished < Time + 9) PlaySound("player/gasp1.wav", c);
                _airFinished = Time + 12;
                _drownDmg = 2;
            }
            else if (_airFinished < Time && _painFinished < Time)
            {
                // Damage starts at 4 and climbs by 2 each second (4, 6 … 14); 16 wraps to 10, so
                // it then cycles 10, 12, 14.
                _drownDmg += 2;
                if (_drownDmg > 15) _drownDmg = 10;
                Damage(_drownDmg, Random(2) == 0 ? "player/drown1.wav" : "player/drown2.wav");
                _painFinished = Time + 1;
            }

            if (WaterLevel == 0)
            {
                // Waiting 0.3 s after the last wet tick keeps the exit sound from repeating when
                // the probe flickers at a surface.
                if (_inWater && Time - _lastWet > 0.3f)
                {
                    PlaySound("misc/outwater.wav", c);
                    _inWater = false;
                }
                return;
            }
            _lastWet = Time;

            // Contact damage. Slime is every 1s and the suit blocks it.
            if (WaterType == -5)
            {
                // Lava hits for 10 per water level, so level 2 gives 20 per hit, every 0.2 s, or
                // every 1 s with the suit.
                if (_dmgTime < Time)
                {
                    _dmgTime = Time + (suit ? 1 : 0.2f);
                    Damage(10f * WaterLevel, Random(2) == 0 ? "player/lburn1.wav" : "player/lburn2.wav");
                }
            }
            else if (WaterType == -4 && !suit && _dmgTime < Time)
            {
                _dmgTime = Time + 1;
                Damage(4f * WaterLevel, Random(2) == 0 ? "player/lburn1.wav" : "player/lburn2.wav");
            }

            if (!_inWater)
            {
                // The entry sound is picked by liquid type.
                PlaySound(WaterType == -5 ? "player/inlava.wav"
                    : WaterType == -4 ? "player/slimbrn2.wav" : "player/inh2o.wav", c);
                _inWater = true;
                // Clearing the timer lets the next contact-damage check pass at once.
                _dmgTime = 0;
            }
        }

        float _dmgTime;
        /// <summary>
        /// Air starts at 12, so at Time 0 the player has 12 seconds of breath.
        /// </summary>
        float _airFinished = 12, _painFinished, _drownDmg = 2, _lastWet = -1;
        bool _inWater;

        void Damage(float pts, string sound)
        {
            // The pentagram blocks the sound as well as the damage.
            if (Inv.Has(QPowerup.Pent, Time)) return; // pentagram immunity
            PlaySound(sound, PlayerCenter);
            if (Hurt != null) Hurt(pts);
        }

        // ---- trigger firing ---------------------------------------------------

        public void Shoot(QThing t) { if (t != null && !t.Dead) t.Shot(); }

        /// <summary>
        /// The UseTargets and FireTargets pair is how every entity fires others by name.
        /// </summary>
        public void UseTargets(QThing src, bool byPlayer)
        {
            // a delay queues the firing for Tick
            if (src.Delay > 0)
            {
                // A positive delay copies the fields into the queue; src itself is not kept.
                _delayed.Add(new Delayed { At = Time + src.Delay, Target = src.Target, KillTarget = src.KillTarget, Message = src.Message, ByPlayer = byPlayer });
                return;
            }
            FireTargets(src.Target, src.KillTarget, src.Message, byPlayer, src);
        }

        /// <summary>
        /// The message prints first. A killtarget then takes precedence, and when one is set the
        /// target is not used at all.
        /// </summary>
        void FireTargets(string target, string killTarget, string message, bool byPlayer, QThing src)
        {
            // original prints the message only when the player is the activator
            if (byPlayer && !string.IsNullOrEmpty(message))
            {
                Say(message);
                // things with their own noise skip the talk sound
                if (src == null || !src.HasNoise) PlaySound("misc/talk.wav", PlayerCenter);
            }
            if (!string.IsNullOrEmpty(killTarget))
            {
                // Snapshot of the indexed list before removing.
                foreach (var t in Find(killTarget).ToArray()) Remove(t);
                return;
            }
            if (string.IsNullOrEmpty(target)) return;
            // snapshot, so a Use() that changes the list can't break the loop
            foreach (var t in Find(target).ToArray()) if (!t.Dead) t.Use(byPlayer);
        }

        public void Remove(QThing t)
        {
            // Repeat calls do nothing, so Removed fires once per thing; the thing stays in every
            // list, marked Dead.
            if (t.Dead) return;
            t.Dead = true;
            if (Removed != null) Removed(t);
        }

        // ---- misc -------------------------------------------------------------

        public void Say(string msg) { if (Message != null && !string.IsNullOrEmpty(msg)) Message(msg.Replace("\\n", "\n")); }

        public void PlaySound(string sample, Vec3 at)
        {
            // Null or empty samples are ignored.
            if (Sound != null && !string.IsNullOrEmpty(sample)) Sound(sample, at);
        }

        public void Note(string s) { if (Log != null) Log(s); }

        public Vec3 PlayerCenter => Player.Center;

        readonly Random _rng;

        /// <summary>
        /// Returns 0 to n - 1 from the fixed-seed generator.
        /// </summary>
        public int Random(int n) { return _rng.Next(n); }

        /// <summary>True if the player stands on this mover's top surface.</summary>
        public bool PlayerRides(Box b)
        {
            // Feet must lie from 24 below to 12 above the box top, with strict horizontal overlap.
            // With a top at 64, feet between 40 and 76 count as riding.
            return PlayerPresent
                && PlayerFeetZ >= b.Max.Z - 24 && PlayerFeetZ <= b.Max.Z + 12
                && Player.Min.X < b.Max.X && Player.Max.X > b.Min.X
                && Player.Min.Y < b.Max.Y && Player.Max.Y > b.Min.Y;
        }

        /// <summary>The box movers test against: 16 units wide around the player's
        /// center, from just above the feet to the top.</summary>
        public Box PlayerCore
        {
            get
            {
                var c = Player.Center;
                // Starting 2 units above the feet keeps the floor a rider stands on from counting
                // as a collision.
                return new Box(new Vec3(c.X - 8, c.Y - 8, PlayerFeetZ + 2), new Vec3(c.X + 8, c.Y + 8, Player.Max.Z));
            }
        }

        public static string KeyName(int key, int worldType)
        {
            // Any key other than GoldKey reads as silver; world types other than 1 and 2 use the
            // plain "key" word.
            string metal = key == GoldKey ? "gold" : "silver";
            switch (worldType)
            {
                case 1: return metal + " runekey";
                case 2: return metal + " keycard";
                default: return metal + " key";
            }
        }

        // ---- shared movement math ---------------------------------------------

        /// <summary>func_door/func_plat/func_train "angle": -1 up, -2 down, else yaw in degrees.
        /// Rounded to 6 places so axis moves are exact.</summary>
        public static Vec3 MoveDir(Entity e)
        {
            // A missing angle gives 0, so the direction is +X.
            float a = e.Float("angle", 0);
            if (a == -1) return new Vec3(0, 0, 1);
            if (a == -2) return new Vec3(0, 0, -1);
            double r = a * Math.PI / 180.0;
            // For angle 90, the cosine of about 6e-17 rounds to 0, giving exactly (0, 1, 0).
            return new Vec3((float)Math.Round(Math.Cos(r), 6), (float)Math.Round(Math.Sin(r), 6), 0);
        }

        public static float Abs(float v) { return v < 0 ? -v : v; }
    }

    /// <summary>A quake entity with logic: spawned by QuakeWorld, has a target name,
    /// reacts to use by the player.</summary>
    public class QThing
    {
        /// <summary>
        /// Create sets W and E; DropBackpack sets W only, so E can be null, which ToString handles.
        /// </summary>
        public QuakeWorld W;
        public Entity E;
        public string TargetName, Target, KillTarget, Message;
        public float Delay;
        public bool Dead;

        /// <summary>
        /// One-shot callback paired with NextThink; -1 means nothing scheduled.
        /// </summary>
        public Action Think;
        public float NextThink = -1;

        public virtual void Init() { }
        public virtual void Use(bool byPlayer) { }
        public virtual void Touch() { }
        public virtual void Shot() { }
        public virtual Box? TouchBox => null;

        /// <summary>Schedules a think <paramref name="delay"/> seconds from now; a negative delay clears it.</summary>
        public void SetThink(float delay, Action a)
        {
            // Delay 0 schedules for the current Time, which RunThink will fire in this or the next
            // tick's think pass.
            if (delay < 0) { Think = null; NextThink = -1; return; }
            NextThink = W.Time + delay;
            Think = a;
        }

        public void RunThink()
        {
            if (Think == null || NextThink < 0 || W.Time < NextThink) return;
            // Cleared before the call, so the action can schedule a fresh think through SetThink
            // without it being wiped.
            var a = Think; Think = null; NextThink = -1;
            a();
        }
        public virtual bool HasNoise => false;

        /// <summary>
        /// Uses the entity's own text when there is one, otherwise the type name.
        /// </summary>
        public override string ToString() { return E == null ? GetType().Name : E.ToString(); }
    }

    // ---- moving brushes ---------------------------------------------

    /// <summary>A brush entity that moves between positions.</summary>
    public abstract class QMover : QThing
    {
        public int Model;
        public Vec3 Mins, Maxs;
        public Vec3 Origin;
        public float Speed, Wait, Lip;
        public int Sounds, Health, MaxHealth;
        /// <summary>
        /// New movers start in Bottom.
        /// </summary>
        public MoverState State = MoverState.Bottom;

        /// <summary>
        /// World-space bounds recomputed from Origin on every read.
        /// </summary>
        public Box Abs => new Box(Mins + Origin, Maxs + Origin);
        public Vec3 Size => Maxs - Mins;
        public Vec3 SoundPos => Abs.Center;
        public bool Moving => _moving;

        /// <summary>
        /// Reads the mover keys; health seeds both Health and MaxHealth, and Shootable depends on
        /// it.
        /// </summary>
        public override void Init()
        {
            Origin = E.Origin;
            Sounds = E.Int("sounds", 0);
            Speed = E.Float("speed", 0);
            Wait = E.Float("wait", 0);
            Lip = E.Float("lip", 0);
            Health = MaxHealth = E.Int("health", 0);
        }

        // ---- movement ----------------------------------------------------
        // Movers pass through walls; only the player's box can stop them.

        Vec3 _dest;
        bool _moving;
        Action _done;

        /// <summary>
        /// Replaces any destination and callback already pending. A speed of zero or less becomes
        /// 100 and is stored in Speed.
        /// </summary>
        public void CalcMove(Vec3 dest, float speed, Action done)
        {
            _dest = dest; _done = done;
            _moving = true;
            if (speed <= 0) speed = 100;
            Speed = speed;
        }

        /// <summary>
        /// With speed 100 and dt 0.1 the step is 10, so a 25-unit gap closes in three ticks, the
        /// last one snapping to the destination. The move is refused when the next box would hit
        /// PlayerCore, unless the player is riding the current box.
        /// </summary>
        public void Physics(float dt)
        {
            if (!_moving) return;
            var delta = _dest - Origin;
            float dist = (float)Math.Sqrt(Vec3.Dot(delta, delta));
            float step = Speed * dt;

            Vec3 next = dist <= step ? _dest : Origin + delta * (step / dist);
            var target = Abs.Moved(next - Origin);
            if (W.PlayerPresent && target.Intersects(W.PlayerCore) && !W.PlayerRides(Abs))
            {
                // the mover stays put; Blocked() decides what happens next
                Blocked();
                // _moving stays set, so the move is retried every tick until the player clears.
                return;
            }
            Origin = next;
            if (dist <= step)
            {
                _moving = false;
                // The callback is cleared before it runs, so it can start a new CalcMove with its
                // own callback.
                var d = _done; _done = null;
                if (d != null) d();
            }
        }

        protected virtual void Blocked() { }

        // a hand shoots what can be shot and touches everything else

        public virtual void HandTouch() { if (Shootable) Shot(); else Touch(); }
        protected virtual bool HasTouch => false;
        /// <summary>
        /// Grown by 1 so a player pressed against the brush still registers a touch.
        /// </summary>
        public override Box? TouchBox => HasTouch ? (Box?)Abs.Grow(1, 1, 1) : null;
        /// <summary>
        /// Only movers with positive remaining health are shootable; HandTouch falls back to Touch
        /// otherwise.
        /// </summary>
        public virtual bool Shootable => Health > 0;
        protected void Snd(string s) { W.PlaySound(s, SoundPos); }
    }
}
