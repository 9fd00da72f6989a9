/*
 * Converts decoded BSP data into per-model meshes: the world model plus each brush model claimed
 * by an entity gets collision chunks and render chunks, with vertices converted to Unity axes and
 * scaled to meters. Faces with Normal textures become lightmap jobs that Pack places into shared
 * atlas pages before any UVs are computed, because UVs depend on page position and final page
 * height. Build fills _geo and _pageJobs, and BakePage and BakePageImage read them, so Build must
 * run first. Sky, liquid and other unbaked faces use standalone images that EnsureTile and
 * EnsureSky create once per texture name.
 */
using System;
using System.Collections.Generic;

namespace QuakeLoader.Quake
{
    /// Turns decoded BSP data into renderable, collidable geometry.
    ///
    /// Surfaces that carry lightmap data are *baked* into shared RGBA atlas
    /// pages: a lightmap sample is one texel per 16x16 units, so giving every
    /// face its own texture would be wasteful.
    /// Fullbright and turbulent surfaces stay as reusable tile textures.
    public sealed class LevelGeometryBuilder
    {
        private readonly BspFile _bsp;
        private readonly QuakePalette _pal;
        private readonly BuildOptions _opt;
        private readonly float _metersPerUnit;
        private LevelGeometry _geo;
        /// <summary>
        /// Built lazily on the first AnimOf call and keyed by the texture name after its
        /// two-character prefix; each value holds the primary and the alternate frame arrays.
        /// </summary>
        private Dictionary<string, MipTex[][]> _anims;   // name -> [primary, alternate]

        // Scale applied to the summed light styles before the fixed-point
        // multiply into lightmap intensities.
        private const float StyleScale = 1.03125f;
        public const float MaxLight = 2f;

        public LevelGeometryBuilder(BspFile bsp, QuakePalette pal, BuildOptions opt)
        {
            // A null options object is replaced by defaults; bsp and pal are stored as given.
            _bsp = bsp; _pal = pal; _opt = opt ?? new BuildOptions();
            _metersPerUnit = _opt.MetersPerUnit;
        }

        // Q: x=right, y=forward, z=up. Unity: x=right, y=up, z=forward.
        public Vec3 ToUnity(Vec3 q)
        {
            // Only Y and Z are swapped and every axis gets the same scale, so (10, 20, 30) becomes
            // (10k, 30k, 20k) for scale k. The swap mirrors the space, which NeedsFlip accounts
            // for by swapping the normal the same way.
            return new Vec3(q.X * _metersPerUnit, q.Z * _metersPerUnit, q.Y * _metersPerUnit);
        }

        /// All frames of a +0name/+1name... animation, in frame order, or null.
        private MipTex[][] AnimOf(MipTex tex)
        {
            // Names that are too short to hold a prefix and a body, or that lack the leading '+',
            // are never animated.
            if (tex == null || tex.Name == null || tex.Name.Length < 3 || tex.Name[0] != '+') return null;
            if (_anims == null)
            {
                _anims = new Dictionary<string, MipTex[][]>();
                var raw = new Dictionary<string, MipTex[][]>();
                // A null texture table is treated as empty, which leaves every lookup unmatched.
                foreach (var m in _bsp.Textures ?? new MipTex[0])
                {
                    if (m == null || m.Name == null || m.Name.Length < 3 || m.Name[0] != '+') continue;
                    char c = char.ToLowerInvariant(m.Name[1]);
                    // Digits select the primary set and letters a to j the alternate set,
                    // case-insensitively, so "+3name" and "+Cname" both file under "name", in
                    // primary slot 3 and alternate slot 2.
                    int set = c >= '0' && c <= '9' ? 0 : c >= 'a' && c <= 'j' ? 1 : -1;
                    if (set < 0) continue;
                    string key = m.Name.Substring(2);
                    MipTex[][] s;
                    // Each key gets two ten-slot arrays indexed by frame digit or letter, so a
                    // duplicate frame name overwrites the earlier texture.
                    if (!raw.TryGetValue(key, out s)) raw[key] = s = new[] { new MipTex[10], new MipTex[10] };
                    s[set][set == 0 ? c - '0' : c - 'a'] = m;
                }
                foreach (var kv in raw)
                {
                    var seqs = new MipTex[2][];
                    for (int set = 0; set < 2; set++)
                    {
                        int n = 0;
                        while (n < 10 && kv.Value[set][n] != null) n++;
                        seqs[set] = new MipTex[n];
                        Array.Copy(kv.Value[set], seqs[set], n);
                    }
                    // When only alternate frames exist they are moved into the primary slot, so
                    // index 0 is always the sequence played first.
                    if (seqs[0].Length == 0) { seqs[0] = seqs[1]; seqs[1] = new MipTex[0]; }
                    // A lone frame is not an animation, so its key is left out and AnimOf returns
                    // null for it.
                    if (seqs[0].Length + seqs[1].Length > 1) _anims[kv.Key] = seqs;
                }
            }
            MipTex[][] found;
            // The lookup uses the default ordinal comparer, so the name body after the prefix must
            // match exactly in case.
            return _anims.TryGetValue(tex.Name.Substring(2), out found) ? found : null;
        }

