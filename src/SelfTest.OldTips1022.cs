/*
 * Runs as a coroutine self-test that wears four rings, gives the player a fifth, and checks where
 * the item-comparison windows land around that item's tooltip when the tooltip is pinned at the
 * right edge, middle and left edge of the screen. For that stretch it patches UITooltip.LateUpdate
 * with SgFreezeTip and sets the shared flags sgFreeze, Compare.ForceShift and Module.Compact, and
 * restores them all in a finally block. It then checks that the API lists implicit rows for a belt
 * and, if the SeneaLUI type is found, that its ForItem output contains the first implicit name.
 * Each failed Expect increments cs.bad, which is summed up at the end between ErrStart and
 * ErrStop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Gear;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        public static System.Collections.IEnumerator Tips1022(Player p) {
                SelfTest.ErrStart();
                var cs = new SelfTest.yk();
                // cs is passed by ref to every Expect, so bad counts the failed checks for the
                // summary line.
                cs.bad = 0;
                SelfTest.Clear(p);
                // Applies a flat EquipmentSlots value of 2 over the Ring subject before the rings
                // below are equipped.
                SelfTest.Rows(new Mod[] {
                    new Mod(Stat.EquipmentSlots, 2f, false) { Form = Form.Flat,
                        Overs = new[] { Subject.Ring } } });
                yield return SelfTest.W(0.3f);

                // Wear several rings, then give one more to compare against the worn ones.
                var rings = new[] { "PT_Ring_Fire", "PT_Ring_Frost", "PT_Ring_Physical", "PT_Ring_Poison" };
                for (var i = 0; i < rings.Length; i++)
                {
                    var ring = SelfTest.GiveRaw(p, rings[i]);
                    // A null from GiveRaw skips that ring, so worn.Count later reflects only the
                    // rings actually equipped.
                    if (ring != null) p.EquipItem(ring, true);
                    yield return SelfTest.W(0.2f);
                }
                // This ring is given but not equipped; its tooltip is the one compared against the
                // worn rings.
                var item = SelfTest.GiveRaw(p, "PT_Ring_Lightning");
                yield return SelfTest.W(1.5f);

                // worn.Count is the number of comparison windows the layout check at each side
                // requires.
                var worn = PassiveTree.UI.ItemTooltip.Compare.Worn(p, item);
                SelfTest.Line(string.Format("  worn rings to compare: {0}", worn.Count));
                // The Compact setting is saved here and restored in the finally block below.
                bool compact = PassiveTree.Gear.Module.Compact;
                PassiveTree.Gear.Module.Compact = false;
                InventoryGui.instance?.Show(null, 1);

                // Polls every 0.2 s for up to 4 s, about 20 polls, until the inventory is visible
                // with a filled grid; after the timeout it carries on anyway.
                var waited = 0f;
                while (waited < 4f && !(InventoryGui.IsVisible() &&
                       InventoryGui.instance.m_playerGrid != null &&
                       InventoryGui.instance.m_playerGrid.m_elements.Count > 0))
                {
                    yield return SelfTest.W(0.2f);
                    waited += 0.2f;
                }
                yield return SelfTest.W(1f);

                InventoryGrid grd = InventoryGui.instance.m_playerGrid;
                // UnpatchSelf in the finally block removes only patches made under this Harmony
                // id.
                var harmony = new Harmony("pov.selftest.tips1022");
                try
                {
                    // If patching throws, sgFreeze stays false and the test still runs, with the
                    // message logged.
                    harmony.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                        new HarmonyMethod(typeof(SelfTest), "SgFreezeTip"));
                    SelfTest.sgFreeze = true;
                }
                catch (Exception e) { SelfTest.Line("  ! patch: " + e.Message); }

                try
                {
                    PassiveTree.UI.ItemTooltip.Compare.ForceShift = true;
                    // The tooltip is placed at the right edge, the middle and the left edge;
                    // every comparison window must stay on screen, off the tooltip and off
                    // each other.
                    var sides = new[] { ("right-edge", 1f), ("middle", .5f), ("left-edge", 0f) };
                    for (var s = 0; s < sides.Length; s++)
                    {
                        var side = sides[s];
                        // Up to three SgShow attempts are made while no tooltip exists or it is
                        // inactive.
                        for (var tries = 0; tries < 3 && (UITooltip.m_tooltip == null || !UITooltip.m_tooltip.activeInHierarchy); tries++)
                        {
                            yield return SelfTest.SgShow(grd, item);
                        }
                        var current = UITooltip.m_current;
                        var tip = UITooltip.m_tooltip;
                        if (current == null || tip == null) { SelfTest.Expect(false, "t1497 " + side.Item1 + ": no tooltip", ref cs); continue; }
                        RectTransform tt = tip.transform.GetChild(0) as RectTransform;
                        Rect tipRect = PassiveTree.Gear.TooltipBeside.ScreenRect(tt);
                        // Centres the tooltip 4 px inside an edge or at mid-screen; with a width
                        // of 1920 and a 400-px tooltip, right gives 1716, left 204 and middle 960.
                        float tx = side.Item2 >= 1 ? Screen.width - tipRect.width * .5f - 4 :
                            (side.Item2 <= 0 ? tipRect.width * .5f + 4 : Screen.width * .5f);
                        // Shifts by the difference between the target point (tx, 62% of screen
                        // height) and the current centre.
                        PassiveTree.Gear.TooltipBeside.MoveOnScreen(tip.transform, tt, new Vector2(tx - tipRect.center.x, Screen.height * .62f - tipRect.center.y));
                        // Ticks Compare after the move so the comparison windows are laid out for
                        // the new position.
                        PassiveTree.UI.ItemTooltip.Compare.Tick(current);
                        yield return SelfTest.W(0.4f);

                        tipRect = PassiveTree.Gear.TooltipBeside.ScreenRect(tt);
                        var windows = tt.Cast<Transform>()
                            .Where((Transform t) => t.name.StartsWith("PT_Compare")).ToList();
                        int cmp = 0;
                        var off = 0;
                        var below = 0;
                        var above = 0;
                        var beside = 0;
                        var overlaps = 0;
                        var rects = new List<Rect>();
                        foreach (Transform row in windows)
                        {
                            // When a window has no PT_Entries child, the window's own rect is
                            // measured.
                            var tf = row.Cast<Transform>()
                                .FirstOrDefault((Transform t) => t.name == "PT_Entries") as RectTransform ?? row as RectTransform;
                            Rect entries = PassiveTree.Gear.TooltipBeside.ScreenRect(tf);
                            var tf2 = row.Cast<Transform>()
                                .FirstOrDefault((Transform t) => t.name == "PT_Header") as RectTransform;
                            // If a PT_Header child exists, the window's rect is widened to reach
                            // the header's lower yMin.
                            Rect whole = tf2 == null ? entries : Rect.MinMaxRect(entries.xMin,
                                Mathf.Min(entries.yMin, PassiveTree.Gear.TooltipBeside.ScreenRect(tf2).yMin), entries.xMax, entries.yMax);
                            // A 1-pixel tolerance keeps rounding at the screen border from
                            // counting as off screen.
                            if (whole.xMin < -1 || whole.yMin < -1 || whole.xMax > Screen.width + 1 || whole.yMax > Screen.height + 1) off++;
                            if (whole.Overlaps(tipRect)) cmp++;
                            // Each rect is tested only against earlier ones, so each overlapping
                            // pair is counted once.
                            foreach (var other in rects) if (other.Overlaps(whole)) overlaps++;
                            rects.Add(whole);
                            // Placement uses the entries rect only, with 1 px of slack; it is
                            // reported but not required.
                            if (entries.yMax <= tipRect.yMin + 1) below++;
                            else if (entries.yMin >= tipRect.yMax - 1) above++;
                            else beside++;
                        }
                        // Every comparison window is fully inside the screen, off the tooltip
                        // and off the others; which side it takes is only reported.
                        bool onScreen = tipRect.xMin >= -1 && tipRect.yMin >= -1 && tipRect.xMax <= Screen.width + 1 && tipRect.yMax <= Screen.height + 1;
                        // Passes only with at least one window, one per worn ring, none off screen
                        // or overlapping, and the tooltip itself on screen.
                        bool alls = windows.Count == worn.Count && windows.Count > 0 && off == 0 && cmp == 0 && overlaps == 0 && onScreen;
                        SelfTest.Expect(alls, string.Format("t1497 {0}: tooltip {1:0}-{2:0} x {3:0}-{4:0} of {5}x{6} (on screen {7}), {8} comparison window(s): beside {9}, below {10}, above {11}; off screen {12}, over the tooltip {13}, over each other {14}", side.Item1, tipRect.xMin, tipRect.xMax, tipRect.yMin, tipRect.yMax, Screen.width, Screen.height, onScreen, windows.Count, beside, below, above, off, cmp, overlaps), ref cs);
                        yield return SelfTest.Shot("tips1022-" + side.Item1, 0.3f);

                        // Comparison windows and the tooltip are removed before the next side.
                        PassiveTree.UI.ItemTooltip.Compare.Clear();
                        UITooltip.HideTooltip();
                        yield return SelfTest.W(0.3f);
                    }
                }
                finally
                {
                    // Runs even when a step above throws, so the patch and the flags never stay
                    // active.
                    PassiveTree.UI.ItemTooltip.Compare.ForceShift = false;
                    SelfTest.sgFreeze = false;
                    UITooltip.HideTooltip();
                    harmony.UnpatchSelf();
                    PassiveTree.Gear.Module.Compact = compact;
                }
                InventoryGui.instance?.Hide();
                yield return SelfTest.W(0.3f);

                // With the third-party tooltip UI installed, its ForItem composer must list
                // the mod's implicit row. Skipped when absent.
                var belt = SelfTest.Give(p, "PT_BeltPlains");
                // The check needs both a non-empty implicit list and the "tooltip.implicits"
                // capability.
                var implicits = Selnotix.Api.Tooltip.Implicits(belt);
                SelfTest.Expect(implicits.Count > 0 && Selnotix.Api.Pov.Has("tooltip.implicits"), "t1498 API implicit rows of a plains belt: " + string.Join(" | ",
                    implicits.Select((Selnotix.Api.AffixRow a) => a.Name).ToArray()), ref cs);
                // TypeByName gives null when the type is absent, which leads to the SKIP line.
                var tooltipsType = AccessTools.TypeByName("SeneaLUI.Inv.Tips");
                var forItem = (tooltipsType == null ? null : AccessTools.Method(tooltipsType, "ForItem"));
                if (forItem == null) SelfTest.Line("  t1498 TalmeVik UI: SKIP, not installed");
                else
                {
                    object composed = null;
                    try
                    {
                        ParameterInfo[] parameters = forItem.GetParameters();
                        object[] args = new object[parameters.Length];
                        // The belt goes first; every later parameter gets false if bool, otherwise
                        // a boxed int 0.
                        args[0] = belt;
                        for (var k = 1; k < parameters.Length; k++)
                        {
                            args[k] = parameters[k].ParameterType == typeof(bool) ? (object)false : 0;
                        }
                        // An exception here leaves composed null, so the label check below fails.
                        composed = forItem.Invoke(null, args);
                    }
                    catch (Exception e) { SelfTest.Line("  ! TalmeVik ForItem: " + (e.InnerException ?? e).Message); }
                    // Rows is read by reflection; a missing field or null result leaves rows null
                    // and labels empty.
                    var rows = (composed == null ? null : composed.GetType().GetField("Rows")?.GetValue(composed)) as System.Collections.IList;
                    var labels = new List<string>();
                    if (rows != null)
                    {
                        foreach (var row in rows)
                        {
                            // Rows whose Head field is true get a "# " prefix before their Label.
                            labels.Add((row.GetType().GetField("Head").GetValue(row) is bool b && b ? "# " : "") + row.GetType().GetField("Label").GetValue(row));
                        }
                    }
                    // Strips tags such as <b> from the first implicit name; with no implicits "?"
                    // is expected, which no label matches.
                    string expected = implicits.Count > 0 ? System.Text.RegularExpressions.Regex.Replace(implicits[0].Name, "<[^>]+>", "").Trim() : "?";
                    SelfTest.Expect(labels.Contains(expected), "t1498 TalmeVik tooltip rows: " + string.Join(" | ", labels.ToArray()), ref cs);
                }
                // Clears the player and the mod rows so later tests start empty.
                SelfTest.Clear(p); SelfTest.Rows(Array.Empty<Mod>());

                SelfTest.Line("  tips1022: " + (cs.bad == 0 ? "OK" : cs.bad + " problem(s)"));

                SelfTest.Line("  errors: " + SelfTest.ErrStop());
            }
    }
}
