/*
 * Runs one self-test coroutine that kills the player under four death rules and checks that a
 * slotted ring and arrows survive the death. Each round sets the world keys and stat rows, fills
 * the Ring0 and Arrow0 cells, and makes a tombstone. It records where the ring went, then runs the
 * respawn postfix by reflection while Harmony prefixes log the ring's moves. It then empties the
 * grave back into the inventory and checks that both cells are refilled and nothing lies on the
 * ground. A probe of the archery mod's quiver row follows, and the saved death keys are restored
 * even if the coroutine is stopped early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree;

public static partial class SelfTest
{
    // Dies with a slotted ring and arrows under each death rule, then checks that the items come back into their cells.
    private static IEnumerator Inbox1020cStep(Player p)
    {
        // Pairs with ErrStop at the end, which reports the errors counted between the two calls.
        ErrStart();
        int bad = 0;
        var inv = p.GetInventory();

        var zs = ZoneSystem.instance;
        // Both death keys are saved here so that the finally block can restore the world's own
        // setting after the rounds change it.
        var keepEquipKept = zs.GetGlobalKey(GlobalKeys.DeathKeepEquip);
        var deleteUnequippedKept = zs.GetGlobalKey(GlobalKeys.DeathDeleteUnequipped);
        var ringId = ObjectDB.instance.GetItemPrefab("PT_Ring_Physical") != null ? "PT_Ring_Physical" : "PT_Ring_Fire";

        var deathType = AccessTools.TypeByName("PassiveTree.Gear.Death")!;
        var firstAfter = AccessTools.Method(AccessTools.TypeByName("PassiveTree.Gear.Death+Respawned")!, "Postfix");
        Harmony ringTrap = null;
        try
        {
            // Each tuple is (label, keep-equipment key, delete-unequipped key, bound-gear row);
            // only the Grave Tether round turns on the stat row instead of a world key.
            foreach (var (label, keepKey, punishes, escapeHatch) in new[]
                     { ("default", false, false, false), ("keep equipment", true, false, false),
                       ("Grave Tether", false, false, true), ("hard penalty", false, true, false) })
            {
                SetGlobalKey(GlobalKeys.DeathKeepEquip, keepKey);
                SetGlobalKey(GlobalKeys.DeathDeleteUnequipped, punishes);
                p.UnequipAllItems();
                Clear(p);
                // A BoundGear row of value 1 is given only for the tether round; the other rounds
                // get an empty row set.
                Rows(escapeHatch ? new[] { new Mod(Stat.BoundGear, 1, false) } : Array.Empty<Mod>());
                yield return W(0.4f);

                var beltForce = GiveRaw(p, "BeltStrength");
                p.EquipItem(beltForce);
                yield return W(0.8f);

                var ring = GiveRaw(p, ringId);
                if (ring != null) PassiveTree.Gear.State.Assign(p, PassiveTree.Gear.Slot.Ring0, ring);
                var arrow = GiveRaw(p, "ArrowWood");
                // The stack is set to 40 before the arrows are assigned, so the count taken after
                // slotting is the baseline the arrows must return to.
                if (arrow != null) { arrow.m_stack = 40; PassiveTree.Gear.State.Assign(p, PassiveTree.Gear.Slot.Arrow0, arrow); }
                // Polls every 0.2 s for at most 4 s (20 polls) until the Ring0 cell reports the
                // ring's prefab.
                for (float w = 0; w < 4f && Get(PassiveTree.Gear.Slot.Ring0) != ringId; w += 0.2f) yield return W(0.2f);

                // The items are read back from the cells, keeping the given instances if a cell is
                // empty, so later checks use whatever instance the cells hold.
                ring = PassiveTree.Gear.EquipRows.At(p, PassiveTree.Gear.Slot.Ring0) ?? ring;
                arrow = PassiveTree.Gear.EquipRows.At(p, PassiveTree.Gear.Slot.Arrow0) ?? arrow;
                if (arrow != null && !p.IsItemEquiped(arrow)) p.EquipItem(arrow);
                yield return W(0.5f);
                // This flag is taken before death and feeds the final check, so a round whose
                // setup failed cannot pass.
                var placed = Get(PassiveTree.Gear.Slot.Ring0) == ringId
                          && Get(PassiveTree.Gear.Slot.Arrow0) == "ArrowWood";
                var arrowsBefore = Count(inv, "ArrowWood");

                // The existing tombstones are listed first; NewStone then picks the one that
                // appeared after CreateTombStone.
                var stonesBefore = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
                p.CreateTombStone();
                yield return W(0.8f);
                var stone = NewStone(stonesBefore);
                // With no new stone, graveInv stays null, and Count returns 0 for it.
                Inventory graveInv = stone ? stone.GetComponent<Container>().GetInventory() : null!;
                var ringOnBody = Count(inv, ringId) == 1;
                var ringInGrave = Count(graveInv, ringId) == 1;
                var arrowsOnBody = Count(inv, "ArrowWood");
                var arrowsInGrave = Count(graveInv, "ArrowWood");
                // Keep-equipment and tether rounds expect the ring on the body. Default and
                // hard-penalty rounds expect it in the grave.
                if (keepKey || escapeHatch)
                    Ok(cond: ringOnBody && !ringInGrave, $"{(escapeHatch ? "t1484" : "t1439")} {label}: ring stays on the body {ringOnBody}, in the grave {ringInGrave} (expected True, False)");
                else
                    Ok(cond: !ringOnBody && ringInGrave, $"t1439 {label}: ring into the grave {ringInGrave}, on the body {ringOnBody} (expected True, False)");
                // ToList copies the matches first, because removing items while the inventory is
                // still being enumerated would break the loop.
                foreach (var item in inv.GetAllItems().Where(i => i.m_customData.ContainsKey(PassiveTree.Gear.Cells.StashTier) || i.m_shared.m_name == "$pt_item_ammo_bag_many").ToList())
                    inv.RemoveItem(item);
                yield return W(0.2f);

                var before = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == ringId);
                Line($"    before the respawn: ring at {before?.m_gridPos.ToString() ?? "nowhere"}, cell mark {before?.m_customData is not null && before.m_customData.ContainsKey("selnotix.equipment.v1.cell")}");
                // These prefixes stay on only while the respawn runs and are removed by
                // UnpatchSelf once the 0.5 s log is written.
                ringTrap = new Harmony("pov.selftest.ringtrap");
                ringTrap.Patch(AccessTools.Method(typeof(PassiveTree.Gear.Cells), "MoveOut"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(RingTrapMoveOut)));
                ringTrap.Patch(AccessTools.Method(typeof(PassiveTree.Gear.EquipRows), "FreeCell"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(RingTrapFree)));
                ringTrap.Patch(AccessTools.Method(typeof(Humanoid), "UnequipItem"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(RingTrapUnequip)));
                // The static respawn postfix is called directly with the player, so the respawn
                // path runs without a real death and respawn.
                firstAfter.Invoke(null, new object[] { p });
                Line($"    right after the respawn: ring at {Pos()}, Ring0 cell {PassiveTree.Gear.EquipRows.Pos(inv, PassiveTree.Gear.Slot.Ring0)}");
                yield return null;
                Line("    one frame later: ring at " + Pos());
                yield return W(0.5f);
                Line("    0.5 s later: ring at " + Pos());
                ringTrap.UnpatchSelf();
                // The grave is emptied only when it holds something.
                if (graveInv != null && graveInv.GetAllItems().Count > 0)
                {
                    var fromGrave = Traverse.Create(deathType).Field("fromGrave");
                    // The finally resets the static fromGrave flag, so it cannot stay set if
                    // MoveAll throws.
                    fromGrave.SetValue(true);
                    try { inv.MoveAll(graveInv); }
                    finally { fromGrave.SetValue(false); }
                    Line("    right after taking the grave: ring at " + Pos());
                    yield return W(1f);
                    Line("    1 s after taking the grave: ring at " + Pos());
                }

                var cellRingBack = Get(PassiveTree.Gear.Slot.Ring0) == ringId && Count(inv, ringId) == 1;
                // The arrows must match the count taken before death, not just be present.
                var cellArrowsBack = Get(PassiveTree.Gear.Slot.Arrow0) == "ArrowWood" && Count(inv, "ArrowWood") == arrowsBefore;
                // A round passes only if setup succeeded, both cells hold their items again, the
                // arrow count is whole and no ring or arrow lies on the ground.
                Ok(cond: placed && cellRingBack && cellArrowsBack && Ground(ringId) + Ground("ArrowWood") == 0, $"t1483 {label}: placed {placed}; arrows at death on the body {arrowsOnBody}, in the grave {arrowsInGrave}; after the respawn and the grave: ring cell {Get(PassiveTree.Gear.Slot.Ring0)}, arrow cell {Get(PassiveTree.Gear.Slot.Arrow0)} x{Count(inv, "ArrowWood")} of {arrowsBefore}, on the ground {Ground(ringId) + Ground("ArrowWood")} (expected the ring and all arrows back in their cells, 0 on the ground)");
                // The stone is destroyed through ZNetScene so that the next round's stone list
                // starts without it.
                if (stone) ZNetScene.instance.Destroy(stone.gameObject);
                yield return W(ArenaBumpsMax);
            }
        }
        finally
        {
            // This runs on normal completion and also when the iterator is disposed early, because
            // a finally block inside an iterator runs on Dispose.
            SetGlobalKey(GlobalKeys.DeathKeepEquip, keepEquipKept);
            SetGlobalKey(GlobalKeys.DeathDeleteUnequipped, deleteUnequippedKept);
            ringTrap?.UnpatchSelf();
        }

        p.UnequipAllItems();
        Clear(p);
        Rows();
        yield return W(ArenaBumpsMax);

        // t1482: BetterArchery's quiver row probe.
        var arch = AccessTools.TypeByName("BetterArchery.BetterArchery");
        if (arch == null) Line("  t1482 BetterArchery is not installed: the switch stays quiet (expected no errors)");
        else
        {
            var epi = AccessTools.Field(arch, "epiPresent");
            var row = AccessTools.Field(arch, "QuiverRowIndex");
            var isExp = AccessTools.Property(arch, "isInventoryExpansionModPresent");
            var ours = PassiveTree.Gear.Module.On;
            var theirs = isExp != null && (bool)isExp.GetValue(null)!;
            // Passes when epiPresent exists and the mod's expansion flag matches our Module.On.
            // When ours is on, the quiver row must also be missing or at most 0.
            Ok(epi != null && theirs == ours && (!ours || row == null || (int)row.GetValue(null)! <= 0), $"t1482 BetterArchery sees an inventory-expansion mod {theirs} while our cells run {ours}, its quiver row {(row != null ? row.GetValue(null) : "?")} (expected the same as ours, row 0 when ours)");
        }

        Line("  inbox1020c: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());

        // Each failed check adds one to bad, which sets the closing summary.
        void Ok(bool cond, string msg)
        {
            if (!cond) bad++;
            Line((cond ? "  ok   " : "  FAIL ") + msg);
        }

        // Maps the bool onto setting or removing the world key.
        void SetGlobalKey(GlobalKeys key, bool on)
        {
            if (on) zs.SetGlobalKey(key);
            else zs.RemoveGlobalKey(key);
        }

        // Returns the drop-prefab name of the item in a cell, or null when the cell is empty or
        // the item has no drop prefab.
        string? Get(PassiveTree.Gear.Slot slot)
        {
            var at = PassiveTree.Gear.EquipRows.At(p, slot);
            return at != null && at.m_dropPrefab ? at.m_dropPrefab.name : null;
        }

        string Pos()
        {
            // Matches on the drop-prefab name, so any stack of the ring's prefab counts; "nowhere"
            // means none is left in the inventory.
            var found = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == ringId);
            return found != null ? found.m_gridPos.ToString() : "nowhere";
        }

        // Sums stack sizes of item drops lying in the world, so 40 scattered arrows count as 40,
        // not as one drop.
        int Ground(string prefab) =>
            Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d.m_itemData.m_dropPrefab && d.m_itemData.m_dropPrefab.name == prefab)
                .Sum(d => d.m_itemData.m_stack);

        // A null inventory counts as 0, which covers rounds that produced no grave.
        static int Count(Inventory where, string prefab) =>
            where == null ? 0 : where.GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        // Can return null when no new stone appeared; callers test it with Unity's object truth
        // check.
        static TombStone NewStone(List<TombStone> known) =>
            Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).FirstOrDefault(s => !known.Contains(s))!;
    }
}