        public LevelGeometry Build(string mapName, List<Entity> entities)
        {
            var geo = new LevelGeometry { MapName = mapName, MetersPerUnit = _metersPerUnit, Entities = entities,
                ColoredLight = _bsp.LightingRgb != null };
            // Stored so BakePage can later find page sizes and names.
            _geo = geo;

            // Brush models belong to entities; every other model (index 0 is
            // the world) gets a static mesh.
            var brushOwner = new Dictionary<int, Entity>();
            foreach (var e in entities)
            {
                int m = e.BrushModel;
                // The first entity to name a model index keeps it; index 0, negative and
                // out-of-range indices are ignored.
                if (m > 0 && m < _bsp.Models.Length && !brushOwner.ContainsKey(m)) brushOwner[m] = e;
            }

            var meshes = new List<ModelGeometry>();
            meshes.Add(new ModelGeometry { Model = 0, Name = "World" });
            foreach (var kv in brushOwner)
            {
                string cls = kv.Value.ClassName;
                // Classification depends only on the class name: "trigger_" entities produce
                // collision volumes and no render surfaces.
                bool trigger = cls.StartsWith("trigger_");
                meshes.Add(new ModelGeometry
                {
                    Model = kv.Key, Name = "*" + kv.Key + " " + cls,
                    Entity = kv.Value, IsTrigger = trigger,
                    Solid = cls != "func_illusionary",
                    Offset = ToUnity(kv.Value.Origin),
                });
            }
            // Sorting by model index puts the world first and makes mesh order independent of
            // dictionary iteration.
            meshes.Sort((a, b) => a.Model.CompareTo(b.Model));

            // ---- collect lightmapped surfaces across all models ----
            var jobs = new List<SurfJob>();
            var faceJob = new Dictionary<int, SurfJob>();
            for (int mi = 0; mi < meshes.Count; mi++)
            {
                var mg = meshes[mi];
                var m = _bsp.Models[mg.Model];
                // Trigger faces are never rendered, so they get no atlas space.
                if (mg.IsTrigger) continue;
                // The face range is clamped to the face table so a model with a bad count cannot
                // read past it.
                for (int f = m.FirstFace; f < m.FirstFace + m.NumFaces && f < _bsp.Faces.Length; f++)
                {
                    var tex = _bsp.FaceTexture(f);
                    // Only Normal textures are baked with lightmaps; sky, liquid, tool and missing
                    // textures are handled in the mesh pass.
                    if (tex == null || tex.Kind != TextureKind.Normal) continue;
                    var ti = _bsp.TexInfos[_bsp.Faces[f].TexInfo];
                    var j = new SurfJob { Face = f, ModelIndex = mi };
                    Extents(f, ti, out j.TexMinS, out j.TexMinT, out j.ExtS, out j.ExtT);
                    // With ExtS = 64 and SurfaceDetail = 2 the cell is 128 + 2 = 130 texels wide;
                    // a zero extent still yields 1 + 2 = 3.
                    j.W = Math.Max(1, (int)Math.Ceiling(j.ExtS * _opt.SurfaceDetail)) + 2;   // samples + 1 border each side
                    j.H = Math.Max(1, (int)Math.Ceiling(j.ExtT * _opt.SurfaceDetail)) + 2;
                    var frames = AnimOf(tex);
                    if (frames != null)
                    {
                        int n = frames[0].Length + frames[1].Length;
                        // The frames are laid out in a grid no wider than a page. If the grid is
                        // too tall or a frame is wider than a page, Frames stays null and the face
                        // is baked as one static cell from its own texture.
                        int cols = Math.Max(1, Math.Min(n, _opt.PageSize / j.W));
                        // Example: 4 frames, W = 130, PageSize = 512 gives cols = min(4, 3) = 3
                        // and rows = 2, so the grid needs 390 by 2H texels.
                        int rows = (n + cols - 1) / cols;
                        if (rows * j.H <= _opt.PageSize && j.W <= _opt.PageSize)
                        {
                            j.Frames = new MipTex[n];
                            Array.Copy(frames[0], j.Frames, frames[0].Length);
                            Array.Copy(frames[1], 0, j.Frames, frames[0].Length, frames[1].Length);
                            j.Primary = frames[0].Length;
                            j.FrameW = j.W; j.FrameH = j.H; j.Cols = cols;
                            j.AnimName = tex.Name.Substring(2);
                            // The job now reserves the whole frame grid, so Pack allocates room
                            // for every frame at once.
                            j.W = cols * j.FrameW; j.H = rows * j.FrameH;
                            geo.AnimatedFaces++;
                        }
                    }
                    jobs.Add(j);
                    // Lets the mesh pass find a face's atlas cell; faces without an entry fall
                    // through to the tile path.
                    faceJob[f] = j;
                }
            }

            // ---- pack into shared atlases (shelf algorithm) ----
            Pack(jobs, geo);

            // ---- build meshes, streaming vertices into 65000-vertex chunks ----
            var sky = SkyCenter(entities);
            foreach (var mg in meshes)
            {
                var m = _bsp.Models[mg.Model];
                // One chunk per material key per model; a full chunk is replaced in this map so
                // later faces go into the newest one.
                var chunks = new Dictionary<string, MeshChunk>();
                MeshChunk solidChunk = null;
                // Indices are local to the current collision chunk, so the map is cleared whenever
                // a new chunk starts.
                var map = new Dictionary<int, int>();   // bsp vert -> chunk vert
                for (int f = m.FirstFace; f < m.FirstFace + m.NumFaces && f < _bsp.Faces.Length; f++)
                {
                    var tex = _bsp.FaceTexture(f);
                    var kind = tex == null ? TextureKind.Missing : tex.Kind;
                    int[] vi = _bsp.FaceVertexIndices(f);
                    // Degenerate faces and tool textures are counted as skipped and produce
                    // neither collision nor render geometry.
                    if (vi.Length < 3 || kind == TextureKind.Tool) { geo.SkippedFaces++; continue; }
                    mg.Faces++;
                    bool flip = NeedsFlip(f, vi);
                    var ti = _bsp.TexInfos[_bsp.Faces[f].TexInfo];

                    bool liquid = kind == TextureKind.Water || kind == TextureKind.Slime ||
                                  kind == TextureKind.Lava || kind == TextureKind.Teleport;

                    // Colliders: Quake's water has no collision, so keep liquids
                    // out of this chunk and they're walked through as in the game.
                    if ((!liquid && mg.Solid) || mg.IsTrigger)
                    {
                        // The check counts all of the face's vertices even if some are already
                        // shared, so the chunk never exceeds MaxVerts.
                        if (solidChunk == null || solidChunk.Verts.Count + vi.Length > MeshChunk.MaxVerts)
                        { solidChunk = new MeshChunk(); mg.Collision.Add(solidChunk); map.Clear(); }
                        var ld = new int[vi.Length];
                        for (int i = 0; i < vi.Length; i++)
                        {
                            int k;
                            if (!map.TryGetValue(vi[i], out k))
                            { k = solidChunk.Verts.Count; solidChunk.Verts.Add(ToUnity(_bsp.Vertices[vi[i]])); map[vi[i]] = k; }
                            ld[i] = k;
                        }
                        // Collision vertices are shared through the map, unlike render vertices,
                        // which need per-face UVs.
                        Fan(solidChunk.Tris, ld, flip);
                    }

                    if (mg.IsTrigger) continue;   // triggers are volumes, not surfaces

                    string material; SurfJob job; MeshChunk ch;
                    bool anim;
                    // Normal faces with a job are grouped by atlas page, since a chunk's material
                    // is one page texture.
                    if (kind == TextureKind.Normal && faceJob.TryGetValue(f, out job))
                    { material = "atlas:" + job.Page; geo.LitFaces++; }
                    else if (kind == TextureKind.Sky)
                    { material = "sky:" + tex.Name; job = null; geo.SkyFaces++; EnsureSky(tex, geo); }
                    else
                    {
                        material = "tile:" + tex.Name; job = null;
                        if (liquid) geo.LiquidFaces++; else geo.UnlitFaces++;
                        EnsureTile(tex, geo);
                    }

                    // Animated faces never share a chunk with anything else: the
                    // mesh's single UV set can only point at one atlas cell.
                    anim = job != null && job.Frames != null;
                    // Each animation gets its own chunk key, so its frame UV lists line up
                    // one-to-one with the chunk's vertices.
                    string key = anim ? material + "|anim:" + job.AnimName : material;
                    if (!chunks.TryGetValue(key, out ch) || ch.Verts.Count + vi.Length > MeshChunk.MaxVerts)
                    {
                        ch = new MeshChunk { Material = material };
                        if (anim)
                        {
                            ch.AnimName = job.AnimName; ch.AnimPrimary = job.Primary;
                            ch.FrameUvs = new List<float>[job.Frames.Length];
                            for (int i = 0; i < ch.FrameUvs.Length; i++) ch.FrameUvs[i] = new List<float>();
                        }
                        chunks[key] = ch; mg.Render.Add(ch);
                    }
                    // Each face appends its own vertices, because a shared BSP vertex can need
                    // different UVs on different faces.
                    int baseIdx = ch.Verts.Count;
                    int[] idx = new int[vi.Length];
                    for (int i = 0; i < vi.Length; i++)
                    {
                        var q = _bsp.Vertices[vi[i]];
                        ch.Verts.Add(ToUnity(q));
                        float u, v;
                        // Texture-space coordinates in texels, from the face's texinfo axes and
                        // offsets, the same formula Extents uses.
                        double s = q.X * ti.S.X + q.Y * ti.S.Y + q.Z * ti.S.Z + ti.SOfs;
                        double t = q.X * ti.T.X + q.Y * ti.T.Y + q.Z * ti.T.Z + ti.TOfs;
                        if (job != null)
                        {
                            // Half-texel centred in the baked cell via the border sample.
                            var page = geo.AtlasPages[job.Page];
                            // Example: job.X = 10, s − TexMinS = 8, detail 2, width 512 gives (10
                            // + 1 + 16) / 512; the +1 skips the border column. V is flipped
                            // because page rows are stored bottom-up.
                            u = (float)((job.X + 1 + (s - job.TexMinS) * _opt.SurfaceDetail) / page.Width);
                            v = (float)(1.0 - (job.Y + 1 + (t - job.TexMinT) * _opt.SurfaceDetail) / page.Height);
                            if (anim)
                                for (int fr = 0; fr < job.Frames.Length; fr++)
                                {
                                    // Frame fr sits at column fr % Cols and row fr / Cols of the
                                    // grid; with Cols = 3, frame 4 is at column 1, row 1.
                                    int fx = job.X + fr % job.Cols * job.FrameW, fy = job.Y + fr / job.Cols * job.FrameH;
                                    ch.FrameUvs[fr].Add((float)((fx + 1 + (s - job.TexMinS) * _opt.SurfaceDetail) / page.Width));
                                    ch.FrameUvs[fr].Add((float)(1.0 - (fy + 1 + (t - job.TexMinT) * _opt.SurfaceDetail) / page.Height));
                                }
                        }
                        else if (kind == TextureKind.Sky)
                        {
                            // Project onto a flattened dome around the sky centre.
                            var d = q - sky; d.Z *= 3;
                            // The floor on the length keeps a vertex at the sky centre from
                            // dividing by zero.
                            float len = (float)Math.Sqrt(Vec3.Dot(d, d)); if (len < 1e-3f) len = 1e-3f;
                            float scale = 126 * 3 / len;
                            // This reduces to u = d.X / len × 378 / 128, so each coordinate stays
                            // within about ±2.95 of the dome's centre.
                            u = d.X * scale / 128f; v = d.Y * scale / 128f;
                        }
                        else { u = (float)(s / Math.Max(1, tex.Width)); v = (float)(-t / Math.Max(1, tex.Height)); }
                        ch.Uvs.Add(u); ch.Uvs.Add(v);
                        idx[i] = baseIdx + i;
                    }
                    Fan(ch.Tris, idx, flip);
                }
            }

            geo.Models.AddRange(meshes);
            // With no models, the bounds default to zero and the fallback start is the origin.
            var world = _bsp.Models.Length > 0 ? _bsp.Models[0] : default(Model);
            // Quake Z becomes Unity Y, so the vertical range comes from the world model's Z
            // bounds.
            geo.MinY = world.Mins.Z * _metersPerUnit;
            geo.MaxY = world.Maxs.Z * _metersPerUnit;
            Entity start = null;
            // Spawn classes are tried in this order, and the first matching entity of the earliest
            // class wins.
            foreach (var name in new[] { "info_player_start", "info_player_start2", "info_player_coop", "info_player_deathmatch" })
            { foreach (var e in entities) if (e.ClassName == name) { start = e; break; } if (start != null) break; }
            if (start != null)
            {
                var o = start.Origin; o.Z -= 24;   // feet at the spawn-point origin, not the hull centre
                geo.PlayerStart = ToUnity(o);
                geo.PlayerStartAngleDeg = start.Float("angle", 0f);
            }
            else geo.PlayerStart = ToUnity((world.Mins + world.Maxs) * 0.5f);
            return geo;
        }

