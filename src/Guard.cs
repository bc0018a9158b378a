/*
 * Collects failures from game hooks without rethrowing them. Report counts every failure against
 * its place name, but writes an error log only the first time a given exception type shows up at
 * that place. A hook failing every frame therefore produces one log line per kind. Worst and Line
 * read the counts back, highest first, for a short status summary.
 */
using System;
using System.Collections.Generic;

namespace PassiveTree
{
    // A Harmony patch runs inside the game's own frame, so patch bodies report their
    // failures here instead of throwing. Every failure is counted per place, and each
    // kind of exception is logged once per place.
    public static class Guard
    {
        private static readonly HashSet<string> told = new HashSet<string>();
        private static readonly Dictionary<string, int> counts = new Dictionary<string, int>();
        private static readonly Dictionary<string, HashSet<string>> kinds = new Dictionary<string, HashSet<string>>();

        public static void Report(string where, Exception e)
        {
            if (e == null) return;

            int n; counts.TryGetValue(where, out n);
            counts[where] = n + 1;

            string kind = e.GetType().Name;
            HashSet<string> all;
            if (!kinds.TryGetValue(where, out all)) kinds[where] = all = new HashSet<string>();
            // A type already seen at this place is counted but not logged again, so the first
            // message of that type is the only one ever written.
            if (!all.Add(kind)) return;

            string key = where + ": " + kind + " " + e.Message;
            if (!told.Add(key)) return;
            Plugin.Log?.LogError("Path of Selnotix, " + key + "\n" + e.StackTrace);
        }

        public static List<KeyValuePair<string, int>> Worst(int take)
        {
            var list = new List<KeyValuePair<string, int>>(counts);
            list.Sort((a, b) => b.Value.CompareTo(a.Value));
            // Trims to the first take entries; with take 5 and eight places, the three lowest
            // counts are dropped.
            if (list.Count > take) list.RemoveRange(take, list.Count - take);
            return list;
        }

        public static string Line()
        {
            var top = Worst(5);
            if (top.Count == 0) return "nothing failed";
            var parts = new List<string>();
            foreach (var kv in top) parts.Add(kv.Key + " x" + kv.Value);
            return string.Join(", ", parts.ToArray());
        }
    }
}
