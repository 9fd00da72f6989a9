/*
 * The multiplayer API (QuakeMultiplayer) through the plug-in: deathmatch started and stopped from outside,
 * the queries and events a multiplayer mod reads, the remote actions it hands in, and its helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FistVR;
using QuakeLoader.Example;
using QuakeLoader.Quake;
using QuakeLoader.Unity;
using UnityEngine;
using Xunit;

namespace QuakeLoader.Tests;

/// <summary>
/// xUnit makes a new instance for each test and disposes it afterwards, so the handlers added in
/// the constructor hear only that test's events and are taken off the static QuakeMultiplayer
/// events before the next test.
/// </summary>
public sealed class MultiplayerTests : IDisposable
{
    /// <summary>What the API's events told, in order.</summary>
    readonly List<string> _ev = new List<string>();
    /// <summary>
    /// The handlers are kept in fields because removing an event handler needs the same delegate
    /// instance that was added; a new lambda in Dispose would remove nothing.
    /// </summary>
    readonly Action _loaded;
    readonly Action<int, byte> _thing;
    readonly Action<int> _taken;
    readonly Action<GameObject> _released;

    /// <summary>
    /// Subscribing here, before Play runs, lets _ev catch the "loaded" event of the test's own
    /// first load.
    /// </summary>
    public MultiplayerTests()
    {
        // LoadedMap is read when the event is raised, so each entry records the map that was
        // current at that moment.
        QuakeMultiplayer.LevelLoaded += _loaded = () => _ev.Add("loaded " + QuakeMultiplayer.LoadedMap);
        QuakeMultiplayer.LocalThingAction += _thing = (i, a) => _ev.Add($"thing {i} {a}");
        QuakeMultiplayer.LocalItemTaken += _taken = i => _ev.Add($"taken {i}");
        QuakeMultiplayer.Released += _released = g => _ev.Add("released " + g.name);
    }

    public void Dispose()
    {
        QuakeMultiplayer.LevelLoaded -= _loaded;
        QuakeMultiplayer.LocalThingAction -= _thing;
        QuakeMultiplayer.LocalItemTaken -= _taken;
        QuakeMultiplayer.Released -= _released;
        QuakeMultiplayer.StopDeathmatch();      // a match left on would carry into the next test's loads
    }

    /// <summary>"dm1": a 1024x1024x256 room with a player start, two deathmatch spawns, a soldier, green armor, a
    /// health kept out of deathmatch (spawnflags 2048), a super shotgun, a door (*1, y 300..400), a trigger_once
    /// (*2) and an exit (*3, x 400..500).</summary>
    static QuakeMap Map() => new QuakeMap().Box(-512, -512, 0, 512, 512, 256)
        .Entity("classname", "info_player_start", "origin", "-384 0 24", "angle", "0")
        .Entity("classname", "info_player_deathmatch", "origin", "256 256 24", "angle", "180")
        .Entity("classname", "info_player_deathmatch", "origin", "256 -256 24", "angle", "90")
        .Entity("classname", "light", "origin", "0 0 200", "light", "300")
        .Entity("classname", "monster_army", "origin", "0 0 24")
        .Entity("classname", "item_armor1", "origin", "-256 -256 24")
        .Entity("classname", "item_health", "origin", "-256 256 24", "spawnflags", "2048")
        .Entity("classname", "weapon_supershotgun", "origin", "0 -256 24")
        .Brush("door1", 0, 300, 0, 16, 400, 128, "classname", "func_door", "angle", "-1")
        .Brush("trigger", -300, 100, 0, -200, 200, 64, "classname", "trigger_once")
        .Brush("trigger", 400, -100, 0, 500, 100, 64, "classname", "trigger_changelevel", "map", "dm1");

    /// <summary>Starts the plug-in with "dm1" and "e1m1", then a deathmatch on dm1 through the API, or dm1 loaded from the tablet.</summary>
    static Rig Play(bool dm = true, string config = null)
    {
        // The config must be set before Start, because the plug-in reads it when it starts, for
        // example MetersPerUnit = 0.05 in the queries test.
        var rig = new Rig();
        if (config != null) rig.Config(config);
        QuakeData.WriteGameDir(rig.DataFolder, new Dictionary<string, byte[]> { { "dm1", Map().ToBsp() }, { "e1m1", QuakeData.E1m1Map().ToBsp() } });
        rig.Start(data: false);
        if (!dm) return rig.Load("dm1");
        // The deathmatch runs on dm1 with an empty mod name and 0.03125 meters a unit; the tests
        // then expect this scale in CurrentScale and in the config file.
        QuakeMultiplayer.StartDeathmatch("dm1", "", 0.03125f);
        // Three seconds of frames let the level finish loading, so the tests can expect the level
        // and the "loaded dm1" event to be there on return.
        Host.Run(3f);
        return rig;
    }

    static QuakeWorld World(Rig rig) => rig.Plugin.GetComponent<WorldRunner>().World;
    /// <summary>
    /// Things without an entity (a null E) are skipped; the first match is taken, so each class
    /// should appear once in dm1.
    /// </summary>
    static QThing Thing(Rig rig, string cls) => World(rig).Things.First(t => t.E != null && t.E.ClassName == cls);
    /// <summary>
    /// This number is the one the API events carry and the one ApplyRemoteThing and
    /// ApplyRemoteItemTaken take, so tests can compare the two directly.
    /// </summary>
    static int Index(Rig rig, string cls) => World(rig).NumberOf(Thing(rig, cls));
    static GameObject Level => Resources.FindObjectsOfTypeAll<GameObject>().First(g => g.name == "QuakeLevel_dm1");
    /// <summary>Stands the player at a Quake point (feet) of the level.</summary>
    static void Go(float x, float y, float z = 0)
    {
        // Quake (x, y, z) becomes Unity (x, z, y) times the current scale, in the level's local
        // space; for example, Go(-256, -256) at 0.03125 stands the player at local (-8, 0, -8)
        // meters.
        GM.CurrentMovementManager.TeleportToPoint(Level.transform.TransformPoint(new Vector3(x, z, y) * QuakeMultiplayer.CurrentScale), true, Vector3.forward);
        // The 0.2 seconds of frames give the touches at the new spot time to happen before the
        // caller checks them.
        Host.Run(0.2f);
    }
    /// <summary>
    /// The test counts only active objects, so a taken item whose model is hidden counts 0 and a
    /// returned one counts 1.
    /// </summary>
    static int Shown(string name) => Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name == name && g.activeInHierarchy);

    /// <summary>
    /// The deathmatch leaves out monsters and things flagged 2048, keeps the other items, and puts
    /// the player at one of the two spawns. The check compares ground distance only.
    /// </summary>
    [Fact]
    public void StartDeathmatchBuildsTheMapWithItsDeathmatchSetAndSpawnsAndStopEndsIt()
    {
        using var rig = Play();
        var w = World(rig);
        Assert.True(QuakeMultiplayer.Deathmatch);
        Assert.True(w.Deathmatch);
        Assert.Equal(new[] { "loaded dm1" }, _ev);
        Assert.Equal(0.03125f, QuakeMultiplayer.CurrentScale);
        Assert.Contains("MetersPerUnit = 0.03125", File.ReadAllText(rig.ConfigFile));
        Assert.Equal(0, w.TotalMonsters);
        Assert.DoesNotContain(w.Things, t => t.E != null && t.E.ClassName == "item_health");
        Assert.Contains(w.Things, t => t.E != null && t.E.ClassName == "item_armor1");
        var spawns = QuakeMultiplayer.DeathmatchSpawns();
        Assert.Equal(2, spawns.Count);
        var feet = GM.CurrentPlayerRoot.position;
        Assert.Contains(spawns, s => new Vector2(s.Feet.x - feet.x, s.Feet.z - feet.z).magnitude < 0.01f);
        // The expected spawn feet are on the floor (z 0) plus 0.05 m, not at the origin's height
        // of 24. Its angle 90, Quake +y, comes out as Unity forward (+z).
        Assert.Contains(spawns, s => (s.Feet - Level.transform.TransformPoint(new Vector3(256, 0, -256) * 0.03125f + Vector3.up * 0.05f)).magnitude < 0.01f
                                     && (s.Forward - Vector3.forward).magnitude < 0.01f);
        // The second stop must do nothing: the log shows "Deathmatch over" only once. The level
        // stays loaded as dm1.
        QuakeMultiplayer.StopDeathmatch();
        QuakeMultiplayer.StopDeathmatch();
        Assert.False(QuakeMultiplayer.Deathmatch);
        Assert.False(w.Deathmatch);
        Assert.Single(Regex.Matches(rig.Log, "Deathmatch over"));
        Assert.Equal("dm1", QuakeMultiplayer.LoadedMap);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TakenItemsComeBackAfterTheirTimeOnlyInDeathmatch(bool dm)
    {
        using var rig = Play(dm, "[Monsters]\nEnabled = false\n");   // the soldier may not end the wait with a restart
        var armor = (QItem)Thing(rig, "item_armor1");
        Assert.Equal(1, Shown("Mdl_armor.mdl"));
        // The player steps onto the armor at -256 -256 to take it.
        Go(-256, -256);
        Assert.True(armor.Dead);
        Assert.Equal(0, Shown("Mdl_armor.mdl"));
        Assert.Equal(dm, _ev.Contains("taken " + Index(rig, "item_armor1")));
        // At 19.5 seconds, plus the 0.2 from Go, the armor is still gone. It returns within
        // roughly another 1.2 seconds in deathmatch only.
        Host.Run(19.5f);
        Assert.True(armor.Dead);
        // The player steps away first so a returning armor isn't taken again at once.
        Go(0, 0);
        Host.Run(1f);
        Assert.Equal(!dm, armor.Dead);
        Assert.Equal(dm ? 1 : 0, Shown("Mdl_armor.mdl"));
    }

    [Fact]
    public void RespawnedGivesBackTheDeathmatchLoadoutAndHealth()
    {
        using var rig = Play();
        var inv = World(rig).Inv;
        // The player takes 3000 damage, keeps only 3 shells and has an empty right hand, so every
        // part of the respawn loadout can be seen coming back.
        GameHost.Body.RegisterPlayerHit(3000f, false, 1);
        inv.Ammo[0] = 3;
        GameHost.Right.EndInteractionIfHeld(GameHost.Right.CurrentInteractable);
        QuakeMultiplayer.Respawned();
        Host.Run(1f);
        Assert.Equal(GameHost.Body.GetMaxHealthPlayerRaw(), GameHost.Body.Health);
        Assert.Equal(25, inv.Ammo[0]);
        Assert.Equal("I37Shorty(Clone)", GameHost.Right.CurrentInteractable.name);
        Assert.Contains("Deathmatch respawn: shotgun, axe, 25 shells.", rig.Log);
    }

    [Fact]
    public void QueriesTellTheMapsModAndScaleAndEventsTheLoadedLevel()
    {
        using var rig = Play(false, "[General]\nMetersPerUnit = 0.05\n");
        Assert.Equal(new[] { "dm1", "e1m1" }, QuakeMultiplayer.Maps().OrderBy(m => m));
        Assert.Equal("", QuakeMultiplayer.CurrentMod);
        Assert.Equal(0.05f, QuakeMultiplayer.CurrentScale);
        Assert.Equal(new[] { "loaded dm1" }, _ev);
        Assert.Equal("dm1", QuakeMultiplayer.LoadedMap);
        Assert.Equal("", QuakeMultiplayer.LoadedMod);
        // LevelSerial grows by one for each level loaded, so unloading and then loading e1m1 moves
        // it by exactly one.
        int serial = QuakeMultiplayer.LevelSerial;
        // Pressing the tablet's Unload clears LoadedMap to null.
        rig.Press("Unload", 0.1f);
        Assert.Null(QuakeMultiplayer.LoadedMap);
        rig.Load("e1m1");
        Assert.Equal(serial + 1, QuakeMultiplayer.LevelSerial);
        Assert.Equal("loaded e1m1", _ev.Last());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LocalTouchesAndHandPressesGoOutOnlyInDeathmatch(bool dm)
    {
        using var rig = Play(dm);
        var door = (QDoor)Thing(rig, "func_door");
        Go(-250, 150);                                  // into the trigger_once
        Go(-40, 350);                                   // into the door's trigger field: it opens
        Assert.NotEqual(MoverState.Bottom, door.State);
        // The hand is put at x -1, just west of the door's face (x 0..16), 64 units up and mid-way
        // along its y 300..400, so it touches the door.
        GameHost.Right.transform.position = Level.transform.TransformPoint(new Vector3(-1, 64, 350) * QuakeMultiplayer.CurrentScale);
        Host.Run(0.2f);                                 // a hand on the door
        var w = World(rig);
        // Walking in sends action 0 for the trigger_once and for the door's field. The hand on the
        // door sends action 1 for the door itself. Distinct folds the repeated touches.
        var sent = new[] { $"thing {Index(rig, "trigger_once")} 0", $"thing {w.NumberOf(door.Field)} 0", $"thing {w.NumberOf(door)} 1" };
        Assert.Equal(dm ? sent : new string[0], _ev.Where(e => e.StartsWith("thing")).Distinct());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RemoteActionsApplyOnlyInDeathmatchAndAreNotSentBack(bool dm)
    {
        using var rig = Play(dm);
        var door = (QDoor)Thing(rig, "func_door");
        // The remote touch on the door's field opens it, so its origin z rises above 0. A remote
        // take hides the armor, while the weapon stays.
        QuakeMultiplayer.ApplyRemoteThing(World(rig).NumberOf(door.Field), QuakeWorld.ActTouch);   // a peer walked up to it
        QuakeMultiplayer.ApplyRemoteThing(Index(rig, "trigger_once"), QuakeWorld.ActTouch);        // and through the trigger
        QuakeMultiplayer.ApplyRemoteItemTaken(Index(rig, "item_armor1"));
        QuakeMultiplayer.ApplyRemoteItemTaken(Index(rig, "weapon_supershotgun"));     // a weapon stays for everyone
        Host.Run(1f);
        Assert.False(Thing(rig, "weapon_supershotgun").Dead);
        Assert.Equal(dm, door.Origin.Z > 0);
        Assert.Equal(dm, Thing(rig, "item_armor1").Dead);
        Assert.Equal(dm, Thing(rig, "trigger_once").Dead);
        Assert.Equal(dm ? 0 : 1, Shown("Mdl_armor.mdl"));
        // Only "loaded" entries are allowed, so applied remote actions must not come back out as
        // local events.
        Assert.DoesNotContain(_ev, e => !e.StartsWith("loaded"));
    }

    [Fact]
    public void FloatingGunsAreLocalOnlyUntilGrabbedThenReleasedAndInDeathmatchBackInASecond()
    {
        using var rig = Play();
        // A gun counts as floating only while nobody holds it. SingleOrDefault fails if two such
        // guns are left at once.
        FVRFireArm Floating() => Resources.FindObjectsOfTypeAll<FVRFireArm>().SingleOrDefault(g => g.name == "BreakActionShorty(Clone)" && !g.IsHeld);
        var gun = Floating();
        Assert.True(QuakeMultiplayer.IsLocalOnly(gun.transform));
        // Grabbing the gun raises Released and ends its local-only state. The weapon thing counts
        // as taken, though no "taken" event goes out.
        GameHost.Left.RetrieveObject(gun);
        Host.Run(0.2f);
        Assert.Equal(new[] { "released BreakActionShorty(Clone)" }, _ev.Where(e => e.StartsWith("released")));
        Assert.False(QuakeMultiplayer.IsLocalOnly(gun.transform));
        Assert.True(Thing(rig, "weapon_supershotgun").Dead);
        Assert.DoesNotContain(_ev, e => e.StartsWith("taken"));        // a weapon without targets isn't reported
        // After 1.2 seconds the weapon is back, with a new floating gun that is local-only again.
        Host.Run(1.2f);
        Assert.False(Thing(rig, "weapon_supershotgun").Dead);
        var again = Floating();
        Assert.True(again != null && again != gun && QuakeMultiplayer.IsLocalOnly(again.transform));
    }

    [Fact]
    public void MessageCenterPrintAndSoundReachThePlayer()
    {
        using var rig = Play();
        QuakeMultiplayer.Message("Bob was fragged");
        QuakeMultiplayer.CenterPrint("Fight!");
        QuakeMultiplayer.Sound("misc/talk.wav", new Vector3(1, 2, 3));
        Host.Frame();
        // MonsterTests.Shown drops spaces, so the message is matched in its spaced-out form.
        Assert.Contains("Bobwasfragged", MonsterTests.Shown());
        Assert.Contains("Fight!", MonsterTests.Shown());
        var sound = Resources.FindObjectsOfTypeAll<AudioSource>().Single(a => a.name == "QuakeSfx misc/talk.wav");
        // The sound plays from exactly the world position given to Sound.
        Assert.Equal(new Vector3(1, 2, 3), sound.transform.position);
        Assert.True(sound.isPlaying);
        // After 3.1 seconds both texts are gone.
        Host.Run(3.1f);
        Assert.DoesNotContain("Bobwasfragged", MonsterTests.Shown());
        Assert.DoesNotContain("Fight!", MonsterTests.Shown());
    }

    [Fact]
    public void InDeathmatchExitsAndDyingLeaveTheLevelAsItIs()
    {
        using var rig = Play();
        int serial = QuakeMultiplayer.LevelSerial;
        // Quake x 450 is inside the exit trigger (x 400..500).
        Go(450, 0);
        Assert.Contains("Deathmatch: level exits do nothing", rig.Log);
        // A hit of 1e6 kills the player. Within 10 seconds the player is alive again on the same
        // level: LevelSerial doesn't change and "You died" is never logged.
        GameHost.Body.RegisterPlayerHit(1e6f, false, 1);
        Assert.True(GM.IsDead());
        Host.Run(10f);
        Assert.False(GM.IsDead());
        Assert.Equal(serial, QuakeMultiplayer.LevelSerial);
        Assert.DoesNotContain("You died", rig.Log);
    }

    [Fact]
    public void ATouchHeldGoesOutAtMostFourTimesASecond()
    {
        using var rig = Play();
        var field = ((QDoor)Thing(rig, "func_door")).Field;
        // The player stands in the door's field for 1.2 seconds (0.2 in Go and 1 more). At four
        // touches a second this allows 4 to 6 events, counting the first touch.
        Go(-40, 350);
        Host.Run(1f);
        Assert.InRange(_ev.Count(e => e == $"thing {World(rig).NumberOf(field)} 0"), 4, 6);
    }
}
