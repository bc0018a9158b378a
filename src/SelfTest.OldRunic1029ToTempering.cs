/*
 * Runs a self-test coroutine over the runic crafting and loot systems and prints a PASS or FAIL
 * line for each check. The first part needs no world: it checks item prefabs, smelter recipes,
 * tier ids, envelope migration, potential accounting, glyph effects, cost rolls and drop rates.
 * After `ToArray(p)` it places an anvil in the arena. It then stocks the anvil, forges through
 * `Craft.Commit`, upgrades it, destroys it and counts what spills, before spawning and mining the
 * ore veins. The local `Pvp` counts failures in `bad`, and `ErrStart` and `ErrStop` bracket the
 * whole run, so the error summary is printed only at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// The checks run in a fixed order because later stages reuse earlier state. The arena steps
    /// need `ToArena` first, the anvil must be placed before it is stocked, and the spill count
    /// depends on the stock snapshot taken just before the anvil is destroyed.
    /// </summary>
    private static IEnumerator Script(Player p)
    {
        ErrStart();
        // Failure counter captured by `Pvp`. The final summary line prints "OK" only when it is
        // still zero.
        int bad = 0;

        // Records one check: a false `ok` increments `bad`, and the label is printed with a PASS
        // or FAIL prefix either way, so a failed run still shows every result.
        void Pvp(bool ok, string what)
        {
            if (!ok) bad++;
            Line((ok ? "  PASS " : "  FAIL ") + what);
        }

        var odb = ObjectDB.instance;

        // Every item needs its prefab and an icon.
        int items = 0, icons = 0;
        // Collects the ids to check: every alloy contributes both its own id and its ore id,
        // followed by each glyph id. If there are eleven alloys, as the smelter check below
        // expects, they supply 22 of the 38 ids.
        foreach (var id in RunicCraft.Defs.Alloys.SelectMany(a => new [] { a.Id, a.Ore }).Concat(RunicCraft.Defs.Glyphs.Select(g => g.Id)))
        {
            var go = odb.GetItemPrefab(id);
            // A missing prefab is logged and skipped, so it lowers `items` and the total check
            // fails without stopping the loop.
            if (go == null) { Line("  missing item " + id); continue; }
            items++;
            // An icon counts only when the icon array exists and its first entry is non-null. An
            // empty array gives null from `FirstOrDefault` and is not counted.
            if (go.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons?.FirstOrDefault() != null) icons++;
        }
        Pvp(items == 38 && icons == 38, "items " + items + "/38, icons " + icons + "/38");

        // What the smelter reads off the prefab, and how much ore it asks for.
        var smelter = ZNetScene.instance.GetPrefab("smelter").GetComponent<Smelter>();
        // Counts alloys that have a smelter conversion. The entry is found by comparing the input
        // item's shared name with the alloy's ore id, and it must then produce an item whose
        // shared name is the alloy id.
        int recipes = RunicCraft.Defs.Alloys.Count(a =>
        {
            // Only the first conversion whose input name matches is examined. If a second entry
            // exists for the same ore, its output is never looked at.
            var c = smelter.m_conversion.FirstOrDefault(cv => cv.m_from != null && cv.m_from.m_itemData.m_shared.m_name == a.Ore);
            return c != null && c.m_to != null && c.m_to.m_itemData.m_shared.m_name == a.Id;
        });
        // Beyond the 11 recipes, the smelter must use 2 fuel and 30 seconds per product.
        // `Mathf.Approximately` absorbs float rounding in the prefab values.
        Pvp(recipes == 11 && Mathf.Approximately(smelter.m_fuelPerProduct, 2f) && Mathf.Approximately(smelter.m_secPerProduct, 30f),
            "smelter: " + recipes + "/11 ore->alloy, fuel " + smelter.m_fuelPerProduct + ", " + smelter.m_secPerProduct + " s");

        // Which tier ids exist in the catalogue, and which of them belong to uniques.
        var allTierIds = new HashSet<string>();
        // Gathers every tier id from every affix definition into a set, so a tier shared by
        // several affixes is counted once.
        foreach (var def in LootCatalog.Affixes) foreach (var t in def.Tiers) allTierIds.Add(t.Id);
        var unique = allTierIds.Where(UniqueGear.IsUniqueTier).ToList();
        var rest = allTierIds.Where(t => !UniqueGear.IsUniqueTier(t)).ToList();
        var knownU = new HashSet<string>(UniqueGear.All.Select(u => u.TierId));

        // Non-unique tiers must be "T0" or have a number from 1 to 8 according to
        // `TierNames.Number`. The label prints the scheme and the sorted list so an out-of-range
        // id is visible.
        Pvp(rest.All(t => t == "T0" || (TierNames.Number(t) >= 1 && TierNames.Number(t) <= 8)),
            "catalog tiers (scheme " + LootCatalog.TierScheme + "): " + string.Join(",", rest.OrderBy(x => x)));
        // Each unique tier must belong to some entry of `UniqueGear.All`. Any that do not are
        // listed between the brackets in the label.
        Pvp(unique.All(knownU.Contains), "unique tiers: " + unique.Count + ", unknown: [" + string.Join(",", unique.Where(t => !knownU.Contains(t)).ToArray()) + "]");

        // An old envelope is migrated once: T3 becomes T6, T0 stays.
        var env5 = new GearEnvelope { ItemLevel = 50 };
        // Two affixes are encoded: one at T3, expected to be renamed, and one at T0, expected to
        // stay.
        env5.Affixes.Add(new GearEnvelope.Affix { Def = "x", Tier = "T3" });
        env5.Affixes.Add(new GearEnvelope.Affix { Def = "y", Tier = "T0" });
        env5.Extensions[0] = null;
        // The envelope goes through a full Encode/Decode round trip. The migration is observed
        // only on the decoded copy.
        var back = GearEnvelope.Decode(env5.Encode());
        Pvp(back.Affixes[0].Tier == "T6" && back.Affixes[1].Tier == "T0", "old envelope T3/T0 -> " + back.Affixes[0].Tier + "/" + back.Affixes[1].Tier);
        // Encoding and decoding the already migrated envelope again must keep T6. If the rename
        // were applied a second time, the tier would move past T6.
        var back2 = GearEnvelope.Decode(back.Encode());
        Pvp(back2.Affixes[0].Tier == "T6", "migrated envelope keeps T6 (no second rename): " + back2.Affixes[0].Tier);

        // A fresh weapon has full potential and nothing written yet.
        var fit = RcFresh("SwordIron");
        // `Potential.Of` returns the current and maximum values through `out` parameters. A fresh
        // iron sword must report 65/65 and have nothing stored yet (`Has` is false).
        Potential.Of(fit, out int fi, out int fm);
        Pvp(Potential.Eligible(fit) && fi == 65 && fm == 65 && !Potential.Has(fit), "new sword: potential " + fi + "/" + fm + ", nothing written");
        // A unique has no potential at all.
        var someUnique = odb.m_items.Select(x => x.name).FirstOrDefault(LootAffixes.HasUnique);
        if (someUnique != null) Pvp(!Potential.Eligible(RcFresh(someUnique)), "unique " + someUnique + " has no potential");

        // Forging with an alloy gives a rare with three prefixes and three suffixes.
        var aff = RcDo(fit, 11, RcPlain, "PT_AlloyEmberSteel");
        // The envelope is read back after the forge. The label uses `?.` so that a missing
        // envelope still prints, even though the check itself would then throw.
        var env = GearEnvelope.Of(fit);
        Pvp(aff.Done && Rarity.Of(fit) == ItemRarity.Rare && env.Count(LootCatalog.Place.Prefix) == 3 && env.Count(LootCatalog.Place.Suffix) == 3,
            "forge: rare " + Rarity.Of(fit) + ", " + env?.Count(LootCatalog.Place.Prefix) + "+" + env?.Count(LootCatalog.Place.Suffix) + ", why " + aff.Why);
        // Potential goes from 65 to 50, so this forge costs 15 and the alloy adds nothing.
        Pvp(Potential.Current(fit) == 50, "forge with Ember Steel costs the base 15 only (alloys are free): potential " + Potential.Current(fit));

        // Ember Steel should favour fire properties over a plain forge.
        int losingFire = 0, losingIdle = 0;
        var ember = RunicCraft.Defs.Alloy("PT_AlloyEmberSteel");
        // Each of the 200 rounds forges two fresh swords with the same seed (1000 + k), one with
        // Ember Steel and one without. The difference in fire counts can then be attributed to the
        // alloy.
        for (int k = 0; k < 200; k++)
        {
            var s = RcFresh("SwordIron");
            RcDo(s, 1000 + k, RcPlain, "PT_AlloyEmberSteel");
            // Counts affixes whose definition maps to the "fire" focus. Affixes with no resolved
            // definition are ignored.
            losingFire += GearEnvelope.Of(s).Affixes.Count(a => a.Definition != null && RunicCraft.Focus.OfId(a.Definition.Id) == "fire");

            var idle = RcFresh("SwordIron");
            RcDo(idle, 1000 + k, RcPlain);
            losingIdle += GearEnvelope.Of(idle).Affixes.Count(a => a.Definition != null && RunicCraft.Focus.OfId(a.Definition.Id) == "fire");
        }
        // Ember Steel must produce more than twice as many fire affixes as the plain forge. For
        // example, 130 against 60 passes, while 120 against 60 fails.
        Pvp(losingFire > losingIdle * 2, "Ember Steel favours fire properties: " + losingFire + " vs " + losingIdle + " in 200 forgings");

        // Three Knots leaves four properties.
        var rare = RcFresh("SwordIron");
        // Three Knots is applied to a fresh sword, and the resulting envelope must hold exactly
        // four affixes.
        var knots = RcDo(rare, 21, RcPlain, "PT_GlyphThreeKnots");
        Pvp(knots.Done && GearEnvelope.Of(rare).Affixes.Count == 4, "three knots: " + GearEnvelope.Of(rare)?.Affixes.Count + " properties");

        // Memory pins one of them.
        var pinned = RcFresh("SwordIron");
        RcDo(pinned, 31, RcPlain);
        // Records the affix definitions from the first forge (seed 31) so the Memory reforge (seed
        // 32) can be compared against them.
        var keepDefs = GearEnvelope.Of(pinned).Affixes.Select(a => a.Def).ToList();
        var mem = RcDo(pinned, 32, RcPlain, "PT_GlyphMemory");
        // After Memory, at least one earlier definition must remain, and the item must again carry
        // a full six affixes.
        Pvp(mem.Done && GearEnvelope.Of(pinned).Affixes.Count(a => keepDefs.Contains(a.Def)) >= 1 && GearEnvelope.Of(pinned).Affixes.Count == 6, "memory keeps one property");

        // Cleansing: no properties, same rarity, 25 potential spent, and an
        // empty item is refused.
        var magic = RcFresh("SwordIron");
        RcDo(magic, 41, RcPlain);
        // Potential and socket count are captured after the first forge, so the check measures
        // only the cost and effect of Cleansing.
        var potBefore = Potential.Current(magic);
        var socketsBefore = ItemSockets.Count(magic);
        var cleanse = RcDo(magic, 42, RcPlain, "PT_GlyphCleansing");
        // Cleansing must leave zero affixes, keep Rare rarity and the socket count, and lower
        // potential by exactly 25. For example, 50 becomes 25 after the earlier 15-point forge.
        Pvp(cleanse.Done && GearEnvelope.Of(magic).Affixes.Count == 0 && Rarity.Of(magic) == ItemRarity.Rare && Potential.Current(magic) == potBefore - 25 && ItemSockets.Count(magic) == socketsBefore,
            "cleansing: no properties, rarity kept, -25 potential");
        // The item is now empty, so `Craft.Prepare` must return not Ok for a second Cleansing.
        // Only `Prepare` is called here; nothing is committed.
        Pvp(!Craft.Prepare(magic, new [] { "PT_GlyphCleansing" }, 5, RcPlain).Ok, "cleansing refused on an empty item before payment");

        // Reinforcement: max durability scales, and the wear state keeps its share.
        var reinforced = RcFresh("SwordIron");
        // Durability is set to half of the maximum before reinforcing, so the check can confirm
        // that the worn share survives the rescaling.
        float maxBefore = reinforced.GetMaxDurability();
        reinforced.m_durability = maxBefore * 0.5f;
        RcDo(reinforced, 51, RcPlain, "PT_GlyphReinforcement");
        RcDo(reinforced, 52, RcPlain, "PT_GlyphReinforcement");
        // Two ×1.25 steps give ×1.5625, so a maximum of 200 should become about 312.5, within 0.5.
        // The current/max ratio must stay within 0.01 of 0.5.
        Pvp(Mathf.Abs(reinforced.GetMaxDurability() - maxBefore * 1.5625f) < 0.5f && Mathf.Abs(reinforced.m_durability / reinforced.GetMaxDurability() - 0.5f) < 0.01f,
            "reinforcement ×1.25 twice: " + maxBefore.ToString("0") + " -> " + reinforced.GetMaxDurability().ToString("0") + ", wear share kept");

        // Brokkr: quality +1 each time, and only one main glyph at a time.
        var bro = RcFresh("SwordIron");
        int qBefore = ItemQuality.Bonus(bro);
        RcDo(bro, 61, RcPlain, "PT_GlyphBrokkr");
        RcDo(bro, 62, RcPlain, "PT_GlyphBrokkr");
        // Each Brokkr must add one quality bonus level. Potential 5 corresponds to 65 minus two
        // costs of 30.
        Pvp(ItemQuality.Bonus(bro) == qBefore + 2 && Potential.Current(bro) == 5, "brokkr twice: quality +" + (ItemQuality.Bonus(bro) - qBefore) + ", potential " + Potential.Current(bro));
        // Only `Prepare` is called: two main glyphs together, or a main glyph combined with an
        // alloy, must each be refused.
        Pvp(!Craft.Prepare(bro, new [] { "PT_GlyphBrokkr", "PT_GlyphCleansing" }, 5, RcPlain).Ok, "two main glyphs refused");
        Pvp(!Craft.Prepare(bro, new [] { "PT_GlyphBrokkr", "PT_AlloyEmberSteel" }, 5, RcPlain).Ok, "alloy with a main glyph refused");

        // The Void glyph is a roll, so it is retried on seeds until it works;
        // the item then carries one phantom socket.
        var vd = RcFresh("SwordIron");
        int vdSeed = 70;
        bool rolled = false;
        // Tries seeds 70 through 119 on a fresh sword each time and keeps the first item where
        // Void both completed and succeeded. If none succeeds, `vd` stays the unmodified sword and
        // `rolled` stays false.
        while (vdSeed < 120 && !rolled)
        {
            var t = RcFresh("SwordIron");
            var o = RcDo(t, vdSeed, RcPlain, "PT_GlyphVoid");
            if (o.Done && o.Success) { vd = t; rolled = true; }
            vdSeed++;
        }
        // Three ordinary 'r' sockets are added after the Void roll, so a successful item should
        // total four sockets: one phantom and three normal.
        for (int k = 0; k < 3; k++) ItemSockets.Add(vd, 'r');
        Pvp(rolled && ItemSockets.Count(vd) == 4 && ItemSockets.Phantoms(vd) == 1 && ItemSockets.NormalKinds(vd).Length == 3,
            "void: kinds '" + ItemSockets.Kinds(vd) + "' (1 phantom + 3 ordinary)");
        // A sigil in the phantom socket survives an ordinary punch.
        ItemSockets.InsertAt(vd, "PT_SigilOfFire", 3);
        // The punch uses a fixed seed and both chances set to 0, and afterwards the sigil must
        // still be at index 3 with one phantom remaining.
        ItemSockets.Punch(vd, 'r', new System.Random(1), 0.0f, 0.0f);
        Pvp(ItemSockets.Contents(vd)[3] == "PT_SigilOfFire" && ItemSockets.Phantoms(vd) == 1,
            "phantom sigil survives a punch: " + ItemSockets.Kinds(vd));

        // Tempering raises the ranks.
        var tmp = RcFresh("SwordIron");
        RcDo(tmp, 81, RcPlain);
        // The tiers are recorded before Tempering so the log line can print them next to the tiers
        // afterwards.
        var ranksBefore = GearEnvelope.Of(tmp).Affixes.Select(a => a.Tier).ToList();
        var tempered = RcDo(tmp, 82, RcPlain, "PT_GlyphTempering");
        // Tempering produces only a log line, never a PASS or FAIL. The reason from `Why` is
        // printed, or "done" when it is null.
        Line("  tempering: " + string.Join(",", ranksBefore) + " -> " + string.Join(",", GearEnvelope.Of(tmp).Affixes.Select(a => a.Tier)) + " (" + (tempered.Why ?? "done") + ")");

        // Sifting drops one, unbinding one prefix keeps the other.
        var sift = RcFresh("SwordIron");
        RcDo(sift, 91, RcPlain);
        var siftDone = RcDo(sift, 92, RcPlain, "PT_GlyphSifting");
        // Sifting after a six-affix forge must leave five affixes.
        Pvp(siftDone.Done && GearEnvelope.Of(sift).Affixes.Count == 5, "sifting removes one");

        var unbind = RcFresh("SwordIron");
        RcDo(unbind, 93, RcPlain);
        var unbindDone = RcDo(unbind, 94, RcPlain, "PT_GlyphUnbindPrefix");
        // Unbinding a prefix must leave the split at 2 prefixes and 3 suffixes, so the suffixes
        // are untouched.
        Pvp(unbindDone.Done && GearEnvelope.Of(unbind).Count(LootCatalog.Place.Prefix) == 2 && GearEnvelope.Of(unbind).Count(LootCatalog.Place.Suffix) == 3, "unbinding prefix: 2+3");

        // Ascension: craft level +5, capped.
        var asc = RcFresh("SwordIron");
        int levelBefore = CraftLevel.Of(asc);
        RcDo(asc, 95, RcPlain, "PT_GlyphAscension");
        // The expected level is capped by `ItemMarks.LevelCap`. For example, with a cap of 50,
        // level 48 becomes 50 rather than 53.
        Pvp(CraftLevel.Of(asc) == Mathf.Min(ItemMarks.LevelCap, levelBefore + 5), "ascension: level " + levelBefore + " -> " + CraftLevel.Of(asc));

        // Last Touch spends what the item has; a zero refuses.
        var clamp = RcFresh("SwordIron");
        // Potential is forced to 10 out of 100 so that a 30-cost Brokkr cannot be afforded without
        // the overdraft option.
        Potential.Set(clamp, 10, 100);
        Pvp(!Craft.Prepare(clamp, new [] { "PT_GlyphBrokkr" }, 5, RcPlain).Ok, "10 potential, cost 30: refused without Last Touch");
        var with = RcPlain;
        with.Overdraft = true;
        // With `Overdraft` set, the same Brokkr goes through and potential must clamp to 0 instead
        // of going negative.
        var forced = RcDo(clamp, 96, with, "PT_GlyphBrokkr");
        Pvp(forced.Done && Potential.Current(clamp) == 0, "Last Touch: done, potential clamps to " + Potential.Current(clamp));
        // Once potential is 0, even the overdraft option must refuse further glyphs.
        Pvp(!Craft.Prepare(clamp, new [] { "PT_GlyphReinforcement" }, 5, with).Ok, "zero potential refused even with Last Touch");

        // The gear.potential affix raises the maximum; rerolling it gives back
        // only what was gained.
        var potDef = LootCatalog.Affixes.FirstOrDefault(d => d.Id == "gear.potential");
        Pvp(potDef != null, "gear.potential is in the catalogue");

        if (potDef != null)
        {
            var g = RcFresh("SwordIron");
            // A fixed seed keeps the three injected rolls reproducible from run to run.
            var prng = new System.Random(7);

            Inject(g, potDef.Id, "T5", prng);
            float before = Potential.Bonus(g);
            Potential.Of(g, out int bCur, out int bMax);
            // A T5 bonus must fall between 36% and 50%. The maximum must equal 65 × (1 + bonus),
            // rounded, and the current value must start full. For example, a bonus of 0.40 gives
            // 91/91.
            Pvp(before >= 0.36f && before <= 0.50f && bMax == Mathf.RoundToInt(65 * (1 + before)) && bCur == bMax,
                "T5 potential affix +" + (before * 100).ToString("0") + "%: " + bCur + "/" + bMax);

            // Spend it all.
            Potential.Set(g, 0, bMax);
            Pvp(Potential.Current(g) == 0, "spent to zero: " + Potential.Current(g));

            // Reroll lower: nothing comes back.
            Inject(g, potDef.Id, "T8", prng);
            Potential.Of(g, out int low, out int lowMax);
            // After rerolling to the lower T8 the maximum drops, and the current value must stay
            // at 0 rather than being refilled.
            Pvp(low == 0 && lowMax < bMax, "reroll lower (T8, max " + lowMax + "): nothing comes back, potential " + low);

            // Reroll higher: exactly the difference comes back.
            Inject(g, potDef.Id, "T4", prng);
            Potential.Of(g, out int high, out int highMax);
            // After rerolling to the higher T4, the current value must equal exactly the rise
            // above the T5 maximum. For example, 91 to 100 gives back 9.
            Pvp(highMax > bMax && high == highMax - bMax, "reroll higher (T4, max " + highMax + "): exactly the difference comes back, " + high + " = " + highMax + " - " + bMax);

            // An old record is read as it stands.
            var old = RcFresh("SwordIron");
            // Writes a raw record string straight into the item's custom data under
            // "pt.potential". The reader must return 40/100 from it.
            old.m_customData["pt.potential"] = "1:40:100";
            Potential.Of(old, out int oldCur, out int oldMax);
            Pvp(oldCur == 40 && oldMax == 100, "old record 1:40:100 reads as " + oldCur + "/" + oldMax);
        }

        // Special jewels are out of the anvil; the bases are not.
        var special = Jewels.All.FirstOrDefault(k => k.Base == null);
        if (special != null)
        {
            var jewel = RcFresh(special.Id);
            Pvp(!Potential.Eligible(jewel), "special jewel " + special.Id + " is not for the anvil");
        }

        // Only the first two base jewels are exercised, to keep this loop short.
        foreach (var k in Jewels.Bases.Take(2))
        {
            var jewel = RcFresh(k.Id);
            Pvp(Potential.Eligible(jewel), "base jewel " + k.Id + " has potential " + Potential.Current(jewel));

            // Forged with an alloy that matches what the forge can roll for it,
            // and every property must fit the jewel's tags.
            var pool = LootRoller.ForgePool(jewel);
            var alloy = RunicCraft.Defs.Alloys.FirstOrDefault(a => pool.Any(a.Matches));
            var res = alloy != null ? RcDo(jewel, 41, RcPlain, alloy.Id) : RcDo(jewel, 41, RcPlain);
            var env2 = GearEnvelope.Of(jewel);
            // A property with no resolved definition passes. Every other property must fit the
            // tags of the jewel it was rolled on.
            Pvp(res.Done && Rarity.Of(jewel) == ItemRarity.Rare && env2 != null && env2.Affixes.Count > 0 &&
                env2.Affixes.All(a => a.Definition == null || a.Definition.FitsTags(ItemTags.Of(jewel))),
                "base jewel forged" + (alloy != null ? " with " + alloy.Id : "") + ": " + (env2 != null ? env2.Affixes.Count : 0) + " properties, why " + res.Why);

            // A jewel refuses the main glyphs.
            Pvp(!Craft.Prepare(jewel, new [] { "PT_GlyphBrokkr" }, 5, RcPlain).Ok, "Brokkr refused on a jewel");
        }

        // The anvil cost: normal and critical amounts, and the mean over many rolls.
        var cost = PotentialCost.Of(7, 0.1f, 0.15f, 0.3f, false);
        var rng = new System.Random(5);
        long total = 0;
        for (int k = 0; k < 50000; k++) total += cost.Roll(rng, out _, out _);
        // Only `Normal` and `Critical` are checked. The mean roll is printed but not tested.
        Pvp(cost.Normal == 20 && cost.Critical == 10, "cost (15+7)×0.9 -> " + cost.Normal + ", crit " + cost.Critical + ", mean " + (total / 50000f).ToString("0.00"));

        var tin = RunicCraft.OreBonus.Chances("TinOre", 0);
        // The summed per-unit chances for tin ore at level 0 must equal 0.05 × 0.55 = 0.0275.
        Pvp(Mathf.Abs(tin.Sum(x => x.Item2) - 0.05f * 0.55f) < 0.00001f, "tin unusual ore per unit 2.75%");

        var ctx = new LootDrops.Context { Source = "elite", Stars = 1, Biome = "Meadows" };
        var lr = new System.Random(3);
        int dropped = 0;
        var kinds = new HashSet<string>();
        // 20,000 rolls for a one-star Meadows elite must drop only Three Knots, between 1,000 and
        // 1,400 times, which is a 5% to 7% rate.
        for (int k = 0; k < 20000; k++)
        {
            var id = RunicCraft.GlyphLoot.Roll(ctx, lr);
            if (id != null) { dropped++; kinds.Add(id); }
        }
        Pvp(kinds.SetEquals(new [] { "PT_GlyphThreeKnots" }) && dropped > 1000 && dropped < 1400,
            "1-star elite in Meadows: " + dropped + "/20000 glyphs, only " + string.Join(",", kinds));
        ctx.Source = "creature";
        // The same generator continues into 2,000 rolls with `Source` set to "creature", and every
        // one of them must return null.
        Pvp(Enumerable.Range(0, 2000).All(_ => RunicCraft.GlyphLoot.Roll(ctx, lr) == null), "plain creatures never drop glyphs");


        var runeItem = RcFresh("SwordIron");
        // `Apply` reports a note on success and an error otherwise. The label prints whichever is
        // non-null.
        bool applied = RuneActions.Apply("PT_RuneOfSpark", runeItem, out string note, out string runeErr);
        // The rune must leave a fresh sword's 65 potential untouched.
        Pvp(applied && Potential.Current(runeItem) == 65, "Rune of Spark is free: potential " + Potential.Current(runeItem) + " (" + (note ?? runeErr) + ")");

        // Into the arena for the anvil checks.
        yield return ToArena(p);

        // Place the anvil in front of the player at midday.
        Clear(p);
        // Debug time of day is switched on and pinned at 0.5. It is switched off again near the
        // end of the run.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        var anvilAt = p.transform.position + p.transform.forward * 2.2f;
        // The anvil is placed 2.2 units in front of the player and rotated to face back toward the
        // player.
        var anvilObject = UnityEngine.Object.Instantiate(RunicCraft.Anvil.Prefab, anvilAt, Quaternion.LookRotation(-p.transform.forward));
        yield return W(1f);

        var anvil = anvilObject.GetComponent<Container>();
        // The placed object must have a `Container` that `RunicCraft.Anvil.Is` accepts and that
        // starts with one slot.
        Pvp(anvil != null && RunicCraft.Anvil.Is(anvil) && RunicCraft.Anvil.SlotsOf(anvil) == 1, "anvil placed, 1 slot");

        // Fill the bag with dust, alloys and glyphs, and open the anvil.
        var bag = p.GetInventory();
        // Stocks 500 dust, 100 divine dust, 5 of every alloy and 2 each of the first eight glyphs.
        // The later counts (500, 5, 465, 4) assume these amounts.
        bag.AddItem("PT_AzuriteDust", 500, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
        bag.AddItem("PT_DivineAzuriteDust", 100, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
        foreach (var alloy in RunicCraft.Defs.Alloys) bag.AddItem(alloy.Id, 5, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
        foreach (var glyph in RunicCraft.Defs.Glyphs.Take(8)) bag.AddItem(glyph.Id, 2, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
        var sword = Give(p, "SwordIron");
        anvil.Interact(p, false, false);
        yield return W(ArenaFlat);

        // A diagnostic line only. It lists the anvil's contents and each crafting-panel child,
        // marking inactive children with "(off)".
        Line("    anvil after open holds: " + string.Join(",", anvil.GetInventory().GetAllItems().Select(x => x.m_dropPrefab?.name)) +
             "; crafting panel: " + string.Join(",", Enumerable.Range(0, InventoryGui.instance.m_crafting.childCount)
                 .Select(i => InventoryGui.instance.m_crafting.GetChild(i).name + (InventoryGui.instance.m_crafting.GetChild(i).gameObject.activeSelf ? "" : "(off)"))));
        Pvp(RunicCraft.Anvil.Open(anvil), "anvil window open (owner " + anvil.IsOwner() + ")");

        // The bag is copied with `ToArray` first, because `Deposit` removes items from the bag
        // while the loop runs.
        foreach (var it in bag.GetAllItems().ToArray())
            if (it.m_dropPrefab != null && RunicCraft.Defs.Stockable(it.m_dropPrefab.name))
                RunicCraft.Anvil.Deposit(anvil, bag, it, it.m_stack);

        var store = anvil.GetComponent<RunicCraft.Anvil.Store>();
        // After depositing, the store must hold all 500 dust and 5 Ember Steel, and the bag must
        // have none of the dust left.
        Pvp(store.Count("PT_AzuriteDust") == 500 && store.Count("PT_AlloyEmberSteel") == 5 && RunicCraft.Anvil.InBag("PT_AzuriteDust") == 0,
            "stock: dust " + store.Count("PT_AzuriteDust") + ", ember " + store.Count("PT_AlloyEmberSteel"));

        // Put the sword on the anvil.
        anvil.GetInventory().MoveItemToThis(bag, sword);
        yield return W(0.4f);

        yield return Shot("anvil-empty-choice", 0.6f);

        // Forging the sword on the anvil through `Commit` must take 35 dust (500 to 465) and one
        // Ember Steel, and leave a Rare item on the anvil.
        var commit = Craft.Commit(anvil, new List<string> { "PT_AlloyEmberSteel" });
        var produced = RunicCraft.Anvil.Target(anvil);
        Pvp(commit.Done && store.Count("PT_AzuriteDust") == 465 && store.Count("PT_AlloyEmberSteel") == 4 && Rarity.Of(produced) == ItemRarity.Rare,
            "commit forge: dust " + store.Count("PT_AzuriteDust") + ", ember " + store.Count("PT_AlloyEmberSteel") + ", " + Rarity.Of(produced) + " (" + commit.Why + ")");

        // A second alloy needs a second slot, unless the character holds Runic Vise.
        int vise = RunicCraft.Craft.Me().ExtraSlots;
        if (vise == 0)
            Pvp(!Craft.Commit(anvil, new List<string> { "PT_AlloyEmberSteel", "PT_AlloyRimeSteel" }).Done, "two alloys refused on a 1-slot anvil");
        else
            Line("  two alloys on a 1-slot anvil: not checked, the character holds Runic Vise (+" + vise + " slot)");

        // Upgrade to two slots.
        bag.AddItem("Iron", 10, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
        bag.AddItem("ElderBark", 10, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
        long dustBefore = store.Count("PT_AzuriteDust");
        Pvp(RunicCraft.Anvil.Upgrade(anvil, out string up) && RunicCraft.Anvil.SlotsOf(anvil) == 2 && store.Count("PT_AzuriteDust") == dustBefore - 40, "upgrade to Iron Vise: slots " + RunicCraft.Anvil.SlotsOf(anvil) + " (" + up + ")");

        // With two slots, a two-alloy forge must succeed and take another 40 dust, for a total of
        // 80 below `dustBefore`.
        commit = Craft.Commit(anvil, new List<string> { "PT_AlloyEmberSteel", "PT_AlloyRimeSteel" });
        Pvp(commit.Done && store.Count("PT_AzuriteDust") == dustBefore - 40 - 40, "two alloys forge: dust " + store.Count("PT_AzuriteDust") + " (expected " + (dustBefore - 40 - 40) + ")");

        Line("    anvil holds " + RunicCraft.Anvil.Target(anvil)?.m_dropPrefab?.name + ", bag swords " + bag.GetAllItems().Count(x => x.m_dropPrefab?.name == "SwordIron"));

        yield return Shot("anvil-after-forge", 0.6f);

        InventoryGui.instance.Hide();
        yield return W(0.6f);

        // Empty the bag of stock and swords, and note what the anvil holds.
        foreach (var it in bag.GetAllItems().ToArray())
            if (it.m_dropPrefab != null && (RunicCraft.Defs.Stockable(it.m_dropPrefab.name) || it.m_dropPrefab.name == "SwordIron"))
                bag.RemoveItem(it);
        // A copy of the store's contents taken before destruction. It becomes the reference for
        // the conservation check.
        var stock = new Dictionary<string, long>(store.Read());

        Line("    stock before: " + string.Join(", ", store.Read().Select(kv => kv.Key + " " + kv.Value)));
        // Destroy the anvil; what it held should drop around it.
        var preDrops = new HashSet<int>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(x => x.GetInstanceID()));
        anvilObject.GetComponent<WearNTear>().Remove();
        yield return W(9f);

        // Count the new drops and the bag, by prefab.
        var found_at = new Dictionary<string, int>();
        // New drops are summed by prefab name. The same loop then adds bag items under keys ending
        // in "(bag)", keeping the two sources separate.
        foreach (var it in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (it.m_itemData?.m_dropPrefab != null && !preDrops.Contains(it.GetInstanceID()))
            { string n = it.m_itemData.m_dropPrefab.name;           found_at.TryGetValue(n, out int c); found_at[n] = c + it.m_itemData.m_stack; }
        foreach (var it in bag.GetAllItems())
            if (it.m_dropPrefab != null) { string n = it.m_dropPrefab.name + "(bag)"; found_at.TryGetValue(n, out int c); found_at[n] = c + it.m_stack; }
        Line("    spilled by id: " + string.Join(", ", found_at.Select(kv => kv.Key + " " + kv.Value)));

        // Every stock kind must come back exactly once; dust at least in full.
        var pre = new Dictionary<string, long>(stock);
        bool conserved = true;
        foreach (var kv in pre)
        {
            // A stock kind's total is the sum of its ground drops and its bag entries. A key that
            // is absent in either place counts as 0.
            int here = (found_at.TryGetValue(kv.Key, out int a) ? a : 0) + (found_at.TryGetValue(kv.Key + "(bag)", out int b) ? b : 0);
            bool share = kv.Key == "PT_AzuriteDust";
            // Dust may come back in larger amounts than it was stocked. Every other stock kind
            // must match its pre-destruction count exactly.
            bool same  = share ? here >= kv.Value : here == kv.Value;
            if (!same) { conserved = false; Line("    " + kv.Key + ": " + here + " of " + kv.Value); }
        }
        // The forged sword must turn up exactly once, counting both the ground and the bag.
        int forged = (found_at.TryGetValue("SwordIron", out int f) ? f : 0) + (found_at.TryGetValue("SwordIron(bag)", out int fb) ? fb : 0);
        Pvp(conserved && forged == 1, "destroyed anvil spilled every stock kind exactly once and the sword (" + forged + ")");

        // Clear away what was spilled.
        foreach (var it in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (Vector3.Distance(it.transform.position, anvilAt) < 12f) ZNetScene.instance.Destroy(it.gameObject);

        // Veins: every prefab should use one of the known shapes. They are
        // placed in a ring around the player.
        int shaped = 0;
        var veins = new List<GameObject>();
        // Holds the index of the first vein whose prefab was found. Missing veins are skipped
        // before they reach `veins`, so this index matches `veins[0]`.
        int firstVein = -1;
        for (int i = 0; i < RunicCraft.Veins.All.Count; i++)
        {
            var vein = RunicCraft.Veins.All[i];
            var prefab = ZNetScene.instance.GetPrefab(vein.Id);
            if (prefab == null) { Line("  missing vein " + vein.Id); continue; }

            var rends = prefab.GetComponentsInChildren<Renderer>(true);
            // A vein counts as shaped if any renderer matches a rock_a, "default" or crystal name.
            // Veins whose Shape is Moss, Mud or Obsidian pass as long as they have at least one
            // renderer.
            if (rends.Any(r => r.name.Contains("rock_a") || r.transform.parent?.name == "rock_a" ||
                               r.name == "default" || r.name.StartsWith("crystal") || vein.Shape == RunicCraft.Veins.Shape.Moss ||
                               vein.Shape == RunicCraft.Veins.Shape.Mud || vein.Shape == RunicCraft.Veins.Shape.Obsidian))
                shaped++; else Line("  vein " + vein.Id + " on fallback shape");

            // Each vein sits on a ring of radius 6 at angle i·2π/N. For example, with N = 8 and i
            // = 2, the angle is π/2, which puts the vein 6 units along +x.
            var pos = p.transform.position + new Vector3(Mathf.Sin(i * Mathf.PI * 2 / RunicCraft.Veins.All.Count), 0f, Mathf.Cos(i * Mathf.PI * 2 / RunicCraft.Veins.All.Count)) * 6f;
            // The vein is snapped to the ground height when one is found. Otherwise the player's
            // own height is kept.
            if (ZoneSystem.instance.GetGroundHeight(pos, out float h)) pos.y = h;
            if (firstVein < 0) firstVein = i;
            veins.Add(UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity));
        }
        Pvp(shaped == RunicCraft.Veins.All.Count, "vein shapes " + shaped + "/" + RunicCraft.Veins.All.Count);
        yield return W(1.5f);

        // Mine the first vein with a pickaxe hit from the player.
        var vein0 = veins.FirstOrDefault();
        var dest = vein0 != null ? vein0.GetComponent<Destructible>() : null;
        if (dest != null)
        {
            // Tool tier 5 with 99,999 pickaxe damage, attributed to the player, is meant to
            // destroy the vein in a single hit.
            var hit = new HitData { m_point = vein0.transform.position, m_toolTier = 5 };
            hit.m_damage.m_pickaxe = 99999f;
            hit.SetAttacker(p);

            var preMine = new HashSet<int>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(d => d.GetInstanceID()));
            dest.Damage(hit);
            yield return W(1.5f);

            int ore = 0;
            var seen = new HashSet<string>();
            foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (d.m_itemData?.m_dropPrefab?.name == RunicCraft.Veins.All[firstVein].Ore && !preMine.Contains(d.GetInstanceID()))
                {
                    var zn = d.GetComponent<ZNetView>();
                    string id = zn != null && zn.IsValid() ? zn.GetZDO().m_uid.ToString() : "none";
                    Line("    drop " + id + " stack " + d.m_itemData.m_stack + " at " + d.transform.position.ToString("F1") + (seen.Add(id) ? "" : " (same ZDO again)"));
                    ore += d.m_itemData.m_stack;
                }
            // Ore that ended up in the bag is only logged. It does not count toward `ore`.
            foreach (var d in bag.GetAllItems())
                if (d.m_dropPrefab?.name == RunicCraft.Veins.All[firstVein].Ore) Line("    in bag " + d.m_stack);
            // The mined total must lie within the vein's inclusive Min to Max range.
            Pvp(ore >= RunicCraft.Veins.All[firstVein].Min && ore <= RunicCraft.Veins.All[firstVein].Max,
                RunicCraft.Veins.All[firstVein].Id + " mined: " + ore + " ore (" + RunicCraft.Veins.All[firstVein].Min + "-" + RunicCraft.Veins.All[firstVein].Max + ")");
        }

        // Spawned veins are destroyed, and the `null` check skips any that are already gone, such
        // as the mined one. Debug time is switched off afterwards.
        foreach (var v in veins) if (v != null) ZNetScene.instance.Destroy(v);
        EnvMan.instance.m_debugTimeOfDay = false;
        yield return W(0.1f);

        // The summary reports either "OK" or the number of failed checks, followed by the error
        // count gathered since `ErrStart`.
        Line("  runic1029: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
