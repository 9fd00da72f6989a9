/*
 * Parses an IDPO version 6 model from a byte array into MdlFile. One running offset reads the
 * header, skins, texture coordinates, triangles and keyframes in file order, and each frame's byte
 * coordinates are scaled into model units. MdlMesh is built from a loaded MdlFile and reads its
 * arrays directly. It gives each vertex one mesh vertex per seam side, and FramePositions copies a
 * frame's positions through that map with Y and Z swapped. ShadedSkin turns one palette-indexed
 * skin into RGBA, flipping rows and scaling only colours below the fullbright index.
 */
using System;
using System.Collections.Generic;

namespace QuakeLoader.Quake
{
    /// <summary>
    /// A Quake .mdl (IDPO): the scaled skin, the ST/triangle lists and every keyframe.
    /// Single frames and the frames of frame groups are all read; group frames keep
    /// their group index and time.
    /// </summary>
    public sealed class MdlFile
    {
        /// <summary>
        /// Each value is a distinct single bit, so several can be combined in one int such as Flags
        /// and each tested with a bitwise AND.
        /// </summary>
        public const int EfRocket = 1, EfGrenade = 2, EfGib = 4, EfRotate = 8,
            EfTracer = 16, EfZomGib = 32, EfTracer2 = 64, EfTracer3 = 128;

        /// <summary>
        /// ReadSimple maps each stored byte b to b * Scale + Translate per axis; with Scale.X 0.5
        /// and Translate.X -32, byte 128 gives 32.
        /// </summary>
        public Vec3 Scale, Translate, EyePosition;
        public float Radius;
        public int SkinWidth, SkinHeight, NumVerts, Flags;

        /// <summary>
        /// One palette-index array of SkinWidth * SkinHeight bytes per header skin entry; for a
        /// skin group only its first skin is kept.
        /// </summary>
        public readonly List<byte[]> Skins = new List<byte[]>();
        public int[] StS, StT;        // per model vertex
        public bool[] OnSeam;
        public int[] Tris;            // [t*3+v] -> model vertex
        public bool[] FacesFront;
        /// <summary>
        /// Single frames and group members are flattened in file order, so Frames.Count can exceed
        /// the header frame count.
        /// </summary>
        public readonly List<MdlFrame> Frames = new List<MdlFrame>();

