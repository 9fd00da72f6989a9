/*
 * Short-lived visual effects, built as GameObjects under MonsterManager's Root, each with a
 * QuakeFx that animates it until its time is up. The static makers all go through Make, which
 * stamps start and end times and registers the effect in All. Update then lerps scale between
 * _scale0 and _scale1, moves specks with velocity and gravity, fades an attached light and
 * destroys the object at _end. Sizes are multiples of MonsterManager's S. Meshes and per-colour
 * materials are cached statically and shared by every effect.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuakeLoader.Unity
{
    // simple stand-ins for quake's particle and sprite effects, built from primitive meshes and flat colours
    public sealed class QuakeFx : MonoBehaviour
    {
        private static Mesh _cube;
        private static Mesh _sphere;
        private float _start;
        private float _end;
        private Vector3 _vel;
        private Vector3 _scale0;
        private Vector3 _scale1;
        private float _gravity;
        private Light _light;
        /// <summary>
        /// Starting light intensity; Update scales it down to zero over the effect's life.
        /// </summary>
        private float _light0;

        private static readonly List<QuakeFx> All = new List<QuakeFx>();
        private static readonly System.Random Rng = new System.Random();
        private static readonly Dictionary<Color, Material> Mats = new Dictionary<Color, Material>();

        public static Material ColorMat(Color c)
        {
            // one material per colour, made once and reused
            Material mat;
            // The null check catches a cached material that Unity has destroyed; it is rebuilt and
            // replaces the entry.
            if (Mats.TryGetValue(c, out mat) && mat != null) { return mat; }
            Shader shader = Shader.Find("Unlit/Color");
            if (shader != null)
            {
                mat = new Material(shader);
                mat.color = c;
            }
            else
            {
                // no colour shader: a one pixel texture of the colour instead
                mat = new Material(MdlLibrary.Shader ?? Shader.Find("Unlit/Texture"));
                Texture2D tex = new Texture2D(1, 1);
                tex.SetPixel(0, 0, c);
                tex.Apply();
                mat.mainTexture = tex;
            }
            Mats[c] = mat;
            return mat;
        }

        private static Mesh Prim(PrimitiveType type)
        {
            // A primitive is created only to borrow its built-in mesh. The GameObject is
            // destroyed, and the shared mesh stays cached in _cube or _sphere.
            GameObject go = GameObject.CreatePrimitive(type);
            Mesh m = go.GetComponent<MeshFilter>().sharedMesh;
            Destroy(go);
            return m;
        }

        private static QuakeFx Make(string name, Mesh mesh, Material mat, Vector3 at, float life)
        {
            MonsterManager m = MonsterManager.Instance;
            // Returns null without a manager or root, or past 300 live effects. Every caller here
            // checks for null and gives up.
            if (m == null || m.Root == null || All.Count > 300) { return null; }
            GameObject go = new GameObject(name);
            go.transform.SetParent(m.Root, true);
            go.transform.position = at;
            if (mesh != null)
            {
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            QuakeFx fx = go.AddComponent<QuakeFx>();
            fx._start = Time.time;
            // life is in seconds of Time.time.
            fx._end = Time.time + life;
            All.Add(fx);
            return fx;
        }

        public static void Explosion(Vector3 at)
        {
            if (_sphere == null) { _sphere = Prim(PrimitiveType.Sphere); }
            float S = MonsterManager.Instance != null ? MonsterManager.Instance.S : 0.0254f;
            // expanding orange ball with a point light that fades as it grows
            QuakeFx fx = Make("Explosion", _sphere, ColorMat(new Color(1, 0.6f, 0.15f)), at, 0.35f);
            if (fx == null) { return; }
            // Grows from 16 to 90 times S over 0.35 s while its light drops from 3 to 0.
            fx._scale0 = Vector3.one * 16f * S;
            fx._scale1 = Vector3.one * 90f * S;
            fx.transform.localScale = fx._scale0;
            fx._light = fx.gameObject.AddComponent<Light>();
            fx._light.type = LightType.Point;
            fx._light.color = new Color(1, 0.65f, 0.3f);
            fx._light.range = 350f * S;
            fx._light.intensity = fx._light0 = 3f;
            // a bright core right at the centre
            QuakeFx core = Make("ExplosionCore", _sphere, ColorMat(new Color(1, 0.95f, 0.6f)), at, 0.2f);
            // The core grows from 8 to 50 times S over 0.2 s and has no light.
            if (core != null) { core._scale0 = Vector3.one * 8f * S; core._scale1 = Vector3.one * 50f * S; core.transform.localScale = core._scale0; }
        }

        // a pale shrinking sphere at a monster's spawn point
        public static void TeleportFlash(Vector3 at)
        {
            if (_sphere == null) { _sphere = Prim(PrimitiveType.Sphere); }
            float S = MonsterManager.Instance != null ? MonsterManager.Instance.S : 0.0254f;
            QuakeFx fx = Make("TeleportFog", _sphere, ColorMat(new Color(0.85f, 0.85f, 1f)), at, 0.3f);
            if (fx == null) { return; }
            // Shrinks from 60 to 4 times S over 0.3 s, the reverse of an explosion.
            fx._scale0 = Vector3.one * 60f * S;
            fx._scale1 = Vector3.one * 4f * S;
            fx.transform.localScale = fx._scale0;
        }

        /// <summary>
        /// For example, 20 damage gives 20/4+2 = 7 specks, and 40 damage would give 12, clamped to
        /// 10.
        /// </summary>
        public static void Blood(Vector3 at, float damage)
        {
            // damage / 4 + 2 specks, between 2 and 10
            Specks(at, Mathf.Clamp((int)(damage / 4f) + 2, 2, 10), new Color(0.55f, 0.03f, 0.02f), 1f);
        }

        public static void Puff(Vector3 at)
        {
            Specks(at, 3, new Color(0.45f, 0.42f, 0.38f), 0.3f);    // gray
        }

        private static void Specks(Vector3 at, int n, Color c, float gravityScale)
        {
            if (_cube == null) { _cube = Prim(PrimitiveType.Cube); }
            MonsterManager mm = MonsterManager.Instance;
            if (mm == null) { return; }
            float S = mm.S;
            Material mat = ColorMat(c);
            for (int i = 0; i < n; i++)
            {
                // Each speck lives 0.4 to 0.8 s. If the cap is hit partway, the rest are not made.
                QuakeFx fx = Make("Speck", _cube, mat, at, 0.4f + (float)Rng.NextDouble() * 0.4f);
                if (fx == null) { return; }
                fx.transform.localScale = Vector3.one * 1.5f * S;
                fx._scale0 = fx._scale1 = fx.transform.localScale;
                // Horizontal speed is within ±60·S and upward speed is 0 to 72·S. gravityScale is
                // 1 for blood and 0.3 for puffs, so dust sinks more slowly.
                fx._vel = new Vector3(Cr(), (float)Rng.NextDouble() * 1.2f, Cr()) * 60f * S;
                fx._gravity = 400f * S * gravityScale;
            }
        }

        private static float Cr() { return (float)Rng.NextDouble() * 2f - 1f; }

        public static void Beam(Vector3 from, Vector3 to, float life)
        {
            if (_cube == null) { _cube = Prim(PrimitiveType.Cube); }
            Vector3 d = to - from;
            if (d.sqrMagnitude < 1e-6f) { return; }
            QuakeFx bolt = Make("Lightning", _cube, ColorMat(new Color(0.75f, 0.85f, 1f)), (from + to) * 0.5f, life);
            if (bolt == null) { return; }
            // Make only returns non-null when a manager exists, so Instance is set here.
            float S = MonsterManager.Instance.S;
            bolt.transform.rotation = Quaternion.LookRotation(d.normalized);
            // A cube centred on the midpoint, with Z stretched to the full length and aimed along
            // d, spans exactly from one end to the other.
            bolt.transform.localScale = new Vector3(3f * S, 3f * S, d.magnitude);
            bolt._scale0 = bolt._scale1 = bolt.transform.localScale;
        }

        public static void ClearAll()
        {
            // Iterates a copy, then clears All at once, because Destroy only takes effect later
            // and OnDestroy removes entries then.
            foreach (QuakeFx fx in All.ToArray()) { if (fx != null) { Destroy(fx.gameObject); } }
            All.Clear();
        }

        private void OnDestroy()
        {
            // Keeps All's count right for Make's cap, whether an effect ran out or was cleared.
            All.Remove(this);
        }

        private void Update()
        {
            // t runs 0 to 1 over the life and drives both the scale lerp and the light fade.
            float t = Mathf.InverseLerp(_start, _end, Time.time);
            if (Time.time >= _end) { Destroy(gameObject); return; }
            if (_scale0 != _scale1) { transform.localScale = Vector3.Lerp(_scale0, _scale1, t); }
            // Only effects given a velocity or gravity, in practice specks, are moved.
            if (_vel != Vector3.zero || _gravity > 0f)
            {
                _vel += Vector3.down * (_gravity * Time.deltaTime);
                transform.position += _vel * Time.deltaTime;
            }
            if (_light != null) { _light.intensity = _light0 * (1f - t); }
        }
    }
}
