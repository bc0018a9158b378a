/*
 * Runs one tooltip-placement self-test as a coroutine. It equips a sword, helmet and trinket,
 * keeps a second sword in the top-left inventory cell as a probe, and opens the inventory with
 * Module.Compact off. It then patches UITooltip.LateUpdate with SgFreezeTip while sgFreeze is set,
 * and runs the left-edge checks, plus an Epic Loot variant when that mod is found. Next it checks
 * where tooltips for the equipment window's helmet and trinket cells land. A finally block undoes
 * the patch, the flags and the compact setting before the closing report, which pairs with the
 * ErrStart call at the start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.Gear;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Only does anything when driven as a coroutine; every pause is a yield, so the inventory
        /// UI gets frames to build between steps.
        /// </summary>
        public static IEnumerator Run(Player p)
        {
            var T = new T();
            ErrStart();
            // Zeroed here because the summary at the end reports it as this run's problem count.
            T.bad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return W(0.3f);

            T.api = AccessTools.TypeByName("EpicLoot.API");
            // Both the reflected API type and EpicLootBridge.Present must hold, otherwise the Epic
            // Loot check is skipped.
            T.epic = T.api != null && EpicLootBridge.Present;
            Line($"  screen {Screen.width}x{Screen.height}; Epic Loot present: {T.epic}");

            var sword = GiveRaw(p, "SwordIron");
            if (sword != null)
                p.EquipItem(sword, true);
            // Not equipped: it stays in the inventory as the item whose tooltip the edge checks
            // hover.
            T.probe = GiveRaw(p, "SwordSilver");
            var helm = GiveRaw(p, "HelmetBronze");
            if (helm != null)
                p.EquipItem(helm, true);
            var trinket = GiveRaw(p, "TrinketBronzeHealth");
            if (trinket != null)
                p.EquipItem(trinket, true);
            yield return W(0.8f);

            var inv = p.GetInventory();
            // Free the top-left cell, where the grid puts new items, for a one-cell probe item.
            if (T.probe != null)
            {
                var occupant = inv.GetItemAt(0, 0);
                if (occupant != null && occupant != T.probe)
                    occupant.m_gridPos = T.probe.m_gridPos;
                T.probe.m_gridPos = new Vector2i(0, 0);
                // Raised so the grid redraws the moved items.
                inv.Changed(false, false);
            }

            // Saved here and put back in the finally block.
            bool wasCompact = Module.Compact;
            Module.Compact = false;
            InventoryGui.instance?.Show(null, 1);

            // wait for the grid to populate
            for (float t = 0; t < 4f && !(InventoryGui.IsVisible() && InventoryGui.instance.m_playerGrid != null
                && InventoryGui.instance.m_playerGrid.m_elements.Count > 0); t += 0.2f)
                yield return W(0.2f);
            // The polling loop above gives up after about 20 passes even if the grid stays empty;
            // the null check on the grid below catches that case.
            yield return W(1f);

            T.grid = InventoryGui.instance.m_playerGrid;
            // UnpatchSelf in the finally block removes only the patches made through this
            // instance.
            var tap = new Harmony("pov.selftest.ttip1029");
            try
            { tap.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                    prefix: new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip))); sgFreeze = true; }
            catch (Exception ex) { Line("  ! patch: " + ex.Message); }
            // The finally block runs when this block ends or throws, so the patch and the settings
            // never outlive the test.
            try
            {
                if (T.probe == null || sword == null || T.grid == null)
                    T.ck(false, "t1903 no swords or grid");
                else
                {
                    yield return T.edgeTip("plain-left-edge");
                    if (!T.epic)
                        Line("  t1903 epic-left-edge: SKIP (Epic Loot is not installed)");
                    else
                    {
                        bool probeMagic = T.hasMagic(T.probe);
                        bool wornMagic = T.hasMagic(sword);
                        T.ck(probeMagic & wornMagic, $"t1903 Epic Loot rolled magic on both swords: probe {probeMagic}, worn {wornMagic}");
                        yield return W(0.3f);
                        yield return T.edgeTip("epic-left-edge");
                    }
                }

                /// Hover the equipment window's own pieces: the placement side must follow the
                /// cell's half of the preview, and the tooltip must keep to that side of the
                /// window whenever that side leaves room for it (otherwise the screen clamp wins).
                var eSheet = Module.CurrentSheet;
                if (eSheet != null && eSheet.PortraitArea != null
                    && eSheet.PortraitArea.gameObject.activeInHierarchy)
                {
                    var winL = TooltipBeside.ScreenRect(eSheet.PortraitArea);
                    Line("  equipment preview " + Show(winL));
                    // Only these two slots are checked, each paired with the item equipped above;
                    // a null item fails that slot instead of stopping the loop.
                    var ePlace = new[] { (Slot.Helmet, helm), (Slot.Trinket, trinket) };
                    for (int ei = 0; ei < ePlace.Length; ei++)
                    {
                        var (eSlot, eItem) = ePlace[ei];
                        UITooltip.HideTooltip();
                        // One frame passes so the hidden tooltip is gone before the next one is
                        // built.
                        yield return null;
                        var eTip = eSheet.CellTooltip(eSlot);
                        var eRt = eSheet.CellRect(eSlot);
                        if (eTip == null || eRt == null || eItem == null) { T.ck(false, $"t1903 {eSlot}: no cell tooltip"); continue; }
                        // Called through reflection because CreateItemTooltip is not public; it
                        // fills eTip from the item.
                        AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip").Invoke(T.grid, new object[] { eItem, eTip });
                        eTip.OnHoverStart(eTip.gameObject);
                        UITooltip.m_tooltip.SetActive(true);
                        var cell = TooltipBeside.ScreenRect(eRt);
                        // exactly where a hover over the cell places it
                        UITooltip.m_tooltip.transform.position = TooltipBeside.Bounds(eRt).center;
                        Utils.ClampUIToScreen(UITooltip.m_tooltip.transform.GetChild(0) as RectTransform);
                        ItemTooltip.RefreshCurrent();
                        // The refresh lets the tooltip reach its final size before it is measured.
                        yield return W(0.6f);
                        // measure the tooltip's frame
                        var tr = TooltipBeside.ScreenRect(UITooltip.m_tooltip.transform.GetChild(0) as RectTransform);
                        int side = TooltipBeside.Side(eTip);
                        // the frame edges are floats, so exact comparisons get 1px of slack
                        bool wantLeft = cell.center.x < winL.center.x;
                        bool onSide = wantLeft ? tr.xMax <= winL.xMin + 1f : tr.xMin >= winL.xMax - 1f;
                        bool onScreen = tr.xMin >= -1f && tr.yMin >= -1f
                            && tr.xMax <= Screen.width + 1f && tr.yMax <= Screen.height + 1f;
                        // "more room" against the tooltip's own frame; the screen-clamp fallback
                        // then means no side fit at all
                        bool roomOnWant = wantLeft ? winL.xMin >= tr.width
                                                   : (Screen.width - winL.xMax) >= tr.width;
                        Line($"    {eSlot}: cell {Show(cell)} ({(wantLeft ? "left" : "right")} of the preview centre), side {side}, tooltip {Show(tr)}, room on that side {roomOnWant}");
                        T.ck(side == (wantLeft ? -1 : +1), $"t1903 {eSlot}: placement side {side} (expected {(wantLeft ? -1 : +1)})");
                        T.ck(onScreen && (onSide || !roomOnWant),
                            $"t1903 {eSlot}: tooltip {(wantLeft ? "left" : "right")} of the equipment window {onSide}, on screen {onScreen} (expected True, True; screen edge wins only without room: {!roomOnWant})");
                        yield return Shot("ttip1029-equip-" + eSlot, 0.3f);
                    }
                }
                else Line("  t1903 equipment window: SKIP (our equipment window is off or folded)");
            }
            finally
            {
                // Every flag is reset here, even if a check threw partway through.
                ItemTooltip.Compare.ForceShift = false;
                sgFreeze = false;
                UITooltip.HideTooltip();
                tap.UnpatchSelf();
                Module.Compact = wasCompact;
            }
            // Hidden only after the patch is removed and Compact is restored.
            InventoryGui.instance?.Hide();
            yield return W(0.3f);

            Clear(p);
            Rows();
            Line("  ttip1029: " + (T.bad == 0 ? "OK" : $"{T.bad} problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
