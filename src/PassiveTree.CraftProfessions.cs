/*
 * Holds the configuration multipliers that scale profession progress and experience, bound in Bind
 * through RuntimeSettings, which also calls BindStages. Of and Scale apply the debug progress
 * multipliers, overall times per-profession. Points, Action and Task combine the
 * professions-section multipliers with the global Plugin ones. Negative values are clamped to 0,
 * and entries that are not bound count as 1. BindStages adds a per-profession stage field with an
 * Apply button that forwards to the ApplyStage callback.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Per-profession progress speed and experience multipliers, all 1 by default.
    /// </summary>
    public static class CraftProfessionRates
    {
        const string Section = "6. Debug";
        const string Professions_ = "11. Professions";
        /// <summary>
        /// Profession ids. They key every dictionary here and form the setting names through Title.
        /// </summary>
        static readonly string[] Professions = { "miner", "smith", "armorer", "woodcutter", "builder", "shipwright", "sailor", "hunter", "herder", "cook", "brewer", "beekeeper", "farmer", "forager", "fisher", "pathfinder", "delver" };
        static readonly Dictionary<string, ConfigEntry<float>> each = new Dictionary<string, ConfigEntry<float>>();
        static ConfigEntry<float> all;

        public static IReadOnlyList<string> Ids { get { return Professions; } }

        public static void Bind(ConfigFile config)
        {
            // Debug section: one overall and one per-profession progress multiplier, each ranging
            // from 0 to 20.
            all = RuntimeSettings.Bind(config, Section, "Profession progress multiplier", 1f,
                new ConfigDescription("How fast every profession progresses. Above 1 is faster, below 1 is slower, 0 stops it. Multiplies with the profession's own multiplier below.", new AcceptableValueRange<float>(0f, 20f)));
            foreach (string profession in Professions)
            {
                each[profession] = RuntimeSettings.Bind(config, Section, "Profession progress: " + Title(profession), 1f,
                    new ConfigDescription("How fast the " + profession + " profession progresses. Above 1 is faster, below 1 is slower, 0 stops it.", new AcceptableValueRange<float>(0f, 20f)));
            }
            var range20 = new AcceptableValueRange<float>(0f, 20f);
            pointsAll = RuntimeSettings.Bind(config, Professions_, "Craft tree XP multiplier", 1f, new ConfigDescription("Experience of the craft tree, which earns craft tree points, for every profession. Multiplies with each profession's own craft tree XP multiplier.", range20));
            foreach (string profession in Professions)
            {
                points[profession] = RuntimeSettings.Bind(config, Professions_, "Craft tree XP: " + Title(profession), 1f, new ConfigDescription("Craft tree experience (points) earned by " + profession + " work and tasks.", range20));
                actions[profession] = RuntimeSettings.Bind(config, Professions_, "Action XP: " + Title(profession), 1f, new ConfigDescription("Profession experience from ordinary " + profession + " actions; it opens the profession's areas.", range20));
                tasks[profession] = RuntimeSettings.Bind(config, Professions_, "Task reward XP: " + Title(profession), 1f, new ConfigDescription("Profession experience rewarded by every " + profession + " task; it opens the profession's areas.", range20));
            }
            BindStages(config);
        }

        static double Get(Dictionary<string, ConfigEntry<float>> map, string profession)
        {
            ConfigEntry<float> entry;
            // Null or unknown professions and unbound entries count as 1. Negative values become
            // 0.
            return profession != null && map.TryGetValue(profession, out entry) && entry != null ? Math.Max(0f, entry.Value) : 1.0;
        }

        // Per-profession stage settings in the professions section: a number field with an
        // Apply button that hands the stage to ApplyStage.
        static readonly Dictionary<string, ConfigEntry<int>> stages = new Dictionary<string, ConfigEntry<int>>();

        public static void BindStages(ConfigFile config)
        {
            foreach (string profession in Professions)
            {
                // sailor gets no stage setting, so this drawer never calls ApplyStage for it.
                if (profession == "sailor") continue;
                // Local copy captured by the drawer lambda.
                string prof = profession;
                stages[profession] = config.Bind(Professions_, "Set stage: " + Title(profession), 0,
                    new ConfigDescription("Type how many " + profession + " areas may be open and press Apply: completed tasks are set to match, so that many areas can be opened; opened areas beyond it close (the farthest first, their nodes are refunded). 0 closes all. Local: affects only the loaded character.",
                        new AcceptableValueRange<int>(0, 20),
                        new ConfigurationManagerAttributes { HideDefaultButton = true, CustomDrawer = (e) => DrawStage(prof, (ConfigEntry<int>)e) }));
            }
        }

        static void DrawStage(string profession, ConfigEntry<int> entry)
        {
            GUILayout.BeginHorizontal();
            int value;
            // The entry is written only when the text parses to a different number, clamped to
            // 0..9 before storing.
            if (int.TryParse(GUILayout.TextField(entry.Value.ToString(), GUILayout.Width(50f)), out value) && value != entry.Value)
            {
                entry.Value = Mathf.Clamp(value, 0, 9);
            }
            if (GUILayout.Button("Apply", GUILayout.ExpandWidth(false)))
            {
                // Apply passes the stored value. With no handler assigned, nothing happens.
                ApplyStage?.Invoke(profession, entry.Value);
            }
            GUILayout.EndHorizontal();
        }

        public static System.Action<string, int> ApplyStage;

        // Measured against the global Progress speed multiplier, so 0 there stays a hard stop.
        static double Global { get { return Plugin.XpMultiplier != null ? Math.Max(0f, Plugin.XpMultiplier.Value) : 1.0; } }

        static double CraftScale { get { return Plugin.CraftXpMultiplier != null ? Math.Max(0f, Plugin.CraftXpMultiplier.Value) : 1.0; } }

        // Craft tree XP: the overall and the profession's own multiplier, times both global ones.
        public static double Points(string profession)
        {
            // Example: overall 2, profession 1.5, Global 1 and CraftScale 0.5 give 1.5.
            return (pointsAll != null ? Math.Max(0f, pointsAll.Value) : 1.0) * Get(points, profession) * Global * CraftScale;
        }

        // Action and task XP: the profession's own multiplier times the global one.
        public static double Action(string profession) { return Get(actions, profession) * Global; }

        public static double Task(string profession) { return Get(tasks, profession) * Global; }

        static readonly Dictionary<string, ConfigEntry<float>> points = new Dictionary<string, ConfigEntry<float>>();
        static readonly Dictionary<string, ConfigEntry<float>> actions = new Dictionary<string, ConfigEntry<float>>();
        static readonly Dictionary<string, ConfigEntry<float>> tasks = new Dictionary<string, ConfigEntry<float>>();
        static ConfigEntry<float> pointsAll;

        /// <summary>
        /// Progress multiplier used by Scale: the overall value times the profession's own, each
        /// floored at 0. Unknown professions use only the overall value.
        /// </summary>
        public static double Of(string profession)
        {
            double scale = all != null ? Math.Max(0f, all.Value) : 1.0;
            ConfigEntry<float> entry;
            if (profession != null && each.TryGetValue(profession, out entry) && entry != null)
            {
                scale *= Math.Max(0f, entry.Value);
            }
            return scale;
        }

        // Scales an amount per profession and counter; the fraction carries to the next call,
        // so a halving or a 1.3 multiplier shows up across a long run, not to be lost.
        static readonly Dictionary<string, double> carry = new Dictionary<string, double>();

        public static int Scale(string profession, string counter, int amount)
        {
            double scale = Of(profession);
            // At exactly 1 the amount passes through unchanged, and the stored remainder is left
            // as it is.
            if (scale == 1.0)
            {
                return amount;
            }
            // Remainders are kept separately per profession and counter name.
            string key = profession + "/" + counter;
            double total;
            carry.TryGetValue(key, out total);
            // Example: at scale 0.5 with amount 3, the total 1.5 returns 1 and keeps 0.5. The next
            // call's 0.5+1.5=2.0 returns 2 and keeps 0. A negative total floors downward, so -0.5
            // returns -1 and keeps 0.5.
            total += amount * scale;
            int whole = (int)Math.Floor(total);
            carry[key] = total - whole;
            return whole;
        }

        /// <summary>
        /// Capitalises the first letter. Ids must be non-empty.
        /// </summary>
        static string Title(string p) { return char.ToUpperInvariant(p[0]) + p.Substring(1); }
    }
}
