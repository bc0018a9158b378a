/*
 * Fills the passive tree's content in one pass from FillContent. Mastery nodes are sorted into six
 * angular sectors, and each mechanic from Mechanics() puts seven claims into its gate sector.
 * Balance trims or pads those claims to the sector's mastery count, Scatter deals them out, and
 * SeparateOne trades neighbours apart. The node-id-to-mechanic map `of` that results is what every
 * later step reads: masteries take the mechanic's title and options, FillRuns hands chains of
 * small and notable nodes that mechanic's small bonuses, and Cross nodes share one convenience
 * list. Because the final sweep skips any node that already has a Category, each earlier Shelve
 * call decides which nodes that sweep may still touch.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// TreeReforged — the profession nodes earn their name.
    ///
    /// Till now every mastery was the same quiet currency: a daisy wheel of tiny
    /// numbers, bought with dots the game gives away. What wears the name opens
    /// it. The home interior is where the tree holds still a while, so it is
    /// where the game’s conveniences are gathered — enough of them that owning
    /// all of them is a real thing to do.
    /// </summary>
    public static partial class TreeR
    {
        /// <summary>
        /// The five convenience choices, each granting its stat at 1; FillContent builds this list
        /// once and gives the same instance to every Cross node.
        /// </summary>
        static List<NodeOption> QolOptions()
        {
            var o = new List<NodeOption>();
            o.Add(Opt("Shoulder the Doors",     (Stat.PushDoors,     1f)));
            o.Add(Opt("From Nearby Chests",   (Stat.CraftFromChests, 1f)));
            o.Add(Opt("Under Open Sky",   (Stat.CraftNoRoof,     1f)));
            o.Add(Opt("Sleep by the Fire",      (Stat.SleepByFire,   1f)));
            o.Add(Opt("Grave Marker",           (Stat.DeathPin,      1f)));
            return o;
        }

        /// <summary>
        /// Builds one named option holding a mod for each (stat, value) pair, in the order given;
        /// passing no pairs yields an option with an empty Mods list.
        /// </summary>
        static NodeOption Opt(string name, params (Stat s, float v)[] mods)
        {
            var o = new NodeOption { Name = name };
            foreach ((Stat s, float v) in mods) o.Mods.Add(new Mod(s, v, false));
            return o;
        }

        // The folder a node is shelved under, and the words it can be found by.
        // Replacing the tags outright is what keeps the small numbers out of it,
        // whatever they happen to be called — the same call they already use.
        static void Shelve(Node n, string cat, string[] tags)
        {
            n.Category = cat;
            n.Tags.Clear();
            // A null tags array leaves the node with no tags at all.
            if (tags != null) n.Tags.AddRange(tags);
        }

        /// <summary>
        /// Mastery nodes also get a MasteryId of "reforged:" plus the key, so every mastery dealt
        /// the same mechanic ends up with the same id; smaller nodes keep whatever MasteryId they
        /// had.
        /// </summary>
        static void Shelve(Node n, TreeR.Mech m)
        {
            Shelve(n, m.Cat, m.Tags);
            if (n.Size == NodeSize.Mastery) n.MasteryId = "reforged:" + m.Key;
        }

        /// <summary>
        /// An id beginning with "k" is never skeleton; otherwise it is skeleton only when it begins
        /// with one of the six listed prefixes.
        /// </summary>
        static bool IsSkeleton(string id)
        {
            if (id.StartsWith("k")) return false;
            return id.StartsWith("g") || id.StartsWith("c2_") || id.StartsWith("c3_")
                || id.StartsWith("sp") || id.StartsWith("sd") || id.StartsWith("br");
        }

        /// <summary>
        /// Groups the non-skeleton nodes into connected pieces with an iterative depth-first search
        /// over Links, treating skeleton nodes as walls. A node is marked seen when pushed, not
        /// when popped, so none is pushed twice; link ids absent from Tree.Nodes are skipped, and a
        /// node with no usable links forms a cluster of one.
        /// </summary>
        static List<List<Node>> FindClusters()
        {
            var seen = new HashSet<string>();
            var clusters = new List<List<Node>>();

            foreach (Node start in Tree.Nodes.Values)
            {
                if (IsSkeleton(start.Id) || seen.Contains(start.Id)) continue;

                var cl = new List<Node>();
                var stack = new Stack<Node>();
                stack.Push(start);
                seen.Add(start.Id);

                while (stack.Count > 0)
                {
                    Node n = stack.Pop();
                    cl.Add(n);
                    foreach (string id in n.Links)
                    {
                        if (seen.Contains(id) || IsSkeleton(id)) continue;
                        if (!Tree.Nodes.TryGetValue(id, out Node other)) continue;
                        seen.Add(id);
                        stack.Push(other);
                    }
                }

                clusters.Add(cl);
            }

            return clusters;
        }

        /// <summary>
        /// Sector 0–5 of a position about the origin. Subtracting 90 measures the angle from
        /// straight up (+y) counterclockwise, Repeat wraps it into [0,360), and rounding rather
        /// than flooring centres each sector on a multiple of TieBow; the % 6 folds any index of
        /// six or more back into range.
        /// </summary>
        static int SectorOf(Vector2 p)
        {
            float ang = Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg;
            int i = Mathf.RoundToInt(Mathf.Repeat(ang - 90f, 360f) / TieBow) % 6;
            return i;
        }

        /// <summary>
        /// Ring tier by distance from centre, used to index TierScale: e.g. r = 2000 fails the
        /// first test and passes the second, giving 1.
        /// </summary>
        static int TierOf(float r)
        {
            if (r < 1900f) return 0;
            if (r < 2750f) return 1;
            if (r < 3600f) return 2;
            return 3;
        }

        public static void FillContent()
        {
            var mechs = Mechanics();

            // Only Mastery-size nodes are bucketed, so Scatter fills `of` with mastery ids alone.
            var bySec = new List<Node>[6];
            for (int i = 0; i < 6; i++) bySec[i] = new List<Node>();

            foreach (Node n in Tree.Nodes.Values)
            {
                if (n.Size != NodeSize.Mastery) continue;
                bySec[SectorOf(n.Pos)].Add(n);
            }

            var want = new List<Mech>[6];
            for (int i = 0; i < 6; i++) want[i] = new List<Mech>();
            foreach (Mech m in mechs)
            {
                // A branch with no match falls back to sector 0 rather than being dropped.
                int g = GateOf(m.B);
                if (g < 0) g = 0;
                for (int k = 0; k < 7; k++) want[g].Add(m);
            }
            // Balance makes each sector's claim count match its mastery count where it can, so
            // Scatter below usually empties both lists together.
            Balance(want, bySec);

            var of = new Dictionary<string, Mech>();
            // Positions each mechanic already holds; one dictionary serves all six Scatter calls.
            var placed = new Dictionary<Mech, List<Vector2>>();
            foreach (Mech m in mechs) placed[m] = new List<Vector2>();
            for (int i = 0; i < 6; i++) Scatter(bySec[i], want[i], of, placed);
            // After dealing, trades assignments within each sector so mechanics sit at least
            // MinGap from themselves where a trade helps.
            Separate(bySec, of);

            OrderByDepth(bySec, of);
            PurifyFirstRing(bySec, of);
            PlaceKeystones();
            HangKeystone(BareHands, 2500f, 40f);

            var use = new Dictionary<Mech, int>();
            foreach (Mech m in mechs) use[m] = 0;
            foreach (KeyValuePair<string, Mech> k in of) use[k.Value]++;

            // Each mechanic gets one fresh option list built from its Opts in order (the modulo
            // never wraps, since n equals the length); that list object is then shared by every
            // mastery dealt to it.
            var options = new Dictionary<Mech, List<NodeOption>>();
            foreach (Mech m in mechs)
            {
                int n = m.Opts.Length;
                var perm = new List<NodeOption>();
                for (int i = 0; i < n; i++)
                {
                    var (name, mods) = m.Opts[i % m.Opts.Length];
                    var o = new NodeOption { Name = name };
                    foreach ((Stat s, float v) in mods) o.Mods.Add(new Mod(s, v, false));
                    perm.Add(o);
                }
                options[m] = perm;
            }

            // Only masteries Scatter assigned are dressed; an unassigned one stays out of
            // `masteries`, so FillRuns never treats it as an anchor.
            var masteries = new List<Node>();
            foreach (Node n in Tree.Nodes.Values)
            {
                if (n.Size != NodeSize.Mastery) continue;
                if (!of.TryGetValue(n.Id, out Mech m)) continue;
                n.Name = m.Title;
                n.Options = options[m];
                n.DefaultChoice = 0;
                n.Icon = m.Icon;
                Shelve(n, m);
                masteries.Add(n);
            }

            // FillRuns must follow the loop above: it reads `masteries` as anchors and shelves the
            // plain nodes it reaches, which keeps them out of the final sweep.
            FillRuns(masteries, of);
            Demote(masteries, of);

            var qol = QolOptions();
            foreach (Node n in Tree.Nodes.Values)
            {
                if (n.Size != NodeSize.Cross) continue;
                n.Name    = "Mastery of Conveniences";
                n.Options = qol;
                n.DefaultChoice = 0;
                n.Icon    = "homestead";
                Shelve(n, QolCat, QolTags);
            }

            // Final sweep over nodes nothing above has shelved: start, travel and socket nodes get
            // fixed shelves, and any other node borrows the mechanic of the straight-line closest
            // mastery.
            foreach (Node n in Tree.Nodes.Values)
            {
                if (n.Category != null) continue;

                if (n.Size == NodeSize.Start)
                {
                    Shelve(n, RootCat, RootTags);
                    continue;
                }

                if (n.Size == NodeSize.Travel)
                {
                    Shelve(n, AttrCat, AttrTags);
                    n.Icon = "attr-plus";
                    continue;
                }

                if (n.Size == NodeSize.Socket)
                {
                    Shelve(n, "Socket", new[] { "socket", "insert" });
                    continue;
                }

                Mech m = Nearest(masteries, of, n.Pos);
                // Nearest returns null only when `masteries` is empty, and the node is then left
                // unshelved.
                if (m != null)
                {
                    n.Name = m.Short;
                    Shelve(n, m);
                    // A node that already has mods keeps them; an empty one gets the mechanic's
                    // first small bonus scaled by its own ring, e.g. a node 3000 from centre uses
                    // TierScale[2].
                    if (n.Mods.Count == 0)
                    {
                        var (s, v) = m.Smalls[0];
                        n.Mods.Add(new Mod(s, Round(v * TierScale[TierOf(n.Pos.magnitude)], s), false));
                    }
                }
            }

            // These run after all shelving, so they see the final names and categories.
            FirstRing();
            ApplyHandmade();
            NothingLost(masteries, of);
            BalanceWeapons(of);
            BalanceMoveSpeed(of);
        }

        /// <summary>
        /// Returns the first index 0–5 whose entry in Of equals b, or -1; FillContent turns -1 into
        /// sector 0.
        /// </summary>
        static int GateOf(Branch b)
        {
            for (int i = 0; i < 6; i++) if (Of[i] == b) return i;
            return -1;
        }

        /// <summary>
        /// Closest assigned mastery by squared distance, which orders the same as distance without
        /// a square root; ties keep the earlier mastery. Every entry in `masteries` has a key in
        /// `of`, so the lookup cannot miss.
        /// </summary>
        static Mech Nearest(List<Node> masteries, Dictionary<string, Mech> of, Vector2 p)
        {
            Mech best = null; float bd = float.MaxValue;
            for (int i = 0; i < masteries.Count; i++)
            {
                float d = (masteries[i].Pos - p).sqrMagnitude;
                if (d < bd) { bd = d; best = of[masteries[i].Id]; }
            }
            return best;
        }

        /// <summary>
        /// Per sector, trims or pads the claim list to the number of masteries there. Trimming
        /// drops one copy of the most-claimed mechanic and stops once all are down to one, so no
        /// mechanic vanishes; padding adds to the least-claimed. Strict comparisons take the first
        /// mechanic met on ties, spreading changes round-robin: three mechanics at 7, 7, 7 facing
        /// 18 masteries become 6, 6, 6.
        /// </summary>
        static void Balance(List<Mech>[] want, List<Node>[] have)
        {
            for (int sec = 0; sec < 6; sec++)
            {
                var count = new Dictionary<Mech, int>();
                foreach (Mech m in want[sec])
                {
                    count.TryGetValue(m, out int c); count[m] = c + 1;
                }
                // A sector nobody gates into gets no claims, and its masteries stay unassigned.
                if (count.Count == 0) continue;

                // Each loop is capped at 5000 steps; List.Remove drops only the first matching
                // copy.
                for (int guard = 0; guard < 5000 && want[sec].Count > have[sec].Count; guard++)
                {
                    Mech take = null; int most = 0;
                    foreach (KeyValuePair<Mech, int> kv in count)
                        if (kv.Value > most) { most = kv.Value; take = kv.Key; }
                    // With every mechanic down to one claim, the list can still outnumber the
                    // sector; Scatter then just runs out of masteries first.
                    if (take == null || most <= 1) break;
                    want[sec].Remove(take);
                    count[take] = most - 1;
                }

                for (int guard = 0; guard < 5000 && want[sec].Count < have[sec].Count; guard++)
                {
                    Mech give = null; int least = int.MaxValue;
                    foreach (KeyValuePair<Mech, int> kv in count)
                        if (kv.Value < least) { least = kv.Value; give = kv.Key; }
                    if (give == null) break;
                    want[sec].Add(give);
                    count[give] = least + 1;
                }
            }
        }

        /// <summary>
        /// Deals a sector's masteries in rounds. Each round walks the dealt order starting one
        /// place further along than the last, so no mechanic always goes first, and each mechanic
        /// still in need takes one node per round. Dealing ends when the pool empties or no
        /// mechanic needs more, leaving any spare masteries without an entry in `of`.
        /// </summary>
        static void Scatter(List<Node> nodes, List<Mech> demand, Dictionary<string, Mech> of, Dictionary<Mech, List<Vector2>> placed)
        {
            var pool = new List<Node>(nodes);

            // How many nodes each mechanic is to get.
            var need = new Dictionary<Mech, int>();
            var order = new List<Mech>();
            foreach (Mech m in demand)
            {
                if (!need.ContainsKey(m)) { need[m] = 0; order.Add(m); }
                need[m]++;
            }
            // The round order is a dealt one, not the one the ledger lists in.
            // Left alone, every ledger reads in step with it, so each section's
            // nearest mastery is whichever happens to be dealt first — and "the
            // iron you started with lives up the left" said nothing.
            order.Sort((a, b) => (Hash(a.Key) % 997u).CompareTo(Hash(b.Key) % 997u));

            int round = 0;
            while (pool.Count > 0)
            {
                bool any = false;
                for (int k = 0; k < order.Count && pool.Count > 0; k++)
                {
                    Mech m = order[(round + k) % order.Count];
                    if (need[m] <= 0) continue;
                    any = true;

                    var have = placed[m];
                    int pick = 0;
                    float best = -1f;

                    // First down a mechanic goes anywhere. After that, the node
                    // that keeps it farthest from what it already has — so each
                    // one grows in its own patch instead of cramming in next to
                    // the last.
                    if (have.Count == 0)
                    {
                        pick = (int)(Hash(m.Key) % (uint)pool.Count);
                    }
                    else
                    {
                        // Farthest-point choice: for each free node, the squared distance to the
                        // nearest position the mechanic already holds; the largest wins, and ties
                        // go to the earlier node.
                        for (int i = 0; i < pool.Count; i++)
                        {
                            float near = float.MaxValue;
                            for (int h = 0; h < have.Count; h++)
                                near = Mathf.Min(near, (have[h] - pool[i].Pos).sqrMagnitude);
                            if (near > best) { best = near; pick = i; }
                        }
                    }

                    Node node = pool[pick];
                    pool.RemoveAt(pick);
                    // `of` and `placed` are written together, so every held position belongs to an
                    // assigned node.
                    of[node.Id] = m;
                    have.Add(node.Pos);
                    need[m]--;
                }
                if (!any) break;
                round++;
            }
        }

        static void Separate(List<Node>[] bySec, Dictionary<string, Mech> of)
        {
            for (int s = 0; s < 6; s++) SeparateOne(bySec[s], of);
        }

        /// <summary>
        /// Up to six passes over one sector. A node closer than MinGap to its own mechanic tries
        /// trading with each node of another mechanic, writing the swap into `of`, scoring it and
        /// undoing it; the trade with the largest positive gain is kept. HomeOnly mechanics never
        /// move in either role, and a pass with no trade ends the loop early.
        /// </summary>
        static void SeparateOne(List<Node> all, Dictionary<string, Mech> of)
        {
            for (int pass = 0; pass < 6; pass++)
            {
                bool moved = false;
                for (int i = 0; i < all.Count; i++)
                {
                    Node a = all[i];
                    if (!of.TryGetValue(a.Id, out Mech ma)) continue;
                    if (HomeOnly.Contains(ma.Key)) continue;
                    if (Gap(all, of, ma, a) >= MinGap) continue;

                    // No legal place by this one's name: let a neighbour have it.
                    float bestGain = 0f;
                    Node bestJ = null;
                    for (int j = 0; j < all.Count; j++)
                    {
                        Node b = all[j];
                        if (!of.TryGetValue(b.Id, out Mech mb) || mb == ma) continue;
                        if (HomeOnly.Contains(mb.Key)) continue;

                        // Scored as the worse of the two gaps, so a trade that rescues one node by
                        // crowding the other is not taken.
                        float before = Mathf.Min(Gap(all, of, ma, a), Gap(all, of, mb, b));
                        // Trial swap; both entries are restored on the next line before the next
                        // candidate is tried.
                        of[a.Id] = mb; of[b.Id] = ma;
                        float after = Mathf.Min(Gap(all, of, ma, b), Gap(all, of, mb, a));
                        of[a.Id] = ma; of[b.Id] = mb;

                        if (after - before > bestGain)
                        {
                            bestGain = after - before;
                            bestJ = b;
                        }
                    }

                    if (bestJ != null)
                    {
                        Mech tmp = of[bestJ.Id];
                        of[a.Id] = tmp;
                        of[bestJ.Id] = ma;
                        moved = true;
                    }
                }
                if (!moved) break;
            }
        }

        // ---------------------------------------------------------------------

        static float Gap(List<Node> all, Dictionary<string, Mech> of, Mech m, Node self)
        {
            // Straight-line distance to the nearest other node holding the same mechanic; a node
            // with none keeps float.MaxValue and so always passes the MinGap test.
            float best = float.MaxValue;
            for (int i = 0; i < all.Count; i++)
            {
                Node n = all[i];
                if (ReferenceEquals(n, self)) continue;
                if (!of.TryGetValue(n.Id, out Mech nm) || !ReferenceEquals(nm, m)) continue;
                best = Mathf.Min(best, (n.Pos - self.Pos).magnitude);
            }
            return best;
        }

        /// <summary>
        /// Gives each small and notable node one of its mechanic's small bonuses. Degree counts
        /// only links to such plain nodes and to anchors (assigned masteries and keystones);
        /// degree-2 nodes are strung into runs, and every other plain node becomes a run of one.
        /// Each run belongs to the anchor fewest hops from any of its nodes, with the straight-line
        /// nearest mastery as fallback; runs homed on a keystone are left untouched, since `of`
        /// holds only mastery ids.
        /// </summary>
        static void FillRuns(List<Node> masteries, Dictionary<string, Mech> of)
        {
            var plain = new HashSet<string>();
            foreach (Node n in Tree.Nodes.Values)
                if (n.Size == NodeSize.Small || n.Size == NodeSize.Notable) plain.Add(n.Id);

            var anchor = new HashSet<string>();
            foreach (Node n in masteries) anchor.Add(n.Id);
            foreach (Node n in Tree.Nodes.Values)
                if (n.Size == NodeSize.Keystone) anchor.Add(n.Id);

            var deg = new Dictionary<string, int>();
            foreach (string id in plain)
            {
                int d = 0;
                foreach (string nb in Tree.Nodes[id].Links)
                    if (plain.Contains(nb) || anchor.Contains(nb)) d++;
                deg[id] = d;
            }

            var chains = new List<List<Node>>();
            var taken = new HashSet<string>();

            foreach (string id in plain)
            {
                if (taken.Contains(id) || deg[id] != 2) continue;

                var ids = new List<string> { id };
                taken.Add(id);

                // The walk goes out through each neighbour of the seed in turn and stops at an
                // anchor, a node of another degree or one already taken; ids run along one side
                // then the other, which is harmless because only the run's members and midpoint
                // are used.
                foreach (string start in Neighbours(id, plain, anchor))
                {
                    string from = id, at = start;
                    while (plain.Contains(at) && !taken.Contains(at) && deg[at] == 2)
                    {
                        taken.Add(at);
                        ids.Add(at);

                        string next = null;
                        foreach (string nb in Neighbours(at, plain, anchor))
                            if (nb != from) { next = nb; break; }
                        if (next == null) break;

                        from = at;
                        at = next;
                    }
                }

                var run = new List<Node>();
                foreach (string sid in ids) run.Add(Tree.Nodes[sid]);
                chains.Add(run);
            }

            foreach (string id in plain)
            {
                if (taken.Contains(id)) continue;
                taken.Add(id);
                chains.Add(new List<Node> { Tree.Nodes[id] });
            }

            var near = NearestMastery(plain, anchor);

            var runsOf = new Dictionary<string, List<List<Node>>>();
            foreach (var run in chains)
            {
                string home = null;
                int hd = int.MaxValue;
                foreach (Node n in run)
                {
                    if (!near.TryGetValue(n.Id, out var s)) continue;
                    if (s.Item2 < hd) { hd = s.Item2; home = s.Item1; }
                }
                // Used when no anchor reaches any node of the run by hops.
                if (home == null) home = NearestById(masteries, run[0].Pos);
                if (home == null) continue;
                if (!runsOf.TryGetValue(home, out var list)) runsOf[home] = list = new List<List<Node>>();
                list.Add(run);
            }

            var taughtAt = new Dictionary<Mech, int>();
            var keys = new List<string>(runsOf.Keys);
            // Ordinal order of mastery ids fixes the order in which levels are handed out,
            // whatever order the dictionary keeps.
            keys.Sort(System.StringComparer.Ordinal);

            foreach (string mid in keys)
            {
                if (!of.TryGetValue(mid, out Mech m)) continue;

                Vector2 c = Tree.Nodes[mid].Pos;
                var runs = runsOf[mid];
                // Runs around one mastery go in angle order of their midpoints, from -π upward.
                runs.Sort((a, b) => Angle(Mid(a) - c).CompareTo(Angle(Mid(b) - c)));

                for (int ri = 0; ri < runs.Count; ri++)
                {
                    // The count is per mechanic across all its masteries, so successive runs walk
                    // m.Smalls and wrap: with three smalls, a mechanic's fourth run gets the first
                    // again.
                    taughtAt.TryGetValue(m, out int level);
                    taughtAt[m] = level + 1;

                    var (stat, delta) = m.Smalls[level % m.Smalls.Length];
                    // Tier comes from the run's midpoint, so every node in a run carries the same
                    // value.
                    float scale = TierScale[TierOf(Mid(runs[ri]).magnitude)];
                    float val = Round(delta * scale, stat);

                    foreach (Node n in runs[ri])
                    {
                        n.Mods.Clear();
                        n.Mods.Add(new Mod(stat, val, false));
                        n.Name = m.Short;
                        n.Icon = null;
                        Shelve(n, m);
                    }
                }
            }
        }

        /// <summary>
        /// Linked ids that are plain or anchors, the same filter deg counts, so its length equals
        /// deg.
        /// </summary>
        static List<string> Neighbours(string id, HashSet<string> plain, HashSet<string> anchor)
        {
            var r = new List<string>();
            foreach (string nb in Tree.Nodes[id].Links)
                if (plain.Contains(nb) || anchor.Contains(nb)) r.Add(nb);
            return r;
        }

        /// <summary>
        /// 32-bit FNV-1a over the string's UTF-16 chars, the multiply wrapping in the default
        /// unchecked context, with the top bit masked off so the result fits a non-negative int.
        /// </summary>
        static uint Hash(string s)
        {
            uint h = 2166136261u;
            for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619u; }
            return h & 0x7fffffffu;
        }

        /// <summary>
        /// Every run here starts from one id, so the divisor is never zero.
        /// </summary>
        static Vector2 Mid(List<Node> run)
        {
            Vector2 m = Vector2.zero;
            foreach (Node n in run) m += n.Pos;
            return m / run.Count;
        }

        /// <summary>
        /// Radians in -π..π, measured from +x.
        /// </summary>
        static float Angle(Vector2 v) { return Mathf.Atan2(v.y, v.x); }

        /// <summary>
        /// Returns null only for an empty list, and FillRuns then drops the run.
        /// </summary>
        static string NearestById(List<Node> masteries, Vector2 p)
        {
            string best = null; float bd = float.MaxValue;
            foreach (Node m in masteries)
            {
                float d = (m.Pos - p).sqrMagnitude;
                if (d < bd) { bd = d; best = m.Id; }
            }
            return best;
        }

        /// <summary>
        /// Multi-source breadth-first search from all anchors at once, stepping only through plain
        /// nodes: each plain node reached records the anchor whose wave got there first and its hop
        /// count. Anchors themselves and plain nodes no anchor reaches are absent from the result.
        /// </summary>
        static Dictionary<string, (string id, int d)> NearestMastery(HashSet<string> plain, HashSet<string> anchor)
        {
            var r = new Dictionary<string, (string, int)>();
            var q = new Queue<(string id, string owner, int d)>();
            foreach (string a in anchor) q.Enqueue((a, a, 0));
            var visited = new HashSet<string>(anchor);

            while (q.Count > 0)
            {
                var t = q.Dequeue();
                foreach (string nb in Tree.Nodes[t.id].Links)
                {
                    if (plain.Contains(nb) && !visited.Contains(nb))
                    {
                        // Marking on enqueue keeps the first, shortest distance; equal-distance
                        // ties go to whichever anchor was queued first.
                        visited.Add(nb);
                        r[nb] = (t.owner, t.d + 1);
                        q.Enqueue((nb, t.owner, t.d + 1));
                    }
                }
            }
            return r;
        }
    }
}
