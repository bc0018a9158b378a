/*
 * A coroutine that runs a series of timed checks on a fire ring, a coin purse stat and a belt with
 * the gear window setting switched on and off, then writes the results to a file and quits the
 * application. Each check reads a value, changes gear or settings, waits in real time so the
 * change can take effect, reads again and appends a PASS or FAIL line to one shared StringBuilder
 * through Note. The starting Enabled setting is saved first and restored before the report is
 * written.
 */
using BepInEx;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        internal static IEnumerator RingWindow(Player p)
        {
            var sb = new StringBuilder();
            try
            {
                // Any exception from enabling god mode is swallowed, so the test runs on without
                // it.
                p.SetGodMode(true);
            }
            catch
            {
            }
            Clear(p);
            // Saved so that the setting can be restored at the end, whatever the checks changed.
            bool wasEnabled = PassiveTree.Gear.Module.Enabled.Value;
            ItemDrop.ItemData ring = Give(p, "PT_Ring_Fire");
            int implicitValue = Implicits.Value(ring, Rings.FireResist);
            Note(sb, string.Format("fire ring implicit {0}", implicitValue));
            PassiveTree.Gear.Module.Enabled.Value = true;
            yield return new WaitForSecondsRealtime(1.5f);

            float before = FireResistance();
            PassiveTree.Gear.UtilitySlots.PutRing(p, ring);
            yield return new WaitForSecondsRealtime(1.5f);

            float worn = FireResistance();
            // The test treats a second PutRing with the ring already in its cell as taking it off;
            // if the cell is empty, nothing is removed and off stays at the worn value.
            ItemDrop.ItemData inCell = PassiveTree.Gear.UtilitySlots.Rings(p).FirstOrDefault();
            if (inCell != null)
                PassiveTree.Gear.UtilitySlots.PutRing(p, inCell);
            yield return new WaitForSecondsRealtime(1.5f);

            float off = FireResistance();
            // PASS needs worn above before by more than 0.001 and off within 0.001 of before, for
            // example 0, 0.2, 0.
            Note(sb, string.Format("window on, ring cell: before {0:0.###}, worn {1:0.###}, taken off {2:0.###} -> {3}",
                before, worn, off, worn > before + 0.001f && Mathf.Abs(off - before) < 0.001f ? "PASS" : "FAIL"));
            // The ring goes back into its cell so that the next check disables the window with a
            // ring worn there.
            PassiveTree.Gear.UtilitySlots.PutRing(p, ring);
            yield return new WaitForSecondsRealtime(1.5f);

            float wornInCell = FireResistance();
            PassiveTree.Gear.Module.Enabled.Value = false;
            yield return new WaitForSecondsRealtime(2f);

            float afterSwitch = FireResistance();
            // PASS needs resistance while worn above 0.001 and resistance after the switch below
            // 0.001.
            Note(sb, string.Format("switch off with the ring in its cell: worn {0:0.###}, after switch {1:0.###} -> {2}",
                wornInCell, afterSwitch, wornInCell > 0.001f && afterSwitch < 0.001f ? "PASS" : "FAIL"));

            Inventory inventory = p.GetInventory();
            ItemDrop.ItemData coins = Give(p, "Coins");
            coins.m_stack = 500;
            inventory.UpdateTotalWeight();
            float plainWeight = inventory.GetTotalWeight();
            // The stat is added directly to Stats for the second weight reading; RecomputeStats
            // runs afterwards, before the coins are removed.
            Progress.Current.Stats.Add(Stat.MagicPurse, 1f);
            inventory.UpdateTotalWeight();
            float purseWeight = inventory.GetTotalWeight();
            Progress.Current.RecomputeStats();
            inventory.RemoveItem(coins);
            inventory.UpdateTotalWeight();
            // PASS when the weight lost equals the coins' own weight within 0.01, for example
            // total 105 then 100 with coins weighing 5.
            Note(sb, string.Format("magic purse, window off: 500 coins weigh {0:0.##}; total {1:0.##} -> {2:0.##} -> {3}",
                coins.GetWeight(-1), plainWeight, purseWeight,
                Mathf.Abs(plainWeight - purseWeight - coins.GetWeight(-1)) < 0.01f ? "PASS" : "FAIL"));

            // The ring is looked up again by prefab name; if it is not found, the earlier
            // reference is kept.
            ring = p.GetInventory().GetAllItems()
                .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "PT_Ring_Fire") ?? ring;
            before = FireResistance();
            bool equipped = p.EquipItem(ring, true);
            yield return new WaitForSecondsRealtime(1.5f);

            worn = FireResistance();
            p.UnequipItem(ring, true);
            yield return new WaitForSecondsRealtime(1.5f);

            off = FireResistance();
            Note(sb, string.Format("window off, utility slot (equipped {0}): before {1:0.###}, worn {2:0.###}, taken off {3:0.###} -> {4}",
                equipped, before, worn, off,
                equipped && worn > before + 0.001f && Mathf.Abs(off - before) < 0.001f ? "PASS" : "FAIL"));

            Inventory bag = p.GetInventory();
            // The ring is unequipped again before the belt check.
            p.UnequipItem(ring, true);
            ItemDrop.ItemData belt = Give(p, "PT_BeltKvasirsBlood");
            if (belt == null)
            {
                Note(sb, "Kvasir's Blood, window off: no belt given -> FAIL");
            }
            else
            {
                // The rolled affixes are encoded into the belt's custom data under the "pt.loot"
                // key.
                belt.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled>
                {
                    new LootAffixes.Rolled { Id = LootAffixes.MeadSlots.Id, Value = 2f },
                    new LootAffixes.Rolled { Id = LootAffixes.KvasirMeadDuration.Id, Value = 25f },
                    new LootAffixes.Rolled { Id = LootAffixes.KvasirMeadPotency.Id, Value = 25f },
                    new LootAffixes.Rolled { Id = LootAffixes.AllResistMinus.Id, Value = SweepRadius },
                });
                bool beltEquipped = p.EquipItem(belt, true);
                // Slot 0,0 is emptied so that the stack of 3 meads lands exactly there.
                ItemDrop.ItemData first = bag.GetItemAt(0, 0);
                if (first != null)
                    bag.RemoveItem(first);
                bool placed = bag.AddItem("MeadTasty", 3, 1, 0, p.GetPlayerID(), p.GetPlayerName(),
                    new Vector2i(0, 0), false, false, true) != null;
                ItemDrop.ItemData mead = bag.GetItemAt(0, 0);
                StatusEffect effect = mead?.m_shared?.m_consumeStatusEffect;
                // A hash of 0 stands for no consume effect, and then no active effect is looked
                // up.
                int effectHash = effect != null ? effect.NameHash() : 0;
                yield return new WaitForSecondsRealtime(2f);

                StatusEffect active = effectHash != 0 ? p.GetSEMan().GetStatusEffect(effectHash) : null;
                // PASS needs the belt equipped, the mead's effect active and the stack down from 3
                // to 2, meaning one mead was consumed during the wait without any explicit call.
                Note(sb, string.Format("Kvasir's Blood, window off: worn {0}/{1}, mead placed {2} ({3} at 0,0), drunk {4} (stack {5}, timer {6:0.#}) -> {7}",
                    beltEquipped, UniqueBelts.Worn(p, "PT_BeltKvasirsBlood") != null, placed,
                    mead?.m_dropPrefab?.name ?? AgNone, active != null, mead?.m_stack, active?.m_ttl,
                    beltEquipped && active != null && mead != null && mead.m_stack == 2 ? "PASS" : "FAIL"));
                p.UnequipItem(belt, true);
            }

            PassiveTree.Gear.Module.Enabled.Value = wasEnabled;
            yield return new WaitForSecondsRealtime(1f);
            // The report is written only when an output path is set.
            if (!string.IsNullOrEmpty(Out))
                File.WriteAllText(Out, sb.ToString());
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }
    }
}
