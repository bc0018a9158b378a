/*
 * Raises the quality argument of the item's damage, armour, max durability, base block power and
 * deflection force getters through Harmony prefixes, so each stat is computed as if the item had
 * more quality levels. The bonus comes from Bonus, which adds the rounded local item quality stat
 * to corruption and rune mark bonuses. Null items and utility items get no bonus.
 */
using HarmonyLib;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace PassiveTree.Loot
{
    // Bonus quality levels on equipment, added to the quality argument of the
    // item's stat getters.
    public static class ItemQuality
    {
        // Utility items get no bonus quality.
        public static bool Applies(ItemDrop.ItemData item)
        {
            return item != null && !ItemTags.IsUtility(item);
        }

        // The item's quality bonus stat, plus corruption and rune marks.
        public static int Bonus(ItemDrop.ItemData item)
        {
            if (Applies(item))
            {
                // Only the gear stat is rounded and floored at zero. The corruption and mark parts
                // are added unclamped. For example, a local stat of 1.6 rounds to 2, and with
                // corruption 1 and marks 0 the bonus is 3.
                return Mathf.Max(0, Mathf.RoundToInt(GearEvaluator.Local(item, Stat.ItemQualityBonus))) + ItemCorruption.QualityBonus(item) + ItemMarks.Quality(item);
            }
            return 0;
        }
        
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", typeof(int), typeof(float))]
        static class Damage
        {
            static void Prefix(ItemDrop.ItemData __instance, ref int quality)
            {
                // Quality is taken by ref, so the original getter runs with the raised value; for
                // example, quality 2 with a bonus of 3 is computed at 5.
                quality += ItemQuality.Bonus(__instance);
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", typeof(int), typeof(float))]
        static class Armour
        {
            /// <summary>
            /// Each of these prefixes recomputes Bonus on every call rather than caching it.
            /// </summary>
            static void Prefix(ItemDrop.ItemData __instance, ref int quality) { quality += ItemQuality.Bonus(__instance); }
        }
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetMaxDurability", typeof(int))]
        static class Durability
        {
            static void Prefix(ItemDrop.ItemData __instance, ref int quality) { quality += ItemQuality.Bonus(__instance); }
        }
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBaseBlockPower", typeof(int))]
        static class Block
        {
            static void Prefix(ItemDrop.ItemData __instance, ref int quality) { quality += ItemQuality.Bonus(__instance); }
        }
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDeflectionForce", typeof(int))]
        static class Deflection
        {
            static void Prefix(ItemDrop.ItemData __instance, ref int quality) { quality += ItemQuality.Bonus(__instance); }
        }
    }
}
