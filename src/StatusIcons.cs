/*
 * Picks the sprite shown beside a status row by scanning every tree node for mods that a
 * caller-supplied predicate accepts. Stats and When build such predicates. For scores each
 * matching node, keeps the best one, and chooses between option art and node art. Results are
 * cached per status under a stamp built from the allocation version and the node count, and the
 * Picked and PickedSprite maps record the last choice for diagnostics.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Node art for a status row, picked from the allocated tree itself.
    ///
    /// The glyph tracks what actually applies: an allocated option that sources the status wins
    /// over a node that merely touches it. Stats that no node sources get no icon here. Results are
    /// cached per status and invalidated when the allocation or the node data changes.</summary>
    public static class StatusIcons
    {
        /// <summary>Matches mods by stat instead of by node id.</summary>
        public static Func<Mod, bool> Stats(params Stat[] stats) { return m => Array.IndexOf(stats, m.Key) >= 0; }

        /// <summary>Matches mods gated on the given condition.</summary>
        public static Func<Mod, bool> When(Condition cond) { return m => m.Gates != null && Array.Exists(m.Gates, g => g.When == cond); }

        /// <summary>
        /// Returns null for a null predicate or key, and also when no node matches. A null result
        /// is cached like any other.
        /// </summary>
        public static Sprite For(string statusKey, Func<Mod, bool> source)
        {
            if (source == null || statusKey == null) { return null; }
            var p = Progress.Current;

            // The allocation only changes when the version bumps. Nodes.Count covers dictionary
            // reloads, which happen without bumping the version.
            int key = (p?.Stats?.Version ?? 0) * 31 + Tree.Nodes.Count;
            if (cache.TryGetValue(statusKey, out var hit) && hit.Key == key) { return hit.Value; }

            Node best = null;
            NodeOption bestOpt = null;
            int bestScore = -1;
            foreach (var n in Tree.Nodes.Values)
            {
                if (n == null) { continue; }
                bool alloc = p != null && p.IsAllocated(n.Id);

                NodeOption pick = null;
                bool nodeSource = false;
                // nodeSource means a mod on the node itself matches, apart from any option.
                if (n.Mods != null) { foreach (var m in n.Mods) { if (source(m)) { nodeSource = true; break; } } }
                if (n.Options != null)
                {
                    for (int i = 0; i < n.Options.Count; i++)
                    {
                        var o = n.Options[i];
                        if (o?.Mods == null) { continue; }
                        bool fromOpt = false;
                        foreach (var m in o.Mods) { if (source(m)) { fromOpt = true; break; } }
                        if (!fromOpt) { continue; }
                        // An allocated option is the one actually applying; otherwise keep the
                        // first candidate so a node with a glyph at all still has a face.
                        bool chosen = alloc && p.ChoiceOf(n.Id) == i;
                        // The loop stops once the allocated option is found. Until then, the first
                        // matching option stays as pick.
                        if (pick == null || chosen)
                        {
                            pick = o;
                            if (chosen) { break; }
                        }
                    }
                }
                if (!nodeSource && pick == null) { continue; }

                // This is recomputed from the final pick, so applying is true only when the node
                // is allocated and its chosen option index is the pick's index.
                bool applying = pick != null && alloc && p.ChoiceOf(n.Id) == n.Options.IndexOf(pick);
                // Node size is the tiebreaker between equals, so a Keystone still wins over a
                // small diamond that happens to touch the stat too.
                int score = (applying ? 20 : alloc && nodeSource ? 10 : 0) + (n.Size == NodeSize.Keystone ? 4 : n.Size == NodeSize.Notable ? 3 : n.IsDiamond ? 2 : 1);
                // The strict greater-than keeps the first node reached among equal scores. Option
                // art carries over only when the option is the sole source or is the one applying,
                // so a node that sources through its own mods with an unapplied option shows node
                // art.
                if (score > bestScore) { bestScore = score; best = n; bestOpt = pick != null && (!nodeSource || applying) ? pick : null; }
            }

            Sprite s = null;
            if (best != null)
            {
                // Prefer the art the option calls for over the node's own icon, so the glyph
                // says which option actually applied.
                if (bestOpt != null && !string.IsNullOrEmpty(bestOpt.Icon)) { s = UI.UiKit.IconByKey(bestOpt.Icon); }
                // Node art is the fallback when there is no option icon or the key lookup returned
                // null. Diamonds use mastery art.
                if (s == null) { s = best.IsDiamond ? UI.UiKit.MasteryIcon(best) : UI.UiKit.NodeIcon(best); }
                // The diagnostic entry is the node id, plus " / " and the option name when option
                // art was chosen. It is "-" when nothing matched.
                Picked[statusKey] = best.Id + (bestOpt != null ? " / " + bestOpt.Name : "");
            }
            else
            {
                Picked[statusKey] = "-";
            }
            cache[statusKey] = new KeyValuePair<int, Sprite>(key, s);
            PickedSprite[statusKey] = s;
            return s;
        }

        /// <summary>What node each status snapped to last refresh, for diagnostics.</summary>
        internal static readonly System.Collections.Generic.Dictionary<string, string> Picked = new System.Collections.Generic.Dictionary<string, string>();
        /// <summary>The sprite each status picked last refresh.</summary>
        internal static readonly System.Collections.Generic.Dictionary<string, Sprite> PickedSprite = new System.Collections.Generic.Dictionary<string, Sprite>();
        private static readonly Dictionary<string, KeyValuePair<int, Sprite>> cache = new Dictionary<string, KeyValuePair<int, Sprite>>();
    }
}
