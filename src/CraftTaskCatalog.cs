/*
 * Holds a fixed table of profession tasks, built once and then read by task id. Each entry is a
 * CraftTaskSpec that pairs display text with the numbers a tracker needs: a target Count, a
 * required Station tier, how many distinct Kinds must appear, whether each object counts only once
 * (Unique), whether the task runs once per stage (Once), extra conditions (Facts) and the events
 * that wipe progress (Reset). The static constructor fills the dictionary before any code can read
 * All, so callers never see it half built. Nothing here counts progress; it only describes tasks
 * for code that does.
 */
using System.Collections.Generic;

namespace PassiveTree
{
    /// <summary>
    /// Static, so there is one shared catalog per application domain and no instance to create. Its
    /// only state is All. Every reader of All sees the same dictionary object, so a change made
    /// through one reference shows up for every other reader.
    /// </summary>
    public static class CraftTaskCatalog
    {
        /// <summary>
        /// Maps a task id to its spec. The comparison is the default ordinal, case-sensitive string
        /// equality, so "smith-job-1" and "Smith-job-1" are different keys. Looking up a missing id
        /// with the indexer throws KeyNotFoundException, while TryGetValue returns false. readonly
        /// only stops the field from being pointed at another dictionary; entries can still be
        /// added, removed or replaced by any caller. The key is repeated in each spec's Id, so a
        /// renamed task needs both strings edited together, or the key and Id fields disagree.
        /// </summary>
        public static readonly Dictionary<string, CraftTaskSpec> All;

