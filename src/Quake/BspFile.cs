/*
 * A Quake map (BSP version 29): the lumps the level code reads, plus the point queries
 * (contents and light level) that walk the world model's node tree.
 */
using System;
using System.IO;

namespace QuakeLoader.Quake
{
    public enum TextureKind { Normal = 0, Missing, Tool, Water, Slime, Lava, Teleport, Sky }

    public sealed class MipTex
    {
        public string Name;
        public int Width, Height;
        public byte[] Pixels;               // mip level 0, palette indices, top row first; null when absent
        public TextureKind Kind;

        /// <summary>sky*, then *lava*, *slime*, *tele* and other * names (liquids), then tool
        /// names; a texture without pixels is Missing.</summary>
        internal static TextureKind KindOf(string name, bool hasPixels)
        {
            string n = (name ?? "").ToLowerInvariant();
            if (n.StartsWith("sky")) return TextureKind.Sky;
            if (n.StartsWith("*"))
                return n.Contains("lava") ? TextureKind.Lava : n.Contains("slime") ? TextureKind.Slime
                     : n.Contains("tele") ? TextureKind.Teleport : TextureKind.Water;
            if (n == "trigger" || n == "clip") return TextureKind.Tool;
            return hasPixels ? TextureKind.Normal : TextureKind.Missing;
        }
    }

    public sealed class TexInfo
    {
        public Vec3 S, T;                   // texture axes
        public float SOfs, TOfs;
        public int MipTex;                  // index into Textures
        internal int Flags;                 // 1 = special (sky, liquid): no lightmap
    }

    public struct Face
    {
        public int TexInfo;
        public int LightOfs;                // byte offset into Lighting, -1 when the face has none
        internal int Plane, Side, FirstEdge, NumEdges;
        internal byte[] Styles;

        /// <summary>Light style i (0..3); 255 ends the list.</summary>
        public int Style(int i) { return Styles[i]; }
    }

    public struct Model
    {
        public Vec3 Mins, Maxs;
        public int HeadNode;                // hull 0
        public int FirstFace, NumFaces;
    }

    public sealed class BspFile
    {
        struct Plane { public Vec3 N; public float D; }
        struct Node { public int Plane, Front, Back, FirstFace, NumFaces; }   // child < 0: leaf -1 - child

        public string EntityText;
        public Model[] Models;
        public Face[] Faces;
        public Vec3[] Vertices;
        public TexInfo[] TexInfos;
        public MipTex[] Textures;
        public byte[] Lighting;
        public byte[] LightingRgb;          // set by AttachLit, 3 bytes per Lighting byte

        Plane[] _planes;
        Node[] _nodes;
        int[] _leafContents;
        int[] _edges;                       // two vertex indices per edge
        int[] _surfEdges;
        int[] _extents;                     // per face: min s, min t, extent s, extent t (LightPoint)
        MipTex _missing;

