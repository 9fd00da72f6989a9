// Quake's data: finding and mounting it (QuakeFs), the BSP's checks and point queries, .lit,
// texture kinds, WAV, MDL and the gfx.wad / intermission pictures.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using QuakeLoader.Quake;
using Xunit;

namespace QuakeLoader.Tests;

/// <summary>
/// Drives the Quake data readers directly on bytes built by QuakeData and then patched at fixed
/// offsets, so each case can make one header field wrong or out of range while the rest of the file
/// stays valid.
/// </summary>
public class FormatTests
{
    /// <summary>
    /// Reads the 32-bit int at byte offset at; Set below writes one back at the same place.
    /// </summary>
    static int I(byte[] d, int at) => BitConverter.ToInt32(d, at);
    static void Set(byte[] d, int at, int v) => BitConverter.GetBytes(v).CopyTo(d, at);
    /// <summary>
    /// The BSP header is a 4-byte version followed by one 8-byte (offset, size) entry per lump, so
    /// this returns lump l's offset; lump 2 holds the miptex directory that Texture walks.
    /// </summary>
    static int Lump(byte[] d, int l) => I(d, 4 + l * 8);
    static byte[] A(string s) => Encoding.ASCII.GetBytes(s);
    static string Text(byte[] d) => d == null ? null : Encoding.ASCII.GetString(d);
    static Dictionary<string, byte[]> Files(params string[] pathText) =>
        Enumerable.Range(0, pathText.Length / 2).ToDictionary(i => pathText[i * 2], i => A(pathText[i * 2 + 1]));

    static void Write(string root, string path, byte[] data)
    {
        path = Path.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
    }

    /// The offset of the named texture's header in the BSP (its miptex directory entry at dir).
    static int Texture(byte[] d, string name, out int dir)
    {
        // The miptex lump starts with a count, then that many offsets relative to the lump; each
        // texture header begins with its 16-byte name, which is what the loop compares.
        int t = Lump(d, 2);
        for (int i = 0; i < I(d, t); i++)
            if (Bytes.CString(d, t + I(d, t + 4 + i * 4), 16) == name) { dir = t + 4 + i * 4; return t + I(d, dir); }
        throw new ArgumentException(name);
    }

    [Fact]
    public void MountsPaksLooseFilesLooseMapsAndAModInQuakeOrder()
    {
        using var dir = new TempDir();
        string root = dir.Path;
        // pak0 and the loose files both hold gfx/a.lmp, and later PAKs override it, so the reads
        // below show the lookup order.
        Write(root, "id1/pak0.pak", QuakeData.Pak(Files("maps/start.bsp", "p0", "gfx/a.lmp", "p0", "maps/E1M1.bsp", "p0", "x.txt", "p0")));
        Write(root, "id1/pak1.pak", QuakeData.Pak(Files("gfx/a.lmp", "p1")));
        Write(root, "id1/pak10.pak", QuakeData.Pak(Files("gfx/b.lmp", "p10")));
        Write(root, "id1/pak2.pak", QuakeData.Pak(Files("gfx/b.lmp", "p2")));
        Write(root, "id1/gfx/a.lmp", A("loose"));
        Write(root, "id1/gfx/c.lmp", A("loose"));
        Write(root, "id1/Maps/Loose.BSP", A("loose"));
        // A maps folder at the root itself, outside id1, still adds its maps to the search.
        Write(root, "maps/extra.bsp", A("data folder"));
        Write(root, "mymod/pak0.pak", QuakeData.Pak(Files("gfx/c.lmp", "mod", "maps/start.bsp", "mod")));
        Write(root, "mymod/maps/modmap.bsp", A("mod"));

        var fs = QuakeFs.OpenGameDir(root, "id1");
        fs.MountGame(Path.Combine(root, "mymod"));
        Assert.Equal("p1", Text(fs.Read("gfx/a.lmp")));            // pak1 over pak0 over loose
        // pak10 beats pak2 because PAKs are numbered by value, not compared as text; the lookup
        // also ignores case and treats \ as /.
        Assert.Equal("p10", Text(fs.Read("GFX\\B.LMP")));          // pak10 over pak2; any case, \ as /
        Assert.Equal("mod", Text(fs.Read("gfx/c.lmp")));           // the later mount wins
        Assert.Equal("mod", Text(fs.Read("maps/start.bsp")));
        Assert.Equal("data folder", Text(fs.Read("maps/extra.bsp")));
        Assert.Null(fs.Read("gfx/none.lmp"));
        Assert.True(fs.Exists("X.TXT"));
        // Map names come back lower-cased, sorted and once each, even though start.bsp is in both
        // id1 and mymod and Loose.BSP sits under a mixed-case Maps folder.
        Assert.Equal(new[] { "e1m1", "extra", "loose", "modmap", "start" }, fs.MapNames());
        var paks = fs.Mounted.Where(m => m.EndsWith(".pak")).Select(m => Path.GetRelativePath(root, m).Replace('\\', '/'));
        // The mount order is pak0, pak1, pak2, pak10 and then the mod, the same numeric order that
        // decides the overrides above.
        Assert.Equal(new[] { "id1/pak0.pak", "id1/pak1.pak", "id1/pak2.pak", "id1/pak10.pak", "mymod/pak0.pak" }, paks);
    }

