/*
 * Runs in-game checks of the gem cutting window as Unity coroutines. RunGemUiChecks turns the gear
 * module off and opens the inventory. It then gives the player an uncut gem and right-clicks it
 * through InventoryGui's private OnRightClickItem. After each wait it asserts through Ac: the
 * window's placement, its tooltips, gamepad selection under temporary Harmony postfixes, cutting
 * by button, and closing along with the bag. GemUiTest wraps a GemUiStep run with god mode, error
 * capture and a saved board state, then prints an OK or FAIL summary from acBad. Each finally
 * block puts back the state its try changed, even when a check stops early.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        public static IEnumerator RunGemUiChecks(InventoryGui gui, Player p)
        {
            // Records whether the gear module was on, counting a missing setting as off, so the
            // finally block can put it back.
            bool enabledBefore = PassiveTree.Gear.Module.Enabled != null && PassiveTree.Gear.Module.Enabled.Value;
            if (PassiveTree.Gear.Module.Enabled != null)
            {
                // Right-clicking a blank only opens the cut window with the equipment module off,
                // which the check at the first assertion requires; the wait lets the setting take
                // effect.
                PassiveTree.Gear.Module.Enabled.Value = false;
                yield return W(0.6f);
            }
            // Invokes the handler with the player grid, the item and its grid position, the same
            // arguments a right-click on the bag cell would pass.
            var rightClick = AccessTools.Method(typeof(InventoryGui), "OnRightClickItem");
            void RightClick(ItemDrop.ItemData item) =>
                rightClick.Invoke(gui, new object[] { gui.m_playerGrid, item, item.m_gridPos });
            // Cleared so that text left over from an earlier run cannot make the tooltip
            // comparison after cutting pass.
            cutTipText = null;
            try
            {
                // The right-click path needs a visible inventory, so it is opened only when
                // hidden.
                if (!InventoryGui.IsVisible())
                {
                    gui.Show(null, 1);
                    yield return W(0.8f);
                }
                // With no blank the run records one failure and ends; the outer finally still
                // restores the module and removes gems.
                var blank = Give(p, "PT_GemUncutEffect");
                if (blank == null)
                {
                    Ac(false, "no uncut gem to cut");
                    yield break;
                }
                // Quality 3 is the rank the cut gem is expected to have, and the reference gem
                // below is built at the same rank.
                blank.m_quality = 3;
                RightClick(blank);
                yield return W(0.5f);

                // 1. Right-clicking the blank with the equipment window off opens the cut window,
                // centred on the screen, with the cuts listed.
                var shot = GemCutWindow.TestPlace();
                Ac(GemCutWindow.IsOpen && GemCutWindow.OpenFor == "PT_GemUncutEffect" && !PassiveTree.Gear.Module.On,
                    "right-click on the blank with the equipment window off: window open "
                    + GemCutWindow.IsOpen + " for " + GemCutWindow.OpenFor + " (equipment on " + PassiveTree.Gear.Module.On + ")");
                // The window passes only on its own canvas with its centre less than 2 pixels from
                // the screen centre, e.g. (960,540) against (961,540) is 1 and passes.
                bool frameCentre = GemCutWindow.TestOwnCanvas && (shot.Item1 - shot.Item2).magnitude < 2f;
                Ac(frameCentre, "own canvas " + GemCutWindow.TestOwnCanvas
                    + ", centre " + shot.Item1 + " vs screen " + shot.Item2);
                Ac(GemCutWindow.TestEntries > 0 && GemCutWindow.TestCutButton("effect-fire") != null,
                    "cuts listed: " + GemCutWindow.TestEntries
                    + ", Fire Burst among them " + (GemCutWindow.TestCutButton("effect-fire") != null));

                // 1b. Gem tooltips: the cut list's entry and the blank in the header show the bag cell's
                // own tooltip (the cell prefab, the same text, topic and layout as the item in the bag).
                var cellPrefab = UI.ItemTooltip.CellPrefab();
                var fireRow = GemCatalog.Find("effect-fire");
                // A real rank-3 Fire Burst item used as the reference the list entry's tooltip
                // must match in text, topic and layout probe.
                var realFire = GemItems.ItemOf(new GemInstance {
                    Def = fireRow, Iid = GemInstance.NewIid(), Rank = 3, Rev = 1 });
                var cutTip = GemCutWindow.TestCutTip(fireRow.Id);
                var cutBound = cutTip != null ? UI.ItemTooltip.BoundItem(cutTip) : null;
                // Kept so the gem actually produced by cutting can be compared with what its entry
                // showed.
                cutTipText = cutTip != null ? cutTip.m_text : null;
                Ac(cutTip != null && cellPrefab != null && cutTip.m_tooltipPrefab == cellPrefab
                    && cutBound != null && GemItems.DefOf(cutBound) == fireRow && GemItems.RankOf(cutBound) == 3
                    && realFire != null && cutTip.m_text == realFire.GetTooltip(-1)
                    && cutTip.m_topic == realFire.m_shared.m_name
                    && UI.ItemTooltip.DescProbe(cutBound) == UI.ItemTooltip.DescProbe(realFire),
                    "cut gem tooltip = the bag cell's: prefab " + (cutTip != null && cutTip.m_tooltipPrefab == cellPrefab)
                    + ", bound " + (cutBound != null ? GemItems.DefOf(cutBound)?.Id + " r" + GemItems.RankOf(cutBound) : AgNone)
                    + ", text same " + (cutTip != null && realFire != null && cutTip.m_text == realFire.GetTooltip(-1))
                    + ", layout same " + (cutBound != null && realFire != null &&
                        UI.ItemTooltip.DescProbe(cutBound) == UI.ItemTooltip.DescProbe(realFire)));
                // The header tooltip must be bound to the very blank item object, compared by
                // reference, and carry its tooltip text.
                var hdrTip = GemCutWindow.TestBlankTip;
                var hdrBound = hdrTip != null ? UI.ItemTooltip.BoundItem(hdrTip) : null;
                Ac(hdrTip != null && hdrTip.m_tooltipPrefab == cellPrefab
                    && hdrBound == blank && hdrTip.m_text == blank.GetTooltip(-1),
                    "uncut gem tooltip in the header = the bag cell's: prefab "
                    + (hdrTip != null && hdrTip.m_tooltipPrefab == cellPrefab)
                    + ", bound the blank " + (hdrBound == blank)
                    + ", text same " + (hdrTip != null && hdrTip.m_text == blank.GetTooltip(-1)));

                // 1c. With the gamepad forced active, a controller selection shows its control's tooltip,
                // and the next selection moves it.
                var padMethod = AccessTools.Method(typeof(ZInput), "IsExclusiveGamepadActive");
                var mouseMethod = AccessTools.Method(typeof(ZInput), "IsMouseActive");
                var gamepadMethod = AccessTools.Method(typeof(ZInput), "IsGamepadActive");
                var internalMouse = AccessTools.Method(typeof(ZInput), "Internal_IsMouseActive");
                // UnpatchSelf removes only the patches made under this Harmony id, leaving other
                // patches on the same methods in place.
                var patcher = new Harmony("pov.selftest.gemcutpad");
                padOn = true;
                try
                {
                    // Patch failures are only logged, so the selection checks then run against
                    // real input state instead of aborting.
                    patcher.Patch(padMethod, postfix: new HarmonyMethod(typeof(SelfTest), nameof(SelfTest.PadYes)));
                    patcher.Patch(mouseMethod, postfix: new HarmonyMethod(typeof(SelfTest), nameof(SelfTest.PadNoMouse)));
                    patcher.Patch(gamepadMethod, postfix: new HarmonyMethod(typeof(SelfTest), nameof(SelfTest.PadYes)));
                    patcher.Patch(internalMouse, postfix: new HarmonyMethod(typeof(SelfTest), nameof(SelfTest.PadNoMouse)));
                } catch (Exception e) { Line("  ! patch: " + e.Message); }
                try
                {
                    // The 0.6 s wait gives the tooltip time to appear for the new selection.
                    GemCutWindow.TestSelect(1);
                    yield return W(0.6f);
                    Ac(GemCutWindow.TestSelected == 1,
                        "controller selection moves: " + GemCutWindow.TestSelected
                        + " (1 expected)");
                    var selTip = GemCutWindow.TestSelectedTip;
                    bool selShown = selTip != null && UITooltip.m_current == selTip
                        && UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeSelf;
                    // Diagnostic output only; it does not count towards the failure total.
                    Line("  pad mode: exclusive " + ZInput.IsExclusiveGamepadActive()
                        + ", mouse " + ZInput.IsMouseActive()
                        + ", focus " + (selTip != null && selTip.m_gamepadFocusObject != null && selTip.m_gamepadFocusObject.activeSelf)
                        + ", current " + (UITooltip.m_current != null ? UITooltip.m_current.name : AgNone));
                    // A second selection must replace the current tooltip with a different
                    // control's tooltip.
                    GemCutWindow.TestSelect(2);
                    yield return W(0.6f);
                    var hopTip = GemCutWindow.TestSelectedTip;
                    Ac(hopTip != null && hopTip != selTip && UITooltip.m_current == hopTip
                        && UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeSelf,
                        "the next selection moves the tooltip: shown " + (hopTip != null && UITooltip.m_current == hopTip)
                        + ", bound " + (hopTip != null ? GemItems.DefOf(UI.ItemTooltip.BoundItem(hopTip))?.Id : AgNone));
                    Ac(selShown && selTip.m_tooltipPrefab == UI.ItemTooltip.CellPrefab()
                        && UI.ItemTooltip.BoundItem(selTip) != null,
                        "controller selection shows its gem's bag tooltip (after 0.6 s): shown " + selShown
                        + ", bound " + (selTip != null ? GemItems.DefOf(UI.ItemTooltip.BoundItem(selTip))?.Id : AgNone));
                    selTip = null;
                }
                finally
                {
                    // Lowering padOn, removing the patches and hiding the tooltip happen even when
                    // a check throws, so the later steps see real input and no leftover tooltip.
                    padOn = false;
                    patcher.UnpatchSelf();
                    UITooltip.HideTooltip();
                }
                // The same blank is right-clicked again and the window should toggle shut.
                RightClick(blank);
                yield return W(0.3f);
                Ac(!GemCutWindow.IsOpen, "the same right-click again closes it: open " + GemCutWindow.IsOpen);

                // 2. Cutting: clicking Fire Burst spends the blank for a cut gem at rank 3.
                RightClick(blank);
                yield return W(0.4f);
                var pick = GemCatalog.Find("effect-fire");
                var cutBtn = GemCutWindow.TestCutButton(pick.Id);
                // Captured so the check can require exactly one more cut.
                int cutsBefore = GemCut.Cuts;
                // The click is invoked directly; a missing button records a failure, but the run
                // goes on and the cut checks that follow fail too.
                if (cutBtn != null)
                    cutBtn.GetComponent<Button>().onClick.Invoke();
                else
                    Ac(false, "no Fire Burst button");
                yield return W(0.5f);
                // The first item whose gem instance has the Fire Burst definition at rank R1 or
                // above is taken as the cut gem.
                var cut = ((Humanoid)p).GetInventory().GetAllItems().FirstOrDefault(i => { GemInstance g = GemItems.Of(i); return g != null && pick == g.Def && g.Rank >= GemCap.R1; });
                bool cutTooltip = cut != null && cutTipText != null && cut.GetTooltip(-1) == cutTipText;
                Ac(cutTooltip, "the cut gem in the bag has the text its window tooltip showed: " + cutTooltip);
                // Passes only if the counter rose by one, the gem has rank 3, the window closed
                // and the blank is no longer in the inventory.
                Ac(GemCut.Cuts == cutsBefore + 1 && cut != null && GemItems.RankOf(cut) == 3
                    && !GemCutWindow.IsOpen && !((Humanoid)p).GetInventory().ContainsItem(blank),
                    "cut by its button: Fire Burst in the bag at rank " + (cut != null ? GemItems.RankOf(cut) : 0)
                    + " (3 expected), window closed " + !GemCutWindow.IsOpen
                    + ", blank spent " + !((Humanoid)p).GetInventory().ContainsItem(blank));

                // 3. Closing the bag closes the window.
                var second = Give(p, "PT_GemUncutEffect");
                // If no second gem could be given, the window stays closed, wasOpen is false and
                // the next check fails.
                if (second != null)
                {
                    RightClick(second);
                    yield return W(0.4f);
                }
                bool wasOpen = GemCutWindow.IsOpen;
                // Hiding the inventory must also close the cut window.
                gui.Hide();
                yield return W(0.4f);
                Ac(wasOpen && !GemCutWindow.IsOpen,
                    "closing the bag closes the window: open before " + wasOpen
                    + ", after " + GemCutWindow.IsOpen);
            }
            finally
            {
                // Also runs after the early yield break, closing the window and putting back the
                // module setting saved at the start.
                GemCutWindow.Close();
                if (PassiveTree.Gear.Module.Enabled != null) PassiveTree.Gear.Module.Enabled.Value = enabledBefore;
                // Removes every gem the inventory ended holding.
                foreach (var g in ((Humanoid)p).GetInventory().GetAllItems().Where(i => GemItems.Any(i)).ToList())
                    ((Humanoid)p).GetInventory().RemoveItem(g);
            }
            yield return W(0.4f);
        }

        /// <summary>
        /// Runs the step with a cleared player, god mode and captured errors, then restores the gem
        /// board and reports.
        /// </summary>
        public static IEnumerator GemUiTest(Player p)
        {
            ErrStart();
            // Zeroed so the summary counts only this run's failures.
            acBad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            // The raw board is saved so the finally block can restore it, or a fresh board when
            // there was none.
            string before = GemPlayer.Raw;
            try
            {
                yield return GemUiStep(p, GbAt(0, 0), GbAt(1, 0), GbAt(1, -1));
            }
            finally
            {
                if (before != null) GemPlayer.TestSet(BoardState.Parse(before));
                else GemPlayer.TestSet(BoardState.Fresh());
            }
            Clear(p);
            Rows();
            // Prints OK only when no assertion failed, together with the errors collected since
            // ErrStart.
            Line("  gemui: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
