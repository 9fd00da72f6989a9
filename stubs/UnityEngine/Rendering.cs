// Stand-in for the Unity 5.6 engine, which can't be had here: meshes, materials, textures, renderers, text, lights, cameras.
// Nothing is drawn: each keeps what the code puts into it (meshes also work out their bounds and normals).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _v = new Vector3[0];
        readonly List<int[]> _sub = new List<int[]> { new int[0] };
        internal int Version;
        internal Vector3[] Normals = new Vector3[0];
        /// <summary>
        /// A plain field, so reading uv gives the stored array itself, while Unity's uv property
        /// hands back a copy.
        /// </summary>
        public Vector2[] uv = new Vector2[0];
        public Bounds bounds { get; set; }

        public Vector3[] vertices { get { return (Vector3[])_v.Clone(); } set { _v = (Vector3[])value.Clone(); Version++; } }
        internal Vector3[] Verts { get { return _v; } }
        public int[] triangles
        {
            get { var l = new List<int>(); foreach (int[] s in _sub) l.AddRange(s); return l.ToArray(); }
            // No index is checked against the vertex count, while Unity rejects out-of-range
            // indices with an error.
            set { _sub.Clear(); _sub.Add((int[])value.Clone()); Version++; }
        }
        internal List<int[]> Subs { get { return _sub; } }
        /// <summary>
        /// A submesh past the end is added here, while Unity needs subMeshCount raised first and
        /// reports an error otherwise.
        /// </summary>
        public void SetTriangles(List<int> t, int sub) { while (_sub.Count <= sub) _sub.Add(new int[0]); _sub[sub] = t.ToArray(); Version++; }
        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        /// <summary>
        /// The channel is ignored and uv is always replaced, while Unity writes other channels to
        /// the mesh's further UV sets.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) { uv = v.ToArray(); }
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(_v[0], Vector3.zero);
            foreach (Vector3 p in _v) b.Encapsulate(p);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_v.Length];
            foreach (int[] s in _sub)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(_v[s[i + 1]] - _v[s[i]], _v[s[i + 2]] - _v[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            Normals = n;
        }

        // the simple shapes of GameObject.CreatePrimitive, each about one unit across
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>();
            var t = new List<int>();
            // Only Quad and Cube get their own shape: every other type falls to the rounded cube
            // below, and no UVs are made, while Unity builds a distinct mesh with UVs for each
            // primitive.
            if (type == PrimitiveType.Quad)
            {
                v.AddRange(new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0) });
                t.AddRange(new[] { 0, 3, 1, 3, 0, 2 });
            }
            else
            {
                // a cube from six quads; the sphere is the same cube pushed out to radius 0.5 at a finer grid
                int n = type == PrimitiveType.Cube ? 1 : 6;
                Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward, Vector3.left, Vector3.down, Vector3.back };
                foreach (Vector3 f in axes)
                {
                    Vector3 u = new Vector3(f.y, f.z, f.x), w = Vector3.Cross(f, u);
                    int start = v.Count;
                    for (int i = 0; i <= n; i++)
                        for (int j = 0; j <= n; j++)
                        {
                            Vector3 p = f * .5f + u * ((float)i / n - .5f) + w * ((float)j / n - .5f);
                            v.Add(type == PrimitiveType.Cube ? p : p.normalized * .5f);
                        }
                    for (int i = 0; i < n; i++)
                        for (int j = 0; j < n; j++)
                        {
                            int a = start + i * (n + 1) + j, b = a + n + 1;
                            t.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                        }
                }
            }
            m.SetVertices(v);
            m.triangles = t.ToArray();
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material _mat;
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public Material sharedMaterial { get { return _mat; } set { _mat = value; } }
        /// <summary>
        /// The getter returns the shared material itself, while Unity's Renderer.material makes and
        /// returns a copy for this renderer on first read.
        /// </summary>
        public Material material { get { return _mat; } set { _mat = value; } }

        /// <summary>World-space box around the mesh's bounds.</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                TextMesh tm = GetComponent<TextMesh>();
                Bounds lb = tm != null ? tm.LocalBounds : f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds();
                var b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 e = lb.extents;
                    b.Encapsulate(transform.TransformPoint(lb.center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                }
                return b;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        readonly List<Vector3> _points = new List<Vector3>();
        public bool useWorldSpace { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public int positionCount
        {
            get { return _points.Count; }
            set { while (_points.Count < value) _points.Add(Vector3.zero); if (_points.Count > value) _points.RemoveRange(value, _points.Count - value); }
        }
        public void SetPosition(int i, Vector3 p) { _points[i] = p; }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        static readonly string[] Builtin = { "Standard", "Unlit/Texture", "Unlit/Color", "Unlit/Transparent", "Unlit/Transparent Cutout",
            "Legacy Shaders/Diffuse", "Mobile/Diffuse", "Sprites/Default", "UI/Default", "GUI/Text Shader" };
        /// <summary>
        /// Always true, while Unity reports false for a shader the hardware can't run.
        /// </summary>
        public bool isSupported { get { return true; } }
        // Unity's built-in shaders, one object per name
        public static Shader Find(string name)
        {
            Shader s;
            if (Known.TryGetValue(name, out s) && !s.Dead) return s;
            // Only names in Builtin are found, while Unity also finds any other shader included in
            // the build.
            if (System.Array.IndexOf(Builtin, name) < 0) return null;
            return Known[name] = new Shader { name = name };
        }
        internal bool Has(string prop)
        {
            if (prop == "_Color" || prop == "_MainTex") return true;
            if (prop == "_Cutoff") return name == "Standard" || name.EndsWith("Cutout");
            return (prop == "_Glossiness" || prop == "_Metallic") && name == "Standard";
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        readonly Shader _shader;
        public int renderQueue { get; set; }
        public Material(Shader shader) { _shader = shader; }

        /// <summary>
        /// Set-only here, while Unity's color can also be read back.
        /// </summary>
        public Color color { set { _props["_Color"] = value; } }
        public Texture mainTexture { get { object o; _props.TryGetValue("_MainTex", out o); return o as Texture; } set { _props["_MainTex"] = value; } }
        /// <summary>
        /// Any name set through _props also counts, while Unity answers from the shader's
        /// properties alone.
        /// </summary>
        public bool HasProperty(string n) { return _props.ContainsKey(n) || (_shader != null && _shader.Has(n)); }
        public void SetFloat(string n, float v) { _props[n] = v; }
    }

    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        public int anisoLevel { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        readonly Color[] _px;
        readonly TextureFormat _format;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            _w = width; _format = format;
            _px = new Color[width * height];
            filterMode = FilterMode.Bilinear;
        }
        readonly int _w;
        /// <summary>
        /// Out-of-range coordinates throw or land on another row here, while Unity clamps or
        /// repeats them by the wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { _px[y * _w + x] = c; }
        /// <summary>Raw bytes in the texture's format: RGBA32, ARGB32, RGB24 or Alpha8, rows from the bottom up.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            int n = _format == TextureFormat.Alpha8 ? 1 : _format == TextureFormat.RGB24 ? 3 : 4;
            // Too short a buffer fills only the leading pixels, while Unity throws when the data
            // is smaller than the texture needs.
            for (int i = 0; i < _px.Length && (i + 1) * n <= data.Length; i++)
            {
                int o = i * n;
                _px[i] = n == 1 ? new Color(1, 1, 1, data[o] / 255f) : n == 3 ? new Color(data[o] / 255f, data[o + 1] / 255f, data[o + 2] / 255f)
                    : _format == TextureFormat.ARGB32 ? new Color(data[o + 1] / 255f, data[o + 2] / 255f, data[o + 3] / 255f, data[o] / 255f)
                    : new Color(data[o] / 255f, data[o + 1] / 255f, data[o + 2] / 255f, data[o + 3] / 255f);
            }
        }
        /// <summary>
        /// Apply does nothing here, while Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Font : Object
    {
        Material _mat;
        public Material material { get { return _mat ?? (_mat = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" }); } }
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleCenter = 4 }     // numbered row * 3 + column, as TextMesh.LocalBounds reads it
    public enum TextAlignment { Left, Center }

    public sealed class TextMesh : Component
    {
        public string text { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; }
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; }
        public TextMesh() { characterSize = 1f; color = Color.white; }

        // the box the text would fill: lines of characterSize * fontSize / 10 high, characters half as wide, placed by the anchor
        internal Bounds LocalBounds
        {
            // The box is estimated from character counts, not from measured glyphs as in Unity.
            get
            {
                if (string.IsNullOrEmpty(text)) return new Bounds();
                string[] lines = text.Split('\n');
                int w = 0;
                foreach (string l in lines) w = Mathf.Max(w, l.Length);
                float h = characterSize * (fontSize > 0 ? fontSize : 13) / 10f;
                var size = new Vector3(w * h * 0.5f, lines.Length * h, 0);
                int a = (int)anchor;
                return new Bounds(new Vector3((1 - a % 3) * 0.5f * size.x, (a / 3 - 1) * 0.5f * size.y, 0), size);
            }
        }
    }

    public enum LightType { Point }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
        public Light() { type = LightType.Point; color = Color.white; intensity = 1f; range = 10f; }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera[] allCameras
        {
            get { return System.Array.FindAll(FindObjectsOfType<Camera>(), c => c.isActiveAndEnabled); }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
}
