using System;
using QuakeLoader.Quake;
using UnityEngine;

namespace QuakeLoader.Unity
{
    // A single alias model: one MeshFilter/MeshRenderer and a dynamic mesh
    // whose vertices are blended between two cached frame arrays in LateUpdate.
    public sealed class MdlModel : MonoBehaviour
    {
        public MdlAsset Asset;
        // Quake 1 MDL flags bit 3: spin in place (items).
        public bool Spin;
        public int Skin;

        Mesh _mesh;
        MeshRenderer _mr;
        Vector3[] _buf;
        int _from, _to;
        float _start, _dur;
        bool _dirty;
        /// <summary>
        /// -1 means no material has been applied yet, so the first SetLight always assigns one.
        /// </summary>
        int _level = -1;

        public int Frame { get { return _to; } }

        public static MdlModel Create(MdlAsset asset, Transform parent,
            int layer, int skin = 0)
        {
            if (asset == null) return null;
            var go = new GameObject("Mdl_" + asset.Name.Replace("progs/", ""));
            go.layer = layer;
            go.transform.SetParent(parent, false);

            var m = go.AddComponent<MdlModel>();
            m.Asset = asset;
            m.Skin = skin;
            m.Spin = (asset.File.Flags & MdlFile.EfRotate) != 0;

            m._mesh = new Mesh { name = asset.Name };
            m._mesh.MarkDynamic();
            // Cloned so that blending into _buf never writes over the asset's cached frame 0.
            m._buf = (Vector3[])asset.Frames[0].Clone();
            m._mesh.vertices = m._buf;
            m._mesh.uv = asset.Uv;
            m._mesh.triangles = asset.Mesh.Tris;

            var b = asset.Bounds;
            // Bounds are widened for other frames and spin. For example, a size magnitude of 2
            // grows each axis by 1.2.
            b.Expand(b.size.magnitude * 0.5f + 0.2f);
            m._mesh.bounds = b;

            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = m._mesh;
            m._mr = go.AddComponent<MeshRenderer>();
            m._mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            m._mr.receiveShadows = false;
            m.SetLight(128);
            return m;
        }

        // Linear interpolation from the current frame to `frame` over
        // `blend` seconds.
        public void SetFrame(int frame, float blend = 0.1f)
        {
            if (Asset == null) return;
            frame = Mathf.Clamp(frame, 0, Asset.Frames.Length - 1);
            // A call made during a blend starts the new blend from the previous target frame, not
            // from the pose being shown. A call for the frame already targeted leaves its blend
            // running.
            if (frame == _to) return;
            _from = _to; _to = frame;
            _start = Time.time; _dur = blend;
            _dirty = true;
        }

        // Maps the Quake light value to a level and uses the asset's
        // material for the current skin at that level.
        public void SetLight(int quakeLight)
        {
            int lvl = MdlAsset.LevelFor(quakeLight);
            if (lvl == _level || _mr == null) return;
            _level = lvl;
            _mr.sharedMaterial = Asset.Material(Skin, lvl);
        }

        public void SetSkin(int skin)
        {
            if (skin == Skin) return;
            Skin = skin;
            // The level is reset so the current level is applied again with the new skin. Nothing
            // is applied if no level was ever set.
            int lvl = _level;
            _level = -1;
            if (lvl >= 0) SetLightLevel(lvl);
        }

        void SetLightLevel(int lv) { _level = lv; _mr.sharedMaterial = Asset.Material(Skin, lv); }

        public bool Visible { set { if (_mr != null) _mr.enabled = value; } }

        void LateUpdate()
        {
            if (Spin)
            {
                // Spins at 100°/s.
                transform.localRotation =
                    Quaternion.Euler(0, -(Time.time * 100f % 360f), 0);
            }
            if (!_dirty || Asset == null) return;
            // A zero blend snaps to the target in one update.
            float t = _dur > 0 ? Mathf.Clamp01((Time.time - _start) / _dur) : 1f;
            var a = Asset.Frames[_from];
            var b = Asset.Frames[_to];
            if (t >= 1f)
            {
                Array.Copy(b, _buf, _buf.Length);
                _dirty = false;
            }
            else
            {
                for (int i = 0; i < _buf.Length; i++)
                    _buf[i] = Vector3.LerpUnclamped(a[i], b[i], t);
            }
            _mesh.vertices = _buf;
        }

        /// <summary>
        /// The mesh belongs to this component. The asset's shared arrays are left alone.
        /// </summary>
        void OnDestroy() { if (_mesh != null) Destroy(_mesh); }
    }
}
