/*
 * Runs a coroutine that checks the runic crafting system in two parts. The first part works on
 * items created in memory: prefabs and icons, the smelter's terms, affix tiers, envelope encoding,
 * starting and spent potential, each alloy and glyph effect, cost rounding and drop rates. The
 * second part, after the arena step, places a real anvil. It stocks, forges and upgrades the
 * anvil, then breaks it and counts what spills, and finally spawns every active vein prefab and
 * mines one. Every check goes through the local Req, which only counts failures in bad, and the
 * run ends with one summary line plus whatever ErrStop returns.
 */
#nullable disable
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
        /// <summary>
        /// The player must be live for the whole run, since the later steps place objects relative
        /// to its transform and fill its inventory.
        /// </summary>
        private static IEnumerator Runic1029Step(Player p)
        {
            // Paired with ErrStop on the last line, whose result is printed as the error summary
            // of this run.
            ErrStart();
            // Counts failed checks; the final line prints OK only when it is still zero.
            int bad = 0;

            // A failed check never stops the run: it only bumps bad and logs a FAIL line, so every
            // later step still executes.
            void Req(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok: " : "  FAIL: ") + what);
            }

            // 1 ---- items: 38 magical prefabs, each with a working icon
            var obj = ObjectDB.instance;
            // A missing prefab is logged and counts toward neither total, so both must reach 38
            // for the check to pass.
            int magical = 0, iconed = 0;
            // The sequence is each alloy's own id and its ore id, then every glyph id, so two per
            // alloy plus one per glyph must come to 38; a duplicate id would be counted twice.
            foreach (var id in Defs.Alloys.SelectMany(a => new[] { a.Id, a.Ore })
                                  .Concat(Defs.Glyphs.Select(g => g.Id)))
            {
                var it = obj.GetItemPrefab(id);
                if (it == null) { Line("  missing item " + id); continue; }
                magical++;
                // A null icon array yields null through ?., so that item simply isn't counted as
                // iconed.
                var icons = it.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons;
                if (icons?.FirstOrDefault() != null) iconed++;
            }
            Req(magical == 38 && iconed == 38, "items " + magical + "/38, icons " + iconed + "/38");

            // 2 ---- smelter: fuel-only payment, no fish, no materials
            var smelter = ZNetScene.instance.GetPrefab("smelter").GetComponent<Smelter>();
            // An alloy passes only when this smelter asks for exactly one payment entry, and that
            // entry is its own ore at quantity 1.
            int oreAlloys = Defs.Alloys.Count(a =>
            {
                var pay = a.Payment(smelter);
                return pay.Count == 1 && pay[0].Key == a.Ore && pay[0].Value == 1;
            });
            // Passing alloys are counted over all alloys but compared with the active count, so
            // the check holds only when the two numbers agree.
            int active = Defs.ActiveAlloys.Count();
            // The smelter must also use 2 fuel and 30 seconds per product; Approximately avoids an
            // exact float comparison.
            Req(oreAlloys == active && Mathf.Approximately(smelter.m_fuelPerProduct, 2f)
                       && Mathf.Approximately(smelter.m_secPerProduct, 30f),
                "smelter: " + oreAlloys + "/" + active + " ore->alloy, fuel "
                + smelter.m_fuelPerProduct + AgComma + smelter.m_secPerProduct + " s");

            // 3 ---- the whole catalogue is on the scheme.
            var allTiers = new HashSet<string>();
            // The set keeps each tier id once, however many affixes share it.
            foreach (var a in LootCatalog.Affixes) foreach (var t in a.Tiers) allTiers.Add(t.Id);
            // Tier ids are split into unique and ordinary by IsUniqueTier, and each group is
            // checked against its own rule.
            var used = allTiers.Where(UniqueGear.IsUniqueTier).ToList();
            var ordinary = allTiers.Where(t => !UniqueGear.IsUniqueTier(t)).ToList();
            // The unique tiers come from UniqueGear, not from a second list here.
            var knownU = new HashSet<string>(UniqueGear.All.Select(u => u.TierId));

            // An ordinary tier passes as T0 or as a tier whose number is 1 through 8; the sorted
            // list is logged either way.
            Req(ordinary.All(t => t == "T0"
                    || (TierNames.Number(t) >= 1 && TierNames.Number(t) <= 8)),
                "catalog tiers (scheme " + LootCatalog.TierScheme + "): "
                + string.Join(",", ordinary.OrderBy(x => x)));
            // Every unique tier used in the catalogue must also be the tier of some entry in
            // UniqueGear.All; any that aren't are listed in the message.
            Req(used.All(knownU.Contains), "unique tiers: " + used.Count
                + ", unknown: [" + string.Join(",", used.Where(u => !knownU.Contains(u)).ToArray()) + "]");

            // 4 ---- the envelope change round-trips, old key reads either way
            var env = new GearEnvelope { ItemLevel = 50 };
            // Two affixes, one mid-ladder and one at T0, so a round trip can show whether either
            // tier gets renamed.
            env.Affixes.Add(new GearEnvelope.Affix { Def = "x", Tier = "T3" });
            env.Affixes.Add(new GearEnvelope.Affix { Def = "y", Tier = "T0" });
            env.Extensions[0] = null;

            // One encode and decode round trip; both tiers must come back unchanged.
            var back = GearEnvelope.Decode(env.Encode());
            // A scheme-5 envelope keeps its tiers: the middle of the ladder stays the middle.
            Req(back.Affixes[0].Tier == "T3" && back.Affixes[1].Tier == "T0",
                "scheme-5 envelope T3/T0 (the middle stays the middle) -> "
                + back.Affixes[0].Tier + "/" + back.Affixes[1].Tier);
            // Re-encoding the decoded envelope must not shift the tier a second time, so T3 is
            // expected again after two trips.
            var backback = GearEnvelope.Decode(back.Encode());
            Req(backback.Affixes[0].Tier == "T3",
                "migrated envelope keeps T3 (no second rename): " + backback.Affixes[0].Tier);

            // 5 ---- a freshly created weapon starts at potential 65/65, nothing written
            var sword = RcFresh("SwordIron");
            // A fresh sword must be eligible, read as 65 of 65, and have nothing stored yet (Has
            // is false).
            Potential.Of(sword, out int cur, out int max);
            Req(Potential.Eligible(sword) && cur == 65 && max == 65 && !Potential.Has(sword),
                "new sword: potential " + cur + "/" + max + ", nothing written");
            // Takes the first item prefab that HasUnique accepts; if there is none, the unique
            // check is skipped and nothing is counted.
            string uniq = obj.m_items.Select(x => x.name).FirstOrDefault(x => LootAffixes.HasUnique(x));
            if (uniq != null)
                Req(!Potential.Eligible(RcFresh(uniq)), "unique " + uniq + " has no potential");

            // 6 ---- the first forge of an item with an elemental alloy
            var r = RcDo(sword, 11, RcPlain, "PT_AlloyThunderCopper");
            var forged = GearEnvelope.Of(sword);
            Req(r.Done && Rarity.Of(sword) == ItemRarity.Rare
                       && forged.Count(LootCatalog.Place.Prefix) == 3
                       && forged.Count(LootCatalog.Place.Suffix) == 3,
                "forge: rare " + Rarity.Of(sword)
                + AgComma + forged?.Count(LootCatalog.Place.Prefix) + "+" + forged?.Count(LootCatalog.Place.Suffix)
                + ", why " + r.Why);
            // The forging itself costs the same as any other Potential script with no glyph on it.
            Req(Potential.Current(sword) == 65, "forge with Elemental Alloy costs the base 0 "
                + "only (alloys are free, owner 12-13.11.2026): potential " + Potential.Current(sword));

            // 6b ---- an Elemental Alloy favours elemental affixes, in a REAL forging.
            // Each forging starts from a blank sword; both sides are counted over 200 forgings.
            int favoured = 0, plain = 0;
            // The ThunderCopper alloy's ForgeMatches serves as the test of which affixes count as
            // favoured.
            var ember = Defs.Alloy("PT_AlloyThunderCopper");
            // Both swords in each pass use the same seed, 1000 + i, so the alloy is the only
            // difference between them. The alloy side must beat the plain side by more than 10%:
            // with plain at 500, favoured needs at least 551.
            for (int i = 0; i < 200; i++)
            {
                var a = RcFresh("SwordIron");
                RcDo(a, 1000 + i, RcPlain, "PT_AlloyThunderCopper");
                favoured += GearEnvelope.Of(a).Affixes.Count(x => ember.ForgeMatches(x.Definition));

                var b = RcFresh("SwordIron");
                RcDo(b, 1000 + i, RcPlain);
                plain += GearEnvelope.Of(b).Affixes.Count(x => ember.ForgeMatches(x.Definition));
            }
            Req(favoured > plain * 1.10f, "Elemental Alloy favours elemental properties: "
                + favoured + " vs " + plain + " in 200 forgings");

            // 7 ---- Three Knots: four properties.
            var knots = RcFresh("SwordIron");
            // Three Knots must leave exactly four affixes, against the six that a plain forge
            // gives.
            r = RcDo(knots, 21, RcPlain, "PT_GlyphThreeKnots");
            Req(r.Done && GearEnvelope.Of(knots).Affixes.Count == 4, "three knots: "
                + GearEnvelope.Of(knots)?.Affixes.Count + " properties");

            // 8 ---- a conserving glyph keeps the forged six...
            var keep = RcFresh("SwordIron");
            // A plain first forge gives six affixes, and their Def ids are kept for the comparison
            // after Memory.
            RcDo(keep, 31, RcPlain);
            var keepDefs = GearEnvelope.Of(keep).Affixes.Select(a => a.Def).ToList();
            // After Memory the item must still hold six affixes, and at least one of them must
            // share a Def with the first forge.
            r = RcDo(keep, 32, RcPlain, "PT_GlyphMemory");
            Req(r.Done && GearEnvelope.Of(keep).Affixes.Count(a => keepDefs.Contains(a.Def)) >= 1
                       && GearEnvelope.Of(keep).Affixes.Count == 6, "memory keeps one property");

            // 9 ---- cleansing turns a forged item back into a point of departure
            var bleak = RcFresh("SwordIron");
            // Potential and socket count are read after the first forge, so the cleanse is
            // measured from that point.
            RcDo(bleak, 41, RcPlain);
            int pot = Potential.Current(bleak);
            int sockets = ItemSockets.Count(bleak);
            // Cleansing must leave zero affixes, keep Rare, keep the socket count and lower
            // potential by exactly the glyph's cost; for example, 65 with a cost of 10 becomes 55.
            r = RcDo(bleak, 42, RcPlain, "PT_GlyphCleansing");
            Req(r.Done && GearEnvelope.Of(bleak).Affixes.Count == 0
                       && Rarity.Of(bleak) == ItemRarity.Rare
                       && Potential.Current(bleak) == pot - Defs.Glyph("PT_GlyphCleansing").Cost
                       && ItemSockets.Count(bleak) == sockets,
                "cleansing: no properties, rarity kept, potential " + pot + " -> "
                + Potential.Current(bleak) + " (base 0 + glyph " + Defs.Glyph("PT_GlyphCleansing").Cost + ")");
            // The item has no affixes now, so Prepare with Cleansing must fail; Prepare is checked
            // here without a commit.
            Req(!Craft.Prepare(bleak, new[] { "PT_GlyphCleansing" }, 5, RcPlain).Ok, "cleansing refused on an empty item before payment");

            // 10 ---- reinforcement multiplies maximum durability without healing
            var strong = RcFresh("SwordIron");
            // Wear is set to half before the two reinforcements, so the test can see that the
            // share of wear is kept rather than healed.
            float max0 = strong.GetMaxDurability();
            strong.m_durability = max0 * 0.5f;
            RcDo(strong, 51, RcPlain, "PT_GlyphReinforcement");
            RcDo(strong, 52, RcPlain, "PT_GlyphReinforcement");
            // Two ×1.25 steps make ×1.5625: a max of 200 must become 312.5 within 0.5, with
            // durability near 156.25 so the ratio stays 0.5 within 0.01.
            Req(Mathf.Abs(strong.GetMaxDurability() - max0 * (1.25f * 1.25f)) < 0.5f
                       && Mathf.Abs(strong.m_durability / strong.GetMaxDurability() - 0.5f) < 0.01f,
                "reinforcement ×1.25 twice: " + max0.ToString("0") + " -> " + strong.GetMaxDurability().ToString("0")
                + ", wear share kept");

            // 11 ---- Brokkr
            var master = RcFresh("SwordIron");
            // Each Brokkr must add one to the quality bonus and take its glyph cost from 65.
            int q0 = ItemQuality.Bonus(master);
            RcDo(master, 61, RcPlain, "PT_GlyphBrokkr");
            RcDo(master, 62, RcPlain, "PT_GlyphBrokkr");
            Req(ItemQuality.Bonus(master) == q0 + 2
                       && Potential.Current(master) == 65 - 2 * Defs.Glyph("PT_GlyphBrokkr").Cost,
                "brokkr twice: quality +" + (ItemQuality.Bonus(master) - q0) + ", potential "
                + Potential.Current(master));
            // Two main glyphs together must be refused at the Prepare stage.
            Req(!Craft.Prepare(master, new[] { "PT_GlyphBrokkr", "PT_GlyphCleansing" }, 5, RcPlain).Ok, "two main glyphs refused");
            // An alloy together with a main glyph must be refused as well.
            Req(!Craft.Prepare(master, new[] { "PT_GlyphBrokkr", "PT_AlloyThunderCopper" }, 5, RcPlain).Ok, "alloy with a main glyph refused");

            // 12 ---- Void opens one phantom socket
            var working = RcFresh("SwordIron");
            // Void may fail, so fresh swords with seeds 70 through 119 are tried until one is Done
            // and Success. If none succeeds, working stays a blank sword and gotVoid fails the
            // check.
            int attempt = 70; bool gotVoid = false;
            for (; attempt < 120 && !gotVoid; attempt++)
            {
                var c = RcFresh("SwordIron");
                var v = RcDo(c, attempt, RcPlain, "PT_GlyphVoid");
                if (v.Done && v.Success) { working = c; gotVoid = true; }
            }
            // Three ordinary 'r' sockets on top of the phantom should give four sockets in total,
            // one of them phantom.
            for (int i = 0; i < 3; i++) ItemSockets.Add(working, 'r');
            Req(gotVoid && ItemSockets.Count(working) == 4 && ItemSockets.Phantoms(working) == 1
                &&         ItemSockets.NormalKinds(working).Length == 3,
                "void: kinds '" + ItemSockets.Kinds(working) + "' (1 phantom + 3 ordinary)");
            // an activated sigil pushed in front of the phantom survives a punch
            ItemSockets.InsertAt(working, "PT_SigilOfFire", 3);
            // Punch runs with a seeded Random(1) and both numeric arguments at zero; afterwards
            // index 3 must still hold the sigil and the phantom must remain.
            ItemSockets.Punch(working, 'r', new System.Random(1), 0f, 0f);
            // SigilStages.Root maps the stored socket content back to the sigil's base id before
            // comparing.
            Req(SigilStages.Root(ItemSockets.Contents(working)[3]) == "PT_SigilOfFire"
                    && ItemSockets.Phantoms(working) == 1, "phantom sigil survives a punch: "
                + ItemSockets.Kinds(working) + " (" + ItemSockets.Contents(working)[3] + ")");

            // 13 ---- tier glyphs are forge-time
            var aged = RcFresh("SwordIron");
            RcDo(aged, 81, RcPlain);
            // On an already forged item, a tier glyph with no alloy must be refused.
            Req(!Craft.Prepare(aged, new[] { "PT_GlyphTempering" }, 5, RcPlain).Ok, "an alloy is required for a tier glyph");
            // Even with an alloy present, two tier glyphs in one request must be refused.
            Req(!Craft.Prepare(aged, new[] { "PT_AlloyWarSteel", "PT_GlyphTempering", "PT_GlyphLastHeat" }, 5, RcPlain).Ok,
                "tier glyphs cannot stack");

            var thin = RcFresh("SwordIron");
            // The forge first gives six affixes, and Sifting must then leave exactly five.
            RcDo(thin, 91, RcPlain);
            r = RcDo(thin, 92, RcPlain, "PT_GlyphSifting");
            Req(r.Done && GearEnvelope.Of(thin).Affixes.Count == 5, "sifting removes one");

            var un = RcFresh("SwordIron");
            RcDo(un, 93, RcPlain);
            // Unbinding the prefix must take one prefix only, going from 3+3 to 2+3.
            r = RcDo(un, 94, RcPlain, "PT_GlyphUnbindPrefix");
            Req(r.Done && GearEnvelope.Of(un).Count(LootCatalog.Place.Prefix) == 2
                       && GearEnvelope.Of(un).Count(LootCatalog.Place.Suffix) == 3,
                "unbinding prefix: 2+3");

            // 14 ---- Ascension raises the craft level, up to the cap
            var old = RcFresh("SwordIron");
            // Ascension must add five levels, capped at ItemMarks.LevelCap; with a cap of 60,
            // level 58 becomes 60.
            int level0 = CraftLevel.Of(old);
            RcDo(old, 95, RcPlain, "PT_GlyphAscension");
            Req(CraftLevel.Of(old) == Mathf.Min(ItemMarks.LevelCap, level0 + 5),
                "ascension: level " + level0 + " -> " + CraftLevel.Of(old));

            // 15 ---- insufficient Potential
            var weak = RcFresh("SwordIron");
            // Leaves 10 current of 65 max, which is below Brokkr's cost for the refusal check.
            Potential.Set(weak, 10, 65);
            Req(!Craft.Prepare(weak, new[] { "PT_GlyphBrokkr" }, 5, RcPlain).Ok, "10 potential, Brokkr costs " + Defs.Glyph("PT_GlyphBrokkr").Cost + ": refused without Last Touch");
            // The Overdraft flag on forced is what allows a glyph to be paid for past the
            // remaining potential.
            var forced = RcPlain; forced.Overdraft = true;
            r = RcDo(weak, 96, forced, "PT_GlyphBrokkr");
            // An overdrawn forge must finish, and potential must clamp at 0 rather than go
            // negative.
            Req(r.Done && Potential.Current(weak) == 0,
                "Last Touch: done " + r.Done + ", potential clamps to " + Potential.Current(weak)
                + " (" + r.Why + ")");
            // At zero potential, even the overdraft must refuse a further glyph.
            Req(!Craft.Prepare(weak, new[] { "PT_GlyphReinforcement" }, 5, forced).Ok, "zero potential refused even with Last Touch");

            // 15b ---- gear.potential: the tier bonus of the affix, and a reroll in both directions.
            var potDef = LootCatalog.Affixes.FirstOrDefault(d => d.Id == "gear.potential");
            // If the affix is missing from the catalogue, this check fails and every sub-step
            // below is skipped.
            Req(potDef != null, "gear.potential is in the catalogue");
            if (potDef != null)
            {
                var ps = RcFresh("SwordIron");
                // A fixed seed makes each tier's draw the same on every run.
                var prng = new System.Random(7);

                // Replaces the potential affix on ps with the given tier, drawing its parameter
                // from that tier, then stamps the item so the potential values are updated.
                void Draw(string tier)
                {
                    var t = potDef.Tiers.First(x => x.Id == tier);
                    GearEnvelope.Set(ps, new GearEnvelope.Affix
                    {
                        Def = potDef.Id, Tier = tier, par = LootRoller.Draw(prng, t, potDef.Key)
                    });
                    LootAffixes.Stamp(ps);
                }

                Draw("T4");
                // At T4 the bonus must be 0.36 to 0.50, with max equal to round(65 × (1 + bonus));
                // a bonus of 0.40 gives 91, and on a fresh item current equals max.
                float bonus = Potential.Bonus(ps);
                Potential.Of(ps, out int curP, out int maxP);
                Req(bonus >= .36f && bonus <= .50f
                           && maxP == Mathf.RoundToInt(65f * (1f + bonus)) && curP == maxP,
                    "T4 potential affix +" + (bonus * 100).ToString("0") + "%: " + curP + "/" + maxP);

                // spend it all, so a reroll has somewhere to go
                Potential.Set(ps, 0, maxP);
                // Spending to zero makes any refund from a later reroll visible.
                Req(Potential.Current(ps) == 0, "spent to zero: " + Potential.Current(ps));

                // Dropping to T1 lowers the max but must give back nothing, so current stays 0.
                Draw("T1"); // a weaker tier: nothing comes back
                Potential.Of(ps, out int curLo, out int maxLo);
                Req(curLo == 0 && maxLo < maxP,
                    "reroll lower (T1, max " + maxLo + "): nothing comes back, potential " + curLo);

                // A T5 reroll is measured against the T4 max, not the T1 one: with maxP at 91 and
                // maxHi at 100, current must become 9.
                Draw("T5"); // a stronger tier: exactly the difference comes back
                Potential.Of(ps, out int curHi, out int maxHi);
                Req(maxHi > maxP && curHi == maxHi - maxP,
                    "reroll higher (T5, max " + maxHi + "): exactly the difference comes back, "
                    + curHi + " = " + maxHi + " - " + maxP);

                // The old record format still reads.
                var legacy = RcFresh("SwordIron");
                // A raw custom data value in the older format is written straight to the item; it
                // must read back as 40 current and 100 max.
                legacy.m_customData["pt.potential"] = "1:40:100";
                Potential.Of(legacy, out int lc, out int lm);
                Req(lc == 40 && lm == 100, "old record 1:40:100 reads as " + lc + "/" + lm);
            }

            // 16 ---- special jewels are not magic
            var rippled = Jewels.All.FirstOrDefault(k => k.Base == null);
            // Only jewels with no Base are checked here; if there are none, the check is skipped.
            if (rippled != null)
                Req(!Potential.Eligible(RcFresh(rippled.Id)), "special jewel " + rippled.Id + " is not for the anvil");

            // 16b ---- base jewels take Potential and can be forged.
            foreach (var b in Jewels.Bases.Take(2))
            {
                // Only the first two base jewels are forged, each from a fresh instance.
                var jewel = RcFresh(b.Id);
                Req(Potential.Eligible(jewel), "base jewel " + b.Id + " has potential "
                    + Potential.Current(jewel));

                // Pick an alloy that matches something in the jewel's forge pool, if any.
                var pool = LootRoller.ForgePool(jewel);
                // Takes the first active alloy that matches any affix in this jewel's forge pool;
                // with no match, the jewel is forged plain with the same seed.
                var alloy = Defs.ActiveAlloys.FirstOrDefault(a => pool.Any(a.ForgeMatches));
                var f = alloy != null ? RcDo(jewel, 41, RcPlain, alloy.Id) : RcDo(jewel, 41, RcPlain);
                var now = GearEnvelope.Of(jewel);
                // Every new affix must fit the jewel's tags, or have no Definition at all.
                Req(f.Done && Rarity.Of(jewel) == ItemRarity.Rare && now != null
                    && now.Affixes.Count > 0
                    && now.Affixes.All(a => a.Definition == null || a.Definition.FitsTags(ItemTags.Of(jewel))),
                    "base jewel forged" + (alloy != null ? " with " + alloy.Id : "")
                    + ": " + (now != null ? now.Affixes.Count : 0) + " properties, why " + f.Why);
                // Brokkr must be refused on a jewel even though the jewel takes potential.
                Req(!Craft.Prepare(jewel, new[] { "PT_GlyphBrokkr" }, 5, RcPlain).Ok, "Brokkr refused on a jewel");
            }

            // 17 ---- potential cost, the total rounded UP
            var cost = PotentialCost.Of(7, 0.10f, 0.15f, ArenaBumpsMax, false);
            // 50000 rolls on a fixed seed; their mean is only logged and is not part of the check.
            var r2 = new System.Random(5);
            long sum = 0;
            for (int i = 0; i < 50000; i++) sum += cost.Roll(r2, out _, out _);
            // Base 0 plus 7 at ×0.9 gives ceil(6.3) = 7 for normal, and the critical cost is
            // ceil(7 / 2) = 4.
            int normal = Mathf.CeilToInt((0 + 7) * 0.9f);
            Req(cost.Normal == normal && cost.Critical == Mathf.CeilToInt(normal / 2f),
                "cost (" + 0 + "+7)×0.9 -> " + cost.Normal + ", crit " + cost.Critical + ", mean "
                + (sum / 50000f).ToString("0.00"));

            // Tin: 2.25% unusual ore per ore unit.
            var tin = OreBonus.Chances("TinOre", 0f);
            // The chances from all entries for tin are summed and must come to 0.0225 within 1e-5.
            Req(Mathf.Abs(tin.Sum(x => x.Item2) - 0.0225f) < 1e-5f,
                "tin unusual ore per unit 2.25%");

            var ctx = new LootDrops.Context { Source = "elite", Stars = 1, Biome = "Meadows" };
            var lr = new System.Random(3);
            int gotGlyphs = 0;
            var ids = new HashSet<string>();
            // 20000 glyph rolls from a 1-star Meadows elite on seed 3; drops are counted and their
            // distinct ids collected.
            for (int i = 0; i < 20000; i++)
            {
                var id = GlyphLoot.Roll(ctx, lr);
                if (id != null) { gotGlyphs++; ids.Add(id); }
            }
            // Only Three Knots may drop, at a rate between 5% and 7% (1000 to 1400 of 20000).
            Req(ids.SetEquals(new[] { "PT_GlyphThreeKnots" }) && gotGlyphs > 1000 && gotGlyphs < 1400,
                "1-star elite in Meadows: " + gotGlyphs + "/20000 glyphs, only " + string.Join(",", ids));
            // The same Random continues for the creature rolls, and all 2000 of them must be null.
            ctx.Source = "creature";
            Req(Enumerable.Range(0, 2000).All(_ => GlyphLoot.Roll(ctx, lr) == null),
                "plain creatures never drop glyphs");

            // 18 ---- runes need no anvil
            var rune = RcFresh("SwordIron");
            // Runes are applied directly, with no anvil, and the potential must stay at 65.
            bool applied = RuneActions.Apply("PT_RuneOfSpark", rune, out string note, out string why2);
            Req(applied && Potential.Current(rune) == 65,
                "Rune of Spark is free: potential " + Potential.Current(rune) + " (" + (note ?? why2) + ")");

            // ---- 19 ---- the anvil as a block the player places
            yield return SelfTest.ToArena(p);

            Clear(p);
            // Full night while this runs; switched back off at the end.
            EnvMan.instance.m_debugTimeOfDay = true;
            // This fixed debug time only takes effect while debug time of day is on, and that is
            // switched off again before the end.
            EnvMan.instance.m_debugTime = 0.5f;
            // The anvil goes 2.2 units in front of the player, rotated to face it.
            var spot = p.transform.position + p.transform.forward * 2.2f;
            var anvilGo = UnityEngine.Object.Instantiate(Anvil.Prefab, spot,
                Quaternion.LookRotation(-p.transform.forward));
            yield return W(1f);

            var ct = anvilGo.GetComponent<Container>();
            // A null container short-circuits the check before Anvil.Is is called.
            Req(ct != null && Anvil.Is(ct) && Anvil.SlotsOf(ct) == 1, "anvil placed, 1 slot");

            var inv = p.GetInventory();
            // The bag gets 500 dust, 100 divine dust, five of each alloy and two of each of the
            // first eight glyphs.
            inv.AddItem("PT_AzuriteDust", 500, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            inv.AddItem("PT_DivineAzuriteDust", 100, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            foreach (var a in Defs.Alloys) inv.AddItem(a.Id, 5, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            foreach (var g in Defs.Glyphs.Take(8)) inv.AddItem(g.Id, 2, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            var blade = Give(p, "SwordIron");

            // The anvil stocks its own materials.
            ct.Interact(p, false, false);
            yield return W(ArenaFlat);
            // A diagnostic line only: it shows the anvil's contents and which crafting panel
            // children are active, without any check.
            SelfTest.Line("    anvil after open holds: " + string.Join(",",
                ct.GetInventory().GetAllItems().Select(x => x.m_dropPrefab?.name))
                + "; crafting panel: " + string.Join(",",
                Enumerable.Range(0, InventoryGui.instance.m_crafting.childCount)
                    .Select(i => InventoryGui.instance.m_crafting.GetChild(i).name
                        + (InventoryGui.instance.m_crafting.GetChild(i).gameObject.activeSelf ? "" : "(off)"))));
            // Read the owner bit at the moment of use, not minutes later.
            Req(Anvil.Open(ct), "anvil window open (owner " + ct.IsOwner() + ")");
            // The bag is copied to an array first, since Deposit changes the inventory while the
            // loop runs; each stockable item goes in as a whole stack.
            foreach (var it in inv.GetAllItems().ToArray())
                if (it.m_dropPrefab != null && Defs.Stockable(it.m_dropPrefab.name))
                    Anvil.Deposit(ct, inv, it, it.m_stack);

            var store = ct.GetComponent<Anvil.Store>();
            // The store must hold all 500 dust and all 5 ThunderCopper, with no dust left in the
            // bag.
            Req(store.Count("PT_AzuriteDust") == 500 && store.Count("PT_AlloyThunderCopper") == 5
                       && Anvil.InBag("PT_AzuriteDust") == 0,
                "stock: dust " + store.Count("PT_AzuriteDust") + ", ember " + store.Count("PT_AlloyThunderCopper"));

            // The sword is moved from the bag into the anvil container, where Anvil.Target reads
            // it.
            ct.GetInventory().MoveItemToThis(inv, blade);
            yield return W(.4f);
            yield return Shot("anvil-empty-choice", .6f);

            r = Craft.Commit(ct, new List<string> { "PT_AlloyThunderCopper" });
            var target = Anvil.Target(ct);
            // Forging with one alloy must take 35 dust (500 to 465) and one ThunderCopper (5 to
            // 4).
            Req(r.Done && store.Count("PT_AzuriteDust") == 465 && store.Count("PT_AlloyThunderCopper") == 4
                && Rarity.Of(target) == ItemRarity.Rare,
                "commit forge: dust " + store.Count("PT_AzuriteDust") + ", ember "
                + store.Count("PT_AlloyThunderCopper") + AgComma + Rarity.Of(target) + " (" + r.Why + ")");

            // A second alloy needs a second slot, unless the character brings extra slots.
            int extra = Craft.Me().ExtraSlots;
            // Extra slots from the character would let two alloys through, so the refusal is only
            // checked when there are none.
            if (extra == 0)
                Req(!Craft.Commit(ct, new List<string> { "PT_AlloyThunderCopper", "PT_AlloyAncestral" }).Done,
                    "two alloys refused on a 1-slot anvil");
            else
                Line("  two alloys on a 1-slot anvil: not checked, the character holds Runic Vise (+" + extra + " slot)");

            // The upgrade to a second slot costs 40 dust.
            inv.AddItem("Iron", 10, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            // The upgrade is given its iron and bark from the bag; the dust for it comes from the
            // anvil store.
            inv.AddItem("ElderBark", 10, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            long dustBefore = store.Count("PT_AzuriteDust");
            // The upgrade must raise the anvil to two slots and take exactly 40 dust from the
            // store.
            Req(Anvil.Upgrade(ct, out var up0) && Anvil.SlotsOf(ct) == 2
                && store.Count("PT_AzuriteDust") == dustBefore - 40, "upgrade to Iron Vise: slots "
                + Anvil.SlotsOf(ct) + " (" + up0 + ")");
            r = Craft.Commit(ct, new List<string> { "PT_AlloyThunderCopper", "PT_AlloyAncestral" });
            // A two-alloy forge must take another 40 dust: from 465, the upgrade leaves 425 and
            // the forge 385.
            Req(r.Done && store.Count("PT_AzuriteDust") == dustBefore - 40 - 40,
                "two alloys forge: dust " + store.Count("PT_AzuriteDust") + " (expected " + (dustBefore - 80) + ")");
            // Logs what the anvil holds and how many swords are in the bag, without checking them.
            SelfTest.Line("    anvil holds " + Anvil.Target(ct)?.m_dropPrefab?.name + ", bag swords "
                + inv.GetAllItems().Count(x => x.m_dropPrefab?.name == "SwordIron"));
            yield return Shot("anvil-after-forge", .6f);

            // Close the panel through the game's own UI before the anvil goes.
            InventoryGui.instance.Hide();
            yield return W(0.6f);

            // Empty the bag of stock and swords, so whatever comes back after the break is counted.
            foreach (var it in inv.GetAllItems().ToArray())
                if (it.m_dropPrefab != null && (Defs.Stockable(it.m_dropPrefab.name)
                    || it.m_dropPrefab.name == "SwordIron"))
                    inv.RemoveItem(it);
            // A separate copy of the stock, so the totals from before the break stay fixed after
            // the anvil is gone.
            var stockBefore = new Dictionary<string, long>(store.Read());
            SelfTest.Line("    stock before: " + string.Join(AgComma,
                store.Read().Select(kv => kv.Key + " " + kv.Value)));

            // Take note of anything already on the ground (debris, a droppack
            // from an earlier run) so the "spilled" count below measures this
            // test's spill and nothing else.
            var preIds = new HashSet<int>(
                UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(x => x.GetInstanceID()));
            // Removing the anvil starts the spill, and the long wait gives the drops time to
            // appear.
            anvilGo.GetComponent<WearNTear>().Remove(false);
            yield return W(9f);

            // Everything new on the ground, and everything in the bag, by prefab.
            var spilled = new Dictionary<string, int>();
            // Only drops that weren't on the ground before the break are counted, with stacks
            // summed per prefab name.
            foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (d.m_itemData?.m_dropPrefab != null && !preIds.Contains(d.GetInstanceID()))
                {
                    string key = d.m_itemData.m_dropPrefab.name;
                    spilled.TryGetValue(key, out int n);
                    spilled[key] = n + d.m_itemData.m_stack;
                }
            // Bag items are keyed with a "(bag)" suffix so they stay apart from ground drops of
            // the same prefab.
            foreach (var it in inv.GetAllItems())
                if (it.m_dropPrefab != null)
                {
                    string key = it.m_dropPrefab.name + "(bag)";
                    spilled.TryGetValue(key, out int n);
                    spilled[key] = n + it.m_stack;
                }
            SelfTest.Line("    spilled by id: " + string.Join(AgComma,
                spilled.Select(kv => kv.Key + " " + kv.Value)));

            // Every stock kind comes back exactly once; dust at least once.
            bool everyKind = true;
            // Dust only needs at least its stocked amount; every other kind must come back
            // exactly. For a stock of 5, four on the ground plus one in the bag passes, but 10
            // fails.
            foreach (var kv in new Dictionary<string, long>(stockBefore))
            {
                int got = (spilled.TryGetValue(kv.Key, out int onGround) ? onGround : 0)
                    + (spilled.TryGetValue(kv.Key + "(bag)", out int inBag) ? inBag : 0);
                if (kv.Key == "PT_AzuriteDust" ? got < kv.Value : got != kv.Value)
                {
                    everyKind = false;
                    SelfTest.Line("    " + kv.Key + ": " + got + " of " + kv.Value);
                }
            }
            // Bag swords were removed before the break, so exactly one sword in total must appear
            // across the ground and the bag.
            int swords = (spilled.TryGetValue("SwordIron", out int swordsOut) ? swordsOut : 0)
                + (spilled.TryGetValue("SwordIron(bag)", out int swordsBag) ? swordsBag : 0);
            Req(everyKind && swords == 1,
                "destroyed anvil spilled every stock kind exactly once and the sword (" + swords + ")");

            // Clears every drop within GbClear of the anvil spot, including any that were there
            // before the test.
            foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (Vector3.Distance(d.transform.position, spot) < GbClear)
                    ZNetScene.instance.Destroy(d.gameObject);

            // ---- 20 ---- veins: every active vein prefab is placed, on a real shape
            int cloned = 0;
            var live = new List<GameObject>();
            int firstVi = -1;
            // Veins whose ore is a retired material are left out of both the placing and the
            // count.
            var veinList = Veins.All.Where(v => !Defs.RetiredMaterial(v.Ore)).ToList();
            for (int vi = 0; vi < veinList.Count; vi++)
            {
                var vd = veinList[vi];
                var src = ZNetScene.instance.GetPrefab(vd.Id);
                if (src == null) { Line("  missing vein " + vd.Id); continue; }
                // A vein counts as shaped if any of its renderers matches the listed mesh names.
                // Stone, Mud and Obsidian shapes always pass, as long as the prefab has at least
                // one renderer.
                bool shaped = src.GetComponentsInChildren<Renderer>(true).Any(rn =>
                    rn.name.Contains("rock_a") ||
                    rn.transform.parent?.name == "rock_a" ||
                    rn.name == "default" ||
                    rn.name.StartsWith("crystal") || vd.Shape == Veins.Shape.Stone
                    || vd.Shape == Veins.Shape.Mud || vd.Shape == Veins.Shape.Obsidian);
                if (shaped) cloned++; else Line("  vein " + vd.Id + " on fallback shape");

                // The veins are spread evenly around a 6-unit circle; with four veins they sit 90
                // degrees apart.
                float ang = vi * Mathf.PI * 2f / veinList.Count;
                var where = p.transform.position + new Vector3(Mathf.Sin(ang), 0, Mathf.Cos(ang)) * 6f;
                // When no ground height is found, the vein keeps the player's height.
                if (ZoneSystem.instance.GetGroundHeight(where, out float h)) where.y = h;
                if (firstVi < 0) firstVi = vi;
                live.Add(UnityEngine.Object.Instantiate(src, where, Quaternion.identity));
            }
            Req(cloned == veinList.Count, "vein shapes " + cloned + "/" + veinList.Count);
            yield return W(1.5f);

            // ---- 21 ---- and they yield ore from their own table
            var first = live.FirstOrDefault();
            // Only the first placed vein is mined; if it has no Destructible, the mining check is
            // skipped.
            var dest = first != null ? first.GetComponent<Destructible>() : null;
            if (dest != null)
            {
                // A single pickaxe hit of 99999 at tool tier 5 is dealt on the player's behalf.
                var hit = new HitData { m_point = first.transform.position, m_toolTier = 5 };
                hit.m_damage.m_pickaxe = 99999f;
                hit.SetAttacker(p);
                // The drops already present are recorded, so only the ore from this hit is
                // counted.
                var before = new HashSet<int>(
                    UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(d => d.GetInstanceID()));
                dest.Damage(hit);
                yield return W(1.5f);
                int drops = 0;
                var instances = new HashSet<string>();
                // Each new ore drop is logged with its ZDO uid, and a uid seen before is flagged
                // as a repeat.
                foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (d.m_itemData?.m_dropPrefab?.name == veinList[firstVi].Ore
                        && !before.Contains(d.GetInstanceID()))
                    {
                        var nv = d.GetComponent<ZNetView>();
                        string uid = nv != null && nv.IsValid() ? nv.GetZDO().m_uid.ToString() : AgNone;
                        Line("    drop " + uid + " stack " + d.m_itemData.m_stack
                            + " at " + d.transform.position.ToString("F1")
                            + (instances.Add(uid) ? "" : " (same ZDO again)"));
                        drops += d.m_itemData.m_stack;
                    }
                // Ore that ended up in the bag is only logged here and isn't added to drops.
                foreach (var it in inv.GetAllItems())
                    if (it.m_dropPrefab?.name == veinList[firstVi].Ore) Line("    in bag " + it.m_stack);
                // The mined total must fall within the vein's Min to Max range.
                Req(drops >= veinList[firstVi].Min && drops <= veinList[firstVi].Max,
                    veinList[firstVi].Id + " mined: " + drops + " ore (" + veinList[firstVi].Min + "-" + veinList[firstVi].Max + ")");
            }

            // Veins already destroyed are null and skipped.
            foreach (var g in live)
                if (g != null) ZNetScene.instance.Destroy(g);
            // Restores the normal day cycle that was switched to debug time for the placed part of
            // the run.
            EnvMan.instance.m_debugTimeOfDay = false;
            yield return W(.1f);
            // The summary reports OK only when no check failed.
            Line("  runic1029: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
