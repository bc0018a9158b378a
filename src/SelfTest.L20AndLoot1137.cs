/*
 * A set of self-test coroutines checks loot drops against what the player knows and reports the
 * results. The recipe test checks which equipment bases the gear pool offers. It toggles the
 * player's known recipes, materials and stations to see which of them admit a base to the pool.
 * Two tests roll thousands of seeded kills and chest opens through LootDrops.Roll, and compare the
 * counts with rates from LootCatalog. Every test that changes the player's known recipes,
 * materials, stations, drop rate or god mode saves them first and restores them in a finally
 * block, so one test cannot leak state into the next.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Checks that a gear base reaches the drop pool only when its recipe is fully known. It
        /// reads the current pool, varies one kind of knowledge at a time on a single base, then
        /// rolls kills and checks each rolled item.
        /// </summary>
        private static IEnumerator L20Recipes(Player p)
        {
            // A null pool is treated as empty, so the counts below read 0 rather than throwing.
            List<GameObject> pool = LootDrops.GearCandidates(p, false) ?? new List<GameObject>();
            // Counts the pool entries that fail FullRecipe; null entries are skipped rather than
            // counted as offenders.
            int withoutRecipe = pool.Count(g => g != null && !LootDrops.FullRecipe(p, g.name));
            Line("  t1128 gear pool of this character: " + pool.Count + " bases, without a full recipe among them " + withoutRecipe + " (expected 0)");
            // The listed bases are checked one by one; each should be in the pool exactly when
            // FullRecipe is true for it.
            string[] reported = { "ShieldCarapaceBuckler", "AtgeirBlackmetal", "ArmorWolfChest", "AtgeirBronze", "ClubWood" };
            Line("  t1128 reported bases: " + string.Join(AgComma, reported.Select(n => n + (pool.Any(g => g != null && g.name == n) ? " in pool" : " not in pool") + (LootDrops.FullRecipe(p, n) ? " (full recipe)" : " (no full recipe)")).ToArray()) + " (expected: in pool exactly when the full recipe is known)");

            // These are copies of the player's knowledge, taken before anything is cleared; the
            // finally block rebuilds the live collections from them.
            var recipes = new HashSet<string>(p.m_knownRecipes);
            var materials = new HashSet<string>(p.m_knownMaterial);
            var stations = new Dictionary<string, int>(p.m_knownStations);
            try
            {
                // Only the first enabled recipe whose item prefab has this name is used; with
                // none, the four-way check is skipped.
                Recipe r = ObjectDB.instance.m_recipes.FirstOrDefault(x => x != null && x.m_enabled && x.m_item != null && x.m_item.gameObject.name == "ShieldCarapaceBuckler");
                if (r == null)
                {
                    Line("  t1128 SKIP: no carapace buckler recipe");
                }
                else
                {
                    // Names are taken from the shared item data because that is the form added to
                    // the player's known recipe and material sets below.
                    string item = r.m_item.m_itemData.m_shared.m_name;
                    // Requirements that are null, lack an item, or need zero of it are dropped, so
                    // index 0 is the first material actually consumed.
                    List<string> mats = r.m_resources
                        .Where(q => q?.m_resItem != null && q.m_amount > 0)
                        .Select(q => q.m_resItem.m_itemData.m_shared.m_name)
                        .ToList();

                    // Resets all three knowledge sets and then grants only the requested parts.
                    // With knowAllMaterials false, only material index 0 is withheld. For example,
                    // with materials [A, B, C], only B and C are added.
                    void Know(bool knowRecipe, bool knowAllMaterials, bool knowStation)
                    {
                        p.m_knownRecipes.Clear();
                        p.m_knownMaterial.Clear();
                        p.m_knownStations.Clear();
                        if (knowRecipe)
                            p.m_knownRecipes.Add(item);
                        for (int idx = 0; idx < mats.Count; idx++)
                        {
                            if (knowAllMaterials || idx > 0)
                                p.m_knownMaterial.Add(mats[idx]);
                        }
                        // The station is stored at its minimum level, but never below 1, so a
                        // recipe with a minimum level of 0 still records the station as known.
                        if (knowStation && r.m_craftingStation != null)
                            p.m_knownStations[r.m_craftingStation.m_name] = Mathf.Max(1, r.m_minStationLevel);
                    }

                    // Rebuilds the pool on each call, so every probe sees the knowledge set by the
                    // Know call just before it.
                    bool InPool() => (LootDrops.GearCandidates(p, false) ?? new List<GameObject>()).Any(g => g != null && g.name == "ShieldCarapaceBuckler");

                    // The four probes must run in this order. Each Know call wipes the previous
                    // state, so the results stay independent, and each one withholds exactly one
                    // factor.
                    Know(true, true, true);
                    bool full = InPool();
                    Know(true, false, true);
                    bool materialUnknown = InPool();
                    Know(true, true, false);
                    bool stationUnknown = InPool();
                    Know(false, true, true);
                    bool recipeUnknown = InPool();
                    Line("  t1128 carapace buckler in the pool: full recipe " + full + ", one material unknown " + materialUnknown + ", black forge unknown " + stationUnknown + ", recipe unknown " + recipeUnknown + " (expected True, False, True, True: the item's materials decide, the station never does - owner 19.10.2026)");
                }

                // Recipes and materials are cleared, but the station entry from the last Know call
                // stays. This run therefore tests an empty material set, not an empty station set.
                p.m_knownRecipes.Clear();
                p.m_knownMaterial.Clear();
                // A fixed seed makes the 1000 rolls repeat exactly between runs, so the reported
                // counts can be compared.
                var rng = new System.Random(11);
                int equipment = 0;
                int currency = 0;
                for (int y = 0; y < 1000; y++)
                {
                    // Each kill gets its own EventId, so no two rolls share an identifier.
                    var ctx = new LootDrops.Context
                    {
                        Source = "creature",
                        EventId = "e" + y,
                        Creature = "Greydwarf",
                        Biome = "Meadows",
                        Level = 5,
                        Gate = p,
                        Pos = p.transform.position
                    };
                    foreach (LootDrops.Reward reward in LootDrops.Roll(ctx, rng))
                    {
                        // Anything that is not gear, jewel or unique is counted as currency.
                        if (reward.Gear)
                            equipment++;
                        else if (!reward.Jewel && !reward.Unique)
                            currency++;
                    }
                }
                // A null pool reads as -1 here, which keeps it apart from an empty pool of 0.
                int poolNow = LootDrops.GearCandidates(p, false)?.Count ?? -1;
                Line("  t1128 no materials known: pool " + poolNow + ", 1000 meadow kills gave equipment " + equipment + ", currency " + currency + " (expected pool 0, equipment 0, some currency)");
            }
            finally
            {
                // Restoring inside finally puts the player's original knowledge back, even if a
                // lookup above throws.
                p.m_knownRecipes.Clear();
                foreach (string name in recipes)
                    p.m_knownRecipes.Add(name);
                p.m_knownMaterial.Clear();
                foreach (string name in materials)
                    p.m_knownMaterial.Add(name);
                p.m_knownStations.Clear();
                foreach (KeyValuePair<string, int> kv in stations)
                    p.m_knownStations[kv.Key] = kv.Value;
            }

            // This roll runs after the restore, so it uses the player's real knowledge. Every gear
            // reward is checked against FullRecipe.
            var rng2 = new System.Random(7);
            int gear = 0;
            int gearWithoutRecipe = 0;
            var offenders = new HashSet<string>();
            for (int n = 0; n < 3000; n++)
            {
                var ctx = new LootDrops.Context
                {
                    Source = "creature",
                    EventId = "g" + n,
                    Creature = "Greydwarf",
                    Biome = "Meadows",
                    Level = 5,
                    Gate = p,
                    Pos = p.transform.position
                };
                foreach (LootDrops.Reward reward in LootDrops.Roll(ctx, rng2))
                {
                    // Gear without a prefab cannot be looked up by name, so it is skipped and not
                    // counted.
                    if (!reward.Gear || reward.Prefab == null)
                        continue;
                    gear++;
                    if (!LootDrops.FullRecipe(p, reward.Prefab.name))
                    {
                        gearWithoutRecipe++;
                        // Offending base names are deduplicated, and at most 8 are printed.
                        offenders.Add(reward.Prefab.name);
                    }
                }
            }
            Line("  t1128 3000 meadow kills: equipment " + gear + ", without a full recipe " + gearWithoutRecipe + (offenders.Count > 0 ? " [" + string.Join(AgComma, offenders.Take(8).ToArray()) + "]" : "") + " (expected 0)");
            yield break;
        }

        /// <summary>
        /// Measures the currency a creature kill yields per non-jewel slot. NoGear is set on every
        /// roll, so the count includes only currency-type rewards.
        /// </summary>
        private static IEnumerator L20Currency(Player p)
        {
            // The catalog must be loaded before Sources is read; without a creature source the
            // test ends early.
            LootCatalog.Ensure();
            if (!LootCatalog.Sources.TryGetValue("creature", out LootCatalog.SourceDef src))
            {
                Line("  t1112 SKIP: no creature source");
                yield break;
            }
            const int kills = 20000;
            var rng = new System.Random(1112);
            int currency = 0;
            for (int n = 0; n < kills; n++)
            {
                var ctx = new LootDrops.Context
                {
                    Source = "creature",
                    EventId = "c" + n,
                    Creature = "Greydwarf",
                    Biome = "BlackForest",
                    Level = 20,
                    Gate = p,
                    NoGear = true,
                    Pos = p.transform.position
                };
                foreach (LootDrops.Reward reward in LootDrops.Roll(ctx, rng))
                {
                    if (!reward.Gear && !reward.Jewel && !reward.Unique)
                        currency++;
                }
            }
            // Expected non-jewel slots are kills times Lambda times the share of Gear plus
            // Currency among all weights. For example, with Lambda 0.5 and weights Gear 1,
            // Currency 3, Jewel 1, this gives 20000 × 0.5 × 4 / 5 = 8000. The 0.0001 floor
            // prevents division by zero when all weights are 0.
            float slots = kills * src.Lambda * (src.Gear + src.Currency) / Mathf.Max(0.0001f, src.Gear + src.Currency + src.Jewel);
            // With, say, 1000 currency over 8000 slots, this gives 0.125 per slot. The printed
            // ratio then divides that by the literal 0.25.
            float perSlot = slots > 0f ? currency / slots : 0f;
            Line("  t1112 currency branch: " + currency + " currency of ~" + F(slots, "0") + " non-gem slots in " + kills + " kills = " + F(perSlot, "0.###") + " per slot; LootSystem.CurrencyRate " + F(0.125f, "0.###") + ", base " + F(0.25f, "0.###") + ", ratio to base " + F(perSlot / 0.25f, "0.##") + " (expected about 0.125 per slot, ratio about 0.5)");
            yield break;
        }

        /// <summary>
        /// Wraps the common-equipment test with shared setup. It creates the text buffer and output
        /// base path lazily, turns on god mode, and brackets the run with error tracking.
        /// </summary>
        private static IEnumerator Loot1137(Player p)
        {
            if (nt == null)
                nt = new StringBuilder();
            if (string.IsNullOrEmpty(ntBase))
                ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-newtry") : Out;
            // The previous god-mode flag is saved, so the finally block puts back whatever the
            // player had, rather than simply turning it off.
            bool oldGodMode = p.InGodMode();
            p.SetGodMode(true);
            ErrStart();
            try
            {
                // Because this yield sits inside try/finally, the finally block also runs if the
                // coroutine is disposed early.
                yield return Safe("t1137 no common equipment drops", L1137(p));
            }
            finally
            {
                // The player is null-checked here because this cleanup can run when the iterator
                // is torn down.
                Rows(Array.Empty<Mod>());
                if (p != null)
                    p.SetGodMode(oldGodMode);
            }
            Line("  errors: " + ErrStop());
            // A failed write of the report file is ignored, so the test still completes.
            try
            {
                File.WriteAllText(ntBase + "-loot1137.txt", nt.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks that creature kills and chests never drop Common gear and that Magic+ rates match
        /// the catalog. For that, the player is made to know every enabled recipe and the drop rate
        /// is forced to 100%.
        /// </summary>
        private static IEnumerator L1137(Player p)
        {
            var recipes = new HashSet<string>(p.m_knownRecipes);
            var materials = new HashSet<string>(p.m_knownMaterial);
            var stations = new Dictionary<string, int>(p.m_knownStations);
            ConfigEntry<float> rateEntry = LootSystem.DropRateEntry;
            // When the setting is absent, 1 is recorded as the old rate, and nothing is written
            // back later.
            float oldRate = rateEntry != null ? rateEntry.Value : 1f;
            if (rateEntry != null)
                rateEntry.Value = 1f;
            try
            {
                foreach (Recipe x in ObjectDB.instance.m_recipes)
                {
                    if (x == null || !x.m_enabled || x.m_item == null)
                        continue;
                    // Every enabled recipe is learned, together with all its materials, so every
                    // base should be fully craftable.
                    p.m_knownRecipes.Add(x.m_item.m_itemData.m_shared.m_name);
                    if (x.m_resources != null)
                    {
                        foreach (Piece.Requirement req in x.m_resources)
                        {
                            if (req?.m_resItem != null)
                                p.m_knownMaterial.Add(req.m_resItem.m_itemData.m_shared.m_name);
                        }
                    }
                    if (x.m_craftingStation != null)
                    {
                        // If the station is already known at a higher level, that level is kept.
                        // Otherwise the level is raised to the recipe minimum, and never set below
                        // 1.
                        p.m_knownStations.TryGetValue(x.m_craftingStation.m_name, out int known);
                        p.m_knownStations[x.m_craftingStation.m_name] = Mathf.Max(known, x.m_minStationLevel, 1);
                    }
                }

                List<GameObject> pool = LootDrops.GearCandidates(p, false) ?? new List<GameObject>();
                Line("  t1137 gear pool with every recipe known: " + pool.Count + " bases, without a full recipe " + pool.Count(g => g != null && !LootDrops.FullRecipe(p, g.name)) + " (expected many bases, 0 without a recipe - every base is craftable)");
                // The old rate is printed next to the forced one, so the report shows the world's
                // setting as well.
                Line("  t1138 drop rate setting " + F(oldRate * 100f, "0") + "% in this world, set to " + F(rateEntry != null ? rateEntry.Value * 100f : 100f, "0") + "% for the test (expected 100%, Standard; restored after)");

                (int gear, int common, int currency, Dictionary<ItemRarity, int> rarities) Kills(int count, int level, string biome, System.Random rng)
                {
                    // Counts non-unique gear, its Common share and its rarity spread, plus
                    // currency rewards. Jewels and uniques are left out of every count.
                    int gearCount = 0;
                    int commonCount = 0;
                    int currencyCount = 0;
                    var byRarity = new Dictionary<ItemRarity, int>();
                    for (int n = 0; n < count; n++)
                    {
                        var ctx = new LootDrops.Context
                        {
                            Source = "creature",
                            EventId = "k" + level + "-" + n,
                            Creature = "Greydwarf",
                            Biome = biome,
                            Level = level,
                            Gate = p,
                            Pos = p.transform.position
                        };
                        foreach (LootDrops.Reward reward in LootDrops.Roll(ctx, rng))
                        {
                            if (reward.Gear && !reward.Unique)
                            {
                                gearCount++;
                                if (reward.Rarity == ItemRarity.Common)
                                    commonCount++;
                                byRarity.TryGetValue(reward.Rarity, out int seen);
                                byRarity[reward.Rarity] = seen + 1;
                            }
                            else if (!reward.Gear && !reward.Jewel && !reward.Unique)
                            {
                                currencyCount++;
                            }
                        }
                    }
                    return (gearCount, commonCount, currencyCount, byRarity);
                }

                LootCatalog.Sources.TryGetValue("creature", out LootCatalog.SourceDef src);
                // Expected Magic+ per kill is Lambda times the non-jewel share times the gear
                // share of those slots times DropRate. For example, 0.5 × 4/5 × 1/4 × 1 = 0.1, so
                // 1 per 10 kills.
                float magicPerKill = src == null ? 0f : src.Lambda * (src.Gear + src.Currency) / (src.Gear + src.Currency + src.Jewel) * src.Gear / (src.Gear + src.Currency) * LootSystem.DropRate;
                Line("  t1138 expected Magic+ per kill at any level: " + F(magicPerKill, "0.#####") + " = 1 per " + (magicPerKill > 0f ? F(1f / magicPerKill, "0") : "-") + " kills; boost by level " + string.Join(AgComma, new[] { 1, 43, 97, 181 }.Select(l => l + " x" + F(LootRoller.MagicPlusBoost(l, 0f), "0.###")).ToArray()) + " (expected x1 everywhere)");

                // The meadow run reuses this generator for the chest loop below. Chest results
                // therefore depend on how many draws the kills consumed.
                int meadowLevel = BiomeLevels.Of(Heightmap.Biome.Meadows);
                var rng1137 = new System.Random(1137);
                var meadow = Kills(3000, meadowLevel, "Meadows", rng1137);
                // Magic+ is taken to be all non-unique gear minus Common gear.
                int meadowMagic = meadow.gear - meadow.common;
                Line("  t1138 " + 3000 + " meadow kills (level " + meadowLevel + "): equipment " + meadow.gear + " [" + fye(meadow.rarities) + "] (expected Common 0, Magic+ about 30-60)");

                // The same slot share is used with the currency weight and the fixed 0.125 rate,
                // to compare against the measured currency per kill.
                float oldCurrencyPerKill = src == null ? 0f : src.Lambda * (src.Gear + src.Currency) / (src.Gear + src.Currency + src.Jewel) * src.Currency / (src.Gear + src.Currency) * 0.125f;
                Line("  t1138 currency per kill: now " + F(meadow.currency / 3000f, "0.####") + ", before (unchanged formula) " + F(oldCurrencyPerKill, "0.####") + " (expected about equal)");

                foreach (int level in new[] { 1, 43, 97, 181 })
                {
                    // Each level gets its own seed, 1138 plus the level, so the four runs do not
                    // affect each other.
                    var atLevel = Kills(6000, level, "Meadows", new System.Random(1138 + level));
                    int magic = atLevel.gear - atLevel.common;
                    Line("  t1138 level " + level + ": " + 6000 + " kills -> Magic+ " + magic + " [" + fye(atLevel.rarities) + "], kills per Magic+ " + (magic > 0 ? F(6000f / magic, "0") : "-") + ", currency per kill " + F(atLevel.currency / 6000f, "0.####") + " (expected 50-100 kills, Common 0)");
                }

                int forestLevel = BiomeLevels.Of(Heightmap.Biome.BlackForest);
                var chestRarities = new Dictionary<ItemRarity, int>();
                int chestGear = 0;
                int chestCommon = 0;
                int[] chestsWithMagic = new int[2];
                for (int c = 0; c < 200; c++)
                {
                    // Even indices are meadow chests at the meadow level, and odd ones are dungeon
                    // chests at the Black Forest level. This gives 100 of each.
                    int kind = c % 2;
                    var ctx = new LootDrops.Context
                    {
                        Source = kind == 1 ? "dungeon-chest" : "chest",
                        EventId = "c" + c,
                        Level = kind == 1 ? forestLevel : meadowLevel,
                        Biome = kind == 1 ? "BlackForest" : "Meadows",
                        Gate = p,
                        Pos = p.transform.position
                    };
                    bool hasMagic = false;
                    foreach (LootDrops.Reward reward in LootDrops.Roll(ctx, rng1137))
                    {
                        if (!reward.Gear || reward.Unique)
                            continue;
                        chestGear++;
                        // Any non-unique gear marks the chest. Since Common is expected never to
                        // drop, this counts as having a Magic+ item.
                        hasMagic = true;
                        if (reward.Rarity == ItemRarity.Common)
                            chestCommon++;
                        chestRarities.TryGetValue(reward.Rarity, out int seen);
                        chestRarities[reward.Rarity] = seen + 1;
                    }
                    if (hasMagic)
                        chestsWithMagic[kind]++;
                }
                Line("  t1138 " + 200 + " chest opens: equipment " + chestGear + " [" + fye(chestRarities) + "]; meadow chests with a Magic+ item " + chestsWithMagic[0] + "/" + 100 + " (expected about 20%), dungeon chests " + chestsWithMagic[1] + "/" + 100 + " (expected about 28%)");

                // The test passes only if no Common gear came from kills or chests, meadow Magic+
                // falls between 30 and 60 inclusive, and the chests gave some gear.
                bool ok = meadow.common + chestCommon == 0 && meadowMagic >= 30 && meadowMagic <= 60 && chestGear > 0;
                Line("  t1138 verdict: common from kills " + meadow.common + ", from chests " + chestCommon + ", meadow Magic+ " + meadowMagic + " (1 per " + (meadowMagic > 0 ? F(3000f / meadowMagic, "0") : "-") + " kills) -> " + (ok ? "OK" : "FAIL"));
            }
            finally
            {
                // The drop rate is restored before the knowledge sets, and all of this happens
                // even if a roll throws.
                if (rateEntry != null)
                    rateEntry.Value = oldRate;
                p.m_knownRecipes.Clear();
                foreach (string name in recipes)
                    p.m_knownRecipes.Add(name);
                p.m_knownMaterial.Clear();
                foreach (string name in materials)
                    p.m_knownMaterial.Add(name);
                p.m_knownStations.Clear();
                foreach (KeyValuePair<string, int> kv in stations)
                    p.m_knownStations[kv.Key] = kv.Value;
            }
            yield break;
        }
    }
}
