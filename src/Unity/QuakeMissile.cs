/*
 * Enemy projectiles. Fire picks a model and speed for each MissileKind and sets the starting
 * velocity; lobbed kinds get an extra 200 upward and gravity. It also sets lifetime and grenade
 * fuse, attaches the model and registers the missile in All. Each frame, Update handles, in order:
 * expiry and fuse, vore-ball homing every 0.2 s, gravity, a proximity test against the player, and
 * a sphere cast that picks the nearest monster or wall in the step. HitPlayer, HitMonster and
 * HitWall decide per kind between direct damage, an explosion with radius damage through
 * MonsterManager, a bounce or sticking. Explode or Destroy ends the missile.
 */
using System.Collections;
using System.Collections.Generic;
using FistVR;
using QuakeLoader.Quake;
using UnityEngine;

namespace QuakeLoader.Unity
{
    // thrown objects: grenades, enforcer lasers, wizard and knight spikes, zombie gibs, vore balls and lava balls.
    public sealed class QuakeMissile : MonoBehaviour
    {
        private static readonly List<QuakeMissile> All = new List<QuakeMissile>();
        private static readonly System.Random Rng = new System.Random();

        private static MonsterManager M { get { return MonsterManager.Instance; } }

        private MissileKind _kind;
        private Vector3 _vel;
        private QuakeMonster _owner;
        /// <summary>
        /// When this is null or dead, the player is the homing target and the proximity test
        /// applies.
        /// </summary>
        private QuakeMonster _homeOn;
        private float _dieAt;
        /// <summary>
        /// float.MaxValue for every kind but the grenade.
        /// </summary>
        private float _fuseAt;
        private float _nextHome;
        private bool _gravity;
        /// <summary>
        /// Once set, Update does nothing more. A stuck grenade ends through Fuse, and a stuck
        /// zombie gib ends through a delayed Destroy.
        /// </summary>
        private bool _stuck;

        public static void Fire(MissileKind kind, Vector3 from, Vector3 target, float yawOffset,
            QuakeMonster owner, QuakeMonster targetMonster)
        {
            if (M == null || M.Root == null) { return; }
            float S = M.S;

            string model; float speed; bool gravity = false;
            switch (kind)
            {
                case MissileKind.Laser:     model = "progs/laser.mdl";   speed = 600; break;
                case MissileKind.WizSpike:  model = "progs/w_spike.mdl"; speed = 600; break;
                case MissileKind.KnightSpike: model = "progs/k_spike.mdl"; speed = 300; break;
                case MissileKind.Grenade:   model = "progs/grenade.mdl"; speed = 600; gravity = true; break;
                case MissileKind.ZomGib:    model = "progs/zom_gib.mdl"; speed = 600; gravity = true; break;
                case MissileKind.VoreBall:  model = "progs/v_spike.mdl"; speed = 400; break;
                // The default branch covers LavaBall and any kind not listed.
                default:                    model = "progs/lavaball.mdl"; speed = 300; break;
            }

            GameObject go = new GameObject("Missile_" + kind);
            go.transform.SetParent(M.Root, true);
            go.transform.position = from;
            QuakeMissile m = go.AddComponent<QuakeMissile>();
            m._kind = kind;
            m._owner = owner;
            m._homeOn = targetMonster;

            Vector3 dir = (target - from).normalized;
            // Rotates the aim by minus yawOffset degrees about the vertical axis.
            if (yawOffset != 0f) { dir = Quaternion.Euler(0, -yawOffset, 0) * dir; }
            if (gravity)
            {
                Vector3 flat = new Vector3(dir.x, 0, dir.z).normalized;
                // A grenade aimed level at a target gets 600 forward plus 200 up, all times S.
                m._vel = (dir * speed + Vector3.up * 200f) * S;
                // flat is used only for this check: aiming straight up or down falls back to a
                // plain 200 upward.
                if (flat.sqrMagnitude < 0.0001f) { m._vel = Vector3.up * 200f * S; }
                m._gravity = true;
            }
            else
            {
                m._vel = dir * speed * S;
            }

            // A vore ball lasts 6 s and everything else 5 s. A grenade's 2.5 s fuse therefore
            // always fires first.
            m._dieAt = Time.time + (kind == MissileKind.VoreBall ? 6f : 5f);
            m._fuseAt = kind == MissileKind.Grenade ? Time.time + 2.5f : float.MaxValue;
            // The first homing turn comes 0.2 s after firing.
            m._nextHome = Time.time + 0.2f;

            MdlAsset asset = MdlLibrary.Get(model);
            if (asset != null)
            {
                MdlModel mdl = MdlModel.Create(asset, go.transform, M.Layer, 0);
                mdl.Spin = false;
                // A fixed light level of 255 is used instead of a lookup in the level's lighting.
                mdl.SetLight(255);
                // models with more than one frame are cycled through them
                int n = asset.File.Frames.Count;
                if (n > 1) { go.AddComponent<FrameCycler>().Init(mdl, n); }
            }
            m.Face();
            All.Add(m);
        }

