/*
 * Runs one coroutine step of the self-test that checks weapon procs, immobilize, ailment-scaled
 * damage, item and tree descriptions, and armour totals, and logs each measured value next to its
 * expected one. It first reports how WeaponProcs moved the vanilla proc rolls. Then it spawns
 * boars passed through Tough, sets temporary passive rows with PRows, waits for them to take
 * effect and makes the player attack. It compares ChainLightning and Immobilize counters taken
 * before and after each attack. Later sections read stats directly, describe mods and roll a rare
 * iron helmet; each section clears rows or removes what it spawned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    // Puts the boars back in the row they were spawned in, 1.6 m before the player and 1 m apart, so
    // the chain has every one in reach.
    static void LineUp(Player p, List<Character> boars)
    {
        for (int i = 0; i < boars.Count; i++)
        {
            if (boars[i] == null) continue;
            PutAt(boars[i], p.transform.position + p.transform.forward * (1.6f + i % 2 * 0.6f)
                + p.transform.right * (i - (boars.Count - 1) * 0.5f) * 1.0f);
        }
    }

    /// <summary>
    /// Waits with WaitForSecondsRealtime, so every pause is real time and Time.timeScale does not
    /// change it.
    /// </summary>
    static IEnumerator ProcsStep(Player p)
    {
        Line("== chain lightning and immobilize");
        var spear = ItemOf("SpearSplitner_Lightning");
        var niedhogg = ItemOf("SwordNiedhoggNature");
        // When an item is missing, its vanilla roll is logged as -1 so the gap still shows in the
        // log.
        Line("  moved procs: " + WeaponProcs.Moved +
             "; SpearSplitner_Lightning chain " + WeaponProcs.ChainOf(spear) +
             ", vanilla roll now " + (spear != null ? spear.m_shared.m_attack.m_spawnOnHitChance : -1f) +
             " (expected (0.25, 0.2), 0); SwordNiedhoggNature immobilize " + WeaponProcs.ImmobilizeOf(niedhogg) +
             ", vanilla status " + (niedhogg != null && niedhogg.m_shared.m_attackStatusEffect != null ? niedhogg.m_shared.m_attackStatusEffect.name : AgNone) +
             " (expected (0.2, 0.2), none)");
        // Re-equips a plain iron sword so every attack below uses the same known weapon.
        Clear(p);
        var chip = Give(p, "SwordIron");
        p.EquipItem(chip);
        var boars = Tough(Boars(p, 6, 1.6f, 1.0f));
        // Waits ArenaFlat after spawning and only then calls Calm on the new boars.
        yield return new WaitForSecondsRealtime(ArenaFlat);
        Calm(boars);
        // Two passes: first with no Limit row, then with one flat Limit scoped to ChainLightning,
        // so the expected strike count is 3 and then 4.
        float[] chainLimits = { 0f, 1f };
        for (int i = 0; i < chainLimits.Length; i++)
        {
            var limit = chainLimits[i];
            // The proc chance is a flat 1. The Limit row is only added on the second pass, because
            // limit is 0 on the first.
            var cmods_ = new List<Mod> { new(Stat.EikthyrChainChance, 1f, false) { Form = Form.Flat } };
            if (limit > 0f) cmods_.Add(new Mod(Stat.Limit, limit, false) { Form = Form.Flat, Overs = new[] { Subject.ChainLightning } });
            PRows(cmods_.ToArray());
            // Gives the new rows time to apply before the baselines below are taken.
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            // These are running totals, so they are snapshotted here and each pass logs only its
            // own change.
            var casts0 = ChainLightning.Casts;
            var struck0 = ChainLightning.Struck;
            var hp0 = boars[1].GetHealth();
            // Clears Last and sets KeepLast so Last holds only this pass's casting hits. KeepLast
            // is switched off again after the loop.
            ChainLightning.Last = "";
            ChainLightning.KeepLast = true;
            // Lines the boars up so the chain has targets in reach, then turns the player toward
            // the first one.
            LineUp(p, boars);
            Face(p, boars[0], true);
            var started = p.StartAttack(null, false);
            yield return new WaitForSecondsRealtime(1.6f);
            Line("  chain, Limit +" + limit + " (started " + started + "): casts +" + (ChainLightning.Casts - casts0) +
                 ", enemies struck +" + (ChainLightning.Struck - struck0) + " (expected " + (3f + limit) +
                 "); second boar lost " + (hp0 - boars[1].GetHealth()).ToString("0.#") + " hp; casting hits: " + ChainLightning.Last);
        }
        ChainLightning.KeepLast = false;
        Gone(boars);
        Clear(p);
        chip = Give(p, "SwordIron");
        p.EquipItem(chip);
        boars = Tough(Boars(p, 2, 1.6f, 1.4f));
        yield return new WaitForSecondsRealtime(ArenaFlat);
        Calm(boars);
        // The second pass adds +100% increased ailment duration scoped to Immobilize, so the
        // expected ttl goes from 2 to 4, each multiplied by EffectDuration.Local(0).
        float[] immLimits = { 0f, 1f };
        for (int i = 0; i < immLimits.Length; i++)
        {
            var limit = immLimits[i];
            var immmods_ = new List<Mod> { new(Stat.ImmobilizeChance, 1f, false) { Form = Form.Flat } };
            if (limit > 0f) immmods_.Add(new Mod(Stat.AilmentDurationPct, limit, false) { Form = Form.Inc, Overs = new[] { Subject.Immobilize } });
            PRows(immmods_.ToArray());
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            var imm0 = Immobilize.Applied;
            Place(p, boars, 1.5f);
            Face(p, boars[0], true);
            var started = p.StartAttack(null, false);
            yield return new WaitForSecondsRealtime(LumShare);
            // Looks the effect up by Immobilize.Hash on the first boar. It is null if the root did
            // not land or has already run out.
            var st = boars[0].GetSEMan().GetStatusEffect(Immobilize.Hash);
            Line("  immobilize, duration +" + (limit * 100f) + "% (started " + started + "): applied +" + (Immobilize.Applied - imm0) +
                 ", on boar " + (st != null) + ", ttl " + (st != null ? st.m_ttl.ToString("0.#") : "-") + " s (expected " + (2f * (1f + limit)) +
                 " x effect duration " + EffectDuration.Local(0f).ToString("0.##") + "); target state VsImmobilized " +
                 TargetSubjects.Of(boars[0], null).Fits(Subject.VsImmobilized));
        }
        // Pairs a flat immobilize chance of 1 with the death-burst row. The first attack roots the
        // boar, and the second attack kills it.
        PRows(new[] { new Mod(Stat.ImmobilizeChance, 1f, false) { Form = Form.Flat }, new Mod(Stat.ImmobilizeDeathBurst, 1f, false) { Form = Form.Flat } });
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);
        Place(p, boars, 1.5f);
        Face(p, boars[0], true);
        p.StartAttack(null, false);
        yield return new WaitForSecondsRealtime(ArenaFlat);
        var burst0c = Immobilize.Bursts;
        // Drops the rooted boar to 1 hp so the next hit kills it while rooted.
        boars[0].SetHealth(1f);
        for (int u = 0; u < 2; u++)
        {
            // Puts boar 0 at 1.5 m and boar 1 at 4.5 m in front of the player. The Rigidbody
            // position is set too and its velocity zeroed, so physics does not pull either boar
            // off its mark.
            var at = p.transform.position + p.transform.forward * (u == 0 ? 1.5f : 4.5f);
            boars[u].transform.position = at;
            var body = boars[u].GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = at;
                body.linearVelocity = Vector3.zero;
            }
        }
        // The second boar's health before the kill, used to measure the burst damage it takes.
        var secondHp0 = boars[1].GetHealth();
        Face(p, boars[0], true);
        p.StartAttack(null, false);
        yield return new WaitForSecondsRealtime(1.5f);
        // Checks boars[0] against null first, because a dead boar may already have been destroyed.
        Line("  Rootburst: first boar dead " + (boars[0] == null || boars[0].IsDead()) + ", bursts +" + (Immobilize.Bursts - burst0c) +
             " (expected 1), second boar hp " + (boars[1] != null ? boars[1].GetHealth().ToString("0") : "-") + " before " + secondHp0.ToString("0") + " (expected about 250 less: 5% of 5000 as poison, our poison hits directly)");
        Gone(boars);
        // 25% increased damage against targets with elemental ailments, scaled with Per 1 by the
        // target's ailment count.
        var p4 = new Mod(Stat.DamagePct, 0.25f, false) { Form = Form.Inc, Overs = new[] { Subject.VsElementalAilment }, From = AffixSource.TargetElementalAilments, Per = 1f };
        PRows(new[] { p4 });
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);
        var stack_ = Subjects.Of(Subject.VsElementalAilment);
        var slot_ = stack_.Slotted();
        var stats = Progress.Current.Stats;
        var reads = new float[4];
        // Forces the ailment count to 0, 1, 2 and 3 and reads DamagePct for the slotted subjects
        // each time. With Per 1 the expected values are 0, 0.25, 0.5 and 0.75.
        for (var a = 0; a <= 3; a++)
        {
            AffixSources.HitTargetElementalAilments = a;
            reads[a] = stats.Get(Stat.DamagePct, slot_);
        }
        // Resets the forced count so later hits see their real ailment count.
        AffixSources.HitTargetElementalAilments = 0;
        // Prints the name, mods and option count of each listed tree node. An id that is not
        // present is logged instead of skipped.
        foreach (var id in new[] { "own10662", "own12112", "own11618" })
        {
            if (Tree.Nodes.TryGetValue(id, out var node))
            {
                Line("  tree " + id + " " + node.Name + ": " +
                     string.Join("; ", node.Mods.Select(m => StatText.DescribeMod(m))) +
                     (node.Options != null && node.Options.Count > 0 ? " | options " + node.Options.Count : ""));
            }
            else Line("  tree " + id + ": not in the loaded tree");
        }
        // inc is scoped to equipped helmet and body items, and incBody to the body only. FitsAll
        // checks each slot's chips against every subject in inc.Overs.
        var inc = new Mod(Stat.ArmorPct, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.FromEquipped, Subject.ItemHelmet, Subject.ItemBody } };
        var incBody = new Mod(Stat.ArmorPct, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.FromEquipped, Subject.ItemBody } };
        Line("  equipped: \"" + StatText.DescribeMod(incBody) + "\"; \"" + StatText.DescribeMod(inc) + "\"; upper row fits body " +
             EquipmentDefences.ChipsOf(EquipSlot.Body).FitsAll(inc.Overs) + ", helmet " + EquipmentDefences.ChipsOf(EquipSlot.Helmet).FitsAll(inc.Overs) + ", legs " + EquipmentDefences.ChipsOf(EquipSlot.Legs).FitsAll(inc.Overs) + " (expected true, true, false)");
        // A fixed seed makes the helmet rolls the same on every run.
        var rng = new System.Random(5);
        // Up to 300 rolls to get a helmet with some local armour. A roll without any is removed
        // and tried again, and the break after the first usable helmet means only one is tested.
        for (int tries = 0; tries < 300; tries++)
        {
            var rolled = Give(p, "HelmetIron");
            if (rolled == null) break;
            PassiveTree.Loot.LootRoller.Generate(rolled, 120, ItemRarity.Rare, 0f, rng, "test", out _);
            var armMod = PassiveTree.Loot.GearEvaluator.LocalForm(rolled, Stat.ArmorPct, false);
            // Adds the three local flat armour parts. The expected armour is (base + flat) × (1 +
            // pct); for example base 10, flat 5 and pct 0.2 give 18.
            var armFlat = PassiveTree.Loot.GearEvaluator.LocalForm(rolled, Stat.ArmorPct, true) + PassiveTree.Loot.GearEvaluator.LocalForm(rolled, Stat.ArmorFlat, true) + PassiveTree.Loot.GearEvaluator.LocalForm(rolled, Stat.ArmorFlat, false);
            if (armMod == 0f && armFlat == 0f) { p.GetInventory().RemoveItem(rolled); continue; }
            var dSame = EquipmentDefences.Of(rolled, rolled.m_quality, -1f);
            var dOwn = EquipmentDefences.Own(rolled, rolled.m_quality, -1f);
            Line("  helmet own armour: base " + dSame.Armour.ToString("0.#") + ", local +" + armFlat.ToString("0.#") + " and " + (armMod * 100f).ToString("0") + "% -> " + dOwn.Armour.ToString("0.#") + " (expected " + (((dSame.Armour + armFlat) * (1f + armMod)).ToString("0.#")) + ", tries " + (tries + 1) + ")");
            p.EquipItem(rolled);
            // While the helmet is worn, adds 10 flat armour and 50% increased armour to the
            // character.
            var crushMods = new[] { new Mod(Stat.ArmorFlat, 10f, false) { Form = Form.Flat }, new Mod(Stat.ArmorPct, 0.5f, false) { Form = Form.Inc } };
            PRows(crushMods);
            yield return new WaitForSecondsRealtime(0.5f);
            // Sums the local armour of every worn helmet, chest, legs and shoulder item.
            float szeroArmour = 0f;
            foreach (var st_ in p.GetInventory().GetEquippedItems())
            {
                if (st_.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest
                    or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder) szeroArmour += EquipmentDefences.Local(st_, Progress.Current.Stats).Armour;
            }
            var shownFlat = Progress.Current.Stats.Get(Stat.ArmorFlat);
            var shownPct = Progress.Current.Stats.Get(Stat.ArmorPct);
            var shownMul = Progress.Current.Stats.MulOf(Stat.ArmorPct);
            // Worked example: worn 30, flat 10, pct 0.5 and mul 1 give (30 + 10) × 1.5 × 1 = 60.
            // This is compared with GetBodyArmor.
            Line("  character armour: worn items " + szeroArmour.ToString("0.#") + " + flat " + shownFlat.ToString("0.#") + ", x(1+" + shownPct.ToString("0.##") + ")x" + shownMul.ToString("0.##") + " = " + (((szeroArmour + shownFlat) * (1f + shownPct) * shownMul).ToString("0.#")) +
                 "; game says " + p.GetBodyArmor().ToString("0.#") + " (shown armour may carry the armour-effect knob)");
            // Clears the rows and removes the test helmet before leaving the loop.
            PRows(Array.Empty<Mod>());
            p.GetInventory().RemoveItem(rolled);
            break;
        }
        Line("  ricochet row: \"" + StatText.DescribeMod(new Mod(Stat.ProjectileBounce, 1f, false) { Form = Form.Flat }) + "\"; chain row: \"" +
             StatText.DescribeMod(new Mod(Stat.ProjectileChain, 1f, false) { Form = Form.Flat }) + "\"");
        // reads holds fractions, so each one is multiplied by 100 to print it as a percentage.
        Line("  per elemental ailment: \"" + StatText.DescribeMod(p4) + "\"; increased damage with 0-3 ailments " + string.Join(" / ", reads.Select(v => (v * 100f).ToString("0"))) + "% (expected 0 / 25 / 50 / 75)");
        // Leaves no test rows active for the next step.
        PRows(Array.Empty<Mod>());
    }
}
