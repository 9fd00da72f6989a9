// Stand-in for the Unity 5.6 engine, which can't be had here: colliders, rigidbodies and physics queries.
// Rays and sphere sweeps are answered from the live colliders (mesh triangles, boxes, spheres, capsules); bodies are not simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    /// <summary>
    /// Only None exists here, while Unity also offers Interpolate and Extrapolate.
    /// </summary>
    public enum RigidbodyInterpolation { None }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public sealed class Rigidbody : Component
    {
        /// <summary>
        /// The velocities are only stored: nothing reads them or moves the body, while Unity's
        /// physics step integrates them on each fixed update.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Rigidbody() { useGravity = true; }
        /// <summary>
        /// Writing position moves the transform at once, while Unity applies a rigidbody's new
        /// position at the next physics step.
        /// </summary>
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
    }

    // a world-space triangle with its face normal and box
    struct Tri { public Vector3 a, b, c, n, min, max; }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        internal int Shape;                  // bumped whenever a shape setting changes
        Matrix4x4 _m;
        int _key = -1;
        internal Bounds Box;
        public Collider() { All.Add(this); enabled = true; }
        public bool enabled { get; set; }
        public bool isTrigger { get; set; }

        internal virtual int Key { get { return Shape; } }
        // brings the world-space shape up to date with the transform
        internal void Refresh()
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            if (_key == Key && m == _m) return;
            _m = m; _key = Key;
            Build(m);
        }
        internal virtual void Build(Matrix4x4 m) { }
        // sweeps a sphere of radius r (0: a ray) from o along unit d; keeps the nearest hit closer than h.distance

        internal static float Len(Matrix4x4 m, int col)
        {
            return col == 0 ? new Vector3(m.m00, m.m10, m.m20).magnitude : col == 1 ? new Vector3(m.m01, m.m11, m.m21).magnitude : new Vector3(m.m02, m.m12, m.m22).magnitude;
        }

        // meshes and boxes are made of triangles
        internal Tri[] Tris = new Tri[0];
        internal void SetTris(List<Vector3> v, List<int> idx, Matrix4x4 m, Vector3 inside, bool outward)
        {
            var w = new Vector3[v.Count];
            for (int i = 0; i < w.Length; i++) w[i] = m.MultiplyPoint3x4(v[i]);
            // a mirroring transform turns the winding over
            Vector3 c0 = m.MultiplyVector(Vector3.right), c1 = m.MultiplyVector(Vector3.up), c2 = m.MultiplyVector(Vector3.forward);
            bool flip = Vector3.Dot(Vector3.Cross(c0, c1), c2) < 0;
            var l = new List<Tri>();
            Box = w.Length > 0 ? new Bounds(w[0], Vector3.zero) : new Bounds(m.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
            for (int i = 0; i + 2 < idx.Count; i += 3)
            {
                var t = new Tri { a = w[idx[i]], b = w[idx[i + 1]], c = w[idx[i + 2]] };
                t.n = Vector3.Cross(t.b - t.a, t.c - t.a).normalized;
                if (flip || (outward && Vector3.Dot(t.n, t.a - inside) < 0)) t.n = -t.n;
                t.min = Vector3.Min(t.a, Vector3.Min(t.b, t.c));
                t.max = Vector3.Max(t.a, Vector3.Max(t.b, t.c));
                Box.Encapsulate(t.min); Box.Encapsulate(t.max);
                l.Add(t);
            }
            Tris = l.ToArray();
            BuildTree();
        }

        internal virtual bool Cast(Vector3 o, Vector3 d, float r, ref RaycastHit h)
        {
            bool found = false;
            var todo = new Stack<int>();
            if (_nodes.Length > 0) todo.Push(0);
            while (todo.Count > 0)
            {
                int i = todo.Pop();
                Node n = _nodes[i];
                float t0 = 0, t1 = Math.Min(h.distance, 1e5f);
                if (!Slab(o.x, d.x, n.min.x - r, n.max.x + r, ref t0, ref t1) || !Slab(o.y, d.y, n.min.y - r, n.max.y + r, ref t0, ref t1) || !Slab(o.z, d.z, n.min.z - r, n.max.z + r, ref t0, ref t1)) continue;
                if (n.count == 0) { todo.Push(n.right); todo.Push(i + 1); continue; }
                for (int k = n.start; k < n.start + n.count; k++)
                    if (Physics.SweepTri(ref Tris[k], o, d, r, ref h)) found = true;
            }
            return found;
        }

        // a box tree over the triangles, so a query only looks at the few near its path
        struct Node { public Vector3 min, max; public int start, count, right; }
        Node[] _nodes = new Node[0];
        float[] _keys;
        void BuildTree()
        {
            var l = new List<Node>();
            _keys = new float[Tris.Length];
            if (Tris.Length > 0) Split(l, 0, Tris.Length);
            _nodes = l.ToArray();
            _keys = null;
        }
        int Split(List<Node> l, int lo, int hi)
        {
            var n = new Node { min = Tris[lo].min, max = Tris[lo].max, start = lo, count = hi - lo };
            for (int i = lo; i < hi; i++) { n.min = Vector3.Min(n.min, Tris[i].min); n.max = Vector3.Max(n.max, Tris[i].max); }
            int at = l.Count;
            l.Add(n);
            if (hi - lo <= 8) return at;
            Vector3 e = n.max - n.min;
            int axis = e.x >= e.y && e.x >= e.z ? 0 : e.y >= e.z ? 1 : 2;
            for (int i = lo; i < hi; i++) { Vector3 c = Tris[i].min + Tris[i].max; _keys[i] = axis == 0 ? c.x : axis == 1 ? c.y : c.z; }
            Array.Sort(_keys, Tris, lo, hi - lo);
            Split(l, lo, (lo + hi) / 2);
            n.right = Split(l, (lo + hi) / 2, hi);
            n.count = 0;
            l[at] = n;
            return at;
        }
        // narrows [t0, t1] to where the line o + d t is between lo and hi on one axis
        static bool Slab(float o, float d, float lo, float hi, ref float t0, ref float t1)
        {
            if (Math.Abs(d) < 1e-9f) return o >= lo && o <= hi;
            float a = (lo - o) / d, b = (hi - o) / d;
            if (a > b) { float x = a; a = b; b = x; }
            t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
            return t0 <= t1;
        }
    }

    /// <summary>
    /// Every mesh is tested as its raw triangles, with no convex option as Unity's MeshCollider
    /// has.
    /// </summary>
    public sealed class MeshCollider : Collider
    {
        Mesh _mesh;
        public Mesh sharedMesh { get { return _mesh; } set { _mesh = value; Shape++; } }
        /// <summary>
        /// Edits to the mesh change its Version, so the next query rebuilds the triangles, while
        /// Unity keeps the old collision shape until sharedMesh is assigned again.
        /// </summary>
        internal override int Key { get { return Shape * 7919 + (_mesh != null ? _mesh.Version : 0); } }
        internal override void Build(Matrix4x4 m)
        {
            var idx = new List<int>();
            if (_mesh != null) foreach (int[] s in _mesh.Subs) idx.AddRange(s);
            SetTris(new List<Vector3>(_mesh != null ? _mesh.Verts : new Vector3[0]), idx, m, Vector3.zero, false);
        }
    }

    public sealed class BoxCollider : Collider
    {
        Vector3 _center, _size = Vector3.one;
        public Vector3 center { get { return _center; } set { _center = value; Shape++; } }
        public Vector3 size { get { return _size; } set { _size = value; Shape++; } }
        internal override void Build(Matrix4x4 m)
        {
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++)
                v.Add(_center + Vector3.Scale(_size * 0.5f, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1)));
            // two triangles on each face, turned outward by SetTris
            var idx = new List<int> { 0, 1, 3, 0, 3, 2, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 3, 7, 1, 7, 5 };
            SetTris(v, idx, m, m.MultiplyPoint3x4(_center), true);
        }
    }

    public sealed class SphereCollider : Collider
    {
        Vector3 _c;
        /// <summary>
        /// There is no radius or center property: every sphere has radius 0.5 at the transform's
        /// origin, scaled by the largest axis scale, while Unity lets both be set.
        /// </summary>
        const float _radius = 0.5f;   // a primitive's, centred on its transform
        float _r;
        internal override void Build(Matrix4x4 m)
        {
            _c = m.MultiplyPoint3x4(Vector3.zero);
            _r = _radius * Mathf.Max(Len(m, 0), Mathf.Max(Len(m, 1), Len(m, 2)));
            Box = new Bounds(_c, Vector3.one * (2 * _r));
        }
        internal override bool Cast(Vector3 o, Vector3 d, float r, ref RaycastHit h)
        {
            float t;
            if (!Physics.RaySphere(o, d, _c, _r + r, out t) || t > h.distance) return false;
            Vector3 n = (o + d * t - _c).normalized;
            h.distance = t; h.normal = n; h.point = _c + n * _r;
            return true;
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        Vector3 _center, _a, _b;
        float _radius = 0.5f, _height = 2f, _r;
        /// <summary>
        /// The axis is fixed to Y, while Unity's CapsuleCollider.direction can also be set to X or
        /// Z.
        /// </summary>
        const int _direction = 1;     // along Y
        public Vector3 center { get { return _center; } set { _center = value; Shape++; } }
        public float radius { get { return _radius; } set { _radius = value; Shape++; } }
        public float height { get { return _height; } set { _height = value; Shape++; } }
        internal override void Build(Matrix4x4 m)
        {
            Vector3 axis = new Vector3(_direction == 0 ? 1 : 0, _direction == 1 ? 1 : 0, _direction == 2 ? 1 : 0);
            float s = Len(m, _direction);
            _r = _radius * Mathf.Max(Len(m, (_direction + 1) % 3), Len(m, (_direction + 2) % 3));
            float half = Mathf.Max(0, _height * s * 0.5f - _r);
            Vector3 c = m.MultiplyPoint3x4(_center), w = m.MultiplyVector(axis).normalized;
            _a = c - w * half; _b = c + w * half;
            Box = new Bounds(c, Vector3.zero);
            Box.Encapsulate(Vector3.Min(_a, _b) - Vector3.one * _r);
            Box.Encapsulate(Vector3.Max(_a, _b) + Vector3.one * _r);
        }
        internal override bool Cast(Vector3 o, Vector3 d, float r, ref RaycastHit h)
        {
            float t;
            if (!Physics.RayCapsule(o, d, _a, _b, _r + r, out t) || t > h.distance) return false;
            Vector3 p = o + d * t, q = Physics.OnSegment(p, _a, _b), n = (p - q).normalized;
            h.distance = t; h.normal = n; h.point = q + n * _r;
            return true;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        /// <summary>
        /// Unity's Physics.queriesHitTriggers is a settable property that defaults to true; here it
        /// is a constant, so UseGlobal always includes triggers.
        /// </summary>
        const bool queriesHitTriggers = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit h;
            return Raycast(origin, direction, out h, maxDistance, layerMask, q);
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCast(origin, 0f, direction, out hit, maxDistance, layerMask, q);
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Query(origin, 0f, direction, maxDistance, layerMask, q).ToArray();
        }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default(RaycastHit);
            bool any = false;
            foreach (RaycastHit h in Query(origin, radius, direction, maxDistance, layerMask, q))
                if (!any || h.distance < hit.distance) { hit = h; any = true; }
            return any;
        }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Query(origin, radius, direction, maxDistance, layerMask, q).ToArray();
        }
        /// <summary>The capsule is swept as a row of spheres between its two centres, close enough to leave no gaps wider than a few percent of the radius.</summary>
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default(RaycastHit);
            bool any = false;
            int n = Mathf.Clamp(Mathf.CeilToInt((point2 - point1).magnitude / Mathf.Max(radius * 0.5f, 1e-4f)), 1, 64);
            for (int i = 0; i <= n; i++)
            {
                RaycastHit h;
                if (SphereCast(Vector3.Lerp(point1, point2, (float)i / n), radius, direction, out h, maxDistance, layerMask, q) && (!any || h.distance < hit.distance)) { hit = h; any = true; }
            }
            return any;
        }

        // one hit, the nearest, for each live collider the sweep meets within the distance
        static List<RaycastHit> Query(Vector3 o, float r, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = dir.normalized;
            if (d == Vector3.zero) return hits;
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            Collider.All.RemoveAll(c => c.Dead);
            // The sweep box stops 100000 units out and colliders whose box lies past it are
            // skipped, while Unity honours an infinite maxDistance.
            Vector3 end = o + d * Math.Min(max, 1e5f);
            var sweep = new Bounds(o, Vector3.one * (2 * r));
            sweep.Encapsulate(new Bounds(end, Vector3.one * (2 * r)));
            foreach (Collider c in Collider.All.ToArray())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (mask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && !triggers)) continue;
                c.Refresh();
                if (!sweep.Intersects(c.Box)) continue;
                var h = new RaycastHit { distance = max, collider = c };
                if (c.Cast(o, d, r, ref h)) hits.Add(h);
            }
            return hits;
        }

        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float s = ab.sqrMagnitude;
            return s < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / s);
        }

        // entry of the ray into the sphere; a ray starting inside does not hit it
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float R, out float t)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - R * R, h = b * b - cc;
            t = -b - Mathf.Sqrt(Math.Max(h, 0));
            return cc > 0 && h >= 0 && t >= 0;
        }

        // entry of the ray into the capsule: the nearest of the cylinder's side and the two end spheres
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float R, out float t)
        {
            t = float.MaxValue;
            if ((o - OnSegment(o, a, b)).sqrMagnitude <= R * R) return false;
            bool hit = false;
            Vector3 ba = b - a, oa = o - a;
            float baba = ba.sqrMagnitude, bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float A = baba - bard * bard;
            if (baba > 1e-12f && A > 1e-9f * baba)
            {
                float B = baba * Vector3.Dot(d, oa) - baoa * bard, C = baba * oa.sqrMagnitude - baoa * baoa - R * R * baba, h = B * B - A * C;
                if (h >= 0)
                {
                    float tt = (-B - Mathf.Sqrt(h)) / A, y = baoa + tt * bard;
                    if (tt >= 0 && y > 0 && y < baba) { t = tt; hit = true; }
                }
            }
            float ts;
            if (RaySphere(o, d, a, R, out ts) && ts < t) { t = ts; hit = true; }
            if (RaySphere(o, d, b, R, out ts) && ts < t) { t = ts; hit = true; }
            return hit;
        }

        static bool Inside(ref Tri t, Vector3 p)
        {
            float s1 = Vector3.Dot(Vector3.Cross(t.b - t.a, p - t.a), t.n), s2 = Vector3.Dot(Vector3.Cross(t.c - t.b, p - t.b), t.n), s3 = Vector3.Dot(Vector3.Cross(t.a - t.c, p - t.c), t.n);
            float e = 1e-6f * ((t.b - t.a).sqrMagnitude + (t.c - t.a).sqrMagnitude);   // points on a shared edge count for both sides
            return (s1 >= -e && s2 >= -e && s3 >= -e) || (s1 <= e && s2 <= e && s3 <= e);
        }

        // sphere (or ray, r = 0) against one triangle; only the front face counts, as Unity's queries skip back faces
        internal static bool SweepTri(ref Tri t, Vector3 o, Vector3 d, float r, ref RaycastHit h)
        {
            float dn = Vector3.Dot(d, t.n), dist0 = Vector3.Dot(o - t.a, t.n);
            if (dn < 0 && dist0 >= r)
            {
                float tt = (r - dist0) / dn;
                Vector3 p = o + d * tt - t.n * r;
                if (Inside(ref t, p))
                {
                    if (tt > h.distance) return false;
                    h.distance = tt; h.point = p; h.normal = t.n;
                    return true;
                }
            }
            else if (r > 0 && dist0 > -r && dist0 < r && Inside(ref t, o - t.n * dist0)) return false;   // overlapping at the start
            if (r <= 0 || dn >= 0) return false;
            bool found = false;
            for (int e = 0; e < 3; e++)
            {
                Vector3 a = e == 0 ? t.a : e == 1 ? t.b : t.c, b = e == 0 ? t.b : e == 1 ? t.c : t.a;
                float te;
                if (!RayCapsule(o, d, a, b, r, out te) || te > h.distance) continue;
                Vector3 c = o + d * te, q = OnSegment(c, a, b);
                h.distance = te; h.point = q; h.normal = (c - q).normalized;
                found = true;
            }
            return found;
        }
    }
}
