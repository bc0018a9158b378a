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
				var b = BossRolls("lootapi-a", 40);
				// The huge weight makes the item win nearly every currency pick, so more than 20
				// of 40 rolls should carry it, while the baseline b, taken before registering,
				// must show none.
				bool added = ApiLoot.AddItem(new LootItem { Item = "Thunderstone", Category = LootCategory.Currency, Weight = 1e6f, StackMin = 2, StackMax = 2 });
				var a = BossRolls("lootapi-a", 40);
				Ac(added && PrefabCount(b, "Thunderstone") == 0 && PrefabCount(a, "Thunderstone") > 20
					&& ApiLoot.DropsByItself("Thunderstone") && ApiLoot.Items.Contains("Thunderstone"),
					$"a mod's currency item with Drops joins the currency roll: {PrefabCount(b, "Thunderstone")} before, {PrefabCount(a, "Thunderstone")} in 40 boss rolls after (stacks of 2)");
				// ...and with Drops off it does not
				ApiLoot.AddItem(new LootItem { Item = "Thunderstone", Category = LootCategory.Currency, Weight = 1e6f, Drops = false });
				// This check relies on the second AddItem for the same name replacing the first
				// row, so Drops off must remove the item from the roll.
				var c = BossRolls("lootapi-a", 40);
				Ac(PrefabCount(c, "Thunderstone") == 0 && !ApiLoot.DropsByItself("Thunderstone"), $"with Drops off it never drops by itself ({PrefabCount(c, "Thunderstone")} in 40 rolls)");
				// ...and the mod's own item stays after a reload
				Loot.LootCatalog.Load();
				// The row is added between two reloads, and the roll after the second Load proves
				// it outlives a catalogue reread.
				ApiLoot.AddItem(new LootItem { Item = "Thunderstone", Category = LootCategory.Currency, Weight = 1e6f });
				Loot.LootCatalog.Load();
				Ac(PrefabCount(BossRolls("lootapi-a", 40), "Thunderstone") > 20, "the catalogue read again keeps the mod's row");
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
				Ac(PrefabCount(told, "Coins") == 300 && wrongJew == 2 && wrongUni == 1, $"sure rewards: {PrefabCount(told, "Coins")} coins, {wrongJew} jewels, {wrongUni} unique; an unknown type gives nothing ({told.Count} items)");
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
					&& PrefabCount(relics, "Thunderstone") >= 4 && PrefabCount(relics, "Thunderstone") <= 6, $"a reward type of the mod (two picks of its table: {PrefabCount(relics, "Thunderstone")} of its item); {ApiLoot.RewardTypes.Count} types in all");
				// the same stars and id give the same roll
				var same1 = ApiLoot.Roll(new LootRequest { Source = "boss", Level = 50, Stars = 3, Id = "lootapi-same" });
				// Same source, level, stars and Id must reproduce the first roll exactly; the two
				// are compared through RollText below.
				var same2 = ApiLoot.Roll(new LootRequest { Source = "boss", Level = 50, Stars = 3, Id = "lootapi-same" });
				// 300% more quantity, thirty times over
				var u = BossRolls("lootapi-q", 30);
				var q = new List<ItemDrop.ItemData>();
				for (int i = 0; i < 30; i++)
				{
					// Each roll gets its own Id so the 30 rolls differ, and PlayerBonuses is off
					// so only the 300% quantity separates them from the baseline u.
					q.AddRange(ApiLoot.Roll(new LootRequest { Source = "boss", Level = 50, PlayerBonuses = false, IncreasedQuantity = 3f, Id = "lootapi-q" + i }));
				}
				Ac(same1.Count > 0 && RollText(same1) == RollText(same2), $"the same id gives the same roll ({same1.Count} items: {RollText(same1)} / {RollText(same2)})");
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
				Ac(!ApiLoot.HasCreatureLoot("Greydwarf") && PrefabCount(neck, "Thunderstone") >= 2 && PrefabCount(boar, "Thunderstone") == 0,
					$"a table bound to a creature rolls on its every kill on top of the usual drop: Neck {PrefabCount(neck, "Thunderstone")}, Boar {PrefabCount(boar, "Thunderstone")}");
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
	}
}
