/*
 * Turns socketed gems into character stats and into changes to the passive tree. Most methods walk
 * Jewels.Socketed as (socket id, gem) pairs and match each rolled affix by id against a
 * LootAffixes definition. AddStats folds those affixes into a StatSet, scaling some of them by
 * path length, crown count or socket effect. Areas and TearLines read the tree areas around gems,
 * and Gates and PathLength link gems to the tree's gates. The reflection methods pair a light
 * stone and a shadow stone that must both name the same notable.
 */
using System.Collections.Generic;
using System.Linq;

namespace PassiveTree
{
    // What socketed gems do beyond their own sockets. This covers the stats
    // they add, the reflection pair, the paths they measure, and the tree
    // areas they grant, mute or strengthen.
    public static class GemEffects
    {
        // The two halves of the reflection pair.
        public const string ReflectionLight = "PT_Jewel_ReflectionLight";
        public const string ReflectionShadow = "PT_Jewel_ReflectionShadow";

        /// <summary>
        /// Affixes are matched by id only, so the first rolled affix with that id is the one used.
        /// Get returns null when the gem lacks the affix.
        /// </summary>
        private static bool Has(Jewels.Gem g, LootAffixes.Def d)
        {
            foreach (LootAffixes.Rolled r in g.Affixes)
                if (r.Id == d.Id)
                    return true;
            return false;
        }

        private static LootAffixes.Rolled Get(Jewels.Gem g, LootAffixes.Def d)
        {
            foreach (LootAffixes.Rolled r in g.Affixes)
                if (r.Id == d.Id)
                    return r;
            return null;
        }

        // The corrupt-magic effect, summed over every socketed gem, as a
        // fraction.
        public static float CorruptMagicBoost(Progress pr)
        {
            if (pr == null)
                return 0f;
            float boost = 0f;
            // Rolled values are percents, so two gems rolling 20 and 15 give 0.35.
            foreach (var entry in Jewels.Socketed(pr))
                foreach (LootAffixes.Rolled r in entry.Item2.Affixes)
                    if (r.Id == LootAffixes.CorruptMagicEffect.Id)
                        boost += r.Value / 100f;
            return boost;
        }

        // A corrupted item of Magic rarity.
        public static bool CorruptMagic(ItemDrop.ItemData it)
        {
            return it != null && Rarity.Of(it) == ItemRarity.Magic && ItemCorruption.Is(it);
        }

        public static int CorruptMagicCount(Progress pr)
        {
            int n = 0;
            foreach (var entry in Jewels.Socketed(pr))
            {
                Jewels.Gem g = entry.Item2;
                // Gems whose kind has no base item are never counted.
                if (g.Kind.Base != null && CorruptMagic(Jewels.ItemOf(g)))
                    n++;
            }
            return n;
        }

        // Whether the id is one of the two reflection halves.
        internal static bool IsReflectionHalf(string id)
        {
            return id == ReflectionLight || id == ReflectionShadow;
        }

        // What the first socketed light and shadow stones reflect.
        private static void Reflected(List<(string, Jewels.Gem)> socketed,
            out string light, out string shadow)
        {
            light = shadow = null;
            foreach (var entry in socketed)
            {
                Jewels.Gem g = entry.Item2;
                // Only the first stone of each half that carries a reflect affix counts. Once
                // light or shadow is set, later stones of that half are ignored, but a stone with
                // no reflect affix leaves its half open for the next one.
                if (g.Kind.Family != "reflection")
                    continue;
                bool isLight = g.Kind.Id == ReflectionLight;
                if ((isLight ? light : shadow) != null)
                    continue;
                foreach (LootAffixes.Rolled r in g.Affixes)
                {
                    if (r.Id == LootAffixes.JewelReflects.Id && r.Ref != null)
                    {
                        if (isLight) light = r.Ref;
                        else shadow = r.Ref;
                        break;
                    }
                }
            }
        }

        // 0 nothing reflects this jewel, 1 its other half is socketed but
        // this one is not, 2 the pair is working.
        public static int ReflectionState(Progress pr, string kindId, string nodeRef)
        {
            if (pr == null || nodeRef == null)
                return 0;
            string light, shadow;
            Reflected(Jewels.Socketed(pr), out light, out shadow);
            bool isLight = kindId == ReflectionLight;
            string mine = isLight ? light : shadow;
            string other = isLight ? shadow : light;
            // Only the other half decides whether anything points at this node. Example with a
            // light stone asking about X: light and shadow both naming X gives 2, shadow naming X
            // and light naming Y gives 1, and shadow naming Y gives 0. Any kind id other than the
            // light one is treated as shadow.
            if (other != nodeRef)
                return 0;
            return mine == nodeRef ? 2 : 1;
        }