    [Theory]
    [InlineData("q/ID1/x", "q", "q/ID1")]         // the game folder inside, any case
    [InlineData("q/pak0.pak", "q", "q")]          // PAKs: the game folder itself
    [InlineData("q/maps/x", "q", "q")]            // loose maps
    [InlineData("q/id1/x/y", "q/id1", "q/id1")]   // named like the game
    [InlineData("q/readme.txt", "q", null)]
    [InlineData("q/x", "none", null)]
    public void FindGameDirRules(string file, string dir, string expected)
    {
        using var tmp = new TempDir();
        Write(tmp.Path, file, new byte[1]);
        // FindGameDir gets the folder the user picked and returns the folder to mount, or null
        // when nothing in it looks like Quake data.
        Assert.Equal(expected == null ? null : Path.Combine(tmp.Path, expected), QuakeFs.FindGameDir(Path.Combine(tmp.Path, dir), "id1"));
    }

    [Theory]
    [InlineData("magic")]
    [InlineData("directory")]
    [InlineData("entry")]
    public void BadPakThrows(string fault)
    {
        using var tmp = new TempDir();
        var pak = QuakeData.Pak(Files("gfx/a.lmp", "a"));
        if (fault == "magic") pak[0] = (byte)'X';
        else Set(pak, fault == "directory" ? 4 : I(pak, 4) + 60, 1 << 20);     // past the end
        Write(tmp.Path, "id1/pak0.pak", pak);
        Assert.Throws<InvalidDataException>(() => QuakeFs.OpenGameDir(tmp.Path, "id1"));
    }

    [Theory]
    [InlineData("version")]
    [InlineData("header")]
    [InlineData("lump range")]
    [InlineData("lump size")]
    [InlineData("texture pixels")]
    public void BadBspThrows(string fault)
    {
        var d = QuakeData.ItemBox("wall1", 32).ToBsp();
        switch (fault)
        {
            case "version": Set(d, 0, 30); break;
            // 100 bytes is shorter than the version plus the lump table.
            case "header": d = d.Take(100).ToArray(); break;
            // Lump 3's offset is moved to 4 bytes before the end, so its data would run past the
            // file.
            case "lump range": Set(d, 4 + 3 * 8, d.Length - 4); break;
            // Lump 1's size is made one byte smaller, so it no longer divides into whole records.
            case "lump size": Set(d, 8 + 1 * 8, I(d, 8 + 1 * 8) - 1); break;
            // The miptex width sits 16 bytes in, after the name; 4096 makes the pixel data far
            // larger than the lump.
            case "texture pixels": Set(d, Texture(d, "wall1", out _) + 16, 4096); break;
        }
        Assert.Throws<InvalidDataException>(() => BspFile.Load(d));
    }

    [Fact]
    public void MissingLumpDataGivesMissingTexturesAndNoLight()
    {
        // Light = -1 builds the map with no lighting lump at all.
        var map = new QuakeMap { Light = -1 }.Box(-64, -64, 0, 64, 64, 128);
        var d = map.ToBsp();
        // The first mip offset is 24 bytes into the miptex header; zero means the texture has no
        // pixels.
        Set(d, Texture(d, "wall1", out _) + 24, 0);     // wall1 without pixels
        Texture(d, "floor1", out int dir);
        // A directory entry of -1 means the texture is absent, so faces that use it must still get
        // a texture that is not null.
        Set(d, dir, -1);                                // floor1 absent
        var bsp = BspFile.Load(d);
        Assert.Empty(bsp.Lighting);
        Assert.Equal(-1, bsp.LightPoint(new Vec3(0, 0, 64)));
        Assert.Equal(TextureKind.Missing, bsp.Textures.Single(t => t?.Name == "wall1").Kind);
        // The floor is the one face of the box whose normal points up.
        var floor = Enumerable.Range(0, bsp.Faces.Length).Single(f => bsp.FaceNormal(f).Z > 0.5f);
        Assert.Equal(TextureKind.Missing, bsp.FaceTexture(floor).Kind);
        Assert.NotEmpty(bsp.FaceTexture(floor).Name);
        var geo = new LevelGeometryBuilder(bsp, new QuakePalette(QuakeData.Palette()), null).Build("m", EntityParser.Parse(bsp.EntityText));
        // All six walls of the box are still built even though two textures are missing.
        Assert.Equal(6, geo.Models[0].Faces);
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("short", false)]
    public void AttachLitTakesOnlyAMatchingQlit(string fault, bool ok)
    {
        var map = QuakeData.ItemBox("wall1", 32);
        var bsp = BspFile.Load(map.ToBsp());
        var lit = map.ToLit();
        if (fault == "short") lit = lit.Take(lit.Length - 3).ToArray();
        // A .lit must give three bytes for every mono lighting byte; cutting 3 bytes breaks that,
        // so AttachLit returns false and LightingRgb stays null.
        Assert.Equal(ok, bsp.AttachLit(lit));
        Assert.Equal(ok ? bsp.Lighting.Length * 3 : -1, bsp.LightingRgb?.Length ?? -1);
    }

