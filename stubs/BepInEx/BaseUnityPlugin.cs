// Stand-in for BepInEx's plug-in base, attributes, paths and chainloader (BepInEx can't be had here): only what the mod calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : new Version(0, 0);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static partial class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        static Paths()
        {
            SetRoot(Path.Combine(Directory.GetCurrentDirectory(), "run"));
        }

        // Stand-in only: the host points BepInEx at its run folder (<run>/BepInEx/config, <run>/BepInEx/plugins).
        public static void SetRoot(string runFolder)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(runFolder), "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("BepInPlugin attribute missing on " + GetType().FullName);
            // Unlike BepInEx, which reuses the PluginInfo that its chainloader already holds for
            // this GUID, this stub always builds a new PluginInfo and records it in
            // Chainloader.PluginInfos itself, replacing any earlier entry for the same GUID.
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location, Instance = this };
            Chainloader.PluginInfos[metadata.GUID] = Info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

// HarmonyX's Harmony.UnpatchSelf(), which Lib.Harmony lacks. In the global namespace, so that callers find it
// with or without `using HarmonyLib;` (Plugin.cs and JormungandrWandererBuildingKnowledge.cs have none).
public static partial class HarmonyXExtensions
{
    public static void UnpatchSelf(this HarmonyLib.Harmony h) => h.UnpatchAll(h.Id);
}
