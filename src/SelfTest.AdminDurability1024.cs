/*
 * For each staff prefab, clones its item data with custom data cleared and records its unstamped
 * max durability. It then sets a general and an armor-only craft durability stat, stamps the item,
 * and checks that the staff counts as runecarver gear, not armorer gear, and that the stamp equals
 * only the general value. With the general stat alone at 1.34, the stamp must match it, and max
 * durability must scale from the baseline. Working on a clone leaves the prefab's own data
 * unchanged, and stats are cleared at the end.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        // E2E ARENA: mage staves get general item/craft durability.
        // This must not grant Tanner/armor-only crafting durability; 134% checks
        // that general durability has no 30% cap.
        static IEnumerator AdminDurability1024Step(Player p)
        {
            ErrStart();
            int bad = 0;
            Clear(p); Rows();
            foreach (string name in new[] { "StaffFireball", "StaffIceShards", "PT_StaffBoneCall" })
            {
                var prefab = ObjectDB.instance.GetItemPrefab(name);
                Ok(prefab != null, "t1750 staff exists " + name, ref bad);
                if (prefab == null) continue;
                var candidate = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                candidate.m_dropPrefab = prefab;
                // Clearing custom data drops any earlier stamp, so the baseline below is
                // unstamped.
                candidate.m_customData.Clear();
                Rows();
                float baseMax = candidate.GetMaxDurability();
                // Measured with no stats set, so any increase already built into baseMax can be
                // divided out later.
                float armorOnly = DurabilityAffixes.Increased(candidate);
                Rows(
                    new Mod(Stat.CraftDurabilityPct, ArenaBumpsMax, false),
                    new Mod(Stat.ArmorCraftDurabilityPct, 1.04f, false));
                ItemAffixes.Stamp(candidate);
                float thirty = ItemAffixes.Durability(candidate);
                Ok(CraftEquipment.Has(candidate, "runecarver") && !CraftEquipment.Has(candidate, "armorer") && Mathf.Abs(thirty - ArenaBumpsMax) < 0.001f,
                    "t1750 " + name + " receives general 30%, not Tanner-only 104%", ref bad);
                Rows(new Mod(Stat.CraftDurabilityPct, 1.34f, false));
                ItemAffixes.Stamp(candidate);
                // The expected maximum divides the armorOnly factor out of baseMax and reapplies
                // it with 1.34 added; with baseMax 200 and armorOnly 0, that gives 200 × 2.34 =
                // 468.
                Ok(Mathf.Abs(ItemAffixes.Durability(candidate) - 1.34f) < 0.001f && Mathf.Abs(candidate.GetMaxDurability() - (baseMax * (1f + armorOnly + 1.34f) / (1f + armorOnly))) < 0.01f,
                    "t1750 " + name + " accepts 134% general durability without a 30% cap; stamp=" + ItemAffixes.Durability(candidate) +
                    ", base=" + baseMax + ", current=" + candidate.GetMaxDurability() + ", stat=" + Progress.Current.Stats.Get(Stat.CraftDurabilityPct), ref bad);
            }

            // Stats are reset so later steps do not inherit the durability bonuses.
            Clear(p); Rows();
            yield return W(0.1f);
            Line("  admindurability1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
