/*
 * Two coroutine self-tests run against a live player, print a line per check, and count failures.
 * Run checks craft levels against biome levels and tests the burning damage-over-time speed mod:
 * rate, per-second damage, duration, total damage, poison left alone, and where the three
 * burning-speed affixes load and roll. RunTierTest walks the affix tier ladders: catalog ranges,
 * T3..T1 gating, every generation path at item level 9999, the Better/Worse/CanTierUp climb,
 * forced corruption, enchant columns, and an old stored T0 roll. Each test is bracketed by
 * ErrStart and ErrStop, and each yields between changing rows and measuring again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Utils;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
	public static partial class SelfTest
	{
		public static IEnumerator Run(Player p)
		{
			ErrStart();

			// Failure counter passed by ref to every Flag; zero turns the summary into OK.
			int bad = 0;

			// Table first, so a load error does not look like a bad answer below.
			LootCatalog.Ensure();

			// Each pair names an item prefab and the biome whose level its craft level must equal.
			foreach ((string prefab, Heightmap.Biome at) in new[]
			         {
				         ("HelmetBerserkerHood", Heightmap.Biome.BlackForest), ("AxeBronze", Heightmap.Biome.BlackForest),
				         ("CrossbowArbalest", Heightmap.Biome.Mistlands), ("ArmorLeatherChest", Heightmap.Biome.Meadows)
			         })
			{
				// A missing prefab is only reported as SKIP and does not add to bad.
				if (ObjectDB.instance.GetItemPrefab(prefab) == null) { Line("  SKIP " + prefab + ": no such item"); continue; }
				int level = CraftLevel.OfPrefab(prefab);
				int expected = BiomeLevels.Of(at);
				Flag(level == expected, $"craft level {prefab}: {level} (expected {expected}, {at})", ref bad);
			}

			Rows();

			yield return W(0.3f);

			// Baseline burning per second and duration for an input of 100, taken before any row
			// is applied.
			DamagingAilments.Prepare(Subject.Burning, null, p, 100f, null, out float base_ps, out float base_s);
			// A single +46% damage-over-time speed row, limited by Overs to burning only.
			Rows(new Mod(Stat.DamageOverTimeSpeedPct, 0.46f) { Overs = new[] { Subject.Burning } });
			yield return W(0.3f);

			float rate = DamagingAilments.Rate(p, Subject.Burning);
			DamagingAilments.Prepare(Subject.Burning, null, p, 100f, null, out float ps, out float s);
			// Faster burning should deal the same total over a shorter time: 10/s for 4 s is 40,
			// and 14.6/s for about 2.74 s is still about 40. The check below allows 1%.
			float hit = Total(base_ps, base_s, out float hitSeconds);
			float hitAt = Total(ps, s, out float hitAtSeconds);

			Flag(Mathf.Abs(rate - 1.46f) < 0.01f, $"rate with +46% burning damage over time speed: {rate:0.###} (expected 1.46)", ref bad);
			Flag(base_ps > 0 && Mathf.Abs(ps / base_ps - 1.46f) < 0.015f,
				$"burning per second {base_ps:0.##} -> {ps:0.##} (x{(base_ps > 0 ? ps / base_ps : 0):0.###}, expected x1.46)", ref bad);
			// Duration is divided, not multiplied, so the ratio is taken as base over new: 4 s
			// should become about 2.74 s.
			Flag(base_s > 0 && Mathf.Abs(base_s / s - 1.46f) < 0.015f,
				$"burning duration {base_s:0.##} s -> {s:0.##} s (expected / 1.46)", ref bad);

			Flag(hit > 0 && Mathf.Abs(hitAt / hit - 1f) <= 0.01f,
				$"total burning damage {hit:0.#} -> {hitAt:0.#} ({(hit > 0 ? (hitAt / hit - 1f) * 100f : 0):+0.##;-0.##}%, expected ±1%), paid over {hitSeconds:0.##} s -> {hitAtSeconds:0.##} s",
				ref bad);

			// Poison is measured while the burning row is still applied, then again after Rows()
			// resets. Matching values show the burning row never reached poison.
			DamagingAilments.Prepare(Subject.Poisoning, null, p, 100f, null, out float pois_ps, out float pois_s);

			Rows();

			yield return W(0.3f);

			DamagingAilments.Prepare(Subject.Poisoning, null, p, 100f, null, out float after_ps, out float after_s);
			Flag(Mathf.Abs(pois_ps - after_ps) < 0.01f && Mathf.Abs(pois_s - after_s) < 0.01f,
				$"poison untouched by a burning row: {after_ps:0.##}/s {after_s:0.##} s vs {pois_ps:0.##}/s {pois_s:0.##} s", ref bad);

			// Printed for reading only, with tags stripped; no pass or fail.
			Line("  line: «" + ItemTooltip.StripTags(StatText.DescribeMod(
					new Mod(Stat.DamageOverTimeSpeedPct, 0.1f) { Overs = new[] { Subject.Burning } }))
				+ "»");

			// These ids serve both the load check and the set of burning-speed affixes counted as
			// strays in the rolls below.
			string[] ids = { "weapon.burning-speed", "ring.burning-speed", "jewel.burning-speed" };
			foreach (string id in ids)
			{
				LootCatalog.AffixDef d = LootCatalog.Find(id);
				// A loaded affix must have generation enabled and exactly one mod on the
				// damage-over-time speed stat. Problem(id) is appended only when the lookup
				// returned null.
				Flag(d != null && d.Generation && d.Mods.Count == 1 && d.Mods[0].Stat == Stat.DamageOverTimeSpeedPct,
					id + ": loaded" + (d == null ? Problem(id) : ""), ref bad);
			}

			// Each affix fits only the gear it is meant for, and rolling never puts it
			// where it does not fit.
			(string Prefab, string Expect)[] gear =
			{
				("SwordIron", "weapon.burning-speed"),
				("StaffFireball", "weapon.burning-speed"),
				("PT_Ring_Fire", "ring.burning-speed"),
				("PT_Jewel_StormKnot", "jewel.burning-speed"),
				("ArmorIronChest", null),
				("ShieldBanded", null),
			};
			// A fixed seed makes the 400-roll counts repeat from run to run.
			var rng = new System.Random(1029);
			foreach ((string prefab, string expect) in gear)
			{
				ItemDrop.ItemData any = NewItem(prefab);
				if (any == null) { Line("  SKIP " + prefab + ": no prefab"); continue; }
				ItemTags tags = ItemTags.Of(any);

				// An affix counts as placeable if it fits the item's tags at any of item levels
				// 10, 80 or 140.
				List<string> placed = ids.Where(id =>
					{
						LootCatalog.AffixDef d = LootCatalog.Find(id);
						return d != null && new[] { 10, 80, 140 }.Any(l => d.Fits(tags, l));
					}).ToList();
				// With no expected affix, nothing may fit. Otherwise exactly the expected one must
				// fit, and no other.
				bool fits = expect == null ? placed.Count == 0 : placed.Count == 1 && placed[0] == expect;

				int same = 0, wrong = 0;
				const int rolls = 400;
				for (int i = 0; i < rolls; i++)
				{
					ItemDrop.ItemData item = NewItem(prefab);
					// Rare rolls at level 140. Items left without an envelope contribute nothing.
					LootRoller.Generate(item, 140, ItemRarity.Rare, 0f, rng, "selftest", out _);
					GearEnvelope env = GearEnvelope.Of(item);
					if (env == null) continue;
					foreach (GearEnvelope.Affix af in env.Affixes)
					{
						if (af.Def == expect) same++;
						else if (ids.Contains(af.Def)) wrong++;
					}
				}
				// Fitting gear needs at least one hit and no stray burning-speed affix. Other gear
				// needs neither.
				bool ok = expect == null ? same == 0 && wrong == 0 : same > 0 && wrong == 0;
				Flag(fits && ok, $"{prefab} [{tags}]: fits {(placed.Count > 0 ? string.Join(AgComma, placed) : AgNone)} (expected {expect ?? AgNone}); in {rolls} rare rolls at level 140 - {expect ?? "burning-speed"} x{same}, other burning-speed x{wrong}",
					ref bad);
			}

			Rows();

			Line("  affix1029: " + (bad == 0 ? "OK" : bad + " problem(s)"));

			Line("  errors: " + ErrStop());
		}

		/// <summary>
		/// Walks the whole ladder system the way the owner would meet it, and says where
		/// it is not holding: a catalog on the wrong scheme, a ladder that climbs the
		/// wrong way, a reserved tier reached by an ordinary roll, a corruption that
		/// overshot, or an enchant tier that is reserved.
		/// </summary>
		public static IEnumerator RunTierTest(Player p)
		{
			ErrStart();
			// Ac reports into acBad, which is reset here for the final summary.
			acBad = 0;
			Clear(p);
			Rows();

			p.SetGodMode(true);
			LootCatalog.Ensure();

			// The tier scheme must be 8.
			Ac(LootCatalog.TierScheme == 8, "catalog scheme " + LootCatalog.TierScheme);
			// Adjacent tiers share no gap: each tier starts one above the previous maximum, from
			// 31 up to 88.
			Ac(RangeIs("weapon.local-damage", "T4", 31, 40) && RangeIs("weapon.local-damage", "T3", 41, 51)
			   && RangeIs("weapon.local-damage", "T2", 52, 62) && RangeIs("weapon.local-damage", "T1", 63, 75)
			   && RangeIs("weapon.local-damage", "T0", 76, 88), "weapon damage ladder T4 31-40, T3 41-51, T2 52-62, T1 63-75, T0 76-88");
			Ac(RangeIs("jewel.base.int.72778e3a8f", "T3", 6.4f, 7.6f) && RangeIs("jewel.base.int.72778e3a8f", "T2", 7.6f, 9)
			   && RangeIs("jewel.base.int.72778e3a8f", "T1", 9, 10.4f) && RangeIs("jewel.base.int.72778e3a8f", "T0", 10.4f, 12),
				"jewel row T3 6.4-7.6, T2 7.6-9, T1 9-10.4, T0 10.4-12");
			// Fixed whole-number values, with min equal to max in each tier.
			Ac(RangeIs("tree.extraarrows.w", "T4", 1, 1) && RangeIs("tree.extraarrows.w", "T2", 1, 1)
			   && RangeIs("tree.extraarrows.w", "T1", 2, 2) && RangeIs("tree.extraarrows.w", "T0", 3, 3),
				"+N row keeps the owner's plan: T4 +1, T3/T2 +1, T1 +2, T0 +3");

			// Every ladder with T3..T1 has all three: no weight of their own (bar the
			// owner's weighted rows), no special tier, never rollable, and T1 and T0 at
			// least as strong as the tier below.
			int climbable = 0, gated = 0, rolled = 0, misordered = 0;
			// Only ladders that have a T3 are counted as climbable.
			foreach (LootCatalog.AffixDef d in LootCatalog.Affixes)
			{
				if (d.Tier("T3") == null) continue;
				climbable++;
				bool owner = TierNames.OwnerWeightedTop.Contains(d.Id);
				foreach (string tier in new[] { "T3", "T2", "T1" })
				{
					LootCatalog.TierDef t = d.Tier(tier);
					// A tier is gated wrongly if it is missing, carries weight on a row outside
					// OwnerWeightedTop, or is special.
					if (t == null || t.Weight != 0 && !owner || t.Special) gated++;
					// Allows at 0 or 100000 means an ordinary roll could land there.
					if (t != null && (t.Allows(100000) || t.Allows(0))) rolled++;
				}

				LootCatalog.TierDef t4 = d.Tier("T4"), t1 = d.Tier("T1"), t0 = d.Tier("T0");
				// Absolute maxima let negative ladders compare by size: a T4 max of -40 and a T1
				// max of -75 is in order.
				if (t4 != null && t1 != null && (Mathf.Abs(t1.Max) < Mathf.Abs(t4.Max) || t0 != null && Mathf.Abs(t0.Max) < Mathf.Abs(t1.Max)))
					misordered++;
			}
			// The count above 1400 also catches a catalog that loaded only partly.
			Ac(climbable > 1400 && gated == 0 && rolled == 0 && misordered == 0,
				$"{climbable} ladders carry T3..T1: bad weight or special {gated}, rollable {rolled}, broken order {misordered}");

			// Rolls, runes, essences, forging and corruption at item level 9999 must never
			// land on a reserved tier or T0.
			var rng = new System.Random(20261109);
			string[] prefabs = { "SwordIron", "BowHuntsman", "ArmorIronChest", "HelmetDrake", "ShieldBanded" };
			int bad = 0;
			foreach (string prefab in prefabs)
			{
				if (ObjectDB.instance.GetItemPrefab(prefab) == null) { Line("  ? no " + prefab); continue; }
				// Items alternate Rare and Magic by even and odd i. Every third i passes 3 instead
				// of 0 as the fifth argument.
				for (int i = 0; i < 120; i++)
				{
					ItemDrop.ItemData item = NewItem(prefab);
					LootRoller.Generate(item, 9999, i % 2 == 0 ? ItemRarity.Rare : ItemRarity.Magic,
						i % 3 == 0 ? 3f : 0f, rng, "selftest", out _);
					// Held adds to bad and prints the label when an affix is out of bounds.
					Held(item, "drop", ref bad);

					ItemDrop.ItemData add = NewItem(prefab);
					Set(add, ItemRarity.Rare, ref bad);
					// Six AddAffix calls on one rare item push it through repeated additions.
					for (int k = 0; k < 6; k++) LootRoller.AddAffix(add, null, null, 2f, rng, out _);
					Held(add, "rune add", ref bad);

					ItemDrop.ItemData ess = NewItem(prefab);
					Set(ess, ItemRarity.Rare, ref bad);
					for (int k = 0; k < 3; k++)
						LootRoller.AddEssence(ess, new[] { "damage", "fire", "lightning" }[k], 1, rng, out _);
					Held(ess, "essence", ref bad);

					ItemDrop.ItemData forge = NewItem(prefab);
					Set(forge, ItemRarity.Rare, ref bad);
					// Forge returns the envelope, so its affixes are checked with Closed directly
					// instead of through Held.
					GearEnvelope e = LootRoller.Forge(forge, 3, 3, null, 3f, rng, out _);
					if (e != null) foreach (GearEnvelope.Affix a in e.Affixes) if (Closed(a)) { bad++; Line($"    forge gave {a.Tier}"); }

					ItemDrop.ItemData corrupt = NewItem(prefab);
					Set(corrupt, ItemRarity.Magic, ref bad);
					// Corruption is modelled in two steps, filling a magic item to rare and then
					// regenerating, and it is checked after each.
					LootRoller.FillToRare(corrupt, rng);
					Held(corrupt, "corruption fill", ref bad);
					LootRoller.Regenerate(corrupt, rng);
					Held(corrupt, "corruption transform", ref bad);

					ItemDrop.ItemData reforged = NewItem(prefab);
					LootRoller.Generate(reforged, 9999, ItemRarity.Magic, 0f, rng, "selftest", out _);
					LootRoller.ReforgeMagic(reforged, 2f, rng, out _);
					Held(reforged, "rune of change", ref bad);
				}
				// One yield per prefab, after its 120 rounds.
				yield return null;
			}
			Ac(bad == 0, "no roll, rune, essence, forge or corruption reached a reserved tier or T0 at item level 9999: " + bad + " bad");

			// The climb itself, and the windows it reads.
			LootCatalog.AffixDef weapon = LootCatalog.Find("weapon.local-damage");
			// Without the corruption flag, raising from T4 returns nothing.
			Ac(LootRoller.Better(weapon, "T4", false) == null,
				"runes and other raises stop at T4: " + (LootRoller.Better(weapon, "T4", false)?.Id ?? AgNone));
			// With the flag, T4 goes to T3, T2 to T1, and T1 has nothing above it.
			Ac(LootRoller.Better(weapon, "T4", true)?.Id == "T3" && LootRoller.Better(weapon, "T2", true)?.Id == "T1"
				&& LootRoller.Better(weapon, "T1", true) == null,
				"corruption and glyphs climb T4 -> T3 .. T1, and T1 is the top, never T0");
			Ac(LootRoller.Worse(weapon, "T3")?.Id == "T4", "a raised T3 can fall back to T4");
			// T8 has nothing below it and still raises to T7.
			Ac(LootRoller.Worse(weapon, "T8") == null && LootRoller.Better(weapon, "T8", false)?.Id == "T7",
				"the ordinary ladder is unchanged below T4");

			var atT4 = new GearEnvelope.Affix { Def = weapon.Id, Rev = weapon.Rev, Tier = "T4", Place = weapon.Place, Target = weapon.Target };
			// With the flag off, item level -1 and 100000 both refuse. With it on, 100000 allows
			// and 1 refuses, so the item level gates the step to T3.
			Ac(!LootRoller.CanTierUp(atT4, -1, false) && !LootRoller.CanTierUp(atT4, 100000, false),
				"CanTierUp refuses at T4 for everything but corruption and glyphs");
			Ac(LootRoller.CanTierUp(atT4, 100000, true) && !LootRoller.CanTierUp(atT4, 1, true),
				"a glyph raises T4 to T3 only at T3's item level");

			// A forced tier corruption on a T4 affix must reach T3 and never overshoot to T0.
			int reached = 0, overshot = 0;
			// Forced is set again on every pass, before each corruption rune is applied.
			for (int i = 0; i < 30; i++)
			{
				ItemDrop.ItemData item = NewItem("SwordIron");
				new GearEnvelope
				{
					// Each item gets its own Guid, c0 to c29.
					Guid = "c" + i, Origin = "selftest", ItemLevel = 9999,
					Affixes = { new GearEnvelope.Affix { Def = weapon.Id, Rev = weapon.Rev, Tier = "T4", Place = weapon.Place, Target = weapon.Target } }
				}.Write(item);
				Rarity.Set(item, ItemRarity.Magic);
				ItemCorruption.Forced = ItemCorruption.Outcome.Tiers;
				ItemCorruption.ForcedImp = ItemCorruption.Imp.None;
				RuneActions.Apply("PT_RuneOfCorruption", item, out _, out _);
				foreach (GearEnvelope.Affix a in GearEnvelope.Of(item).Affixes)
				{
					if (a.Tier == "T0") overshot++;
					if (a.Tier == "T3") reached++;
				}
			}
			Ac(overshot == 0 && reached > 0, $"corruption raises T4 to T3 ({reached} of 30) and never to T0 ({overshot})");

			// No enchant tier below T0 is reserved, and T0 stays the special tier.
			List<Enchants.Row> rows = Enchants.Rows;
			// Columns 0 to 4 must hold no reserved tier. Column 5 is the T0 column checked next.
			Ac(rows.All(r => Enumerable.Range(0, 5).All(i => r.Tiers[i] == null || !TierNames.Reserved(r.Tiers[i].Id))),
				"no enchant tier is reserved (" + rows.Count + " rows)");
			Ac(rows.All(r => r.Tiers[5] == null || r.Tiers[5].Special), "the enchant T0 column stays the special tier");

			// A stored roll of 50 on an old T0 survives writing and re-reading unchanged.
			ItemDrop.ItemData old = NewItem("SwordIron");
			var oldEnv = new GearEnvelope { Guid = "kept", Origin = "selftest", ItemLevel = 9999 };
			var oldAf = new GearEnvelope.Affix { Def = weapon.Id, Rev = weapon.Rev, Tier = "T0", Place = weapon.Place, Target = weapon.Target };
			// Value follows the mod's scale, so Rolled 50 stores 50 × Scale.
			oldAf.Mods.Add(new GearEnvelope.RawMod { Stat = (int)weapon.Mods[0].Stat, Form = (int)weapon.Mods[0].Form, Rolled = 50, Value = 50 * weapon.Mods[0].Scale });
			oldEnv.Affixes.Add(oldAf);
			oldEnv.Write(old);
			Rarity.Set(old, ItemRarity.Magic);
			// Encode then Decode, so the check reads the stored roll after a full round trip.
			GearEnvelope back = GearEnvelope.Decode(GearEnvelope.Of(old).Encode());
			Ac(Mathf.Approximately(back.Affixes[0].Mods[0].Rolled, 50) && Mathf.Approximately(back.Affixes[0].ModAt(0).Value, 50 * weapon.Mods[0].Scale),
				"an item with an old T0 keeps its stored 50 after re-reading");

			// Rematerializing against the current T0 rolls within its new range.
			float carried = LootRoller.Rematerialize(weapon, weapon.Tier("T0"), ItemTags.Of(old), rng).Mods[0].Rolled;
			Ac(carried >= 76 && carried <= 88, "a new T0 reads the new numbers: " + carried);

			// The Fate rune's result is printed but not checked.
			RuneActions.Apply("PT_GreatRuneOfFate", old, out string why, out _);
			Line("  note: Fate on that old T0 item: " + GearEnvelope.Of(old).Affixes[0].Mods[0].Rolled
				+ " (rerolled to the new range; why " + (why ?? "-") + ")");

			Clear(p);
			Rows();
			// The summary reports acBad failures, not the local bad counter.
			Line("  affixtiers: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
		}
	}
}
