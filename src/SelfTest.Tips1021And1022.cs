/*
 * Runs two in-game tooltip checks as coroutines. Each one brackets its work with ErrStart/ErrStop
 * and records results in a Tally, whose bad count becomes the closing OK or problem line. The
 * first opens the settings window on the loot page and hovers ellipsis captions: a cut caption
 * must put its whole localized text in the tooltip, and a caption that fits must get none. The
 * second wears rings, then places a fifth ring's tooltip at three spots and measures its
 * comparison panels. After that it reads a belt's base rows through the API and, by reflection,
 * through the third-party inventory interface. Both checks patch UITooltip.LateUpdate for a while
 * and undo the patch in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Selnotix.Api;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator Tips1021Step(Player p)
        {
            ErrStart();
            var t = new Tally();
            TreeWindow.Ensure();
            // The tree window must be open first, because the settings window is toggled with the
            // tree window's Root.
            if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
            yield return W(0.8f);
            if (SettingsWindow.Instance == null || !SettingsWindow.Instance.gameObject.activeInHierarchy)
                SettingsWindow.Toggle(TreeWindow.Instance.Root);
            yield return W(0.6f);

            var win = SettingsWindow.Instance;
            // hasPage is false when there is no window, so the later lookups work on null.
            var hasPage = win != null && win.OpenPage("loot");
            yield return W(1.5f);
            // Passing true includes inactive children, so the watcher is found even while its
            // object is hidden.
            var watcher = win != null ? win.GetComponentInChildren<TruncatedTip>(true) : null;
            Jac(hasPage && watcher != null, $"settings page «Loot and drops» opened {hasPage}, the window has the cut-caption watcher {watcher != null}", ref t);
            if (watcher != null)
            {
                // a caption whose text does not fit gets the ellipsis from Unity,
                // and then the window writes the missing part in the tooltip
                var all = watcher.GetComponentsInChildren<TMP_Text>(false)
                    .Where(x => x.overflowMode == TextOverflowModes.Ellipsis && x.isActiveAndEnabled && !string.IsNullOrEmpty(x.text)).ToList();
                // cut and full are the first shortened caption and the first caption that fits;
                // either may be null, and each case is handled below.
                var cut = all.FirstOrDefault(TruncatedTip.Cut);
                var full = all.FirstOrDefault(x => !TruncatedTip.Cut(x));
                Line($"  ellipsis captions on the page {all.Count}, cut {all.Count(TruncatedTip.Cut)}");
                if (cut == null) Jac(false, "no cut caption on the loot page to hover", ref t);
                else
                {
                    // Hides any earlier tooltip and waits one frame, so the hover starts from
                    // nothing.
                    UITooltip.HideTooltip();
                    yield return null;
                    var hb = new Harmony("pov.selftest.tips1021");
                    // The Harmony id is used only here, so UnpatchSelf in the finally block
                    // removes just this prefix, even when the coroutine is stopped early.
                    hb.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), prefix: new HarmonyMethod(typeof(SelfTest), "HoldCutTip"));
                    var body = "";
                    try
                    {
                        var started = TruncatedTip.Show(cut);
                        if (UITooltip.m_tooltip != null)
                        {
                            // Forces the tooltip object active and places it 30 units below the
                            // caption, so the screenshot shows it next to the caption.
                            UITooltip.m_tooltip.SetActive(true);
                            UITooltip.m_tooltip.transform.position = cut.rectTransform.position + new Vector3(0f, -30f, 0f);
                            var tx = Utils.FindChild(UITooltip.m_tooltip.transform, "Text");
                            // body stays empty when there is no tooltip object or no child named
                            // Text, and then the comparison fails.
                            body = tx != null ? tx.GetComponent<TMP_Text>().text : "";
                        }
                        yield return Shot("tips1021-cut-caption", 0.5f);
                        // TMP keeps the full string in text and only draws the ellipsis, so the
                        // tooltip must equal the localized text, not the visible part.
                        Jac(started && body == Localization.instance.Localize(cut.text), $"cut caption «{Trim(cut.text)}»: tooltip started {started}, it shows the whole text {body == Localization.instance.Localize(cut.text)} ({body.Length} chars)", ref t);
                    }
                    finally
                    {
                        hb.UnpatchSelf();
                    }
                    UITooltip.HideTooltip();
                    yield return null;
                }
                if (full == null) Line("  (no caption that fits on this page to compare)");
                else
                {
                    var fb = TruncatedTip.Show(full);
                    // Passes only if Show reports no tooltip and m_tooltip is null, which is why
                    // the hide and the one-frame wait come right before.
                    Jac(!fb && UITooltip.m_tooltip == null, $"caption that fits «{Trim(full.text)}»: no tooltip {!fb && UITooltip.m_tooltip == null}", ref t);
                }
            }
            SettingsWindow.Hide();
            Line("  tips1021: " + (t.bad == 0 ? "OK" : t.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
        private static IEnumerator Tips1022Step(Player p)
        {
            ErrStart();
            var t = new Tally();
            Clear(p);

            // t1497 gear: four rings worn and a fifth one in the bag
            Rows(new Mod(Stat.EquipmentSlots, 2f, false) { Form = Form.Flat, Overs = new[] { Subject.Ring } });
            yield return W(ArenaBumpsMax);
            string[] rings = { "PT_Ring_Fire", "PT_Ring_Frost", "PT_Ring_Physical", "PT_Ring_Poison" };
            for (var i = 0; i < rings.Length; i++)
            {
                // A ring that cannot be given is skipped, so fewer than four may be worn; the
                // panel check compares against worn.Count, not against four.
                var r = GiveRaw(p, rings[i]);
                if (r != null) p.EquipItem(r, true);
                yield return W(0.2f);
            }
            var mine = GiveRaw(p, "PT_Ring_Lightning");
            yield return W(1.5f);
            // worn holds the equipped items the new ring is compared with, and each placement must
            // show exactly that many panels.
            var worn = ItemTooltip.Compare.Worn(p, mine);
            Line($"  worn rings to compare: {worn.Count}");
            var compact = Gear.Module.Compact;
            // Compact is saved and turned off for the layout checks, then restored in the finally
            // block.
            Gear.Module.Compact = false;
            InventoryGui.instance?.Show(null, 1);
            // Polls every 0.2 s for up to 4 s (20 waits) until the inventory is visible with grid
            // elements, then goes on even if it never is.
            for (var g = 0f; g < 4f && (!InventoryGui.IsVisible() || InventoryGui.instance.m_playerGrid == null || InventoryGui.instance.m_playerGrid.m_elements.Count <= 0); g += 0.2f)
                yield return W(0.2f);
            yield return W(1f);
            var grid = InventoryGui.instance.m_playerGrid;
            var hb = new Harmony("pov.selftest.tips1022");
            // If patching fails, sgFreeze stays false and the run goes on; UnpatchSelf in the
            // finally block is still called.
            try { hb.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), prefix: new HarmonyMethod(typeof(SelfTest), "SgFreezeTip")); sgFreeze = true; }
            catch (Exception e) { Line("  ! patch: " + e.Message); }

            try
            {
                ItemTooltip.Compare.ForceShift = true;
                // the near edge on the left, in the middle, on the right: the list
                // has to stay clear of the tooltip everywhere
                foreach (var place in new[] { ("right-edge", 1f), ("middle", 0.5f), ("left-edge", 0f) })
                {
                    // Tries SgShow up to three times until a tooltip object is active.
                    for (var n = 0; n < 3 && (UITooltip.m_tooltip == null || !UITooltip.m_tooltip.activeInHierarchy); n++)
                        yield return SgShow(grid, mine);
                    var ui = UITooltip.m_current;
                    var go = UITooltip.m_tooltip;
                    if (ui == null || go == null) { Jac(false, $"t1497 {place.Item1}: no tooltip", ref t); continue; }
                    var panel = go.transform.GetChild(0) as RectTransform;
                    var mine0 = TooltipBeside.ScreenRect(panel);
                    // For a 1920-wide screen and a 400-wide tooltip, the anchors are 1716 (right
                    // side 1916), 960, and 204 (left side 4), which leaves 4 px at the near edge.
                    var anchor = place.Item2 >= 1f ? Screen.width - mine0.width / 2f - 4f : place.Item2 <= 0f ? mine0.width / 2f + 4f : Screen.width / 2f;
                    // The move is the difference between the target centre and the current centre;
                    // the target height is 62% of the screen height.
                    TooltipBeside.MoveOnScreen(go.transform, panel, new Vector2(anchor - mine0.center.x, Screen.height * 0.62f - mine0.center.y));
                    // Tick runs after the move so the panels lay out against the new position, and
                    // the tooltip rect is read again after the wait.
                    ItemTooltip.Compare.Tick(ui);
                    yield return W(0.4f);
                    mine0 = TooltipBeside.ScreenRect(panel);
                    var cmp = Comp(panel);
                    var off = 0;
                    var over = 0;
                    var onTip = 0;
                    var beside2 = 0;
                    var below = 0;
                    var above = 0;
                    var wins = new List<Rect>();
                    foreach (var w in cmp)
                    {
                        // A panel's rect is its first RectTransform child when there is one,
                        // otherwise the panel itself.
                        var wr = TooltipBeside.ScreenRect(FirstOf<RectTransform>(Kids(w)) ?? (RectTransform)(Transform)w);
                        var edge = w.Cast<Transform>().FirstOrDefault(c => c.name == "Edge") as RectTransform;
                        // An Edge child only extends the bottom, so the edge counts in the
                        // off-screen and overlap tests, but not in the below/above/beside sort.
                        var full = edge != null ? Rect.MinMaxRect(wr.xMin, Mathf.Min(wr.yMin, TooltipBeside.ScreenRect(edge).yMin), wr.xMax, wr.yMax) : wr;
                        // Allows 1 px of rounding at every screen edge.
                        if (full.xMin < -1f || full.yMin < -1f || full.xMax > Screen.width + 1f || full.yMax > Screen.height + 1f) off++;
                        if (full.Overlaps(mine0)) onTip++;
                        // Each panel is tested only against earlier ones, so every pair counts
                        // once; three panels that all overlap give 3.
                        foreach (var o in wins) if (o.Overlaps(full)) over++;
                        wins.Add(full);
                        // The below, above and beside counts go only into the report and never
                        // decide ok.
                        if (wr.yMax <= mine0.yMin + 1f) below++;
                        else if (wr.yMin >= mine0.yMax - 1f) above++;
                        else beside2++;
                    }
                    // Requires one panel per worn ring and at least one panel, no overlaps, and
                    // both the panels and the tooltip on screen within 1 px.
                    var ok = cmp.Count == worn.Count && cmp.Count > 0 && off == 0 && onTip == 0 && over == 0
                        && mine0.xMin >= -1f && mine0.yMin >= -1f && mine0.xMax <= Screen.width + 1f && mine0.yMax <= Screen.height + 1f;
                    Jac(ok, $"t1497 {place.Item1}: tooltip {mine0.xMin:0}-{mine0.xMax:0} x {mine0.yMin:0}-{mine0.yMax:0} of {Screen.width}x{Screen.height} (on screen {mine0.xMin >= -1f && mine0.yMin >= -1f && mine0.xMax <= Screen.width + 1f && mine0.yMax <= Screen.height + 1f}), {cmp.Count} comparison window(s): beside {beside2}, below {below}, above {above}; off screen {off}, over the tooltip {onTip}, over each other {over}", ref t);
                    yield return Shot("tips1022-" + place.Item1, ArenaBumpsMax);
                    // Clears the panels and the tooltip so the next placement starts from nothing.
                    ItemTooltip.Compare.Clear();
                    UITooltip.HideTooltip();
                    yield return W(ArenaBumpsMax);
                }
            }
            finally
            {
                ItemTooltip.Compare.ForceShift = false;
                sgFreeze = false;
                UITooltip.HideTooltip();
                hb.UnpatchSelf();
                Gear.Module.Compact = compact;
            }
            InventoryGui.instance?.Hide();
            yield return W(ArenaBumpsMax);

            // t1498 implicits in the API and in TalmeVik UI
            var probe = Give(p, "PT_BeltPlains");
            var rows = Selnotix.Api.Tooltip.Implicits(probe);
            // Needs at least one implicit row and the API to report the "tooltip.implicits"
            // feature.
            Jac(rows.Count > 0 && Selnotix.Api.Pov.Has("tooltip.implicits"), "t1498 API implicit rows of a plains belt: " + string.Join(" | ", rows.Select(r => r.Name).ToArray()), ref t);
            // Looked up by name, so the check runs without a hard reference and is skipped when
            // the type or ForItem is absent.
            var sui = AccessTools.TypeByName("SeneaLUI.Inv.Tips");
            var fi = sui != null ? AccessTools.Method(sui, "ForItem") : null;
            if (fi == null) Line("  t1498 TalmeVik UI: SKIP, not installed");
            else
            {
                object tip = null;
                try
                {
                    var pps = fi.GetParameters();
                    var args = new object[pps.Length];
                    args[0] = probe;
                    // The item goes first; every other parameter gets false if it is bool,
                    // otherwise a boxed 0.
                    for (var i = 1; i < pps.Length; i++) args[i] = pps[i].ParameterType == typeof(bool) ? (object)false : 0;
                    tip = fi.Invoke(null, args);
                }
                catch (Exception e) { Line("  ! TalmeVik ForItem: " + (e.InnerException?.Message ?? e.Message)); }
                // rws is null when there is no tip, no Rows field, or the field is not an IList,
                // and then have stays empty and the check fails.
                var rws = (tip?.GetType().GetField("Rows")?.GetValue(tip)) as System.Collections.IList;
                var have = new List<string>();
                // Head rows get a "# " prefix, so only non-heading labels can equal want exactly.
                if (rws != null) foreach (var r in rws) have.Add((r.GetType().GetField("Head").GetValue(r) is true ? "# " : "") + r.GetType().GetField("Label").GetValue(r));
                // Strips tags, so "<b>Armor</b>" becomes "Armor"; with no API rows, want is "?".
                var want = rows.Count > 0 ? System.Text.RegularExpressions.Regex.Replace(rows[0].Name, "<[^>]+>", "").Trim() : "?";
                Jac(have.Contains(want), "t1498 TalmeVik tooltip rows: " + string.Join(" | ", have.ToArray()), ref t);
            }

            Clear(p);
            // Called with no rows after the second Clear.
            Rows();
            Line("  tips1022: " + (t.bad == 0 ? "OK" : t.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>Counts and prints one check of a tooltip step in its tally.</summary>
        private static void Jac(bool ok, string what, ref Tally t) => t.Check(ok, what);

        /// <summary>The comparison windows shown beside a tooltip panel.</summary>
        private static List<Transform> Comp(Transform panel) =>
            panel == null ? new List<Transform>() : panel.Cast<Transform>().Where(c => c.name == "PT_Compare").ToList();

        private static IEnumerable<Transform> Kids(Transform t) => t.Cast<Transform>();

        private static T FirstOf<T>(IEnumerable<Transform> all) where T : Transform => all.OfType<T>().FirstOrDefault();
    }
}
