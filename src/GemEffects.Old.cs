using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Effects of socketed gems that depend on the tree around them: stats
    /// scaled by the allocated path from a socket, the nodes a gem's area
    /// grants or mutes, the lines its tears add to node tooltips, and the
    /// gates its extra-start affixes open.
    /// </summary>
    public static class GemEffects
    {
        static bool Has(Jewels.Gem g, LootAffixes.Def d)
        {
            // Compared by Id only; duplicate rolls of the same affix count once.
            foreach (var r in g.Affixes) if (r.Id == d.Id) return true;
            return false;
        }

        static LootAffixes.Rolled Get(Jewels.Gem g, LootAffixes.Def d)
        {
            // Returns the first matching roll; any later roll with the same Id is ignored.
            foreach (var r in g.Affixes) if (r.Id == d.Id) return r;
            return null;
        }

        /// <summary>The summed <see cref="LootAffixes.CorruptMagicEffect"/>
        /// values of the socketed gems, as a fraction.</summary>
        public static float CorruptMagicBoost(Progress pr)
        {
            if (pr == null) return 0f;
            float sum = 0f;
            foreach (var s in Jewels.Socketed(pr))
                foreach (var a in s.Gem.Affixes)
                    if (a.Id == LootAffixes.CorruptMagicEffect.Id) sum += a.Value / 100f;
            return sum;
        }

        /// <summary>Whether an item is a corrupted Magic item.</summary>
        public static bool CorruptMagic(ItemDrop.ItemData it)
            => it != null && Rarity.Of(it) == ItemRarity.Magic && ItemCorruption.Is(it);

        /// <summary>How many socketed gems of a kind with a base hold a
        /// corrupted Magic item — one per gem.</summary>
        public static int CorruptMagicCount(Progress pr)
        {
            int n = 0;
            foreach (var s in Jewels.Socketed(pr))
                if (s.Gem.Kind.Base != null && CorruptMagic(Jewels.ItemOf(s.Gem))) n++;
            return n;
        }

        /// <summary>The mods of the socketed gems that need the whole tree in
        /// hand: stats per node of a socket's path, a share per dead crown,
        /// unique stats and an elemental resistance penalty.</summary>
        public static void AddStats(StatSet target, Progress pr)
        {
            if (target == null || pr == null) return;
            var gems = Jewels.Socketed(pr);
            // Crowns are counted over all socketed gems first, so every crown share scales with
            // the full count, for example 3 crowns times 2 gives 6.
            int crowns = 0;
            foreach (var s in gems) if (s.Gem.Kind.Family == "dead-crown") crowns++;

            foreach (var s in gems)
            {
                string socket = s.Name;
                foreach (var m in s.Gem.Affixes)
                {
                    // A gem mod taken as a penalty goes no further down this chain.
                    if (WombOfCorruption.AddPenalty(target, m)) continue;
                    if (m.Id == LootAffixes.PathStat.Id)
                    {
                        // Scaled by the length of the allocated path from the socket.
                        int n = PathLength(pr, socket);
                        // A socket with no allocated path adds nothing, rather than a zero-valued
                        // mod.
                        if (n <= 0) continue;
                        var per = LootAffixes.ModOf(m);
                        // ModOf is called fresh for each use, so scaling it here leaves the next
                        // use unchanged; TrailSummary relies on this when it builds per and total.
                        per.Value *= n;
                        target.AddAll(new[] { per });
                    }
                    else if (m.Id == LootAffixes.CrownShare.Id)
                    {
                        var per = LootAffixes.ModOf(m);
                        per.Value *= crowns;
                        target.AddAll(new[] { per });
                    }
                    else if (m.Id == LootAffixes.UniqueStat.Id)
                    {
                        target.AddAll(new[] { LootAffixes.ModOf(m) });
                    }
                    else if (m.Id == LootAffixes.RingResist.Id)
                    {
                        foreach (var ele in new[] { Subject.Fire, Subject.Frost, Subject.Lightning })
                            target.AddAll(new[] { new Mod(Stat.ResistancePct, -m.Value / 100f, false) { Overs = new[] { ele } } });
                    }
                }
            }
        }

        /// <summary>For the gem in the given socket with a path stat: the
        /// per-node mod, the node count and the total.</summary>
        public static bool TrailSummary(Progress pr, string socket, out Jewels.Gem gem, out Mod per, out Mod total, out int nodes)
        {
            // Out values are set first so they are defined even when the method returns false.
            gem = null; per = total = default(Mod); nodes = 0;
            foreach (var s in Jewels.Socketed(pr))
            {
                if (s.Name != socket) continue;
                var r = Get(s.Gem, LootAffixes.PathStat);
                // Only the first socket with this name is looked at; if its gem has no path stat,
                // no later socket is tried.
                if (r == null) return false;
                gem   = s.Gem;
                per   = LootAffixes.ModOf(r);
                nodes = PathLength(pr, socket);
                total = LootAffixes.ModOf(r);
                total.Value *= nodes;
                return true;
            }
            return false;
        }

        // ---------------------------------------------------- Deep Trail

        /// <summary>Walks the outgoing links from the socket through allocated
        /// nodes other than the root. Reaching a gate that is allowed and not
        /// opened by a gem ends the walk at the current distance.</summary>
        public static int PathLength(Progress pr, string socket)
        {
            if (pr == null || socket == null || !Tree.Nodes.ContainsKey(socket)) return 0;
            // Breadth-first, so each node gets its shortest distance from the socket, and a node
            // seen once is never seen again.
            var length = new Dictionary<string, int> { [socket] = 0 };
            var queue = new Queue<string>();
            queue.Enqueue(socket);
            while (queue.Count > 0)
            {
                string cur  = queue.Dequeue();
                int    dist = length[cur];
                if (!Tree.Nodes.TryGetValue(cur, out var n)) continue;
                foreach (var next in TreeTraversal.Outgoing(n))
                {
                    if (length.ContainsKey(next)) continue;
                    // The gate is checked before allocation, so an allowed gate that no gem opened
                    // stops the whole walk at once and returns the distance of the node that leads
                    // to it.
                    if (Tree.IsGate(next) && pr.GateAllowed(next) && !pr.JewelGates.Contains(next)) return dist;
                    // The root is never counted, even when it is allocated.
                    if (!pr.Allocated.Contains(next) || next == "root") continue;
                    length[next] = dist + 1;
                    queue.Enqueue(next);
                }
            }
            // When no such gate is met, the result is 0 however far the walk went, so a path only
            // counts when it ends at a gate.
            return 0;
        }

        // ---------------------------------------------------- Unnatural Press

        static bool OrdinarySmall(Node n) => n.Size == NodeSize.Small && !n.IsMastery && !n.Broken;

        /// <summary>What the gems in tree areas do: the nodes they grant, the
        /// allocated nodes they mute, and the extra mods they add.</summary>
        public sealed class AreaFx
        {
            public readonly HashSet<string> Granted = new HashSet<string>();
            public readonly HashSet<string> Muted   = new HashSet<string>();
            public readonly List<Mod>       Extra   = new List<Mod>();
            public bool Empty => Granted.Count == 0 && Muted.Count == 0 && Extra.Count == 0;
        }

        public static AreaFx Areas(Progress pr)
        {
            var fx = new AreaFx();
            if (pr == null) return fx;
            foreach (var a in TreeAreas.Jewels_(pr, true))
            {
                var gem = a.Gem;
                // Unidentified gems have no effect on their area.
                if (gem == null || gem.Unidentified) continue;
                bool choir  = Has(gem, LootAffixes.ChoirSmall);
                var  tearS  = Get(gem, LootAffixes.TearSmall);
                var  tearN  = Get(gem, LootAffixes.TearNotable);
                if (!choir && tearS == null && tearN == null) continue;
                foreach (var n in TreeAreas.Members(a))
                {
                    bool owned = pr.IsAllocated(n.Id);
                    if (choir)
                    {
                        // The choir grants only small nodes that are not already allocated, so
                        // nothing is granted twice.
                        if (OrdinarySmall(n) && !owned) fx.Granted.Add(n.Id);
                        // Muting requires a second choir affix and applies to notables and
                        // masteries whether or not they are allocated.
                        if ((n.Size == NodeSize.Notable || n.Size == NodeSize.Mastery) && Has(gem, LootAffixes.ChoirNotable))
                            fx.Muted.Add(n.Id);
                    }
                    if (!owned) continue;   // a tear speaks only while its node is yours
                    // A fresh mod is added for each owned node that allows it, so five matching
                    // small nodes add five copies.
                    if (tearS != null && OrdinarySmall(n) && JewelStrongMods.Allowed(n, LootAffixes.ModOf(tearS))) fx.Extra.Add(LootAffixes.ModOf(tearS));
                    if (tearN != null && n.Size == NodeSize.Notable && JewelStrongMods.Allowed(n, LootAffixes.ModOf(tearN))) fx.Extra.Add(LootAffixes.ModOf(tearN));
                }
            }
            return fx;
        }

        /// <summary>The tooltip lines the tears of the gems whose area holds
        /// the node add to it.</summary>
        public static List<string> TearLines(Progress pr, Node n)
        {
            var lines = new List<string>();
            if (pr == null || n == null) return lines;
            foreach (var a in TreeAreas.Jewels_(pr, true))
            {
                var gem = a.Gem;
                if (gem == null || gem.Unidentified || !TreeAreas.Affects(a, n)) continue;
                // Masteries and other sizes get no tear line.
                var r = OrdinarySmall(n) ? Get(gem, LootAffixes.TearSmall) : n.Size == NodeSize.Notable ? Get(gem, LootAffixes.TearNotable) : null;
                if (r != null && JewelStrongMods.Allowed(n, LootAffixes.ModOf(r))) lines.Add(StatText.DescribeMod(LootAffixes.ModOf(r)));
            }
            return lines;
        }

        /// <summary>The gates opened by the <see cref="LootAffixes.ExtraStart"/>
        /// affixes of gems in reachable sockets, other than the excepted one,
        /// that are not already allowed on their own.</summary>
        public static HashSet<string> Gates(Progress pr, HashSet<string> reachable, string except = null)
        {
            var gates = new HashSet<string>();
            foreach (var s in Jewels.Socketed(pr))
            {
                if (s.Name == except) continue;
                var g = Get(s.Gem, LootAffixes.ExtraStart);
                string gate = g == null || g.Ref == null ? null
                    : Tree.IsGate(g.Ref) ? g.Ref : TreePaths.GateOf(LootAffixes.PathOf(g.Ref));
                // A gate already allowed on its own is left out, as is a gem whose socket the
                // caller cannot reach.
                if (gate != null && Tree.IsGate(gate) && !pr.GateAllowedOwn(gate) && reachable.Contains(s.Name))
                    gates.Add(gate);
            }
            return gates;
        }
    }
}
