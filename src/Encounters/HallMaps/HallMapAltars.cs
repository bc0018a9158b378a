/*
 * Keeps a per-player record of which gates have a woken altar, stored as one comma-joined string
 * under a single custom-data key. Known parses that string into a set, Remember adds a gate and
 * writes the set back, and Woke checks whether a gate is in it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    public static class HallMapAltars
    {
        public const string Key = "pt.halls.altars";

        public static HashSet<string> Known(Player p)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
            string value;
            if (p?.m_customData == null || !p.m_customData.TryGetValue(Key, out value) || string.IsNullOrEmpty(value)) return result;
            // Empty pieces left by stray commas are dropped, and repeated names collapse in the
            // set.
            foreach (string one in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) result.Add(one);
            return result;
        }

        public static bool Remember(Player p, string gate)
        {
            // A comma would split the name when the string is read back, so such gates are
            // refused.
            if (p == null || string.IsNullOrEmpty(gate) || gate.IndexOf(',') >= 0) return false;
            HashSet<string> known = Known(p);
            if (!known.Add(gate)) return false;
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            // Writes at most 40 names by skipping the first Count minus 40 in the set's
            // enumeration order. With 45 names, 5 are skipped.
            p.m_customData[Key] = string.Join(",", System.Linq.Enumerable.Skip(known, Math.Max(0, known.Count - 40)));
            Plugin.Log?.LogInfo("[Чертоги/карты] алтарь проснулся для персонажа: врата " + gate);
            return true;
        }

        public static bool Woke(Player p, string gate)
        {
            if (p == null || string.IsNullOrEmpty(gate)) return false;
            HashSet<string> known = Known(p);
            // With no stored gates at all, any gate counts as woken once the player has been
            // granted hall points.
            return known.Contains(gate) || (known.Count == 0 && Encounters.Halls.HallsPoints.Granted(p) > 0);
        }
    }
}
