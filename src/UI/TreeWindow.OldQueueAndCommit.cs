/*
 * Decides which tree nodes a player may queue for purchase, keeps that queue until it is committed
 * or cancelled, and plays the staggered reveal of newly bought nodes. Reachability is judged on a
 * "held after pending" view: a breadth-first search from "root" over nodes that will be held once
 * queued additions and refunds apply, with gates admitted under the gate limit. The search result
 * and the gate count are each cached per frame. Queue, QueueWithChoice and the quick buy and
 * refund paths go through the Model interface, and ApplyPending commits the batch, clears every
 * pending collection, then hands the bought nodes to Celebrate, whose sequence TickConfirmation
 * drains one node per call. A separate build-code overlay marks a tracked build's nodes and sums
 * up what to take and drop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PassiveTree;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        /// <summary>
        /// A gate counts as started once any of its linked nodes other than "root" will be held
        /// after the pending changes; the gate itself does not need to be held.
        /// </summary>
        public bool GateStartedAfterPending(string g)
        {
            foreach (string l in Tree.Nodes[g].Links)
            {
                if (l == "root") continue;
                if (HeldAfterPending(l)) return true;
            }
            return false;
        }

        /// <summary>
        /// True when the node touches something already reachable: any direct link that
        /// NeighbourOpens, and for a Portal node also any other portal in the tree, so portals
        /// behave as mutually adjacent.
        /// </summary>
        private bool NeighbourTaken(Node n)
        {
            foreach (string l in n.Links) if (NeighbourOpens(l)) return true;
            if (n.Size == NodeSize.Portal)
                foreach (string other in Tree.Portals) if (other != n.Id && NeighbourOpens(other)) return true;
            return false;
        }

        /// <summary>
        /// A free gate opens if a jewel sits in it, if it is already started, or if the gate count
        /// after pending is still under the limit; with GateLimit 2 and one gate counted, an
        /// unstarted gate still opens. Any other node must be expandable, held after pending and
        /// reachable from "root".
        /// </summary>
        private bool NeighbourOpens(string l)
        {
            if (FreeGate(l))
                return bound.JewelGates.Contains(l) || GateStartedAfterPending(l) || GatesAfterPending() < bound.GateLimit;
            return TreeTraversal.CanExpand(l) && HeldAfterPending(l) && RootedAfterPending().Contains(l);
        }

        /// <summary>
        /// The cached set is reused only within the same frame and while the pending, refund and
        /// allocated counts are unchanged; a caller that adds to the returned set must copy it
        /// first, as MainDropOrphanPending does.
        /// </summary>
        private HashSet<string> RootedAfterPending()
        {
            int frame = Time.frameCount;
            int held = bound != null ? bound.Allocated.Count : 0;
            if (rootedPending != null && frame == rootedPFrame &&
                pendingAdd.Count == rootedPAdd && refundSel.Count == rootedPRefund && held == rootedPHeld) return rootedPending;
            var set = new HashSet<string> { "root" };
            var queue = new Queue<string>();
            queue.Enqueue("root");
            while (queue.Count > 0)
            {
                // Nodes missing from the tree or rejected by TreeTraversal.CanExpand stay in the
                // set but spread no further.
                if (!Tree.Nodes.TryGetValue(queue.Dequeue(), out Node cur) || !TreeTraversal.CanExpand(cur.Id)) continue;
                foreach (string nb in TreeTraversal.Outgoing(cur))
                {
                    if (set.Contains(nb)) continue;
                    // Free gates are entered under the same gate rule as NeighbourOpens; every
                    // other neighbour must be held after the pending changes.
                    bool ok = FreeGate(nb)
                        ? bound.JewelGates.Contains(nb) || GateStartedAfterPending(nb) || GatesAfterPending() < bound.GateLimit
                        : HeldAfterPending(nb);
                    if (ok && set.Add(nb)) queue.Enqueue(nb);
                }
            }
            rootedPending = set; rootedPFrame = frame;
            rootedPAdd = pendingAdd.Count; rootedPRefund = refundSel.Count; rootedPHeld = held;
            return set;
        }

        /// <summary>
        /// Counts gates that will be in use after pending changes, skipping jewelled gates; a free
        /// gate counts once started, any other gate once held. Cached per frame on the same counts
        /// as RootedAfterPending.
        /// </summary>
        public int GatesAfterPending()
        {
            int frame = Time.frameCount;
            int held = bound != null ? bound.Allocated.Count : 0;
            if (frame == gatesFrame && pendingAdd.Count == gatesPending &&
                refundSel.Count == gatesRefund && held == gatesHeld) return gatesValue;
            int after = 0;
            var jewelled = bound != null ? bound.JewelGates : null;
            foreach (string c in Tree.Gates)
            {
                if (jewelled != null && jewelled.Contains(c)) continue;
                bool after2 = FreeGate(c) ? GateStartedAfterPending(c) : HeldAfterPending(c);
                if (after2) after++;
            }
            gatesFrame = frame; gatesPending = pendingAdd.Count;
            gatesRefund = refundSel.Count; gatesHeld = held; gatesValue = after;
            return after;
        }

        /// <summary>
        /// The rules come from the model; the result is false whenever no tree is bound.
        /// </summary>
        public bool CanQueue(Node n) { return bound != null && Model.CanQueue(n); }

        /// <summary>
        /// Checks run in order: not already held or queued, a point left and not a free gate, a
        /// path chosen, the first-gate restriction, mastery unlocks, then free allocation, the gate
        /// limit, a free area or an open neighbour.
        /// </summary>
        private bool MainCanQueue(Node n)
        {
            if (bound == null || bound.IsAllocated(n.Id) || pendingAdd.Contains(n.Id)) return false;
            if (PendingPointsLeft <= 0 || FreeGate(n.Id)) return false;
            TreePaths.Def path = TreePaths.Chosen;
            if (path == null) return false;
            // Before any gate is taken, a node linked to another path's unjewelled gate is refused
            // unless it also links to the home gate or to a queued or allocated node other than
            // "root". Example: a node whose only links are "root" and a foreign gate is refused.
            if (bound.GatesTaken == 0 && Tree.FreeGates)
            {
                string homeGate = TreePaths.GateOf(path);
                bool reachesOther = false, reachesHome = false;
                foreach (string l in n.Links)
                {
                    if (Tree.IsGate(l) && l != homeGate && !bound.JewelGates.Contains(l)) reachesOther = true;
                    if (pendingAdd.Contains(l) || (bound.Allocated.Contains(l) && l != "root")) reachesHome = true;
                }
                if (reachesOther && !reachesHome && !n.Links.Contains(homeGate)) return false;
            }
            // A non-mastery node with an unlock list needs at least one listed node held after
            // pending; an empty but non-null list refuses it.
            if (n.Size != NodeSize.Mastery && n.MasteryUnlocks != null && !n.MasteryUnlocks.Any(HeldAfterPending))
                return false;
            if (Progress.FreeAllocation) return true;
            // The limit applies here only when gates are not free, using the count after pending;
            // with GateLimit 3 and 3 counted, a fourth gate is refused.
            if (!Tree.FreeGates && Tree.IsGate(n.Id) && GatesAfterPending() >= bound.GateLimit) return false;
            if (TreeAreas.FreeAllocatable(bound, n)) return true;
            return NeighbourTaken(n);
        }

        internal int TestPendingCount { get { return pendingAdd.Count; } }

        /// <summary>
        /// Works as a toggle: a queued node is removed with its choice, and DropOrphanPending then
        /// removes queued nodes that depended on it for their connection.
        /// </summary>
        public void Queue(Node n)
        {
            ITreeModel m = Model;
            if (pendingAdd.Remove(n.Id)) { pendingChoice.Remove(n.Id); m.Queued(n.Id, false); m.DropOrphanPending(); Sfx.Unpick(); m.Changed(); return; }
            if (!craftMode && TreePaths.Chosen == null)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Id("ui.path.first", "Choose your path first"));
                return;
            }
            // Changed runs even when CanQueue refuses, so the view refreshes either way.
            if (CanQueue(n)) { pendingAdd.Add(n.Id); m.Queued(n.Id, true); Sfx.Pick(); }
            m.Changed();
        }

        /// <summary>
        /// The choice is stored before the queue check, so a node already queued just switches
        /// option; if a new node cannot be queued the stored choice is removed again. Out-of-range
        /// or already taken options are ignored.
        /// </summary>
        public void QueueWithChoice(Node n, int idx)
        {
            if (bound == null || idx < 0 || idx >= n.Options.Count || Model.OptionTaken(n, idx, n.Id)) return;
            pendingChoice[n.Id] = idx;
            if (!pendingAdd.Contains(n.Id))
            {
                if (!Model.CanQueue(n)) { pendingChoice.Remove(n.Id); return; }
                pendingAdd.Add(n.Id);
                Model.Queued(n.Id, true);
                Sfx.Pick();
            }
            Model.Changed();
        }

        public int PendingChoiceOf(string id)
        {
            return pendingChoice.TryGetValue(id, out int i) ? i : -1;
        }

        /// <summary>
        /// Looks through queued Travel nodes for one with a valid pending choice and maps that
        /// option onto the target's options. The first such node decides the result even when its
        /// option has no match on the target.
        /// </summary>
        private bool SessionTravelChoice(Node target, out int choice)
        {
            choice = -1;
            foreach (string p in pendingAdd)
            {
                if (!Tree.Nodes.TryGetValue(p, out Node onPath)) continue;
                if (onPath.Size != NodeSize.Travel || onPath.Options == null) continue;
                if (!pendingChoice.TryGetValue(p, out int pick) || pick < 0 || pick >= onPath.Options.Count) continue;
                choice = SameOption(onPath.Options[pick], target.Options);
                return choice >= 0;
            }
            return false;
        }

        // The same buff bought along the way, as its index in another Travel. -1 if it is not there.
        private static int SameOption(NodeOption want, List<NodeOption> among)
        {
            // Options match first on their mod keys, canonicalized, sorted and joined, so mods
            // listed as B then A match A then B; options without mods have no key and can match
            // only by Name in the second loop.
            string Key(NodeOption o) => (o?.Mods != null && o.Mods.Count > 0)
                ? string.Join(",", o.Mods.Select(m => Attrs.Canon(m.Key).ToString()).OrderBy(x => x))
                : null;
            if (want == null || among == null) return -1;
            string wantKey = Key(want);
            for (int i = 0; i < among.Count; i++)
                if (wantKey != null && Key(among[i]) == wantKey) return i;
            for (int i = 0; i < among.Count; i++)
                if (among[i] != null && among[i].Name == want.Name) return i;
            return -1;
        }

        /// <summary>
        /// True only for a mastery node with options whose every option is already taken; any other
        /// node gives false.
        /// </summary>
        public bool NothingToChoose(Node n)
        {
            if (bound == null || !n.IsMastery || n.Options == null || n.Options.Count == 0) return false;
            return Enumerable.Range(0, n.Options.Count).All(i => Model.OptionTaken(n, i));
        }

        /// <summary>
        /// Builds a view of choices: committed ones, overridden by pending choices, with options
        /// queued for refund set to -1 unless chosen again. Held nodes are the allocated ones not
        /// being refunded plus the queued ones.
        /// </summary>
        private bool MainOptionTaken(Node n, int index, string except = null)
        {
            var view = new Dictionary<string, int>(bound.Choices);
            foreach (var p in pendingChoice) view[p.Key] = p.Value;
            foreach (string s in refundOpt) if (!pendingChoice.ContainsKey(s)) view[s] = -1;
            var held = bound.Allocated.Where(id => !refundSel.Contains(id)).Concat(pendingAdd).ToList();
            if (Masteries.Selected(n, index, held, view, except)) return true;
            // With option switches queued the check runs again on a view that applies them, so an
            // option taken either before or after the switch counts as taken.
            if (switchOpt.Count == 0) return false;
            foreach (var kv in switchOpt) if (!refundSel.Contains(kv.Key)) view[kv.Key] = kv.Value;
            return Masteries.Selected(n, index, held, view, except);
        }

        private void DropOrphanPending() { Model.DropOrphanPending(); }

        /// <summary>
        /// The rooted set is copied because RootedAfterPending may return its cached instance and
        /// this method adds to it. Allocated and queued nodes in free areas seed a second search
        /// that spreads only through queued free-area nodes; queued nodes reached by neither search
        /// are dropped with their choices.
        /// </summary>
        private void MainDropOrphanPending()
        {
            // Under free allocation nothing needs a connection, so nothing is pruned.
            if (bound == null || pendingAdd.Count == 0 || Progress.FreeAllocation) return;
            var rooted = new HashSet<string>(RootedAfterPending());
            var free = TreeAreas.FreeIds(bound);
            var queue = new Queue<string>();
            foreach (string id in bound.Allocated.Concat(pendingAdd))
                if (free.Contains(id) && !refundSel.Contains(id) && rooted.Add(id)) queue.Enqueue(id);
            while (queue.Count > 0)
            {
                if (!Tree.Nodes.TryGetValue(queue.Dequeue(), out Node cur) || !TreeTraversal.CanExpand(cur.Id)) continue;
                foreach (string l in Tree.Around(cur))
                    if (pendingAdd.Contains(l) && free.Contains(l) && rooted.Add(l)) queue.Enqueue(l);
            }
            foreach (string id in new List<string>(pendingAdd))
                if (!rooted.Contains(id)) { pendingAdd.Remove(id); pendingChoice.Remove(id); }
        }

        public static bool PhantomShown => phantom.Count > 0;

        public static bool DiffShown { get { return phantom.Count > 0 && phantomDiff; } }

        /// <summary>
        /// With the difference shown, IsPhantom marks build nodes, DimForDiff marks nodes in
        /// neither the build nor the player's tree, and IsSurplus marks allocated nodes outside the
        /// build other than "root". All three are off in craft mode.
        /// </summary>
        public bool IsPhantom(string id) { return !craftMode && phantomDiff && phantom.Contains(id); }

        public bool DimForDiff(string id)
        {
            return !craftMode && phantomDiff && phantom.Count > 0 && !phantom.Contains(id) && bound != null && !bound.IsAllocated(id);
        }

        public bool IsSurplus(string id)
        {
            return !craftMode && phantomDiff && phantom.Count > 0 && id != "root" && !phantom.Contains(id) && bound != null && bound.IsAllocated(id);
        }

        /// <summary>
        /// Index of the tracked build's option name on that node, or -1 when none was tracked or
        /// the node is missing.
        /// </summary>
        public int PhantomChoiceOf(string id)
        {
            return phantomOption.TryGetValue(id, out string name) && Tree.Nodes.TryGetValue(id, out Node n) ? BuildCode.OptionIndex(n, name) : -1;
        }

        public string CurrentBuildCode() { return BuildCode.Of(bound); }

        /// <summary>
        /// Returns the text to show; shown reports whether an overlay is now active. A code that
        /// fails to read returns its error and leaves any earlier overlay in place.
        /// </summary>
        public string ShowBuildCode(string code, out bool shown)
        {
            shown = false;
            if (bound == null) return L.Id("ui.tree.the-tree-is-not-open", "The tree is not open yet.");
            if (!BuildCode.TryRead(code, out BuildCode.Build b, out string error)) return error;
            phantom.Clear(); phantomOption.Clear(); phantomMissing = 0; phantomBuild = null;
            phantomName = b.Name ?? "";
            PhantomCode = code ?? "";
            foreach (string id in b.Nodes)
            {
                // Node ids unknown to this tree are counted rather than shown and are reported as
                // "not in this tree".
                if (!Tree.Nodes.ContainsKey(id)) { phantomMissing++; continue; }
                phantom.Add(id);
            }
            // An option is kept only for a shown mastery node whose option name resolves to an
            // index.
            foreach (var o in b.Options)
                if (phantom.Contains(o.Key) && Tree.Nodes[o.Key].IsMastery && BuildCode.OptionIndex(Tree.Nodes[o.Key], o.Value) >= 0)
                    phantomOption[o.Key] = o.Value;
            // When none of the build's nodes exist here the overlay stays empty and shown stays
            // false.
            if (phantom.Count == 0) { Refresh(); return L.Id("ui.tree.this-tree-holds-none-of", "This tree holds none of the code's nodes."); }
            shown = true;
            phantomBuild = b;
            Sfx.Pick();
            Refresh();
            RefreshClassTree();
            return PhantomLine();
        }

        /// <summary>
        /// Also turns the difference view back on, so the next tracked build starts with it shown.
        /// </summary>
        public void ClearPhantom()
        {
            if (phantom.Count == 0) return;
            phantom.Clear();
            phantomOption.Clear();
            phantomMissing = 0;
            PhantomCode = "";
            phantomBuild = null;
            phantomDiff = true;
            Sfx.Unpick();
            Refresh();
            RefreshClassTree();
        }

        /// <summary>
        /// take is the build's nodes not yet allocated and drop the allocated nodes outside it,
        /// "root" excepted. Example: a 10-node build with 7 allocated plus 2 extra allocated nodes
        /// gives take 3 and drop 2; with 1 point available the shortfall is 2.
        /// </summary>
        public string PhantomLine()
        {
            if (bound == null || phantom.Count == 0) return "";
            int have = phantom.Count(bound.IsAllocated);
            int take = phantom.Count - have;
            int drop = bound.Allocated.Count(id => id != "root" && !phantom.Contains(id));
            var parts = new List<string> { string.Format(L.Id("ui.tree.tracking-a-build-nodes", "Tracking a build: {0} nodes"), phantom.Count) };
            if (!phantomDiff) { parts.Add(L.Id("ui.tree.difference-hidden", "difference hidden")); return string.Join("  ·  ", parts); }
            if (take > 0)
            {
                parts.Add(string.Format(L.Id("ui.tree.to-take", "to take {0}"), take));
                int lack = take - bound.AvailablePoints;
                if (lack > 0) parts.Add(string.Format(L.Id("ui.tree.points-fall-short-for", "points fall short for {0}"), lack));
            }
            if (drop > 0) parts.Add(string.Format(L.Id("ui.tree.to-drop", "to drop {0}"), drop));
            if (take == 0 && drop == 0) parts.Add(L.Id("ui.tree.matches", "matches"));
            if (phantomMissing > 0) parts.Add(string.Format(L.Id("ui.tree.not-in-this-tree", "not in this tree: {0}"), phantomMissing));
            string seat = PhantomSeat(false);
            if (seat.Length > 0) parts.Add(seat);
            return string.Join("  ·  ", parts);
        }

        private string PhantomTitle()
        {
            string name = phantomName.Length > 0 ? phantomName : L.Id("ui.builds.unnamed", "Unnamed build");
            return string.Format(L.Id("ui.tree.tracking-name", "Tracking: {0}"), name);
        }

        /// <summary>
        /// Same figures as PhantomLine without the seat part, with take, drop and match painted
        /// through rich-text color tags built from the style colors.
        /// </summary>
        private string PhantomStats()
        {
            if (bound == null || phantom.Count == 0) return "";
            int have = phantom.Count(bound.IsAllocated);
            int take = phantom.Count - have;
            int drop = bound.Allocated.Count(id => id != "root" && !phantom.Contains(id));
            string Paint(Color c, string t) => "<color=#" + ColorUtility.ToHtmlStringRGB(c) + ">" + t + "</color>";
            var parts = new List<string> { string.Format(L.Id("ui.tree.nodes-count", "{0} nodes"), phantom.Count) };
            if (!phantomDiff) { parts.Add(L.Id("ui.tree.difference-hidden", "difference hidden")); return string.Join("   ·   ", parts); }
            if (take > 0)
            {
                parts.Add(Paint(TreeStyle.DiffAddRing, string.Format(L.Id("ui.tree.to-take", "to take {0}"), take)));
                int lack = take - bound.AvailablePoints;
                if (lack > 0) parts.Add(string.Format(L.Id("ui.tree.points-fall-short-for", "points fall short for {0}"), lack));
            }
            if (drop > 0) parts.Add(Paint(TreeStyle.DiffDropRing, string.Format(L.Id("ui.tree.to-drop", "to drop {0}"), drop)));
            if (take == 0 && drop == 0) parts.Add(Paint(RefinedUI.Gold, L.Id("ui.tree.matches-your-tree", "matches your tree")));
            if (phantomMissing > 0) parts.Add(string.Format(L.Id("ui.tree.not-in-this-tree", "not in this tree: {0}"), phantomMissing));
            return string.Join("   ·   ", parts);
        }

        /// <summary>
        /// A node is confirming while it waits in the reveal sequence or while the effect still
        /// plays it.
        /// </summary>
        public bool IsConfirmWaiting(string id) { return confirmationUnrevealed.Contains(id); }
        public bool IsConfirming(string id) { return confirmationUnrevealed.Contains(id) || confirmationVfx != null && confirmationVfx.Contains(id); }

        /// <summary>
        /// The price check is skipped only in craft mode with infinite debug, and applyingBatch
        /// blocks re-entry and quick buys or refunds while Commit runs. If Commit returns false,
        /// nothing is cleared and the queue stays.
        /// </summary>
        private void ApplyPending()
        {
            if (bound == null || applyingBatch) return;
            ITreeModel m = Model;
            if (!craftMode || !CraftProgress.DebugInfinite)
            {
                if (!bound.CanPay(PendingPrice()))
                {
                    RefreshConfirmBar();
                    return;
                }
            }
            var chosen = new List<string>(pendingAdd);
            var bought = new List<string>();
            applyingBatch = true;
            int stuck;
            try
            {
                if (!m.Commit(bought)) { applyingBatch = false; RefreshConfirmBar(); return; }
                // Whatever is still queued after Commit could not be connected; it is counted for
                // the message before all pending state is cleared.
                stuck = pendingAdd.Count;
                pendingAdd.Clear();
                pendingChoice.Clear();
                refundSel.Clear();
                refundOpt.Clear();
                switchOpt.Clear();
            }
            finally { applyingBatch = false; }
            var boughtSet = new HashSet<string>(bought);
            // Only nodes the player queued are celebrated, in queue order; options chosen on nodes
            // already held are bought but not animated.
            chosen.RemoveAll(id => !boughtSet.Contains(id));
            m.Celebrate(chosen);
            if (stuck > 0) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, string.Format(L.Id("ui.tree.not-taken-nothing-open-to", "Not taken: {0} - nothing open to reach it from."), stuck));
            // The apply sound plays only when nothing was bought.
            if (bought.Count == 0) Sfx.Apply();
            // In respec mode the respec toggle runs instead of Changed.
            if (respec) { ToggleRespec(); return; }
            m.Changed();
        }

        /// <summary>
        /// Order matters: switches, then option refunds for nodes not refunded whole, then node
        /// refunds, then purchases, so every refund is done before anything is bought. A false
        /// return stops before any later step.
        /// </summary>
        private bool MainCommit(List<string> bought)
        {
            if (!CommitSwitches()) return false;
            foreach (string id in new List<string>(refundOpt))
                if (!refundSel.Contains(id) && bound.HasBoughtOption(id) && !bound.DeallocateOption(id)) return false;
            refundOpt.Clear();
            if (refundSel.Count > 0 && !bound.DeallocateSet(new List<string>(refundSel))) return false;
            refundSel.Clear();
            // Each pass buys the first queued node that can be allocated now, so nodes are bought
            // in connection order whatever their queue order. Example: queued B hangs off queued
            // A; if B is seen first it is skipped, A is bought, and B follows next pass. guard
            // caps passes at the queue size plus two.
            int guard = pendingAdd.Count + 2;
            while (pendingAdd.Count > 0 && guard-- > 0)
            {
                string pick = null;
                foreach (string id in pendingAdd) if (bound.CanAllocate(id)) { pick = id; break; }
                if (pick == null) break;
                if (pendingChoice.TryGetValue(pick, out int opt) ? !bound.Choose(pick, opt) : !bound.Allocate(pick)) break;
                bought.Add(pick);
                pendingAdd.Remove(pick);
            }
            // Pending choices on nodes already held without a bought option are applied after the
            // purchases.
            foreach (var kv in new List<KeyValuePair<string, int>>(pendingChoice))
                if (!pendingAdd.Contains(kv.Key) && bound.IsAllocated(kv.Key) && !bound.HasBoughtOption(kv.Key) && bound.Choose(kv.Key, kv.Value))
                    bought.Add(kv.Key);
            return true;
        }

        /// <summary>
        /// Nodes join the unrevealed set and the timed sequence, and every road or link touching
        /// them is indexed so a reveal can start from a held neighbour.
        /// </summary>
        private void Celebrate(List<string> bought)
        {
            if (bought.Count == 0) return;
            confirmationUnrevealed.UnionWith(bought);
            confirmationSequence.Enqueue(bought, Time.unscaledTime);
            var boughtSet = new HashSet<string>(bought);
            foreach (LinkView l in craftMode ? craftRoads : links)
            {
                if (boughtSet.Contains(l.A.Id)) IndexConfirmationLink(l.A.Id, l);
                if (boughtSet.Contains(l.B.Id)) IndexConfirmationLink(l.B.Id, l);
            }
        }

        /// <summary>
        /// Either Control or either Command key.
        /// </summary>
        public static bool QuickHeld
        {
            get { return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand); }
        }

        private static string QuickKey
        {
            get { return (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor) ? "Cmd" : "Ctrl"; }
        }

        /// <summary>
        /// Buys one node at once, outside the queue. Masteries need nothing left to choose or
        /// TwoStepNode; a queued entry is removed first, and Changed runs when the purchase fails.
        /// </summary>
        public bool QuickBuy(Node n)
        {
            ITreeModel m = Model;
            if (bound == null || applyingBatch || n == null || m.IsHeld(n.Id)) return false;
            if (!CanQueue(n) && !IsPending(n.Id)) return false;
            if (n.IsMastery && !NothingToChoose(n) && !TwoStepNode(n)) return false;
            if (pendingAdd.Remove(n.Id)) pendingChoice.Remove(n.Id);
            if (!m.TakeNow(n.Id)) { m.Changed(); return false; }
            m.Celebrate(new List<string> { n.Id });
            if (n.Size == NodeSize.Portal) FlashPortals(true);
            m.Changed();
            return true;
        }

        /// <summary>
        /// Returns true whenever the click was handled, including when the drop is refused; a
        /// queued node is unqueued through Queue instead of refunded. Held anchors are not dropped
        /// here.
        /// </summary>
        public bool QuickRefund(Node n)
        {
            if (bound == null || applyingBatch || n == null) return false;
            ITreeModel m = Model;
            if (IsPending(n.Id)) { Queue(n); return true; }
            if (!m.IsHeld(n.Id) || m.IsAnchor(n.Id)) return false;
            refundSel.Remove(n.Id);
            if (!m.CanDropNow(n.Id)) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Id("ui.tree.this-node-holds-up-a", "This node holds up a branch.")); return true; }
            if (!m.DropNow(n.Id)) return true;
            Sfx.Unpick();
            m.Changed();
            return true;
        }

        /// <summary>
        /// Keeps one list of links per node id without duplicates.
        /// </summary>
        private void IndexConfirmationLink(string id, LinkView link)
        {
            if (!confirmationLinks.TryGetValue(id, out List<LinkView> list)) confirmationLinks[id] = list = new List<LinkView>();
            if (!list.Contains(link)) list.Add(link);
        }

        private void ClearConfirmation()
        {
            confirmationSequence.Clear();
            confirmationLinks.Clear();
            confirmationUnrevealed.Clear();
            if (confirmationVfx != null) confirmationVfx.Clear();
            if (confirmationSound != null) confirmationSound.Stop();
        }

        /// <summary>
        /// Does nothing for a node already revealed, so both the impact callback and the effect's
        /// finish report can call it. Link refreshes are deferred through revealLinksDirty to
        /// FlushRevealLinks.
        /// </summary>
        private void RevealConfirmation(string id, bool impact)
        {
            if (!confirmationUnrevealed.Remove(id)) return;
            if (impact && bound != null && Model.IsHeld(id)) confirmationSound?.Play();
            if (bound == null) return;
            if (TryView(id, out NodeView view) && view.isActiveAndEnabled) view.Refresh(bound);
            if (craftMode) RefreshCraftState();
            revealLinksDirty = true;
        }

        /// <summary>
        /// Batches the link and tile refresh, so many reveals between flushes cost one refresh.
        /// </summary>
        private void FlushRevealLinks()
        {
            if (!revealLinksDirty) return;
            revealLinksDirty = false;
            RefreshLinkStates();
            foreach (Tile t in tileList) if (t.On) { t.Body?.SetVerticesDirty(); t.Halo?.SetVerticesDirty(); }
        }

        /// <summary>
        /// Takes at most one due node per call from the sequence. A held node on screen gets an
        /// effect; a node off screen, no longer held or without an active view is revealed
        /// silently.
        /// </summary>
        private void TickConfirmation()
        {
            if (bound == null) return;
            float now = Time.unscaledTime;
            if (confirmationSequence.TryTake(now, out string id))
            {
                if (Model.IsHeld(id) && TryView(id, out NodeView view) && view.isActiveAndEnabled)
                {
                    if (VisibleWorld().Contains(view.Node.Pos))
                    {
                        // The effect starts from a link whose other end is held and not itself
                        // still waiting in the sequence, if there is one.
                        LinkView from = null;
                        if (confirmationLinks.TryGetValue(id, out List<LinkView> list))
                            foreach (LinkView l in list)
                            {
                                string other = l.A.Id == id ? l.B.Id : l.A.Id;
                                if (Model.IsHeld(other) && !confirmationSequence.Contains(other)) { from = l; break; }
                            }
                        // The effect object is created once, on first need, sized to cover the
                        // content and not catching raycasts; its Impact callback reveals the node
                        // with sound.
                        if (confirmationVfx == null)
                        {
                            GameObject go = UiKit.Go("AllocationCelebration", content);
                            UiKit.Rect(go, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(40000, 40000));
                            go.AddComponent<Canvas>().overrideSorting = false;
                            confirmationVfx = go.AddComponent<AllocationCelebration>();
                            confirmationVfx.raycastTarget = false;
                            confirmationVfx.Held = k => Model.IsHeld(k);
                            confirmationSound = go.AddComponent<AllocationSound>();
                            confirmationVfx.Impact = fxId => RevealConfirmation(fxId, true);
                        }
                        // Nodes the portal zone empowers get a spark burst and are revealed at
                        // once instead of waiting for the effect.
                        if (zoneSparks != null && PortalZone.IsNodeEmpowered(id, out string ziT, out int ziArea))
                        {
                            zoneSparks.Burst(view.Node.Pos, TreeStyle.Size(view.Node.Size) * 0.55f);
                            RevealConfirmation(id, true);
                        }
                        else
                        {
                            confirmationVfx.transform.SetAsLastSibling();
                            confirmationVfx.Play(view.Node, from, now);
                        }
                        if (view.Node.Size == NodeSize.Portal) FlashPortals(true);
                    }
                    else RevealConfirmation(id, false);
                }
                else RevealConfirmation(id, false);
                if (TryView(id, out NodeView finished) && finished.isActiveAndEnabled) finished.Refresh(bound);
                confirmationLinks.Remove(id);
            }
            // Nodes the effect reports as finished are revealed without sound; ones already
            // revealed on impact are ignored.
            if (confirmationVfx != null)
                foreach (string fxId in confirmationVfx.Tick(now, zoom))
                {
                    RevealConfirmation(fxId, false);
                    if (TryView(fxId, out NodeView v) && v.isActiveAndEnabled) v.Refresh(bound);
                }
        }

        /// <summary>
        /// Each queued node is reported to the model as unqueued before the collections and
        /// craft-mode pending areas are cleared.
        /// </summary>
        public void CancelPending()
        {
            ITreeModel m = Model;
            foreach (string id in new List<string>(pendingAdd))
                m.Queued(id, false);
            pendingAdd.Clear();
            pendingChoice.Clear();
            refundSel.Clear();
            refundOpt.Clear();
            switchOpt.Clear();
            CraftClearPendingAreas();
            m.Changed();
        }

        private void PruneQueue() { DropOrphanPending(); }
    }
}
