/*
 * Builds the whole passive tree in one pass and then reshapes it. Build places a root, one gate
 * per entry in Gate, two exits per gate, bridges between neighbouring gates, lenses, mastery loops
 * and roads per gate, and then rings, spokes and side paths in each gap between a gate and the
 * next. After that it fills sectors, applies the draft lists, mirrors two links into six wedges,
 * joins unreachable parts, fills content, applies the late draft and compacts everything toward
 * the root. Later steps look nodes up by composed ids such as g{g}_a_4 or br{g}_2, so the order of
 * these steps matters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace PassiveTree
{
    public static partial class TreeR
    {
        /// <summary>
        /// Each stage reads ids made by an earlier stage. Bridges must exist before the gate loop
        /// ties keys to br ids, and roads must exist before the rings attach to them.
        /// </summary>
        public static void Build()
        {
            // Clearing these means only links hidden or curved by this build keep those settings.
            Tree.HiddenLinks.Clear();
            Tree.LinkCurve.Clear();
            Tree.FreeGates = true;
            // There is one ring radius, and captions sit 280 units beyond Outer.
            Tree.RingRadii = new[] { CircleRadius };
            Tree.CaptionRadius = Outer + 280f;
            Tree.AddNode("root", "Awakening", NodeSize.Root, Branch.Core, Vector2.zero, Array.Empty<(Stat, float)>()).Extra =
                "The start of the path. Every level grants one point.";
            Tree.Nodes["root"].Icon = "sprite:mapicon_start";

            // the start gates, each with its two exits
            for (int g = 0; g < Gate.Length; g++)
            {
                // Gate[g] is used as an angle in degrees and Of[g] as the branch for that gate's
                // nodes.
                float deg = Gate[g];
                Branch branch = Of[g];
                string gate = $"g{g}";
                Tree.AddNode(gate, RootCat, NodeSize.Notable, branch, P(Core, deg), Array.Empty<(Stat, float)>());
                Tree.Connect("root", gate);
                Tree.Hide("root", gate);
                Tree.Captions.Add((branch, deg));
                // Each divider sits 30 degrees past its gate's angle.
                Tree.Dividers.Add(deg + 30f);
                // Both exits sit at radius 1020, ExitSplit degrees either side of the gate.
                // Bridges run from a gate's x1 to the next gate's x0.
                Node exit0 = Small($"g{g}_x0", branch, P(1020f, deg - ExitSplit));
                Node exit1 = Small($"g{g}_x1", branch, P(1020f, deg + ExitSplit));
                Tree.Connect(gate, exit0.Id);
                Tree.Connect(gate, exit1.Id);
            }

            // bridges from each gate to the next
            var bridges = new List<List<string>>();
            for (int g = 0; g < Gate.Length; g++)
            {
                // The modulo wraps the last gate back to gate 0, so with 6 gates g = 5 bridges to
                // gate 0.
                int next = (g + 1) % Gate.Length;
                bridges.Add(Bridge(g, next));
            }

            // lenses, mastery paths and roads of each gate
            var roads = new List<List<string>>();
            for (int g = 0; g < Gate.Length; g++)
            {
                float mid = Gate[g];
                Branch b = Of[g];
                Node junction = Small($"g{g}_j", b, P(Junction, mid));
                // The loops below read ids g{g}_a_1 to g{g}_a_4 and the same for b, so Along must
                // name its nodes with these suffixes.
                Along($"g{g}_a", $"g{g}_x0", junction.Id, 5, t => LensAt(mid, -1f, t), _ => b);
                Along($"g{g}_b", $"g{g}_x1", junction.Id, 5, t => LensAt(mid, 1f, t), _ => b);
                // Steps 1 to 3 of both lenses become small nodes with no options. Step 4 becomes a
                // notable node.
                for (int step = 1; step <= 3; step++)
                {
                    foreach (string side in new[] { "a", "b" })
                    {
                        Node n = Tree.Nodes[$"g{g}_{side}_{step}"];
                        n.Size = NodeSize.Small;
                        n.Options = null;
                    }
                }
                foreach (string side in new[] { "a", "b" })
                {
                    Node n = Tree.Nodes[$"g{g}_{side}_4"];
                    n.Size = NodeSize.Notable;
                    n.Name = "Node";
                    n.Options = null;
                }
                // The mastery sits on the gate's own axis, since its local y is 0.
                Node mastery = Tree.AddNode($"g{g}_m", "Mastery", NodeSize.Mastery, b, GateLocal(g, MasteryU, 0f), Array.Empty<(Stat, float)>());
                Tree.Connect(mastery.Id, junction.Id);
                foreach (string side in new[] { "a", "b" })
                {
                    // Flipping the local y with sign mirrors side b onto side a across the gate
                    // axis.
                    float sign = side == "b" ? 1f : -1f;
                    string prev = $"g{g}_{side}_1";
                    // This chain starts at lens step 1 and runs through the inner nodes. It
                    // rejoins at step 4, so steps 1 and 4 are linked both along the lens and
                    // through this loop.
                    for (int k = 0; k < InnerLoop.Length; k++)
                    {
                        Node n = Tree.AddNode($"g{g}_{side}_i{k + 1}", "Node", NodeSize.Small, b,
                            GateLocal(g, InnerLoop[k].x, InnerLoop[k].y * sign), Array.Empty<(Stat, float)>());
                        BendAs(n.Id, prev, InnerBows[k] * sign);
                        prev = n.Id;
                    }
                    Tree.Connect(prev, $"g{g}_{side}_4");
                    prev = $"g{g}_{side}_4";
                    // A second chain leads from lens step 4 through the p nodes and ends at the
                    // mastery.
                    for (int k = 0; k < ToMastery.Length; k++)
                    {
                        Node n = Small($"g{g}_{side}_p{k + 1}", b, GateLocal(g, ToMastery[k].x, ToMastery[k].y * sign));
                        Tree.Connect(prev, n.Id);
                        prev = n.Id;
                    }
                    Tree.Connect(prev, mastery.Id);
                }
                // Road returns ids outward from the junction. Index 2 and the last entry anchor
                // the inner and outer rings below, so the list needs at least 3 entries.
                roads.Add(Road($"g{g}_r", b, junction.Id, RoadRadii));
                Crossroads(roads[g][2]);
                Crossroads(roads[g][roads[g].Count - 1]);
                // Adding Gate.Length before the modulo keeps the index positive. With 6 gates, g =
                // 0 ties a_4 to br5_8 of the previous gate's bridge, while b_4 ties to this gate's
                // br{g}_2.
                BendKey($"g{g}_a_4", $"br{(g + Gate.Length - 1) % Gate.Length}_8", -60f);
                BendKey($"g{g}_b_4", $"br{g}_2", TieBow);
            }

            // rings, spokes and side paths between neighbouring gates
            int circleCount = CircleSide.Length;
            for (int g = 0; g < Gate.Length; g++)
            {
                int next = (g + 1) % Gate.Length;
                string prev = roads[g][2];
                // k runs from 1 to 2·circleCount−1, so offset runs symmetrically around 0 and
                // CircleSide[|offset|] is mirrored by flipping y when offset is negative. With
                // circleCount = 3, offsets −2..2 use CircleSide[2], [1] flipped, then [0], [1],
                // [2]. Nodes up to k = circleCount belong to gate g and the rest to the next gate.
                for (int k = 1; k < circleCount * 2; k++)
                {
                    int offset = k - circleCount;
                    Vector2 local = CircleSide[Mathf.Abs(offset)];
                    if (offset < 0)
                        local.y = -local.y;
                    Node n = Small($"c2_{g}_{k}", k <= circleCount ? Of[g] : Of[next], Seg(g, local));
                    Tree.Connect(prev, n.Id);
                    prev = n.Id;
                }
                // The ring closes on the next gate's road node at index 2, linking neighbouring
                // roads.
                Tree.Connect(prev, roads[next][2]);

                // The spoke starts at the bridge's fifth id and runs outward on the local x axis.
                // It ends at the ring's middle node c2_{g}_{circleCount}.
                prev = bridges[g][4];
                for (int k = 0; k < SpokeRadii.Length; k++)
                {
                    // Integer division splits ownership. With 3 spoke radii, only the first node
                    // goes to gate g.
                    Node n = Small($"sp{g}_{k + 1}", k < SpokeRadii.Length / 2 ? Of[g] : Of[next], Seg(g, new Vector2(SpokeRadii[k], 0f)));
                    Tree.Connect(prev, n.Id);
                    prev = n.Id;
                }
                Tree.Connect(prev, $"c2_{g}_{circleCount}");
                // Both side paths end at the second spoke node, so SpokeRadii needs at least 2
                // entries.
                string spokeMid = $"sp{g}_2";

                // The outer ring mirrors OuterSide the same way as the inner ring, but it runs
                // between the last road nodes.
                int outerCount = OuterSide.Length;
                prev = roads[g][roads[g].Count - 1];
                for (int k = 1; k < outerCount * 2; k++)
                {
                    int offset = k - outerCount;
                    Vector2 local = OuterSide[Mathf.Abs(offset)];
                    if (offset < 0)
                        local.y = -local.y;
                    Node n = Small($"c3_{g}_{k}", k <= outerCount ? Of[g] : Of[next], Seg(g, local));
                    Tree.Connect(prev, n.Id);
                    prev = n.Id;
                }
                Tree.Connect(prev, roads[next][roads[next].Count - 1]);

                prev = $"c2_{g}_{circleCount}";
                for (int k = 0; k < SpokeOuter.Length; k++)
                {
                    // Numbering continues after SpokeRadii so inner and outer spoke ids don't
                    // clash. This part links the middle of the inner ring to the middle of the
                    // outer ring.
                    Node n = Small($"sp{g}_{SpokeRadii.Length + k + 1}", k < SpokeOuter.Length / 2 ? Of[g] : Of[next], Seg(g, new Vector2(SpokeOuter[k], 0f)));
                    Tree.Connect(prev, n.Id);
                    prev = n.Id;
                }
                Tree.Connect(prev, $"c3_{g}_{outerCount}");

                // Side 0 starts at the next gate's a_4 with positive local y. Side 1 starts at
                // this gate's b_4 with negative y. SideBows needs SidePath.Length + 1 entries
                // because the last one bows the final hop to spokeMid.
                for (int side = 0; side < 2; side++)
                {
                    float sign = side == 0 ? 1f : -1f;
                    string start = side == 0 ? $"g{next}_a_4" : $"g{g}_b_4";
                    Branch branch = side == 0 ? Of[next] : Of[g];
                    string prefix = side == 0 ? $"sd{g}_a" : $"sd{g}_b";
                    string prevSide = start;
                    for (int k = 0; k < SidePath.Length; k++)
                    {
                        Node n = Small($"{prefix}_{k + 1}", branch, Seg(g, new Vector2(SidePath[k].x, SidePath[k].y * sign)));
                        BendAs(prevSide, n.Id, SideBows[k] * sign);
                        prevSide = n.Id;
                    }
                    BendAs(prevSide, spokeMid, SideBows[SidePath.Length] * sign);
                }
            }

            foreach (int gate in ClusterGates)
                FillSector(gate);
            // The draft runs only when PV_NO_DRAFT is unset; any value skips both draft passes.
            if (Environment.GetEnvironmentVariable("PV_NO_DRAFT") == null)
                LayDraft();
            // The mirrored links use positions already moved by the draft. JoinIslands runs after
            // them, so it patches only what is still unreachable.
            MirrorLink("b3_e7", "g4_r_6");
            MirrorLink("b3_e5", "g3_r_6");
            JoinIslands();
            FillContent();
            if (Environment.GetEnvironmentVariable("PV_NO_DRAFT") == null)
                LayDraftLate();
            // Compaction runs last so draft-placed and content-filled nodes are pulled in too.
            CompactCentre();
        }

        // the whole tree gathered toward the root: the core scaled down, the rest pulled in
        public static Vector2 CompactPosition(Vector2 p)
        {
            // The radius check keeps the origin from causing a division by zero, and such points
            // are returned unchanged.
            float r = p.magnitude;
            if (r < 0.001f)
                return p;
            // Points inside Core are scaled so that radius Core lands at 700. Points beyond it
            // move inward by a flat Pull, and the direction is kept in both cases.
            float target = r <= Core ? r * 700f / Core : r - Pull;
            return p * (target / r);
        }

        /// <summary>
        /// The result is half the styled node size plus 7 for diamonds. Two nodes may come no
        /// closer than both bulks plus 14.
        /// </summary>
        static float Bulk(Node n) => PassiveTree.UI.TreeStyle.Size(n.Size) / 2f + (n.IsDiamond ? 7f : 0f);

        // pushes overlapping nodes apart; gates stay put
        static void Relax()
        {
            // The root is excluded, so it never moves.
            var nodes = new List<Node>(Tree.Nodes.Values);
            nodes.RemoveAll(n => n.Id == "root");
            var grid = new Dictionary<(int, int), List<Node>>();
            // The loop runs at most 200 passes and stops early once a pass moves nothing. The grid
            // is rebuilt each pass because positions change.
            for (int pass = 0; pass < 200; pass++)
            {
                grid.Clear();
                foreach (Node n in nodes)
                {
                    // Cells are 160 units wide, and only the 3×3 block of cells around a node is
                    // searched.
                    var cell = ((int)Mathf.Floor(n.Pos.x / 160f), (int)Mathf.Floor(n.Pos.y / 160f));
                    if (!grid.TryGetValue(cell, out List<Node> list))
                        grid[cell] = list = new List<Node>();
                    list.Add(n);
                }
                bool moved = false;
                foreach (Node a in nodes)
                {
                    int cx = (int)Mathf.Floor(a.Pos.x / 160f);
                    int cy = (int)Mathf.Floor(a.Pos.y / 160f);
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            if (!grid.TryGetValue((cx + dx, cy + dy), out List<Node> near))
                                continue;
                            foreach (Node b in near)
                            {
                                // The ordinal id order handles each pair once per pass.
                                if (ReferenceEquals(a, b) || string.CompareOrdinal(a.Id, b.Id) >= 0)
                                    continue;
                                float minDist = Bulk(a) + Bulk(b) + 14f;
                                Vector2 delta = b.Pos - a.Pos;
                                float dist = delta.magnitude;
                                if (dist >= minDist)
                                    continue;
                                // Nodes at the same spot are pushed apart along +x.
                                Vector2 dir = dist > 0.01f ? delta / dist : new Vector2(1f, 0f);
                                // Each node of an overlapping pair takes half the overlap. If one
                                // node is a gate, the other takes all of it.
                                float push = (minDist - dist) * 0.5f;
                                bool aGate = Tree.IsGate(a.Id);
                                bool bGate = Tree.IsGate(b.Id);
                                if (!aGate)
                                    a.Pos -= dir * (bGate ? push * 2f : push);
                                if (!bGate)
                                    b.Pos += dir * (aGate ? push * 2f : push);
                                moved = true;
                            }
                        }
                    }
                }
                if (!moved)
                    break;
            }
        }

        static void CompactCentre()
        {
            // The keys are copied because entries are rewritten during the loop. A key has the
            // form "a|b".
            foreach (string key in new List<string>(Tree.LinkCurve.Keys))
            {
                string[] ends = key.Split('|');
                if (ends.Length == 2 && Tree.Nodes.TryGetValue(ends[0], out Node a) && Tree.Nodes.TryGetValue(ends[1], out Node b))
                {
                    // A bend is stored as an offset from its link's midpoint. It is turned into an
                    // absolute point, compacted, and measured again from the compacted midpoint.
                    // This must happen before the nodes move, since it reads their old positions.
                    Vector2 bend = (a.Pos + b.Pos) * 0.5f + Tree.LinkCurve[key];
                    Tree.LinkCurve[key] = CompactPosition(bend) - (CompactPosition(a.Pos) + CompactPosition(b.Pos)) * 0.5f;
                }
            }
            foreach (Node n in Tree.Nodes.Values)
                n.Pos = CompactPosition(n.Pos);
            foreach (Node n in Tree.Nodes.Values)
            {
                // After compaction, every gate is set to radius 469.92102 along its own direction.
                // Relax then pushes other nodes off the gates.
                if (!Tree.IsGate(n.Id))
                    continue;
                float r = n.Pos.magnitude;
                if (r > 0.01f)
                    n.Pos *= 469.92102f / r;
            }
            Relax();
        }

        // links the nodes near aId and bId in every one of the six wedges
        static void MirrorLink(string aId, string bId)
        {
            if (!Tree.Nodes.TryGetValue(aId, out Node a) || !Tree.Nodes.TryGetValue(bId, out Node b))
            {
                Plugin.Log?.LogWarning("MirrorLink: " + aId + " or " + bId + " is not in the tree");
                return;
            }
            // The loop makes six rotations of 60 degrees. The k = 0 turn links the two named nodes
            // themselves if they are not linked already.
            for (int k = 0; k < 6; k++)
            {
                float rad = k * 60f * Mathf.Deg2Rad;
                Node from = NearestNode(Turn(a.Pos, rad));
                Node to = NearestNode(Turn(b.Pos, rad));
                // The pair is skipped when both points find the same node, when either is farther
                // than 60 units from any node, or when the link already exists.
                if (from != null && to != null && !ReferenceEquals(from, to) && !from.Links.Contains(to.Id))
                    Tree.Connect(from.Id, to.Id);
            }
        }

        // connects every part that cannot be reached from the root to its nearest reachable node
        static void JoinIslands()
        {
            // Each round does a breadth-first search from the root and adds one link. It stops
            // when every node is reached or after 200 rounds. The root must exist, because it is
            // read by index.
            for (int round = 0; round < 200; round++)
            {
                var reached = new HashSet<string> { "root" };
                var queue = new Queue<string>();
                queue.Enqueue("root");
                while (queue.Count > 0)
                {
                    string id = queue.Dequeue();
                    foreach (string link in Tree.Nodes[id].Links)
                    {
                        // Links to ids that are no longer in the tree are ignored.
                        if (Tree.Nodes.ContainsKey(link) && reached.Add(link))
                            queue.Enqueue(link);
                    }
                }
                if (reached.Count == Tree.Nodes.Count)
                    return;
                Node island = null;
                Node shore = null;
                float best = float.MaxValue;
                // Every unreached node is compared with every reached one. Only the single closest
                // pair is joined per round, then reachability is recomputed.
                foreach (Node n in Tree.Nodes.Values)
                {
                    if (reached.Contains(n.Id))
                        continue;
                    foreach (Node m in Tree.Nodes.Values)
                    {
                        if (!reached.Contains(m.Id))
                            continue;
                        float d = (m.Pos - n.Pos).sqrMagnitude;
                        if (d < best)
                        {
                            best = d;
                            island = n;
                            shore = m;
                        }
                    }
                }
                if (island == null || shore == null)
                    return;
                Tree.Connect(island.Id, shore.Id);
                Plugin.Log?.LogInfo($"Island joined: {island.Id} - {shore.Id} ({Mathf.Sqrt(best):0} units)");
            }
        }

        /// <summary>
        /// This rotates p counterclockwise by rad radians about the origin.
        /// </summary>
        static Vector2 Turn(Vector2 p, float rad)
        {
            float cos = Mathf.Cos(rad);
            float sin = Mathf.Sin(rad);
            return new Vector2(p.x * cos - p.y * sin, p.x * sin + p.y * cos);
        }

        static Node NearestNode(Vector2 p)
        {
            Node nearest = null;
            float best = float.MaxValue;
            foreach (Node n in Tree.Nodes.Values)
            {
                float d = (n.Pos - p).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    nearest = n;
                }
            }
            // 3600 is 60 squared, so nothing farther than 60 units counts as a match.
            return best <= 3600f ? nearest : null;
        }

        static List<string> Bridge(int ga, int gb)
        {
            string from = $"g{ga}_x1";
            string to = $"g{gb}_x0";
            float degA = DegOf(from);
            float degB = DegOf(to);
            // The bridge starts at the radius of gate ga's x1 exit.
            float r0 = Tree.Nodes[from].Pos.magnitude;
            int inner = 9;
            // Nine inner nodes are used. Indices up to 9 / 2 + 1 = 5 belong to gate ga and the
            // rest to gate gb.
            return Along($"br{ga}", from, to, inner, t => BridgeAt(degA, degB, r0, t), i => i <= inner / 2 + 1 ? Of[ga] : Of[gb]);
        }

        static void Decorate(int g, List<string> ids, int half, Branch b, int recipe)
        {
            string first, second, third;
            // Half 0 works from the start of the id list (1, 2, 3). Half 1 mirrors it from the end
            // (7, 6, 5), so ids needs at least 8 entries.
            if (half == 0)
            {
                first = ids[1];
                second = ids[2];
                third = ids[3];
            }
            else
            {
                first = ids[7];
                second = ids[6];
                third = ids[5];
            }
            // The side passed on is the negated result of OutwardSign for the first two ids.
            float side = -OutwardSign(first, second);
            string prefix = $"br{g}_{half}";
            // Recipe 0 adds a loop on first–second and 1 a spur at second. Recipe 2 adds a spur at
            // first plus a loop on second–third, 3 adds nothing and 4 a loop on second–third. Any
            // other value adds a spur at first.
            switch (recipe)
            {
                case 0:
                    Loop(prefix + "_lp", b, first, second, side);
                    break;
                case 1:
                    Spur(prefix + "_sp", b, second, Frame(first, second, side).Item1, Frame(first, second, side).Item2);
                    break;
                case 2:
                    Spur(prefix + "_sp", b, first, Frame(first, second, side).Item1, Frame(first, second, side).Item2);
                    Loop(prefix + "_lp", b, second, third, side);
                    break;
                case 3:
                    break;
                case 4:
                    Loop(prefix + "_lp", b, second, third, side);
                    break;
                default:
                    Spur(prefix + "_sp", b, first, Frame(first, second, side).Item1, Frame(first, second, side).Item2);
                    break;
            }
        }

        /// <summary>
        /// This returns 1 when Frame's second vector with side 1 points the same way as the
        /// direction from the origin to the link midpoint, and −1 otherwise. A zero dot counts as
        /// 1.
        /// </summary>
        static float OutwardSign(string a, string b) =>
            Vector2.Dot(Frame(a, b, 1f).Item2, ((Tree.Nodes[a].Pos + Tree.Nodes[b].Pos) * 0.5f).normalized) >= 0f ? 1f : -1f;

        static Vector2 DraftPos(float x, float y) => new Vector2(x, y);

        static void LayDraft()
        {
            // Draft nodes whose id already exists are skipped, so built nodes keep their layout
            // here. The branch comes from the wedge the position falls in.
            foreach (var (id, kind, x, y) in DraftNodes)
            {
                if (Tree.Nodes.ContainsKey(id))
                    continue;
                Vector2 pos = DraftPos(x, y);
                Dress(Tree.AddNode(id, KindName(kind), kind, WedgeBranch(pos), pos, Array.Empty<(Stat, float)>()));
            }
            foreach (string id in DraftRemoved)
                Tree.RemoveNode(id);
            foreach (var (id, x, y) in DraftMoved)
            {
                if (Tree.Nodes.TryGetValue(id, out Node n))
                    n.Pos = DraftPos(x, y);
            }
            // A kind change also resets the name to the kind's label. It only happens when the
            // size actually differs.
            foreach (var (id, kind) in DraftKinds)
            {
                if (Tree.Nodes.TryGetValue(id, out Node n) && n.Size != kind)
                {
                    n.Size = kind;
                    n.Name = KindName(kind);
                    Dress(n);
                }
            }
            // Cuts are "a|b" pairs, and malformed entries are ignored. Cuts run before the link
            // lists, so a pair listed in both ends up linked.
            foreach (string link in DraftCut)
            {
                string[] ends = link.Split('|');
                if (ends.Length == 2)
                    Tree.Disconnect(ends[0], ends[1]);
            }
            // DraftLinks skip self-pairs and DraftBows don't. Both are applied only when both ends
            // still exist.
            foreach (var (a, b, bow) in DraftLinks)
            {
                if (Tree.Nodes.ContainsKey(a) && Tree.Nodes.ContainsKey(b) && a != b)
                    BendAs(a, b, bow);
            }
            foreach (var (a, b, bow) in DraftBows)
            {
                if (Tree.Nodes.ContainsKey(a) && Tree.Nodes.ContainsKey(b))
                    BendAs(a, b, bow);
            }
        }

        // applied after the content fill, so the design's positions, mods and texts win
        static void LayDraftLate()
        {
            // Moves are applied a second time here, after FillContent.
            foreach (var (id, x, y) in DraftMoved)
            {
                if (Tree.Nodes.TryGetValue(id, out Node n))
                    n.Pos = DraftPos(x, y);
            }
            foreach (var (id, mods) in DraftMods)
            {
                if (!Tree.Nodes.TryGetValue(id, out Node n))
                    continue;
                // Draft mods replace all existing mods. Options are cleared and the default choice
                // reset to 0, so no leftover choice points past the list.
                n.Mods.Clear();
                foreach (var (stat, value) in mods)
                    n.Mods.Add(new Mod(stat, value, false));
                n.Options = null;
                n.DefaultChoice = 0;
            }
            foreach (var (id, name) in DraftNames)
            {
                if (Tree.Nodes.TryGetValue(id, out Node n))
                    n.Name = name;
            }
            foreach (var (id, icon) in DraftIcons)
            {
                if (Tree.Nodes.TryGetValue(id, out Node n))
                    n.Icon = icon;
            }
            foreach (var (id, extra) in DraftExtras)
            {
                if (Tree.Nodes.TryGetValue(id, out Node n))
                    n.Extra = extra;
            }
            // Kinds are applied after names. A node listed in both DraftNames and DraftKinds with
            // a new size ends up with the kind's label.
            foreach (var (id, kind) in DraftKinds)
            {
                if (Tree.Nodes.TryGetValue(id, out Node n) && n.Size != kind)
                {
                    n.Size = kind;
                    n.Name = KindName(kind);
                    Dress(n);
                }
            }
            foreach (string link in DraftCut)
            {
                string[] ends = link.Split('|');
                if (ends.Length == 2)
                    Tree.Disconnect(ends[0], ends[1]);
            }
            foreach (var (a, b, bow) in DraftBows)
            {
                if (Tree.Nodes.ContainsKey(a) && Tree.Nodes.ContainsKey(b))
                    BendAs(a, b, bow);
            }
        }

        static string KindName(NodeSize k)
        {
            // Cross, Travel, Mastery and Keystone each get their own label. Every other size gets
            // the default label.
            switch (k)
            {
                case NodeSize.Cross:
                    return "Перекрёсток";
                case NodeSize.Travel:
                    return "Путь";
                case NodeSize.Mastery:
                    return "Мастерство";
                case NodeSize.Keystone:
                    return "Ключ";
                default:
                    return "Узел";
            }
        }

        // the branch of the 60-degree wedge a position falls in
        static Branch WedgeBranch(Vector2 p)
        {
            // The angle is measured from +y counterclockwise, and Repeat wraps it into [0, 360).
            // Rounding to the nearest 60 gives 0..6, and %6 folds 6 back to 0. For example, (0,
            // −1) gives −90 − 90 = −180, which wraps to 180, so the index is 3.
            float deg = Mathf.Repeat(Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg - 90f, 360f);
            return BranchOfGate(Mathf.RoundToInt(deg / 60f) % 6);
        }

        /// <summary>
        /// Sm builds a stat list from inline pairs and Op pairs that list with an option name.
        /// </summary>
        static (Stat, float)[] Sm(params (Stat, float)[] m) => m;
        static (string, (Stat, float)[]) Op(string name, params (Stat, float)[] m) => (name, m);
    }
}