        // The notable that both halves name, if it is whole and has mods.
        public static Node ReflectedNotable(Progress pr)
        {
            if (pr == null)
                return null;
            string light, shadow;
            Reflected(Jewels.Socketed(pr), out light, out shadow);
            // Both halves must be found and must name the same id. A broken node or one without
            // mods also yields null.
            if (light == null || light != shadow)
                return null;
            Node n = LootAffixes.NodeOf(light);
            return n == null || n.Broken || n.Mods == null || n.Mods.Count <= 0
                ? null
                : n;
        }

        // The tooltip line for a reflection half. When the pair is active but
        // the class it needs is missing, the line names that class.
        public static string ReflectionLine(Progress pr, string kindId, string nodeRef)
        {
            int state = ReflectionState(pr, kindId, nodeRef);
            // The class check runs for every state, so even an inactive line can carry the note
            // about the missing class.
            string gate = ClassTrees.MissingFor(LootAffixes.NodeOf(nodeRef), pr?.Stats);
            string idle = gate == null
                ? ""
                : "\n<color=#D8B45A>" + string.Format(L.Id("ui.item.reflection-needs", "Works only with {0}, which you do not have"), gate) + "</color>";
            if (state == 2)
                return gate == null
                    ? "<color=#8FD07A>" + L.Id("ui.item.reflection-active", "Active: both halves bearing this name are socketed") + "</color>"
                    : "<color=#D8B45A>" + string.Format(L.Id("ui.item.reflection-active-idle", "Active, but idle: it works only with {0}, which you do not have"), gate) + "</color>";
            if (state == 1)
                return "<color=#D8B45A>"
                    + L.Id("ui.item.reflection-other-in", "Inactive: the other half is socketed, this one is not")
                    + "</color>" + idle;
            // The missing half is named by its localized item name.
            string otherId = kindId == ReflectionLight ? ReflectionShadow : ReflectionLight;
            // When the kind is not found, its raw id becomes the default text for the localization
            // lookup.
            Jewels.Kind other = Jewels.Find(otherId);
            return "<color=#C8705A>" + string.Format(
                L.Id("ui.item.reflection-missing", "Inactive: no {0} bearing this name is socketed"),
                L.Id("item." + otherId + ".name", other != null ? other.Name : otherId))
                + "</color>" + idle;
        }

        // The stats the socketed gems add to the character.
        public static void AddStats(StatSet target, Progress pr)
        {
            if (target == null || pr == null)
                return;
            // Crowns are counted over all sockets before any affix is read, because each
            // crown-share affix scales by that total. Three dead-crown gems triple every crown
            // share, including each gem's own.
            List<(string, Jewels.Gem)> socketed = Jewels.Socketed(pr);
            int crowns = 0;
            foreach (var entry in socketed)
                if (entry.Item2.Kind.Family == "dead-crown")
                    crowns++;
            foreach (var entry in socketed)
            {
                string socket = entry.Item1;
                Jewels.Gem g = entry.Item2;
                // Corrupt implicits add a stat only when their definition is flagged as a mod
                // reference.
                foreach (LootAffixes.Rolled r in g.CorruptImplicits)
                    if (r.Def != null && r.Def.ModRef)
                        target.AddAll(new[] { LootAffixes.ModOf(r) });
                foreach (LootAffixes.Rolled r in g.Affixes)
                {
                    // When AddPenalty returns true, the affix gets no further handling here.
                    if (WombOfCorruption.AddPenalty(target, r))
                        continue;
                    if (r.Id == LootAffixes.PathStat.Id)
                    {
                        int nodes = PathLength(pr, socket);
                        // A path of zero nodes adds no mod at all. A roll of 2 per node over 4
                        // nodes adds 8.
                        if (nodes > 0)
                        {
                            Mod m = LootAffixes.ModOf(r);
                            m.Value *= nodes;
                            target.AddAll(new[] { m });
                        }
                    }
                    else if (r.Id == LootAffixes.CrownShare.Id)
                    {
                        Mod m = LootAffixes.ModOf(r);
                        // With no crowns socketed the value becomes zero, but the mod is still
                        // added.
                        m.Value *= crowns;
                        target.AddAll(new[] { m });
                    }
                    else if (r.Id == LootAffixes.MirrorGift.Id && Jewels.IsMirrorVow(g.Kind.Id))
                    {
                        Mod m = LootAffixes.ModOf(r);
                        // The socket effect is a bonus fraction, so 0.5 makes the gift 1.5 times
                        // its rolled value. When the progress has no owner, the local player is
                        // used.
                        m.Value *= 1f + RavenTree.SocketEffect(socket, pr.Owner ?? Player.m_localPlayer);
                        target.AddAll(new[] { m });
                    }
                    else if (r.Id == LootAffixes.UniqueStat.Id)
                    {
                        target.AddAll(new[] { LootAffixes.ModOf(r) });
                    }
                    else if (r.Id == LootAffixes.RingResist.Id)
                    {
                        foreach (Subject element in new[] { Subject.Fire, Subject.Frost, Subject.Lightning })
                            target.AddAll(new[] { new Mod(Stat.ResistancePct, -r.Value / 100f, false) { Overs = new[] { element } } });
                    }
                }
            }
        }