        public static MdlFile Load(byte[] d)
        {
            if (d == null || d.Length < 84 || d[0] != 'I' || d[1] != 'D' || d[2] != 'P' || d[3] != 'O')
                throw new FormatException("not an MDL (IDPO)");
            int version = I(d, 4);
            if (version != 6)
                throw new FormatException("MDL version " + version + " (6 expected)");

            var m = new MdlFile
            {
                Scale = V(d, 8),
                Translate = V(d, 20),
                Radius = F(d, 32),
                EyePosition = V(d, 36),
            };
            int numSkins = I(d, 48);
            m.SkinWidth = I(d, 52);
            m.SkinHeight = I(d, 56);
            m.NumVerts = I(d, 60);
            int numTris = I(d, 64);
            int numFrames = I(d, 68);
            m.Flags = I(d, 76);

            // Counts of zero or less are rejected here; numSkins is not part of this check, so a
            // non-positive skin count just leaves Skins empty.
            int skinSize = m.SkinWidth * m.SkinHeight;
            if (skinSize <= 0 || m.NumVerts <= 0 || numTris <= 0 || numFrames <= 0)
                throw new FormatException("empty MDL");

            // p is the single read cursor; skins, ST vertices, triangles and frames must be read
            // in this order because each section starts where the previous one ends.
            int p = 84;
            for (int i = 0; i < numSkins; i++)
            {
                int group = I(d, p);
                p += 4;
                if (group == 0)
                {
                    m.Skins.Add(Slice(d, p, skinSize));
                    p += skinSize;
                }
                else
                {
                    int n = I(d, p);
                    // A group holds a count, n 4-byte intervals and n skins, so n * (4 + skinSize)
                    // bytes must follow the count; long arithmetic keeps a huge n from wrapping.
                    // For n = 2 and a 64x64 skin that is 8200 bytes.
                    if (n < 0 || (long)n * (4L + skinSize) > d.Length - (p + 4L))
                        throw new FormatException("MDL skin group runs past the end");
                    // Skips the count and the interval table without reading them; the first skin
                    // is then copied and all n skins are stepped over.
                    p += 4 + n * 4;
                    m.Skins.Add(Slice(d, p, skinSize));
                    p += n * skinSize;
                }
            }

            // Each ST vertex is 12 bytes: a seam flag, then s and t.
            if ((long)m.NumVerts * 12 > d.Length - p)
                throw new FormatException("MDL vertices run past the end");
            m.StS = new int[m.NumVerts];
            m.StT = new int[m.NumVerts];
            m.OnSeam = new bool[m.NumVerts];
            for (int i = 0; i < m.NumVerts; i++, p += 12)
            {
                m.OnSeam[i] = I(d, p) != 0;
                m.StS[i] = I(d, p + 4);
                m.StT[i] = I(d, p + 8);
            }

            // Each triangle is 16 bytes: a front-facing flag and three vertex indices,
            // range-checked so later lookups by these indices stay inside the per-vertex arrays.
            if ((long)numTris * 16 > d.Length - p)
                throw new FormatException("MDL triangles run past the end");
            m.Tris = new int[numTris * 3];
            m.FacesFront = new bool[numTris];
            for (int i = 0; i < numTris; i++, p += 16)
            {
                m.FacesFront[i] = I(d, p) != 0;
                for (int v = 0; v < 3; v++)
                {
                    int vi = I(d, p + 4 + v * 4);
                    if (vi < 0 || vi >= m.NumVerts)
                        throw new FormatException("MDL triangle vertex out of range");
                    m.Tris[i * 3 + v] = vi;
                }
            }

            for (int f = 0; f < numFrames; f++)
            {
                int type = I(d, p);
                p += 4;
                if (type == 0)
                {
                    m.Frames.Add(ReadSimple(m, d, ref p));
                }
                else
                {
                    int n = I(d, p);
                    // Needs 12 bytes for the count and bounding box, then per member 4 bytes of
                    // time, 24 of bounding box and name, and 4 per vertex; with 100 vertices and n
                    // = 3 that is 1284 bytes.
                    if (n < 0 || (long)n * (4L + 24L + 4L * m.NumVerts) > d.Length - (p + 12L))
                        throw new FormatException("MDL frame group runs past the end");
                    p += 4 + 8;                        // bbox
                    var time = new float[n];
                    for (int i = 0; i < n; i++)
                        time[i] = F(d, p + i * 4);
                    p += n * 4;
                    for (int i = 0; i < n; i++)
                    {
                        var fr = ReadSimple(m, d, ref p);
                        // Group is f, the header frame entry's index rather than an index into
                        // Frames, so all members of one group share it.
                        fr.Group = f;
                        fr.GroupTime = time[i];
                        m.Frames.Add(fr);
                    }
                }
            }
            return m;
        }

        static MdlFrame ReadSimple(MdlFile m, byte[] d, ref int p)
        {
            // A frame is an 8-byte bounding box, a 16-byte name and NumVerts 4-byte vertices; the
            // name is lowercased, so prefixes given to Sequence must be lowercase to match.
            p += 8;                                     // bbox
            var f = new MdlFrame { Name = Bytes.CString(d, p, 16).ToLowerInvariant(), Pos = new Vec3[m.NumVerts], Normal = new byte[m.NumVerts] };
            p += 16;
            if ((long)m.NumVerts * 4 > d.Length - p) throw new FormatException("MDL frames run past the end");
            for (int i = 0; i < m.NumVerts; i++, p += 4)
            {
                // The first three bytes are per-axis coordinates scaled into model units; the
                // fourth is kept as-is in Normal.
                f.Pos[i] = new Vec3(d[p] * m.Scale.X + m.Translate.X,
                                    d[p + 1] * m.Scale.Y + m.Translate.Y,
                                    d[p + 2] * m.Scale.Z + m.Translate.Z);
                f.Normal[i] = d[p + 3];
            }
            return f;
        }

