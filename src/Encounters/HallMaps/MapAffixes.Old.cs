/*
 * Supplies the map affix definitions. All returns the loot catalog's map_affix rows converted to
 * MapAffixDef and cached until the catalog's load counter changes; when the catalog has no rows it
 * returns a built-in table of eleven affixes instead. FromRow lines up each row's tiers into
 * parallel arrays and fills in mods from Spec when a row has none. Spec.Fill keys on the affix Id
 * and fills only a name, texts or mods that are empty, so catalog values win over the built-in
 * ones. Get looks up an affix by Id in whichever table All returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;

namespace PassiveTree.Encounters.HallMaps {

	// The map affixes: each carries its tiers (Bonus/Danger, the item level a tier rolls at,
	// and its weight), the family it belongs to, what room it needs, and the mods it applies.
	// The rows come from the loot catalog; the code's own table stands in while it has none.
	public static class MapAffixes {
		/// <summary>
		/// These two fields hold the converted catalog table and the LootCatalog.Loads value it was
		/// built at; a mismatch forces a rebuild.
		/// </summary>
		private static List<MapAffixDef> built;
		private static int builtFor;

		// The table: the loot catalog's map_affix rows, rebuilt after each catalog load;
		// with no rows the code's copy of the table stands in.
		public static List<MapAffixDef> All {
			get {
				var rows = PassiveTree.Loot.LootCatalog.MapAffixes;
				// When the catalog is empty, the built-in table is returned every time and the
				// cache is left untouched.
				if (rows.Count == 0) {
					return Fallback;
				}

				// Loads acts as a version stamp. For example, when Loads moves from 3 to 4, the
				// next read finds builtFor 3 ≠ 4 and rebuilds every definition from the new rows.
				if (built == null || builtFor != PassiveTree.Loot.LootCatalog.Loads) {
					built = rows.Select(FromRow).ToList();
					builtFor = PassiveTree.Loot.LootCatalog.Loads;
				}

				return built;
			}
		}

		private static MapAffixDef FromRow(PassiveTree.Loot.LootCatalog.MapAffixRow r) {
			// Tiers are sorted by Id with ordinal comparison, and the four per-tier arrays below
			// all come from this one ordering. So index i in Bonus, Danger, TierMinLevel and
			// TierWeight always describes the same tier.
			var ruled = r.Tiers.OrderBy(t => t.Id, System.StringComparer.Ordinal).ToList();
			// Missing pieces get defaults: Family falls back to the Id, an empty Needs becomes
			// null, null lists and arrays become empty, and MinLevel is the lowest tier MinLevel,
			// or 0 when there are no tiers.
			var d = new MapAffixDef {
				Id = r.Id,
				Family = string.IsNullOrEmpty(r.Family) ? r.Id : r.Family,
				Weight = r.Weight,
				Needs = string.IsNullOrEmpty(r.Needs) ? null : r.Needs,
				OneTier = r.OneTier,
				Excludes = r.Excludes ?? Array.Empty<string>(),
				Text = r.Text,
				DangerText = r.DangerText,
				Name = r.Name,
				Mods = r.Mods ?? new List<PassiveTree.Loot.LootCatalog.ModTemplate>(),
				DangerMods = r.DangerMods ?? new List<PassiveTree.Loot.LootCatalog.ModTemplate>(),
				BonusRound = r.BonusRound ?? "",
				DangerRound = r.DangerRound ?? "",
				Bonus = ruled.Select(t => t.Bonus).ToArray(),
				Danger = ruled.Select(t => t.Danger).ToArray(),
				TierMinLevel = ruled.Select(t => t.MinLevel).ToArray(),
				TierWeight = ruled.Select(t => t.Weight).ToArray(),
				MinLevel = ruled.Count > 0 ? ruled.Min(t => t.MinLevel) : 0
			};
			if (d.Mods.Count == 0) { // the row lost its mods: the code copy's, with a note
				Spec.Fill(d);
				// Spec.Fill only adds mods for the Ids it knows, so the catalog problem note is
				// recorded only when the built-in copy actually supplied them; an unknown Id keeps
				// its empty mods without a note.
				if (d.Mods.Count > 0) {
					PassiveTree.Loot.LootCatalog.Problems.Add($"аффикс карты {d.Id}: нет mods - взяты запасные (обнови строку каталога)");
				}
			}

			return d;
		}

		// The code's copy of the table: the fallback while the catalog has no rows, and the
		// source Spec fills missing row text and mods from.
		static MapAffixes() {
			builtFor = -1;
			var list = new List<MapAffixDef>();
			List<MapAffixDef> l = list;
			// Each entry sets only its Id, Family, five Bonus and Danger tier values, and Weight,
			// Needs and OneTier where given. Names, texts and mods come from Spec.Fill below.
			MapAffixDef a = new MapAffixDef();
			a.Id = "racks-elites";
			a.Family = "racks";
			a.Bonus = [3f, 3f, 2f, 2f, 1f];
			a.Danger = [3f, 3f, 2f, 2f, 1f];
			l.Add(a);
			List<MapAffixDef> l2 = list;
			a = new MapAffixDef();
			a.Id = "chests-health";
			a.Family = "chests";
			a.Bonus = [60f, 50f, 40f, 30f, 20f];
			a.Danger = [50f, 42f, 35f, 27f, 20f];
			l2.Add(a);
			List<MapAffixDef> l3 = list;
			a = new MapAffixDef();
			a.Id = "rarity-damage";
			a.Family = "rarity";
			a.Bonus = [50f, 42f, 35f, 27f, 20f];
			a.Danger = [40f, 34f, 28f, 22f, 16f];
			l3.Add(a);
			List<MapAffixDef> l4 = list;
			a = new MapAffixDef();
			a.Id = "veins-rockfall";
			a.Family = "veins";
			a.Needs = "OreHall";
			a.Bonus = [3f, 3f, 2f, 2f, 1f];
			a.Danger = [1f, 1f, 1f, 1f, 1f];
			l4.Add(a);
			List<MapAffixDef> l5 = list;
			a = new MapAffixDef();
			a.Id = "extra-undead";
			a.Family = "extra";
			a.Needs = "Burial";
			a.Bonus = [15f, 12f, 10f, 8f, 6f];
			a.Danger = [50f, 42f, 35f, 27f, 20f];
			l5.Add(a);
			List<MapAffixDef> l6 = list;
			a = new MapAffixDef();
			a.Id = "gold-mines";
			a.Family = "gold";
			a.Bonus = [80f, 65f, 50f, 40f, 30f];
			a.Danger = [4f, 3f, 3f, 2f, 2f];
			l6.Add(a);
			List<MapAffixDef> l7 = list;
			a = new MapAffixDef();
			// No Danger array is set here, which matches the null danger mod Spec gives this Id;
			// the same holds for boss-stars, extra-bosses and unique-sure.
			a.Id = "stars-all";
			a.Family = "stars";
			a.Bonus = [2f, 2f, 1f, 1f, 1f];
			l7.Add(a);
			List<MapAffixDef> l8 = list;
			a = new MapAffixDef();
			a.Id = "boss-stars";
			a.Family = "boss-stars";
			a.Weight = 0.8f;
			a.Needs = "top-boss";
			a.Bonus = [3f, 2f, 2f, 1f, 1f];
			l8.Add(a);
			List<MapAffixDef> l9 = list;
			a = new MapAffixDef();
			a.Id = "kill-loot";
			a.Family = "kill-loot";
			a.Bonus = [40f, 30f, 22f, 16f, 10f];
			a.Danger = [50f, 40f, 30f, 22f, 15f];
			l9.Add(a);
			List<MapAffixDef> l10 = list;
			a = new MapAffixDef();
			a.Id = "extra-bosses";
			a.Family = "extra-bosses";
			a.Weight = 0.4f;
			a.Needs = "boss-room";
			a.Bonus = [2f, 1f, 1f, 1f, 1f];
			l10.Add(a);
			List<MapAffixDef> l11 = list;
			a = new MapAffixDef();
			a.Id = "unique-sure";
			a.Family = "unique-sure";
			a.Weight = 0.03f;
			a.OneTier = true;
			a.Bonus = [1f, 1f, 1f, 1f, 1f];
			l11.Add(a);
			Fallback = list;
			// Filling runs after Fallback is assigned and covers every built-in entry, so each one
			// has its name, texts and mod pair before the static constructor finishes.
			foreach (MapAffixDef d in Fallback) {
				Spec.Fill(d);
			}
		}

		private static readonly List<MapAffixDef> Fallback;
		public const int Max = 6;

		public static MapAffixDef Get(string id) {
			// This matches the exact, case-sensitive Id in the current table and returns null when
			// none matches.
			return All.FirstOrDefault(a => a.Id == id);
		}

		// the code copy's names, texts and mods, filled into an affix that lacks them
		internal static class Spec {
			/// <summary>
			/// An empty chip list is stored as null Overs rather than as an empty array.
			/// </summary>
			private static PassiveTree.Loot.LootCatalog.ModTemplate M(Stat s, Form f, float scale, params Subject[] chips) {
				return new PassiveTree.Loot.LootCatalog.ModTemplate {
					Stat = s, Form = f, Scale = scale,
					Overs = chips.Length == 0 ? null : chips
				};
			}

			internal static void Fill(MapAffixDef d) {
				// Ids not listed here leave the definition unchanged.
				switch (d.Id) {
					case "racks-elites":
						Set(d, "Armed Watch", "+{0} item racks in the rooms", "+{0} elite guards",
							"whole", "whole",
							M(Stat.MapExtra, Form.Native, 1f, Subject.ItemRack),
							M(Stat.MapExtra, Form.Native, 1f, Subject.EliteGuard));
						break;
					case "chests-health":
						Set(d, "Heavy Coffers", "{0}% more items from chests", "enemies have {0}% more health",
							"", "",
							M(Stat.ItemQuantityPct, Form.Native, 0.01f, Subject.AtChest),
							M(Stat.MaxHealthPct, Form.More, 0.01f, Subject.HallsEnemy));
						break;
					case "rarity-damage":
						Set(d, "Gilded Peril", "{0}% increased rarity of items found", "enemies deal {0}% more damage",
							"", "",
							M(Stat.ItemRarityPct, Form.Native, 0.01f),
							M(Stat.DamagePct, Form.More, 0.01f, Subject.HallsEnemy));
						break;
					case "veins-rockfall":
						Set(d, "Restless Stone", "+{0} ore veins in the ore halls", "rockfalls in the fight rooms",
							"whole", "whole",
							M(Stat.MapExtra, Form.Native, 1f, Subject.OreVein),
							M(Stat.MapRockfall, Form.Native, 1f));
						break;
					case "extra-undead":
						Set(d, "Grave Spoils", "{0}% chance of extra equipment from fitting kills", "undead groups {0}% stronger",
							"", "",
							M(Stat.ExtraChance, Form.Native, 0.01f, Subject.HallsKill),
							M(Stat.MaxHealthPct, Form.More, 0.01f, Subject.HallsEnemy, Subject.VsUndead));
						break;
					case "gold-mines":
						// The round strings are passed per affix: gold-mines gives an empty bonus
						// round and "whole" for its danger side.
						Set(d, "Runed Hoard", "{0}% more gold", "{0} rune mines in every fight room",
							"", "whole",
							M(Stat.ItemQuantityPct, Form.Native, 0.01f, Subject.GoldCoins),
							M(Stat.MapExtra, Form.Native, 1f, Subject.Mines));
						break;
					case "stars-all":
						// A null danger mod here becomes an empty DangerMods list in Set.
						Set(d, "Rising Host", "+{0} stars to every enemy, bosses too (more loot from each)", "",
							"tier", "",
							M(Stat.MapStars, Form.Native, 1f), null);
						break;
					case "boss-stars":
						Set(d, "Crowned Guardian", "+{0} stars to the final boss", "",
							"tier", "",
							M(Stat.MapStars, Form.Native, 1f, Subject.FinalBoss), null);
						break;
					case "kill-loot":
						Set(d, "Spoils of the Fallen", "{0}% more items and {1}% more rarity from kills", "",
							"", "",
							M(Stat.ItemQuantityPct, Form.Native, 0.01f, Subject.HallsKill),
							M(Stat.ItemRarityPct, Form.Native, 0.01f, Subject.HallsKill));
						break;
					case "extra-bosses":
						Set(d, "Twin Thrones", "+{0} bosses in every boss room", "",
							"tier", "",
							M(Stat.MapExtra, Form.Native, 1f, Subject.ExtraBoss), null);
						break;
					case "unique-sure":
						Set(d, "Fated Treasure", "Every boss and unique enemy drops a unique item", "",
							"tier", "",
							M(Stat.MapUniqueSure, Form.Native, 1f), null);
						break;
				}
			}

			private static void Set(MapAffixDef d, string name, string text, string danger, string br, string dr,
				PassiveTree.Loot.LootCatalog.ModTemplate bonus, PassiveTree.Loot.LootCatalog.ModTemplate dmod) {
				// Each text field is filled on its own and only when empty, so a catalog row with
				// a name but no text keeps its name and gets the built-in text.
				if (string.IsNullOrEmpty(d.Name)) {
					d.Name = name;
				}

				if (string.IsNullOrEmpty(d.Text)) {
					d.Text = text;
				}

				if (string.IsNullOrEmpty(d.DangerText)) {
					d.DangerText = danger;
				}

				// Mods and both round strings are replaced together, and only when there are no
				// mods. So a row with its own mods keeps its own round strings, even empty ones.
				if (d.Mods == null || d.Mods.Count == 0) {
					d.BonusRound = br;
					d.DangerRound = dr;
					d.Mods = new List<PassiveTree.Loot.LootCatalog.ModTemplate> {bonus};
					d.DangerMods = dmod == null ? new List<PassiveTree.Loot.LootCatalog.ModTemplate>() : new List<PassiveTree.Loot.LootCatalog.ModTemplate> {dmod};
				}
			}
		}
	}
}
