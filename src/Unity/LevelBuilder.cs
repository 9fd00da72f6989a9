/*
 * Builds Unity objects from LevelGeometry. The constructor picks the opaque shader, which is
 * static and chosen once per process, and also picks the level and trigger layers. Build first
 * turns each atlas page and each tile into a texture and material stored under a string key. It
 * then makes one object per model, with a child mesh for each render chunk whose key resolves to a
 * material, MeshCollider children for solid non-trigger models, and a kinematic rigidbody on brush
 * models. Every texture and material made here is recorded so that Dispose can destroy them;
 * OpaqueShader exposes the chosen shader to other code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using QuakeLoader.Quake;
using UnityEngine;

namespace QuakeLoader.Unity
{
    // Turns LevelGeometry into GameObjects: one object per model with a mesh per
    // render chunk, materials shared by name, and animated chunks driven by
    // TextureAnimator. Collision is MeshColliders only.
    public sealed class LevelBuilder
    {
        readonly ManualLogSource _log;
        /// <summary>
        /// Keys are "atlas:" plus the page index, or the tile's key in geo.Tiles; each render chunk
        /// names its material by the same key.
        /// </summary>
        readonly Dictionary<string, Material> _materials = new Dictionary<string, Material>();
        readonly List<Texture2D> _textures = new List<Texture2D>();
        // Quake model number -> its object.
        public readonly Dictionary<int, GameObject> Models = new Dictionary<int, GameObject>();

        /// <summary>
        /// Shared by every LevelBuilder: PickShaders sets it only while it is null, and
        /// MakeMaterial builds every material on it.
        /// </summary>
        static Shader _opaque;
        static bool _shadersLogged;

        public static Shader OpaqueShader { get { return _opaque; } }

        public int Layer { get; private set; }
        public int TriggerLayer { get; private set; }

        public LevelBuilder(ManualLogSource log)
        {
            _log = log;
            PickShaders();
            // Falls back to layer 0 when no "Environment" layer exists, and TriggerLayer falls
            // back to 2, Unity's built-in Ignore Raycast index.
            int env = LayerMask.NameToLayer("Environment");
            Layer = env >= 0 ? env : 0;
            int ig = LayerMask.NameToLayer("Ignore Raycast");
            TriggerLayer = ig >= 0 ? ig : 2;
        }

        // Build every model under a new root at `origin`.
        public GameObject Build(LevelGeometry geo, LevelGeometryBuilder baker, Vector3 origin)
        {
            var root = new GameObject("QuakeLevel_" + geo.MapName);
            root.transform.position = origin;

            // one baked atlas per page
            byte[] buf = null;
            // One buffer is reused while pages keep the same size (two 256x256 pages share 262,144
            // bytes) and is reallocated only when the size changes.
            for (int p = 0; p < geo.AtlasPages.Count; p++)
            {
                RgbaImage img = geo.AtlasPages[p];
                int size = img.Width * img.Height * 4;
                if (buf == null || buf.Length != size) buf = new byte[size];
                baker.BakePage(p, buf);
                Texture2D tex = MakeTexture(img.Name, img.Width, img.Height, buf, TextureWrapMode.Clamp);
                _materials["atlas:" + p] = MakeMaterial(img.Name, tex);
            }
            // Tiles keep their own pixel arrays and use Repeat wrapping, while atlas pages use
            // Clamp.
            foreach (KeyValuePair<string, RgbaImage> kv in geo.Tiles)
            {
                RgbaImage img = kv.Value;
                Texture2D tex = MakeTexture(img.Name, img.Width, img.Height, img.Pixels, TextureWrapMode.Repeat);
                _materials[kv.Key] = MakeMaterial(kv.Key, tex);
            }

            foreach (ModelGeometry m in geo.Models)
            {
                // Model 3 with entity class "func_door" gives "Model_3_func_door"; with no entity
                // it gives "Model_3_".
                string name = m.Model == 0 ? "World" : "Model_" + m.Model + "_" +
                    (m.Entity != null ? m.Entity.ClassName : "");
                var go = new GameObject(name);
                go.layer = m.IsTrigger ? TriggerLayer : Layer;
                go.transform.SetParent(root.transform, false);
                go.transform.localPosition = new Vector3(m.Offset.X, m.Offset.Y, m.Offset.Z);
                // A later model with the same number replaces the earlier entry in Models.
                Models[m.Model] = go;

                foreach (MeshChunk chunk in m.Render)
                {
                    Material mat;
                    // A chunk whose key has no material, or that has no triangles, gets no object
                    // at all.
                    if (!_materials.TryGetValue(chunk.Material, out mat)) continue;
                    if (chunk.Tris.Count == 0) continue;

                    var child = new GameObject(chunk.Material);
                    child.layer = Layer;
                    child.transform.SetParent(go.transform, false);

                    var mesh = new Mesh();
                    mesh.name = chunk.Material;
                    mesh.vertices = ToVectors(chunk.Verts);
                    var uv = new Vector2[chunk.Verts.Count];
                    // Uvs is a flat list of pairs, so vertex i reads Uvs[2i] and Uvs[2i+1]; it
                    // must hold at least two floats per vertex.
                    for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(chunk.Uvs[i * 2], chunk.Uvs[i * 2 + 1]);
                    mesh.uv = uv;
                    mesh.triangles = chunk.Tris.ToArray();
                    mesh.RecalculateNormals();
                    mesh.RecalculateBounds();

                    child.AddComponent<MeshFilter>().sharedMesh = mesh;
                    MeshRenderer mr = child.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = mat;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;

                    // FrameUvs marks an animated chunk: each frame is unpacked the same flat way
                    // and handed to TextureAnimator with the mesh and AnimPrimary.
                    if (chunk.FrameUvs != null)
                    {
                        child.name = chunk.Material + " +" + chunk.AnimName;
                        mesh.MarkDynamic();
                        var frames = new Vector2[chunk.FrameUvs.Length][];
                        for (int f = 0; f < frames.Length; f++)
                        {
                            List<float> src = chunk.FrameUvs[f];
                            frames[f] = new Vector2[chunk.Verts.Count];
                            for (int i = 0; i < frames[f].Length; i++)
                                frames[f][i] = new Vector2(src[i * 2], src[i * 2 + 1]);
                        }
                        child.AddComponent<TextureAnimator>().Init(mesh, frames, chunk.AnimPrimary);
                    }
                }

                // Only solid, non-trigger models collide; each non-empty collision chunk gets its
                // own child, named Collision0, Collision1 and so on, with a mesh that has no UVs
                // or normals.
                if (!m.IsTrigger && m.Solid)
                {
                    for (int c = 0; c < m.Collision.Count; c++)
                    {
                        MeshChunk cc = m.Collision[c];
                        if (cc.Tris.Count == 0) continue;
                        var col = new GameObject("Collision" + c);
                        col.layer = Layer;
                        col.transform.SetParent(go.transform, false);
                        var mesh = new Mesh();
                        mesh.name = "QuakeCollision";
                        mesh.vertices = ToVectors(cc.Verts);
                        mesh.triangles = cc.Tris.ToArray();
                        mesh.RecalculateBounds();
                        MeshCollider mc = col.AddComponent<MeshCollider>();
                        mc.sharedMesh = mesh;
                    }
                }

                // Every model other than the world (model 0) gets a kinematic rigidbody unless it
                // is a trigger, even when it is not solid.
                if (m.Model > 0 && !m.IsTrigger)
                {
                    // a kinematic rigidbody for each solid brush model
                    Rigidbody rb = go.AddComponent<Rigidbody>();
                    rb.isKinematic = true;
                    rb.useGravity = false;
                }
            }

            return root;
        }

        /// <summary>
        /// Destroys only the materials and textures this builder made and empties both lists;
        /// objects returned by Build are not destroyed here.
        /// </summary>
        public void Dispose()
        {
            foreach (Material m in _materials.Values)
                if (m != null) UnityEngine.Object.Destroy(m);
            foreach (Texture2D t in _textures)
                if (t != null) UnityEngine.Object.Destroy(t);
            _materials.Clear();
            _textures.Clear();
        }

        static Vector3[] ToVectors(List<Vec3> v)
        {
            var o = new Vector3[v.Count];
            // Copies components one to one, with no axis swap or scaling.
            for (int i = 0; i < o.Length; i++) o[i] = new Vector3(v[i].X, v[i].Y, v[i].Z);
            return o;
        }

        /// <summary>
        /// Returns null when the chunks hold no vertices; the first vertex starts a zero-size box
        /// that later ones grow. Bounds is a struct, so it is copied out, grown, and stored back.
        /// </summary>
        static Bounds? BoundsOf(List<MeshChunk> chunks)
        {
            Bounds? b = null;
            foreach (MeshChunk ch in chunks)
                foreach (Vec3 v in ch.Verts)
                {
                    var p = new Vector3(v.X, v.Y, v.Z);
                    if (b == null) b = new Bounds(p, Vector3.zero);
                    else { Bounds bb = b.Value; bb.Encapsulate(p); b = bb; }
                }
            return b;
        }

        Texture2D MakeTexture(string name, int w, int h, byte[] rgbaBottomUp,
            TextureWrapMode wrap)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.name = name;
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = wrap;
            tex.anisoLevel = 4;
            tex.LoadRawTextureData(rgbaBottomUp);
            // Apply(false, true) uploads without mipmaps and makes the texture no longer readable,
            // so its pixels cannot be read back on the CPU afterwards.
            tex.Apply(false, true);
            _textures.Add(tex);
            return tex;
        }

        /// <summary>
        /// Glossiness and metallic are zeroed only on shaders that have them, such as Standard;
        /// unlit shaders skip both.
        /// </summary>
        static Material MakeMaterial(string name, Texture2D tex)
        {
            var mat = new Material(_opaque);
            mat.name = name;
            mat.mainTexture = tex;
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0f);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            return mat;
        }

        void PickShaders()
        {
            // A shader picked by an earlier builder is reused, so the choice is made and logged
            // once per process.
            if (_opaque != null) return;
            // The first supported shader of these, by Shader.Find or among the loaded ones.
            _opaque = FindShader("Unlit/Texture", "Legacy Shaders/Diffuse", "Mobile/Diffuse", "Standard");
            _log.LogInfo("Shader: " + (_opaque != null ? _opaque.name : "NONE"));
            // The full shader list goes to the debug log only once, even if the shader search is
            // repeated.
            if (!_shadersLogged)
            {
                _shadersLogged = true;
                string[] all = Resources.FindObjectsOfTypeAll<Shader>()
                    .Select(sh => sh.name).Distinct().OrderBy(n => n).ToArray();
                _log.LogDebug("Shaders loaded in game (" + all.Length + "): " + string.Join(", ", all));
            }
            // Throws after logging, so the constructor fails and no LevelBuilder exists without a
            // shader.
            if (_opaque == null) throw new InvalidOperationException(
                "No usable shader found; see BepInEx log for the available list.");
        }

        /// <summary>
        /// Searches in two passes: first Shader.Find over all names, then loaded shaders by exact
        /// name. A later name found by Find therefore beats an earlier name that only exists among
        /// the loaded shaders.
        /// </summary>
        static Shader FindShader(params string[] names)
        {
            foreach (string n in names)
            {
                Shader s = Shader.Find(n);
                if (s != null && s.isSupported) return s;
            }
            // also search loaded shaders by exact name
            Shader[] loaded = Resources.FindObjectsOfTypeAll<Shader>();
            foreach (string n in names)
                foreach (Shader s in loaded)
                    if (s.name == n && s.isSupported) return s;
            return null;
        }
    }
}