        /// <summary>Frame indices of an animation: <paramref name="prefix"/> followed by a digit run (e.g. "run" → run1…run8).</summary>
        public int[] Sequence(string prefix)
        {
            // Takes frames named exactly prefix, or prefix followed only by digits, in Frames
            // order; for prefix "pain", "pain3" matches but "painb1" does not, which keeps runs
            // such as pain and painb apart.
            var r = new List<int>();
            for (int i = 0; i < Frames.Count; i++)
            {
                string n = Frames[i].Name;
                if (n == prefix) r.Add(i);
                else if (n.StartsWith(prefix) && n.Length != prefix.Length)
                {
                    bool digits = true;
                    for (int j = prefix.Length; j < n.Length; j++)
                        if (n[j] < '0' || n[j] > '9') { digits = false; break; }
                    if (digits) r.Add(i);
                }
            }
            return r.ToArray();
        }

        /// <summary>frame-name prefixes with their frame counts, e.g. "stand×9 walk×8".</summary>
        public string Describe()
        {
            // Counts consecutive frames whose names are equal once trailing digits are trimmed, so
            // stand1..stand9 then walk1..walk8 gives "stand×9 walk×8"; a name reappearing after
            // another run is listed again, and no frames give an empty string.
            var parts = new List<string>();
            string cur = null; int start = 0, at = 0;
            foreach (var fr in Frames)
            {
                string n = fr.Name.TrimEnd('0','1','2','3','4','5','6','7','8','9');
                if (n != cur) { if (cur != null) parts.Add(cur + "×" + (at - start)); cur = n; start = at; }
                at++;
            }
            if (cur != null) parts.Add(cur + "×" + (at - start));
            return string.Join(" ", parts.ToArray());
        }

        static byte[] Slice(byte[] d, int p, int n)
        {
            if (p + n > d.Length) throw new FormatException("MDL skin runs past the end");
            var r = new byte[n];
            Buffer.BlockCopy(d, p, r, 0, n);
            return r;
        }

        /// <summary>
        /// BitConverter reads in host byte order and throws its own argument exception, not
        /// FormatException, when fewer than 4 bytes remain.
        /// </summary>
        static int I(byte[] d, int o) { return BitConverter.ToInt32(d, o); }
        static float F(byte[] d, int o) { return BitConverter.ToSingle(d, o); }
        static Vec3 V(byte[] d, int o) { return new Vec3(F(d, o), F(d, o + 4), F(d, o + 8)); }
    }

    public sealed class MdlFrame
    {
        public string Name;
        public Vec3[] Pos;
        public byte[] Normal;
        public int Group = -1;              // -1 == not part of a group
        public float GroupTime;
    }

    /// <summary>
    /// An MDL as one indexed triangle list, ready for a Mesh: each (model vertex,
    /// seam copy) pair is unrolled into its own vertex, so a frame is a flat array of
    /// positions that lines up with the UVs regardless of the model's own topology.
    /// </summary>
    public sealed class MdlMesh
    {
        public MdlFile Mdl;
        public int[] Source;                // mesh vertex -> model vertex
        public float[] Uv;                  // per mesh vertex
        public int[] Tris;

