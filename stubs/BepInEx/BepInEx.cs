// Stand-in for BepInEx 5 (namespace BepInEx), the plug-in loader, which can't be had here: the plug-in
// attributes, the settable Paths and BaseUnityPlugin, whose Config and Logger exist before Awake runs.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; private set; }
        public string Name { get; private set; }
        public Version Version { get; private set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; private set; }
        public DependencyFlags Flags { get; private set; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; private set; }

        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    /// <summary>The loader's folders. The host sets ConfigPath before it creates a plug-in.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } =
            Path.Combine(Path.Combine(Environment.CurrentDirectory, "BepInEx"), "config");
    }

    /// <summary>
    /// Base of every plug-in. The constructor reads the concrete type's BepInPlugin attribute and opens
    /// &lt;ConfigPath&gt;/&lt;GUID&gt;.cfg, so Config and Logger are ready when AddComponent runs Awake.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; private set; }
        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }

        protected BaseUnityPlugin()
        {
            Info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"));
        }
    }
}
