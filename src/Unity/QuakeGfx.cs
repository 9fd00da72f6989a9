/*
 * Builds the HUD's textures and materials from gfx.wad: the console font, a status bar texture
 * repainted from game state, and a tiling backtile, plus quad and box meshes to show them on.
 * Setup loads everything once per QuakeFs and resets the statics first, so a failed or partial
 * load leaves the missing pieces null. Each call that gets past its first check bumps Version, so
 * anything built from these materials can notice and rebuild. DrawBar then repaints the bar
 * whenever it is called, using the palette kept by Setup.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using FistVR;
using QuakeLoader.Quake;
using UnityEngine;

namespace QuakeLoader.Unity {

    // The HUD's graphics from gfx.wad: the console font, the status bar and the backtile used on the side
    // panels.
    public static class QuakeGfx {

        public static Material FontMat;
        public static Material SbarMat;
        public static int Version;

        // True for GUI/Text Shader, which tints the texture by the colour it is drawn with.
        public static bool FontUsesVertexColor;

        private static QuakeFs _fs;
        public static StatusBar Bar;
        public static Texture2D BarTex;
        public static Material BarMat;
        private static QuakePalette _pal;
        private static byte[] _barRgba;

        public static void Setup(QuakeFs fs, QuakePalette pal, ManualLogSource log) {
            // Reloads only for a new file system or when no font material exists yet, so a missing
            // font is tried again on every call.
            if (fs == _fs && FontMat != null) return;
            _fs = fs;
            FontMat = null;
            SbarMat = null;
            Bar = null;
            BarMat = null;
            SbarAspect = 1f;
            try {
                byte[] wad = fs != null ? fs.Read("gfx.wad") : null;
                if (wad == null || pal == null) {
                    if (log != null) log.LogWarning("gfx.wad not found: the HUD keeps a plain font.");
                    Version++;
                    return;
                }
                GfxWad g = GfxWad.Load(wad);

                int w, h;
                byte[] px;
                if (g.TryPic("conchars", out w, out h, out px)) {
                    Texture2D t = Make("conchars", w, h, GfxWad.ToRgba(px, w, h, pal, 0), TextureWrapMode.Clamp);

                    // The first supported shader of these is used, also looked up among the loaded shaders;
                    // GUI/Text Shader is the fallback.
                    Shader sh = null;
                    string used = null;
                    Shader[] all = Resources.FindObjectsOfTypeAll<Shader>();
                    foreach (string name in new string[] { "Unlit/Transparent Cutout", "Unlit/Transparent", "Sprites/Default", "UI/Default" }) {
                        sh = Shader.Find(name);
                        if (sh == null) {
                            foreach (Shader s in all) if (s != null && s.name == name) { sh = s; break; }
                        }
                        // A shader is kept only if it is supported; otherwise sh is cleared, so an
                        // unsupported last candidate is never used.
                        if (sh != null && sh.isSupported) { used = name; break; }
                        sh = null;
                    }

                    // This is reset before the choice, so it is true only when the GUI/Text Shader
                    // fallback was taken.
                    FontUsesVertexColor = false;
                    if (sh == null) {
                        sh = Shader.Find("GUI/Text Shader");
                        used = "GUI/Text Shader";
                        FontUsesVertexColor = true;
                    }
                    if (sh != null) {
                        FontMat = new Material(sh) { name = "QuakeConchars", mainTexture = t };
                        // Cutoff and colour are set only where the chosen shader has them; queue
                        // 3100 draws the font after Unity's default transparent queue of 3000.
                        if (FontMat.HasProperty("_Cutoff")) FontMat.SetFloat("_Cutoff", 0.5f);
                        if (FontMat.HasProperty("_Color")) FontMat.color = Color.white;
                        FontMat.renderQueue = 3100;
                    }
                    if (log != null) log.LogInfo("Quake font: gfx.wad conchars, shader " + (used ?? "none"));
                }

                StatusBar bar = new StatusBar(g);
                // An unusable bar is dropped, while one with some pictures missing is kept and the
                // missing names are logged.
                if (bar.Usable) {
                    Bar = bar;
                    _pal = pal;
                    // BarTex stays readable and has no mip maps because DrawBar uploads into it
                    // again each time.
                    BarTex = new Texture2D(StatusBar.Width, StatusBar.Height, TextureFormat.RGBA32, false) { name = "QuakeStatusBar", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                    // LevelBuilder.OpaqueShader is preferred, with Unlit/Texture used when it is
                    // null.
                    Shader sh = LevelBuilder.OpaqueShader ?? Shader.Find("Unlit/Texture");
                    if (sh != null) BarMat = new Material(sh) { name = "QuakeStatusBar", mainTexture = BarTex };
                    if (log != null) log.LogInfo("Quake status bar: gfx.wad" + (bar.Missing.Count > 0 ? ", missing " + string.Join(", ", bar.Missing.ToArray()) : ""));
                }

                if (g.TryPic("backtile", out w, out h, out px)) {
                    Texture2D t = Make("backtile", w, h, GfxWad.ToRgba(px, w, h, pal, -1), TextureWrapMode.Repeat);
                    Shader sh = LevelBuilder.OpaqueShader ?? Shader.Find("Unlit/Texture");
                    if (sh != null) SbarMat = new Material(sh) { name = "QuakeBacktile", mainTexture = t };
                    // Width over height of the backtile, so 64 by 32 gives 2; SbarBox uses it for
                    // tile height.
                    SbarAspect = (float)w / h;
                }
            } catch(Exception e) {
                // Anything built before the exception is kept, and Version is still bumped below.
                if (log != null) log.LogWarning("gfx.wad: " + e.Message);
            }
            Version++;
        }

        // Draws the status bar and uploads it into its texture.
        public static void DrawBar(StatusBarState s) {
            // Nothing is drawn until Setup has found a usable bar.
            if (Bar == null || BarTex == null) return;
            Bar.Draw(s);
            _barRgba = GfxWad.ToRgba(Bar.Pixels, StatusBar.Width, StatusBar.Height, _pal, -1);
            // The buffer must hold exactly Width times Height times 4 bytes to fit the RGBA32
            // texture.
            BarTex.LoadRawTextureData(_barRgba);
            BarTex.Apply(false, false);
        }

        // A quad w by h centred on the origin, in the xy plane.
        public static Mesh Quad(float w, float h) {
            // Vertices run bottom-left, top-left, top-right, bottom-right with matching UVs, and
            // both triangles wind clockwise when seen from -z.
            Mesh m = new Mesh { name = "QuakeQuad", vertices = new Vector3[] {
                    new Vector3(-w/2f, -h/2f, 0), new Vector3(-w/2f, h/2f, 0), new Vector3(w/2f, h/2f, 0), new Vector3(w/2f, -h/2f, 0)
                }, uv = new Vector2[] { new Vector2(0,0), new Vector2(0,1), new Vector2(1,1), new Vector2(1,0) },
                triangles = new int[] { 0,1,2, 0,2,3 } };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Makes a point-filtered texture without mip maps and uploads it once; Apply's second
        /// argument frees the CPU copy, so these textures cannot be read back.
        /// </summary>
        private static Texture2D Make(string name, int w, int h, byte[] rgba, TextureWrapMode wrap) {
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Point, wrapMode = wrap };
            t.LoadRawTextureData(rgba);
            t.Apply(false, true);
            return t;
        }

        // A box of the given size with the backtile tiled over all six faces, one repeat every tileWidth,
        // centred on each face.
        public static Mesh SbarBox(Vector3 size, float tileWidth) {
            // Tiles are tileWidth wide and tileWidth / SbarAspect tall, so the backtile keeps its
            // proportions.
            float tw = tileWidth, th = tileWidth / SbarAspect;
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            Vector3 half = size * 0.5f;
            Face(v, uv, tri, Vector3.up, Vector3.right, Vector3.forward, half, size, tw, th);
            Face(v, uv, tri, Vector3.down, Vector3.right, Vector3.back, half, size, tw, th);
            Face(v, uv, tri, Vector3.forward, Vector3.left, Vector3.up, half, size, tw, th);
            Face(v, uv, tri, Vector3.back, Vector3.right, Vector3.up, half, size, tw, th);
            Face(v, uv, tri, Vector3.right, Vector3.forward, Vector3.up, half, size, tw, th);
            Face(v, uv, tri, Vector3.left, Vector3.back, Vector3.up, half, size, tw, th);
            Mesh m = new Mesh { name = "SbarBox" };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(tri, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // One face of SbarBox, with normal n, texture u along u and texture v along up.
        private static void Face(List<Vector3> v, List<Vector2> uv, List<int> tri,
            Vector3 n, Vector3 u, Vector3 up, Vector3 half, Vector3 size, float tw, float th) {
            // Face sizes come from projecting size onto u and up, so a 2 by 1 by 0.5 box gives its
            // top face 2 along right and 0.5 along forward.
            float wU = Mathf.Abs(Vector3.Dot(size, u)), wUp = Mathf.Abs(Vector3.Dot(size, up));
            Vector3 c = Vector3.Scale(n, half), du = u * (wU * 0.5f), dv = up * (wUp * 0.5f);
            int b = v.Count;
            v.Add(c - du - dv); v.Add(c - du + dv); v.Add(c + du + dv); v.Add(c + du - dv);
            // UVs are centred on 0.5: a face twice tileWidth wide gets u from -0.5 to 1.5, which
            // is two repeats with the tile's centre at the face centre, relying on the Repeat
            // wrap.
            float u0 = 0.5f - wU / tw * 0.5f, u1 = 0.5f + wU / tw * 0.5f, v0 = 0.5f - wUp / th * 0.5f, v1 = 0.5f + wUp / th * 0.5f;
            uv.Add(new Vector2(u0, v0)); uv.Add(new Vector2(u0, v1)); uv.Add(new Vector2(u1, v1)); uv.Add(new Vector2(u1, v0));
            // Indices start from the base b, so they stay valid as each face is appended.
            tri.Add(b); tri.Add(b + 1); tri.Add(b + 2); tri.Add(b); tri.Add(b + 2); tri.Add(b + 3);
        }

        public static float SbarAspect = 1f;

        // Sets the high bit on every character below 0x80 except newlines, which selects the alternate
        // coloured half of Quake's font.
        public static string Gold(string s) {
            char[] a = s.ToCharArray();
            // Characters already at or above 0x80 are left unchanged, so applying Gold twice gives
            // the same result as once.
            for (int i = 0; i < a.Length; i++) if (a[i] != '\n' && a[i] < 0x80) a[i] |= (char)0x80;
            return new string(a);
        }
    }
}
