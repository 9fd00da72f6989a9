// Stand-in for the Unity 5.6 engine, which can't be had here: the NavMesh.
// Plain: a build keeps the upward-facing triangles of its mesh sources, sampling finds the nearest point on them,
// and an agent walks straight toward its destination at its speed.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshBuildSourceShape { Mesh }
    public enum ObstacleAvoidanceType { LowQualityObstacleAvoidance }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
        public float minRegionArea { get; set; }
    }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Object sourceObject { get; set; }
        public Matrix4x4 transform { get; set; }
        public int area { get; set; }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        internal bool Hit;
        internal NavMeshData Data;
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData Data;
        public bool valid { get { return Data != null && NavMesh.Datas.Contains(Data); } }
    }

    public sealed class NavMeshData : Object
    {
        internal Vector3[] Walk = new Vector3[0];     // three corners per walkable triangle
        public NavMeshData(int agentTypeID) { }

        internal void Build(NavMeshBuildSettings s, List<NavMeshBuildSource> sources, Bounds bounds)
        {
            // Only agentSlope (45 degrees when unset) decides what is kept, and each upward
            // triangle is kept whole; radius, height, climb and minRegionArea are ignored, where
            // Unity's bake uses them to pull the mesh back from walls, join steps and drop small
            // regions.
            float minY = Mathf.Cos((s.agentSlope > 0 ? s.agentSlope : 45f) * Mathf.Deg2Rad);
            var l = new List<Vector3>();
            foreach (NavMeshBuildSource src in sources)
            {
                var mesh = src.sourceObject as Mesh;
                if (src.shape != NavMeshBuildSourceShape.Mesh || mesh == null) continue;
                Matrix4x4 m = src.transform;
                bool flip = Vector3.Dot(Vector3.Cross(m.MultiplyVector(Vector3.right), m.MultiplyVector(Vector3.up)), m.MultiplyVector(Vector3.forward)) < 0;
                Vector3[] v = mesh.Verts;
                foreach (int[] t in mesh.Subs)
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        Vector3 a = m.MultiplyPoint3x4(v[t[i]]), b = m.MultiplyPoint3x4(v[t[i + 1]]), c = m.MultiplyPoint3x4(v[t[i + 2]]);
                        Vector3 n = Vector3.Cross(b - a, c - a).normalized;
                        if ((flip ? -n.y : n.y) < minY) continue;
                        var tb = new Bounds(a, Vector3.zero); tb.Encapsulate(b); tb.Encapsulate(c);
                        if (!tb.Intersects(bounds)) continue;
                        l.Add(a); l.Add(b); l.Add(c);
                    }
            }
            Walk = l.ToArray();
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly List<NavMeshData> Datas = new List<NavMeshData>();

        public static NavMeshDataInstance AddNavMeshData(NavMeshData data) { Datas.Add(data); return new NavMeshDataInstance { Data = data }; }
        public static void RemoveNavMeshData(NavMeshDataInstance i) { Datas.Remove(i.Data); }
        public static NavMeshBuildSettings GetSettingsByID(int id)
        {
            // The same fixed values come back for any id, while Unity returns the settings of the
            // agent type set up in the project.
            return new NavMeshBuildSettings { agentTypeID = id, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.4f, minRegionArea = 2f };
        }

        /// <summary>The nearest point on a walkable triangle within maxDistance.</summary>
        public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // areaMask is ignored, so every triangle counts, while Unity samples only the areas in
            // the mask.
            hit = new NavMeshHit();
            float best = maxDistance * maxDistance;
            foreach (NavMeshData d in Datas)
            {
                Vector3[] w = d.Walk;
                for (int i = 0; i < w.Length; i += 3)
                {
                    Vector3 a = w[i], b = w[i + 1], c = w[i + 2];
                    if (Out(p.x, a.x, b.x, c.x, maxDistance) || Out(p.y, a.y, b.y, c.y, maxDistance) || Out(p.z, a.z, b.z, c.z, maxDistance)) continue;
                    Vector3 q = Closest(p, a, b, c);
                    float s = (q - p).sqrMagnitude;
                    if (s <= best) { best = s; hit = new NavMeshHit { position = q, Hit = true, Data = d }; }
                }
            }
            return hit.Hit;
        }
        static bool Out(float p, float a, float b, float c, float r) { return p + r < Mathf.Min(a, Mathf.Min(b, c)) || p - r > Mathf.Max(a, Mathf.Max(b, c)); }

        // the point of triangle abc nearest to p
        static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }
    }

    public static class NavMeshBuilder
    {
        /// <summary>
        /// position and rotation are ignored here, while Unity places the built data with them.
        /// </summary>
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings settings, List<NavMeshBuildSource> sources, Bounds bounds, Vector3 position, Quaternion rotation)
        {
            var d = new NavMeshData(settings.agentTypeID);
            d.Build(settings, sources, bounds);
            return d;
        }
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings settings, List<NavMeshBuildSource> sources, Bounds bounds)
        {
            // The build is done at once and the operation comes back finished, while Unity builds
            // in the background and finishes later.
            data.Build(settings, sources, bounds);
            return new AsyncOperation { isDone = true };
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        NavMeshData _on;
        Vector3 _pos, _dest, _set;
        bool _going;
        public int agentTypeID { get; set; }
        public float speed { get; set; }
        public float acceleration { get; set; }
        public float angularSpeed { get; set; }
        public float radius { get; set; }
        public float height { get; set; }
        public float baseOffset { get; set; }
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; }
        public bool updateRotation { get; set; }
        public bool isStopped { get; set; }
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; }
        public Vector3 velocity { get; private set; }
        public NavMeshAgent() { speed = 3.5f; acceleration = 8f; angularSpeed = 120f; radius = 0.5f; height = 2f; updateRotation = true; autoBraking = true; }

        public bool isOnNavMesh { get { return enabled && _on != null && NavMesh.Datas.Contains(_on); } }

        // an agent that comes alive is put on the NavMesh if it is near one
        void OnEnable() { Place(transform.position - Vector3.up * baseOffset, Mathf.Max(height, 1f)); }
        bool Place(Vector3 p, float within)
        {
            NavMeshHit h;
            _on = null;
            _going = false;
            velocity = Vector3.zero;
            if (!NavMesh.SamplePosition(p, out h, within, NavMesh.AllAreas)) return false;
            _on = h.Data;
            _pos = h.position;
            transform.position = _set = _pos + Vector3.up * baseOffset;
            return true;
        }
        public bool Warp(Vector3 p) { return Place(p, 0.5f); }
        public bool SetDestination(Vector3 p)
        {
            if (!isOnNavMesh) return false;
            _dest = p; _going = true;
            return true;
        }

        internal override void Tick(float dt)
        {
            if (!isOnNavMesh) return;
            // the transform moved by someone else carries the agent along
            if (transform.position != _set) _pos = transform.position - Vector3.up * baseOffset;
            Vector3 was = _pos;
            if (_going && !isStopped)
            {
                // The agent moves straight at constant speed toward the destination, through
                // anything in the way, with no path, acceleration, turning rate or avoidance,
                // while Unity follows a computed path and uses those settings.
                _pos = Vector3.MoveTowards(_pos, _dest, speed * dt);
                if ((_dest - _pos).magnitude <= Mathf.Max(stoppingDistance, 1e-3f)) _going = false;
            }
            velocity = dt > 0 ? (_pos - was) / dt : Vector3.zero;
            Vector3 flat = new Vector3(velocity.x, 0, velocity.z);
            if (updateRotation && flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
            transform.position = _set = _pos + Vector3.up * baseOffset;
        }
    }
}