        // The path stat of the gem in this socket: what one node gives, what
        // the whole path gives, and how many nodes the path has.
        public static bool TrailSummary(Progress pr, string socket, out Jewels.Gem gem,
            out Mod per, out Mod total, out int nodes)
        {
            gem = null;
            per = total = default(Mod);
            nodes = 0;
            // Only the first entry with this socket id is examined. If its gem lacks the path
            // stat, the method returns false without looking further.
            foreach (var entry in Jewels.Socketed(pr))
            {
                if (entry.Item1 != socket)
                    continue;
                LootAffixes.Rolled r = Get(entry.Item2, LootAffixes.PathStat);
                if (r == null)
                    return false;
                gem = entry.Item2;
                per = LootAffixes.ModOf(r);
                // The method still returns true when the path has zero nodes, and in that case
                // total is zero.
                nodes = PathLength(pr, entry.Item1);
                total = LootAffixes.ModOf(r);
                total.Value *= nodes;
                return true;
            }
            return false;
        }

        // How many allocated nodes lie between the socket and the nearest open
        // gate, walking outward; 0 when no such gate is reached.
        public static int PathLength(Progress pr, string socket)
        {
            // Breadth-first search outward from the socket, stepping only through allocated nodes
            // other than root. The variable steps counts the allocated nodes already walked, so a
            // gate right beside the socket gives 0, the same as reaching no gate. Example: socket
            // to A to B to an open gate, with A and B allocated, returns 2. Because the search is
            // breadth-first, the first open gate found has the smallest count.
            if (pr == null || socket == null || !Tree.Nodes.ContainsKey(socket))
                return 0;
            // The distance map doubles as the visited set, so each node is queued at most once
            // even where links form cycles.
            var distance = new Dictionary<string, int> { [socket] = 0 };
            var queue = new Queue<string>();
            queue.Enqueue(socket);
            while (queue.Count > 0)
            {
                string id = queue.Dequeue();
                int steps = distance[id];
                Node node;
                if (!Tree.Nodes.TryGetValue(id, out node))
                    continue;
                foreach (string next in TreeTraversal.Outgoing(node))
                {
                    if (distance.ContainsKey(next))
                        continue;
                    // A gate ends the walk only when the progress allows it and no gem opened it.
                    // Gem-opened gates do not end the walk.
                    if (Tree.IsGate(next) && pr.GateAllowed(next) && !pr.JewelGates.Contains(next))
                        return steps;
                    if (pr.Allocated.Contains(next) && next != "root")
                    {
                        distance[next] = steps + 1;
                        queue.Enqueue(next);
                    }
                }
            }
            return 0;
        }

        private static bool OrdinarySmall(Node n)
        {
            // Masteries and broken smalls are left out, so choir grants and small tear mods pass
            // them by.
            return n.Size == NodeSize.Small && !n.IsMastery && !n.Broken;
        }