        public static BspFile Load(byte[] d)
        {
            if (d == null || d.Length < 4 + 15 * 8) throw new InvalidDataException("BSP too short");
            int version = BitConverter.ToInt32(d, 0);
            if (version != 29) throw new InvalidDataException("BSP version " + version + ", expected 29");
            var ofs = new int[15]; var len = new int[15];
            for (int i = 0; i < 15; i++)
            {
                ofs[i] = BitConverter.ToInt32(d, 4 + i * 8); len[i] = BitConverter.ToInt32(d, 8 + i * 8);
                if (ofs[i] < 0 || len[i] < 0 || (long)ofs[i] + len[i] > d.Length)
                    throw new InvalidDataException("BSP lump " + i + " out of range");
            }
            var b = new BspFile();
            Func<int, int, int> count = (lump, size) =>
            {
                if (len[lump] % size != 0) throw new InvalidDataException("BSP lump " + lump + " has a bad size");
                return len[lump] / size;
            };

            b.EntityText = Bytes.CString(d, ofs[0], len[0]);

            int n = count(1, 20);
            b._planes = new Plane[n];
            for (int i = 0, p = ofs[1]; i < n; i++, p += 20)
                b._planes[i] = new Plane { N = V(d, p), D = BitConverter.ToSingle(d, p + 12) };

            b.Textures = LoadTextures(d, ofs[2], len[2]);

            n = count(3, 12);
            b.Vertices = new Vec3[n];
            for (int i = 0; i < n; i++) b.Vertices[i] = V(d, ofs[3] + i * 12);

            n = count(5, 24);
            b._nodes = new Node[n];
            for (int i = 0, p = ofs[5]; i < n; i++, p += 24)
                b._nodes[i] = new Node { Plane = BitConverter.ToInt32(d, p), Front = BitConverter.ToInt16(d, p + 4), Back = BitConverter.ToInt16(d, p + 6),
                                         FirstFace = BitConverter.ToUInt16(d, p + 20), NumFaces = BitConverter.ToUInt16(d, p + 22) };

            n = count(6, 40);
            b.TexInfos = new TexInfo[n];
            for (int i = 0, p = ofs[6]; i < n; i++, p += 40)
                b.TexInfos[i] = new TexInfo { S = V(d, p), SOfs = BitConverter.ToSingle(d, p + 12), T = V(d, p + 16), TOfs = BitConverter.ToSingle(d, p + 28),
                                              MipTex = BitConverter.ToInt32(d, p + 32), Flags = BitConverter.ToInt32(d, p + 36) };

            n = count(7, 20);
            b.Faces = new Face[n];
            for (int i = 0, p = ofs[7]; i < n; i++, p += 20)
                b.Faces[i] = new Face { Plane = BitConverter.ToUInt16(d, p), Side = BitConverter.ToInt16(d, p + 2), FirstEdge = BitConverter.ToInt32(d, p + 4),
                                        NumEdges = BitConverter.ToInt16(d, p + 8), TexInfo = BitConverter.ToInt16(d, p + 10),
                                        Styles = new[] { d[p + 12], d[p + 13], d[p + 14], d[p + 15] }, LightOfs = BitConverter.ToInt32(d, p + 16) };

            b.Lighting = new byte[len[8]];
            Buffer.BlockCopy(d, ofs[8], b.Lighting, 0, len[8]);

            n = count(10, 28);
            b._leafContents = new int[n];
            for (int i = 0; i < n; i++) b._leafContents[i] = BitConverter.ToInt32(d, ofs[10] + i * 28);

            n = count(12, 4);
            b._edges = new int[n * 2];
            for (int i = 0; i < n * 2; i++) b._edges[i] = BitConverter.ToUInt16(d, ofs[12] + i * 2);

            n = count(13, 4);
            b._surfEdges = new int[n];
            for (int i = 0; i < n; i++) b._surfEdges[i] = BitConverter.ToInt32(d, ofs[13] + i * 4);

            n = count(14, 64);
            b.Models = new Model[n];
            for (int i = 0, p = ofs[14]; i < n; i++, p += 64)
                b.Models[i] = new Model { Mins = V(d, p), Maxs = V(d, p + 12), HeadNode = BitConverter.ToInt32(d, p + 36),
                                          FirstFace = BitConverter.ToInt32(d, p + 56), NumFaces = BitConverter.ToInt32(d, p + 60) };

            return b;
        }

        static Vec3 V(byte[] d, int p)
        {
            return new Vec3(BitConverter.ToSingle(d, p), BitConverter.ToSingle(d, p + 4), BitConverter.ToSingle(d, p + 8));
        }

