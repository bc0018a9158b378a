using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private sealed partial class afs
    {
        public Player p;
        public Inventory inv;
        public int bad;
    }

    public static IEnumerator Cells1019(Player p)
    {
        var ctx = new afs();
        ctx.p = p;
        SelfTest.ErrStart();
        ctx.bad = 0;
        ctx.inv = ctx.p.GetInventory();
        SelfTest.Clear(ctx.p);
        SelfTest.Rows(System.Array.Empty<Mod>());
        yield return SelfTest.W(0.4f);
        var pos = global::PassiveTree.Gear.EquipRows.Pos(ctx.inv, global::PassiveTree.Gear.Slot.Ring1);
        var last = global::PassiveTree.Gear.EquipRows.Pos(ctx.inv, global::PassiveTree.Gear.Slot.Ring9);
        // t1112: rows: hidden rows for the rings, the grid kept its eight rows, rings start below them
        ctx.qvn(ctx.inv.m_height >= global::PassiveTree.Gear.EquipRows.Visible(ctx.inv) + 8
                && pos.y == global::PassiveTree.Gear.EquipRows.Visible(ctx.inv) + 6
                && last.y == global::PassiveTree.Gear.EquipRows.Visible(ctx.inv) + 7,
            $"rows: {8} hidden rows, height {ctx.inv.m_height}, backpack {(global::PassiveTree.Gear.EquipRows.Visible(ctx.inv))}, ring.1 at {pos}, ring.9 at {last} (expected 8 rows, rings in the seventh and eighth)");

        {
            var pickCtx = new afu();
            SelfTest.Clear(ctx.p);
            yield return SelfTest.W(0.3f);
            var belt = SelfTest.GiveRaw(ctx.p, "BeltStrength");
            ctx.p.EquipItem(belt, true);
            yield return SelfTest.W(0.8f);
            var rsp = SelfTest.GiveRaw(ctx.p, "Raspberry");
            rsp.m_stack = 1;
            global::PassiveTree.Gear.State.Assign(ctx.p, global::PassiveTree.Gear.Slot.Food0, rsp);
            yield return SelfTest.W(0.4f);
            var food = global::PassiveTree.Gear.EquipRows.At(ctx.p, global::PassiveTree.Gear.Slot.Food0);
            var stacks = ctx.qvo();
            yield return SelfTest.W(0.3f);
            var before = food == null ? -1 : food.m_stack;
            pickCtx.pick = ObjectDB.instance.GetItemPrefab("Raspberry").GetComponent<ItemDrop>().m_itemData.Clone();
            pickCtx.pick.m_stack = 5;
            var canAdd = ctx.inv.CanAddItem(pickCtx.pick, 5);
            var added = ctx.inv.AddItem(pickCtx.pick);
            yield return SelfTest.W(0.3f);
            var after = food == null ? -1 : food.m_stack;

            // t1383: no free cell is no free cell, backpack rows or extra rows
            var rasp = string.Join(AgComma, ctx.inv.GetAllItems()
                .Where(pickCtx.qvv)
                .Select(i => i.m_gridPos + "x" + i.m_stack));
            ctx.qvn(
                ctx.qvp() && food != null && !canAdd && !added && after == before,
                $"t1383 full backpack ({stacks} stacks, full {ctx.qvp()}), 1 raspberry in the food cell: can add {canAdd}, added {added}, food cell {before} -> {after}, raspberries at [{rasp}] (expected False, False, unchanged)");
            SelfTest.Clear(ctx.p);
            SelfTest.Rows(System.Array.Empty<Mod>());
        }

        {
            SelfTest.Clear(ctx.p);
            yield return SelfTest.W(0.3f);
            // t1342: broken while worn, taken off with the backpack full
            var helmet = SelfTest.GiveRaw(ctx.p, "HelmetBronze");
            ctx.p.EquipItem(helmet, true);
            yield return SelfTest.W(1.5f);
            var cell = global::PassiveTree.Gear.EquipRows.Pos(ctx.inv, global::PassiveTree.Gear.Slot.Helmet);
            var wornBefore = ctx.p.IsItemEquiped(helmet) && helmet.m_gridPos == cell;
            var stones = ctx.qvo();
            helmet.m_durability = 0f;
            ctx.p.UnequipItem(helmet, false);
            yield return SelfTest.W(1.5f);
            var kept = ctx.inv.ContainsItem(helmet) && helmet.m_gridPos == cell && !ctx.p.IsItemEquiped(helmet)
                       && global::PassiveTree.Gear.State.Shown(ctx.p, global::PassiveTree.Gear.Slot.Helmet) == helmet;

            ctx.qvn(
                wornBefore & kept && ctx.qvq(helmet.m_shared.m_name) == 0,
                $"t1342 broken helmet with a full backpack ({stones} stones): worn before {wornBefore}, still in its cell unworn {kept}, shown {(global::PassiveTree.Gear.State.Shown(ctx.p, global::PassiveTree.Gear.Slot.Helmet) == helmet)}, dropped {ctx.qvq(helmet.m_shared.m_name)} (expected True, True, 0)");

            helmet.m_durability = helmet.GetMaxDurability();
            ctx.p.UseItem(ctx.inv, helmet, true);
            yield return SelfTest.W(2f);
            ctx.qvn(
                ctx.p.IsItemEquiped(helmet) && helmet.m_gridPos == cell,
                $"t1342 repaired and put on from its cell: worn {ctx.p.IsItemEquiped(helmet)}, in the cell {helmet.m_gridPos == cell}");
            global::PassiveTree.Gear.State.Clear(ctx.p, global::PassiveTree.Gear.Slot.Helmet);
            yield return SelfTest.W(2f);
            ctx.qvn(
                ctx.qvp() && !ctx.p.IsItemEquiped(helmet) && helmet.m_gridPos == cell && ctx.qvq(helmet.m_shared.m_name) == 0,
                $"t1342 taken off by hand, backpack full {ctx.qvp()}: worn {ctx.p.IsItemEquiped(helmet)}, stays in its cell {helmet.m_gridPos == cell}, dropped {ctx.qvq(helmet.m_shared.m_name)} (expected False, True, 0)");
            // make room again, take it on, take it off by hand
            foreach (var stone in (from i in ctx.inv.GetAllItems()
                where i.m_shared.m_name == "$item_stone"
                select i).ToList())
            {
                ctx.inv.RemoveItem(stone);
            }

            ctx.p.UseItem(ctx.inv, helmet, true);
            yield return SelfTest.W(2f);
            global::PassiveTree.Gear.State.Clear(ctx.p, global::PassiveTree.Gear.Slot.Helmet);
            yield return SelfTest.W(2f);
            ctx.qvn(
                !ctx.p.IsItemEquiped(helmet) && !global::PassiveTree.Gear.EquipRows.Holds(ctx.p, helmet),
                $"t1342 taken off by hand with room: in the backpack {(!global::PassiveTree.Gear.EquipRows.Holds(ctx.p, helmet))} (expected True)");
            SelfTest.Clear(ctx.p);
            SelfTest.Rows(System.Array.Empty<Mod>());
        }

        {
            var graveCtx = new afv();
            SelfTest.Clear(ctx.p);
            yield return SelfTest.W(0.3f);
            // t1361: a grave made while worn is emptied with the worn gear intact
            var belt = SelfTest.GiveRaw(ctx.p, "BeltStrength");
            ctx.p.EquipItem(belt, true);
            yield return SelfTest.W(0.8f);
            var helmet = SelfTest.GiveRaw(ctx.p, "HelmetBronze");
            ctx.p.EquipItem(helmet, true);
            yield return SelfTest.W(1.5f);
            var meat = SelfTest.GiveRaw(ctx.p, "CookedMeat");
            global::PassiveTree.Gear.State.Assign(ctx.p, global::PassiveTree.Gear.Slot.Food0, meat);
            var axe = SelfTest.GiveRaw(ctx.p, "AxeBronze");
            global::PassiveTree.Gear.State.Assign(ctx.p, global::PassiveTree.Gear.Slot.Tool0, axe);
            yield return SelfTest.W(0.5f);
            var placed = global::PassiveTree.Gear.State.Prefab(global::PassiveTree.Gear.EquipRows.At(ctx.p, global::PassiveTree.Gear.Slot.Food0)) == "CookedMeat"
                         && global::PassiveTree.Gear.State.Prefab(global::PassiveTree.Gear.EquipRows.At(ctx.p, global::PassiveTree.Gear.Slot.Tool0)) == "AxeBronze";
            graveCtx.olds = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
            ctx.p.CreateTombStone();
            yield return SelfTest.W(0.8f);
            var grave = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).FirstOrDefault(graveCtx.qvw);
            var contents = grave ? grave.GetComponent<Container>().GetInventory() : null;

            if (contents == null)
            {
                ctx.qvn(false, "t1361: no grave made");
            }
            else
            {
                var index = 0;
                foreach (var entry in contents.GetAllItems())
                    entry.m_gridPos = new Vector2i(index++ % contents.m_width, 0);
                var fromGrave = Traverse.Create(AccessTools.TypeByName("PassiveTree.Gear.Death"))
                    .Field("fromGrave");
                fromGrave.SetValue(true);
                try
                {
                    ctx.inv.MoveAll(contents);
                }
                finally
                {
                    fromGrave.SetValue(false);
                }

                yield return SelfTest.W(1.5f);
                var worn = global::PassiveTree.Gear.EquipRows.At(ctx.p, global::PassiveTree.Gear.Slot.Helmet);
                var back = ctx.qvr(global::PassiveTree.Gear.Slot.Food0) == "CookedMeat" && ctx.qvr(global::PassiveTree.Gear.Slot.Tool0) == "AxeBronze" && ctx.qvr(global::PassiveTree.Gear.Slot.Helmet) == "HelmetBronze" &&
                           worn != null && ctx.p.IsItemEquiped(worn);
                var cleared = ctx.inv.GetAllItems().All(i => i.m_customData == null || !i.m_customData.ContainsKey("selnotix.equipment.v1.cell"));

                ctx.qvn(
                    placed & back & cleared,
                    $"t1361 grave picked up with moved positions: food cell {ctx.qvr(global::PassiveTree.Gear.Slot.Food0)}, tool cell {ctx.qvr(global::PassiveTree.Gear.Slot.Tool0)}, helmet cell {ctx.qvr(global::PassiveTree.Gear.Slot.Helmet)} worn {worn != null && ctx.p.IsItemEquiped(worn)}, marks cleared {cleared} (expected CookedMeat, AxeBronze, HelmetBronze worn)");
                if (grave) ZNetScene.instance.Destroy(grave.gameObject);
            }

            SelfTest.Clear(ctx.p);
            SelfTest.Rows(System.Array.Empty<Mod>());
        }

        {
            SelfTest.Clear(ctx.p);
            SelfTest.Rows(System.Array.Empty<Mod>());
            yield return SelfTest.W(0.3f);
            var helmet = SelfTest.GiveRaw(ctx.p, "HelmetBronze");
            var cell = global::PassiveTree.Gear.EquipRows.Pos(ctx.inv, global::PassiveTree.Gear.Slot.Helmet);
            var assigned = global::PassiveTree.Gear.State.Assign(ctx.p, global::PassiveTree.Gear.Slot.Helmet, helmet);
            yield return null;
            var inCell = helmet.m_gridPos == cell;
            var queued = ctx.p.IsEquipActionQueued(helmet);
            var wornAtOnce = ctx.p.IsItemEquiped(helmet);
            for (var t = 0f; t < 6f && !ctx.p.IsItemEquiped(helmet); t += 0.2f)
                yield return SelfTest.W(0.2f);

            ctx.qvn(assigned & inCell && (queued || helmet.m_shared.m_equipDuration <= 0f) && !wornAtOnce && ctx.p.IsItemEquiped(helmet) && helmet.m_gridPos == cell,
                $"drag & drop helmet: in its cell at once {inCell}, equip queued {queued} (duration {helmet.m_shared.m_equipDuration:0.##} s), worn at once {wornAtOnce}, worn after {ctx.p.IsItemEquiped(helmet)} (expected True, True, False, True)");
            var ring = SelfTest.GiveRaw(ctx.p, "PT_Ring_Fire") ?? SelfTest.GiveRaw(ctx.p, "PT_Ring_Physical");
            if (ring == null)
            {
                SelfTest.Line("  ring equip delay: SKIP, no ring prefab");
            }
            else
            {
                var ringAssigned = global::PassiveTree.Gear.State.Assign(ctx.p, global::PassiveTree.Gear.Slot.Ring0, ring);
                yield return null;
                var inRing = global::PassiveTree.Gear.EquipRows.At(ctx.p, global::PassiveTree.Gear.Slot.Ring0);
                var notWornBefore = inRing != null && !global::PassiveTree.Gear.UtilitySlots.Rings(ctx.p).Contains(inRing);
                var delayed = ring.m_shared.m_equipDuration > 0f;
                for (var t = 0f; t < 6f && inRing != null && !global::PassiveTree.Gear.UtilitySlots.Rings(ctx.p).Contains(inRing); t += 0.2f)
                    yield return SelfTest.W(0.2f);

                var wornAfter = inRing != null && global::PassiveTree.Gear.UtilitySlots.Rings(ctx.p).Contains(inRing);

                ctx.qvn((ringAssigned && inRing != null && (notWornBefore || !delayed)) & wornAfter,
                    $"drag & drop ring: in ring.0 {inRing != null}, not worn before the bar {notWornBefore} (duration {ring.m_shared.m_equipDuration:0.##} s), worn after {wornAfter}");
                InventoryGui.instance.Show((Container)null, 1);
                yield return SelfTest.W(1.5f);
                yield return SelfTest.Shot("cells-doll-ring", 0.5f);
                InventoryGui.instance.Hide();
                yield return SelfTest.W(0.3f);
            }

            SelfTest.Clear(ctx.p);
            SelfTest.Rows(System.Array.Empty<Mod>());
        }

        {
            var swapCtx = new afw();
            swapCtx.qvx = ctx;
            SelfTest.Clear(swapCtx.qvx.p);
            SelfTest.Rows(System.Array.Empty<Mod>());
            yield return SelfTest.W(0.3f);
            var oldHelmet = SelfTest.GiveRaw(swapCtx.qvx.p, "HelmetLeather");
            swapCtx.qvx.p.EquipItem(oldHelmet, true);
            for (var t = 0f; t < 6f && !swapCtx.qvx.p.IsItemEquiped(oldHelmet); t += 0.2f)
                yield return SelfTest.W(0.2f);
            yield return SelfTest.W(1f);
            var newHelmet = SelfTest.GiveRaw(swapCtx.qvx.p, "HelmetBronze");
            var spot = newHelmet.m_gridPos;
            var assigned = global::PassiveTree.Gear.State.Assign(swapCtx.qvx.p, global::PassiveTree.Gear.Slot.Helmet, newHelmet);
            yield return null;
            var oldOff = !swapCtx.qvx.p.IsItemEquiped(oldHelmet) && oldHelmet.m_gridPos == spot && swapCtx.qvx.inv.ContainsItem(oldHelmet);
            for (var t = 0f; t < 6f && !swapCtx.qvx.p.IsItemEquiped(newHelmet); t += 0.2f)
                yield return SelfTest.W(0.2f);
            yield return SelfTest.W(0.6f);

            swapCtx.qvx.qvn(assigned & oldOff && swapCtx.qvx.p.IsItemEquiped(newHelmet) && newHelmet.m_gridPos == global::PassiveTree.Gear.EquipRows.Pos(swapCtx.qvx.inv, global::PassiveTree.Gear.Slot.Helmet) &&
                            oldHelmet.m_gridPos == spot,
                $"swap helmet: old off and at the dropped one's spot {oldOff}, new worn after the bar {swapCtx.qvx.p.IsItemEquiped(newHelmet)} in the cell {(newHelmet.m_gridPos == global::PassiveTree.Gear.EquipRows.Pos(swapCtx.qvx.inv, global::PassiveTree.Gear.Slot.Helmet))}");
            var oldRing = SelfTest.GiveRaw(swapCtx.qvx.p, "PT_Ring_Physical");
            var newRing = SelfTest.GiveRaw(swapCtx.qvx.p, "PT_Ring_Fire") ?? SelfTest.GiveRaw(swapCtx.qvx.p, "PT_Ring_Frost");

            if (oldRing == null || newRing == null)
            {
                SelfTest.Line("  swap ring: SKIP, no ring prefabs");
            }
            else
            {
                global::PassiveTree.Gear.State.Assign(swapCtx.qvx.p, global::PassiveTree.Gear.Slot.Ring0, oldRing);
                var first = global::PassiveTree.Gear.EquipRows.At(swapCtx.qvx.p, global::PassiveTree.Gear.Slot.Ring0);
                for (var t = 0f; t < 6f && first != null && !global::PassiveTree.Gear.UtilitySlots.Rings(swapCtx.qvx.p).Contains(first); t += 0.2f)
                    yield return SelfTest.W(0.2f);

                var ringSpot = newRing.m_gridPos;
                var swapped = global::PassiveTree.Gear.State.Assign(swapCtx.qvx.p, global::PassiveTree.Gear.Slot.Ring0, newRing);
                yield return null;
                var now = global::PassiveTree.Gear.EquipRows.At(swapCtx.qvx.p, global::PassiveTree.Gear.Slot.Ring0);
                for (var t = 0f; t < 6f && now != null && !global::PassiveTree.Gear.UtilitySlots.Rings(swapCtx.qvx.p).Contains(now); t += 0.2f)
                    yield return SelfTest.W(0.2f);

                var oldBack = first != null && first.m_gridPos == ringSpot && swapCtx.qvx.inv.ContainsItem(first) &&
                              !global::PassiveTree.Gear.UtilitySlots.Rings(swapCtx.qvx.p).Contains(first);

                swapCtx.qvx.qvn((swapped && now == newRing && global::PassiveTree.Gear.UtilitySlots.Rings(swapCtx.qvx.p).Contains(newRing)) & oldBack,
                    $"swap ring: new in ring.0 {now == newRing} worn {(global::PassiveTree.Gear.UtilitySlots.Rings(swapCtx.qvx.p).Contains(newRing))}, old at the dropped one's spot {oldBack}");
            }

            var oldTrinket = SelfTest.GiveRaw(swapCtx.qvx.p, "TrinketBronzeHealth");
            var newTrinket = SelfTest.GiveRaw(swapCtx.qvx.p, "TrinketBronzeStamina");

            if (oldTrinket == null || newTrinket == null)
            {
                SelfTest.Line("  swap trinket: SKIP, no trinket prefabs");
            }
            else
            {
                swapCtx.qvx.p.EquipItem(oldTrinket, true);
                for (var t = 0f; t < 6f && !swapCtx.qvx.p.IsItemEquiped(oldTrinket); t += 0.2f)
                    yield return SelfTest.W(0.2f);
                yield return SelfTest.W(1f);
                var trinketSpot = newTrinket.m_gridPos;

                var swapped = global::PassiveTree.Gear.State.Assign(swapCtx.qvx.p, global::PassiveTree.Gear.Slot.Trinket, newTrinket);
                yield return null;
                for (var t = 0f; t < 6f && !swapCtx.qvx.p.IsItemEquiped(newTrinket); t += 0.2f)
                    yield return SelfTest.W(0.2f);
                yield return SelfTest.W(0.6f);

                swapCtx.qvx.qvn(swapped && swapCtx.qvx.p.IsItemEquiped(newTrinket) && !swapCtx.qvx.p.IsItemEquiped(oldTrinket) && oldTrinket.m_gridPos == trinketSpot &&
                                swapCtx.qvx.inv.ContainsItem(oldTrinket),
                    $"swap trinket: new worn {swapCtx.qvx.p.IsItemEquiped(newTrinket)}, old off {!swapCtx.qvx.p.IsItemEquiped(oldTrinket)} at the dropped one's spot {oldTrinket.m_gridPos == trinketSpot}");
            }

            swapCtx.names = new[] { "$item_helmetleather", "$item_helmetbronze" }
                .Concat(from i in new[] { oldRing, newRing, oldTrinket, newTrinket }
                    where i != null
                    select i.m_shared.m_name).ToArray();
            var dropped = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(swapCtx.qvy);

            swapCtx.qvx.qvn(dropped == 0, $"swaps dropped nothing nearby ({dropped})");
            SelfTest.Clear(swapCtx.qvx.p);
            SelfTest.Rows(System.Array.Empty<Mod>());
        }

        var ringCtx = new afx();
        SelfTest.Clear(ctx.p);
        yield return SelfTest.W(0.3f);
        var firstRing = SelfTest.GiveRaw(ctx.p, "PT_Ring_Fire") ?? SelfTest.GiveRaw(ctx.p, "Demister");
        if (firstRing != null)
        {
            if (firstRing.m_customData == null) firstRing.m_customData = new Dictionary<string, string>();
            firstRing.m_customData["selnotix.ring"] = "1";
        }

        var ringAssigned = firstRing != null && global::PassiveTree.Gear.State.Assign(ctx.p, global::PassiveTree.Gear.Slot.Ring0, firstRing);
        yield return SelfTest.W(0.6f);
        var inRingCell = global::PassiveTree.Gear.EquipRows.At(ctx.p, global::PassiveTree.Gear.Slot.Ring0);
        for (var t = 0f; t < 6f && inRingCell != null && !global::PassiveTree.Gear.UtilitySlots.Rings(ctx.p).Contains(inRingCell); t += 0.2f)
        {
            yield return SelfTest.W(0.2f);
            inRingCell = global::PassiveTree.Gear.EquipRows.At(ctx.p, global::PassiveTree.Gear.Slot.Ring0);
        }

        var stoneItem = SelfTest.GiveRaw(ctx.p, "Stone");
        var refused = stoneItem != null && !global::PassiveTree.Gear.State.Assign(ctx.p, global::PassiveTree.Gear.Slot.Ring1, stoneItem);
        var pearl = SelfTest.GiveRaw(ctx.p, "AmberPearl");

        if (pearl != null)
        {
            if (pearl.m_customData == null) pearl.m_customData = new Dictionary<string, string>();
            pearl.m_customData["selnotix.ring"] = "1";
        }

        refused = refused && (pearl == null || !global::PassiveTree.Gear.State.IsRingItem(pearl) && !global::PassiveTree.Gear.State.Assign(ctx.p, global::PassiveTree.Gear.Slot.Ring1, pearl));
        ctx.qvn(
            (ringAssigned && inRingCell != null && global::PassiveTree.Gear.State.IsRingItem(inRingCell) && global::PassiveTree.Gear.UtilitySlots.Rings(ctx.p).Contains(inRingCell)) & refused &&
            global::Selnotix.Api.Equipment.Cell("ring.9") != null,
            $"rings: ring in ring.0 {inRingCell != null}, worn as a ring {(inRingCell != null && global::PassiveTree.Gear.UtilitySlots.Rings(ctx.p).Contains(inRingCell))}, a stone refused {refused}, API cell ring.9 {(global::Selnotix.Api.Equipment.Cell("ring.9") != null)}");
        var open = global::PassiveTree.Gear.State.RingCount(ctx.p);
        SelfTest.Rows(new Mod(Stat.EquipmentSlots, 2f){Form = Form.Flat, Overs = [Subject.Ring]});
        yield return SelfTest.W(0.4f);
        var opened = global::PassiveTree.Gear.State.RingCount(ctx.p);

        // t1017: "Ring" slot type counts and extends ring cells
        ctx.qvn(
            open == 2 && opened == 4 && global::PassiveTree.Gear.State.Enabled(ctx.p, global::PassiveTree.Gear.Slot.Ring3) && !global::PassiveTree.Gear.State.Enabled(ctx.p, global::PassiveTree.Gear.Slot.Ring4),
            $"ring cells: open {open} -> {opened} with EquipmentSlots +2 Ring, ring.3 open {(global::PassiveTree.Gear.State.Enabled(ctx.p, global::PassiveTree.Gear.Slot.Ring3))}, ring.4 closed {(!global::PassiveTree.Gear.State.Enabled(ctx.p, global::PassiveTree.Gear.Slot.Ring4))} (expected 2 -> 4)");

        // t1150: several cells at once: +8 Ring opens six ring cells, not just one
        SelfTest.Rows(new Mod(Stat.EquipmentSlots, 8f){Form = Form.Flat, Overs = [Subject.Ring]});
        yield return SelfTest.W(0.4f);
        var withEight = global::PassiveTree.Gear.State.RingCount(ctx.p);
        SelfTest.Rows(new Mod(Stat.EquipmentSlots, 20f){Form = Form.Flat, Overs = [Subject.Ring]});
        yield return SelfTest.W(0.4f);
        var withTwenty = global::PassiveTree.Gear.State.RingCount(ctx.p);
        ctx.qvn(withEight == 6 && withTwenty == 6, $"ring cells: +8 Ring opens {withEight}, +20 still {withTwenty} (expected 6, 6: three fingers on each hand)");
        SelfTest.Rows(new Mod(Stat.EquipmentSlots, 2f){Form = Form.Flat, Overs = [Subject.Ring]});
        yield return SelfTest.W(0.4f);

        ringCtx.util = SelfTest.GiveRaw(ctx.p, "Demister");
        if (ringCtx.util != null)
        {
            if (ringCtx.util.m_customData == null) ringCtx.util.m_customData = new Dictionary<string, string>();
            ringCtx.util.m_customData["selnotix.ring"] = "1";
            ctx.p.EquipItem(ringCtx.util, true);
            yield return SelfTest.W(0.6f);
            var inCell = Enumerable.Range(0, 5).Select(ctx.qvs).ToList().Any(ringCtx.qvz);
            var utilityOk = inCell && ctx.p.m_utilityItem == null
                                   && global::PassiveTree.Gear.EquipRows.At(ctx.p, global::PassiveTree.Gear.Slot.UtilityWisp) == null
                                   && global::PassiveTree.Gear.EquipRows.At(ctx.p, global::PassiveTree.Gear.Slot.Belt) == null
                                   && !global::PassiveTree.Gear.State.IsBelt(ringCtx.util)
                                   && !global::PassiveTree.Gear.State.UtilitySlotFor(ringCtx.util).HasValue;
            ctx.qvn(utilityOk,
                $"ring of Utility type: in a ring cell {inCell}, vanilla utility slot {(ctx.p.m_utilityItem != null ? global::PassiveTree.Gear.State.Prefab(ctx.p.m_utilityItem) : "empty")}, wisp cell {(global::PassiveTree.Gear.EquipRows.At(ctx.p, global::PassiveTree.Gear.Slot.UtilityWisp) != null)}, belt {(global::PassiveTree.Gear.State.IsBelt(ringCtx.util))} (expected True, empty, False, False)");
        }

        var trinket = SelfTest.GiveRaw(ctx.p, "TrinketBronzeHealth") ?? SelfTest.GiveRaw(ctx.p, "TrinketBronzeStamina");
        if (trinket != null)
            ctx.p.EquipItem(trinket, true);
        foreach (var prefab in new[] { "PT_Ring_Fire", "PT_Ring_Frost" })
        {
            var extra = ObjectDB.instance.GetItemPrefab(prefab) != null ? SelfTest.GiveRaw(ctx.p, prefab) : null;
            if (extra != null)
                ctx.p.EquipItem(extra, true);
        }

        InventoryGui.instance.Show((Container)null, 1);
        yield return SelfTest.W(1.5f);
        foreach (var ij in ctx.p.GetInventory().GetAllItems().ToList())
        {
            if (!global::PassiveTree.Gear.State.IsRingItem(ij) || ij.m_dropPrefab != null && ij.m_dropPrefab.name.StartsWith("PT_Ring"))
                continue;
            ctx.p.GetInventory().RemoveItem(ij);
        }
        yield return SelfTest.W(0.5f);
        yield return SelfTest.Shot("cells-window", 0.5f);

        SelfTest.Rows(new Mod(Stat.EquipmentSlots, 8f){Form = Form.Flat, Overs = [Subject.Ring]});
        yield return SelfTest.W(0.6f);
        var sixOpen = global::PassiveTree.Gear.State.Enabled(ctx.p, global::PassiveTree.Gear.Slot.Ring5) && !global::PassiveTree.Gear.State.Enabled(ctx.p, global::PassiveTree.Gear.Slot.Ring6);

        ctx.qvn(sixOpen,
            $"ring.5 open, ring.6 closed with +8: {(global::PassiveTree.Gear.State.Enabled(ctx.p, global::PassiveTree.Gear.Slot.Ring5))}, {(!global::PassiveTree.Gear.State.Enabled(ctx.p, global::PassiveTree.Gear.Slot.Ring6))}");
        yield return SelfTest.Shot("cells-window-6rings", 0.5f);
        SelfTest.Rows(System.Array.Empty<Mod>());
        InventoryGui.instance.Hide();
        yield return SelfTest.W(0.3f);

        SelfTest.Clear(ctx.p);
        SelfTest.Rows(System.Array.Empty<Mod>());
        SelfTest.Line("  cells1019: " + (ctx.bad == 0 ? "OK" : ctx.bad + " problem(s)"));
        SelfTest.Line("  errors: " + SelfTest.ErrStop());
    }

    private sealed partial class afu
    {
        public ItemDrop.ItemData pick;
    }

    private sealed partial class afv
    {
        public List<TombStone> olds;
    }

    private sealed partial class afw
    {
        public string[] names;
        public afs qvx;
    }

    private sealed partial class afx
    {
        public ItemDrop.ItemData util;
    }
}
