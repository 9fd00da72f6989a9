/*
 * Spawns and tracks the monsters of a loaded Quake level and resolves the damage that passes
 * between them and the player. Begin calls Clear, which bumps a generation counter, then stores
 * the level and starts a coroutine. That coroutine builds the NavMesh asynchronously from the
 * level's mesh colliders and stands each monster on it. Every coroutine captures the counter and
 * stops once it changes. Update watches the moving brushes and triggers in-place NavMesh rebuilds.
 * A gunfire hook fills static fields that TryLauncherImpact and PelletDamage read. Hitscan and
 * RadiusDamage hurt monsters through the shared All list and the player through HurtPlayer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using FistVR;
using QuakeLoader.Quake;
using UnityEngine;
using UnityEngine.AI;

namespace QuakeLoader.Unity
{
    // Places and runs the monsters of a loaded Quake level. Quake units are inches; S turns them
    // into Unity metres (Q2L / Q2W). The NavMesh is built from the level's collision and rebuilt
    // when a moving brush comes to rest somewhere new.
    public sealed class MonsterManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently awakened manager wins. TryLauncherImpact returns
        /// false while it is null.
        /// </summary>
        public static MonsterManager Instance;
        /// <summary>
        /// Shared registry of live monster components. Clear destroys each entry's object and
        /// empties it. Loops here that can destroy or hurt monsters walk a ToArray copy instead of
        /// the list itself.
        /// </summary>
        public static readonly List<QuakeMonster> All = new List<QuakeMonster>();

        public static QuakeMonster SightEntity;
        public static float SightTime;

        // Set by gunfire and explosions: the player counts as hostile until this time.
        public static float PlayerHostileUntil;

        /// <summary>
        /// LogPellets, LogHit, PlayerBlast and LogExplosion write nothing when this is null.
        /// </summary>
        public ManualLogSource Log;

        /// <summary>
        /// CollectSources reads its direct children by name. Q2W and W2Q fall back to level-local
        /// coordinates when it is null.
        /// </summary>
        public Transform Root;
        /// <summary>
        /// Every raycast here uses the mask 1 &lt;&lt; Layer, so only colliders on this one layer
        /// count.
        /// </summary>
        public int Layer;
        public QuakeWorld World;
        public BspFile Bsp;

        // At most 12 hits get a line each; a new weapon raises the count to at least 6.
        int _hitsToLog = 12;
        /// <summary>
        /// Default of metres per inch, overwritten by Begin. For example, 64 Quake units times
        /// 0.0254 gives 1.6256 m.
        /// </summary>
        public float S = 0.0254f;
        /// <summary>
        /// HitPoints returns exactly this value for a 500 J hit.
        /// </summary>
        public float NineMil = 10;

        /// <summary>
        /// Applied to explosive hits in HitPoints before rounding.
        /// </summary>
        public float ExplosiveScale = 3;

        public float ReactionTime = 0.5f;
        /// <summary>
        /// Starting at -10 keeps SameAsLastBlast false until the first blast, because Time.time +
        /// 10 is never under 0.6.
        /// </summary>
        float _lastBlastTime = -10;

        /// <summary>
        /// The handle is needed to remove the data again. The data object itself is updated in
        /// place by RebuildNav.
        /// </summary>
        NavMeshDataInstance _nav;
        NavMeshData _navData;
        /// <summary>
        /// Generation counter. Coroutines compare their captured value with it and quit when Clear
        /// has moved it on.
        /// </summary>
        int _gen;
        /// <summary>
        /// Caps the placement diagnostics in Place at three lines per level.
        /// </summary>
        int _placeFailsLogged;
        /// <summary>
        /// Transforms of the moving brushes passed to Begin. Their poses drive rebuilds, and their
        /// solid colliders feed the NavMesh.
        /// </summary>
        readonly List<Transform> _movers = new List<Transform>();
        /// <summary>
        /// The first build stores these two fields, and every later rebuild reuses them.
        /// </summary>
        NavMeshBuildSettings _navSettings;
        Bounds _navBounds;
        /// <summary>
        /// A rebuild is wanted but has not started yet.
        /// </summary>
        bool _navDirty;
        /// <summary>
        /// Also true during the first build, so Update cannot start a rebuild that would overlap
        /// it.
        /// </summary>
        bool _navRebuilding;
        /// <summary>
        /// Update samples the brush poses at most every 0.2 s.
        /// </summary>
        float _nextPoseCheck;
        /// <summary>
        /// Enforces a 0.5 s gap after each finished rebuild.
        /// </summary>
        float _nextRebuildAllowed;
        /// <summary>
        /// Separate budgets for the player-blast log and the H3VR explosion log.
        /// </summary>
        int _blastsToLog = 8;
        int _explosionsToLog = 8;

        void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Quake is Z-up and Unity is Y-up, so Y and Z swap while scaling. For example, (100, 200,
        /// 300) with S = 0.0254 becomes (2.54, 7.62, 5.08).
        /// </summary>
        public Vector3 Q2L(Vec3 q) => new Vector3(q.X * S, q.Z * S, q.Y * S);

        public Vector3 Q2W(Vec3 q) => Root != null ? Root.TransformPoint(Q2L(q)) : Q2L(q);

        /// <summary>
        /// Exact inverse of Q2W: back to level-local space, divide by S, then swap Y and Z back.
        /// </summary>
        public Vec3 W2Q(Vector3 w)
        {
            Vector3 l = Root != null ? Root.InverseTransformPoint(w) : w;
            Vector3 q = l / S;
            return new Vec3(q.x, q.z, q.y);
        }

        /// <summary>
        /// Clear must run first. It cancels the previous level's coroutines and unhooks gunfire,
        /// and the new generation it creates is the one the build coroutine captures.
        /// </summary>
        public void Begin(QuakeWorld world, BspFile bsp, Transform root, float s, int layer, List<GameObject> movers)
        {
            Clear();
            World = world;
            Bsp = bsp;
            Root = root;
            S = s;
            Layer = layer;
            _hitsToLog = 12;
            _placeFailsLogged = 0;
            _movers.Clear();
            // Null entries are skipped, and only the transforms are kept.
            if (movers != null) foreach (var m in movers) if (m != null) _movers.Add(m.transform);
            // The world calls Telefrag with a teleport destination in Quake coordinates.
            world.Telefrag = Telefrag;
            HookGunfire(true);
            // The null second argument is the doors list, and the build reads only the generation.
            StartCoroutine(BuildAndSpawn(_gen, null));
        }

        public void Clear()
        {
            _gen++; // cancels the coroutines
            StopAllCoroutines();
            // Destroying works from a copy of the list, and All is emptied right after.
            foreach (var m in All.ToArray()) if (m != null) Destroy(m.gameObject);
            All.Clear();
            QuakeMissile.ClearAll();
            QuakeGib.ClearAll();
            QuakeFx.ClearAll();
            // The handle is removed only when valid, then reset. This keeps a second Clear from
            // removing it twice.
            if (_nav.valid) NavMesh.RemoveNavMeshData(_nav);
            _nav = default; _navData = null;
            // Empties the pose maps so that stale transforms from the old level are never
            // compared.
            _movers.Clear(); _builtPose.Clear(); _lastPose.Clear();
            _navDirty = false; _navRebuilding = false; _navRebuildsLogged = 0;
            SightEntity = null;
            World = null; Root = null; Bsp = null;
            // Static gunfire state such as _lastSlot and PlayerHostileUntil is not reset here.
            HookGunfire(false);
        }

        // Everything standing where the teleport lands is killed.
        void Telefrag(Vec3 origin)
        {
            // Monsters already dead, or whose Contains check fails with a margin of 16, are
            // skipped. A monster with a Telefragged callback runs it instead of dying with 50000
            // damage.
            var at = Q2W(origin);
            foreach (var m in All.ToArray())
            {
                if (m == null || m.IsDead || !m.Contains(at, 16f)) continue;
                if (m.Q != null && m.Q.Telefragged != null) m.Q.Telefragged();
                else m.Die(true, 50000f);
            }
        }

        public void Remove(QMonster q)
        {
            // Destroys every component bound to q. Removing the entries from All is not done here.
            foreach (var m in All.ToArray()) if (m != null && m.Q == q) Destroy(m.gameObject);
        }

        // Pellets per shell by round type, read from the round prefab on first use.
        static readonly Dictionary<FireArmRoundType, int> PelletCache = new Dictionary<FireArmRoundType, int>();

        void HookGunfire(bool on)
        {
            // Drops any earlier subscription first, so at most one scene is hooked. An exception
            // while unsubscribing is swallowed.
            if (_hooked != null) { try { _hooked.ShotFiredEvent -= OnShotFired; } catch (System.Exception) { } _hooked = null; }
            if (!on) return;
            var scene = GM.CurrentSceneSettings;
            // With no current scene settings, gunfire stays unhooked until the next Begin.
            if (scene == null) return;
            scene.ShotFiredEvent += OnShotFired;
            _hooked = scene;
        }
        FVRSceneSettings _hooked;

        static QuakeSlot? _lastSlot;
        static float _lastShotTime;
        void OnShotFired(FVRFireArm firearm)
        {
            // Every shot, from any gun, makes the player hostile for one second.
            PlayerHostileUntil = Time.time + 1f;
            // Only guns registered in AmmoPouch.GunSlots count as Quake weapons. Any other shot
            // sets _lastSlot to null, which makes PelletDamage return 0 and TryLauncherImpact
            // return false.
            if (firearm != null && AmmoPouch.GunSlots.TryGetValue(firearm.GetInstanceID(), out var slot))
            {
                if (_lastSlot != slot) _hitsToLog = Mathf.Max(_hitsToLog, 6); // a new weapon gets its lines printed
                _lastSlot = slot;
                _lastShotTime = Time.time;
                _lastPellets = Pellets(firearm.RoundType);
                if (slot == QuakeSlot.GrenadeLauncher || slot == QuakeSlot.RocketLauncher)
                {
                    // Each launcher shot arms one blast, up to four pending. PlayerBlast consumes
                    // one per explosion.
                    _armedBlasts = Mathf.Min(_armedBlasts + 1, 4);
                    _armedAt = Time.time;
                }
            } else _lastSlot = null;
        }
        static int _lastPellets;
        static int _armedBlasts;
        static float _armedAt;

        Vector3 _lastBlastAt;

        // An explosion while a launcher shot is armed is the player's blast.
        public static bool TryLauncherImpact(Vector3 at)
        {
            // An impact counts only with Instance set, at least one armed blast, the last launcher
            // shot under 6 s ago, and the most recent shot from a launcher. Quad damage multiplies
            // the damage by 4.
            var mm = Instance;
            if (mm == null || _armedBlasts <= 0 || Time.time - _armedAt > 6f) return false;
            if (_lastSlot != QuakeSlot.GrenadeLauncher && _lastSlot != QuakeSlot.RocketLauncher) return false;
            QuakeFx.Explosion(at);
            mm.PlayerBlast(at, ExplosionPatch.QuakeDamage * (QuadPatch.Quad ? 4f : 1f));
            return true;
        }

        // True when a player blast at about this place was just handled.
        public bool SameAsLastBlast(Vector3 at) => Time.time - _lastBlastTime < 0.6f && (at - _lastBlastAt).magnitude < 1.5f;

        int Pellets(FireArmRoundType t)
        {
            // The cache also keeps the fallback of 1 when the prefab lookup throws or finds no
            // round. Each round type is therefore probed and logged once.
            if (PelletCache.TryGetValue(t, out var n)) return n;
            n = 1;
            try
            {
                var prefab = AM.GetRoundSelfPrefab(t, AM.GetDefaultRoundClass(t));
                var go = prefab != null ? prefab.GetGameObject() : null;
                var round = go != null ? go.GetComponent<FVRFireArmRound>() : null;
                // Clamped so that a round reporting 0 projectiles still counts as one pellet.
                if (round != null) n = Mathf.Max(1, round.NumProjectiles);
            } catch (System.Exception) { }
            PelletCache[t] = n;
            Log?.LogInfo($"{t} shells hold {n} pellets.");
            return n;
        }

        // Quake damage per pellet of the last shotgun shot, or 0.
        public static float PelletDamage()
        {
            // Returns 0 unless a registered gun fired within the last 0.5 s with more than one
            // pellet.
            if (!_lastSlot.HasValue || Time.time - _lastShotTime > 0.5f || _lastPellets <= 1) return 0f;
            // The total is split evenly across the pellets. For example, 24 over 8 pellets gives 3
            // per pellet, and the super shotgun's 56 over 8 gives 7.
            if (_lastSlot.Value == QuakeSlot.Shotgun) return 24f / _lastPellets;
            if (_lastSlot.Value == QuakeSlot.SuperShotgun) return 56f / _lastPellets;
            return 0f;
        }

        // --- Plumbing ---

        public static bool Sample(Vector3 p, out NavMeshHit hit, float radius)
        {
            if (!NavMesh.SamplePosition(p, out hit, radius, NavMesh.AllAreas)) return false;
            // Rejects NavMesh points too far above or below p. The vertical limit is max(radius,
            // 1), so radius 2.5 allows 2.5 m while radius 0.5 still allows 1 m.
            return Mathf.Abs(hit.position.y - p.y) <= Mathf.Max(radius, 1f);
        }

        // Where the registered brushes were at the last build, and at the last check.
        struct Pose { public Vector3 Pos; public Quaternion Rot; public bool Active; }
        readonly Dictionary<Transform, Pose> _builtPose = new Dictionary<Transform, Pose>();
        readonly Dictionary<Transform, Pose> _lastPose = new Dictionary<Transform, Pose>();
        int _navRebuildsLogged;

        /// <summary>
        /// Clears the map first, then records every mover that still exists.
        /// </summary>
        void RecordPoses(Dictionary<Transform, Pose> into)
        {
            into.Clear();
            foreach (var t in _movers) if (t != null) into[t] = PoseOf(t);
        }
        static Pose PoseOf(Transform t) => new Pose { Pos = t.position, Rot = t.rotation, Active = t.gameObject.activeInHierarchy };
        /// <summary>
        /// Poses match when the activity flags agree, the positions differ by under 1 cm (squared
        /// 0.0001), and the rotations differ by under 0.5 degrees.
        /// </summary>
        static bool Same(Pose a, Pose b) => a.Active == b.Active && (a.Pos - b.Pos).sqrMagnitude < 0.0001f && Quaternion.Angle(a.Rot, b.Rot) < 0.5f;

        // A brush that has stopped somewhere other than where the NavMesh was built marks it dirty.
        void Update()
        {
            // Does nothing until the first build has created _navData, and at most every 0.2 s
            // after that.
            if (_navData == null || Root == null || _movers.Count == 0 || Time.time < _nextPoseCheck) return;
            _nextPoseCheck = Time.time + 0.2f;
            foreach (var t in _movers)
            {
                if (t == null) continue;
                var now = PoseOf(t);
                // A brush counts as settled only when it has not moved since the previous check. A
                // brush still in motion never marks the NavMesh dirty.
                bool settled = _lastPose.TryGetValue(t, out var last) && Same(now, last);
                _lastPose[t] = now;
                // A settled brush with no recorded build pose counts as moved.
                if (settled && (!_builtPose.TryGetValue(t, out var built) || !Same(now, built))) _navDirty = true;
            }
            // Dirty requests wait out any running rebuild and the cooldown. The flag is cleared
            // before starting, so movement during the rebuild can mark it again.
            if (_navDirty && !_navRebuilding && Time.time >= _nextRebuildAllowed)
            {
                _navDirty = false;
                StartCoroutine(RebuildNav(_gen));
            }
        }

        /// <summary>
        /// Poses are captured before the sources are collected, so the stored build pose matches
        /// the geometry baked in. Settings and bounds come from the first build, so the covered
        /// area never grows.
        /// </summary>
        IEnumerator RebuildNav(int gen)
        {
            _navRebuilding = true;
            var sw = Stopwatch.StartNew();
            var poses = new Dictionary<Transform, Pose>();
            RecordPoses(poses);
            var sources = CollectSources(out _);
            var op = NavMeshBuilder.UpdateNavMeshDataAsync(_navData, _navSettings, sources, _navBounds);
            while (!op.isDone)
            {
                // Clears the busy flag when abandoning, so a later generation can rebuild.
                if (gen != _gen) { _navRebuilding = false; yield break; }
                yield return null;
            }
            if (gen != _gen) { _navRebuilding = false; yield break; }
            int moved = 0;
            // Counts the brushes whose pose differs from the previous build, for the log only.
            foreach (var kv in poses) if (!_builtPose.TryGetValue(kv.Key, out var was) || !Same(was, kv.Value)) moved++;
            _builtPose.Clear();
            foreach (var kv in poses) _builtPose[kv.Key] = kv.Value;
            int reattached = 0;
            // Living monsters are offered a chance to reattach to the updated mesh. The count is
            // only logged.
            foreach (var m in All) if (m != null && !m.IsDead && m.ReattachToNavMesh()) reattached++;
            if (_navRebuildsLogged++ < 20)
                Log.LogInfo($"Monsters: NavMesh updated for {moved} moved brush(es) in {sw.ElapsedMilliseconds} ms{(reattached > 0 ? $"; {reattached} monster(s) put back on it" : "")}.");
            // Starts the 0.5 s cooldown that Update checks.
            _nextRebuildAllowed = Time.time + 0.5f;
            _navRebuilding = false;
        }

        // The world, walls and gates, plus the active movers' solid colliders, with their world bounds.
        List<NavMeshBuildSource> CollectSources(out Bounds bounds)
        {
            bounds = default(Bounds);
            var sources = new List<NavMeshBuildSource>();
            var colliders = new List<MeshCollider>();
            foreach (Transform child in Root)
            {
                var n = child.name;
                if (n == "World" || n.EndsWith("_func_wall") || n.EndsWith("_func_episodegate") || n.EndsWith("_func_bossgate"))
                    colliders.AddRange(child.GetComponentsInChildren<MeshCollider>());
            }
            foreach (var t in _movers)
            {
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                foreach (var mc in t.GetComponentsInChildren<MeshCollider>())
                    if (!mc.isTrigger && !colliders.Contains(mc)) colliders.Add(mc);
            }
            bool any = false;
            foreach (var mc in colliders)
            {
                // Colliders without a mesh add neither a source nor bounds.
                if (mc.sharedMesh == null) continue;
                var toWorld = mc.transform.localToWorldMatrix;
                sources.Add(new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Mesh, sourceObject = mc.sharedMesh, transform = toWorld, area = 0 });
                var b = mc.sharedMesh.bounds;
                // Each bit of i picks min or max on one axis, giving all eight corners. For
                // example, i = 5 (binary 101) takes max x, min y and max z.
                for (int i = 0; i < 8; i++)
                {
                    var p = toWorld.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z));
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                    else bounds.Encapsulate(p);
                }
            }
            // Expand grows the size by 2, which is 1 m on each side. With no colliders, the result
            // is a 2 m box at the origin.
            bounds.Expand(2f);
            return sources;
        }

        IEnumerator BuildAndSpawn(int gen, List<GameObject> doors)
        {
            // Waits one frame before reading the level.
            yield return null;
            if (gen != _gen || Root == null) yield break;
            var sw = Stopwatch.StartNew();
            var settings = NavMesh.GetSettingsByID(0);
            // Agent size follows Quake's player hull. At S = 0.0254 the radius is 0.3556 m, inside
            // the clamp, the height 1.3724 m and the step 0.4872 m.
            settings.agentRadius = Mathf.Clamp(14f * S, 0.2f, 0.45f);
            settings.agentHeight = 56f * S - 0.05f;
            settings.agentClimb = 18f * S + 0.03f;
            settings.agentSlope = 46f;
            settings.minRegionArea = 0.05f;
            var sources = CollectSources(out var bounds);
            // Without sources, _navData stays null, so Update never watches brushes for this
            // level.
            if (sources.Count == 0)
            {
                Log.LogError("Monsters: no level collision for a NavMesh.");
                yield break;
            }
            // The first build counts as a rebuild running, so Update starts none before it ends.
            _navRebuilding = true;
            _navData = new NavMeshData(settings.agentTypeID);
            _nav = NavMesh.AddNavMeshData(_navData);
            var op = NavMeshBuilder.UpdateNavMeshDataAsync(_navData, settings, sources, bounds);
            while (!op.isDone)
            {
                if (gen != _gen) yield break;
                yield return null;
            }
            // The triangle total is used only in the log line.
            int triangles = 0;
            foreach (var src in sources)
            {
                var mesh = src.sourceObject as Mesh;
                if (mesh != null) triangles += mesh.triangles.Length / 3;
            }
            int covered = Coverage();
            Log.LogInfo($"Monsters: NavMesh async build {sw.ElapsedMilliseconds} ms, {sources.Count} sources / {triangles} triangles, bounds {bounds.size.ToString("0")} at {bounds.center.ToString("0")}; covers {covered} of the first monster spots.");
            // If the async build covers none of the sampled spots while the level has monsters, a
            // synchronous build replaces it. Coverage is checked again one frame later.
            if (covered == 0 && World.Monsters.Count > 0)
            {
                if (_nav.valid) NavMesh.RemoveNavMeshData(_nav);
                _navData = NavMeshBuilder.BuildNavMeshData(settings, sources, bounds, Vector3.zero, Quaternion.identity);
                _nav = NavMesh.AddNavMeshData(_navData);
                yield return null;
                if (gen != _gen) yield break;
                covered = Coverage();
                Log.LogInfo($"Monsters: NavMesh rebuilt synchronously; covers {covered} of the first monster spots.");
            }
            // Both pose maps start at the current poses, so brushes resting where they began do
            // not trigger a rebuild.
            _navSettings = settings;
            _navBounds = bounds;
            _navRebuilding = false;
            RecordPoses(_builtPose);
            RecordPoses(_lastPose);
            Log.LogInfo($"Monsters: NavMesh built in {sw.ElapsedMilliseconds} ms ({sources.Count} sources, {_movers.Count} moving brushes at their start positions).");
            int spawned = 0, failed = 0, unknown = 0;
            var failedNames = new List<string>();
            // Walks a copy of the list. Dead or killed entries are skipped, and entries without a
            // definition count as unknown.
            foreach (var q in World.Monsters.ToArray())
            {
                if (gen != _gen || World == null) yield break;
                if (q.Dead || q.Killed) continue;
                if (q.Def == null) { unknown++; continue; }
                QuakeMonster m = null;
                try { m = Place(q); }
                catch (System.Exception ex) { Log.LogWarning($"Monster {q}: {ex.Message}"); }
                if (m != null) spawned++;
                else
                {
                    failed++;
                    // Only the first eight failures are named in the summary.
                    if (failedNames.Count < 8) failedNames.Add(q.E.ClassName + "@" + q.Origin);
                }
                // Yields a frame whenever the spawned count sits at 5, 11, 17 and so on, spreading
                // spawns over frames. Failed entries that follow while the count stays there also
                // yield.
                if (spawned % 6 == 5) yield return null;
            }
            Log.LogInfo($"Monsters: {spawned} spawned"
                + (failed > 0 ? $", {failed} not placed on the NavMesh ({string.Join(", ", failedNames.ToArray())})" : "")
                + (unknown > 0 ? $", {unknown} unknown kinds" : "")
                + $"; total {World.TotalMonsters}. Unplaced ones with targets fire them when you come near.");
        }

        // How many of the first ten moving monsters have NavMesh under them.
        int Coverage()
        {
            // Static monsters and those without a definition are skipped. The check at tried 10
            // stops after ten monsters have been sampled.
            int tried = 0, covered = 0;
            foreach (var q in World.Monsters)
            {
                if (q.Def == null || q.Def.Move == MonsterMove.Static) continue;
                if (tried++ >= 10) break;
                // A spot is covered when a floor was hit and NavMesh lies within 1 m of it, or
                // failing that within 2.5 m.
                if (FloorUnder(q, out var floor) && (Sample(floor, out _, 1f) || Sample(floor, out _, 2.5f))) covered++;
            }
            return covered;
        }

        bool FloorUnder(QMonster q, out Vector3 floor)
        {
            var at = Q2W(q.Origin);
            // The fallback floor lies below the origin by the hull's lower extent. For example,
            // Mins.Z = -24 puts it 0.6096 m down. It is returned even when the ray misses.
            floor = at - Vector3.up * (-q.Def.Mins.Z * S);
            // Casts down at most 2048 Quake units, ignoring triggers, and takes the first hit on
            // the level layer.
            if (Physics.Raycast(at, Vector3.down, out var hit, 2048f * S, 1 << Layer, QueryTriggerInteraction.Ignore))
            {
                floor = hit.point;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gives the combined bounds, in t's local space, of the meshes under t, built from the
        /// eight world-space corners of each mesh. Returns an empty default when there are no
        /// meshes.
        /// </summary>
        static Bounds LocalBounds(Transform t)
        {
            var bounds = default(Bounds);
            bool any = false;
            foreach (var mf in t.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null) continue;
                var b = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var w = mf.transform.TransformPoint(new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z));
                    var p = t.InverseTransformPoint(w);
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                    else bounds.Encapsulate(p);
                }
            }
            return bounds;
        }

        QuakeMonster Place(QMonster q)
        {
            var def = q.Def;
            // Feet sit below the Quake origin by the hull's lower extent, as in FloorUnder.
            var feet = Q2W(q.Origin) - Vector3.up * (-def.Mins.Z * S);
            // Static monsters are spawned at their feet with no NavMesh check.
            if (def.Move == MonsterMove.Static) return QuakeMonster.Spawn(q, this, feet, false, 0f, 0);
            bool found = FloorUnder(q, out var floor);
            // Samples even when no floor was hit, using the fallback point. A miss returns null,
            // and the first three misses log the nearest NavMesh within 50 m.
            if (!Sample(floor, out var hit, 1f) && !Sample(floor, out hit, 2.5f))
            {
                if (_placeFailsLogged++ < 3)
                {
                    bool near = NavMesh.SamplePosition(floor, out var nearest, 50f, NavMesh.AllAreas);
                    Log.LogInfo($"  {q.E.ClassName} at {q.Origin}: floor {(found ? "hit" : "not found")} at {floor.ToString("0.00")}"
                        + (near ? $"; nearest NavMesh {Vector3.Distance(nearest.position, floor).ToString("0.0")} m away at {nearest.position.ToString("0.00")}" : "; no NavMesh within 50 m"));
                }
                return null;
            }
            // Ground monsters get 0. Others keep how far their feet stood above the NavMesh point,
            // never negative.
            float height = def.Move == MonsterMove.Ground ? 0f : Mathf.Max(0f, feet.y - hit.position.y);
            return QuakeMonster.Spawn(q, this, hit.position, true, height, 0);
        }

        // Quake hit points for the energy of an H3VR hit.
        public float HitPoints(float energy, bool explosive)
        {
            // Non-positive energy does no damage. Otherwise the result is at least 1 point.
            if (energy <= 0f) return 0f;
            // Scales with the square root of energy relative to 500 J. For example, 125 J gives 5,
            // 2000 J gives 20, and 2000 J explosive gives 60.
            float hp = NineMil * Mathf.Sqrt(energy / 500f);
            if (explosive) hp *= ExplosiveScale;
            return Mathf.Max(1f, Mathf.Round(hp));
        }

        /// <summary>
        /// LogPellets and LogHit draw on the same _hitsToLog budget.
        /// </summary>
        public void LogPellets(QuakeMonster m, float total, int hits, float each)
        {
            if (_hitsToLog <= 0 || Log == null) return;
            _hitsToLog--;
            Log.LogInfo($"Hit {m.Def.Name}: {total.ToString("0.#")} ({hits} shotgun pellets x {each.ToString("0.##")}, {_lastSlot})");
        }

        public void LogHit(QuakeMonster m, float total, int hits, float max, float raw, bool explosive)
        {
            if (_hitsToLog <= 0 || Log == null) return;
            _hitsToLog--;
            Log.LogInfo($"Hit {m.Def.Name}: {total}"
                + (hits > 1 ? $" ({hits} hits, strongest {max} = {raw.ToString("0")} J)" : $" ({raw.ToString("0")} J)")
                + (explosive ? ", explosive" : ""));
        }

        // True when nothing but monsters (or, with monstersBlock, only self and the dead) lies between a and b.
        public bool Clear(Vector3 a, Vector3 b, QuakeMonster self, bool monstersBlock = false)
        {
            var d = b - a;
            float len = d.magnitude;
            // Points under 0.1 mm apart count as clear.
            if (len < 0.0001f) return true;
            foreach (var h in Physics.RaycastAll(a, d / len, len, 1 << Layer, QueryTriggerInteraction.Ignore))
            {
                var m = h.collider.GetComponent<QuakeMonster>();
                // Any collider on the level layer that is not a monster blocks the line.
                if (m == null) return false;
                if (monstersBlock && m != self && !m.IsDead) return false;
            }
            return true;
        }

        public Vector3 Hitscan(Vector3 from, Vector3 dir, float range, float damage, QuakeMonster attacker)
        {
            var best = default(RaycastHit);
            bool any = false;
            // Keeps the nearest hit, ignoring the attacker and dead monsters.
            foreach (var h in Physics.RaycastAll(from, dir, range, 1 << Layer, QueryTriggerInteraction.Ignore))
            {
                var m = h.collider.GetComponent<QuakeMonster>();
                if (m != null && (m == attacker || m.IsDead)) continue;
                if (!any || h.distance < best.distance) { best = h; any = true; }
            }
            // The player takes the shot only when the cylinder hit is within range and strictly
            // nearer than any collider hit.
            if (RayHitsPlayer(from, dir, out var t) && t <= range && (!any || t < best.distance))
            {
                HurtPlayer(damage);
                return from + dir * t;
            }
            if (!any) return from + dir * range;
            var victim = best.collider.GetComponent<QuakeMonster>();
            if (victim != null) victim.Hurt(damage, attacker, false);
            else QuakeFx.Puff(best.point - dir * 0.03f);
            return best.point;
        }

        // T_RadiusDamage: damage falls off by half a point per Quake unit; the attacker takes half.
        public void RadiusDamage(Vector3 at, float damage, QuakeMonster attacker, QuakeMonster skip, bool skipPlayer = false)
        {
            foreach (var m in All.ToArray())
            {
                if (m == null || m.IsDead || m == skip) continue;
                // Distance is converted to Quake units. For example, 120 damage at 2.54 m (100
                // units) leaves 70 points.
                float dist = Vector3.Distance(at, m.Center) / S;
                float points = damage - 0.5f * dist;
                // A monster needs a clear line from the blast to its centre. Other monsters do not
                // block it.
                if (points <= 0f || !Clear(at, m.Center, m, false)) continue;
                if (m == attacker) points *= 0.5f;
                // An attacker caught in its own blast is hurt with no attacker named.
                m.Hurt(points, attacker == m ? null : attacker, true);
            }
            if (!skipPlayer && GM.CurrentPlayerBody != null && GM.CurrentPlayerBody.Head != null)
            {
                // The player's distance is measured to the feet-to-eyes segment. A clear line to
                // the eyes, or to 0.3 m above the feet, is enough.
                float points = damage - 0.5f * (DistToPlayer(at) / S);
                if (points > 0f && (Clear(at, QuakeMonster.PlayerEye, null) || Clear(at, QuakeMonster.PlayerFeet + Vector3.up * 0.3f, null)))
                    HurtPlayer(points);
            }
        }

        public void PlayerBlast(Vector3 at, float damage)
        {
            // Records the blast's place and time for SameAsLastBlast.
            PlayerHostileUntil = Time.time + 1f;
            _lastBlastAt = at;
            _lastBlastTime = Time.time;
            // Uses up one armed launcher shot if it was armed under 6 s ago.
            if (_armedBlasts > 0 && Time.time - _armedAt < 6f) _armedBlasts--;
            int inReach = 0;
            // Counts the monsters within damage reach by the same falloff, ignoring line of sight,
            // for the log only.
            foreach (var m in All) if (m != null && !m.IsDead && damage - 0.5f * Vector3.Distance(at, m.Center) / S > 0f) inReach++;
            // Player blasts pass skipPlayer, so the player takes no damage from them here.
            RadiusDamage(at, damage, null, null, true);
            if (Log != null && _blastsToLog > 0)
            {
                _blastsToLog--;
                Log.LogInfo($"Explosion: {damage} Quake damage, {inReach} monster(s) in reach.");
            }
        }

        public void LogExplosion(string what)
        {
            if (Log == null || _explosionsToLog <= 0) return;
            _explosionsToLog--;
            Log.LogInfo("H3VR explosion " + what);
        }

        // Quake damage is taken as a percentage of the player's maximum health.
        public static void HurtPlayer(float quakeDamage)
        {
            var body = GM.CurrentPlayerBody;
            if (body == null || quakeDamage <= 0f || GM.IsDead()) return;
            float max = body.GetMaxHealthPlayerRaw();
            // Quake damage is scaled by the maximum health. For example, 25 damage with a raw
            // maximum of 200 registers 50.
            if (max > 0f) body.RegisterPlayerHit(quakeDamage / 100f * max, false, 1);
        }

        // Distance to the segment between the player's feet and eyes.
        public static float DistToPlayer(Vector3 p)
        {
            var eye = QuakeMonster.PlayerEye;
            var feet = QuakeMonster.PlayerFeet;
            // Clamps the height into the feet-to-eyes range and measures from the eye's x and z. A
            // point level with the chest gives its horizontal distance.
            float y = Mathf.Clamp(p.y, Mathf.Min(feet.y, eye.y), Mathf.Max(feet.y, eye.y));
            return Vector3.Distance(p, new Vector3(eye.x, y, eye.z));
        }

        // The ray against an upright cylinder of 16 Quake units radius from the feet to just above the head.
        bool RayHitsPlayer(Vector3 from, Vector3 dir, out float t)
        {
            // The axis is the head's x and z, and it fails when there is no body, no head, or the
            // player is dead.
            t = 0f;
            var body = GM.CurrentPlayerBody;
            if (body == null || body.Head == null || GM.IsDead()) return false;
            var head = body.Head.position;
            var feet = QuakeMonster.PlayerFeet;
            float radius = 16f * S;
            var offset = new Vector2(from.x - head.x, from.z - head.z);
            var flat = new Vector2(dir.x, dir.z);
            float flatSq = flat.sqrMagnitude;
            // Near-vertical rays have no usable horizontal direction and always miss.
            if (flatSq < 1e-6f) return false;
            // The parameter of closest approach to the axis in the horizontal plane. A negative
            // value means the axis lies behind the ray's start.
            float closest = -Vector2.Dot(offset, flat) / flatSq;
            if (closest < 0f) return false;
            float miss = (offset + flat * closest).magnitude;
            if (miss > radius) return false;
            // Half the chord, divided by the horizontal speed, becomes a parameter along dir. The
            // entry point is clamped to 0 when the ray starts inside the cylinder.
            float half = Mathf.Sqrt(radius * radius - miss * miss) / Mathf.Sqrt(flatSq);
            t = Mathf.Max(0f, closest - half);
            float y = from.y + dir.y * t;
            // The entry height must lie between 0.1 m below the feet and 0.15 m above the head.
            return y >= feet.y - 0.1f && y <= head.y + 0.15f;
        }
    }
}
