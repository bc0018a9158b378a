// Stand-in for the mod loader (BepInEx): the plug-in base class, its attributes, the folders and the plug-in record.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("The plug-in " + GetType().FullName + " has no BepInPlugin attribute");
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    /// <summary>The loader's folders, all under <see cref="BepInExRootPath"/> (by default "BepInEx" under the working folder).</summary>
    public static class Paths
    {
        private static string root;
        public static string BepInExRootPath
        {
            get => root ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
            set => root = value;
        }
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string LogPath => Path.Combine(BepInExRootPath, "LogOutput.log");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
        public override string ToString() => Metadata == null ? "" : Metadata.Name + " " + Metadata.Version;
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plug-ins by GUID: empty unless the host adds one.</summary>
        public static System.Collections.Generic.Dictionary<string, PluginInfo> PluginInfos { get; } = new System.Collections.Generic.Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; set; }
    }
}

namespace HarmonyLib
{
    /// <summary>The loader's own Harmony has UnpatchSelf; the served Lib.Harmony does not.</summary>
    public static class BepInExHarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

/// <summary>The same for the two callers that name HarmonyLib.Harmony without importing HarmonyLib (an instance
/// member needs no import); generic, so that where HarmonyLib is imported the method above is the better match.</summary>
public static class BepInExHarmonyGlobalExtensions
{
    public static void UnpatchSelf<T>(this T harmony) where T : HarmonyLib.Harmony => HarmonyLib.BepInExHarmonyExtensions.UnpatchSelf(harmony);
}
