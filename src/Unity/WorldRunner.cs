namespace QuakeLoader.Unity
{
    using System;
    using System.Collections.Generic;
    using BepInEx.Logging;
    using HarmonyLib;
    using QuakeLoader.Quake;
    using UnityEngine;

    /// <summary>
    /// Runs the game side of a Quake level: the simulation, its doors / plats / buttons / trains, shootable
    /// geometry and pickups.
    /// <para>
    /// The simulation wants map units with Z up and a player to push around; the game wants metres with Y up
    /// and a player who teleports on his feet and grabs things with his hands. Each tick we convert the
    /// player's position and aim in, advance the simulation, then move the translating brushes on their
    /// Rigidbodies.
    /// </para>
    /// </summary>
    public sealed class WorldRunner : MonoBehaviour
    {
        /// <summary>Top swimming speed in metres per second, at full stick.</summary>
        public float SwimSpeed = 4f;

        public BepInEx.Logging.ManualLogSource Log;

        public QuakeWorld World { get; private set; }

        /// <summary>Bridge for teleports.</summary>
        public System.Action<UnityEngine.Vector3, UnityEngine.Vector3> OnTeleport;

        /// <summary>Bridge for "exit": the level to change to.</summary>
        public System.Action<string> OnChangeLevel;

        /// <summary>Bridge for skill changes.</summary>
        public System.Action<int> OnSetSkill;

        /// <summary>The ammo pouch used when picking up weapons; may be null (weapons are then not placed).</summary>
        public AmmoPouch Pouch;

        /// <summary>The Quake inventory object; when set, the simulation shares it.</summary>
        public QuakePlayer Inv;

        public QuakeFs Fs;

        public QuakePalette Palette;

        public BuildOptions BoxOptions;

        /// <summary>Spawns the level's monsters as simulated ones; null leaves them unspawned.</summary>
        public MonsterManager Monsters;

        /// <summary>Whether monsters are spawned at all. Set by the loader before Init.</summary>
        public bool MonstersEnabled = true;

        private readonly Dictionary<QMover, Rigidbody> _bodies = new Dictionary<QMover, Rigidbody>();
        private readonly Dictionary<QButton, TextureAnimator[]> _buttonAnims = new Dictionary<QButton, TextureAnimator[]>();
        private readonly Dictionary<QKey, GameObject> _keys = new Dictionary<QKey, GameObject>();
        private readonly Dictionary<QItem, GameObject> _items = new Dictionary<QItem, GameObject>();
        private readonly Dictionary<string, GameObject> _boxTemplates = new Dictionary<string, GameObject>();
        private readonly List<LevelBuilder> _boxBuilders = new List<LevelBuilder>();
        private Transform _root;
        private float _metersPerUnit;
        private int _layer;
        /// <summary>
        /// This is not reset by Clear, so the warning appears once per component.
        /// </summary>
        private bool _pushWarned;
        /// <summary>
        /// The field ref is resolved once and shared by all instances.
        /// </summary>
        private static readonly AccessTools.FieldRef<FistVR.FVRMovementManager, Vector3> LocoVel = AccessTools.FieldRefAccess<FistVR.FVRMovementManager, Vector3>("m_smoothLocoVelocity");

        public void Init(QuakeWorld world, Transform root, Dictionary<int, GameObject> models, float metersPerUnit, int layer)
        {
            // Init may be called again; Clear first destroys whatever the last level spawned.
            Clear();
            World = world;
            _root = root;
            _metersPerUnit = metersPerUnit;
            _layer = layer;
            if (Inv != null)
            {
                world.Inv = Inv;
            }

            // Weapons are handed out by grabbing only when there is a pouch, which matches
            // SpawnItem skipping weapons without one.
            world.WeaponsByGrab = Pouch != null;
            world.Notify = m => { Log.LogInfo(m); if (Pouch != null) { Pouch.Message(m, 3f); } };
            world.ItemTaken = OnItemTaken;
            world.Sound = (s, p) => QuakeSfx.Play(s, Q2W(p), 1f);
            world.Message = m => { CenterPrint.Show(m); Log.LogInfo("Message: " + m.Replace("\n", " ")); };
            world.Teleport = (feet, yaw) =>
            {
                // A yaw in degrees becomes a horizontal direction with map Y on the game's Z. For
                // example, yaw 90 gives (0, 0, 1). The feet land 0.05 m above the target point.
                float r = yaw * Mathf.Deg2Rad;
                OnTeleport?.Invoke(Q2W(feet) + Vector3.up * 0.05f, new Vector3(Mathf.Cos(r), 0f, Mathf.Sin(r)));
            };
            world.ChangeLevel = map => { Log.LogInfo("Exit to " + map); OnChangeLevel?.Invoke(map); };
            world.SetSkill = sk => OnSetSkill?.Invoke(sk);
            world.Hurt = HurtPlayer;
            world.Push = v => { if (!_pushWarned) { _pushWarned = true; Log.LogInfo("trigger_push isn't supported yet (wind tunnels / jump pads)."); } };
            world.Removed = OnRemoved;
            world.Log = s => Log.LogWarning(s);
            // A failure here is logged, not passed back into the simulation call that dropped the
            // item.
            world.ItemDropped = it =>
            {
                try { SpawnItem(it); }
                catch (Exception e) { Log.LogWarning("Dropped " + it + ": " + e.Message); }
            };
            // A deathmatch item coming back gets its pickup placed again, the same way.
            world.ItemRespawned = it =>
            {
                try { SpawnItem(it); }
                catch (Exception e) { Log.LogWarning("Respawned " + it + ": " + e.Message); }
            };

            // Without BoxOptions, the light boost is 1 and the minimum light is 0.
            MdlLibrary.Setup(Fs, Palette, metersPerUnit,
                BoxOptions != null ? BoxOptions.LightBoost : 1f, BoxOptions != null ? BoxOptions.MinLight : 0f);
            MdlLibrary.Warn = s => Log.LogWarning(s);
            QuakeGfx.Setup(Fs, Palette, Log);

            int shootable = 0;
            foreach (QMover m in world.Movers)
            {
                // Movers without a built model get no body: they are not moved, shot or ridden
                // here.
                if (!models.TryGetValue(m.Model, out GameObject go) || go == null)
                {
                    continue;
                }

                Rigidbody body = go.GetComponent<Rigidbody>() ?? go.AddComponent<Rigidbody>();
                body.isKinematic = true; // doing the motion ourselves; physics still carries whoever stands on it
                body.useGravity = false;
                body.interpolation = RigidbodyInterpolation.None;
                _bodies[m] = body;
                if (m is QButton btn)
                {
                    TextureAnimator[] a = go.GetComponentsInChildren<TextureAnimator>(true);
                    if (a.Length > 0)
                    {
                        _buttonAnims[btn] = a;
                    }
                }

                // Every child that has a collider gets its own component, so a hit on any part
                // reaches the mover.
                go.AddComponent<QuakeShootable>().Init(world, m);
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                {
                    if (c.gameObject != go)
                    {
                        c.gameObject.AddComponent<QuakeShootable>().Init(world, m);
                    }
                }

                if (m.Shootable)
                {
                    shootable++;
                }

                go.transform.localPosition = Q2L(m.Origin);
            }

            // Triggers with health get a box to shoot at.
            foreach (QTrigger t in world.Triggers)
            {
                if (t.MaxHealth > 0)
                {
                    GameObject tg = new GameObject("ShootTrigger_" + t.E.Index) { layer = layer };
                    tg.transform.SetParent(root, false);
                    Box b = t.Bounds;
                    BoxCollider col = tg.AddComponent<BoxCollider>();
                    col.center = Q2L(b.Center);
                    // The size swaps Y and Z, as Q2L does.
                    col.size = new Vector3(b.Size.X, b.Size.Z, b.Size.Y) * _metersPerUnit;
                    tg.AddComponent<QuakeShootable>().Init(world, t);
                    shootable++;
                }
            }

            // The level's keys.
            foreach (QKey k in world.KeyItems)
            {
                _keys[k] = SpawnKey(k, layer);
            }

            int items = 0;
            foreach (QItem it in world.Items)
            {
                // Each item is tried on its own, so one bad item doesn't stop the rest. Only
                // placed items are counted.
                try
                {
                    if (SpawnItem(it))
                    {
                        items++;
                    }
                }
                catch (Exception e)
                {
                    Log.LogWarning("Item " + it + ": " + e.Message);
                }
            }

            // Simulated monsters, when enabled; they may ride the movers.
            bool simMonsters = Monsters != null && MonstersEnabled;
            Log.LogInfo("Items: " + items + "/" + world.Items.Count + " placed; " + world.TotalMonsters + " monsters"
                + (simMonsters ? " (spawning once the NavMesh is built)" : " not spawned (monsters off): " + world.MonstersWithTargets + " fire their targets when you come near") + ".");
            if (simMonsters)
            {
                List<GameObject> rideables = new List<GameObject>();
                foreach (KeyValuePair<QMover, Rigidbody> kv in _bodies)
                {
                    if (kv.Value != null)
                    {
                        rideables.Add(kv.Value.gameObject);
                    }
                }

                Monsters.Log = Log;
                Monsters.Begin(world, world.Bsp, root, metersPerUnit, layer, rideables);
            }

            int doors = 0, plats = 0, buttons = 0, secretDoors = 0, trains = 0;
            foreach (QMover m in world.Movers)
            {
                // Each mover is counted under the first type it matches.
                if (m is QDoor) { doors++; } else if (m is QPlat) { plats++; } else if (m is QButton) { buttons++; } else if (m is QSecretDoor) { secretDoors++; } else if (m is QTrain) { trains++; }
            }
            Log.LogInfo(string.Format("Entities: {0} doors, {1} secret doors, {2} plats, {3} buttons, {4} trains, {5} triggers, {6} keys, {7} secrets, {8} shootable.",
                doors, secretDoors, plats, buttons, trains, world.Triggers.Count, world.KeyItems.Count, world.SecretsTotal, shootable));
        }

        /// <summary>
        /// This destroys the spawned keys, items and templates and disposes their builders. The
        /// mover bodies belong to the level models and are only forgotten. With World null,
        /// FixedUpdate does nothing.
        /// </summary>
        public void Clear()
        {
            foreach (KeyValuePair<QKey, GameObject> kv in _keys)
            {
                if (kv.Value != null)
                {
                    Destroy(kv.Value);
                }
            }

            foreach (KeyValuePair<QItem, GameObject> kv in _items)
            {
                if (kv.Value != null)
                {
                    Destroy(kv.Value);
                }
            }

            foreach (KeyValuePair<string, GameObject> kv in _boxTemplates)
            {
                if (kv.Value != null)
                {
                    Destroy(kv.Value);
                }
            }

            foreach (LevelBuilder b in _boxBuilders)
            {
                b.Dispose();
            }

            _keys.Clear();
            _bodies.Clear();
            _buttonAnims.Clear();
            _items.Clear();
            _boxTemplates.Clear();
            _boxBuilders.Clear();
            if (Monsters != null)
            {
                Monsters.Clear();
            }

            _swimming = false;
            // The static swim flag is cleared too, so it can't outlive this level.
            SwimPatch.Swimming = false;
            World = null;
            _root = null;
            CenterPrint.Hide();
        }

        private Vector3 Q2L(Vec3 q)
        {
            // Map units have Z up and the game has Y up, so Y and Z are swapped and scaled by _metersPerUnit.
            // For example, with _metersPerUnit = 0.025, (64, 0, 32) becomes (1.6, 0.8, 0).
            return new Vector3(q.X, q.Z, q.Y) * _metersPerUnit;
        }

        private Vector3 Q2W(Vec3 q)
        {
            // Without a root this returns root-local coordinates.
            return _root != null ? _root.TransformPoint(Q2L(q)) : Q2L(q);
        }

        private Vec3 W2Q(Vector3 w)
        {
            // _root must be set and _metersPerUnit must be nonzero.
            Vector3 l = _root.InverseTransformPoint(w) / _metersPerUnit;
            return new Vec3(l.x, l.z, l.y);
        }

        private void FixedUpdate()
        {
            if (World == null || _root == null)
            {
                return;
            }

            // The player is fed to the simulation before Tick, so triggers see his current
            // position.
            FeedPlayer();

            // Health: the simulation works on Quake's 0-100 scale, so the body's health is rescaled into it,
            // unless the simulation has a change of its own pending.
            FistVR.FVRPlayerBody body = FistVR.GM.CurrentPlayerBody;
            float maxHealth = body != null ? body.GetMaxHealthPlayerRaw() : 0f;
            if (Inv != null && body != null && maxHealth > 0f && !Inv.HealthChanged)
            {
                // The body's health is rescaled to 0-100 before the tick. For example, 50 of 200
                // becomes 25. A pending change from the simulation is not overwritten.
                Inv.Health = body.Health / maxHealth * 100f;
            }

            // Ride any moving platform the player is standing on by carrying him with it.
            QMover riding = null;
            Vec3 before = default(Vec3);
            FistVR.FVRMovementManager mm = FistVR.GM.CurrentMovementManager;
            if (mm != null && !FistVR.GM.IsDead())
            {
                // The platform and its origin are taken before Tick, so the carry below is this
                // tick's movement.
                foreach (QMover m in World.Movers)
                {
                    if (!m.Dead && _bodies.ContainsKey(m) && World.PlayerRides(m.Abs))
                    {
                        riding = m;
                        before = m.Origin;
                        break;
                    }
                }
            }

            World.Tick(Time.fixedDeltaTime);

            if (riding != null)
            {
                Vec3 carry = riding.Origin - before;
                // Keep his feet on top of a rising platform, or of a still one within a step.
                float top = riding.Abs.Max.Z - World.PlayerFeetZ;
                // The top snap applies while the platform rises, or while it is still and its top
                // is at most 18 units above the feet; a descending platform is never snapped. For
                // example, a lift rising 4 units whose top is 6 above the feet carries him up 6.
                if (top > 0f && (carry.Z > 0f || carry.Z == 0f && top <= 18f))
                {
                    carry = new Vec3(carry.X, carry.Y, Math.Max(carry.Z, top));
                }

                if (carry.X != 0f || carry.Y != 0f || carry.Z != 0f)
                {
                    // TransformVector applies the root's rotation and scale but not its position,
                    // since carry is a displacement.
                    mm.transform.position += _root.TransformVector(Q2L(carry));
                }
            }

            // Water: with the player in water, swim instead of walking.
            Swim(mm);

            // This writes back after the tick, and only while alive, then clears the flag so the
            // next step reads the body again.
            if (Inv != null && Inv.HealthChanged && body != null && maxHealth > 0f && !FistVR.GM.IsDead())
            {
                body.Health = Inv.Health / 100f * maxHealth;
                Inv.HealthChanged = false;
            }

            // Pressed buttons show their alternate textures.
            foreach (KeyValuePair<QButton, TextureAnimator[]> kv in _buttonAnims)
            {
                foreach (TextureAnimator a in kv.Value)
                {
                    if (a != null)
                    {
                        a.Alternate = kv.Key.Pressed;
                    }
                }
            }

            foreach (KeyValuePair<QMover, Rigidbody> kv in _bodies)
            {
                if (kv.Value == null)
                {
                    continue;
                }

                // Move the brush to its new place, both the transform and the body.
                Vector3 target = _root.TransformPoint(Q2L(kv.Key.Origin));
                // A squared distance of 1e-8 is 0.1 mm; brushes that didn't move are not written.
                if ((kv.Value.position - target).sqrMagnitude > 1e-8f)
                {
                    // Both the transform and the body are set, so they agree within this step.
                    kv.Value.transform.position = target;
                    kv.Value.position = target;
                }
            }

        }

        // -- Underwater ---------------------------------------------------------------------------

        private bool _swimming;
        private Vector3 _swimVel;
        private float _dryFor;

        /// <summary>Speed in metres per second at which the player sinks while not steering.</summary>
        public const float SinkSpeed = 0.6f;

        private void Swim(FistVR.FVRMovementManager mm)
        {
            FistVR.FVRPlayerBody body = FistVR.GM.CurrentPlayerBody;
            bool active = mm != null && body != null && body.Head != null && World.PlayerPresent
                && !FistVR.GM.IsDead() && FistVR.GM.CurrentPlayerRoot != null;

            // Start swimming when he's deep in; once swimming, waist depth keeps him swimming unless he
            // stands on the bottom.
            bool grounded = active && FeetOnGround();
            // Hysteresis: WaterLevel 2 or more starts a swim, but once swimming, level 1 keeps it
            // going unless the feet are on the ground.
            bool inWater = active && (_swimming
                ? World.WaterLevel >= 2 || World.WaterLevel == 1 && !grounded
                : World.WaterLevel >= 2);

            // A short grace period before leaving the water, so a brief dry moment doesn't end the swim.
            if (_swimming && !inWater && active && _dryFor < 0.25f)
            {
                _dryFor += Time.fixedDeltaTime;
                inWater = true;
            }
            else if (inWater)
            {
                _dryFor = 0f;
            }

            // On every change into or out of the water, both the swim velocity and the touchpad
            // velocity restart from zero.
            if (inWater != _swimming)
            {
                _swimming = inWater;
                SwimPatch.Swimming = inWater;
                _swimVel = Vector3.zero;
                if (mm != null)
                {
                    LocoVel(mm) = Vector3.zero; // start from rest, not whatever the touchpad was doing
                }

                Log.LogInfo(inWater ? "Swimming (" + (World.WaterType == QContents.Lava ? "lava" : World.WaterType == QContents.Slime ? "slime" : "water") + ")."
                    : "Out of the water.");
            }

            if (!inWater)
            {
                return;
            }

            float dt = Time.fixedDeltaTime;
            Transform head = body.Head;

            Vector2 stick = MoveStick(mm); // up = forward, right = strafe right (view-relative)
            float mag = Mathf.Clamp01(stick.magnitude);
            Vector3 dir;
            float target;
            // Below 0.15 on the stick counts as no steering.
            if (mag < 0.15f)
            {
                // No steering: sink slowly.
                dir = Vector3.down;
                target = SinkSpeed;
            }
            else
            {
                // Steer along the view, pitch included.
                Vector3 strafe = Vector3.ProjectOnPlane(head.right, Vector3.up).normalized;
                dir = (head.forward * stick.y + strafe * stick.x).normalized;
                target = mag * SwimSpeed;
            }

            // At waist depth or less, don't swim upward.
            if (World.WaterLevel <= 1 && dir.y > 0f)
            {
                dir.y = 0f;
                // Looking straight up at shallow depth leaves dir at zero, so no speed is added.
                if (dir.sqrMagnitude > 1e-4f)
                {
                    dir.Normalize();
                }
            }

            // Quake's SV_WaterMove: friction first, then accelerate toward the target along the wish
            // direction.
            float sp = _swimVel.magnitude;
            if (sp > 0f)
            {
                // Friction scales the speed by max(0, 1 - 4 dt): at dt 0.02 that is 0.92 per step,
                // and the speed only reaches zero in a single step when dt is 0.25 or more.
                _swimVel *= Mathf.Max(0f, sp - dt * sp * 4.0f) / sp;
            }

            // Accelerate only the part of the velocity along dir that falls short of the target,
            // at most 10 × target × dt per step. For example, target 4 m/s at dt 0.02 gains at
            // most 0.8 m/s a step, and sinking at 0.6 m/s gains at most 0.12.
            float add = target - Vector3.Dot(_swimVel, dir);
            if (add > 0f)
            {
                _swimVel += dir * Mathf.Min(add, 10f * target * dt);
            }

            // Same for the velocity: no rising at waist depth or less.
            if (World.WaterLevel <= 1 && _swimVel.y > 0f)
            {
                _swimVel.y = 0f;
            }

            // Water jump (Quake's SV_CheckWaterJump): holding forward against a ledge climbs onto it.
            if (World.WaterLevel == 2 && stick.y > 0.5f && TryClimbOut(mm, head))
            {
                _swimVel = Vector3.zero;
                return;
            }

            mm.transform.position += Collide(head, _swimVel * dt);
            // The manager's own smoothed velocity is kept at zero while swimming.
            LocoVel(mm) = Vector3.zero;
        }

        /// <summary>The movement hand's touchpad or secondary stick, whichever is pushed further, as X strafe,
        /// Y forward.</summary>
        private static UnityEngine.Vector2 MoveStick(FistVR.FVRMovementManager mm)
        {
            bool right = FistVR.GM.Options != null && FistVR.GM.Options.MovementOptions != null
                && FistVR.GM.Options.MovementOptions.TwinStickLeftRightState == FistVR.MovementOptions.TwinStickLeftRightSetup.RightStickMove;

            if (mm.Hands == null)
            {
                return UnityEngine.Vector2.zero; // the array appears on a later frame than the manager does
            }

            foreach (FistVR.FVRViveHand hand in mm.Hands)
            {
                if (hand != null && hand.IsThisTheRightHand == right)
                {
                    UnityEngine.Vector2 t = hand.Input.TouchpadAxes;
                    UnityEngine.Vector2 s = hand.Input.Secondary2AxisInputAxes;
                    // The axis pushed further wins.
                    return t.sqrMagnitude >= s.sqrMagnitude ? t : s;
                }
            }

            return UnityEngine.Vector2.zero;
        }

        private bool FeetOnGround()
        {
            // This finds ground within 0.06 m below the feet, on the level layer only, ignoring
            // triggers.
            return UnityEngine.Physics.Raycast(FistVR.GM.CurrentPlayerRoot.position + UnityEngine.Vector3.up * 0.1f,
                UnityEngine.Vector3.down, 0.16f, 1 << _layer, UnityEngine.QueryTriggerInteraction.Ignore);
        }

        /// <summary>Sweeps a capsule from above the feet to the head along the move; returns what's allowed and
        /// slides the remainder along whatever it hits, up to three times.</summary>
        private Vector3 Collide(Transform head, Vector3 move)
        {
            int mask = 1 << _layer;
            Vector3 hp = head.position;
            // The capsule's lower point is 0.2 m above the feet but never above 0.05 m under the
            // head, so it keeps its orientation when the head is low.
            Vector3 a = new Vector3(hp.x, Mathf.Min(FistVR.GM.CurrentPlayerRoot.position.y + 0.15f + 0.05f, hp.y - 0.05f), hp.z);
            Vector3 got = Vector3.zero;

            for (int i = 0; i < 3 && move.sqrMagnitude > 1e-10f; i++)
            {
                float d = move.magnitude;
                Vector3 step = move / d;
                RaycastHit hit;
                // The cast reaches 0.01 m past the move, and the hit distance is backed off by
                // that much, so a gap is always left to the surface.
                if (!UnityEngine.Physics.CapsuleCast(a, hp, 0.15f, step, out hit, d + 0.01f, mask, UnityEngine.QueryTriggerInteraction.Ignore))
                {
                    got += move;
                    break;
                }

                float fwd = Mathf.Max(0f, hit.distance - 0.01f);
                got += step * fwd;
                a += step * fwd;
                hp += step * fwd;
                // The rest of the move, and the swim velocity, lose their component into the
                // surface. Any motion still left after three hits is dropped.
                move = Vector3.ProjectOnPlane(move - step * fwd, hit.normal);
                _swimVel = Vector3.ProjectOnPlane(_swimVel, hit.normal);
            }

            return got;
        }

        /// <summary>SV_CheckWaterJump: a wall ahead at mid-body height, free space ahead above the head and a
        /// landing behind the wall within reach - lift the body onto it.</summary>
        private bool TryClimbOut(FistVR.FVRMovementManager mm, Transform head)
        {
            Vector3 fwd = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.01f)
            {
                return false;
            }

            fwd.Normalize();
            int mask = 1 << _layer;
            Vector3 root = FistVR.GM.CurrentPlayerRoot.position;
            // Each probe needs a wall 0.5 m ahead at mid-body height and clear space 0.3 m above
            // the head. Looking 0.45 m ahead and down 2 m, it needs a landing 0.05 to 1.3 m above
            // the feet.
            if (!UnityEngine.Physics.Raycast(new Vector3(head.position.x, (root.y + head.position.y) * 0.5f, head.position.z), fwd, 0.5f, mask, UnityEngine.QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            Vector3 above = head.position + Vector3.up * 0.3f;
            if (UnityEngine.Physics.Raycast(above, fwd, 0.5f, mask, UnityEngine.QueryTriggerInteraction.Ignore))
            {
                return false; // no room to come up
            }

            RaycastHit hit;
            if (!UnityEngine.Physics.Raycast(above + fwd * 0.45f, Vector3.down, out hit, 2.0f, mask, UnityEngine.QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            float rise = hit.point.y - root.y;
            if (rise < 0.05f || rise > 1.3f)
            {
                return false;
            }

            // He is lifted 0.02 m above the landing and moved 0.4 m forward, just short of where
            // it was probed.
            mm.transform.position += Vector3.up * (rise + 0.02f) + fwd * 0.4f;
            Log.LogInfo("Water jump.");
            return true;
        }

        private void OnDisable()
        {
            // The static flag is shared with the patch, so it is cleared whenever this is
            // disabled.
            _swimming = false;
            SwimPatch.Swimming = false;
        }

        private void FeedPlayer()
        {
            FistVR.FVRPlayerBody body = FistVR.GM.CurrentPlayerBody;
            // Hands are cleared first, so none are left over from the last step when the player is
            // absent.
            World.Hands.Clear();
            if (body == null || body.Head == null || FistVR.GM.IsDead())
            {
                World.PlayerPresent = false;
                return;
            }

            Vec3 eyeQ = W2Q(body.Head.position);
            // Without a root transform, the feet are assumed to be 64 units below the eyes.
            Vec3 feetQ = FistVR.GM.CurrentPlayerRoot != null ? W2Q(FistVR.GM.CurrentPlayerRoot.position) : new Vec3(eyeQ.X, eyeQ.Y, eyeQ.Z - 64f);
            // The player box is 32 units square around the eyes. It runs from the feet up to the
            // higher of eyes + 8 and feet + 40. For example, eyes 60 and feet 40 give a top of 80.
            float top = Math.Max(eyeQ.Z + 8f, feetQ.Z + 40f);
            World.PlayerPresent = true;
            World.PlayerFeetZ = feetQ.Z;
            World.Player = new Box(new Vec3(eyeQ.X - 16f, eyeQ.Y - 16f, feetQ.Z), new Vec3(eyeQ.X + 16f, eyeQ.Y + 16f, top));
            Vector3 fwd = body.Head.forward;
            // The head's X and game Z become map X and Y; the vector is flattened to the
            // horizontal but not normalized.
            World.PlayerForward = new Vec3(fwd.x, fwd.z, 0f);
            FistVR.FVRMovementManager mm = FistVR.GM.CurrentMovementManager;
            if (mm != null && mm.Hands != null)
            {
                foreach (FistVR.FVRViveHand h in mm.Hands)
                {
                    if (h != null)
                    {
                        World.Hands.Add(W2Q(h.transform.position));
                    }
                }
            }
        }

        private void HurtPlayer(float quakeDamage)
        {
            FistVR.FVRPlayerBody body = FistVR.GM.CurrentPlayerBody;
            if (body == null)
            {
                return;
            }

            // Quake damage is on a 0-100 scale; rescale it to the body's maximum health.
            float maxHealth = body.GetMaxHealthPlayerRaw();
            if (maxHealth > 0f)
            {
                // Damage is on a 0-100 scale. For example, 25 with a maximum of 200 registers 50.
                body.RegisterPlayerHit(quakeDamage / 100f * maxHealth, false, 0);
            }
        }

        private void OnRemoved(QThing t)
        {
            if (t is QMover m && _bodies.TryGetValue(m, out Rigidbody b) && b != null)
            {
                // A removed mover is hidden, not destroyed; it stays in _bodies.
                b.gameObject.SetActive(false);
            }

            if (t is QItem it)
            {
                OnItemTaken(it);
            }

            if (t is QMonster mon && Monsters != null)
            {
                Monsters.Remove(mon);
            }

            if (t is QKey k && _keys.TryGetValue(k, out GameObject g) && g != null)
            {
                Destroy(g);
            }
        }

        /// <summary>Builds a pickup: its .bsp or .mdl model if we can decode it, otherwise a stand-in colored by
        /// kind; weapons go to the ammo pouch instead.</summary>
        private bool SpawnItem(QItem it)
        {
            ItemDef d = it.Def;
            // Put it on the floor: find the ground under its center and rest its mins on it.
            Vec3 mid = new Vec3(it.Origin.X + (d.Mins.X + d.Maxs.X) * 0.5f, it.Origin.Y + (d.Mins.Y + d.Maxs.Y) * 0.5f, it.Origin.Z + d.Mins.Z + 4f);
            RaycastHit gh;
            if (Physics.Raycast(Q2W(mid), Vector3.down, out gh, 256f * _metersPerUnit, 1 << _layer, UnityEngine.QueryTriggerInteraction.Ignore))
            {
                // Origin is moved so the box's mins rest on the hit. For example, mins Z -24 on
                // ground at Z 0 gives origin Z 24. This changes the item the simulation holds.
                it.Origin = new Vec3(it.Origin.X, it.Origin.Y, W2Q(gh.point).Z - d.Mins.Z);
            }

            if (d.Kind == QItemKind.Weapon)
            {
                if (Pouch == null)
                {
                    // Without a pouch, weapons are not placed and do not count as placed.
                    return false;
                }

                Pouch.SpawnWeapon(it, Q2W(it.Origin), it.E != null ? it.E.Float("angle", 0f) : 0f);
                return true;
            }

            GameObject root = null;
            if (d.Model.EndsWith(".bsp"))
            {
                GameObject tpl = BoxTemplate(d.Model);
                if (tpl != null)
                {
                    root = UnityEngine.Object.Instantiate(tpl);
                    root.SetActive(true);
                    root.transform.SetParent(_root, false);
                    root.transform.localPosition = Q2L(it.Origin);
                }
            }

            if (root == null && d.Model.EndsWith(".mdl"))
            {
                root = MdlItem(d.Model, d.Skin, it.Origin);
            }

            if (root == null)
            {
                root = StandIn(it);
            }

            root.name = "Item_" + (it.E != null ? it.E.ClassName : d.ClassName ?? d.Name);
            _items[it] = root;
            return true;
        }

        /// <summary>A lit .mdl item model under the origin, plus its frame animation; null if it can't be
        /// decoded.</summary>
        private GameObject MdlItem(string model, int skin, Vec3 origin)
        {
            MdlAsset a = MdlLibrary.Get(model);
            if (a == null)
            {
                return null;
            }

            GameObject go = new GameObject("Item");
            go.layer = _layer;
            go.transform.SetParent(_root, false);
            go.transform.localPosition = Q2L(origin);
            MdlModel m = MdlModel.Create(a, go.transform, _layer, skin);
            if (World != null && World.Bsp != null)
            {
                m.SetLight(World.Bsp.LightPoint(origin));
            }

            if (a.File.Frames.Count > 1)
            {
                go.AddComponent<FrameCycler>().Init(m, a.File.Frames.Count);
            }

            return go;
        }

        /// <summary>The decoded box for a .bsp item model (instantiated per item, templates kept for reuse).</summary>
        private GameObject BoxTemplate(string model)
        {
            if (_boxTemplates.TryGetValue(model, out GameObject t))
            {
                return t;
            }

            // A missing model is cached as null, so it is warned about and read only once.
            t = null;
            byte[] data = Fs != null ? Fs.Read(model) : null;
            if (data != null && Palette != null)
            {
                BspFile f = BspFile.Load(data);
                BuildOptions opts = new BuildOptions { PageSize = 256, MetersPerUnit = _metersPerUnit };
                if (BoxOptions != null)
                {
                    opts.LightBoost = BoxOptions.LightBoost;
                    opts.MinLight = BoxOptions.MinLight;
                    opts.SurfaceDetail = BoxOptions.SurfaceDetail;
                }

                LevelGeometryBuilder b = new LevelGeometryBuilder(f, Palette, opts);
                LevelGeometry g = b.Build(model, new List<Entity>());
                LevelBuilder lb = new LevelBuilder(Log);
                t = lb.Build(g, b, Vector3.zero);
                // The builder is kept until Clear disposes it.
                _boxBuilders.Add(lb);
                // Colliders and bodies are stripped from the template, so its instances have no
                // physics presence. The template stays inactive and each copy is activated.
                foreach (Collider c in t.GetComponentsInChildren<Collider>(true))
                {
                    DestroyImmediate(c);
                }

                foreach (Rigidbody r in t.GetComponentsInChildren<Rigidbody>(true))
                {
                    DestroyImmediate(r);
                }

                t.SetActive(false);
            }
            else
            {
                Log.LogWarning("Item model " + model + " not found; using a stand-in.");
            }

            _boxTemplates[model] = t;
            return t;
        }

        private GameObject StandIn(QItem it)
        {
            ItemDef d = it.Def;
            GameObject g = GameObject.CreatePrimitive(d.Kind == QItemKind.Powerup || d.Kind == QItemKind.Sigil ? PrimitiveType.Sphere : PrimitiveType.Cube);
            DestroyImmediate(g.GetComponent<Collider>());
            g.layer = _layer;
            g.transform.SetParent(_root, false);
            Color color;
            if (d.Kind == QItemKind.Armor)
            {
                color = d.Skin == 2 ? new Color(0.8f, 0.15f, 0.1f) : d.Skin == 1 ? new Color(0.85f, 0.75f, 0.15f) : new Color(0.2f, 0.6f, 0.2f);
                g.transform.localScale = new Vector3(28f, 20f, 16f) * _metersPerUnit;
                g.transform.localPosition = Q2L(it.Origin + new Vec3(0f, 0f, 14f));
            }
            else
            {
                color = d.Powerup == QPowerup.Quad ? new Color(0.3f, 0.4f, 1f) : d.Powerup == QPowerup.Pent ? new Color(0.9f, 0.1f, 0.1f) : d.Powerup == QPowerup.Ring ? new Color(0.9f, 0.85f, 0.3f) : d.Powerup == QPowerup.Suit ? new Color(0.3f, 0.8f, 0.3f) : new Color(0.7f, 0.5f, 1f);
                g.transform.localScale = Vector3.one * 22f * _metersPerUnit;
                g.transform.localPosition = Q2L(it.Origin + new Vec3(0f, 0f, -6f));
            }

            Material mat = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Unlit/Texture"));
            if (mat.HasProperty("_Color"))
            {
                mat.color = color;
            }

            g.GetComponent<Renderer>().sharedMaterial = mat;
            g.AddComponent<Spin>();
            return g;
        }

        private void OnItemTaken(QItem it)
        {
            if (_items.TryGetValue(it, out GameObject go) && go != null)
            {
                Destroy(go);
            }

            _items.Remove(it);
        }

        private sealed class Spin : MonoBehaviour
        {
            private void Update()
            {
                transform.Rotate(0f, 120f * Time.deltaTime, 0f, Space.World);
            }
        }

        /// <summary>A key: the level's own .mdl model (w_/m_/b_ by game) where it has one, otherwise a spinning
        /// color-tinted cube.</summary>
        private GameObject SpawnKey(QKey k, int layer)
        {
            // Set it 24 units above the floor, found with a short ray down from just above the spawn point.
            RaycastHit gh;
            // The ray starts 6 units above the spawn point. The key is set 24 units above the hit
            // point; with no hit, its origin stays as given.
            if (Physics.Raycast(Q2W(new Vec3(k.Origin.X, k.Origin.Y, k.Origin.Z + 6f)), Vector3.down, out gh, 20f, 1 << layer, UnityEngine.QueryTriggerInteraction.Ignore))
            {
                k.Origin = new Vec3(k.Origin.X, k.Origin.Y, W2Q(gh.point).Z + 24f);
            }

            // The model prefix is chosen by the level's game: m_ for Hipnotic, b_ for Rogue, w_
            // otherwise. Key 2 is gold and any other value is silver.
            string prefix = World != null && World.WorldType == QGame.Metal ? "m_" : World != null && World.WorldType == QGame.Base ? "b_" : "w_";
            GameObject model = MdlItem("progs/" + prefix + (k.Key == QuakeWorld.GoldKey ? "g_key" : "s_key") + ".mdl", 0, k.Origin);
            if (model != null)
            {
                model.name = "Key_" + (k.Key == QuakeWorld.GoldKey ? "gold" : "silver");
                return model;
            }

            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            DestroyImmediate(g.GetComponent<Collider>());
            g.name = "Key_" + (k.Key == QuakeWorld.GoldKey ? "gold" : "silver");
            g.layer = layer;
            g.transform.SetParent(_root, false);
            // The fallback cube is sized in metres, not scaled by _metersPerUnit, and sits 8 units below the
            // key's origin.
            g.transform.localScale = new Vector3(0.06f, 0.22f, 0.02f);
            g.transform.position = Q2W(new Vec3(k.Origin.X, k.Origin.Y, k.Origin.Z - 8f));
            Renderer r = g.GetComponent<Renderer>();
            Color color = k.Key == QuakeWorld.GoldKey ? new Color(1f, 0.8f, 0.2f) : new Color(0.8f, 0.85f, 0.9f);
            r.sharedMaterial = QuakeFx.ColorMat(color);
            g.AddComponent<Spin>();
            return g;
        }
    }
}
