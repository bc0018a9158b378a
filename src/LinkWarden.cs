/*
 * Holds one constant string key; const values are copied into calling assemblies when they are
 * built. Also holds the warden's node pairs and the local player's choices among them, saved on
 * the player under SaveKey as "<pair id>:notable" / "<pair id>:small", comma-joined.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PassiveTree
{
    public static class LinkWarden
    {
        public const string Key = "asc-link-warden";

        /// <summary>A minor and a notable node joined by one link; a pending pair cannot be taken.</summary>
        public class Pair
        {
            public string Id, Title, Description;
            public Mod[] Minor, Notable;
            public bool Pending;
        }

        // The pairs were lost: no file of the first commit holds their ids, titles or stats.
        public static readonly Pair[] Pairs = new Pair[0];

        // Its own key, apart from ClassTrees.SaveKey(Key), whose reader would drop these entries.
        const string SaveKey = "pt." + Key + ".choices";

        public static HashSet<string> Choices(Player p)
        {
            var held = new HashSet<string>(StringComparer.Ordinal);
            if (p != null && p.m_customData.TryGetValue(SaveKey, out string raw))
                foreach (string c in raw.Split(',')) if (c.Length > 0) held.Add(c);
            return held;
        }

        /// <summary>
        /// Gives back a held node, or takes it while fewer than four of its kind are held; true when
        /// the choice changed.
        /// </summary>
        public static bool Toggle(string id, bool notable)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            var held = Choices(p); string kind = notable ? ":notable" : ":small";
            if (!held.Remove(id + kind))
            {
                Pair pair = Array.Find(Pairs, x => x.Id == id);
                if (pair == null || pair.Pending || held.Count(c => c.EndsWith(kind, StringComparison.Ordinal)) >= 4) return false;
                held.Add(id + kind);
            }
            p.m_customData[SaveKey] = string.Join(",", held.OrderBy(x => x, StringComparer.Ordinal));
            return true;
        }
    }
}
