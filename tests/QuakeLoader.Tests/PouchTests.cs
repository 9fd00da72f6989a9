/*
 * The ammo pouch at the player's waist, through the plug-in on PlayerTests' arena: an empty hand gripping
 * at it takes a magazine, clip, speedloader or round for the gun in the other hand, paid from the Quake
 * ammo counts, and what is let go in it goes back; with no-reloading a shot is paid from the counts.
 */
using System.Linq;
using FistVR;
using QuakeLoader.Example;
using QuakeLoader.Unity;
using UnityEngine;
using Xunit;

namespace QuakeLoader.Tests;

public class PouchTests
{
    /// <summary>Where the pouch hangs: by default 0.4 m below and 0.18 m ahead of the head, in its level facing.</summary>
    static Vector3 Pouch(float x = 0f, float y = -0.4f, float z = 0.18f)
    {
        var head = GM.CurrentPlayerBody.Head;
        return head.position + Quaternion.LookRotation(Vector3.ProjectOnPlane(head.forward, Vector3.up)) * new Vector3(x, y, z);
    }

    /// <summary>The left hand at the pouch (or the given spot) grips for one frame.</summary>
    static FVRInteractiveObject Grip(Vector3? at = null)
    {
        var hand = GameHost.Left;
        hand.transform.position = at ?? Pouch();
        hand.Input.GripDown = true;
        Host.Frame();
        hand.Input.GripDown = false;
        return hand.CurrentInteractable;
    }

    /// <summary>The left hand lets go of what it holds, at the pouch.</summary>
    static void Release()
    {
        GameHost.Left.transform.position = Pouch();
        Host.Frame();
        GameHost.Left.EndInteractionIfHeld(GameHost.Left.CurrentInteractable);
        Host.Frame();
    }

    /// <summary>A registered gun's copy in the right hand, the starting shotgun dropped.</summary>
    static FVRFireArm Hold(string id)
    {
        var gun = id == "I37Shorty" ? (FVRFireArm)GameHost.Right.CurrentInteractable : Object.Instantiate(IM.OD[id].Prefab).GetComponent<FVRFireArm>();
        GameHost.Right.RetrieveObject(gun);
        return gun;
    }

    /// <summary>A 7.62 rifle fed by a 5-round stripper clip, or a revolver by a 6-chamber speedloader (the host registers neither).</summary>
    static FVRFireArm LoaderGun(bool clip)
    {
        var l = new GameObject(clip ? "Clip762" : "Loader762");
        if (clip) l.AddComponent<FVRFireArmClip>().RoundType = FireArmRoundType.a762_51_Nato;
        else
            for (int i = 0, n = l.AddComponent<Speedloader>() ? 6 : 0; i < n; i++)
            {
                var c = new GameObject("Chamber").AddComponent<SpeedloaderChamber>();
                c.transform.SetParent(l.transform, false);
                c.Type = FireArmRoundType.a762_51_Nato;
            }
        var lo = new FVRObject { ItemID = l.name, Prefab = l, RoundType = FireArmRoundType.a762_51_Nato, ClipType = clip ? FireArmClipType.Stripper5 : FireArmClipType.None };
        var gun = new GameObject(clip ? "Rifle" : "Revolver").AddComponent<FVRFireArm>();
        gun.RoundType = FireArmRoundType.a762_51_Nato;
        gun.ObjectWrapper = new FVRObject { ItemID = gun.name, RoundType = gun.RoundType };
        if (clip) { gun.ClipType = FireArmClipType.Stripper5; gun.UsesClips = true; gun.ObjectWrapper.CompatibleClips.Add(lo); }
        else gun.ObjectWrapper.CompatibleSpeedLoaders.Add(lo);
        GameHost.Right.RetrieveObject(gun);
        return gun;
    }

    static int Rounds(FVRInteractiveObject o) => o switch
    {
        FVRFireArmMagazine m => m.m_numRounds,
        FVRFireArmClip c => c.m_numRounds,
        Speedloader s => s.Chambers.Count(c => c.IsLoaded),
        FVRFireArmRound => 1,
        _ => 0,
    };

