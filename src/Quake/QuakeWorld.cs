/*
 * Builds and runs one map's level logic. Create turns parsed entities into runtime things, sorts
 * them into typed lists, runs each one's Init, indexes them by targetname, links doors and gives
 * every map thing a stable number. Tick then advances time: it admits dropped backpacks, brings
 * back taken items, fires delayed targets, steps movers, runs thinks, measures liquid depth, and
 * touches whatever the player's box or hands overlap. Things fire each other through UseTargets
 * and FireTargets, which resolve names with Find. In deathmatch, player-caused touches, hand
 * presses, shots and pickups leave by thing number through callbacks, and ApplyRemote or
 * RemoteItemTaken replay incoming ones with ApplyingRemote set so they are not sent again.
 */
using System;
using System.Collections.Generic;

namespace QuakeLoader.Quake
{
    /// <summary>Runtime state for one loaded map. Holds every entity, routes targets by
    /// targetname, and calls out to the host through its callbacks (sounds, messages,
    /// teleports, level change).</summary>
    public sealed class QuakeWorld
    {
        /// <summary>Sim time in seconds; advanced by <see cref="Tick"/>.</summary>
        public float Time;
        /// <summary>worldspawn worldtype — decides how keys are named in messages.</summary>
        public int WorldType;
        public int Keys, SecretsFound, SecretsTotal;
        /// <summary>
        /// Counted in Create for every entity whose classname starts with monster_, whatever Spawn
        /// made of it.
        /// </summary>
        public int TotalMonsters;
        /// <summary>Monsters written with a target/killtarget.</summary>
        public int MonstersWithTargets;
        /// <summary>
        /// Spawn reads brush bounds from it and WaterMove samples point contents from it; WaterMove
        /// does nothing while it is null.
        /// </summary>
        public BspFile Bsp;

        /// <summary>
        /// Keeps only what a deathmatch level spawns: entities without the not-in-deathmatch
        /// flag, and no monsters.
        /// </summary>
        public static List<Entity> FilterDeathmatch(List<Entity> ents)
        {
            // Builds a new list; the input list is left as it was.
            List<Entity> keep = new List<Entity>();
            foreach (Entity e in ents)
            {
                // worldspawn always passes; every other entity needs bit 2048 clear in
                // its spawnflags.
                bool included = e.ClassName == "worldspawn" || (e.SpawnFlags & 2048) == 0;
                if (!included)
                {
                    continue;
                }
                // func_episodegate is dropped whatever its flags, here and in FilterSkill.
                if (e.ClassName == "func_episodegate")
                {
                    continue;
                }
                // Monsters go even when their flags would have kept them.
                if (e.ClassName.StartsWith("monster_"))
                {
                    continue;
                }
                keep.Add(e);
            }
            return keep;
        }

        /// <summary>Drops every entity whose spawnflags exclude it from the given skill.</summary>
        public static List<Entity> FilterSkill(List<Entity> ents, int skill)
        {
            // Skill 0 or below tests bit 256, skill 1 tests 512, and any higher skill tests 1024,
            // so skill 3 filters the same as skill 2.
            int skillBit = skill <= 0 ? 256 : (skill == 1 ? 512 : 1024);
            List<Entity> keep = new List<Entity>();
            foreach (Entity e in ents)
            {
                // An entity with the chosen bit set is left out; worldspawn is exempt so the map
                // always keeps it.
                if (e.ClassName != "worldspawn" && (e.SpawnFlags & skillBit) != 0)
                {
                    continue;
                }
                if (e.ClassName == "func_episodegate") continue;
                keep.Add(e);
            }
            return keep;
        }

        public static QuakeWorld Create(BspFile bsp, List<Entity> ents)
        {
            // Order matters: worldtype first, then spawning and common fields, then Init, then the
            // name index, door linking and finally numbering.
            QuakeWorld w = new QuakeWorld { Bsp = bsp };

            foreach (Entity e in ents)
            {
                if (e.ClassName == "worldspawn")
                {
                    // The default worldtype is 0; if several worldspawn entities exist, the last
                    // one wins.
                    w.WorldType = e.Int("worldtype", 0);
                }
            }

            foreach (Entity e in ents)
            {
                QThing t = w.Spawn(bsp, e);
                // Spawn returns null for a brush class without a usable model; such an entity is
                // skipped entirely and never gets a number.
                if (t == null)
                {
                    continue;
                }
                t.W = w;
                t.E = e;
                t.TargetName = e.Get("targetname");
                t.Target = e.Get("target");
                t.KillTarget = e.Get("killtarget");
                t.Message = e.Get("message");
                t.Delay = e.Float("delay", 0f);
                // Things keeps entity order, and NumberThings numbers in that order, so host and
                // client agree on numbers only when both load the same entities through the same
                // filters.
                w.Things.Add(t);

                // The typed lists hold the same objects as Things, so marking one Dead shows in
                // every list.
                if (t is QMover) w.Movers.Add((QMover)t);
                if (t is QTrigger) w.Triggers.Add((QTrigger)t);
                if (t is QKey) w.KeyItems.Add((QKey)t);
                if (t is QItem) w.Items.Add((QItem)t);
                if (t is QMonster) w.Monsters.Add((QMonster)t);
                if (e.ClassName.StartsWith("monster_"))
                {
                    w.TotalMonsters++;
                    // A monster counts here when its target or killtarget is non-empty.
                    if (!string.IsNullOrEmpty(t.Target) || !string.IsNullOrEmpty(t.KillTarget))
                        w.MonstersWithTargets++;
                }
            }

            // Init runs over a snapshot, so anything added to Things during it does not break the
            // loop and is not initialised.
            foreach (QThing t in w.Things.ToArray())
            {
                t.Init();
            }
            foreach (QThing t in w.Things)
            {
                // Naming happens after every Init has run.
                w.Index(t);
            }
            QDoor.LinkAll(w);

            // Numbering comes last, so numbers cover everything now in Things, including things
            // added during Init.
            w.NumberThings();
            return w;
        }

