/*
 * The player and his items: pickups, the starting loadout, death, armour, powerups, water, the HUD and
 * sounds, through the plug-in on the "arena" map below, or through QuakeWorld, QuakePlayer, StatusBar and
 * WavFile where the rule is engine-free.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FistVR;
using QuakeLoader.Example;
using QuakeLoader.Quake;
using QuakeLoader.Unity;
using UnityEngine;
using Xunit;

namespace QuakeLoader.Tests;

public class PlayerTests
{
    /// <summary>The arena's row of items along y -192, 112 units apart from x -448 (megahealth and rune 1 by spawnflags).</summary>
    static readonly string[] Row = { "item_shells", "item_armor2", "item_health", "item_artifact_super_damage", "item_artifact_invulnerability",
                                     "item_artifact_invisibility", "item_artifact_envirosuit", "item_sigil", "weapon_supershotgun" };

    /// <summary>A 1024x512 room without monsters: the player starts at 0 0 facing +y; a water pool 160 deep in the
    /// -x+y corner (x -512..-384, y 128..256) and a slime pit 32 deep beside it (x -384..-256).</summary>
    internal static QuakeMap ArenaMap()
    {
        var m = new QuakeMap().Box(-512, -256, 0, 512, 256, 192)
            .Box(-512, 128, -160, -384, 256, 0, QContents.Water).Box(-384, 128, -32, -256, 256, 0, QContents.Slime)
            .Entity("classname", "worldspawn", "message", "Arena")
            .Entity("classname", "info_player_start", "origin", "0 0 24", "angle", "90");
        for (int i = 0; i < Row.Length; i++)
            m.Entity("classname", Row[i], "origin", (-448 + 112 * i) + " -192 8", "spawnflags", Row[i] == "item_health" ? "2" : "1");
        return m;
    }

    /// <summary>The plug-in started (with these config lines) and the arena loaded.</summary>
    internal static Rig Arena(string config = null)
    {
        var rig = new Rig();
        if (config != null) rig.Config(config);
        return rig.Start(maps: new Dictionary<string, byte[]> { { "arena", ArenaMap().ToBsp() } }).Load("arena");
    }

    internal static QuakeWorld World(Rig r) => r.Plugin.GetComponent<WorldRunner>().World;
    internal static QuakePlayer Inv(Rig r) => World(r).Inv;
    static FVRPlayerBody Body => GM.CurrentPlayerBody;

    /// <summary>A map point in the world: the level root sits at the default origin (3000, 500, 3000), 0.0254 m a unit.</summary>
    static Vector3 Q(float x, float y, float z) => new Vector3(3000 + x * 0.0254f, 500 + z * 0.0254f, 3000 + y * 0.0254f);

    /// <summary>Teleports the feet to a map point and lets the time pass.</summary>
    static void Go(float x, float y, float z, float wait = 0.1f)
    {
        GM.CurrentMovementManager.TeleportToPoint(Q(x, y, z), true, Body.Head.forward);
        Host.Run(wait);
    }

    /// <summary>Stands on the row's item (16 units in from its origin, inside any item's box).</summary>
    static void Touch(int item, float wait = 0.1f) => Go(-432 + 112 * item, -176, 0, wait);

    [Fact]
    public void WalkingOntoItemsTakesThemAndADroppedBackpack()
    {
        using var rig = Arena();
        var inv = Inv(rig);
        Body.RegisterPlayerHit(2500f, false, 0);            // half of the body's 5000: 50 health
        foreach (int i in new[] { 0, 1, 2, 7 }) Touch(i);  // big shells, yellow armour, megahealth, rune 1
        World(rig).DropBackpack(new Vec3(0, -100, 24), QAmmo.Rockets, 7);
        Go(0, -100, 0);
        Assert.Equal(new[] { 65, 0, 7, 0 }, inv.Ammo);
        Assert.Equal((0.6f, 150f), (inv.ArmorType, inv.ArmorValue));
        Assert.Equal(150f, inv.Health);
        Assert.Equal(7500f, Body.Health);
        Assert.Equal(1, inv.Runes);
        Assert.All(new[] { 0, 1, 2, 7 }, i => Assert.True(World(rig).Items[i].Dead));
        foreach (var m in new[] { "You got the shells", "You got armor", "You receive 100 health", "You get 7 rockets" })
            Assert.Contains(m, rig.Log);
    }

    [Fact]
    public void PickupsSharingABoxModelHaveNoColliders()
    {
        var arena = ArenaMap().Entity("classname", "item_shells", "origin", "0 -100 8", "spawnflags", "1");
        using var rig = new Rig().Start(maps: new Dictionary<string, byte[]> { { "arena", arena.ToBsp() }, { "b_shell1", QuakeData.ItemBox("shell", 24).ToBsp() } }).Load("arena");
        var boxes = Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == "Item_item_shells").ToList();
        Assert.Equal(2, boxes.Count);
        Assert.All(boxes, b => Assert.Empty(b.GetComponentsInChildren<Collider>(true)));
    }

    static ItemDef Item(string cls, int flags = 0) =>
        ItemDef.For(new Entity { Fields = { ["classname"] = cls, ["spawnflags"] = flags.ToString() } });

    [Theory]
    [InlineData(0, 100f, 100f)]   // 25 health is refused at full health
    [InlineData(0, 90f, 100f)]    // and stops at 100
    [InlineData(3, 50f, 65f)]     // flag 1 (15 health) wins over flag 2
    [InlineData(2, 100f, 200f)]   // megahealth goes over 100
    [InlineData(2, 200f, 250f)]   // but not over 250
    [InlineData(2, 250f, 250f)]   // and is refused there
    [InlineData(2, 0f, 0f)]       // the dead can't be healed
    public void HealthBoxesHealUpToTheirCap(int flags, float before, float after)
    {
        var p = new QuakePlayer { Health = before };
        string msg = Item("item_health", flags).Apply(p, 0);
        Assert.Equal(after, p.Health);
        Assert.Equal(after == before, msg == null);
    }

    [Theory]
    [InlineData("item_armor1", 0.6f, 40f, 0.3f, 100f)]    // worn yellow (0.6 x 40) is worth less than green (0.3 x 100)
    [InlineData("item_armor1", 0.6f, 60f, 0.6f, 60f)]     // and more at 60: the green is left
    public void ArmourIsTakenOnlyWhenItProtectsMore(string cls, float type, float value, float typeAfter, float valueAfter)
    {
        var p = new QuakePlayer { ArmorType = type, ArmorValue = value };
        Item(cls).Apply(p, 0);
        Assert.Equal((typeAfter, valueAfter), (p.ArmorType, p.ArmorValue));
    }

    [Fact]
    public void ANewGameStartsWithTheShotgunInHandTheAxeInFrontAnd25Shells()
    {
        using var rig = Arena();
        var head = Body.Head;
        var gun = Assert.IsType<FVRFireArm>(GameHost.Right.CurrentInteractable);
        Assert.Equal("I37Shorty", gun.ObjectWrapper.ItemID);
        var axe = Resources.FindObjectsOfTypeAll<FVRPhysicalObject>().Single(o => o.ObjectWrapper?.ItemID == "FireAxe" && o.name.EndsWith("(Clone)"));
        Assert.InRange(Vector3.Dot(axe.transform.position - head.position, head.forward), 0.3f, 0.5f);
        Assert.Equal(new[] { 25, 0, 0, 0 }, Inv(rig).Ammo);
        Assert.Equal(QuakePlayer.ItShotgun | QuakePlayer.ItAxe, Inv(rig).Weapons);
        Assert.Contains("Quake start: I37Shorty, 25 shells.", rig.Log);
    }

    [Fact]
    public void AWeaponFloatsUntilGrabbedAndThenGivesItsBitAndAmmo()
    {
        using var rig = Arena();
        var inv = Inv(rig);
        var gun = Resources.FindObjectsOfTypeAll<FVRFireArm>().Single(g => g.name == "BreakActionShorty(Clone)");
        Assert.InRange(gun.transform.position.y - Q(0, 0, 0).y, 0.45f, 0.65f);
        Touch(8);                                          // walking into it gives nothing
        Assert.Equal(25, inv.Ammo[0]);
        GameHost.Left.RetrieveObject(gun);
        Host.Run(0.1f);
        Assert.Equal(QuakePlayer.ItShotgun | QuakePlayer.ItSuperShotgun | QuakePlayer.ItAxe, inv.Weapons);
        Assert.Equal(30, inv.Ammo[0]);
        Assert.Contains("You got the Double-barrelled Shotgun", rig.Log);
    }

    [Fact]
    public void DyingRestartsTheLevelWithTheInventoryItWasEnteredWith()
    {
        using var rig = Arena();
        Touch(0); Touch(1);
        var gun = Resources.FindObjectsOfTypeAll<FVRFireArm>().Single(g => g.name == "BreakActionShorty(Clone)");
        GameHost.Left.RetrieveObject(gun);
        Host.Run(0.1f);
        Body.RegisterPlayerHit(1e6f, false, 0);
        Host.Run(0.1f);
        Assert.True(GM.IsDead());
        Host.Run(4f);                                      // the death fade (2 s) and respawn delay (1 s)
        Assert.False(GM.IsDead());
        Assert.Contains("Respawned: restarting arena.", rig.Log);
        var inv = Inv(rig);
        Assert.Equal((25, 0f, 100f), (inv.Ammo[0], inv.ArmorValue, inv.Health));
        Assert.Equal(QuakePlayer.ItShotgun | QuakePlayer.ItAxe, inv.Weapons);
        Assert.True(gun == null);                          // the guns taken in the level are lost
        Assert.False(World(rig).Items[0].Dead);
        Assert.InRange((GM.CurrentPlayerRoot.position - Q(0, 0, 0)).magnitude, 0f, 0.3f);
    }

    [Fact]
    public void ArmourTakesItsShareOfAHitOnTheBody()
    {
        using var rig = Arena();
        Touch(1);                                          // yellow: 0.6, 150
        Body.RegisterPlayerHit(1000f, false, 0);            // 20 Quake points
        Assert.Equal(5000f - 8 * 50, Body.Health);
        Assert.Equal(138f, Inv(rig).ArmorValue);
        Host.Run(0.1f);
        Assert.Equal(92f, Inv(rig).Health, 3);
    }

    [Theory]
    [InlineData(0.3f, 100f, 5f, 3f, 98f, 0.3f)]      // green takes 30%, rounded up
    [InlineData(0.6f, 2f, 10f, 8f, 0f, 0f)]          // used up: it takes what is left and is gone
    [InlineData(0f, 0f, 10f, 10f, 0f, 0f)]           // none
    public void ArmourAbsorbsByItsType(float type, float value, float hit, float passes, float left, float typeAfter)
    {
        var p = new QuakePlayer { ArmorType = type, ArmorValue = value };
        Assert.Equal(passes * 50f, p.Absorb(hit * 50f, 50f), 3);
        Assert.Equal((left, typeAfter), (p.ArmorValue, p.ArmorType));
    }

    [Fact]
    public void QuadRingSuitAndPentagramChangeWhatHurtsAndWhoSees()
    {
        using var rig = Arena();
        var link = new GameObject("link").AddComponent<SosigLink>();
        Touch(3);
        link.Damage(new Damage { Dam_Piercing = 10f });
        Assert.Equal(60f, link.m_integrity);               // quad: four times 10
        Touch(5);
        Assert.Equal(new[] { 2.2f }, Body.PlayerEntities.Select(e => e.VisibilityMultiplier).Distinct());   // ring: seen less
        Touch(6);
        Go(-320, 192, -32, 1.5f);                          // the suit keeps slime off
        Assert.Equal(5000f, Body.Health);
        Touch(4);
        Body.RegisterPlayerHit(1000f, false, 0);
        Assert.Equal(5000f, Body.Health);
        Assert.True(new[] { QPowerup.Quad, QPowerup.Pent, QPowerup.Ring, QPowerup.Suit }.All(p => Inv(rig).Has(p, World(rig).Time)));
    }

    [Fact]
    public void SlimeBurnsAndDeepWaterIsSwumIn()
    {
        using var rig = Arena();
        Go(-320, 192, -32, 1.5f);                          // waist deep: 4 at once, again next tick, then each second
        Assert.Equal(88f, Inv(rig).Health, 3);
        Assert.Equal(4400f, Body.Health);
        Go(-448, 192, -100, 0.2f);
        Assert.Contains("Swimming (water).", rig.Log);
        Assert.Equal(3, World(rig).WaterLevel);
        var feet = GM.CurrentPlayerRoot;
        float y = feet.position.y;
        Host.Run(1f);                                      // sinks slowly instead of falling
        Assert.InRange(y - feet.position.y, 0.3f, 0.65f);
        var at = feet.position;
        GameHost.Right.transform.position = Body.Head.TransformPoint(new Vector3(0f, -0.1f, 0.42f));   // the shotgun up at the face
        GameHost.Left.Input.TouchpadAxes = new Vector2(0f, 1f);
        Host.Run(0.3f);
        GameHost.Left.Input.TouchpadAxes = Vector2.zero;
        Assert.InRange(Vector3.Dot(feet.position - at, Body.Head.forward), 0.4f, 1.3f);
    }

    /// <summary>Hurts as "amount" or "amount*times", space-separated.</summary>
    static IEnumerable<float> Hurts(string s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .SelectMany(h => { var p = h.Split('*'); return Enumerable.Repeat(float.Parse(p[0]), p.Length > 1 ? int.Parse(p[1]) : 1); });

    [Theory]
    [InlineData(QContents.Water, QPowerup.None, 16f, "4 6 8 10")]   // 12 s of air, then drowning once a second, growing by 2
    [InlineData(QContents.Water, QPowerup.Suit, 16f, "")]
    [InlineData(QContents.Water, QPowerup.Pent, 16f, "")]
    [InlineData(QContents.Slime, QPowerup.None, 3f, "12*4")]        // 4 a depth level: twice on entering, then once a second
    [InlineData(QContents.Slime, QPowerup.Suit, 3f, "")]
    [InlineData(QContents.Lava, QPowerup.None, 3f, "30*16")]        // 10 a level every 0.2 s
    [InlineData(QContents.Lava, QPowerup.Suit, 3f, "30*4")]         // once a second with the suit
    public void LiquidsHurtByTheirRules(int contents, QPowerup power, float seconds, string hurts)
    {
        var bsp = BspFile.Load(new QuakeMap().Box(-256, -256, -256, 256, 256, 256).Box(-256, -256, -256, 256, 256, 0, contents).ToBsp());
        var w = QuakeWorld.Create(bsp, EntityParser.Parse(bsp.EntityText));
        var got = new List<float>();
        w.Hurt = got.Add;
        w.PlayerPresent = true;
        w.PlayerFeetZ = -200;
        w.Player = new Box(new Vec3(-16, -16, -200), new Vec3(16, 16, -100));   // all under
        w.Inv.Give(power, 0);
        for (int i = 0; i < Math.Round(seconds / 0.03f); i++) w.Tick(0.03f);
        Assert.Equal(3, w.WaterLevel);
        Assert.Equal(Hurts(hurts), got);
    }

    static readonly int[] Face = { 112 }, HealthDigits = { 136, 160, 184 }, Armour = { 0, 24, 48, 72 };

    /// <summary>The pics drawn at these x on the sbar row, told by their fill colour.</summary>
    static byte[] Drawn(StatusBar bar, int[] xs) => xs.Select(x => bar.Pixels[36 * StatusBar.Width + x + 12]).ToArray();
    static byte[] Pics(string names) => names.Split(' ').Select(QuakeData.PicColor).ToArray();

    [Fact]
    public void TheStatusBarShowsHealthArmourAndAWincingFace()
    {
        using var rig = Arena();
        Body.RegisterPlayerHit(2500f, false, 0);
        Touch(1);                                          // yellow armour, 150
        Assert.Equal(Pics("sb_armor2 num_1 num_5 num_0"), Drawn(QuakeGfx.Bar, Armour));
        Assert.Equal(Pics("sbar num_5 num_0"), Drawn(QuakeGfx.Bar, HealthDigits));
        Assert.Equal(Pics("face_p3"), Drawn(QuakeGfx.Bar, Face));
        Host.Run(0.3f);
        Assert.Equal(Pics("face3"), Drawn(QuakeGfx.Bar, Face));
    }

    [Theory]
    [InlineData(100, false, "", "num_1 num_0 num_0", "face1")]
    [InlineData(59, true, "", "sbar num_5 num_9", "face_p3")]
    [InlineData(25, false, "", "sbar anum_2 anum_5", "face4")]      // 25 and below in red
    [InlineData(-3, false, "", "sbar sbar anum_0", "face5")]
    [InlineData(80, true, "quad", "sbar num_8 num_0", "face_quad")]
    [InlineData(80, false, "ring", "sbar num_8 num_0", "face_invis")]
    [InlineData(80, false, "pent", "sbar num_8 num_0", "face_invul2")]
    [InlineData(80, false, "ring pent quad", "sbar num_8 num_0", "face_inv2")]
    public void StatusBarNumbersAndFaces(int health, bool hurt, string powers, string digits, string face)
    {
        var bar = new StatusBar(GfxWad.Load(QuakeData.GfxWad()));
        bar.Draw(new StatusBarState { Health = health, Hurt = hurt, Quad = powers.Contains("quad"), Ring = powers.Contains("ring"), Pent = powers.Contains("pent") });
        Assert.Equal(Pics(digits), Drawn(bar, HealthDigits));
        Assert.Equal(Pics(face), Drawn(bar, Face));
    }

    /// <summary>The characters a QuakeText under the named parent shows, spaces left out.</summary>
    internal static string Shown(string parent) =>
        Glyphs(Resources.FindObjectsOfTypeAll<QuakeText>().Single(q => q.transform.parent?.name == parent));

    /// <summary>The characters a QuakeText's mesh spells (spaces and line breaks make no quad), read back from its glyph quads.</summary>
    internal static string Glyphs(QuakeText text)
    {
        var uv = text.GetComponentsInChildren<MeshFilter>()[0].sharedMesh.uv;
        return new string(Enumerable.Range(0, uv.Length / 4)
            .Select(i => (char)(Mathf.RoundToInt(uv[i * 4 + 1].x * 16) + 16 * Mathf.RoundToInt((1 - uv[i * 4 + 1].y) * 16))).ToArray());
    }

    [Fact]
    public void PickupsShowOnThePouchAndRuneMessagesInTheCentre()
    {
        using var rig = Arena();
        Touch(0);
        Assert.Equal("Yougottheshells", Shown("QuakeAmmoPouch"));
        Touch(7);
        Assert.Equal("Yougottherune!", Shown("QuakeCenterPrint"));
        var centre = Resources.FindObjectsOfTypeAll<QuakeText>().Single(q => q.transform.parent?.name == "QuakeCenterPrint").transform.parent;
        Assert.InRange(Vector3.Dot(centre.position - Body.Head.position, Body.Head.forward), 1f, 1.4f);
        Host.Run(3.1f);
        Assert.False(centre.gameObject.activeSelf);
        Assert.Equal("", Shown("QuakeAmmoPouch"));
    }

    [Fact]
    public void PickupSoundsPlayFromThePakAndAMissingSampleIsWarnedOnce()
    {
        using var rig = Arena();
        Touch(0, 0.06f);
        var src = Resources.FindObjectsOfTypeAll<AudioSource>().Single(a => a.clip?.name == "weapons/lock4.wav");
        Assert.Equal((256, 1, 11025), (src.clip.samples, src.clip.channels, src.clip.frequency));
        var data = new float[256];
        src.clip.GetData(data, 0);
        Assert.Equal(WavFile.Decode(QuakeData.Wav()).Samples, data);
        Assert.Equal(1000 * 0.0254f, src.maxDistance, 3);     // silent at Quake's 1000 units
        Assert.InRange((src.transform.position - Body.Head.position).magnitude, 0f, 1.7f);
        QuakeSfx.Play("misc/nothere.wav", Vector3.zero, 1f);
        QuakeSfx.Play("misc/nothere.wav", Vector3.zero, 1f);
        Assert.Single(rig.Log.Split('\n'), l => l.Contains("sound/misc/nothere.wav"));
    }
}
