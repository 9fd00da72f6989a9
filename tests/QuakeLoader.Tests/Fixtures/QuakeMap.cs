/*
 * Test fixture: builds a small, format-correct Quake BSP29 map in memory. The world is a list of
 * axis-aligned boxes with contents (rooms, liquid pools, sky) carved out of Outside (solid by
 * default; a later box wins where boxes overlap); brush entities are boxes that become models *1, *2..
 * A grid cut at every box side is split recursively into a real node/leaf tree (hull 0) and exact
 * clip hulls 1 and 2; every box side facing open space gets faces (chopped at 256 units), each lit
 * face a constant lightmap. Typical use:
 *   var bsp = new QuakeMap().Box(-256,-256,0, 256,256,192).Box(0,0,-64, 128,128,0, QContents.Water)
 *       .Entity("classname","info_player_start", "origin","0 0 24").ToBsp();
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using QuakeLoader.Quake;

namespace QuakeLoader.Tests;

public sealed class QuakeMap
{
    /// <summary>Leaf contents the level code never names: solid and sky.</summary>
    public const int Solid = -2, Sky = -6;

    internal sealed class Vol { public float[] Min, Max; public int Contents, Light = -1; public string Tex; }

    /// <summary>Contents of everything outside the boxes: Solid, or Empty for a free-standing model
    /// such as the maps/b_*.bsp item boxes.</summary>
    public int Outside = QuakeMap.Solid;
    /// <summary>Lightmap value of every lit face (a box's own light wins for faces seen from inside
    /// it); below 0 the map has no lighting lump.</summary>
    public int Light = 150;
    /// <summary>Names for the faces of solid space that has no texture of its own.</summary>
    public string Floor = "floor1", Wall = "wall1", Ceiling = "ceil1";

    internal readonly List<Vol> Vols = new List<Vol>();
    internal readonly List<(Vol box, string[] keys)> Brushes = new List<(Vol, string[])>();
    internal readonly List<string> ExtraTex = new List<string>();
    readonly List<string[]> _ents = new List<string[]>();

    /// <summary>A world box of these contents. texture names the faces of a solid, sky or liquid box
    /// (default: the Floor/Wall/Ceiling names, "sky1", "*water0", "*slime0", "*lava0"); light, when
    /// 0 or more, is the lightmap value of the faces seen from inside it.</summary>
    public QuakeMap Box(float x0, float y0, float z0, float x1, float y1, float z1,
                        int contents = QContents.Empty, string texture = null, int light = -1)
    {
        Vols.Add(new Vol { Min = new[] { x0, y0, z0 }, Max = new[] { x1, y1, z1 }, Contents = contents, Tex = texture, Light = light });
        return this;
    }

    /// <summary>A brush entity: a solid box with all six faces in texture, and its key/value pairs
    /// ("classname", "func_door", ...); it gets "model" "*N" in the order added.</summary>
    public QuakeMap Brush(string texture, float x0, float y0, float z0, float x1, float y1, float z1, params string[] keyValues)
    {
        Brushes.Add((new Vol { Min = new[] { x0, y0, z0 }, Max = new[] { x1, y1, z1 }, Contents = QuakeMap.Solid, Tex = texture }, keyValues));
        return this;
    }

    /// <summary>A point entity (key, value, key, value...); a worldspawn is put first when none is given.</summary>
    public QuakeMap Entity(params string[] keyValues) { _ents.Add(keyValues); return this; }

    /// <summary>Textures stored in the map though no face uses them (e.g. "+abutton").</summary>
    public QuakeMap Textures(params string[] names) { ExtraTex.AddRange(names); return this; }

    /// <summary>The entity lump: worldspawn, the point entities, then the brush entities.</summary>
    public string EntityText()
    {
        Func<string[], bool> world = e => Enumerable.Range(0, e.Length / 2).Any(i => e[i * 2] == "classname" && e[i * 2 + 1] == "worldspawn");
        var all = _ents.OrderBy(e => world(e) ? 0 : 1).ToList();
        if (!_ents.Any(world)) all.Insert(0, new[] { "classname", "worldspawn" });
        all.AddRange(Brushes.Select((b, i) => b.keys.Concat(new[] { "model", "*" + (i + 1) }).ToArray()));
        var sb = new StringBuilder();
        foreach (var e in all)
        {
            sb.Append("{\n");
            for (int i = 0; i + 1 < e.Length; i += 2) sb.Append($"\"{e[i]}\" \"{e[i + 1]}\"\n");
            sb.Append("}\n");
        }
        return sb.ToString();
    }

    public byte[] ToBsp() { return new BspWriter(this).Write(); }

    /// <summary>The matching .lit file ("QLIT", 1, RGB per lighting byte), each byte times r, g, b
    /// (an orange tint by default, so coloured light is told from white).</summary>
    public byte[] ToLit(float r = 1, float g = 0.5f, float b = 0.25f)
    {
        var w = new BspWriter(this);
        w.Write();
        return Encoding.ASCII.GetBytes("QLIT").Concat(BitConverter.GetBytes(1))
            .Concat(w.Lighting.SelectMany(v => new[] { (byte)(v * r), (byte)(v * g), (byte)(v * b) })).ToArray();
    }
}

/// Space cut at every box side into cells: cell i on an axis spans L[i-1]..L[i]; the outermost
/// (unbounded) cells take the default contents.
sealed class BspGrid
{
    public float[][] L;
    public int[] N = new int[3], C, V;      // cells per axis; contents and box (-1 none) per cell
    public BspGrid(float[][] lines, int def, Func<float[], (int c, int v)> classify)
    {
        L = lines;
        for (int a = 0; a < 3; a++) N[a] = L[a].Length + 1;
        C = new int[N[0] * N[1] * N[2]]; V = new int[C.Length];
        var p = new float[3];
        for (int i = 0; i < C.Length; i++)
        {
            int[] x = { i / (N[1] * N[2]), i / N[2] % N[1], i % N[2] };
            bool bounded = true;
            for (int a = 0; a < 3; a++)
                if (bounded &= x[a] > 0 && x[a] < N[a] - 1) p[a] = (L[a][x[a] - 1] + L[a][x[a]]) / 2;
            (C[i], V[i]) = bounded ? classify(p) : (def, -1);
        }
    }
    public int At(int x, int y, int z) { return (x * N[1] + y) * N[2] + z; }
    public float Lo(int a, int i) { return i > 0 ? L[a][i - 1] : float.NegativeInfinity; }
    public float Hi(int a, int i) { return i < L[a].Length ? L[a][i] : float.PositiveInfinity; }
    /// The cells of the block lo..hi (exclusive).
    public IEnumerable<int> Cells(int[] lo, int[] hi)
    {
        for (int x = lo[0]; x < hi[0]; x++) for (int y = lo[1]; y < hi[1]; y++) for (int z = lo[2]; z < hi[2]; z++) yield return At(x, y, z);
    }
}

/// The compiler behind QuakeMap.ToBsp.
sealed class BspWriter
{
    readonly QuakeMap _m;
    readonly List<(int axis, float dist)> _planes = new List<(int, float)>();
    readonly List<(float, float, float)> _verts = new List<(float, float, float)>();
    readonly List<(int, int)> _edges = new List<(int, int)> { (0, 0) };
    readonly Dictionary<(int, int), int> _open = new Dictionary<(int, int), int>();
    readonly List<int> _surf = new List<int>(), _marks = new List<int>();
    readonly List<string> _tex = new List<string>();
    readonly List<(int tex, int axis)> _ti = new List<(int, int)>();
    // faces: plane, side, firstedge, texinfo, lightofs, cell then leaf
    readonly List<int[]> _faces = new List<int[]>(), _nodes = new List<int[]>(), _clip = new List<int[]>(), _leafs = new List<int[]>(), _models = new List<int[]>();
    readonly List<float[]> _modelBox = new List<float[]>();
    public readonly List<byte> Lighting = new List<byte>();
    List<QuakeMap.Vol> _vols; BspGrid _g; float[] _bmin, _bmax; Dictionary<int, int> _cellLeaf;
    static readonly float[][] Hulls = { new float[] { -16, -16, -24, 16, 16, 32 }, new float[] { -32, -32, -24, 32, 32, 64 } };

    public BspWriter(QuakeMap m) { _m = m; _leafs.Add(new[] { QuakeMap.Solid, 0, 0, 0, 0, 0, 0, 0, 0 }); }

    public byte[] Write()
    {
        if (_m.Vols.Count > 0) Model(_m.Vols, _m.Outside, _m.Outside == QuakeMap.Solid ? 16 : 0);
        foreach (var b in _m.Brushes) Model(new List<QuakeMap.Vol> { b.box }, QContents.Empty, 0);
        foreach (var t in _m.ExtraTex) Ix(_tex, t);
        var w = new BinaryWriter(new MemoryStream());
        w.Write(29); w.Write(new byte[15 * 8]);
        Action<int, Action> lump = (i, body) =>
        {
            while (w.BaseStream.Position % 4 != 0) w.Write((byte)0);
            long start = w.BaseStream.Position; body(); long end = w.BaseStream.Position;
            w.Seek(4 + i * 8, SeekOrigin.Begin); w.Write((int)start); w.Write((int)(end - start)); w.Seek(0, SeekOrigin.End);
        };
        Action<int[], int, int> shorts = (a, from, to) => { for (int i = from; i < to; i++) w.Write((short)a[i]); };
        lump(0, () => { w.Write(Encoding.ASCII.GetBytes(_m.EntityText())); w.Write((byte)0); });
        lump(1, () => { foreach (var p in _planes) { for (int a = 0; a < 3; a++) w.Write(a == p.axis ? 1f : 0f); w.Write(p.dist); w.Write(p.axis); } });
        lump(2, () => w.Write(MipLump()));
        lump(3, () => { foreach (var v in _verts) { w.Write(v.Item1); w.Write(v.Item2); w.Write(v.Item3); } });
        lump(4, () => { });                                    // no visibility: every leaf has visofs -1
        lump(5, () => { foreach (var n in _nodes) { w.Write(n[0]); shorts(n, 1, 11); } });
        lump(6, () =>
        {
            foreach (var t in _ti)
            {
                foreach (var v in Axes(t.axis)) { foreach (var c in v) w.Write(c); w.Write(0f); }
                w.Write(t.tex); w.Write(Special(_tex[t.tex]) ? 1 : 0);
            }
        });
        lump(7, () =>
        {
            foreach (var f in _faces)
            {
                w.Write((short)f[0]); w.Write((short)f[1]); w.Write(f[2]); w.Write((short)4); w.Write((short)f[3]);
                w.Write(new byte[] { (byte)(f[4] >= 0 ? 0 : 255), 255, 255, 255 }); w.Write(f[4]);
            }
        });
        lump(8, () => w.Write(Lighting.ToArray()));
        lump(9, () => { foreach (var c in _clip) { w.Write(c[0]); shorts(c, 1, 3); } });
        lump(10, () => { foreach (var l in _leafs) { w.Write(l[0]); w.Write(-1); shorts(l, 1, 9); w.Write(0); } });
        lump(11, () => { foreach (var m in _marks) w.Write((short)m); });
        lump(12, () => { foreach (var e in _edges) { w.Write((short)e.Item1); w.Write((short)e.Item2); } });
        lump(13, () => { foreach (var s in _surf) w.Write(s); });
        lump(14, () =>
        {
            for (int i = 0; i < _models.Count; i++)
            {
                foreach (var c in _modelBox[i]) w.Write(c);
                w.Write(new byte[12]);
                foreach (var v in _models[i]) w.Write(v);
            }
        });
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    static bool Special(string tex) { return tex.StartsWith("*") || tex.StartsWith("sky", StringComparison.OrdinalIgnoreCase); }

    static int Ix<T>(List<T> list, T item)
    {
        int i = list.IndexOf(item);
        if (i < 0) { list.Add(item); i = list.Count - 1; }
        return i;
    }

    // qbsp's texture axes (s, t) by the axis of the face normal
    static float[][] Axes(int axis)
    {
        return axis == 2 ? new[] { new float[] { 1, 0, 0 }, new float[] { 0, -1, 0 } }
             : new[] { axis == 0 ? new float[] { 0, 1, 0 } : new float[] { 1, 0, 0 }, new float[] { 0, 0, -1 } };
    }

    /// One model (the world, or a brush entity) with its own faces, leafs and three hulls.
    void Model(List<QuakeMap.Vol> vols, int def, float pad)
    {
        _vols = vols;
        var lines = new float[3][];
        _bmin = new float[3]; _bmax = new float[3];
        for (int a = 0; a < 3; a++)
        {
            lines[a] = vols.SelectMany(v => new[] { v.Min[a], v.Max[a] }).Distinct().OrderBy(x => x).ToArray();
            _bmin[a] = lines[a][0] - pad; _bmax[a] = lines[a][lines[a].Length - 1] + pad;
        }
        _g = new BspGrid(lines, def, p =>
        {
            int hit = -1;
            for (int i = 0; i < vols.Count; i++)
                if (Enumerable.Range(0, 3).All(a => vols[i].Min[a] < p[a] && p[a] < vols[i].Max[a])) hit = i;
            return hit < 0 ? (def, -1) : (vols[hit].Contents, hit);
        });
        int firstFace = _faces.Count, firstLeaf = _leafs.Count;
        _cellLeaf = new Dictionary<int, int>();
        int head = Split(_g, new[] { 0, 0, 0 }, _g.N, false);
        for (int f = firstFace; f < _faces.Count; f++) _faces[f][5] = _cellLeaf[_faces[f][5]];
        for (int l = firstLeaf; l < _leafs.Count; l++)
        {
            _leafs[l][7] = _marks.Count;
            for (int f = firstFace; f < _faces.Count; f++) if (_faces[f][5] == l) _marks.Add(f);
            _leafs[l][8] = _marks.Count - _leafs[l][7];
        }
        var heads = new List<int> { head };
        foreach (var h in Hulls)
        {
            var g = _g;
            var cl = new float[3][];
            for (int a = 0; a < 3; a++) cl[a] = g.L[a].SelectMany(c => new[] { c - h[a + 3], c - h[a] }).Distinct().OrderBy(x => x).ToArray();
            // origins where the hull's box overlaps solid or sky (liquids are open)
            var cg = new BspGrid(cl, def == QuakeMap.Solid ? QuakeMap.Solid : QContents.Empty, p =>
            {
                int[] lo = new int[3], hi = new int[3];
                for (int a = 0; a < 3; a++) { lo[a] = g.L[a].Count(c => c <= p[a] + h[a]); hi[a] = g.L[a].Count(c => c < p[a] + h[a + 3]) + 1; }
                return (g.Cells(lo, hi).Any(i => g.C[i] == QuakeMap.Solid || g.C[i] == QuakeMap.Sky) ? QuakeMap.Solid : QContents.Empty, -1);
            });
            heads.Add(Split(cg, new[] { 0, 0, 0 }, cg.N, true));
        }
        _models.Add(new[] { heads[0], heads[1], heads[2], 0, _leafs.Count - firstLeaf, firstFace, _faces.Count - firstFace });
        _modelBox.Add(_bmin.Concat(_bmax).ToArray());
    }

    static int Mask(BspGrid g, int[] lo, int[] hi) { return g.Cells(lo, hi).Aggregate(0, (m, i) => m | 1 << -g.C[i]); }

    static int Bits(int m) { int n = 0; for (; m != 0; m &= m - 1) n++; return n; }

    /// Hull 0 (clip false: nodes with their faces, and leafs) or a clip hull; returns the child value.
    int Split(BspGrid g, int[] lo, int[] hi, bool clip)
    {
        int mask = Mask(g, lo, hi);
        if (Bits(mask) == 1)
        {
            int c = 0; while ((mask >> -c) != 1) c--;
            if (clip) return c;
            if (c == QuakeMap.Solid) return -1;             // leaf 0, the shared solid leaf
            _leafs.Add(new[] { c }.Concat(Bounds(g, lo, hi)).Concat(new[] { 0, 0 }).ToArray());
            foreach (int i in g.Cells(lo, hi)) _cellLeaf[i] = _leafs.Count - 1;
            return -_leafs.Count;
        }
        // the line that best separates contents: most uniform halves, then fewest mixtures
        int ba = 0, bk = 0, bs = int.MinValue;
        for (int a = 0; a < 3; a++)
            for (int k = lo[a] + 1; k < hi[a]; k++)
            {
                int[] h1 = (int[])hi.Clone(), l2 = (int[])lo.Clone(); h1[a] = k; l2[a] = k;
                int mb = Bits(Mask(g, lo, h1)), mf = Bits(Mask(g, l2, hi));
                int s = ((mb == 1 ? 1 : 0) + (mf == 1 ? 1 : 0)) * 100 - mb - mf;
                if (s > bs) { bs = s; ba = a; bk = k; }
            }
        int plane = Ix(_planes, (ba, g.L[ba][bk - 1]));
        int[] bhi = (int[])hi.Clone(), flo = (int[])lo.Clone(); bhi[ba] = bk; flo[ba] = bk;
        var node = clip ? new[] { plane, 0, 0 } : new[] { plane, 0, 0 }.Concat(Bounds(g, lo, hi)).Concat(new[] { _faces.Count, 0 }).ToArray();
        var list = clip ? _clip : _nodes;
        list.Add(node);
        int ni = list.Count - 1;
        if (!clip) { NodeFaces(ba, bk, lo, hi); node[10] = _faces.Count - node[9]; }
        node[1] = Split(g, flo, hi, clip); node[2] = Split(g, lo, bhi, clip);
        return ni;
    }

    int[] Bounds(BspGrid g, int[] lo, int[] hi)
    {
        var r = new int[6];
        for (int a = 0; a < 3; a++)
        {
            float l = Math.Min(Math.Max(g.Lo(a, lo[a]), _bmin[a]), _bmax[a]), h = Math.Max(Math.Min(g.Hi(a, hi[a] - 1), _bmax[a]), l);
            r[a] = (int)Math.Floor(l); r[a + 3] = (int)Math.Ceiling(h);
        }
        return r;
    }

    /// Faces on the plane between cells k-1 and k of axis a: one into each open cell whose
    /// neighbour holds something else.
    void NodeFaces(int a, int k, int[] lo, int[] hi)
    {
        int b = (a + 1) % 3, d = (a + 2) % 3;
        var ix = new int[3];
        for (int j = lo[b]; j < hi[b]; j++)
            for (int l = lo[d]; l < hi[d]; l++)
            {
                ix[b] = j; ix[d] = l; ix[a] = k - 1; int back = _g.At(ix[0], ix[1], ix[2]);
                ix[a] = k; int front = _g.At(ix[0], ix[1], ix[2]);
                if (_g.C[back] == _g.C[front]) continue;
                for (int side = 0; side < 2; side++)
                {
                    int cell = side == 0 ? front : back, other = side == 0 ? back : front;
                    if (_g.C[cell] == QuakeMap.Solid || _g.C[cell] == QuakeMap.Sky) continue;
                    string tex = TexFor(cell, other, a, side);
                    foreach (var u in Chop(_g.Lo(b, j), _g.Hi(b, j)))
                        foreach (var v in Chop(_g.Lo(d, l), _g.Hi(d, l)))
                            AddFace(a, _g.L[a][k - 1], side, u, v, tex, cell);
                }
            }
    }

    static bool Liquid(int c) { return c <= QContents.Water && c >= QContents.Lava; }

    /// Sky behind the face, else a liquid on either side, else the solid box's texture or the
    /// map's floor/ceiling/wall name.
    string TexFor(int cell, int other, int a, int side)
    {
        int tc = _g.C[cell], oc = _g.C[other];
        var tv = _g.V[cell] >= 0 ? _vols[_g.V[cell]] : null;
        var ov = _g.V[other] >= 0 ? _vols[_g.V[other]] : null;
        if (oc == QuakeMap.Sky) return ov?.Tex ?? "sky1";
        if (oc != QuakeMap.Solid && (Liquid(tc) || Liquid(oc)))
        {
            int lc = Liquid(oc) ? oc : tc;
            return (Liquid(oc) ? ov : tv)?.Tex ?? (lc == QContents.Water ? "*water0" : lc == QContents.Slime ? "*slime0" : "*lava0");
        }
        return ov?.Tex ?? (a != 2 ? _m.Wall : side == 0 ? _m.Floor : _m.Ceiling);
    }

    /// lo..hi cut at multiples of 256 when longer than 224, so lightmap extents stay within 256.
    static IEnumerable<float[]> Chop(float lo, float hi)
    {
        var cuts = new List<float> { lo };
        for (float c = (float)(Math.Floor(lo / 256) + 1) * 256; c < hi && hi - lo > 224; c += 256) cuts.Add(c);
        cuts.Add(hi);
        for (int i = 0; i + 1 < cuts.Count; i++) yield return new[] { cuts[i], cuts[i + 1] };
    }

    /// A rectangle on plane axis a = coord facing +a (side 0) or -a, wound clockwise seen from the
    /// front as Quake's faces are.
    void AddFace(int a, float coord, int side, float[] u, float[] v, string tex, int cell)
    {
        int b = (a + 1) % 3, d = (a + 2) % 3;
        var quad = side == 0 ? new[] { u[0], v[0], u[0], v[1], u[1], v[1], u[1], v[0] } : new[] { u[0], v[0], u[1], v[0], u[1], v[1], u[0], v[1] };
        var pts = new float[4][]; var vi = new int[4];
        for (int i = 0; i < 4; i++)
        {
            pts[i] = new float[3]; pts[i][a] = coord; pts[i][b] = quad[i * 2]; pts[i][d] = quad[i * 2 + 1];
            vi[i] = Ix(_verts, (pts[i][0], pts[i][1], pts[i][2]));
        }
        int first = _surf.Count;
        for (int i = 0; i < 4; i++)
        {
            int s = vi[i], e = vi[(i + 1) % 4];
            // reuse an edge already walked the other way (once), as qbsp does
            if (_open.TryGetValue((e, s), out int ei)) { _open.Remove((e, s)); _surf.Add(-ei); }
            else { _edges.Add((s, e)); _open[(s, e)] = _edges.Count - 1; _surf.Add(_edges.Count - 1); }
        }
        // a constant lightmap over the face's extents (a sample every 16 texels, style 0); special
        // (sky, liquid) faces and maps without light get none
        var vol = _g.V[cell] >= 0 ? _vols[_g.V[cell]] : null;
        int n = 1, ofs = _m.Light < 0 || Special(tex) ? -1 : Lighting.Count;
        foreach (var ax in Axes(a))
        {
            var st = pts.Select(p => p[0] * ax[0] + p[1] * ax[1] + p[2] * ax[2]).ToArray();
            n *= (int)Math.Ceiling(st.Max() / 16) - (int)Math.Floor(st.Min() / 16) + 1;
        }
        if (ofs >= 0) Lighting.AddRange(Enumerable.Repeat((byte)Math.Min(255, vol != null && vol.Light >= 0 ? vol.Light : _m.Light), n));
        _faces.Add(new[] { Ix(_planes, (a, coord)), side, first, Ix(_ti, (Ix(_tex, tex), a)), ofs, cell });
    }

    /// The miptex lump: count, offsets, then each texture, 16x16 (sky 32x16: clouds over index 0
    /// on the left, the back on the right) with four mip levels.
    byte[] MipLump() => QuakeData.Build(w =>
    {
        w.Write(_tex.Count); w.Write(new byte[4 * _tex.Count]);
        for (int i = 0; i < _tex.Count; i++)
        {
            while (w.BaseStream.Position % 4 != 0) w.Write((byte)0);
            int at = (int)w.BaseStream.Position;
            w.Seek(4 + 4 * i, SeekOrigin.Begin); w.Write(at); w.Seek(0, SeekOrigin.End);
            string n = _tex[i];
            bool sky = n.StartsWith("sky", StringComparison.OrdinalIgnoreCase);
            int tw = sky ? 32 : 16, th = 16, row = 1 + Math.Abs(n.Aggregate(7, (h, ch) => h * 31 + ch)) % 13;
            w.Write(QuakeData.Name(n, 16)); w.Write(tw); w.Write(th);
            for (int m = 0, o = 40; m < 4; o += (tw >> m) * (th >> m), m++) w.Write(o);
            for (int m = 0; m < 4; m++)
                for (int y = 0; y < th >> m; y++)
                    for (int x = 0; x < tw >> m; x++)
                    {
                        int px = x << m, py = y << m;
                        w.Write((byte)(sky && px < 16 ? ((px + py) % 3 == 0 ? 0 : 9) : row * 16 + 4 + (px / 4 + py / 4) % 2 * 6));
                    }
        }
    });
}
