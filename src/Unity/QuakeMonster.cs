/*
 * Drives one spawned monster as a Unity component. Spawn builds the GameObject, capsule, model
 * child and optional NavMeshAgent from its MonsterDef, and hooks the QMonster callbacks. Update
 * runs Think at a fixed 0.1 s step: it advances one animation frame and then runs the stand, walk
 * or run AI. The frame numbers reach OnFrame, which fires bites, hitscans, missiles and leaps.
 * Hits from the player (Damage) and from other monsters (Hurt) are buffered in fields and applied
 * at the start of the next Update, and may end in Pain or Die. Facing is kept only as _yaw and is
 * pushed to the model child by ApplyFacing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using FistVR;
using UnityEngine;
using UnityEngine.AI;
using QuakeLoader.Quake;

namespace QuakeLoader.Unity
{
    /// <summary>
    /// Implements IFVRDamageable through Damage(Damage), so player weapons reach this component
    /// through the collider that Spawn adds.
    /// </summary>
    public sealed class QuakeMonster : MonoBehaviour, IFVRDamageable
    {
        public QMonster Q;
        public MonsterDef Def;
        /// <summary>
        /// Set only by Die and never cleared; almost every entry point returns early once it is
        /// true.
        /// </summary>
        public bool IsDead { get; private set; }

        MonsterManager M { get { return MonsterManager.Instance; } }
        float S { get { return M.S; } }
        /// <summary>
        /// One generator is shared by all monsters. R yields a value in [0,1) and CR yields one in
        /// [-1,1), which is used for symmetric bullet spread.
        /// </summary>
        static readonly System.Random Rng = new System.Random();
        static float R() { return (float)Rng.NextDouble(); }
        static float CR() { return R() * 2 - 1; }

        /// <summary>
        /// Hidden is used only by Boss until Rise. Rise switches to Run when its animation ends.
        /// Leap hands movement to UpdateLeap. Dead makes Animate hold the last frame.
        /// </summary>
        enum St { Stand, Walk, Run, Melee, Missile, Leap, Pain, Dead, Hidden, Rise }

        St _st;
        string _anim;
        /// <summary>
        /// Model frame indices for the current animation. _seqPos counts frames already shown, so
        /// it equals _seq.Length once the sequence has finished.
        /// </summary>
        int[] _seq = new int[0];
        int _seqPos;
        bool _loop;
        /// <summary>
        /// Time of the next 0.1 s AI step; Update advances it in fixed increments rather than from
        /// the current time.
        /// </summary>
        float _nextThink;
        float _health;
        float _yaw;                          // world degrees (for bullet dir etc.)
        float _attackFinished, _painFinished, _searchTime;
        QuakeMonster _enemyMonster;          // null = player
        bool _hasEnemy;
        QThing _moveTarget;                  // path_corner
        /// <summary>
        /// Damage from Hurt waits here until ApplyDamage. Only the last attacker is kept, so with
        /// mixed sources the infighting target is whoever hit last.
        /// </summary>
        float _pendingDamage; QuakeMonster _pendingFrom; bool _pendingExplosive;
        /// <summary>
        /// Player hits gathered during one frame: _shotMax is the largest single hit, _shotRaw is
        /// the raw damage behind that hit, and pellet hits are counted separately with the latest
        /// pellet damage.
        /// </summary>
        int _shotHits, _pelletHits; float _shotMax, _shotRaw, _pelletDmg; bool _shotExplosive;
        float _nextLight, _nextRepath, _idleSoundAt;

        NavMeshAgent _agent;
        CapsuleCollider _col;
        MdlModel _model;
        Transform _modelT;

        // ---- spawn ---------------------------------------------------- static
        public static QuakeMonster Spawn(QMonster q, MonsterManager mm, Vector3 feet, bool onNav, float hover, int agentType)
        {
            // Returns null when the model asset cannot be loaded, so callers must check the result
            // before using it.
            var def = q.Def;
            var asset = MdlLibrary.Get(def.Model);
            if (asset == null) return null;
            var go = new GameObject("Monster_" + def.ClassName.Replace("monster_", "") + "_" + q.E.Index);
            go.layer = mm.Layer;
            // The parent is set before the position, so the feet position given by the caller is
            // the one that sticks.
            go.transform.SetParent(mm.Root, true);
            go.transform.position = feet;
            var m = go.AddComponent<QuakeMonster>();
            m.Q = q; m.Def = def; m._health = def.Health; m._yaw = q.Yaw;
            float s = mm.S;

            var col = go.AddComponent<CapsuleCollider>();
            // The radius is capped at half the height so the capsule stays valid. For Radius 32
            // and Height 40 it becomes 20·s, which turns the capsule into a sphere.
            col.radius = Mathf.Min(def.Radius * s, def.Height * s * 0.5f);
            col.height = def.Height * s;
            // Centring at half height puts the capsule's bottom at transform.position, which the
            // code treats as the feet.
            col.center = new Vector3(0, def.Height * s * 0.5f, 0);
            m._col = col;

            var modelT = new GameObject("Model").transform;
            modelT.gameObject.layer = mm.Layer;
            modelT.SetParent(go.transform, false);
            // Raises the model by -Mins.Z map units, the same offset that the Origin property
            // adds. For Mins.Z = -24 the model sits 24·s above the feet.
            modelT.localPosition = new Vector3(0, -def.Mins.Z * s, 0);
            m._modelT = modelT;
            m._model = MdlModel.Create(asset, modelT, mm.Layer);
            m._model.Spin = false;

            if (onNav)
            {
                var ag = go.AddComponent<NavMeshAgent>();
                ag.agentTypeID = agentType;
                // The agent radius is clamped to 0.2–0.9 independently of the collider radius.
                ag.radius = Mathf.Clamp(def.Radius * s, 0.2f, 0.9f);
                ag.height = def.Height * s;
                ag.speed = def.WalkSpeed * s;
                ag.acceleration = 40f;
                // With no agent rotation, the transform never turns. Only _yaw and the model
                // child's local rotation express facing.
                ag.angularSpeed = 0f;
                ag.updateRotation = false;
                ag.autoBraking = true;
                ag.stoppingDistance = 0.1f;
                ag.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
                // A starting hover height. UpdateHover and UpdateSwim later drive baseOffset, and
                // Land resets it to 0.
                ag.baseOffset = hover;
                m._agent = ag;
                // The agent stays stopped until AiWalk or AiRun gives it a destination.
                if (ag.isOnNavMesh) ag.isStopped = true;
            }

            q.Spawned = true;
            q.Woken = m.OnUsed;
            q.Teleported = m.OnTeleported;
            // A telefrag always gibs: gibForce is true, and the large damage value is passed on to
            // the gib throw speed.
            q.Telefragged = delegate { m.Die(true, 50000f); };
            q.Struck = m.OnStruck;

            // The boss starts invisible and without a collider. Damage and Hurt ignore it while
            // Hidden; OnUsed or OnStruck call Rise to reveal it.
            if (def.Kind == MonsterKind.Boss)
            {
                m._st = St.Hidden;
                m._model.Visible = false;
                col.enabled = false;
            }
            else
            {
                // path_corner target makes it start walking
                var tgt = mm.World.FindFirst(q.Target);
                if (tgt != null && tgt.E != null && tgt.E.ClassName == "path_corner")
                {
                    m._moveTarget = tgt;
                    m.SetAnim(def.Walk, true);
                    m._st = St.Walk;
                }
                else { m.SetAnim(def.Stand, true); m._st = St.Stand; }
            }
            // The first think comes 0.1–0.2 s after spawn, which spreads monsters spawned together
            // over different frames.
            m._nextThink = Time.time + R() * 0.1f + 0.1f;
            m.ApplyFacing();
            return m;
        }

        /// <summary>
        /// MonsterManager.All tracks only enabled monsters, so a deactivated object drops out of
        /// the list.
        /// </summary>
        void OnEnable() { MonsterManager.All.Add(this); }
        void OnDisable() { MonsterManager.All.Remove(this); }

        // ---- coordinates ---------------------------------------------- query
        public Vector3 Feet { get { return transform.position; } }
        /// <summary>
        /// Origin is the map-origin point: the feet raised by -Mins.Z, scaled to Unity units.
        /// </summary>
        public Vector3 Origin { get { return transform.position + Vector3.up * (-Def.Mins.Z * S); } }
        public Vector3 Center { get { return transform.position + Vector3.up * (Def.Height * S * 0.5f); } }
        /// <summary>
        /// The eye is 25 map units above Origin; sight checks and ranges start here.
        /// </summary>
        Vector3 Eye { get { return Origin + Vector3.up * (25f * S); } }
        static FVRPlayerBody Body { get { return GM.CurrentPlayerBody; } }
        public static Vector3 PlayerEye { get { return Body.Head.position; } }
        public static Vector3 PlayerFeet
        {
            // Takes the head's x/z at the player root's height. When no root exists, it falls back
            // to 1.5 below the head.
            get { var p = Body.Head.position; return GM.CurrentPlayerRoot != null ? new Vector3(p.x, GM.CurrentPlayerRoot.position.y, p.z) : p - Vector3.up * 1.5f; }
        }
        /// <summary>
        /// Puts the player's origin 24 map units above the feet, so monster-to-player and
        /// monster-to-monster distances use comparable points.
        /// </summary>
        public Vector3 PlayerOrigin { get { return PlayerFeet + Vector3.up * (24f * S); } }
        /// <summary>
        /// A monster enemy counts only while it is alive and active. Otherwise every Enemy*
        /// property silently falls back to the player.
        /// </summary>
        bool EnemyIsMonster { get { return _enemyMonster != null && !_enemyMonster.IsDead && _enemyMonster.gameObject.activeInHierarchy; } }
        Vector3 EnemyOrigin { get { return EnemyIsMonster ? _enemyMonster.Origin : PlayerOrigin; } }
        Vector3 EnemyEye { get { return EnemyIsMonster ? _enemyMonster.Eye : PlayerEye; } }
        Vector3 EnemyFeet { get { return EnemyIsMonster ? _enemyMonster.Feet : PlayerFeet; } }
        /// <summary>
        /// Horizontal distance from Origin, divided by S, so the result is in map units. All the
        /// range constants in the AI use this scale.
        /// </summary>
        float HDist(Vector3 p) { var d = p - Origin; d.y = 0; return d.magnitude / S; }
        static bool PlayerAlive { get { return Body != null && Body.Head != null && !GM.IsDead(); } }

        // ---- tick + animation ----------------------------------------- loop
        void Update()
        {
            // Nothing runs until the manager and the player's head exist, including pending
            // damage.
            if (M == null || M.Root == null || Body == null || Body.Head == null) return;
            // Shots go first: ApplyShot feeds Hurt, which fills _pendingDamage, so ApplyDamage
            // then applies player damage in the same frame.
            if (_shotHits > 0 || _pelletHits > 0) ApplyShot();
            if (_pendingDamage > 0) ApplyDamage();
            // Fixed 0.1 s steps, at most three per frame. If the schedule lags by more than 0.5 s
            // it is reset. Example: at time 10 with _nextThink 9.0, the first step gives 9.1,
            // which is below 9.5, so it resets to 10.1 and only one Think runs.
            int guard = 0;
            while (Time.time >= _nextThink && guard++ < 3)
            {
                _nextThink += 0.1f;
                if (_nextThink < Time.time - 0.5f) _nextThink = Time.time + 0.1f;
                Think();
            }
            // Leap physics replaces hover and swim for the whole flight, because the agent is
            // disabled while leaping.
            if (_st == St.Leap) UpdateLeap();
            else if (!IsDead && _agent != null && _agent.enabled && Def.Move == MonsterMove.Fly) UpdateHover();
            else if (!IsDead && _agent != null && _agent.enabled && Def.Move == MonsterMove.Swim) UpdateSwim();
            // While running, the monster turns toward its agent velocity at 1.5× turn speed. This
            // step is skipped while it is turning to aim.
            if (_st == St.Run && _agent != null && _agent.enabled)
            {
                // turn towards move direction unless strafing/attacking
                if (_agent.velocity.sqrMagnitude > 0.05f && !_turnToEnemy)
                    TurnTowards(transform.position + _agent.velocity, 1.5f);
            }
            // During attacks or a queued aim, it turns toward the enemy at base speed.
            if (_turnToEnemy || _st == St.Melee || _st == St.Missile)
                TurnTowards(EnemyOrigin, 1.0f);
            ApplyFacing();

            // Light is resampled every 0.5–0.7 s at Origin, with 128 used when no BSP is loaded.
            if (Time.time >= _nextLight && _model != null)
            {
                _nextLight = Time.time + 0.5f + R() * 0.2f;
                _model.SetLight(M.Bsp != null ? M.Bsp.LightPoint(M.W2Q(Origin)) : 128);
            }
            // Each frame, position and yaw are copied back into the QMonster, in map coordinates.
            if (Q != null) { Q.Origin = M.W2Q(Origin); Q.Yaw = _yaw; }
        }

        /// <summary>
        /// Animation advances before the dead check, so death sequences keep playing after IsDead
        /// is set.
        /// </summary>
        void Think()
        {
            Animate();
            if (IsDead) return;
            switch (_st)
            {
                case St.Stand: AiStand(); break;
                case St.Walk: AiWalk(); break;
                case St.Run: AiRun(); break;
                // Rise does nothing here; AnimDone moves it to Run once the rise sequence ends.
                case St.Rise: break;
            }
            // BossThink runs only after AiRun, and only while the state is still Run.
            if (Def.Kind == MonsterKind.Boss && _st == St.Run) BossThink();
        }

        /// <summary>
        /// A null prefix means Stand. A prefix with no frames also falls back to the Stand frames.
        /// Every call restarts the sequence at position 0.
        /// </summary>
        void SetAnim(string prefix, bool loop)
        {
            _anim = prefix ?? Def.Stand;
            _seq = _model != null ? _model.Asset.Sequence(_anim) : new int[0];
            if (_seq.Length == 0 && _model != null) _seq = _model.Asset.Sequence(Def.Stand);
            _loop = loop; _seqPos = 0;
        }

        void Animate()
        {
            // At the end of a sequence: Dead holds its final frame, a looping animation restarts,
            // and otherwise AnimDone decides. If AnimDone did not start a new sequence, the last
            // frame stays shown.
            if (_seq.Length == 0) return;
            if (_seqPos >= _seq.Length)
            {
                if (_st == St.Dead) return;
                if (_loop) _seqPos = 0;
                else { AnimDone(); if (_seqPos >= _seq.Length) return; }
            }
            // _seqPos is 1-based after this increment, and OnFrame frame numbers depend on it.
            _seqPos++;
            _model.SetFrame(_seq[_seqPos - 1], 0.1f);
            OnFrame(_anim, _seqPos);
            // Idle sounds are tried only at the start of a standing or walking loop, at most once
            // per 2 s, with a 20% chance. Idle2 takes half of those plays when it exists.
            if (_seqPos == 1 && _loop && (_st == St.Stand || _st == St.Walk) && Def.Idle != null && Time.time > _idleSoundAt)
            {
                _idleSoundAt = Time.time + 2f;
                if (R() < 0.2f) Sound(Def.Idle2 != null && R() < 0.5f ? Def.Idle2 : Def.Idle, 0.6f);
            }
        }

        /// <summary>
        /// Attacks and pain hand control back to the chase. Every other state simply replays its
        /// sequence from the start.
        /// </summary>
        void AnimDone()
        {
            switch (_st)
            {
                case St.Melee: case St.Missile: case St.Pain: HuntTarget(false); break;
                case St.Rise: _st = St.Run; _hasEnemy = true; SetAnim(Def.Walk, true); break;
                case St.Dead: case St.Leap: break; // hold last frame
                default: _seqPos = 0; break;
            }
        }

        // ---- monster AI (progs/ai.qc) ---------------------------------
        void AiStand() { FindTarget(); }

        /// <summary>
        /// Follows the chain of path_corner targets. Within 24 map units of the current corner it
        /// moves to the next one, and a broken chain leaves the monster standing. The route is
        /// repathed every 0.5 s.
        /// </summary>
        void AiWalk()
        {
            if (FindTarget()) return;
            if (_moveTarget == null || _agent == null || !_agent.enabled || !_agent.isOnNavMesh) return;
            var goal = M.Q2W(_moveTarget.E.Origin);
            if (HDist(goal) < 24f)
            {
                var next = M.World.FindFirst(_moveTarget.Target);
                _moveTarget = next != null && next.E != null && next.E.ClassName == "path_corner" ? next : null;
                if (_moveTarget == null) { _agent.isStopped = true; _st = St.Stand; SetAnim(Def.Stand, true); return; }
                goal = M.Q2W(_moveTarget.E.Origin);
            }
            _agent.speed = Def.WalkSpeed * S;
            if (Time.time >= _nextRepath)
            {
                _nextRepath = Time.time + 0.5f;
                NavMeshHit hit;
                if (MonsterManager.Sample(goal, out hit, 3f)) { _agent.SetDestination(hit.position); _agent.isStopped = false; }
            }
        }

        // FindTarget() in ai.qc. True = has a target and transitioned to run.
        bool FindTarget()
        {
            // A dead player is never targeted.
            if (!PlayerAlive) return false;
            bool heardStepping = false;
            Vector3 targetEye, targetOrigin;
            // If another monster spotted something within the last 0.15 s and this one has neither
            // spawn flag bit 0 nor bit 1 set, sight is tested against that monster instead of the
            // player. The ring check is skipped, the sight sound is suppressed, and the player
            // still becomes the enemy.
            if (MonsterManager.SightEntity != null && MonsterManager.SightEntity != this
                && Time.time - MonsterManager.SightTime < 0.15f
                && (Q.E.SpawnFlags & 3) == 0
                && !MonsterManager.SightEntity.IsDead)
            { heardStepping = true; targetEye = MonsterManager.SightEntity.Eye; targetOrigin = MonsterManager.SightEntity.Origin; }
            else
            {
                // A player holding the ring powerup is never sighted directly.
                if (M.World.Inv.Has(QPowerup.Ring, M.World.Time)) return false;
                targetEye = PlayerEye; targetOrigin = PlayerOrigin;
            }
            // The range in map units runs eye to eye. Sightings at 1000 or more are dropped, as
            // are those without a clear line.
            float range = Vector3.Distance(Eye, targetEye) / S;
            if (range >= 1000f) return false;
            if (!M.Clear(Eye, targetEye, null, false)) return false;
            // Under 120 no facing test applies. From 120 to 500 the target must be in front unless
            // the player hurt a monster within the last second. From 500 on it must always be in
            // front.
            if (range >= 120f)
            {   // fov check
                bool front = InFront(targetOrigin);
                if (range < 500f)
                { if (Time.time > MonsterManager.PlayerHostileUntil && !front) return false; }
                else if (!front) return false;
            }
            _enemyMonster = null;
            FoundTarget(!heardStepping);
            return true;
        }

        /// <summary>
        /// A horizontal dot test against the yaw vector (cos, 0, sin). The threshold 0.3 allows
        /// about 72° on either side. A target straight above or below counts as in front.
        /// </summary>
        bool InFront(Vector3 p)
        {
            var d = p - Origin; d.y = 0;
            if (d.sqrMagnitude < 1e-6f) return true;
            float yr = _yaw * Mathf.Deg2Rad;
            return Vector3.Dot(d.normalized, new Vector3(Mathf.Cos(yr), 0, Mathf.Sin(yr))) > 0.3f;
        }

        /// <summary>
        /// Publishes this monster as the sight entity, so nearby monsters can react through
        /// FindTarget within 0.15 s. The first attack is delayed by at least 1 s plus the reaction
        /// time.
        /// </summary>
        void FoundTarget(bool sightSound)
        {
            if (Q != null) Q.Awake = true;
            MonsterManager.SightEntity = this;
            MonsterManager.SightTime = Time.time;
            SightSound();
            _attackFinished = Mathf.Max(_attackFinished, Time.time + 1f + M.ReactionTime);
            _wokeAt = Time.time;
            HuntTarget(true);
        }

        void SightSound()
        {
            switch (Def.Kind)
            {
                // Picks one of four numbered sight samples, 1 to 4.
                case MonsterKind.Enforcer: Sound("enforcer/sight" + (1 + Rng.Next(4)) + ".wav", 1f); break;
                default: if (Def.Sight != null) Sound(Def.Sight, 1f); break;
            }
        }

        /// <summary>
        /// Boss keeps its Walk animation while in Run. For other kinds, zeroing _nextRepath forces
        /// an immediate path update on the next AiRun.
        /// </summary>
        void HuntTarget(bool fresh)
        {
            if (IsDead) return;
            _hasEnemy = true;
            _turnToEnemy = false;
            _st = St.Run;
            if (Def.Kind == MonsterKind.Boss) SetAnim(Def.Walk, true);
            else { SetAnim(Def.Run, true); _nextRepath = 0; }
        }

        /// <summary>
        /// A hidden boss rises. Idle monsters start hunting the player. Monsters already hunting or
        /// attacking are left alone.
        /// </summary>
        void OnUsed()
        {
            // door/use on idle monster = act hostile
            if (IsDead) return;
            if (Def.Kind == MonsterKind.Boss) { if (_st == St.Hidden) Rise(); return; }
            if (_st == St.Stand || _st == St.Walk) { _enemyMonster = null; FoundTarget(true); }
        }

        void AiRun()
        {
            // Static monsters neither chase nor attack from here.
            if (Def.Move == MonsterMove.Static) return;
            // lost the monster target?
            if (_enemyMonster != null && !EnemyIsMonster) { _enemyMonster = null; if (!PlayerAlive) { GoIdle(); return; } }
            if (!EnemyIsMonster && !PlayerAlive) { GoIdle(); return; }

            bool visible = M.Clear(Eye, EnemyEye, null, false);
            if (visible) _searchTime = Time.time + 5f;
            float range = Vector3.Distance(Eye, EnemyEye) / S;

            // finish a deferred attack (monsters only commit when facing)
            if (_aimThen != null)
            {
                _turnToEnemy = true;
                Halt();
                if (FacingEnemy(45f) || Time.time > _aimGiveUp)
                {
                    var a = _aimThen; _aimThen = null; _turnToEnemy = false;
                    if (visible) a();
                }
                return;
            }
            _turnToEnemy = false;

            // No attack is chosen until the reaction time has elapsed after waking.
            if (visible && Time.time >= _wokeAt + M.ReactionTime)
                if (CheckAnyAttack(range)) return;

            // chase along the NavMesh
            if (_agent == null || !_agent.enabled || !_agent.isOnNavMesh) return;
            // The run speed is applied every think because AiWalk sets walk speed on the same
            // agent.
            _agent.speed = Def.RunSpeed * S;
            if (Time.time >= _nextRepath)
            {
                _nextRepath = Time.time + 0.3f;
                NavMeshHit hit;
                Vector3 to = EnemyFeet;
                // Swimmers aim for the target's feet only while a point 0.3 above them is in
                // liquid.
                if (Def.Move == MonsterMove.Swim && M.Bsp != null
                    && !InLiquid(to + Vector3.up * 0.3f))
                    to = Feet;   // target out of the water: stay where we are
                // Samples the NavMesh within 3 first, then within 8. If neither finds the mesh,
                // the previous destination stays.
                if (MonsterManager.Sample(to, out hit, 3f))
                { _agent.SetDestination(hit.position); _agent.isStopped = false; }
                else if (MonsterManager.Sample(to, out hit, 8f))
                { _agent.SetDestination(hit.position); _agent.isStopped = false; }
            }
        }

        /// <summary>
        /// Clears both enemy fields, stops the agent and loops the stand animation, so FindTarget
        /// can wake the monster again.
        /// </summary>
        void GoIdle()
        {
            _hasEnemy = false;
            _enemyMonster = null;
            if (_agent != null && _agent.enabled && _agent.isOnNavMesh) _agent.isStopped = true;
            _st = St.Stand;
            SetAnim(Def.Stand, true);
        }

        // ---- attacks (melee.qc / weapons.qc) ---------------------------
        bool CheckAnyAttack(float range)
        {
            // Boss and OldOne attack through BossThink or not at all.
            if (Def.Kind == MonsterKind.Boss || Def.Kind == MonsterKind.OldOne) return false;
            // d is horizontal distance from Origin, while range is the eye-to-eye distance. close
            // means an eye range under 120.
            float d = HDist(EnemyOrigin);
            bool close = range < 120f;
            if (!M.Clear(Eye, EnemyEye, this, true)) return false;

            // melee first
            switch (Def.Kind)
            {
                // These five kinds return from their case, so they never reach the generic melee
                // or missile rules below.
                case MonsterKind.Dog:
                    // The animation name is copied into a local before it is captured by the
                    // lambda.
                    if (close && d < 100) { string a = Def.Melee; Aim(() => StartMelee(a)); return true; }
                    // A dog leaps only from 80 to 150 horizontal units, half the time, then waits
                    // 1 s.
                    if (Time.time >= _attackFinished && d > 80 && d < 150 && R() < 0.5f) { Aim(StartLeap); _attackFinished = Time.time + 1f; return true; }
                    return false;
                case MonsterKind.Demon:
                    if (close && d < 100) { string a = Def.Melee; Aim(() => StartMelee(a)); return true; }
                    if (Time.time >= _attackFinished && d > 100 && d < 200 && R() < 0.4f) { Aim(StartLeap); _attackFinished = Time.time + 2f; return true; }
                    return false;
                case MonsterKind.Tarbaby:
                    // A tarbaby only leaps: with a 90% chance under 120 range and 40% up to 500,
                    // with a 1 s cooldown.
                    if (Time.time >= _attackFinished && range < 500) { if (R() < (range < 120 ? 0.9f : 0.4f)) { Aim(StartLeap); _attackFinished = Time.time + 1f; return true; } }
                    return false;
                case MonsterKind.Fish:
                    // Fish bite on horizontal distance alone, without the close check.
                    if (d < 80) { string a = Def.Melee; Aim(() => StartMelee(a)); return true; }
                    return false;
                case MonsterKind.Knight:
                    // Knights pick Melee 60% of the time and Melee2 otherwise.
                    if (close && d < 80) { string a = R() < 0.6f ? Def.Melee : Def.Melee2; Aim(() => StartMelee(a)); return true; }
                    return false;
            }
            // A melee starts only within its blow's reach (Bite): the monster stands still while it
            // swings, so one started farther out would miss again and again.
            if (close && Def.Melee != null && d < Def.MeleeRange)
            {
                string anim = Def.Melee2 != null && R() < 0.5f ? Def.Melee2 : Def.Melee;
                Aim(() => StartMelee(anim));
                return true;
            }
            // Missiles need a missile animation, an expired cooldown and a range under 1000.
            if (Def.Missile == null || Time.time < _attackFinished || range >= 1000f) return false;

            // range-weighted chance (closer = more likely)
            float chance = close ? 0.9f : range < 500 ? Def.NearChance : Def.MidChance;
            if (Def.Kind == MonsterKind.Shambler && range > 600) chance = 0;
            if (R() < chance)
            {
                Aim(StartMissile);
                // The cooldown is 0–2 s, plus 2 s for a Shambler.
                _attackFinished = Time.time + 2f * R() + (Def.Kind == MonsterKind.Shambler ? 2f : 0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Measures from the feet; horizontally this matches Origin.
        /// </summary>
        bool FacingEnemy(float within)
        {
            var d = EnemyOrigin - transform.position; d.y = 0;
            if (d.x * d.x + d.z * d.z < 1e-6f) return true;
            float want = Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
            return Mathf.Abs(Mathf.DeltaAngle(_yaw, want)) <= within;
        }

        /// <summary>
        /// Facing within 45° attacks at once. Otherwise AiRun finishes the queued attack later.
        /// </summary>
        void Aim(Action attack)
        {
            if (FacingEnemy(45f)) { attack(); return; }
            Halt();
            _aimThen = attack;
            _aimGiveUp = Time.time + 1.5f;
            _turnToEnemy = true;
        }

        // warps an enabled agent that has left the NavMesh back onto it.
        // Returns false if it is still on the mesh or no mesh is near.
        public bool ReattachToNavMesh()
        {
            // Returns false when there is no agent, it is disabled, or it is already on the mesh.
            if (_agent == null || !_agent.enabled || _agent.isOnNavMesh) return false;
            NavMeshHit hit;
            if (!MonsterManager.Sample(transform.position, out hit, 3f)) return false;
            _agent.Warp(hit.position);
            return true;
        }

        void Halt() { if (_agent != null && _agent.enabled && _agent.isOnNavMesh) _agent.isStopped = true; }

        // ---- melee + missiles -----------------------------------------
        void StartMelee(string anim)
        {
            Halt();
            _st = St.Melee;
            SetAnim(anim, false);
            switch (Def.Kind)
            {
                case MonsterKind.Ogre: Sound("ogre/ogsawatk.wav", 1f); break;
                case MonsterKind.Knight: Sound(R() < 0.5f ? "knight/sword1.wav" : "knight/sword2.wav", 1f); break;
                case MonsterKind.HellKnight: Sound("hknight/slash1.wav", 1f); break;
                case MonsterKind.Dog: Sound("dog/dattack1.wav", 1f); break;
                case MonsterKind.Shambler: Sound(R() < 0.5f ? "shambler/melee1.wav" : "shambler/melee2.wav", 1f); break;
                case MonsterKind.Wizard: case MonsterKind.Demon: break;
            }
        }

        void StartMissile()
        {
            Halt();
            _st = St.Missile;
            SetAnim(Def.Missile, false);
            switch (Def.Kind)
            {
                case MonsterKind.Shambler: Sound("shambler/sattck1.wav", 1f); break;
                case MonsterKind.Shalrath: Sound("shalrath/attack.wav", 1f); break;
                case MonsterKind.Wizard: Sound("wizard/wattack.wav", 1f); break;
                case MonsterKind.HellKnight: Sound("hknight/attack1.wav", 1f); break;
                case MonsterKind.Demon: break;
                case MonsterKind.Zombie: break;
            }
        }

        // per-monster frame events
        void OnFrame(string anim, int k)
        {
            if (IsDead && _st != St.Dead) return;
            switch (Def.Kind)
            {
                case MonsterKind.Army:
                    // Four bullets of 4 damage each, with spread 0.1 on both axes.
                    if (anim == "shoot" && k == 5) { Sound(Def.Attack, 1f); FireBullets(4, 4f, 0.1f); }
                    break;
                case MonsterKind.Dog:
                    if (anim == "attack" && k == 4) Bite(100f, (R() + R() + R()) * 8f, null);
                    if (anim == "leap" && k == 2) Leap(300f, 200f);
                    break;
                case MonsterKind.Ogre:
                    if ((anim == "swing" && k >= 3 && k <= 9) || (anim == "smash" && k >= 7 && k <= 11))
                        Bite(100f, (R() + R() + R()) * 4f, null);
                    if (anim == "shoot" && k == 3) { Sound("weapons/grenade.wav", 1f); FireMissile(MissileKind.Grenade, 0); }
                    break;
                case MonsterKind.Knight:
                    if ((anim == "attackb" && k >= 5 && k <= 10) || (anim == "runattack" && k >= 4 && k <= 9))
                        Bite(80f, (R() + R() + R()) * 3f, null);
                    break;
                case MonsterKind.HellKnight:
                    if ((anim == "slice" && k >= 4 && k <= 8) || (anim == "smash" && k >= 6 && k <= 9))
                        Bite(80f, (R() + R() + R()) * 3f, null);
                    // Frames 6 to 11 fire one spike each, with yaw offsets −12, −6, 0, 6, 12 and
                    // 18.
                    if (anim == "magicc" && k >= 6 && k <= 11) FireMissile(MissileKind.KnightSpike, (k - 8) * 6f);
                    break;
                case MonsterKind.Wizard:
                    // Two spikes fanned ±4 degrees.
                    if (anim == "magatt") { if (k == 5 || k == 8) FireMissile(MissileKind.WizSpike, k == 5 ? -4f : 4f); }
                    break;
                case MonsterKind.Demon:
                    if (anim == "attacka") { if (k == 5 || k == 11) Bite(100f, 10f + 5f * R(), "demon/dhit2.wav"); }
                    if (anim == "leap" && k == 1) Sound(Def.Attack, 1f);
                    // The leap impulse is set here at frame 4; frame 1 only plays the sound.
                    if (anim == "leap" && k == 4) Leap(600f, 250f);
                    break;
                case MonsterKind.Shambler:
                    // A smash deals 0–120 damage, while swingr deals 0–60.
                    if (anim == "smash" && k == 10) Bite(100f, (R() + R() + R()) * 40f, "shambler/smack.wav");
                    if (anim == "swingr" && k == 7) Bite(100f, (R() + R() + R()) * 20f, "shambler/smack.wav");
                    if (anim == "magic" && k == 6) Sound("shambler/sboom.wav", 1f);
                    // Lightning is cast on frames 6, 9, 10 and 11; the sound plays only on 6.
                    if (anim == "magic" && (k == 6 || k == 9 || k == 10 || k == 11)) CastLightning();
                    break;
                case MonsterKind.Zombie:
                    if ((anim == "atta" && k == 13) || (anim == "attb" && k == 14) || (anim == "attc" && k == 12))
                    { Sound(Def.Attack, 1f); FireMissile(MissileKind.ZomGib, 0); }
                    break;
                case MonsterKind.Shalrath:
                    if (anim == "attack" && k == 9) { Sound("shalrath/attack2.wav", 1f); FireMissile(MissileKind.VoreBall, 0); }
                    break;
                case MonsterKind.Enforcer:
                    if (anim == "attack" && (k == 6 || k == 9)) { Sound(Def.Attack, 1f); FireMissile(MissileKind.Laser, 0); }
                    break;
                case MonsterKind.Fish:
                    if (anim == "attack" && (k == 3 || k == 9 || k == 15)) Bite(80f, (R() + R()) * 3f, "fish/bite.wav");
                    break;
                case MonsterKind.Tarbaby:
                    // Vertical launch speed is 200–350 map units per second.
                    if (anim == "jump" && k == 5) Leap(600f, 200f + R() * 150f);
                    break;
                case MonsterKind.Boss:
                    if (anim == "rise" && k == 1) Sound("boss1/out1.wav", 1f);
                    if (anim == "rise" && k == 2) Sound(Def.Sight, 1f);
                    // Two lava balls per attack, launched from mirrored side offsets at 100
                    // forward and 200 up.
                    if (anim == "attack" && (k == 9 || k == 20))
                    {
                        Sound(Def.Attack, 1f);
                        FireMissile(MissileKind.LavaBall, 0,
                            k == 9 ? new Vector3(100, 100, 200) : new Vector3(100, -100, 200));
                    }
                    break;
            }
        }

        // melee hit: only lands when the target is within reach
        void Bite(float reach, float damage, string hitSound)
        {
            _turnToEnemy = true;
            if (HDist(EnemyOrigin) > reach + (EnemyIsMonster ? _enemyMonster.Def.Radius : 16f) - 16f) return;
            if (Mathf.Abs(EnemyOrigin.y - Origin.y) / S > 80) return;
            if (hitSound != null) Sound(hitSound, 1f);
            HurtEnemy(damage);
        }

        /// <summary>
        /// Monsters take damage through Hurt, so it is buffered. The player is hurt directly
        /// through the manager.
        /// </summary>
        void HurtEnemy(float damage)
        {
            if (EnemyIsMonster) _enemyMonster.Hurt(damage, this, false);
            else MonsterManager.HurtPlayer(damage);
        }

        // hitscan shots spread around the shooter->target vector
        void FireBullets(int shots, float damage, float spread)
        {
            var src = Origin + Vector3.up * 8f * S;
            Vector3 dir = (EnemyEye - Vector3.up * 10f * S - src).normalized;
            var right = Vector3.Cross(Vector3.up, dir).normalized;
            var up = Vector3.Cross(dir, right);
            for (int i = 0; i < shots; i++)
            {
                Vector3 d = (dir + right * (CR() * spread) + up * (CR() * spread)).normalized;
                M.Hitscan(src, d, 2048f * S, damage, this);
            }
        }

        // lightning hitscan with a short-lived beam effect
        void CastLightning()
        {
            // Runs from 40 units above Origin to 16 above the enemy origin, with 600 range and 10
            // damage. The beam ends wherever Hitscan reports.
            var src = Origin + Vector3.up * 40f * S;
            var target = EnemyOrigin + Vector3.up * 16f * S;
            Vector3 dir = (target - src).normalized;
            Vector3 end = M.Hitscan(src, dir, 600f * S, 10f, this);
            QuakeFx.Beam(src, end, 0.1f);
        }

        /// <summary>
        /// Also sets _turnToEnemy, so the monster keeps tracking its target while casting.
        /// </summary>
        void FireMissile(MissileKind kind, float yawOffset, Vector3? bossOffset = null)
        {
            _turnToEnemy = true;
            Vector3 src = Origin + Vector3.up * 16f * S;
            if (bossOffset.HasValue)
            {
                var o = bossOffset.Value;
                float yr = _yaw * Mathf.Deg2Rad;
                var fwd = new Vector3(Mathf.Cos(yr), 0, Mathf.Sin(yr));
                var right = new Vector3(-Mathf.Sin(yr), 0, Mathf.Cos(yr));
                // The boss offset is given as forward, side and up in map units, then rotated by
                // the yaw and scaled.
                src = Origin + (fwd * o.x + right * o.y + Vector3.up * o.z) * S;
            }
            // gibs and grenades aim at the origin, everything else slightly above it
            Vector3 aim = kind == MissileKind.ZomGib || kind == MissileKind.Grenade
                ? EnemyOrigin : EnemyOrigin + Vector3.up * 10f * S;
            // The monster enemy, if any, is passed to the missile; null means the player.
            QuakeMissile.Fire(kind, src, aim, yawOffset, this, EnemyIsMonster ? _enemyMonster : null);
        }

        // leap: launch towards target, lands touching something
        void StartLeap()
        {
            Halt();
            _st = St.Missile;
            SetAnim(Def.Leap, false);
            if (Def.Kind == MonsterKind.Tarbaby) SetAnim("jump", false);
        }

        /// <summary>
        /// Faces the target instantly and sets velocity in map units per second. The agent is
        /// disabled so UpdateLeap can move the transform freely, and a 3 s limit forces a landing.
        /// </summary>
        void Leap(float forward, float up)
        {
            FaceNow(EnemyOrigin);
            float yr = _yaw * Mathf.Deg2Rad;
            _leapVel = new Vector3(Mathf.Cos(yr), 0, Mathf.Sin(yr)) * forward + Vector3.up * up;
            _leapTouched = false;
            _leapUntil = Time.time + 3f;
            if (_agent != null) _agent.enabled = false;
            _st = St.Leap;
            if (Def.Kind == MonsterKind.Tarbaby) SetAnim("fly", true);
        }

        /// <summary>
        /// Leap velocity in map units per second; UpdateLeap applies gravity and scale each frame.
        /// </summary>
        Vector3 _leapVel;
        bool _leapTouched;
        float _leapUntil;
        bool _turnToEnemy;
        /// <summary>
        /// Set by Aim, cleared by AiRun, Pain and Die.
        /// </summary>
        Action _aimThen;        // attack queued until the monster faces its target
        float _aimGiveUp;
        float _wokeAt;
        /// <summary>
        /// Feet position of the last frame spent in liquid. Vector3.zero means none has been
        /// recorded yet.
        /// </summary>
        Vector3 _lastWet;
        float _nextBossAttack;

        /// <summary>
        /// Gravity is 800 map units per second squared. The step d is converted to Unity units with
        /// dt·S.
        /// </summary>
        void UpdateLeap()
        {
            float dt = Time.deltaTime;
            _leapVel.y -= 800f * dt;
            Vector3 d = _leapVel * (dt * S);
            float radius = Mathf.Min(Def.Radius, 24f) * S;
            Vector3 c = Center;
            // touch = damage (leap_touch)
            if (!_leapTouched)
            {
                bool hit = EnemyIsMonster
                    ? Vector3.Distance(c + d, _enemyMonster.Center) < radius + _enemyMonster.Def.Radius * S
                    : MonsterManager.DistToPlayer(c + d) < radius + 16f * S;
                if (hit)
                {
                    _leapTouched = true;
                    float dmg = Def.Kind == MonsterKind.Demon ? 40f + 10f * R() : 10f + 10f * R();
                    if (Def.Kind == MonsterKind.Tarbaby) Sound("blob/hit1.wav", 1f);
                    HurtEnemy(dmg);
                    _leapVel.x = 0; _leapVel.z = 0;
                }
            }
            RaycastHit h;
            // The sphere cast uses only the monster layer and skips this monster's own collider.
            // Surfaces with normal.y above 0.7 count as floor.
            if (Physics.SphereCast(c, radius * 0.9f, d.normalized, out h, d.magnitude + 0.02f, 1 << M.Layer, QueryTriggerInteraction.Ignore)
                && h.collider != _col)
            {
                if (h.normal.y > 0.7f) { Land(); return; }
                // hit a wall: kill horizontal velocity and keep falling
                _leapVel.x = 0; _leapVel.z = 0;
                d = new Vector3(0, d.y, 0);
                if (Physics.SphereCast(c, radius * 0.9f, Vector3.down, out h, Mathf.Max(0, -d.y) + 0.02f, 1 << M.Layer, QueryTriggerInteraction.Ignore)
                    && h.collider != _col) { Land(); return; }
            }
            transform.position += d;
            // Landing after 3 s covers leaps that never meet a floor.
            if (Time.time > _leapUntil) Land();
        }

        /// <summary>
        /// The agent is re-enabled and warped to the nearest mesh within 3, else within 8. Hover
        /// height restarts from 0 and climbs again through UpdateHover.
        /// </summary>
        void Land()
        {
            if (Def.Kind == MonsterKind.Tarbaby) Sound("blob/land1.wav", 1f);
            else if (Def.Kind == MonsterKind.Demon) Sound("demon/dland2.wav", 1f);
            if (_agent != null)
            {
                _agent.enabled = true;
                NavMeshHit hit;
                if (MonsterManager.Sample(transform.position, out hit, 3f)) _agent.Warp(hit.position);
                else if (MonsterManager.Sample(transform.position, out hit, 8f)) _agent.Warp(hit.position);
                _agent.baseOffset = 0;
            }
            // A monster that died in the air keeps its Dead state rather than resuming the chase.
            if (IsDead) return;
            HuntTarget(false);
        }

        // ---- fly/swim hover -------------------------------------------
        // Height above the NavMesh is driven through agent.baseOffset.
        // Swimmers stay below the water surface and are pulled back to the
        // last wet spot when they leave the water.
        void UpdateHover()
        {
            // The agent's nav level is the position minus baseOffset. With an enemy, the flyer
            // aims its top 60% of height below the enemy eye; without one, it hovers 48 units up.
            // Example: height 1.0 and eye 2.0 above the feet give 1.4. A ceiling 2.0 up caps it at
            // 0.95. The height moves at up to 80 units per second.
            if (!_agent.isOnNavMesh) return;
            float feet = transform.position.y - _agent.baseOffset;
            float targetOffset = (_hasEnemy ? EnemyEye.y - Def.Height * 0.6f * S : feet + 48f * S) - feet;
            float cap = CeilingAbove(feet) - Def.Height * S - feet - 0.05f;  // stay below ceiling
            targetOffset = Mathf.Clamp(targetOffset, 0, Mathf.Max(0, cap));
            _agent.baseOffset = Mathf.MoveTowards(_agent.baseOffset, targetOffset, 80f * S * Time.deltaTime);
        }

        /// <summary>
        /// Probes upward in steps of 0.25 (up to 20) for the highest offset that keeps the
        /// monster's top in liquid. If points at 0, 0.25 and 0.5 are wet and 0.75 is dry, the
        /// offset is capped at 0.5.
        /// </summary>
        void UpdateSwim()
        {
            if (!_agent.isOnNavMesh) return;
            float feet = transform.position.y - _agent.baseOffset;
            float targetOffset = (_hasEnemy ? EnemyOrigin.y - Def.Height * 0.4f * S : feet + 24f * S) - feet;
            // highest wet point above the feet
            float top = feet;
            for (float v = 0; v < 20f; v += 0.25f)
            {
                if (!InLiquid(new Vector3(transform.position.x, feet + v + Def.Height * S, transform.position.z))) break;
                top = feet + v;
            }
            targetOffset = Mathf.Clamp(targetOffset, 0, Mathf.Max(0, top - feet));
            _agent.baseOffset = Mathf.MoveTowards(_agent.baseOffset, targetOffset, 80f * S * Time.deltaTime);
            // A swimmer whose center leaves the liquid is warped back to its last wet spot and
            // stopped.
            if (!InLiquid(Center))
            {
                var back = _lastWet;
                if (back != Vector3.zero && _agent.isOnNavMesh) { _agent.Warp(back); _agent.isStopped = true; }
            }
            else _lastWet = transform.position - Vector3.up * _agent.baseOffset;
        }

        bool InLiquid(Vector3 world)
        {
            // Without a BSP every point counts as liquid, so swimmers are never pulled back.
            if (M.Bsp == null) return true;
            int c = M.Bsp.PointContents(M.W2Q(world));
            // Accepts every contents value from QContents.Lava up to QContents.Water inclusive.
            return c <= QContents.Water && c >= QContents.Lava;
        }

        // player damage: collected here and applied on the next Update
        public void Damage(Damage d)
        {
            // Damage totals the larger of total kinetic damage and the blunt, piercing and cutting
            // sum, then adds thermal and energetic damage.
            if (IsDead || d == null || _st == St.Hidden) return;
            float dmg = Mathf.Max(d.Dam_TotalKinetic,
                d.Dam_Blunt + d.Dam_Piercing + d.Dam_Cutting) + d.Dam_Thermal + d.Dam_TotalEnergetic;
            bool explosive = d.Class == FistVR.Damage.DamageClass.Explosive;
            if (explosive) { MonsterManager.PlayerHostileUntil = Time.time + 1f; return; }
            // launcher impacts are resolved by the manager
            if (MonsterManager.TryLauncherImpact(d.point != Vector3.zero ? d.point : Center)) return;

            float full = M.HitPoints(dmg, false);
            // Hits that the manager converts to zero or less are ignored and do not mark the
            // player hostile.
            if (full <= 0f) return;
            // Lets monsters from 120 to 500 units away spot the player outside their field of view
            // for the next second (see FindTarget).
            MonsterManager.PlayerHostileUntil = Time.time + 1f;
            float pel = explosive ? 0f : MonsterManager.PelletDamage();
            // When the manager reports a pellet weapon, each hit counts as one pellet of that
            // fixed damage, and quad is applied later in ApplyShot.
            if (pel > 0f) { _pelletHits++; _pelletDmg = pel; return; }
            if (QuadPatch.Quad) full *= 4f;
            _shotHits++; _shotExplosive |= explosive;
            // Only the strongest hit of the frame is kept; the hit count scales it in ApplyShot.
            if (full > _shotMax) { _shotMax = full; _shotRaw = dmg; }
        }

        // ---- accumulated hits, applied once per frame ----------------------
        void ApplyShot()
        {
            if (_pelletHits > 0)
            {
                float pelletTotal = _pelletHits * _pelletDmg * (QuadPatch.Quad ? 4f : 1f);
                M.LogPellets(this, pelletTotal, _pelletHits, _pelletDmg);
                _pelletHits = 0;
                Hurt(pelletTotal, null, false);
            }
            if (_shotHits == 0) return;
            int shots = _shotHits; float best = _shotMax; bool expl = _shotExplosive;
            _shotHits = 0; _shotMax = 0; _shotExplosive = false;
            float total = Mathf.Round(best * Mathf.Sqrt(shots));
            M.LogHit(this, total, shots, best, _shotRaw, expl);
            Hurt(total, null, expl);
        }

        /// <summary>
        /// Boss and OldOne take no damage here, and a Shambler halves explosive damage. Self-hits
        /// are dropped. OnStruck and Die change health without going through this method.
        /// </summary>
        public void Hurt(float damage, QuakeMonster from, bool explosive)
        {
            if (IsDead || damage <= 0 || _st == St.Hidden) return;
            if (Def.Kind == MonsterKind.Boss || Def.Kind == MonsterKind.OldOne) return;
            if (explosive && Def.Kind == MonsterKind.Shambler) damage *= 0.5f;
            if (from == this) return;
            _pendingDamage += damage; _pendingFrom = from; _pendingExplosive |= explosive;
        }

        /// <summary>
        /// The buffer is cleared before use, so damage queued during death or pain is not applied
        /// twice.
        /// </summary>
        void ApplyDamage()
        {
            float d = _pendingDamage; QuakeMonster from = _pendingFrom;
            _pendingDamage = 0; _pendingFrom = null; _pendingExplosive = false;
            if (IsDead) return;
            QuakeFx.Blood(Center, d);
            _health -= d;
            // Death is checked before infighting or pain, so a killing blow never plays a pain
            // animation.
            if (_health <= 0f) { Die(false, d); return; }
            // infighting: being hurt by another monster sets its target
            if (from != null && from != this && !from.IsDead && from.Def.Kind != Def.Kind)
            {
                _enemyMonster = from;
                if (_st == St.Stand || _st == St.Walk) FoundTarget(false);
            }
            else if (from == null)
            {
                // player attack: wake up and chase
                if (_st == St.Stand || _st == St.Walk) { _enemyMonster = null; FoundTarget(true); }
            }
            // player hits may make it forget the monster target
            if (from == null && _enemyMonster != null && R() < 0.3f) _enemyMonster = null;
            Pain(d);
        }

        /// <summary>
        /// Pain is skipped mid-leap, during cooldown, or when a roll ignores it. With PainIgnore
        /// 40, a 10-damage hit is ignored whenever R exceeds 0.25, about three times in four. A
        /// pain animation cancels any queued aim.
        /// </summary>
        void Pain(float damage)
        {
            if (Def.Kind == MonsterKind.Zombie) { ZombiePain(damage); return; }
            if (Def.PainAnims.Length == 0 || _st == St.Leap) return;
            if (Time.time < _painFinished) return;
            if (Def.PainIgnore > 0f && R() * Def.PainIgnore > damage) return;
            _painFinished = Time.time + Def.PainCooldown;
            if (Def.Pain.Length > 0) Sound(Def.Pain[Rng.Next(Def.Pain.Length)], 1f);
            Halt();
            string anim = Def.PainAnims[0];
            if (Def.PainAnims.Length > 1)
            {
                float r = R();
                switch (Def.Kind)
                {
                    case MonsterKind.Army:
                        // For the Army kind, the painb and painc animations both set a longer 1.1
                        // s cooldown.
                        anim = r < 0.2f ? "pain" : r < 0.6f ? "painb" : "painc";
                        if (r >= 0.2f) _painFinished = Time.time + 1.1f;
                        break;
                    case MonsterKind.Knight: anim = r < 0.85f ? "pain" : "painb"; break;
                    case MonsterKind.Ogre:
                        // For the Ogre kind, the animation is chosen across five bands, and the
                        // last two set a 2 s cooldown.
                        anim = r < 0.25f ? "pain" : r < 0.5f ? "painb" : r < 0.75f ? "painc" : r < 0.88f ? "paind" : "paine";
                        if (r >= 0.75f) _painFinished = Time.time + 2f;
                        break;
                    default: anim = Def.PainAnims[Rng.Next(Def.PainAnims.Length)]; break;
                }
            }
            _aimThen = null;
            _st = St.Pain;
            SetAnim(anim, false);
        }

        // zombie_pain - small hits (< 9) never interrupt unless in pain already
        void ZombiePain(float damage)
        {
            _health = Def.Health; // zombies keep restoring their health
            if (damage < 9f) return;
            // A zombie already in pain is not re-triggered until the pain time runs out.
            if (_st == St.Pain && Time.time < _painFinished) return;
            Sound(Def.Pain[Rng.Next(Def.Pain.Length)], 1f);
            Halt();
            if (damage >= 25f)
            {
                Sound("zombie/z_fall.wav", 1f);
                _st = St.Pain;
                SetAnim("paine", false);
                _painFinished = Time.time + 3f;
                return;
            }
            _painFinished = Time.time + 1f;
            _st = St.Pain;
            SetAnim(Def.PainAnims[Rng.Next(Def.PainAnims.Length)], false);
        }

        // struck by a world event: one point of damage
        void OnStruck()
        {
            if (IsDead) return;
            if (_st == St.Hidden) Rise();
            _health -= 1f;
            if (_health <= 0) { Die(false, 1f); return; }
            if (Def.Pain.Length > 0) Sound(Def.Pain[0], 1f);
            _st = St.Pain;
            SetAnim(Def.PainAnims[Rng.Next(Def.PainAnims.Length)], false);
        }

        /// <summary>
        /// The hunt starts only after the rise sequence ends, when AnimDone switches to Run.
        /// </summary>
        void Rise()
        {
            _model.Visible = true;
            _col.enabled = true;
            _st = St.Rise;
            SetAnim("rise", false);
            _hasEnemy = true;
        }

        // ---- the boss -------------------------------------------------
        void BossThink()
        {
            if (!PlayerAlive) return;
            _turnToEnemy = true;
            if (Time.time >= _nextBossAttack && _st == St.Run)
            {
                _nextBossAttack = Time.time + 2.5f + R() * 1.5f;
                _st = St.Missile;
                SetAnim("attack", false);
            }
        }

        // ---- death (ai.qc Killed) --------------------------------------
        public void Die(bool gibForce, float damage)
        {
            if (IsDead) return;
            IsDead = true;
            bool leaping = _st == St.Leap;
            _st = St.Dead;
            _aimThen = null;
            _pendingDamage = 0;
            if (_agent != null && _agent.enabled && _agent.isOnNavMesh) _agent.isStopped = true;
            float hover = _agent != null && _agent.enabled ? _agent.baseOffset : 0f;
            if (_agent != null) _agent.enabled = false;
            _col.enabled = false;
            // The QMonster is moved to the final position before Kill is called.
            if (Q != null) { Q.Origin = M.W2Q(Origin); Q.Kill(); }

            // every monster except zombies drops its backpack
            if (Def.DropAmount > 0 && M.World != null && Def.Kind != MonsterKind.Zombie)
                M.World.DropBackpack(M.W2Q(Feet + Vector3.up * 24f * S), Def.DropAmmo, Def.DropAmount);

            switch (Def.Kind)
            {
                case MonsterKind.Tarbaby:
                    Sound(Def.Death, 1f);
                    // A tarbaby explodes with 120 radius damage and is removed at once, without a
                    // corpse.
                    M.RadiusDamage(Center, 120f, this, null, false);
                    QuakeFx.Explosion(Center);
                    Destroy(gameObject);
                    return;
                case MonsterKind.OldOne:
                    Sound(Def.Death, 1f);
                    SetAnim("shake", false);
                    CenterPrint.Show("Shub-Niggurath is dead.\nThe End.");
                    return;
            }
            // A monster gibs when forced, when it has no death animation, or when its health is
            // below a nonzero GibHealth. For example, health −50 against GibHealth −40 gibs. Boss
            // and Fish never gib.
            bool gib = gibForce || Def.DeathAnims.Length == 0 || (Def.GibHealth != 0 && _health < Def.GibHealth);
            if (gib && Def.Kind != MonsterKind.Boss && Def.Kind != MonsterKind.Fish)
            {
                Sound(Def.Kind == MonsterKind.Zombie ? "zombie/z_gib.wav" : "player/udeath.wav", 1f);
                QuakeGib.Throw("progs/gib1.mdl", Center, damage);
                QuakeGib.Throw("progs/gib2.mdl", Center, damage);
                QuakeGib.Throw("progs/gib3.mdl", Center, damage);
                if (Def.Head != null) QuakeGib.Throw(Def.Head, Center, damage);
                Destroy(gameObject);
                return;
            }
            Sound(Def.Death, 1f);

            // hovering, leaping and flying corpses fall to the floor
            if (hover > 0f || leaping || Def.Move == MonsterMove.Fly)
            {
                RaycastHit fh;
                if (Physics.Raycast(transform.position + Vector3.up * 0.10f, Vector3.down, out fh, 30f, 1 << M.Layer, QueryTriggerInteraction.Ignore))
                    StartCoroutine(Fall(fh.point));
            }
            // The Dead state makes Animate hold the final frame of the chosen death animation.
            SetAnim(Def.DeathAnims[Rng.Next(Def.DeathAnims.Length)], false);
            _st = St.Dead;
        }

        /// <summary>
        /// Falls with 800 map-unit-per-second-squared gravity, clamped at the floor. The loop ends
        /// within 0.01 of it.
        /// </summary>
        IEnumerator Fall(Vector3 floor)
        {
            float v = 0;
            while (transform.position.y > floor.y + 0.01f)
            {
                v += 800f * S * Time.deltaTime;
                var p = transform.position;
                p.y = Mathf.Max(floor.y, p.y - v * Time.deltaTime);
                transform.position = p;
                yield return null;
            }
        }

        // ---- trigger_teleport arrival ----------------------------------
        void OnTeleported(Vec3 origin, float yaw)
        {
            if (IsDead) return;
            // The arrival origin is lowered by 24 map units to get feet, then snapped to the mesh
            // within 3 if possible.
            var w = M.Q2W(origin - new Vec3(0, 0, 24));
            if (_agent != null && _agent.enabled)
            {
                NavMeshHit hit;
                if (MonsterManager.Sample(w, out hit, 3f)) _agent.Warp(hit.position);
                else _agent.Warp(w);
                // Forces AiRun or AiWalk to choose a new path on the next think.
                _nextRepath = 0;
            }
            else transform.position = w;
            _yaw = yaw;
            ApplyFacing();
            QuakeFx.TeleportFlash(Center);
        }

        // ---- sounds + misc ---------------------------------------------
        public void Sound(string sample, float volume)
        {
            // Null or empty sample names play nothing.
            if (string.IsNullOrEmpty(sample)) return;
            QuakeSfx.Play(sample, Center, volume);
        }

        /// <summary>
        /// An axis-aligned test in map units against Mins and Maxs around Origin, widened on every
        /// side by growUnits.
        /// </summary>
        public bool Contains(Vector3 world, float growUnits)
        {
            var p = M.W2Q(world); var o = M.W2Q(Origin);
            return p.X >= o.X + Def.Mins.X - growUnits && p.X <= o.X + Def.Maxs.X + growUnits
                && p.Y >= o.Y + Def.Mins.Y - growUnits && p.Y <= o.Y + Def.Maxs.Y + growUnits
                && p.Z >= o.Z + Def.Mins.Z - growUnits && p.Z <= o.Z + Def.Maxs.Z + growUnits;
        }

        /// <summary>
        /// Returns the lowest hit point above y. When nothing is hit, it returns 30 above the cast
        /// start.
        /// </summary>
        float CeilingAbove(float y)
        {
            var origin = new Vector3(transform.position.x, y + 0.1f, transform.position.z);
            // The cast starts 0.1 m above y and is capped at 30 m. Other monsters are not treated
            // as ceilings. The hits come in no order, so the lowest is kept.
            float top = origin.y + 30f;
            foreach (var h in Physics.RaycastAll(origin, Vector3.up, 30f, 1 << M.Layer, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == _col) continue;
                if (h.collider.GetComponent<QuakeMonster>() != null) continue; // another monster is not a ceiling
                top = Mathf.Min(top, h.point.y);
            }
            return top;
        }

        /// <summary>
        /// Turns at most 200 degrees per second times speedScale; a scale of 1.5 gives 300 degrees
        /// per second.
        /// </summary>
        void TurnTowards(Vector3 p, float speedScale)
        {
            var d = p - transform.position; d.y = 0;
            if (d.x * d.x + d.z * d.z < 1e-6f) return;
            float want = Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
            _yaw = Mathf.MoveTowardsAngle(_yaw, want, 200f * speedScale * Time.deltaTime);
        }

        /// <summary>
        /// Snaps the yaw instantly. A target straight above or below leaves the yaw unchanged.
        /// </summary>
        void FaceNow(Vector3 p)
        {
            var d = p - transform.position; d.y = 0;
            if (d.x * d.x + d.z * d.z > 1e-6f) _yaw = Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// The yaw is measured from +x toward +z, while a positive Unity Y rotation turns +x toward
        /// −z, so the angle is negated.
        /// </summary>
        void ApplyFacing()
        {
            if (_modelT != null) _modelT.localRotation = Quaternion.Euler(0, -_yaw, 0);
        }
    }
}
