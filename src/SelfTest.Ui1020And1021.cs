/*
 * Runs two in-game checks of the equipment screens as coroutines, each taking the local player and
 * yielding between steps so the UI can update. Each step opens error capture with ErrStart, gives
 * or equips gear, opens a window, holds the tooltip's LateUpdate with a Harmony prefix while it
 * measures or photographs, and restores the player afterwards. Every check goes through Check with
 * the shared counter bad passed by ref. Each step logs that count and the captured errors.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.Gear;
using PassiveTree.UI;

namespace PassiveTree {
    public static partial class SelfTest {
        /*
         * Opens the inventory with bronze armour worn, a leather helmet in the bag and a
         * crimson iron sword, checks the tooltips of the preview cells, the bag hover and
         * the crimson colours, then puts everything back.
         */
        static System.Collections.IEnumerator Ui1020Step(Player p) {
            // Error capture starts here and is read back by ErrStop in the final log line, so
            // errors raised anywhere in the step are reported with it.
            SelfTest.ErrStart();
            int bad = 0;
            // Clear and Rows run here and again at the end, so the step starts from and returns to
            // the same player state.
            SelfTest.Clear(p);
            SelfTest.Rows();
            yield return W(ArenaBumpsMax);

            ItemDrop.ItemData helm = GiveRaw(p, "HelmetBronze");
            ItemDrop.ItemData chest = GiveRaw(p, "ArmorBronzeChest");
            ItemDrop.ItemData legs = GiveRaw(p, "ArmorBronzeLegs");
            // The three bronze pieces are equipped so they fill the helmet, chest and legs cells
            // measured below, while the leather helmet stays in the bag for the hover check.
            p.EquipItem(helm);
            p.EquipItem(chest);
            p.EquipItem(legs);
            ItemDrop.ItemData spare = GiveRaw(p, "HelmetLeather");
            Influences.Add(GiveRaw(p, "SwordIron"), "crimson");
            InventoryGui.instance?.Show(null);
            float waited = 0f;
            // Polls every 0.2 until the inventory is visible with grid elements, giving up after
            // about 4 in total (20 polls) without failing, so a slow open reaches the sheet check
            // instead of hanging.
            while (waited < 4f && !(InventoryGui.IsVisible() && InventoryGui.instance.m_playerGrid.m_elements.Count > 0)) {
                yield return W(0.2f);
                waited += 0.2f;
            }
            yield return W(ArenaFlat);

            var sheet = Gear.Module.CurrentSheet;
            var grid = InventoryGui.instance.m_playerGrid;
            Check(sheet != null && sheet.PortraitArea != null, "equipment window with the preview is open", ref bad);
            if (sheet == null) {
                InventoryGui.instance?.Hide();
                yield return W(ArenaBumpsMax);
                SelfTest.Clear(p);
                SelfTest.Rows();
                Line("  ui1020: " + (bad == 0 ? "OK" : bad + " problem(s)"));
                Line("  errors: " + SelfTest.ErrStop());
                yield break;
            }

            /* The tooltip's own LateUpdate is held while the cells are measured. */
            var freeze = new Harmony("pov.selftest.ui1020");
            // The patch is installed before sgFreeze is set, and the finally block clears the flag
            // before unpatching, so the prefix never sees a stale flag.
            freeze.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip)));
            sgFreeze = true;
            try {
                (Slot, ItemDrop.ItemData)[] gear = {
                    (Slot.Helmet, helm), (Slot.Chest, chest), (Slot.Legs, legs),
                };
                for (int i = 0; i < gear.Length; i++) {
                    var (cell, item) = gear[i];
                    // Hiding first and letting a frame pass means each cell gets a freshly built
                    // tooltip rather than the previous cell's.
                    UITooltip.HideTooltip();
                    yield return null;
                    var tip = sheet.CellTooltip(cell);
                    var rect = sheet.CellRect(cell);
                    if (tip == null || rect == null) { Check(false, cell + ": no cell tooltip", ref bad); continue; }
                    // CreateItemTooltip is called through reflection because it is not public; it
                    // fills this cell's tooltip with the equipped item's text.
                    AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip").Invoke(grid, new object[] { item, tip });
                    tip.OnHoverStart(tip.gameObject);
                    UITooltip.m_tooltip.SetActive(true);
                    // The tooltip starts at the centre of the cell, directly over it and clamped
                    // on screen, so TooltipBeside.Place has to move it aside for the check to
                    // pass.
                    UITooltip.m_tooltip.transform.position =
                        TooltipBeside.Bounds(rect).center;
                    Utils.ClampUIToScreen(UITooltip.m_tooltip.transform.GetChild(0) as RectTransform);
                    ItemTooltip.RefreshCurrent();
                    yield return W(0.5f);

                    /* The tooltip must come to rest beside the cell, not over the preview. */
                    bool before = TooltipBeside.Covers(), moved = TooltipBeside.Place();
                    yield return W(0.2f);
                    bool after = TooltipBeside.Covers();
                    Check(!after, cell + ": tooltip on the cell covered the preview " +
                        before + ", moved " + moved + ", covers after " + after +
                        ", tooltip " + TooltipBeside.Bounds(UITooltip.m_tooltip.transform.GetChild(0) as RectTransform) +
                        ", preview " + TooltipBeside.Bounds(sheet.PortraitArea), ref bad);
                    yield return Shot("ui1020-tip-" + cell, 0.2f);
                }
            } finally {
                // The finally block runs when the loop finishes or the enumerator is disposed
                // early, so LateUpdate is never left patched.
                sgFreeze = false;
                UITooltip.HideTooltip();
                freeze.UnpatchSelf();
            }

            /* Bag hover: the cell's grid position must map to the item under the cell. */
            int width = p.GetInventory().GetWidth();
            // Grid elements are stored row by row, so an item at position (3,1) in a bag 8 wide is
            // element 1*8+3 = 11.
            var cellApi = grid.m_elements[spare.m_gridPos.y * width + spare.m_gridPos.x];
            var hovered = BackpackHoverFocus.ItemOf(grid, cellApi);
            Check(hovered == spare, "bag hover: cell " + spare.m_gridPos + " -> " +
                (hovered != null ? hovered.m_shared.m_name : "nothing") + " (expected " + spare.m_shared.m_name + ")", ref bad);
            // TestItem is set only for the screenshot and cleared afterwards so later hover
            // handling is not forced onto this item.
            BackpackHoverFocus.TestItem = spare;
            yield return W(ArenaFlat);
            yield return Shot("ui1020-bag-helmet", 0.2f);
            BackpackHoverFocus.TestItem = null;
            yield return W(0.8f);

            var c = Influences.Find("crimson");
            // Crimson counts as red when both its spark and halo colours have more red than blue.
            Check(c != null && c.Spark.r > c.Spark.b && c.Halo.r > c.Halo.b, "crimson sparks " + c?.Spark + ", halo " + c?.Halo + " (red)", ref bad);
            yield return Shot("ui1020-crimson", 0.2f);

            InventoryGui.instance.Hide();
            yield return W(ArenaBumpsMax);
            SelfTest.Clear(p);
            SelfTest.Rows();
            Line("  ui1020: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + SelfTest.ErrStop());
        }

        /* Checks the armour hover tooltip, the language of the tree node names and the
           draw speed row of the character window with a bow equipped. */
        static System.Collections.IEnumerator Ui1021Step(Player p) {
            SelfTest.ErrStart();
            int bad = 0;
            SelfTest.Clear(p);
            SelfTest.Rows();
            yield return W(ArenaBumpsMax);
            var inv = InventoryGui.instance;
            inv?.Show(null);
            float waited = 0f;
            while (waited < 4f && !(InventoryGui.IsVisible() && InventoryGui.instance.m_playerGrid.m_elements.Count > 0)) {
                yield return W(0.2f);
                waited += 0.2f;
            }
            yield return W(1f);

            /* The armour hover must use the item tooltip template and lay its summary out
               in rows with a value column. */
            inv = InventoryGui.instance;
            // The armour tooltip must share its prefab with the tooltip inside the grid element
            // prefab; the true argument also searches inactive children.
            var own = inv != null && inv.m_armor != null ? inv.m_armor.GetComponent<UITooltip>() : null;
            var real = inv?.m_playerGrid?.m_elementPrefab != null ? inv.m_playerGrid.m_elementPrefab.GetComponentInChildren<UITooltip>(true) : null;
            Check(own != null && real != null && own.m_tooltipPrefab == real.m_tooltipPrefab,
                "t1467 armour hover uses the item tooltip window: " + (own != null && real != null && own.m_tooltipPrefab == real.m_tooltipPrefab) +
                " (prefab " + (own?.m_tooltipPrefab != null ? own.m_tooltipPrefab.name : AgNone) + ", item tooltip " + (real?.m_tooltipPrefab != null ? real.m_tooltipPrefab.name : AgNone) + ")", ref bad);
            if (own != null) {
                // Needs a "<pos=" tag for the value column and at least six rows, meaning five or
                // more newlines.
                Check(own.m_text.Contains("<pos=") && own.m_text.Split('\n').Length >= 6,
                    "t1467 summary in rows with a value column: " + own.m_text.Replace("\n", " | "), ref bad);
                UITooltip.HideTooltip();
                yield return null;

                /* Show the armour tooltip beside the armour value with the tooltip's
                   LateUpdate held, and take a picture of it. */
                var harmony = new Harmony("pov.selftest.ui1021");
                harmony.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                    prefix: new HarmonyMethod(typeof(SelfTest), nameof(HoldCutTip)));
                try {
                    own.OnHoverStart(own.gameObject);
                    if (UITooltip.m_tooltip != null) {
                        UITooltip.m_tooltip.SetActive(true);
                        // Places the tooltip 120 right and 40 down from the armour value so the
                        // picture shows it beside the value.
                        UITooltip.m_tooltip.transform.position = inv.m_armor.transform.position + new Vector3(120f, -40f, 0f);
                    }
                    yield return Shot("ui1021-defence-tip", 0.5f);
                } finally {
                    harmony.UnpatchSelf();
                }
                UITooltip.HideTooltip();
            }
            inv?.Hide();
            yield return W(ArenaBumpsMax);

            /* Tree node names must not be written in Cyrillic; checked on an English game only. */
            string language = Localization.instance?.GetSelectedLanguage() ?? "?";
            // The language must be exactly "English"; any other language logs SKIP and adds no
            // problem.
            if (language != "English") Line("  t1053: SKIP, game language is " + language);
            else {
                // Collects the names flagged by WifeCritTier.Cyrillic; the message shows the count
                // and at most the first eight names.
                var cyrillic = Tree.Nodes.Values.Where(n => WifeCritTier.Cyrillic(n.Name)).Select(n => n.Name).ToList();
                Check(cyrillic.Count == 0, "t1053 tree node names written in Cyrillic on an English game: " +
                    cyrillic.Count + " of " + Tree.Nodes.Count + (cyrillic.Count > 0 ? " - " + string.Join(AgComma, cyrillic.Take(8)) : ""), ref bad);
            }

            /* Equip a fine bow, add a general and a bow-only draw speed row, and open the
               character window. */
            var bow = GiveRaw(p, "BowFineWood");
            // If the bow cannot be given, nothing is equipped and the expected value comes from
            // whatever weapon is current.
            if (bow != null) p.EquipItem(bow);
            // Two draw speed rows are set: a general one of 0.22 and one limited to bows, both
            // flat.
            SelfTest.Rows(new Mod(Stat.DrawSpeedPct, 0.22f, false) { Form = Form.Flat },
                new Mod(Stat.DrawSpeedPct, ArenaBumpsMax, false) { Form = Form.Flat, Overs = new[] { Subject.Bows } });
            yield return W(0.5f);
            // The expected bonus is the shot speed factor minus one, so a factor of 1.225 gives
            // 0.225 and the text "+22.5%" through the "0.#" format.
            var expected = ProjectileMods.ShotSpeed(p.GetCurrentWeapon(), Progress.Current.Stats) - 1f;

            /* The bow row must show the draw speed the shot really uses. */
            TreeWindow.Ensure();
            var tw = TreeWindow.Instance;
            tw.Open();
            yield return W(2f);
            var bonusLines = tw.BonusLinesForTest();
            yield return W(0.5f);
            // The general row is found by either wording; the bow row must contain "Draw speed of
            // bows" and end with the expected text.
            string line = bonusLines.FirstOrDefault(l => l.IndexOf("speed of a loosed", StringComparison.OrdinalIgnoreCase) >= 0 || l.IndexOf("salvo", StringComparison.OrdinalIgnoreCase) >= 0);
            string weapon = bonusLines.FirstOrDefault(l => l.IndexOf("Draw speed of bows", StringComparison.OrdinalIgnoreCase) >= 0);
            string expect = "+" + (expected * 100f).ToString("0.#") + "%";
            // Logs every row containing "raw" or "eload" in any case, which includes the draw
            // rows, so a failed match can be read from the log.
            foreach (var bt in bonusLines) if (bt.IndexOf("raw", StringComparison.OrdinalIgnoreCase) >= 0 || bt.IndexOf("eload", StringComparison.OrdinalIgnoreCase) >= 0) Line("    row: " + bt);
            Check(line != null && weapon != null && weapon.EndsWith(expect),
                "t1395 Character bonuses with a fine bow: general row [" + line + "], with the bow [" + weapon + "] (expected " + expect + ": what the draw really uses)", ref bad);
            yield return Shot("ui1021-draw-row", ArenaBumpsMax);
            tw.Close();
            yield return W(ArenaBumpsMax);
            SelfTest.Clear(p);
            SelfTest.Rows();
            Line("  ui1021: " + (bad != 0 ? bad + " problem(s)" : "OK"));
            Line("  errors: " + SelfTest.ErrStop());
        }
    }
}