        private QThing Spawn(BspFile bsp, Entity e)
        {
            int model = e.BrushModel;
            // Model 0 and indexes past the end of Models count as no brush; then Mins and Maxs
            // stay zero vectors.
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
                    // Triggers use their brush bounds in the .map origin frame, not the local ones.
                    return brush ? new QTrigger { Model = model, Bounds = new Box(mins + e.Origin, maxs + e.Origin) } : null;

                // Counters and relays need no brush, so they spawn even without a model.
                case "trigger_counter": return new QCounter();
                case "trigger_relay": return new QRelay();

                case "item_key1": return new QKey { Key = QuakeWorld.SilverKey };
                case "item_key2": return new QKey { Key = QuakeWorld.GoldKey };

                case "event_lightning": return new QEventLightning();
            }

            // Checked after the switch, so any monster_ class not listed above becomes a QMonster.
            if (e.ClassName.StartsWith("monster_")) return new QMonster();

            // ItemDef.For returns null for anything that is not a pickup.
            ItemDef def = ItemDef.For(e);
            if (def != null) return new QItem { Def = def };

            // Every other class still becomes a thing, so it holds a number and can be found by
            // targetname.
            return new QThing();
        }

        private void Index(QThing t)
        {
            // Things without a targetname are never indexed.
            if (string.IsNullOrEmpty(t.TargetName)) return;
            if (!_byName.TryGetValue(t.TargetName, out List<QThing> list))
                _byName[t.TargetName] = list = new List<QThing>();
            // Several things may share a name; the list keeps Things order.
            list.Add(t);
        }

        /// <summary>Returns every entity whose targetname matches (empty list if none).</summary>
        public List<QThing> Find(string targetName)
        {
            // A hit returns the stored list itself, not a copy, so callers that remove things
            // while looping iterate a ToArray copy.
            return (!string.IsNullOrEmpty(targetName) && _byName.TryGetValue(targetName, out List<QThing> l))
                ? l
                : new List<QThing>();
        }

        /// <summary>
        /// Returns the first match in Things order, or null when no thing has that name.
        /// </summary>
        public QThing FindFirst(string targetName)
        {
            List<QThing> l = Find(targetName);
            return l.Count > 0 ? l[0] : null;
        }

        /// <summary>
        /// Switches on network reporting and the respawning pickup rules in PickUp.
        /// </summary>
        public bool Deathmatch;

        /// <summary>
        /// Receives the thing's number and one of the Act codes; only Report and ReportFired call
        /// it.
        /// </summary>
        public System.Action<int, byte> ThingAction;
        public System.Action<int> ItemTakenHere;
        public System.Action<QItem> ItemRespawned;

        /// <summary>
        /// Report packs these into a key as number * 4 + act, so every act has to stay below 4.
        /// </summary>
        public const byte ActTouch = 0, ActHand = 1, ActShot = 2;
        private QThing _touching;   // which trigger (if any) is firing right now, for reporting
        public int WaterLevel;
        /// <summary>
        /// Air starts at 12 seconds because Time begins at 0; _drownDmg starts at 2 and is raised
        /// before each drowning hit.
        /// </summary>
        private float _airFinished = 12f, _dmgTime, _painFinished, _drownDmg = 2f;
        private bool _inWater;
        private float _lastWet = -1f;
        public int WaterType = QContents.Empty;
        /// <summary>
        /// True only while ApplyRemote or RemoteItemTaken runs; Report, ReportFired, ReportTaken
        /// and Say stay silent for that time.
        /// </summary>
        public bool ApplyingRemote { get; private set; }

