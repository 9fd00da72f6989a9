/*
 * Monsters through the plug-in: a room map with the monsters written in, models for their classes in
 * the PAK, the map loaded from the tablet and the engine run; the player is the stand-in rig.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FistVR;
using QuakeLoader.Example;
using QuakeLoader.Quake;
using QuakeLoader.Unity;
using UnityEngine;
using Xunit;

namespace QuakeLoader.Tests;

public class MonsterTests
{
    /// <summary>A 1024x1024x256 room (floor z 0), the player start at -384 0 24 facing +x, then these entities.</summary>
    static QuakeMap Room(params string[][] ents)
    {
        var m = new QuakeMap().Box(-512, -512, 0, 512, 512, 256)
            .Entity("classname", "info_player_start", "origin", "-384 0 24", "angle", "0")
            .Entity("classname", "light", "origin", "0 0 200", "light", "300");
        foreach (var e in ents) m.Entity(e);
        return m;
    }

    static string[] Mon(string cls, float x, float y = 0, float z = 24, float angle = 180, params string[] more) =>
        new[] { "classname", "monster_" + cls, "origin", $"{x} {y} {z}", "angle", angle.ToString() }.Concat(more).ToArray();

    /// <summary>Starts the plug-in on the map as "m1", with a model for every known monster class in it (every
    /// frame run the monster code names, 10 frames each, 20 for the boss's attack) and for the missiles, and
    /// loads it.</summary>
    static Rig Play(QuakeMap map, string config = null)
    {
        var rig = new Rig();
        MonsterManager.PlayerHostileUntil = 0;      // the plug-in's clock-based state outlives Rig.Reset, which restarts the clock
        if (config != null) rig.Config(config);
        var files = new Dictionary<string, byte[]>();
        foreach (Match c in Regex.Matches(map.EntityText(), "\"(monster_\\w+)\""))
        {
            var d = MonsterDef.For(c.Groups[1].Value);
            if (d == null) continue;
            var runs = new[] { d.Stand, d.Walk, d.Run, d.Melee, d.Melee2, d.Missile, d.Leap, "rise" }
                .Concat(d.PainAnims).Concat(d.DeathAnims).Where(s => s != null).Distinct();
            files[d.Model] = QuakeData.Mdl(string.Join(" ", runs.Select(s => s + "*" + (s == "attack" && d.Kind == MonsterKind.Boss ? 20 : 10))));
            if (d.Head != null) files[d.Head] = QuakeData.Mdl("frame*1", 1, MdlFile.EfGib);
        }
        foreach (var m in "laser w_spike k_spike grenade zom_gib v_spike lavaball".Split()) files["progs/" + m + ".mdl"] = QuakeData.Mdl("f*2");
        QuakeData.WriteGameDir(rig.DataFolder, new Dictionary<string, byte[]> { { "m1", map.ToBsp() } }, extra: files);
        rig.Start(data: false).Load("m1");
        return rig;
    }

    static QuakeMonster The(string cls) => MonsterManager.All.Single(m => m.Def.ClassName == "monster_" + cls);
    static QuakeWorld World(Rig rig) => rig.Plugin.GetComponent<WorldRunner>().World;
    static float Health => GameHost.Body.Health;
    /// <summary>World position of a Quake point in the loaded level.</summary>
    static Vector3 At(float x, float y, float z) => Find("QuakeLevel_m1").transform.TransformPoint(new Vector3(x, z, y) * 0.0254f);
    /// <summary>The names of the model frames the monster shows.</summary>
    static string Frame(QuakeMonster m) { var mdl = m.GetComponentsInChildren<MdlModel>()[0]; return mdl.Asset.File.Frames[mdl.Frame].Name; }

    /// <summary>Fires the gun in the right hand (the start's shotgun) at a point, with a fresh round chambered.</summary>
    internal static void Shoot(Vector3 at)
    {
        var gun = (FVRFireArm)GameHost.Right.CurrentInteractable;
        GameHost.Right.transform.rotation = Quaternion.LookRotation(at - GameHost.Right.transform.position);
        Host.Frame();
        foreach (var c in gun.GetChambers()) { c.IsFull = true; c.IsSpent = false; }
        Assert.True(gun.Fire());
        Host.Frame();
    }

    /// <summary>n hits landing on the monster in one frame, each the H3VR energy that makes `points` Quake damage.</summary>
    static void Hit(QuakeMonster m, float points, int n = 1)
    {
        float joules = 500f * (points / 10f) * (points / 10f);
        for (int i = 0; i < n; i++)
            ((IFVRDamageable)m).Damage(new Damage { Class = Damage.DamageClass.Projectile, Dam_TotalKinetic = joules });
        Host.Frame();
    }

    static GameObject Find(string name) => Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    /// <summary>Runs frames until done() holds or the time is up; returns done().</summary>
    static bool Until(System.Func<bool> done, float seconds)
    {
        for (float t = 0; t < seconds && !done(); t += 0.02f) Host.Frame();
        return done();
    }
    /// <summary>The characters (spaces and line breaks dropped) every shown QuakeText spells, read back from its glyph quads.</summary>
    internal static string Shown() => string.Concat(Resources.FindObjectsOfTypeAll<QuakeText>().Where(t => t.gameObject.activeInHierarchy)
        .Select(PlayerTests.Glyphs));

    [Fact]
    public void SpawnPlacesKnownMonstersWithModelsOnTheNavMeshFloor()
    {
        using var rig = Play(Room(Mon("army", 256, 0, 40, 0), Mon("dog", 2000), Mon("nosuch", 256, -128)));
        var m = MonsterManager.All.Single();
        Assert.Equal("monster_army", m.Def.ClassName);
        Assert.True((m.Feet - At(256, 0, 0)).magnitude < 0.01f, m.Feet.ToString());
        Assert.StartsWith("stand", Frame(m));
        Assert.Contains("Monsters: 1 spawned, 1 not placed on the NavMesh (monster_dog@", rig.Log);
        Assert.Contains("1 unknown kinds; total 3", rig.Log);
    }

    [Theory]
    [InlineData(180, "", true)]
    [InlineData(0, "", false)]          // facing away, 384 units off
    [InlineData(0, "shot", true)]       // ... but the player just fired
    [InlineData(180, "ring", false)]
    [InlineData(180, "wall", false)]
    public void SightWakesAMonsterThatSeesThePlayer(float angle, string what, bool wakes)
    {
        var map = Room(Mon("army", 0, 0, 24, angle));
        if (what == "wall") map.Box(-200, -64, 0, -150, 64, 256, QuakeMap.Solid);
        if (what == "ring") map.Entity("classname", "item_artifact_invisibility", "origin", "-384 0 24");
        using var rig = Play(map);
        if (what == "shot") Shoot(At(-500, 0, 60));
        Host.Run(1f);
        Assert.Equal(wakes, The("army").Q.Awake);
        Assert.Equal(wakes, Frame(The("army")).StartsWith("stand") == false);
    }

    [Fact]
    public void ChaseRunsAtThePlayerAlongTheNavMeshAndStopsToStrike()
    {
        using var rig = Play(Room(Mon("knight", 448)));
        var m = The("knight");
        float Dist() => (m.Feet - GM.CurrentPlayerRoot.position).magnitude;
        float was = Dist();
        Host.Run(0.5f);
        Assert.True(Dist() < was - 1f, $"{was} -> {Dist()}");
        Assert.True(Until(() => Frame(m).StartsWith("attackb") || Frame(m).StartsWith("runattack"), 5f), Frame(m));
        Assert.InRange(Dist(), 0.5f, 2.5f);
        Assert.Equal(At(0, 0, 0).y, m.Feet.y, 2);
    }

    [Theory]
    [InlineData("army", 4, 16, 4)]      // bullets: 4 a hit, up to four at once
    [InlineData("knight", 0, 9, 0)]     // sword: 3(r+r+r) a blow
    public void AttacksHurtThePlayer(string cls, float low, float high, float step)
    {
        using var rig = Play(Room(Mon(cls, 0)));
        Assert.True(Until(() => Health < 5000, 8f));
        float points = (5000 - Health) / 50;        // no armour: the body's 5000 is Quake's 100, at any skill
        Assert.InRange(points, low, high);
        if (step > 0) Assert.Equal(0, points % step);
    }

    [Theory]
    [InlineData("enforcer", "Laser", 15, 15)]      // a direct hit
    [InlineData("shalrath", "VoreBall", 30, 40)]   // a blast of 40 less half a point a unit, bursting within 20 units
    public void MissilesFlyAtThePlayerAndHurtHim(string cls, string kind, float low, float high)
    {
        using var rig = Play(Room(Mon(cls, 256)));
        GameObject missile = null;
        Assert.True(Until(() => (missile = Find("Missile_" + kind)) != null, 10f));
        float health = Health;
        var from = missile.transform.position;
        Host.Frame();
        Assert.True((missile.transform.position - from).magnitude > 0.05f);
        Assert.True(Until(() => Health < health, 3f));
        Assert.InRange((health - Health) / 50, low, high);       // no armour: 50 body points a Quake point
    }

    [Fact]
    public void ShotByTheGunAMonsterFlinchesWakesAndDiesAtItsHealth()
    {
        using var rig = Play(Room(Mon("army", 0, 0, 24, 0)));
        var m = The("army");
        Shoot(m.Center);
        Host.Run(0.1f);
        Assert.Matches("^pain[bc]?[12]$", Frame(m));
        Assert.True(m.Q.Awake);
        Shoot(m.Center);
        Assert.False(m.IsDead);
        Shoot(m.Center);                    // 3 x 10 = the soldier's 30
        Assert.True(m.IsDead);
    }

    [Theory]
    [InlineData("army", 10, 4, 1, "alive")]     // 4 hits in a frame count 10 x 2 = 20 of 30
    [InlineData("army", 10, 9, 1, "corpse")]    // 9 count 30
    [InlineData("army", 70, 1, 1, "gibs")]      // past -35
    [InlineData("zombie", 40, 1, 2, "alive")]   // a zombie is whole again after each blow
    [InlineData("zombie", 60, 1, 1, "gibs")]    // ... that doesn't take it all at once
    public void DamageLeavesAMonsterAliveACorpseOrGibs(string cls, float points, int hits, int frames, string end)
    {
        using var rig = Play(Room(Mon(cls, 0, 0, 24, 0)));
        var m = The(cls);
        var at = m.Center;
        for (int i = 0; i < frames; i++) Hit(m, points, hits);
        Host.Run(0.5f);
        Assert.Equal(end, m == null ? "gibs" : m.IsDead ? "corpse" : "alive");
        var gibs = Resources.FindObjectsOfTypeAll<QuakeGib>();
        Assert.Equal(end == "gibs" ? 4 : 0, gibs.Length);
        if (end == "gibs") Assert.True(Until(() => gibs.All(g => g.transform.position.y < at.y - 0.5f), 3f));
    }

    [Fact]
    public void DeathPlaysTheDeathFramesCountsTheKillAndFiresTheTargets()
    {
        using var rig = Play(Room(Mon("knight", 0, 0, 24, 0, "target", "t1"))
            .Entity("classname", "trigger_relay", "targetname", "t1", "message", "Knight down"));
        var m = The("knight");
        Hit(m, 80);
        Host.Run(1.5f);
        Assert.True(m.IsDead);
        Assert.Matches("^deathb?10$", Frame(m));
        Assert.Equal(1, World(rig).MonstersKilled);
        Assert.Contains("Message: Knight down", rig.Log);
        Assert.False(m.GetComponent<CapsuleCollider>().enabled);
        Assert.DoesNotContain(World(rig).Items, i => i.Def.Kind == QItemKind.Backpack);
    }

    [Fact]
    public void AModelKeepsBlendingTowardsAFrameThatIsSetAgainMidBlend()
    {
        using var rig = Play(Room(Mon("army", 0)));
        var asset = MdlLibrary.Get("progs/soldier.mdl");
        var mdl = MdlModel.Create(asset, null, 0);
        mdl.SetFrame(1, 0.1f);
        Host.Run(0.04f);
        mdl.SetFrame(1, 0.1f);
        Host.Frame();
        var shown = mdl.GetComponent<MeshFilter>().sharedMesh.vertices[2];
        Assert.InRange(Vector3.Distance(shown, asset.Frames[1][2]) / Vector3.Distance(asset.Frames[0][2], asset.Frames[1][2]), 0.3f, 0.5f);
    }

    [Fact]
    public void ASoldierDropsABackpackOfShellsWhereHeFalls()
    {
        using var rig = Play(Room(Mon("army", 0, 0, 24, 0)));
        var m = The("army");
        Hit(m, 40);
        Host.Run(0.5f);
        var pack = World(rig).Items.Single(i => i.Def.Kind == QItemKind.Backpack);
        Assert.True((MonsterManager.Instance.Q2W(pack.Origin) - m.Feet).magnitude < 1.5f);
        int shells = World(rig).Inv.Ammo[0];
        GM.CurrentMovementManager.TeleportToPoint(m.Feet, true, Vector3.forward);
        Host.Run(0.5f);
        Assert.Equal(shells + 5, World(rig).Inv.Ammo[0]);
        Assert.True(pack.Dead);
    }

    [Fact]
    public void ChthonRisesWhenTriggeredThrowsLavaAndFallsToThreeLightningStrikes()
    {
        using var rig = Play(Room(Mon("boss", 256, 0, 24, 180, "targetname", "boss"))
            .Brush("trigger", -256, -64, 0, -192, 64, 64, "classname", "trigger_once", "target", "boss")
            .Entity("classname", "event_lightning", "targetname", "light"));
        var m = The("boss");
        Assert.False(m.GetComponent<CapsuleCollider>().enabled);
        Hit(m, 1000);
        Assert.False(m.IsDead);
        GM.CurrentMovementManager.TeleportToPoint(At(-224, 0, 0), true, Vector3.right);
        Assert.True(Until(() => Find("Missile_LavaBall") != null, 5f));
        Assert.True(m.GetComponent<CapsuleCollider>().enabled);
        Assert.True(Until(() => Health < 5000, 3f));
        var light = World(rig).FindFirst("light");
        light.Use(true); light.Use(true);
        Host.Frame();
        Assert.False(m.IsDead);
        light.Use(true);
        Assert.True(m.IsDead);
        Assert.Equal(1, World(rig).MonstersKilled);
    }

    [Fact]
    public void ShubNiggurathShrugsOffGunfireButDiesWhenTelefragged()
    {
        using var rig = Play(Room(Mon("oldone", 256))
            .Brush("trigger", -256, -64, 0, -192, 64, 64, "classname", "trigger_teleport", "target", "in")
            .Entity("classname", "info_teleport_destination", "targetname", "in", "origin", "256 0 24"));
        var m = The("oldone");
        Hit(m, 1000);
        Host.Run(0.5f);
        Assert.False(m.IsDead);
        GM.CurrentMovementManager.TeleportToPoint(At(-224, 0, 0), true, Vector3.right);
        Host.Run(0.5f);
        Assert.True(m.IsDead);
        Assert.StartsWith("shake", Frame(m));
        Assert.Contains("Shub-Niggurathisdead.TheEnd.", Shown());
    }

    [Fact]
    public void AScragHoversSpitsSpikesAndItsCorpseFallsToTheFloor()
    {
        using var rig = Play(Room(Mon("wizard", 128)));
        var m = The("wizard");
        float floor = At(0, 0, 0).y;
        Assert.True(Until(() => m.Feet.y > floor + 0.5f, 3f), m.Feet.ToString());
        Assert.True(Until(() => Find("Missile_WizSpike") != null, 8f));
        Assert.True(Until(() => Health < 5000, 3f));
        Hit(m, 100);
        Assert.True(m.IsDead);
        Assert.True(Until(() => m.Feet.y < floor + 0.02f, 3f), m.Feet.ToString());
    }

    [Fact]
    public void ADogLeapingOverAChasmFallsStraightToItsFloorEvenWhenKilledInMidAir()
    {
        // a chasm 256 units wide and 768 deep across the room, the player at its west rim; the stand-in
        // NavMesh lets the dog run over it
        using var rig = Play(Room(Mon("dog", 200)).Box(-376, -512, -768, -120, 512, 0));
        var m = The("dog");
        var rims = new[] { At(-384, 0, 0), At(-112, 0, 0) };
        // until it leaps, the player steps to the other rim whenever the dog comes within 94 units
        Assert.True(Until(() =>
        {
            if (Frame(m).StartsWith("leap")) return true;
            if ((m.Feet - GM.CurrentPlayerRoot.position).magnitude < 2.4f)
                GM.CurrentMovementManager.TeleportToPoint(rims.OrderBy(r => (r - m.Feet).sqrMagnitude).Last(), true, Vector3.right);
            return false;
        }, 20f));
        // it hits him at the rim and drops in, and is not launched again on the way down
        Assert.True(Until(() => m.Feet.y < At(0, 0, -40).y, 2f), m.Feet.ToString());
        var ys = new List<float>();
        Assert.True(Until(() => { ys.Add(m.Feet.y); return m.Feet.y < At(0, 0, -300).y; }, 2f));
        Assert.Equal(ys.OrderByDescending(y => y), ys);
        Hit(m, 30);                         // killed in mid-air
        Assert.True(m.IsDead);
        Assert.True(Until(() => m.Feet.y < At(0, 0, -768).y + 0.02f, 2f), m.Feet.ToString());
    }

    [Fact]
    public void AFishStaysInTheWaterAndBitesAPlayerWhoComesIn()
    {
        using var rig = Play(Room(Mon("fish", 0, 0, -64)).Box(-128, -128, -128, 128, 128, 0, QContents.Water));
        var m = The("fish");
        var bsp = World(rig).Bsp;
        Host.Run(2f);
        Assert.Equal(QContents.Water, bsp.PointContents(MonsterManager.Instance.W2Q(m.Center)));
        Assert.Equal(5000, Health);
        GM.CurrentMovementManager.TeleportToPoint(At(-96, 0, -128), true, Vector3.right);
        Assert.True(Until(() => Health < 5000, 5f));
        Assert.Equal(QContents.Water, bsp.PointContents(MonsterManager.Instance.W2Q(m.Center)));
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 1)]
    public void WithMonstersOffOnesWithTargetsFireThemWhenThePlayerComesNear(bool on, int killed)
    {
        using var rig = Play(Room(Mon("army", 0, 0, 24, 0, "target", "t1"))
            .Entity("classname", "trigger_relay", "targetname", "t1", "message", "Near"), on ? null : "[Monsters]\nEnabled = false\n");
        Assert.Equal(on ? 1 : 0, MonsterManager.All.Count);
        Assert.Equal(0, World(rig).MonstersKilled);
        GM.CurrentMovementManager.TeleportToPoint(At(-150, 0, 0), true, Vector3.right);
        Host.Run(0.2f);
        Assert.Equal(killed, World(rig).MonstersKilled);
        Assert.Equal(killed == 1, rig.Log.Contains("Message: Near"));
    }

    [Fact]
    public void TheNavMeshFollowsAMoverOnceItComesToRest()
    {
        using var rig = Play(Room(Mon("army", 256, 256, 24, 0))
            .Brush("door1", 0, -64, 0, 64, 64, 64, "classname", "func_door", "angle", "-1", "wait", "-1"));
        bool OnTop(float z) => MonsterManager.Sample(At(32, 0, z), out _, 0.3f);
        Assert.True(OnTop(64));
        GM.CurrentMovementManager.TeleportToPoint(At(-50, 0, 0), true, Vector3.right);      // into the door's trigger field
        Host.Run(0.3f);
        Assert.False(OnTop(120));                       // still rising: the NavMesh waits
        Host.Run(1.5f);
        Assert.True(OnTop(120));                        // 56 up, at rest
        Assert.False(OnTop(64));
        Assert.Contains("Monsters: NavMesh updated for 1 moved brush(es)", rig.Log);
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(1, false)]      // an ambusher doesn't wake at another's sighting
    public void AMonsterWakesWhenAnotherItFacesSightsThePlayer(int flags, bool wakes)
    {
        using var rig = Play(Room(Mon("army", 0), Mon("enforcer", 0, 300, 24, 270, "spawnflags", flags.ToString()))
            .Box(-250, 100, 0, -150, 400, 256, QuakeMap.Solid));        // hides the player from the enforcer
        Assert.True(The("army").Q.Awake);
        Host.Run(1f);
        Assert.Equal(wakes, The("enforcer").Q.Awake);
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(1, false)]      // a teleporter for the player only
    public void TeleportersMoveTheMonstersStandingInThem(int flags, bool moved)
    {
        using var rig = Play(Room(Mon("army", 256, 0, 24, 0))
            .Brush("trigger", 200, -64, 0, 320, 64, 64, "classname", "trigger_teleport", "target", "out", "spawnflags", flags.ToString())
            .Entity("classname", "info_teleport_destination", "targetname", "out", "origin", "-128 256 24", "angle", "90"));
        var want = moved ? At(-128, 256, 0) : At(256, 0, 0);
        Assert.True((The("army").Feet - want).magnitude < 0.1f, The("army").Feet.ToString());
        Assert.Equal(moved ? 90f : 0f, The("army").Q.Yaw);         // facing the destination's angle
    }

    [Theory]
    [InlineData("Explosion", 32, true)]
    [InlineData("SmokeGrenade", 32, false)]     // smoke, flash and gas don't hurt
    [InlineData("Explosion", 300, false)]       // 120 falls off by half a point a unit
    public void AnH3VRBlastNearAMonsterHurtsItByDistanceButNotThePlayer(string name, float away, bool dies)
    {
        using var rig = Play(Room(Mon("army", 0, 0, 24, 0)));
        var m = The("army");
        var blast = new GameObject(name).AddComponent<Explosion>();
        blast.transform.position = At(-away, 0, 24);
        GM.CurrentMovementManager.TeleportToPoint(At(-away - 40, 0, 0), true, Vector3.right);
        blast.Explode();
        Host.Run(0.2f);
        Assert.Equal(dies, m.IsDead);
        Assert.Equal(5000, Health);
    }
}