        public static void ClearAll()
        {
            foreach (QuakeMissile m in All.ToArray())
            {
                if (m != null) { Destroy(m.gameObject); }
            }
            All.Clear();
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        private void Face()
        {
            if (_vel.sqrMagnitude > 1e-6f)
            {
                transform.rotation = Quaternion.LookRotation(_vel.normalized) * Quaternion.Euler(0, -90, 0);
            }
        }

        private void Update()
        {
            // Without a manager or root there is nothing to hit or explode into, so the missile
            // removes itself.
            if (M == null || M.Root == null) { Destroy(gameObject); return; }
            if (_stuck) { return; }
            float dt = Time.deltaTime;
            float S = M.S;

            if (Time.time > _dieAt) { Destroy(gameObject); return; }
            // A grenade still flying when the fuse runs out explodes in place for 40.
            if (Time.time > _fuseAt) { Explode(transform.position, 40f, null); return; }

            if (_kind == MissileKind.VoreBall && Time.time >= _nextHome)
            {
                _nextHome = Time.time + 0.2f;
                // Aims at a living target monster's Center, otherwise 0.2 below the player's eye.
                // The speed is reset to 250·S, so a vore ball slows from 400 at its first turn.
                Vector3 to = (_homeOn != null && !_homeOn.IsDead) ? _homeOn.Center : QuakeMonster.PlayerEye - Vector3.up * 0.2f;
                Vector3 d = to - transform.position;
                if (d.sqrMagnitude > 0.0001f) { _vel = d.normalized * 250f * S; }
            }
            if (_gravity) { _vel += Vector3.down * (800f * S * dt); }

            Vector3 step = _vel * dt;
            Vector3 from = transform.position;
            // A lava ball's radius is 8·S and every other kind's is 4·S. This radius is used for
            // both the player test and the sphere cast.
            float radius = (_kind == MissileKind.LavaBall ? 8f : 4f) * S;

            // the player check only runs for missiles without a living monster target, and it
            // comes before the wall cast, so a player within radius + 16 of the next position is
            // hit even if a wall also lies in this step
            if ((_homeOn == null || _homeOn.IsDead) && FistVR.GM.CurrentPlayerBody != null && FistVR.GM.CurrentPlayerBody.Head != null &&
                !FistVR.GM.IsDead() && MonsterManager.DistToPlayer(from + step) < radius + 16f * S)
            {
                HitPlayer(from + step);
                return;
            }

            RaycastHit hit = default(RaycastHit);
            bool hitSomething = false;
            float len = step.magnitude;
            if (len > 1e-6f)
            {
                // The loop keeps the nearest hit. It skips the owner and dead monsters, so a
                // missile leaving its shooter doesn't strike it.
                RaycastHit[] all = Physics.SphereCastAll(from, radius, step / len, len, 1 << M.Layer, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < all.Length; i++)
                {
                    QuakeMonster m = all[i].collider.GetComponent<QuakeMonster>();
                    if (m != null && (m == _owner || m.IsDead)) { continue; }
                    if (!hitSomething || all[i].distance < hit.distance) { hit = all[i]; hitSomething = true; }
                }
            }

            if (hitSomething)
            {
                // The sphere centre's position at contact: hit.distance along the step's
                // direction.
                Vector3 at = from + step / Mathf.Max(len, 1e-6f) * hit.distance;
                QuakeMonster m = hit.collider.GetComponent<QuakeMonster>();
                if (m != null) { HitMonster(m, at); return; }
                HitWall(at, hit.normal);
                return;
            }

            transform.position = from + step;
            Face();
        }

        private float DirectDamage
        {
            get
            {
                // Grenades and vore balls fall to 0 here; they deal damage through Explode
                // instead.
                switch (_kind)
                {
                    case MissileKind.Laser: return 15f;
                    case MissileKind.WizSpike:
                    case MissileKind.KnightSpike: return 9f;
                    case MissileKind.ZomGib: return 10f;
                    // A lava ball does 100 to 120 direct damage.
                    case MissileKind.LavaBall: return 100f + (float)Rng.NextDouble() * 20f;
                    default: return 0f;
                }
            }
        }

        private void HitPlayer(Vector3 at)
        {
            switch (_kind)
            {
                case MissileKind.Grenade: Explode(at, 40f, null); return;
                case MissileKind.VoreBall: Explode(at, 40f, null); return;
                case MissileKind.LavaBall:
                    MonsterManager.HurtPlayer(DirectDamage);
                    // skipPlayer keeps the blast from hurting the player a second time after the
                    // direct hit.
                    Explode(at, 120f, null, true);
                    return;
                // Plays the sound, then breaks out to the shared path, which deals 10 and destroys
                // the gib.
                case MissileKind.ZomGib: QuakeSfx.Play("zombie/z_hit.wav", at, 1f); break;
            }
            MonsterManager.HurtPlayer(DirectDamage);
            Destroy(gameObject);
        }

        private void HitMonster(QuakeMonster m, Vector3 at)
        {
            switch (_kind)
            {
                case MissileKind.Grenade: Explode(at, 40f, null); return;
                case MissileKind.VoreBall:
                    // Only zombies take direct damage from a vore ball, 110; every other monster
                    // gets only the blast.
                    if (m.Def.Kind == MonsterKind.Zombie) { m.Hurt(110f, _owner, true); }
                    Explode(at, 40f, null);
                    return;
                case MissileKind.LavaBall:
                    m.Hurt(DirectDamage, _owner, true);
                    // The monster just hit directly is passed as skip so the blast leaves it out.
                    Explode(at, 120f, m);
                    return;
                case MissileKind.ZomGib: QuakeSfx.Play("zombie/z_hit.wav", at, 1f); break;
            }
            m.Hurt(DirectDamage, _owner, false);
            Destroy(gameObject);
        }

        private void HitWall(Vector3 at, Vector3 normal)
        {
            switch (_kind)
            {
                case MissileKind.Grenade:
                    // The normal part of the velocity is reversed at half strength and the sliding
                    // part is kept. Hitting a floor at 400 downward gives 200 upward.
                    _vel = _vel - 1.5f * Vector3.Dot(_vel, normal) * normal;
                    transform.position = at + normal * 0.02f;
                    // On a floor-like surface and slower than 60·S, the grenade stops. From then
                    // on only Fuse ends it, because _stuck makes Update return early.
                    if (normal.y > 0.7f && _vel.magnitude < 60f * M.S)
                    {
                        _vel = Vector3.zero;
                        _gravity = false;
                        _stuck = true;
                        StartCoroutine(Fuse());
                    }
                    else
                    {
                        QuakeSfx.Play("weapons/bounce.wav", at, 1f);
                    }
                    return;
                case MissileKind.ZomGib:
                    QuakeSfx.Play("zombie/z_miss.wav", at, 1f);
                    _stuck = true;
                    transform.position = at;
                    // The gib lies against the wall for 1 s before removal.
                    Destroy(gameObject, 1f);
                    return;
                case MissileKind.VoreBall: Explode(at, 40f, null); return;
                case MissileKind.LavaBall: Explode(at, 120f, null); return;
                case MissileKind.Laser: QuakeSfx.Play("enforcer/enfstop.wav", at, 1f); break;
                default: QuakeSfx.Play("weapons/tink1.wav", at, 1f); break;
            }
            // Reached by lasers and spikes only; the other kinds return earlier.
            QuakeFx.Puff(at);
            Destroy(gameObject);
        }

        private IEnumerator Fuse()
        {
            // Waits out the remaining fuse on a stuck grenade, since Update's fuse check no longer
            // runs.
            while (Time.time < _fuseAt) { yield return null; }
            Explode(transform.position, 40f, null);
        }

        /// <summary>
        /// Always destroys the missile. skip and skipPlayer leave out targets already hurt
        /// directly.
        /// </summary>
        private void Explode(Vector3 at, float damage, QuakeMonster skip, bool skipPlayer = false)
        {
            QuakeSfx.Play("weapons/r_exp3.wav", at, 1f);
            QuakeFx.Explosion(at);
            M.RadiusDamage(at, damage, _owner, skip, skipPlayer);
            Destroy(gameObject);
        }
    }

    // steps a model through its frames every tenth of a second
    public sealed class FrameCycler : MonoBehaviour
    {
        private MdlModel _model;
        private int _frames;
        private int _frame;
        private float _next;
        /// <summary>
        /// Init must be called; until then _model is null and Update does nothing.
        /// </summary>
        public void Init(MdlModel model, int frames) { _model = model; _frames = frames; }

        private void Update()
        {
            if (_model == null || Time.time < _next) { return; }
            _next = Time.time + 0.1f;
            // Wraps after the last frame: with 4 frames it shows 1, 2, 3, 0 and repeats, starting
            // on the first Update because _next begins at 0.
            _frame = (_frame + 1) % _frames;
            _model.SetFrame(_frame, 0);
        }
    }
}