        private Vec3 SkyCenter(List<Entity> entities)
        {
            // Returns Quake-space coordinates, since sky UVs subtract it from raw BSP vertices
            // before any axis swap.
            foreach (var e in entities) if (e.ClassName == "info_player_start") return e.Origin;
            var m = _bsp.Models[0];
            return (m.Mins + m.Maxs) * 0.5f;
        }

        /// true if the BSP face's winding normal disagrees with its plane normal.
        private bool NeedsFlip(int face, int[] idx)
        {
            // Swapping the normal's Y and Z makes it comparable with the swapped vertices; the
            // uniform positive scale does not change the sign.
            var n = _bsp.FaceNormal(face);
            var un = new Vec3(n.X, n.Z, n.Y);   // same axis swap as ToUnity
            var p0 = ToUnity(_bsp.Vertices[idx[0]]);
            Vec3 c = default(Vec3);
            for (int i = 1; i + 1 < idx.Length; i++)
                c = c + Vec3.Cross(ToUnity(_bsp.Vertices[idx[i]]) - p0, ToUnity(_bsp.Vertices[idx[i + 1]]) - p0);
            return Vec3.Dot(c, un) < 0;
        }

        /// <summary>
        /// An n-vertex polygon becomes n − 2 triangles around vertex 0: 5 vertices give (0,1,2),
        /// (0,2,3), (0,3,4); flip swaps the last two of each.
        /// </summary>
        private static void Fan(List<int> tris, int[] v, bool flip)
        {
            for (int i = 1; i + 1 < v.Length; i++)
            { tris.Add(v[0]); if (flip) { tris.Add(v[i + 1]); tris.Add(v[i]); } else { tris.Add(v[i]); tris.Add(v[i + 1]); } }
        }