        /// The miptex lump: a count, one offset per texture (-1 absent), then name[16], width,
        /// height and four mip offsets relative to the texture's header.
        static MipTex[] LoadTextures(byte[] d, int ofs, int len)
        {
            if (len == 0) return new MipTex[0];
            if (len < 4) throw new InvalidDataException("BSP texture lump too short");
            int n = BitConverter.ToInt32(d, ofs);
            if (n < 0 || 4 + (long)n * 4 > len) throw new InvalidDataException("BSP texture count out of range");
            var tex = new MipTex[n];
            for (int i = 0; i < n; i++)
            {
                int o = BitConverter.ToInt32(d, ofs + 4 + i * 4);
                if (o < 0) continue;
                if ((long)o + 40 > len) throw new InvalidDataException("BSP texture " + i + " out of range");
                int p = ofs + o;
                var m = new MipTex { Name = Bytes.CString(d, p, 16), Width = BitConverter.ToInt32(d, p + 16), Height = BitConverter.ToInt32(d, p + 20) };
                int pix = BitConverter.ToInt32(d, p + 24);
                long size = (long)m.Width * m.Height;
                if (m.Width < 0 || m.Height < 0) throw new InvalidDataException("BSP texture " + m.Name + " has a bad size");
                if (pix > 0 && size > 0)
                {
                    if (o + pix + size > len) throw new InvalidDataException("BSP texture " + m.Name + " pixels out of range");
                    m.Pixels = new byte[size];
                    Buffer.BlockCopy(d, p + pix, m.Pixels, 0, (int)size);
                }
                m.Kind = MipTex.KindOf(m.Name, m.Pixels != null);
                tex[i] = m;
            }
            return tex;
        }

        /// <summary>The face's texture; an absent one gives a shared MipTex of kind Missing.</summary>
        public MipTex FaceTexture(int face)
        {
            int t = TexInfos[Faces[face].TexInfo].MipTex;
            if (t >= 0 && t < Textures.Length && Textures[t] != null) return Textures[t];
            return _missing ?? (_missing = new MipTex { Name = "missing", Width = 64, Height = 64, Kind = TextureKind.Missing });
        }

        /// <summary>The face's vertex indices in winding order.</summary>
        public int[] FaceVertexIndices(int face)
        {
            var f = Faces[face];
            var v = new int[f.NumEdges];
            for (int i = 0; i < v.Length; i++)
            {
                int se = _surfEdges[f.FirstEdge + i];
                v[i] = se >= 0 ? _edges[se * 2] : _edges[-se * 2 + 1];
            }
            return v;
        }

        /// <summary>The face's plane normal, pointing out of its front.</summary>
        public Vec3 FaceNormal(int face)
        {
            var f = Faces[face];
            var n = _planes[f.Plane].N;
            return f.Side != 0 ? n * -1f : n;
        }

        /// <summary>The contents (QContents) of the world leaf holding p; currents count as water.</summary>
        public int PointContents(Vec3 p)
        {
            if (Models.Length == 0 || _nodes.Length == 0) return QContents.Empty;
            int n = Models[0].HeadNode;
            while (n >= 0)
            {
                var nd = _nodes[n];
                var pl = _planes[nd.Plane];
                n = Vec3.Dot(pl.N, p) - pl.D >= 0 ? nd.Front : nd.Back;
            }
            int c = _leafContents[-1 - n];
            return c <= -9 && c >= -14 ? QContents.Water : c;
        }

        /// <summary>
        /// The light level of the surface below p (128 is normal), as Quake lights models: a ray
        /// straight down 2048 units through the world's nodes; the first lightmapped face it hits
        /// gives its sample there, every style at normal intensity. 0 when nothing is hit, -1 when
        /// the map has no light data.
        /// </summary>
        public int LightPoint(Vec3 p)
        {
            if (Lighting.Length == 0) return -1;
            if (Models.Length == 0 || _nodes.Length == 0) return 0;
            int r = RecursiveLight(Models[0].HeadNode, p, p - new Vec3(0, 0, 2048));
            return r < 0 ? 0 : r;
        }