        // What identified gems do to the nodes in their areas: smalls they
        // grant, notables they mute and the extra mods they add to allocated
        // nodes. Areas that mute also silence the nodes that sleep in them.
        public static AreaFx Areas(Progress pr)
        {
            var fx = new AreaFx();
            if (pr == null)
                return fx;
            // Only identified gems that carry a choir or tear affix have their members walked.
            foreach (TreeAreas.Area area in TreeAreas.Jewels_(pr, true))
            {
                Jewels.Gem g = area.Gem;
                if (g == null || g.Unidentified)
                    continue;
                bool choir = Has(g, LootAffixes.ChoirSmall);
                LootAffixes.Rolled tearSmall = Get(g, LootAffixes.TearSmall);
                LootAffixes.Rolled tearNotable = Get(g, LootAffixes.TearNotable);
                if (!choir && tearSmall == null && tearNotable == null)
                    continue;
                foreach (Node n in TreeAreas.Members(area))
                {
                    bool allocated = pr.IsAllocated(n.Id);
                    if (choir)
                    {
                        // Choir grants only smalls that are not yet allocated. Muting notables and
                        // masteries also needs the choir small affix, because that check sits
                        // inside the choir branch.
                        if (OrdinarySmall(n) && !allocated)
                            fx.Granted.Add(n.Id);
                        if ((n.Size == NodeSize.Notable || n.Size == NodeSize.Mastery)
                            && Has(g, LootAffixes.ChoirNotable))
                            fx.Muted.Add(n.Id);
                    }
                    if (allocated)
                    {
                        // Tear mods are added once per allocated matching node and per gem, so two
                        // tear gems covering one notable add two mods. A mod is added only when
                        // JewelStrongMods.Allowed accepts it for that node.
                        if (tearSmall != null && OrdinarySmall(n) && JewelStrongMods.Allowed(n, LootAffixes.ModOf(tearSmall)))
                            fx.Extra.Add(LootAffixes.ModOf(tearSmall));
                        if (tearNotable != null && n.Size == NodeSize.Notable && JewelStrongMods.Allowed(n, LootAffixes.ModOf(tearNotable)))
                            fx.Extra.Add(LootAffixes.ModOf(tearNotable));
                    }
                }
            }
            // This pass covers every area, not only gem areas, and mutes the nodes an area reports
            // as sleeping. A node muted by both passes is stored once, because Muted is a set.
            foreach (TreeAreas.Area area in TreeAreas.All(pr, true))
            {
                if (!area.Mutes)
                    continue;
                foreach (Node n in TreeAreas.Members(area))
                    if (TreeAreas.Sleeps(area, n))
                        fx.Muted.Add(n.Id);
            }
            return fx;
        }

        // The extra mods that gems around this node would add to it, as text.
        public static List<string> TearLines(Progress pr, Node n)
        {
            var lines = new List<string>();
            if (pr == null || n == null)
                return lines;
            foreach (TreeAreas.Area area in TreeAreas.Jewels_(pr, true))
            {
                Jewels.Gem g = area.Gem;
                if (g == null || g.Unidentified || !TreeAreas.Affects(area, n))
                    continue;
                // The node's size picks the affix: ordinary smalls read the small tear, notables
                // read the notable tear, and any other node gets no line.
                LootAffixes.Rolled r = OrdinarySmall(n) ? Get(g, LootAffixes.TearSmall)
                    : n.Size == NodeSize.Notable ? Get(g, LootAffixes.TearNotable)
                    : null;
                if (r != null && JewelStrongMods.Allowed(n, LootAffixes.ModOf(r)))
                    lines.Add(StatText.DescribeMod(LootAffixes.ModOf(r)));
            }
            return lines;
        }

        // The gates that socketed extra-start gems open, for sockets that are
        // reachable, leaving out the socket given.
        public static HashSet<string> Gates(Progress pr, HashSet<string> reachable, string except = null)
        {
            var gates = new HashSet<string>();
            foreach (var entry in Jewels.Socketed(pr))
            {
                string socket = entry.Item1;
                if (socket == except)
                    continue;
                LootAffixes.Rolled r = Get(entry.Item2, LootAffixes.ExtraStart);
                // An extra-start ref may name a gate directly or name a path, in which case the
                // path's gate is used. Gates the progress already allows on its own are left out,
                // and so are gems whose socket is not in reachable.
                string gate = r == null || r.Ref == null
                    ? null
                    : Tree.IsGate(r.Ref) ? r.Ref : TreePaths.GateOf(LootAffixes.PathOf(r.Ref));
                if (gate != null && Tree.IsGate(gate) && !pr.GateAllowedOwn(gate) && reachable.Contains(socket))
                    gates.Add(gate);
            }
            return gates;
        }

        /// <summary>
        /// The result of Areas. Granted holds unallocated smalls a choir grants, Muted holds
        /// silenced node ids, and Extra holds the added mods as a list, so repeated mods stay
        /// separate.
        /// </summary>
        public sealed class AreaFx
        {
            public bool Empty
            {
                get { return Granted.Count == 0 && Muted.Count == 0 && Extra.Count == 0; }
            }

            public readonly HashSet<string> Granted = new HashSet<string>();
            public readonly HashSet<string> Muted = new HashSet<string>();
            public readonly List<Mod> Extra = new List<Mod>();
        }
    }
}