    [Theory]
    [InlineData(-150, 150, 20, QContents.Lava)]
    [InlineData(150, 150, 20, QContents.Water)]          // a current
    public void PointContentsFindsTheLeafKind(float x, float y, float z, int contents)
    {
        var bsp = BspFile.Load(new QuakeMap().Box(-256, -256, 0, 256, 256, 192).Box(-200, 100, 0, -100, 200, 50, QContents.Lava)
            .Box(100, 100, 0, 200, 200, 50, -9).ToBsp());
        Assert.Equal(contents, bsp.PointContents(new Vec3(x, y, z)));
    }

    [Theory]
    [InlineData(150, -128, -128, 64, 154)]   // the sample below, 264/256 of it
    [InlineData(150, 64, 64, 64, 41)]        // a corner lit 40
    [InlineData(150, 0, 0, -100, 0)]         // nothing below
    [InlineData(-1, -128, -128, 64, -1)]     // no light data
    public void LightPointReadsTheLightmapBelow(int light, float x, float y, float z, int expected)
    {
        // The floor is lit 150, except the 128×128 block at the origin, which is lit 40. Worked
        // numbers: 150 × 264 / 256 = 154.7 → 154, and 40 × 264 / 256 = 41.25 → 41.
        var bsp = BspFile.Load(new QuakeMap { Light = light }.Box(-256, -256, 0, 256, 256, 192).Box(0, 0, 0, 128, 128, 192, light: 40).ToBsp());
        Assert.Equal(expected, bsp.LightPoint(new Vec3(x, y, z)));
    }

    [Theory]
    [InlineData("SKY1", TextureKind.Sky)]
    [InlineData("*lava1", TextureKind.Lava)]
    [InlineData("*slime0", TextureKind.Slime)]
    [InlineData("*teleport", TextureKind.Teleport)]
    [InlineData("*04mwat1", TextureKind.Water)]
    [InlineData("trigger", TextureKind.Tool)]
    [InlineData("+0button", TextureKind.Normal)]
    public void TextureKindComesFromTheName(string name, TextureKind kind)
    {
        // Textures(name) adds one more named texture to the map, so only the name sets the kind.
        var bsp = BspFile.Load(QuakeData.ItemBox("wall1", 32).Textures(name).ToBsp());
        Assert.Equal(kind, bsp.Textures.Single(t => t.Name == name).Kind);
    }

    [Theory]
    [InlineData(8, 1, 0, 256, 100 / 128f)]
    [InlineData(16, 1, 0, 256, 20000 / 32768f)]
    [InlineData(16, 2, 0, 256, 20000 / 32768f)]
    [InlineData(8, 1, 100, 156, 100 / 128f)]      // a data chunk longer than the file is cut
    [InlineData(16, 1, 101, 205, 20000 / 32768f)]
    public void WavDecodesPcm(int bits, int channels, int cut, int frames, float peak)
    {
        var d = QuakeData.Wav(256, 11025, bits, channels);
        // Each row trims cut bytes from the end. For 8-bit mono, cutting 100 leaves 256 − 100 =
        // 156 frames. For 16-bit mono, cutting 101 leaves 411 bytes, which is 205 whole frames,
        // and the odd byte is dropped.
        var w = WavFile.Decode(d.Take(d.Length - cut).ToArray());
        Assert.Equal((channels, 11025, frames), (w.Channels, w.Rate, w.Frames));
        Assert.Equal(peak, w.Samples.Max(), 0.01);
        double v = Math.Sin(2 * Math.PI * 440 * 10 / 11025);                  // frame 10 as QuakeData.Wav writes it, in every channel
        // 8-bit samples decode as a value over 128, 16-bit ones as a value over 32768, from the
        // same 440 Hz sine that QuakeData.Wav writes.
        float at10 = bits == 8 ? (int)(100 * v) / 128f : (short)(20000 * v) / 32768f;
        Assert.Equal(Enumerable.Repeat(at10, channels), w.Samples.Skip(10 * channels).Take(channels));
        // Frame 0 is sin(0), so it must decode to about zero.
        Assert.InRange(w.Samples[0], -0.01f, 0.01f);
    }

