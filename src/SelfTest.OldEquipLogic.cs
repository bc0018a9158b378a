/*
 * Drives a live player through a run of equipment scenarios as a coroutine, and each block ends
 * with an ElCheck whose failures add up in elBad. Each block builds its own setup with Give and
 * the El* helpers, then waits a number of frames or real seconds for the game to react. It then
 * compares slot contents, inventory counts, nearby drops or grave contents with fixed expected
 * values. Between blocks it drops its references, calls Clear and ElClearGround, and yields
 * ElSettle, so the next block starts from the same reset state. The run is bracketed by ErrStart
 * and ErrStop, and the final line prints the failure count together with the ErrStop result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Equipment checks: belts and the extra utility cells, a helmet taken off with a full
        // backpack, pickup into a full backpack, hard and normal deaths with the grave, stack
        // marks and sorting, placing stacks into a chest, and the hotbar icons.
        private static IEnumerator EquipLogic(Player p)
        {
            // elBad is reset here, so the count printed at the end covers only the checks made in
            // this run.
            ErrStart();
            elBad = 0;
            var inv = p.GetInventory();
            // With the module off, the run logs one line and ends at once. The line shows Foreign
            // when it is not null and the word "setting" otherwise.
            if (!Gear.Module.On) { Line("  ! equipment system is off (" + (Gear.Module.Foreign ?? "setting") + "): nothing to check"); yield break; }
            ElClearGround(p);
            Clear(p);
            Rows();
            yield return ElSettle();

            // belt, wishbone and wisp each go into their own cell
            var beltB = Give(p, "BeltStrength");
            var wishA = Give(p, "Wishbone");
            var wispC = Give(p, "Demister");
            // All three ElFake variants are built from the wishbone. The expected pattern True
            // False False True True False asks that the 0, 50 and 100 variants be told apart, with
            // only the 100 one failing the belt test.
            var ymir = ElFake(wishA, "$item_beltymir_TW", 0f);
            var poolR = ElFake(wishA, "$item_ringofstrength", 50f);
            var packC = ElFake(wishA, "$item_backpack_leather", 100f);
            ElCheck(State.IsBelt(beltB) && !State.IsBelt(wishA) && !State.IsBelt(wispC) && State.IsBelt(ymir) && State.IsBelt(poolR) && !State.IsBelt(packC), "t1204 belt? Megingjord " + State.IsBelt(beltB) + ", wishbone " + State.IsBelt(wishA) + ", wisp " + State.IsBelt(wispC) + ", «Ymir belt» (by name) " + State.IsBelt(ymir) + ", carry-weight utility " + State.IsBelt(poolR) + ", carry-weight backpack " + State.IsBelt(packC) + " (expected True False False True True False)");
            // UtilitySlotFor returns null for an item that belongs in the belt cell, which the
            // message prints as "none (belt cell)".
            ElCheck(State.UtilitySlotFor(ymir) == null && State.UtilitySlotFor(wishA) == Slot.UtilityWishbone && State.UtilitySlotFor(wispC) == Slot.UtilityWisp, "t1204 utility cell for: Ymir belt " + (State.UtilitySlotFor(ymir)?.ToString() ?? "none (belt cell)") + ", wishbone " + State.UtilitySlotFor(wishA) + ", wisp " + State.UtilitySlotFor(wispC));
            p.EquipItem(beltB); p.EquipItem(wishA); p.EquipItem(wispC);
            yield return ElSettle();
            // The belt must appear both in the game's own m_utilityItem and in State's Belt slot,
            // while the wishbone and wisp sit in their own EquipRows cells. This is how the check
            // shows that all three are worn at the same time.
            ElCheck(p.m_utilityItem == beltB && State.Item(p, Slot.Belt) == beltB && EquipRows.At(p, Slot.UtilityWishbone) == wishA && EquipRows.At(p, Slot.UtilityWisp) == wispC,
                "t1204 worn together: belt " + ElWhere(p, beltB) + ", wishbone " + ElWhere(p, wishA) + ", wisp " + ElWhere(p, wispC) + "; game utility slot holds " + (p.m_utilityItem?.m_shared.m_name ?? "nothing"));
            UnityEngine.Object.Destroy(poolR.m_shared.m_equipStatusEffect);
            UnityEngine.Object.Destroy(packC.m_shared.m_equipStatusEffect);
            beltB = wishA = wispC = null; ymir = poolR = packC = null;
            Clear(p);
            yield return ElSettle();

            // helmet taken off a slot while the backpack is full
            var helmet = Give(p, "HelmetBronze");
            p.EquipItem(helmet);
            yield return ElSettle();
            var fillers = ElFill(p, "SwordBronze");
            yield return ElSettle();

            // Both counts are taken before the slot is cleared. The check can then require exactly
            // one item fewer in the inventory and exactly one more bronze helmet within 8 m.
            var nBefore = inv.GetAllItems().Count;
            var nearBefore = ElGround(p, "HelmetBronze", 8f);
            var where = ElWhere(p, helmet);
            // Clearing the slot while ElFill has filled the backpack leaves the helmet no room in
            // the bag, so the expected result is a drop on the ground.
            Gear.State.Clear(p, Slot.Helmet);
            // Polls every frame for up to 6 s of game time until the helmet is no longer worn,
            // then waits ArenaFlat real seconds before anything is measured.
            float hardBy = Time.time + 6f;
            while (Time.time < hardBy && p.IsItemEquiped(helmet)) yield return null;
            yield return new WaitForSecondsRealtime(ArenaFlat);
            var nAfter = inv.GetAllItems().Count;
            var nearAfter = ElGround(p, "HelmetBronze", 8f);
            bool inInv = inv.ContainsItem(helmet);
            ElCheck(!p.IsItemEquiped(helmet) && !inInv && nearAfter == nearBefore + 1 && nAfter == nBefore - 1,
                "t1201 helmet " + where + " -> right click with a full backpack (" + fillers.Count + " fillers): in inventory " + inInv + ", worn " + p.IsItemEquiped(helmet) + ", items " + nBefore + " -> " + nAfter + ", helmets on the ground " + nearBefore + " -> " + nearAfter + " (expected not in inventory, on the ground +1)");
            helmet = null; fillers = null; where = null;
            ElClearGround(p);
            Clear(p);
            yield return ElSettle();

            // an item on the floor must not be pulled into a full backpack
            fillers = ElFill(p, "SwordBronze");
            yield return ElSettle();
            var stone = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData;
            // canAdd is read before the drop and must be false, or the later distance test says
            // nothing about a full backpack.
            bool canAdd = inv.CanAddItem(stone, 1);
            var dropPos = p.transform.position + p.transform.forward * 1.6f + Vector3.up * 0.3f;
            // The clone gets m_dropPrefab set before DropItem spawns it as a world object.
            var copy = stone.Clone();
            copy.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Stone");
            var stoneDrop = ItemDrop.DropItem(copy, 1, dropPos, Quaternion.identity);
            yield return new WaitForSecondsRealtime(0.6f);
            // Both distances are measured to a point 1 m above the player's position, and -1
            // stands for a missing drop. The check needs a final distance above 0.5 m and no more
            // than 0.3 m closer than at 0.6 s. So 1.70 -> 1.45 passes, while 1.70 -> 1.30 fails as
            // pulled in.
            float initialDist = stoneDrop ? Vector3.Distance(stoneDrop.transform.position, p.transform.position + Vector3.up) : -1f;
            yield return new WaitForSecondsRealtime(1.5f);
            float finalDist = stoneDrop ? Vector3.Distance(stoneDrop.transform.position, p.transform.position + Vector3.up) : -1f;
            ElCheck(!canAdd && stoneDrop && finalDist > 0.5f && finalDist >= initialDist - 0.3f,
                "t1206 full backpack (" + fillers.Count + " fillers, empty hidden cells): can add a stone " + canAdd + "; stone on the ground " + (stoneDrop ? "yes" : "no") + ", distance " + initialDist.ToString("0.00") + " m -> " + finalDist.ToString("0.00") + " m after 1.5 s (expected False, not pulled in)");
            fillers = null; stoneDrop = null;
            ElClearGround(p);
            Clear(p);
            Rows();
            yield return ElSettle();

            // hard death with bound gear: the worn pieces and the tool cells are kept
            Rows(new Mod(Stat.BoundGear, 1f));
            yield return new WaitForSecondsRealtime(0.4f);
            var helmetD = Give(p, "HelmetBronze");
            p.EquipItem(helmetD);
            var hammerD = ElTool(p, "Hammer", Slot.Tool5);
            var axeD = ElTool(p, "AxeBronze", Slot.Tool0);
            var wishD = Give(p, "Wishbone");
            p.EquipItem(wishD);
            var foodD = ElPut(p, Give(p, "CookedMeat"), Slot.Food0);
            Give(p, "Wood");
            yield return ElSettle();
            // Where each piece sits before death is captured now, so that the message can set it
            // beside the positions after death.
            var warnD = "helmet " + ElWhere(p, helmetD) + ", hammer " + ElWhere(p, hammerD) + ", axe " + ElWhere(p, axeD) + ", wishbone " + ElWhere(p, wishD) + ", food " + ElWhere(p, foodD);
            var nD = inv.GetAllItems().Count;
            // ElDie with true is the hard-penalty death; the normal death further down passes
            // false.
            yield return ElDie(p, true);
            var graveD = ElGrave(p);
            // A missing grave gives a count of 0 instead of an exception.
            int nGraveD = graveD ? graveD.GetComponent<Container>().GetInventory().NrOfItems() : 0;
            // Only the helmet, hammer, axe and wishbone are asserted. Food, wood, the grave count
            // and Death.LastKept are only reported.
            ElCheck(p.IsItemEquiped(helmetD) && EquipRows.At(p, Slot.Tool5) == hammerD && EquipRows.At(p, Slot.Tool0) == axeD && EquipRows.At(p, Slot.UtilityWishbone) == wishD,
                "t1205 Grave Tether, hard penalty: before [" + warnD + "], items " + nD + "; after: helmet " + ElWhere(p, helmetD) + ", hammer " + ElWhere(p, hammerD) + ", axe " + ElWhere(p, axeD) + ", wishbone " + ElWhere(p, wishD) + ", items with player " + inv.GetAllItems().Count + ", in grave " + nGraveD + " (food and wood: deleted by the hard penalty, as in vanilla); kept by us " + Death.LastKept);
            Rows();
            helmetD = hammerD = axeD = wishD = foodD = null; warnD = null;
            ElClearGround(p);
            Clear(p);
            yield return ElSettle();

            // hard death without mastery: the worn wishbone goes into the grave, the hammer is deleted
            var wishE = Give(p, "Wishbone");
            p.EquipItem(wishE);
            ElTool(p, "Hammer", Slot.Tool5);
            yield return ElSettle();
            yield return ElDie(p, true);
            var graveE = ElGrave(p);
            Inventory gi = graveE ? graveE.GetComponent<Container>().GetInventory() : null;
            // Grave items are matched by drop-prefab name, and an item with no prefab counts as
            // neither wishbone nor hammer. The check asserts the wishbone only, and the hammer
            // count is just printed.
            int graveWishbone = gi?.GetAllItems().Count(i => i.m_dropPrefab?.name == "Wishbone") ?? 0;
            int graveHammer = gi?.GetAllItems().Count(i => i.m_dropPrefab?.name == "Hammer") ?? 0;
            ElCheck(graveWishbone == 1 && ElFind(p, "Wishbone") == null, "t1239 hard penalty, no mastery: wishbone in grave " + graveWishbone + ", with player " + (ElFind(p, "Wishbone") != null) + ", spared from deletion " + Death.LastSpared + "; hammer in grave " + graveHammer + " (expected wishbone 1 in grave; hammer 0 - deleted like any unworn item in vanilla hard)");
            ElClearGround(p);
            Clear(p);
            yield return ElSettle();

            // normal death with a full backpack: everything goes into the grave, and taking it
            // all back puts the worn pieces into their cells again
            var helmetH = Give(p, "HelmetBronze");
            var chestH = Give(p, "ArmorBronzeChest");
            var cloakH = Give(p, "CapeDeerHide");
            p.EquipItem(helmetH); p.EquipItem(chestH); p.EquipItem(cloakH);
            var wishbH = Give(p, "Wishbone");
            p.EquipItem(wishbH);
            ElTool(p, "Hammer", Slot.Tool5);
            ElPut(p, Give(p, "CookedMeat"), Slot.Food0);
            yield return ElSettle();
            // The wood fills the bag only after everything is equipped and placed. Taking the
            // grave back must therefore find room for the worn pieces and cell items through their
            // own cells.
            fillers = ElFill(p, "Wood");
            yield return ElSettle();
            var itemsBefore = inv.GetAllItems().Count;
            // ElCounts snapshots are taken at each stage. ElDiff compares them in the log lines;
            // they are for diagnosis and take no part in any check.
            var countsBefore = ElCounts(inv.GetAllItems());
            Line("  t1239 before death: " + ElList(inv.GetAllItems()) + " | drops near: [" + ElNearDrops(p) + "]");
            yield return ElDie(p, false);
            var ground = ElGrave(p);
            var graveInv = ground ? ground.GetComponent<Container>().GetInventory() : null;
            int nGrave = graveInv?.NrOfItems() ?? 0;
            int nAfterDeath = inv.GetAllItems().Count;
            Line("  t1239 in grave: " + (graveInv != null ? ElList(graveInv.GetAllItems()) : "no grave") + " | with player: " + ElList(inv.GetAllItems()) + " | drops near: [" + ElNearDrops(p) + "]");
            var countsGrave = graveInv != null ? ElCounts(graveInv.GetAllItems()) : new Dictionary<string, int>();
            // Passing needs a grave that holds exactly as many items as the player had and leaves
            // the player with none.
            ElCheck(ground && nGrave == itemsBefore && nAfterDeath == 0, "t1239 normal death, no mastery: items " + itemsBefore + " -> grave " + nGrave + ", left with player " + nAfterDeath + " (vanilla: everything, worn too, into the grave)");
            if (ground)
            {
                // TakeAll is followed by polling for up to 4 s of game time until the inventory is
                // no longer empty, then an ArenaFlat wait.
                ground.GetComponent<Container>().TakeAll(p);
                float backBy = Time.time + 4f;
                while (Time.time < backBy && inv.GetAllItems().Count == 0) yield return null;
                yield return new WaitForSecondsRealtime(ArenaFlat);
            }
            Line("  t1239 after pickup: " + ElList(inv.GetAllItems()) + " | left in grave: " + (graveInv != null ? ElList(graveInv.GetAllItems()) : "-") + " | drops near: [" + ElNearDrops(p) + "]");
            Line("  t1239 difference before death -> grave: [" + ElDiff(countsBefore, countsGrave) + "], grave -> after pickup: [" + ElDiff(countsGrave, ElCounts(inv.GetAllItems())) + "], before -> after: [" + ElDiff(countsBefore, ElCounts(inv.GetAllItems())) + "]");
            var helmetI = ElFind(p, "HelmetBronze");
            var chestI = ElFind(p, "ArmorBronzeChest");
            var cloakI = ElFind(p, "CapeDeerHide");
            var wishbI = ElFind(p, "Wishbone");
            var hammerI = ElFind(p, "Hammer");
            var foodI = ElFind(p, "CookedMeat");
            int nItemsI = inv.GetAllItems().Count;
            // The four ground counts within 8 m are summed, and the check needs the sum to be 0,
            // so nothing may have spilled during pickup.
            int nGroundI = ElGround(p, "HelmetBronze", 8f) + ElGround(p, "ArmorBronzeChest", 8f) + ElGround(p, "CapeDeerHide", 8f) + ElGround(p, "Wood", 8f);
            // A piece counts as restored only when it is found again and is worn or sits in its
            // EquipRows cell. The item total must also equal the count from before death.
            ElCheck(helmetI != null && p.IsItemEquiped(helmetI) && chestI != null && p.IsItemEquiped(chestI) && cloakI != null && p.IsItemEquiped(cloakI) && wishbI != null && EquipRows.At(p, Slot.UtilityWishbone) == wishbI && hammerI != null && EquipRows.At(p, Slot.Tool5) == hammerI && nItemsI == itemsBefore && nGroundI == 0,
                "t1239 grave picked up with a full backpack (" + fillers.Count + " wood): helmet " + ElWhere(p, helmetI) + ", chest " + ElWhere(p, chestI) + ", cape " + ElWhere(p, cloakI) + ", wishbone " + ElWhere(p, wishbI) + ", hammer " + ElWhere(p, hammerI) + ", food " + ElWhere(p, foodI) + "; items " + itemsBefore + " -> " + nItemsI + ", on the ground " + nGroundI + ", worn again " + Death.LastReworn + " (expected worn, in their cells, nothing on the ground)");
            fillers = null; countsBefore = countsGrave = null; graveInv = null;
            ElClearGround(p);
            Clear(p);
            yield return ElSettle();

            // the born and bonus marks leave the stacks on a change, the miner mark stays;
            // then the sort merges the wood stacks without losing a piece
            var log1 = ElStack(p, "Wood", 10, 0, new Vector2i(2, 2));
            // log1 carries the born and bonus marks and log2 the work-origin mark. After
            // Changed(false, false) the first two must be gone and the third kept, and a freshly
            // given resin must not carry born.
            log1.m_customData["pt.born"] = "1";
            log1.m_customData["pt.bonus"] = "1";
            var log2 = ElStack(p, "Wood", 7, 3, new Vector2i(5, 3));
            log2.m_customData["pt.work.origin"] = "mine:1";
            var resin = Give(p, "Resin");
            var marks = "a [" + string.Join(",", log1.m_customData.Keys) + "] b [" + string.Join(",", log2.m_customData.Keys) + "]";
            inv.Changed(false, false);
            ElCheck(!log1.m_customData.ContainsKey("pt.born") && !log1.m_customData.ContainsKey("pt.bonus") && log2.m_customData.ContainsKey("pt.work.origin") && !resin.m_customData.ContainsKey("pt.born"), "t1215 marks on stacks: before " + marks + "; after a [" + string.Join(",", log1.m_customData.Keys) + "] b [" + string.Join(",", log2.m_customData.Keys) + "], fresh resin [" + string.Join(",", resin.m_customData.Keys) + "] (expected no pt.born / pt.bonus; the miner mark stays)");
            var stacksBefore = ElStacks(inv, "Wood");
            int woodNBefore = inv.CountItems("$item_wood", -1, false);
            int allBefore = inv.GetAllItems().Sum(i => i.m_stack);
            // Sort is found through AccessTools by type and method name and invoked statically
            // with the player. If either lookup fails, qs is null, the call is skipped, and the
            // check fails on qs != null.
            var qs = AccessTools.Method(AccessTools.TypeByName("PassiveTree.QuickStack"), "Sort");
            qs?.Invoke(null, new object[] { p });
            yield return new WaitForSecondsRealtime(0.4f);
            var woodAfter = inv.GetAllItems().Where(i => i.m_dropPrefab?.name == "Wood").ToList();
            int woodNAfter = inv.CountItems("$item_wood", -1, false);
            int allAfter = inv.GetAllItems().Sum(i => i.m_stack);
            // The stacks of 10 and 7 must merge into a single stack of 17. The wood count and the
            // sum of every stack size must stay unchanged.
            ElCheck(qs != null && woodAfter.Count == 1 && woodAfter[0].m_stack == 17 && woodNAfter == woodNBefore && allAfter == allBefore,
                "t1215 sort: wood " + stacksBefore + " -> " + ElStacks(inv, "Wood") + "; wood in inventory " + woodNBefore + " -> " + woodNAfter + ", all pieces " + allBefore + " -> " + allAfter + " (expected 1 x 17, nothing lost)");
            // and the pickup: a 4-unit stack marked with the world level and the bonus must not split
            var woodPrefab = ObjectDB.instance.GetItemPrefab("Wood");
            // The clone carries world level 1 and the bonus mark. It must still merge into the
            // existing wood stack: if the sort left 17, the check expects one stack of 21.
            var pickup = woodPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
            pickup.m_dropPrefab = woodPrefab;
            pickup.m_stack = 4;
            pickup.m_worldLevel = 1;
            pickup.m_customData["pt.bonus"] = "1";
            int woodNBeforePickup = inv.CountItems("$item_wood", -1, false);
            bool added = inv.AddItem(pickup);
            ElCheck(added && inv.GetAllItems().Count(i => i.m_dropPrefab?.name == "Wood") == 1 && inv.CountItems("$item_wood", -1, false) == woodNBeforePickup + 4,
                "t1215 pickup of 4 wood (world level 1, bonus mark) onto it: added " + added + ", wood " + ElStacks(inv, "Wood") + ", total " + woodNBeforePickup + " -> " + inv.CountItems("$item_wood", -1, false) + " (expected one stack of " + (woodNBeforePickup + 4) + ")");
            stacksBefore = null; qs = null;
            Clear(p);
            yield return ElSettle();

            // placing stacks into a chest moves the wood and leaves the food and tool cells alone
            var cookedX = Give(p, "CookedMeat");
            cookedX.m_stack = 4;
            cookedX = ElPut(p, cookedX, Slot.Food0);
            var hammerX = ElTool(p, "Hammer", Slot.Tool5);
            Give(p, "Wood").m_stack = 6;
            yield return ElSettle();
            // The 4x4 test chest is a bare Inventory that holds one meat, one hammer and one wood.
            var chest = new Inventory("test chest", null, 4, 4);
            chest.AddItem(ObjectDB.instance.GetItemPrefab("CookedMeat"), 1);
            chest.AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
            chest.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 1);
            int chestBefore = chest.CountItems(null, -1, false);
            // StackAll pushes matching items from the player into the chest. Only the wood may
            // move, giving 1 + 6 = 7 in the chest. The food cell must still hold x4, and the
            // hammer cell must hold the same hammer object.
            chest.StackAll(inv, false);
            yield return new WaitForSecondsRealtime(0.3f);
            var cookedIn = EquipRows.At(p, Slot.Food0);
            var hammerIn = EquipRows.At(p, Slot.Tool5);
            ElCheck(cookedIn != null && cookedIn.m_stack == 4 && hammerIn == hammerX && ElFind(p, "Wood") == null && chest.CountItems("$item_wood", -1, false) == 7,
                "t1182 place stacks into a chest holding meat, hammer, wood: food cell " + (cookedIn != null ? cookedIn.m_shared.m_name + " x" + cookedIn.m_stack : "empty") + " (was x4), hammer " + ElWhere(p, hammerX) + ", wood in bag " + (ElFind(p, "Wood")?.m_stack ?? 0) + ", chest " + chestBefore + " -> " + chest.CountItems(null, -1, false) + " items, wood in chest " + chest.CountItems("$item_wood", -1, false) + " (expected food x4 and hammer kept, wood moved: 7)");
            hammerX = null; chest = null;
            Clear(p);
            yield return ElSettle();

            // a sword in the first grid cell and food in the backpack
            var swordWorn = Give(p, "SwordBronze");
            // The sword is put at grid cell (0, 0). Changed and a 0.6 s wait then let the hotbar
            // refresh before it is read.
            swordWorn.m_gridPos = new Vector2i(0, 0);
            var cookedFirst = Give(p, "CookedMeat");
            inv.Changed(false, false);
            yield return new WaitForSecondsRealtime(0.6f);

            // hotbar element 0 holds the sword and still reads as the sword when another mod
            // puts a food icon on it
            var bar = UnityEngine.Object.FindObjectsByType<HotkeyBar>(FindObjectsSortMode.None).FirstOrDefault(b => b != null && b.m_elements != null && b.m_elements.Count > 0);
            if (bar == null) Line("  t1146: no hotkey bar on screen - skipped");
            else
            {
                // The element's sprite is swapped to the food icon only for the second read and
                // then put back. The check passes when the real icon reads as the sword and the
                // food icon reads as anything else.
                var ico = bar.m_elements[0].m_icon;
                var savedIcon = ico.sprite;
                var good = HotbarItems.At(bar, 0, inv);
                ico.sprite = cookedFirst.GetIcon();
                var misleading = HotbarItems.At(bar, 0, inv);
                ico.sprite = savedIcon;
                bool shadowed = good == swordWorn && misleading != swordWorn;
                ElCheck(shadowed, "t1146 hotbar element 0 showing the sword reads " + (good?.m_shared.m_name ?? "nothing") + "; the same element showing food (another mod's quick slot) reads " + (misleading?.m_shared.m_name ?? "nothing") + " (expected sword, not the sword)");
            }
            swordWorn = cookedFirst = null;
            Clear(p);
            ElClearGround(p);
            // Reports this run's failed checks and closes the error capture opened by ErrStart.
            Line("  equiplogic: " + elBad + " failed checks, errors in log " + ErrStop());
        }
    }
}
