/*
 * Drives the tree window through scripted clicks as coroutines and checks each outcome with Check,
 * printing progress with Line. Both steps first copy the character state they will touch:
 * allocations, choices, bonus points, pay settings and the path keys in the player's custom data.
 * They then change that state freely inside a try and restore it in finally, so an exception or an
 * early exit mid-run leaves the character as it was. Each click is followed by a yield so the
 * window can handle it before the next check reads its state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Option nodes: queue an option, re-pick it for free while planning, apply it, then change it on the held
        // node, which costs coins. Without coins the change is refused; with coins it is paid; RMB cancels a marked change.
        private static IEnumerator PathChoiceStep(Player p)
        {
            // Ensure runs before Instance is read, but Instance is still null-checked below, and
            // the step ends early without touching any state if it is null.
            PassiveTree.UI.TreeWindow.Ensure();
            PassiveTree.UI.TreeWindow tw = PassiveTree.UI.TreeWindow.Instance;
            Progress pr = Progress.Current;
            if (tw == null || pr == null)
            {
                Line("  ! no tree window or progress");
                yield break;
            }

            // Copies rather than references, because the try body changes pr.Allocated and
            // pr.Choices in place and finally refills those same collections from these copies.
            var savedAllocated = new HashSet<string>(pr.Allocated);
            var savedChoices = new Dictionary<string, int>(pr.Choices);
            int savedBonus = pr.BonusPoints;
            bool savedFreeAllocation = Progress.FreeAllocation;
            bool savedRespecFree = Plugin.RespecFree.Value;
            int savedRespecCost = Plugin.RespecCostPerPoint.Value;
            Progress.RespecPay savedPayWith = Progress.PayWith;
            // Null records that the key was absent, so finally removes it instead of writing a
            // value back.
            string savedPath = p.m_customData.TryGetValue("pt.path", out string saved) ? saved : null;
            int bad = 0;

            try
            {
                // When no path is chosen, the first defined path is chosen; finally puts the saved
                // pt.path entry back.
                if (TreePaths.Chosen == null) TreePaths.Choose(TreePaths.All[0]);
                // Free allocation lets nodes be queued without spending points; respec is made
                // paid in coins, with a per-point cost of at least 10 so the held-node change
                // below always has a positive price to check.
                Progress.FreeAllocation = true;
                Plugin.RespecFree.Value = false;
                if (Plugin.RespecCostPerPoint.Value <= 0) Plugin.RespecCostPerPoint.Value = 10;
                Progress.PayWith = Progress.RespecPay.Coins;
                // Four extra points give room to apply one node for each of the two sizes tested.
                pr.BonusPoints += 4;
                if (!PassiveTree.UI.TreeWindow.IsOpen) tw.Open();
                // Switches to the combat tree, then waits up to 120 × 0.5 s = 60 s for the build
                // to finish, plus half a second more.
                tw.TestCraft(false);
                for (int wait = 0; wait < 120 && tw.Building; wait++) yield return new WaitForSecondsRealtime(0.5f);
                yield return new WaitForSecondsRealtime(0.5f);

                // Each size is tested on its own: if no suitable node exists it is reported as
                // SKIP, and a failed apply moves on to the next size.
                foreach (NodeSize size in new[] { NodeSize.Travel, NodeSize.Mastery })
                {
                    Node t = null;
                    int a = -1;
                    int b = -1;
                    foreach (Node n in Tree.Nodes.Values)
                    {
                        // A candidate must be unheld, not broken, queueable and have at least two
                        // choosable options, so both a first pick and a different re-pick are
                        // possible.
                        if (n.Size == size && n.IsMastery && !n.Broken && !pr.Allocated.Contains(n.Id) && tw.CanQueue(n))
                        {
                            // Collects the indices that ChoosableOption allows; for example, four
                            // options with index 1 blocked give [0, 2, 3], so a = 0 and b = 2.
                            List<int> open = Enumerable.Range(0, n.Options.Count).Where(i => ChoosableOption(pr, n, i)).ToList();
                            if (open.Count >= 2)
                            {
                                t = n;
                                a = open[0];
                                b = open[1];
                                break;
                            }
                        }
                    }

                    string kind = size == NodeSize.Travel ? "path node" : "mastery";
                    if (t == null)
                    {
                        Line("  " + kind + ": SKIP - no free node with two options");
                        continue;
                    }
                    Line($"  {kind} {t.Id}: options {a} '{OptionLabel(t, a)}', {b} '{OptionLabel(t, b)}'");

                    // planning: a free node takes an option, and re-picking it costs nothing
                    tw.NodeClicked(t, true, false);
                    yield return null;
                    Check("LMB on a free node opens the choice", tw.TestTooltipPinned, "pinned " + tw.TestTooltipPinned);
                    tw.TestClickOption(a);
                    yield return null;
                    Check("option a queued", tw.IsPending(t.Id) && tw.PendingChoiceOf(t.Id) == a,
                        $"pending {tw.IsPending(t.Id)}, choice {tw.PendingChoiceOf(t.Id)}");
                    // Coins are recorded here to show that re-picking a queued node charges
                    // nothing.
                    int coinsBefore = pr.Coins();
                    tw.NodeClicked(t, true, false);
                    yield return null;
                    Check("LMB on the queued node keeps it and opens the choice", tw.IsPending(t.Id) && tw.TestTooltipPinned,
                        $"pending {tw.IsPending(t.Id)}, pinned {tw.TestTooltipPinned}");
                    tw.TestClickOption(b);
                    yield return null;
                    Check("re-pick while planning is free",
                        tw.IsPending(t.Id) && tw.PendingChoiceOf(t.Id) == b && pr.Coins() == coinsBefore,
                        $"choice {tw.PendingChoiceOf(t.Id)} (expected {b}), coins {coinsBefore} -> {pr.Coins()}");
                    bool applied = tw.TestApply();
                    yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                    // If the node was not taken, the held-node checks below would test nothing, so
                    // the loop goes on to the next size.
                    if (!Check("apply takes the node with option b",
                        applied && pr.Allocated.Contains(t.Id) && pr.ChoiceOf(t.Id) == b,
                        $"pressed {applied}, held {pr.Allocated.Contains(t.Id)}, choice {pr.ChoiceOf(t.Id)}"))
                        continue;

                    // a held node: changing its option is priced, and with no coins it is refused
                    float statBefore = OptionStat(pr, t, a);
                    // Two-step nodes are priced at OptionCost for a change, other nodes at
                    // NodeCost; the confirm bar and the payment are both checked against this
                    // value.
                    int cost = Progress.TwoStep(t) ? Progress.OptionCost : Progress.NodeCost(t);
                    Inventory inv = p.GetInventory();
                    int coins = pr.Coins();
                    // The coin stack is found by its prefab name, and the whole counted amount is
                    // removed under its shared name so the apply below finds no coins.
                    ItemDrop.ItemData coinItem = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Coins");
                    if (coins > 0 && coinItem != null) inv.RemoveItem(coinItem.m_shared.m_name, coins, -1, true);
                    tw.NodeClicked(t, true, false);
                    yield return null;
                    Check("LMB on the held node opens the choice", tw.TestTooltipPinned, "pinned " + tw.TestTooltipPinned);
                    tw.TestClickOption(a);
                    yield return null;
                    // The change is only marked at this point: the held choice stays b, and the
                    // confirm bar text must contain the price.
                    string bar = tw.TestConfirmLine;
                    Check("pick on the held node marks a priced change, nothing paid yet",
                        tw.SwitchChoiceOf(t.Id) == a && pr.ChoiceOf(t.Id) == b && bar.Contains(cost.ToString()),
                        $"marked {tw.SwitchChoiceOf(t.Id)}, choice {pr.ChoiceOf(t.Id)}, cost {cost}, bar '{bar}'");
                    // The centre message is cleared so that any text read after apply comes from
                    // this refusal and not from an earlier message.
                    if (MessageHud.instance != null) MessageHud.instance.m_messageCenterText.text = "";
                    tw.TestApply();
                    yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                    string message = MessageHud.instance != null ? MessageHud.instance.m_messageCenterText.text : "";
                    Check("no coins: refused with a message",
                        pr.ChoiceOf(t.Id) == b && tw.SwitchMarked(t.Id) && message.Length > 0,
                        $"choice {pr.ChoiceOf(t.Id)} (expected {b}), still marked {tw.SwitchMarked(t.Id)}, message '{message}'");

                    // with coins the change is paid
                    inv.AddItem("Coins", cost + 3, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                    int coinsBeforePay = pr.Coins();
                    bool paid = tw.TestApply();
                    yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                    Check("paid change applied",
                        paid && pr.ChoiceOf(t.Id) == a && coinsBeforePay - pr.Coins() == cost && !tw.SwitchMarked(t.Id),
                        $"choice {pr.ChoiceOf(t.Id)} (expected {a}), paid {coinsBeforePay - pr.Coins()} (expected {cost}), marked {tw.SwitchMarked(t.Id)}");
                    // The first mod's key, when there is one, labels the printed stat.
                    var mods = t.Options[a].Mods;
                    Line($"    stat of option a: {statBefore:0.##} -> {OptionStat(pr, t, a):0.##}"
                        + (mods == null || mods.Count <= 0 ? "" : " (" + mods[0].Key + ")"));

                    // a marked change is dropped by RMB
                    tw.NodeClicked(t, true, false);
                    yield return null;
                    tw.TestClickOption(b);
                    yield return null;
                    // The (false, true) arguments send a right click, where (true, false) sends a
                    // left click.
                    tw.NodeClicked(t, false, true);
                    yield return null;
                    // The node must also stay held and must not be marked for refund, so the right
                    // click only dropped the marked change.
                    Check("RMB cancels a marked change",
                        !tw.SwitchMarked(t.Id) && pr.Allocated.Contains(t.Id) && !tw.IsMarked(t.Id),
                        $"marked {tw.SwitchMarked(t.Id)}, held {pr.Allocated.Contains(t.Id)}, refund {tw.IsMarked(t.Id)}");
                    // Clears queued state so the next size starts with nothing pending.
                    tw.CancelPending();
                }
            }
            finally
            {
                // put the character back as it was
                tw.CancelPending();
                // Restored in place, so any code holding these collections sees the saved
                // contents.
                pr.Allocated.Clear();
                pr.Allocated.UnionWith(savedAllocated);
                pr.Choices.Clear();
                foreach (KeyValuePair<string, int> kv in savedChoices) pr.Choices[kv.Key] = kv.Value;
                pr.BonusPoints = savedBonus;
                Progress.FreeAllocation = savedFreeAllocation;
                Plugin.RespecFree.Value = savedRespecFree;
                Plugin.RespecCostPerPoint.Value = savedRespecCost;
                Progress.PayWith = savedPayWith;
                if (savedPath == null) p.m_customData.Remove("pt.path");
                else p.m_customData["pt.path"] = savedPath;
                // Called after every saved value is back, so anything it recomputes uses the
                // restored state.
                pr.AfterChange();
                // Toggle is only called when the window is open, so it closes the window and never
                // opens it.
                if (PassiveTree.UI.TreeWindow.IsOpen) tw.Toggle();
            }
            Line(bad == 0 ? "  path choice: OK" : $"  path choice: {bad} problem(s)");

            bool Check(string what, bool ok, string got)
            {
                if (!ok) bad++;
                Line("    " + what + ": " + got + (ok ? "" : "  ! FAIL"));
                return ok;
            }
        }

        // T1142: the Path choice in the tree window. Pathless, the tree shows the picker; a Path is chosen from it;
        // with a Path the tree opens without the picker; at the Oath Witness the same picker shows, swearing.
        private static IEnumerator PathInTreeStep(Player p)
        {
            PassiveTree.UI.TreeWindow.Ensure();
            PassiveTree.UI.TreeWindow tw = PassiveTree.UI.TreeWindow.Instance;
            if (tw == null || Progress.Current == null)
            {
                Line("  ! no tree window or progress");
                yield break;
            }

            // The three keys are saved together; a null entry means the key was absent and is
            // removed again in finally.
            string[] pathKeys = { "pt.path", "pt.path.adopted", "pt.path.free" };
            var savedPath = new string[pathKeys.Length];
            for (int i = 0; i < pathKeys.Length; i++)
                savedPath[i] = p.m_customData.TryGetValue(pathKeys[i], out string saved) ? saved : null;
            int bad = 0;

            try
            {
                // start pathless, as a path-adopted character
                p.m_customData.Remove("pt.path");
                p.m_customData.Remove("pt.path.free");
                // Marks the character as path-adopted while leaving it with no path and no free
                // choice.
                p.m_customData["pt.path.adopted"] = "1";

                // Preview and Swearing are cleared so the picker starts in the plain no-path
                // state.
                TreePaths.Preview = null;
                TreePaths.Swearing = false;
                yield return PathInTreeSnap();

                // no path, opened by key: the picker shows, not swearing
                Check("no path, tree opened by key: picker shown, not swearing",
                    tw.PathPickerShown && !TreePaths.Swearing && !TreePaths.FreeChoice,
                    $"picker {tw.PathPickerShown}, swearing {TreePaths.Swearing}, free {TreePaths.FreeChoice}");
                yield return Shot("t1142-nopath", 0.6f);

                // T1680: time the first craft-tree open and the largest frame while it builds
                var opnSw = System.Diagnostics.Stopwatch.StartNew();
                // The stopwatch times only the synchronous call that opens the craft tree; the
                // frames spent building are measured by the loop below.
                tw.TestCraft(true);
                opnSw.Stop();
                double tesObj = 0;
                // The loop runs for at least 4 s and keeps going while the tree is building, but
                // stops 30 s past the deadline (34 s in all); each frame's unscaled delta is kept
                // in ms, so a 0.05 s frame counts as 50 ms.
                float deadline = Time.realtimeSinceStartup + 4f;
                while (Time.realtimeSinceStartup < deadline || tw.Building)
                {
                    tesObj = Math.Max(tesObj, Time.unscaledDeltaTime * 1000.0);
                    yield return null;
                    if (Time.realtimeSinceStartup > deadline + 30f) break;
                }
                Line($"  t1680 craft first-open call {opnSw.Elapsed.TotalMilliseconds:0.0} ms, largest build frame {tesObj:0.0} ms");
                // Both the open call and the largest build frame must stay under 1000 ms.
                Check("t1680 craft build avoids multi-second frame", opnSw.Elapsed.TotalMilliseconds < 1000.0 && tesObj < 1000.0, "expected below 1000 ms per frame");

                Check("craft tree: no picker", !tw.PathPickerShown, "picker " + tw.PathPickerShown);
                tw.TestCraft(false);
                yield return new WaitForSecondsRealtime(0.5f);
                Check("back to the combat tree: picker again", tw.PathPickerShown, "picker " + tw.PathPickerShown);
                // The first defined path is previewed and then chosen, so the later checks compare
                // against it.
                TreePaths.Def preview = TreePaths.All[0];
                tw.TestPreviewPath(preview.Key);
                yield return Shot("t1142-preview", 1.6f);
                // T1680: time the Choose call alone
                var pthSw = System.Diagnostics.Stopwatch.StartNew();
                // Only this call sits between the stopwatch start and stop, so the measured time
                // covers the choice itself and not the waits around it.
                tw.TestChoosePath();
                pthSw.Stop();
                Line($"  t1680 choosing a Path takes {pthSw.Elapsed.TotalMilliseconds:0.0} ms");
                Check("t1680 path choice avoids multi-second frame", pthSw.Elapsed.TotalMilliseconds < 1000.0, "expected below 1000 ms");
                yield return new WaitForSecondsRealtime(0.5f);
                // "-" stands in for a missing key, so it cannot equal the preview's key.
                string chosenKey = p.m_customData.TryGetValue("pt.path", out string saved) ? saved : "-";
                Check("chosen from the tree",
                    TreePaths.Chosen == preview && chosenKey == preview.Key && !tw.PathPickerShown,
                    $"chosen {TreePaths.Chosen?.Key ?? AgNone} (expected {preview.Key}), saved '{chosenKey}', picker {tw.PathPickerShown}");
                string gate = TreePaths.GateOf(preview);
                // The && short-circuit means Tree.Nodes is only indexed when the path has a start
                // node.
                Check("its start can be taken", gate != null && TreePaths.Allows(Progress.Current, Tree.Nodes[gate]), "start " + (gate ?? "-"));
                yield return Shot("t1142-chosen", 0.5f);

                yield return PathInTreeSnap();

                // it is chosen now, so the combat tree no longer asks
                Check("reopened with a path: no picker", !tw.PathPickerShown, "picker " + tw.PathPickerShown);

                // pathless again, opened at the Oath Witness
                p.m_customData.Remove("pt.path");
                if (PassiveTree.UI.TreeWindow.IsOpen) tw.Toggle();
                yield return new WaitForSecondsRealtime(ArenaBumpsMax);

                tw.OpenForOath();
                // Waits for the build in the same way as above: up to 60 s, plus half a second
                // more.
                for (int reo = 0; reo < 120 && tw.Building; reo++) yield return new WaitForSecondsRealtime(0.5f);
                yield return new WaitForSecondsRealtime(0.5f);
                Check("at the Oath Witness: the same picker, swearing", tw.PathPickerShown && TreePaths.Swearing,
                    $"picker {tw.PathPickerShown}, swearing {TreePaths.Swearing}");
            }
            finally
            {
                // put the character back as it was
                for (int i = 0; i < pathKeys.Length; i++)
                {
                    // Absent keys are removed and present ones rewritten, so each key ends exactly
                    // as it was saved.
                    if (savedPath[i] == null) p.m_customData.Remove(pathKeys[i]);
                    else p.m_customData[pathKeys[i]] = savedPath[i];
                }
                // Preview is set by the test, so it is cleared here in case the run ended before
                // the path was chosen.
                TreePaths.Preview = null;
                if (PassiveTree.UI.TreeWindow.IsOpen) tw.Toggle();
            }
            Line(bad == 0 ? "  path in the tree: OK" : $"  path in the tree: {bad} problem(s)");

            bool Check(string what, bool ok, string got)
            {
                if (!ok) bad++;
                Line("    " + what + ": " + got + (ok ? "" : "  ! FAIL"));
                return ok;
            }
        }
    }
}