        /// The face's lightmap rectangle in texture space, snapped outward to
        /// the 16-unit lightmap grid: minimum corner and extent per axis.
        private void Extents(int face, TexInfo ti, out int minS, out int minT, out int extS, out int extT)
        {
            double ls = double.MaxValue, lt = double.MaxValue, hs = double.MinValue, ht = double.MinValue;
            foreach (int v in _bsp.FaceVertexIndices(face))
            {
                var q = _bsp.Vertices[v];
                double s = q.X * ti.S.X + q.Y * ti.S.Y + q.Z * ti.S.Z + ti.SOfs;
                double t = q.X * ti.T.X + q.Y * ti.T.Y + q.Z * ti.T.Z + ti.TOfs;
                if (s < ls) ls = s;
                if (s > hs) hs = s;
                if (t < lt) lt = t;
                if (t > ht) ht = t;
            }
            // Example: s ranging from 5 to 40 gives is0 = 0 and is1 = 3, so minS = 0 and extS =
            // 48, which Bake turns into 4 samples.
            int is0 = (int)Math.Floor(ls / 16), is1 = (int)Math.Ceiling(hs / 16);
            int it0 = (int)Math.Floor(lt / 16), it1 = (int)Math.Ceiling(ht / 16);
            minS = is0 * 16; minT = it0 * 16;
            extS = (is1 - is0) * 16; extT = (it1 - it0) * 16;
        }

