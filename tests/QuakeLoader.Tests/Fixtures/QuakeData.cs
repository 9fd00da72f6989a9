/*
 * Test fixture: small, format-correct Quake 1 files made in memory (palette, colormap, gfx.wad and
 * .lmp pics, RIFF WAV, IDPO v6 MDL, PACK), two default maps, and WriteGameDir, which writes a whole
 * root/id1/pak0.pak for tests that point QuakeDir at root. TempDir is a folder deleted on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using QuakeLoader.Quake;

namespace QuakeLoader.Tests;
public static class QuakeData
{
    // Bright end of the 14 lit 16-colour gradient rows (indices 0..223).
    static readonly int[] Rows = { 0xECECEC, 0xB48860, 0x8C96BE, 0x6EBE5A, 0xDC3C30, 0xE28C3C, 0xECCC50,
                                   0xECB896, 0xA068C4, 0xD460AC, 0xC8B484, 0x8CA468, 0xF4EC70, 0x4870E8 };

    /// <summary>gfx/palette.lmp: 14 dark-to-bright rows, fullbrights from 224, 255 the transparent key colour.</summary>
    public static byte[] Palette()
    {
        var p = new byte[768];
        for (int i = 0; i < 256; i++)
        {
            int c = i < 224 ? Rows[i / 16] : 0xFF8020 + (i - 224) * 0x0406;
            float f = i < 224 ? 0.06f + 0.94f * (i % 16) / 15 : 1;
            for (int k = 0; k < 3; k++) p[i * 3 + k] = (byte)(((c >> (16 - 8 * k)) & 255) * f);
        }
        p[0] = p[1] = p[2] = 0;
        p[765] = 159; p[766] = 91; p[767] = 83;
        return p;
    }

    /// <summary>gfx/colormap.lmp: 64 light levels x 256 (row 32 normal), fullbrights unchanged, plus the extra byte.</summary>
    public static byte[] Colormap()
    {
        var m = new byte[64 * 256 + 1];
        for (int l = 0; l < 64; l++)
            for (int c = 0; c < 256; c++)
                m[l * 256 + c] = (byte)(c >= 224 ? c : c - c % 16 + Math.Min(15, (c % 16) * (64 - l) / 32));
        m[64 * 256] = 32;
        return m;
    }

    /// <summary>The bytes body writes.</summary>
    public static byte[] Build(Action<BinaryWriter> body)
    {
        var w = new BinaryWriter(new MemoryStream());
        body(w);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    /// <summary>s as a NUL-padded ASCII field of len bytes (at most len-1 characters kept).</summary>
    public static byte[] Name(string s, int len)
    {
        var b = new byte[len];
        Encoding.ASCII.GetBytes(s, 0, Math.Min(len - 1, s.Length), b, 0);
        return b;
    }

    /// <summary>A qpic / .lmp: int width, int height, then the rows, all palette index fill.</summary>
    public static byte[] Pic(int w, int h, byte fill)
    {
        var d = new byte[8 + w * h];
        BitConverter.GetBytes(w).CopyTo(d, 0); BitConverter.GetBytes(h).CopyTo(d, 4);
        for (int i = 8; i < d.Length; i++) d[i] = fill;
        return d;
    }

    /// <summary>The fill index (1..254) of GfxWad's pic of this name, so tests can find it in composed pixels.</summary>
    public static byte PicColor(string name) { return (byte)(1 + Math.Abs(name.Aggregate(17, (h, c) => h * 31 + c)) % 254); }

    /// <summary>A WAD2 of these lumps: "conchars" as a raw lump (type 0x44), the rest as pics (0x42).</summary>
    public static byte[] Wad(IDictionary<string, byte[]> lumps) => Build(w =>
    {
        w.Write("WAD2".ToCharArray()); w.Write(lumps.Count); w.Write(0);
        var at = new List<int>();
        foreach (var l in lumps) { while (w.BaseStream.Position % 4 != 0) w.Write((byte)0); at.Add((int)w.BaseStream.Position); w.Write(l.Value); }
        int dir = (int)w.BaseStream.Position, i = 0;
        foreach (var l in lumps)
        {
            w.Write(at[i++]); w.Write(l.Value.Length); w.Write(l.Value.Length);
            w.Write((byte)(l.Key == "conchars" ? 0x44 : 0x42)); w.Write((byte)0); w.Write((short)0);
            w.Write(Name(l.Key, 16));
        }
        w.Seek(8, SeekOrigin.Begin); w.Write(dir);
    });

    /// <summary>gfx.wad with conchars (128x128, 0 see-through, a bit pattern per character in
    /// index 15) and every status bar / HUD / intermission pic, each filled with PicColor(name):
    /// sbar, ibar (320x24), num_/anum_ 0-9 and minus, num_colon, num_slash, face*, sb_*, inv*_*, disc, backtile...</summary>
    public static byte[] GfxWad()
    {
        var px = new byte[128 * 128];
        for (int c = 33; c < 256; c++)
            for (int y = 1; y < 7; y++)
                for (int x = 1; x < 7; x++)
                    if (c % 128 > 32 && ((c >> ((x + y) % 7)) & 1) != 0) px[(c / 16 * 8 + y) * 128 + c % 16 * 8 + x] = (byte)(c < 128 ? 15 : 111);
        var l = new Dictionary<string, byte[]> { { "conchars", px } };
        Action<string, int, int> pic = (n, w, h) => l[n] = Pic(w, h, PicColor(n));
        pic("sbar", 320, 24); pic("ibar", 320, 24);
        foreach (var n in "0 1 2 3 4 5 6 7 8 9 minus".Split()) { pic("num_" + n, 24, 24); pic("anum_" + n, 24, 24); }
        foreach (var n in "num_colon num_slash face1 face2 face3 face4 face5 face_p1 face_p2 face_p3 face_p4 face_p5 face_invis face_invul2 face_inv2 face_quad sb_shells sb_nails sb_rocket sb_cells sb_armor1 sb_armor2 sb_armor3 disc".Split()) pic(n, 24, 24);
        foreach (var n in "sb_key1 sb_key2 sb_invis sb_invuln sb_suit sb_quad".Split()) pic(n, 16, 16);
        for (int i = 1; i <= 4; i++) pic("sb_sigil" + i, 8, 16);
        foreach (var f in "inv_ inv2_ inva1_ inva2_ inva3_ inva4_ inva5_".Split())
            foreach (var g in "shotgun sshotgun nailgun snailgun rlaunch srlaunch lightng".Split()) pic(f + g, g == "lightng" ? 48 : 24, 16);
        pic("backtile", 16, 16);
        return Wad(l);
    }

    /// <summary>A mono or stereo RIFF WAVE of 8-bit (unsigned) or 16-bit PCM: a 440 Hz tone of the given frames.</summary>
    public static byte[] Wav(int frames = 256, int rate = 11025, int bits = 8, int channels = 1)
    {
        var d = Build(w =>
        {
            for (int i = 0; i < frames * channels; i++)
            {
                double v = Math.Sin(2 * Math.PI * 440 * (i / channels) / rate);
                if (bits == 8) w.Write((byte)(128 + (int)(100 * v))); else w.Write((short)(20000 * v));
            }
        });
        return Build(w =>
        {
            w.Write("RIFF".ToCharArray()); w.Write(36 + d.Length + (d.Length & 1)); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(rate); w.Write(rate * channels * bits / 8);
            w.Write((short)(channels * bits / 8)); w.Write((short)bits);
            w.Write("data".ToCharArray()); w.Write(d.Length); w.Write(d);
            if ((d.Length & 1) != 0) w.Write((byte)0);
        });
    }

    /// <summary>An IDPO version 6 .mdl: a six-vertex spindle (8 triangles, radius 16, z -24..40) with
    /// 8x8 skins and frames named by spec: "stand*3 run*2 exp*0" gives stand1..3, run1, run2, exp.</summary>
    public static byte[] Mdl(string frames = "stand*2", int skins = 1, int flags = 0)
    {
        var names = frames.Split(' ').SelectMany(s =>
        {
            var p = s.Split('*'); int n = int.Parse(p[1]);
            return n == 0 ? new[] { p[0] } : Enumerable.Range(1, n).Select(i => p[0] + i);
        }).ToArray();
        int[] tris = { 0, 2, 3, 0, 3, 4, 0, 4, 5, 0, 5, 2, 1, 3, 2, 1, 4, 3, 1, 5, 4, 1, 2, 5 };
        int[] st = { 2, 0, 2, 7, 2, 4, 0, 4, 6, 4, 3, 4 };
        return Build(w =>
        {
            w.Write("IDPO".ToCharArray()); w.Write(6);
            foreach (float f in new[] { 32 / 255f, 32 / 255f, 64 / 255f, -16, -16, -24, 45, 0, 0, 27 }) w.Write(f);
            foreach (int i in new[] { skins, 8, 8, 6, 8, names.Length, 0, flags }) w.Write(i);
            w.Write(256f);
            for (int s = 0; s < skins; s++) { w.Write(0); for (int i = 0; i < 64; i++) w.Write((byte)(16 + s * 16 + i % 8)); }
            for (int v = 0; v < 6; v++) { w.Write(v == 2 || v == 4 ? 0 : 0x20); w.Write(st[v * 2]); w.Write(st[v * 2 + 1]); }
            for (int t = 0; t < 8; t++) { w.Write(t == 0 || t == 3 || t == 4 || t == 7 ? 1 : 0); for (int k = 0; k < 3; k++) w.Write(tris[t * 3 + k]); }
            for (int f = 0; f < names.Length; f++)
            {
                byte r = (byte)(96 + f % 8 * 4), m = (byte)(110 + f % 5);     // each frame a little different
                var v = new[] { 128, 128, 255, 128, 128, 0, 128 + r, 128, m, 128, 128 + r, m, 128 - r, 128, m, 128, 128 - r, m };
                w.Write(0); w.Write(new byte[] { 0, 0, 0, 0, 255, 255, 255, 0 });
                w.Write(Name(names[f], 16));
                for (int i = 0; i < 6; i++) w.Write(new[] { (byte)v[i * 3], (byte)v[i * 3 + 1], (byte)v[i * 3 + 2], (byte)i });
            }
        });
    }

    /// <summary>A PACK file: "PACK", directory offset and length, the files, then 64-byte entries (56-byte name).</summary>
    public static byte[] Pak(IDictionary<string, byte[]> files) => Build(w =>
    {
        w.Write("PACK".ToCharArray()); w.Write(0); w.Write(0);
        var at = new List<int>();
        foreach (var f in files) { at.Add((int)w.BaseStream.Position); w.Write(f.Value); }
        int dir = (int)w.BaseStream.Position, i = 0;
        foreach (var f in files) { w.Write(Name(f.Key, 56)); w.Write(at[i++]); w.Write(f.Value.Length); }
        w.Seek(4, SeekOrigin.Begin); w.Write(dir); w.Write(files.Count * 64);
    });

    /// <summary>"start": a 512x512x192 room (floor z=0) with a water pool in the +x+y corner
    /// (128..256, z -64..0), a skylight over the centre, a player start at -128 -128 24, a light,
    /// health/shells/armor, a soldier, a func_door (*1, "door1", x 64..80) opened by a func_button
    /// (*2, "+0button" on the -x wall; "+1button" and "+abutton" stored too) and a
    /// trigger_changelevel (*3, "trigger") to e1m1 in the -x+y corner.</summary>
    public static QuakeMap StartMap()
    {
        return new QuakeMap()
            .Box(-256, -256, 0, 256, 256, 192).Box(128, 128, -64, 256, 256, 0, QContents.Water).Box(-64, -64, 192, 64, 64, 224, QuakeMap.Sky)
            .Entity("classname", "worldspawn", "message", "Test Start", "sounds", "4", "worldtype", "0")
            .Entity("classname", "info_player_start", "origin", "-128 -128 24", "angle", "90")
            .Entity("classname", "info_intermission", "origin", "0 0 150", "mangle", "20 45 0")
            .Entity("classname", "light", "origin", "0 0 160", "light", "300")
            .Entity("classname", "item_health", "origin", "-64 -192 8")
            .Entity("classname", "item_shells", "origin", "0 -192 8")
            .Entity("classname", "item_armor1", "origin", "64 -192 8")
            .Entity("classname", "monster_army", "origin", "128 -64 24", "angle", "180")
            .Brush("door1", 64, 96, 0, 80, 160, 128, "classname", "func_door", "angle", "-1", "targetname", "door1")
            .Brush("+0button", -256, -24, 40, -248, 24, 72, "classname", "func_button", "angle", "0", "target", "door1").Textures("+1button", "+abutton")
            .Brush("trigger", -240, 176, 0, -176, 240, 96, "classname", "trigger_changelevel", "map", "e1m1");
    }

    /// <summary>"e1m1": a 512x512x192 room with a slime pit (128..256, z -32..0), a player start at
    /// -128 -128 24, a light, a soldier and a trigger_changelevel (*1) back to start.</summary>
    public static QuakeMap E1m1Map()
    {
        return new QuakeMap()
            .Box(-256, -256, 0, 256, 256, 192).Box(128, 128, -32, 256, 256, 0, QContents.Slime)
            .Entity("classname", "worldspawn", "message", "Test E1M1", "sounds", "2", "worldtype", "0")
            .Entity("classname", "info_player_start", "origin", "-128 -128 24", "angle", "45")
            .Entity("classname", "info_intermission", "origin", "0 0 150", "mangle", "15 225 0")
            .Entity("classname", "light", "origin", "0 0 160", "light", "300")
            .Entity("classname", "monster_army", "origin", "128 -32 24", "angle", "180")
            .Brush("trigger", -240, 176, 0, -176, 240, 96, "classname", "trigger_changelevel", "map", "start");
    }

    /// <summary>A maps/b_*.bsp pickup box: a 32x32 solid box of this height in open space.</summary>
    public static QuakeMap ItemBox(string texture, float height)
    {
        return new QuakeMap { Outside = QContents.Empty }.Box(0, 0, 0, 32, 32, height, QuakeMap.Solid, texture);
    }

    /// <summary>The samples the default maps' items, doors, soldier and water play.</summary>
    public static readonly string[] Sounds = ("items/health1 items/armor1 items/r_item1 weapons/lock4 weapons/pkup misc/talk misc/outwater "
        + "doors/drclos4 doors/doormv1 player/inh2o player/gasp1 player/gasp2 soldier/death1 soldier/idle soldier/pain1 "
        + "soldier/pain2 soldier/sattck1 soldier/sight1").Split();

    /// <summary>Everything but maps: palette, colormap, gfx.wad, gfx/complete.lmp, gfx/inter.lmp,
    /// gfx/pop.lmp when registered, progs/ soldier, h_guard, armor, backpack, gib1-3 and sound/ Sounds.</summary>
    public static Dictionary<string, byte[]> GameFiles(bool registered = false)
    {
        var f = new Dictionary<string, byte[]>
        {
            { "gfx/palette.lmp", Palette() }, { "gfx/colormap.lmp", Colormap() }, { "gfx.wad", GfxWad() },
            { "gfx/complete.lmp", Pic(192, 24, 111) }, { "gfx/inter.lmp", Pic(160, 144, 96) },
            { "progs/soldier.mdl", Mdl("stand*8 death*10 deathc*11 load*11 pain*6 painb*14 painc*13 run*8 shoot*9 prowl_*24") },
            { "progs/h_guard.mdl", Mdl("frame*1", 1, MdlFile.EfGib) }, { "progs/armor.mdl", Mdl("armor*1", 3, MdlFile.EfRotate) },
            { "progs/backpack.mdl", Mdl("frame*1", 1, MdlFile.EfRotate) },
        };
        for (int i = 1; i <= 3; i++) f["progs/gib" + i + ".mdl"] = Mdl("gib*1", 1, MdlFile.EfGib);
        foreach (var s in Sounds) f["sound/" + s + ".wav"] = Wav();
        if (registered) f["gfx/pop.lmp"] = Enumerable.Range(0, 256).Select(i => (byte)(i * 37)).ToArray();
        return f;
    }

    /// <summary>Writes root/id1/pak0.pak holding GameFiles(registered), maps/NAME.bsp for each of maps
    /// (default: StartMap and E1m1Map as "start" and "e1m1"), then extra (paths as in the PAK, which
    /// replace same-named files). Returns the id1 folder.</summary>
    public static string WriteGameDir(string root, IDictionary<string, byte[]> maps = null, bool registered = false,
                                      IDictionary<string, byte[]> extra = null)
    {
        var files = GameFiles(registered);
        foreach (var m in maps ?? new Dictionary<string, byte[]> { { "start", StartMap().ToBsp() }, { "e1m1", E1m1Map().ToBsp() } })
            files["maps/" + m.Key + ".bsp"] = m.Value;
        if (extra != null) foreach (var e in extra) files[e.Key] = e.Value;
        string id1 = Path.Combine(root, "id1");
        Directory.CreateDirectory(id1);
        File.WriteAllBytes(Path.Combine(id1, "pak0.pak"), Pak(files));
        return id1;
    }
}

/// <summary>A new empty folder under the system temp folder, deleted with its contents on Dispose.</summary>
public sealed class TempDir : IDisposable
{
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "qltest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public TempDir() { Directory.CreateDirectory(Path); }
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
