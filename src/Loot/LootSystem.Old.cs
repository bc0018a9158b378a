/*
 * Holds the loot system's settings: Bind registers each one through RuntimeSettings.Bind under the
 * "12. Loot system" section, and the static accessors read them back. Every accessor also works
 * before Bind has run. While the backing entries are still null, it returns a fixed default
 * instead: loot enabled, base drop rate, multipliers of 1, default gates and every source allowed.
 * Bind fills the fields first, then moves a leftover setting from an older config onto the new
 * per-source switches, and finally calls LootCatalog.Ensure.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>
    /// Loot system settings: the whole loot system can be turned off, and the game's own loot keeps
    /// working. Items already obtained keep all their properties.
    /// </summary>
    public static class LootSystem
    {
        /// <summary>
        /// Stays null until Bind runs, and Disabled then reads false, so the loot system is on by
        /// default.
        /// </summary>
        private static ConfigEntry<bool>  disabled;
        public static bool Disabled => disabled != null && disabled.Value;
        internal static ConfigEntry<bool> DisabledEntry => disabled;

        /// <summary>Item drop rate: multiplies <see cref="BaseRate"/>. 1 = the designed rate,
        ///   0 = no generated equipment drops.</summary>
        private static ConfigEntry<float> dropRate;
        public const float DefaultDropRate = 1f;
        public const float BaseRate = 0.25f;
        public const float MaxRate  = 4f;
        /// <summary>
        /// The slider is a multiplier on BaseRate, not a probability. A value of 1 gives 0.25, 4
        /// gives 1.0 and 0 gives 0. A negative value is clamped to 0, and before Bind the result is
        /// BaseRate itself.
        /// </summary>
        public static float DropRate =>
            dropRate != null ? Mathf.Max(0f, dropRate.Value) * BaseRate : BaseRate;

        public const float CurrencyShare = 0.5f;
        public const float CurrencyRate  = 0.125f;
        public const float CurrencyBoost = 1.25f;
        public const float ChestGearRate = 3.5f;
        private static ConfigEntry<bool>  specialItems;

        /// <summary>Drop gate - when an item may drop for a player.
        ///   Recipe: every material of its crafting recipe is known to the player.
        ///   FirstCraft: the player crafted the item once. Biome: the player has been to its own biome.
        ///   None: anything, anywhere. Items without a recipe are not held back by Recipe or FirstCraft.</summary>
        public enum Gate { Recipe, FirstCraft, Biome, None }
        /// <summary>
        /// Holds the int value of a Gate, so the saved number must follow the enum order Recipe=0,
        /// FirstCraft=1, Biome=2, None=3.
        /// </summary>
        private static ConfigEntry<int> gearGate;
        private static ConfigEntry<int> currencyGate;
        /// <summary>
        /// Only Equipment and Currency have a gate setting. Gems and Uniques get null here, so
        /// GateOf falls back to its default for them.
        /// </summary>
        internal static ConfigEntry<int> GateEntry(Group g) =>
            g == Group.Equipment ? gearGate : g == Group.Currency ? currencyGate : null;
        public static Gate GateOf(Group g)
        {
            ConfigEntry<int> e = GateEntry(g);
            // Out-of-range values snap to the nearest end, so 7 becomes None and -1 becomes
            // Recipe.
            if (e != null) return (Gate)Mathf.Clamp(e.Value, 0, 3);
            // This is reached before Bind, or for Gems and Uniques at any time. Equipment then
            // gets Recipe, which matches its setting default, and every other group gets None.
            return g == Group.Equipment ? Gate.Recipe : Gate.None;
        }
        internal static ConfigEntry<float> CurrencyRateEntry => currencyRate;
        internal static ConfigEntry<float> GemRateEntry      => gemRate;
        /// <summary>
        /// Unlike DropRate, this is not scaled by a base rate: a slider of 2 returns 2. Negative
        /// values are clamped to 0, and before Bind the result is 1.
        /// </summary>
        public static float CurrencyMultiplier =>
            currencyRate != null ? Mathf.Max(0f, currencyRate.Value) : 1f;
        public static float GemMultiplier =>
            gemRate != null ? Mathf.Max(0f, gemRate.Value) : 1f;
        internal static ConfigEntry<float> DropRateEntry => dropRate;
        internal static ConfigEntry<bool> SpecialItemsEntry => specialItems;
        public static bool SpecialItems => specialItems != null && specialItems.Value;

        /// <summary>Per-source permissions: each item group may drop separately from chests, enemies and
        ///   bosses. Off means none from that source; the other groups keep their own chances. Unique items
        ///   only have to pass through the source - their own tables still decide where they drop.</summary>
        public enum Group { Equipment, Currency, Gems, Uniques }
        public enum From { Chests, Enemies, Bosses }

        // Indexed [Group, From].
        private static readonly string[] groupKey = { "Equipment", "Currency", "Gems", "Uniques" };
        /// <summary>
        /// The order must match the From enum, and groupKey's order must match Group, because both
        /// arrays are indexed by the enum's int value when the setting names are built.
        /// </summary>
        private static readonly string[] fromKey  = { "chests", "enemies", "bosses" };
        /// <summary>
        /// All twelve slots stay null until Bind fills them, so AllowEntry can return null before
        /// then.
        /// </summary>
        private static readonly ConfigEntry<bool>[,] allow = new ConfigEntry<bool>[4, 3];
        public static ConfigEntry<bool> AllowEntry(Group g, From f) => allow[(int)g, (int)f];
        /// <summary>
        /// Matching is exact and case-sensitive. "boss" maps to Bosses, and "chest" or
        /// "dungeon-chest" map to Chests. Any other string, including null or "Boss", counts as
        /// Enemies.
        /// </summary>
        public static From FromOf(string source) =>
            source == "boss"                                     ? From.Bosses
          : source == "chest" || source == "dungeon-chest"       ? From.Chests
          : From.Enemies;
        public static bool Allows(Group g, string source)
        {
            ConfigEntry<bool> e = allow[(int)g, (int)FromOf(source)];
            // A null entry, before Bind, counts as allowed, so no source is blocked until the
            // config is loaded.
            return e == null || e.Value;
        }

        private static ConfigEntry<float> currencyRate;
        private static ConfigEntry<float> gemRate;

        /// <summary>
        /// The order of steps matters here. The allow grid must be bound before MoveCreatureGear,
        /// which writes into it. The section and key strings form each setting's identity in the
        /// file, so renaming one leaves the saved value behind as an orphan.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            disabled = RuntimeSettings.Bind(config, "12. Loot system", "Disable loot system", false,
                new ConfigDescription(
                    "Turns off the Path of Selnotix loot system: no extra equipment and currency " +
                    "drops, no generated item properties, no rune crafting of properties. The game's " +
                    "own loot, crafting and station upgrades keep working, and items already obtained " +
                    "keep all their properties."));
            // The slider range is 0 to 4, which is the same value as MaxRate. Through BaseRate
            // this gives an effective rate from 0 to 1.
            dropRate = RuntimeSettings.Bind(config, "12. Loot system", "Item drop rate", DefaultDropRate,
                new ConfigDescription(
                    "How much generated equipment the Path of Selnotix loot system drops. 1 (100%) " +
                    "is the designed rate - a quarter of what dropped before 5.0.2, where players kept " +
                    "lowering it to 15-30%. 0.5 is half, 4 is four times that, 0 - none. Only magic and " +
                    "better equipment drops: common gear you craft yourself. At 1 an ordinary creature " +
                    "drops one magic-or-better item per about 75 kills at any biome level, a world chest " +
                    "holds one about every fifth time. Equipment only: currency and gems have their own " +
                    "rates, unique items never depend on a drop rate, boss tables are not affected. Host " +
                    "settings are authoritative.\n" +
                    "Сколько сгенерированной экипировки роняет система лута. 1 (100%) - как задумано; " +
                    "4 - вчетверо больше, 0 - нет совсем. Падает только волшебная экипировка и выше: " +
                    "обычную игрок крафтит сам. При 1 обычное существо роняет одну волшебную или лучше " +
                    "вещь примерно на 75 убийств на любом уровне биома, сундук мира - примерно каждый " +
                    "пятый. Только экипировка: у валюты и самоцветов свои ползунки, уникальные предметы " +
                    "от дропрейта не зависят вовсе, таблицы боссов тоже.",
                    new AcceptableValueRange<float>(0f, 4f)));
            currencyRate = RuntimeSettings.Bind(config, "12. Loot system", "Currency drop rate", 1f,
                new ConfigDescription(
                    "How much currency (runes, dust, essences of the regular drop) the loot system " +
                    "drops, on its own roll apart from equipment. 1 (100%) is the designed rate; " +
                    "0 - none. Boss tables are not affected.\n" +
                    "Сколько валюты роняет система лута - своим броском, отдельно от экипировки. 1 " +
                    "(100%) - как задумано; 0 - нет совсем. Таблицы боссов не затрагивает.",
                    new AcceptableValueRange<float>(0f, 4f)));
            gemRate = RuntimeSettings.Bind(config, "12. Loot system", "Gem drop rate", 1f,
                new ConfigDescription(
                    "How many ordinary (not unique) gems drop. They cannot be crafted - loot is the " +
                    "only way to get them. 1 (100%) is the designed rate; 0 - none.\n" +
                    "Сколько обычных (не уникальных) самоцветов падает. Их нельзя скрафтить - только " +
                    "лут. 1 (100%) - как задумано; 0 - нет совсем.",
                    new AcceptableValueRange<float>(0f, 4f)));
            // Equipment defaults to 0 (Recipe) and currency to None. The upper bound is taken from
            // Gate.None, so it stays equal to the clamp in GateOf.
            gearGate = RuntimeSettings.Bind(config, "12. Loot system", "Equipment drop gate", 0,
                new ConfigDescription(
                    "When a piece of equipment can drop for a player. 0 - after its recipe is open " +
                    "(all its materials known), 1 - after the player crafted it once, 2 - after the " +
                    "player has been to its biome, 3 - no gate: anything, anywhere. Items without a " +
                    "recipe are not held back by 0 and 1.",
                    new AcceptableValueRange<int>(0, (int)Gate.None)));
            currencyGate = RuntimeSettings.Bind(config, "12. Loot system", "Currency drop gate", (int)Gate.None,
                new ConfigDescription(
                    "When a rune or other currency can drop for a player. 0 - after its recipe is open " +
                    "(all its materials known), 1 - after the player crafted it once, 2 - after the " +
                    "player has been to its biome, 3 - no gate: anything, anywhere. Items without a " +
                    "recipe are not held back by 0 and 1.",
                    new AcceptableValueRange<int>(0, (int)Gate.None)));
            // This creates twelve entries with names such as "Equipment from chests" or "Uniques
            // from bosses". All of them default to true, and only the Uniques row gets the wording
            // about tables that keep deciding where a unique drops.
            for (int g = 0; g < 4; g++)
                for (int f = 0; f < 3; f++)
                    allow[g, f] = RuntimeSettings.Bind(config, "12. Loot system",
                        groupKey[g] + " from " + fromKey[f], true,
                        new ConfigDescription(g == (int)Group.Uniques
                            ? "Unique items (and unique gems) may drop from " + fromKey[f] + ". This only " +
                              "permits the source: a unique bound to a boss or to chests still drops only " +
                              "there. Their chance does not depend on any drop rate."
                            : groupKey[g] + " drops from " + fromKey[f] + ". Off: none from there; the " +
                              "other groups keep their own chances."));
            // This must come after the loop above, because it sets allow[Equipment, f].Value and
            // would otherwise write into null slots.
            MoveCreatureGear(config);
            specialItems = RuntimeSettings.Bind(config, "12. Loot system", "Special items in loot", false,
                new ConfigDescription(
                    "Items with their own way to be obtained (Dyrnwyn, the Deep North gold armour, " +
                    "seasonal and Odin cosmetics) can drop as loot.\n" +
                    "Вещи со своим путём получения (Дирнвин, золотая броня Глубокого севера, сезонные " +
                    "и Одиновы наряды) могут выпадать лутом."));
            LootCatalog.Ensure();
        }

        /// <summary>A config file saved earlier may still hold the old "Equipment from creatures" setting
        ///   as an orphaned entry that nothing reads. If it was off, turn off equipment from every source,
        ///   then drop the leftover entry, once.</summary>
        private static void MoveCreatureGear(ConfigFile config)
        {
            // Any exception is swallowed, so a missing property or a failed save leaves the
            // settings as bound and never stops Bind.
            try
            {
                var key = new ConfigDefinition("12. Loot system", "Equipment from creatures");
                // OrphanedEntries is read by reflection; if the property is absent or has another
                // type, orphans is null and the method returns.
                var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                    ?.GetValue(config) as System.Collections.Generic.IDictionary<ConfigDefinition, string>;
                // The method returns when the old key is absent, and the key is removed and saved
                // below. So the move only happens on the first load after an old file.
                if (orphans == null || !orphans.TryGetValue(key, out string raw)) return;
                orphans.Remove(key);
                // Only text that parses as false, after trimming and ignoring case, turns
                // equipment off for chests, enemies and bosses. "true" or unreadable text only
                // removes the key.
                if (bool.TryParse(raw?.Trim(), out bool value) && !value)
                    for (int f = 0; f < 3; f++) allow[(int)Group.Equipment, f].Value = false;
                // Saving writes the file without the old key, whatever its value was, so the next
                // Bind finds no orphan.
                config.Save();
            }
            catch { }
        }
    }
}
