/*
 * Checks the loot catalog's affix tier ladders and every roll route at extreme item level,
 * recording each verdict through Ac. It first resets the shared counters and the player, then
 * checks a few fixed ladders and scans every catalog ladder for T6..T8 weights, level gates and
 * value order. Next it rolls items at item level 9999 through each crafting route, yielding once
 * per base item. It ends by probing the single-step tier moves, forced corruption, enchant rows
 * and a stored old T0, then prints one summary line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace PassiveTree
{
	public static partial class SelfTest
	{
		private static IEnumerator AffixTiersStep(Player p)
		{
			ErrStart();
			// The closing summary reads acBad and the topSeen verdict reads topSeen, so both start
			// from zero on every run.
			acBad = 0;
			topSeen = 0;
			Clear(p);
			Rows(Array.Empty<Mod>());
			p.SetGodMode(true);

			LootCatalog.Ensure();
			Ac(LootCatalog.TierScheme == 9, "catalog scheme " + LootCatalog.TierScheme);
			Ac(TierIs("weapon.local-damage", "T5", 31f, 40f) && TierIs("weapon.local-damage", "T6", 41f, 51f)
			   && TierIs("weapon.local-damage", "T7", 52f, 62f) && TierIs("weapon.local-damage", "T8", 63f, 75f)
			   && TierIs("weapon.local-damage", "T0", 76f, 88f),
				"weapon damage ladder T5 31-40, T6 41-51, T7 52-62, T8 63-75, T0 76-88");
			LootCatalog.AffixDef jewel = LootCatalog.Find("jewel.base.int.72778e3a8f");
			Ac(jewel.Tier("T3").MinLevel == 1 && jewel.Tier("T5").MinLevel == 97
			   && jewel.Tier("T7").MinLevel == 246 && jewel.Tier("T8") == null
			   && jewel.Tier("T0").Special, "colour jewel ladder and its reserved T0");
			Ac(TierIs("tree.extraarrows.w", "T5", 1, 1) && TierIs("tree.extraarrows.w", "T7", 1, 1)
			   && TierIs("tree.extraarrows.w", "T8", 2, 2) && TierIs("tree.extraarrows.w", "T0", 3, 3),
				"+N row keeps the owner's plan: T5 +1, T6/T7 +1, T8 +2, T0 +3");

			// Every ladder with a T6 carries T6..T8 weighted from its T5 at 25/10/4 of 60, each
			// reachable at a high item level, and ordered by value: T8 at least T5, T0 at least T8.
			int withTop = 0, wTop = 0, gate = 0, xorder = 0;
			foreach (LootCatalog.AffixDef d in LootCatalog.Affixes)
			{
				// Only full ladders with T1, T5 and T6 are scanned; shorter ladders are skipped
				// and not counted in withTop.
				if (d.Tier("T6") == null || d.Tier("T1") == null || d.Tier("T5") == null)
				{
					continue;
				}
				withTop++;
				bool owner = TierNames.OwnerWeightedTop.Contains(d.Id);
				float t5 = d.Tier("T5")?.Weight ?? 0f;
				foreach (string id in new string[] { "T6", "T7", "T8" })
				{
					LootCatalog.TierDef td = d.Tier(id);
					// With a T5 weight of 60 the targets are 25, 10 and 4. With a T5 weight of 6
					// they are Round(2.5)=2, Round(1)=1 and Max(1, Round(0.4))=1, because the
					// floor of 1 keeps a top tier rollable.
					float share = id == "T6" ? 25f / 60f : id == "T7" ? 10f / 60f : 4f / 60f;
					float want = t5 > 0f ? Mathf.Max(1f, Mathf.Round(t5 * share)) : 0f;
					// Ladders in OwnerWeightedTop skip the weight comparison but still fail if
					// missing or Special. The 0.51 tolerance accepts a one-off rounding
					// difference.
					if (td == null || (!owner && Mathf.Abs(td.Weight - want) > 0.51f) || td.Special)
					{
						wTop++;
					}
					// A top tier must open by item level 100000. If it has a positive MinLevel, it
					// must stay shut at level 0.
					if (td != null && (!td.Allows(100000) || (td.MinLevel > 0 && td.Allows(0))))
					{
						gate++;
					}
				}
				LootCatalog.TierDef t5d = d.Tier("T5");
				LootCatalog.TierDef t8 = d.Tier("T8");
				LootCatalog.TierDef t0 = d.Tier("T0");
				// Absolute maxima are compared so ladders with negative values are ordered by size
				// too. T8 must reach at least T5, and T0, when present, at least T8.
				if (t5d != null && t8 != null && (Mathf.Abs(t8.Max) < Mathf.Abs(t5d.Max)
					|| (t0 != null && Mathf.Abs(t0.Max) < Mathf.Abs(t8.Max))))
				{
					xorder++;
				}
			}
			// The count must exceed 1300, so an empty or partly loaded catalog fails instead of
			// passing vacuously.
			Ac(withTop > 1300 && wTop == 0 && gate == 0 && xorder == 0, string.Format(
				"{0} ladders carry T6..T8 weighted from T5 (25/10/4 of 60): bad weight"
				+ " or special {1}, wrong level gate {2}, broken order {3}",
				withTop, wTop, gate, xorder));

			// No roll reaches T0 at item level 9999, on any route: drops, runes, essences,
			// forging, corruption and glyphs.
			System.Random chaos = new System.Random(20261109);
			string[] bases = { "SwordIron", "BowHuntsman", "ArmorIronChest", "HelmetDrake", "ShieldBanded" };
			int bad = 0;
			RollCase run = new RollCase { rng = chaos };
			foreach (string prefabName in bases)
			{
				// A base missing from ObjectDB is noted and skipped rather than counted as bad.
				if (ObjectDB.instance.GetItemPrefab(prefabName) == null)
				{
					Line("  ? no " + prefabName);
					continue;
				}
				// All 120 rounds draw from the fixed-seed chaos, so a failing run repeats the same
				// rolls.
				for (int i = 0; i < 120; i++)
				{
					// An ordinary drop.
					ItemDrop.ItemData it = FreshItem(prefabName);
					// Even rounds roll Rare and odd rounds Magic; every third round passes 3
					// instead of 0 in the fourth argument.
					LootRoller.Generate(it, 9999, i % 2 == 0 ? ItemRarity.Rare : ItemRarity.Magic,
						i % 3 == 0 ? 3f : 0f, chaos, "selftest", out _);
					Audit(it, "drop", ref run);

					// Every rune.
					ItemDrop.ItemData ru = FreshItem(prefabName);
					Stamp(ru, ItemRarity.Rare, ref run);
					for (int r = 0; r < 6; r++)
					{
						// Passing null for both choices lets each of the six additions pick its
						// own affix at random.
						LootRoller.AddAffix(ru, null, null, 2f, chaos, out _);
					}
					Audit(ru, "rune add", ref run);

					// Every essence.
					ItemDrop.ItemData es = FreshItem(prefabName);
					Stamp(es, ItemRarity.Rare, ref run);
					for (int e = 0; e < 3; e++)
					{
						LootRoller.AddEssence(es, e == 0 ? "damage" : e == 1 ? "fire" : "lightning", 8, chaos, out _);
					}
					Audit(es, "essence", ref run);

					// A forge step.
					ItemDrop.ItemData fo = FreshItem(prefabName);
					Stamp(fo, ItemRarity.Rare, ref run);
					// Forge hands back an envelope rather than changing fo in place, so its
					// affixes are checked with Closed directly and a null result is skipped.
					GearEnvelope fe = LootRoller.Forge(fo, 3, 3, null, 3f, chaos, out _, null);
					if (fe != null)
					{
						foreach (GearEnvelope.Affix a in fe.Affixes)
						{
							if (Closed(a))
							{
								bad++;
								Line("    forge gave " + a.Tier);
							}
						}
					}

					// Corruption, both ways.
					ItemDrop.ItemData co = FreshItem(prefabName);
					Stamp(co, ItemRarity.Magic, ref run);
					LootRoller.FillToRare(co, chaos);
					Audit(co, "corruption fill", ref run);
					LootRoller.Regenerate(co, chaos);
					Audit(co, "corruption transform", ref run);

					// A glyph.
					ItemDrop.ItemData gl = FreshItem(prefabName);
					LootRoller.Generate(gl, 9999, ItemRarity.Magic, 0f, chaos, "selftest", out _);
					LootRoller.ReforgeMagic(gl, 2f, chaos, out _);
					Audit(gl, "rune of change", ref run);
				}
				// Yielding after each base spreads the 600 rounds over several frames.
				yield return null;
			}
			bad += run.bad;
			topSeen += run.topSeen;
			Ac(bad == 0, "no roll, rune, essence, forge or corruption reached T0 at item level 9999: "
				+ bad + " bad");
			// This guards the other direction: T0 never appearing is only meaningful if T6..T8 do
			// appear.
			Ac(topSeen > 0, string.Format("at item level 9999 drops, runes and corruption roll the endgame"
				+ " tiers T6..T8 by weight: {0} seen", topSeen));

			// An essence never gives T6..T8; only corruption and glyphs raise past T5.
			{
				int eb = 0;
				for (int i = 0; i < 200; i++)
				{
					ItemDrop.ItemData es = FreshItem("SwordIron");
					Stamp(es, ItemRarity.Rare, ref run);
					LootRoller.AddEssence(es, "damage", 8, chaos, out _);
					// An item without an envelope yields an empty list and adds nothing to eb.
					foreach (GearEnvelope.Affix a in GearEnvelope.Of(es)?.Affixes ?? new List<GearEnvelope.Affix>())
					{
						if (TierNames.Reserved(a.Tier))
						{
							eb++;
						}
					}
				}
				Ac(eb == 0, "an essence never gives T6..T8 (" + eb + ")");

				LootCatalog.AffixDef pd = LootCatalog.Find("weapon.local-damage");
				// With false, Better is the ordinary raise used by runes and stops at T5. With
				// true, it is the corruption and glyph path.
				Ac(LootRoller.Better(pd, "T5", false) == null,
					"runes and other raises stop at T5: " + (LootRoller.Better(pd, "T5", false)?.Id ?? AgNone));
				Ac(LootRoller.Better(pd, "T5", true)?.Id == "T6" && LootRoller.Better(pd, "T7", true)?.Id == "T8"
					&& LootRoller.Better(pd, "T8", true) == null,
					"corruption and glyphs climb T5 -> T6 .. T8, and T8 is the top, never T0");
				Ac(LootRoller.Worse(pd, "T6")?.Id == "T5", "a raised T6 can fall back to T5");
				Ac(LootRoller.Worse(pd, "T1") == null && LootRoller.Better(pd, "T1", false)?.Id == "T2",
					"the ordinary ladder is unchanged below T5");

				GearEnvelope.Affix raised = new GearEnvelope.Affix
				{
					Def = pd.Id, Rev = pd.Rev, Tier = "T5", Place = pd.Place, Target = pd.Target
				};
				// Both level -1 and level 100000 are refused on the ordinary path, so only the
				// flag opens the step past T5.
				Ac(!LootRoller.CanTierUp(raised, -1, false) && !LootRoller.CanTierUp(raised, 100000, false),
					"CanTierUp refuses at T5 for everything but corruption and glyphs");
				Ac(LootRoller.CanTierUp(raised, 100000, true) && !LootRoller.CanTierUp(raised, 1, true),
					"a glyph raises T5 to T6 only at T6's item level");

				int raisedT0 = 0, raisedT6 = 0;
				for (int i = 0; i < 30; i++)
				{
					ItemDrop.ItemData co = FreshItem("SwordIron");
					var base5 = new GearEnvelope
					{
						Guid = "c" + i, Origin = "selftest", ItemLevel = 9999,
						Affixes = { new GearEnvelope.Affix
						{
							Def = pd.Id, Rev = pd.Rev, Tier = "T5", Place = pd.Place, Target = pd.Target
						} }
					};
					base5.Write(co);
					Rarity.Set(co, ItemRarity.Magic);
					// Forcing the outcome and clearing the implicit makes the corruption rune take
					// the tier path on every one of the 30 items.
					ItemCorruption.Forced = ItemCorruption.Outcome.Tiers;
					ItemCorruption.ForcedImp = ItemCorruption.Imp.None;
					RuneActions.Apply("PT_RuneOfCorruption", co, out _, out _, null);
					foreach (GearEnvelope.Affix a in GearEnvelope.Of(co).Affixes)
					{
						if (a.Tier == "T0")
						{
							raisedT0++;
						}
						if (a.Tier == "T6")
						{
							raisedT6++;
						}
					}
				}
				Ac(raisedT0 == 0 && raisedT6 > 0, string.Format(
					"corruption raises T5 to T6 ({0} of 30) and never to T0 ({1})", raisedT6, raisedT0));

				// No enchant tier in the first five columns is reserved, and the T0 column stays special.
				List<Enchants.Row> enchantRows = Enchants.Rows;
				// Columns 0 to 4 are the ordinary tiers; column 5 holds T0 and is checked
				// separately below.
				bool noReservedTier = enchantRows.All(
					r => Enumerable.Range(0, 5).All(i => r.Tiers[i] == null || !TierNames.Reserved(r.Tiers[i].Id)));
				Ac(noReservedTier, "no enchant tier is reserved (" + enchantRows.Count + " rows)");
				Ac(enchantRows.All(r => r.Tiers[5] == null || r.Tiers[5].Special), "the enchant T0 column stays the special tier");

				// An item that already holds an old T0 keeps its stored 50 after re-reading, while a
				// new T0 rolls the new range.
				ItemDrop.ItemData stored = FreshItem("SwordIron");
				var gi = new GearEnvelope { Guid = "kept", Origin = "selftest", ItemLevel = 9999 };
				var old = new GearEnvelope.Affix { Def = pd.Id, Rev = pd.Rev, Tier = "T0",
					Place = pd.Place, Target = pd.Target };
				// The stored Value is the rolled 50 times the mod's Scale, mirroring how a rolled
				// mod is kept.
				old.Mods.Add(new GearEnvelope.RawMod { Stat = (int)pd.Mods[0].Stat, Form = (int)pd.Mods[0].Form,
					Rolled = 50f, Value = 50f * pd.Mods[0].Scale });
				gi.Affixes.Add(old);
				gi.Write(stored);
				Rarity.Set(stored, ItemRarity.Magic);
				// An encode and decode round trip must keep the stored roll rather than rebuild it
				// from the current T0 range.
				GearEnvelope reread = GearEnvelope.Decode(GearEnvelope.Of(stored).Encode());
				Ac(Mathf.Approximately(reread.Affixes[0].Mods[0].Rolled, 50f)
					&& Mathf.Approximately(reread.Affixes[0].ModAt(0).Value, 50f * pd.Mods[0].Scale),
					"an item with an old T0 keeps its stored 50 after re-reading");
				// A freshly materialised T0 must land in 76..88, the same range the weapon damage
				// ladder check expects.
				float fresh = LootRoller.Rematerialize(pd, pd.Tier("T0"), ItemTags.Of(stored), chaos).Mods[0].Rolled;
				Ac(fresh >= 76f && fresh <= 88f, "a new T0 reads the new numbers: " + fresh);
				// Fate's effect on the old T0 is only printed as a note and never affects acBad.
				RuneActions.Apply("PT_GreatRuneOfFate", stored, out string fateOne, out _, null);
				Line("  note: Fate on that old T0 item: " + GearEnvelope.Of(stored).Affixes[0].Mods[0].Rolled
					+ " (rerolled to the new range; why " + (fateOne ?? "-") + ")");
			}

			// Clears the items and rows left by this step before the summary is printed.
			Clear(p);
			Rows(Array.Empty<Mod>());
			// ErrStop ends the error capture that ErrStart opened at the top of the step.
			Line("  affixtiers: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
		}
	}
}
