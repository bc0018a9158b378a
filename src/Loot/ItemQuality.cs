/*
 * Raises the quality level that the native damage, armour, durability, block and deflection
 * getters receive by the item's bonus from the passive tree, corruption and quality marks, so the
 * native per-level scaling yields the boosted values.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Loot;

/// <summary>Item quality bonus. Raises the quality level passed to the native
/// damage, armour, durability, block and deflection getters.</summary>
public static class ItemQuality
{
    /// <summary>The bonus applies to every item that is not a utility item.</summary>
    public static bool Applies(ItemDrop.ItemData item) =>
        item is not null && !ItemTags.IsUtility(item);

    /// <summary>Rounded: the native counter is an integer and fractional progress
    /// does not come from the tree.</summary>
    public static int Bonus(ItemDrop.ItemData item) => !Applies(item) ? 0 :
        Mathf.Max(0, Mathf.RoundToInt(GearEvaluator.Local(item, Stat.ItemQualityBonus)))
        + ItemCorruption.QualityBonus(item)
        + RunicCraft.ItemMarks.Quality(item);

    /// <summary>Adds the bonus to the quality that GetDamage receives.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage),
        new[] { typeof(int), typeof(float) })]
    private static class Damage
    {
        // While ItemAffixes.Bare is nonzero the getter gets the unchanged quality. Example: a tree
        // value of 1.6 rounds to 2, a negative one counts as 0, and the corruption and mark
        // bonuses are added unclamped, so with 1 from corruption quality 3 becomes 6.
        private static void Prefix(ItemDrop.ItemData __instance, ref int quality)
        {
            if (ItemAffixes.Bare != 0) return;
            quality += Bonus(__instance);
        }
    }

    /// <summary>
    /// Armour, durability, block and deflection repeat the same prefix and Bare check, so all five
    /// getters see the same bonus.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor),
        new[] { typeof(int), typeof(float) })]
    private static class Armour
    {
        private static void Prefix(ItemDrop.ItemData __instance, ref int quality)
        {
            if (ItemAffixes.Bare != 0) return;
            quality += Bonus(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability),
        new[] { typeof(int) })]
    private static class Durability
    {
        private static void Prefix(ItemDrop.ItemData __instance, ref int quality)
        {
            if (ItemAffixes.Bare != 0) return;
            quality += Bonus(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBaseBlockPower),
        new[] { typeof(int) })]
    private static class Block
    {
        private static void Prefix(ItemDrop.ItemData __instance, ref int quality)
        {
            if (ItemAffixes.Bare != 0) return;
            quality += Bonus(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDeflectionForce),
        new[] { typeof(int) })]
    private static class Deflection
    {
        private static void Prefix(ItemDrop.ItemData __instance, ref int quality)
        {
            if (ItemAffixes.Bare != 0) return;
            quality += Bonus(__instance);
        }
    }
}
