/*
 * The level rules (doors, secret doors, plats, buttons, trains, triggers, keys, counters, relays) on small maps
 * through QuakeWorld.Create and Tick, fed the player's box the way WorldRunner.FeedPlayer does; then the same
 * rules through the plug-in. A "probe" is a trigger_relay whose message "NAME fired" shows each time it is used.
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

/// <summary>
/// Each test builds a tiny map with QuakeMap, turns it into a BSP and back, and drives the
/// resulting QuakeWorld in fixed 0.02 s ticks. Everything the world reports through its callbacks
/// (messages, notices, sounds, damage) lands in instance fields, which xUnit recreates for every
/// test. The player exists only while PlayerPresent is true, so Stand keeps the player in place
/// across ticks and Step marks a single touch. The plug-in tests instead start a Rig, move the real
/// player with TeleportToPoint and let Host.Run advance time, converting Quake points with Q.
/// </summary>
public class RulesTests
{
    /// <summary>
    /// Filled only by the callbacks World installs; Fired counts matching lines in _said, and "You
    /// got" notices arrive in _told, not _said.
    /// </summary>
    readonly List<string> _said = new(), _told = new(), _sounds = new();
    /// <summary>
    /// Running total of every Hurt call, so a test checks the whole damage taken, not the number of
    /// hits.
    /// </summary>
    float _hurt;

    /// <summary>
    /// The map goes through ToBsp and BspFile.Load, and the entities come from the BSP's own entity
    /// text, so the world is built exactly as it would be from a file on disk.
    /// </summary>
    QuakeWorld World(QuakeMap m)
    {
        var bsp = BspFile.Load(m.ToBsp());
        var w = QuakeWorld.Create(bsp, EntityParser.Parse(bsp.EntityText));
        // The callbacks are attached after Create and before any Tick, so everything reported
        // during the test's ticks is recorded.
        w.Message = _said.Add; w.Notify = _told.Add; w.Sound = (s, p) => _sounds.Add(s); w.Hurt = d => _hurt += d;
        return w;
    }

    /// <summary>
    /// A 1024 by 1024 room, 256 high, with its floor at z 0; every test map starts from it.
    /// </summary>
    static QuakeMap Room() => new QuakeMap().Box(-512, -512, 0, 512, 512, 256);
    static QuakeMap Probe(QuakeMap m, string name) => m.Entity("classname", "trigger_relay", "targetname", name, "message", name + " fired");
    /// <summary>
    /// First throws when the world has no thing of that type, which makes a missing entity fail the
    /// test at once.
    /// </summary>
    static T One<T>(QuakeWorld w) => w.Things.OfType<T>().First();
    int Fired(string name) => _said.Count(s => s == name + " fired");
    /// <summary>A 64-unit brush trigger at x, y (corner) on the floor.</summary>
    static QuakeMap Trigger(QuakeMap m, float x, float y, params string[] kv) => m.Brush("trigger", x, y, 0, x + 64, y + 64, 64, kv);

    /// <summary>The player's box as FeedPlayer makes it: 32 across, feet at z, up to 75 above.</summary>
    static void Stand(QuakeWorld w, float x, float y, float z = 0)
    {
        w.PlayerPresent = true; w.PlayerFeetZ = z;
        // Example: Stand(w, 64, -40) gives x 48..80, y -56..-24 and z 0..75.
        w.Player = new Box(new Vec3(x - 16, y - 16, z), new Vec3(x + 16, y + 16, z + 75));
    }
    /// <summary>In for one tick, then out.</summary>
    static void Step(QuakeWorld w, float x, float y) { Stand(w, x, y); w.Tick(0.02f); w.PlayerPresent = false; }
    /// <summary>
    /// 0.8 s gives 40 ticks and 2.5 s gives 125; rounding keeps float error from losing a tick.
    /// </summary>
    static void Run(QuakeWorld w, float seconds) { for (int i = (int)Math.Round(seconds / 0.02); i > 0; i--) w.Tick(0.02f); }
    /// <summary>
    /// The tolerance applies to the sum of all three axis errors, not to each axis separately.
    /// </summary>
    static void At(float x, float y, float z, Vec3 v) =>
        Assert.True(Math.Abs(v.X - x) + Math.Abs(v.Y - y) + Math.Abs(v.Z - z) < 0.01f, $"at {v}, expected {x} {y} {z}");

    // ---- doors ----------------------------------------------------------------------------------

    [Fact]
    public void LinkedDoorHalvesOpenTogetherFromOneFieldAndCloseAfterTheirWait()
    {
        // The two halves meet at x 64 and open in opposite directions (angle 180 towards -x, angle
        // 0 towards +x).
        var w = World(Room().Brush("door", 0, 0, 0, 64, 8, 128, "classname", "func_door", "angle", "180")
                             .Brush("door", 64, 0, 0, 128, 8, 128, "classname", "func_door", "angle", "0"));
        // The movers follow brush order, so d[0] is the half that opens towards -x.
        var d = w.Movers.Cast<QDoor>().ToArray();
        Assert.Single(w.Things.OfType<QDoorField>());
        // The player's box (y -56..-24) does not touch the doors at y 0..8; only the shared field
        // around them can open both.
        Stand(w, 64, -40); Run(w, 0.8f);
        // Each half travels 56, which is 8 less than its 64-unit width.
        At(-56, 0, 0, d[0].Origin); At(56, 0, 0, d[1].Origin);
        // After the player leaves, 3.8 s covers both the wait and the closing move.
        w.PlayerPresent = false; Run(w, 3.8f);
        Assert.All(d, x => { Assert.Equal(MoverState.Bottom, x.State); At(0, 0, 0, x.Origin); });
    }

    [Fact]
    public void LinkedHalvesShareTheHealthOfEitherHalfSoOneShotOpensBoth()
    {
        var w = World(Room().Brush("door", 0, 0, 0, 64, 8, 128, "classname", "func_door", "angle", "180")
                             .Brush("door", 64, 0, 0, 128, 8, 128, "classname", "func_door", "angle", "0", "health", "5"));
        var d = w.Movers.Cast<QDoor>().ToArray();
        // With health on either half, no touch field is built at all.
        Assert.Empty(w.Things.OfType<QDoorField>());
        // The shot hits d[0], the half without health of its own, yet both halves open because
        // they share it.
        w.Shoot(d[0]); Run(w, 1f);
        Assert.All(d, x => Assert.Equal(MoverState.Top, x.State));
    }

    [Theory]
    [InlineData(16, "item_key1", 0, "silver key")]
    [InlineData(8, "item_key2", 2, "gold keycard")]
    public void KeyDoorNeedsItsKeySaysSoThenUsesTheKeyUpAndStaysOpen(int flags, string key, int worldType, string name)
    {
        // The world type picks the key's name: type 0 names the silver key (flag 16), type 2 the
        // gold keycard (flag 8). Angle -1 moves the door straight up.
        var w = World(Room().Entity("classname", "worldspawn", "worldtype", worldType.ToString())
            .Entity("classname", key, "origin", "-200 0 24")
            .Brush("door", 0, -64, 0, 16, 64, 128, "classname", "func_door", "angle", "-1", "spawnflags", flags.ToString()));
        // If the key is never picked up, picked stays null and the Dead check below throws.
        QKey picked = null; w.KeyPicked = k => picked = k;
        var door = One<QDoor>(w);
        // The box x -32..0 touches the door's face at x 0.
        Stand(w, -16, 0); Run(w, 0.1f);
        Assert.Contains("You need the " + name, _said);
        Assert.Equal(MoverState.Bottom, door.State);
        Stand(w, -200, 0); Run(w, 0.1f);
        Assert.Equal("You got the " + name, _told.Single());
        Assert.True(picked.Dead);
        Assert.NotEqual(0, w.Keys);
        Stand(w, -16, 0); Run(w, 4f);                   // past the 2 s cooldown of the first touch
        Assert.Equal(0, w.Keys);
        w.PlayerPresent = false; Run(w, 6f);
        Assert.Equal(MoverState.Top, door.State);       // a key door never closes
    }

    [Fact]
    public void ToggleDoorStaysOpenUntilItIsUsedAgain()
    {
        // The trigger covers x -200..-136 and y -32..32; spawnflags 32 makes the door a toggle.
        var w = World(Trigger(Room(), -200, -32, "classname", "trigger_multiple", "target", "tog")
            .Brush("door", 0, -64, 0, 16, 64, 128, "classname", "func_door", "angle", "-1", "spawnflags", "32", "targetname", "tog"));
        var door = One<QDoor>(w);
        // One touch opens the door, and it is still at the top 5 s later.
        Step(w, -168, 0); Run(w, 5f);
        Assert.Equal(MoverState.Top, door.State);
        // The second use sends it back down.
        Step(w, -168, 0); Run(w, 2f);
        Assert.Equal(MoverState.Bottom, door.State);
    }

    [Fact]
    public void DoorClosingOnThePlayerGoesBackUp()
    {
        var w = World(Trigger(Room(), -200, -32, "classname", "trigger_once", "target", "d")
            .Brush("door", 0, -64, 0, 16, 64, 128, "classname", "func_door", "angle", "-1", "targetname", "d", "wait", "1"));
        var door = One<QDoor>(w);
        // The wait of 1 sets the timing given in the next comment.
        Step(w, -168, 0); Run(w, 2.5f);                 // open at 1.2 s, closing from 2.2 s
        Stand(w, 8, 0); Run(w, 0.3f);                   // in the doorway as it comes down
        // Up means the closing move was turned back because the player was in the doorway.
        Assert.Equal(MoverState.Up, door.State);
        w.PlayerPresent = false; Run(w, 4f);
        Assert.Equal(MoverState.Bottom, door.State);
    }

    [Fact]
    public void SecretDoorSlidesSidewaysThenBackAndReturnsAfterItsWait()
    {
        // The door is 16 deep in x and 64 wide in y.
        var w = World(Room().Brush("s", 0, -32, 0, 16, 32, 64, "classname", "func_door_secret", "angle", "0", "wait", "2"));
        var s = One<QSecretDoor>(w);
        w.Shoot(s); Run(w, 3f);
        // It moved out by its 16-unit depth along angle 0, then 64 to the side in -y.
        At(16, -64, 0, s.Origin);
        // It cannot be shot while it is away; after the 2 s wait and the return, it can be shot
        // again.
        Assert.False(s.Shootable);
        Run(w, 5f);
        At(0, 0, 0, s.Origin);
        Assert.True(s.Shootable);
    }

    // ---- plats, buttons, trains --------------------------------------------------------------

    [Fact]
    public void PlatRisesUnderItsRiderWaitsAtTheTopAndTurnsBackRatherThanCrush()
    {
        // The brush spans z 120..128, and a height of 120 makes the plat start low with its top at
        // 8.
        var w = World(Room().Brush("plat", 0, 0, 120, 128, 128, 128, "classname", "func_plat", "height", "120"));
        var p = One<QPlat>(w);
        Assert.Equal(8f, p.Abs.Max.Z);
        // Sixty ticks, or 1.2 s, with the player put back on the plat's current top each tick.
        for (int i = 0; i < 60; i++) { Stand(w, 64, 64, p.Abs.Max.Z); w.Tick(0.02f); }   // carried as WorldRunner does
        Assert.Equal(128f, p.Abs.Max.Z);
        Assert.Equal(MoverState.Top, p.State);
        // This box (x -8..24, head at 75) lies under the plat's x 0..128 edge, so the plat's
        // descent meets the player's head.
        Stand(w, 8, 64); Run(w, 4f);                     // under its edge, outside its inner trigger
        // A single point of damage in 4 s: the plat turns back after it touches the player instead
        // of pressing down again.
        Assert.Equal(1f, _hurt);
        Assert.True(p.Abs.Min.Z > 70f, "crushed to " + p.Abs.Min.Z);
        w.PlayerPresent = false; Run(w, 5f);
        Assert.Equal(MoverState.Bottom, p.State);
        Assert.Equal(8f, p.Abs.Max.Z);
    }

    [Fact]
    public void NamedPlatWaitsHighUntilUsedThenRisesWhenSteppedOn()
    {
        // A named plat starts at its top and ignores a rider until something uses it.
        var w = World(Trigger(Room(), -200, -32, "classname", "trigger_once", "target", "lift")
            .Brush("plat", 0, 0, 120, 128, 128, 128, "classname", "func_plat", "height", "120", "targetname", "lift"));
        var p = One<QPlat>(w);
        // Standing at z 8 under the raised plat does nothing in 2 s.
        Stand(w, 64, 64, 8); Run(w, 2f);
        Assert.Equal(128f, p.Abs.Max.Z);
        // Once used, it lowers to 8 within 1.5 s; after that, stepping on it starts it rising.
        Step(w, -168, 0); Run(w, 1.5f);
        Assert.Equal(8f, p.Abs.Max.Z);
        Stand(w, 64, 64, 8); Run(w, 0.1f);
        Assert.Equal(MoverState.Up, p.State);
    }

    [Theory]
    [InlineData("1", false)]
    [InlineData("-1", true)]
    public void ButtonPushedByTouchFiresItsTargetsAndComesBackAfterItsWait(string wait, bool stays)
    {
        // The button spans x -8..0, y -16..16, z 32..64, and angle 180 pushes it towards -x; the
        // player at 16 0 (x 0..32) touches its face.
        var w = World(Probe(Room(), "b").Brush("+0b", -8, -16, 32, 0, 16, 64, "classname", "func_button", "angle", "180", "target", "b", "wait", wait));
        var b = One<QButton>(w);
        Stand(w, 16, 0); Run(w, 0.3f);
        Assert.True(b.Pressed);
        Assert.Equal(1, Fired("b"));
        // Pressed, it has moved 4 of its 8-unit depth.
        At(-4, 0, 0, b.Origin);
        w.PlayerPresent = false; Run(w, 2f);
        // A wait of 1 brings it back within 2 s; a wait of -1 leaves it pressed.
        Assert.Equal(stays, b.Pressed);
        At(stays ? -4 : 0, 0, 0, b.Origin);
    }

    [Fact]
    public void TrainFollowsItsCornersPausingForTheirWaitAndANamedOneStartsWhenUsed()
    {
        // The first train loops a1 → a2 (waiting 1 s at a2); the second is named "go", so it waits
        // for the trigger, and its path stops at b2 because of wait -1.
        var w = World(Trigger(Room(), -200, -32, "classname", "trigger_once", "target", "go")
            .Entity("classname", "path_corner", "targetname", "a1", "origin", "0 0 100", "target", "a2")
            .Entity("classname", "path_corner", "targetname", "a2", "origin", "200 0 100", "target", "a1", "wait", "1")
            .Entity("classname", "path_corner", "targetname", "b1", "origin", "0 200 100", "target", "b2")
            .Entity("classname", "path_corner", "targetname", "b2", "origin", "100 200 100", "target", "b1", "wait", "-1")
            .Brush("t", 300, 300, 0, 332, 332, 16, "classname", "func_train", "target", "a1")
            .Brush("t", 300, 300, 0, 332, 332, 16, "classname", "func_train", "target", "b1", "targetname", "go"));
        // Both trains are placed by their lower corner (Abs.Min), and before any use they move to
        // their first corner.
        var t = w.Movers.Cast<QTrain>().ToArray();
        Run(w, 2.5f);
        // t[0] has travelled the 200 units to a2.
        At(200, 0, 100, t[0].Abs.Min);
        // The named t[1] stays at b1 until it is used.
        At(0, 200, 100, t[1].Abs.Min);
        Run(w, 0.5f);
        At(200, 0, 100, t[0].Abs.Min);                  // a2's wait
        // The trigger use starts t[1]; 1.2 s later t[0] is 100 to 120 units from a1 on its return.
        Step(w, -168, 0); Run(w, 1.2f);
        Assert.InRange(t[0].Abs.Min.X, 80f, 100f);      // on its way back to a1
        Run(w, 3f);
        At(100, 200, 100, t[1].Abs.Min);                // b2's wait -1 stops it for good
    }

    // ---- triggers -----------------------------------------------------------------------------

    [Fact]
    public void TeleporterSendsThePlayerToItsDestinationFacingItsAngle()
    {
        // The trigger covers 0..64 in x and y; the destination is at 300 200 40, facing 90.
        var w = World(Trigger(Room(), 0, 0, "classname", "trigger_teleport", "target", "dest")
            .Entity("classname", "info_teleport_destination", "targetname", "dest", "origin", "300 200 40", "angle", "90"));
        var got = new List<(Vec3 feet, float yaw)>(); w.Teleport = (f, y) => got.Add((f, y));
        // Telefrag receives the destination point raised by 27 (40 + 27 = 67).
        var frag = new List<Vec3>(); w.Telefrag = frag.Add;
        Stand(w, 32, 32); w.Tick(0.02f);
        At(300, 200, 43, got.Single().feet);            // 27 above the destination, less 24 to the feet
        Assert.Equal(90f, got[0].yaw);
        At(300, 200, 67, frag.Single());
        // Only the prefix of the teleport sound name is checked.
        Assert.Contains(_sounds, s => s.StartsWith("misc/r_tele"));
    }

    [Fact]
    public void NamedTeleporterWorksOnlyJustAfterItIsUsed()
    {
        // The teleporter is named "tp", and the trigger_multiple at x -200 uses it.
        var w = World(Trigger(Trigger(Room(), 0, 0, "classname", "trigger_teleport", "target", "dest", "targetname", "tp"),
                -200, -32, "classname", "trigger_multiple", "target", "tp")
            .Entity("classname", "info_teleport_destination", "targetname", "dest", "origin", "300 200 40"));
        int n = 0; w.Teleport = (f, y) => n++;
        // Half a second inside the named teleporter without a use sends nothing.
        Stand(w, 32, 32); Run(w, 0.5f);
        Assert.Equal(0, n);
        // Step uses the teleporter; the very next tick inside it teleports once.
        Step(w, -168, 0); Stand(w, 32, 32); w.Tick(0.02f);
        Assert.Equal(1, n);
    }

    [Theory]
    [InlineData(0, false, false)]
    [InlineData(1, false, true)]
    [InlineData(1, true, false)]
    public void ChangelevelExitsOnceToItsMapSkippingTheIntermissionForFlag1OutsideDeathmatch(int flags, bool dm, bool noInter)
    {
        // The changelevel's target is the probe "x", so both the map change and the use of its
        // target are counted.
        var w = World(Trigger(Probe(Room(), "x"), 0, 0, "classname", "trigger_changelevel", "map", "e1m2", "target", "x", "spawnflags", flags.ToString()));
        w.Deathmatch = dm;
        var maps = new List<string>(); w.ChangeLevel = maps.Add;
        // The player stays inside for a full second, yet ChangeLevel is called only once.
        Stand(w, 32, 32); Run(w, 1f);
        Assert.Equal("e1m2", maps.Single());
        // NoIntermission is true only with flag 1 and outside deathmatch.
        Assert.Equal(noInter, w.NoIntermission);
        Assert.Equal(1, Fired("x"));
    }

    [Fact]
    public void SecretsAreCountedAtLoadAndEachIsFoundOnce()
    {
        // The second secret trigger (x 200..264) has its own message; the first falls back to the
        // standard text.
        var w = World(Trigger(Trigger(Room(), 0, 0, "classname", "trigger_secret"), 200, 0, "classname", "trigger_secret", "message", "A hidden room!"));
        Assert.Equal(2, w.SecretsTotal);
        Stand(w, 32, 32); Run(w, 1f);
        Assert.Equal(1, w.SecretsFound);
        // The whole list is compared, so the first find says nothing else.
        Assert.Equal(new[] { "You found a secret area!" }, _said);
        Assert.Contains("misc/secret.wav", _sounds);
        Stand(w, 232, 32); Run(w, 0.1f);
        Assert.Equal(2, w.SecretsFound);
        Assert.Equal("A hidden room!", _said.Last());
    }

    [Theory]
    [InlineData("0", 0, 2, "Only 1 more to go...|Sequence completed!|done fired")]
    [InlineData("5", 0, 2, "There are more to go...|Only 3 more to go...")]
    [InlineData("2", 1, 3, "done fired")]
    public void CounterCountsDownAloudThenFiresItsTargetsOnce(string count, int flags, int uses, string said)
    {
        // Each use counts down by one. A count of "0" behaves like 2, so two uses complete it.
        // With 5, two uses leave 3, and only the second use names the number. Flag 1 silences the
        // countdown, and a third use after completion does not fire "done" again.
        var w = World(Trigger(Probe(Room(), "done"), 0, 0, "classname", "trigger_multiple", "target", "c")
            .Entity("classname", "trigger_counter", "targetname", "c", "target", "done", "count", count, "spawnflags", flags.ToString()));
        // Each use is a single touch followed by 0.5 s of ticks.
        for (int i = 0; i < uses; i++) { Step(w, 32, 32); Run(w, 0.5f); }
        Assert.Equal(said, string.Join("|", _said));
    }

    [Fact]
    public void RelayPassesAUseOnAfterItsDelay()
    {
        // The relay "r" passes the use to "p" 1 s after it is used.
        var w = World(Trigger(Probe(Room(), "p"), 0, 0, "classname", "trigger_once", "target", "r")
            .Entity("classname", "trigger_relay", "targetname", "r", "target", "p", "delay", "1"));
        // At 0.8 s the delayed use has not yet arrived.
        Step(w, 32, 32); Run(w, 0.8f);
        Assert.Equal(0, Fired("p"));
        // By 1.2 s it has fired, exactly once.
        Run(w, 0.4f);
        Assert.Equal(1, Fired("p"));
    }

    [Theory]
    [InlineData("trigger_multiple", 3)]
    [InlineData("trigger_once", 1)]
    public void TouchTriggerReArmsAfterItsWaitOrFiresOnlyOnce(string cls, int fires)
    {
        // With a wait of 1, standing inside for 2.5 s fires a trigger_multiple at 0, 1 and 2 s,
        // three times in all.
        var w = World(Trigger(Probe(Room(), "p"), 0, 0, "classname", cls, "target", "p", "wait", "1"));
        Stand(w, 32, 32); Run(w, 2.5f);
        Assert.Equal(fires, Fired("p"));
        // Triggers[0] is the touch trigger; only trigger_once ends up Dead.
        Assert.Equal(fires == 1, w.Triggers[0].Dead);
    }

    [Fact]
    public void ShootableTriggerIgnoresTouchButFiresWhenAHandHitsIt()
    {
        // Health 1 makes the trigger shootable, so the player's touch is ignored.
        var w = World(Trigger(Probe(Room(), "p"), 0, 0, "classname", "trigger_once", "target", "p", "health", "1"));
        Stand(w, 32, 32); Run(w, 0.5f);
        Assert.Equal(0, Fired("p"));
        // A hand point inside the trigger's volume (z 40 within 0..64) counts as a hit on the next
        // tick.
        w.Hands.Add(new Vec3(32, 32, 40)); w.Tick(0.02f);
        Assert.Equal(1, Fired("p"));
    }

    [Theory]
    [InlineData(false, 30f)]
    [InlineData(true, 0f)]
    public void HurtTriggerHurtsItsDamageOnceASecondButNotThroughThePentagram(bool pent, float hurt)
    {
        // dmg 10 for 2.5 s hurts at 0, 1 and 2 s, which makes 30.
        var w = World(Trigger(Room(), 0, 0, "classname", "trigger_hurt", "dmg", "10"));
        // A pentagram time of 100 lies past every tick of this test, so no damage gets through.
        if (pent) w.Inv.PentUntil = 100;
        Stand(w, 32, 32); Run(w, 2.5f);
        Assert.Equal(hurt, _hurt);
    }

    [Theory]
    [InlineData("90", 0, 0, 500, 0, 5)]
    [InlineData("-1", 1, 0, 0, 500, 1)]
    public void PushTriggerPushesAlongItsAngleAtTenTimesItsSpeed(string angle, int flags, float x, float y, float z, int pushes)
    {
        // A speed of 50 becomes a push of 500. Angle 90 is +y and angle -1 is straight up.
        var w = World(Trigger(Room(), 0, 0, "classname", "trigger_push", "angle", angle, "speed", "50", "spawnflags", flags.ToString()));
        var got = new List<Vec3>(); w.Push = got.Add;
        // 0.1 s is 5 ticks: without flag 1 there is a push every tick.
        Stand(w, 32, 32); Run(w, 0.1f);
        At(x, y, z, got[0]);
        Assert.Equal(pushes, got.Count);                // flag 1 pushes once
    }

    // ---- through the plug-in ------------------------------------------------------------------

    /// <summary>A Quake point of the "start" map in the world, from the player's feet at its start (-128 -128 0).</summary>
    static Vector3 Q(Vector3 start, float x, float y, float z) => start + new Vector3(x + 128, z, y + 128) * 0.0254f;

    [Fact]
    public void PluginRunsTheIntermissionAtALevelExitThenLoadsTheNextMap()
    {
        // Runs on the host's own "start" map rather than a map built here.
        using var rig = new Rig().Start();
        rig.Load("start");
        var start = GM.CurrentPlayerRoot.position;
        // -208 208 is where this map's level exit lies, in Quake units from the start.
        GM.CurrentMovementManager.TeleportToPoint(Q(start, -208, 208, 0), true, Vector3.forward);
        Host.Run(0.5f);
        Assert.Contains("Exit to e1m1", rig.Log);
        var screen = Resources.FindObjectsOfTypeAll<MeshRenderer>().Single(r => r.name == "QuakeIntermission");
        var head = GameHost.Body.Head;
        // The intermission screen hangs 1.5 to 1.7 m in front of the head.
        Assert.InRange(Vector3.Dot(screen.transform.position - head.position, head.forward), 1.5f, 1.7f);
        Host.Run(2f);
        // The next map does not load during the intermission until a key is pressed.
        Assert.DoesNotContain("Built e1m1", rig.Log);
        Host.PressKey(KeyCode.Space);
        Host.Run(1f);
        // Unity's == reports a destroyed object as null.
        Assert.True(screen == null);
        Assert.Contains("Built e1m1", rig.Log);
    }

    [Fact]
    public void PluginPlayerPressesTheButtonByHandAndTheDoorOpensInTheLevel()
    {
        using var rig = new Rig().Start();
        rig.Load("start");
        var start = GM.CurrentPlayerRoot.position;
        var door = rig.Plugin.GetComponent<WorldRunner>().World.Movers.OfType<QDoor>().Single();
        // Quake units to what a ray along +x from 0 128 at this height hits: the door's face at 64, or the wall at 256
        float Ray(float z) => Physics.Raycast(Q(start, 0, 128, z), Vector3.right, out RaycastHit hit, 20f) ? Mathf.Round(hit.distance / 0.0254f) : -1;
        // Before the press: low down the door's face blocks at 64, and higher up the ray passes
        // over the door to the wall at 256.
        Assert.Equal((64f, 256f), (Ray(20), Ray(150)));
        GM.CurrentMovementManager.TeleportToPoint(Q(start, -200, 0, 0), true, Vector3.forward);
        Host.Frame();
        // The right hand is placed at the button, beside the player's position at -200 0.
        GameHost.Right.transform.position = Q(start, -252, 0, 56);
        Host.Run(2f);
        Assert.Equal(MoverState.Top, door.State);
        Assert.Equal((256f, 64f), (Ray(20), Ray(150)));   // raised 120: open below, in the way above
    }

    /// <summary>A "start" with a plat (low at z 0..8, rising 120), a button with health on the floor at x -144..-112,
    /// y 0..8, a silver key at -64 128 and its door at x 200..216.</summary>
    static Dictionary<string, byte[]> LiftMap() => new() { { "start", new QuakeMap().Box(-256, -256, 0, 256, 256, 256)
        .Entity("classname", "info_player_start", "origin", "-128 -128 24", "angle", "90")
        .Entity("classname", "item_key1", "origin", "-64 128 40")
        .Brush("door", 200, 100, 0, 216, 200, 128, "classname", "func_door", "angle", "-1", "spawnflags", "16")
        .Brush("+0b", -144, 0, 0, -112, 8, 32, "classname", "func_button", "health", "5", "angle", "90", "wait", "-1")
        .Brush("plat", 0, 0, 120, 128, 128, 128, "classname", "func_plat", "height", "120").ToBsp() } };

    /// <summary>The plug-in started on a "start" room with a trigger of these fields at 0 0 (64 across), a door "d" at
    /// x 200..216, an item_health left out on easy and the player start at -128 -128; then the player is sent into
    /// the trigger facing along facing.</summary>
    static Rig InTrigger(Vector3 facing, bool registered, params string[] trigger)
    {
        // The trigger is at x 0..64 and y 0..64. Spawnflags 256 leaves the health item out on
        // easy, and the door "d" is the only mover.
        var map = Trigger(Room(), 0, 0, trigger).Entity("classname", "info_player_start", "origin", "-128 -128 24", "angle", "90")
            .Entity("classname", "item_health", "origin", "-64 -192 8", "spawnflags", "256")
            .Brush("door", 200, -64, 0, 216, 64, 128, "classname", "func_door", "angle", "-1", "targetname", "d");
        // Quick builds the rig; Press("Load start") loads the map through the plug-in's menu
        // button, and registered decides which data the rig claims to have.
        var rig = PluginTests.Quick().Start(maps: new Dictionary<string, byte[]> { { "start", map.ToBsp() } }, registered: registered).Press("Load start");
        // Sends the player into the trigger at 32 32 with the given Unity facing, where Unity +z
        // is Quake +y.
        GM.CurrentMovementManager.TeleportToPoint(Q(GM.CurrentPlayerRoot.position, 32, 32, 0), true, facing);
        Host.Run(0.5f);
        return rig;
    }

    /// <summary>
    /// The door is the map's only mover, so any state other than Bottom means it was opened.
    /// </summary>
    static bool DoorOpened(Rig rig) => PlayerTests.World(rig).Movers.Single().State != MoverState.Bottom;

    [Theory]
    [InlineData("90", 1, true)]
    [InlineData("90", -1, false)]
    [InlineData("0", -1, true)]
    public void PluginTriggerWithAnAngleFiresOnlyForAPlayerFacingAlongIt(string angle, float facing, bool fires)
    {
        // A facing of 1 along Unity z points along Quake angle 90. Angle "0" sets no facing
        // condition, so it fires even facing -y.
        using var rig = InTrigger(new Vector3(0, 0, facing), false, "classname", "trigger_once", "target", "d", "angle", angle);
        Assert.Equal(fires, DoorOpened(rig));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PluginOnlyRegisteredFiresForTheRegisteredDataAndOtherwiseShowsItsMessage(bool registered)
    {
        using var rig = InTrigger(Vector3.forward, registered, "classname", "trigger_onlyregistered", "target", "d", "message", "Registered only");
        Assert.Equal(registered, DoorOpened(rig));
        // Without the registered data, the trigger shows its message instead of using its target.
        if (!registered) Assert.Equal("Registeredonly", PlayerTests.Shown("QuakeCenterPrint"));
    }

    [Fact]
    public void PluginSetskillSetsTheSkillTheNextLoadUses()
    {
        // Setskill's message "0" sets easy for the next load; this load still has the health item.
        using var rig = InTrigger(Vector3.forward, false, "classname", "trigger_setskill", "message", "0");
        Assert.Single(PlayerTests.World(rig).Items);
        rig.Press("Load start");
        Assert.Empty(PlayerTests.World(rig).Items);          // easy leaves out the item flagged 256
    }

    [Fact]
    public void PluginCarriesThePlayerUpOnAPlat()
    {
        // LiftMap's plat starts with its top at z 8.
        using var rig = new Rig().Start(maps: LiftMap());
        rig.Load("start");
        var start = GM.CurrentPlayerRoot.position;
        // The player starts on the plat's top at z 8 and must end at 128 within 1.5 s, to within
        // 0.1 m.
        GM.CurrentMovementManager.TeleportToPoint(Q(start, 64, 64, 8), true, Vector3.forward);
        Host.Run(1.5f);
        Assert.True((GM.CurrentPlayerRoot.position - Q(start, 64, 64, 128)).magnitude < 0.1f, GM.CurrentPlayerRoot.position + " " + Q(start, 64, 64, 128));
    }

    [Fact]
    public void PluginShootableButtonIgnoresTouchButMovesWhenTheGunHitsIt()
    {
        using var rig = new Rig().Start(maps: LiftMap());
        rig.Load("start");
        var start = GM.CurrentPlayerRoot.position;
        var button = rig.Plugin.GetComponent<WorldRunner>().World.Movers.OfType<QButton>().Single();
        // -128 -16 puts the player right against the button's y 0 face.
        GM.CurrentMovementManager.TeleportToPoint(Q(start, -128, -16, 0), true, Vector3.forward);     // against it
        Host.Run(0.5f);
        // The button has health, so touching it does not press it.
        Assert.False(button.Pressed);
        GM.CurrentMovementManager.TeleportToPoint(start, true, Vector3.forward);
        // The shot lands on the button's face from the player's start.
        MonsterTests.Shoot(Q(start, -128, 4, 16));
        Host.Run(0.5f);
        Assert.True(button.Pressed);
    }

    [Fact]
    public void PluginPlayerPicksUpTheKeyAndItOpensItsDoor()
    {
        using var rig = new Rig().Start(maps: LiftMap());
        rig.Load("start");
        var start = GM.CurrentPlayerRoot.position;
        // The key's model is found by name, so it counts as shown until the key is picked up.
        Func<bool> keyShown = () => Resources.FindObjectsOfTypeAll<GameObject>().Any(g => g.name == "Key_silver");
        Assert.True(keyShown());
        GM.CurrentMovementManager.TeleportToPoint(Q(start, -64, 128, 0), true, Vector3.forward);
        Host.Run(0.2f);
        Assert.Contains("You got the silver key", rig.Log);
        Assert.False(keyShown());
        // At 184 150 the player's box (x 168..200) touches the key door's face at x 200.
        GM.CurrentMovementManager.TeleportToPoint(Q(start, 184, 150, 0), true, Vector3.forward);
        Host.Run(2f);
        // The picked-up key opens the door within 2 s.
        Assert.Equal(MoverState.Top, rig.Plugin.GetComponent<WorldRunner>().World.Movers.OfType<QDoor>().Single().State);
    }
}
