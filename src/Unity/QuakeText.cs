using System.Collections.Generic;
using UnityEngine;

namespace QuakeLoader.Unity
{
    // Text in Quake's own font: one quad per character of gfx.wad's conchars (QuakeGfx.FontMat), seen
    // from -z like QuakeGfx.Quad. Characters with the high bit set come from the gold half of the font.
    // Without the font material it falls back to a TextMesh with the built-in font.
    public sealed class QuakeText : MonoBehaviour
    {
        /// <summary>Width and height of one character in local units.</summary>
        public float CharSize = 0.01f;
        /// <summary>The widest line is shrunk to this width; 0 leaves it as it is.</summary>
        public float MaxWidth;

        private Mesh _mesh;
        private TextMesh _fallback;

        /// <summary>Lays out the text: each line ('\n' starts one) centred, the whole block centred on
        /// the object.</summary>
        public void Set(string text)
        {
            if (text == null) text = "";
            if (QuakeGfx.FontMat == null || _fallback != null)
            {
                SetFallback(text);
                return;
            }
            if (_mesh == null)
            {
                _mesh = new Mesh { name = "QuakeText" };
                _mesh.MarkDynamic();
                (GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>()).sharedMesh = _mesh;
                MeshRenderer r = GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
                r.sharedMaterial = QuakeGfx.FontMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }

            string[] lines = text.Split('\n');
            int widest = 0;
            foreach (string l in lines) widest = Mathf.Max(widest, l.Length);
            float size = CharSize;
            if (MaxWidth > 0f && widest * size > MaxWidth) size = MaxWidth / widest;

            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            for (int row = 0; row < lines.Length; row++)
            {
                string l = lines[row];
                // Top of this line, with the block's middle at y 0.
                float top = (lines.Length / 2f - row) * size;
                float left = -l.Length * size / 2f;
                for (int i = 0; i < l.Length; i++)
                {
                    int c = l[i] < 256 ? l[i] : '?';
                    // Spaces in either half draw nothing.
                    if ((c & 0x7F) == ' ') continue;
                    float x = left + i * size;
                    // conchars is 16 by 16 glyphs, row 0 at the top of the texture (v = 1).
                    float u0 = (c & 15) / 16f, v1 = 1f - (c >> 4) / 16f;
                    int b = v.Count;
                    v.Add(new Vector3(x, top - size, 0f)); v.Add(new Vector3(x, top, 0f));
                    v.Add(new Vector3(x + size, top, 0f)); v.Add(new Vector3(x + size, top - size, 0f));
                    uv.Add(new Vector2(u0, v1 - 1f / 16f)); uv.Add(new Vector2(u0, v1));
                    uv.Add(new Vector2(u0 + 1f / 16f, v1)); uv.Add(new Vector2(u0 + 1f / 16f, v1 - 1f / 16f));
                    // Clockwise seen from -z, as in QuakeGfx.Quad.
                    tri.Add(b); tri.Add(b + 1); tri.Add(b + 2); tri.Add(b); tri.Add(b + 2); tri.Add(b + 3);
                }
            }
            // The triangles go first so they never point past the vertices while the sizes change.
            _mesh.triangles = new int[0];
            _mesh.vertices = v.ToArray();
            _mesh.uv = uv.ToArray();
            _mesh.triangles = tri.ToArray();
            _mesh.RecalculateBounds();
        }

        /// <summary>The same text as a TextMesh in the built-in font, gold characters made plain.</summary>
        private void SetFallback(string text)
        {
            if (_fallback == null)
            {
                _fallback = gameObject.AddComponent<TextMesh>();
                _fallback.anchor = TextAnchor.MiddleCenter;
                _fallback.alignment = TextAlignment.Center;
                _fallback.fontSize = 64;
                _fallback.color = Color.white;
                Font font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                if (font != null)
                {
                    _fallback.font = font;
                    MeshRenderer r = GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
                    r.material = font.material;
                }
            }
            // A TextMesh line is about fontSize / 10 character sizes high.
            _fallback.characterSize = CharSize * 10f / 64f;
            char[] a = text.ToCharArray();
            for (int i = 0; i < a.Length; i++) if (a[i] >= 0x80 && a[i] < 0x100) a[i] = (char)(a[i] & 0x7F);
            _fallback.text = new string(a);
        }

        private void OnDestroy()
        {
            if (_mesh != null) Destroy(_mesh);
        }
    }
}
