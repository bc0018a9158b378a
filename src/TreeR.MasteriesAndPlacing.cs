/*
 * Reshapes the passive tree once each node id has been mapped to a mechanic through the shared
 * id-to-mechanic dictionary. OrderByDepth and PurifyFirstRing only rewrite that map, moving
 * mechanics between nodes of a sector. NothingLost and Demote rewrite the nodes themselves: they
 * restore any lost answers and split repeated masteries into menus and single-answer notables.
 * PlaceKeystones adds new keystone nodes through HangKeystone, which shares KeystoneHosts and the
 * keyN counter across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    // Reforge the passive tree from a mechanic bank.
    public static partial class TreeR
    {
        // A mechanic keeps a menu when at least two of its answers carry a flag.
        static bool KeepsMenu(Mech m)
        {
            // Counts answers, not mods: the inner break stops at the first flagged mod, so an
            // answer with several flags counts once.
            int flagged = 0;
            foreach (var o in m.Opts)
                foreach (var mo in o.Item2) if (StatText.IsFlag(mo.Item1)) { flagged++; break; }
            return flagged >= 2;
        }

        // Every answer a mechanic offers has to show up somewhere on its nodes.
        // Whatever is missing goes back into one of its masteries, or into its
        // farthest node turned into a mastery when it has none.
        static void NothingLost(List<Node> masteries, Dictionary<string, Mech> of)
        {
            // Groups every tree node by its mechanic; nodes missing from the map are ignored.
            var by = new Dictionary<Mech, List<Node>>();
            foreach (var n in Tree.Nodes.Values)
            {
                if (!of.TryGetValue(n.Id, out Mech m)) continue;
                if (!by.ContainsKey(m)) by[m] = new List<Node>();
                by[m].Add(n);
            }
            foreach (var kv in by)
            {
                var m = kv.Key; var nodes = kv.Value;

                // A node with a menu contributes its option names, any other node its own name; an
                // answer counts as present when its name matches either.
                var got = new HashSet<string>();
                foreach (var n in nodes)
                {
                    if (n.Options != null) foreach (var o in n.Options) got.Add(o.Name);
                    else got.Add(n.Name);
                }

                var missing = new List<(string, (Stat, float)[])>();
                foreach (var o in m.Opts) if (!got.Contains(o.Item1)) missing.Add(o);
                if (missing.Count == 0) continue;

                // The first mastery in the group that has a menu takes every missing answer.
                var host = nodes.Find(n => n.Size == NodeSize.Mastery && n.Options != null);
                if (host == null)
                {
                    Node far = null;
                    // Picks the node farthest from the origin by squared distance; on a tie the
                    // earlier node is kept.
                    foreach (var n in nodes) if (far == null || n.Pos.sqrMagnitude > far.Pos.sqrMagnitude) far = n;
                    if (far == null) continue;

                    // Its mods are cleared, so the converted node carries only the menu, and its
                    // mastery id is built from the mechanic's key.
                    far.Size = NodeSize.Mastery;
                    far.Name = m.Title; far.Icon = m.Icon;
                    far.MasteryId = "reforged:" + m.Key;
                    far.Options = new List<NodeOption>();
                    far.DefaultChoice = 0;
                    far.Mods.Clear();
                    host = far;
                }

                foreach (var o in missing)
                {
                    var opt = new NodeOption { Name = o.Item1 };
                    // Each answer's stat and value pairs become new Mod objects.
                    foreach (var mo in o.Item2) opt.Mods.Add(new Mod(mo.Item1, mo.Item2));
                    host.Options.Add(opt);
                }
                Plugin.Log?.LogInfo($"Answers put back into {m.Title} on {host.Id}: {missing.Count}");
            }
        }

        // The masteries of a mechanic all offer the same menu. The farthest ones
        // keep a menu, the rest become notables carrying one answer each.
        static void Demote(List<Node> masteries, Dictionary<string, Mech> of)
        {
            var by = new Dictionary<Mech, List<Node>>();
            foreach (var n in masteries)
                if (n.Size == NodeSize.Mastery && n.Options != null && of.TryGetValue(n.Id, out Mech m))
                {
                    if (!by.ContainsKey(m)) by[m] = new List<Node>();
                    by[m].Add(n);
                }

            foreach (var kv in by)
            {
                var m = kv.Key; var nodes = kv.Value;
                nodes.RemoveAll(n => FirstRingIds.Contains(n.Id));   // not the mastery points
                if (nodes.Count == 0) continue;
                // Sorting by id makes the farthest-node search and the flavour cycling below
                // independent of dictionary order.
                nodes.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));

                // The option count comes from the first node, and each index is used on every
                // node's Options, so this relies on all masteries of a mechanic listing the same
                // menu in the same order.
                int opts = nodes[0].Options.Count;

                // Answers that carry a flag stay as the menu.
                var keepAsOptions = new List<int>();
                if (KeepsMenu(m)) for (int i = 0; i < opts && i < m.Opts.Length; i++)
                        foreach (var o in m.Opts[i].Item2) if (StatText.IsFlag(o.Item1)) { keepAsOptions.Add(i); break; }

                var flavour = new List<int>();
                for (int i = 0; i < opts; i++) if (!keepAsOptions.Contains(i)) flavour.Add(i);
                // When every answer is flagged there is nothing to hand out, so all of them become
                // flavour answers and the menu starts empty.
                if (flavour.Count == 0) { flavour.AddRange(keepAsOptions); keepAsOptions.Clear(); }

                int keep = keepAsOptions.Count > 0 ? Mathf.Min(2, nodes.Count) : 0;
                // Makes sure each flavour answer has its own non-kept node. Example: 3 nodes,
                // flagged {0,1}, flavour {2,3}, keep 2; 3-2 < 2 moves answer 3 into the menu,
                // leaving flavour {2} for one node.
                while (flavour.Count > 0 && nodes.Count - keep < flavour.Count)
                {
                    if (keep == 0) keep = 1;
                    else { keepAsOptions.Add(flavour[flavour.Count - 1]); flavour.RemoveAt(flavour.Count - 1); }
                }
                // With no flavour answers left, every node keeps the menu.
                if (flavour.Count == 0) keep = nodes.Count;
                keep = Mathf.Min(keep, nodes.Count);

                var kept = new List<Node>();
                var rest = new List<Node>(nodes);
                for (int k = 0; k < keep; k++)
                {
                    // Repeatedly takes the farthest remaining node, so the outermost masteries
                    // keep the menu.
                    Node far = rest[0];
                    foreach (var n in rest) if (n.Pos.sqrMagnitude > far.Pos.sqrMagnitude) far = n;
                    rest.Remove(far); kept.Add(far);
                }

                var flav = new HashSet<int>(keepAsOptions);
                // Collects indices that are on the menu or handed to a rest node; any index in
                // neither set joins the menu next, so no answer is dropped.
                for (int k = 0; k < rest.Count && flavour.Count > 0; k++) flav.Add(flavour[k % flavour.Count]);
                for (int i = 0; i < opts; i++) if (!flav.Contains(i)) keepAsOptions.Add(i);
                // A menu with no node to carry it takes the last remaining node.
                if (keepAsOptions.Count > 0 && kept.Count == 0 && rest.Count > 0)
                    { kept.Add(rest[rest.Count - 1]); rest.RemoveAt(rest.Count - 1); }

                if (keepAsOptions.Count > 0)
                    foreach (var n in kept)
                    {
                        var chosen = new List<NodeOption>();
                        // The new menu follows keepAsOptions order, which can differ from the
                        // original, and the default resets to its first entry.
                        foreach (var i in keepAsOptions) chosen.Add(n.Options[i]);
                        n.Options = chosen;
                        n.DefaultChoice = 0;
                    }

                for (int k = 0; k < rest.Count && flavour.Count > 0; k++)
                {
                    var mech = rest[k];
                    // Flavour answers cycle over the rest nodes: three nodes with flavour {2,4}
                    // get answers 2, 4 and 2.
                    var pick = mech.Options[flavour[k % flavour.Count]];
                    mech.Size = NodeSize.Notable;
                    mech.Name = pick.Name;
                    mech.Options = null;
                    mech.DefaultChoice = 0;
                    mech.Mods.Clear();
                    // The answer's own Mod objects are added, not new ones.
                    foreach (var mo in pick.Mods)
                        mech.Mods.Add(mo);
                }
            }
        }

        // Inside the home ring a sector holds only its own mechanics: a foreign
        // one there trades places with one of the sector's own from further out,
        // nearest with nearest.
        static void PurifyFirstRing(List<Node>[] bySec, Dictionary<string, Mech> of)
        {
            for (int i = 0; i < 6; i++)
            {
                var mine = new List<Node>(); var missed = new List<Node>();
                foreach (var n in bySec[i])
                {
                    if (!of.TryGetValue(n.Id, out Mech m)) continue;
                    // A node belongs when its mechanic's B equals Of[i]; foreign nodes inside
                    // HomeRing collect in mine, the sector's own nodes outside it in missed.
                    bool belongs = m.B == Of[i];
                    if (n.Pos.magnitude < HomeRing) { if (!belongs) mine.Add(n); }
                    else if (belongs) missed.Add(n);
                }
                // Both lists are sorted nearest first, so the k-th foreign inner node pairs with
                // the k-th nearest own outer node; leftover foreign nodes stay when missed runs
                // out.
                mine.Sort((a, b) => a.Pos.sqrMagnitude.CompareTo(b.Pos.sqrMagnitude));
                missed.Sort((a, b) => a.Pos.sqrMagnitude.CompareTo(b.Pos.sqrMagnitude));
                int n2 = 0;
                foreach (var outside in mine)
                {
                    if (n2 >= missed.Count) break;
                    var inside = missed[n2++];
                    // Only the map entries are swapped; the nodes keep their positions.
                    var tmp = of[outside.Id];
                    of[outside.Id] = of[inside.Id];
                    of[inside.Id] = tmp;
                }
            }
        }

        // Within a sector, the mechanics are laid out from the centre outwards by
        // depth: a deeper mechanic starts further out, and its nodes spread over
        // what is left of the way to the edge.
        static void OrderByDepth(List<Node>[] bySec, Dictionary<string, Mech> of)
        {
            for (int i = 0; i < 6; i++)
            {
                var nodes = new List<Node>();
                foreach (var n in bySec[i]) if (of.ContainsKey(n.Id)) nodes.Add(n);
                // With fewer than two mapped nodes there is nothing to reorder.
                if (nodes.Count < 2) continue;
                nodes.Sort((a, b) => a.Pos.sqrMagnitude.CompareTo(b.Pos.sqrMagnitude));

                // Counting nodes per mechanic lets each mechanic keep the same number of nodes
                // after the reassignment.
                var count = new Dictionary<Mech, int>();
                foreach (var n in nodes)
                {
                    of.TryGetValue(n.Id, out Mech m);
                    count.TryGetValue(m, out int c);
                    count[m] = c + 1;
                }

                var slots = new List<(float, Mech)>();
                foreach (var kv in count)
                {
                    var m = kv.Key; int c = kv.Value;
                    // A missing depth counts as 0. Example: depth 2 gives start 0.32 and span
                    // 0.68, so three nodes sit at 0.32, 0.66 and 1.0, and a single node at 0.66;
                    // depth 7 or more clamps to 1, putting every slot at the edge.
                    Depth.TryGetValue(m.Key, out int depth);
                    float start = Mathf.Clamp01(depth * 0.16f);
                    float span = 1f - start;
                    for (int s = 0; s < c; s++)
                        slots.Add((start + span * (c == 1 ? 0.5f : (float)s / (c - 1)), m));
                }
                // Equal fractions are ordered by mechanic key, so the outcome does not depend on
                // dictionary order.
                slots.Sort((a, b) =>
                {
                    int v = a.Item1.CompareTo(b.Item1);
                    return v != 0 ? v : string.CompareOrdinal(a.Item2.Key, b.Item2.Key);
                });

                // There are exactly as many slots as nodes, and the k-th nearest node takes the
                // k-th smallest slot; the fractions only rank mechanics and move no node.
                for (int k = 0; k < nodes.Count && k < slots.Count; k++)
                    of[nodes[k].Id] = slots[k].Item2;
            }
        }

        // Hang a keystone off the travel node of its branch that sits nearest the
        // wanted radius and carries the fewest links, preferring its own gate's
        // sector, then step it out and around until it is clear of other nodes.
        static bool HangKeystone(Key k, float radius, float spread)
        {
            int wantGate = GateOf(k.B);
            if (wantGate < 0) return false;

            Node host = null; float host_score = float.MaxValue;
            foreach (var n in Tree.Nodes.Values)
            {
                if (n.Size != NodeSize.Travel) continue;
                if (n.Branch != k.B) continue;
                if (KeystoneHosts.Contains(n.Id)) continue;     // one keystone per host

                // Example: radius 4300, a node at 4100 with 3 links and spread 40 scores 200 + 120
                // = 320.
                float score = Mathf.Abs(n.Pos.magnitude - radius) + spread * n.Links.Count;

                // The 6000 penalty means a host outside the gate's sector wins only if every
                // in-sector candidate scores over 6000 more.
                if (SectorOf(n.Pos) != wantGate) score += 6000f;
                if (score < host_score) { host_score = score; host = n; }
            }
            if (host == null) return false;

            // Points outward from the origin, falling back to straight up for a host within 1 of
            // it.
            Vector2 dir = host.Pos.sqrMagnitude > 1f ? host.Pos.normalized : Vector2.up;
            Vector2 side = new Vector2(-dir.y, dir.x);
            // Uses keyN before the increment further down, so successive keystones lean to
            // alternating sides.
            float lean = keyN % 2 == 0 ? 1f : -1f;

            Vector2 pos = host.Pos + dir * 120f + side * (90f * lean);
            // Each step pushes out 25 and around 55 more: step 0 tries 120 out and 90 aside, step
            // 11 tries 395 out and 695 aside.
            for (int step = 0; step < 12; step++)
            {
                float push = 120f + 25f * step;
                float turn = 90f + 55f * step;
                pos = host.Pos + dir * push + side * (turn * lean);
                if (SectorOf(pos) != wantGate)
                {
                    // If the leaning side leaves the gate's sector, the mirrored side is used when
                    // it lies inside.
                    Vector2 other = host.Pos + dir * push - side * (turn * lean);
                    if (SectorOf(other) == wantGate) pos = other;
                }
                bool taken = false;
                foreach (var m in Tree.Nodes.Values)
                {
                    float d = (m.Pos - pos).sqrMagnitude;
                    if (d < 12100f) { taken = true; break; }        // closer than 110
                }
                // If all 12 positions are taken, the last one tried is used anyway.
                if (!taken) break;
            }

            // The counter gives every keystone a distinct id across calls.
            string id = "key_" + (++keyN);
            var node = Tree.AddNode(id, k.Title, NodeSize.Keystone, k.B, pos);
            node.Extra = k.Extra;
            node.Icon = k.Icon;
            foreach (var mo in k.Mods) node.Mods.Add(new Mod(mo.Item1, mo.Item2));
            Tree.Connect(host.Id, id);
            KeystoneHosts.Add(host.Id);
            Shelve(node, k.Cat, k.Tags);
            return true;
        }

        // Keystones are placed gate by gate, each next one of a gate further in.
        static void PlaceKeystones()
        {
            var pool = Keystones();

            for (int g = 0; g < 6; g++)
            {
                int seen = 0;
                foreach (var k in pool) if (GateOf(k.B) == g)
                {
                    // The first keystone of a gate aims at radius 4300, each next one 500 further
                    // in: 3800, 3300 and so on.
                    float r = 4300f - seen * 500f;
                    HangKeystone(k, r, 40f);
                    // The count goes up even when no host is found, so a failed keystone still
                    // pushes the next one inward.
                    seen++;
                }
            }
        }

        // Round to a per-stat magnitude that stays readable.
        static float Round(float v, Stat s)
        {
            // Flat stats and values of 1.5 or more round to one decimal, others to three: 2.347
            // becomes 2.3 and 0.12345 becomes 0.123.
            bool flat = s.ToString().EndsWith("Flat") || v >= 1.5f;
            return flat ? Mathf.Round(v * 10f) / 10f : Mathf.Round(v * 1000f) / 1000f;
        }
    }
}