        private void NumberThings()
        {
            // Rebuilding clears both maps, so each number is a position in Things at the time of
            // the call.
            _numbered.Clear();
            _numberOf.Clear();
            foreach (QThing t in Things)
            {
                _numberOf[t] = _numbered.Count;
                _numbered.Add(t);
            }
        }

        /// <summary>Returns -1 for a thing that was not on the map (a grenade, a backpack).</summary>
        public int NumberOf(QThing t)
        {
            return t != null && _numberOf.TryGetValue(t, out int i) ? i : -1;
        }

        /// <summary>
        /// An out-of-range number gives null, which ApplyRemote and RemoteItemTaken ignore.
        /// </summary>
        public QThing ThingNumber(int i)
        {
            return i >= 0 && i < _numbered.Count ? _numbered[i] : null;
        }

        public int NumberedCount { get { return _numbered.Count; } }

        private void Report(QThing t, byte act)
        {
            System.Action<int, byte> cb = ThingAction;
            // Sends only in deathmatch, with a listener, outside a remote replay, and for acts
            // that Shared allows.
            if (!Deathmatch || cb == null || ApplyingRemote || !Shared(t, act))
            {
                return;
            }

            int i = NumberOf(t);
            // Things that were never numbered, such as dropped backpacks, are not sent.
            if (i < 0)
            {
                return;
            }

            // Example: thing 7 shot gives key 7 * 4 + 2 = 30.
            int key = i * 4 + act;
            // Repeats of the same thing and act inside 0.25 s are dropped: after a send at Time
            // 10.0, touches at 10.1 and 10.2 are skipped and one at 10.25 goes out.
            if (_lastSent.TryGetValue(key, out float last) && Time - last < 0.25f)
            {
                return;
            }
            _lastSent[key] = Time;
            cb(i, act);
        }

        internal void ReportFired(QTrigger t)
        {
            System.Action<int, byte> cb = ThingAction;
            // Sends only while Tick's touch loop is touching this very trigger, so firings started
            // some other way are not reported; there is no throttle here.
            if (!Deathmatch || cb == null || ApplyingRemote || !ReferenceEquals(_touching, t))
            {
                return;
            }
            int i = NumberOf(t);
            if (i >= 0)
            {
                // Always sent as act 0, a touch.
                cb(i, ActTouch);
            }
        }

        private static bool Shared(QThing t, byte act)
        {
            // Items, keys and monsters are never sent this way; pickups travel through ReportTaken
            // instead.
            if (t is QItem || t is QKey || t is QMonster)
            {
                return false;
            }
            QTrigger q = t as QTrigger;
            // Things that are not triggers share every act; a trigger always shares hand and shot
            // acts, but a touch only for the Touch, Once, Secret and OnlyRegistered kinds.
            return q == null || act != ActTouch || q.Kind == TriggerKind.Touch
                || q.Kind == TriggerKind.Once || q.Kind == TriggerKind.Secret
                || q.Kind == TriggerKind.OnlyRegistered;
        }

        /// <summary>
        /// Applies the host's order to the local copy of that thing, without routing it back up.
        /// </summary>
        public void ApplyRemote(int index, byte act)
        {
            QThing t = ThingNumber(index);
            // Unknown numbers and things already dead are ignored, so a late or repeated order
            // does nothing.
            if (t == null || t.Dead)
            {
                return;
            }
            // The flag is set before acting and cleared in finally, even if the handler throws.
            ApplyingRemote = true;
            try
            {
                if (act == ActShot)
                {
                    t.Shot();
                    return;
                }
                // A hand act only reaches movers; for other things it does nothing.
                if (act == ActHand)
                {
                    if (t is QMover qm)
                    {
                        qm.HandTouch();
                    }
                    return;
                }
                // Triggers replay through RemoteTouch; other things get a plain Touch.
                if (t is QTrigger q)
                {
                    q.RemoteTouch();
                    return;
                }
                t.Touch();
            }
            finally
            {
                ApplyingRemote = false;
            }
        }

        public void RemoteItemTaken(int index)
        {
            // Numbers that do not name an item are ignored.
            if (!(ThingNumber(index) is QItem it))
            {
                return;
            }
            ApplyingRemote = true;
            try
            {
                // For a weapon only its targets fire; the local copy stays on the map.
                if (it.Def.Kind == QItemKind.Weapon)
                {
                    UseTargets(it, true);
                    return;
                }
                // An item already taken here is left alone, so a repeated notice plays no second
                // sound.
                if (it.Dead)
                {
                    return;
                }
                PlaySound(it.Def.Sound, it.Origin);
                UseTargets(it, true);
                ItemTaken?.Invoke(it);
                Remove(it);
                // The local copy is put on the same respawn timer as on the taking side.
                ScheduleRespawn(it);
            }
            finally
            {
                ApplyingRemote = false;
            }
        }