        /// <summary>
        /// The runtime runs this once, before the first access to All, and does so safely even if
        /// several threads touch the class at the same moment. If it throws, the runtime wraps the
        /// error in a TypeInitializationException and rethrows it on every later access to the
        /// class. The whole catalog then becomes unreachable, not just the faulty entry.
        /// </summary>
        static CraftTaskCatalog()
        {
            // The collection initializer calls Add for each pair, so a repeated key throws
            // ArgumentException here, and that fails the whole static constructor. When adding a
            // variant, keep its key unique. Reading one entry as an example: "smith-job-1-level-3"
            // asks for 5 crafted items at station level 3. Count is the target in ProgressUnit; it
            // is metres for walk and sail tasks, for example 1500 for "shipwright-job-1", and
            // durability points, 500, for "builder-job-3". Station is 0 where no crafting tier
            // applies and 1 to 5 for tiered recipes. Kinds is 2 exactly where the English text
            // asks for at least two types. An empty Subject leaves the target unrestricted, as in
            // "miner-job-3", and Subject values are stored as written, mixing lowercase tags with
            // capitalised names such as "RoundLog". Facts and Reset are empty arrays rather than
            // null when a task has no conditions, so code reading them can loop over them without
            // a null check.
            All = new Dictionary<string, CraftTaskSpec>
            {
                {
                    "miner-job-1", new CraftTaskSpec
                    {
                        Id = "miner-job-1", Profession = "miner", Action = "mine", Subject = "stone",
                        HudText = "Mine rock or ore · stone", English = "Break natural sections of stone.",
                        ProgressUnit = "sections", Count = 30, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "miner-job-3", new CraftTaskSpec
                    {
                        Id = "miner-job-3", Profession = "miner", Action = "mine", Subject = "",
                        HudText = "Mine rock or ore", English = "Break natural rock or ore sections. Progress resets on death.",
                        ProgressUnit = "sections", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "death" }
                    }
                },
                {
                    "miner-job-4", new CraftTaskSpec
                    {
                        Id = "miner-job-4", Profession = "miner", Action = "mine", Subject = "stone",
                        HudText = "Mine rock or ore · stone · near the coast", English = "Break natural sections of stone near the coast.",
                        ProgressUnit = "sections", Count = 25, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "coast" }, Reset = new string[0]
                    }
                },
                {
                    "miner-special-1", new CraftTaskSpec
                    {
                        Id = "miner-special-1", Profession = "miner", Action = "vein", Subject = "silver",
                        HudText = "Mine out veins · silver", English = "Completely mine out silver veins, including every section.",
                        ProgressUnit = "veins", Count = 15, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "miner-special-2", new CraftTaskSpec
                    {
                        Id = "miner-special-2", Profession = "miner", Action = "sea-sacrifice", Subject = "copper",
                        HudText = "Throw material into the sea · copper · only personally obtained materials count", English = "Permanently throw copper ore into the sea using materials you personally obtained.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "personal" }, Reset = new string[0]
                    }
                },
                {
                    "miner-special-3", new CraftTaskSpec
                    {
                        Id = "miner-special-3", Profession = "miner", Action = "death-cargo", Subject = "copper",
                        HudText = "Die with full ore stacks · copper · only personally obtained materials count", English = "Die carrying three full stacks of copper ore using materials you personally obtained. Once per profession stage.",
                        ProgressUnit = "full stacks at death", Count = 3, Station = 0, Kinds = 1, Unique = false, Once = true,
                        Facts = new[] { "personal" }, Reset = new string[0]
                    }
                },
                {
                    "miner-special-4", new CraftTaskSpec
                    {
                        Id = "miner-special-4", Profession = "miner", Action = "portal-cargo", Subject = "copper",
                        HudText = "Carry ore through a portal · copper · only personally obtained materials count", English = "Carry copper ore through a portal using materials you personally obtained.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "personal" }, Reset = new string[0]
                    }
                },
                {
                    "miner-job-2-resource-1", new CraftTaskSpec
                    {
                        Id = "miner-job-2-resource-1", Profession = "miner", Action = "mine", Subject = "copper",
                        HudText = "Mine rock or ore · copper", English = "Break natural sections of copper ore.",
                        ProgressUnit = "sections", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "miner-job-2-resource-2", new CraftTaskSpec
                    {
                        Id = "miner-job-2-resource-2", Profession = "miner", Action = "mine", Subject = "tin",
                        HudText = "Mine rock or ore · tin", English = "Break natural sections of tin ore.",
                        ProgressUnit = "sections", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "miner-job-2-resource-3", new CraftTaskSpec
                    {
                        Id = "miner-job-2-resource-3", Profession = "miner", Action = "mine", Subject = "iron",
                        HudText = "Mine rock or ore · iron", English = "Break natural sections of muddy scrap piles.",
                        ProgressUnit = "sections", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "miner-job-2-resource-4", new CraftTaskSpec
                    {
                        Id = "miner-job-2-resource-4", Profession = "miner", Action = "mine", Subject = "silver",
                        HudText = "Mine rock or ore · silver", English = "Break natural sections of silver ore.",
                        ProgressUnit = "sections", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "miner-special-2-v2", new CraftTaskSpec
                    {
                        Id = "miner-special-2-v2", Profession = "miner", Action = "sea-sacrifice", Subject = "tin",
                        HudText = "Throw material into the sea · tin · only personally obtained materials count", English = "Permanently throw tin ore into the sea using materials you personally obtained.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "personal" }, Reset = new string[0]
                    }
                },
                {
                    "miner-special-2-v3", new CraftTaskSpec
                    {
                        Id = "miner-special-2-v3", Profession = "miner", Action = "sea-sacrifice", Subject = "iron",
                        HudText = "Throw material into the sea · iron · only personally obtained materials count", English = "Permanently throw scrap iron into the sea using materials you personally obtained.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "personal" }, Reset = new string[0]
                    }
                },
                {
                    "miner-special-2-v4", new CraftTaskSpec
                    {
                        Id = "miner-special-2-v4", Profession = "miner", Action = "sea-sacrifice", Subject = "silver",
                        HudText = "Throw material into the sea · silver · only personally obtained materials count", English = "Permanently throw silver ore into the sea using materials you personally obtained.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "personal" }, Reset = new string[0]
                    }
                },
                {
                    "miner-special-3-v2", new CraftTaskSpec
                    {
                        Id = "miner-special-3-v2", Profession = "miner", Action = "death-cargo", Subject = "tin",
                        HudText = "Die with full ore stacks · tin · only personally obtained materials count", English = "Die carrying three full stacks of tin ore using materials you personally obtained. Once per profession stage.",
                        ProgressUnit = "full stacks at death", Count = 3, Station = 0, Kinds = 1, Unique = false, Once = true,
                        Facts = new[] { "personal" }, Reset = new string[0]
                    }
                },
                {
                    "miner-special-3-v3", new CraftTaskSpec
                    {
                        Id = "miner-special-3-v3", Profession = "miner", Action = "death-cargo", Subject = "iron",
                        HudText = "Die with full ore stacks · iron · only personally obtained materials count", English = "Die carrying three full stacks of scrap iron using materials you personally obtained. Once per profession stage.",
                        ProgressUnit = "full stacks at death", Count = 3, Station = 0, Kinds = 1, Unique = false, Once = true,
                        Facts = new[] { "personal" }, Reset = new string[0]
                    }
                },
                {
                    "miner-special-3-v4", new CraftTaskSpec
                    {
                        Id = "miner-special-3-v4", Profession = "miner", Action = "death-cargo", Subject = "silver",
                        HudText = "Die with full ore stacks · silver · only personally obtained materials count", English = "Die carrying three full stacks of silver ore using materials you personally obtained. Once per profession stage.",
                        ProgressUnit = "full stacks at death", Count = 3, Station = 0, Kinds = 1, Unique = false, Once = true,
                        Facts = new[] { "personal" }, Reset = new string[0]
                    }
                },
                {
                    "miner-special-4-v2", new CraftTaskSpec
                    {
                        Id = "miner-special-4-v2", Profession = "miner", Action = "portal-cargo", Subject = "tin",
                        HudText = "Carry ore through a portal · tin · only personally obtained materials count", English = "Carry tin ore through a portal using materials you personally obtained.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "personal" }, Reset = new string[0]
                    }
                },
                {
                    "miner-special-4-v3", new CraftTaskSpec
                    {
                        Id = "miner-special-4-v3", Profession = "miner", Action = "portal-cargo", Subject = "iron",
                        HudText = "Carry ore through a portal · iron · only personally obtained materials count", English = "Carry scrap iron through a portal using materials you personally obtained.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "personal" }, Reset = new string[0]
                    }
                },
                {
                    "miner-special-4-v4", new CraftTaskSpec
                    {
                        Id = "miner-special-4-v4", Profession = "miner", Action = "portal-cargo", Subject = "silver",
                        HudText = "Carry ore through a portal · silver · only personally obtained materials count", English = "Carry silver ore through a portal using materials you personally obtained.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "personal" }, Reset = new string[0]
                    }
                },
                {
                    "builder-woodgear-craft", new CraftTaskSpec
                    {
                        Id = "builder-woodgear-craft", Profession = "builder", Action = "craft-woodgear", Subject = "",
                        HudText = "Craft wooden equipment", English = "Craft equipment whose recipe uses only wood.",
                        ProgressUnit = "items", Count = 2, Station = 1, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "builder-woodgear-upgrade", new CraftTaskSpec
                    {
                        Id = "builder-woodgear-upgrade", Profession = "builder", Action = "upgrade-woodgear", Subject = "",
                        HudText = "Upgrade wooden equipment", English = "Upgrade equipment whose recipe uses only wood.",
                        ProgressUnit = "items", Count = 2, Station = 1, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-job-1", new CraftTaskSpec
                    {
                        Id = "smith-job-1", Profession = "smith", Action = "craft-gear", Subject = "",
                        HudText = "Craft Smith equipment · station 1", English = "Craft Smith equipment using recipes requiring station level 1.",
                        ProgressUnit = "items", Count = 5, Station = 1, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-job-3", new CraftTaskSpec
                    {
                        Id = "smith-job-3", Profession = "smith", Action = "upgrade-gear", Subject = "",
                        HudText = "Upgrade Smith equipment · station 1", English = "Upgrade Smith equipment using recipes requiring station level 1.",
                        ProgressUnit = "upgrades", Count = 5, Station = 1, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-special-1", new CraftTaskSpec
                    {
                        Id = "smith-special-1", Profession = "smith", Action = "own-tool-used", Subject = "",
                        HudText = "Work with your crafted metal tool", English = "Craft a metal tool and use it yourself for its intended work.",
                        ProgressUnit = "actions", Count = 50, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-custom-1790863470050", new CraftTaskSpec
                    {
                        Id = "smith-custom-1790863470050", Profession = "smith", Action = "repair-broken", Subject = "",
                        HudText = "Repair broken Smith equipment · station 1", English = "Repair completely broken Smith equipment using recipes requiring station level 1.",
                        ProgressUnit = "items", Count = 10, Station = 1, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-job-1-level-2", new CraftTaskSpec
                    {
                        Id = "smith-job-1-level-2", Profession = "smith", Action = "craft-gear", Subject = "",
                        HudText = "Craft Smith equipment · station 2", English = "Craft Smith equipment using recipes requiring station level 2.",
                        ProgressUnit = "items", Count = 5, Station = 2, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-job-1-level-3", new CraftTaskSpec
                    {
                        Id = "smith-job-1-level-3", Profession = "smith", Action = "craft-gear", Subject = "",
                        HudText = "Craft Smith equipment · station 3", English = "Craft Smith equipment using recipes requiring station level 3.",
                        ProgressUnit = "items", Count = 5, Station = 3, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-job-1-level-4", new CraftTaskSpec
                    {
                        Id = "smith-job-1-level-4", Profession = "smith", Action = "craft-gear", Subject = "",
                        HudText = "Craft Smith equipment · station 4", English = "Craft Smith equipment using recipes requiring station level 4.",
                        ProgressUnit = "items", Count = 5, Station = 4, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-job-1-level-5", new CraftTaskSpec
                    {
                        Id = "smith-job-1-level-5", Profession = "smith", Action = "craft-gear", Subject = "",
                        HudText = "Craft Smith equipment · station 5", English = "Craft Smith equipment using recipes requiring station level 5.",
                        ProgressUnit = "items", Count = 5, Station = 5, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-job-3-level-2", new CraftTaskSpec
                    {
                        Id = "smith-job-3-level-2", Profession = "smith", Action = "upgrade-gear", Subject = "",
                        HudText = "Upgrade Smith equipment · station 2", English = "Upgrade Smith equipment using recipes requiring station level 2.",
                        ProgressUnit = "upgrades", Count = 5, Station = 2, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-job-3-level-3", new CraftTaskSpec
                    {
                        Id = "smith-job-3-level-3", Profession = "smith", Action = "upgrade-gear", Subject = "",
                        HudText = "Upgrade Smith equipment · station 3", English = "Upgrade Smith equipment using recipes requiring station level 3.",
                        ProgressUnit = "upgrades", Count = 5, Station = 3, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-job-3-level-4", new CraftTaskSpec
                    {
                        Id = "smith-job-3-level-4", Profession = "smith", Action = "upgrade-gear", Subject = "",
                        HudText = "Upgrade Smith equipment · station 4", English = "Upgrade Smith equipment using recipes requiring station level 4.",
                        ProgressUnit = "upgrades", Count = 5, Station = 4, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-job-3-level-5", new CraftTaskSpec
                    {
                        Id = "smith-job-3-level-5", Profession = "smith", Action = "upgrade-gear", Subject = "",
                        HudText = "Upgrade Smith equipment · station 5", English = "Upgrade Smith equipment using recipes requiring station level 5.",
                        ProgressUnit = "upgrades", Count = 5, Station = 5, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-custom-1790863470050-level-2", new CraftTaskSpec
                    {
                        Id = "smith-custom-1790863470050-level-2", Profession = "smith", Action = "repair-broken", Subject = "",
                        HudText = "Repair broken Smith equipment · station 2", English = "Repair completely broken Smith equipment using recipes requiring station level 2.",
                        ProgressUnit = "items", Count = 10, Station = 2, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-custom-1790863470050-level-3", new CraftTaskSpec
                    {
                        Id = "smith-custom-1790863470050-level-3", Profession = "smith", Action = "repair-broken", Subject = "",
                        HudText = "Repair broken Smith equipment · station 3", English = "Repair completely broken Smith equipment using recipes requiring station level 3.",
                        ProgressUnit = "items", Count = 10, Station = 3, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-custom-1790863470050-level-4", new CraftTaskSpec
                    {
                        Id = "smith-custom-1790863470050-level-4", Profession = "smith", Action = "repair-broken", Subject = "",
                        HudText = "Repair broken Smith equipment · station 4", English = "Repair completely broken Smith equipment using recipes requiring station level 4.",
                        ProgressUnit = "items", Count = 10, Station = 4, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-custom-1790863470050-level-5", new CraftTaskSpec
                    {
                        Id = "smith-custom-1790863470050-level-5", Profession = "smith", Action = "repair-broken", Subject = "",
                        HudText = "Repair broken Smith equipment · station 5", English = "Repair completely broken Smith equipment using recipes requiring station level 5.",
                        ProgressUnit = "items", Count = 10, Station = 5, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-job-2-resource-1", new CraftTaskSpec
                    {
                        Id = "smith-job-2-resource-1", Profession = "smith", Action = "smelt", Subject = "copper",
                        HudText = "Smelt ingots · copper", English = "Smelt copper ingots.",
                        ProgressUnit = "ingots", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-job-2-resource-2", new CraftTaskSpec
                    {
                        Id = "smith-job-2-resource-2", Profession = "smith", Action = "smelt", Subject = "tin",
                        HudText = "Smelt ingots · tin", English = "Smelt tin ingots.",
                        ProgressUnit = "ingots", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-job-2-resource-3", new CraftTaskSpec
                    {
                        Id = "smith-job-2-resource-3", Profession = "smith", Action = "smelt", Subject = "iron",
                        HudText = "Smelt ingots · iron", English = "Smelt iron ingots.",
                        ProgressUnit = "ingots", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-job-2-resource-4", new CraftTaskSpec
                    {
                        Id = "smith-job-2-resource-4", Profession = "smith", Action = "smelt", Subject = "silver",
                        HudText = "Smelt ingots · silver", English = "Smelt silver ingots.",
                        ProgressUnit = "ingots", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-job-2-resource-5", new CraftTaskSpec
                    {
                        Id = "smith-job-2-resource-5", Profession = "smith", Action = "smelt", Subject = "blackmetal",
                        HudText = "Smelt ingots · black metal", English = "Smelt black metal ingots.",
                        ProgressUnit = "ingots", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-ingots-sea-copper", new CraftTaskSpec
                    {
                        Id = "smith-ingots-sea-copper", Profession = "smith", Action = "sea-sacrifice", Subject = "copper",
                        HudText = "Throw material into the sea · copper", English = "Permanently throw copper ingots into the sea.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-ingots-sea-tin", new CraftTaskSpec
                    {
                        Id = "smith-ingots-sea-tin", Profession = "smith", Action = "sea-sacrifice", Subject = "tin",
                        HudText = "Throw material into the sea · tin", English = "Permanently throw tin ingots into the sea.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-ingots-sea-bronze", new CraftTaskSpec
                    {
                        Id = "smith-ingots-sea-bronze", Profession = "smith", Action = "sea-sacrifice", Subject = "bronze",
                        HudText = "Throw material into the sea · bronze", English = "Permanently throw bronze ingots into the sea.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-ingots-sea-iron", new CraftTaskSpec
                    {
                        Id = "smith-ingots-sea-iron", Profession = "smith", Action = "sea-sacrifice", Subject = "iron",
                        HudText = "Throw material into the sea · iron", English = "Permanently throw iron ingots into the sea.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-ingots-sea-silver", new CraftTaskSpec
                    {
                        Id = "smith-ingots-sea-silver", Profession = "smith", Action = "sea-sacrifice", Subject = "silver",
                        HudText = "Throw material into the sea · silver", English = "Permanently throw silver ingots into the sea.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "smith-ingots-sea-blackmetal", new CraftTaskSpec
                    {
                        Id = "smith-ingots-sea-blackmetal", Profession = "smith", Action = "sea-sacrifice", Subject = "blackmetal",
                        HudText = "Throw material into the sea · black metal", English = "Permanently throw black metal ingots into the sea.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "woodcutter-job-1", new CraftTaskSpec
                    {
                        Id = "woodcutter-job-1", Profession = "woodcutter", Action = "fell", Subject = "beech",
                        HudText = "Fell beech trees", English = "Fell beech trees.",
                        ProgressUnit = "trees", Count = 15, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "woodcutter-job-2", new CraftTaskSpec
                    {
                        Id = "woodcutter-job-2", Profession = "woodcutter", Action = "chop-series", Subject = "",
                        HudText = "Continue chopping combos", English = "Perform accurate continuations of a chopping series.",
                        ProgressUnit = "continuations", Count = 15, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "woodcutter-job-3", new CraftTaskSpec
                    {
                        Id = "woodcutter-job-3", Profession = "woodcutter", Action = "fell", Subject = "beech",
                        HudText = "Fell beech trees you planted yourself", English = "Fell beech trees you planted yourself.",
                        ProgressUnit = "trees", Count = 25, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "planted" }, Reset = new string[0]
                    }
                },
                {
                    "woodcutter-job-4", new CraftTaskSpec
                    {
                        Id = "woodcutter-job-4", Profession = "woodcutter", Action = "fell", Subject = "",
                        HudText = "Fell trees", English = "Fell trees. Progress resets on death.",
                        ProgressUnit = "trees", Count = 30, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "death" }
                    }
                },
                {
                    "woodcutter-special-1", new CraftTaskSpec
                    {
                        Id = "woodcutter-special-1", Profession = "woodcutter", Action = "fell", Subject = "ancient",
                        HudText = "Fell ancient trees", English = "Fell ancient trees.",
                        ProgressUnit = "trees", Count = 15, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "woodcutter-special-2", new CraftTaskSpec
                    {
                        Id = "woodcutter-special-2", Profession = "woodcutter", Action = "chain-fell", Subject = "",
                        HudText = "Fell trees with falling trees", English = "Knock down a tree with another falling tree.",
                        ProgressUnit = "trees", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "woodcutter-job-1-resource-1", new CraftTaskSpec
                    {
                        Id = "woodcutter-job-1-resource-1", Profession = "woodcutter", Action = "fell", Subject = "beech",
                        HudText = "Fell beech trees", English = "Fell beech trees.",
                        ProgressUnit = "trees", Count = 15, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "woodcutter-job-1-resource-2", new CraftTaskSpec
                    {
                        Id = "woodcutter-job-1-resource-2", Profession = "woodcutter", Action = "fell", Subject = "birch",
                        HudText = "Fell birch trees", English = "Fell birch trees.",
                        ProgressUnit = "trees", Count = 15, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "woodcutter-job-3-v2", new CraftTaskSpec
                    {
                        Id = "woodcutter-job-3-v2", Profession = "woodcutter", Action = "fell", Subject = "pine",
                        HudText = "Fell pine trees you planted yourself", English = "Fell pine trees you planted yourself.",
                        ProgressUnit = "trees", Count = 25, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "planted" }, Reset = new string[0]
                    }
                },
                {
                    "woodcutter-job-3-v3", new CraftTaskSpec
                    {
                        Id = "woodcutter-job-3-v3", Profession = "woodcutter", Action = "fell", Subject = "birch",
                        HudText = "Fell birch trees you planted yourself", English = "Fell birch trees you planted yourself.",
                        ProgressUnit = "trees", Count = 25, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "planted" }, Reset = new string[0]
                    }
                },
                {
                    "woodcutter-burn-wood", new CraftTaskSpec
                    {
                        Id = "woodcutter-burn-wood", Profession = "woodcutter", Action = "burn", Subject = "Wood",
                        HudText = "Add wood to a campfire · wood", English = "Put wood into a lit campfire: every piece you add counts.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "woodcutter-burn-core", new CraftTaskSpec
                    {
                        Id = "woodcutter-burn-core", Profession = "woodcutter", Action = "burn", Subject = "RoundLog",
                        HudText = "Add wood to a campfire · core wood", English = "Put core wood into a lit campfire: every piece you add counts.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "woodcutter-burn-fine", new CraftTaskSpec
                    {
                        Id = "woodcutter-burn-fine", Profession = "woodcutter", Action = "burn", Subject = "FineWood",
                        HudText = "Add wood to a campfire · fine wood", English = "Put fine wood into a lit campfire: every piece you add counts.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "woodcutter-burn-bark", new CraftTaskSpec
                    {
                        Id = "woodcutter-burn-bark", Profession = "woodcutter", Action = "burn", Subject = "ElderBark",
                        HudText = "Add wood to a campfire · ancient bark", English = "Put ancient bark into a lit campfire: every piece you add counts.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "woodcutter-burn-yggdrasil", new CraftTaskSpec
                    {
                        Id = "woodcutter-burn-yggdrasil", Profession = "woodcutter", Action = "burn", Subject = "YggdrasilWood",
                        HudText = "Add wood to a campfire · Yggdrasil wood", English = "Put Yggdrasil wood into a lit campfire: every piece you add counts.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "woodcutter-burn-ash", new CraftTaskSpec
                    {
                        Id = "woodcutter-burn-ash", Profession = "woodcutter", Action = "burn", Subject = "Blackwood",
                        HudText = "Add wood to a campfire · ashwood", English = "Put ashwood into a lit campfire: every piece you add counts.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "builder-job-1", new CraftTaskSpec
                    {
                        Id = "builder-job-1", Profession = "builder", Action = "mature-building", Subject = "wood",
                        HudText = "Build lasting pieces · wooden pieces", English = "Place new wooden pieces. Each piece must remain standing for 10 minutes.",
                        ProgressUnit = "pieces", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "builder-job-2", new CraftTaskSpec
                    {
                        Id = "builder-job-2", Profession = "builder", Action = "roof", Subject = "",
                        HudText = "Build a shelter roof", English = "Build roof pieces above an enclosed room.",
                        ProgressUnit = "pieces", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "builder-job-3", new CraftTaskSpec
                    {
                        Id = "builder-job-3", Profession = "builder", Action = "repair-world", Subject = "",
                        HudText = "Restore building durability", English = "Restore durability to buildings damaged by the world.",
                        ProgressUnit = "durability", Count = 500, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "builder-job-4", new CraftTaskSpec
                    {
                        Id = "builder-job-4", Profession = "builder", Action = "new-light-fuel", Subject = "",
                        HudText = "Place and fuel lights", English = "Place and fuel new light sources. Each distinct object counts once.",
                        ProgressUnit = "light sources", Count = 5, Station = 0, Kinds = 1, Unique = true, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "builder-special-1", new CraftTaskSpec
                    {
                        Id = "builder-special-1", Profession = "builder", Action = "dry-night", Subject = "",
                        HudText = "Shelter through a rainy night", English = "Spend a full rainy night in your newly built shelter, with no leaks above you.",
                        ProgressUnit = "nights", Count = 1, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "builder-job-1-core", new CraftTaskSpec
                    {
                        Id = "builder-job-1-core", Profession = "builder", Action = "mature-building", Subject = "core",
                        HudText = "Build lasting pieces · core-wood pieces", English = "Place new core-wood pieces. Each piece must remain standing for 10 minutes.",
                        ProgressUnit = "pieces", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "builder-job-1-stone", new CraftTaskSpec
                    {
                        Id = "builder-job-1-stone", Profession = "builder", Action = "mature-building", Subject = "stone",
                        HudText = "Build lasting pieces · stone", English = "Place new stone pieces. Each piece must remain standing for 10 minutes.",
                        ProgressUnit = "pieces", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "builder-job-1-iron", new CraftTaskSpec
                    {
                        Id = "builder-job-1-iron", Profession = "builder", Action = "mature-building", Subject = "iron",
                        HudText = "Build lasting pieces · iron", English = "Place new iron pieces. Each piece must remain standing for 10 minutes.",
                        ProgressUnit = "pieces", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "builder-job-1-crystal", new CraftTaskSpec
                    {
                        Id = "builder-job-1-crystal", Profession = "builder", Action = "mature-building", Subject = "crystal",
                        HudText = "Build lasting pieces · crystal pieces", English = "Place new crystal pieces. Each piece must remain standing for 10 minutes.",
                        ProgressUnit = "pieces", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "builder-job-1-darkwood", new CraftTaskSpec
                    {
                        Id = "builder-job-1-darkwood", Profession = "builder", Action = "mature-building", Subject = "darkwood",
                        HudText = "Build lasting pieces · darkwood pieces", English = "Place new darkwood pieces. Each piece must remain standing for 10 minutes.",
                        ProgressUnit = "pieces", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "builder-job-1-marble", new CraftTaskSpec
                    {
                        Id = "builder-job-1-marble", Profession = "builder", Action = "mature-building", Subject = "marble",
                        HudText = "Build lasting pieces · black-marble pieces", English = "Place new black-marble pieces. Each piece must remain standing for 10 minutes.",
                        ProgressUnit = "pieces", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "builder-job-1-grausten", new CraftTaskSpec
                    {
                        Id = "builder-job-1-grausten", Profession = "builder", Action = "mature-building", Subject = "grausten",
                        HudText = "Build lasting pieces · grausten pieces", English = "Place new grausten pieces. Each piece must remain standing for 10 minutes.",
                        ProgressUnit = "pieces", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "builder-job-1-ashwood", new CraftTaskSpec
                    {
                        Id = "builder-job-1-ashwood", Profession = "builder", Action = "mature-building", Subject = "ashwood",
                        HudText = "Build lasting pieces · ashwood pieces", English = "Place new ashwood pieces. Each piece must remain standing for 10 minutes.",
                        ProgressUnit = "pieces", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "builder-custom-1790870943723", new CraftTaskSpec
                    {
                        Id = "builder-custom-1790870943723", Profession = "builder", Action = "ruin-dismantle", Subject = "",
                        HudText = "Dismantle ruins", English = "Dismantle pieces of natural ruins: abandoned houses, towers or camps.",
                        ProgressUnit = "pieces", Count = 50, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "shipwright-job-1", new CraftTaskSpec
                    {
                        Id = "shipwright-job-1", Profession = "shipwright", Action = "sail", Subject = "",
                        HudText = "Sail at the helm · m", English = "Travel at the helm of a ship.",
                        ProgressUnit = "m", Count = 1500, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "shipwright-job-3", new CraftTaskSpec
                    {
                        Id = "shipwright-job-3", Profession = "shipwright", Action = "sail", Subject = "",
                        HudText = "Sail at the helm · with a completely full hold · m", English = "Travel at the helm of a ship with a full hold.",
                        ProgressUnit = "m", Count = 1500, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "full-hold" }, Reset = new string[0]
                    }
                },
                {
                    "shipwright-job-4", new CraftTaskSpec
                    {
                        Id = "shipwright-job-4", Profession = "shipwright", Action = "sail", Subject = "",
                        HudText = "Sail at the helm · m", English = "Travel at the helm of a ship. Ship damage resets progress.",
                        ProgressUnit = "m", Count = 1000, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "ship-damage" }
                    }
                },
                {
                    "shipwright-special-1", new CraftTaskSpec
                    {
                        Id = "shipwright-special-1", Profession = "shipwright", Action = "sail", Subject = "",
                        HudText = "Sail at the helm · in the ocean · m", English = "Travel at the helm of a ship in the Ocean.",
                        ProgressUnit = "m", Count = 3000, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "ocean" }, Reset = new string[0]
                    }
                },
                {
                    "shipwright-special-2", new CraftTaskSpec
                    {
                        Id = "shipwright-special-2", Profession = "shipwright", Action = "sail", Subject = "",
                        HudText = "Sail at the helm · against the wind · m", English = "Travel at the helm of a ship against the wind.",
                        ProgressUnit = "m", Count = 1000, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "headwind" }, Reset = new string[0]
                    }
                },
                {
                    "hunter-job-1", new CraftTaskSpec
                    {
                        Id = "hunter-job-1", Profession = "hunter", Action = "hunt", Subject = "boar",
                        HudText = "Hunt wild animals · boar", English = "Hunt wild boars.",
                        ProgressUnit = "animals", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "hunter-job-2", new CraftTaskSpec
                    {
                        Id = "hunter-job-2", Profession = "hunter", Action = "hunt", Subject = "boar",
                        HudText = "Hunt wild animals · boar · kill with the first hit", English = "Hunt wild boars with the first hit from stealth.",
                        ProgressUnit = "animals", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "first-hit", "stealth" }, Reset = new string[0]
                    }
                },
                {
                    "hunter-job-3", new CraftTaskSpec
                    {
                        Id = "hunter-job-3", Profession = "hunter", Action = "hunt", Subject = "",
                        HudText = "Hunt wild animals", English = "Kill wild hunting animals of at least 2 different types.",
                        ProgressUnit = "animals", Count = 10, Station = 0, Kinds = 2, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "hunter-job-4", new CraftTaskSpec
                    {
                        Id = "hunter-job-4", Profession = "hunter", Action = "hunt", Subject = "boar",
                        HudText = "Hunt wild animals · boar", English = "Hunt wild boars. Progress resets on death.",
                        ProgressUnit = "animals", Count = 15, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "death" }
                    }
                },
                {
                    "hunter-special-2", new CraftTaskSpec
                    {
                        Id = "hunter-special-2", Profession = "hunter", Action = "hunt", Subject = "boar",
                        HudText = "Hunt wild animals · boar · kill with the first hit", English = "Hunt wild boars with the first hit with a ranged weapon. Taking damage resets progress.",
                        ProgressUnit = "animals", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "first-hit", "projectile" }, Reset = new[] { "damage" }
                    }
                },
                {
                    "hunter-job-1-v2", new CraftTaskSpec
                    {
                        Id = "hunter-job-1-v2", Profession = "hunter", Action = "hunt", Subject = "deer",
                        HudText = "Hunt wild animals · deer", English = "Hunt wild deer.",
                        ProgressUnit = "animals", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "hunter-job-1-v3", new CraftTaskSpec
                    {
                        Id = "hunter-job-1-v3", Profession = "hunter", Action = "hunt", Subject = "wolf",
                        HudText = "Hunt wild animals · wolf", English = "Hunt wild wolves.",
                        ProgressUnit = "animals", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "hunter-job-2-v2", new CraftTaskSpec
                    {
                        Id = "hunter-job-2-v2", Profession = "hunter", Action = "hunt", Subject = "deer",
                        HudText = "Hunt wild animals · deer · kill with the first hit", English = "Hunt wild deer with the first hit from stealth.",
                        ProgressUnit = "animals", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "first-hit", "stealth" }, Reset = new string[0]
                    }
                },
                {
                    "hunter-job-2-v3", new CraftTaskSpec
                    {
                        Id = "hunter-job-2-v3", Profession = "hunter", Action = "hunt", Subject = "wolf",
                        HudText = "Hunt wild animals · wolf · kill with the first hit", English = "Hunt wild wolves with the first hit from stealth.",
                        ProgressUnit = "animals", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "first-hit", "stealth" }, Reset = new string[0]
                    }
                },
                {
                    "hunter-job-4-v2", new CraftTaskSpec
                    {
                        Id = "hunter-job-4-v2", Profession = "hunter", Action = "hunt", Subject = "deer",
                        HudText = "Hunt wild animals · deer", English = "Hunt wild deer. Progress resets on death.",
                        ProgressUnit = "animals", Count = 15, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "death" }
                    }
                },
                {
                    "hunter-job-4-v3", new CraftTaskSpec
                    {
                        Id = "hunter-job-4-v3", Profession = "hunter", Action = "hunt", Subject = "wolf",
                        HudText = "Hunt wild animals · wolf", English = "Hunt wild wolves. Progress resets on death.",
                        ProgressUnit = "animals", Count = 15, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "death" }
                    }
                },
                {
                    "hunter-special-2-v2", new CraftTaskSpec
                    {
                        Id = "hunter-special-2-v2", Profession = "hunter", Action = "hunt", Subject = "deer",
                        HudText = "Hunt wild animals · deer · kill with the first hit", English = "Hunt wild deer with the first hit with a ranged weapon. Taking damage resets progress.",
                        ProgressUnit = "animals", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "first-hit", "projectile" }, Reset = new[] { "damage" }
                    }
                },
                {
                    "hunter-special-2-v3", new CraftTaskSpec
                    {
                        Id = "hunter-special-2-v3", Profession = "hunter", Action = "hunt", Subject = "wolf",
                        HudText = "Hunt wild animals · wolf · kill with the first hit", English = "Hunt wild wolves with the first hit with a ranged weapon. Taking damage resets progress.",
                        ProgressUnit = "animals", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "first-hit", "projectile" }, Reset = new[] { "damage" }
                    }
                },
                {
                    "hunter-custom-1790871120847", new CraftTaskSpec
                    {
                        Id = "hunter-custom-1790871120847", Profession = "hunter", Action = "chased-deer", Subject = "deer",
                        HudText = "Chase and kill a deer · deer · m", English = "Chase one wild deer until it has fled the required distance, then kill that same deer.",
                        ProgressUnit = "m chased before the kill", Count = 300, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "hunter-job-1-lox", new CraftTaskSpec
                    {
                        Id = "hunter-job-1-lox", Profession = "hunter", Action = "hunt", Subject = "lox",
                        HudText = "Hunt wild animals · lox", English = "Hunt wild lox.",
                        ProgressUnit = "animals", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "hunter-job-1-hare", new CraftTaskSpec
                    {
                        Id = "hunter-job-1-hare", Profession = "hunter", Action = "hunt", Subject = "",
                        HudText = "Hunt wild animals", English = "Kill wild hunting animals.",
                        ProgressUnit = "animals", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "hunter-job-1-asksvin", new CraftTaskSpec
                    {
                        Id = "hunter-job-1-asksvin", Profession = "hunter", Action = "hunt", Subject = "",
                        HudText = "Hunt wild animals", English = "Kill wild hunting animals.",
                        ProgressUnit = "animals", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "hunter-job-2-lox", new CraftTaskSpec
                    {
                        Id = "hunter-job-2-lox", Profession = "hunter", Action = "hunt", Subject = "lox",
                        HudText = "Hunt wild animals · lox · kill with the first hit", English = "Hunt wild lox with the first hit from stealth.",
                        ProgressUnit = "animals", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "first-hit", "stealth" }, Reset = new string[0]
                    }
                },
                {
                    "hunter-job-2-hare", new CraftTaskSpec
                    {
                        Id = "hunter-job-2-hare", Profession = "hunter", Action = "hunt", Subject = "",
                        HudText = "Hunt wild animals · kill with the first hit", English = "Kill wild hunting animals with the first hit from stealth.",
                        ProgressUnit = "animals", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "first-hit", "stealth" }, Reset = new string[0]
                    }
                },
                {
                    "hunter-job-2-asksvin", new CraftTaskSpec
                    {
                        Id = "hunter-job-2-asksvin", Profession = "hunter", Action = "hunt", Subject = "",
                        HudText = "Hunt wild animals · kill with the first hit", English = "Kill wild hunting animals with the first hit from stealth.",
                        ProgressUnit = "animals", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "first-hit", "stealth" }, Reset = new string[0]
                    }
                },
                {
                    "hunter-job-4-lox", new CraftTaskSpec
                    {
                        Id = "hunter-job-4-lox", Profession = "hunter", Action = "hunt", Subject = "lox",
                        HudText = "Hunt wild animals · lox", English = "Hunt wild lox. Progress resets on death.",
                        ProgressUnit = "animals", Count = 15, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "death" }
                    }
                },
                {
                    "hunter-job-4-hare", new CraftTaskSpec
                    {
                        Id = "hunter-job-4-hare", Profession = "hunter", Action = "hunt", Subject = "",
                        HudText = "Hunt wild animals", English = "Kill wild hunting animals. Progress resets on death.",
                        ProgressUnit = "animals", Count = 15, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "death" }
                    }
                },
                {
                    "hunter-job-4-asksvin", new CraftTaskSpec
                    {
                        Id = "hunter-job-4-asksvin", Profession = "hunter", Action = "hunt", Subject = "",
                        HudText = "Hunt wild animals", English = "Kill wild hunting animals. Progress resets on death.",
                        ProgressUnit = "animals", Count = 15, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "death" }
                    }
                },
                {
                    "hunter-special-2-lox", new CraftTaskSpec
                    {
                        Id = "hunter-special-2-lox", Profession = "hunter", Action = "hunt", Subject = "lox",
                        HudText = "Hunt wild animals · lox · kill with the first hit", English = "Hunt wild lox with the first hit with a ranged weapon. Taking damage resets progress.",
                        ProgressUnit = "animals", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "first-hit", "projectile" }, Reset = new[] { "damage" }
                    }
                },
                {
                    "hunter-special-2-hare", new CraftTaskSpec
                    {
                        Id = "hunter-special-2-hare", Profession = "hunter", Action = "hunt", Subject = "",
                        HudText = "Hunt wild animals · kill with the first hit", English = "Kill wild hunting animals with the first hit with a ranged weapon. Taking damage resets progress.",
                        ProgressUnit = "animals", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "first-hit", "projectile" }, Reset = new[] { "damage" }
                    }
                },
                {
                    "hunter-special-2-asksvin", new CraftTaskSpec
                    {
                        Id = "hunter-special-2-asksvin", Profession = "hunter", Action = "hunt", Subject = "",
                        HudText = "Hunt wild animals · kill with the first hit", English = "Kill wild hunting animals with the first hit with a ranged weapon. Taking damage resets progress.",
                        ProgressUnit = "animals", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "first-hit", "projectile" }, Reset = new[] { "damage" }
                    }
                },
                {
                    "armorer-job-1", new CraftTaskSpec
                    {
                        Id = "armorer-job-1", Profession = "armorer", Action = "craft-armor", Subject = "",
                        HudText = "Craft Tanner equipment · station 1", English = "Craft Tanner equipment using recipes requiring station level 1.",
                        ProgressUnit = "items", Count = 4, Station = 1, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "armorer-job-2", new CraftTaskSpec
                    {
                        Id = "armorer-job-2", Profession = "armorer", Action = "upgrade-armor", Subject = "",
                        HudText = "Upgrade Tanner equipment · station 1", English = "Upgrade Tanner equipment using recipes requiring station level 1.",
                        ProgressUnit = "upgrades", Count = 4, Station = 1, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "armorer-job-4", new CraftTaskSpec
                    {
                        Id = "armorer-job-4", Profession = "armorer", Action = "thread", Subject = "",
                        HudText = "Produce thread", English = "Produce basic thread.",
                        ProgressUnit = "items", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "armorer-special-1", new CraftTaskSpec
                    {
                        Id = "armorer-special-1", Profession = "armorer", Action = "own-armor-day", Subject = "",
                        HudText = "Survive in your crafted armor", English = "Craft an armor piece and wear it for a full game day, taking damage and surviving. Progress resets on death.",
                        ProgressUnit = "days survived", Count = 1, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "death" }
                    }
                },
                {
                    "armorer-job-1-level-2", new CraftTaskSpec
                    {
                        Id = "armorer-job-1-level-2", Profession = "armorer", Action = "craft-armor", Subject = "",
                        HudText = "Craft Tanner equipment · station 2", English = "Craft Tanner equipment using recipes requiring station level 2.",
                        ProgressUnit = "items", Count = 4, Station = 2, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "armorer-job-1-level-3", new CraftTaskSpec
                    {
                        Id = "armorer-job-1-level-3", Profession = "armorer", Action = "craft-armor", Subject = "",
                        HudText = "Craft Tanner equipment · station 3", English = "Craft Tanner equipment using recipes requiring station level 3.",
                        ProgressUnit = "items", Count = 4, Station = 3, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "armorer-job-1-level-4", new CraftTaskSpec
                    {
                        Id = "armorer-job-1-level-4", Profession = "armorer", Action = "craft-armor", Subject = "",
                        HudText = "Craft Tanner equipment · station 4", English = "Craft Tanner equipment using recipes requiring station level 4.",
                        ProgressUnit = "items", Count = 4, Station = 4, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "armorer-job-1-level-5", new CraftTaskSpec
                    {
                        Id = "armorer-job-1-level-5", Profession = "armorer", Action = "craft-armor", Subject = "",
                        HudText = "Craft Tanner equipment · station 5", English = "Craft Tanner equipment using recipes requiring station level 5.",
                        ProgressUnit = "items", Count = 4, Station = 5, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "armorer-job-2-level-2", new CraftTaskSpec
                    {
                        Id = "armorer-job-2-level-2", Profession = "armorer", Action = "upgrade-armor", Subject = "",
                        HudText = "Upgrade Tanner equipment · station 2", English = "Upgrade Tanner equipment using recipes requiring station level 2.",
                        ProgressUnit = "upgrades", Count = 4, Station = 2, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "armorer-job-2-level-3", new CraftTaskSpec
                    {
                        Id = "armorer-job-2-level-3", Profession = "armorer", Action = "upgrade-armor", Subject = "",
                        HudText = "Upgrade Tanner equipment · station 3", English = "Upgrade Tanner equipment using recipes requiring station level 3.",
                        ProgressUnit = "upgrades", Count = 4, Station = 3, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "armorer-job-2-level-4", new CraftTaskSpec
                    {
                        Id = "armorer-job-2-level-4", Profession = "armorer", Action = "upgrade-armor", Subject = "",
                        HudText = "Upgrade Tanner equipment · station 4", English = "Upgrade Tanner equipment using recipes requiring station level 4.",
                        ProgressUnit = "upgrades", Count = 4, Station = 4, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "armorer-job-2-level-5", new CraftTaskSpec
                    {
                        Id = "armorer-job-2-level-5", Profession = "armorer", Action = "upgrade-armor", Subject = "",
                        HudText = "Upgrade Tanner equipment · station 5", English = "Upgrade Tanner equipment using recipes requiring station level 5.",
                        ProgressUnit = "upgrades", Count = 4, Station = 5, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "herder-job-1", new CraftTaskSpec
                    {
                        Id = "herder-job-1", Profession = "herder", Action = "tame", Subject = "boar",
                        HudText = "Tame wild animals · boar", English = "Tame wild boars for the first time.",
                        ProgressUnit = "animals", Count = 2, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "herder-job-2", new CraftTaskSpec
                    {
                        Id = "herder-job-2", Profession = "herder", Action = "adult", Subject = "boar",
                        HudText = "Raise young animals · boar", English = "Raise young boars to adulthood.",
                        ProgressUnit = "animals", Count = 3, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "herder-job-3", new CraftTaskSpec
                    {
                        Id = "herder-job-3", Profession = "herder", Action = "feed", Subject = "boar",
                        HudText = "Feed tamed animals · boar", English = "Feed hungry tamed boars. Each distinct object counts once.",
                        ProgressUnit = "animals", Count = 5, Station = 0, Kinds = 1, Unique = true, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "herder-job-4", new CraftTaskSpec
                    {
                        Id = "herder-job-4", Profession = "herder", Action = "adult", Subject = "boar",
                        HudText = "Raise young animals · boar", English = "Raise young boars to adulthood. An animal dying resets progress.",
                        ProgressUnit = "animals", Count = 3, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "ward-death" }
                    }
                },
                {
                    "herder-special-1", new CraftTaskSpec
                    {
                        Id = "herder-special-1", Profession = "herder", Action = "lead-pair", Subject = "boar",
                        HudText = "Lead a pair of animals · boar · m", English = "Lead two of your tamed boars away from the task starting point. An animal dying resets progress.",
                        ProgressUnit = "m from the starting point", Count = 300, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "ward-death" }
                    }
                },
                {
                    "herder-job-1-v2", new CraftTaskSpec
                    {
                        Id = "herder-job-1-v2", Profession = "herder", Action = "tame", Subject = "wolf",
                        HudText = "Tame wild animals · wolf", English = "Tame wild wolves for the first time.",
                        ProgressUnit = "animals", Count = 2, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "herder-job-1-v3", new CraftTaskSpec
                    {
                        Id = "herder-job-1-v3", Profession = "herder", Action = "tame", Subject = "lox",
                        HudText = "Tame wild animals · lox", English = "Tame wild lox for the first time.",
                        ProgressUnit = "animals", Count = 2, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "herder-job-2-v2", new CraftTaskSpec
                    {
                        Id = "herder-job-2-v2", Profession = "herder", Action = "adult", Subject = "wolf",
                        HudText = "Raise young animals · wolf", English = "Raise young wolves to adulthood.",
                        ProgressUnit = "animals", Count = 3, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "herder-job-2-v3", new CraftTaskSpec
                    {
                        Id = "herder-job-2-v3", Profession = "herder", Action = "adult", Subject = "lox",
                        HudText = "Raise young animals · lox", English = "Raise young lox to adulthood.",
                        ProgressUnit = "animals", Count = 3, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "herder-job-3-v2", new CraftTaskSpec
                    {
                        Id = "herder-job-3-v2", Profession = "herder", Action = "feed", Subject = "wolf",
                        HudText = "Feed tamed animals · wolf", English = "Feed hungry tamed wolves. Each distinct object counts once.",
                        ProgressUnit = "animals", Count = 5, Station = 0, Kinds = 1, Unique = true, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "herder-job-3-v3", new CraftTaskSpec
                    {
                        Id = "herder-job-3-v3", Profession = "herder", Action = "feed", Subject = "lox",
                        HudText = "Feed tamed animals · lox", English = "Feed hungry tamed lox. Each distinct object counts once.",
                        ProgressUnit = "animals", Count = 5, Station = 0, Kinds = 1, Unique = true, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "herder-job-4-v2", new CraftTaskSpec
                    {
                        Id = "herder-job-4-v2", Profession = "herder", Action = "adult", Subject = "wolf",
                        HudText = "Raise young animals · wolf", English = "Raise young wolves to adulthood. An animal dying resets progress.",
                        ProgressUnit = "animals", Count = 3, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "ward-death" }
                    }
                },
                {
                    "herder-job-4-v3", new CraftTaskSpec
                    {
                        Id = "herder-job-4-v3", Profession = "herder", Action = "adult", Subject = "lox",
                        HudText = "Raise young animals · lox", English = "Raise young lox to adulthood. An animal dying resets progress.",
                        ProgressUnit = "animals", Count = 3, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "ward-death" }
                    }
                },
                {
                    "herder-special-1-v2", new CraftTaskSpec
                    {
                        Id = "herder-special-1-v2", Profession = "herder", Action = "lead-pair", Subject = "wolf",
                        HudText = "Lead a pair of animals · wolf · m", English = "Lead two of your tamed wolves away from the task starting point. An animal dying resets progress.",
                        ProgressUnit = "m from the starting point", Count = 300, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "ward-death" }
                    }
                },
                {
                    "herder-special-1-v3", new CraftTaskSpec
                    {
                        Id = "herder-special-1-v3", Profession = "herder", Action = "lead-pair", Subject = "lox",
                        HudText = "Lead a pair of animals · lox · m", English = "Lead two of your tamed lox away from the task starting point. An animal dying resets progress.",
                        ProgressUnit = "m from the starting point", Count = 300, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "ward-death" }
                    }
                },
                {
                    "farmer-job-2", new CraftTaskSpec
                    {
                        Id = "farmer-job-2", Profession = "farmer", Action = "seed-crop", Subject = "carrot",
                        HudText = "Grow seed plants · carrot", English = "Complete seed-plant cycles for carrots.",
                        ProgressUnit = "plants", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "farmer-job-3", new CraftTaskSpec
                    {
                        Id = "farmer-job-3", Profession = "farmer", Action = "crop", Subject = "carrot",
                        HudText = "Harvest crops · carrot", English = "Harvest carrots. Crops dying resets progress.",
                        ProgressUnit = "plants", Count = 30, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "crop-death" }
                    }
                },
                {
                    "farmer-special-2", new CraftTaskSpec
                    {
                        Id = "farmer-special-2", Profession = "farmer", Action = "crop", Subject = "carrot",
                        HudText = "Harvest crops · carrot · at night", English = "Harvest carrots at night. Dawn resets progress.",
                        ProgressUnit = "plants", Count = 40, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "night" }, Reset = new[] { "dawn" }
                    }
                },
                {
                    "farmer-job-1-resource-1", new CraftTaskSpec
                    {
                        Id = "farmer-job-1-resource-1", Profession = "farmer", Action = "crop", Subject = "carrot",
                        HudText = "Harvest crops · carrot", English = "Harvest carrots.",
                        ProgressUnit = "plants", Count = 30, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "farmer-job-1-resource-2", new CraftTaskSpec
                    {
                        Id = "farmer-job-1-resource-2", Profession = "farmer", Action = "crop", Subject = "turnip",
                        HudText = "Harvest crops · turnip", English = "Harvest turnips.",
                        ProgressUnit = "plants", Count = 30, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "farmer-job-1-resource-3", new CraftTaskSpec
                    {
                        Id = "farmer-job-1-resource-3", Profession = "farmer", Action = "crop", Subject = "onion",
                        HudText = "Harvest crops · onion", English = "Harvest onions.",
                        ProgressUnit = "plants", Count = 30, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "farmer-job-1-resource-4", new CraftTaskSpec
                    {
                        Id = "farmer-job-1-resource-4", Profession = "farmer", Action = "crop", Subject = "barley",
                        HudText = "Harvest crops · barley", English = "Harvest barley.",
                        ProgressUnit = "plants", Count = 30, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "farmer-job-1-resource-5", new CraftTaskSpec
                    {
                        Id = "farmer-job-1-resource-5", Profession = "farmer", Action = "crop", Subject = "flax",
                        HudText = "Harvest crops · flax", English = "Harvest flax.",
                        ProgressUnit = "plants", Count = 30, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "farmer-job-2-v2", new CraftTaskSpec
                    {
                        Id = "farmer-job-2-v2", Profession = "farmer", Action = "seed-crop", Subject = "turnip",
                        HudText = "Grow seed plants · turnip", English = "Complete seed-plant cycles for turnips.",
                        ProgressUnit = "plants", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "farmer-job-2-v3", new CraftTaskSpec
                    {
                        Id = "farmer-job-2-v3", Profession = "farmer", Action = "seed-crop", Subject = "onion",
                        HudText = "Grow seed plants · onion", English = "Complete seed-plant cycles for onions.",
                        ProgressUnit = "plants", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "farmer-job-3-v2", new CraftTaskSpec
                    {
                        Id = "farmer-job-3-v2", Profession = "farmer", Action = "crop", Subject = "turnip",
                        HudText = "Harvest crops · turnip", English = "Harvest turnips. Crops dying resets progress.",
                        ProgressUnit = "plants", Count = 30, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "crop-death" }
                    }
                },
                {
                    "farmer-job-3-v3", new CraftTaskSpec
                    {
                        Id = "farmer-job-3-v3", Profession = "farmer", Action = "crop", Subject = "onion",
                        HudText = "Harvest crops · onion", English = "Harvest onions. Crops dying resets progress.",
                        ProgressUnit = "plants", Count = 30, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "crop-death" }
                    }
                },
                {
                    "farmer-special-2-v2", new CraftTaskSpec
                    {
                        Id = "farmer-special-2-v2", Profession = "farmer", Action = "crop", Subject = "turnip",
                        HudText = "Harvest crops · turnip · at night", English = "Harvest turnips at night. Dawn resets progress.",
                        ProgressUnit = "plants", Count = 40, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "night" }, Reset = new[] { "dawn" }
                    }
                },
                {
                    "farmer-special-2-v3", new CraftTaskSpec
                    {
                        Id = "farmer-special-2-v3", Profession = "farmer", Action = "crop", Subject = "onion",
                        HudText = "Harvest crops · onion · at night", English = "Harvest onions at night. Dawn resets progress.",
                        ProgressUnit = "plants", Count = 40, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "night" }, Reset = new[] { "dawn" }
                    }
                },
                {
                    "cook-job-1", new CraftTaskSpec
                    {
                        Id = "cook-job-1", Profession = "cook", Action = "cook", Subject = "",
                        HudText = "Cook dishes · station 1", English = "Cook dishes using recipes requiring station level 1.",
                        ProgressUnit = "dishes", Count = 15, Station = 1, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "cook-job-2", new CraftTaskSpec
                    {
                        Id = "cook-job-2", Profession = "cook", Action = "cook", Subject = "",
                        HudText = "Cook dishes · cook on a fire", English = "Cook dishes on a fire. Burning food resets progress.",
                        ProgressUnit = "dishes", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "fire" }, Reset = new[] { "burn-food" }
                    }
                },
                {
                    "cook-job-3", new CraftTaskSpec
                    {
                        Id = "cook-job-3", Profession = "cook", Action = "cook", Subject = "",
                        HudText = "Cook dishes · station 1", English = "Cook dishes of at least 2 different types using recipes requiring station level 1.",
                        ProgressUnit = "dishes", Count = 15, Station = 1, Kinds = 2, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "cook-special-1", new CraftTaskSpec
                    {
                        Id = "cook-special-1", Profession = "cook", Action = "remote-own-fire", Subject = "",
                        HudText = "Cook at a distant campfire", English = "Cook on your own fire at least 500 m from where the task was issued.",
                        ProgressUnit = "dishes", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "cook-job-1-level-2", new CraftTaskSpec
                    {
                        Id = "cook-job-1-level-2", Profession = "cook", Action = "cook", Subject = "",
                        HudText = "Cook dishes · station 2", English = "Cook dishes using recipes requiring station level 2.",
                        ProgressUnit = "dishes", Count = 15, Station = 2, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "cook-job-1-level-3", new CraftTaskSpec
                    {
                        Id = "cook-job-1-level-3", Profession = "cook", Action = "cook", Subject = "",
                        HudText = "Cook dishes · station 3", English = "Cook dishes using recipes requiring station level 3.",
                        ProgressUnit = "dishes", Count = 15, Station = 3, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "cook-job-1-level-4", new CraftTaskSpec
                    {
                        Id = "cook-job-1-level-4", Profession = "cook", Action = "cook", Subject = "",
                        HudText = "Cook dishes · station 4", English = "Cook dishes using recipes requiring station level 4.",
                        ProgressUnit = "dishes", Count = 15, Station = 4, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "cook-job-1-level-5", new CraftTaskSpec
                    {
                        Id = "cook-job-1-level-5", Profession = "cook", Action = "cook", Subject = "",
                        HudText = "Cook dishes · station 5", English = "Cook dishes using recipes requiring station level 5.",
                        ProgressUnit = "dishes", Count = 15, Station = 5, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "cook-job-3-level-2", new CraftTaskSpec
                    {
                        Id = "cook-job-3-level-2", Profession = "cook", Action = "cook", Subject = "",
                        HudText = "Cook dishes · station 2", English = "Cook dishes of at least 2 different types using recipes requiring station level 2.",
                        ProgressUnit = "dishes", Count = 15, Station = 2, Kinds = 2, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "cook-job-3-level-3", new CraftTaskSpec
                    {
                        Id = "cook-job-3-level-3", Profession = "cook", Action = "cook", Subject = "",
                        HudText = "Cook dishes · station 3", English = "Cook dishes of at least 2 different types using recipes requiring station level 3.",
                        ProgressUnit = "dishes", Count = 15, Station = 3, Kinds = 2, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "cook-job-3-level-4", new CraftTaskSpec
                    {
                        Id = "cook-job-3-level-4", Profession = "cook", Action = "cook", Subject = "",
                        HudText = "Cook dishes · station 4", English = "Cook dishes of at least 2 different types using recipes requiring station level 4.",
                        ProgressUnit = "dishes", Count = 15, Station = 4, Kinds = 2, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "cook-job-3-level-5", new CraftTaskSpec
                    {
                        Id = "cook-job-3-level-5", Profession = "cook", Action = "cook", Subject = "",
                        HudText = "Cook dishes · station 5", English = "Cook dishes of at least 2 different types using recipes requiring station level 5.",
                        ProgressUnit = "dishes", Count = 15, Station = 5, Kinds = 2, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "fisher-job-1", new CraftTaskSpec
                    {
                        Id = "fisher-job-1", Profession = "fisher", Action = "fish", Subject = "perch",
                        HudText = "Catch fish · perch", English = "Catch perch.",
                        ProgressUnit = "fish", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "fisher-job-2", new CraftTaskSpec
                    {
                        Id = "fisher-job-2", Profession = "fisher", Action = "fish", Subject = "perch",
                        HudText = "Catch fish · perch", English = "Catch perch. Progress resets on death.",
                        ProgressUnit = "fish", Count = 12, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "death" }
                    }
                },
                {
                    "fisher-job-3", new CraftTaskSpec
                    {
                        Id = "fisher-job-3", Profession = "fisher", Action = "fish", Subject = "perch",
                        HudText = "Catch fish · perch · from the shore", English = "Catch perch from the shore.",
                        ProgressUnit = "fish", Count = 8, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "shore" }, Reset = new string[0]
                    }
                },
                {
                    "fisher-job-4", new CraftTaskSpec
                    {
                        Id = "fisher-job-4", Profession = "fisher", Action = "fish", Subject = "perch",
                        HudText = "Catch fish · perch", English = "Catch perch. Losing a fish resets progress.",
                        ProgressUnit = "fish", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "fish-lost" }
                    }
                },
                {
                    "fisher-special-1", new CraftTaskSpec
                    {
                        Id = "fisher-special-1", Profession = "fisher", Action = "fish", Subject = "perch",
                        HudText = "Catch fish · perch · from a ship", English = "Catch perch from a ship.",
                        ProgressUnit = "fish", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "on-ship" }, Reset = new string[0]
                    }
                },
                {
                    "fisher-special-2", new CraftTaskSpec
                    {
                        Id = "fisher-special-2", Profession = "fisher", Action = "fish", Subject = "perch",
                        HudText = "Catch fish · perch · during rain", English = "Catch perch during rain.",
                        ProgressUnit = "fish", Count = 8, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "rain" }, Reset = new string[0]
                    }
                },
                {
                    "fisher-job-1-v2", new CraftTaskSpec
                    {
                        Id = "fisher-job-1-v2", Profession = "fisher", Action = "fish", Subject = "pike",
                        HudText = "Catch fish · pike", English = "Catch pike.",
                        ProgressUnit = "fish", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "fisher-job-1-v3", new CraftTaskSpec
                    {
                        Id = "fisher-job-1-v3", Profession = "fisher", Action = "fish", Subject = "trollfish",
                        HudText = "Catch fish · trollfish", English = "Catch trollfish.",
                        ProgressUnit = "fish", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "fisher-job-2-v2", new CraftTaskSpec
                    {
                        Id = "fisher-job-2-v2", Profession = "fisher", Action = "fish", Subject = "pike",
                        HudText = "Catch fish · pike", English = "Catch pike. Progress resets on death.",
                        ProgressUnit = "fish", Count = 12, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "death" }
                    }
                },
                {
                    "fisher-job-2-v3", new CraftTaskSpec
                    {
                        Id = "fisher-job-2-v3", Profession = "fisher", Action = "fish", Subject = "trollfish",
                        HudText = "Catch fish · trollfish", English = "Catch trollfish. Progress resets on death.",
                        ProgressUnit = "fish", Count = 12, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "death" }
                    }
                },
                {
                    "fisher-job-3-v2", new CraftTaskSpec
                    {
                        Id = "fisher-job-3-v2", Profession = "fisher", Action = "fish", Subject = "pike",
                        HudText = "Catch fish · pike · from the shore", English = "Catch pike from the shore.",
                        ProgressUnit = "fish", Count = 8, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "shore" }, Reset = new string[0]
                    }
                },
                {
                    "fisher-job-3-v3", new CraftTaskSpec
                    {
                        Id = "fisher-job-3-v3", Profession = "fisher", Action = "fish", Subject = "trollfish",
                        HudText = "Catch fish · trollfish · from the shore", English = "Catch trollfish from the shore.",
                        ProgressUnit = "fish", Count = 8, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "shore" }, Reset = new string[0]
                    }
                },
                {
                    "fisher-job-4-v2", new CraftTaskSpec
                    {
                        Id = "fisher-job-4-v2", Profession = "fisher", Action = "fish", Subject = "pike",
                        HudText = "Catch fish · pike", English = "Catch pike. Losing a fish resets progress.",
                        ProgressUnit = "fish", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "fish-lost" }
                    }
                },
                {
                    "fisher-job-4-v3", new CraftTaskSpec
                    {
                        Id = "fisher-job-4-v3", Profession = "fisher", Action = "fish", Subject = "trollfish",
                        HudText = "Catch fish · trollfish", English = "Catch trollfish. Losing a fish resets progress.",
                        ProgressUnit = "fish", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "fish-lost" }
                    }
                },
                {
                    "fisher-special-1-v2", new CraftTaskSpec
                    {
                        Id = "fisher-special-1-v2", Profession = "fisher", Action = "fish", Subject = "pike",
                        HudText = "Catch fish · pike · from a ship", English = "Catch pike from a ship.",
                        ProgressUnit = "fish", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "on-ship" }, Reset = new string[0]
                    }
                },
                {
                    "fisher-special-1-v3", new CraftTaskSpec
                    {
                        Id = "fisher-special-1-v3", Profession = "fisher", Action = "fish", Subject = "trollfish",
                        HudText = "Catch fish · trollfish · from a ship", English = "Catch trollfish from a ship.",
                        ProgressUnit = "fish", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "on-ship" }, Reset = new string[0]
                    }
                },
                {
                    "fisher-special-2-v2", new CraftTaskSpec
                    {
                        Id = "fisher-special-2-v2", Profession = "fisher", Action = "fish", Subject = "pike",
                        HudText = "Catch fish · pike · during rain", English = "Catch pike during rain.",
                        ProgressUnit = "fish", Count = 8, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "rain" }, Reset = new string[0]
                    }
                },
                {
                    "fisher-special-2-v3", new CraftTaskSpec
                    {
                        Id = "fisher-special-2-v3", Profession = "fisher", Action = "fish", Subject = "trollfish",
                        HudText = "Catch fish · trollfish · during rain", English = "Catch trollfish during rain.",
                        ProgressUnit = "fish", Count = 8, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "rain" }, Reset = new string[0]
                    }
                },
                {
                    "forager-job-2", new CraftTaskSpec
                    {
                        Id = "forager-job-2", Profession = "forager", Action = "forage", Subject = "raspberry",
                        HudText = "Gather wild resources · raspberries", English = "Gather wild raspberries.",
                        ProgressUnit = "objects", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "forager-job-3", new CraftTaskSpec
                    {
                        Id = "forager-job-3", Profession = "forager", Action = "forage", Subject = "mushroom",
                        HudText = "Gather wild resources · mushrooms", English = "Gather wild mushrooms.",
                        ProgressUnit = "objects", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "forager-job-4", new CraftTaskSpec
                    {
                        Id = "forager-job-4", Profession = "forager", Action = "forage", Subject = "",
                        HudText = "Gather wild resources", English = "Harvest natural pickable resources of at least 2 different types.",
                        ProgressUnit = "objects", Count = 10, Station = 0, Kinds = 2, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "forager-special-1", new CraftTaskSpec
                    {
                        Id = "forager-special-1", Profession = "forager", Action = "forage", Subject = "",
                        HudText = "Gather wild resources · at night", English = "Harvest natural pickable resources at night with a torch in hand.",
                        ProgressUnit = "objects", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "night", "torch" }, Reset = new string[0]
                    }
                },
                {
                    "forager-job-1-resource-2", new CraftTaskSpec
                    {
                        Id = "forager-job-1-resource-2", Profession = "forager", Action = "forage", Subject = "thistle",
                        HudText = "Gather wild resources · thistle", English = "Gather wild thistle.",
                        ProgressUnit = "objects", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "forager-custom-1790864781509", new CraftTaskSpec
                    {
                        Id = "forager-custom-1790864781509", Profession = "forager", Action = "destroy-bush", Subject = "raspberry",
                        HudText = "Destroy berry bushes · raspberries", English = "Destroy wild raspberry bushes. Once per profession stage.",
                        ProgressUnit = "bushes", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = true,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "forager-custom-1790864781509-v2", new CraftTaskSpec
                    {
                        Id = "forager-custom-1790864781509-v2", Profession = "forager", Action = "destroy-bush", Subject = "blueberry",
                        HudText = "Destroy berry bushes · blueberries", English = "Destroy wild blueberry bushes. Once per profession stage.",
                        ProgressUnit = "bushes", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = true,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "forager-custom-1790864781509-v3", new CraftTaskSpec
                    {
                        Id = "forager-custom-1790864781509-v3", Profession = "forager", Action = "destroy-bush", Subject = "cloudberry",
                        HudText = "Destroy berry bushes · cloudberries", English = "Destroy wild cloudberry bushes. Once per profession stage.",
                        ProgressUnit = "bushes", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = true,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "forager-job-2-v2", new CraftTaskSpec
                    {
                        Id = "forager-job-2-v2", Profession = "forager", Action = "forage", Subject = "blueberry",
                        HudText = "Gather wild resources · blueberries", English = "Gather wild blueberries.",
                        ProgressUnit = "objects", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "forager-job-2-v3", new CraftTaskSpec
                    {
                        Id = "forager-job-2-v3", Profession = "forager", Action = "forage", Subject = "cloudberry",
                        HudText = "Gather wild resources · cloudberries", English = "Gather wild cloudberries.",
                        ProgressUnit = "objects", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "forager-job-3-v2", new CraftTaskSpec
                    {
                        Id = "forager-job-3-v2", Profession = "forager", Action = "forage", Subject = "yellow-mushroom",
                        HudText = "Gather wild resources · yellow mushrooms", English = "Gather wild yellow mushrooms.",
                        ProgressUnit = "objects", Count = 10, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "forager-food-wind-raspberry", new CraftTaskSpec
                    {
                        Id = "forager-food-wind-raspberry", Profession = "forager", Action = "wind-sacrifice", Subject = "raspberry",
                        HudText = "Throw food down a mountain · raspberries", English = "Throw raspberries down a mountain. Items must travel at least 30 m horizontally and 20 m down.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "forager-food-wind-mushroom", new CraftTaskSpec
                    {
                        Id = "forager-food-wind-mushroom", Profession = "forager", Action = "wind-sacrifice", Subject = "mushroom",
                        HudText = "Throw food down a mountain · mushrooms", English = "Throw mushrooms down a mountain. Items must travel at least 30 m horizontally and 20 m down.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "forager-food-wind-blueberry", new CraftTaskSpec
                    {
                        Id = "forager-food-wind-blueberry", Profession = "forager", Action = "wind-sacrifice", Subject = "blueberry",
                        HudText = "Throw food down a mountain · blueberries", English = "Throw blueberries down a mountain. Items must travel at least 30 m horizontally and 20 m down.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "forager-food-wind-yellow-mushroom", new CraftTaskSpec
                    {
                        Id = "forager-food-wind-yellow-mushroom", Profession = "forager", Action = "wind-sacrifice", Subject = "yellow-mushroom",
                        HudText = "Throw food down a mountain · yellow mushrooms", English = "Throw yellow mushrooms down a mountain. Items must travel at least 30 m horizontally and 20 m down.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "forager-food-wind-cloudberry", new CraftTaskSpec
                    {
                        Id = "forager-food-wind-cloudberry", Profession = "forager", Action = "wind-sacrifice", Subject = "cloudberry",
                        HudText = "Throw food down a mountain · cloudberries", English = "Throw cloudberries down a mountain. Items must travel at least 30 m horizontally and 20 m down.",
                        ProgressUnit = "items", Count = 100, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "beekeeper-job-1", new CraftTaskSpec
                    {
                        Id = "beekeeper-job-1", Profession = "beekeeper", Action = "honey", Subject = "",
                        HudText = "Harvest honey", English = "Collect honey from your hives.",
                        ProgressUnit = "honey", Count = 15, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "beekeeper-job-2", new CraftTaskSpec
                    {
                        Id = "beekeeper-job-2", Profession = "beekeeper", Action = "full-hive", Subject = "",
                        HudText = "Harvest full hives", English = "Harvest hives that have completely filled with honey.",
                        ProgressUnit = "hives", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "beekeeper-job-3", new CraftTaskSpec
                    {
                        Id = "beekeeper-job-3", Profession = "beekeeper", Action = "working-hive", Subject = "",
                        HudText = "Harvest different hives", English = "Collect honey from your working hives. Each distinct object counts once.",
                        ProgressUnit = "hives", Count = 3, Station = 0, Kinds = 1, Unique = true, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "beekeeper-special-1", new CraftTaskSpec
                    {
                        Id = "beekeeper-special-1", Profession = "beekeeper", Action = "honey", Subject = "",
                        HudText = "Harvest honey · during rain", English = "Collect honey from your hives during rain.",
                        ProgressUnit = "honey", Count = 20, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "rain" }, Reset = new string[0]
                    }
                },
                {
                    "brewer-job-1", new CraftTaskSpec
                    {
                        Id = "brewer-job-1", Profession = "brewer", Action = "brew", Subject = "",
                        HudText = "Finish mead batches · station 1", English = "Finish batches of mead using recipes requiring station level 1.",
                        ProgressUnit = "batches", Count = 3, Station = 1, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "brewer-job-3", new CraftTaskSpec
                    {
                        Id = "brewer-job-3", Profession = "brewer", Action = "brew", Subject = "",
                        HudText = "Finish mead batches · station 1", English = "Finish batches of mead of at least 2 different types using recipes requiring station level 1.",
                        ProgressUnit = "batches", Count = 4, Station = 1, Kinds = 2, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "brewer-job-4", new CraftTaskSpec
                    {
                        Id = "brewer-job-4", Profession = "brewer", Action = "oil", Subject = "",
                        HudText = "Craft weapon oil · station 1", English = "Craft batches of weapon oil using recipes requiring station level 1.",
                        ProgressUnit = "batches", Count = 3, Station = 1, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "brewer-special-2", new CraftTaskSpec
                    {
                        Id = "brewer-special-2", Profession = "brewer", Action = "carry-brews", Subject = "",
                        HudText = "Carry your drinks on foot · m", English = "Carry three personally finished batches of drinks on foot.",
                        ProgressUnit = "m", Count = 1000, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "brewer-job-1-level-2", new CraftTaskSpec
                    {
                        Id = "brewer-job-1-level-2", Profession = "brewer", Action = "brew", Subject = "",
                        HudText = "Finish mead batches · station 2", English = "Finish batches of mead using recipes requiring station level 2.",
                        ProgressUnit = "batches", Count = 3, Station = 2, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "brewer-job-1-level-3", new CraftTaskSpec
                    {
                        Id = "brewer-job-1-level-3", Profession = "brewer", Action = "brew", Subject = "",
                        HudText = "Finish mead batches · station 3", English = "Finish batches of mead using recipes requiring station level 3.",
                        ProgressUnit = "batches", Count = 3, Station = 3, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "brewer-job-1-level-4", new CraftTaskSpec
                    {
                        Id = "brewer-job-1-level-4", Profession = "brewer", Action = "brew", Subject = "",
                        HudText = "Finish mead batches · station 4", English = "Finish batches of mead using recipes requiring station level 4.",
                        ProgressUnit = "batches", Count = 3, Station = 4, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "brewer-job-1-level-5", new CraftTaskSpec
                    {
                        Id = "brewer-job-1-level-5", Profession = "brewer", Action = "brew", Subject = "",
                        HudText = "Finish mead batches · station 5", English = "Finish batches of mead using recipes requiring station level 5.",
                        ProgressUnit = "batches", Count = 3, Station = 5, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "brewer-job-3-level-2", new CraftTaskSpec
                    {
                        Id = "brewer-job-3-level-2", Profession = "brewer", Action = "brew", Subject = "",
                        HudText = "Finish mead batches · station 2", English = "Finish batches of mead of at least 2 different types using recipes requiring station level 2.",
                        ProgressUnit = "batches", Count = 4, Station = 2, Kinds = 2, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "brewer-job-3-level-3", new CraftTaskSpec
                    {
                        Id = "brewer-job-3-level-3", Profession = "brewer", Action = "brew", Subject = "",
                        HudText = "Finish mead batches · station 3", English = "Finish batches of mead of at least 2 different types using recipes requiring station level 3.",
                        ProgressUnit = "batches", Count = 4, Station = 3, Kinds = 2, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "brewer-job-3-level-4", new CraftTaskSpec
                    {
                        Id = "brewer-job-3-level-4", Profession = "brewer", Action = "brew", Subject = "",
                        HudText = "Finish mead batches · station 4", English = "Finish batches of mead of at least 2 different types using recipes requiring station level 4.",
                        ProgressUnit = "batches", Count = 4, Station = 4, Kinds = 2, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "brewer-job-3-level-5", new CraftTaskSpec
                    {
                        Id = "brewer-job-3-level-5", Profession = "brewer", Action = "brew", Subject = "",
                        HudText = "Finish mead batches · station 5", English = "Finish batches of mead of at least 2 different types using recipes requiring station level 5.",
                        ProgressUnit = "batches", Count = 4, Station = 5, Kinds = 2, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "brewer-job-4-level-2", new CraftTaskSpec
                    {
                        Id = "brewer-job-4-level-2", Profession = "brewer", Action = "oil", Subject = "",
                        HudText = "Craft weapon oil · station 2", English = "Craft batches of weapon oil using recipes requiring station level 2.",
                        ProgressUnit = "batches", Count = 3, Station = 2, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "brewer-job-4-level-3", new CraftTaskSpec
                    {
                        Id = "brewer-job-4-level-3", Profession = "brewer", Action = "oil", Subject = "",
                        HudText = "Craft weapon oil · station 3", English = "Craft batches of weapon oil using recipes requiring station level 3.",
                        ProgressUnit = "batches", Count = 3, Station = 3, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "brewer-job-4-level-4", new CraftTaskSpec
                    {
                        Id = "brewer-job-4-level-4", Profession = "brewer", Action = "oil", Subject = "",
                        HudText = "Craft weapon oil · station 4", English = "Craft batches of weapon oil using recipes requiring station level 4.",
                        ProgressUnit = "batches", Count = 3, Station = 4, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "brewer-job-4-level-5", new CraftTaskSpec
                    {
                        Id = "brewer-job-4-level-5", Profession = "brewer", Action = "oil", Subject = "",
                        HudText = "Craft weapon oil · station 5", English = "Craft batches of weapon oil using recipes requiring station level 5.",
                        ProgressUnit = "batches", Count = 3, Station = 5, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "pathfinder-job-1", new CraftTaskSpec
                    {
                        Id = "pathfinder-job-1", Profession = "pathfinder", Action = "walk", Subject = "",
                        HudText = "Travel on foot · m", English = "Travel on foot.",
                        ProgressUnit = "m", Count = 1000, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "pathfinder-job-3", new CraftTaskSpec
                    {
                        Id = "pathfinder-job-3", Profession = "pathfinder", Action = "walk", Subject = "",
                        HudText = "Travel on foot · near the coast · m", English = "Travel on foot near the coast.",
                        ProgressUnit = "m", Count = 1000, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "coast" }, Reset = new string[0]
                    }
                },
                {
                    "pathfinder-job-4", new CraftTaskSpec
                    {
                        Id = "pathfinder-job-4", Profession = "pathfinder", Action = "walk", Subject = "",
                        HudText = "Travel on foot · m", English = "Travel on foot. Progress resets on death.",
                        ProgressUnit = "m", Count = 1000, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "death" }
                    }
                },
                {
                    "pathfinder-special-1", new CraftTaskSpec
                    {
                        Id = "pathfinder-special-1", Profession = "pathfinder", Action = "round-trip", Subject = "",
                        HudText = "Walk a return route · m", English = "Travel on foot and return within 30 m of where the task was issued. Teleporting resets progress.",
                        ProgressUnit = "m before returning", Count = 1500, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "teleport" }
                    }
                },
                {
                    "pathfinder-biome-meadows", new CraftTaskSpec
                    {
                        Id = "pathfinder-biome-meadows", Profession = "pathfinder", Action = "walk", Subject = "meadows",
                        HudText = "Travel on foot · Meadows · m", English = "Travel on foot in the Meadows.",
                        ProgressUnit = "m", Count = 1000, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "pathfinder-biome-forest", new CraftTaskSpec
                    {
                        Id = "pathfinder-biome-forest", Profession = "pathfinder", Action = "walk", Subject = "forest",
                        HudText = "Travel on foot · Black Forest · m", English = "Travel on foot in the Black Forest.",
                        ProgressUnit = "m", Count = 1000, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "pathfinder-biome-swamp", new CraftTaskSpec
                    {
                        Id = "pathfinder-biome-swamp", Profession = "pathfinder", Action = "walk", Subject = "swamp",
                        HudText = "Travel on foot · Swamp · m", English = "Travel on foot in the Swamp.",
                        ProgressUnit = "m", Count = 1000, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "pathfinder-biome-mountain", new CraftTaskSpec
                    {
                        Id = "pathfinder-biome-mountain", Profession = "pathfinder", Action = "walk", Subject = "mountain",
                        HudText = "Travel on foot · Mountains · m", English = "Travel on foot in the Mountains.",
                        ProgressUnit = "m", Count = 1000, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "pathfinder-biome-plains", new CraftTaskSpec
                    {
                        Id = "pathfinder-biome-plains", Profession = "pathfinder", Action = "walk", Subject = "plains",
                        HudText = "Travel on foot · Plains · m", English = "Travel on foot in the Plains.",
                        ProgressUnit = "m", Count = 1000, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "pathfinder-biome-mistlands", new CraftTaskSpec
                    {
                        Id = "pathfinder-biome-mistlands", Profession = "pathfinder", Action = "walk", Subject = "mistlands",
                        HudText = "Travel on foot · Mistlands · m", English = "Travel on foot in the Mistlands.",
                        ProgressUnit = "m", Count = 1000, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "pathfinder-biome-ashlands", new CraftTaskSpec
                    {
                        Id = "pathfinder-biome-ashlands", Profession = "pathfinder", Action = "walk", Subject = "ashlands",
                        HudText = "Travel on foot · Ashlands · m", English = "Travel on foot in the Ashlands.",
                        ProgressUnit = "m", Count = 1000, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "delver-job-1", new CraftTaskSpec
                    {
                        Id = "delver-job-1", Profession = "delver", Action = "chest", Subject = "",
                        HudText = "Open chests", English = "Open untouched chests for the first time.",
                        ProgressUnit = "chests", Count = 3, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "delver-job-3", new CraftTaskSpec
                    {
                        Id = "delver-job-3", Profession = "delver", Action = "chest", Subject = "",
                        HudText = "Open chests · in surface ruins", English = "Open untouched chests for the first time in surface ruins.",
                        ProgressUnit = "chests", Count = 3, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "surface" }, Reset = new string[0]
                    }
                },
                {
                    "delver-job-4", new CraftTaskSpec
                    {
                        Id = "delver-job-4", Profession = "delver", Action = "chest", Subject = "",
                        HudText = "Open chests", English = "Open untouched chests for the first time. Progress resets on death.",
                        ProgressUnit = "chests", Count = 4, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new[] { "death" }
                    }
                },
                {
                    "delver-special-2", new CraftTaskSpec
                    {
                        Id = "delver-special-2", Profession = "delver", Action = "chest", Subject = "",
                        HudText = "Open chests · inside a dungeon", English = "Open untouched chests for the first time inside a dungeon without your own light source.",
                        ProgressUnit = "chests", Count = 3, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new[] { "dungeon", "dark" }, Reset = new string[0]
                    }
                },
                {
                    "delver-job-2-resource-1", new CraftTaskSpec
                    {
                        Id = "delver-job-2-resource-1", Profession = "delver", Action = "dungeon-resource", Subject = "surtling-core",
                        HudText = "Gather dungeon resources · surtling cores", English = "Collect surtling cores from natural dungeon objects.",
                        ProgressUnit = "objects", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "delver-job-2-resource-2", new CraftTaskSpec
                    {
                        Id = "delver-job-2-resource-2", Profession = "delver", Action = "dungeon-resource", Subject = "freeze-gland",
                        HudText = "Gather dungeon resources · freeze glands", English = "Collect freeze glands from natural dungeon objects.",
                        ProgressUnit = "objects", Count = 5, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "delver-custom-1790871662649", new CraftTaskSpec
                    {
                        Id = "delver-custom-1790871662649", Profession = "delver", Action = "dungeon-kill", Subject = "burial",
                        HudText = "Kill dungeon enemies · Burial Chambers", English = "Kill enemies in Burial Chambers. Multiple visits count.",
                        ProgressUnit = "enemies", Count = 15, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "delver-clear-troll", new CraftTaskSpec
                    {
                        Id = "delver-clear-troll", Profession = "delver", Action = "dungeon-kill", Subject = "troll",
                        HudText = "Kill dungeon enemies · Troll Caves", English = "Kill enemies in Troll Caves. Multiple visits count.",
                        ProgressUnit = "enemies", Count = 3, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "delver-clear-crypt", new CraftTaskSpec
                    {
                        Id = "delver-clear-crypt", Profession = "delver", Action = "dungeon-kill", Subject = "crypt",
                        HudText = "Kill dungeon enemies · Sunken Crypts", English = "Kill enemies in Sunken Crypts. Multiple visits count.",
                        ProgressUnit = "enemies", Count = 15, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "delver-clear-frost", new CraftTaskSpec
                    {
                        Id = "delver-clear-frost", Profession = "delver", Action = "dungeon-kill", Subject = "frost",
                        HudText = "Kill dungeon enemies · Frost Caves", English = "Kill enemies in Frost Caves. Multiple visits count.",
                        ProgressUnit = "enemies", Count = 15, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "delver-clear-mine", new CraftTaskSpec
                    {
                        Id = "delver-clear-mine", Profession = "delver", Action = "dungeon-kill", Subject = "mine",
                        HudText = "Kill dungeon enemies · Infested Mines", English = "Kill enemies in Infested Mines. Multiple visits count.",
                        ProgressUnit = "enemies", Count = 15, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                },
                {
                    "delver-clear-putrid", new CraftTaskSpec
                    {
                        Id = "delver-clear-putrid", Profession = "delver", Action = "dungeon-kill", Subject = "putrid",
                        HudText = "Kill dungeon enemies · Putrid Holes", English = "Kill enemies in Putrid Holes. Multiple visits count.",
                        ProgressUnit = "enemies", Count = 3, Station = 0, Kinds = 1, Unique = false, Once = false,
                        Facts = new string[0], Reset = new string[0]
                    }
                }
            };
        }
    }
}
