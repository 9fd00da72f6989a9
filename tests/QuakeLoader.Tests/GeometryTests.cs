// Level geometry: the plug-in's built level (colliders, materials, animation), then LevelGeometryBuilder's
// rules (models, lightmaps and .lit colour, sky, liquids, animated textures, what collides).
using System.Collections.Generic;
using System.Linq;
using QuakeLoader.Quake;
using QuakeLoader.Unity;
using UnityEngine;
using Xunit;

namespace QuakeLoader.Tests;

public class GeometryTests
{
    /// <summary>
    /// One Quake unit becomes 0.0254 Unity units; Hit and the collider checks divide or multiply by
    /// it.
    /// </summary>
    const float S = 0.0254f;

    static LevelGeometry Build(QuakeMap map)
    {
        var bsp = BspFile.Load(map.ToBsp());
        return new LevelGeometryBuilder(bsp, new QuakePalette(QuakeData.Palette()), null).Build("t", EntityParser.Parse(bsp.EntityText));
    }

    static byte[] Baked(QuakeMap map, BuildOptions opt = null, byte[] lit = null)
    {
        var bsp = BspFile.Load(map.ToBsp());
        if (lit != null) Assert.True(bsp.AttachLit(lit));
        var b = new LevelGeometryBuilder(bsp, new QuakePalette(QuakeData.Palette()), opt);
        var geo = b.Build("t", EntityParser.Parse(bsp.EntityText));
        // The bytes of every atlas page are joined in page order, so two builds of the same room
        // can be compared byte for byte.
        return Enumerable.Range(0, geo.AtlasPages.Count).SelectMany(p => b.BakePageImage(p).Pixels).ToArray();
    }

    /// The Quake point where a ray from Quake point (x, y, z) along Quake direction d hits the built level.
    static Vector3 Hit(Transform root, float x, float y, float z, Vector3 d)
    {
        // Quake is Z-up and Unity Y-up, so points and directions swap their second and third parts
        // both ways; the ray reaches 30 Unity units.
        Assert.True(Physics.Raycast(root.TransformPoint(new Vector3(x, z, y) * S), new Vector3(d.x, d.z, d.y), out var h, 30f));
        var p = root.InverseTransformPoint(h.point) / S;
        return new Vector3(p.x, p.z, p.y);
    }

