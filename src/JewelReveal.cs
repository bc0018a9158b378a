using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Nodes that a revealing jewel wakes. A position marked for the
    // Three-Faces-of-Delusion stands concealed until a revealing jewel
    // sits in its nearest socket. A jewel that adds a node to the tree
    // draws that node onto a marked position whose strong mods allow
    // it; the Eye Between Worlds instead turns the position next to
    // the socket into a rift to the node its affix names. Taking the
    // jewel away restores the position as it was.
    public static class JewelReveal
    {
        // prefix of a drawing that is a rift rather than a node
        private const string RiftRef = "rift:";

        private sealed class Orig
        {
            public Node Node;
            public string Name, Icon, Extra, MasteryId;
            public List<Mod> Mods;
            public List<NodeOption> Options;
            public bool MasteryNotable;
            public string Socket, Jewel;   // the nearest socket, and that socket's jewel
            public NodeSize Size;          // its own marking
        }

        // the marker a position's reveal mod must name
        private static readonly HashSet<Subject> markers = new HashSet<Subject> {
            Subject.ThreeFacesOfDelusion,
        };

        private static readonly HashSet<string> revealers =
            new HashSet<string> { "PT_Jewel_ThreeFacesOfDelusion",
                                  "PT_Jewel_EyeBetweenWorlds" };

        private static readonly HashSet<string> riftOpen = new HashSet<string>();
        private static readonly Dictionary<string, Orig> orig = new Dictionary<string, Orig>();
        private static readonly Dictionary<string, List<string>> bySocket =
            new Dictionary<string, List<string>>();
        private static readonly Dictionary<string, string> revealedAs =
            new Dictionary<string, string>();
        private static bool arranged;

        public static bool IsJewelSlot(Node n)
        {
            Index();
            return n != null && orig.ContainsKey(n.Id);
        }

        // Whether a node is one of the pair — either a marked position
        // or a node on a path that exists only for a revelation.
        public static bool IsRevealNode(Node n)
        {
            Index();
            return n != null && (orig.ContainsKey(n.Id) || PathNode(n));
        }

        public static bool Concealed(Node n)
        {
            Index();
            return n != null && ((orig.ContainsKey(n.Id) &&
                                  !revealedAs.ContainsKey(n.Id)) || PathHidden(n));
        }

        // A node whose whole reason to exist is a subclass revelation.
        private static bool PathNode(Node n)
            => n?.Mods != null && n.Mods.Exists(d => d.Key == Stat.SubclassReveal);

        // Points already in a path that has closed itself off again are
        // taken away, so nothing along it is counted, exported or refunded
        // while no path leads there.
        private static bool DropPathNodes(Progress pr)
        {
            if (pr == null) return false;
            bool any = false;
            foreach (var id in new List<string>(pr.Allocated))
            {
                if (!Tree.Nodes.TryGetValue(id, out Node n) || !PathHidden(n)) continue;
                pr.Allocated.Remove(id);
                pr.Choices.Remove(id);
                any = true;
            }
            if (any) pr.AfterChange();
            return any;
        }

        // A node guarded by a subclass reveal stays hidden unless its rift
        // is open or the active subclass is one of those it names.
        public static bool PathHidden(Node n)
        {
            if (n?.Mods == null || riftOpen.Contains(n.Id)) return false;
            bool guarded = false;
            string key = Subclasses.Active?.Key;
            foreach (Mod d in n.Mods)
            {
                if (d.Key != Stat.SubclassReveal) continue;
                guarded = true;
                if (key != null && d.Overs != null
                  && Array.Exists(d.Overs, s => Subclasses.ByChip.TryGetValue(s, out var k) && k == key))
                    return false;
            }
            return guarded;
        }

        // what a stone set in the socket now draws back, in tree order — the
        // nodes it reveals, or the rift it names
        public static List<string> RevealedAt(string socket)
        {
            Index();
            var res = new List<string>();
            if (bySocket.TryGetValue(socket, out var ids))
                foreach (var id in ids)
                    if (revealedAs.ContainsKey(id)) res.Add(id);
            return res;
        }

        public static string SourceTitle(Node n)
            => n == null ? "?" : (!string.IsNullOrEmpty(n.Title) ? n.Title : n.Id);

        private static int indexedCount = -1;
        private static Node indexedFirst;   // the node behind the count: a
                                            // same-sized patch that swapped
                                            // one node for another is caught
                                            // here too
        private static void Index()
        {
            Node first = null;
            foreach (Node n in Tree.Nodes.Values) { first = n; break; }
            // Counting alone misses a rebuilt tree of the same size, so the first node's identity
            // is compared too; ResetIndex sets the count to -1 so the next read always re-indexes.
            if (Tree.Nodes.Count == indexedCount && ReferenceEquals(first, indexedFirst)) return;
            indexedCount = Tree.Nodes.Count;
            indexedFirst = first;
            // Every table and the open-rift set describe the old tree; arranged is cleared so the
            // next Refresh draws the positions again on the new nodes.
            orig.Clear(); bySocket.Clear(); revealedAs.Clear();
            riftOpen.Clear();
            arranged = false;
            foreach (Node n in Tree.Nodes.Values)
            {
                if (n.Mods == null) continue;
                foreach (Mod m in n.Mods)
                {
                    if (m.Key != Stat.JewelReveal) continue;
                    // Only the first reveal mod on a node counts: a marker outside the set stops
                    // the scan for that node rather than trying later mods.
                    if (!markers.Contains(m.Over)) break;
                    orig[n.Id] = new Orig {
                        Node = n, Name = n.Name, Icon = n.Icon, Extra = n.Extra,
                        MasteryId = n.MasteryId,
                        Mods = new List<Mod>(n.Mods), Options = n.Options,
                        MasteryNotable = n.MasteryNotable,
                        Size = n.Size };
                    break;
                }
            }
            foreach (Orig o in orig.Values)
            {
                // A position with no socket reachable through other marked positions is recorded
                // in orig but never drawn, because GetWanted walks sockets only.
                o.Socket = NearestSocket(o.Node);
                if (o.Socket == null) continue;
                if (!bySocket.TryGetValue(o.Socket, out var list))
                    bySocket[o.Socket] = list = new List<string>();
                list.Add(o.Node.Id);
            }
            // lead order: clockwise from the top, so every drawing answers the
            // same way
            foreach (var kv in bySocket)
            {
                Vector2 c = Tree.Nodes[kv.Key].Pos;
                // Sorting by clockwise angle around the socket fixes which position a jewel fills
                // first. Dictionary order would not be stable from one index to the next.
                kv.Value.Sort((a, b) =>
                    Clockwise(Tree.Nodes[a].Pos - c).CompareTo(Clockwise(Tree.Nodes[b].Pos - c)));
            }
            if (orig.Count > 0)
                Plugin.Log?.LogInfo("[Скрытые узлы] " + orig.Count + " узлов у "
                  + bySocket.Count + " гнёзд");
        }

        // Both tables and the "already drawn" marks rest on the tree as it
        // was when they were read, so they must be dropped whenever the tree
        // is rebuilt; the next read indexes and draws anew.
        internal static void ResetIndex() { indexedCount = -1; indexedFirst = null; }

        // ascending = clockwise from the top: right round to the left
        private static float Clockwise(Vector2 d)
        {
            // Atan2 with x first measures the angle from straight up, so up is 0, right is π/2 and
            // left is 3π/2. A negative result is shifted into the range [0, 2π), so left sorts
            // last.
            float t = Mathf.Atan2(d.x, d.y);
            return t < 0 ? t + 2f * (float)Math.PI : t;
        }

        private static string NearestSocket(Node start)
        {
            var seen = new HashSet<string> { start.Id };
            var q = new Queue<Node>(); q.Enqueue(start);
            while (q.Count > 0)
            {
                foreach (string l in q.Dequeue().Links)
                {
                    // seen.Add runs before the lookup, so a link to a missing node is marked once
                    // and skipped after that.
                    if (!seen.Add(l) || !Tree.Nodes.TryGetValue(l, out Node n)) continue;
                    if (n.Size == NodeSize.Socket) return n.Id;
                    // The search only passes through other marked positions, so a socket reached
                    // through an ordinary node never counts as nearest. The first socket found in
                    // breadth-first order wins.
                    if (orig.ContainsKey(l)) q.Enqueue(n);
                }
            }
            return null;
        }

        // Re-draw after a change. Returns true if anything moved, counted
        // by node.
        public static bool Refresh(Progress pr)
        {
            Index();
            // Arrange sets shownStale when it changes the drawing. That flag is read just below so
            // the change is still reported on this pass.
            if (!arranged) Arrange(pr);   // the tree was built without it
            // a drawing made on the last arrangement may need the tree
            // shown again; taken before the early returns
            bool shown = shownStale;
            shownStale = false;
            // a lead takes the path it cuts off
            bool stranded = DropPathNodes(pr);
            // fissures follow the wearer's current subclass — unsocketing the
            // matching stone closes one
            if (FallenRunes.Refresh(pr)) { stranded = true; pr?.AfterChange(); }
            // With no marked positions, rifts and drawings stay as they are, but points removed
            // along closed paths still count as a change.
            if (orig.Count == 0) return stranded || shown;
            GetWanted(pr, out var want, out var opened);
            bool changed = false, spent = false;
            // a rift that closed takes its far side with it if nothing else
            // stands there
            if (!riftOpen.SetEquals(opened))
            {
                changed = true;
                // Only rifts that were open and are now closed are checked. Their far node loses
                // its point only when no subclass still shows it, judged against the new set of
                // open rifts.
                foreach (string id in riftOpen)
                    if (!opened.Contains(id) && pr != null
                      && Tree.Nodes.TryGetValue(id, out Node rn)
                      && PathHiddenWithout(rn, opened) && pr.Allocated.Remove(id))
                    { pr.Choices.Remove(id); spent = true; }
                riftOpen.Clear(); riftOpen.UnionWith(opened);
            }
            foreach (Orig o in orig.Values)
            {
                string want0 = o.Node.Id;
                want.TryGetValue(want0, out var src);
                revealedAs.TryGetValue(want0, out var cur);
                // Both values are null for a position that is neither drawn nor wanted, so nothing
                // is touched. The string comparison is by value.
                if (src == cur) continue;
                changed = true;
                // a point spent on a position whose drawing changed is
                // taken back
                if (pr != null && pr.Allocated.Remove(want0))
                { pr.Choices.Remove(want0); spent = true; }
                Shape(o, src);
            }
            // a drawn node brings paths with it and takes them away — the
            // port indexes follow the changed lines
            if (changed) Tree.FindPortals();
            // spent is set only after checking pr != null, so pr is not null here.
            if (spent) pr.AfterChange();
            return changed || stranded || shown;
        }

        // Draws whatever the sockets reveal without the caller running
        // `Refresh', so the positions take their final look in the same
        // pass.
        public static void Arrange(Progress pr)
        {
            Index();
            arranged = true;
            if (orig.Count == 0) return;
            GetWanted(pr, out var want, out var opened);
            // Unlike Refresh, no points are removed here. Closed rifts and redrawn positions keep
            // their allocations until the next Refresh.
            bool grown = !riftOpen.SetEquals(opened);
            riftOpen.Clear(); riftOpen.UnionWith(opened);
            foreach (Orig o in orig.Values)
            {
                string want0 = o.Node.Id;
                want.TryGetValue(want0, out var src);
                revealedAs.TryGetValue(want0, out var cur);
                if (src == cur) continue;
                grown = true;
                Shape(o, src);
            }
            if (!grown) return;   // nothing moved
            Tree.FindPortals();
            // regions computed under the old lines are dropped
            TreeAreas.Invalidate();
            shownStale = true;
        }

        private static void Shape(Orig o, string src)
        {
            string id = o.Node.Id;
            if (src == null) { Restore(o); revealedAs.Remove(id); }
            // the position becomes the rift itself
            else if (src.StartsWith(RiftRef)) { BecomeRift(o.Node); revealedAs[id] = src; }
            else { o.Node.Size = o.Size; Become(o.Node, Tree.Nodes[src]); revealedAs[id] = src; }
        }

        // Which drawing belongs on each revealing position, and which rifts
        // are currently open. The Eye opens the rift its affix names on the
        // position linked to its socket; other revealers draw each node they
        // add onto the first position whose strong mods allow it.
        private static void GetWanted(Progress pr, out Dictionary<string, string> want,
                                       out HashSet<string> opened)
        {
            var p = pr?.Owner ?? Player.m_localPlayer;
            want = new Dictionary<string, string>();
            opened = new HashSet<string>();
            foreach (var kv in bySocket)
            {
                // a lifted gem counts as out of the socket
                Jewels.Gem g = p != null && pr != null && pr.IsAllocated(kv.Key)
                    ? Jewels.GemIn(p, kv.Key) : null;
                if (g == null || g.Unidentified || Jewels.Lifted == kv.Key
                  || !revealers.Contains(g.Kind.Id)) continue;
                if (g.Kind.Id == "PT_Jewel_EyeBetweenWorlds")
                {
                    // the eye opens the rift its affix names, on the position
                    // linked to its socket
                    string rid = null;
                    foreach (LootAffixes.Rolled m in g.Affixes)
                        if (m.Id == LootAffixes.JewelRiftTo.Id && m.Ref != null
                          && Tree.Nodes.ContainsKey(m.Ref)) { rid = m.Ref; break; }
                    if (rid == null) continue;
                    // Only a position linked directly to the socket can host the rift. Among
                    // several, the first in clockwise order is used. Positions reached only
                    // through other marked positions never qualify.
                    string hit = kv.Value.Find(id => orig[id].Node.Links.Contains(kv.Key));
                    if (hit == null) continue;
                    // Only the first usable rift affix is used. Later rift affixes on the same gem
                    // are ignored.
                    want[hit] = RiftRef + rid;
                    opened.Add(rid);
                    continue;
                }
                var names = new List<string>();
                foreach (LootAffixes.Rolled m in g.Affixes)
                    if (m.Id == LootAffixes.AllocatesNode.Id
                      && m.Ref != null && Tree.Nodes.ContainsKey(m.Ref))
                        names.Add(m.Ref);
                // each position takes at most one node
                var order = new List<string>(kv.Value);
                // Nodes are placed in affix order, each on the earliest remaining allowed
                // position. A node with no allowed position is dropped, and a position already
                // filled is not offered again. If two sockets name the same position, the later
                // one overwrites the earlier.
                foreach (string node in names)
                {
                    var mods = ValuesOf(Tree.Nodes[node]);
                    int i = order.FindIndex(id => JewelStrongMods.Allowed(orig[id].Node, mods));
                    if (i < 0) continue;
                    want[order[i]] = node;
                    order.RemoveAt(i);
                }
            }
        }

        // The strong node taking over a position. Only what the node
        // shows is dressed anew: its place in the tree and its links
        // stay as cut.
        private static void Become(Node n, Node src)
        {
            n.Name = src.Name; n.Icon = ValueIcon(src); n.Extra = src.Extra;
            // The source's mod list is copied, so changes to this position never reach the strong
            // node it copies.
            n.MasteryId = null; n.Mods = new List<Mod>(ValuesOf(src));
            n.Options = null; n.MasteryNotable = false;
            n.NameKey = src.Id;
            // `Size' stays
        }

        // the effect a node stands for, whatever shape it is kept in
        public static List<Mod> ValuesOf(Node src)
        {
            // This returns the node's own list, not a copy. Callers that keep it should copy it,
            // as Become does.
            if (src.Mods != null && src.Mods.Count > 0) return src.Mods;
            if (src.Options != null && src.Options.Count > 0)
            {
                // The clamp guards against a DefaultChoice outside the range; for example, 5 with
                // 3 options reads option 2.
                int i = Mathf.Clamp(src.DefaultChoice, 0, src.Options.Count - 1);
                if (src.Options[i]?.Mods != null) return src.Options[i].Mods;
            }
            return new List<Mod>();
        }

        // the icon a value is shown WITH — where a node keeps its values in
        // options, the default option's image goes with its own values
        private static string ValueIcon(Node src)
        {
            if ((src.Mods == null || src.Mods.Count == 0) && src.Options != null
              && src.Options.Count > 0)
            {
                int i = Mathf.Clamp(src.DefaultChoice, 0, src.Options.Count - 1);
                if (!string.IsNullOrEmpty(src.Options[i]?.Icon)) return src.Options[i].Icon;
            }
            return src.Icon;
        }

        // whether a node would be cut off, judged as though the given
        // rifts were the open ones
        private static bool PathHiddenWithout(Node n, HashSet<string> opened)
        {
            // This repeats PathHidden, but tests against the supplied rift set instead of the live
            // riftOpen. That lets the check run before riftOpen is replaced.
            if (n?.Mods == null || opened.Contains(n.Id)) return false;
            bool guarded = false;
            string key = Subclasses.Active?.Key;
            foreach (Mod d in n.Mods)
            {
                if (d.Key != Stat.SubclassReveal) continue;
                guarded = true;
                if (key != null && d.Overs != null
                  && Array.Exists(d.Overs, s => Subclasses.ByChip.TryGetValue(s, out var k) && k == key))
                    return false;
            }
            return guarded;
        }

        // A position dressed as the rift the eye opens.
        private static void BecomeRift(Node n)
        {
            n.Size = NodeSize.Portal; n.Name = "Rift of the Eye"; n.Icon = null;
            n.Extra = null; n.MasteryId = null; n.Mods = new List<Mod>();
            n.Options = null; n.MasteryNotable = false; n.NameKey = "rift-of-the-eye";
        }

        private static void Restore(Orig o)
        {
            Node n = o.Node;
            // Size is restored because BecomeRift changed it; Become leaves it alone.
            n.Size = o.Size;
            n.Name = o.Name; n.Icon = o.Icon; n.Extra = o.Extra;
            n.MasteryId = o.MasteryId;
            n.Mods = new List<Mod>(o.Mods); n.Options = o.Options;
            n.MasteryNotable = o.MasteryNotable;
            n.NameKey = null;
        }

        // set by `Arrange' when the drawing changed, so the next `Refresh'
        // reports it and the window is shown again
        private static bool shownStale;

        // A jewel in a socket changed: the drawings are rebuilt for the
        // wearer, and points that lost their path are dropped.
        public static void AfterSocketChange()
        {
            Progress pr = Progress.Current;
            // The road is taken under the current links, before Refresh redraws the positions and
            // rebuilds the portals, so DropCutOff can compare old and new.
            HashSet<string> road = pr?.RoadNow();   // before the indexes move
            TreeAreas.Invalidate();                 // regions judged under
                                                    // the old lines
            pr?.PruneAfterSocketChange();           // before anything counts
                                                    // or exports the nodes
            bool changed = Refresh(pr);
            // paths judged under the old rifts are checked again
            if (changed)
            { TreeAreas.Invalidate(); pr?.DropCutOff(road); }
            if (changed) PassiveTree.UI.TreeWindow.RevealChanged();
        }

        // What the socket reveals now, plus the node behind the eye's rift
        // in this socket when it would be cut off without it.
        public static List<string> RoadWithout(string socket, Progress pr)
        {
            List<string> now = RevealedAt(socket);
            var p = pr?.Owner ?? Player.m_localPlayer;
            string mine = EyeTarget(p, socket);
            if (mine == null || !Tree.Nodes.TryGetValue(mine, out Node mn)) return now;
            var others = new HashSet<string>();
            foreach (string s in bySocket.Keys)
                if (s != socket && pr != null && pr.IsAllocated(s) && Jewels.Lifted != s)
                {
                    string t = EyeTarget(p, s);
                    if (t != null) others.Add(t);
                }
            // judged with only the rifts the other sockets hold
            if (PathHiddenWithout(mn, others)) now.Add(mine);
            return now;
        }

        private static string EyeTarget(Player p, string socket)
        {
            Jewels.Gem g = p != null ? Jewels.GemIn(p, socket) : null;
            if (g == null || g.Unidentified || g.Kind.Id != "PT_Jewel_EyeBetweenWorlds") return null;
            foreach (LootAffixes.Rolled m in g.Affixes)
                if (m.Id == LootAffixes.JewelRiftTo.Id && m.Ref != null
                    && Tree.Nodes.ContainsKey(m.Ref)) return m.Ref;
            return null;
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class OnSpawn
        {
            static void Postfix(Player __instance)
            {
                // Only the local player's spawn redraws the tree, because the tables are shared
                // statics.
                if (__instance != Player.m_localPlayer) return;
                if (Refresh(Progress.Peek(__instance)))
                    PassiveTree.UI.TreeWindow.RevealChanged();
            }
        }
    }
}
