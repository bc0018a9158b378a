/*
 * Holds the loot settings in static config entries and answers the questions the drop code asks
 * about them. Bind must run first. It registers the kill switch, three rate sliders, two drop
 * gates and a 4-by-3 grid of per-group, per-source switches, then carries over an old setting and
 * ensures the catalog. Until Bind runs, every getter falls back to a default: loot on, special
 * items off, multipliers of 1, equipment at BaseRate, every source allowed. Callers map a source
 * string to a From through FromOf, then read Allows, GateOf and the rate getters when rolling.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Loot;

/// <summary>
/// The Path of Selnotix loot system: the game's own loot tables untouched, our
/// items added.
/// </summary>
public static class LootSystem
{
    /// <summary>
    /// The values are the first index of allow and of groupKey, so their order must stay in step
    /// with both arrays.
    /// </summary>
    public enum Group
    {
        Equipment = 0,
        Currency = 1,
        Gems = 2,
        Uniques = 3
    }

    /// <summary>
    /// The values index the second dimension of allow and fromKey; keep 0 to 2 matched to them.
    /// </summary>
    public enum From
    {
        Chests = 0,
        Enemies = 1,
        Bosses = 2
    }

    /// <summary>When an item may drop for a player.</summary>
    public enum Gate
    {
        /// <summary>
        /// These numbers are the stored config values. GateOf clamps a setting to 0..3 and casts it
        /// straight to Gate, so renumbering would change what saved settings mean.
        /// </summary>
        Recipe = 0,
        FirstCraft = 1,
        Biome = 2,
        None = 3
    }

    /// <summary>
    /// Setting-name parts indexed by Group and From. Bind builds keys such as "Gems from bosses"
    /// from them, so renaming one would leave the saved value unread.
    /// </summary>
    private static readonly string[] groupKey = { "Equipment", "Currency", "Gems", "Uniques" };
    private static readonly string[] fromKey = { "chests", "enemies", "bosses" };
    /// <summary>
    /// Every cell is null until Bind fills it, and Allows treats a null cell as allowed.
    /// </summary>
    private static readonly ConfigEntry<bool>[,] allow = new ConfigEntry<bool>[4, 3];

    /// <summary>
    /// This stays null until Bind, like the entries below, and each getter then returns its
    /// default.
    /// </summary>
    private static ConfigEntry<bool> disabled;
    private static ConfigEntry<bool> specialItems;
    private static ConfigEntry<float> dropRate;
    private static ConfigEntry<float> currencyRate;
    private static ConfigEntry<float> gemRate;

    public const float CurrencyBoost = 1.25f;

    private static ConfigEntry<int> gearGate;
    private static ConfigEntry<int> currencyGate;

    public const float DefaultDropRate = 1f;

    /// <summary>
    /// The equipment chance at slider value 1. DropRate multiplies the slider by it, so 1 gives
    /// 0.25 and the maximum of 4 gives 1.
    /// </summary>
    public const float BaseRate = 0.25f;

    /// <summary>
    /// The upper bound of all three rate sliders in Bind.
    /// </summary>
    public const float MaxRate = 4f;

    public const float CurrencyShare = 0.5f;

    /// <summary>
    /// Evaluates to 0.125.
    /// </summary>
    public const float CurrencyRate = BaseRate * 0.5f;

    public const float ChestGearRate = 3.5f;

    /// <summary>Carries over the old single "Equipment from creatures" switch: when it
    /// was off, equipment is turned off for every source.</summary>
    private static void MoveCreatureGear(ConfigFile config)
    {
        // Any failure, including the reflected property not being found, is swallowed so that Bind
        // still completes.
        try
        {
            var def = new ConfigDefinition("12. Loot system", "Equipment from creatures");
            // Entries in the file that no Bind call claimed are read here by reflection, as a map
            // from definition to raw string.
            var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config)
                as System.Collections.Generic.IDictionary<ConfigDefinition, string>;
            // With no old entry there is nothing to carry over, and the file is not saved.
            if (orphans == null || !orphans.TryGetValue(def, out var raw)) return;
            // Removing the key before saving takes it out of the file, so the carry-over happens
            // only once.
            orphans.Remove(def);
            // Only an explicit false turns equipment off. True, null or an unparsable value leaves
            // the three sources at their defaults. This writes allow[0, f], so the grid must
            // already be bound.
            if (bool.TryParse(raw?.Trim(), out var old) && !old)
            {
                // All three sources off the way the old single switch went.
                for (int f = 0; f < 3; f++) allow[0, f].Value = false;
            }
            // Saves even when the old value was true, so the file is written without the removed
            // key.
            config.Save();
        }
        catch { }
    }

    public static ConfigEntry<bool> AllowEntry(Group g, From f) { return allow[(int)g, (int)f]; }

    /// <summary>
    /// Only "chest" and "dungeon-chest" map to chests and only "boss" to bosses. Any other string,
    /// null included, counts as enemies.
    /// </summary>
    public static From FromOf(string source)
    {
        switch (source)
        {
            case "chest":
            case "dungeon-chest":
                return From.Chests;
            case "boss": return From.Bosses;
            default: return From.Enemies;
        }
    }

    public static bool Allows(Group g, string source)
    {
        var e = allow[(int)g, (int)FromOf(source)];
        // A null cell before Bind allows the drop. For example, Allows(Group.Gems, "boss") reads
        // allow[2, 2].
        return e == null || e.Value;
    }

    /// <summary>
    /// Only currency and equipment have a gate setting; gems and uniques get null.
    /// </summary>
    internal static ConfigEntry<int> GateEntry(Group g)
    {
        switch (g)
        {
            case Group.Currency: return currencyGate;
            case Group.Equipment: return gearGate;
            default: return null;
        }
    }

    public static Gate GateOf(Group g)
    {
        var entry = GateEntry(g);
        // Clamping keeps any stored value a defined Gate: 7 becomes None and -1 becomes Recipe.
        if (entry != null) return (Gate)Mathf.Clamp(entry.Value, 0, 3);
        // Used when there is no entry. Equipment falls back to Recipe and everything else to None,
        // the same as the setting defaults.
        return g == Group.Equipment ? Gate.Recipe : Gate.None;
    }

    /// <summary>
    /// These give direct access to the entries and return null before Bind.
    /// </summary>
    internal static ConfigEntry<float> CurrencyRateEntry { get { return currencyRate; } }
    internal static ConfigEntry<float> GemRateEntry { get { return gemRate; } }

    /// <summary>Scales only our currency roll (runes, dust, essences).</summary>
    public static float CurrencyMultiplier { get { return currencyRate == null ? 1f : Mathf.Max(0f, currencyRate.Value); } }

    /// <summary>Scales only the ordinary (non-unique) gem roll.</summary>
    public static float GemMultiplier { get { return gemRate == null ? 1f : Mathf.Max(0f, gemRate.Value); } }

    /// <summary>Off: none of our tables' items drop and the classes stop rolling at
    /// all; the game's own loot and crafting are untouched, item classes already
    /// obtained keep their properties.</summary>
    public static bool Disabled { get { return disabled != null && disabled.Value; } }
    /// <summary>
    /// These return null before Bind, unlike the value getters, which fall back to defaults.
    /// </summary>
    internal static ConfigEntry<bool> DisabledEntry { get { return disabled; } }
    internal static ConfigEntry<float> DropRateEntry { get { return dropRate; } }
    internal static ConfigEntry<bool> SpecialItemsEntry { get { return specialItems; } }

    /// <summary>Scales only our equipment roll; the game's loot is untouched.</summary>
    public static float DropRate { get { return dropRate == null ? BaseRate : Mathf.Max(0f, dropRate.Value) * BaseRate; } }

    /// <summary>On: items with their own way to be obtained (Dyrnwyn, the Deep North
    /// armour, seasonal sets) may drop as loot too.</summary>
    public static bool SpecialItems { get { return specialItems != null && specialItems.Value; } }

    /// <summary>
    /// The order matters: the allow grid is bound before MoveCreatureGear writes into it, and the
    /// catalog is ensured last.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        disabled = RuntimeSettings.Bind(config, "12. Loot system", "Disable loot system", false,
            new ConfigDescription(
            "Turns off the Path of Selnotix loot system: no extra equipment and currency drops, " +
            "no generated item properties, no rune crafting of properties. The game's own loot, " +
            "crafting and station upgrades keep working, and items already obtained keep all their properties."));
        // Stored as a multiple of the designed rate. DropRate turns it into the actual chance by
        // multiplying it by BaseRate.
        dropRate = RuntimeSettings.Bind(config, "12. Loot system", "Item drop rate", DefaultDropRate,
            new ConfigDescription(
                "How much generated equipment the Path of Selnotix loot system drops. 1 (100%) is the " +
                "designed rate - a quarter of what dropped before 5.0.2, where players kept lowering it " +
                "to 15-30%. 0.5 is half, 4 is four times that, 0 - none. Only magic and better " +
                "equipment drops: common gear you craft yourself. At 1 an ordinary creature drops one " +
                "magic-or-better item per about 75 kills at any biome level, a world chest holds one " +
                "about every fifth time. Equipment only: currency and gems have their own rates, unique " +
                "items never depend on a drop rate, boss tables are not affected. Host settings are authoritative.\n" +
                "Сколько сгенерированной экипировки роняет система лута. 1 (100%) - как задумано; 4 - " +
                "вчетверо больше, 0 - нет совсем. Падает только волшебная экипировка и выше: обычную " +
                "игрок крафтит сам. При 1 обычное существо роняет одну волшебную или лучше вещь " +
                "примерно на 75 убийств на любом уровне биома, сундук мира - примерно каждый пятый. " +
                "Только экипировка: у валюты и самоцветов свои ползунки, уникальные предметы от " +
                "дропрейта не зависят вовсе, таблицы боссов тоже.",
                new AcceptableValueRange<float>(0f, MaxRate)));
        currencyRate = RuntimeSettings.Bind(config, "12. Loot system", "Currency drop rate", 1f,
            new ConfigDescription(
                "How much currency (runes, dust, essences of the regular drop) the loot system drops, on " +
                "its own roll apart from equipment. 1 (100%) is the designed rate; 0 - none. Boss tables " +
                "are not affected.\n" +
                "Сколько валюты роняет система лута - своим броском, отдельно от экипировки. 1 (100%) - " +
                "как задумано; 0 - нет совсем. Таблицы боссов не затрагивает.",
                new AcceptableValueRange<float>(0f, MaxRate)));
        gemRate = RuntimeSettings.Bind(config, "12. Loot system", "Gem drop rate", 1f,
            new ConfigDescription(
                "How many ordinary (not unique) gems drop. They cannot be crafted - loot is the only way " +
                "to get them. 1 (100%) is the designed rate; 0 - none.\n" +
                "Сколько обычных (не уникальных) самоцветов падает. Их нельзя скрафтить - только лут. " +
                "1 (100%) - как задумано; 0 - нет совсем.",
                new AcceptableValueRange<float>(0f, MaxRate)));
        // Stored as an int so that the 0..3 range is enforced. GateOf converts it to a Gate.
        gearGate = RuntimeSettings.Bind(config, "12. Loot system", "Equipment drop gate",
            (int)Gate.Recipe,
            new ConfigDescription(
                "When a piece of equipment can drop for a player. 0 - after its recipe is open (all its " +
                "materials known), 1 - after the player crafted it once, 2 - after the player has been to its " +
                "biome, 3 - no gate: anything, anywhere. Items without a recipe are not held back by 0 and 1.",
                new AcceptableValueRange<int>(0, 3)));
        currencyGate = RuntimeSettings.Bind(config, "12. Loot system", "Currency drop gate",
            (int)Gate.None,
            new ConfigDescription(
                "When a rune or other currency can drop for a player. 0 - after its recipe is open (all its " +
                "materials known), 1 - after the player crafted it once, 2 - after the player has been to its " +
                "biome, 3 - no gate: anything, anywhere. Items without a recipe are not held back by 0 and 1.",
                new AcceptableValueRange<int>(0, 3)));
        // Binds 12 switches, all on by default. Uniques (g == 3) get their own text because their
        // chance ignores the rate sliders.
        for (int g = 0; g < 4; g++)
            for (int f = 0; f < 3; f++)
                allow[g, f] = RuntimeSettings.Bind(config, "12. Loot system", groupKey[g] + " from " + fromKey[f], true,
                    new ConfigDescription(g == 3
                        ? "Unique items (and unique gems) may drop from " + fromKey[f] + ". This only " +
                          "permits the source: a unique bound to a boss or to chests still drops only there. " +
                          "Their chance does not depend on any drop rate."
                        : groupKey[g] + " drops from " + fromKey[f] + ". Off: none from there; the other " +
                          "groups keep their own chances."));
        // This must follow the loop above, because it writes into the grid that the loop binds.
        MoveCreatureGear(config);
        specialItems = RuntimeSettings.Bind(config, "12. Loot system", "Special items in loot", false,
            new ConfigDescription(
            "Items with their own way to be obtained (Dyrnwyn, the Deep North gold armour, " +
            "seasonal and Odin cosmetics) can drop as loot.\n" +
            "Вещи со своим путём получения (Дирнвин, золотая броня Глубокого севера, сезонные и " +
            "Одиновы наряды) могут выпадать лутом."));
        // Runs last, after every setting is bound.
        Loot.LootCatalog.Ensure();
    }
}
