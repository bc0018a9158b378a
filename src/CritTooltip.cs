/*
 * Appends crit chance and on-hit proc lines to the item tooltip for weapons and torches, unless
 * ItemTooltip.Wanted is set.
 */
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int),
        typeof(bool), typeof(float), typeof(int), typeof(bool))]
    public static class CritTooltip
    {
        /// <summary>
        /// Empty tooltip text and items without shared data or an attack are left alone.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (item == null || string.IsNullOrEmpty(__result))
            {
                return;
            }
            if (ItemTooltip.Wanted)
            {
                return;
            }
            var shared = item.m_shared;
            if (shared == null || shared.m_attack == null)
            {
                return;
            }
            ItemDrop.ItemData.ItemType t = shared.m_itemType;
            // Only these item types get the extra lines; every other type returns unchanged.
            if (t != ItemDrop.ItemData.ItemType.OneHandedWeapon && t != ItemDrop.ItemData.ItemType.TwoHandedWeapon &&
                t != ItemDrop.ItemData.ItemType.Bow && t != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft &&
                t != ItemDrop.ItemData.ItemType.Torch)
            {
                return;
            }
            // The chance comes from CriticalHits.Weapon applied to the item's affixes and the
            // current progress stats. It is clamped to 0..1 and shown with one decimal, e.g. 0.153
            // shows as 15.3%.
            float chance = Mathf.Clamp01(CriticalHits.Weapon(
                WeaponAffixes.For(item, ProjectileMods.IsProjectileAttack(shared.m_attack), false, null), Progress.Current?.Stats,
                Subjects.None));
            __result = __result + "\n" + L.Id("ui.crit-base.crit-chance", "Crit chance") + ": <color=orange>" + (chance * 100f).ToString("0.#") + "%</color>";
            var chain = WeaponProcs.ChainOf(item);
            // The chain line appears if either value is positive, but it shows only the first,
            // rounded to a whole percent.
            if (chain.Item1 > 0f || chain.Item2 > 0f)
            {
                __result = __result + "\n" + string.Format(L.Id("ui.item.cast-on-hit", "Chance to cast {0} on hit"), L.Id("perk.chain-lightning.name", "Chain Lightning")) + ": <color=orange>" + Mathf.RoundToInt(chain.Item1 * 100f) + "%</color>";
            }
            var im = WeaponProcs.ImmobilizeOf(item);
            if (im.Item1 > 0f)
            {
                __result = __result + "\n" + string.Format(L.Id("ui.item.chance-on-hit", "Chance to {0} on hit"), L.Id("ui.item.immobilize", "immobilize")) + ": <color=orange>" + Mathf.RoundToInt(im.Item1 * 100f) + "%</color>";
            }
        }
    }
}