        // ---------------- atlas packing ----------------

        private sealed class SurfJob
        {
            public int Face;
            public int ModelIndex;
            /// <summary>
            /// Filled by Extents in texel units; each is a multiple of 16.
            /// </summary>
            public int TexMinS, TexMinT, ExtS, ExtT; // lightmap cells this face samples from
            public int W, H;        // atlas cell incl. 1-texel borders
            /// <summary>
            /// Set by Pack: the page index and the cell's corner, with Y counted from the top of
            /// the page image.
            /// </summary>
            public int Page, X, Y;
            // Animation: the cell grid holds every frame (primary then alternate
            // sequence), laid out in Cols columns of FrameW x FrameH.
            public MipTex[] Frames; public int Primary;
            public int FrameW, FrameH, Cols;
            public string AnimName;
        }

        /// <summary>
        /// Parallel to geo.AtlasPages, so BakePage can repaint a page from its jobs alone.
        /// </summary>
        private readonly List<List<SurfJob>> _pageJobs = new List<List<SurfJob>>(); // jobs drawn once per page

        private void Pack(List<SurfJob> jobs, LevelGeometry geo)
        {
            int pageSize = _opt.PageSize;
            var order = new List<SurfJob>(jobs);
            // Shelf packing: tallest cells first, and widest first within equal heights, so each
            // row's height is set by its first cell.
            order.Sort((a, b) => b.H != a.H ? b.H.CompareTo(a.H) : b.W.CompareTo(a.W));
            int page = -1, cx = 0, cy = 0, rowH = 0;
            foreach (var j in order)
            {
                // An oversized cell is clamped to the page, and Bake then paints only the clamped
                // width and height.
                if (j.W > pageSize || j.H > pageSize) { j.W = Math.Min(j.W, pageSize); j.H = Math.Min(j.H, pageSize); }
                // When the row is full, the next shelf starts below the tallest cell placed on the
                // current one.
                if (page < 0 || cx + j.W > pageSize) { cx = 0; cy += rowH; rowH = 0; }
                // Also runs for the first job, when page is still −1, to create page 0.
                if (page < 0 || cy + j.H > pageSize)
                {
                    page++; cx = 0; cy = 0; rowH = 0;
                    geo.AtlasPages.Add(new RgbaImage { Name = geo.MapName + "_atlas" + page, Width = pageSize, Height = pageSize });
                    _pageJobs.Add(new List<SurfJob>());
                }
                j.Page = page; j.X = cx; j.Y = cy;
                _pageJobs[page].Add(j);
                cx += j.W;
                if (j.H > rowH) rowH = j.H;
                // Counts the texels reserved, including borders and unused grid slots.
                geo.AtlasTexels += (long)j.W * j.H;
            }
            // Shrink the last (usually nearly empty) page to avoid wasting a
            // power-of-two texture nobody will look at.
            if (geo.AtlasPages.Count > 0)
            {
                // Example: 150 used rows rounds up to 256; the page is shrunk only if that is
                // below PageSize. This must happen before Build computes UVs, since V divides by
                // page.Height.
                int used = cy + rowH;
                int h = 64; while (h < used) h *= 2;
                if (h < pageSize) geo.AtlasPages[geo.AtlasPages.Count - 1].Height = h;
            }
        }

