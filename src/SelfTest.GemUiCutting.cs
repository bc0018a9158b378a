/*
 * Drives the gem cutter through the real bag as a coroutine, and every step yields W between its
 * actions and the checks of what followed. The window is opened and closed only by invoking
 * InventoryGui's right-click handler through reflection on a blank given to the player. The
 * window's Test members are then read to check placement, tooltips, filtering and selection. The
 * field cutTipText carries the cut tooltip's text from the window phase to the check on the
 * finished gem. Temporary Harmony patches are confined to their own try/finally, and the outer
 * finally always closes the window, restores the setting and strips gems from the bag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Gems;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        #region cutting from the bag
        // The gem cutter working where it stands: right-clicked in the bag with the
        // equipment window off, it opens over the rest of the screen, a pad can act from
        // it, each cut gem shows the bag's own tooltip with Fire Burst on a tier-3 blank
        // landing at level 3, and the window closes when the bag does. Afterwards the
        // equipment switch is put back as it was and the test gems leave the bag.
        static IEnumerator GemUiCutting(Player p, InventoryGui gui)
        {
            // The page without its sidearm: the cutter's bench is not a piece of gear.
            var was = Module.Enabled != null && Module.Enabled.Value;
            // The old value goes into was before this write, so the outer finally can put it back;
            // W is yielded only when a change was made.
            if (Module.Enabled != null)
            {
                Module.Enabled.Value = false;
                yield return W(0.6f);
            }

            // AccessTools finds the method whether or not it is public, so RightClick reaches the
            // same handler a mouse right-click on a bag cell would.
            var rightClick = AccessTools.Method(typeof(InventoryGui), "OnRightClickItem");
            void RightClick(ItemDrop.ItemData item) => rightClick.Invoke(gui, new object[] { item });
            // Cleared first so a text left over from an earlier run can never satisfy the
            // comparison with the cut gem further down.
            cutTipText = null;
            ItemDrop.ItemData blank = null;
            try
            {
                // The right-click handler belongs to the bag view, so the bag is shown first if it
                // is hidden.
                if (!InventoryGui.IsVisible()) { gui.Show(null, 1); yield return W(0.8f); }

                blank = Give(p, "PT_GemUncutEffect");
                // A yield break inside the try still runs the outer finally, so the setting is
                // restored even when no blank could be given.
                if (blank == null) { Ac(false, "no uncut gem to cut"); yield break; }
                // Quality 3 makes this a tier-3 blank, which the later checks turn into
                // LevelOfTier(gem, 3) as the expected rank.
                blank.m_quality = 3;
                RightClick(blank);
                yield return W(0.5f);

                // TestPlace returns the window's centre and the screen's centre, and the check
                // allows less than 2 units between them.
                var (win, screen) = GemCutWindow.TestPlace();
                Ac(GemCutWindow.IsOpen && GemCutWindow.OpenFor == "PT_GemUncutEffect" && !Module.On,
                    $"right-click on the blank with the equipment window off: window open {GemCutWindow.IsOpen} for " +
                    $"{GemCutWindow.OpenFor} (equipment on {Module.On})");
                Ac(GemCutWindow.TestOwnCanvas && (win - screen).magnitude < 2f,
                    $"own canvas {GemCutWindow.TestOwnCanvas}, centre {win} vs screen {screen}");

                // Each gem lists its cut, and Fire Burst among them.
                Ac(GemCutWindow.TestEntries > 0 && GemCutWindow.TestCutButton("effect-fire") != null,
                    $"cuts listed: {GemCutWindow.TestEntries}, Fire Burst among them {GemCutWindow.TestCutButton("effect-fire") != null}");

                // A cut gem's tooltip shows what it is: the bag cell's own view of the gem it
                // would be, with the bag cell's prefab and a synthetic item behind it, not
                // the blank's tooltip.
                {
                    var cell = ItemTooltip.CellPrefab();
                    var gem = GemCatalog.Find("effect-fire");
                    // The synthetic gem gets a fresh Iid and Rev 3, so the comparison rests on
                    // tooltip text, topic and DescProbe output, never on item identity.
                    var asItem = GemItems.ItemOf(new GemInstance { Def = gem, Iid = GemInstance.NewIid(),
                        Rank = GemItems.LevelOfTier(gem, 3), Rev = 3 });
                    var tip = GemCutWindow.TestCutTip(gem.Id);
                    var bound = tip != null ? ItemTooltip.BoundItem(tip) : null;
                    // The text is kept in the field so the gem that is really cut can be compared
                    // with it after the window has closed.
                    cutTipText = tip != null ? tip.m_text : null;
                    Ac(tip != null && cell != null && tip.m_tooltipPrefab == cell &&
                        bound != null && GemItems.DefOf(bound) == gem &&
                        GemItems.RankOf(bound) == GemItems.LevelOfTier(gem, 3) &&
                        asItem != null && tip.m_text == asItem.GetTooltip(-1) && tip.m_topic == asItem.m_shared.m_name &&
                        ItemTooltip.DescProbe(bound) == ItemTooltip.DescProbe(asItem),
                        $"cut gem tooltip = the bag cell's: prefab {tip != null && tip.m_tooltipPrefab == cell}, " +
                        $"bound {(bound != null ? GemItems.DefOf(bound)?.Id + " r" + GemItems.RankOf(bound) : "none")}, " +
                        $"text same {tip != null && asItem != null && tip.m_text == asItem.GetTooltip(-1)}, " +
                        $"layout same {bound != null && asItem != null && ItemTooltip.DescProbe(bound) == ItemTooltip.DescProbe(asItem)}");
                    // And the header shows the same thing: the blank's own tooltip, the
                    // bag cell's view of this blank.
                    var head = GemCutWindow.TestBlankTip;
                    // The header must be bound to the very blank in the bag, compared by
                    // reference, not to a copy of it.
                    var boundHead = head != null ? ItemTooltip.BoundItem(head) : null;
                    Ac(head != null && head.m_tooltipPrefab == cell &&
                        boundHead == blank && head.m_text == blank.GetTooltip(-1),
                        $"uncut gem tooltip in the header = the bag cell's: prefab {head != null && head.m_tooltipPrefab == cell}, " +
                        $"bound the blank {ReferenceEquals(boundHead, blank)}, " +
                        $"text same {head != null && head.m_text == blank.GetTooltip(-1)}");
                }

                // Categories, then search: the name in capitals, a tag's word, and a query nothing matches.
                var all = GemCatalog.All.Where(g => !g.Hidden && GemItems.Opens("PT_GemUncutEffect", g)).ToList();
                // The All category is picked first so the counts and the shown list cover the full
                // set. Each category other than All must be non-empty, All must equal the filtered
                // catalogue, and no Support or Trigger category may appear for an effect blank.
                GemCutWindow.TestPick(GemCutWindow.Cat.All); yield return W(0.1f);
                {
                    var cats = GemCutWindow.TestCategories;
                    Ac(cats.Count > 1 && cats.All(c => c.Key == GemCutWindow.Cat.All || c.Count > 0) &&
                        cats.Any(c => c.Key == GemCutWindow.Cat.All && c.Count == all.Count) &&
                        !cats.Any(c => c.Key == GemCutWindow.Cat.Support || c.Key == GemCutWindow.Cat.Trigger) &&
                        GemCutWindow.TestShown.Count == all.Count,
                        $"categories of the effect blank: {string.Join(", ", cats.Select(c => c.Label + " " + c.Count).ToArray())}; " +
                        $"shown {GemCutWindow.TestShown.Count} of {all.Count}");
                    var spellCat = cats.FirstOrDefault(c => c.Key == GemCutWindow.Cat.Spell);
                    // Every shown gem must be a spell, and the number shown must match the count
                    // the Spell category announced.
                    GemCutWindow.TestPick(GemCutWindow.Cat.Spell); yield return W(0.1f);
                    var byCat = GemCutWindow.TestShown;
                    Ac(byCat.Count == spellCat.Count && byCat.Count > 0 && byCat.All(g => g.IsSpell) &&
                        GemCutWindow.TestEntries >= byCat.Count,
                        $"the Spell category shows spells alone: {byCat.Count} ({spellCat.Count} counted)");
                }
                // The filter goes back to All before searching, or the search results would be
                // limited to spells.
                GemCutWindow.TestPick(GemCutWindow.Cat.All);

                var fire = GemCatalog.Find("effect-fire");
                // The name is upper-cased to show that matching ignores case, and fewer than all
                // being shown proves the search filters at all.
                GemCutWindow.TestType(GemCatalog.Name(fire).ToUpperInvariant()); yield return W(0.1f);
                var byName = GemCutWindow.TestShown;
                Ac(byName.Contains(fire) && byName.Count < all.Count,
                    $"search by the name in capitals «{GemCatalog.Name(fire).ToUpperInvariant()}»: {byName.Count} shown, Fire Burst {byName.Contains(fire)}");

                GemCutWindow.TestType(GemCatalog.TagWord(Tag.Fire).ToLowerInvariant()); yield return W(0.1f);
                var byTag = GemCutWindow.TestShown;
                // The All category's count must equal the number shown, which means category
                // counts follow the search text.
                var allCount = GemCutWindow.TestCategories.First(c => c.Key == GemCutWindow.Cat.All).Count;
                Ac(byTag.Contains(fire) && byTag.Count < all.Count && allCount == byTag.Count,
                    $"search by a tag word «{GemCatalog.TagWord(Tag.Fire)}»: {byTag.Count} shown, All counts {allCount}");

                GemCutWindow.TestType("zzqx-no-gem"); yield return W(0.1f);
                // An unmatched query must leave every category at zero and raise the window's
                // empty-list line.
                Ac(GemCutWindow.TestShown.Count == 0 && GemCutWindow.TestNothingShown && GemCutWindow.TestCategories.All(c => c.Count == 0),
                    $"a query nothing matches: shown {GemCutWindow.TestShown.Count}, «no gems» line {GemCutWindow.TestNothingShown}");
                // Clearing the query must bring back the whole list with the category still at
                // All.
                GemCutWindow.TestType(""); yield return W(0.1f);
                Ac(GemCutWindow.TestShown.Count == all.Count && GemCutWindow.TestCat == GemCutWindow.Cat.All,
                    $"an empty query shows every cut again: {GemCutWindow.TestShown.Count} of {all.Count}");

                #region the controller
                // A pad selects a known gem's cut: the same tooltip the bag cell shows,
                // while the pad is in charge and the mouse is not.
                var padTip = new Harmony("pov.selftest.gemcutpad");
                // padOn is set before the patches go in, and the finally below clears it again.
                padOn = true;
                try
                {
                    // All four patches share one try, so if one throws, the ones after it are
                    // skipped and only the message is written; the checks still run.
                    padTip.Patch(AccessTools.Method(typeof(ZInput), "IsExclusiveGamepadActive"),
                        null, new HarmonyMethod(typeof(SelfTest), nameof(PadYes)));
                    padTip.Patch(AccessTools.Method(typeof(ZInput), "IsMouseActive"),
                        null, new HarmonyMethod(typeof(SelfTest), nameof(PadNoMouse)));
                    padTip.Patch(AccessTools.Method(typeof(ZInput), "IsGamepadActive"),
                        null, new HarmonyMethod(typeof(SelfTest), nameof(PadYes)));
                    padTip.Patch(AccessTools.Method(typeof(ZInput), "Internal_IsMouseActive"),
                        null, new HarmonyMethod(typeof(SelfTest), nameof(PadNoMouse)));
                }
                catch (Exception e) { Line("  ! patch: " + e.Message); }
                // A finally in an iterator also runs when the coroutine is disposed while
                // suspended in this block, so the patches never outlive the test.
                try
                {
                    GemCutWindow.TestSelect(1); yield return W(0.6f);
                    Ac(GemCutWindow.TestSelected == 1, $"controller selection moves: {GemCutWindow.TestSelected} (1 expected)");
                    var tip = GemCutWindow.TestSelectedTip;
                    // The tooltip state is captured now, 0.6 s after the first selection, but it
                    // is checked only after the second selection, in the final check of this
                    // block.
                    var standing = tip != null && UITooltip.m_current == tip && UITooltip.m_tooltip != null
                        && UITooltip.m_tooltip.activeSelf;
                    // This line is diagnostic output only and decides nothing.
                    Line($"  pad mode: exclusive {ZInput.IsExclusiveGamepadActive()}, mouse {ZInput.IsMouseActive()}, " +
                        $"focus {tip != null && tip.m_gamepadFocusObject != null && tip.m_gamepadFocusObject.activeSelf}, " +
                        $"current {(UITooltip.m_current != null ? UITooltip.m_current.name : "none")}");
                    GemCutWindow.TestSelect(2); yield return W(0.6f);
                    var moved = GemCutWindow.TestSelectedTip;
                    Ac(moved != null && moved != tip && UITooltip.m_current == moved
                        && UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeSelf,
                        $"the next selection moves the tooltip: shown {moved != null && UITooltip.m_current == moved}, " +
                        $"bound {(moved != null ? GemItems.DefOf(ItemTooltip.BoundItem(moved))?.Id : "none")}");
                    Ac(standing && tip.m_tooltipPrefab == ItemTooltip.CellPrefab() && ItemTooltip.BoundItem(tip) != null,
                        $"controller selection shows its gem's bag tooltip (after 0.6 s): shown {standing}, " +
                        $"bound {(tip != null ? GemItems.DefOf(ItemTooltip.BoundItem(tip))?.Id : "none")}");
                }
                finally
                {
                    padOn = false;
                    padTip.UnpatchSelf();
                    // The tooltip is hidden so the pad-driven tooltip does not stay on screen
                    // after the patches are gone.
                    UITooltip.HideTooltip();
                }
                #endregion

                // Right-clicking the same blank while the window is open must toggle the window
                // shut.
                RightClick(blank);
                yield return W(ArenaBumpsMax);
                Ac(!GemCutWindow.IsOpen, $"the same right-click again closes it: open {GemCutWindow.IsOpen}");

                // The window is reopened for the real cut, because the toggle check left it
                // closed.
                RightClick(blank);
                yield return W(0.4f);

                var pick = GemCatalog.Find("effect-fire");
                var btn = GemCutWindow.TestCutButton(pick.Id);
                // The counter is taken before the cut, and exactly one more cut is expected
                // afterwards.
                var before = GemCut.Cuts;
                if (btn != null) GemCutWindow.TestChooseAndCut(pick.Id);
                else Ac(false, "no Fire Burst button");
                yield return W(0.5f);

                // The first bag item whose definition is Fire Burst is taken as the cut gem.
                var got = ((Humanoid)p).GetInventory().GetAllItems()
                    .FirstOrDefault(i => GemItems.DefOf(i) == pick);
                Ac(got != null && cutTipText != null && got.GetTooltip(-1) == cutTipText,
                    $"the cut gem in the bag has the text its window tooltip showed: " +
                    $"{got != null && cutTipText != null && got.GetTooltip(-1) == cutTipText}");
                // A cut from a tier-3 blank must land at LevelOfTier(pick, 3), close the window
                // and consume the blank, so the blank must be gone from the bag.
                Ac(GemCut.Cuts == before + 1 && got != null && GemItems.RankOf(got) == GemItems.LevelOfTier(pick, 3)
                    && !GemCutWindow.IsOpen && !((Humanoid)p).GetInventory().ContainsItem(blank),
                    $"cut by its button: Fire Burst in the bag at level {(got != null ? GemItems.RankOf(got) : 0)} " +
                    $"({GemItems.LevelOfTier(pick, 3)} expected from a tier-3 blank), window closed {!GemCutWindow.IsOpen}, blank spent {!((Humanoid)p).GetInventory().ContainsItem(blank)}");

                // The first blank has been used up, so a second one is given. If none arrives,
                // openBefore stays false and the closing check fails.
                var blank2 = Give(p, "PT_GemUncutEffect");
                if (blank2 != null)
                {
                    RightClick(blank2);
                    yield return W(0.4f);
                }
                var openBefore = GemCutWindow.IsOpen;
                // Hiding the bag must take the cutter window with it without a separate call.
                gui.Hide();
                yield return W(0.4f);
                Ac(openBefore && !GemCutWindow.IsOpen,
                    $"closing the bag closes the window: open before {openBefore}, after {GemCutWindow.IsOpen}");
            }
            finally
            {
                // Close is called unconditionally, so the window is shut whichever step ended the
                // test.
                GemCutWindow.Close();
                if (Module.Enabled != null) Module.Enabled.Value = was;
                // ToList copies the matches first, because removing items while enumerating the
                // inventory's own list would break the loop. Every item GemItems.Any accepts is
                // removed, not only the blanks given here.
                foreach (var item in ((Humanoid)p).GetInventory().GetAllItems().Where(i => GemItems.Any(i)).ToList())
                    ((Humanoid)p).GetInventory().RemoveItem(item);
            }
            // Runs after the cleanup, so the restored setting and emptied bag have a W before
            // whatever runs next.
            yield return W(0.4f);
        }
        #endregion
    }
}