        /// <summary>Tells the host which pickup was just taken here.</summary>
        private void ReportTaken(QItem it)
        {
            int i = NumberOf(it);
            if (ItemTakenHere != null && i >= 0 && !ApplyingRemote)
            {
                ItemTakenHere(i);
            }
        }

        public Action<Vec3> Telefrag;

        /// <summary>
        /// Seconds before a taken item comes back, or -1 if it never does.
        /// </summary>
        public static float RespawnTime(ItemDef d)
        {
            // Examples: a megahealth returns after 60 s and other health after 20; Pent or Ring
            // after 300 and other powerups after 60; kinds not listed give -1.
            switch (d.Kind)
            {
                case QItemKind.Ammo: return 30f;
                case QItemKind.Health: return d.Mega ? 60f : 20f;
                case QItemKind.Armor: return 20f;
                case QItemKind.Weapon: return 1f;
                case QItemKind.Powerup: return (d.Powerup == QPowerup.Pent || d.Powerup == QPowerup.Ring) ? 300f : 60f;
                default: return -1f;
            }
        }

        /// <summary>
        /// Pairs each taken item with the world Time at which it is due back.
        /// </summary>
        private readonly List<KeyValuePair<QItem, float>> _respawns = new List<KeyValuePair<QItem, float>>();

        private void ScheduleRespawn(QItem it)
        {
            float t = RespawnTime(it.Def);
            // Only numbered items with a positive time are queued, so dropped backpacks and
            // never-returning kinds stay gone.
            if (t > 0f && NumberOf(it) >= 0)
            {
                _respawns.Add(new KeyValuePair<QItem, float>(it, Time + t));
            }
        }

