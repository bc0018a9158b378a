/*
 * Runs one in-game check as a coroutine on the given player: it resets state and goes to the
 * arena, then checks comfort regeneration, a recipe's station level, a localized name, Smite
 * radius, strikes and damage, projectile counts, companion saving, link retention, item ascension
 * and damage to a spawned Dragon. Every check goes through the local Rule, which counts failures
 * and prints only the failing ones. The modifier rows set through Rows are the state each step
 * depends on, so each block sets its rows, yields, and only then reads Progress.Current.Stats.
 * Finally blocks restore rows, reflected fields and spawned creatures so that one block's setup
 * does not carry into the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator Next533Step(Player p)
    {
        // Paired with ErrStop on the last line, whose result is printed as the error count for
        // this run.
        ErrStart();
        var bad = 0;

        // Passing checks print nothing; each failure increments bad, which decides the OK or
        // problem count in the summary.
        void Rule(bool ok, string what)
        {
            if (ok) return;
            bad++;
            Line("    FAIL " + what);
        }

        Clear(p);
        Rows([]);
        p.SetGodMode(true);
        yield return ToArena(p);

        var c = AccessTools.Field(typeof(Player), "m_comfortLevel");
        // The real comfort level is read before the loop so the finally block can put it back even
        // if the coroutine leaves early.
        var oc = (int)c.GetValue(p);
        try
        {
            // One row adds 0.025 regeneration per 10 comfort, so the expected multiplier counts
            // only whole steps of 10.
            Mod[] rows = [new Mod(Stat.HealthRegenPct, 0.025f) { From = AffixSource.Comfort, Per = 10 }];
            Rows(rows);
            yield return W(ArenaBumpsMax);
            foreach (var comfort in new[] { 10, 30 })
            {
                c.SetValue(p, comfort);
                // The static refresh timer is set to zero before every tick, so each comfort value
                // is evaluated on a fresh schedule rather than one left by the previous pass.
                HarmonyLib.AccessTools.Field(typeof(Effects), "nextSourceRefresh").SetValue(null, 0f);
                Effects.ConditionsTick();
                var effect = p.GetSEMan().GetStatusEffect(SE_PassiveTree.Hash) as SE_PassiveTree;
                // For comfort 10 this gives 1 + 0.025 × 1 = 1.025; for comfort 30 it gives 1 +
                // 0.025 × 3 = 1.075.
                var expected = 1 + 0.025f * Mathf.Floor(comfort / 10f);
                Rule(effect != null && Mathf.Abs(effect.m_healthRegenMultiplier - expected) < 0.001f,
                    $"t1710 comfort {comfort}: actual regeneration carrier {effect?.m_healthRegenMultiplier:0.000}, expected {expected:0.000}");
            }
        }
        finally
        {
            c.SetValue(p, oc);
            Rows([]);
        }

        // Only the quality-3 recipe for this item is checked; if none is found, Rule fails instead
        // of throwing.
        var recipe = ObjectDB.instance.m_recipes.Find(r =>
            r.m_item && r.m_item.m_itemData.m_shared.m_name == "$pt_item_brand_mender_name" &&
            r.m_quality == 3);
        Rule(recipe != null && recipe.GetRequiredStationLevel(3) == 5,
            "t1782 native recipe quality 3 requires workbench 5");
        Rule(L.T("@own13707") == L.T("Удар великана") || !L.T("@own13707").Contains("Barbed"),
            $"t1777 Giant's Blow localization: {L.T("@own13707")}");

        var sceptre = GiveRaw(p, "PT_SceptrePious");
        p.EquipItem(sceptre, true);
        yield return W(0.8f);
        var enemy1 = RcSpawn("Troll", p.transform.position + p.transform.forward * 5,
            -p.transform.forward);
        var enemy = RcSpawn("Greydwarf", p.transform.position + p.transform.forward * 5 +
            p.transform.right * GbClear, -p.transform.forward);
        // Both creatures get a very large health pool so that repeated Smite casts cannot kill
        // them between measurements.
        List<Character> targets = [enemy1, enemy];
        Calm(targets);
        foreach (var target in targets)
            if (target)
            {
                target.SetMaxHealth(100000);
                target.SetHealth(100000);
            }

        try
        {
            // +110% area means a factor of 2.1, and 2.1 × 2.5 = 5.25, the radius expected below;
            // the 1.95 strikes must be rounded down to whole strikes.
            Rows(new Mod(Stat.AreaPct, 1.1f), new Mod(Stat.ExtraStrikes, 1.95f) { Form = Form.Flat });
            yield return W(ArenaBumpsMax);
            Rule(Mathf.Abs(Sceptres.SmiteArea(Progress.Current.Stats, sceptre) - 5.25f) < 0.001f,
                "t1792 general +110% area gives Smite radius 5.25m");
            Rule(Smite.AdditionalStrikes(Progress.Current.Stats, sceptre) == 1,
                "t1796 1.95 additional strikes gives one whole strike");
            Smite.Cast(p, sceptre, new HitData.DamageTypes { m_lightning = 1f }, [enemy1]);
            yield return W(0.2f);
            // The Greydwarf stands GbClear to the side of the Troll, and the cast targets only the
            // Troll, so this point can come only from an additional strike.
            Rule(Smite.TestPoints.Any(v => Vector3.Distance(v, enemy.transform.position) < 0.5f),
                "t1792 additional Smite finds enemy 12m away with area bonus");

            // CritNoBonus is set in both measurements, so the only difference between base1 and
            // area is the +100% area damage row, which should exactly double the average.
            Rows(new Mod(Stat.CritNoBonus, 1f));
            yield return W(ArenaBumpsMax);
            var base1 = AverageSmite();
            Rows(new Mod(Stat.CritNoBonus, 1f), new Mod(Stat.DamagePct, 1f) { Overs = [Subject.Area] });
            yield return W(ArenaBumpsMax);
            var area = AverageSmite();
            Rule(Mathf.Abs(area - base1 * 2) < 0.01f,
                $"t1792 actual Smite modifier receives area damage: {base1:0.00} -> {area:0.00}");

            Rows(new Mod(Stat.ExtraStrikes, 2f) { Form = Form.Flat },
                new Mod(Stat.StrikeFocusFire, 1), new Mod(Stat.StrikeCritDouble, 1),
                new Mod(Stat.CritChance, 1));
            yield return W(ArenaBumpsMax);
            var attackField = AccessTools.Field(typeof(Series), "attack");
            var castingField = AccessTools.Field(typeof(Series), "casting");
            var oldAttack = attackField.GetValue(null);
            var oldCasting = castingField.GetValue(null);
            try
            {
                // The static attack and casting fields are set to fixed values for this cast and
                // restored in the finally block below.
                attackField.SetValue(null, 190533);
                castingField.SetValue(null, false);
                Smite.Cast(p, sceptre, new HitData.DamageTypes { m_lightning = 1f }, [enemy1]);
                yield return W(0.2f);
                // Two flat extra strikes combined with forced crits, focus fire and crit doubling
                // should give five strike points in total.
                Rule(Smite.TestPoints.Count == 5,
                    $"t1796 guaranteed critical focused Smite emits {Smite.TestPoints.Count} strikes, expected base + 4");
            }
            finally
            {
                attackField.SetValue(null, oldAttack);
                castingField.SetValue(null, oldCasting);
            }

            Rows(new Mod(Stat.ExtraProjectiles, 1.95f));
            yield return W(0.2f);
            Rule(ProjectileMods.AdditionalShots(WeaponKind.Bows, Progress.Current.Stats) == 1,
                "t1796 1.95 extra projectiles gives one projectile");
            // 1.95 + 0.05 = 2.0, so the two bonuses are added before they are rounded down, which
            // gives two shots instead of one.
            Rows(new Mod(Stat.ExtraProjectiles, 1.95f), new Mod(Stat.ExtraArrows, 0.05f));
            yield return W(0.2f);
            Rule(ProjectileMods.AdditionalShots(WeaponKind.Bows, Progress.Current.Stats) == 2,
                "t1796 fractional arrow bonuses combine before whole-unit conversion");
        }
        finally
        {
            foreach (var target in targets)
                if (target)
                    ZNetScene.instance.Destroy(target.gameObject);
            p.UnequipItem(sceptre, false);
            Clear(p);
            Rows([]);
        }

        var wolf = RcSpawn("Wolf", p.transform.position + p.transform.forward * 3,
            -p.transform.forward);
        yield return W(0.5f);
        try
        {
            Companions.MakeCompanion(wolf, "Comp533");
            yield return W(ArenaBumpsMax);
            // The save key includes the current world ID, so a record written under one world is
            // not found under another.
            var customKey = "pt.companion@" + ZNet.instance.GetWorldUID();
            Rule(p.m_customData.ContainsKey(customKey) && Companions.Mine() == wolf,
                "t1773 companion saved under actual network world ID");
            if (p.m_customData.TryGetValue(customKey, out var saved))
            {
                p.m_customData.Remove(customKey);
                // The record is moved to the @0 key; calling Mine() must move it back under the
                // real key and remove @0.
                p.m_customData["pt.companion@0"] = saved;
                Rule(Companions.Mine() == wolf && p.m_customData.ContainsKey(customKey) &&
                    !p.m_customData.ContainsKey("pt.companion@0"), "t1773 legacy @0 record recovers only owned tamed creature");
                p.m_customData.Remove(customKey);
                // Zeroing nextRecovery lets the next Mine() call try recovery right away, after
                // the saved record has been removed entirely.
                AccessTools.Field(typeof(Companions), "nextRecovery").SetValue(null, 0f);
                Rule(Companions.Mine() == wolf && p.m_customData.ContainsKey(customKey),
                    "t1773 lost character pointer recovers from the uniquely owned loaded companion");
                p.m_customData.Remove(customKey);
            }
        }
        finally
        {
            if (wolf)
                ZNetScene.instance.Destroy(wolf.gameObject);
        }

        Rows(new Mod(Stat.EffectDurationPct, 1f), new Mod(Stat.BuffDurationPct, 0.5f));
        yield return W(ArenaBumpsMax);
        var retention = AllyLinks.Retention(Progress.Current.Stats);
        // The duration bonuses add up: 1 + 1.0 + 0.5 = 2.5 times the configured link memory
        // seconds.
        Rule(Mathf.Abs(retention - Tunables.Of("link.memory-seconds") * 2.5f) < 0.01f,
            $"t1780 link retention {retention:0.00}s with +100% effects and +50% buffs");

        Clear(p);
        Rows([]);
        var refinedDrop = GiveRaw(p, "AxeBronze");
        // The damage is taken at quality 4 before ascension and at quality 1 afterwards; the check
        // needs the second value to be no more than 0.01 below the first.
        refinedDrop.m_quality = 4;
        var beforeRef = Loot.ItemAscension.CombatDamage(refinedDrop.GetDamage(4, 0));
        var refined = Loot.ItemAscension.Apply("PT_BrandModer", refinedDrop, out var refinedMessage);
        Rule(refined && Loot.ItemAscension.CombatDamage(refinedDrop.GetDamage(1, 0)) >= beforeRef - 0.01f,
            $"t1774 ascension retains quality-4 damage: {beforeRef:0.0} -> {Loot.ItemAscension.CombatDamage(refinedDrop.GetDamage(1, 0)):0.0}, {refinedMessage}");
        Clear(p);
        Rows([]);

        var moderTarget = RcSpawn("Dragon", p.transform.position + p.transform.forward * 35,
            -p.transform.forward);
        yield return W(1f);
        try
        {
            if (moderTarget)
            {
                // Level 2 is the one-star Dragon named in the message; disabling its MonsterAI
                // keeps it still while it is being hit.
                moderTarget.SetLevel(2);
                var ai = moderTarget.GetComponent<MonsterAI>();
                if (ai) ai.enabled = false;
            }

            foreach (var fire in new[] { false, true })
            {
                var before = moderTarget.GetHealth();
                // The hit cannot be blocked or dodged, so any health change comes from damage and
                // resistance; pierce is sent first, then fire, each at 100.
                var hit = new HitData { m_point = moderTarget.GetCenterPoint(), m_blockable = false, m_dodgeable = false };
                if (fire) hit.m_damage.m_fire = 100; else hit.m_damage.m_pierce = 100;
                hit.SetAttacker(p);
                moderTarget.Damage(hit);
                yield return W(0.5f);
                Rule(moderTarget.GetHealth() < before,
                    $"t1744 one-star Moder takes {(fire ? "fire" : "physical")} damage: {before:0.0} -> {moderTarget.GetHealth():0.0}");
            }
        }
        finally
        {
            if (moderTarget)
                ZNetScene.instance.Destroy(moderTarget.gameObject);
        }

        Clear(p);
        Rows([]);
        // The summary prints OK only when Rule recorded no failures.
        Line("  next533: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
