/*
 * Runs a scripted in-game check of the equipment cells, hand swapping and rune crafting against
 * one player, and reports each result through Check and Line. It is a coroutine, and every yield
 * return hands a wait from W or a nested Wield routine back, so that equipping, GUI and world
 * changes can settle between steps. All sections share one CheckScope, which holds the player, the
 * InventoryGui instance and the problem count that the final summary reads. The sections run in a
 * fixed order: chest drags, horn swaps, pair replacement order, then crafting. Each section resets
 * the player with Clear and Rows first, and ErrStart and ErrStop bracket the whole run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Gear;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private struct CheckScope { public Player p; public int bad; public InventoryGui gui; }

        private static void Check(bool ok, string s, ref CheckScope a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        // The total stack count of items from the given prefab in an inventory.
        private static int CountItems(Inventory inv, string prefab) =>
            inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        private sealed class StationScope
        {
            public Inventory inv;
            public CraftingStation station;
            public int index;
            public RecipeScope recipeScope;

            // One line on every condition the craft depends on: the station and its distance, the
            // recipe's place in the list, requirements, materials ("name have/need"), room and timer.
            internal string Why(ref CheckScope state)
            {
                Recipe recipe = recipeScope.recipe;
                CraftingStation current = state.p.GetCurrentCraftingStation();
                string materials = string.Join(AgComma, recipe.m_resources
                    .Where(r => r?.m_resItem != null)
                    .Select(r => r.m_resItem.name + " " + CountItems(inv, r.m_resItem.name) + "/" + r.GetAmount(1))
                    .ToArray());
                return string.Format("station {0} (distance {1:0.0} m, use {2}, needs L{3}), ",
                        current != null ? current.m_name + " L" + current.GetLevel(true) : AgNone,
                        station != null ? Vector3.Distance(station.transform.position, state.p.transform.position) : -1f,
                        station?.m_useDistance,
                        recipe.m_minStationLevel)
                    + string.Format("known {0}, listed at {1}, selected {2}, station ok {3}, ",
                        state.p.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name),
                        index,
                        state.gui.m_selectedRecipe.Recipe == recipe,
                        state.p.RequiredCraftingStation(recipe, 1, true))
                    + string.Format("have requirements {0}, materials [{1}], room {2}, crafting timer {3:0.00}",
                        state.p.HaveRequirements(recipe, false, 1, 1),
                        materials,
                        inv.CanAddItem(recipe.m_item.gameObject, recipe.m_amount),
                        state.gui.m_craftTimer);
            }
        }

        private static IEnumerator Fix1288Step(Player p)
        {
            // CheckScope is a struct, so it has to be filled field by field and passed by ref to
            // Check and Why for the count in bad to accumulate in this one local copy.
            CheckScope scope = default(CheckScope);
            scope.p = p;
            // Starts the error capture whose result ErrStop prints on the last line, so errors
            // from every section are included.
            ErrStart();
            scope.bad = 0;
            scope.gui = InventoryGui.instance;
            Clear(p);
            // The run starts from a cleared player and an empty Mod list, the same baseline the
            // later sections return to.
            Rows(Array.Empty<Mod>());
            yield return W(ArenaBumpsMax);

            ItemDrop.ItemData belt = Give(p, "BeltStrength");
            if (belt != null)
            {
                p.EquipItem(belt, true);
            }
            yield return W(0.5f);

            // Logs belt state, food cell count and whether Food0 is open, so a failed drag below
            // can be told apart from a cell that was never available.
            Line($"  belt worn {(belt != null && p.IsItemEquiped(belt))}, food cells {State.FoodCount(p)}, food 1 open {State.Enabled(p, Slot.Food0)}");
            // Removes every wood chest within 15 units, so the chest spawned below is the only one
            // of that prefab nearby.
            foreach (Container oldChest in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (oldChest != null && Utils.GetPrefabName(oldChest.gameObject) == "piece_chest_wood" && Vector3.Distance(oldChest.transform.position, p.transform.position) < 15f)
                {
                    ZNetScene.instance.Destroy(oldChest.gameObject);
                }
            }
            yield return W(ArenaBumpsMax);

            // The new chest is placed at the player's position plus Fw(p) times 2.
            GameObject chestObject = UnityEngine.Object.Instantiate<GameObject>(ZNetScene.instance.GetPrefab("piece_chest_wood"), p.transform.position + Fw(p) * 2f, Quaternion.identity);
            yield return W(0.5f);

            Container chest = chestObject.GetComponent<Container>();
            Inventory chestInv = chest.GetInventory();
            // The chest starts with 5 meat, 3 deer meat and 1 helmet, and every expected count in
            // the checks below comes from these numbers.
            chestInv.AddItem(ObjectDB.instance.GetItemPrefab("CookedMeat"), 5);
            chestInv.AddItem(ObjectDB.instance.GetItemPrefab("CookedDeerMeat"), 3);
            chestInv.AddItem(ObjectDB.instance.GetItemPrefab("HelmetLeather"), 1);
            scope.gui.Show(chest, 1);
            yield return W(1f);

            Sheet sheet = Module.CurrentSheet;
            Line($"  chest open {scope.gui.m_currentContainer == chest}, equipment window {(sheet != null && sheet.Alive)}");
            // Without a sheet none of the drops can be simulated, so the whole drag block is
            // skipped and counted as one problem.
            if (sheet == null)
            {
                Check(false, "t1288 no equipment window", ref scope);
            }
            else
            {
                Inventory bag = p.GetInventory();
                ItemDrop.ItemData meat = chestInv.GetAllItems().First((ItemDrop.ItemData i) => i.m_dropPrefab.name == "CookedMeat");
                int meatBefore = CountItems(chestInv, "CookedMeat");
                // Puts only 1 of the 5 meat on the cursor, then TestDrop simulates releasing it
                // over Food0.
                scope.gui.SetupDragItem(meat, chestInv, 1);
                sheet.TestDrop(Slot.Food0);
                yield return W(ArenaBumpsMax);

                ItemDrop.ItemData cell = EquipRows.At(p, Slot.Food0);
                int meatAfter = CountItems(chestInv, "CookedMeat");
                // Expected result: the cell holds CookedMeat x1, the chest goes from 5 to 4, and
                // the cursor is empty again.
                Check(cell != null && cell.m_dropPrefab.name == "CookedMeat" && cell.m_stack == 1 && meatAfter == meatBefore - 1 && scope.gui.m_dragItem == null, $"t1288 1 cooked meat chest -> food cell 1: cell {(cell != null ? cell.m_dropPrefab.name + " x" + cell.m_stack : "empty")}, chest {meatBefore} -> {meatAfter}, cursor empty {scope.gui.m_dragItem == null} (expected CookedMeat x1, -1, True)", ref scope);
                // FirstOrDefault is used because the chest may already hold no meat, and in that
                // case the second drag is skipped.
                meat = chestInv.GetAllItems().FirstOrDefault((ItemDrop.ItemData i) => i.m_dropPrefab.name == "CookedMeat");
                if (meat != null)
                {
                    // Drags the whole remaining stack. It should merge into the cell: 1 + 4 = 5 in
                    // the cell, 0 in the chest.
                    scope.gui.SetupDragItem(meat, chestInv, meat.m_stack);
                    sheet.TestDrop(Slot.Food0);
                    yield return W(ArenaBumpsMax);
                }

                cell = EquipRows.At(p, Slot.Food0);
                bool flag = cell != null && cell.m_stack == 5 && CountItems(chestInv, "CookedMeat") == 0;
                string text = "t1288 rest of the stack onto the cell: cell x{0}, chest {1} (expected 5, 0)";
                Check(flag, string.Format(text, cell?.m_stack, CountItems(chestInv, "CookedMeat")), ref scope);
                ItemDrop.ItemData deer = chestInv.GetAllItems().First((ItemDrop.ItemData i) => i.m_dropPrefab.name == "CookedDeerMeat");
                // Meat and deer are totalled over both chest and bag, so the swap check can show
                // nothing was lost or duplicated, wherever the displaced stack ends up.
                int meatTotal = CountItems(chestInv, "CookedMeat") + CountItems(bag, "CookedMeat");
                int deerTotal = CountItems(chestInv, "CookedDeerMeat") + CountItems(bag, "CookedDeerMeat");
                scope.gui.SetupDragItem(deer, chestInv, deer.m_stack);
                // Drops deer meat onto the occupied meat cell. The expected swap is deer x3 in the
                // cell with all 5 meat back in the chest.
                sheet.TestDrop(Slot.Food0);
                yield return W(ArenaBumpsMax);

                cell = EquipRows.At(p, Slot.Food0);
                int meatNow = CountItems(chestInv, "CookedMeat") + CountItems(bag, "CookedMeat");
                int deerNow = CountItems(chestInv, "CookedDeerMeat") + CountItems(bag, "CookedDeerMeat");
                Check(cell != null && cell.m_dropPrefab.name == "CookedDeerMeat" && cell.m_stack == 3 && CountItems(chestInv, "CookedMeat") == 5 && meatNow == meatTotal && deerNow == deerTotal, $"t1288 deer meat x3 onto the meat cell: cell {(cell != null ? cell.m_dropPrefab.name + " x" + cell.m_stack : "empty")}, meat in chest {CountItems(chestInv, "CookedMeat")}, meat {meatTotal} -> {meatNow}, deer {deerTotal} -> {deerNow} (expected CookedDeerMeat x3, 5, equal, equal)", ref scope);
                ItemDrop.ItemData helmet = chestInv.GetAllItems().First((ItemDrop.ItemData i) => i.m_dropPrefab.name == "HelmetLeather");
                scope.gui.SetupDragItem(helmet, chestInv, 1);
                sheet.TestDrop(Slot.Helmet);
                // The helmet may not show in m_helmetItem at once, so this polls in 0.2 second
                // steps for up to 8 seconds of unscaled real time and stops as soon as the helmet
                // is worn.
                float start = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - start < 8f && (p.m_helmetItem == null || p.m_helmetItem.m_dropPrefab.name != "HelmetLeather"))
                {
                    yield return W(0.2f);
                }
                Check(p.m_helmetItem != null && p.m_helmetItem.m_dropPrefab.name == "HelmetLeather" && CountItems(chestInv, "HelmetLeather") == 0, $"t1288 leather helmet chest -> helmet cell: worn {(p.m_helmetItem?.m_dropPrefab?.name ?? "nothing")}, in chest {CountItems(chestInv, "HelmetLeather")} (expected HelmetLeather, 0)", ref scope);
                // Clears the cursor so no dragged item is left over when the GUI is hidden.
                scope.gui.SetupDragItem(null, null, 1);
            }
            scope.gui.Hide();
            yield return W(ArenaBumpsMax);

            // The chest is destroyed only after the GUI is hidden, so the GUI no longer shows it.
            ZNetScene.instance.Destroy(chestObject);

            // Runs the horn test twice. The pass with true wields the horn before the axe and the
            // pass with false wields the axe first, and the label names the horn's hand
            // accordingly.
            foreach (bool hornInMainHand in new bool[] { true, false })
            {
                Clear(p);
                // Grants FreeDualWield at 1 so that two one-handed items can be held at once.
                Rows(new Mod(Stat.FreeDualWield, 1f));
                yield return W(0.4f);

                ItemDrop.ItemData horn = Give(p, "pov_companion_whistle");
                ItemDrop.ItemData hornAxe = Give(p, "AxeBronze");
                ItemDrop.ItemData hornSword = Give(p, "SwordBronze");
                // A missing item counts as one problem and skips only this pass. continue moves on
                // to the other order.
                if (horn == null || hornAxe == null || hornSword == null)
                {
                    Check(false, "t1289 items missing", ref scope);
                    continue;
                }
                yield return Wield(p, hornInMainHand ? horn : hornAxe, 4f);
                yield return W(0.2f);
                yield return Wield(p, hornInMainHand ? hornAxe : horn, 4f);
                yield return W(ArenaBumpsMax);

                // Captures both hands before the sword is equipped, because the message has to
                // show the state the sword replaced.
                string hornWorn = "right " + p.m_rightItem?.m_dropPrefab?.name + ", left " + p.m_leftItem?.m_dropPrefab?.name;
                p.UseItem(p.GetInventory(), hornSword, true);
                yield return W(0.6f);

                // In both passes the sword must displace the horn, the horn must go back to the
                // bag, and the axe must stay equipped.
                Check(p.IsItemEquiped(hornSword) && !p.IsItemEquiped(horn) && p.GetInventory().ContainsItem(horn) && p.IsItemEquiped(hornAxe), "t1289 horn " + (hornInMainHand ? "in the main hand" : "in the off hand") + " (" + hornWorn + "), equip a sword: right " + p.m_rightItem?.m_dropPrefab?.name + ", left " + p.m_leftItem?.m_dropPrefab?.name + AgComma + string.Format("sword worn {0}, horn worn {1}, horn in the bag {2}, axe kept {3} (expected True, False, True, True)", p.IsItemEquiped(hornSword), p.IsItemEquiped(horn), p.GetInventory().ContainsItem(horn), p.IsItemEquiped(hornAxe)), ref scope);
            }
            // Pair order: axe then knife, then a sword must replace the axe as the older item.
            // That leaves knife and sword, so the knife is now older and the mace must replace it.
            Clear(p);
            Rows(new Mod(Stat.FreeDualWield, 1f));
            yield return W(0.4f);

            ItemDrop.ItemData axe = Give(p, "AxeBronze");
            ItemDrop.ItemData knife = Give(p, "KnifeCopper");
            ItemDrop.ItemData sword = Give(p, "SwordBronze");
            ItemDrop.ItemData mace = Give(p, "MaceBronze");
            if (axe == null || knife == null || sword == null || mace == null)
            {
                Check(false, "pair order: items missing", ref scope);
            }
            else
            {
                yield return Wield(p, axe, 4f);
                yield return W(0.2f);

                p.UseItem(p.GetInventory(), knife, true);
                yield return W(0.5f);

                string pairWorn = "right " + p.m_rightItem?.m_dropPrefab?.name + ", left " + p.m_leftItem?.m_dropPrefab?.name;
                p.UseItem(p.GetInventory(), sword, true);
                yield return W(0.5f);

                Check(p.IsItemEquiped(sword) && p.IsItemEquiped(knife) && !p.IsItemEquiped(axe), "pair order: axe then knife (" + pairWorn + "), equip a sword: right " + p.m_rightItem?.m_dropPrefab?.name + ", left " + p.m_leftItem?.m_dropPrefab?.name + " (expected the axe - older - replaced, knife kept)", ref scope);
                p.UseItem(p.GetInventory(), mace, true);
                yield return W(0.5f);

                Check(p.IsItemEquiped(mace) && p.IsItemEquiped(sword) && !p.IsItemEquiped(knife), "pair order: then a mace: right " + p.m_rightItem?.m_dropPrefab?.name + ", left " + p.m_leftItem?.m_dropPrefab?.name + " (expected the knife - now older - replaced, sword kept)", ref scope);
            }
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return W(ArenaBumpsMax);

            RecipeScope recipeScope = new RecipeScope();
            ItemDrop runeDrop = ObjectDB.instance.GetItemPrefab("PT_RuneOfSpark")?.GetComponent<ItemDrop>();
            // The recipe stays null when the rune prefab or its ItemDrop is missing, and the else
            // branch is then skipped.
            recipeScope.recipe = runeDrop != null ? ObjectDB.instance.GetRecipe(runeDrop.m_itemData) : null;
            GameObject tablePrefab = ZNetScene.instance.GetPrefab("PT_RuneCarverTable");
            if (recipeScope.recipe == null || tablePrefab == null)
            {
                Check(false, $"t1290 rune recipe {recipeScope.recipe != null}, table prefab {tablePrefab != null}", ref scope);
            }
            else
            {
                StationScope stationScope = new StationScope();
                stationScope.recipeScope = recipeScope;
                // The table is placed ArenaFlat ahead of the player and snapped to the solid
                // ground height when one is found. Otherwise it keeps the player's height. Its
                // rotation makes it face the player.
                Vector3 spot = p.transform.position + p.transform.forward * ArenaFlat;
                if (ZoneSystem.instance.GetSolidHeight(spot, out float height, 1000))
                {
                    spot.y = height;
                }
                GameObject table = UnityEngine.Object.Instantiate<GameObject>(tablePrefab, spot, Quaternion.LookRotation(-p.transform.forward));
                yield return W(1f);

                stationScope.station = table.GetComponentInChildren<CraftingStation>();
                if (stationScope.station != null)
                {
                    // Turns off the roof and fire requirements so the craft does not depend on
                    // where the table happened to land.
                    stationScope.station.m_craftRequireRoof = false;
                    stationScope.station.m_craftRequireFire = false;
                }
                // Professions are read before crafting, and the final check requires runecarver
                // among them.
                string[] professions = CraftWorkRuntime.Professions(recipeScope.recipe).ToArray();
                stationScope.inv = p.GetInventory();
                foreach (Piece.Requirement requirement in recipeScope.recipe.m_resources)
                {
                    if (requirement?.m_resItem == null)
                    {
                        continue;
                    }
                    string resource = requirement.m_resItem.name;
                    // Stocks twice the level 1 amount, at least 1. For example, an amount of 3
                    // with 2 in the bag gives needed 6. Give adds a stack of s, so the count is 2
                    // + s, and the stack is set to min(max stack, 6 - 2) = 4, for 6 in total.
                    // Breaking when Give returns null prevents an endless loop.
                    int needed = Mathf.Max(1, requirement.GetAmount(1)) * 2;
                    while (CountItems(stationScope.inv, resource) < needed)
                    {
                        ItemDrop.ItemData given = Give(p, resource);
                        if (given == null)
                        {
                            break;
                        }
                        given.m_stack = Mathf.Max(1, Mathf.Min(given.m_shared.m_maxStackSize, needed - (CountItems(stationScope.inv, resource) - given.m_stack)));
                    }
                }
                // The stack sizes were written directly, so Changed is called once after all
                // requirements are filled.
                stationScope.inv.Changed(false, false);
                if (!p.IsRecipeKnown(recipeScope.recipe.m_item.m_itemData.m_shared.m_name))
                {
                    // Teaches the recipe through reflection, and only if the player does not know
                    // it yet.
                    AccessTools.Method(typeof(Player), "AddKnownRecipe").Invoke(p, new object[] { recipeScope.recipe });
                }
                if (stationScope.station != null)
                {
                    p.SetCraftingStation(stationScope.station);
                }
                scope.gui.Show(null, 3);
                yield return W(1f);

                // If the station did not take effect when the GUI opened, the station is set again
                // and the tab is reopened once.
                if (stationScope.station != null && p.GetCurrentCraftingStation() != stationScope.station)
                {
                    p.SetCraftingStation(stationScope.station);
                    scope.gui.Show(null, 3);
                    yield return W(0.5f);
                }
                // The index is -1 when the recipe is not listed. SetRecipe is then skipped and the
                // Why text logged after crafting shows the reason.
                stationScope.index = scope.gui.m_availableRecipes.FindIndex(recipeScope.IsRecipe);
                if (stationScope.index >= 0)
                {
                    AccessTools.Method(typeof(InventoryGui), "SetRecipe").Invoke(scope.gui, new object[] { stationScope.index, false });
                }
                yield return W(ArenaBumpsMax);

                Line("  before: " + stationScope.Why(ref scope));
                CraftProgress craft = Progress.Current?.Craft;
                // With no craft progress both XP readings stay 0, so the XP part of the check
                // cannot pass.
                double runeXpBefore = craft?.ProfessionXp("runecarver") ?? 0.0;
                double totalXpBefore = craft?.TotalXp ?? 0.0;
                int runesBefore = CountItems(stationScope.inv, "PT_RuneOfSpark");
                // Fills the GUI's craft fields directly and then invokes DoCrafting, so exactly
                // one rune is made without the craft button. Setting m_multiCrafting to false
                // keeps it to a single item.
                Traverse traverse = Traverse.Create(scope.gui);
                traverse.Field("m_craftRecipe").SetValue(recipeScope.recipe);
                traverse.Field("m_craftUpgradeItem").SetValue(null);
                traverse.Field("m_craftVariant").SetValue(0);
                traverse.Field("m_multiCrafting").SetValue(false);
                try
                {
                    AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(scope.gui, new object[] { p });
                }
                catch (Exception ex)
                {
                    // A method invoked by reflection wraps its exceptions, so the inner
                    // exception's message is logged when one exists.
                    Line("  crafting threw " + (ex.InnerException ?? ex).Message);
                }
                yield return W(0.5f);

                double runeXpAfter = craft?.ProfessionXp("runecarver") ?? 0.0;
                double totalXpAfter = craft?.TotalXp ?? 0.0;
                int runesAfter = CountItems(stationScope.inv, "PT_RuneOfSpark");
                if (runesAfter <= runesBefore)
                {
                    Line("  ! no rune made - why: " + stationScope.Why(ref scope));
                }
                // Passing needs at least one more rune, an XP gain in either runecarver or the
                // craft total, and runecarver in the professions.
                Check(runesAfter > runesBefore && (runeXpAfter > runeXpBefore || totalXpAfter > totalXpBefore) && professions.Contains("runecarver"), $"t1290 Rune of Spark at the table (station {RuneCarverTable.Is(stationScope.station)}): runes {runesBefore} -> {runesAfter}, professions [{string.Join(AgComma, professions)}], rune carver XP {runeXpBefore:0.##} -> {runeXpAfter:0.##}, craft tree XP {totalXpBefore:0.##} -> {totalXpAfter:0.##} (expected +1, runecarver, XP up)", ref scope);
                scope.gui.Hide();
                // The GUI is hidden and the station cleared before the table is destroyed, so
                // neither refers to the removed object.
                p.SetCraftingStation(null);
                ZNetScene.instance.Destroy(table);
            }
            Clear(p);
            // The summary covers every section, because all checks added to the same scope.
            Line("  fix1288: " + ((scope.bad == 0) ? "OK" : (scope.bad + " problem(s)")));
            Line("  errors: " + ErrStop());
        }
    }
}
