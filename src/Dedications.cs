/*
 * Keeps an in-memory set of enabled dedication ids and mirrors it into the local player's custom
 * data as one comma-joined string under Key. A spawn hook reloads the set for the local player,
 * and Set writes the set back after each change.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Dedications
    {
        public const string LinkMemory = "link-warden-memory";
        public const string LinkMany   = "link-warden-many";
        public const string LinkThird  = "link-warden-third";
        public const string LinkCircle = "link-warden-circle";

        const string Key = "pt.dedication.test";
        static readonly HashSet<string> on = new HashSet<string>();

        public static bool Has(string id) => on.Contains(id);

        public static IEnumerable<string> Known => new[] { LinkMemory, LinkMany, LinkThird, LinkCircle };

        /// <summary>
        /// Writes the whole set, not just the changed id. With no local player, the change stays in
        /// memory only and is overwritten by the next Load.
        /// </summary>
        public static void Set(string id, bool value)
        {
            if (value) on.Add(id); else on.Remove(id);
            Player p = Player.m_localPlayer;
            if (p != null) p.m_customData[Key] = string.Join(",", on);
        }

        public static void Load(Player p)
        {
            on.Clear();
            if (p == null) return;
            // A missing or empty entry leaves the set empty. Empty pieces from doubled commas are
            // skipped, and duplicates collapse in the HashSet.
            if (!p.m_customData.TryGetValue(Key, out string v) || string.IsNullOrEmpty(v)) return;
            foreach (string id in v.Split(',')) if (id.Length > 0) on.Add(id);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static class Spawn
        {
            static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) Load(__instance);
            }
        }
    }
}