    [Fact]
    public void LoadedLevelCollidesAndRendersSkyWaterAndAnimatedButton()
    {
        using var rig = new Rig();
        // The extra start.lit next to the map makes the loader attach coloured light, which the
        // log then reports.
        QuakeData.WriteGameDir(rig.DataFolder, extra: new Dictionary<string, byte[]> { { "maps/start.lit", QuakeData.StartMap().ToLit() } });
        rig.Start(data: false).Load("start");
        Assert.Contains("colored light (.lit)", rig.Log);
        var root = Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == "QuakeLevel_start").transform;
        Assert.Equal(0f, Hit(root, -128, 64, 100, new Vector3(0, 0, -1)).z, 0.05);   // floor
        Assert.Equal(-256f, Hit(root, 0, 64, 64, new Vector3(-1, 0, 0)).x, 0.05);                     // wall
        Assert.Equal(64f, Hit(root, 0, 128, 64, new Vector3(1, 0, 0)).x, 0.05);                       // the door
        // The ray passes through the water surface, which has no collider, and stops on the pool's
        // floor at −64.
        Assert.Equal(-64f, Hit(root, 192, 192, 100, new Vector3(0, 0, -1)).z, 0.05);                  // through the water
        var names = root.GetComponentsInChildren<MeshRenderer>().Where(r => r.sharedMaterial != null).Select(r => r.gameObject.name).ToList();
        Assert.Contains("sky:sky1", names);
        Assert.Contains("tile:*water0", names);
        Assert.Contains("atlas:0", names);
        var mesh = root.GetComponentsInChildren<TextureAnimator>().Single().GetComponent<MeshFilter>().sharedMesh;
        // Starting 0.01 s off a multiple of 0.2 s means the 0.2 s run crosses a frame change
        // without ending on one, so the UVs must differ.
        Host.Frame(0.01f);                       // off the 0.2 s frame grid
        var before = mesh.uv;
        Host.Run(0.2f);
        Assert.NotEqual(before, mesh.uv);
    }

    // Baked texel = palette colour * light / 256, light = sample * 2.0625 * LightBoost, at least MinLight * 256,
    // at most 512; per channel from the .lit (tinted 1, 0.5, 0.25). The reference is the map without light data.
    [Theory]
    [InlineData(128, 0f, 1f, false, 264, 264, 264)]
    [InlineData(64, 0f, 2f, false, 264, 264, 264)]
    [InlineData(0, 0.5f, 1f, false, 128, 128, 128)]
    [InlineData(255, 0f, 1f, false, 512, 512, 512)]
    [InlineData(128, 0f, 1f, true, 264, 132, 66)]
    public void LightmapScalesTheBakedTexels(int light, float minLight, float boost, bool lit, int r, int g, int b)
    {
        QuakeMap Room(int l) => new QuakeMap { Light = l }.Box(0, 0, 0, 32, 32, 32);
        // The same room with no light data is the reference each lit result is scaled from.
        var unlit = Baked(Room(-1), new BuildOptions { PageSize = 256 });
        var px = Baked(Room(light), new BuildOptions { MinLight = minLight, LightBoost = boost, PageSize = 256 }, lit ? Room(light).ToLit() : null);
        Assert.Contains(unlit, v => v > 0);
        int[] f = { r, g, b, 256 };
        // Each colour byte is expected at min(255, unlit × factor / 256), and alpha uses 256 so it
        // stays as it is. For example, light 128 gives 128 × 2.0625 = 264, so 100 becomes 103;
        // light 255 gives 526, which is capped to 512.
        Assert.Equal(unlit.Select((v, i) => (byte)System.Math.Min(255, v * f[i % 4] >> 8)), px);
    }

    [Fact]
    public void SkyShowsItsBackWhereTheCloudsAreIndexZero()
    {
        var geo = Build(new QuakeMap().Box(-64, -64, 0, 64, 64, 128).Box(-32, -32, 128, 32, 32, 160, QuakeMap.Sky));
        Assert.True(geo.SkyFaces > 0);
        var sky = geo.Tiles["sky:sky1"];
        Assert.Equal((16, 16, TextureKind.Sky), (sky.Width, sky.Height, sky.Kind));
        var pal = QuakeData.Palette();
        int grey = 0, black = 0;
        for (int i = 0; i < 256; i++)
        {
            // Palette index 9 starts at byte 27, so matching red and green there marks a cloud
            // texel.
            if (sky.Pixels[i * 4] == pal[27] && sky.Pixels[i * 4 + 1] == pal[28]) grey++;   // index 9: the clouds
            if (sky.Pixels[i * 4] == 0 && sky.Pixels[i * 4 + 1] == 0 && sky.Pixels[i * 4 + 2] == 0) black++;
        }
        // Texels whose column plus row is a multiple of 3 show the back layer and all others show
        // the clouds; none may come out black.
        Assert.Equal(256 - Enumerable.Range(0, 256).Count(i => (i % 16 + i / 16) % 3 == 0), grey);
        Assert.Equal(0, black);
    }

    [Fact]
    public void LiquidsRenderFromATileAndHaveNoCollider()
    {
        string tex = "*teleport";                // a teleporter's surface counts as a liquid
        var geo = Build(new QuakeMap().Box(-64, -64, 0, 64, 64, 128).Box(0, 0, -32, 64, 64, 0, QContents.Water, tex));
        Assert.Equal(TextureKind.Teleport, geo.Tiles["tile:" + tex].Kind);
        // The surface counts twice because it is built once facing up and once facing down.
        Assert.Equal(2, geo.LiquidFaces);        // the surface, seen from above and from below
        var col = geo.Models[0].Collision.Single();
        for (int t = 0; t < col.Tris.Count; t += 3)
        {
            var v = Enumerable.Range(0, 3).Select(k => col.Verts[col.Tris[t + k]]).ToArray();
            // No collision triangle may lie flat at height 0 over the positive-X, positive-Y
            // quarter where the pool is.
            Assert.False(v.All(p => p.Y == 0) && v.Sum(p => p.X) > 0 && v.Sum(p => p.Z) > 0, "collider on the liquid surface");
        }
        // The pool floor at Quake z −32 must still collide, so only the liquid surface is dropped.
        Assert.Contains(geo.Models[0].Collision[0].Verts, p => System.Math.Abs(p.Y + 32 * S) < 1e-4);   // the pool's bottom collides
    }

    // +0..+9 are the primary frames, +a..+j the alternates; a gap ends a sequence, alternates alone become
    // primary, and one frame is no animation.
    [Theory]
    [InlineData("+0button", "+1button +abutton", 3, 2)]
    [InlineData("+abut", "+bbut", 2, 2)]
    [InlineData("+0gap", "+2gap", 0, 0)]
    [InlineData("+0lone", "", 0, 0)]
    public void AnimatedTexturesGetEveryFrame(string tex, string others, int frames, int primary)
    {
        var geo = Build(new QuakeMap().Box(-128, -128, 0, 128, 128, 128).Brush(tex, 0, 0, 0, 32, 32, 32, "classname", "func_wall")
            .Textures(others.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)));
        var anim = geo.Models[1].Render.Where(c => c.FrameUvs != null).ToList();
        // All six faces of the animated brush animate, or none do when the sequence is broken or
        // has one frame.
        Assert.Equal(frames > 0 ? 6 : 0, geo.AnimatedFaces);
        Assert.Equal(frames, anim.Sum(c => c.FrameUvs.Length));
        // AnimName is the texture name without its two-character frame prefix.
        if (frames > 0) Assert.Equal((primary, tex.Substring(2)), (anim[0].AnimPrimary, anim[0].AnimName));
    }

    [Fact]
    public void AnAnimatedFaceWiderThanAPageBakesAsOneClippedCell()
    {
        var map = new QuakeMap().Box(-128, -128, 0, 128, 128, 128).Brush("+0wide", 0, 0, 0, 192, 16, 16, "classname", "func_wall").Textures("+1wide");
        // A 192-unit face is wider than the 128-texel page, yet the bake must still finish and
        // give pixels.
        Assert.NotEmpty(Baked(map, new BuildOptions { PageSize = 128 }));
    }

    [Theory]
    [InlineData("func_wall", true, true, false)]
    [InlineData("func_illusionary", true, false, false)]
    [InlineData("trigger_multiple", false, true, true)]
    public void BrushModelsRenderAndCollideByClass(string cls, bool render, bool collide, bool trigger)
    {
        // Models[0] is the world, so Models[1] is the brush entity with the given class.
        var m = Build(new QuakeMap().Box(-128, -128, 0, 128, 128, 128).Brush("wall2", 0, 0, 0, 32, 32, 32, "classname", cls)).Models[1];
        Assert.Equal((render, collide, trigger), (m.Render.Count > 0, m.Collision.Count > 0, m.IsTrigger));
    }
}
