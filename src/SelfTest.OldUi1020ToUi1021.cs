/*
 * Runs the ui1020 and ui1021 self-tests as step-by-step coroutines and declares the fields and
 * cleanup of one more test enumerator. Each enumerator keeps an integer state that picks the next
 * branch of Advance, and each branch yields a wait, a screenshot or null to whatever drives it.
 * MoveNext disposes the enumerator when a step throws. ui1020 equips armour, hovers each equipped
 * slot with a held tooltip to check it is moved off the preview, then checks the backpack hover
 * lookup and the crimson colours. ui1021 checks the armour tooltip, node-name language and the bow
 * draw-speed bonus row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class clu : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Wraps Advance so that an exception escaping a step still disposes the enumerator;
            /// finished is set only after Advance returns normally, so the finally block skips
            /// Dispose on ordinary steps and on the final false.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                bool finished = false;
                try
                {
                    bool result = Advance();
                    finished = true;
                    return result;
                }
                finally
                {
                    if (!finished)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            /// <summary>
            /// Each branch first sets the state to -1 so a step that throws is never re-entered,
            /// does its work, then stores the next state and the value to yield in aigx; returning
            /// false ends the test.
            /// </summary>
            private bool Advance()
            {
                switch (aigw)
                {
                    // Any state with no branch ends the enumeration, including the -2 that
                    // disposal leaves behind.
                    default:
                        return false;
                    case 0:
                        aigw = -1;
                        ErrStart();
                        // Resets the failure counter that the closing report prints.
                        aigy.bad = 0;
                        Clear(p);
                        Rows();
                        aigx = W(0.3f);
                        aigw = 1;
                        return true;
                    case 1:
                        aigw = -1;
                        // Three bronze pieces are equipped so the Helmet, Chest and Legs cells
                        // each hold an item to hover; the leather helmet stays in the backpack for
                        // the hover check after the slot loop.
                        aigz = GiveRaw(p, "HelmetBronze");
                        aiha = GiveRaw(p, "ArmorBronzeChest");
                        aihb = GiveRaw(p, "ArmorBronzeLegs");
                        p.EquipItem(aigz);
                        p.EquipItem(aiha);
                        p.EquipItem(aihb);
                        aihc = GiveRaw(p, "HelmetLeather");
                        // A sword tagged with the crimson influence puts that influence in play
                        // for the colour check and screenshot in state 10.
                        Influences.Add(GiveRaw(p, "SwordIron"), "crimson");
                        InventoryGui.instance?.Show(null);
                        // aihg counts seconds spent polling for the inventory grid; WaitForGrid
                        // adds nothing, so state 2 adds 0.2 before every retry.
                        aihg = 0f;
                        return WaitForGrid();
                    case 2:
                        aigw = -1;
                        aihg += 0.2f;
                        return WaitForGrid();
                    case 3:
                        aigw = -1;
                        aihd = Gear.Module.CurrentSheet;
                        aihe = InventoryGui.instance.m_playerGrid;
                        // Records a pass or a failure with its message; failures add to aigy.bad,
                        // which the closing report prints.
                        gkb(aihd != null && (UnityEngine.Object)aihd.PortraitArea != (UnityEngine.Object)null, "equipment window with the preview is open", ref aigy);
                        // Stops before the patch is installed, so only the window, the player and
                        // the error capture need undoing on this path.
                        if (aihd == null)
                        {
                            InventoryGui.instance?.Hide();
                            Clear(p);
                            Rows();
                            Line("  ui1020: " + ((aigy.bad == 0) ? "OK" : (aigy.bad + " problem(s)")));
                            Line("  errors: " + ErrStop());
                            return false;
                        }
                        // The prefix on UITooltip.LateUpdate, together with sgFreeze, keeps the
                        // tooltip where the test puts it while the slots are checked; aihn clears
                        // the flag and removes the patch.
                        aihf = new Harmony("pov.selftest.ui1020");
                        aihf.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), new HarmonyMethod(typeof(SelfTest), "SgFreezeTip"));
                        sgFreeze = true;
                        // State -3 marks the stretch during which the patch is installed; step
                        // branches in this stretch set -3 again instead of -1.
                        aigw = -3;
                        // Slots are checked in this order, and aihi indexes the next one; NextSlot
                        // both advances and ends the loop.
                        aihh = new(Gear.Slot, ItemDrop.ItemData)[3]
                        {
                            (Gear.Slot.Helmet, aigz),
                            (Gear.Slot.Chest, aiha),
                            (Gear.Slot.Legs, aihb)
                        };
                        aihi = 0;
                        return NextSlot();
                    case 4:
                        {
                            aigw = -3;
                            // Tooltip component and cell rectangle of the current slot on the
                            // equipment sheet; without either the slot is counted as a failure and
                            // skipped.
                            UITooltip tooltip = aihd.CellTooltip(aihj);
                            RectTransform rectTransform = aihd.CellRect(aihj);
                            if (tooltip == null || rectTransform == null)
                            {
                                gkb(false, aihj.ToString() + ": no cell tooltip", ref aigy);
                                aihi++;
                                return NextSlot();
                            }
                            // CreateItemTooltip is a non-public InventoryGrid method reached by
                            // reflection; it fills the cell's tooltip with the item being checked
                            // (aihk) before the hover starts.
                            AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip").Invoke(aihe, new object[2] { aihk, tooltip });
                            tooltip.OnHoverStart(tooltip.gameObject);
                            UITooltip.m_tooltip.SetActive(value: true);
                            // The tooltip is started at the centre of the cell, which overlaps the
                            // cell, so Place in the next state has something to move off the
                            // preview.
                            UITooltip.m_tooltip.transform.position = Gear.TooltipBeside.Bounds(rectTransform).center;
                            // Clamps the tooltip's first child, its visible panel, to the screen
                            // so the coverage test measures where it can really be shown.
                            Utils.ClampUIToScreen(UITooltip.m_tooltip.transform.GetChild(0) as RectTransform);
                            ItemTooltip.RefreshCurrent();
                            aigx = W(0.5f);
                            aigw = 5;
                            return true;
                        }
                    case 5:
                        aigw = -3;
                        // aihl records whether the tooltip covered the preview before placement,
                        // and aihm what Place returned; both only go into the failure message.
                        aihl = Gear.TooltipBeside.Covers();
                        aihm = Gear.TooltipBeside.Place();
                        aigx = W(0.2f);
                        aigw = 6;
                        return true;
                    case 6:
                        {
                            aigw = -3;
                            // The check passes only if the tooltip no longer covers the preview
                            // after the 0.2 second wait.
                            bool coversAfter = Gear.TooltipBeside.Covers();
                            gkb(!coversAfter, string.Format("{0}: tooltip on the cell covered the preview {1}, moved {2}, covers after {3}, tooltip {4}, preview {5}", aihj, aihl, aihm, coversAfter, Gear.TooltipBeside.Bounds(UITooltip.m_tooltip.transform.GetChild(0) as RectTransform), Gear.TooltipBeside.Bounds(aihd.PortraitArea)), ref aigy);
                            aigx = Shot("ui1020-tip-" + aihj, 0.2f);
                            aigw = 7;
                            return true;
                        }
                    case 7:
                        aigw = -3;
                        // Drops the finished slot's item so no later step uses it.
                        aihk = null;
                        aihi++;
                        return NextSlot();
                    case 8:
                        aigw = -1;
                        aigx = Shot("ui1020-bag-helmet", 0.2f);
                        aigw = 9;
                        return true;
                    case 9:
                        aigw = -1;
                        // Clearing TestItem ends the backpack hover set in NextSlot before the
                        // colour check.
                        Gear.BackpackHoverFocus.TestItem = null;
                        aigx = W(0.8f);
                        aigw = 10;
                        return true;
                    case 10:
                        {
                            aigw = -1;
                            Influences.Def def = Influences.Find("crimson");
                            // Counts as red only when both the spark and the halo colours have
                            // more red than blue, e.g. spark (0.9, 0.2, 0.1) and halo (0.8, 0.1,
                            // 0.2) pass; a missing definition fails.
                            bool isRed = def != null && def.Spark.r > def.Spark.b && def.Halo.r > def.Halo.b;
                            gkb(isRed, $"crimson sparks {def?.Spark}, halo {def?.Halo} (red)", ref aigy);
                            aigx = Shot("ui1020-crimson", 0.2f);
                            aigw = 11;
                            return true;
                        }
                    case 11:
                        aigw = -1;
                        InventoryGui.instance.Hide();
                        aigx = W(0.3f);
                        aigw = 12;
                        return true;
                    // Restores the player, reapplies rows with no modifiers, prints the result and
                    // stops error capture, the same ending as the early exit in state 3.
                    case 12:
                        aigw = -1;
                        Clear(p);
                        Rows();
                        Line("  ui1020: " + ((aigy.bad == 0) ? "OK" : (aigy.bad + " problem(s)")));
                        Line("  errors: " + ErrStop());
                        return false;
                }
            }

            /// <summary>
            /// Polls every 0.2 seconds until the inventory is visible with grid cells built, giving
            /// up after about 20 polls (aihg reaching 4); either way it then waits ArenaFlat and
            /// goes to state 3, where a missing sheet is caught.
            /// </summary>
            private bool WaitForGrid()
            {
                if (aihg < 4f && (!InventoryGui.IsVisible() || InventoryGui.instance.m_playerGrid.m_elements.Count <= 0))
                {
                    aigx = W(0.2f);
                    aigw = 2;
                    return true;
                }
                aigx = W(ArenaFlat);
                aigw = 3;
                return true;
            }

            /// <summary>
            /// Yields null, one frame, before state 4 so the hidden tooltip has a frame to go away
            /// before the next slot's tooltip is built.
            /// </summary>
            private bool NextSlot()
            {
                if (aihi < aihh.Length)
                {
                    (Gear.Slot, ItemDrop.ItemData) slot = aihh[aihi];
                    aihj = slot.Item1;
                    aihk = slot.Item2;
                    UITooltip.HideTooltip();
                    aigx = null;
                    aigw = 4;
                    return true;
                }
                // With every slot done, the patch and freeze are removed before the backpack
                // check, since that check needs no held tooltip.
                aihh = null;
                aihn();
                int width = p.GetInventory().GetWidth();
                // Grid cells are stored row by row, so the index is y times the inventory width
                // plus x; e.g. width 8 and position (3,2) give cell 19.
                InventoryElement inventoryElement = aihe.m_elements[aihc.m_gridPos.y * width + aihc.m_gridPos.x];
                ItemDrop.ItemData itemData = Gear.BackpackHoverFocus.ItemOf(aihe, inventoryElement);
                gkb(itemData == aihc, $"bag hover: cell {aihc.m_gridPos} -> {itemData?.m_shared.m_name ?? "nothing"} (expected {aihc.m_shared.m_name})", ref aigy);
                // Holds the hover on the leather helmet for the screenshot in state 8; state 9
                // clears it.
                Gear.BackpackHoverFocus.TestItem = aihc;
                aigx = W(ArenaFlat);
                aigw = 8;
                return true;
            }

            /// <summary>
            /// Sets the state to -1 first, which leaves the -3 stretch, so the patch removed here
            /// is not removed a second time.
            /// </summary>
            private void aihn()
            {
                aigw = -1;
                sgFreeze = false;
                UITooltip.HideTooltip();
                aihf.UnpatchSelf();
            }

            /// <summary>
            /// The value last stored by a step: a wait, a screenshot handle, or null to resume on
            /// the next frame.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return aigx;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // A run cannot be restarted; a new enumerator has to be made.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return aigx;
                }
            }
        }

        /// <summary>
        /// Runs the ui1021 checks in order: armour tooltip, held armour tooltip screenshot,
        /// node-name language, then the bow draw-speed bonus row in the tree window.
        /// </summary>
        private sealed class clv : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Step state: 0 at start, -1 while a step runs, -3 while the HoldTip patch is
            /// installed, -2 once disposed, otherwise the next step to run.
            /// </summary>
            private int aiho;

            private object aihp;

            public Player p;

            private aaa aihq;

            private InventoryGui aihr;

            private UITooltip aihs;

            /// <summary>
            /// Draw speed above base, taken from ShotSpeed minus 1, that the bonus row must show.
            /// </summary>
            private float aiht;

            private TreeWindow aihu;

            private List<string> aihv;

            /// <summary>
            /// Seconds spent polling for the inventory grid, capped at 4 by WaitForGrid.
            /// </summary>
            private float aihw;

            private Harmony aihx;

            [DebuggerHidden]
            public clv(int a)
            {
                aiho = a;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // States -3 and 5 are the ones in which the patch may still be installed, so only
                // they unpatch; the finally block makes the removal part of disposal.
                int num = aiho;
                if (num == -3 || num == 5)
                {
                    try
                    {
                    }
                    finally
                    {
                        aihy();
                    }
                }
                aihq = null;
                aihr = null;
                aihs = null;
                aihu = null;
                aihv = null;
                aihx = null;
                // -2 sends any later MoveNext to the default branch, which returns false.
                aiho = -2;
            }

            /// <summary>
            /// Same wrapper as in ui1020: an exception from a step disposes the enumerator, which
            /// removes a patch left installed.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                bool finished = false;
                try
                {
                    bool result = Advance();
                    finished = true;
                    return result;
                }
                finally
                {
                    if (!finished)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            private bool Advance()
            {
                switch (aiho)
                {
                    default:
                        return false;
                    case 0:
                        aiho = -1;
                        // A fresh result holder per run; its bad count and bow are read by later
                        // steps.
                        aihq = new aaa();
                        ErrStart();
                        aihq.bad = 0;
                        Clear(p);
                        Rows();
                        aihp = W(0.3f);
                        aiho = 1;
                        return true;
                    case 1:
                        {
                            aiho = -1;
                            InventoryGui.instance?.Show(null);
                            aihw = 0f;
                            return WaitForGrid();
                        }
                    case 2:
                        {
                            aiho = -1;
                            aihw += 0.2f;
                            return WaitForGrid();
                        }
                    case 3:
                        {
                            aiho = -1;
                            aihr = InventoryGui.instance;
                            // The armour readout's tooltip, or null when the inventory or its
                            // armour field is missing.
                            aihs = ((aihr != null && aihr.m_armor != null) ? aihr.m_armor.GetComponent<UITooltip>() : null);
                            UITooltip itemTooltip = ((aihr?.m_playerGrid?.m_elementPrefab != null) ? aihr.m_playerGrid.m_elementPrefab.GetComponentInChildren<UITooltip>(includeInactive: true) : null);
                            string armourPrefab = (aihs?.m_tooltipPrefab != null) ? aihs.m_tooltipPrefab.name : AgNone;
                            string itemPrefab = (itemTooltip?.m_tooltipPrefab != null) ? itemTooltip.m_tooltipPrefab.name : AgNone;
                            // Passes when the armour tooltip and the tooltip inside the grid's
                            // cell prefab use the same tooltip prefab object.
                            aihq.qkl(aihs != null && itemTooltip != null && aihs.m_tooltipPrefab == itemTooltip.m_tooltipPrefab, $"t1467 armour hover uses the item tooltip window: {aihs != null && itemTooltip != null && aihs.m_tooltipPrefab == itemTooltip.m_tooltipPrefab} (prefab {armourPrefab}, item tooltip {itemPrefab})");
                            // Without an armour tooltip the two tooltip steps are skipped and the
                            // run goes straight to state 6.
                            if (aihs == null)
                            {
                                aihr?.Hide();
                                aihp = W(0.3f);
                                aiho = 6;
                                return true;
                            }
                            // Wants a positioned value column and at least six lines, which means
                            // at least five newlines in the text.
                            aihq.qkl(aihs.m_text.Contains("<pos=") && aihs.m_text.Split('\n').Length >= 6, "t1467 summary in rows with a value column: " + aihs.m_text.Replace("\n", " | "));
                            UITooltip.HideTooltip();
                            aihp = null;
                            aiho = 4;
                            return true;
                        }
                    case 4:
                        {
                            aiho = -1;
                            aihx = new Harmony("pov.selftest.ui1021");
                            // Patched before the hover starts so the tooltip is held in place for
                            // the screenshot.
                            aihx.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), new HarmonyMethod(typeof(SelfTest), "HoldTip"));
                            // From here until state 5 removes it, the patch is owned by this run,
                            // and disposal in this stretch removes it.
                            aiho = -3;
                            aihs.OnHoverStart(aihs.gameObject);
                            if (UITooltip.m_tooltip != null)
                            {
                                UITooltip.m_tooltip.SetActive(value: true);
                                // Puts the tooltip 120 units right of and 40 units below the
                                // armour readout, where it is captured by the screenshot.
                                UITooltip.m_tooltip.transform.position = aihr.m_armor.transform.position + new Vector3(120f, -40f, 0f);
                            }
                            aihp = Shot("ui1021-defence-tip", 0.5f);
                            aiho = 5;
                            return true;
                        }
                    case 5:
                        {
                            aiho = -3;
                            // Removes the patch and sets the state to -1, so disposal after this
                            // step does not remove it again.
                            aihy();
                            UITooltip.HideTooltip();
                            aihx = null;
                            aihr?.Hide();
                            aihp = W(0.3f);
                            aiho = 6;
                            return true;
                        }
                    case 6:
                        {
                            aiho = -1;
                            string text = (Localization.instance == null) ? "?" : Localization.instance.GetSelectedLanguage();
                            // The Cyrillic check only makes sense on an English game; other
                            // languages are logged as skipped.
                            if (text != "English")
                            {
                                Line("  t1053: SKIP, game language is " + text);
                            }
                            else
                            {
                                List<string> list = Tree.Nodes.Values.Where(UsesCyrillic).Select((Node n) => n.Name).ToList();
                                // Lists at most eight offending names after the count.
                                aihq.qkl(list.Count == 0, $"t1053 tree node names written in Cyrillic on an English game: {list.Count} of {Tree.Nodes.Count}" + ((list.Count > 0) ? (" - " + string.Join(AgComma, list.Take(8))) : ""));
                            }
                            aihq.bow = GiveRaw(p, "BowFineWood");
                            // GiveRaw can return null; the bow is equipped only when one was
                            // given.
                            if (aihq.bow != null)
                            {
                                p.EquipItem(aihq.bow);
                            }
                            // Two flat draw-speed modifiers, one of them applying only to bows, so
                            // the window shows a general row and a bow row.
                            Rows(new Mod(Stat.DrawSpeedPct, 0.22f, false)
                            {
                                Form = Form.Flat
                            }, new Mod(Stat.DrawSpeedPct, 0.3f, false)
                            {
                                Form = Form.Flat,
                                Overs = new Subject[1] { Subject.Bows }
                            });
                            aihp = W(0.5f);
                            aiho = 7;
                            return true;
                        }
                    case 7:
                        {
                            aiho = -1;
                            // Uses the speed the equipped weapon really gets from the current
                            // stats as the expected value.
                            aiht = ProjectileMods.ShotSpeed(p.GetCurrentWeapon(), Progress.Current.Stats) - 1f;
                            TreeWindow.Ensure();
                            aihu = TreeWindow.Instance;
                            aihu.Open();
                            // Waits two seconds after opening so the tree window has built its
                            // bonus lines.
                            aihp = W(2f);
                            aiho = 8;
                            return true;
                        }
                    case 8:
                        {
                            aiho = -1;
                            aihv = aihu.BonusLinesForTest();
                            aihp = W(0.5f);
                            aiho = 9;
                            return true;
                        }
                    case 9:
                        {
                            aiho = -1;
                            string conditional = aihv.FirstOrDefault(ei.hvp.pbr);
                            string draw = aihv.FirstOrDefault(aihq.qkm);
                            // Formats the expected value with at most one decimal, e.g. aiht 0.525
                            // gives "+52.5%" and 0.5 gives "+50%".
                            string text2 = "+" + (aiht * 100f).ToString("0.#") + "%";
                            foreach (string current in aihv)
                            {
                                // Logs every row containing "raw" or "eload", in any case, to help
                                // read a failure.
                                if (current.IndexOf("raw", StringComparison.OrdinalIgnoreCase) >= 0 || current.IndexOf("eload", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    Line("    row: " + current);
                                }
                            }
                            // Both rows must exist and the bow row must end with the expected
                            // percentage.
                            aihq.qkl(conditional != null && draw != null && draw.EndsWith(text2), "t1395 Character bonuses with a fine bow: general row [" + conditional + "], with the bow [" + draw + "] (expected " + text2 + ": what the draw really uses)");
                            aihp = Shot("ui1021-draw-row", 0.3f);
                            aiho = 10;
                            return true;
                        }
                    case 10:
                        {
                            aiho = -1;
                            aihu.Close();
                            aihp = W(0.3f);
                            aiho = 11;
                            return true;
                        }
                    case 11:
                        {
                            aiho = -1;
                            Clear(p);
                            Rows();
                            Line("  ui1021: " + ((aihq.bad == 0) ? "OK" : (aihq.bad + " problem(s)")));
                            Line("  errors: " + ErrStop());
                            return false;
                        }
                }
            }

            /// <summary>
            /// Same poll as ui1020: every 0.2 seconds for about 4 seconds, then a one second wait
            /// and state 3 either way.
            /// </summary>
            private bool WaitForGrid()
            {
                if (aihw < 4f && (!InventoryGui.IsVisible() || InventoryGui.instance.m_playerGrid.m_elements.Count <= 0))
                {
                    aihp = W(0.2f);
                    aiho = 2;
                    return true;
                }
                aihp = W(1f);
                aiho = 3;
                return true;
            }

            /// <summary>
            /// Clears the -3 marker before unpatching so the patch is removed only once.
            /// </summary>
            private void aihy()
            {
                aiho = -1;
                aihx.UnpatchSelf();
            }

            /// <summary>
            /// The wait, screenshot handle or null stored by the last step.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return aihp;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // A run cannot be restarted; a new enumerator has to be made.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return aihp;
                }
            }
        }

        private sealed partial class clw : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Step state; Dispose reads it to decide whether aiio has to run.
            /// </summary>
            private int aihz;

            private object aiia;

            private aac aiib;

            private TreeWindow aiic;

            private Harmony aiid;

            private float aiie;

            private int aiif;

            private bool[] aiig;

            private int aiih;

            private bool aiii;

            private int aiij;

            /// <summary>
            /// Long counter kept alongside the aiin stopwatch.
            /// </summary>
            private long aiik;

            private double aiil;

            private int aiim;

            /// <summary>
            /// Stopwatch used for the timings; disposal drops it.
            /// </summary>
            private Stopwatch aiin;

            [DebuggerHidden]
            public clw(int a)
            {
                aihz = a;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                int num = aihz;
                // States -3, 6 and 7 are the ones that run aiio on disposal, from inside a finally
                // block.
                if (num == -3 || num == 6 || num == 7)
                {
                    try
                    {
                    }
                    finally
                    {
                        aiio();
                    }
                }
                aiib = null;
                aiic = null;
                aiid = null;
                aiig = null;
                aiin = null;
                // -2 marks the enumerator as disposed; the references above are released first.
                aihz = -2;
            }
        }
    }
}
