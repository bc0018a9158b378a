/*
 * Sets up a test scene and then drives the live inventory window through the craft search field,
 * step by step, logging one line per check. The run clears the player, moves to the arena, teaches
 * every enabled recipe and spawns a workbench. One CraftSearchScope object carries the player, the
 * GUI, the bench's station and the failure count through every step. Its station has to be set
 * before OpenAtBench is called, because OpenAtBench hands it to the player before showing the
 * window. ErrStart at the start is paired with ErrStop in the last summary line, which also
 * reports how many checks failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PassiveTree
{
    /// <summary>
    /// In game check of the craft search field: layout under several UI scales, results and
    /// clearing, result clicks, keys while typing, the upgrade tab, salvage, the setting,
    /// the equipment layers and the time each letter takes on the full recipe list.
    /// </summary>
    public static partial class SelfTest
    {
        private static IEnumerator CraftSearchStep(Player p)
        {
            // Keeping the player, GUI, station and count on one object lets Verify and OpenAtBench
            // reach them without parameters.
            CraftSearchScope s = new CraftSearchScope();
            s.p = p;
            ErrStart();
            s.bad = 0;
            Clear(s.p);
            yield return ToArena(s.p);

            s.gui = InventoryGui.instance;
            // Only recipes that are enabled and have an item are taught, so the craft list has
            // entries to search.
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe != null && recipe.m_item != null && recipe.m_enabled)
                {
                    s.p.AddKnownRecipe(recipe);
                }
            }
            // The bench is placed 1.7 units ahead at ground height and turned to face the player.
            Vector3 pos = s.p.transform.position + s.p.transform.forward * 1.7f;
            pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            GameObject bench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), pos, Quaternion.LookRotation(-s.p.transform.forward));
            yield return W(ArenaFlat);

            // This has to be set before OpenAtBench, which passes it to SetCraftingStation.
            s.st = bench.GetComponentInChildren<CraftingStation>();
            yield return s.OpenAtBench();

            // The craft tab handler is called only when another tab is open, since the later
            // checks expect the field on the Craft tab.
            if (!s.gui.InCraftTab())
            {
                s.gui.OnTabCraftPressed();
                yield return W(0.5f);
            }

            TMP_InputField field = CraftCategories.TestField;
            s.Verify(field != null && field.gameObject.activeInHierarchy, $"field shown on the Craft tab: {field != null}, recipes {s.gui.m_availableRecipes.Count}, grid {CraftCategories.GridShown}");
            // Every later step uses the field, so the run logs and stops here instead.
            if (field == null)
            {
                Line("  craftsearch: no field, stop");
                yield break;
            }

            RectTransform list = CraftCategories.TestListViewport;
            RectTransform scrollbar = CraftCategories.TestListScrollbar;
            float fieldBottom = Bottom((RectTransform)field.transform);
            // The list top may not rise above the field bottom, with 0.01 allowed for rounding; a
            // missing scrollbar passes.
            s.Verify(Top(list) <= fieldBottom + 0.01f, $"list below the field: list top {Top(list):0.##}, field bottom {fieldBottom:0.##}");
            s.Verify(scrollbar == null || Top(scrollbar) <= fieldBottom + 0.01f, "list scrollbar below the field");
            // The field's top has to sit within 40 units of the list panel's top.
            s.Verify(Mathf.Abs(Top((RectTransform)field.transform) - Top((RectTransform)list.parent)) < 40f, "field at the top of the list panel");
            float rowsHeight = s.gui.m_recipeListRoot.rect.height;
            float viewportHeight = list.rect.height;
            s.Verify(rowsHeight >= viewportHeight - 1f, $"rows content {rowsHeight:0} against viewport {viewportHeight:0}");
            yield return ShotOf("empty");

            // Scale 1 is set last, so the later checks run at normal scale; each scale gets 0.5
            // units of tolerance.
            foreach (float scale in new float[] { 0.85f, 1.15f, 1f })
            {
                GuiScaler.SetScale(scale);
                yield return W(0.4f);
                s.Verify(Top(list) <= Bottom((RectTransform)field.transform) + 0.5f, string.Format("UI scale {0}: list top {1:0.#} under field bottom {2:0.#}", scale, Top(list), Bottom((RectTransform)field.transform)));
            }

            // A category is picked here so the later clearing checks can expect the same category,
            // scroll and recipe to come back.
            CraftCategories.TestPick(1);
            yield return W(0.4f);

            string chosen = CraftCategories.TestChosen;
            Recipe selected = CraftCategories.TestSelected;
            RectTransform grid = CraftCategories.TestCategoryGrid;
            ScrollRect scroll = CraftCategories.TestScroll;
            // The largest scroll is the grid height minus its parent's height, floored at 0. For
            // example, a 300 high grid in a 200 high parent gives 100, and the grid is moved to
            // 40; a grid shorter than its parent stays at 0.
            float maxScroll = Mathf.Max(0f, grid.rect.height - ((RectTransform)grid.parent).rect.height);
            grid.anchoredPosition = new Vector2(0f, Mathf.Min(40f, maxScroll));
            // Two frames let the layout settle before the position is read back.
            yield return null;
            yield return null;

            // After the query is cleared, the scroll has to return to this value within 0.6.
            float scrolled = grid.anchoredPosition.y;
            Line(string.Format("  category {0}, scroll {1:0.#} of {2:0.#}", chosen, scrolled, maxScroll));
            // The field is selected and activated so typing is active. The loop below waits until
            // TestWarmed is set or the GbClear time runs out, and it records the longest frame
            // seen.
            EventSystem.current.SetSelectedGameObject(field.gameObject);
            field.ActivateInputField();
            yield return W(0.15f);

            s.Verify(CraftCategories.Typing, "the cursor is in the field");
            float warmStart = Time.unscaledTime;
            float worstFrame = 0f;
            while (!CraftCategories.TestWarmed && Time.unscaledTime - warmStart < GbClear)
            {
                worstFrame = Mathf.Max(worstFrame, Time.unscaledDeltaTime);
                yield return null;
            }
            Line($"  cells built on focus in {Time.unscaledTime - warmStart:0.00}s, worst frame {worstFrame * 1000f:0} ms, left {CraftCategories.TestWarmLeft}");
            // Each query is followed by checks of the result cells, the grid swap and the selected
            // recipe, which typing must leave unchanged.
            yield return TypeSearch("leather");

            s.Verify(CraftCategories.TestSearching && CraftCategories.TestResultCells > 0, $"leather: {CraftCategories.TestResultCells} results, first '{CraftCategories.TestFirstResult}', matches {CraftCategories.TestResultMatches}");
            s.Verify(!grid.gameObject.activeSelf && CraftCategories.TestResults.gameObject.activeSelf && scroll.content == CraftCategories.TestResults, "the results stand in place of the category's grid");
            s.Verify(CraftCategories.TestSelected == selected, "typing does not change the selected recipe");
            yield return ShotOf("results");

            // These matcher checks use fixed strings and do not depend on the window state.
            s.Verify(CraftCategories.TestMatch("Бронзовый меч", "Bronze sword", "бронз") && CraftCategories.TestMatch("Бронзовый меч", "Bronze sword", "БРОНЗ"), "cyrillic, any case");
            s.Verify(CraftCategories.TestMatch("Бронзовый меч", "Bronze sword", "sword"), "the English name");
            s.Verify(CraftCategories.TestMatch("Ёлочная épée", null, "елочн") && CraftCategories.TestMatch("Ёлочная épée", null, "EPEE"), "yo = ye, accents dropped");
            s.Verify(!CraftCategories.TestMatch("Бронзовый меч", "Bronze sword", "bronze axe"), "every word has to match");
            yield return TypeSearch("zqzqzq");

            s.Verify(CraftCategories.TestResultCells == 0 && CraftCategories.TestNothing, $"no results: cells {CraftCategories.TestResultCells}, message '{CraftCategories.TestNothingText}'");
            yield return ShotOf(AgNone);
            // An empty query has to end the search and put back the category grid saved above.
            yield return TypeSearch("");

            s.Verify(!CraftCategories.TestSearching && grid.gameObject.activeSelf && scroll.content == grid, "cleared: the category's grid is back");
            s.Verify(CraftCategories.TestChosen == chosen, "cleared: the same category (" + CraftCategories.TestChosen + ")");
            s.Verify(Mathf.Abs(grid.anchoredPosition.y - scrolled) < 0.6f, string.Format("cleared: the same scroll ({0:0.#}, was {1:0.#})", grid.anchoredPosition.y, scrolled));
            s.Verify(CraftCategories.TestSelected == selected, "cleared: the same recipe selected");
            yield return TypeSearch("arrow");

            // A result is clicked under the "arrow" query; the selected recipe must then differ
            // from the one picked earlier.
            CraftCategories.TestClickResult();
            yield return null;

            Recipe clicked = CraftCategories.TestSelected;
            s.Verify(clicked != null && clicked != selected, "clicked a result: " + clicked?.m_item?.name);
            yield return TypeSearch("");

            // After clearing, the shown category has to be the clicked recipe's own category, not
            // the one picked before.
            s.Verify(CraftCategories.TestSelected == clicked && CraftCategories.TestChosen == CraftCategories.TestCatOf(clicked), "cleared after a pick: selected kept, category " + CraftCategories.TestChosen);
            CraftCategories.TestPick(1);
            yield return W(ArenaBumpsMax);

            field.ActivateInputField();
            yield return W(0.15f);

            s.Verify(CraftCategories.Typing, "the cursor is in the field again");
            // The Inventory and Use keys are pressed and released while the field has the cursor;
            // the window has to stay open after both.
            yield return FixUiKeyDown("Inventory", Key.Tab);
            yield return FixUiKeyUp("Inventory");
            yield return W(0.2f);

            s.Verify(InventoryGui.IsVisible(), "the inventory key does not close the window while typing");
            yield return FixUiKeyDown("Use", Key.E);
            yield return FixUiKeyUp("Use");
            yield return W(0.2f);

            s.Verify(InventoryGui.IsVisible(), "the Use key does not close the window while typing");
            PlayerController controller = s.p.GetComponent<PlayerController>();
            // TakeInput is not public, so it is called through reflection; while typing it has to
            // return false.
            s.Verify(controller != null && !(bool)AccessTools.Method(typeof(PlayerController), "TakeInput").Invoke(controller, new object[] { false }), "movement is silent while typing");
            // A query is entered and FinishEditing is invoked with true, which the check below
            // treats as Esc. After two frames, typing has to end and the text has to be empty.
            field.text = "leather";
            yield return W(0.2f);

            ((TreeSearchInput)field).FinishEditing.Invoke(true);
            yield return null;
            yield return null;

            s.Verify(!CraftCategories.Typing && field.text.Length == 0, "Esc clears the query and leaves the field");
            yield return W(ArenaBumpsMax);

            s.Verify(InventoryGui.IsVisible(), "Esc in the field did not close the window");
            // Once the field is left, TakeInput has to return true again.
            s.Verify(controller != null && (bool)AccessTools.Method(typeof(PlayerController), "TakeInput").Invoke(controller, new object[] { false }), "movement back after the field");
            s.Verify(field.navigation.mode == Navigation.Mode.None, "the gamepad's navigation cannot land on the field");
            // The list top is recorded here. The Upgrade tab must lift the list more than 10 units
            // above it, and going back to the Craft tab must return it to within 1.
            float listTop = Top(list);
            s.gui.OnTabUpgradePressed();
            yield return W(0.5f);

            s.Verify(!field.gameObject.activeInHierarchy, "Upgrade tab: field hidden");
            s.Verify(Top(list) > listTop + 10f, $"Upgrade tab: the list back up ({Top(list):0.#}, was {listTop:0.#})");
            yield return ShotOf("upgrade");

            s.gui.OnTabCraftPressed();
            yield return W(0.5f);

            s.Verify(field.gameObject.activeInHierarchy && Mathf.Abs(Top(list) - listTop) < 1f, "Craft tab: field and shift back");
            // UpdateCraftingPanel makes the panel reflect the forced salvage mode before the field
            // is checked. Salvage mode is turned off again right after.
            CraftSalvage.TestSalvaging(true);
            s.gui.UpdateCraftingPanel(false);
            yield return W(0.4f);

            s.Verify(!field.gameObject.activeInHierarchy, "Salvage: field hidden");
            CraftSalvage.TestSalvaging(false);
            s.gui.OnTabCraftPressed();
            yield return W(0.4f);

            // The setting's current value is saved and restored, with a Refresh after each change,
            // so the run leaves it as it found it.
            bool settingWas = CraftCategories.Setting.Value;
            CraftCategories.Setting.Value = false;
            CraftCategories.Refresh();
            yield return W(0.4f);

            s.Verify(!field.gameObject.activeInHierarchy, "setting off: field hidden");
            CraftCategories.Setting.Value = settingWas;
            CraftCategories.Refresh();
            yield return W(0.4f);

            s.Verify(field.gameObject.activeInHierarchy, "setting back on: field shown");
            // CurrentSheet can be null, in which case the layer checks are skipped. The Layer type
            // and ShowLayer are reached by reflection; value 1 has to hide the field and value 0
            // has to show it again.
            object sheet = Gear.Module.CurrentSheet;
            if (sheet != null)
            {
                Type layerType = AccessTools.Inner(sheet.GetType(), "Layer");
                MethodInfo showLayer = AccessTools.Method(sheet.GetType(), "ShowLayer");
                showLayer.Invoke(sheet, new object[] { Enum.ToObject(layerType, 1), false });
                yield return W(0.4f);

                s.Verify(!field.gameObject.activeInHierarchy && !CraftCategories.Typing, "character layer: field hidden");
                showLayer.Invoke(sheet, new object[] { Enum.ToObject(layerType, 0), false });
                yield return W(0.4f);

                s.Verify(field.gameObject.activeInHierarchy, "crafting layer: field shown");
            }
            else
            {
                Line("  no equipment window here, layers not checked");
            }

            // A query is left in the field before the window closes, so hiding the inventory has
            // to clear it.
            field.text = "leather";
            yield return W(ArenaBumpsMax);

            s.gui.Hide();
            yield return W(0.4f);

            s.Verify(field.text.Length == 0 && !CraftCategories.TestSearching, "inventory closed: query cleared ('" + field.text + "')");
            yield return s.OpenAtBench();

            s.Verify(field.gameObject.activeInHierarchy && field.text.Length == 0, "reopened: empty field");
            // Placement cost is turned off for the timing run and turned back on at the end.
            s.p.m_noPlacementCost = true;
            s.p.SetCraftingStation(s.st);
            s.gui.UpdateCraftingPanel(false);
            yield return W(0.8f);

            int recipeCount = s.gui.m_availableRecipes.Count;
            field.ActivateInputField();
            yield return W(0.1f);

            // Building the cells for the full list may take up to 25 seconds before the run moves
            // on.
            float fullStart = Time.unscaledTime;
            float fullWorstFrame = 0f;
            while (!CraftCategories.TestWarmed && Time.unscaledTime - fullStart < 25f)
            {
                fullWorstFrame = Mathf.Max(fullWorstFrame, Time.unscaledDeltaTime);
                yield return null;
            }
            Line(string.Format("  full list {0} recipes: cells built in {1:0.00}s, worst frame {2:0} ms, left {3}", recipeCount, Time.unscaledTime - fullStart, fullWorstFrame * 1000f, CraftCategories.TestWarmLeft));

            float worstApply = 0f;
            // The queries add letters and then remove them one at a time, and end empty so the
            // search is cleared afterwards.
            string[] queries = new string[]
            {
                "a", "ar", "arr", "arro", "ar", "a", "b", "br", "bro", "bron",
                ""
            };
            foreach (string query in queries)
            {
                field.text = query;
                // The stopwatch times only TestApply, not the frame that follows.
                Stopwatch watch = Stopwatch.StartNew();
                CraftCategories.TestApply();
                watch.Stop();
                // The empty query is logged but not counted in the worst time.
                if (query.Length > 0)
                {
                    worstApply = Mathf.Max(worstApply, (float)watch.Elapsed.TotalMilliseconds);
                }
                Line(string.Format("    '{0}': apply {1:0.0} ms, shown {2}", query, watch.Elapsed.TotalMilliseconds, CraftCategories.TestResultCells));
                yield return W(0.1f);
            }

            // The slowest non-empty letter has to finish in under 100 ms.
            s.Verify(worstApply < 100f, $"every letter under 100 ms ({worstApply:0.0} ms worst, {recipeCount} recipes)");
            s.p.m_noPlacementCost = false;
            s.gui.Hide();
            yield return W(ArenaBumpsMax);

            // The bench is destroyed and the player's station is cleared, so no test state carries
            // over to later runs.
            UnityEngine.Object.Destroy(bench);
            s.p.SetCraftingStation(null);
            Line("  craftsearch: " + ((s.bad == 0) ? "OK" : (s.bad + " problem(s)")) + "; errors: " + ErrStop());
        }

        // The craft search run's state: a failed check counts in bad and is marked in the log.
        private sealed class CraftSearchScope
        {
            public Player p;
            public int bad;
            public InventoryGui gui;
            public CraftingStation st;
            internal void Verify(bool ok, string text)
            {
                // A failed check adds to bad and puts a FAIL mark on its log line, and the run
                // continues.
                if (!ok) bad++;
                Line("  " + text + (ok ? "" : "  ! FAIL"));
            }
            // Opens the inventory at the bench, so the craft tab lists its recipes.
            internal IEnumerator OpenAtBench()
            {
                // The station is set before Show so the craft tab lists the bench's recipes; the
                // 0.8 second wait lets the window fill.
                p.SetCraftingStation(st);
                gui.Show(null, 1);
                yield return W(0.8f);
            }
        }
    }
}