        /// Fill one page's pixel buffer (RGBA, rows bottom-up) with every
        /// surface that was packed into it. Can be called again at any time
        /// to re-derive the page's pixels.
        public void BakePage(int page, byte[] buffer)
        {
            // Requires a prior Build; the buffer must hold at least Width × Height × 4 bytes of
            // this page.
            var img = _geo.AtlasPages[page];
            Array.Clear(buffer, 0, img.Width * img.Height * 4);
            // An animated job bakes each frame texture into its grid slot with the same face
            // lightmap.
            foreach (var j in _pageJobs[page])
                if (j.Frames == null) Bake(j, _bsp.FaceTexture(j.Face), j.X, j.Y, j.W, j.H, img.Width, img.Height, buffer);
                else for (int i = 0; i < j.Frames.Length; i++)
                    Bake(j, j.Frames[i], j.X + i % j.Cols * j.FrameW, j.Y + i / j.Cols * j.FrameH, j.FrameW, j.FrameH,
                        img.Width, img.Height, buffer);
        }

        /// A fresh RGBA image of one packed lightmap page, laid out in full
        /// texture rows bottom-up.
        public RgbaImage BakePageImage(int page)
        {
            var img = _geo.AtlasPages[page];
            var bmp = new RgbaImage { Name = img.Name, Width = img.Width, Height = img.Height,
                Pixels = new byte[img.Width * img.Height * 4] };
            // The new image's name and size follow the packed page, including any shrunk height.
            BakePage(page, bmp.Pixels);
            return bmp;
        }

        // Bake scratch, grown on demand so large surfaces are never clipped.
        private int[] _lr = new int[0], _lg = new int[0], _lb = new int[0];
        private int[] _rr = new int[0], _rg = new int[0], _rb = new int[0];
        private int[] _si = new int[0], _cx0 = new int[0], _cx1 = new int[0], _fx = new int[0];
        private float[] _acc = new float[0];
        /// <summary>
        /// Grows to at least double the old size; old contents are discarded, since each use
        /// refills the array.
        /// </summary>
        private static void Grow(ref int[] a, int n) { if (a.Length < n) a = new int[Math.Max(n, a.Length * 2)]; }

