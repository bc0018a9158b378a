/*
 * Runs a Unity coroutine that takes a player through a fixed sequence of equipment scenarios,
 * records each outcome with ElCheck, and ends with a summary of elBad and the errors collected
 * between ErrStart and ErrStop. Each block builds its setup with Give, ElTool, ElPut or ElFill,
 * waits on ElSettle or real-time delays, and reads back where items ended up. It then clears the
 * player and the ground so the next block starts empty. Blocks share inv, elBad and reused locals
 * such as utils, before, until and grave, and Rows calls switch modifiers on and off between them,
 * so the block order matters. When Gear.Module.On is false the coroutine stops at once and checks
 * nothing.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // equipment: belt lines, unequip and pickup with a full backpack, death and the grave, stack marks, sort,
        // placing stacks into a chest, the hotbar.
        static IEnumerator EquipLogicStep(Player p)
        {
            ErrStart();
            // elBad is reset here and printed in the closing summary, so the reported count covers
            // only this run of checks.
            elBad = 0;
            // inv is fetched once and used in every block, including after ElDie and the grave
            // pickup, so all counts below are read from this one Inventory object.
            var inv = p.GetInventory();

            // The message names Gear.Module.Foreign when it is non-null and falls back to the word
            // "setting" otherwise.
            if (!Gear.Module.On)
            {
                Line("  ! equipment system is off (" + (Gear.Module.Foreign ?? "setting") + "): nothing to check");
                yield break;
            }

            // parallel belt lines
            ElClearGround(p);
            // The ground and the player are both emptied before the first block, so later ElGround
            // and item counts start from zero.
            Clear(p);
            Rows();                                                               // our modifiers are off
            // Each batch of changes is followed by a yield on ElSettle before anything is read
            // back.
            yield return ElSettle();

            var belt = Give(p, "BeltStrength");                                   // Megingjord
            var wishbone = Give(p, "Wishbone");                                   // utility paper
            var wisp = Give(p, "Demister");                                       // utility paper
            var byName = CloneWithCarry(wishbone, "$item_beltymir_TW", 0f);                  // a belt by name - the name patch makes it a cell
            var ring = CloneWithCarry(wishbone, "$item_ringofstrength", 50f);                // carry weight only: a belt
            var backpack = CloneWithCarry(wishbone, "$item_backpack_leather", 100f);         // a backpack: not a belt
            // The expected pattern is True False False True True False: only Megingjord, the
            // by-name belt and the 50 carry-weight ring count as belts. The message prints every
            // result, so a failure shows which item was classified wrongly.
            ElCheck(Gear.State.IsBelt(belt) && !Gear.State.IsBelt(wishbone) && !Gear.State.IsBelt(wisp)
                    && Gear.State.IsBelt(byName) && Gear.State.IsBelt(ring) && !Gear.State.IsBelt(backpack),
                "t1204 belt? Megingjord " + Gear.State.IsBelt(belt) + ", wishbone " + Gear.State.IsBelt(wishbone)
                    + ", wisp " + Gear.State.IsBelt(wisp) + ", «Ymir belt» (by name) " + Gear.State.IsBelt(byName)
                    + ", carry-weight utility " + Gear.State.IsBelt(ring) + ", carry-weight backpack "
                    + Gear.State.IsBelt(backpack) + " (expected True False False True True False)");
            // Because the by-name item is a belt, it must get no utility slot and the message
            // prints "none (belt cell)". The wishbone and the wisp must each map to their own
            // utility slot.
            ElCheck(!Gear.State.UtilitySlotFor(byName).HasValue
                    && Gear.State.UtilitySlotFor(wishbone) == Gear.Slot.UtilityWishbone
                    && Gear.State.UtilitySlotFor(wisp) == Gear.Slot.UtilityWisp,
                "t1204 utility cell for: Ymir belt " + (Gear.State.UtilitySlotFor(byName)?.ToString() ?? "none (belt cell)")
                    + ", wishbone " + Gear.State.UtilitySlotFor(wishbone)
                    + ", wisp " + Gear.State.UtilitySlotFor(wisp));
            // All three go on one after another. The next check expects the game's single
            // m_utilityItem field to hold only the belt, while the wishbone and the wisp are found
            // in their own Gear rows.
            p.EquipItem(belt);
            p.EquipItem(wishbone);
            p.EquipItem(wisp);
            yield return ElSettle();
            // The game slot and Gear.State must both report the belt, and EquipRows must return
            // the exact same wishbone and wisp objects, since the comparison is by reference.
            ElCheck(p.m_utilityItem == belt && Gear.State.Item(p, Gear.Slot.Belt) == belt
                    && Gear.EquipRows.At(p, Gear.Slot.UtilityWishbone) == wishbone
                    && Gear.EquipRows.At(p, Gear.Slot.UtilityWisp) == wisp,
                "t1204 worn together: belt " + ElWhere(p, belt) + ", wishbone " + ElWhere(p, wishbone)
                    + ", wisp " + ElWhere(p, wisp) + "; game utility slot holds "
                    + (p.m_utilityItem?.m_shared.m_name ?? "nothing"));
            Object.Destroy(ring.m_shared.m_equipStatusEffect);                    // made up for the test: no item buff lost
            Object.Destroy(backpack.m_shared.m_equipStatusEffect);
            // The locals are nulled so that they keep no references once the items are cleared,
            // and none of them is read again.
            belt = wishbone = wisp = null;
            byName = ring = backpack = null;
            Clear(p);
            yield return ElSettle();

            // unequip with a full backpack drops the piece on the ground (t1201)
            var helmetItem = Give(p, "HelmetBronze");
            // The helmet is equipped before the bag is filled, so it is worn rather than taking a
            // cell, and ElFill can then take every free cell.
            p.EquipItem(helmetItem);
            yield return ElSettle();
            // ElFill returns the fillers it created, and only their Count is used, in the message.
            var utils = ElFill(p, "SwordBronze");                                 // a full backpack: nothing is free
            yield return ElSettle();

            // The worn helmet still counts in GetAllItems. For example, if before is 33 and the
            // helmet drops, after must be 32 and the ground count must rise from 0 to 1.
            var before = inv.GetAllItems().Count;
            var helmetsBefore = ElGround(p, "HelmetBronze");
            // Its location is captured now, because once the helmet is dropped ElWhere can no
            // longer report its cell.
            var where = ElWhere(p, helmetItem);
            // The helmet is not unequipped through the player here. The loop below polls every
            // frame until IsItemEquiped turns false.
            Gear.State.Clear(p, Gear.Slot.Helmet);                                // un-cell it: the way off a line is right click
            // The wait is capped at 6 seconds of game time. If the helmet is still worn by then,
            // the check fails on the worn flag instead of waiting forever.
            var until = Time.time + 6f;
            while (Time.time < until && p.IsItemEquiped(helmetItem))
                yield return null;
            // The extra real-time wait of ArenaFlat gives the dropped helmet time to appear before
            // ElGround counts it.
            yield return new WaitForSecondsRealtime(ArenaFlat);
            var after = inv.GetAllItems().Count;
            var helmetsAfter = ElGround(p, "HelmetBronze");
            var inBag = inv.ContainsItem(helmetItem);
            // All four conditions must hold: not worn, not in the bag, exactly one more helmet on
            // the ground, and exactly one fewer item in the inventory.
            ElCheck(!p.IsItemEquiped(helmetItem) && !inBag && helmetsAfter == helmetsBefore + 1 && after == before - 1,
                "t1201 helmet " + where + " -> right click with a full backpack (" + utils.Count
                    + " fillers): in inventory " + inBag + ", worn " + p.IsItemEquiped(helmetItem)
                    + ", items " + before + " -> " + after + ", helmets on the ground "
                    + helmetsBefore + " -> " + helmetsAfter + " (expected not in inventory, on the ground +1)");
            helmetItem = null;
            utils = null;
            where = null;
            // The dropped helmet is removed here, so it cannot inflate ElGround counts in later
            // blocks.
            ElClearGround(p);
            Clear(p);
            yield return ElSettle();

            // a dropped item on the ground nearby is no longer pulled into a full inventory (t1206)
            utils = ElFill(p, "SwordBronze");
            yield return ElSettle();
            // This is the prefab's own ItemData. It is used only to ask CanAddItem, while the
            // actual drop below uses a clone.
            var stone = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData;
            var canBefore = inv.CanAddItem(stone, 1);                             // false: the hidden empty cells are not room
            // The drop point is 1.6 m in front of the player and raised by ArenaBumpsMax.
            var spot = p.transform.position + p.transform.forward * 1.6f + Vector3.up * ArenaBumpsMax;
            var stoneData = stone.Clone();                                        // the player is told when an item is picked up, so never the live prefab
            stoneData.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Stone");
            // DropItem can yield nothing. Every later use tests stoneDrop first and records a
            // distance of -1 when it is missing.
            var stoneDrop = ItemDrop.DropItem(stoneData, 1, spot, Quaternion.identity);
            yield return new WaitForSecondsRealtime(0.6f);
            // The distance is measured to a point one metre above the player's position, both now
            // and 1.5 s later.
            var before1 = stoneDrop ? Vector3.Distance(stoneDrop.transform.position, p.transform.position + Vector3.up) : -1f;
            yield return new WaitForSecondsRealtime(1.5f);                        // long enough for a magnet pass
            var after1 = stoneDrop ? Vector3.Distance(stoneDrop.transform.position, p.transform.position + Vector3.up) : -1f;
            // The check passes only if the stone stayed more than 0.5 m away and came no closer
            // than ArenaBumpsMax. For example, before1 1.9 m and after1 1.7 m passes only if
            // ArenaBumpsMax is at least 0.2.
            ElCheck(!canBefore && stoneDrop && after1 > 0.5f && after1 >= before1 - ArenaBumpsMax,
                "t1206 full backpack (" + utils.Count + " fillers, empty hidden cells): can add a stone " + canBefore
                    + "; stone on the ground " + (stoneDrop ? "yes" : "no") + ", distance " + before1.ToString("0.00") + " m -> "
                    + after1.ToString("0.00") + " m after 1.5 s (expected False, not pulled in)");
            utils = null;
            stoneDrop = null;
            ElClearGround(p);
            Clear(p);
            // Rows() is called with no modifiers before the next block turns one on, so this block
            // starts from a known state.
            Rows();
            yield return ElSettle();

            // an equipped bound item: gone from the bag, back on the same cells after respawn (t1205)
            Rows(new Mod(Stat.BoundGear, 1f));                                    // turn the penalty up: never touches what we keep
            yield return new WaitForSecondsRealtime(0.4f);
            helmetItem = Give(p, "HelmetBronze");
            p.EquipItem(helmetItem);
            // ElTool returns the tool it placed, and that reference is compared against EquipRows
            // after death.
            var hammer = ElTool(p, "Hammer", Gear.Slot.Tool5);                    // the second cell of its line
            var axe = ElTool(p, "AxeBronze", Gear.Slot.Tool0);                    // the first cell of its line
            var wb = Give(p, "Wishbone");                                         // utility paper
            p.EquipItem(wb);
            // ElPut returns the item that ends up in the food cell, which is why its result is
            // kept instead of the Give result.
            var food = ElPut(p, Give(p, "CookedMeat"), Gear.Slot.Food0);          // vanilla grave belongings: never bound
            // The wood is never stored. It only adds one unworn item that the message expects the
            // hard penalty to delete.
            Give(p, "Wood");
            yield return ElSettle();
            // The cell description is built before death, so the message can show before and after
            // side by side.
            var cells = "helmet " + ElWhere(p, helmetItem) + ", hammer " + ElWhere(p, hammer)
                + ", axe " + ElWhere(p, axe) + ", wishbone " + ElWhere(p, wb) + ", food " + ElWhere(p, food);
            var held = inv.GetAllItems().Count;
            yield return ElDie(p, true);
            var grave = ElGrave(p);
            // gravelen stays 0 when ElGrave finds no grave, and it is used only in the message.
            var gravelen = grave ? grave.GetComponent<Container>().GetInventory().NrOfItems() : 0;
            // Only the helmet and the three row items are asserted, all by reference. The food,
            // the wood and the grave count are reported but never checked.
            ElCheck(p.IsItemEquiped(helmetItem) && Gear.EquipRows.At(p, Gear.Slot.Tool5) == hammer
                        && Gear.EquipRows.At(p, Gear.Slot.Tool0) == axe
                        && Gear.EquipRows.At(p, Gear.Slot.UtilityWishbone) == wb,
                "t1205 Grave Tether, hard penalty: before [" + cells + "], items " + held + "; after: helmet "
                    + ElWhere(p, helmetItem) + ", hammer " + ElWhere(p, hammer) + ", axe " + ElWhere(p, axe)
                    + ", wishbone " + ElWhere(p, wb) + ", items with player " + inv.GetAllItems().Count + ", in grave "
                    + gravelen + " (food and wood: deleted by the hard penalty, as in vanilla); kept by us "
                    + Gear.Death.LastKept);
            // Rows() removes the BoundGear modifier, so the next death runs without it.
            Rows();
            helmetItem = hammer = axe = wb = food = null;
            cells = null;
            ElClearGround(p);
            Clear(p);
            yield return ElSettle();

            // hard penalty, no mastery: the wishbone goes to the grave, the hammer is deleted like any unworn item in vanilla hard (t1239)
            var loneWishbone = Give(p, "Wishbone");
            p.EquipItem(loneWishbone);
            // The hammer reference is not kept, because the grave is searched by prefab name
            // instead.
            ElTool(p, "Hammer", Gear.Slot.Tool5);
            yield return ElSettle();
            yield return ElDie(p, true);
            grave = ElGrave(p);
            // hardGrave is null when no grave exists. Both counts then fall back to 0, which fails
            // the wishbone-equals-one condition.
            var hardGrave = grave ? grave.GetComponent<Container>().GetInventory() : null;
            var wishInGrave = hardGrave?.GetAllItems().Count(i => i.m_dropPrefab?.name == "Wishbone") ?? 0;
            var hammerInGrave = hardGrave?.GetAllItems().Count(i => i.m_dropPrefab?.name == "Hammer") ?? 0;
            // Only the wishbone is asserted: exactly one in the grave and none found on the
            // player. The hammer count is printed for information only.
            ElCheck(wishInGrave == 1 && ElFind(p, "Wishbone") == null,
                "t1239 hard penalty, no mastery: wishbone in grave " + wishInGrave + ", with player "
                    + (ElFind(p, "Wishbone") != null) + ", spared from deletion " + Gear.Death.LastSpared
                    + "; hammer in grave " + hammerInGrave
                    + " (expected wishbone 1 in grave; hammer 0 - deleted like any unworn item in vanilla hard)");
            loneWishbone = null;
            hardGrave = null;
            ElClearGround(p);
            Clear(p);
            yield return ElSettle();

            // normal death, no mastery: everything into the grave, then picked up with a full backpack (t1239)
            var tHelmet = Give(p, "HelmetBronze");
            var tChest = Give(p, "ArmorBronzeChest");
            var tCape = Give(p, "CapeDeerHide");
            p.EquipItem(tHelmet);
            p.EquipItem(tChest);
            p.EquipItem(tCape);
            var tWishbone = Give(p, "Wishbone");
            p.EquipItem(tWishbone);
            ElTool(p, "Hammer", Gear.Slot.Tool5);                                 // a tool in its cell
            ElPut(p, Give(p, "CookedMeat"), Gear.Slot.Food0);                     // vanilla grave belongings: never us
            yield return ElSettle();
            // The bag is filled with wood after everything is worn and placed, so that no cell is
            // free when the grave is taken back.
            utils = ElFill(p, "Wood");                                            // no free cells: the respawn must not pick it up
            yield return ElSettle();
            // before is reused from the helmet block and now holds the full count just before
            // death, worn pieces and fillers included.
            before = inv.GetAllItems().Count;
            // beforeCounts and graveCounts feed ElDiff in the diagnostic lines below. Those lines
            // are printed with Line and are not checks.
            var beforeCounts = ElCounts(inv.GetAllItems());
            SelfTest.Line("  t1239 before death: " + ElList(inv.GetAllItems()) + " | drops near: [" + ElNearDrops(p) + "]");
            // Here ElDie is given false, unlike the two earlier deaths, which call it with the
            // player alone.
            yield return ElDie(p, false);
            grave = ElGrave(p);
            var tGrave = grave ? grave.GetComponent<Container>().GetInventory() : null;
            var graveBefore = tGrave?.NrOfItems() ?? 0;
            var afterDeath = inv.GetAllItems().Count;
            SelfTest.Line("  t1239 in grave: " + (tGrave != null ? ElList(tGrave.GetAllItems()) : "no grave")
                + " | with player: " + ElList(inv.GetAllItems()) + " | drops near: [" + ElNearDrops(p) + "]");
            // When there is no grave an empty dictionary stands in, so ElDiff still receives two
            // maps.
            var graveCounts = tGrave != null ? ElCounts(tGrave.GetAllItems()) : new Dictionary<string, int>();
            // The check needs a grave holding as many items as the player had, with the player
            // left holding nothing.
            ElCheck(grave && graveBefore == before && afterDeath == 0,
                "t1239 normal death, no mastery: items " + before + " -> grave " + graveBefore + ", left with player "
                    + afterDeath + " (vanilla: everything, worn too, into the grave)");
            // pick it all up with a FULL inventory: every piece must end worn again, on its line.
            if (grave)
            {
                // TakeAll runs with the bag holding nothing. The loop then waits up to 4 seconds
                // of game time for the first item to arrive, plus a further ArenaFlat.
                grave.GetComponent<Container>().TakeAll(p);
                until = Time.time + 4f;
                while (Time.time < until && inv.GetAllItems().Count == 0)
                    yield return null;
                yield return new WaitForSecondsRealtime(ArenaFlat);
            }
            SelfTest.Line("  t1239 after pickup: " + ElList(inv.GetAllItems()) + " | left in grave: "
                + (tGrave != null ? ElList(tGrave.GetAllItems()) : "-") + " | drops near: [" + ElNearDrops(p) + "]");
            SelfTest.Line("  t1239 difference before death -> grave: [" + ElDiff(beforeCounts, graveCounts)
                + "], grave -> after pickup: [" + ElDiff(graveCounts, ElCounts(inv.GetAllItems()))
                + "], before -> after: [" + ElDiff(beforeCounts, ElCounts(inv.GetAllItems())) + "]");
            // ElFind looks items up by prefab name, so these are the instances that came back from
            // the grave.
            var backHelmet = ElFind(p, "HelmetBronze");                           // comes back worn
            var backChest = ElFind(p, "ArmorBronzeChest");                        // comes back worn
            var backCape = ElFind(p, "CapeDeerHide");                             // comes back worn
            var backWishbone = ElFind(p, "Wishbone");                             // back on its line
            var backHammer = ElFind(p, "Hammer");                                 // back in its cell
            var backFood = ElFind(p, "CookedMeat");                               // food comes back too
            var afterArena = inv.GetAllItems().Count;
            // Only the armour pieces and the wood are counted on the ground. The wishbone, the
            // hammer and the food are not part of lostLeft.
            var lostLeft = ElGround(p, "HelmetBronze") + ElGround(p, "ArmorBronzeChest")
                + ElGround(p, "CapeDeerHide") + ElGround(p, "Wood");
            // afterArena must equal before, meaning every filler and worn piece came back. The
            // food is looked up but never asserted, only printed.
            ElCheck(backHelmet != null && p.IsItemEquiped(backHelmet) && backChest != null
                        && p.IsItemEquiped(backChest) && backCape != null && p.IsItemEquiped(backCape)
                        && backWishbone != null && Gear.EquipRows.At(p, Gear.Slot.UtilityWishbone) == backWishbone
                        && backHammer != null && Gear.EquipRows.At(p, Gear.Slot.Tool5) == backHammer
                        && afterArena == before && lostLeft == 0,
                "t1239 grave picked up with a full backpack (" + utils.Count + " wood): helmet " + ElWhere(p, backHelmet)
                    + ", chest " + ElWhere(p, backChest) + ", cape " + ElWhere(p, backCape)
                    + ", wishbone " + ElWhere(p, backWishbone) + ", hammer " + ElWhere(p, backHammer) + ", food "
                    + ElWhere(p, backFood) + "; items " + before + " -> " + afterArena + ", on the ground " + lostLeft
                    + ", worn again " + Gear.Death.LastReworn + " (expected worn, in their cells, nothing on the ground)");
            utils = null;
            beforeCounts = null;
            tGrave = null;
            graveCounts = null;
            ElClearGround(p);
            Clear(p);
            yield return ElSettle();

            // hoist two pickups from the ground or an open container (t1215): give marks, have these paths drop the marks
            var hWood = ElStack(p, "Wood", 10, 0, new Vector2i(2, 2));
            // Two marks are put on the first wood stack, and both are expected to be gone after
            // the Changed call below.
            hWood.m_customData["pt.born"] = "1";
            hWood.m_customData["pt.bonus"] = "1";
            // The second stack carries only the pt.work.origin mark, which must survive.
            var hBad = ElStack(p, "Wood", 7, 3, new Vector2i(5, 3));
            hBad.m_customData["pt.work.origin"] = "mine:1";
            // A freshly given resin must not gain pt.born from the same pass.
            var hNone = Give(p, "Resin");
            // The key lists are captured now, before the Changed call alters them.
            var marksBefore = "a [" + string.Join(",", hWood.m_customData.Keys) + "] b [" + string.Join(",", hBad.m_customData.Keys) + "]";
            inv.Changed(false, false);                                            // the hoist: stale marks in, clean ones out
            ElCheck(!hWood.m_customData.ContainsKey("pt.born") && !hWood.m_customData.ContainsKey("pt.bonus")
                        && hBad.m_customData.ContainsKey("pt.work.origin") && !hNone.m_customData.ContainsKey("pt.born"),
                "t1215 marks on stacks: before " + marksBefore + "; after a [" + string.Join(",", hWood.m_customData.Keys)
                    + "] b [" + string.Join(",", hBad.m_customData.Keys) + "], fresh resin ["
                    + string.Join(",", hNone.m_customData.Keys) + "] (expected no pt.born / pt.bonus; the miner mark stays)");

            // Sort tidies a bag (/sort): same item joined up (t1215)
            var sortBefore = ElStacks(inv, "Wood");
            var sortCount0 = inv.CountItems("$item_wood", -1, false);
            var sortAll0 = inv.GetAllItems().Sum(i => i.m_stack);
            // Sort is looked up by reflection. If it is not found, the null-conditional Invoke
            // does nothing and the check fails on sortMethod being null.
            var sortMethod = AccessTools.Method(AccessTools.TypeByName("PassiveTree.QuickStack"), "Sort");
            sortMethod?.Invoke(null, new object[] { p });
            yield return new WaitForSecondsRealtime(0.4f);                        // the Sort raises the bag's Changed()
            var wood = inv.GetAllItems().Where(i => i.m_dropPrefab?.name == "Wood").ToList();
            var sortCount1 = inv.CountItems("$item_wood", -1, false);
            var sortAll1 = inv.GetAllItems().Sum(i => i.m_stack);
            // 17 is the sum of the two wood stacks made above, 10 + 7. Both the wood count and the
            // total of all stacks must stay the same.
            ElCheck(sortMethod != null && wood.Count == 1 && wood[0].m_stack == 17
                        && sortCount1 == sortCount0 && sortAll1 == sortAll0,
                "t1215 sort: wood " + sortBefore + " -> " + ElStacks(inv, "Wood") + "; wood in inventory " + sortCount0
                    + " -> " + sortCount1 + ", all pieces " + sortAll0 + " -> " + sortAll1 + " (expected 1 x 17, nothing lost)");

            // a marked piece from another world level joins the stack the backpack already has (t1215)
            var carried = ObjectDB.instance.GetItemPrefab("Wood");
            // The prefab's item data is cloned, so setting the stack, world level and mark does
            // not touch the prefab itself.
            var pickup = carried.GetComponent<ItemDrop>().m_itemData.Clone();
            pickup.m_dropPrefab = carried;
            pickup.m_stack = 4;
            pickup.m_worldLevel = 1;
            pickup.m_customData["pt.bonus"] = "1";
            // im0 is read just before adding. For example, 17 before the pickup means 21 is
            // expected in one stack.
            var im0 = inv.CountItems("$item_wood", -1, false);
            var added = inv.AddItem(pickup);
            // The pass needs three things: the add succeeded, there is exactly one wood stack, and
            // the total grew by exactly 4.
            ElCheck(added && inv.GetAllItems().Count(i => i.m_dropPrefab?.name == "Wood") == 1
                        && inv.CountItems("$item_wood", -1, false) == im0 + 4,
                "t1215 pickup of 4 wood (world level 1, bonus mark) onto it: added " + added + ", wood " + ElStacks(inv, "Wood") + ", total "
                    + im0 + " -> " + inv.CountItems("$item_wood", -1, false) + " (expected one stack of " + (im0 + 4) + ")");
            hWood = null;
            hBad = null;
            hNone = null;
            sortMethod = null;
            Clear(p);
            yield return ElSettle();

            // place stacks into a chest (t1182): the food and the hammer in their cells stay, the wood in the bag
            // goes onto the chest's wood
            var placeFood = Give(p, "CookedMeat");
            placeFood.m_stack = 4;
            // The returned item replaces placeFood, since ElPut hands back what now sits in the
            // food cell.
            placeFood = ElPut(p, placeFood, Gear.Slot.Food0);                     // food into its cell: x4
            var placeHammer = ElTool(p, "Hammer", Gear.Slot.Tool5);               // a hammer in its cell
            var placeWood = Give(p, "Wood");
            placeWood.m_stack = 6;
            yield return ElSettle();
            // The chest is a free-standing 4x4 Inventory that is never placed in the world. It
            // starts with one meat, one hammer and one wood.
            var chest = new Inventory("test chest", null, 4, 4);
            chest.AddItem(ObjectDB.instance.GetItemPrefab("CookedMeat"), 1);      // meat and a hammer in the chest too
            chest.AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
            chest.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 1);
            var chestBefore = chest.CountItems(null, -1, false);
            // StackAll moves matching stacks from inv into chest. The check then confirms that the
            // cell contents stayed where they were.
            chest.StackAll(inv, false);                                           // place all with ctrl+left click
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            var foodCell = Gear.EquipRows.At(p, Gear.Slot.Food0);
            var hammerAfter = Gear.EquipRows.At(p, Gear.Slot.Tool5);
            // 7 is the chest's single wood plus the 6 from the bag. The food cell must still hold
            // 4 even though the chest has meat, and the hammer must be the same object.
            ElCheck(foodCell != null && foodCell.m_stack == 4
                        && hammerAfter == placeHammer && ElFind(p, "Wood") == null
                        && chest.CountItems("$item_wood", -1, false) == 7,
                "t1182 place stacks into a chest holding meat, hammer, wood: food cell "
                    + (foodCell != null ? foodCell.m_shared.m_name + " x" + foodCell.m_stack : "empty")
                    + " (was x4), hammer " + ElWhere(p, placeHammer) + ", wood in bag " + (ElFind(p, "Wood")?.m_stack ?? 0)
                    + ", chest " + chestBefore + " -> " + chest.CountItems(null, -1, false) + " items, wood in chest "
                    + chest.CountItems("$item_wood", -1, false) + " (expected food x4 and hammer kept, wood moved: 7)");
            placeFood = null;
            placeHammer = null;
            chest = null;
            Clear(p);
            yield return ElSettle();

            // the HUD hotbar stays vanilla: an item drawn into an element is never ours (t1146)
            var hb = Give(p, "SwordBronze");
            // The sword is forced to grid (0,0), which is the position hotbar element 0 stands for
            // in this check.
            hb.m_gridPos = new Vector2i(0, 0);
            var hbFood = Give(p, "CookedMeat");
            inv.Changed(false, false);                                            // the colour pass needs the HUD to be drawn
            yield return new WaitForSecondsRealtime(0.6f);
            // The first hotkey bar found with at least one element is used. Without one, the check
            // is skipped and reported as skipped, not counted as a failure.
            var bar = UnityEngine.Object.FindObjectsByType<HotkeyBar>(FindObjectsSortMode.None)
                .FirstOrDefault(b => b != null && b.m_elements != null && b.m_elements.Count > 0);
            if (bar == null)
                Line("  t1146: no hotkey bar on screen - skipped");
            else
            {
                Image icon = bar.m_elements[0].m_icon;
                // The icon's sprite is saved here and restored right after the second read, so the
                // HUD is left as it was found.
                var was = icon.sprite;
                var seen = HotbarItems.At(bar, 0, inv);                           // the sword at grid (0,0): a vanilla element
                icon.sprite = hbFood.GetIcon();                                   // what another mod's quick-slot element would show there
                // The second read uses the same bar, slot and inventory, and only the icon
                // differs. It must therefore not return the sword.
                var other = HotbarItems.At(bar, 0, inv);
                icon.sprite = was;
                ElCheck(seen == hb && other != hb,
                    "t1146 hotbar element 0 showing the sword reads " + (seen?.m_shared.m_name ?? "nothing")
                        + "; the same element showing food (another mod's quick slot) reads " + (other?.m_shared.m_name ?? "nothing")
                        + " (expected sword, not the sword)");
            }
            // The final cleanup yields no further ElSettle before the summary is printed.
            hb = null;
            hbFood = null;
            Clear(p);
            ElClearGround(p);

            // The summary prints the number of failed checks together with ErrStop, which closes
            // the error capture opened by ErrStart.
            Line("  equiplogic: " + elBad + " failed checks, errors in log " + ErrStop());
        }
    }
}
