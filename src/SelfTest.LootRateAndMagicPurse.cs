/*
 * Self-test coroutines that measure loot drop rates, check the Magic Purse wallet gates, and read
 * affix sums from a rolled hall map. The loot step rolls LootDrops for every biome and source
 * pair, once under a clean profile and once under the character's profile, keeps per-roll tallies,
 * logs one line per row and writes all rows to CSV. LootDrops.Simulating stays set for the whole
 * loop and is cleared in a finally block. The purse step applies mod rows through Rows, waits, and
 * only then reads the wallet delegates, all between ErrStart and ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Gear;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Rolls every source table in each biome, once clean and once with the
        // character's own quantity and rarity, and writes the rates to a CSV.
        static IEnumerator LootRateStep(Player p)
        {
            (Heightmap.Biome biome, string mob)[] biomes =
            {
                (Heightmap.Biome.Meadows, "Greyling"), (Heightmap.Biome.BlackForest, "Greydwarf"),
                (Heightmap.Biome.Swamp, "Draugr"), (Heightmap.Biome.Mountain, "Wolf"),
                (Heightmap.Biome.Plains, "Goblin"), (Heightmap.Biome.Mistlands, "Seeker"),
            };
            // Upper bound per row; the time budget can cut a row short, and minN records the
            // smallest count reached.
            const int rollsPerRow = 20000;
            const double budgetSeconds = 50;
            string[] sources = { "creature0", "elite1", "elite2", "boss", "chest", "dungeon-chest" };
            // Row count: 6 biomes × 6 sources × 2 profiles = 72 rows.
            int total = biomes.Length * sources.Length * 2, done = 0;
            // The chestGear figure is the literal 3.5 printed here, not a value read from
            // LootSystem.
            Line($"== lootrate: LootDrops.Roll x{rollsPerRow} per row (budget {budgetSeconds} s); disabled {LootSystem.Disabled}, dropRate {LootSystem.DropRate.ToString("0.####")}, chestGear x{3.5f.ToString("0.##")}, currency x{LootSystem.CurrencyMultiplier.ToString("0.##")}, gems x{LootSystem.GemMultiplier.ToString("0.##")}, gates eq/cu/ge {LootSystem.GateOf(LootSystem.Group.Equipment)}/{LootSystem.GateOf(LootSystem.Group.Currency)}/{LootSystem.GateOf(LootSystem.Group.Gems)}");
            foreach (string f in new[] { "creature", "boss", "chest" })
                Line($"  allows {f}: eq {LootSystem.Allows(LootSystem.Group.Equipment, f)}, cur {LootSystem.Allows(LootSystem.Group.Currency, f)}, gems {LootSystem.Allows(LootSystem.Group.Gems, f)}, uniq {LootSystem.Allows(LootSystem.Group.Uniques, f)}");
            // Chest quantity and rarity read as 0 when there is no current Progress or no stats.
            Line($"  char: item qty {ElementalBonuses.Read(p, Stat.ItemQuantityPct).ToString("0.##")}, item rarity {ElementalBonuses.Read(p, Stat.ItemRarityPct).ToString("0.##")}, chest qty {(Progress.Current?.Stats?.Get(Stat.ChestQuantityPct) ?? 0f).ToString("0.##")}, chest rarity {(Progress.Current?.Stats?.Get(Stat.ChestRarityPct) ?? 0f).ToString("0.##")}, gear pool {LootDrops.GearCandidates(p, false)?.Count ?? 0}");
            var csv = new StringBuilder("profile,source,biome,level,quantity,rarity,n,gear_magic,gear_rare,gear_legendary,uniques,uniques_1_per,currency,top5_runes,jewel_common,jewel_magic,jewel_rare,jewels_1_per,other_table"
                + "\n");
            var clock = Stopwatch.StartNew();
            // bad counts rows that reached no rolls plus CSV writes that failed; any nonzero value
            // turns the final verdict into a problem count.
            int minN = rollsPerRow, bad = 0;
            // Set for the whole run; the finally resets it when the iterator completes or is
            // disposed.
            LootDrops.Simulating = true;
            try
            {
                foreach (string profile in new[] { "clean", "char" })
                {
                    Line($"-- profile {profile}   (avg per roll; gear m/r/l; uniq (1 per X); currency total [top5]; jewels c/m/r (1 per X))");
                    foreach ((Heightmap.Biome biome, string mob) in biomes)
                        foreach (string src in sources)
                        {
                            // The biome level feeds kill contexts; chest contexts get only the
                            // biome.
                            int level = BiomeLevels.Of(biome);
                            // Chest sources differ only by the dungeon flag. elite1 and elite2
                            // roll as "elite" with tier 1 or 2. A boss name comes from the first
                            // Bosses entry whose Item3 matches the biome, and is the default Item1
                            // if none matches.
                            LootDrops.Context ctx = src == "chest" || src == "dungeon-chest"
                                ? LootDrops.ChestContext(p, src == "dungeon-chest", biome, Vector3.zero, "lootrate")
                                : LootDrops.KillContext(p, src == "boss" ? "boss" : src is "elite1" or "elite2" ? "elite" : "creature",
                                    "lootrate", Vector3.zero, biome, level, src == "elite1" ? 1 : src == "elite2" ? 2 : 0,
                                    src == "boss" ? CreatureLevels.Bosses.FirstOrDefault(b => b.Item3 == biome).Item1 : mob,
                                    0f, false, false, false);
                            // The clean profile overrides whatever quantity and rarity the context
                            // derived; the char profile keeps them.
                            if (profile == "clean") { ctx.Quantity = 1f; ctx.Rarity = 0f; }
                            var t = new LootTally();
                            // Each row gets its own reproducible seed. The first clean row uses
                            // 1026 and the first char row uses 1062.
                            var rng = new System.Random(1026 + done);
                            // The clock is checked every 256 rolls against this row's
                            // share of the remaining time budget.
                            double deadline = clock.Elapsed.TotalMilliseconds
                                + (budgetSeconds * 1000 - clock.Elapsed.TotalMilliseconds)
                                / (total - done);
                            for (int i = 0; i < rollsPerRow; i++)
                            {
                                // The check fires at i = 255, 511 and so on. A row cut at its
                                // first check therefore ends with N = 255, because the break comes
                                // before N is incremented.
                                if ((i & 255) == 255 && clock.Elapsed.TotalMilliseconds > deadline) break;
                                // Classification order matters. A unique drop counts only as
                                // unique even if it is gear. Gear at Legendary or above counts as
                                // L, and gear below Magic adds to no counter. Jewels at Rare or
                                // above count as rare. Currency adds its stack, at least 1, to
                                // both the total and that prefab's entry in Runes. Everything else
                                // counts as Other.
                                foreach (var r in LootDrops.Roll(ctx, rng))
                                    if (r.Unique) t.Uniq++;
                                    else if (r.Gear) {
                                        if (r.Rarity >= ItemRarity.Legendary) t.GearL++;
                                        else if (r.Rarity == ItemRarity.Rare) t.GearR++;
                                        else if (r.Rarity == ItemRarity.Magic) t.GearM++;
                                    }
                                    else if (r.Jewel) {
                                        if (r.Rarity >= ItemRarity.Rare) t.JewR++;
                                        else if (r.Rarity == ItemRarity.Magic) t.JewM++;
                                        else t.JewC++;
                                    }
                                    else if (r.Prefab != null && r.Prefab.GetComponent<ItemDrop>() is ItemDrop cu && Runes.IsCurrency(cu.m_itemData)) { int sz = Mathf.Max(1, r.Stack); t.Cur += sz; t.Runes.TryGetValue(r.Prefab.name, out double z); t.Runes[r.Prefab.name] = z + sz; }
                                    else t.Other++;
                                // N counts rolls, not drops, so every Per value is an average per
                                // roll.
                                t.N++;
                            }
                            done++;
                            minN = Mathf.Min(minN, t.N);
                            if (t.N == 0) bad++;
                            // Jewels of all rarities are pooled for the single "1 per X" figure.
                            double jew = t.JewC + t.JewM + t.JewR;
                            // The table column appears only when some drop fell through to Other.
                            Line($"  {src.PadRight(13)}{biome.ToString().PadRight(11)}L{level.ToString().PadRight(4)}Q{ctx.Quantity.ToString("0.00")} R{ctx.Rarity.ToString("0.00")} N{t.N} | gear {t.Per(t.GearM).ToString("0.####")}/{t.Per(t.GearR).ToString("0.####")}/{t.Per(t.GearL).ToString("0.####")} | uniq {t.Per(t.Uniq).ToString("0.#####")} (1/{t.OneIn(t.Uniq)}) | cur {t.Per(t.Cur).ToString("0.###")} [{t.Top5()}] | jew {t.Per(t.JewC).ToString("0.####")}/{t.Per(t.JewM).ToString("0.####")}/{t.Per(t.JewR).ToString("0.####")} (1/{t.OneIn(jew)}){(t.Other > 0 ? $" | table {t.Per(t.Other).ToString("0.###")}" : "")}");
                            // Invariant culture keeps decimal points from becoming commas that
                            // would split CSV fields.
                            var inv = CultureInfo.InvariantCulture;
                            csv.AppendLine(string.Join(",", profile, src, biome, level, ctx.Quantity.ToString("0.###", inv), ctx.Rarity.ToString("0.###", inv), t.N,
                                t.Per(t.GearM).ToString("0.######", inv), t.Per(t.GearR).ToString("0.######", inv), t.Per(t.GearL).ToString("0.######", inv),
                                t.Per(t.Uniq).ToString("0.######", inv), t.OneIn(t.Uniq), t.Per(t.Cur).ToString("0.######", inv), "\"" + t.Top5() + "\"",
                                t.Per(t.JewC).ToString("0.######", inv), t.Per(t.JewM).ToString("0.######", inv), t.Per(t.JewR).ToString("0.######", inv),
                                t.OneIn(jew), t.Per(t.Other).ToString("0.######", inv)));
                            // Yielding once per row lets frames advance between rows.
                            yield return null;
                        }
                }
            }
            finally
            {
                LootDrops.Simulating = false;
            }
            // A row count below rollsPerRow means at least one row hit its deadline.
            Line($"  time {clock.Elapsed.TotalSeconds.ToString("0.0")} s, N {(minN >= rollsPerRow ? rollsPerRow.ToString() : $"cut to >= {minN} (time budget)")} per row");
            var paths = new List<string>
            {
                Path.Combine(Paths.BepInExRootPath, "PoVNotes", "lootrate.csv"),
            };
            // A second copy goes beside ntBase when that prefix is set.
            if (!string.IsNullOrEmpty(ntBase)) paths.Add(ntBase + "-lootrate.csv");
            foreach (string path in paths)
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, csv.ToString());
                    Line($"  csv: {path}");
                } catch (Exception e) { Line($"  ! csv {path}: {e.Message}"); bad++; }
            Line($"lootrate: {(bad == 0 ? "OK" : bad + " problem(s)")}");
        }

        // Magic Purse: the wallet's purse and weightless gates are off without
        // the stat and on with it, and the crafting mastery option maps to it.
        static IEnumerator MagicPurseStep(Player p)
        {
            ErrStart();
            // The hook must run before the delegates are read, and they are captured once here. A
            // null delegate reads as false and fails the check.
            MagicPurse.Hook();
            Func<Player, bool> gate = PassiveTree.Gear.Wallet.Gate;
            Func<Player, bool> light = PassiveTree.Gear.Wallet.Weightless;
            // Clears the character and applies no rows, then waits 0.3 s so the gates reflect the
            // empty state.
            Clear(p); Rows(); yield return W(0.3f);
            bool offGate = gate != null && gate(p);
            bool offLight = light != null && light(p);
            // A single MagicPurse mod is applied, with the same wait before the gates are read
            // again.
            Rows(new Mod(Stat.MagicPurse, 1, false)); yield return W(0.3f);
            bool onGate = gate != null && gate(p);
            bool onLight = light != null && light(p);
            bool option = CraftMasteriesOption("Magic Purse");
            // Passes only if both hooks exist, both gates are off without the stat, both are on
            // with it, and the option maps to it.
            bool ok = gate != null && light != null && !offGate && !offLight && onGate && onLight && option;
            Line(string.Format("  purse hooks set {0}/{1}; without the mastery: purse {2}, weightless {3}; with it: purse {4}, weightless {5}; option 'Magic Purse' maps to the stat {6} ",
                    gate != null, light != null, offGate, offLight, onGate, onLight, option)
                + "(expected True/True; False, False; True, True; True)"
                + (ok ? "" : "  ! FAIL"));
            // Removing the rows leaves the character without the mod for later steps.
            Rows();
            Line("  errors: " + ErrStop());
        }
        // The affix with the given id on a rolled map, if any.
        static PassiveTree.Encounters.HallMaps.MapAffix? OldFind(PassiveTree.Encounters.HallMaps.HallMap m, string id)
        {
            // A null map yields null; otherwise the first affix with a matching id wins.
            if (m == null) return null;
            foreach (var a in m.Affixes) if (a.Id == id) return a;
            return null;
        }
        // Old-model sums over the first six affixes, bonus and danger per
        // family in this order: racks, chests-health, rarity, veins, undead, gold.
        static float[] OldAffx(PassiveTree.Encounters.HallMaps.HallMap m)
        {
            // Two slots per family: bonus at the even index and danger at the odd one, so
            // chests-health fills a[2] and a[3].
            var a = new float[12];
            // Only the first six affixes count; a map with fewer contributes only what it has.
            foreach (var x in m.Affixes.Take(6))
            {
                var d = PassiveTree.Encounters.HallMaps.MapAffixes.Get(x.Id);
                // Affixes with no definition, or with a definition lacking Bonus or Danger, add
                // nothing.
                if (d == null || d.Bonus == null || d.Danger == null) continue;
                var (b, dg) = OldValues(x);
                // Ids outside the six listed families leave the array unchanged.
                switch (d.Id)
                {
                    case "racks-elites": a[0] += b; a[1] += dg; break;
                    case "chests-health": a[2] += b; a[3] += dg; break;
                    case "rarity-damage": a[4] += b; a[5] += dg; break;
                    case "veins-rockfall": a[6] += b; a[7] += dg; break;
                    case "extra-undead": a[8] += b; a[9] += dg; break;
                    case "gold-mines": a[10] += b; a[11] += dg; break;
                }
            }
            return a;
        }
    }
}
