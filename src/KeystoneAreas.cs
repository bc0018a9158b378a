/*
 * Collects, for the local player only, mod rows on counted tree nodes whose subjects name the
 * keystone area plus a small or notable passive kind. Refresh must run first: it fills the shared
 * grant list and hash, calling TreeAreas.Invalidate only when the hash changes. Of matches grants
 * to nodes inside a keystone area, while Add sums them into stats and Lines formats tooltip text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static class KeystoneAreas
    {
        public sealed class Grant
        {
            public Mod Row;
            public bool Small;
            public string From;
        }

        /// <summary>
        /// Shared between Refresh and all readers; grantsOf records whose nodes filled the list, so
        /// On rejects a Progress owned by anyone else.
        /// </summary>
        static readonly List<Grant> grants = new List<Grant>();
        static int hash = 17;
        static Player grantsOf;

        public static int LastSmall;
        public static int LastNotable;

        public static float Radius { get { return LootAffixes.RadiusUnits[0]; } }

        public static int Hash { get { return hash; } }

        static bool IsArea(Subject s) { return s == Subject.NearKeystone; }
        static bool IsKind(Subject s) { return s == Subject.SmallPassive || s == Subject.NotablePassive; }

        public static void Refresh(Player p, Progress pr)
        {
            // Cleared first, so a null or non-local player leaves no grants and a hash of 17.
            grants.Clear(); grantsOf = p;
            int h = 17;
            if (p != null && p == Player.m_localPlayer)
            {
                foreach (var pair in ClassTrees.CountedNodes(p, pr))
                {
                    Node n = pair.Item1;
                    if (n == null || n.Mods == null) continue;
                    foreach (Mod m in n.Mods)
                    {
                        if (m.Overs == null) continue;
                        bool area = false, small = false, notable = false;
                        // Subjects other than the area and the two kinds are kept so the row keeps
                        // its remaining conditions; with none left, Overs becomes null.
                        List<Subject> rest = new List<Subject>();
                        foreach (Subject s in m.Overs)
                        {
                            if (IsArea(s)) area = true;
                            else if (s == Subject.SmallPassive) small = true;
                            else if (s == Subject.NotablePassive) notable = true;
                            else rest.Add(s);
                        }
                        // A row needs the area subject and at least one kind; one naming both
                        // kinds yields two grants.
                        if (!area || !(small || notable)) continue;
                        Mod row = m;
                        row.Overs = rest.Count > 0 ? rest.ToArray() : null;
                        string from = n.Title;
                        if (small) { grants.Add(new Grant { Row = row, Small = true, From = from }); h = h * 31 + 1; }
                        if (notable) { grants.Add(new Grant { Row = row, Small = false, From = from }); h = h * 31 + 2; }
                        // Example: from 17, a small-only row gives 17*31+1 = 528 before key and
                        // value are folded in, so node and row order change the hash too.
                        h = (h * 31 + (int)row.Key) * 31 + row.Value.GetHashCode();
                    }
                }
            }
            // Equal hashes skip invalidation on repeated refreshes.
            if (h != hash)
            {
                hash = h;
                TreeAreas.Invalidate();
            }
        }

        public static bool On(Progress pr)
        {
            return pr != null && grants.Count > 0
                && pr.Owner != null && pr.Owner == grantsOf;
        }

        public static IEnumerable<Node> Keystones(Progress pr)
        {
            foreach (Node n in Tree.Nodes.Values)
            {
                if (n != null && n.Size == NodeSize.Keystone && !ClassTrees.IsClassNode(n)
                    && TreeAreas.Visible(n, pr)) yield return n;
            }
        }

        /// <summary>
        /// Mastery nodes never count as small, and broken nodes match neither kind.
        /// </summary>
        static bool Small(Node n) { return n.Size == NodeSize.Small && !n.IsMastery && !n.Broken; }

        static bool Notable(Node n) { return n.Size == NodeSize.Notable && !n.Broken; }

        public static bool Inside(Progress pr, Node n)
        {
            if (!On(pr) || n == null || ClassTrees.IsClassNode(n)) return false;
            foreach (TreeAreas.Area a in TreeAreas.All(pr, false))
            {
                if (a.Kind == TreeAreas.Kind.Keystone && TreeAreas.Affects(a, n)) return true;
            }
            return false;
        }

        public static IEnumerable<Grant> Of(Progress pr, Node n)
        {
            // The grant's Small flag must match the node's kind, and JewelStrongMods.Allowed can
            // still drop a row.
            if (n == null || (!Small(n) && !Notable(n))) yield break;
            if (!Inside(pr, n)) yield break;
            bool small = Small(n);
            foreach (Grant g in grants)
            {
                if (g.Small != small || !JewelStrongMods.Allowed(n, g.Row)) continue;
                yield return g;
            }
        }

        public static void Add(StatSet target, Progress pr, IEnumerable<string> allocated)
        {
            // Reset before the guard so a skipped call reports zero, not stale counts.
            LastSmall = LastNotable = 0;
            if (target == null || !On(pr) || allocated == null) return;
            // Duplicate ids count once; null or unknown ids are ignored.
            HashSet<string> seen = new HashSet<string>();
            foreach (string id in allocated)
            {
                Node n;
                if (id == null || !seen.Add(id) || !Tree.Nodes.TryGetValue(id, out n)) continue;
                foreach (Grant g in Of(pr, n))
                {
                    target.AddAll(new[] { g.Row });
                    if (g.Small) LastSmall++; else LastNotable++;
                }
            }
        }

        public static List<string> Lines(Progress pr, Node n)
        {
            List<string> rows = new List<string>();
            foreach (Grant g in Of(pr, n))
            {
                // {0} receives the row's description and {1} the granting node's title.
                rows.Add(string.Format(L.Id("ui.asc.keystone-area.line", "{0} ({1}, near a keystone)"),
                    StatText.DescribeMod(g.Row), g.From));
            }
            return rows;
        }
    }
}
