/*
 * Runs an in-game coroutine self-test that dresses the player in a fixed slot plan and checks,
 * through reports compared with "all in their cells", that gear stays in its slots across
 * re-entering the game and dying. GearRun carries the shared state: the zone system used for world
 * global keys, the chosen belt, the slot plan and a problem counter. Each death case toggles two
 * global keys, and a finally block restores their entry values. A second phase tries every food
 * prefab in the food slot, then clears the player and prints a summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Gear;

namespace PassiveTree;

public static partial class SelfTest
{
    private sealed partial class GearRun
    {
        public int bad;
        public ZoneSystem zs;
        public string beltId;
        public List<(Slot, string)> plan;

        public bool HasKey(GlobalKeys k)
        {
            return zs.GetGlobalKey(k);
        }

        public void SetKey(GlobalKeys k, bool on)
        {
            // Returns early when the key already has the requested state, so the world key is
            // written only on a real change.
            if (on == HasKey(k))
            {
                return;
            }
            if (on)
            {
                zs.SetGlobalKey(k);
            }
            else
            {
                zs.RemoveGlobalKey(k);
            }
        }
    }

    private static IEnumerator Inbox1021()
    {
        var run = new GearRun();
        ErrStart();
        run.bad = 0;
        run.zs = ZoneSystem.instance;
        // Both death keys are read on entry so the finally block can put the world back as it was.
        var keepEquip = run.HasKey(GlobalKeys.DeathKeepEquip);
        var deleteUnequipped = run.HasKey(GlobalKeys.DeathDeleteUnequipped);
        // Falls back to the second prefab name when the first is not registered in ObjectDB; the
        // belt id uses the same pattern.
        var ring = ObjectDB.instance.GetItemPrefab("PT_Ring_Physical") != null ? "PT_Ring_Physical" : "PT_Ring_Fire";
        run.beltId = ObjectDB.instance.GetItemPrefab("PT_BeltPlains") != null ? "PT_BeltPlains" : "PT_BeltBlackForest";
        // Each entry pairs a slot with the prefab name expected in it; the kept and body listings
        // below walk this list.
        run.plan = new List<(Slot, string)>
        {
            (Slot.Helmet, "HelmetLeather"),
            (Slot.Chest, "ArmorLeatherChest"),
            (Slot.Legs, "ArmorLeatherLegs"),
            (Slot.Cape, "CapeDeerHide"),
            (Slot.Ring0, ring),
            (Slot.UtilityWisp, "Demister"),
            (Slot.UtilityWishbone, "Wishbone"),
            (Slot.Tool0, "FishingRod"),
            (Slot.Tool1, "Hammer"),
            (Slot.Key0, "CryptKey"),
            (Slot.Food0, "CookedMeat"),
            (Slot.Arrow0, "ArrowWood")
        };
        try
        {
            // Runs the re-entry check twice: first with room in the backpack, then with it full,
            // as the check message records.
            foreach (var full in new[] { false, true })
            {
                yield return run.Dress(false, full);
                var before = run.Report(false);
                yield return fws(false);
                var after = run.Report(false);
                run.Check(before == "all in their cells" && after == "all in their cells", "t1506 entering the game, backpack " + (full ? "full" : "with room") + ": before - " + before + "; after - " + after + " (expected all in their cells both times)");
            }

            // Keep equipment and hard penalty are written as world keys, while the Grave Tether
            // flag is only passed to Dress.
            var cases = new (string name, bool keepEquipment, bool hardPenalty, bool graveTether)[]
            {
                ("default", false, false, false),
                ("keep equipment", true, false, false),
                ("Grave Tether", false, false, true),
                ("hard penalty", false, true, false)
            };
            foreach (var test in cases)
            {
                run.SetKey(GlobalKeys.DeathKeepEquip, test.keepEquipment);
                run.SetKey(GlobalKeys.DeathDeleteUnequipped, test.hardPenalty);
                yield return run.Dress(test.graveTether, test.name == "default");
                var before = run.Report(false);
                // Tombstones that exist before the death are listed and that list is handed to
                // fwt; when grave is null, the grave item count stays 0.
                var graves = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
                fwm().CreateTombStone();
                yield return W(0.8f);
                var grave = fwt(graves);
                var graveItems = grave ? grave.GetComponent<Container>().GetInventory() : null;
                var graveCount = graveItems != null ? graveItems.GetAllItems().Count : 0;
                // Lists the plan items still in the inventory right after the tombstone is
                // created; body repeats the listing after fws(true).
                var kept = run.plan.Where(x => fwn(fwm().GetInventory(), x.Item2) > 0).Select(x => x.Item2).ToList();
                yield return fws(true);
                var body = "body: " + string.Join(",", run.plan.Where(x => fwn(fwm().GetInventory(), x.Item2) > 0).Select(x => x.Item2));
                // Worn slots are checked only in the two cases where equipment should stay with
                // the player; Grave Tether also checks both tool slots.
                if (test.keepEquipment || test.graveTether)
                {
                    var worn = new[] { Slot.Helmet, Slot.Chest, Slot.Legs, Slot.Cape, Slot.Ring0, Slot.UtilityWisp, Slot.UtilityWishbone };
                    var missing = worn.Where(run.OutOfCell).ToList();
                    run.Check(missing.Count == 0, (test.graveTether ? "t1491" : "t1506") + " " + test.name + ": after the respawn the worn things are in their cells" + (missing.Count > 0 ? " except " + string.Join(",", missing) : "") + " (" + body + ")");
                    if (test.graveTether)
                    {
                        var tools = new[] { Slot.Tool0, Slot.Tool1 };
                        var missingTools = tools.Where(run.ToolOutOfCell).ToList();
                        run.Check(missingTools.Count == 0, "t1491 Grave Tether: tools kept in their cells" + (missingTools.Count > 0 ? " except " + string.Join(",", missingTools) : ""));
                    }
                }
                yield return fwu(grave);
                // The case's hard-penalty flag goes to Report here and after re-entry, while the
                // report taken before death uses false.
                var afterGrave = run.Report(test.hardPenalty);
                run.Check(before == "all in their cells" && afterGrave == "all in their cells", string.Format("t1491/t1472 {0}: before - {1}; kept on the body at death {2}; grave {3} items; after the respawn and the grave - {4}", test.name, before, kept.Count, graveCount, afterGrave));
                yield return fws(false);
                var again = run.Report(test.hardPenalty);
                run.Check(again == "all in their cells", "t1472 " + test.name + ": after entering the game again - " + again);
                // A found grave is destroyed through ZNetScene so graves do not pile up across the
                // four cases.
                if (grave)
                {
                    ZNetScene.instance.Destroy(grave.gameObject);
                }
                yield return W(0.3f);
            }
        }
        finally
        {
            // In a C# iterator this finally block runs when the loops finish, when they throw, or
            // when the enumerator is disposed early.
            run.SetKey(GlobalKeys.DeathKeepEquip, keepEquip);
            run.SetKey(GlobalKeys.DeathDeleteUnequipped, deleteUnequipped);
        }

        // The food phase starts from an unequipped, cleared player, calls Rows with no mods, and
        // equips the chosen belt.
        var player = fwm();
        player.UnequipAllItems();
        Clear(player);
        Rows(Array.Empty<Mod>());
        yield return W(0.3f);
        var belt = GiveRaw(player, run.beltId);
        player.EquipItem(belt, true);
        yield return W(0.8f);
        var refused = new List<string>();
        var tried = 0;
        foreach (var prefab in ObjectDB.instance.m_items)
        {
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            var shared = drop?.m_itemData?.m_shared;
            // && binds tighter than ||, so an item is skipped if it has no shared data, is not a
            // consumable, or has none of food, stamina or eitr above zero.
            if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable || shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_foodEitr <= 0f)
            {
                continue;
            }
            var item = GiveRaw(player, prefab.name);
            if (item == null)
            {
                continue;
            }
            tried++;
            // A food counts as refused when Assign fails or when fwq returns a different prefab
            // name for the food slot.
            if (!(State.Assign(player, Slot.Food0, item) && fwq(Slot.Food0) == prefab.name))
            {
                refused.Add(prefab.name);
            }
            // Every stack of the tested prefab is removed, looping over a ToList copy because
            // RemoveItem changes the inventory, so the next food starts clean.
            foreach (var r in player.GetInventory().GetAllItems().ToList())
            {
                if (State.Prefab(r) == prefab.name)
                {
                    player.GetInventory().RemoveItem(r);
                }
            }
            yield return null;
        }
        // Passes only when more than 20 foods were tried and none were refused; for example, 25
        // tried with 2 refused reports "23 of 25" and names the refused foods.
        run.Check(tried > 20 && refused.Count == 0, string.Format("t1474 foods into the food cell: {0} of {1}{2}", tried - refused.Count, tried, refused.Count > 0 ? ", refused " + string.Join(",", refused) : ""));
        var last = fwm();
        last.UnequipAllItems();
        Clear(last);
        Rows(Array.Empty<Mod>());
        Line("  inbox1021: " + (run.bad == 0 ? "OK" : run.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
