/*
 * Runs as a coroutine that checks where gear ends up across rejoins and deaths, then checks every
 * food in the food slot, and finally prints a summary. It first saves both death-rule global keys.
 * It compares a status string from yba before and after an iyl step, once for each backpack
 * setting. For each of four death variants it sets the keys, places a tombstone, finds the new
 * grave, respawns, checks slots, picks up the grave, checks again, rejoins and checks once more. A
 * finally block puts the keys back. The food sweep and the summary use the player fetched afresh
 * through iyf.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Gear;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator Inbox1021Step(Player p0)
        {
            // t carries the state its helper methods share across yields: the bad counter read in
            // the summary, the zone system, the belt id and the plan.
            var t = new qm();
            ErrStart();
            t.bad = 0;
            t.zs = ZoneSystem.instance;
            // Both keys are saved before any variant changes them, so the finally block can
            // restore them when the loop ends or throws.
            bool keepEquipBefore = t.yay(GlobalKeys.DeathKeepEquip);
            bool hardPenaltyBefore = t.yay(GlobalKeys.DeathDeleteUnequipped);
            // If the first ring prefab is not registered in ObjectDB, the other one is used; the
            // belt on the next line picks the same way.
            string ring = ObjectDB.instance.GetItemPrefab("PT_Ring_Physical") != null ? "PT_Ring_Physical" : "PT_Ring_Fire";
            t.beltId = ObjectDB.instance.GetItemPrefab("PT_BeltPlains") != null ? "PT_BeltPlains" : "PT_BeltBlackForest";
            // Each pair names the slot and the prefab expected in it; later checks look up these
            // prefab names in the inventory.
            t.plan = new List<(Slot, string)>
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
                (Slot.Arrow0, "ArrowWood"),
            };

            try
            {
                // The rejoin check runs twice: with false, labelled backpack with room, and with
                // true, labelled backpack full.
                foreach (bool full in new[] { false, true })
                {
                    yield return t.ybb(false, full);
                    string before = t.yba(false);
                    yield return iyl(false);
                    string after = t.yba(false);
                    // This passes only when both strings equal exactly "all in their cells"; any
                    // other text is shown in the message.
                    t.yax(before == "all in their cells" && after == "all in their cells",
                        "t1506 entering the game, backpack " + (full ? "full" : "with room") + ": before - " + before + "; after - " + after + " (expected all in their cells both times)");
                }

                // keep and hard set the two global keys; tether is passed to ybb, and only
                // "default" passes true as ybb's second argument.
                var variants = new (string name, bool keep, bool hard, bool tether)[]
                {
                    ("default", false, false, false),
                    ("keep equipment", true, false, false),
                    ("Grave Tether", false, false, true),
                    ("hard penalty", false, true, false),
                };
                foreach (var v in variants)
                {
                    t.yaz(GlobalKeys.DeathKeepEquip, v.keep);
                    t.yaz(GlobalKeys.DeathDeleteUnequipped, v.hard);
                    yield return t.ybb(v.tether, v.name == "default");

                    string before = t.yba(false);
                    // Existing tombstones are listed before the new one is created, so iym can
                    // compare the scene against this list.
                    List<TombStone> graves = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
                    iyf().CreateTombStone();
                    yield return W(0.8f);

                    TombStone grave = iym(graves);
                    // When no grave is found, graveInventory stays null and the message reports 0
                    // grave items.
                    Inventory graveInventory = grave ? grave.GetComponent<Container>().GetInventory() : null;
                    int graveItemCount = graveInventory != null ? graveInventory.GetAllItems().Count : 0;
                    // This list is taken before the respawn, so the message can count the plan
                    // items the body still held at death.
                    List<string> keptOnBody = t.plan
                        .Where(x => iyg(iyf().GetInventory(), x.Item2) > 0)
                        .Select(x => x.Item2)
                        .ToList();
                    yield return iyl(true);

                    string body = "body: " + string.Join(",", t.plan
                        .Where(x => iyg(iyf().GetInventory(), x.Item2) > 0)
                        .Select(x => x.Item2));
                    // Only the keep and tether variants get these per-slot checks; default and
                    // hard penalty rely on the combined check after the grave pickup.
                    if (v.keep || v.tether)
                    {
                        var worn = new[] { Slot.Helmet, Slot.Chest, Slot.Legs, Slot.Cape, Slot.Ring0, Slot.UtilityWisp, Slot.UtilityWishbone };
                        // Slots for which ybc returns true are listed as missing.
                        List<Slot> missing = worn.Where(t.ybc).ToList();
                        t.yax(missing.Count == 0,
                            (v.tether ? "t1491" : "t1506") + " " + v.name + ": after the respawn the worn things are in their cells"
                            + (missing.Count > 0 ? " except " + string.Join(",", missing) : "") + " (" + body + ")");
                        if (v.tether)
                        {
                            var tools = new[] { Slot.Tool0, Slot.Tool1 };
                            List<Slot> missingTools = tools.Where(t.ybd).ToList();
                            t.yax(missingTools.Count == 0,
                                "t1491 Grave Tether: tools kept in their cells" + (missingTools.Count > 0 ? " except " + string.Join(",", missingTools) : ""));
                        }
                    }
                    yield return iyn(grave);

                    // yba receives v.hard, so only the hard penalty variant passes true.
                    string afterGrave = t.yba(v.hard);
                    t.yax(before == "all in their cells" && afterGrave == "all in their cells",
                        string.Format("t1491/t1472 {0}: before - {1}; kept on the body at death {2}; grave {3} items; after the respawn and the grave - {4}",
                            v.name, before, keptOnBody.Count, graveItemCount, afterGrave));
                    yield return iyl(false);

                    string afterEnter = t.yba(v.hard);
                    t.yax(afterEnter == "all in their cells", "t1472 " + v.name + ": after entering the game again - " + afterEnter);
                    // The grave is removed before the next variant so it does not stay in the
                    // scene.
                    if (grave)
                    {
                        ZNetScene.instance.Destroy(grave.gameObject);
                    }
                    yield return W(ArenaBumpsMax);
                }
            }
            finally
            {
                // These lines restore the saved keys whether the loop finished or threw.
                t.yaz(GlobalKeys.DeathKeepEquip, keepEquipBefore);
                t.yaz(GlobalKeys.DeathDeleteUnequipped, hardPenaltyBefore);
            }

            Player player = iyf();
            player.UnequipAllItems();
            Clear(player);
            Rows(Array.Empty<Mod>());
            yield return W(ArenaBumpsMax);

            // GiveRaw's result goes straight to EquipItem, and the food sweep then runs with this
            // belt worn.
            ItemDrop.ItemData belt = GiveRaw(player, t.beltId);
            player.EquipItem(belt, true);
            yield return W(0.8f);

            var refused = new List<string>();
            int tried = 0;
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
                // Only consumables with a positive food, stamina or eitr value are tested; for
                // example an item with only m_foodEitr 10 still counts.
                if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable
                    || (shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_foodEitr <= 0f))
                {
                    continue;
                }

                ItemDrop.ItemData food = GiveRaw(player, prefab.name);
                // Prefabs that GiveRaw returns null for are skipped and do not count toward tried.
                if (food == null)
                {
                    continue;
                }

                tried++;
                // A food is refused when Assign fails or iyj reports a different prefab name in
                // Food0.
                if (!(State.Assign(player, Slot.Food0, food) && iyj(Slot.Food0) == prefab.name))
                {
                    refused.Add(prefab.name);
                }
                // Iterating a ToList copy lets every copy of this prefab be removed, so the next
                // food starts without it.
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToList())
                {
                    if (State.Prefab(item) == prefab.name)
                    {
                        player.GetInventory().RemoveItem(item);
                    }
                }
                yield return null;
            }

            // The check needs more than 20 foods tried and none refused; for example, 25 tried
            // with 2 refused prints "23 of 25, refused …" and fails.
            t.yax(tried > 20 && refused.Count == 0,
                string.Format("t1474 foods into the food cell: {0} of {1}{2}",
                    tried - refused.Count, tried, refused.Count > 0 ? ", refused " + string.Join(",", refused) : ""));

            Player last = iyf();
            last.UnequipAllItems();
            Clear(last);
            Rows(Array.Empty<Mod>());
            // ErrStop closes the error capture begun by ErrStart at the start.
            Line("  inbox1021: " + (t.bad == 0 ? "OK" : t.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
