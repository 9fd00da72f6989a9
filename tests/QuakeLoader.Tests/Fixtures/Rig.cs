/*
 * Test fixture: one clean engine per test. Reset clears the stand-ins' global state; Start writes Quake data
 * into the plug-in's data folder of a fresh temp folder and starts the plug-in through the example's host part,
 * with the log captured. Tests that drive the engine join the "engine" collection, so they never overlap.
 */
using System;
using System.IO;
using FistVR;
using QuakeLoader.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuakeLoader.Tests;

public sealed class Rig : IDisposable
{
    public readonly TempDir Dir = new TempDir();
    public readonly StringWriter Out = new StringWriter();
    readonly TextWriter _console = Console.Out;
    public Plugin Plugin;

    public Rig() { Reset(); Console.SetOut(Out); }

    public string Log => Out.ToString();
    public string ConfigFile => Path.Combine(Dir.Path, "BepInEx", "config", "local.quakeloader.cfg");
    public string DataFolder => Path.Combine(Dir.Path, "BepInEx", "config", "QLH3VR");

    /// <summary>Writes cfg lines (under their [Section] headers) before the start, e.g. "[General]\nFirstLoadScene = ".</summary>
    public Rig Config(string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
        File.WriteAllText(ConfigFile, text);
        return this;
    }

    /// <summary>Writes the default game (or the given maps) into the data folder and starts the plug-in.</summary>
    public Rig Start(bool data = true, System.Collections.Generic.IDictionary<string, byte[]> maps = null, bool registered = false)
    {
        if (data) QuakeData.WriteGameDir(DataFolder, maps, registered);
        Plugin = GameHost.Start(Dir.Path);
        Host.Frame();
        return this;
    }

    /// <summary>Presses a tablet button by the start of its label and lets the given time pass.</summary>
    public Rig Press(string label, float seconds = 0.1f)
    {
        Assert.NotNull(GameHost.Tablet(label));
        Host.Run(seconds);
        return this;
    }

    /// <summary>Loads the map through the tablet (the first load switches the scene) and waits for it.</summary>
    public Rig Load(string map = "start")
    {
        while (!GameHost.TabletText().Contains("Load " + map)) Assert.NotNull(GameHost.Tablet("Next map"));
        return Press("Load " + map, 3f);
    }

    public static void Reset()
    {
        Host.Reset();
        IM.OD.Clear(); IM.CompatMags.Clear(); AM.SRoundDisplayDataDic.Clear(); FistVR.Ugc.UgcManager.Items.Clear();
        Sodalite.Api.WristMenuAPI.Sections.Clear();
        AppDomain.CurrentDomain.SetData("LionLoader.Sections.v1", null);
        AppDomain.CurrentDomain.SetData("LionLoader.Owner.v1", null);
        new HarmonyLib.Harmony("local.quakeloader").UnpatchAll("local.quakeloader");
        GM.CurrentPlayerBody = null; GM.CurrentMovementManager = null; GM.CurrentPlayerRoot = null; GM.CurrentSceneSettings = null;
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        Reset();
        Dir.Dispose();
    }
}
