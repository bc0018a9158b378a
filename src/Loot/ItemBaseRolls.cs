/*
 * Stamps per-prefab base rolls from the loot catalogue into an item's custom data and reads them
 * back as damage, per-level damage and evasion multipliers, with neutral fallbacks when nothing is
 * stamped or the text does not parse. The crafting preview runs Stamp on a clone so that the
 * recipe tooltip shows stamped numbers, and a GetDamage postfix applies the multipliers to native
 * damage. Crit, break, bleed and ascension values are read live from the catalogue row instead of
 * being stamped.
 */
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Loot;

/// <summary>Base rolls: damage multipliers stamped per prefab from
/// <see cref="LootCatalog.ItemBaseRolls"/>, plus the evasion coefficient of wearables.
/// Without a stamp the base damage is 1.0.</summary>
public static class ItemBaseRolls
{
    /// <summary>
    /// Custom-data keys whose values are written with the round-trip "R" format in invariant
    /// culture; every reader parses with the same culture, so the stored text must keep that form.
    /// </summary>
    private const string Key = "pt.base.damage";
    private const string LevelKey = "pt.base.damage-level";
    private const string EvasionKey = "pt.base.evasion-coefficient";

    /// <summary>Evasion coefficient rolled at birth; the default covers older equipment.</summary>
    public static float EvasionCoefficient(ItemDrop.ItemData? item) =>
        item?.m_customData != null &&
        item.m_customData.TryGetValue(EvasionKey, out string? value) &&
        float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result) &&
        !float.IsNaN(result) &&
        !float.IsInfinity(result)
            ? Mathf.Max(0f, result)
            : 1.35f;

    /// <summary>Stamped clone for the recipe shown in the crafting panel. The preview
    /// has no sockets or affixes, so prefab-name rolls remain exact there.</summary>
    internal static ItemDrop.ItemData RecipePreview(ItemDrop.ItemData item)
    {
        InventoryGui gui = InventoryGui.instance;
        // Only the exact item data of the recipe selected for crafting is previewed; with an
        // upgrade selected, or for any other item, the original is returned as is.
        if (item == null || gui == null || gui.m_craftUpgradeItem != null ||
            !ReferenceEquals(item, gui.m_craftRecipe?.m_item?.m_itemData))
        {
            return item;
        }
        LootCatalog.Ensure();
        GameObject result = gui.m_craftRecipe!.m_item!.gameObject;
        bool wearRoll = item.m_shared.m_useDurability && item.m_shared.m_maxDurability > 0f;
        // There is nothing to preview when the prefab has no catalogue row, the item is not a
        // wearable and it has no durability to roll, so the original is returned.
        if (!LootCatalog.ItemBaseRolls.ContainsKey(result.name) &&
            !EquipmentDefences.Wear(item) && !wearRoll)
        {
            return item;
        }
        // Stamping works on a clone so the recipe's own item data never receives a stamp; the drop
        // prefab is set because Stamp looks the catalogue up by its name.
        ItemDrop.ItemData preview = item.Clone();
        preview.m_dropPrefab = result;
        Implicits.MarkPreview(preview);
        BloodStaffBases.Bind(preview, preview: true);
        Stamp(preview, newEquipment: true);
        // The local player is set as crafter before the durability bonus is computed; a bonus of
        // zero or less leaves pt.dur unset.
        if (wearRoll && Player.m_localPlayer != null)
        {
            preview.m_crafterID = Player.m_localPlayer.GetPlayerID();
            float bonus = StatText.Clamp(Stat.CraftDurabilityPct,
                CraftAttributes.Durability(preview.m_shared));
            if (bonus > 0f)
            {
                preview.m_customData ??= new Dictionary<string, string>();
                preview.m_customData["pt.dur"] = bonus.ToString("R", CultureInfo.InvariantCulture);
            }
        }
        return preview;
    }

    /// <summary>Applies the multiplier once. newEquipment also stamps the evasion
    /// coefficient on wearables that have none yet.</summary>
    public static void Stamp(ItemDrop.ItemData item, bool newEquipment = false)
    {
        if (item?.m_dropPrefab == null) return;
        item.m_customData ??= new Dictionary<string, string>();
        // The evasion step comes before the already-stamped return, so a wearable whose damage was
        // stamped earlier still gets its coefficient when stamped as new equipment; an existing
        // coefficient is never overwritten.
        if (newEquipment && EquipmentDefences.Wear(item) && !item.m_customData.ContainsKey(EvasionKey))
        {
            item.m_customData[EvasionKey] =
                Tunables.Of("equipment.evasion.coefficient").ToString("R", CultureInfo.InvariantCulture);
        }
        if (item.m_customData.ContainsKey(Key)) return; // already stamped
        LootCatalog.Ensure();
        // A prefab without a catalogue row gets no damage key, so later calls repeat this lookup
        // and Damage keeps returning 1.
        if (LootCatalog.ItemBaseRolls.TryGetValue(item.m_dropPrefab.name,
                out LootCatalog.BaseRollDef def))
        {
            item.m_customData[Key] = def.Damage.ToString("R", CultureInfo.InvariantCulture);
            item.m_customData[LevelKey] = def.DamagePerLevel
                .ToString("R", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Writes the current evasion coefficient onto a wearable that has none stamped.</summary>
    internal static void PreserveEvasion(ItemDrop.ItemData item)
    {
        // With the key absent, EvasionCoefficient returns its default, so this freezes that
        // default onto the wearable; the custom-data map is used without a null check, so it must
        // already exist.
        if (EquipmentDefences.Wear(item) && !item.m_customData.ContainsKey(EvasionKey))
        {
            item.m_customData[EvasionKey] =
                EvasionCoefficient(item).ToString("R", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Base damage multiplier of the item (x 1.0 without stamp).</summary>
    public static float Damage(ItemDrop.ItemData? item) =>
        item?.m_customData != null
        && item.m_customData.TryGetValue(Key, out string? v)
        && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)
        && !float.IsNaN(f) && !float.IsInfinity(f)
            ? Mathf.Max(0f, f) : 1f;

    /// <summary>Per-level damage multiplier; falls back to Damage when not stamped.</summary>
    public static float DamagePerLevel(ItemDrop.ItemData? item)
    {
        // Same parsing rules as Damage; a missing or unreadable level key returns the flat
        // multiplier, which makes the per-level correction in OwnDamage zero.
        if (item?.m_customData != null
            && item.m_customData.TryGetValue(LevelKey, out string? v)
            && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)
            && !float.IsNaN(f) && !float.IsInfinity(f))
        {
            return Mathf.Max(0f, f);
        }
        return Damage(item);
    }

    private static LootCatalog.BaseRollDef? Row(ItemDrop.ItemData? item)
    {
        LootCatalog.Ensure();
        return item?.m_dropPrefab != null &&
               LootCatalog.ItemBaseRolls.TryGetValue(item.m_dropPrefab.name,
                   out LootCatalog.BaseRollDef def)
            ? def : null;
    }

    /// <summary>Crit chance from the catalogue; -1 when the item has no row.</summary>
    public static float CritChance(ItemDrop.ItemData? item) =>
        Row(item)?.CritChance ?? -1f;

    /// <summary>Break coefficient from the catalogue; 1 when the item has no row.</summary>
    public static float BreakCoefficient(ItemDrop.ItemData? item) =>
        Row(item)?.BreakCoefficient ?? 1f;

    /// <summary>Factor that scales the base bleed duration to the catalogue's bleed seconds.</summary>
    public static float BleedSecondsFactor(ItemDrop.ItemData? item, float baseSeconds) =>
        Row(item) is { } def && def.BleedSeconds > 0f && baseSeconds > 0f
            ? def.BleedSeconds / baseSeconds
            : 1f;

    internal static bool OneHandedAscension(ItemDrop.ItemData? item)
    {
        LootCatalog.Ensure();
        return item?.m_dropPrefab != null &&
               LootCatalog.ItemBaseRolls.TryGetValue(item.m_dropPrefab.name,
                   out LootCatalog.BaseRollDef def) &&
               def.OneHandedAscension;
    }

    public static float Ascension(ItemDrop.ItemData? item)
    {
        LootCatalog.Ensure();
        return item?.m_dropPrefab != null &&
               LootCatalog.ItemBaseRolls.TryGetValue(item.m_dropPrefab.name,
                   out LootCatalog.BaseRollDef def)
            ? def.AscensionDamage
            : 1f;
    }

    /// <summary>Recipe preview stamped before the native tooltip is built.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool),
            typeof(float), typeof(int), typeof(bool) })]
    private static class RecipeTooltip
    {
        // Swapping the by-ref argument makes the native tooltip read the stamped preview instead
        // of the recipe item.
        private static void Prefix(ref ItemDrop.ItemData item)
        {
            item = RecipePreview(item);
        }
    }

    /// <summary>Base damage multipliers applied to the native damage, the per-level part separately.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage),
        new[] { typeof(int), typeof(float) })]
    private static class OwnDamage
    {
        // One above Priority.First ranks this ahead of GetDamage postfixes marked First, so they
        // see the already scaled damage.
        [HarmonyPriority(Priority.First + 1)]
        private static void Postfix(ItemDrop.ItemData __instance, int quality,
            ref HitData.DamageTypes __result)
        {
            if (ItemAscension.Has(__instance)) return;
            float guaranteedFlat = Damage(__instance);
            float guaranteedPerLevel = DamagePerLevel(__instance);
            __result.Modify(guaranteedFlat);
            // Quality here is the value after prefixes such as the ItemQuality bonus. Example:
            // flat 1.2, per level 1.5, quality 3: the result is multiplied by 1.2, then the
            // per-level damages times 2 × 0.3 = 0.6 are added.
            if (quality > 1 && guaranteedPerLevel != guaranteedFlat)
            {
                HitData.DamageTypes perLevel = __instance.m_shared.m_damagesPerLevel;
                perLevel.Modify((quality - 1) * (guaranteedPerLevel - guaranteedFlat));
                __result.Add(perLevel, 1);
            }
        }
    }
}