        /// <summary>
        /// Mesh vertices are keyed by model vertex * 2 plus a seam bit and numbered in first-use
        /// order: model vertex 7 on its normal side is key 14, its seam copy key 15. Vertices used
        /// by no triangle get no mesh vertex.
        /// </summary>
        public MdlMesh(MdlFile m)
        {
            Mdl = m;
            var map = new Dictionary<int, int>();
            var sv = new List<int>();
            var uv = new List<float>();
            Tris = new int[m.Tris.Length];
            for (int t = 0; t < m.Tris.Length / 3; t++)
                for (int v = 0; v < 3; v++)
                {
                    int mv = m.Tris[t * 3 + v];
                    // Only a back-facing triangle touching a seam vertex uses the copy whose s is
                    // shifted by half the skin width.
                    bool seam = !m.FacesFront[t] && m.OnSeam[mv];
                    int key = mv * 2 + (seam ? 1 : 0);
                    if (!map.TryGetValue(key, out int i))
                    {
                        i = sv.Count;
                        map[key] = i;
                        sv.Add(mv);
                        // SkinWidth / 2 is integer division; with width 296 and s 10 the seam copy
                        // gets s 158 and u = 158.5 / 296. The +0.5 samples texel centres and the 1
                        // - flips v.
                        float s = m.StS[mv] + (seam ? m.SkinWidth / 2 : 0);
                        uv.Add((s + 0.5f) / m.SkinWidth);
                        uv.Add(1f - (m.StT[mv] + 0.5f) / m.SkinHeight);
                    }
                    Tris[t * 3 + v] = i;
                }
            Source = sv.ToArray();
            Uv = uv.ToArray();
        }

        /// <summary>Fills <paramref name="xyz"/> (3 floats per mesh vertex, length 3*<see cref="Source"/>.Length).</summary>
        public void FramePositions(int frame, float metersPerUnit, float[] xyz)
        {
            // xyz is indexed without checks and must hold 3 * Source.Length floats. Components go
            // out as X, Z, Y, so q = (10, 20, 30) with 0.025 gives (0.25, 0.75, 0.5).
            var pos = Mdl.Frames[frame].Pos;
            for (int i = 0; i < Source.Length; i++)
            {
                var q = pos[Source[i]];
                xyz[i * 3]     = q.X * metersPerUnit;
                xyz[i * 3 + 1] = q.Z * metersPerUnit;              // up
                xyz[i * 3 + 2] = q.Y * metersPerUnit;
            }
        }

        /// <summary>The skin as live RGBA, lit: Quake shades the bright range (0..223) and
        /// leaves the fullbrights (224..255) at full intensity.</summary>
        public byte[] ShadedSkin(int skin, QuakePalette pal, float brightness)
        {
            int w = Mdl.SkinWidth, h = Mdl.SkinHeight;
            // The skin index is clamped to the available range: 5 with two skins picks 1, and -3
            // picks 0.
            var src = Mdl.Skins[Math.Max(0, Math.Min(skin, Mdl.Skins.Count - 1))];
            var px = new byte[w * h * 4];
            // Fixed-point brightness with 256 as 1.0; r * mul >> 8 groups as (r * mul) >> 8, so at
            // brightness 1.5 (mul 384) a red of 200 becomes 300 and clamps to 255.
            int mul = (int)(brightness * 256);
            for (int v = 0; v < h; v++)
            {
                int srcRow = (h - 1 - v) * w;                       // Quake skins run bottom-up
                int dstRow = v * w;
                for (int u = 0; u < w; u++)
                {
                    int c = src[srcRow + u];
                    int o = (dstRow + u) * 4;
                    int r = pal.Rgb[c * 3], g = pal.Rgb[c * 3 + 1], b = pal.Rgb[c * 3 + 2];
                    if (c < QuakePalette.FirstFullbright)
                    {
                        r = Math.Min(255, r * mul >> 8);
                        g = Math.Min(255, g * mul >> 8);
                        b = Math.Min(255, b * mul >> 8);
                    }
                    px[o] = (byte)r; px[o + 1] = (byte)g; px[o + 2] = (byte)b; px[o + 3] = 255;
                }
            }
            return px;
        }
    }
}