    [Theory]
    [InlineData(0, "RIFX")]
    [InlineData(34, "\x18\0")]        // 24 bits
    public void WavRejectsWhatIsNotPcm(int at, string bytes)
    {
        var d = QuakeData.Wav();
        // Offset 34 holds the bits per sample in this header, so the second row asks for 24-bit
        // PCM, which the decoder refuses.
        A(bytes).CopyTo(d, at);
        Assert.Null(WavFile.Decode(d));
    }

    [Fact]
    public void WavSkipsAnOddSizedChunkBeforeTheData()
    {
        var d = QuakeData.Wav().ToList();
        // Offset 36 is after the fmt chunk and before data. The LIST chunk says 3 bytes but takes
        // 4, so the decoder has to skip the pad byte to find the data.
        d.InsertRange(36, "LIST\x03\0\0\0abc\0".Select(c => (byte)c));   // chunks are padded to even lengths
        Assert.Equal(256, WavFile.Decode(d.ToArray()).Frames);
    }

    [Fact]
    public void MdlReadsFramesAndSequences()
    {
        // Each name*count makes that many numbered frames, and *0 makes one frame named without a
        // number.
        var m = MdlFile.Load(QuakeData.Mdl("stand*3 run*2 runb*1 exp*0", 2, MdlFile.EfRotate));
        Assert.Equal(new[] { "stand1", "stand2", "stand3", "run1", "run2", "runb1", "exp" }, m.Frames.Select(f => f.Name));
        // Sequence("run") does not take runb1, so a sequence is the name followed only by digits.
        Assert.Equal(new[] { 3, 4 }, m.Sequence("run"));
        Assert.Equal(new[] { 6 }, m.Sequence("exp"));
        Assert.Empty(m.Sequence("walk"));
        Assert.Equal((2, 6, 8), (m.Skins.Count, m.NumVerts, m.Tris.Length / 3));
        Assert.Equal(40f, m.Frames[0].Pos[0].Z, 0.01);    // 255 * 64/255 - 24
        // A cut MDL throws FormatException, not the InvalidDataException of the BSP and PAK
        // readers.
        Assert.Throws<FormatException>(() => MdlFile.Load(QuakeData.Mdl().Take(160).ToArray()));
    }

    [Fact]
    public void WadPicsAndTheIntermissionScreen()
    {
        var wad = GfxWad.Load(QuakeData.GfxWad());
        Assert.True(wad.TryPic("SBAR", out int w, out int h, out var px));
        Assert.Equal((320, 24, QuakeData.PicColor("sbar")), (w, h, px[0]));
        Assert.True(wad.TryPic("conchars", out w, out h, out _));
        Assert.Equal((128, 128), (w, h));
        Assert.False(wad.TryPic("nothing", out _, out _, out _));
        // This is a 1×2 picture with 255 as the transparent index. Rows come out bottom first, so
        // pixel 255 gives alpha 0 at byte 3, and pixel 9 comes second with palette bytes 27..29
        // and alpha 255.
        var rgba = GfxWad.ToRgba(new byte[] { 9, 255 }, 1, 2, new QuakePalette(QuakeData.Palette()), 255);
        Assert.Equal((0, 255, QuakeData.Palette()[27]), (rgba[3], rgba[7], rgba[4]));   // bottom row first; 255 clear

        var inter = new IntermissionScreen(wad, QuakeData.Pic(192, 24, 111), QuakeData.Pic(160, 144, 96));
        Assert.True(inter.Usable);
        // 125.9 s is shown as 2:05 with the fraction dropped, and 34 and 5 appear as digits on the
        // row at y 144.
        inter.Draw(125.9f, 1, 2, 34, 5);
        Func<int, int, byte> at = (x, y) => inter.Pixels[y * IntermissionScreen.Width + x];
        // A pixel that no picture or digit covers stays Clear.
        Assert.Equal(IntermissionScreen.Clear, at(0, 0));
        Assert.Equal(96, at(10, 60));
        Assert.Equal(new[] { "num_2", "num_0", "num_5", "num_3", "num_4", "num_5" }.Select(QuakeData.PicColor),
                     new[] { at(208, 64), at(246, 64), at(266, 64), at(184, 144), at(208, 144), at(288, 144) });
        // With no gfx.wad and no 192×24 picture the screen can't be drawn, and Missing names what
        // it lacks, such as the digit pictures.
        var none = new IntermissionScreen(null, null, QuakeData.Pic(160, 144, 96));
        Assert.False(none.Usable);
        Assert.Contains("num_0", none.Missing);
    }
}
