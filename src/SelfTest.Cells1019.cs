/*
 * Drives a coroutine that walks the player through a series of equipment-cell scenarios, each in
 * its own block that starts and ends by clearing the kit and resetting the rows. Every scenario
 * gives items, moves or equips them through State, EquipRows and the Humanoid calls, waits a few
 * frames or seconds for the game to settle, then hands one combined boolean and a readable detail
 * string to a local Check. Check counts failures in a counter shared by all blocks, and the method
 * ends by logging the failure total and the errors collected since ErrStart. The inventory GUI is
 * opened only around screenshots and closed again before the next block.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gear;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    // Runs inside the game: puts gear into the equipment cells, checks where it lands and whether it is worn,
    // then clears the kit again.
    public static partial class SelfTest
    {
        /// <summary>
        /// Coroutine to be run by a Unity coroutine runner; each yield hands control back to the
        /// game so equipping, queued actions and item moves can finish before the next read.
        /// ErrStart must come first and ErrStop last, so that the final line reports only errors
        /// raised during this run.
        /// </summary>
        static IEnumerator Cells1019Step(Player p)
        {
            ErrStart();
            int bad = 0;
            var inv = ((Humanoid)p).GetInventory();

            // Logs a passing line with the plain prefix, or a failing line tagged for search, and
            // bumps the shared bad counter that the final summary reads.
            void Check(bool got, string detail)
            {
                Line(got ? $"  PT {detail}" : $"  PT SELFTEST FAIL (cells): {detail}");
                if (!got) { bad++; }
            }

            // Fills only the visible backpack rows, never the hidden equipment rows below them,
            // with full stacks of stone, and skips cells that already hold something. Returns how
            // many stacks were actually added, which the log prints so a partly filled backpack
            // can be told from a full one.
            int FillBackpack()
            {
                var stone = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData;
                var n = 0;
                for (var y = 0; y < EquipRows.Visible(inv); y++)
                {
                    for (var x = 0; x < inv.m_width; x++)
                    {
                        if (inv.GetItemAt(x, y) != null) { continue; }
                        var it = stone.Clone();
                        // A full stack means no stone cell can take part of a later pickup, so any
                        // room found later must come from somewhere other than the stones.
                        it.m_stack = it.m_shared.m_maxStackSize;
                        if (inv.AddItem(it, it.m_stack, x, y)) { n++; }
                    }
                }
                return n;
            }

            // True only when every visible cell holds an item; with zero visible rows the loops
            // never run and it returns true.
            bool BackpackFull()
            {
                for (var y = 0; y < EquipRows.Visible(inv); y++)
                {
                    for (var x = 0; x < inv.m_width; x++)
                    {
                        if (inv.GetItemAt(x, y) == null) { return false; }
                    }
                }
                return true;
            }

            // Counts item drops lying anywhere in the scene by shared name; after a step it shows
            // whether gear fell on the ground instead of staying in the inventory.
            int OwnCount(string name) => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d.m_itemData.m_shared.m_name == name);

            string Prefab(Slot slot) => State.Prefab(EquipRows.At(p, slot));

            // Index 0 maps to Slot.Ring0, so RingAt(3) reads Slot.Ring0 + 3.
            ItemDrop.ItemData RingAt(int i) => EquipRows.At(p, Slot.Ring0 + i);

            // Starts from an empty kit and the default rows, and gives the game a short pause
            // before the first read.
            Clear(p);
            Rows();
            yield return W(0.4f);

            // ---- eight hidden rows under the backpack, ring.1 on the seventh and ring.9 on the eighth (t1019)
            var ringA = EquipRows.Pos(inv, Slot.Ring1);
            // Ring.1 and ring.9 are placed relative to the backpack height. With, say, 4 visible
            // rows the check expects ring.1 at y 10, ring.9 at y 11 and a total height of at least
            // 12.
            var ringB = EquipRows.Pos(inv, Slot.Ring9);
            Check(inv.m_height >= EquipRows.Visible(inv) + 8 && ringA.y == EquipRows.Visible(inv) + 6 && ringB.y == EquipRows.Visible(inv) + 7, $"rows: {8} hidden rows, height {inv.m_height}, backpack {EquipRows.Visible(inv)}, ring.1 at {ringA}, ring.9 at {ringB} (expected 8 rows, rings in the seventh and eighth)");

            // ---- a full backpack and one raspberry in the food cell: more raspberries are refused and the food cell does not grow (t1383)
            {
                Clear(p);
                yield return W(ArenaBumpsMax);
                // The belt is equipped before the food is placed, so the food cell is tested in
                // this equipped state.
                var belt = GiveRaw(p, "BeltStrength");
                ((Humanoid)p).EquipItem(belt, true);
                yield return W(0.8f);
                var food = GiveRaw(p, "Raspberry");
                // Exactly one raspberry goes into the food cell, so any growth of that stack by
                // the later pickup would show as a change from 1.
                food.m_stack = 1;
                State.Assign(p, Slot.Food0, food);
                yield return W(0.4f);
                var eaten = EquipRows.At(p, Slot.Food0);
                var stones = FillBackpack();
                yield return W(ArenaBumpsMax);
                // -1 stands in when the food cell is empty, so the log still prints a value and
                // the equality check cannot pass by accident on a real stack.
                var before = eaten != null ? eaten.m_stack : -1;
                var pick = ObjectDB.instance.GetItemPrefab("Raspberry").GetComponent<ItemDrop>().m_itemData.Clone();
                pick.m_stack = 5;
                // Both the query and the actual add must refuse the five raspberries; a refusal by
                // only one of them fails the check.
                var canAdd = inv.CanAddItem(pick, 5);
                var added = inv.AddItem(pick);
                yield return W(ArenaBumpsMax);
                var after = eaten != null ? eaten.m_stack : -1;
                // Lists every raspberry stack with its grid position and count, so a failure shows
                // where the pickup went.
                var at = string.Join(AgComma, inv.GetAllItems().Where(i => i.m_shared.m_name == pick.m_shared.m_name).Select(i => $"{i.m_gridPos}x{i.m_stack}"));
                Check(BackpackFull() && eaten != null && !canAdd && !added && after == before, $"t1383 full backpack ({stones} stacks, full {BackpackFull()}), 1 raspberry in the food cell: can add {canAdd}, added {added}, food cell {before} -> {after}, raspberries at [{at}] (expected False, False, unchanged)");
                Clear(p);
                Rows();
            }

            // ---- a helmet that breaks while worn comes off into its own cell with a full backpack, is put on again from there
            //      once repaired, and comes off by hand into its cell or, with room, into the backpack (t1342)
            {
                Clear(p);
                yield return W(ArenaBumpsMax);
                var helmet = GiveRaw(p, "HelmetBronze");
                ((Humanoid)p).EquipItem(helmet, true);
                yield return W(1.5f);
                var hsPos = EquipRows.Pos(inv, Slot.Helmet);
                var hsWorn = ((Humanoid)p).IsItemEquiped(helmet) && helmet.m_gridPos == hsPos;
                // The backpack is filled after the helmet is worn, so when the helmet comes off it
                // has nowhere to go but its own cell or the ground.
                var before = FillBackpack();
                // Zero durability makes the helmet broken before it is taken off.
                helmet.m_durability = 0;
                ((Humanoid)p).UnequipItem(helmet, false);
                yield return W(1.5f);
                // The item must still be in the inventory, at the helmet cell position, unworn,
                // and still the item State shows for the helmet cell.
                var brokenCells = inv.ContainsItem(helmet) && helmet.m_gridPos == hsPos && !((Humanoid)p).IsItemEquiped(helmet) && State.Shown(p, Slot.Helmet) == helmet;
                Check(hsWorn && brokenCells && OwnCount(helmet.m_shared.m_name) == 0, $"t1342 broken helmet with a full backpack ({before} stones): worn before {hsWorn}, still in its cell unworn {brokenCells}, shown {State.Shown(p, Slot.Helmet) == helmet}, dropped {OwnCount(helmet.m_shared.m_name)} (expected True, True, 0)");

                // The helmet is restored to full durability before it is used again from its cell.
                helmet.m_durability = helmet.GetMaxDurability();
                ((Humanoid)p).UseItem(inv, helmet, true);
                yield return W(2.0f);
                Check(((Humanoid)p).IsItemEquiped(helmet) && helmet.m_gridPos == hsPos, $"t1342 repaired and put on from its cell: worn {((Humanoid)p).IsItemEquiped(helmet)}, in the cell {helmet.m_gridPos == hsPos}");

                // Taking the helmet off by hand with the backpack still full must leave it in its
                // cell and drop nothing.
                State.Clear(p, Slot.Helmet);
                yield return W(2.0f);
                Check(BackpackFull() && !((Humanoid)p).IsItemEquiped(helmet) && helmet.m_gridPos == hsPos && OwnCount(helmet.m_shared.m_name) == 0, $"t1342 taken off by hand, backpack full {BackpackFull()}: worn {((Humanoid)p).IsItemEquiped(helmet)}, stays in its cell {helmet.m_gridPos == hsPos}, dropped {OwnCount(helmet.m_shared.m_name)} (expected False, True, 0)");

                // Removes every stone to open backpack room. ToList copies the matches first, so
                // removing does not change the sequence being walked.
                foreach (var st in inv.GetAllItems().Where(i => i.m_shared.m_name == "$item_stone").ToList()) { inv.RemoveItem(st); }
                ((Humanoid)p).UseItem(inv, helmet, true);
                yield return W(2.0f);
                State.Clear(p, Slot.Helmet);
                yield return W(2.0f);
                // With room, the helmet must leave the equipment cells altogether, which
                // EquipRows.Holds reports as false.
                Check(!((Humanoid)p).IsItemEquiped(helmet) && !EquipRows.Holds(p, helmet), $"t1342 taken off by hand with room: in the backpack {!EquipRows.Holds(p, helmet)} (expected True)");
                Clear(p);
                Rows();
            }

            // ---- a grave's contents come back with moved positions and still land in their cells, the helmet worn again,
            //      and the cell marks are cleared (t1361)
            {
                Clear(p);
                yield return W(ArenaBumpsMax);
                var beltA = GiveRaw(p, "BeltStrength");
                ((Humanoid)p).EquipItem(beltA, true);
                yield return W(0.8f);
                // A helmet is worn and a food and a tool item are assigned, so the grave carries
                // items that should all return to their cells.
                var crown = GiveRaw(p, "HelmetBronze");
                ((Humanoid)p).EquipItem(crown, true);
                yield return W(1.5f);
                var forBag = GiveRaw(p, "CookedMeat");
                State.Assign(p, Slot.Food0, forBag);
                var forTool = GiveRaw(p, "AxeBronze");
                State.Assign(p, Slot.Tool0, forTool);
                yield return W(0.5f);
                var armedBag = State.Prefab(EquipRows.At(p, Slot.Food0)) == "CookedMeat" && State.Prefab(EquipRows.At(p, Slot.Tool0)) == "AxeBronze";
                // Tombstones already in the scene are saved so the new grave can be found as the
                // one not in this list.
                var before1361 = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
                p.CreateTombStone();
                yield return W(0.8f);
                var grave = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).FirstOrDefault(g => !before1361.Contains(g));
                var graveInv = grave ? grave.GetComponent<Container>().GetInventory() : null;
                if (graveInv == null)
                {
                    Check(false, "t1361: no grave made");
                }
                else
                {
                    var col = 0;
                    // Rewrites each grave item's position to row 0, one column after another,
                    // wrapping at the grave width. With width 8 and 10 items the columns run 0 to
                    // 7, then 0 and 1, so saved positions cannot place the items.
                    foreach (var it in graveInv.GetAllItems()) { it.m_gridPos = new Vector2i(col++ % graveInv.m_width, 0); }
                    // Sets the fromGrave field on the Death type by name, so the move runs with
                    // that flag on. The finally block turns it off even if MoveAll throws, so the
                    // flag does not stay on for later moves.
                    var fromGrave = Traverse.Create(AccessTools.TypeByName("PassiveTree.Gear.Death")).Field("fromGrave");
                    fromGrave.SetValue(true);
                    try { inv.MoveAll(graveInv); }
                    finally { fromGrave.SetValue(false); }
                    yield return W(1.5f);
                    var graveHelm = EquipRows.At(p, Slot.Helmet);
                    var graveBack = Prefab(Slot.Food0) == "CookedMeat" && Prefab(Slot.Tool0) == "AxeBronze" && Prefab(Slot.Helmet) == "HelmetBronze" && graveHelm != null && ((Humanoid)p).IsItemEquiped(graveHelm);
                    // No item may still carry the cell mark key in its custom data after the
                    // pickup; null custom data counts as cleared.
                    var marksCleared = inv.GetAllItems().All(i => i.m_customData == null || !i.m_customData.ContainsKey("selnotix.equipment.v1.cell"));
                    Check(armedBag && graveBack && marksCleared, $"t1361 grave picked up with moved positions: food cell {Prefab(Slot.Food0)}, tool cell {Prefab(Slot.Tool0)}, helmet cell {Prefab(Slot.Helmet)} worn {graveHelm != null && ((Humanoid)p).IsItemEquiped(graveHelm)}, marks cleared {marksCleared} (expected CookedMeat, AxeBronze, HelmetBronze worn)");
                    // The test grave is removed through ZNetScene so it does not stay in the
                    // world.
                    if (grave) { ZNetScene.instance.Destroy(grave.gameObject); }
                }
                Clear(p);
                Rows();
            }

            // ---- drag & drop: a helmet dropped on its cell sits there at once and is worn after the equip bar; a ring the same
            {
                Clear(p);
                Rows();
                yield return W(ArenaBumpsMax);
                var helmet = GiveRaw(p, "HelmetBronze");
                var cellPos = EquipRows.Pos(inv, Slot.Helmet);
                var assigned = State.Assign(p, Slot.Helmet, helmet);
                // Waits one frame only; the helmet must already sit in its cell, but wearing it
                // should still be pending.
                yield return null;
                var inCell = helmet.m_gridPos == cellPos;
                var queued = p.IsEquipActionQueued(helmet);
                var wornAtOnce = ((Humanoid)p).IsItemEquiped(helmet);
                // Polls every 0.2 s for at most 6 s, about 30 polls, and stops as soon as the
                // helmet is worn.
                for (var waited = 0f; waited < 6f && !((Humanoid)p).IsItemEquiped(helmet); waited += 0.2f) { yield return W(0.2f); }
                // When the equip duration is zero or less, no queued action is required. The
                // helmet must not be worn in the frame right after the drop, yet must be worn
                // before the six second wait ends.
                Check(assigned && inCell && (queued || helmet.m_shared.m_equipDuration <= 0f) && !wornAtOnce && ((Humanoid)p).IsItemEquiped(helmet) && helmet.m_gridPos == cellPos, $"drag & drop helmet: in its cell at once {inCell}, equip queued {queued} (duration {helmet.m_shared.m_equipDuration:0.##} s), worn at once {wornAtOnce}, worn after {((Humanoid)p).IsItemEquiped(helmet)} (expected True, True, False, True)");

                // Tries the fire ring first and falls back to the physical ring, so the step runs
                // if either prefab gives an item.
                var ring = GiveRaw(p, "PT_Ring_Fire") ?? GiveRaw(p, "PT_Ring_Physical");
                if (ring == null)
                {
                    Line("  ring equip delay: SKIP, no ring prefab");
                }
                else
                {
                    var ringAssigned = State.Assign(p, Slot.Ring0, ring);
                    yield return null;
                    var inRing = EquipRows.At(p, Slot.Ring0);
                    // Not being in the worn ring list yet is only required when the ring has an
                    // equip duration.
                    var notWornYet = inRing != null && !UtilitySlots.Rings(p).Contains(inRing);
                    var hasDelay = ring.m_shared.m_equipDuration > 0f;
                    for (var waited = 0f; waited < 6f && inRing != null && !UtilitySlots.Rings(p).Contains(inRing); waited += 0.2f) { yield return W(0.2f); }
                    var wornAfter = inRing != null && UtilitySlots.Rings(p).Contains(inRing);
                    Check(ringAssigned && inRing != null && (notWornYet || !hasDelay) && wornAfter, $"drag & drop ring: in ring.0 {inRing != null}, not worn before the bar {notWornYet} (duration {ring.m_shared.m_equipDuration:0.##} s), worn after {wornAfter}");
                    // The inventory window is shown so the screenshot catches the doll with the
                    // ring in place, then it is hidden before the next block.
                    InventoryGui.instance.Show(null, 1);
                    yield return W(1.5f);
                    yield return Shot("cells-doll-ring", 0.5f);
                    InventoryGui.instance.Hide();
                    yield return W(ArenaBumpsMax);
                }
                Clear(p);
                Rows();
            }

            // ---- swaps: a helmet, a ring and a trinket dropped on an occupied cell take it over, the old one goes to the
            //      dropped one's spot, and nothing falls on the ground
            {
                Clear(p);
                Rows();
                yield return W(ArenaBumpsMax);
                var oldHelm = GiveRaw(p, "HelmetLeather");
                ((Humanoid)p).EquipItem(oldHelm, true);
                for (var waited = 0f; waited < 6f && !((Humanoid)p).IsItemEquiped(oldHelm); waited += 0.2f) { yield return W(0.2f); }
                yield return W(1f);
                var newHelm = GiveRaw(p, "HelmetBronze");
                // The new helmet's backpack position is read before the swap, because that is the
                // spot the old helmet is expected to take.
                var dropSpot = newHelm.m_gridPos;
                var helmSwapped = State.Assign(p, Slot.Helmet, newHelm);
                yield return null;
                // Read one frame after the swap: the old helmet must already be unworn, at the
                // dropped one's spot, and still in the inventory.
                var oldOff = !((Humanoid)p).IsItemEquiped(oldHelm) && oldHelm.m_gridPos == dropSpot && inv.ContainsItem(oldHelm);
                for (var waited = 0f; waited < 6f && !((Humanoid)p).IsItemEquiped(newHelm); waited += 0.2f) { yield return W(0.2f); }
                yield return W(0.6f);
                Check(helmSwapped && oldOff && ((Humanoid)p).IsItemEquiped(newHelm) && newHelm.m_gridPos == EquipRows.Pos(inv, Slot.Helmet) && oldHelm.m_gridPos == dropSpot, $"swap helmet: old off and at the dropped one's spot {oldOff}, new worn after the bar {((Humanoid)p).IsItemEquiped(newHelm)} in the cell {newHelm.m_gridPos == EquipRows.Pos(inv, Slot.Helmet)}");

                var swapRingA = GiveRaw(p, "PT_Ring_Physical");
                var swapRingB = GiveRaw(p, "PT_Ring_Fire") ?? GiveRaw(p, "PT_Ring_Frost");
                if (swapRingA == null || swapRingB == null)
                {
                    Line("  swap ring: SKIP, no ring prefabs");
                }
                else
                {
                    // The first ring is placed and worn before the second is dropped on ring.0, so
                    // the swap replaces a worn ring.
                    State.Assign(p, Slot.Ring0, swapRingA);
                    var oldRing = EquipRows.At(p, Slot.Ring0);
                    for (var waited = 0f; waited < 6f && oldRing != null && !UtilitySlots.Rings(p).Contains(oldRing); waited += 0.2f) { yield return W(0.2f); }
                    // The second ring's position is saved before the swap; the first ring must end
                    // up at that position and no longer be worn.
                    var ringSpot = swapRingB.m_gridPos;
                    var ringSwapped = State.Assign(p, Slot.Ring0, swapRingB);
                    yield return null;
                    var newRing = EquipRows.At(p, Slot.Ring0);
                    for (var waited = 0f; waited < 6f && newRing != null && !UtilitySlots.Rings(p).Contains(newRing); waited += 0.2f) { yield return W(0.2f); }
                    var oldBack = oldRing != null && oldRing.m_gridPos == ringSpot && inv.ContainsItem(oldRing) && !UtilitySlots.Rings(p).Contains(oldRing);
                    Check(ringSwapped && newRing == swapRingB && UtilitySlots.Rings(p).Contains(swapRingB) && oldBack, $"swap ring: new in ring.0 {newRing == swapRingB} worn {UtilitySlots.Rings(p).Contains(swapRingB)}, old at the dropped one's spot {oldBack}");
                }

                var trinketA = GiveRaw(p, "TrinketBronzeHealth");
                var trinketB = GiveRaw(p, "TrinketBronzeStamina");
                if (trinketA == null || trinketB == null)
                {
                    Line("  swap trinket: SKIP, no trinket prefabs");
                }
                else
                {
                    ((Humanoid)p).EquipItem(trinketA, true);
                    for (var waited = 0f; waited < 6f && !((Humanoid)p).IsItemEquiped(trinketA); waited += 0.2f) { yield return W(0.2f); }
                    yield return W(1f);
                    var trinketSpot = trinketB.m_gridPos;
                    var trinketSwapped = State.Assign(p, Slot.Trinket, trinketB);
                    yield return null;
                    for (var waited = 0f; waited < 6f && !((Humanoid)p).IsItemEquiped(trinketB); waited += 0.2f) { yield return W(0.2f); }
                    yield return W(0.6f);
                    Check(trinketSwapped && ((Humanoid)p).IsItemEquiped(trinketB) && !((Humanoid)p).IsItemEquiped(trinketA) && trinketA.m_gridPos == trinketSpot && inv.ContainsItem(trinketA), $"swap trinket: new worn {((Humanoid)p).IsItemEquiped(trinketB)}, old off {!((Humanoid)p).IsItemEquiped(trinketA)} at the dropped one's spot {trinketA.m_gridPos == trinketSpot}");
                }

                // The two helmet names are fixed; ring and trinket names are added only for items
                // that were actually given, so skipped steps add nothing to the ground count.
                var names = new[] { "$item_helmetleather", "$item_helmetbronze" }
                    .Concat(new[] { swapRingA, swapRingB, trinketA, trinketB }.Where(i => i != null).Select(i => i.m_shared.m_name))
                    .ToArray();
                var dropped = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => names.Contains(d.m_itemData.m_shared.m_name));
                Check(dropped == 0, $"swaps dropped nothing nearby ({dropped})");
                Clear(p);
                Rows();
            }

            // ---- rings: a ring goes into ring.0 and is worn as a ring, a stone and a marked non-ring are refused, the API
            //      knows ring.9, EquipmentSlots opens ring cells up to six, and a utility item marked as a ring stays a ring
            {
                Clear(p);
                yield return W(ArenaBumpsMax);
                // Falls back to a Demister marked as a ring when the fire ring prefab gives
                // nothing.
                var ring = GiveRaw(p, "PT_Ring_Fire") ?? GiveRaw(p, "Demister");
                if (ring != null)
                {
                    // Custom data can be null on a fresh item, so a dictionary is made before the
                    // ring mark is written.
                    if (ring.m_customData == null) { ring.m_customData = new Dictionary<string, string>(); }
                    ring.m_customData["selnotix.ring"] = "1";
                }
                var ringSet = ring != null && State.Assign(p, Slot.Ring0, ring);
                yield return W(0.6f);
                var inRing = EquipRows.At(p, Slot.Ring0);
                // Re-reads ring.0 on each poll, because the item in the cell may change while the
                // equip completes.
                for (var waited = 0f; waited < 6f && inRing != null && !UtilitySlots.Rings(p).Contains(inRing); waited += 0.2f)
                {
                    yield return W(0.2f);
                    inRing = EquipRows.At(p, Slot.Ring0);
                }
                var stone = GiveRaw(p, "Stone");
                // A stone must be refused by the ring.1 cell; a missing stone counts as a failure.
                var refused = stone != null && !State.Assign(p, Slot.Ring1, stone);
                var pearl = GiveRaw(p, "AmberPearl");
                if (pearl != null)
                {
                    if (pearl.m_customData == null) { pearl.m_customData = new Dictionary<string, string>(); }
                    pearl.m_customData["selnotix.ring"] = "1";
                }
                // A pearl carrying the ring mark must still not count as a ring item and must be
                // refused; when no pearl was given, only the stone result counts.
                refused = refused && (pearl == null || !State.IsRingItem(pearl) && !State.Assign(p, Slot.Ring1, pearl));
                Check(ringSet && inRing != null && State.IsRingItem(inRing) && UtilitySlots.Rings(p).Contains(inRing)
                    && refused
                    && Selnotix.Api.Equipment.Cell("ring.9") != null, $"rings: ring in ring.0 {inRing != null}, worn as a ring {inRing != null && UtilitySlots.Rings(p).Contains(inRing)}, a stone refused {refused}, API cell ring.9 {Selnotix.Api.Equipment.Cell("ring.9") != null}");

                // With no EquipmentSlots modifier two ring cells are expected to be open.
                var twoOn = State.RingCount(p);
                // A flat +2 to EquipmentSlots limited to rings should open ring.2 and ring.3,
                // giving four, with ring.4 still closed.
                Rows(new Mod(Stat.EquipmentSlots, 2, false) { Form = Form.Flat, Overs = new[] { Subject.Ring } });
                yield return W(0.4f);
                var fourOn = State.RingCount(p);
                Check(twoOn == 2 && fourOn == 4 && State.Enabled(p, Slot.Ring3) && !State.Enabled(p, Slot.Ring4), $"ring cells: open {twoOn} -> {fourOn} with EquipmentSlots +2 Ring, ring.3 open {State.Enabled(p, Slot.Ring3)}, ring.4 closed {!State.Enabled(p, Slot.Ring4)} (expected 2 -> 4)");
                Rows(new Mod(Stat.EquipmentSlots, 8, false) { Form = Form.Flat, Overs = new[] { Subject.Ring } });
                yield return W(0.4f);
                var atEight = State.RingCount(p);
                // Both +8 and +20 are expected to give six open ring cells, so the open count
                // stops at six however large the bonus.
                Rows(new Mod(Stat.EquipmentSlots, 20, false) { Form = Form.Flat, Overs = new[] { Subject.Ring } });
                yield return W(0.4f);
                var atMore = State.RingCount(p);
                Check(atEight == 6 && atMore == 6, $"ring cells: +8 Ring opens {atEight}, +20 still {atMore} (expected 6, 6: three fingers on each hand)");
                // Goes back to +2, so four ring cells are open for the utility check below.
                Rows(new Mod(Stat.EquipmentSlots, 2, false) { Form = Form.Flat, Overs = new[] { Subject.Ring } });
                yield return W(0.4f);

                var util = GiveRaw(p, "Demister");
                if (util != null)
                {
                    if (util.m_customData == null) { util.m_customData = new Dictionary<string, string>(); }
                    util.m_customData["selnotix.ring"] = "1";
                    ((Humanoid)p).EquipItem(util, true);
                    yield return W(0.6f);
                    // Looks for the item in ring cells 0 through 4; RingAt maps each index to its
                    // ring slot.
                    var inRingCell = Enumerable.Range(0, 5).Select(RingAt).ToList().Any(i => i == util);
                    // A utility item marked as a ring must sit in a ring cell and nowhere else:
                    // the vanilla utility slot, the wisp cell and the belt cell stay empty, and
                    // the item is neither a belt nor given a utility slot.
                    var utilOk = inRingCell && ((Humanoid)p).m_utilityItem == null && EquipRows.At(p, Slot.UtilityWisp) == null && EquipRows.At(p, Slot.Belt) == null && !State.IsBelt(util)
                        && !State.UtilitySlotFor(util).HasValue;
                    Check(utilOk, $"ring of Utility type: in a ring cell {inRingCell}, vanilla utility slot {(((Humanoid)p).m_utilityItem != null ? State.Prefab(((Humanoid)p).m_utilityItem) : "empty")}, wisp cell {EquipRows.At(p, Slot.UtilityWisp) != null}, belt {State.IsBelt(util)} (expected True, empty, False, False)");
                }

                // ---- the window with a trinket and the rings on, then with six ring cells open
                var trinket = GiveRaw(p, "TrinketBronzeHealth") ?? GiveRaw(p, "TrinketBronzeStamina");
                if (trinket != null) { ((Humanoid)p).EquipItem(trinket, true); }
                foreach (var r in new[] { "PT_Ring_Fire", "PT_Ring_Frost" })
                {
                    // A ring is given only when its prefab exists, so a missing ring prefab skips
                    // that ring instead of giving nothing.
                    var worn = ObjectDB.instance.GetItemPrefab(r) != null ? GiveRaw(p, r) : null;
                    if (worn != null) { ((Humanoid)p).EquipItem(worn, true); }
                }
                InventoryGui.instance.Show(null, 1);
                yield return W(1.5f);
                foreach (var it in ((Humanoid)p).GetInventory().GetAllItems().ToList())
                {
                    // Removes the items marked as rings in the earlier steps that are not real
                    // ring prefabs, so the screenshot shows only genuine rings. ToList copies the
                    // items first because the loop removes from the same inventory.
                    if (State.IsRingItem(it) && (it.m_dropPrefab == null || !it.m_dropPrefab.name.StartsWith("PT_Ring")))
                    {
                        ((Humanoid)p).GetInventory().RemoveItem(it);
                    }
                }
                yield return W(0.5f);
                yield return Shot("cells-window", 0.5f);
                // +8 should open exactly six ring cells, ring.0 to ring.5, with ring.6 closed,
                // before the second screenshot.
                Rows(new Mod(Stat.EquipmentSlots, 8, false) { Form = Form.Flat, Overs = new[] { Subject.Ring } });
                yield return W(0.6f);
                Check(State.Enabled(p, Slot.Ring5) && !State.Enabled(p, Slot.Ring6), $"ring.5 open, ring.6 closed with +8: {State.Enabled(p, Slot.Ring5)}, {!State.Enabled(p, Slot.Ring6)}");
                yield return Shot("cells-window-6rings", 0.5f);
                Rows();
                InventoryGui.instance.Hide();
                yield return W(ArenaBumpsMax);
                Clear(p);
            }

            Rows();
            // The summary counts only checks that failed; skipped steps log their own lines and
            // never add to the count.
            Line("  cells1019: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