        private void Bake(SurfJob j, MipTex tex, int x0, int y0, int W, int H, int pageW, int pageH, byte[] outPx)
        {
            var face = _bsp.Faces[j.Face];
            byte[] pal = _pal.Rgb;

            // 1. Lightmap grid: the game's own 16-unit texels, covering the face,
            //    summed over all light styles once per face into tightly-packed
            //    tables and then bilinearly sampled while painting.
            int gw = j.ExtS / 16 + 1, gh = j.ExtT / 16 + 1;
            int n = gw * gh;
            Grow(ref _lr, n); Grow(ref _lg, n); Grow(ref _lb, n);
            Grow(ref _rr, gw); Grow(ref _rg, gw); Grow(ref _rb, gw);
            // Without lighting data, every sample is 256, which is full brightness in 8.8 fixed
            // point.
            if (_bsp.Lighting == null || _bsp.Lighting.Length == 0)
            { for (int i = 0; i < n; i++) _lr[i] = _lg[i] = _lb[i] = 256; }
            else
            {
                if (_acc.Length < n * 3) _acc = new float[Math.Max(n * 3, _acc.Length * 2)];
                Array.Clear(_acc, 0, n * 3);
                // A negative offset leaves the sums at zero, so the face clamps to the MinLight
                // floor.
                if (face.LightOfs >= 0)
                {
                    var rgb = _bsp.LightingRgb; var mono = _bsp.Lighting;
                    for (int s = 0; s < 4; s++)
                    {
                        // A style value of 255 ends the list, so up to four styles are summed.
                        if (face.Style(s) == 255) break;
                        // Each style's n samples follow the previous style's block directly.
                        int o = face.LightOfs + s * n;
                        for (int i = 0; i < n; i++)
                        {
                            if (rgb != null)
                            { int k = (o + i) * 3; if (k + 2 >= rgb.Length) break;
                              _acc[i * 3] += rgb[k]; _acc[i * 3 + 1] += rgb[k + 1]; _acc[i * 3 + 2] += rgb[k + 2]; }
                            else
                            { if (o + i >= mono.Length) break;
                              float v = mono[o + i]; _acc[i * 3] += v; _acc[i * 3 + 1] += v; _acc[i * 3 + 2] += v; }
                        }
                    }
                }
                // With LightBoost 1, acm = 1.03125 / 128 × 256 = 2.0625, so a summed value of 128
                // becomes 264, just above 256.
                float acm = StyleScale * _opt.LightBoost / 128f * 256f;   // Quake's 16.16 multiply, as fixed point
                float lo = _opt.MinLight * 256, hi = 512;   // 512 is twice full brightness
                for (int i = 0; i < n; i++)
                {
                    _lr[i] = (int)Math.Min(hi, Math.Max(lo, _acc[i * 3] * acm));
                    _lg[i] = (int)Math.Min(hi, Math.Max(lo, _acc[i * 3 + 1] * acm));
                    _lb[i] = (int)Math.Min(hi, Math.Max(lo, _acc[i * 3 + 2] * acm));
                }
            }

            // 2. Paint every texel, sampling the lightmap bilinearly in Q's
            //    texel space.
            float detail = _opt.SurfaceDetail;
            int tw = tex.Width, th = tex.Height;
            var tp = tex.Pixels;
            // Precompute per-column lightmap sample positions once.
            Grow(ref _si, W); Grow(ref _cx0, W); Grow(ref _cx1, W); Grow(ref _fx, W);
            for (int x = 0; x < W; x++)
            {
                // Column 0 is the left border, so x − 1 + 0.5 is the texel centre; with detail 2,
                // x = 1 maps to TexMinS + 0.25.
                float wm = j.TexMinS + (x - 1 + 0.5f) / detail;
                // The double modulo wraps negative coordinates too: −3 with tw = 64 gives 61.
                _si[x] = ((int)Math.Floor(wm) % tw + tw) % tw;
                float fx = (wm - j.TexMinS) / 16;
                // Clamping keeps the border texels and the right edge sampling valid lightmap
                // columns.
                if (fx < 0) fx = 0; if (fx > gw - 1) fx = gw - 1;
                int ix0 = (int)fx; _cx0[x] = ix0;
                _cx1[x] = Math.Min(ix0 + 1, gw - 1);
                // The blend fraction is stored in 1/256 steps for the integer interpolation below.
                _fx[x] = (int)((fx - ix0) * 256);
            }

            for (int y = 0; y < H; y++)
            {
                int py = y0 + y;
                // Rows past the page's last row are skipped.
                if (py >= pageH) break;
                float wt = j.TexMinT + (y - 1 + 0.5f) / detail;
                int si = ((int)Math.Floor(wt) % th + th) % th;
                float fy = (wt - j.TexMinT) / 16;
                if (fy < 0) fy = 0; if (fy > gh - 1) fy = gh - 1;
                int iy0 = (int)fy, iy1 = Math.Min(iy0 + 1, gh - 1);
                int fyq = (int)((fy - iy0) * 256), fyq1 = 256 - fyq;

                // Blend the two lightmap rows for every column once per row;
                // the inner loop then only picks and tints the surface colour.
                for (int i = 0; i < gw; i++)
                {
                    int a = iy0 * gw + i, b = iy1 * gw + i;
                    _rr[i] = (_lr[a] * fyq1 + _lr[b] * fyq) >> 8;
                    _rg[i] = (_lg[a] * fyq1 + _lg[b] * fyq) >> 8;
                    _rb[i] = (_lb[a] * fyq1 + _lb[b] * fyq) >> 8;
                }

                int rowS = si * tw;
                // Rows are written bottom-up, so atlas row py lands at image row pageH − 1 − py.
                int p = ((pageH - 1 - py) * pageW + x0) * 4;   // RGBA, bottom-up rows
                for (int x = 0; x < W; x++)
                {
                    // Without pixel data, an 8×8 checkerboard of palette indices 15 and 0 is
                    // drawn.
                    int ci = tp != null ? tp[rowS + _si[x]] : (((_si[x] >> 3) ^ (si >> 3)) & 1) != 0 ? 15 : 0;
                    int r = pal[ci * 3], g = pal[ci * 3 + 1], b = pal[ci * 3 + 2];
                    if (ci < QuakePalette.FirstFullbright || tp == null)   // fullbright palette entries stay unlit
                    {
                        int fxq = _fx[x], fxq1 = 256 - fxq;
                        int l0 = _cx0[x], l1 = _cx1[x];
                        int lr = (_rr[l0] * fxq1 + _rr[l1] * fxq) >> 8;
                        int lg = (_rg[l0] * fxq1 + _rg[l1] * fxq) >> 8;
                        int lb = (_rb[l0] * fxq1 + _rb[l1] * fxq) >> 8;
                        // 256 leaves a colour unchanged and 512 doubles it before the clamp: 200 ×
                        // 384 >> 8 = 300, clamped to 255.
                        r = r * lr >> 8; g = g * lg >> 8; b = b * lb >> 8;
                        if (r > 255) r = 255;
                        if (g > 255) g = 255;
                        if (b > 255) b = 255;
                    }
                    outPx[p] = (byte)r; outPx[p + 1] = (byte)g; outPx[p + 2] = (byte)b; outPx[p + 3] = 255;
                    p += 4;
                }
            }
        }