        int RecursiveLight(int node, Vec3 start, Vec3 end)
        {
            if (node < 0) return -1;
            var nd = _nodes[node];
            var pl = _planes[nd.Plane];
            float front = Vec3.Dot(pl.N, start) - pl.D, back = Vec3.Dot(pl.N, end) - pl.D;
            bool side = front < 0;
            if ((back < 0) == side) return RecursiveLight(side ? nd.Back : nd.Front, start, end);

            var mid = start + (end - start) * (front / (front - back));
            int r = RecursiveLight(side ? nd.Back : nd.Front, start, mid);
            if (r >= 0) return r;

            for (int i = nd.FirstFace; i < nd.FirstFace + nd.NumFaces; i++)
            {
                var k = FaceTexture(i).Kind;
                var ti = TexInfos[Faces[i].TexInfo];
                if ((ti.Flags & 1) != 0 || k == TextureKind.Sky || k == TextureKind.Water || k == TextureKind.Slime
                    || k == TextureKind.Lava || k == TextureKind.Teleport) continue;
                int x = FaceExtents(i); var e = _extents;
                int s = (int)(Vec3.Dot(mid, ti.S) + ti.SOfs), t = (int)(Vec3.Dot(mid, ti.T) + ti.TOfs);
                if (s < e[x] || t < e[x + 1]) continue;
                int ds = s - e[x], dt = t - e[x + 1];
                if (ds > e[x + 2] || dt > e[x + 3]) continue;

                var f = Faces[i];
                if (f.LightOfs < 0) return 0;
                int w = (e[x + 2] >> 4) + 1, size = w * ((e[x + 3] >> 4) + 1);
                int o = f.LightOfs + (dt >> 4) * w + (ds >> 4);
                r = 0;
                for (int st = 0; st < 4 && f.Style(st) != 255 && o < Lighting.Length; st++, o += size)
                    r += Lighting[o] * 264;         // style value 'm', normal light
                return r >> 8;
            }
            return RecursiveLight(side ? nd.Front : nd.Back, mid, end);
        }

        /// Lightmap extents as Quake computes them (texture-space bounds snapped out to 16 units),
        /// worked out once per face: returns where min s, min t, extent s, extent t sit in _extents.
        int FaceExtents(int face)
        {
            if (_extents == null) { _extents = new int[Faces.Length * 4]; for (int i = 0; i < Faces.Length; i++) _extents[i * 4 + 2] = -1; }
            if (_extents[face * 4 + 2] < 0)
            {
                var ti = TexInfos[Faces[face].TexInfo];
                float s0 = float.MaxValue, t0 = float.MaxValue, s1 = float.MinValue, t1 = float.MinValue;
                foreach (int v in FaceVertexIndices(face))
                {
                    float s = Vec3.Dot(Vertices[v], ti.S) + ti.SOfs, t = Vec3.Dot(Vertices[v], ti.T) + ti.TOfs;
                    s0 = Math.Min(s0, s); s1 = Math.Max(s1, s); t0 = Math.Min(t0, t); t1 = Math.Max(t1, t);
                }
                int bs = (int)Math.Floor(s0 / 16), bt = (int)Math.Floor(t0 / 16);
                _extents[face * 4] = bs * 16; _extents[face * 4 + 1] = bt * 16;
                _extents[face * 4 + 2] = Math.Max(0, ((int)Math.Ceiling(s1 / 16) - bs) * 16);
                _extents[face * 4 + 3] = Math.Max(0, ((int)Math.Ceiling(t1 / 16) - bt) * 16);
            }
            return face * 4;
        }

        /// <summary>Takes a .lit file's RGB light ("QLIT", version 1, 3 bytes per Lighting byte);
        /// false (and nothing kept) for null or a file that doesn't match.</summary>
        public bool AttachLit(byte[] lit)
        {
            if (lit == null || lit.Length != 8 + 3L * Lighting.Length || lit[0] != 'Q' || lit[1] != 'L' || lit[2] != 'I' || lit[3] != 'T'
                || BitConverter.ToInt32(lit, 4) != 1) return false;
            LightingRgb = new byte[lit.Length - 8];
            Buffer.BlockCopy(lit, 8, LightingRgb, 0, LightingRgb.Length);
            return true;
        }
    }
}
