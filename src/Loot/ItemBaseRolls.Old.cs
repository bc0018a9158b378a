using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PassiveTree.Loot
{
    // Rolled base stats on gear, kept in the item's custom data and read back
    // when its stats are computed.
    public static class ItemBaseRolls
    {
        private const string Key = "pt.base.damage";
        const string LevelKey = "pt.base.damage-level";
        private const string EvasionKey = "pt.base.evasion-coefficient";

        public static float EvasionCoefficient(ItemDrop.ItemData item)
        {
            // The stored coefficient, or the default factor when none is carried.
            if (item?.m_customData != null
                && item.m_customData.TryGetValue(EvasionKey, out var s)
                && float.TryParse(s, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var value)
                && !float.IsNaN(value) && !float.IsInfinity(value))
            {
                return Mathf.Max(0f, value);
            }
            // Default used when nothing is stored or the stored text is not a finite number;
            // negative values clamp to 0.
            return 1.35f;
        }

        // While the crafting panel shows a new recipe's output, returns a clone
        // stamped as that recipe's prefab so its tooltip shows the rolled values.
        internal static ItemDrop.ItemData RecipePreview(ItemDrop.ItemData item)
        {
            var hover = InventoryGui.instance;
            // Only for the new-item recipe: upgrades, other items and the absence of the crafting
            // panel leave the tooltip item as it is.
            if (item == null || hover == null || hover.m_craftUpgradeItem != null
                || item != hover.m_craftRecipe?.m_item?.m_itemData)
            {
                return item;
            }
            LootCatalog.Ensure();
            var placeholder = hover.m_craftRecipe.m_item.gameObject;
            // Items with no catalogue row that are not worn equipment have nothing to show.
            if (!LootCatalog.ItemBaseRolls.ContainsKey(placeholder.name)
                && !EquipmentDefences.Wear(item))
            {
                return item;
            }
            // A clone, so stamping never writes custom data onto the recipe's own item data.
            var preview = item.Clone();
            preview.m_dropPrefab = placeholder;
            Stamp(preview, true);
            return preview;
        }

        // Writes the catalogue's damage rolls for the item's prefab once, and
        // the evasion coefficient on new worn equipment.
        public static void Stamp(ItemDrop.ItemData item, bool newEquipment = false)
        {
            if (item?.m_dropPrefab == null)
            {
                return;
            }
            item.m_customData ??= new Dictionary<string, string>();
            if (newEquipment && EquipmentDefences.Wear(item)
                && !item.m_customData.ContainsKey(EvasionKey))
            {
                // Written in round-trip invariant format so it parses back with the same value on
                // any locale.
                item.m_customData[EvasionKey] = Tunables.Of("equipment.evasion.coefficient")
                    .ToString("R", CultureInfo.InvariantCulture);
            }
            // An existing damage roll is never overwritten, so a restamped item keeps its first
            // roll. The evasion check above runs before this early return, so it still applies to
            // already-rolled items.
            if (item.m_customData.ContainsKey(Key))
            {
                return;
            }
            LootCatalog.Ensure();
            if (LootCatalog.ItemBaseRolls.TryGetValue(item.m_dropPrefab.name, out var row))
            {
                item.m_customData[Key] = row.Damage
                    .ToString("R", CultureInfo.InvariantCulture);
                item.m_customData[LevelKey] = row.DamagePerLevel
                    .ToString("R", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Fixes the current coefficient, default included, as stored data. Assumes the custom data
        /// dictionary already exists.
        /// </summary>
        internal static void PreserveEvasion(ItemDrop.ItemData item)
        {
            if (EquipmentDefences.Wear(item)
                && !item.m_customData.ContainsKey(EvasionKey))
            {
                item.m_customData[EvasionKey] = EvasionCoefficient(item)
                    .ToString("R", CultureInfo.InvariantCulture);
            }
        }

        public static float Damage(ItemDrop.ItemData item)
        {
            if (item?.m_customData != null
                && item.m_customData.TryGetValue(Key, out var s)
                && float.TryParse(s, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var value)
                && !float.IsNaN(value) && !float.IsInfinity(value))
            {
                return Mathf.Max(0f, value);
            }
            // Unrolled items scale by 1 and keep their own damage.
            return 1f;
        }

        public static float DamagePerLevel(ItemDrop.ItemData item)
        {
            if (item?.m_customData != null
                && item.m_customData.TryGetValue(LevelKey, out var s)
                && float.TryParse(s, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var value)
                && !float.IsNaN(value) && !float.IsInfinity(value))
            {
                return Mathf.Max(0f, value);
            }
            // Without a stored per-level roll the base roll stands in, so the correction in the
            // damage postfix adds nothing.
            return Damage(item);
        }

        static LootCatalog.BaseRollDef Row(ItemDrop.ItemData item)
        {
            LootCatalog.Ensure();
            return item?.m_dropPrefab != null
                && LootCatalog.ItemBaseRolls.TryGetValue(item.m_dropPrefab.name, out var row)
                ? row : null;
        }

        // The catalogue's crit chance for the item, or -1 when it has no row.
        public static float CritChance(ItemDrop.ItemData item)
        {
            return Row(item)?.CritChance ?? -1f;
        }

        // The catalogue's break coefficient, or 1 when the item has no row.
        public static float BreakCoefficient(ItemDrop.ItemData item)
        {
            return Row(item)?.BreakCoefficient ?? 1f;
        }

        // Ratio of the catalogue's bleed duration to the base duration; 1 when
        // either is missing.
        public static float BleedSecondsFactor(ItemDrop.ItemData item, float baseSeconds)
        {
            var row = Row(item);
            // The negated comparisons also treat NaN as missing.
            if (row == null || !(row.BleedSeconds > 0f) || !(baseSeconds > 0f))
            {
                return 1f;
            }
            return row.BleedSeconds / baseSeconds;
        }

        // True for catalogued gear whose ascension is one-handed.
        internal static bool OneHandedAscension(ItemDrop.ItemData item)
        {
            LootCatalog.Ensure();
            return item?.m_dropPrefab != null
                && LootCatalog.ItemBaseRolls.TryGetValue(item.m_dropPrefab.name, out var row)
                && row.OneHandedAscension;
        }

        public static float Ascension(ItemDrop.ItemData item)
        {
            LootCatalog.Ensure();
            return item?.m_dropPrefab != null
                && LootCatalog.ItemBaseRolls.TryGetValue(item.m_dropPrefab.name, out var row)
                ? row.AscensionDamage : 1f;
        }

        // Recipe tooltips describe the stamped preview instead of the bare output.
        [HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", typeof(ItemDrop.ItemData),
            typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        static class RecipeTooltip
        {
            /// <summary>
            /// Swaps the argument before the original runs, so the tooltip text comes from the
            /// preview.
            /// </summary>
            static void Prefix(ref ItemDrop.ItemData item)
            {
                item = RecipePreview(item);
            }
        }

        // Scales the item's damage by its rolled base, and its per-level part by
        // the rolled per-level value. Ascended items are left alone.
        [HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", typeof(int), typeof(float))]
        static class OwnDamage
        {
            /// <summary>
            /// Runs before ordinary postfixes so later ones see the rolled damage.
            /// </summary>
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.VeryHigh + 1)]
            static void Postfix(ItemDrop.ItemData __instance, int quality,
                                ref HitData.DamageTypes __result)
            {
                // Ascended items keep whatever the getter returned.
                if (ItemAscension.Has(__instance))
                {
                    return;
                }

                float from = Damage(__instance);
                float per = DamagePerLevel(__instance);
                // Scaling by the base roll comes first; the per-level correction below assumes it.
                __result.Modify(from);
                // Adds the per-level part only above quality 1 and when the rolls differ. The
                // getter already scaled it by the base roll, so adding (quality-1)*(per-from)
                // brings it to the per-level roll: base 1.2, per-level 1.5 at quality 3 adds 2*0.3
                // = 0.6 of the per-level damage.
                if (quality > 1 && per != from)
                {
                    // Adds the per-level damage scaled by the difference between
                    // the per-level and base rolls.
                    var perLevel = __instance.m_shared.m_damagesPerLevel;
                    // Modify scales a copy of the struct, so the shared per-level damages on the
                    // item type stay unchanged.
                    perLevel.Modify((quality - 1) * (per - from));
                    __result.Add(perLevel, 1);
                }
            }
        }
    }
}
