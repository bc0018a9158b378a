/*
 * Runs an in-game self-test on the player that, for each feature, measures the same thing twice:
 * first a "without" edition and then a "with" edition, where only the tested stat row differs.
 * Each result is printed to debug chat through Line, next to the value expected from Tunables.
 * Each edition passes its rows to Rows, then yields or waits so the game's own update applies
 * heals, damage, status effects and oils before values are read. Health, stamina, eitr or item
 * state is reset before each measurement so both editions start alike. One boar is spawned for the
 * block and parry sections, reused by both, and passed to Gone afterwards.
 */
namespace PassiveTree;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class SelfTest {
    /// <summary>
    /// Coroutine; it must be driven by a MonoBehaviour so that every yield lets frames pass before
    /// the next read.
    /// </summary>
    private static IEnumerator T933(Player p) {
        Clear(p);
        Rows();
        yield return W(ArenaBumpsMax);

        // Captured once, so every later Move and PutAt returns the player and the boar to the same
        // spot and facing.
        Vector3 forward = Fw(p), start = p.transform.position;

        // t933: Healing effect scales every healing of the player
        // (20 with +100 % from here and without any bonus).
        var healEditions = new List<string>();
        // The loop always runs false then true, so the "with" edition inherits whatever state the
        // "without" edition left behind.
        foreach (bool with in new[] { false, true }) {
            Rows(with ? new Mod(Stat.HealingEffectPct, 1f) : Off(Stat.MasteryHealth1),
                 Off(Stat.MasteryHealth1));
            yield return W(ArenaBumpsMax);
            // The expected heal is 20 x max(0, 1 + read). For example, read 1 expects 40, and read
            // -1.5 clamps to 0.
            float read = Progress.Current.Stats.Get(Stat.HealingEffectPct, Subjects.Of(Subject.Healing));
            // Starting at 20% of max leaves room below the cap. With max 100, health is 20, and
            // even a doubled 40 heal ends at 60, so the measured difference is not cut off by max
            // health.
            p.SetHealth(p.GetMaxHealth() * 0.2f);
            yield return null;
            float before = p.GetHealth();
            p.Heal(20f, true);
            yield return null;
            // The gain is taken as the health difference, so anything that capped health would
            // show here as a smaller heal.
            healEditions.Add((with ? "with" : "without") + $" +{F(p.GetHealth() - before, "0.#")} (healing effect read {F(read * 100f, "0")}%, expected +{F(20f * Mathf.Max(0f, 1f + read), "0.#")})");
        }
        Line("  t933 healing effect: a 20 heal gave " + string.Join(AgComma, healEditions) + " (expected with = without + 20 from HealingEffectPct=1; 20/40 if the tree adds nothing)");

        // t933 overheal converts into fortification once max health is reached,
        // at a tunable share (Tunables key overheal.fort-share).
        var fortEditions = new List<string>();
        foreach (bool with in new[] { false, true }) {
            Rows(with ? new Mod(Stat.MasteryHealth1, 1f) : Off(Stat.MasteryHealth1),
                 Ev(Stat.Restore, 5f, Trigger.Kill, Subject.OfFortification));
            yield return W(ArenaBumpsMax);
            // At full health the whole 30 heal is overheal, which is the only part that can turn
            // into fortification.
            p.SetHealth(p.GetMaxHealth());
            yield return null;
            // Spends the whole current amount so that each edition measures from what remains
            // after that, not from leftovers of the earlier edition.
            NewResources.SpendFortification(NewResources.Fortification);
            float had = NewResources.Fortification;
            p.Heal(30f, true);
            yield return null;
            fortEditions.Add((with ? "with" : "without") + $": fortification {F(had, "0.#")} -> {F(NewResources.Fortification, "0.#")}");
            yield return W(0.2f);
        }
        // Expected gain is min(30 x share, FortMax). For example, share 0.5 and limit 100 give
        // +15, while share 5 would be capped at 100.
        Line($"  t933 overheal -> fortification: limit {F(NewResources.FortMax, "0")}, 30 heal at full health: " + string.Join("; ", fortEditions) + $" (expected without +0, with +{F(Mathf.Min(30f * Tunables.Of("overheal.fort-share"), NewResources.FortMax), "0.#")} = 30 x {F(Tunables.Of("overheal.fort-share"))} up to the limit {F(NewResources.FortMax, "0.#")}; the heal itself may be scaled by the tree's healing effect)");
        Rows();
        yield return W(0.2f);

        // RUNE SHIELD: Fed (Second Grace) moves a share of the eaten food's health
        // from max health into the rune shield.
        ItemDrop.ItemData meat = Give(p, "CookedMeat");
        // The food is eaten once, before both editions, so both read the same food. If Give
        // returns null, nothing is eaten and both editions compare an empty food shield.
        if (meat != null) {
            p.EatFood(meat);
        }
        yield return W(1f);
        var shieldEditions = new List<string>();
        foreach (bool with in new[] { false, true }) {
            Rows(with ? new Mod(Stat.MasteryFed2, 1f) : Off(Stat.MasteryFed2));
            yield return W(ArenaFlat);
            shieldEditions.Add((with ? "with" : "without") + $": max health {F(p.GetMaxHealth(), "0.#")}, shield from food {F(ResourceOps.FoodShield, "0.#")}, shield max {F(EnergyShield.Max, "0.#")}");
        }
        // For example, share 0.25 on a food worth 40 health expects max health 10 lower and shield
        // max 10 higher in the "with" edition.
        Line("  t933 food health -> rune shield: " + string.Join("; ", shieldEditions) + $" (expected with: {F(Tunables.Of("fed.shield-share") * 100f, "0")}% of the food's health moves from max health to shield max)");
        Clear(p);

        // DEBT (Surge): a block while the stamina bar is empty pays health for every
        // point of stamina the bar is short.
        ItemDrop.ItemData debtShield = Give(p, "ShieldBronzeBuckler");
        ItemDrop.ItemData sword = Give(p, "SwordIron");
        // Sword first, then buckler, so both hands are filled before the block is forced.
        yield return Wield(p, sword, 4f);
        yield return Wield(p, debtShield, 4f);
        yield return W(0.5f);
        Character target = Mob(p, "Boar", start + forward * 1.8f);
        var released = new List<Character> { target };
        Tough(released);
        yield return W(1f);
        Hold(released);
        var debtEditions = new List<string>();
        foreach (bool with in new[] { false, true }) {
            Rows(with ? new Mod(Stat.MasteryStamina1, 1f) : Off(Stat.MasteryStamina1),
                 Off(Stat.MasteryStamina2));
            if (with) {
                // wait for the debt cooldown to run out before clearing the bar
                yield return new WaitForSeconds(Tunables.Of("debt.cooldown") + 0.2f);
            } else {
                yield return W(ArenaBumpsMax);
            }
            Move(p, start);
            PutAt(target, start + forward * 1.8f);
            Look(p, target.transform.position);
            // Even with health restored, the block below still decides whether health is lost.
            p.SetHealth(p.GetMaxHealth()); // never the death panel between editions
            yield return null;
            // Emptying the bar makes the block's whole stamina drain missing stamina. For example,
            // drain 10 with health-per-stamina 1 expects health to drop by 10.
            p.UseStamina(p.GetStamina());
            float hp = p.GetHealth(), drain = p.m_blockStaminaDrain;
            // A block timer of 1, against 0.05 in the parry section, sets this up as a plain block
            // rather than a parry.
            p.m_blocking = true; p.m_blockTimer = 1f;
            p.Damage(BlockableHit(p, target));
            // Cleared right after the hit so the forced flag does not carry into later movement or
            // the next edition.
            p.m_blocking = false;
            debtEditions.Add((with ? "with" : "without") + $": health {F(hp, "0")} -> {F(p.GetHealth(), "0")}, stamina now {F(p.GetStamina(), "0.#")} (block drain {F(drain, "0.#")})");
            yield return W(ArenaBumpsMax);
        }
        Line("  t933 stamina debt on block: " + string.Join("; ", debtEditions) + $" (expected with: health drops by the missing stamina x{F(Tunables.Of("debt.health-per-stamina"))} and the block holds; without: no health paid)");

        // SECOND WIND: the stamina a parry restores is taken back and given as eitr.
        var parryEditions = new List<string>();
        foreach (bool with in new[] { false, true }) {
            Rows(with ? new Mod(Stat.MasteryStamina2, 1f) : Off(Stat.MasteryStamina2),
                 Off(Stat.MasteryStamina1),
                 new Mod(Stat.MaxEitrFlat, 100f),
                 Ev(Stat.Restore, 20f, Trigger.Parry, Subject.OfStamina));
            yield return W(0.5f);
            Move(p, start);
            PutAt(target, start + forward * 1.8f);
            Look(p, target.transform.position);
            // Waits in 0.1 s steps while the player is still attacking, dodging or staggering from
            // the last hit. It gives up after 3 s either way.
            for (float waited = 0f; waited < 3f && (p.InAttack() || p.InDodge() || p.IsStaggering()); waited += 0.1f) {
                yield return W(0.1f);
            }
            // Fill then halve. With max 100, stamina is 50, so a 20 parry restore has room to show
            // as 70. Eitr is emptied so any eitr gain is visible from 0.
            p.AddStamina(999f);
            p.UseStamina(p.GetMaxStamina() * 0.5f);
            p.UseEitr(p.GetMaxEitr());
            yield return null;
            float stamina = p.GetStamina(), eitr = p.GetEitr();
            p.m_blocking = true;
            p.m_blockTimer = 0.05f;
            // Recorded after forcing the flag, so the line can tell a block that never happened
            // from a parry that gave no eitr.
            bool pose = p.IsBlocking();
            p.Damage(BlockableHit(p, target));
            p.m_blocking = false;
            // Parry is reported true only if a Parry trigger fired within the last 0.1 s, that is,
            // during this hit.
            parryEditions.Add((with ? "with" : "without") + $": stamina {F(stamina, "0.#")} -> {F(p.GetStamina(), "0.#")}, eitr {F(eitr, "0.#")} -> {F(p.GetEitr(), "0.#")} [max eitr {F(p.GetMaxEitr(), "0")}, blocking {pose}, parry {(Events.Since(Trigger.Parry) < 0.1f)}]");
            yield return W(0.5f);
        }
        Line("  t933 second wind on parry (parry restores 20 stamina here): " + string.Join("; ", parryEditions) + $" (expected with: the stamina the parry gave is taken back and given as eitr x{F(Tunables.Of("breath.eitr-per-stamina"))})");
        Gone(released);
        Clear(p);
        Rows();
        yield return W(ArenaBumpsMax);

        // OILS: effect, duration and apply speed of an applied oil.
        sword = Give(p, "SwordIron");
        if (sword != null) {
            p.EquipItem(sword, true);
        }
        ItemDrop.ItemData bottles = Give(p, "PT_OilFire");
        if (bottles != null) {
            // Five bottles so the second edition still finds one after the first has been used.
            bottles.m_stack = 5;
        }
        yield return W(0.5f);
        var oilEditions = new List<string>();
        float plainFire = 0f;
        foreach (bool with in new[] { false, true }) {
            if (with) {
                Rows(new Mod(Stat.AppliedOilEffectPct, 1f), new Mod(Stat.AppliedOilDurationPct, 1f), new Mod(Stat.OilApplySpeedPct, 1f));
            } else {
                Rows();
            }
            yield return W(0.4f);
            if (sword?.m_customData != null) {
                // Without removing the previous oil, the "with" edition would find the sword
                // already oiled, and took would read almost 0.
                sword.m_customData.Remove("pt.oil");
            }
            ItemDrop.ItemData bottle = p.GetInventory().GetAllItems()
                .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "PT_OilFire");
            if (bottle == null) {
                oilEditions.Add("no bottle");
                // The edition is recorded as "no bottle" and skipped, so the final line still
                // lists it.
                continue;
            }
            float began = Time.time;
            float took = -1f;
            p.UseItem(p.GetInventory(), bottle, false);
            // Polls every frame for up to 8 s. If the oil never appears, took stays -1 and shows
            // as -1.0 s.
            while (Time.time - began < 8f) {
                if (Oils.On(sword).Item1 != null) {
                    took = Time.time - began;
                    break;
                }
                yield return null;
            }
            float fire = Oils.Amount(sword);
            if (!with) {
                // Kept from the "without" edition as the base for the expected doubled fire.
                plainFire = fire;
            }
            oilEditions.Add((with ? "with" : "without") + $": applied in {F(took, "0.0")} s (ApplyTime {F(Oils.ApplyTime, "0.0")}), lasts {F(Oils.Left(sword), "0")} s, adds {F(fire, "0.#")} fire");
            yield return W(0.5f);
        }
        // The expected duration factor is EffectDuration.Local(1) over Local(0). The 0.001 floor
        // keeps a zero base from dividing by zero, and 180 s is scaled by Local(0) as the plain
        // duration.
        Line("  t933 oil effect/duration/apply speed: " + string.Join("; ", oilEditions) + $" (expected with: apply time /2 ({F(1.5f, "0.0")} s), duration x{F(EffectDuration.Local(1f) / Mathf.Max(0.001f, EffectDuration.Local(0f)), "0.##")} of {F(180f * EffectDuration.Local(0f), "0")} s, fire x2 of {F(plainFire, "0.#")})");
        Clear(p);
        Rows(Off(Stat.MasteryOils3), new Mod(Stat.MaxEitrFlat, 100f));
        yield return W(ArenaBumpsMax);

        // OIL ON A STAFF: only with Mastery Oils 3, and the oiled staff's eitr cost changes.
        ItemDrop.ItemData staff = Give(p, "StaffFireball");
        if (staff != null) {
            p.EquipItem(staff, true);
        }
        ItemDrop.ItemData staffOil = Give(p, "PT_OilFire");
        yield return W(0.5f);
        // Checked once before and once after adding Mastery Oils 3, with a 0.4 s wait between, so
        // only that row differs.
        bool takesWithout = Oils.Takes(staff, out _);
        Rows(new Mod(Stat.MasteryOils3, 1f), new Mod(Stat.MaxEitrFlat, 100f));
        yield return W(0.4f);
        bool takesWith = Oils.Takes(staff, out _);
        // Read before the oil is applied. Afterwards the loop waits up to 8 s for the oil to show,
        // and the cost is read again.
        float eitrBefore = staff.m_shared.m_attack.GetAttackEitr(p, staff);
        if (staffOil != null) {
            p.UseItem(p.GetInventory(), staffOil, false);
            float began = Time.time;
            while (Time.time - began < 8f && Oils.On(staff).Item1 == null) {
                yield return null;
            }
        }
        float eitrAfter = staff.m_shared.m_attack.GetAttackEitr(p, staff);
        Line($"  t933 oil on staff: takes oil without {takesWithout}, with {takesWith}; oiled {(Oils.On(staff).Item1 != null)}, fireball eitr {F(eitrBefore, "0.#")} -> {F(eitrAfter, "0.#")} (expected False, True, oiled, eitr x{F(Tunables.Of("oil.staff-eitr"))})");
        Clear(p);

        // BLESSING OF DAMP: the wet status' regeneration penalties turn into bonuses.
        var wetEditions = new List<string>();
        foreach (bool with in new[] { false, true }) {
            Rows(with ? new Mod(Stat.InvertWetResourcePenalties, 1f) : Off(Stat.InvertWetResourcePenalties));
            yield return W(ArenaBumpsMax);
            // Burning is removed first so that wet is the only one of the two on the player when
            // the multipliers are read.
            p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            SE_Stats wet = p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true, 0, 0f, -1) as SE_Stats;
            // If adding does not yield an SE_Stats, the wet effect already on the player is looked
            // up. If that is null too, the multipliers stay 1 and "wet False" is reported.
            if (wet == null) {
                wet = p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectWet) as SE_Stats;
            }
            yield return null;
            // Starting from 1 makes each Modify call leave the multiplier itself. For example, a
            // 15% penalty turns 1 into 0.85.
            float health = 1f, stamina = 1f, eitr = 1f;
            if (wet != null) {
                wet.ModifyHealthRegen(ref health);
                wet.ModifyStaminaRegen(ref stamina);
                wet.ModifyEitrRegen(ref eitr);
            }
            wetEditions.Add((with ? "with" : "without") + $": wet {(wet != null)}, health regen x{F(health, "0.###")}, stamina regen x{F(stamina, "0.###")}, eitr regen x{F(eitr, "0.###")}");
            // Removed so the next edition adds a fresh wet effect under its own stat rows.
            p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
        }
        Line("  t933 Blessing of Damp: " + string.Join("; ", wetEditions) + " (expected with: every multiplier below 1 without becomes as much above 1, e.g. 0.85 -> 1.15)");
        Rows();
    }
}
