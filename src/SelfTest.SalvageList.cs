/*
 * Runs a coroutine self-test of the workbench salvage list. It spawns a workbench in front of the
 * player and gives three clubs: one is equipped, one goes to grid cell (5,0) and one goes to cell
 * (3,2). It then opens the inventory GUI with salvaging switched on and reads the listed rows. It
 * checks the rows, the in-use rule and the first row's tooltip. The bench, clubs, GUI and salvage
 * mode are then torn down again. Each failed check adds one to a local count, which is reported in
 * the last summary line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// The workbench's salvage list offers only the club in the bag: the worn club
        /// and the one on the hotbar are in use. Hovering the offered row shows its tooltip.
        private static IEnumerator SalvageList(Player p)
        {
            // ErrStart is paired with an ErrStop in every exit path, including both early returns,
            // so the error count always covers exactly this test.
            ErrStart();
            int bad = 0;
            InventoryGui gui = InventoryGui.instance;
            Inventory inv = p.GetInventory();
            GameObject prefab = ZNetScene.instance.GetPrefab("piece_workbench");
            // Without the GUI or the prefab there is nothing to test, so one FAIL line is printed
            // and the coroutine ends before anything is spawned.
            if (gui == null || prefab == null)
            {
                Line("  t1247: no InventoryGui or workbench  ! FAIL");
                Line("  errors: " + ErrStop());
                yield break;
            }

            // These locals are declared before the local functions so that the closures capture
            // them; they are filled in only after the bench exists and the clubs are given.
            CraftingStation station = null;
            ItemDrop.ItemData worn = null;
            ItemDrop.ItemData hot = null;
            ItemDrop.ItemData loose = null;

            // Re-applied before opening the GUI and before refreshing the panel, so each of those
            // steps runs with the spawned bench set as the player's crafting station.
            void AtStation()
            {
                p.SetCraftingStation(station);
            }

            // Moves the whole stack to cell (x, y) within the same inventory.
            void MoveTo(ItemDrop.ItemData item, int x, int y)
            {
                inv.MoveItemToThis(inv, item, item.m_stack, x, y);
            }

            // Labels a listed row by which of the three clubs it holds, falling back to the item's
            // shared name for anything else, and appends "+tip" when the row's flag is set; the
            // bag club with a tooltip prints as "bag+tip".
            string Describe((ItemDrop.ItemData, bool) row)
            {
                string where = row.Item1 == worn ? "worn"
                    : row.Item1 == hot ? "hotbar"
                    : row.Item1 == loose ? "bag"
                    : row.Item1.m_shared.m_name;
                return where + (row.Item2 ? "+tip" : "");
            }

            // The bench is placed two units ahead of the player, and the wait gives it time to
            // come up before its CraftingStation is looked up.
            GameObject bench = UnityEngine.Object.Instantiate(prefab, p.transform.position + Fw(p) * 2f, Quaternion.identity);
            yield return W(0.8f);

            station = bench.GetComponentInChildren<CraftingStation>();
            AtStation();
            worn = GiveRaw(p, "Club");
            hot = GiveRaw(p, "Club");
            loose = GiveRaw(p, "Club");
            // If any club could not be given, the bench is destroyed and the test ends early,
            // because the checks below compare rows against all three items.
            if (worn == null || hot == null || loose == null)
            {
                Line("  t1247: could not give clubs  ! FAIL");
                UnityEngine.Object.Destroy(bench);
                Line("  errors: " + ErrStop());
                yield break;
            }
            yield return Wield(p, worn, 4f);

            MoveTo(hot, 5, 0);
            MoveTo(loose, 3, 2);
            Line(string.Format("  t1247 clubs: worn {0} @{1}, hotbar @{2}, bag @{3}",
                p.IsItemEquiped(worn), worn.m_gridPos, hot.m_gridPos, loose.m_gridPos));
            AtStation();
            gui.Show(null, 1);
            yield return W(0.4f);

            AtStation();
            // Salvage mode is switched on before the panel is rebuilt so that the rebuild lists
            // salvage rows; it is switched off again during cleanup.
            CraftSalvage.TestSalvaging(true);
            gui.UpdateCraftingPanel(false);
            yield return W(0.3f);

            // Each row pairs an item with whether it has a tooltip. onlyBag requires exactly one
            // row, and that row must be the bag club. An empty list also fails the tooltip check,
            // because the tooltip check needs at least one row.
            List<(ItemDrop.ItemData, bool)> rows = CraftSalvage.TestRows(gui);
            bool onlyBag = rows.Count == 1 && rows[0].Item1 == loose;
            bool tips = rows.Count > 0 && rows.All(r => r.Item2);
            if (!onlyBag) bad++;
            if (!tips) bad++;
            string listed = string.Join(AgComma, rows.Select(Describe).ToArray());
            Line("  t1247 salvage list at the workbench: [" + listed
                + "] (expected [bag+tip]: the worn club and the hotbar club are not offered)"
                + (onlyBag && tips ? "" : "  ! FAIL"));

            // The in-use rule is queried directly, apart from the list. Any of the three
            // mismatches adds a single problem.
            bool wornInUse = CraftSalvage.InUse(p, worn);
            bool hotInUse = CraftSalvage.InUse(p, hot);
            bool looseInUse = CraftSalvage.InUse(p, loose);
            Line(string.Format("  t1247 rule: worn in use {0}, hotbar in use {1}, bag in use {2} (expected True, True, False)",
                wornInUse, hotInUse, looseInUse));
            if (!wornInUse || !hotInUse || looseInUse) bad++;

            // The first available recipe element is hovered; when onlyBag holds, this is the bag
            // club's row.
            GameObject element = gui.m_availableRecipes.Count > 0 ? gui.m_availableRecipes[0].InterfaceElement : null;
            UITooltip tip = element != null ? element.GetComponent<UITooltip>() : null;
            if (tip != null)
            {
                // The tooltip is hidden first so that m_current can only point at this row if the
                // hover below set it.
                UITooltip.HideTooltip();
                // AgNone stands for "no exception"; otherwise the exception's type name is kept so
                // it can be printed and counted.
                string thrown = AgNone;
                try
                {
                    tip.OnHoverStart(element);
                }
                catch (Exception x)
                {
                    thrown = x.GetType().Name;
                }
                // A window counts as shown only if a tooltip object exists and the current tooltip
                // is this row's component.
                bool window = UITooltip.m_tooltip != null && UITooltip.m_current == tip;
                if (!window || thrown != AgNone) bad++;
                Line(string.Format(
                    "  t1247 hover on the bag club's row: window {0}, topic '{1}', exception {2} (expected window True, topic {3}){4}",
                    window, tip.m_topic, thrown, loose.m_shared.m_name, window && thrown == AgNone ? "" : "  ! FAIL"));
                UITooltip.HideTooltip();
            }
            else
            {
                bad++;
                Line("  t1247 no row tooltip to hover  ! FAIL");
            }

            // Cleanup turns salvage mode off before hiding the GUI. It then clears the player's
            // items and destroys the bench.
            CraftSalvage.TestSalvaging(false);
            gui.Hide();
            Clear(p);
            UnityEngine.Object.Destroy(bench);
            Line("  t1247 salvage list: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
