/*
 * Runs a coroutine check of item corruption against a live player: it clears the inventory, gives
 * items, forces specific corruption outcomes and verifies rarity, affixes, base item and corrupted
 * state. It then samples 4000 unforced corruptions to compare outcome shares with expected
 * percentages, and confirms a unique jewel's path-stat pool holds the endurance threshold and can
 * roll it. One seeded random source feeds every roll, and a shared failure counter is passed by
 * reference to each check and summarised at the end.
 */
using PassiveTree.Loot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    // Forces the outcome and corrupts with the step's own random generator, through Corrupt directly.
    private static ItemCorruption.Outcome ForceCorrupt(ItemDrop.ItemData it, ItemCorruption.Outcome o, System.Random rng)
    {
        ItemCorruption.Forced = o;
        return ItemCorruption.Corrupt(it, rng, true, false);
    }

    // The outcome's share of 4000 counted corruptions, in percent; one that never came up reads 0.
    private static float Pct(ItemCorruption.Outcome o, ref Dictionary<ItemCorruption.Outcome, int> counts)
    {
        return (counts.TryGetValue(o, out var c) ? c : 0) * 100f / 4000f;
    }

    private static IEnumerator Corrupt1021Step(Player p)
    {
        // Paired with ErrStop at the end, which yields the text logged as errors.
        ErrStart();
        int bad = 0;
        // The fixed seed makes runs repeatable, and because every section draws from this one
        // instance, adding or reordering rolls shifts the results of all later sections.
        var rng = new System.Random(1488);
        Clear(p);
        // This is the only wait before the closing yield break, so every check after it runs
        // within a single resumption.
        yield return W(ArenaBumpsMax);
        // fill: a Rare appears
        ItemDrop.ItemData sword = Give(p, "SwordIron");
        // The sword is first rolled as Magic so that Fill has something to promote to Rare, and
        // the affix count is read only after this roll.
        LootRoller.Generate(sword, 150, ItemRarity.Magic, 0, rng, "selftest", out _);
        int affixesBefore = Affixes(sword);
        var before = Rarity.Of(sword);
        var o = ForceCorrupt(sword, ItemCorruption.Outcome.Fill, rng);
        var env_ = GearEnvelope.Of(sword);
        // With no envelope both counts fall back to zero, so the prefix and suffix limits still
        // pass and only the other conditions can fail.
        var pre = env_?.Count(LootCatalog.Place.Prefix) ?? 0;
        var suf = env_?.Count(LootCatalog.Place.Suffix) ?? 0;
        Check(o == ItemCorruption.Outcome.Fill && Rarity.Of(sword) == ItemRarity.Rare && Affixes(sword) > affixesBefore && ItemCorruption.Is(sword) && pre <= LootCatalog.MaxPrefixes && suf <= LootCatalog.MaxSuffixes,
            $"t1488 fill: {before} with {affixesBefore} affixes -> {Rarity.Of(sword)} with {Affixes(sword)} ({pre} prefixes / {suf} suffixes of {LootCatalog.MaxPrefixes}/{LootCatalog.MaxSuffixes}), outcome {o}, corrupted {ItemCorruption.Is(sword)}", ref bad);

        // Fill on a Unique falls back to a reshape
        ItemDrop.ItemData beltU = Give(p, "PT_BeltHelsTribute");
        // When Give returns null, the outcome is the enum default and the check fails through its
        // null test instead of throwing.
        var oU = beltU != null ? ForceCorrupt(beltU, ItemCorruption.Outcome.Fill, rng) : default(ItemCorruption.Outcome);
        Check(beltU != null && oU == ItemCorruption.Outcome.Reshape && Rarity.Of(beltU) == ItemRarity.Unique,
            $"t1488 fill on a unique belt falls back to «properties change»: outcome {oU}, rarity {(beltU != null ? Rarity.Of(beltU).ToString() : "-")}", ref bad);

        ItemDrop.ItemData jewel = Give(p, "PT_Jewel_TrailOfTheFirstAntler");
        // The name is captured before corruption because a Transform must end on a different
        // prefab.
        var jName = PrefabName(jewel);
        var o2 = jewel != null ? ForceCorrupt(jewel, ItemCorruption.Outcome.Transform, rng) : default(ItemCorruption.Outcome);
        Check(jewel != null && o2 == ItemCorruption.Outcome.Transform && PrefabName(jewel) != jName && Jewels.Is(jewel) && Rarity.Of(jewel) == ItemRarity.Unique && LootAffixes.Rolled_(jewel) && ItemCorruption.Is(jewel),
            $"t1488 transform unique jewel: {jName} -> {PrefabName(jewel)} ({ItemCorruption.LastDetail}), jewel {Jewels.Is(jewel)}, unique {Rarity.Of(jewel)}, rolled {LootAffixes.Rolled_(jewel)}, outcome {o2}", ref bad);

        ItemDrop.ItemData belt = Give(p, "PT_BeltHelsTribute");
        var beltName = PrefabName(belt);
        // The item type is captured as a nullable so the check can require that a transform keeps
        // the same kind of item.
        var kindBefore = belt?.m_shared?.m_itemType;
        var o3 = belt != null ? ForceCorrupt(belt, ItemCorruption.Outcome.Transform, rng) : default(ItemCorruption.Outcome);
        Check(belt != null && o3 == ItemCorruption.Outcome.Transform && PrefabName(belt) != beltName
            && belt.m_shared.m_itemType == kindBefore && Rarity.Of(belt) == ItemRarity.Unique,
            $"t1488 transform unique belt: {beltName} -> {PrefabName(belt)}, same kind {belt != null && belt.m_shared.m_itemType == kindBefore}, outcome {o3}", ref bad);

        // transform a rare sword: same base, rerolled affixes
        ItemDrop.ItemData sword2 = Give(p, "SwordIron");
        LootRoller.Generate(sword2, 150, ItemRarity.Rare, 0, rng, "selftest", out _);
        // Each affix is flattened to definition:tier so the before and after strings differ
        // whenever any affix or tier changed.
        var affixesBefore2 = string.Join(",", (GearEnvelope.Of(sword2).Affixes).Select(a => a.Def + ":" + a.Tier).ToArray());
        var o4 = ForceCorrupt(sword2, ItemCorruption.Outcome.Transform, rng);
        var affixesAfter = string.Join(",", (GearEnvelope.Of(sword2)?.Affixes ?? new List<GearEnvelope.Affix>()).Select(a => a.Def + ":" + a.Tier).ToArray());
        Check(o4 == ItemCorruption.Outcome.Transform && PrefabName(sword2) == "SwordIron" && affixesBefore2 != affixesAfter && Affixes(sword2) > 0,
            $"t1488 transform rare sword: base {PrefabName(sword2)}, {affixesBefore2}  ->  {affixesAfter}, outcome {o4}", ref bad);

        // Outcome shares: 4000 corruptions of one item with the real weights
        var counts = new Dictionary<ItemCorruption.Outcome, int>();
        ItemDrop.ItemData probe = Give(p, "SwordIron");
        LootRoller.Generate(probe, 150, ItemRarity.Rare, 0, rng, "selftest", out _);
        for (var i = 0; i < 4000; i++)
        {
            var copy = probe.Clone();
            // Gives every copy its own dictionary filled from the probe's, so each trial starts
            // from the probe's state and leaves the probe untouched.
            copy.m_customData = new Dictionary<string, string>(probe.m_customData);
            var outcome = ItemCorruption.Corrupt(copy, rng, true, false);
            // Missing keys start at zero, so only outcomes that actually occurred appear in the
            // tally.
            counts[outcome] = (counts.TryGetValue(outcome, out var c) ? c : 0) + 1;
        }
        // Shares are count times 100 over 4000; for example, 680 fills print as 17%.
        Line($"  t1488 outcome shares over {4000}: {string.Join(AgComma, counts.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + " " + (kv.Value * 100f / 4000f).ToString("0.#") + "%").ToArray())}");
        // Tolerances are strict: Fill must land above 14 and below 20 percent, while Transform and
        // Destroy must land above 3 and below 7.
        Check(Mathf.Abs(Pct(ItemCorruption.Outcome.Fill, ref counts) - 17) < 3 && Mathf.Abs(Pct(ItemCorruption.Outcome.Transform, ref counts) - 5) < 2 && Mathf.Abs(Pct(ItemCorruption.Outcome.Destroy, ref counts) - 5) < 2,
            $"t1488 fill {Pct(ItemCorruption.Outcome.Fill, ref counts):0.#}% (17), transform {Pct(ItemCorruption.Outcome.Transform, ref counts):0.#}% (5), destroy {Pct(ItemCorruption.Outcome.Destroy, ref counts):0.#}% (5)", ref bad);
        // Only the probe was placed in the inventory; the clones were never given.
        p.GetInventory().RemoveItem(probe);

        // t1492: the Trail of the First Antler's path-stat pool holds the endurance threshold,
        // and a rolled jewel can land on it
        var line = UniqueItems.Find("PT_Jewel_TrailOfTheFirstAntler")?.Lines.FirstOrDefault(l => l.Affix == "jewel.path-stat");
        // A pool entry matches when its reference begins with the stat key followed by the '|'
        // separator.
        var entry = line?.Pool.FirstOrDefault(x => x.Ref.StartsWith(Stat.SteadfastThresholdFlat + "|"));
        Check(entry != null, $"t1492 Trail of the First Antler pool has the endurance threshold: {(entry != null ? $"{entry.Min}-{entry.Max} per passive" : "no")} (pool of {(line != null ? line.Pool.Count : 0)})", ref bad);
        string rolledAmount = null;
        // Stops at the first jewel that rolls the threshold or after 300 attempts, and also stops
        // early if Give returns null.
        for (int i = 0; i < 300 && rolledAmount == null; i++)
        {
            var g = Give(p, "PT_Jewel_TrailOfTheFirstAntler");
            if (g == null) break;
            LootAffixes.EnsureRolled(g);
            var rolled = LootAffixes.Of(g).FirstOrDefault(x => x.Ref != null && x.Ref.StartsWith(Stat.SteadfastThresholdFlat + "|"));
            // A hit whose id is unknown to Find still ends the loop, recorded as "?".
            if (rolled != null) rolledAmount = LootAffixes.Find(rolled.Id) != null ? rolled.Value.ToString("0.##") : "?";
            // Each trial jewel is removed so the attempts do not accumulate in the inventory.
            p.GetInventory().RemoveItem(g);
        }
        Check(rolledAmount != null, $"t1492 an Antler rolled the endurance threshold within 300: value {rolledAmount ?? "-"}", ref bad);
        Clear(p);

        Line($"  corrupt1021: {(bad == 0 ? "OK" : bad + " problem(s)")}");
        Line($"  errors: {ErrStop()}");
        yield break;
    }
}
