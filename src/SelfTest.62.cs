/*
 * Runs three coroutine self-tests of the loot system, each given the player and yielding so frames
 * pass between stages. The first registers items, tables, reward types and creature rules through
 * the public loot API, checks each effect with Ac, and then undoes all of it in a finally block
 * that ends with a catalogue reload. The second rolls LootDrops.Roll many times per biome, source
 * and profile under a shared time budget, with Simulating on, then prints averages and writes them
 * as CSV. The third checks that the Wallet hooks follow the Magic Purse stat. Each step is
 * bracketed by ErrStart and ErrStop so its error count is reported on its own.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Selnotix.Api;
using ApiLoot = Selnotix.Api.Loot;

namespace PassiveTree
{
	public static partial class SelfTest
	{
		private static IEnumerator LootApi1201Step(Player p)
		{
			// acBad is zeroed here so the closing line at the end reports only this step's failed
			// checks.
			ErrStart();
			acBad = 0;
			Clear(p); Rows(Array.Empty<Mod>());
			// The position is read after the move to the arena, so every kill and the LevelAt
			// check below use the arena spot.
			yield return ToArena(p);
			var at = p.transform.position;
			try
			{
				Ac(!Loot.LootSystem.Disabled && Pov.Has("loot") && Pov.Has("loot.tables") && Pov.Has("loot.creatures"), "PoV's loot is on; the features loot, loot.tables, loot.creatures are there");
				// our item joins the currency roll (Drops)
				var b = jau("lootapi-a", 40);
				// The huge weight makes the item win nearly every currency pick, so more than 20
				// of 40 rolls should carry it, while the baseline b, taken before registering,
				// must show none.
				bool added = ApiLoot.AddItem(new LootItem { Item = "Thunderstone", Category = LootCategory.Currency, Weight = 1e6f, StackMin = 2, StackMax = 2 });
				var a = jau("lootapi-a", 40);
				Ac(added && jat(b, "Thunderstone") == 0 && jat(a, "Thunderstone") > 20
					&& ApiLoot.DropsByItself("Thunderstone") && ApiLoot.Items.Contains("Thunderstone"),
					$"a mod's currency item with Drops joins the currency roll: {jat(b, "Thunderstone")} before, {jat(a, "Thunderstone")} in 40 boss rolls after (stacks of 2)");
				// ...and with Drops off it does not
				ApiLoot.AddItem(new LootItem { Item = "Thunderstone", Category = LootCategory.Currency, Weight = 1e6f, Drops = false });
				// This check relies on the second AddItem for the same name replacing the first
				// row, so Drops off must remove the item from the roll.
				var c = jau("lootapi-a", 40);
				Ac(jat(c, "Thunderstone") == 0 && !ApiLoot.DropsByItself("Thunderstone"), $"with Drops off it never drops by itself ({jat(c, "Thunderstone")} in 40 rolls)");
				// ...and the mod's own item stays after a reload
				Loot.LootCatalog.Load();
				// The row is added between two reloads, and the roll after the second Load proves
				// it outlives a catalogue reread.
				ApiLoot.AddItem(new LootItem { Item = "Thunderstone", Category = LootCategory.Currency, Weight = 1e6f });
				Loot.LootCatalog.Load();
				Ac(jat(jau("lootapi-a", 40), "Thunderstone") > 20, "the catalogue read again keeps the mod's row");
				// Drops is turned off again so the item stays known for the tables below without
				// feeding the standard boss rolls used later.
				ApiLoot.AddItem(new LootItem { Item = "Thunderstone", Category = LootCategory.Currency, Drops = false });
				// a table of the mod's own
				bool tab1 = ApiLoot.AddTable(new LootTable { Id = "selftest.api.loot", Entries = { new LootEntry("Thunderstone", 100, 2, 3) }, QuantityAttempts = false, RarityChance = false });
				bool tab2 = ApiLoot.AddTable(new LootTable { Id = "selftest.api.mixed", Entries = { LootEntry.OfType("runes", 100, 3, 3) }, QuantityAttempts = false, RarityChance = false });
				// Ids without the mod-style prefix, rows of an unknown reward type, and tables
				// with no entries must all be refused, so noMod, bad1 and bad2 are expected false.
				bool noMod = ApiLoot.AddTable(new LootTable { Id = "noprefix", Entries = { new LootEntry("Thunderstone", 100) } });
				bool bad1 = ApiLoot.AddTable(new LootTable { Id = "selftest.api.bad", Entries = { LootEntry.OfType("spoons", 100) } });
				bool bad2 = ApiLoot.AddTable(new LootTable { Id = "selftest.api.bad2" });
				Ac(tab1 && tab2 && !noMod && !bad1 && !bad2 && ApiLoot.Tables.Contains("selftest.api.loot"), $"two tables added; refused: an id without the mod's name {!noMod}, an unknown reward type {!bad1}, no entries {!bad2}");
				// With Standard off and both QuantityAttempts and RarityChance off, one roll of a
				// single 100-weight row yields exactly one stack of 2 to 3.
				var one = ApiLoot.Roll(new LootRequest { Standard = false, Level = 50, Tables = { "selftest.api.loot" } });
				Ac(one.Count == 1 && one[0].m_dropPrefab.name == "Thunderstone" && one[0].m_stack >= 2 && one[0].m_stack <= 3, $"its table alone: {one.Count} item, {one.FirstOrDefault()?.m_dropPrefab?.name} x{one.FirstOrDefault()?.m_stack} (2..3)");
				var mix = ApiLoot.Roll(new LootRequest { Standard = false, Level = 50, Tables = { "selftest.api.mixed" } });
				// A reward-type row of 3..3 may split into several rune items, so the check sums
				// stacks to 3 and requires every name to be a rune.
				Ac(mix.Count > 0 && mix.Sum(i => i.m_stack) == 3 && mix.All(i => Runes.All.Exists(r => r.Id == i.m_dropPrefab.name)), $"a table row of a reward type: three runes by PoV's own rules ({string.Join(AgComma, mix.Select(i => i.m_dropPrefab.name + " x" + i.m_stack).ToArray())})");
				// told rewards beside it
				var told = ApiLoot.Roll(new LootRequest { Standard = false, Level = 100 }.Reward("coins", 300).Reward("jewels", 2).Reward("unique", 1).Reward("spoons", 1));
				// Jewels that are also unique are left out, so the single unique reward does not
				// inflate the expected jewel count of 2.
				var wrongJew = told.Count(i => Jewels.Is(i) && Rarity.Of(i) != ItemRarity.Unique);
				var wrongUni = told.Count(i => Rarity.Of(i) == ItemRarity.Unique);
				Ac(jat(told, "Coins") == 300 && wrongJew == 2 && wrongUni == 1, $"sure rewards: {jat(told, "Coins")} coins, {wrongJew} jewels, {wrongUni} unique; an unknown type gives nothing ({told.Count} items)");
				// a reward type of the mod's own
				bool rt1 = ApiLoot.AddRewardType("selftest.api.relics", "selftest.api.loot");
				// A reward type needs a prefixed name and an existing table, so "relics" and the
				// "no.such" table are refused.
				bool rt2 = ApiLoot.AddRewardType("relics", "selftest.api.loot");
				bool rt3 = ApiLoot.AddRewardType("selftest.api.x", "no.such");
				// Two picks of the table, each a stack of 2 to 3, give between 4 and 6 of the
				// item.
				var relics = ApiLoot.Roll(new LootRequest { Standard = false, Level = 50 }.Reward("selftest.api.relics", 2));
				Ac(rt1 && !rt2 && !rt3 && ApiLoot.RewardTypes.Contains("selftest.api.relics") && ApiLoot.RewardTypes.Contains("weapons")
					&& jat(relics, "Thunderstone") >= 4 && jat(relics, "Thunderstone") <= 6, $"a reward type of the mod (two picks of its table: {jat(relics, "Thunderstone")} of its item); {ApiLoot.RewardTypes.Count} types in all");
				// the same stars and id give the same roll
				var same1 = ApiLoot.Roll(new LootRequest { Source = "boss", Level = 50, Stars = 3, Id = "lootapi-same" });
				// Same source, level, stars and Id must reproduce the first roll exactly; the two
				// are compared through jav below.
				var same2 = ApiLoot.Roll(new LootRequest { Source = "boss", Level = 50, Stars = 3, Id = "lootapi-same" });
				// 300% more quantity, thirty times over
				var u = jau("lootapi-q", 30);
				var q = new List<ItemDrop.ItemData>();
				for (int i = 0; i < 30; i++)
				{
					// Each roll gets its own Id so the 30 rolls differ, and PlayerBonuses is off
					// so only the 300% quantity separates them from the baseline u.
					q.AddRange(ApiLoot.Roll(new LootRequest { Source = "boss", Level = 50, PlayerBonuses = false, IncreasedQuantity = 3f, Id = "lootapi-q" + i }));
				}
				Ac(same1.Count > 0 && jav(same1) == jav(same2), $"the same id gives the same roll ({same1.Count} items: {jav(same1)} / {jav(same2)})");
				// The bar is 1.4 times the baseline, not 4 times, which leaves room for chance
				// over only 30 rolls.
				Ac(q.Sum(i => i.m_stack) > u.Sum(i => i.m_stack) * 1.4f, $"300% increased quantity: {u.Sum(i => i.m_stack)} -> {q.Sum(i => i.m_stack)} things in 30 rolls");
				// an unknown source is said, and gives nothing
				Ac(ApiLoot.Roll(new LootRequest { Source = "barrel" }).Count == 0 && ApiLoot.LevelAt(at) == BiomeLevels.Of(Heightmap.FindBiome(at)), "an unknown source gives nothing and says why; LevelAt is the place's level");
				// creature loot of the mod's own: its rules, placed beside the standard drops of the same kill
				LootRoll seen = null;
				// Custom receives the finished LootRoll; it keeps a reference for the check and
				// strips everything but the item, so exactly one item should come out.
				var setOk = ApiLoot.SetCreatureLoot("Greydwarf", new CreatureLoot
				{
					Standard = false, Source = "boss", Level = 77, Tables = { "selftest.api.loot" },
					Custom = r => { seen = r; r.Items.RemoveAll(i => i.m_dropPrefab.name != "Thunderstone"); }
				});
				// A chest source is not accepted for creature loot, so setNo must be false.
				var setNo = ApiLoot.SetCreatureLoot("Greydwarf_Elite", new CreatureLoot { Source = "chest" });
				var with = Loot.LootDrops.KillItems("creature", "lootapi:kill1", at, 20, 0, "Greydwarf", 0f, false, false, false, out var withCtx);
				// The out context shows that the creature's rules replaced the kill's own source
				// and level with boss and 77.
				Ac(setOk && !setNo && ApiLoot.HasCreatureLoot("Greydwarf") && with != null && with.Count == 1 && with[0].m_dropPrefab.name == "Thunderstone"
					&& withCtx.Source == "boss" && withCtx.Level == 77
					&& seen != null && seen.Creature == "Greydwarf" && seen.Level == 77,
					$"its creature's own rules: only its table drops ({with?.Count} item), as a boss of level {withCtx?.Level}; its last word saw {seen?.Creature} with {seen?.Items.Count} item; a chest source is refused {!setNo}");
				// Rules with only bonuses keep the default roll. The same kill id on two creatures
				// isolates the bonus: if Greyling rolls with quantity 1.2, Greydwarf must show
				// 6.2, and its rarity must be exactly 1 higher.
				ApiLoot.SetCreatureLoot("Greydwarf", new CreatureLoot { IncreasedQuantity = 5f, IncreasedRarity = 1f });
				Loot.LootDrops.KillItems("creature", "lootapi:kill2", at, 20, 0, "Greydwarf", 0f, false, false, false, out var d1);
				Loot.LootDrops.KillItems("creature", "lootapi:kill2", at, 20, 0, "Greyling", 0f, false, false, false, out var d2);
				Ac(Math.Abs(d1.Quantity - d2.Quantity - 5f) < .001f && Math.Abs(d1.Rarity - d2.Rarity - 1f) < .001f && d1.Source == "creature",
					$"default rules with bonuses: quantity {d2.Quantity:0.##} -> {d1.Quantity:0.##}, rarity {d2.Rarity:0.##} -> {d1.Rarity:0.##}, added to the roll's own sum");
				// Passing null drops the creature's rules, which HasCreatureLoot confirms in the
				// next check.
				ApiLoot.SetCreatureLoot("Greydwarf", null);
				// a table bound to a creature drops on its kill, on top of the usual drop
				ApiLoot.AddTable(new LootTable { Id = "selftest.api.loot", Entries = { new LootEntry("Thunderstone", 100, 2, 3) }, QuantityAttempts = false, RarityChance = false, Creatures = { "Neck" } });
				var neck = Loot.LootDrops.KillItems("creature", "lootapi:kill3", at, 5, 0, "Neck", 0f, false, false, false, out _);
				var boar = Loot.LootDrops.KillItems("creature", "lootapi:kill3", at, 5, 0, "Boar", 0f, false, false, false, out _);
				Ac(!ApiLoot.HasCreatureLoot("Greydwarf") && jat(neck, "Thunderstone") >= 2 && jat(boar, "Thunderstone") == 0,
					$"a table bound to a creature rolls on its every kill on top of the usual drop: Neck {jat(neck, "Thunderstone")}, Boar {jat(boar, "Thunderstone")}");
				// equipment with Drops off leaves the standard gear pool, and comes back after the name is forgotten
				var gears = Loot.LootDrops.GearCandidates(null, true);
				// The first gear name in the pool is used; when the pool is empty the else branch
				// records a failure instead of passing silently.
				var gearName = gears != null && gears.Count > 0 ? gears[0].name : null;
				if (gearName != null)
				{
					ApiLoot.AddItem(new LootItem { Item = gearName, Category = LootCategory.Gear, Drops = false });
					var off = !Loot.LootDrops.GearCandidates(null, true).Exists(x => x.name == gearName);
					// RemoveItem forgets the row, and the gear must return to the pool afterwards.
					ApiLoot.RemoveItem(gearName);
					Ac(off && Loot.LootDrops.GearCandidates(null, true).Exists(x => x.name == gearName), $"equipment with Drops off leaves the equipment pool ({gearName}), and is back when forgotten");
				}
				else Ac(false, "no equipment in the pool to try");
			}
			finally
			{
				// Undoes every registration even when a check throws. The relic type is taken
				// straight out of LootExt.Types, and the catalogue is reloaded last so it is
				// rebuilt without the test rows.
				ApiLoot.RemoveItem("Thunderstone");
				ApiLoot.RemoveTable("selftest.api.loot");
				ApiLoot.RemoveTable("selftest.api.mixed");
				ApiLoot.SetCreatureLoot("Greydwarf", null);
				PassiveTree.Loot.LootExt.Types.Remove("selftest.api.relics");
				Loot.LootCatalog.Load();
			}
			Clear(p); Rows(Array.Empty<Mod>());
			Line("  lootapi1201: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
		}

		// Does the whole point of the work hold up: that the drops get more plentiful as the character does, instead of sticking at
		// a flat rate. Rolls LootDrops.Roll on the spot and prints the average items and gear by rarity per roll, across place-levels
		// and sources: a clean character (no Loot Systems number), then one picking the numbers up.
		private static IEnumerator LootRateStep(Player p)
		{
			// Each biome is paired with a creature used for creature and elite rows; boss rows
			// instead look up the biome's boss.
			var biomes = new[] {
				(Heightmap.Biome.Meadows, "Greyling"),
				(Heightmap.Biome.BlackForest, "Greydwarf"),
				(Heightmap.Biome.Swamp, "Draugr"),
				(Heightmap.Biome.Mountain, "Wolf"),
				(Heightmap.Biome.Plains, "Goblin"),
				(Heightmap.Biome.Mistlands, "Seeker")
			};
			var sources = new[] { "creature0", "elite1", "elite2", "boss", "chest", "dungeon-chest" };
			// 6 biomes times 6 sources times 2 profiles gives 72 rows, and done counts rows
			// finished so the time budget can be split.
			int total = biomes.Length * sources.Length * 2, done = 0;
			Line($"== lootrate: LootDrops.Roll x{20000} per row (budget {50d} s); disabled {Loot.LootSystem.Disabled}, dropRate {Loot.LootSystem.DropRate:0.####}, chestGear x{3.5f:0.##}, currency x{Loot.LootSystem.CurrencyMultiplier:0.##}, gems x{Loot.LootSystem.GemMultiplier:0.##}, gates eq/cu/ge {Loot.LootSystem.GateOf(Loot.LootSystem.Group.Equipment)}/{Loot.LootSystem.GateOf(Loot.LootSystem.Group.Currency)}/{Loot.LootSystem.GateOf(Loot.LootSystem.Group.Gems)}");
			foreach (var k in new[] { "creature", "boss", "chest" })
			{
				Line($"  allows {k}: eq {Loot.LootSystem.Allows(Loot.LootSystem.Group.Equipment, k)}, cur {Loot.LootSystem.Allows(Loot.LootSystem.Group.Currency, k)}, gems {Loot.LootSystem.Allows(Loot.LootSystem.Group.Gems, k)}, uniq {Loot.LootSystem.Allows(Loot.LootSystem.Group.Uniques, k)}");
			}
			Line($"  char: item qty {ElementalBonuses.Read(p, Stat.ItemQuantityPct):0.##}, item rarity {ElementalBonuses.Read(p, Stat.ItemRarityPct):0.##}, chest qty {Progress.Current?.Stats?.Get(Stat.ChestQuantityPct) ?? 0:0.##}, chest rarity {Progress.Current?.Stats?.Get(Stat.ChestRarityPct) ?? 0:0.##}, gear pool {Loot.LootDrops.GearCandidates(p, false)?.Count ?? 0}");
			// Column order here must match the values appended per row below.
			var csv = new StringBuilder("profile,source,biome,level,quantity,rarity,n,gear_magic,gear_rare,gear_legendary,uniques,uniques_1_per,currency,top5_runes,jewel_common,jewel_magic,jewel_rare,jewels_1_per,other_table\n");
			var clock = Stopwatch.StartNew();
			int minN = 20000, bad = 0;
			// Simulating stays on for the whole pass and is reset in finally.
			Loot.LootDrops.Simulating = true;
			try
			{
				foreach (var profile in new[] { "clean", "char" })
				{
					Line($"-- profile {profile}   (avg per roll; gear m/r/l; uniq (1 per X); currency total [top5]; jewels c/m/r (1 per X))");
					foreach (var (biome, mob) in biomes)
					{
						foreach (var src in sources)
						{
							int level = BiomeLevels.Of(biome);
							Loot.LootDrops.Context ctx;
							if (src == "chest" || src == "dungeon-chest")
							{
								ctx = Loot.LootDrops.ChestContext(p, src == "dungeon-chest", biome, UnityEngine.Vector3.zero, "lootrate");
							}
							else
							{
								int elite = src == "elite1" ? 1 : src == "elite2" ? 2 : 0;
								var kind = src == "boss" ? "boss" : elite > 0 ? "elite" : "creature";
								var name = src == "boss" ? (CreatureLevels.Bosses.FirstOrDefault(b => b.Item3 == biome).Item1) : mob;
								ctx = Loot.LootDrops.KillContext(p, kind, "lootrate", UnityEngine.Vector3.zero, biome, level, elite, name, 0f, false, false, false);
							}
							// The clean profile pins quantity to 1 and rarity to 0 so it shows the
							// base rate with no character bonuses.
							if (profile == "clean") { ctx.Quantity = 1f; ctx.Rarity = 0f; }
							var t = new LootTally();
							// The seed changes per row but repeats between runs, so rows are
							// reproducible.
							var rnd = new System.Random(1026 + done);
							// a row whose share of the budget runs out is cut short, so the count its averages rest on shows in the
							// row itself and in the summary, rather than the pass stopping dead
							double share = clock.Elapsed.TotalMilliseconds + (50000d - clock.Elapsed.TotalMilliseconds) / (total - done);
							for (int i = 0; i < 20000; i++)
							{
								// The clock is read only every 256 rolls, and the first break can
								// come at i = 255 before that roll, so a cut row still has N of at
								// least 255.
								if ((i & 255) == 255 && clock.Elapsed.TotalMilliseconds > share) { break; }
								foreach (var r in Loot.LootDrops.Roll(ctx, rnd))
								{
									// Classification runs unique, then gear, then jewel, then
									// currency runes. Gear below Magic is not counted anywhere,
									// and any non-rune item falls to Other.
									if (r.Unique) { t.Uniq++; continue; }
									if (r.Gear) { if (r.Rarity >= ItemRarity.Legendary) t.GearL++; else if (r.Rarity == ItemRarity.Rare) t.GearR++; else if (r.Rarity == ItemRarity.Magic) t.GearM++; continue; }
									if (r.Jewel) { if (r.Rarity >= ItemRarity.Rare) t.JewR++; else if (r.Rarity == ItemRarity.Magic) t.JewM++; else t.JewC++; continue; }
									var isig = r.Prefab != null ? r.Prefab.GetComponent<ItemDrop>() : null;
									// A currency stack counts at least 1 toward both the total and
									// its rune's tally.
									if (isig != null && Runes.IsCurrency(isig.m_itemData)) { var n = Math.Max(1, r.Stack); t.Cur += n; t.Runes.TryGetValue(r.Prefab.name, out var c); t.Runes[r.Prefab.name] = c + n; }
									else t.Other++;
								}
								t.N++;
							}
							done++;
							// minN keeps the smallest row count for the summary, which reports
							// either the full 20000 or the lowest count reached.
							minN = Math.Min(minN, t.N);
							// All jewel rarities are summed for the one-in-X figure.
							double gem = t.JewC + t.JewM + t.JewR;
							Line($"  {src.PadRight(13)}{biome.ToString().PadRight(11)}L{level.ToString().PadRight(4)}Q{ctx.Quantity:0.00} R{ctx.Rarity:0.00} N{t.N} | gear {t.Per(t.GearM):0.####}/{t.Per(t.GearR):0.####}/{t.Per(t.GearL):0.####} | uniq {t.Per(t.Uniq):0.#####} (1/{t.OneIn(t.Uniq)}) | cur {t.Per(t.Cur):0.###} [{t.Top5()}] | jew {t.Per(t.JewC):0.####}/{t.Per(t.JewM):0.####}/{t.Per(t.JewR):0.####} (1/{t.OneIn(gem)})" + (t.Other > 0 ? $" | table {t.Per(t.Other):0.###}" : ""));
							// Invariant culture keeps decimal points from clashing with the CSV
							// commas, and the top-five text is quoted as one field.
							var inv = CultureInfo.InvariantCulture;
							csv.AppendLine(string.Join(",", new object[] { profile, src, biome, level, ctx.Quantity.ToString("0.###", inv), ctx.Rarity.ToString("0.###", inv), t.N,
								t.Per(t.GearM).ToString("0.######", inv), t.Per(t.GearR).ToString("0.######", inv), t.Per(t.GearL).ToString("0.######", inv), t.Per(t.Uniq).ToString("0.######", inv), t.OneIn(t.Uniq),
								t.Per(t.Cur).ToString("0.######", inv), "\"" + t.Top5() + "\"", t.Per(t.JewC).ToString("0.######", inv), t.Per(t.JewM).ToString("0.######", inv), t.Per(t.JewR).ToString("0.######", inv), t.OneIn(gem), t.Per(t.Other).ToString("0.######", inv) }));
							if (t.N == 0) { bad++; }
							// Yields one frame per row.
							yield return null; // without this, only the last row of the whole pass stays on screen
						}
					}
				}
			}
			finally { Loot.LootDrops.Simulating = false; }
			Line($"  time {clock.Elapsed.TotalSeconds:0.0} s, N {(minN >= 20000 ? 20000.ToString() : "cut to >= " + minN + " (time budget)")} per row");
			// The CSV goes under the BepInEx root and, when ntBase is set, also beside it; each
			// failed write is printed and counted as a problem.
			var dests = new List<string> { Path.Combine(Paths.BepInExRootPath, "PoVNotes", "lootrate.csv") };
			if (!string.IsNullOrEmpty(ntBase)) { dests.Add(ntBase + "-lootrate.csv"); }
			foreach (var f in dests)
			{
				try { Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, csv.ToString()); Line("  csv: " + f); }
				catch (Exception e) { Line("  ! csv " + f + ": " + e.Message); bad++; }
			}
			Line("lootrate: " + (bad == 0 ? "OK" : bad + " problem(s)"));
		}

		private static IEnumerator MagicPurseStep(Player p)
		{
			ErrStart();
			// Hook is called first so the Gate and Weightless delegates read next are set.
			MagicPurse.Hook();
			var gate = PassiveTree.Gear.Wallet.Gate;
			var light = PassiveTree.Gear.Wallet.Weightless;
			// With no rows, the wait lets the player's state settle before the hooks are asked; a
			// null delegate counts as off.
			Clear(p); Rows(Array.Empty<Mod>()); yield return W(ArenaBumpsMax);
			bool offGate = gate != null && gate(p), offLight = light != null && light(p);
			// One row of the Magic Purse stat should switch both hooks on after the same wait.
			Rows(new Mod(Stat.MagicPurse, 1f, false));
			yield return W(ArenaBumpsMax);
			bool onGate = gate != null && gate(p), onLight = light != null && light(p);
			bool all = CraftMasteriesOption("Magic Purse");
			// All must hold: both hooks set, both off without the stat, both on with it, and the
			// option name mapped to the stat.
			bool ok = gate != null && light != null && !offGate && !offLight && onGate && onLight && all;
			Line($"  purse hooks set {gate != null}/{light != null}; without the mastery: purse {offGate}, weightless {offLight}; with it: purse {onGate}, weightless {onLight}; option 'Magic Purse' maps to the stat {all} " + "(expected True/True; False, False; True, True; True)" + (ok ? "" : "  ! FAIL"));
			// Rows are cleared so later steps start without the mastery.
			Rows(Array.Empty<Mod>());
			Line("  errors: " + ErrStop());
		}
	}
}
