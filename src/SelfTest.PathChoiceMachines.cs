/*
 * Runs in-game self-tests of the passive tree as Unity coroutine enumerators. Each one keeps an
 * integer state that MoveNext switches on and a current field telling Unity what to wait for
 * before the next step: null waits one frame, and WaitForSecondsRealtime waits in unscaled
 * seconds. A test first saves the player data it will change, then forces test conditions and
 * drives the tree window through its Test* and click methods. Each check goes through a scope
 * helper with a label, a condition and a detail text, and Line writes a summary at the end. State
 * -3 marks the span in which data is altered; reaching the end restores the saved values, and byb
 * and byd also restore from Dispose when their state shows that span was entered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree;

public static partial class SelfTest
{
    private sealed partial class bya : IEnumerator<object>, IDisposable, IEnumerator
    {
        /// <summary>
        /// Each call runs exactly one step, then either returns true after setting accz and the
        /// next accy, or returns false to end. The states run 0 (setup), 1–2 (waiting for the
        /// build), then 3–14 as one cycle per chosen node: queue option a, re-pick b, apply, try a
        /// paid switch with no coins, then with coins, then cancel a marked switch with the right
        /// mouse button.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            // Any exception disposes the enumerator and is then rethrown, so the coroutine stops
            // instead of being resumed in a half-done step.
            try
            {
                switch (accy)
                {
                    case 0:
                        {
                            // State -1 during setup means an early return here leaves nothing to
                            // undo, because no player data has been touched yet.
                            accy = -1;
                            acda = new je();
                            TreeWindow.Ensure();
                            acdc = TreeWindow.Instance;
                            acda.pr = Progress.Current;
                            if (acdc == null || acda.pr == null)
                            {
                                Line("  ! no tree window or progress");
                                return false;
                            }

                            // These copies are what acdv writes back at the end. Allocated and
                            // Choices are copied into new collections because the test then
                            // changes the live ones in place.
                            acdd = new HashSet<string>(acda.pr.Allocated);
                            acde = new Dictionary<string, int>(acda.pr.Choices);
                            acdf = acda.pr.BonusPoints;
                            acdg = Progress.FreeAllocation;
                            acdh = Plugin.RespecFree.Value;
                            acdi = Plugin.RespecCostPerPoint.Value;
                            acdj = Progress.PayWith;
                            // A missing "pt.path" entry is saved as null so acdv can tell "absent"
                            // apart from "present" and remove the key rather than write an empty
                            // value.
                            acdk = (p.m_customData.TryGetValue("pt.path", out var value) ? value : null);
                            acda.bad = 0;
                            // From here on the state is -3, which marks that settings and progress
                            // may differ from the saved copies.
                            accy = -3;
                            if (TreePaths.Chosen == null) TreePaths.Choose(TreePaths.All[0]);
                            Progress.FreeAllocation = true;
                            Plugin.RespecFree.Value = false;
                            // The respec cost is forced to at least 10 so that a switch of option
                            // is never free, which the no-coins refusal in state 10 depends on.
                            if (Plugin.RespecCostPerPoint.Value <= 0) Plugin.RespecCostPerPoint.Value = 10;
                            Progress.PayWith = Progress.RespecPay.Coins;
                            // The four extra bonus points give room to allocate the test nodes
                            // without relying on points the character already has.
                            acda.pr.BonusPoints += 4;
                            if (!TreeWindow.IsOpen) acdc.Open();
                            acdc.TestCraft(false);
                            // acdl first counts build polls in WaitForBuild; state 2 resets it to
                            // 0 and reuses it as the index into acdm.
                            acdl = 0;
                            return WaitForBuild();
                        }
                    case 1:
                        accy = -3;
                        acdl++;
                        return WaitForBuild();
                    case 2:
                        accy = -3;
                        // Each size is tried once, path nodes first. If no node of a size
                        // qualifies, that size is skipped with a SKIP line rather than counted as
                        // a problem.
                        acdm = [NodeSize.Travel, NodeSize.Mastery];
                        acdl = 0;
                        return NextNode();
                    case 3:
                        accy = -3;
                        // The detail text after the condition shows the actual values, so a failed
                        // check can be read without a debugger.
                        acda.pof("LMB on a free node opens the choice", acdc.TestTooltipPinned, "pinned " + acdc.TestTooltipPinned);
                        acdc.TestClickOption(acdb.a);
                        accz = null;
                        accy = 4;
                        return true;
                    case 4:
                        accy = -3;
                        acda.pof("option a queued", acdc.IsPending(acdb.t.Id) && acdc.PendingChoiceOf(acdb.t.Id) == acdb.a, $"pending {acdc.IsPending(acdb.t.Id)}, choice {acdc.PendingChoiceOf(acdb.t.Id)}");
                        // The coin count is taken before re-clicking so state 6 can prove that
                        // changing a queued, not yet applied choice cost nothing.
                        acdo = acda.pr.Coins();
                        // The arguments (true, false) are the left-click form; state 13 uses
                        // (false, true) for the right click.
                        acdc.NodeClicked(acdb.t, true, false);
                        accz = null;
                        accy = 5;
                        return true;
                    case 5:
                        accy = -3;
                        acda.pof("LMB on the queued node keeps it and opens the choice", acdc.IsPending(acdb.t.Id) && acdc.TestTooltipPinned, $"pending {acdc.IsPending(acdb.t.Id)}, pinned {acdc.TestTooltipPinned}");
                        acdc.TestClickOption(acdn);
                        accz = null;
                        accy = 6;
                        return true;
                    case 6:
                        accy = -3;
                        acda.pof("re-pick while planning is free", acdc.IsPending(acdb.t.Id) && acdc.PendingChoiceOf(acdb.t.Id) == acdn && acda.pr.Coins() == acdo, $"choice {acdc.PendingChoiceOf(acdb.t.Id)} (expected {acdn}), coins {acdo} -> {acda.pr.Coins()}");
                        acdp = acdc.TestApply();
                        // The 0.3 s real-time wait lets the apply take effect before state 7 reads
                        // Allocated and ChoiceOf.
                        accz = new WaitForSecondsRealtime(0.3f);
                        accy = 7;
                        return true;
                    case 7:
                        {
                            accy = -3;
                            // pof returns the check result. If the node did not get option b, the
                            // paid-switch steps would test nothing meaningful, so the cycle moves
                            // straight on to the next size.
                            if (!acda.pof("apply takes the node with option b", acdp && acda.pr.Allocated.Contains(acdb.t.Id) && acda.pr.ChoiceOf(acdb.t.Id) == acdn, $"pressed {acdp}, held {acda.pr.Allocated.Contains(acdb.t.Id)}, choice {acda.pr.ChoiceOf(acdb.t.Id)}"))
                            {
                                acdl++;
                                return NextNode();
                            }

                            // acdq keeps the stat value before the switch for the log line in
                            // state 11. pog takes acdb by ref, as gbq does.
                            acdq = acda.pog(ref acdb);
                            // The expected price is OptionCost for nodes where TwoStep holds and
                            // NodeCost of the node otherwise; state 9 looks for this number in the
                            // confirm bar.
                            acdr = (Progress.TwoStep(acdb.t) ? Progress.OptionCost : Progress.NodeCost(acdb.t));
                            acds = p.GetInventory();
                            int b = acda.pr.Coins();
                            // The (bool) cast uses Unity's object check, so items whose drop
                            // prefab is missing or destroyed are skipped before its name is read.
                            ItemDrop.ItemData itemData = acds.GetAllItems().FirstOrDefault((ItemDrop.ItemData i) => (bool)i.m_dropPrefab && i.m_dropPrefab.name == "Coins");
                            // With zero coins, or no coin stack found, nothing is removed and the
                            // player keeps what they have.
                            if (b > 0 && itemData != null)
                            {
                                // Removing the counted amount empties the purse so the apply in
                                // state 10 must be refused.
                                acds.RemoveItem(itemData.m_shared.m_name, b, -1, true);
                            }

                            acdc.NodeClicked(acdb.t, true, false);
                            accz = null;
                            accy = 8;
                            return true;
                        }
                    case 8:
                        accy = -3;
                        acda.pof("LMB on the held node opens the choice", acdc.TestTooltipPinned, "pinned " + acdc.TestTooltipPinned);
                        acdc.TestClickOption(acdb.a);
                        accz = null;
                        accy = 9;
                        return true;
                    case 9:
                        {
                            accy = -3;
                            string line = acdc.TestConfirmLine;
                            // At this point the switch is only marked: the held choice must still
                            // be b and the bar must quote the cost.
                            acda.pof("pick on the held node marks a priced change, nothing paid yet", acdc.SwitchChoiceOf(acdb.t.Id) == acdb.a && acda.pr.ChoiceOf(acdb.t.Id) == acdn && line.Contains(acdr.ToString()), $"marked {acdc.SwitchChoiceOf(acdb.t.Id)}, choice {acda.pr.ChoiceOf(acdb.t.Id)}, cost {acdr}, bar '{line}'");
                            if (MessageHud.instance != null)
                            {
                                // The center message is cleared here so that state 10 only sees
                                // text produced by the refused apply.
                                MessageHud.instance.m_messageCenterText.text = "";
                            }

                            acdc.TestApply();
                            accz = new WaitForSecondsRealtime(0.3f);
                            accy = 10;
                            return true;
                        }
                    case 10:
                        {
                            accy = -3;
                            // The cast to Object uses Unity's equality, so a destroyed HUD counts
                            // as null and yields an empty message.
                            string text = ((Object)MessageHud.instance != (Object)null) ? MessageHud.instance.m_messageCenterText.text : "";
                            acda.pof("no coins: refused with a message", acda.pr.ChoiceOf(acdb.t.Id) == acdn && acdc.SwitchMarked(acdb.t.Id) && text.Length > 0, string.Format("choice {0} (expected {1}), still marked {2}, message '{3}'", acda.pr.ChoiceOf(acdb.t.Id), acdn, acdc.SwitchMarked(acdb.t.Id), text));
                            // Three coins more than the price are added. For example, if acdr is
                            // 25, 28 coins go in; acdt is read right after, and state 11 requires
                            // exactly 25 fewer once the apply is done.
                            acds.AddItem("Coins", acdr + 3, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                            acdt = acda.pr.Coins();
                            acdu = acdc.TestApply();
                            accz = new WaitForSecondsRealtime(0.3f);
                            accy = 11;
                            return true;
                        }
                    case 11:
                        accy = -3;
                        acda.pof("paid change applied", acdu && acda.pr.ChoiceOf(acdb.t.Id) == acdb.a && acdt - acda.pr.Coins() == acdr && !acdc.SwitchMarked(acdb.t.Id), $"choice {acda.pr.ChoiceOf(acdb.t.Id)} (expected {acdb.a}), paid {acdt - acda.pr.Coins()} (expected {acdr}), marked {acdc.SwitchMarked(acdb.t.Id)}");
                        // The stat of option a is logged before and after, with the first mod's
                        // key when the option has any mods.
                        Line($"    stat of option a: {acdq:0.##} -> {acda.pog(ref acdb):0.##}" + ((acdb.t.Options[acdb.a].Mods != null && acdb.t.Options[acdb.a].Mods.Count > 0) ? (" (" + acdb.t.Options[acdb.a].Mods[0].Key + ")") : ""));
                        acdc.NodeClicked(acdb.t, true, false);
                        accz = null;
                        accy = 12;
                        return true;
                    case 12:
                        accy = -3;
                        acdc.TestClickOption(acdn);
                        accz = null;
                        accy = 13;
                        return true;
                    case 13:
                        accy = -3;
                        // A right click on the held node while a switch to b is marked; state 14
                        // checks that the mark is gone but the node is still held and not marked
                        // for refund.
                        acdc.NodeClicked(acdb.t, false, true);
                        accz = null;
                        accy = 14;
                        return true;
                    case 14:
                        accy = -3;
                        acda.pof("RMB cancels a marked change", !acdc.SwitchMarked(acdb.t.Id) && acda.pr.Allocated.Contains(acdb.t.Id) && !acdc.IsMarked(acdb.t.Id), $"marked {acdc.SwitchMarked(acdb.t.Id)}, held {acda.pr.Allocated.Contains(acdb.t.Id)}, refund {acdc.IsMarked(acdb.t.Id)}");
                        // Queued state is dropped and the per-node fields are reset before the
                        // next size, so nothing carries over from one node to the next.
                        acdc.CancelPending();
                        acdb = default(jf);
                        acds = null;
                        acdl++;
                        return NextNode();
                    default:
                        return false;
                }
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }

        /// <summary>
        /// Polls every 0.5 s while the window reports Building, for at most 120 polls, about one
        /// minute. After that it goes on anyway, still yielding one more 0.5 s wait before state 2.
        /// </summary>
        private bool WaitForBuild()
        {
            if (acdl < 120 && acdc.Building)
            {
                accz = new WaitForSecondsRealtime(0.5f);
                accy = 1;
                return true;
            }

            accz = new WaitForSecondsRealtime(0.5f);
            accy = 2;
            return true;
        }

        /// <summary>
        /// Loops over the sizes in acdm starting at acdl. It returns true after left-clicking the
        /// first qualifying node, and returns false only after all sizes are done and acdv has
        /// restored everything.
        /// </summary>
        private bool NextNode()
        {
            while (acdl < acdm.Length)
            {
                NodeSize size = acdm[acdl];
                acdb.t = null;
                acdb.a = -1;
                acdn = -1;
                foreach (Node node in Tree.Nodes.Values)
                {
                    // A fresh jg is made per node with poh and n set, and its poi is used as the
                    // filter over option indices.
                    jg scope = new jg();
                    scope.poh = acda;
                    scope.n = node;
                    // For either size, a node qualifies only if it has IsMastery, is not Broken,
                    // is not already held and CanQueue accepts it.
                    if (node.Size == size && node.IsMastery && !node.Broken && !acda.pr.Allocated.Contains(node.Id) && acdc.CanQueue(node))
                    {
                        List<int> list = Enumerable.Range(0, node.Options.Count).Where(scope.poi).ToList();
                        // At least two options must pass, because the cycle switches between the
                        // first two passing indices, a and b. For example, if indices 1 and 3
                        // pass, a is 1 and acdn is 3.
                        if (list.Count >= 2)
                        {
                            acdb.t = node;
                            acdb.a = list[0];
                            acdn = list[1];
                            break;
                        }
                    }
                }

                string kind = ((size == NodeSize.Travel) ? "path node" : "mastery");
                if (acdb.t == null)
                {
                    Line("  " + kind + ": SKIP - no free node with two options");
                    acdl++;
                    continue;
                }

                Line($"  {kind} {acdb.t.Id}: options {acdb.a} '{gbq(acdb.a, ref acdb)}', {acdn} '{gbq(acdn, ref acdb)}'");
                acdc.NodeClicked(acdb.t, true, false);
                accz = null;
                accy = 3;
                return true;
            }

            acdm = null;
            // Restoring runs before the summary line, so the final report is written with the
            // player's data already put back.
            acdv();
            Line((acda.bad == 0) ? "  path choice: OK" : $"  path choice: {acda.bad} problem(s)");
            return false;
        }

        /// <summary>
        /// Sets accy to -1 first, leaving the -3 span. It rebuilds Allocated and Choices in place
        /// from the snapshots, then restores bonus points, the three settings, the pay mode and
        /// "pt.path", and calls AfterChange only once all of them are back.
        /// </summary>
        private void acdv()
        {
            accy = -1;
            acdc.CancelPending();
            acda.pr.Allocated.Clear();
            acda.pr.Allocated.UnionWith(acdd);
            acda.pr.Choices.Clear();
            foreach (KeyValuePair<string, int> item in acde)
            {
                acda.pr.Choices[item.Key] = item.Value;
            }

            acda.pr.BonusPoints = acdf;
            Progress.FreeAllocation = acdg;
            Plugin.RespecFree.Value = acdh;
            Plugin.RespecCostPerPoint.Value = acdi;
            Progress.PayWith = acdj;
            if (acdk == null)
            {
                p.m_customData.Remove("pt.path");
            }
            else
            {
                p.m_customData["pt.path"] = acdk;
            }

            acda.pr.AfterChange();
            // Closes the window only if it is open, since Toggle would otherwise open it.
            if (TreeWindow.IsOpen) acdc.Toggle();
        }

        /// <summary>
        /// Unity reads this after each true return to decide how long to wait before calling
        /// MoveNext again.
        /// </summary>
        object IEnumerator<object>.Current
        {
            [DebuggerHidden]
            get
            {
                return accz;
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            // The sequence cannot be rewound; running a test again takes a new instance that
            // starts at state 0.
            throw new NotSupportedException();
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return accz;
            }
        }
    }

    /// <summary>
    /// Checks the path picker across four ways the tree is opened: by key with no path, on the
    /// craft tree, with a path already chosen, and for the Oath. It also times the craft build and
    /// the path choice, which must each stay below 1000 ms.
    /// </summary>
    private sealed class byb : IEnumerator<object>, IDisposable, IEnumerator
    {
        /// <summary>
        /// 0 starts the run, -3 and 1–11 are inside the altered span, -1 means done or restored,
        /// and -2 means disposed.
        /// </summary>
        private int state;

        private object current;

        public Player p;

        private jh scope;

        /// <summary>
        /// keys and saved are parallel arrays. saved[i] is null when keys[i] was absent at the
        /// start.
        /// </summary>
        private string[] keys;

        private string[] saved;

        private Stopwatch openTimer;

        /// <summary>
        /// The largest unscaledDeltaTime seen while the craft tree builds, in milliseconds.
        /// </summary>
        private double worstFrameMs;

        /// <summary>
        /// The real-time moment before which frames are watched even if the build has already
        /// finished.
        /// </summary>
        private float settleUntil;

        private TreePaths.Def def;

        /// <summary>
        /// Counts 0.5 s polls while the Oath opening builds, capped at 120.
        /// </summary>
        private int waited;

        [DebuggerHidden]
        public byb(int initialState)
        {
            state = initialState;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            // The unsigned compare accepts states 1 to 11. For example, 0 - 1 becomes a huge uint
            // and fails, while 11 - 1 = 10 passes, so only runs that reached the altered span are
            // restored.
            int num = state;
            if (num == -3 || (uint)(num - 1) <= 10u)
            {
                try
                {
                }
                finally
                {
                    // Restore sets the state to -1, so a second Dispose call does not restore
                    // again.
                    Restore();
                }
            }

            scope = null;
            keys = null;
            saved = null;
            openTimer = null;
            def = null;
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            try
            {
                switch (state)
                {
                    case 0:
                        {
                            state = -1;
                            scope = new jh();
                            TreeWindow.Ensure();
                            scope.w = TreeWindow.Instance;
                            if (scope.w == null || Progress.Current == null)
                            {
                                Line("  ! no tree window or progress");
                                return false;
                            }

                            keys = ["pt.path", "pt.path.adopted", "pt.path.free"];
                            saved = new string[keys.Length];
                            for (int i = 0; i < keys.Length; i++)
                            {
                                // The original values are recorded before any key is changed.
                                saved[i] = (p.m_customData.TryGetValue(keys[i], out var value) ? value : null);
                            }

                            scope.bad = 0;
                            state = -3;
                            p.m_customData.Remove("pt.path");
                            p.m_customData.Remove("pt.path.free");
                            // "pt.path" and "pt.path.free" are removed and "pt.path.adopted" is
                            // set to "1", so the first check runs with no path chosen.
                            p.m_customData["pt.path.adopted"] = "1";
                            TreePaths.Preview = null;
                            TreePaths.Swearing = false;
                            current = scope.pok();
                            state = 1;
                            return true;
                        }
                    case 1:
                        state = -3;
                        scope.poj("no path, tree opened by key: picker shown, not swearing", scope.w.PathPickerShown && !TreePaths.Swearing && !TreePaths.FreeChoice, $"picker {scope.w.PathPickerShown}, swearing {TreePaths.Swearing}, free {TreePaths.FreeChoice}");
                        current = Shot("t1142-nopath", 0.6f);
                        state = 2;
                        return true;
                    case 2:
                        state = -3;
                        openTimer = Stopwatch.StartNew();
                        // The opening call is timed on its own. Build work done in later frames is
                        // measured by WatchBuild.
                        scope.w.TestCraft(opened: true);
                        openTimer.Stop();
                        worstFrameMs = 0.0;
                        // The watch window is at least 4 s. State 3 gives up 30 s after that, 34 s
                        // from the open, even if Building is still true.
                        settleUntil = UnityEngine.Time.realtimeSinceStartup + 4f;
                        return WatchBuild();
                    case 3:
                        state = -3;
                        if (UnityEngine.Time.realtimeSinceStartup > settleUntil + 30f)
                        {
                            return FinishBuild();
                        }

                        return WatchBuild();
                    case 4:
                        state = -3;
                        scope.poj("back to the combat tree: picker again", scope.w.PathPickerShown, "picker " + scope.w.PathPickerShown);
                        def = TreePaths.All[0];
                        // The first path in TreePaths.All is previewed and then chosen, and state
                        // 6 compares the result against it.
                        scope.w.TestPreviewPath(def.Key);
                        current = Shot("t1142-preview", 1.6f);
                        state = 5;
                        return true;
                    case 5:
                        {
                            state = -3;
                            Stopwatch watch = Stopwatch.StartNew();
                            scope.w.TestChoosePath();
                            watch.Stop();
                            Line($"  t1680 choosing a Path takes {watch.Elapsed.TotalMilliseconds:0.0} ms");
                            scope.poj("t1680 path choice avoids multi-second frame", watch.Elapsed.TotalMilliseconds < 1000.0, "expected below 1000 ms");
                            current = new WaitForSecondsRealtime(0.5f);
                            state = 6;
                            return true;
                        }
                    case 6:
                        {
                            state = -3;
                            // "-" stands in for a missing key, so the comparison fails and the
                            // detail text shows the absence.
                            string savedKey = (p.m_customData.TryGetValue("pt.path", out var value3) ? value3 : "-");
                            scope.poj("chosen from the tree", TreePaths.Chosen == def && savedKey == def.Key && !scope.w.PathPickerShown, $"chosen {TreePaths.Chosen?.Key ?? AgNone} (expected {def.Key}), saved '{savedKey}', picker {scope.w.PathPickerShown}");
                            string text = TreePaths.GateOf(def);
                            // The && stops before indexing Tree.Nodes when GateOf returns null.
                            scope.poj("its start can be taken", text != null && TreePaths.Allows(Progress.Current, Tree.Nodes[text]), "start " + (text ?? "-"));
                            current = Shot("t1142-chosen", 0.5f);
                            state = 7;
                            return true;
                        }
                    case 7:
                        state = -3;
                        current = scope.pok();
                        state = 8;
                        return true;
                    case 8:
                        state = -3;
                        scope.poj("reopened with a path: no picker", !scope.w.PathPickerShown, "picker " + scope.w.PathPickerShown);
                        // Removing the saved path again makes the Oath opening start from no path,
                        // as the first open did.
                        p.m_customData.Remove("pt.path");
                        if (TreeWindow.IsOpen) scope.w.Toggle();
                        current = new WaitForSecondsRealtime(0.3f);
                        state = 9;
                        return true;
                    case 9:
                        state = -3;
                        scope.w.OpenForOath();
                        waited = 0;
                        return WaitForOath();
                    case 10:
                        state = -3;
                        waited++;
                        return WaitForOath();
                    case 11:
                        state = -3;
                        scope.poj("at the Oath Witness: the same picker, swearing", scope.w.PathPickerShown && TreePaths.Swearing, $"picker {scope.w.PathPickerShown}, swearing {TreePaths.Swearing}");
                        // The references are cleared before Restore so the finished enumerator
                        // holds nothing more than it needs.
                        openTimer = null;
                        def = null;
                        Restore();
                        Line((scope.bad == 0) ? "  path in the tree: OK" : $"  path in the tree: {scope.bad} problem(s)");
                        return false;
                    default:
                        return false;
                }
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }

        /// <summary>
        /// Yields single frames while inside the settle window or while the window is still
        /// Building, recording the longest frame each time.
        /// </summary>
        private bool WatchBuild()
        {
            if (UnityEngine.Time.realtimeSinceStartup < settleUntil || scope.w.Building)
            {
                worstFrameMs = Math.Max(worstFrameMs, UnityEngine.Time.unscaledDeltaTime * 1000f);
                current = null;
                state = 3;
                return true;
            }

            return FinishBuild();
        }

        /// <summary>
        /// Reports both timings, then checks that the craft tree showed no picker before switching
        /// back with TestCraft(opened: false).
        /// </summary>
        private bool FinishBuild()
        {
            Line($"  t1680 craft first-open call {openTimer.Elapsed.TotalMilliseconds:0.0} ms, largest build frame {worstFrameMs:0.0} ms");
            scope.poj("t1680 craft build avoids multi-second frame", openTimer.Elapsed.TotalMilliseconds < 1000.0 && worstFrameMs < 1000.0, "expected below 1000 ms per frame");
            scope.poj("craft tree: no picker", !scope.w.PathPickerShown, "picker " + scope.w.PathPickerShown);
            scope.w.TestCraft(opened: false);
            current = new WaitForSecondsRealtime(0.5f);
            state = 4;
            return true;
        }

        private bool WaitForOath()
        {
            if (waited < 120 && scope.w.Building)
            {
                current = new WaitForSecondsRealtime(0.5f);
                state = 10;
                return true;
            }

            current = new WaitForSecondsRealtime(0.5f);
            state = 11;
            return true;
        }

        /// <summary>
        /// Puts each key back as it was at the start, removing those that were absent. It then
        /// clears the preview and closes the window if it is open.
        /// </summary>
        private void Restore()
        {
            state = -1;
            for (int i = 0; i < keys.Length; i++)
            {
                if (saved[i] == null)
                {
                    p.m_customData.Remove(keys[i]);
                }
                else
                {
                    p.m_customData[keys[i]] = saved[i];
                }
            }

            TreePaths.Preview = null;
            if (TreeWindow.IsOpen) scope.w.Toggle();
        }

        object IEnumerator<object>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }
    }

    private sealed partial class byd : IEnumerator<object>, IDisposable, IEnumerator
    {
        private int acen;

        private object aceo;

        public Player p;

        private HarmonyLib.Harmony acep;

        private List<GameObject> aceq;

        private Stopwatch acer;

        private string[] aces;

        private List<ItemDrop> acet;

        private float aceu;

        private float acev;

        private int acew;

        private int acex;

        private int acey;

        private int acez;

        private float acfa;

        [DebuggerHidden]
        public byd(int a)
        {
            acen = a;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            int num = acen;
            // States -3 and 1 to 7 pass this test; for any other state acfb is not run.
            if (num == -3 || (uint)(num - 1) <= 6u)
            {
                try
                {
                }
                finally
                {
                    acfb();
                }
            }

            acep = null;
            aceq = null;
            acer = null;
            aces = null;
            acet = null;
            acen = -2;
        }

        /// <summary>
        /// Sets the state to -1, removes every patch held by acep and destroys each still-existing
        /// object in aceq through ZNetScene, and then calls Rows and Clear(p).
        /// </summary>
        private void acfb()
        {
            acen = -1;
            acep.UnpatchSelf();
            foreach (GameObject item in aceq)
            {
                // The check uses Unity's null test, so entries that are already destroyed are
                // skipped.
                if (item != null)
                {
                    ZNetScene.instance.Destroy(item);
                }
            }

            Rows();
            Clear(p);
        }

        object IEnumerator<object>.Current
        {
            [DebuggerHidden]
            get
            {
                return aceo;
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return aceo;
            }
        }
    }

    private sealed partial class byh : IEnumerator<object>, IDisposable, IEnumerator
    {
        private int acgo;

        private object acgp;

        private jk acgq;

        public Player p;

        private ConfigEntry<bool>[] acgr;

        private Progress acgs;

        private bool acgt;

        private Character acgu;

        private bool acgv;

        private bool acgw;

        private RarityMods.Mod acgx;

        private Traverse acgy;

        private object acgz;

        [DebuggerHidden]
        public byh(int a)
        {
            acgo = a;
        }

        /// <summary>
        /// Unlike the other Dispose methods, this one only drops its references and marks the
        /// enumerator as disposed; it runs no restore step.
        /// </summary>
        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            acgr = null;
            acgs = null;
            acgu = null;
            acgy = null;
            acgz = null;
            acgo = -2;
        }
    }
}
