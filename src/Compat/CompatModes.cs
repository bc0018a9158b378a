using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace PassiveTree.Compat
{
    /// <summary>
    /// Other mods whose part overlaps one of ours get a world switch, "full mod": on, that mod
    /// keeps its own part; off, ours takes its place. Only installed mods show the switch.
    /// </summary>
    public static class CompatModes
    {
        public sealed class Mod
        {
            public string Guid, Name, About;
            /// <summary>The world switch; null for a mod that has no full mode.</summary>
            public ConfigEntry<bool> Full;
            internal Action<bool> Apply;
        }

        public static readonly List<Mod> All = new List<Mod>
        {
            new Mod
            {
                Guid = "ishid4.mods.betterarchery", Name = "Better Archery",
                About = "Better Archery keeps its own quiver row. Off - the equipment window's quiver and arrow cells take its place.",
                Apply = full =>
                {
                    // Better Archery's inventory-expansion flag: -1 brings its quiver row back.
                    var flag = AccessTools.Field(AccessTools.TypeByName("BetterArchery.BetterArchery"), "epiPresent");
                    if (!full) Gear.BetterArcheryQuiver.Sync();
                    else if (flag != null) flag.SetValue(null, -1);
                }
            },
        };

        public static bool Installed(Mod m) => m != null && Chainloader.PluginInfos.ContainsKey(m.Guid);

        public static void Bind(ConfigFile config)
        {
            foreach (var m in All)
            {
                m.Full = RuntimeSettings.Bind(config, "13. Compatibility", m.Name + ": full mod", false, new ConfigDescription(m.About));
                m.Full.SettingChanged += (s, e) => ApplyAll();
            }
        }

        /// <summary>Puts every installed mod's switch into effect.</summary>
        public static void ApplyAll()
        {
            foreach (var m in All)
            {
                if (m.Full == null || m.Apply == null || !Installed(m)) continue;
                try { m.Apply(m.Full.Value); }
                catch (Exception e) { Plugin.Log?.LogWarning("[Compat] " + m.Name + ": " + e.Message); }
            }
        }
    }
}
