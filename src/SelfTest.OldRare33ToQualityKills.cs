/*
 * Three in-game checks on loot and combat, each a coroutine that prints result lines for the
 * player. Rare33 rolls many items from fixed seeds and checks the 3+3 affix limit on rares, the
 * Ascent climb, the Jarl rune raising magic to rare, and which affix counts Crimson Seal accepts.
 * Falloff spawns a dummy at set distances, hits it, and compares the factor recorded in
 * RangedFalloff.Last with RangedFalloff.Factor. QualityKills adds dev affixes for quantity and
 * rarity and tallies simulated kills without gating anything. Rare33 and Falloff count problems
 * through Gate and wrap their work in ErrStart/ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    // In-game checks, run as coroutines in front of the player.
    public static partial class SelfTest
    {
        /// <summary>
        /// seen counts problems and is passed by ref to Gate and RollItem; the final line reports
        /// OK only when it is still zero.
        /// </summary>
        public static IEnumerator Rare33(Player p)
        {
            ErrStart();
            var seen = 0;
            // Rows is called with no mods here and again after the rolls, so this check runs with
            // no test modifiers set through Rows.
            Clear(p); Rows(Array.Empty<Mod>());
            LootCatalog.Ensure();
            var names = new[] { "AxeFlint", "Bow", "ShieldWood", "ArmorLeatherChest" };
            // A fixed seed makes every roll in this check repeat from run to run.
            var rng = new System.Random(110533);
            Gate(LootCatalog.MaxPrefixes == 3 && LootCatalog.MaxSuffixes == 3,
                $"catalog limits {LootCatalog.MaxPrefixes}/{LootCatalog.MaxSuffixes} (want 3/3)", ref seen);
            Gate(LootRoller.Capacity(ItemRarity.Rare, LootCatalog.Place.Prefix) == 3
                 && LootRoller.Capacity(ItemRarity.Rare, LootCatalog.Place.Suffix) == 3
                 && LootRoller.Capacity(ItemRarity.Magic, LootCatalog.Place.Prefix) == 1,
                "capacity: rare 3+3, magic stays 1+1", ref seen);

            // Buckets are indexed by total affix count; the clamp keeps any count in range, so a
            // total of 12 would land in bucket 9 instead of throwing.
            var counts = new int[10];
            var sawMix = true;
            foreach (var prefab in names)
                for (var i = 0; i < 300; i++)
                {
                    var ind = RollItem(prefab, ItemRarity.Rare, rng, ref seen);
                    // RollItem can return an item that is not rare, and such items are skipped so
                    // they cannot count against the rare bounds.
                    if (Rarity.Of(ind) != ItemRarity.Rare) continue;
                    var total = PrefixCount(ind) + SuffixCount(ind);
                    counts[Mathf.Clamp(total, 0, 9)]++;
                    // One rare outside the limits, such as 4 prefixes with 1 suffix or a total of
                    // 2, turns sawMix false for good.
                    sawMix &= PrefixCount(ind) <= 3 && SuffixCount(ind) <= 3 && total >= 3 && total <= 6;
                }
            Line($"  rolled rare items by affix count: 3:{counts[3]} 4:{counts[4]} 5:{counts[5]} 6:{counts[6]}");
            // counts[6] > 0 requires at least one of the up to 1200 rolled rares to land on
            // exactly 3+3.
            Gate(sawMix && counts[6] > 0, "the roll: 3-6 affixes, never past 3+3, six do occur", ref seen);

            // The Ascent, from a rare cut down to 3 affixes: it climbs, but never past 3+3.
            var full = 0; var seen3 = 0;
            var boundOk = true;
            foreach (var prefab in names)
                for (var i = 0; i < 30; i++)
                {
                    var ind = RollItem(prefab, ItemRarity.Rare, rng, ref seen);
                    if (Rarity.Of(ind) != ItemRarity.Rare) continue;
                    // Cutting the item to 3 affixes first makes Ascend climb from a low start, so
                    // the bound is tested over a long climb.
                    ForceAffixCount(ind, 3);
                    Ascend(ind);
                    seen3++;
                    boundOk &= PrefixCount(ind) <= 3 && SuffixCount(ind) <= 3;
                    if (PrefixCount(ind) == 3 && SuffixCount(ind) == 3) full++;
                }
            Gate(boundOk && full > 0, $"Ascent from 3 affixes: {full} of {seen3} reached 3+3, none past it", ref seen);

            // A found magic is raised to rare by the Jarl and then climbs.
            var fullM = 0; var seenM = 0;
            var boundM = true;
            foreach (var prefab in names)
                for (var i = 0; i < 30; i++)
                {
                    var ind = RollItem(prefab, ItemRarity.Magic, rng, ref seen);
                    // Short-circuit order means Apply runs only on a magic item the rune accepts;
                    // items failing any step are skipped and not counted in seenM.
                    if (Rarity.Of(ind) != ItemRarity.Magic || !RuneActions.CanTarget("PT_RuneOfJarl", ind)
                        || !RuneActions.Apply("PT_RuneOfJarl", ind, out _, out _)) continue;
                    seenM++;
                    boundM &= Rarity.Of(ind) == ItemRarity.Rare;        // the Jarl makes it rare
                    Ascend(ind);
                    boundM &= PrefixCount(ind) <= 3 && SuffixCount(ind) <= 3;
                    if (PrefixCount(ind) == 3 && SuffixCount(ind) == 3) fullM++;
                }
            Gate(boundM && fullM > 0,
                $"Jarl raises to rare, Ascent goes on: {fullM} of {seenM} reached 3+3, none past it", ref seen);

            // And Crimson Seal: a rare with six affixes is taken, one with five is not.
            ItemDrop.ItemData ddrop = null;
            // Up to 200 rolls look for a rare that Ascend brings to 3+3; if none appears, ddrop
            // stays null, the next gate fails and the five-affix check is skipped.
            for (var tries = 0; tries < 200 && ddrop == null; tries++)
            {
                var ind = RollItem("AxeFlint", ItemRarity.Rare, rng, ref seen);
                if (Rarity.Of(ind) != ItemRarity.Rare) continue;
                Ascend(ind);
                if (PrefixCount(ind) == 3 && SuffixCount(ind) == 3) ddrop = ind;
            }
            Gate(ddrop != null && RuneActions.CanTarget("PT_RuneOfCrimsonSeal", ddrop),
                 "Crimson Seal takes a rare item with six properties", ref seen);
            if (ddrop != null)
            {
                // The same accepted item is cut to five affixes, so the affix count is the only
                // change between the two checks.
                ForceAffixCount(ddrop, 5);
                Gate(!RuneActions.CanTarget("PT_RuneOfCrimsonSeal", ddrop),
                     "Crimson Seal refuses five: a full set is 3+3 now", ref seen);
            }

            yield return W(0.1f);
            Clear(p); Rows(Array.Empty<Mod>());
            Line("  rare33: " + (seen == 0 ? "OK" : $"{seen} problem(s)"));
            Line("  errors: " + ErrStop());
        }
        /// <summary>
        /// The dummy is spawned once for each distance row, takes a bow hit, a crossbow hit and a
        /// sword hit, and is destroyed before the next row.
        /// </summary>
        public static IEnumerator Falloff(Player p)
        {
            ErrStart();
            var bad = 0;
            // Flattening the forward vector puts the dummy d metres away along the ground in the
            // direction the player faces.
            var fw = p.transform.forward; fw.y = 0; fw.Normalize();
            // SweepRadius sits between the flat rows and the rows with a range increase.
            var padB = new[] // distance, clamp (both in one row, so they move together)
            {
                (3f,  0f), (12f, 0f), (18f, 0f), (28f, 0f),    // inside the flat: nothing loses anything
                (SweepRadius, 0f),                             // exactly at the edge: not touched
                (18f, 1f), (36f, 1f), (80f, 1f),               // past the flat, effective +100%
            };
            foreach (var (d, rpct) in padB)
            {
                // The range increase carries Overs = Falloff, so here it should affect only the
                // falloff. The crit chance mod is set at the same time.
                Rows(new Mod(Stat.CritChance, -1, false) { Form = Form.Flat },
                     new Mod(Stat.RangePct, rpct, false) { Form = Form.Inc, Overs = new[] { Subject.Falloff } });
                yield return W(0.4f);
                var dummy = GhostDummy(p.transform.position + fw * d, -fw);
                yield return W(0.5f);
                var before = dummy.GetHealth();
                // Two ranged hits (a bow, which the falloff touches, and a crossbow) and a melee one: the melee must not be touched.
                foreach (var sk in new[] { Skills.SkillType.Bows, Skills.SkillType.Crossbows })
                {
                    // For bows the expected value is Factor(d, 1 + rpct), so rpct = 1 passes a
                    // multiplier of 2. For crossbows it is -1, meaning the hook must leave Last
                    // unset.
                    var expect = sk == Skills.SkillType.Bows ? RangedFalloff.Factor(d, 1f + rpct) : -1f;
                    // Resetting Last before each hit keeps a value left over from the previous hit
                    // from passing the check.
                    RangedFalloff.Last = -1f;
                    var hit = new HitData { m_ranged = true, m_skill = sk };
                    hit.m_damage.m_pierce = 100;
                    hit.m_point = dummy.GetCenterPoint();
                    hit.SetAttacker(p);

                    // Healing to full before each hit makes lost measure only this hit.
                    dummy.SetHealth(dummy.GetMaxHealth());
                    before = dummy.GetHealth();
                    dummy.Damage(hit);
                    yield return W(0.3f);
                    var lost = before - dummy.GetHealth();
                    // The recorded factor may differ from the expected one by less than
                    // LumClipMax.
                    Gate(Mathf.Abs(RangedFalloff.Last - expect) < LumClipMax,
                         $"{sk} at {d:0.#} m, effective range +{rpct * 100:0}%: x{RangedFalloff.Last:0.00} (expected x{expect:0.00}, -1 = not touched), 100 pierce -> {lost:0.#} lost",
                         ref bad);
                }
                RangedFalloff.Last = -1f;
                var melee = new HitData { m_ranged = false, m_skill = Skills.SkillType.Swords };
                melee.m_damage.m_slash = 100;
                melee.SetAttacker(p);
                dummy.Damage(melee);
                yield return W(0.2f);
                // The sword check is gated only for the row with distance 35 and no range
                // increase.
                if (d == 35f && rpct == 0f)
                    Gate(RangedFalloff.Last < 0f, "a sword hit is not touched by the falloff", ref bad);
                ZNetScene.instance.Destroy(dummy.gameObject);
                dummy = null;
            }
            Rows();
            Line("  falloff: " + (bad == 0 ? "OK" : $"{bad} problem(s)"));
            Line("  errors: " + ErrStop());
        }
        /// <summary>
        /// Only prints numbers, for the player to compare by eye.
        /// </summary>
        public static IEnumerator QualityKills(Player p)
        {
            var pr = Progress.Current;
            Line($"  before: item quantity {ItemQuantityOf(p, pr):0.##}, item rarity {ItemRarityOf(p, pr):0.##}, chest quantity {ChestQuantityOf(p, pr):0.##}, chest rarity {ChestRarityOf(p, pr):0.##}");
            // The first pair is added in Inc form. The pair added after the clear uses the stats'
            // native form, and both native forms are printed next to it.
            Progress.DevAffixes.Add(new Mod(Stat.QuantityPct, 0.5f) { Form = Form.Inc });
            Progress.DevAffixes.Add(new Mod(Stat.RarityPct, 0.5f) { Form = Form.Inc });
            // DevAffixesChanged follows each edit, and the real-time wait that comes next lets the
            // change settle before the values are read.
            Progress.DevAffixesChanged();
            yield return new WaitForSecondsRealtime(0.3f);
            Line($"  +50% quantity, +50% rarity (no chip): item quantity {ItemQuantityOf(p, pr):0.##}, item rarity {ItemRarityOf(p, pr):0.##}, chest quantity {ChestQuantityOf(p, pr):0.##}, chest rarity {ChestRarityOf(p, pr):0.##} (expected all +0.5)");
            Progress.DevAffixes.Clear();
            Progress.DevAffixes.Add(new Mod(Stat.QuantityPct, 0.5f));
            Progress.DevAffixes.Add(new Mod(Stat.RarityPct, 0.5f));
            Progress.DevAffixesChanged();
            yield return new WaitForSecondsRealtime(0.3f);
            Line($"  same, native form: item quantity {ItemQuantityOf(p, pr):0.##}, item rarity {ItemRarityOf(p, pr):0.##}, chest quantity {ChestQuantityOf(p, pr):0.##}, chest rarity {ChestRarityOf(p, pr):0.##}; native forms {Attrs.NativeForm(Stat.QuantityPct)}/{Attrs.NativeForm(Stat.ItemQuantityPct)}");
            // Two contexts are compared: plain (quantity 1, rarity 0) and +50% on both (quantity
            // 1.5, rarity 0.5).
            foreach (var (q, rarity, what) in new[] { (1f, 0f, "plain"), (1.5f, 0.5f, "+50%/+50%") })
            {
                var rewards = 0; var gear = 0; var magic = 0; var hiRare = 0;
                // Both runs start from seed 9, so differences come from Quantity and Rarity rather
                // than from a new seed.
                var rng = new System.Random(9);
                for (var i = 0; i < 20000; i++)
                {
                    // Each of the 20000 kills gets its own EventId, "q0" through "q19999".
                    var ctx = new LootDrops.Context { Source = "creature", EventId = "q" + i, Level = 77, Gate = p,
                        Creature = "Draugr", Biome = "Swamp", Quantity = q, Rarity = rarity };
                    foreach (var r in LootDrops.Roll(ctx, rng))
                    {
                        rewards++;
                        if (!r.Gear) continue;
                        gear++;
                        // Rare and every rarity above it are counted together as rare+.
                        if (r.Rarity == ItemRarity.Magic) magic++;
                        else if (r.Rarity >= ItemRarity.Rare) hiRare++;
                    }
                }
                // Percentages are taken over gear drops only; a run with no gear prints 0 instead
                // of dividing by zero.
                Line($"  {what}: rewards {rewards}, gear {gear}, magic {(gear > 0 ? magic * 100f / gear : 0f):0.#}%, rare+ {(gear > 0 ? hiRare * 100f / gear : 0f):0.#}% (20000 kills)");
            }
            // Clearing the dev affixes, and signalling the change, keeps the test bonuses from
            // staying on after the check.
            Progress.DevAffixes.Clear();
            Progress.DevAffixesChanged();
        }
    }
}