        private void RunRespawns()
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _respawns.Count - 1; i >= 0; i--)
            {
                if (Time < _respawns[i].Value)
                {
                    continue;
                }
                QItem it = _respawns[i].Key;
                _respawns.RemoveAt(i);
                // An item that is already alive just loses its entry.
                if (!it.Dead)
                {
                    continue;
                }
                // Coming back only clears Dead; the item never left Things or Items, so it keeps
                // its number.
                it.Dead = false;
                // Weapons return without the respawn sound.
                if (it.Def.Kind != QItemKind.Weapon)
                {
                    PlaySound("items/itembk2.wav", it.Origin);
                }
                ItemRespawned?.Invoke(it);
            }
        }

        /// <summary>
        /// Advances the world by dt seconds: movers step, thinks run, and any trigger the
        /// player overlaps is touched.
        /// </summary>
        public void Tick(float dt)
        {
            // Order each tick: queued backpacks, respawns, delayed targets, mover physics, monster
            // teleports, thinks, inventory tips, then the player-dependent water, touch and hand
            // checks.
            Time += dt;
            // Backpacks join Things here rather than when dropped, so no loop below is enumerating
            // Things when they arrive; they never get a number.
            if (_added.Count > 0)
            {
                foreach (QItem pack in _added)
                {
                    Things.Add(pack);
                    Items.Add(pack);
                }
                _added.Clear();
            }
            if (_respawns.Count > 0)
            {
                RunRespawns();
            }
            // Backwards again; entries queued while firing are appended past i and wait for a
            // later tick.
            for (int i = _delayed.Count - 1; i >= 0; i--)
            {
                var slot = _delayed[i];
                if (Time < slot.At)
                {
                    continue;
                }
                _delayed.RemoveAt(i);
                // The source is passed as null, so a delayed message always plays the talk sound.
                FireTargets(slot.Target, slot.KillTarget, slot.Message, slot.ByPlayer, null);
            }

            foreach (QMover m in Movers)
            {
                if (!m.Dead)
                {
                    m.Physics(dt);
                }
            }

            foreach (QTrigger t in Triggers)
            {
                // Teleport triggers move monsters every tick, whether or not a player is present.
                if (!t.Dead && t.Kind == TriggerKind.Teleport)
                {
                    t.TeleportMonsters();
                }
            }

            foreach (QThing t in Things)
            {
                if (!t.Dead)
                {
                    t.RunThink();
                }
            }

            string sound;
            // Inv.Tick returns a tip and a sound; nothing is shown while the tip is null.
            string tip = Inv.Tick(Time, out sound);
            if (tip != null)
            {
                Tell(tip);
                PlaySound(sound, PlayerCenter);
            }

            // Without a player there is no liquid check, touch or hand test.
            if (!PlayerPresent)
            {
                return;
            }

            WaterMove();

            foreach (QThing t in Things)
            {
                if (t.Dead)
                {
                    continue;
                }
                // A null TouchBox means the thing cannot be touched.
                Box? tb = t.TouchBox;
                if (tb != null && Player.Intersects(tb.Value))
                {
                    // These triggers mark themselves in _touching so ReportFired can tell a player
                    // touch; the finally clears the mark even if Touch throws.
                    if (t is QTrigger q && q.Kind != TriggerKind.OnlyRegistered)
                    {
                        _touching = t;
                        try { t.Touch(); } finally { _touching = null; }
                    }
                    else
                    {
                        // Everything else, OnlyRegistered triggers included, is reported before it
                        // reacts.
                        Report(t, ActTouch);
                        t.Touch();
                    }
                }
            }

            if (Hands.Count > 0)
            {
                foreach (QMover m in Movers)
                {
                    if (m.Dead)
                    {
                        continue;
                    }
                    // Each live mover's box is grown by 2 units; the first hand inside it counts
                    // once per tick and the rest are skipped.
                    Box b = m.Abs.Grow(2, 2, 2);
                    foreach (Vec3 h in Hands)
                    {
                        if (b.Contains(h))
                        {
                            Report(m, ActHand);
                            m.HandTouch();
                            break;
                        }
                    }
                }
                foreach (QTrigger t in Triggers)
                {
                    // Only triggers spawned with health can be hit by a hand, and the hit counts
                    // as a shot.
                    if (t.Dead || t.MaxHealth <= 0)
                    {
                        continue;
                    }
                    foreach (Vec3 h in Hands)
                    {
                        if (t.Bounds.Grow(2, 2, 2).Contains(h))
                        {
                            Report(t, ActShot);
                            t.Shot();
                            break;
                        }
                    }
                }
            }
        }

        public bool PickUp(QItem it)
        {
            // Returns true when the item was taken; null and already-taken items are refused.
            if (it == null || it.Dead)
            {
                return false;
            }

            if (Deathmatch && it.Def.Kind == QItemKind.Weapon)
            {
                // In deathmatch a weapon is always removed and put on its respawn timer, but only
                // a weapon the player lacks gives anything, plays its sound or fires targets.
                bool have = (Inv.Weapons & it.Def.WeaponBit) != 0;
                if (!have)
                {
                    Tell(it.Def.Apply(Inv, Time));
                    PlaySound(it.Def.Sound, PlayerPresent ? PlayerCenter : it.Origin);
                    UseTargets(it, true);
                    // A weapon is reported to the host only when its entity carries a target or
                    // killtarget.
                    if (it.E != null && (it.E.Get("target").Length + it.E.Get("killtarget").Length) > 0)
                    {
                        ReportTaken(it);
                    }
                }
                Remove(it);
                ScheduleRespawn(it);
                return true;
            }

            string msg = it.Def.Apply(Inv, Time);
            // Apply returns null when the item would add nothing.
            if (msg == null)
            {
                return false; // already at max — leave it where it is
            }

            // Other deathmatch pickups are always reported and always respawn.
            if (Deathmatch)
            {
                Tell(msg);
                PlaySound(it.Def.Sound, PlayerPresent ? PlayerCenter : it.Origin);
                UseTargets(it, true);
                ItemTaken?.Invoke(it);
                ReportTaken(it);
                Remove(it);
                ScheduleRespawn(it);
                return true;
            }

            // Sigil messages go through Say and so reach Message; everything else goes to Notify.
            // Outside deathmatch nothing respawns.
            if (it.Def.Kind == QItemKind.Sigil)
            {
                Say(msg);
            }
            else
            {
                Tell(msg);
            }
            PlaySound(it.Def.Sound, PlayerPresent ? PlayerCenter : it.Origin);
            UseTargets(it, true);
            ItemTaken?.Invoke(it);
            Remove(it);
            return true;
        }

        /// <summary>Drops a backpack holding the given ammo; it joins the world on the next tick.</summary>
        public QItem DropBackpack(Vec3 origin, QAmmo ammo, int amount)
        {
            // A zero or negative amount drops nothing and returns null.
            if (amount <= 0)
            {
                return null;
            }
            QItem it = new QItem { W = this, Def = ItemDef.Backpack(ammo, amount), Origin = origin };
            // ItemDropped fires now, while the item enters Things on the next Tick.
            _added.Add(it);
            ItemDropped?.Invoke(it);
            return it;
        }

        public System.Action<string> Log;
        public void Tell(string msg)
        {
            // Goes to Notify, not Message, and unlike Say it still shows during a remote replay;
            // null or empty text is ignored.
            System.Action<string> cb = Notify;
            if (cb != null && !string.IsNullOrEmpty(msg))
            {
                cb(msg);
            }
        }

        /// <summary>
        /// Measures how deep the player stands in liquid, runs the air timer once the head is
        /// under, and applies slime/lava damage.
        /// </summary>
        private void WaterMove()
        {
            if (Bsp == null)
            {
                return;
            }

            Vec3 c = Player.Center;
            // The head sample sits 8 units below the top of the player's box and the feet sample 1
            // unit above the floor.
            float head = Player.Max.Z - 8f;
            float feet = PlayerFeetZ + 1f;

            // A foot sample inside solid is retried a little higher.
            int cont = Bsp.PointContents(new Vec3(c.X, c.Y, feet));
            // Up to three retries, 6 units each: feet at 100 is tested at 101, 107, 113 and 119;
            // if all are solid the level stays 0.
            for (int tries = 0; tries < 3 && cont == -2; tries++) // solid
            {
                feet += 6f;
                cont = Bsp.PointContents(new Vec3(c.X, c.Y, feet));
            }

            WaterLevel = 0;
            WaterType = cont;
            // Depth rises one step per submerged sample: feet gives 1, the midpoint 2, the head 3;
            // with feet at 101 and head at 160 the midpoint is 130.5.
            if (cont <= QContents.Water && cont >= QContents.Lava) // water, slime or lava
            {
                WaterLevel = 1;
                int mid = Bsp.PointContents(new Vec3(c.X, c.Y, (feet + head) * 0.5f));
                if (mid >= QContents.Lava && mid <= QContents.Water)
                {
                    WaterLevel = 2;
                    int top = Bsp.PointContents(new Vec3(c.X, c.Y, head));
                    if (top >= QContents.Lava && top <= QContents.Water)
                    {
                        WaterLevel = 3;
                    }
                }
            }

            bool suit = Inv.Has(QPowerup.Suit, Time);
            if (suit)
            {
                _airFinished = Time + 12f; // the suit keeps the air timer full
            }

            if (WaterLevel != 3)
            {
                // Each tick out of head depth resets the air to 12 s, so these sounds play only on
                // surfacing: gasp2 after running out, gasp1 after more than 3 s under.
                if (_airFinished < Time)
                {
                    PlaySound("player/gasp2.wav", c);
                }
                else if (_airFinished < Time + 9f)
                {
                    PlaySound("player/gasp1.wav", c);
                }
                _airFinished = Time + 12f;
                _drownDmg = 2f;
            }
            else if (_airFinished < Time && _painFinished < Time)
            {
                // Drowning hits once a second and grows 4, 6, 8, 10, 12, 14, then wraps to 10 and
                // climbs again.
                _drownDmg += 2f;
                if (_drownDmg > 15f)
                {
                    _drownDmg = 10f;
                }
                Damage(_drownDmg, Random(2) == 0 ? "player/drown1.wav" : "player/drown2.wav");
                _painFinished = Time + 1f;
            }

            if (WaterLevel == 0)
            {
                // The splash-out sound waits for 0.3 s of dry ticks, so brief dips in the samples
                // do not retrigger it.
                if (_inWater && Time - _lastWet > 0.3f)
                {
                    PlaySound("misc/outwater.wav", c);
                    _inWater = false;
                }
                return;
            }

            _lastWet = Time;
            if (WaterType == QContents.Lava)
            {
                if (_dmgTime < Time)
                {
                    // Lava burns 10 per depth level every 0.2 s, or every second with the suit;
                    // waist-deep without the suit is 20 every 0.2 s.
                    _dmgTime = Time + (suit ? 1f : 0.2f);
                    Damage(10f * WaterLevel, Random(2) == 0 ? "player/lburn1.wav" : "player/lburn2.wav");
                }
            }
            else if (WaterType == QContents.Slime && _dmgTime < Time && !suit)
            {
                _dmgTime = Time + 1f;
                Damage(4f * WaterLevel, Random(2) == 0 ? "player/lburn1.wav" : "player/lburn2.wav");
            }

            if (!_inWater)
            {
                PlaySound(WaterType == QContents.Lava ? "player/inlava.wav"
                    : WaterType == QContents.Slime ? "player/slimbrn2.wav" : "player/inh2o.wav", c);
                _inWater = true;
                // Clearing _dmgTime lets the next tick in liquid burn at once even if an earlier
                // dip left a later due time.
                _dmgTime = 0;
            }
        }

        private void Damage(float pts, string sound)
        {
            // The pentagram blocks both the pain sound and the Hurt callback.
            if (Inv.Has(QPowerup.Pent, Time))
            {
                return; // pentagram: full immunity
            }
            PlaySound(sound, PlayerCenter);
            Hurt?.Invoke(pts);
        }

        public void Shoot(QThing t)
        {
            // Dead or null targets are ignored; a live one is reported before it reacts.
            if (t != null && !t.Dead)
            {
                Report(t, ActShot);
                t.Shot();
            }
        }

        public void UseTargets(QThing src, bool byPlayer)
        {
            // A delay copies the target strings now and drops the source, so the later firing has
            // no source.
            if (src.Delay > 0f)
            {
                _delayed.Add(new Delayed
                {
                    At = Time + src.Delay,
                    Target = src.Target,
                    KillTarget = src.KillTarget,
                    Message = src.Message,
                    ByPlayer = byPlayer,
                });
                return;
            }
            FireTargets(src.Target, src.KillTarget, src.Message, byPlayer, src);
        }

        private void FireTargets(string target, string killTarget, string message, bool byPlayer, QThing src)
        {
            // Messages show only for player-caused firings, with the talk sound unless the source
            // makes its own noise.
            if (byPlayer && !string.IsNullOrEmpty(message))
            {
                Say(message);
                if (src == null || !src.HasNoise)
                {
                    PlaySound("misc/talk.wav", PlayerCenter);
                }
            }
            if (!string.IsNullOrEmpty(killTarget))
            {
                // A killtarget removes every match and then returns, so a target on the same
                // entity is not used. The copy guards the loop against changes made by Removed
                // handlers.
                foreach (QThing t in Find(killTarget).ToArray())
                {
                    Remove(t);
                }
                return;
            }
            if (!string.IsNullOrEmpty(target))
            {
                foreach (QThing t in Find(target).ToArray())
                {
                    // Things already dead are skipped.
                    if (!t.Dead)
                    {
                        t.Use(byPlayer);
                    }
                }
            }
        }

        public void Remove(QThing t)
        {
            // Removing twice does nothing, so Removed fires once per death.
            if (t.Dead)
            {
                return;
            }
            // The thing stays in every list and keeps its number; respawning only clears Dead
            // again.
            t.Dead = true;
            Removed?.Invoke(t);
        }

        /// <summary>
        /// Shows a message, turning a literal \n into a line break.
        /// </summary>
        public void Say(string msg)
        {
            System.Action<string> cb = Message;
            // Suppressed during remote replays, so replayed events show no message.
            if (cb != null && !ApplyingRemote && !string.IsNullOrEmpty(msg))
            {
                cb(msg.Replace("\\n", "\n"));
            }
        }

        public void PlaySound(string sample, Vec3 at)
        {
            System.Action<string, Vec3> cb = Sound;
            if (cb != null && !string.IsNullOrEmpty(sample))
            {
                cb(sample, at);
            }
        }

        public void Note(string s)
        {
            Log?.Invoke(s);
        }

        public Vec3 PlayerCenter { get { return Player.Center; } }

        public int Random(int n)
        {
            // Random(2) gives 0 or 1; the fixed seed repeats the same sequence each load for the
            // same calls.
            return _rng.Next(n);
        }

        // --- services back to the harness (set before Tick is first called) -------------------
        public System.Action<string, Vec3> Sound;
        public System.Action<string> Message;
        public System.Action<Vec3, float> Teleport;
        public System.Action<string> ChangeLevel;
        public bool NoIntermission;

        public System.Action<int> SetSkill;

        public bool MonsterTargetsOnApproach = true;

        public Vec3 PlayerForward = new Vec3(1, 0, 0);
        public Action<float> Hurt;
        public System.Action<Vec3> Push;

        public System.Action<QKey> KeyPicked;
        public System.Action<string> Notify;
        public System.Action<QItem> ItemTaken;
        public System.Action<QItem> ItemDropped;

        public Action<QThing> Removed;

        public bool WeaponsByGrab;

        public int MonstersKilled;
        public bool PlayerPresent;
        public Box Player;
        public float PlayerFeetZ;
        /// <summary>
        /// KeyName treats any key other than GoldKey as silver.
        /// </summary>
        public const int SilverKey = 1;
        public const int GoldKey = 2;

        public bool Registered = true;

        public QuakePlayer Inv = new QuakePlayer();

        public readonly List<Vec3> Hands = new List<Vec3>();
        public readonly List<QThing> Things = new List<QThing>();
        public readonly List<QMover> Movers = new List<QMover>();
        public readonly List<QTrigger> Triggers = new List<QTrigger>();
        public readonly List<QKey> KeyItems = new List<QKey>();
        public readonly List<QItem> Items = new List<QItem>();
        public readonly List<QMonster> Monsters = new List<QMonster>();

        /// <summary>
        /// Maps targetname to things in Things order; filled once, in Create.
        /// </summary>
        private readonly Dictionary<string, List<QThing>> _byName = new Dictionary<string, List<QThing>>();

        // Targets waiting out their .delay keyfield.
        private sealed class Delayed { public float At; public string Target, KillTarget, Message; public bool ByPlayer; }
        /// <summary>
        /// Delayed firings waiting for Time to reach At; Tick drains them.
        /// </summary>
        private readonly List<Delayed> _delayed = new List<Delayed>();
        /// <summary>
        /// Backpacks waiting for the next Tick to join Things and Items.
        /// </summary>
        private readonly List<QItem> _added = new List<QItem>();
        private readonly System.Random _rng = new System.Random(1);
        private readonly List<QThing> _numbered = new List<QThing>();
        private readonly Dictionary<QThing, int> _numberOf = new Dictionary<QThing, int>();
        /// <summary>
        /// Last send Time per packed number-and-act key, used by Report's throttle.
        /// </summary>
        private readonly Dictionary<int, float> _lastSent = new Dictionary<int, float>();

        public static string KeyName(int key, int worldType)
        {
            string colour = key == GoldKey ? "gold" : "silver";
            // Example: GoldKey on worldtype 2 gives "gold keycard"; worldtypes other than 1 and 2
            // give plain "key".
            switch (worldType)
            {
                case QGame.Base: return colour + " keycard";
                case QGame.Metal: return colour + " runekey";
                default: return colour + " key";
            }
        }

        /// <summary>
        /// Unit direction from an entity's angle keyfield; -1 means up and -2 means down.
        /// </summary>
        public static Vec3 MoveDir(Entity e)
        {
            // The angle is in degrees in the horizontal plane; a missing key means 0, giving (1,
            // 0, 0).
            float angle = e.Float("angle", 0f);
            if (angle == -1f)
            {
                return new Vec3(0f, 0f, 1f);
            }
            if (angle == -2f)
            {
                return new Vec3(0f, 0f, -1f);
            }

            // Rounding to six places turns near-zero results into exact zeros, so 90 degrees gives
            // (0, 1, 0).
            double rad = angle * System.Math.PI / 180.0;
            return new Vec3(
                (float)System.Math.Round(System.Math.Cos(rad), 6),
                (float)System.Math.Round(System.Math.Sin(rad), 6),
                0f);
        }

        public static float Abs(float v)
        {
            return v < 0 ? -v : v;
        }

        public bool PlayerRides(Box b)
        {
            // Feet must lie from 24 units below the box top to 12 above it, and the boxes must
            // overlap strictly on X and Y; with a top at 64, feet from 40 to 76 count.
            return PlayerPresent && PlayerFeetZ >= b.Max.Z - 24f
                && PlayerFeetZ <= b.Max.Z + 12f
                && Player.Min.X < b.Max.X && Player.Max.X > b.Min.X
                && Player.Min.Y < b.Max.Y && Player.Max.Y > b.Min.Y;
        }

        /// <summary>
        /// The player's body narrowed to 16 units across and lifted just off the floor; movers
        /// test against this to decide whether they are blocked.
        /// </summary>
        public Box PlayerCore
        {
            get
            {
                Vec3 c = Player.Center;
                return new Box(new Vec3(c.X - 8, c.Y - 8, PlayerFeetZ + 2), new Vec3(c.X + 8, c.Y + 8, Player.Max.Z));
            }
        }
    }

    /// <summary>Base for everything at run time. Entities that can move derive from QMover instead.</summary>
    public class QThing
    {
        /// <summary>
        /// Create fills W and E; a dropped backpack gets W only, so its E is null.
        /// </summary>
        public QuakeWorld W;
        public Entity E;
        public string TargetName;
        public string Target;
        public string KillTarget;
        public string Message;
        public float Delay;
        /// <summary>
        /// Set by Remove; dead things are skipped by Tick, FireTargets and the remote replays.
        /// </summary>
        public bool Dead;

        /// <summary>
        /// Holds at most one pending action; SetThink replaces it.
        /// </summary>
        public System.Action Think;

        /// <summary>True for any Use/Touch that emits a sound of its own, so the default
        /// misc/talk.wav does not also fire.</summary>
        public virtual bool HasNoise { get { return false; } }

        /// <summary>Called once after every entity exists, so a target's name can be resolved.</summary>
        public virtual void Init()
        {
        }

        /// <summary>
        /// The base does nothing, so plain things only serve as targets.
        /// </summary>
        public virtual void Use(bool byPlayer)
        {
        }

        /// <summary>Called every frame the player overlaps this entity's TouchBox.</summary>
        public virtual void Touch()
        {
        }

        public virtual void Shot()
        {
        }

        /// <summary>
        /// The box used for player touch detection, or null if this entity is not touchable.
        /// </summary>
        public virtual Box? TouchBox { get { return null; } }

        public override string ToString()
        {
            // Falls back to the class name when there is no entity, as for backpacks.
            return E == null ? GetType().Name : E.ToString();
        }

        /// <summary>-1 while nothing is pending.</summary>
        public float NextThink = -1f;
        public void SetThink(float delay, System.Action a)
        {
            // A negative delay cancels the pending think.
            if (delay < 0) { Think = null; NextThink = -1f; return; }
            // A zero delay runs at the next RunThink whose Time has reached NextThink, which may
            // be later in the same tick.
            NextThink = W.Time + delay;
            Think = a;
        }

        public void RunThink()
        {
            if (Think == null || NextThink < 0 || W.Time < NextThink)
            {
                return;
            }
            // The think is cleared before it runs, so the action can schedule another one through
            // SetThink.
            System.Action a = Think;
            Think = null;
            NextThink = -1f;
            a();
        }
    }
}
