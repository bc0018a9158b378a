/*
 * Runs in-game loot checks as coroutines and writes each result as a report line. L20Recipes
 * checks that the gear pool follows the character's fully known recipes and that a character who
 * knows no materials gets no equipment. L20Currency compares currency drops against the base rate.
 * Loot1137 wraps L1137, which checks that kills and chests give no Common equipment. Each check
 * that changes the player's known recipes, materials, stations or the drop rate setting copies
 * them first and restores them in a finally block, so an exception mid-test still leaves the
 * character as it was.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree {
    public static partial class SelfTest {
        /// <summary>
        /// Output path prefix; Loot1137 uses it as the base for its report file when it is set.
        /// </summary>
        static string Out;
        static float at;
        const string AgComma = ", ";

        /// <summary>
        /// Runs entirely within one frame, since its only yield is the final yield break.
        /// </summary>
        static IEnumerator L20Recipes(Player p) {
            // A null pool is replaced by an empty list so the Count calls below give 0 instead of
            // throwing.
            var pool = LootDrops.GearCandidates(p, false) ?? new List<GameObject>();
            int unknown = pool.Count(i => !LootDrops.FullRecipe(p, i.name));
            Line("  t1128 gear pool of this character: " + pool.Count + " bases, without a full recipe among them " + unknown + " (expected 0)");
            // Each name is printed with "+" if FullRecipe holds for it and "-" if not, for
            // comparison by eye with the pool.
            var carapichecks = new[] { "ShieldCarapaceBuckler", "AtgeirBlackmetal", "ArmorWolfChest", "AtgeirBronze", "ClubWood" };
            Line("  t1128 reported bases: " + string.Join(AgComma, carapichecks.Select(n => n + (LootDrops.FullRecipe(p, n) ? "+" : "-")).ToArray())
                + " (expected: in pool exactly when the full recipe is known)");
            // These are copies of the knowledge sets, so the clears and edits below cannot change
            // the snapshots that the finally block restores.
            var krecipe0 = new HashSet<string>(p.m_knownRecipes); var kmat0 = new HashSet<string>(p.m_knownMaterial);
            var kstation0 = new Dictionary<string, int>(p.m_knownStations);
            try {
                // FirstOrDefault picks the first enabled recipe whose item prefab has this name;
                // null items and disabled recipes are skipped so the property chain cannot throw.
                var r0 = ObjectDB.instance.m_recipes.FirstOrDefault(x => x != null && x.m_enabled && x.m_item != null && x.m_item.gameObject.name == "ShieldCarapaceBuckler");
                if (r0 == null) Line("  t1128 SKIP: no carapace buckler recipe");
                else {
                    var itemname = r0.m_item.m_itemData.m_shared.m_name;
                    // Only resources with an item and a positive amount count as materials, and
                    // each is read by its shared display name.
                    var mats = r0.m_resources.Where(q => q?.m_resItem != null && q.m_amount > 0).Select(q => q.m_resItem.m_itemData.m_shared.m_name).ToList();
                    // The four T1128 calls differ only in their three flags, and the report reads
                    // them as full recipe, one material unknown, black forge unknown and recipe
                    // unknown. Each InPool result is taken right after its call, before the next
                    // call changes the state.
                    T1128(true, true, true, ref r0, ref itemname, ref mats); var ok1 = InPool(p);
                    T1128(true, false, true, ref r0, ref itemname, ref mats); var ok2 = InPool(p);
                    T1128(true, true, false, ref r0, ref itemname, ref mats); var ok3 = InPool(p);
                    T1128(false, true, true, ref r0, ref itemname, ref mats); var ok4 = InPool(p);
                    Line("  t1128 carapace buckler in the pool: full recipe " + ok1 + ", one material unknown " + ok2 + ", black forge unknown " + ok3 + ", recipe unknown " + ok4
                        + " (expected True, False, True, True: the item's materials decide, the station never does - owner 19.10.2026)");
                }
                // With recipes and materials cleared, the pool is expected to be empty, so any
                // Gear drop in the next 1000 rolls counts as a failure, while currency should
                // still drop.
                p.m_knownRecipes.Clear(); p.m_knownMaterial.Clear();
                // The fixed seed makes the roll sequence the same on every run.
                var nr = new System.Random(11);
                int eq = 0, cur = 0;
                for (int i = 0; i < 1000; i++) {
                    var drop = new LootDrops.Context { Source = "creature", EventId = "e" + i, Creature = "Greydwarf", Biome = "Meadows",
                        Level = 5, Gate = p, Pos = p.transform.position };
                    // Jewels and uniques are excluded, so cur counts only plain currency.
                    foreach (var x in LootDrops.Roll(drop, nr)) { if (x.Gear) eq++; else if (!x.Jewel && !x.Unique) cur++; }
                }
                // A null pool is printed as -1 so it can be told apart from an empty one.
                Line("  t1128 no materials known: pool " + (LootDrops.GearCandidates(p, false)?.Count ?? -1) + ", 1000 meadow kills gave equipment " + eq + ", currency " + cur + " (expected pool 0, equipment 0, some currency)");
            } finally {
                p.m_knownRecipes.Clear(); foreach (var q in krecipe0) p.m_knownRecipes.Add(q);
                p.m_knownMaterial.Clear(); foreach (var q in kmat0) p.m_knownMaterial.Add(q);
                p.m_knownStations.Clear(); foreach (var kv in kstation0) p.m_knownStations[kv.Key] = kv.Value;
            }
            // This runs after the finally block, so it rolls against the character's real,
            // restored knowledge. Every Gear drop with a prefab must then have a full recipe.
            var r1 = new System.Random(7); int g = 0, gno = 0; var miss = new HashSet<string>();
            for (int i = 0; i < 3000; i++) {
                var drop = new LootDrops.Context { Source = "creature", EventId = "g" + i, Creature = "Greydwarf", Biome = "Meadows",
                    Level = 5, Gate = p, Pos = p.transform.position };
                foreach (var x in LootDrops.Roll(drop, r1)) {
                    if (!x.Gear || x.Prefab == null) continue;
                    g++;
                    if (!LootDrops.FullRecipe(p, x.Prefab.name)) { gno++; miss.Add(x.Prefab.name); }
                }
            }
            // Only the first eight missing names are listed, to keep the line short.
            Line("  t1128 3000 meadow kills: equipment " + g + ", without a full recipe " + gno + (miss.Count > 0 ? " [" + string.Join(AgComma, miss.Take(8).ToArray()) + "]" : "") + " (expected 0)");
            yield break;
        }

        static IEnumerator L20Currency(Player p) {
            LootCatalog.Ensure();
            LootCatalog.SourceDef src;
            // Without a "creature" source, the expected slot count cannot be computed, so the test
            // reports SKIP and ends.
            if (!LootCatalog.Sources.TryGetValue("creature", out src)) { Line("  t1112 SKIP: no creature source"); yield break; }
            var r = new System.Random(1112); int cur = 0;
            for (int i = 0; i < 20000; i++) {
                var drop = new LootDrops.Context { Source = "creature", EventId = "c" + i, Creature = "Greydwarf",
                    Biome = "BlackForest", Level = 20, Gate = p, NoGear = true, Pos = p.transform.position };
                foreach (var x in LootDrops.Roll(drop, r)) { if (!x.Gear && !x.Jewel && !x.Unique) cur++; }
            }
            // This is the expected number of non-gem slots over 20000 kills. For example, with
            // Lambda 0.5, Gear 1, Currency 1 and Jewel 2, it is 20000 × 0.5 × 2 / 4 = 5000.
            // Mathf.Max keeps the divisor above zero when all three weights are 0.
            var estSlots = 20000f * src.Lambda * (src.Gear + src.Currency) / Mathf.Max(0.0001f, (src.Gear + src.Currency + src.Jewel));
            // mean is currency per slot and falls to 0 when no slots are expected. In the example
            // above, 625 currency drops would give 0.125, which is a ratio of 0.5 to the base of
            // 0.25.
            var mean = estSlots > 0 ? (float)cur / estSlots : 0;
            Line("  t1112 currency branch: " + cur + " currency of ~" + F(estSlots) + " non-gem slots in " + 20000 + " kills = " + F(mean, "0.###")
                + " per slot; LootSystem.CurrencyRate " + F(0.125f, "0.###") + ", base " + F(0.25f, "0.###")
                + ", ratio to base " + F(mean / 0.25f, "0.##") + " (expected about 0.125 per slot, ratio about 0.5)");
            yield break;
        }

        static string ntBase;
        /// <summary>
        /// Created on the first call and kept afterwards; its contents are written to the loot1137
        /// report file.
        /// </summary>
        static StringBuilder nt;

        static IEnumerator Loot1137(Player p) {
            if (nt == null) nt = new StringBuilder();
            // The base path is fixed on the first call: Out if it is set, otherwise a "pov-newtry"
            // prefix in the BepInEx config folder.
            if (string.IsNullOrEmpty(ntBase)) ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(BepInEx.Paths.ConfigPath, "pov-newtry") : Out;
            p.SetGodMode(true);
            ErrStart();
            try {
                // Rows in the finally block runs whenever the enumerator leaves this try,
                // including when an exception is thrown.
                yield return Safe("t1137 no common equipment drops", L1137(p));
            } finally {
                Rows();
            }
            Line("  errors: " + ErrStop());
            // Write errors are swallowed so that a failed file write does not end the coroutine.
            try { File.WriteAllText(ntBase + "-loot1137.txt", nt.ToString()); } catch { }
        }

        static IEnumerator L1137(Player p) {
            var krecipe = new HashSet<string>(p.m_knownRecipes); var kmat = new HashSet<string>(p.m_knownMaterial);
            var kstation = new Dictionary<string, int>(p.m_knownStations);
            // When the setting is absent, both the reported rate and the restored rate default to
            // 1.
            var e = LootSystem.DropRateEntry; var source = e == null ? 1f : e.Value;
            if (e != null) e.Value = 1f; // t1138: Standard rate for this test
            try {
                // Every enabled recipe is made known, with all its resource materials, so the pool
                // should hold every craftable base.
                foreach (var r in ObjectDB.instance.m_recipes) {
                    if (r == null || !r.m_enabled || r.m_item == null) continue;
                    p.m_knownRecipes.Add(r.m_item.m_itemData.m_shared.m_name);
                    if (r.m_resources != null) foreach (var q in r.m_resources)
                        if (q?.m_resItem != null) p.m_knownMaterial.Add(q.m_resItem.m_itemData.m_shared.m_name);
                    if (r.m_craftingStation != null) {
                        p.m_knownStations.TryGetValue(r.m_craftingStation.m_name, out var sh);
                        // The station level is never lowered and is at least 1. For example, a
                        // known level of 2 against a recipe minimum of 3 gives 3, and a station
                        // that was not known at all gives max(0, minimum, 1).
                        p.m_knownStations[r.m_craftingStation.m_name] = Mathf.Max(new[] { sh, r.m_minStationLevel, 1 });
                    }
                }
                var pool = LootDrops.GearCandidates(p, false) ?? new List<GameObject>();
                Line("  t1137 gear pool with every recipe known: " + pool.Count + " bases, without a full recipe " + pool.Count(i => !LootDrops.FullRecipe(p, i.name))
                    + " (expected many bases, 0 without a recipe - every base is craftable)");
                Line("  t1138 drop rate setting " + F(source * 100) + "% in this world, set to " + F((e != null ? e.Value : 1f) * 100) + "% for the test (expected 100%, Standard; restored after)");
                LootCatalog.Sources.TryGetValue("creature", out var src);
                // This simplifies to Lambda × Gear / (Gear + Currency + Jewel) × DropRate. With
                // Lambda 0.5, Gear 1, Currency 1, Jewel 2 and DropRate 1, that is 0.125 per kill,
                // or 1 per 8 kills.
                float exp = src == null ? 0 : src.Lambda * (src.Gear + src.Currency) / (src.Gear + src.Currency + src.Jewel)
                    * src.Gear / (src.Gear + src.Currency) * LootSystem.DropRate;
                Line("  t1138 expected Magic+ per kill at any level: " + F(exp, "0.#####") + " = 1 per " + (exp > 0 ? F(1f / exp) : "-")
                    + " kills; boost by level " + string.Join(AgComma, new[] { 1, 43, 97, 181 }.Select(l => l + " x" + F(LootRoller.MagicPlusBoost(l, 0f), "0.###")).ToArray()) + " (expected x1 everywhere)");
                int level = BiomeLevels.Of(Heightmap.Biome.Meadows);
                var r0 = new System.Random(1137);
                // r0 is shared by this run and the chest loop below, so the chest results depend
                // on how many draws these kills used. plus is the non-common equipment count.
                var res = MeasureKills(3000, level, "Meadows", r0); int plus = res.GearNon - res.GearCommon;
                Line("  t1138 " + 3000 + " meadow kills (level " + level + "): equipment " + res.GearNon + " [" + Join(res.Counts) + "] (expected Common 0, Magic+ about 30-60)");
                // The same slot split as above, but with the Currency weight and a fixed 0.125
                // rate, for comparison with the measured currency per kill.
                var curr = src == null ? 0f : src.Lambda * (src.Gear + src.Currency) / (src.Gear + src.Currency + src.Jewel)
                    * src.Currency / (src.Gear + src.Currency) * 0.125f;
                Line("  t1138 currency per kill: now " + F(res.Currency / 3000f, "0.####") + ", before (unchanged formula) " + F(curr, "0.####") + " (expected about equal)");
                foreach (int kl in new[] { 1, 43, 97, 181 }) {
                    // Each level gets its own seed, 1138 plus the level, so the runs are
                    // repeatable and independent of one another.
                    var rr = MeasureKills(6000, kl, "Meadows", new System.Random(1138 + kl));
                    int pl = rr.GearNon - rr.GearCommon;
                    Line("  t1138 level " + kl + ": " + 6000 + " kills -> Magic+ " + pl + " [" + Join(rr.Counts) + "], kills per Magic+ " + (pl > 0 ? F(6000f / pl) : "-") + ", currency per kill " + F(rr.Currency / 6000f, "0.####") + " (expected 50-100 kills, Common 0)");
                }
                var black = BiomeLevels.Of(Heightmap.Biome.BlackForest);
                var dchest = new Dictionary<ItemRarity, int>(); int dEq = 0, dC = 0; int[] dPl = new int[2];
                for (int i = 0; i < 200; i++) {
                    // Even indices are surface chests at the Meadows level and odd ones are
                    // dungeon chests at the Black Forest level, giving 100 of each.
                    int mode = i % 2; // 0 surface (the Meadows level), 1 the dungeon's own
                    var drop = new LootDrops.Context { Source = mode == 1 ? "dungeon-chest" : "chest", EventId = "c" + i,
                        Level = mode == 1 ? black : level, Biome = mode == 1 ? "BlackForest" : "Meadows",
                        Gate = p, Pos = p.transform.position };
                    bool got = false;
                    foreach (var x in LootDrops.Roll(drop, r0)) {
                        // Uniques are skipped, so only rolled equipment is counted and tallied by
                        // rarity.
                        if (!x.Gear || x.Unique) continue;
                        dEq++; got = true; if (x.Rarity == ItemRarity.Common) dC++;
                        dchest.TryGetValue(x.Rarity, out var c); dchest[x.Rarity] = c + 1;
                    }
                    // A chest counts once, no matter how many items it gave.
                    if (got) dPl[mode]++;
                }
                Line("  t1138 " + 200 + " chest opens: equipment " + dEq + " [" + Join(dchest) + "]; meadow chests with a Magic+ item " + dPl[0] + "/" + 100
                    + " (expected about 20%), dungeon chests " + dPl[1] + "/" + 100 + " (expected about 28%)");
                // The test passes only if no Common item came from kills or chests, meadow kills
                // gave between 30 and 60 non-common items, and the chests gave at least one piece
                // of equipment.
                bool ok = res.GearCommon + dC == 0 && plus >= 30 && plus <= 60 && dEq > 0;
                Line("  t1138 verdict: common from kills " + res.GearCommon + ", from chests " + dC + ", meadow Magic+ " + plus
                    + " (1 per " + (plus > 0 ? F(3000f / plus) : "-") + " kills) -> " + (ok ? "OK" : "FAIL"));
            } finally {
                // The drop rate setting is restored before the knowledge sets, and the restore
                // runs even if a measurement throws.
                if (e != null) e.Value = source;
                p.m_knownRecipes.Clear(); foreach (var q in krecipe) p.m_knownRecipes.Add(q);
                p.m_knownMaterial.Clear(); foreach (var q in kmat) p.m_knownMaterial.Add(q);
                p.m_knownStations.Clear(); foreach (var kv in kstation) p.m_knownStations[kv.Key] = kv.Value;
            }
            yield break;
        }
    }
}
