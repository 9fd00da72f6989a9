// The plug-in's tablet jobs as the host drives them: loading, map selection, the level buttons, the options
// (game, skill, scale, light, music, weapons) and the tablet itself, through the plug-in the host started.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FistVR;
using QuakeLoader.Example;
using QuakeLoader.Unity;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace QuakeLoader.Tests;

/// <summary>
/// Each case drives the plug-in as the host would: it presses tablet buttons by their label, then
/// reads back the log, the tablet text, the config file and the scene objects. The Rig, Host and
/// GameHost helpers provide the clicking and the frame stepping.
/// </summary>
public class PluginTests
{
    /// <summary>A rig whose first load builds at once (no scene switch), with more [General] lines.</summary>
    internal static Rig Quick(string general = "") => new Rig().Config("[General]\nFirstLoadScene = \n" + general);
    /// <summary>
    /// FindObjectsOfTypeAll also finds inactive objects. The result is null when no level of that
    /// map exists, and the cases rely on that to tell whether a build happened or a level was
    /// removed.
    /// </summary>
    internal static GameObject Level(string map) => Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == "QuakeLevel_" + map);
    internal static Vector3 Feet => GM.CurrentPlayerRoot.position;
    /// <summary>The player's feet in Quake units of the loaded level, as (Quake x, height, Quake y).</summary>
    static Vector3 QuakeSpot(string map, float mpu) => Level(map).transform.InverseTransformPoint(Feet) / mpu;
    /// <summary>
    /// The point is in the level's local frame, in metres, with y up. So Move(level, 3, 0, 2) puts
    /// the feet 3 m along local x and 2 m along local z, and QuakeSpot divides by the
    /// units-per-metre scale to turn this back into Quake units.
    /// </summary>
    internal static void Move(GameObject level, float x, float y, float z) =>
        GM.CurrentMovementManager.TeleportToPoint(level.transform.TransformPoint(new Vector3(x, y, z)), true, Vector3.forward);
    /// <summary>
    /// The message carries both vectors, so a failure shows how far off the position was.
    /// </summary>
    static void Near(Vector3 want, Vector3 got, float tol) => Assert.True((want - got).magnitude < tol, $"want {want}, got {got}");
    /// <summary>A pump shotgun with the tags the Shotgun pool takes, spawned from the Ithaca's prefab.</summary>
    internal static FVRObject Pump(string id) => IM.OD[id] = new FVRObject
    {
        ItemID = id, DisplayName = id, Category = FVRObject.ObjectCategory.Firearm, TagSet = FVRObject.OTagSet.Real,
        TagFirearmRoundPower = FVRObject.OTagFirearmRoundPower.Shotgun, TagFirearmAction = FVRObject.OTagFirearmAction.PumpAction,
        RoundType = FireArmRoundType.a12g_Shotgun, Prefab = IM.OD["I37Shorty"].Prefab,
    };

    /// <summary>
    /// An empty FirstLoadScene from Quick means the press builds the map at once, with no scene
    /// switch first.
    /// </summary>
    [Fact]
    public void LoadButtonBuildsTheMapAndPlacesThePlayerAtItsStart()
    {
        using var rig = Quick().Start();
        rig.Press("Load start");
        Assert.Contains("Built start \"Test Start\"", rig.Log);
        // At 0.0254 m a unit, the start spot should read as Quake x -128, y -128 at floor height,
        // within 3 units.
        Near(new Vector3(-128, 0, -128), QuakeSpot("start", 0.0254f), 3f);
    }

    [Fact]
    public void FirstLoadSwitchesTheSceneThenBuildsTheNewestRequest()
    {
        // A plain Rig keeps the default first-load scene, so the first Load switches scenes before
        // anything is built.
        using var rig = new Rig().Start();
        // A wait of only 0.05 s leaves the scene still loading when the next presses arrive.
        rig.Press("Load start", 0.05f);
        Assert.Contains("First load: switching to scene Grillhouse_2Story, then building start.", rig.Log);
        Assert.Null(Level("start"));
        // Next map changes the Load button to e1m1 while start is still pending. The newer request
        // replaces the older one, so start is never built.
        rig.Press("Next map", 0).Press("Load e1m1", 3f);
        Assert.Contains("Scene still loading; e1m1 will be built when it's ready.", rig.Log);
        Assert.Equal("Grillhouse_2Story", SceneManager.GetActiveScene().name);
        Assert.Contains("Built e1m1", rig.Log);
        Assert.DoesNotContain("Built start", rig.Log);
        // The scene is already active by now, so this load builds directly, and the first-load
        // message appears exactly once.
        rig.Press("Next map", 0).Press("Load start");
        Assert.NotNull(Level("start"));
        Assert.Single(rig.Log.Split('\n'), l => l.Contains("First load"));
    }

    [Fact]
    public void F9LoadsTheConfiguredMap()
    {
        using var rig = Quick("Map = e1m1\n").Start();
        Host.PressKey(KeyCode.F9);
        // One frame after F9 is enough for the build to be logged, and the map comes from the Map
        // config line.
        Host.Frame();
        Assert.Contains("Built e1m1", rig.Log);
    }

    [Fact]
    public void NextAndPrevMapStepThroughTheMapsBothWaysAndWrap()
    {
        // e1m2 reuses e1m1's bytes. b_batt0 is an item box model and never shows up in the cycle
        // below, which runs only start, e1m1 and e1m2.
        var maps = new Dictionary<string, byte[]> { { "start", QuakeData.StartMap().ToBsp() }, { "e1m1", QuakeData.E1m1Map().ToBsp() }, { "e1m2", QuakeData.E1m1Map().ToBsp() }, { "b_batt0", QuakeData.ItemBox("batt0", 24).ToBsp() } };
        using var rig = Quick().Start(maps: maps);
        // Trace from start: Next gives e1m1, Prev gives start, Prev wraps to e1m2, Next wraps to
        // start, and Prev gives e1m2 again.
        foreach (var (button, want) in new[] { ("Next map", "e1m1"), ("Prev map", "start"), ("Prev map", "e1m2"), ("Next map", "start"), ("Prev map", "e1m2") })
        {
            rig.Press(button, 0);
            Assert.Contains("Load " + want + " |", GameHost.TabletText());
        }
        // The current selection is saved to the config as the Map line.
        Assert.Contains("Map = e1m2", File.ReadAllText(rig.ConfigFile));
        rig.Press("Load e1m2");
        Assert.NotNull(Level("e1m2"));
    }

    [Fact]
    public void BackToStartAndFallingOutReturnThePlayerToTheStart()
    {
        using var rig = Quick().Start();
        rig.Press("Load start");
        var start = Feet;
        Move(Level("start"), 3f, 0f, 2f);
        // One frame lets the teleport take effect before the distance is checked.
        Host.Frame();
        Assert.True((Feet - start).magnitude > 3f);
        rig.Press("Back to start");
        Near(start, Feet, 0.1f);
        Move(Level("start"), 3f, 0f, 2f);
        Host.Frame();
        // Dropping the root 30 m below the level trips the fall-out check within 0.1 s, which
        // returns the player to the start.
        GM.CurrentPlayerRoot.position -= new Vector3(0, 30f, 0);
        Host.Run(0.1f);
        Assert.Contains("Player fell out of the map; returning to start.", rig.Log);
        Near(start, Feet, 0.1f);
    }

    [Fact]
    public void NewGameRestartsTheInventoryAndGunsWhileALoadKeepsThem()
    {
        using var rig = Quick().Start();
        // The AmmoPouch's player object is kept across loads, so a change to it survives as long
        // as the same inventory is kept.
        var player = rig.Plugin.GetComponent<AmmoPouch>().Player;
        rig.Press("Load start");
        var gun = GameHost.Right.CurrentInteractable;
        Assert.NotNull(gun);
        player.Ammo[0] = 7;
        // A second Load of the same map keeps both the edited ammo and the very same gun in the
        // hand.
        rig.Press("Load start");
        Assert.Equal(7, player.Ammo[0]);
        Assert.True(gun == GameHost.Right.CurrentInteractable);
        rig.Press("New game");
        Assert.Contains("New game.", rig.Log);
        Assert.Equal(25, player.Ammo[0]);
        // Unity's == reports a destroyed object as null, which shows that New game destroyed the
        // old shotgun and spawned a new one.
        Assert.True(gun == null, "the old game's shotgun is gone");
        Assert.NotNull(GameHost.Right.CurrentInteractable);
    }

    [Fact]
    public void UnloadRemovesTheLevelAndTheButtonsThatNeedOneDoNothing()
    {
        using var rig = Quick().Start();
        rig.Press("Load start");
        // The player is moved away first. That way a Back to start that still acted after the
        // unload would show up as a change in x or z.
        Move(Level("start"), 3f, 0f, 2f);
        rig.Press("Unload level");
        Assert.Null(Level("start"));
        Assert.Null(QuakeMultiplayer.LoadedMap);
        var at = Feet;
        rig.Press("Back to start");
        // Only x and z are compared, because height may still change as the player settles.
        Assert.Equal((at.x, at.z), (Feet.x, Feet.z));
    }

    [Fact]
    public void GameButtonCyclesThroughModFoldersBesideId1()
    {
        using var rig = Quick();
        var mod = Path.Combine(rig.DataFolder, "mymod");
        Directory.CreateDirectory(mod);
        File.WriteAllBytes(Path.Combine(mod, "pak0.pak"), QuakeData.Pak(new Dictionary<string, byte[]> { { "maps/modmap.bsp", QuakeData.E1m1Map().ToBsp() } }));
        // The nothing folder holds no pak. A single press from id1 still lands on mymod.
        Directory.CreateDirectory(Path.Combine(rig.DataFolder, "nothing"));
        rig.Start().Press("Game: id1", 0);
        Assert.Contains("] Game: mymod. Press Load to play.", rig.Log);
        Assert.Contains("Game: mymod |", GameHost.TabletText());
        Assert.Contains("Load start |", GameHost.TabletText());
        // The mod's own map loads by name, and LoadedMod records the folder it came from.
        rig.Load("modmap");
        Assert.NotNull(Level("modmap"));
        Assert.Equal("mymod", QuakeMultiplayer.LoadedMod);
        rig.Press("Game: mymod", 0);
        Assert.Contains("Game: id1 |", GameHost.TabletText());
        Assert.Contains("Load e1m1 |", GameHost.TabletText());
        // Going back to id1 stores an empty Mod line. Carriage returns are stripped so the match
        // works on any line ending.
        Assert.Contains("Mod = \n", File.ReadAllText(rig.ConfigFile).Replace("\r", ""));
    }

    [Theory]
    [InlineData(0, "Normal", "item_shells")]
    [InlineData(1, "Hard", "item_armor1")]
    [InlineData(3, "Easy", "item_health")]
    public void SkillButtonCyclesAndTheNextLoadLeavesOutThatSkillsEntities(int presses, string skill, string leftOut)
    {
        // The spawnflags 256, 512 and 1024 are Quake's not-in-easy, not-in-normal and not-in-hard
        // flags. Each skill therefore drops exactly one of the three items, which leaves two.
        var map = new QuakeMap().Box(-256, -256, 0, 256, 256, 192).Entity("classname", "info_player_start", "origin", "0 0 24")
            .Entity("classname", "item_health", "origin", "-64 64 8", "spawnflags", "256")
            .Entity("classname", "item_shells", "origin", "0 64 8", "spawnflags", "512")
            .Entity("classname", "item_armor1", "origin", "64 64 8", "spawnflags", "1024");
        using var rig = Quick().Start(maps: new Dictionary<string, byte[]> { { "start", map.ToBsp() } });
        // The cycle starts at Normal. One press gives Hard, and three presses give Easy.
        for (int i = 0; i < presses; i++) rig.Press("Skill:", 0);
        Assert.Contains("Skill: " + skill + " |", GameHost.TabletText());
        rig.Press("Load start");
        var items = rig.Plugin.GetComponent<WorldRunner>().World.Items.Select(it => it.E.ClassName).ToList();
        Assert.Equal(2, items.Count);
        Assert.DoesNotContain(leftOut, items);
    }

    [Theory]
    [InlineData("Scale 1/39.37", "Scale 1/44", 1 / 44f, 1.25f)]
    [InlineData("Light x1.25", "Light x1.5", 0.0254f, 1.5f)]
    public void ScaleAndLightRebuildTheLevelInPlace(string button, string label, float mpu, float light)
    {
        using var rig = Quick().Start();
        rig.Press("Load start");
        var old = Level("start");
        Move(old, 2f, 0f, 1f);
        Host.Frame();
        // The spot is read in Quake units at the old scale, so it can be compared after the
        // rebuild.
        var spot = QuakeSpot("start", 0.0254f);
        rig.Press(button);
        Assert.Contains(label + " |", GameHost.TabletText());
        // The old level object being destroyed while a new one exists shows that the level was
        // rebuilt, not just adjusted.
        Assert.True(old == null && Level("start") != null, "the level was rebuilt");
        var opts = rig.Plugin.GetComponent<WorldRunner>().BoxOptions;
        // Each button changes only its own option: with Scale the light stays at 1.25, and with
        // Light the scale stays at 0.0254.
        Assert.Equal((mpu, light), (opts.MetersPerUnit, opts.LightBoost));
        // The Quake-unit position is kept within 2.5 units across the rebuild, even when the metre
        // scale changes.
        Near(spot, QuakeSpot("start", mpu), 2.5f);
    }

    [Fact]
    public void MusicPlaysEachMapsCdTrackAndTheButtonPausesIt()
    {
        using var rig = Quick();
        var music = Path.Combine(rig.DataFolder, "id1", "music");
        Directory.CreateDirectory(music);
        File.WriteAllBytes(Path.Combine(music, "track04.wav"), QuakeData.Wav(22050));
        // start picks track04.wav and e1m1 picks track2.wav. Both the zero-padded and the unpadded
        // file names are therefore found.
        File.WriteAllBytes(Path.Combine(music, "track2.wav"), QuakeData.Wav(22050));
        rig.Start().Press("Load start");
        var src = rig.Plugin.GetComponents<AudioSource>().Single(s => s.clip != null && s.clip.name.StartsWith("track"));
        Assert.Equal("track04.wav", src.clip.name);
        Assert.True(src.isPlaying);
        // The label shows the current state, so pressing "Music: On" turns the music off and
        // writes Music = False.
        rig.Press("Music: On");
        Assert.False(src.isPlaying);
        Assert.Contains("Music = False", File.ReadAllText(rig.ConfigFile));
        rig.Press("Music: Off");
        Assert.True(src.isPlaying);
        rig.Load("e1m1");
        Assert.Equal("track2.wav", src.clip.name);
    }

    [Fact]
    public void RandomGunsDrawTheShotgunFromTheSlotsPool()
    {
        using var rig = Quick().Start();
        // PumpB is registered with the shotgun tags before the load, so the draw at load time can
        // name it.
        Pump("PumpB");
        // From Off, one press moves the setting to PerGame.
        rig.Press("Random guns Off", 0);
        Assert.Contains("Random guns PerGame |", GameHost.TabletText());
        rig.Press("Load start");
        Assert.Contains("Shotgun is PumpB (\"PumpB\"), using Shells (random).", rig.Log);
    }

    [Fact]
    public void PosedGunsOnlySwapsAGunWithoutPosesForAPosedOne()
    {
        using var rig = Quick();
        var poses = Path.Combine(rig.Dir.Path, "BepInEx", "config", "GlovesTan3Poses");
        Directory.CreateDirectory(poses);
        File.WriteAllText(Path.Combine(poses, "pump.json"),
            "{\"format\":\"gt3poses\",\"name\":\"p\",\"match\":{\"itemIds\":[\"PumpB\"]},\"poses\":[{\"slot\":\"grip\",\"joints\":[{\"p\":[0,1,0]}]}]}");
        // This file has an empty pose list for PumpC. Only PumpB is then counted in the posed
        // pool, which gives the count of 1 checked below.
        File.WriteAllText(Path.Combine(poses, "nojoints.json"), "{\"format\":\"gt3poses\",\"match\":{\"itemIds\":[\"PumpC\"]},\"poses\":[]}");
        rig.Start();
        Pump("PumpB"); Pump("PumpC");
        rig.Press("Posed guns only: OFF", 0).Press("Load start");
        Assert.Contains("Posed guns only: ON |", GameHost.TabletText());
        Assert.Contains("Shotgun pool (posed only): 1 (PumpB)", rig.Log);
        Assert.Contains("I37Shorty has no PoseKit poses; using posed PumpB for the Shotgun slot.", rig.Log);
        Assert.Contains("Shotgun is PumpB", rig.Log);
    }

    [Fact]
    public void TnhClassFillsTheSlotsFromTheCharactersGuns()
    {
        using var rig = Quick().Start();
        // The character's primary weapon override list holds PumpB, which the class option then
        // uses to fill the Shotgun slot.
        var ricky = new TNH_CharacterDef { DisplayName = "Ricky", Has_Weapon_Primary = true, Weapon_Primary = new TNH_CharacterDef.LoadoutEntry() };
        ricky.Weapon_Primary.ListOverride.Add(Pump("PumpB"));
        FistVR.Ugc.UgcManager.Items.Add(ricky);
        // The class button cycles from none to Ricky, and a second press returns it to none.
        rig.Press("TNH class: none", 0);
        Assert.Contains("TNH class: Ricky |", GameHost.TabletText());
        rig.Press("Load start");
        Assert.Contains("Shotgun is PumpB", rig.Log);
        rig.Press("TNH class: Ricky", 0);
        Assert.Contains("TNH class: none |", GameHost.TabletText());
    }

    [Fact]
    public void NoReloadingLetsTheHeldGunShootWithoutSpendingRoundsWhileQuakeAmmoLasts()
    {
        using var rig = Quick().Start();
        rig.Press("Load start");
        Assert.NotNull(GameHost.Right.CurrentInteractable);
        Assert.False(GameHost.Body.IsInfiniteAmmo);
        rig.Press("No reloading: OFF");
        Assert.Contains("No reloading: ON\n", GameHost.TabletText());
        Assert.True(GameHost.Body.IsInfiniteAmmo);
        // Emptying the Quake shells turns infinite ammo off within 0.1 s, even though the option
        // stays ON.
        rig.Plugin.GetComponent<AmmoPouch>().Player.Ammo[0] = 0;
        Host.Run(0.1f);
        Assert.False(GameHost.Body.IsInfiniteAmmo);
    }

    /// <summary>Points the left hand at the shown tablet label and pulls the trigger once; then lets the tablet relabel.</summary>
    static void PointAndPress(LionTablet tablet, string text)
    {
        // Only an active label is taken, so a hidden page or an inactive copy with the same text
        // cannot match.
        var label = Resources.FindObjectsOfTypeAll<TextMesh>().Single(t => t.text == text && t.gameObject.activeInHierarchy);
        var hand = GameHost.Left;
        // The hand sits 0.2 m in front of the label and faces the way the tablet faces, so it
        // points straight into the label.
        hand.transform.position = label.transform.position - tablet.transform.forward * 0.2f;
        hand.transform.rotation = tablet.transform.rotation;
        // The trigger is held for one frame and released. Host.Run then gives the tablet 0.3 s to
        // relabel.
        hand.Input.TriggerDown = true;
        Host.Frame();
        hand.Input.TriggerDown = false;
        Host.Run(0.3f);
    }

    [Fact]
    public void WristMenuSummonsTheTabletAndPointingWithTheTriggerPressesItsButtons()
    {
        using var rig = Quick().Start();
        Assert.True(GameHost.Wrist("Spawn tablet"));
        Host.Frame();
        var tablet = Resources.FindObjectsOfTypeAll<LionTablet>().Single();
        var head = GameHost.Body.Head;
        // The tablet appears between 0.4 and 0.55 m from the head.
        Assert.InRange(Vector3.Distance(tablet.transform.position, head.position), 0.4f, 0.55f);
        PointAndPress(tablet, "Next map");
        Assert.Contains("Load e1m1 |", GameHost.TabletText());
        Assert.Contains(Resources.FindObjectsOfTypeAll<TextMesh>(), t => t.text == "Load e1m1");
        Assert.True(GameHost.Wrist("Hide tablet"));
        Assert.False(tablet.gameObject.activeSelf);
    }

    [Fact]
    public void ATabletSectionOfMoreThanFourteenButtonsIsPagedAndItsPagerIsPressedNotTheGridBehindIt()
    {
        using var rig = Quick().Start();
        var sec = LionLoader.CreateSection("Other mod");
        var pressed = new List<int>();
        // Copying i into n gives each click handler its own index. Otherwise all of them would
        // share the final value of the loop counter.
        for (int i = 0; i < 15; i++) { int n = i; sec.Buttons.Add(new LionButton("Item " + i, (s, e) => pressed.Add(n))); }
        Assert.True(GameHost.Wrist("Spawn tablet"));
        Host.Frame();
        var tablet = Resources.FindObjectsOfTypeAll<LionTablet>().Single();
        PointAndPress(tablet, "Other mod");
        PointAndPress(tablet, "Next >");
        // Pressing the pager must not also click the grid button behind it, so nothing is recorded
        // yet.
        Assert.Empty(pressed);
        Assert.Contains(Resources.FindObjectsOfTypeAll<TextMesh>(), t => t.text == "2 / 2" && t.gameObject.activeInHierarchy);
        PointAndPress(tablet, "Item 12");
        // After paging to 2 / 2, the press reaches Item 12 and no other button.
        Assert.Equal(new[] { 12 }, pressed);
    }

    [Fact]
    public void AMissingMapIsReportedAndAnUnknownMapNameSelectsTheFirstMap()
    {
        using var rig = Quick("Map = nomap\n").Start();
        // The label still shows the unknown name, and the log names the path that was looked for.
        rig.Press("Load nomap");
        Assert.Contains("Map not found: maps/nomap.bsp", rig.Log);
        Assert.Null(Level("nomap"));
        // An unknown name counts as the first map, start, so Next moves to e1m1.
        rig.Press("Next map", 0);
        Assert.Contains("Load e1m1 |", GameHost.TabletText());
    }

    [Fact]
    public void AMapThatFailsToBuildIsReportedAndLeavesNoLevel()
    {
        var bad = new byte[200];
        // A BSP file begins with its version number, little-endian. A first byte of 30 makes the
        // version 30 rather than Quake's 29.
        bad[0] = 30;
        using var rig = Quick().Start(maps: new Dictionary<string, byte[]> { { "start", QuakeData.StartMap().ToBsp() }, { "bad", bad } });
        rig.Press("Load start").Press("Next map", 0).Press("Load bad");
        Assert.Contains("Failed to load bad: System.IO.InvalidDataException: BSP version 30, expected 29", rig.Log);
        Assert.Null(QuakeMultiplayer.LoadedMap);
        // Even the start level built earlier is gone after the failed load, so no QuakeLevel_
        // object is left.
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name.StartsWith("QuakeLevel_"));
    }
}