        // ---------------- standalone textures ----------------

        private void EnsureTile(MipTex tex, LevelGeometry geo)
        {
            string key = "tile:" + tex.Name;
            // Built once per texture name and stored in geo.Tiles.
            if (geo.Tiles.ContainsKey(key)) return;
            int w = Math.Max(1, tex.Width), h = Math.Max(1, tex.Height);
            var img = new RgbaImage { Name = tex.Name, Width = w, Height = h, Pixels = new byte[w * h * 4], Kind = tex.Kind };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Missing pixel data gives the same 8×8 checkerboard as Bake.
                    int ci = tex.Pixels != null ? tex.Pixels[y * w + x] : (((x >> 3) ^ (y >> 3)) & 1) != 0 ? 15 : 0;
                    int p = ((h - 1 - y) * w + x) * 4;
                    img.Pixels[p] = _pal.Rgb[ci * 3]; img.Pixels[p + 1] = _pal.Rgb[ci * 3 + 1]; img.Pixels[p + 2] = _pal.Rgb[ci * 3 + 2]; img.Pixels[p + 3] = 255;
                }
            geo.Tiles[key] = img;
        }

        private void EnsureSky(MipTex tex, LevelGeometry geo)
        {
            string key = "sky:" + tex.Name;
            if (geo.Tiles.ContainsKey(key)) return;
            // Missing pixels or a width below 2 fall back to a plain tile, registered under the
            // sky key as well.
            if (tex.Pixels == null || tex.Width < 2) { EnsureTile(tex, geo); geo.Tiles[key] = geo.Tiles["tile:" + tex.Name]; return; }
            // The texture is treated as two halves side by side, and the output is one half wide.
            int half = tex.Width / 2, h = tex.Height;
            var img = new RgbaImage { Name = tex.Name, Width = half, Height = h, Pixels = new byte[half * h * 4], Kind = TextureKind.Sky };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < half; x++)
                {
                    int back = tex.Pixels[y * tex.Width + x];
                    int front = tex.Pixels[y * tex.Width + half + x];
                    // The left half's index is kept unless it is 0, in which case the right half's
                    // index shows through.
                    int ci = back != 0 ? back : front;   // transparent-where-clouds
                    int p = ((h - 1 - y) * half + x) * 4;
                    img.Pixels[p] = _pal.Rgb[ci * 3]; img.Pixels[p + 1] = _pal.Rgb[ci * 3 + 1]; img.Pixels[p + 2] = _pal.Rgb[ci * 3 + 2]; img.Pixels[p + 3] = 255;
                }
            geo.Tiles[key] = img;
        }
    }
}
