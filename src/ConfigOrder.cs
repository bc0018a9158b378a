/*
 * Reorders the plugin's configuration entries so that sections whose shown category starts with a
 * number, such as "3. ...", come in numeric order, with unnumbered sections last. Sort reads
 * ConfigFile's Entries dictionary by reflection and ranks each entry by its configuration manager
 * category or its file section. It then clears that dictionary and re-adds the entries in the new
 * order. A Harmony postfix on the main menu's Awake binds the craft mastery switches first and
 * then sorts, so entries bound there are included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;

namespace PassiveTree
{
    /// <summary>Settings sections must appear like headings in the manager.</summary>
    public static class ConfigOrder
    {
        /// <summary>
        /// Captures the leading digits that are followed by a dot, after optional whitespace: "3.
        /// Skills" gives 3.
        /// </summary>
        private static readonly Regex Number = new Regex(@"^\s*(\d+)\.", RegexOptions.Compiled);

        /// <summary>
        /// A category set by a ConfigurationManagerAttributes tag wins over the file section,
        /// because that is the heading the manager shows.
        /// </summary>
        private static string Shown(KeyValuePair<ConfigDefinition,ConfigEntryBase> kv)
        {
            foreach (object tag in kv.Value?.Description?.Tags ?? new object[0])
                if (tag is ConfigurationManagerAttributes ca && !string.IsNullOrEmpty(ca.Category)) return ca.Category;
            return kv.Key.Section;
        }

        /// <summary>
        /// A section without a leading number, or whose number overflows int, ranks int.MaxValue
        /// and goes last.
        /// </summary>
        private static int Rank(string section)
        {
            var m = Number.Match(section ?? "");
            return m.Success && int.TryParse(m.Groups[1].Value, out int n) ? n : int.MaxValue;
        }

        /// <summary>Reorders ConfigFile's dictionary in place instead of replacing it.</summary>
        public static void Sort(ConfigFile config)
        {
            try
            {
                // Reads the non-public Entries property by reflection. Anything other than the
                // expected dictionary type, or an empty dictionary, leaves the order untouched.
                var field = AccessTools.Property(typeof(ConfigFile), "Entries")?.GetValue(config) as Dictionary<ConfigDefinition,ConfigEntryBase>;
                if (field == null || field.Count == 0) return;
                // The original index breaks ties, so entries of the same rank keep their relative
                // order.
                var sorted = field
                    .Select((kv, i) => new { kv, i })
                    .OrderBy(x => Rank(Shown(x.kv))).ThenBy(x => x.i)
                    .Select(x => x.kv).ToList();
                // Refilling the same dictionary instance keeps the reference that ConfigFile
                // holds.
                field.Clear();
                foreach (var kv in sorted) field.Add(kv.Key, kv.Value);
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[Конфиг] порядок разделов: {ex.Message}"); }
        }

        [HarmonyPatch(typeof(FejdStartup), "Awake")]
        private static class AtMenu
        {
            static void Postfix()
            {
                // Nothing happens if the Plugin component is not on the BepInEx manager object.
                var p = BepInEx.Bootstrap.Chainloader.ManagerObject?.GetComponent<Plugin>();
                if (p != null)
                {
                    CraftMasterySwitches.Bind(p.Config);
                    Sort(p.Config);
                }
            }
        }
    }
}