    [Theory]
    [InlineData("I37Shorty", 25, 1)]     // loose shells for the pump shotgun
    [InlineData("I37Shorty", 0, 0)]      // nothing to take: the hand stays empty
    [InlineData("StG44", 50, 30)]        // a full magazine
    [InlineData("StG44", 13, 13)]        // only what the count holds
    [InlineData("clip", 50, 5)]
    [InlineData("loader", 4, 4)]         // a six-chamber loader with four
    public void AnEmptyHandTakesAmmoForTheOtherHandsGunAndPutsItBack(string gun, int ammo, int taken)
    {
        using var rig = PlayerTests.Arena();
        var inv = PlayerTests.Inv(rig);
        var g = gun == "clip" || gun == "loader" ? LoaderGun(gun == "clip") : Hold(gun);
        int a = (int)AmmoPouch.AmmoFor(g.RoundType);
        inv.Ammo[a] = ammo;
        var got = Grip();
        Assert.Equal(taken, Rounds(got));
        Assert.Equal(ammo - taken, inv.Ammo[a]);
        Release();
        Assert.Equal(ammo, inv.Ammo[a]);
        Assert.True(got == null);                    // destroyed once credited
    }

    [Fact]
    public void AMagazineOverrideIsTheMagazineThePouchHandsOut()
    {
        using var rig = PlayerTests.Arena("[Gameplay]\nMagazineOverrides = bad, =MagB, a=b=c, stg44 = MagazineMauser20Rnd\n");
        Hold("StG44");
        PlayerTests.Inv(rig).Ammo[1] = 50;
        Assert.Equal("MagazineMauser20Rnd", Assert.IsAssignableFrom<FVRPhysicalObject>(Grip()).ObjectWrapper.ItemID);
    }

    [Fact]
    public void AGripTakesAmmoWhereThePouchOffsetPutsThePouch()
    {
        using var rig = PlayerTests.Arena("[Gameplay]\nPouchOffset = 0.3, -0.2,0.3\n");
        Assert.Null(Grip());                                // nothing at the default spot
        Assert.IsType<FVRFireArmRound>(Grip(Pouch(0.3f, -0.2f, 0.3f)));
    }

    [Theory]
    [InlineData(10, 1, 9, 30, 30)]    // the Quake count pays for the shot, the magazine keeps its rounds
    [InlineData(1, 2, 0, 29, 0)]      // its last round pays the first shot, the magazine the next; then the gun is emptied
    [InlineData(0, 1, 0, 29, 29)]     // no Quake ammo: the magazine pays
    public void WithNoReloadingAShotSpendsQuakeAmmoWhileThereIsAny(int nails, int shots, int nailsAfter, int magAfter, int magNextFrame)
    {
        using var rig = PlayerTests.Arena("[Gameplay]\nNoReload = true\n");
        var inv = PlayerTests.Inv(rig);
        var gun = Hold("StG44");
        Object.Instantiate(IM.OD["StG44_Magazine"].Prefab).GetComponent<FVRFireArmMagazine>().Load(gun);
        inv.Ammo[1] = nails;
        Host.Frame();
        for (int i = 0; i < shots; i++) Assert.True(gun.Fire());
        Assert.Equal((nailsAfter, magAfter), (inv.Ammo[1], gun.Magazine.m_numRounds));
        Host.Frame();
        Assert.Equal(magNextFrame, gun.Magazine.m_numRounds);
    }

    [Fact]
    public void WithNoReloadingThePouchGivesAFullMagazineFreeWhichVanishesWhenPutBack()
    {
        using var rig = PlayerTests.Arena("[Gameplay]\nNoReload = true\n");
        var inv = PlayerTests.Inv(rig);
        Hold("StG44");
        inv.Ammo[1] = 5;
        var mag = Grip();
        Assert.Equal((30, 5), (Rounds(mag), inv.Ammo[1]));
        Release();
        Assert.Equal(5, inv.Ammo[1]);
        Assert.True(mag == null);
    }
}
