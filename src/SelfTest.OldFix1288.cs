/*
 * Runs a self-test coroutine for the player in three stages: moving food and a helmet from a
 * freshly spawned chest into equipment-window cells, replacing held one-handed items when a third
 * is equipped, and crafting a rune at a spawned table. Each stage resets the player with Clear and
 * Rows, hands out items with Give, acts through the game's inventory GUI or Player calls, yields
 * to let the game apply the change, then compares before and after states in Check. Every Check
 * shares the bad counter by reference, and the run is bracketed by ErrStart at the start and
 * ErrStop at the end, whose result is printed last.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // t1288 food and armour from an open chest into the equipment window, t1289 the horn in either hand,
        // the order in which paired weapons are replaced, and t1290 a rune crafted at its table
        static IEnumerator Fix1288(Player p)
        {
            ErrStart();
            // Passed by ref to every Check below; the closing summary prints OK only when it is
            // still 0.
            int bad = 0;
            var gui = InventoryGui.instance;
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return W(0.3f);

            // The belt is worn first, and the log records the food cell count and whether Food0 is
            // enabled, so the drop results below can be read against that state.
            var belt = Give(p, "BeltStrength");
            if (belt != null)
                p.EquipItem(belt, true);
            yield return W(0.5f);
            Line(string.Format("  belt worn {0}, food cells {1}, food 1 open {2}",
                belt != null && p.IsItemEquiped(belt), Gear.State.FoodCount(p), Gear.State.Enabled(p, Gear.Slot.Food0)));
            // Removes every wood chest within 15 units, so the chest spawned 2 units ahead is the
            // only one nearby.
            foreach (var old in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (old != null && Utils.GetPrefabName(old.gameObject) == "piece_chest_wood"
                    && Vector3.Distance(old.transform.position, p.transform.position) < 15f)
                    ZNetScene.instance.Destroy(old.gameObject);
            }
            yield return W(0.3f);

            var chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),
                p.transform.position + Fw(p) * 2f, Quaternion.identity);
            yield return W(0.5f);
            var container = chest.GetComponent<Container>();
            var box = container.GetInventory();
            // These counts feed the expectations below: 5 meat, 3 deer meat and 1 helmet.
            box.AddItem(ObjectDB.instance.GetItemPrefab("CookedMeat"), 5);
            box.AddItem(ObjectDB.instance.GetItemPrefab("CookedDeerMeat"), 3);
            box.AddItem(ObjectDB.instance.GetItemPrefab("HelmetLeather"), 1);
            gui.Show(container, 1);
            yield return W(1f);

            var sheet = Gear.Module.CurrentSheet;
            Line(string.Format("  chest open {0}, equipment window {1}", gui.m_currentContainer == container, sheet != null && sheet.Alive));
            if (sheet == null)
                Check(false, "t1288 no equipment window", ref bad);
            else
            {
                var bag = p.GetInventory();
                // First throws if nothing matches, but the meat was just added above.
                var meat = box.GetAllItems().First(i => i.m_dropPrefab.name == "CookedMeat");
                int before = Count(box, "CookedMeat");
                // Drags a single meat off the stack; with 5 in the chest the check expects the
                // cell to hold x1, the chest to go 5 -> 4, and the cursor to be empty.
                gui.SetupDragItem(meat, box, 1);
                sheet.TestDrop(Gear.Slot.Food0);
                yield return W(0.3f);

                var cell = Gear.EquipRows.At(p, Gear.Slot.Food0);
                int after = Count(box, "CookedMeat");
                Check(cell != null && cell.m_dropPrefab.name == "CookedMeat" && cell.m_stack == 1 && after == before - 1 && gui.m_dragItem == null,
                    string.Format("t1288 1 cooked meat chest -> food cell 1: cell {0}, chest {1} -> {2}, cursor empty {3} (expected CookedMeat x1, -1, True)",
                        cell != null ? cell.m_dropPrefab.name + " x" + cell.m_stack : "empty", before, after, gui.m_dragItem == null), ref bad);

                // Drags the whole remaining stack: 1 already in the cell plus 4 dragged gives the
                // expected cell x5 and chest 0.
                meat = box.GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == "CookedMeat");
                if (meat != null)
                {
                    gui.SetupDragItem(meat, box, meat.m_stack);
                    sheet.TestDrop(Gear.Slot.Food0);
                    yield return W(0.3f);
                }
                cell = Gear.EquipRows.At(p, Gear.Slot.Food0);
                Check(cell != null && cell.m_stack == 5 && Count(box, "CookedMeat") == 0,
                    string.Format("t1288 rest of the stack onto the cell: cell x{0}, chest {1} (expected 5, 0)", cell?.m_stack, Count(box, "CookedMeat")), ref bad);

                // Dropping deer meat onto the occupied meat cell expects a swap: the cell becomes
                // deer x3 and the 5 meat return to the chest.
                var deer = box.GetAllItems().First(i => i.m_dropPrefab.name == "CookedDeerMeat");
                // Totals are summed over chest and player inventory, so the check catches items
                // created or lost by the swap.
                int meatBefore = Count(box, "CookedMeat") + Count(bag, "CookedMeat");
                int deerBefore = Count(box, "CookedDeerMeat") + Count(bag, "CookedDeerMeat");
                gui.SetupDragItem(deer, box, deer.m_stack);
                sheet.TestDrop(Gear.Slot.Food0);
                yield return W(0.3f);

                cell = Gear.EquipRows.At(p, Gear.Slot.Food0);
                int meatAfter = Count(box, "CookedMeat") + Count(bag, "CookedMeat");
                int deerAfter = Count(box, "CookedDeerMeat") + Count(bag, "CookedDeerMeat");
                Check(cell != null && cell.m_dropPrefab.name == "CookedDeerMeat" && cell.m_stack == 3 && Count(box, "CookedMeat") == 5
                    && meatAfter == meatBefore && deerAfter == deerBefore,
                    string.Format("t1288 deer meat x3 onto the meat cell: cell {0}, meat in chest {1}, meat {2} -> {3}, deer {4} -> {5} (expected CookedDeerMeat x3, 5, equal, equal)",
                        cell != null ? cell.m_dropPrefab.name + " x" + cell.m_stack : "empty", Count(box, "CookedMeat"), meatBefore, meatAfter, deerBefore, deerAfter), ref bad);

                var helmet = box.GetAllItems().First(i => i.m_dropPrefab.name == "HelmetLeather");
                gui.SetupDragItem(helmet, box, 1);
                sheet.TestDrop(Gear.Slot.Helmet);
                // Polls every 0.2 s for up to 8 s of real time until the leather helmet is worn,
                // instead of one fixed wait.
                float start = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - start < 8f && (p.m_helmetItem == null || p.m_helmetItem.m_dropPrefab.name != "HelmetLeather"))
                    yield return W(0.2f);
                Check(p.m_helmetItem != null && p.m_helmetItem.m_dropPrefab.name == "HelmetLeather" && Count(box, "HelmetLeather") == 0,
                    string.Format("t1288 leather helmet chest -> helmet cell: worn {0}, in chest {1} (expected HelmetLeather, 0)",
                        p.m_helmetItem?.m_dropPrefab?.name ?? "nothing", Count(box, "HelmetLeather")), ref bad);
                // Clears the drag item so the cursor carries nothing when the window is hidden.
                gui.SetupDragItem(null, null, 1);
            }
            gui.Hide();
            yield return W(0.3f);
            ZNetScene.instance.Destroy(chest);

            // Runs twice, first with the horn wielded first (main hand), then with the axe wielded
            // first.
            foreach (bool hornMain in new[] { true, false })
            {
                Clear(p);
                // Both hand-order checks run with a single FreeDualWield mod active.
                Rows(new[] { new Mod(Stat.FreeDualWield, 1f, false) });
                yield return W(0.4f);
                var horn = Give(p, "pov_companion_whistle");
                var axe = Give(p, "AxeBronze");
                var sword = Give(p, "SwordBronze");
                if (horn == null || axe == null || sword == null)
                {
                    Check(false, "t1289 items missing", ref bad);
                    // Records the failure and skips this round.
                    continue;
                }
                // Equip order decides the hands: when hornMain is true, horn then axe, otherwise
                // axe then horn.
                yield return Wield(p, hornMain ? horn : axe, 4f);
                yield return W(0.2f);
                yield return Wield(p, hornMain ? axe : horn, 4f);
                yield return W(0.3f);
                // Captured before the sword is equipped, so the message shows both hands before
                // and after.
                string held = "right " + p.m_rightItem?.m_dropPrefab?.name + ", left " + p.m_leftItem?.m_dropPrefab?.name;
                p.UseItem(p.GetInventory(), sword, true);
                yield return W(0.6f);
                // In either order the sword must push out the horn, which stays in the inventory,
                // while the axe stays equipped.
                Check(p.IsItemEquiped(sword) && !p.IsItemEquiped(horn) && p.GetInventory().ContainsItem(horn) && p.IsItemEquiped(axe),
                    "t1289 horn " + (hornMain ? "in the main hand" : "in the off hand") + " (" + held + "), equip a sword: right "
                    + p.m_rightItem?.m_dropPrefab?.name + ", left " + p.m_leftItem?.m_dropPrefab?.name + AgComma
                    + string.Format("sword worn {0}, horn worn {1}, horn in the bag {2}, axe kept {3} (expected True, False, True, True)",
                        p.IsItemEquiped(sword), p.IsItemEquiped(horn), p.GetInventory().ContainsItem(horn), p.IsItemEquiped(axe)), ref bad);
            }

            Clear(p);
            Rows(new[] { new Mod(Stat.FreeDualWield, 1f, false) });
            yield return W(0.4f);
            var pairAxe = Give(p, "AxeBronze");
            var knife = Give(p, "KnifeCopper");
            var pairSword = Give(p, "SwordBronze");
            var mace = Give(p, "MaceBronze");
            if (pairAxe == null || knife == null || pairSword == null || mace == null)
                Check(false, "pair order: items missing", ref bad);
            else
            {
                // Axe first, knife second, so the axe is the older of the pair.
                yield return Wield(p, pairAxe, 4f);
                yield return W(0.2f);
                p.UseItem(p.GetInventory(), knife, true);
                yield return W(0.5f);
                string pairHeld = "right " + p.m_rightItem?.m_dropPrefab?.name + ", left " + p.m_leftItem?.m_dropPrefab?.name;
                // The sword should replace the older axe and keep the knife.
                p.UseItem(p.GetInventory(), pairSword, true);
                yield return W(0.5f);
                Check(p.IsItemEquiped(pairSword) && p.IsItemEquiped(knife) && !p.IsItemEquiped(pairAxe),
                    "pair order: axe then knife (" + pairHeld + "), equip a sword: right " + p.m_rightItem?.m_dropPrefab?.name
                    + ", left " + p.m_leftItem?.m_dropPrefab?.name + " (expected the axe - older - replaced, knife kept)", ref bad);
                // After that swap the knife is the older item, so the mace should replace it and
                // keep the sword.
                p.UseItem(p.GetInventory(), mace, true);
                yield return W(0.5f);
                Check(p.IsItemEquiped(mace) && p.IsItemEquiped(pairSword) && !p.IsItemEquiped(knife),
                    "pair order: then a mace: right " + p.m_rightItem?.m_dropPrefab?.name + ", left " + p.m_leftItem?.m_dropPrefab?.name
                    + " (expected the knife - now older - replaced, sword kept)", ref bad);
            }
            Clear(p);
            // Clears the mods before the crafting stage.
            Rows(Array.Empty<Mod>());
            yield return W(0.3f);

            // A missing prefab leaves runeDrop null and so the recipe null; both are reported in
            // the failure message.
            var runeDrop = ObjectDB.instance.GetItemPrefab("PT_RuneOfSpark")?.GetComponent<ItemDrop>();
            var recipe = runeDrop != null ? ObjectDB.instance.GetRecipe(runeDrop.m_itemData) : null;
            var tablePrefab = ZNetScene.instance.GetPrefab("PT_RuneCarverTable");
            if (recipe == null || tablePrefab == null)
                Check(false, string.Format("t1290 rune recipe {0}, table prefab {1}", recipe != null, tablePrefab != null), ref bad);
            else
            {
                // Places the table ArenaFlat ahead, drops it to the solid height when one is
                // found, and turns it to face the player.
                var at = p.transform.position + p.transform.forward * ArenaFlat;
                if (ZoneSystem.instance.GetSolidHeight(at, out float ground, 1000))
                    at.y = ground;
                var table = UnityEngine.Object.Instantiate(tablePrefab, at, Quaternion.LookRotation(-p.transform.forward));
                yield return W(1f);

                var station = table.GetComponentInChildren<CraftingStation>();
                if (station != null)
                {
                    // Clears the roof and fire requirements so the spawn spot cannot block
                    // crafting.
                    station.m_craftRequireRoof = false;
                    station.m_craftRequireFire = false;
                }
                // Taken before crafting; the final check requires runecarver among these
                // professions.
                var professions = CraftWorkRuntime.Professions(recipe).ToArray();
                var inv = p.GetInventory();
                foreach (var req in recipe.m_resources)
                {
                    if (req?.m_resItem == null)
                        continue;
                    string name = req.m_resItem.name;
                    // Twice the level 1 amount, at least 1 each: an amount of 3 gives want 6.
                    int want = Mathf.Max(1, req.GetAmount(1)) * 2;
                    while (Count(inv, name) < want)
                    {
                        var given = Give(p, name);
                        if (given == null)
                            break;
                        // Sets the new stack to what is still missing, capped at the max stack:
                        // with want 6 and 2 already held apart from the new item, the stack
                        // becomes 4. The loop stops if Give returns null.
                        given.m_stack = Mathf.Max(1, Mathf.Min(given.m_shared.m_maxStackSize, want - (Count(inv, name) - given.m_stack)));
                    }
                }
                // Stacks were changed directly, so the inventory is told it changed.
                inv.Changed(false, false);
                if (!p.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name))
                    AccessTools.Method(typeof(Player), "AddKnownRecipe").Invoke(p, new object[] { recipe });
                if (station != null)
                    p.SetCraftingStation(station);
                gui.Show(null, 3);
                yield return W(1f);

                // If the station did not stick after the first show, it is set and the GUI shown
                // once more.
                if (station != null && p.GetCurrentCraftingStation() != station)
                {
                    p.SetCraftingStation(station);
                    gui.Show(null, 3);
                    yield return W(0.5f);
                }
                // Selects the recipe by its index in the available list; at -1 SetRecipe is
                // skipped.
                int index = gui.m_availableRecipes.FindIndex(pair => pair.Recipe == recipe);
                if (index >= 0)
                    AccessTools.Method(typeof(InventoryGui), "SetRecipe").Invoke(gui, new object[] { index, false });
                yield return W(0.3f);

                Line("  before: " + CraftBlocker(p, gui, recipe, station, inv, index));
                // With no current progress, every XP reading falls back to 0.
                var craft = Progress.Current?.Craft;
                double xpBefore = craft?.ProfessionXp("runecarver") ?? 0d;
                double totalBefore = craft?.TotalXp ?? 0d;
                int runesBefore = Count(inv, "PT_RuneOfSpark");
                // Writes the GUI's private craft fields, this recipe with no upgrade item, variant
                // 0 and no multi-craft, before DoCrafting is invoked by reflection.
                var fields = Traverse.Create(gui);
                fields.Field("m_craftRecipe").SetValue(recipe);
                fields.Field("m_craftUpgradeItem").SetValue(null);
                fields.Field("m_craftVariant").SetValue(0);
                fields.Field("m_multiCrafting").SetValue(false);
                try
                {
                    AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { p });
                }
                catch (Exception ex)
                {
                    // MethodInfo.Invoke wraps the thrown exception in a TargetInvocationException,
                    // so the inner message is logged when present.
                    Line("  crafting threw " + (ex.InnerException ?? ex).Message);
                }
                yield return W(0.5f);

                double xpAfter = craft?.ProfessionXp("runecarver") ?? 0d;
                double totalAfter = craft?.TotalXp ?? 0d;
                int runesAfter = Count(inv, "PT_RuneOfSpark");
                // Logs the blocking reason only when no rune was made.
                if (runesAfter <= runesBefore)
                    Line("  ! no rune made - why: " + CraftBlocker(p, gui, recipe, station, inv, index));
                // Passes when the rune count rises, either the rune carver XP or the total craft
                // XP rises, and runecarver is among the professions.
                Check(runesAfter > runesBefore && (xpAfter > xpBefore || totalAfter > totalBefore) && professions.Contains("runecarver"),
                    string.Format("t1290 Rune of Spark at the table (station {0}): runes {1} -> {2}, professions [{3}], rune carver XP {4:0.##} -> {5:0.##}, craft tree XP {6:0.##} -> {7:0.##} (expected +1, runecarver, XP up)",
                        RuneCarverTable.Is(station), runesBefore, runesAfter, string.Join(AgComma, professions), xpBefore, xpAfter, totalBefore, totalAfter), ref bad);
                // Closes the GUI, clears the crafting station and removes the table.
                gui.Hide();
                p.SetCraftingStation(null);
                ZNetScene.instance.Destroy(table);
            }

            Clear(p);
            // Summary: OK when no Check failed, otherwise the count of problems.
            Line("  fix1288: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
