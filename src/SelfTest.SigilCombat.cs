/*
 * Runs the sigil combat effects one section at a time and logs each measured value beside the
 * figure it should match. Each section follows the same pattern: reset the player, add stat rows,
 * socket a sigil into an item, equip it, snapshot a counter or a boar's health, trigger the
 * effect, wait, then log the difference. Every spawned boar goes into one shared list so the
 * finally block can remove them all. Some sections reuse boars from earlier ones, so their order
 * matters. The static blocking and parrying flags are set only around single reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Exercises the sigil combat effects with the player and spawned boars, logging each measured value
/// next to the expected one.
/// </summary>
public static partial class SelfTest
{
    /// <summary>
    /// As an iterator, Run pauses at each yield return, so a reading taken after a wait reflects
    /// whatever the hit or tick caused in the meantime rather than the state at the moment of the
    /// call.
    /// </summary>
    private static IEnumerator Run(Player p)
    {
        // Declared outside the try so the finally block can despawn every boar spawned so far,
        // even when a section throws partway through.
        List<Character> boars = new();
        try
        {
            // 1. Lightning, weapon socket. Chain chance raised to 1, the boars at 3 m and 4.5 m.
            Clear(p);
            var sword = SgSocketed(p, "SwordIron", "PT_SigilFirstStorm", 'r');
            yield return Wield(p, sword, 4f);
            // The logged chance is expected to be 1, so this flat 0.84 tops up the base chance:
            // base 0.16 plus 0.84 gives 1, which makes the chain certain instead of random.
            Rows(new Mod(Stat.EikthyrChainChance, 0.84f) { Form = Form.Flat });
            var near = SgBoar(p, 3f, 0f, 10000f);
            var far = SgBoar(p, 4.5f, 1.5f, 10000f);
            boars.Add(near);
            boars.Add(far);
            yield return W(1f);
            Calm(boars);
            // The cast counter and the far boar's health are captured before the hit, so the log
            // shows only what this single hit caused.
            int casts = ChainLightning.Casts;
            float farBefore = far.GetHealth();
            // Only the near boar is struck, so any health the far boar loses can come only from
            // the chain.
            near.Damage(SgHit(p, near, SweepRadius, Skills.SkillType.Swords));
            yield return W(0.4f);
            Line($"  chain lightning on hit: chance {F(Progress.Current.Stats.Get(Stat.EikthyrChainChance))}, casts +{ChainLightning.Casts - casts}, second boar lost {F(farBefore - far.GetHealth())} (expected 1, >= 1, > 0)");

            // 2. Airborne chain, cape socket. A forced tick casts regardless of being airborne.
            Clear(p);
            Rows();
            var cape = SgSocketed(p, "CapeDeerHide", "PT_SigilFirstStorm", 'r');
            yield return Wield(p, cape, 4f);
            yield return W(0.3f);
            var stats = Progress.Current.Stats;
            int airBefore = BossSigilPowers.AirCasts;
            // The near boar from section 1 is reused here, so its health is snapshotted again
            // after the earlier hit.
            float airBoar = near.GetHealth();
            bool airMade = BossSigilPowers.AirTick(p, true);
            yield return W(0.4f);
            Line($"  airborne chain: chance when airborne row {F(stats.Get(Stat.AirborneChainChance, Subjects.Of(Subject.Periodic).Slotted()))} (0 on the ground), radius {F(BossSigilPowers.AirRadius(stats))} m, every {F(BossSigilPowers.AirEvery)} s; forced tick cast {B(airMade)}, casts +{BossSigilPowers.AirCasts - airBefore}, nearest boar lost {F(airBoar - near.GetHealth())} (expected radius 80, every 1.2, True, 1, damage on one of the boars)");
            // Recovery here is the seconds per tick, so +50 percent shortens it, and 25 percent range
            // (chain lightning only) takes the 80 m towards 100.
            Rows(new Mod(Stat.CooldownRecoveryPct, 0.5f), new Mod(Stat.RangePct, 0.25f) { Overs = new[] { Subject.ChainLightning } });
            // Worked numbers: 1.2 s divided by (1 + 0.5) gives 0.8 s per tick, and the 80 m radius
            // times 1.25 gives 100 m. The range row is scoped to chain lightning, so it still
            // reaches this radius.
            Line($"  airborne chain scaling: every {F(BossSigilPowers.AirEvery)} s with +50% cooldown recovery, radius {F(BossSigilPowers.AirRadius(Progress.Current.Stats))} m with 25% increased range (Chain Lightning) (expected 0.8, 100)");

            // 3. Thorns. Flat 50 with the sigil in a weapon converts a share of it to flat attack damage.
            Clear(p);
            Rows(new Mod(Stat.Thorns, 50f) { Form = Form.Flat });
            var rooted = SgSocketed(p, "SwordIron", "PT_SigilAncientRoots", 'r');
            yield return Wield(p, rooted, 4f);
            stats = Progress.Current.Stats;
            // Worked numbers: 50 flat thorns should give 17.5 flat attack damage, which is a 35%
            // share of the thorns carried over.
            Line($"  thorns to attack damage: thorns {F(stats.Get(Stat.Thorns))}, flat attack damage {F(stats.Flat(Stat.AttackDamage, Subjects.Of(Subject.Attack).Slotted()))} (expected 50, 17.5)");
            // Tower shield: the thorns response on a block against the idle amount.
            Clear(p);
            Rows(new Mod(Stat.Thorns, 20f) { Form = Form.Flat });
            var tower = SgSocketed(p, "ShieldWoodTower", "PT_SigilAncientRoots", 'r');
            yield return Wield(p, tower, 4f);
            yield return W(0.3f);
            stats = Progress.Current.Stats;
            HitData blockDealt = new();
            // The window is computed while NowBlocking is still false. Only the Fill call runs
            // with the flag set, and the flag is cleared before the idle Fill. The block response
            // should come out as the idle amount times 1.25.
            float window = Combat.Thorns.WindowBase(stats, merged: false);
            Conditions.NowBlocking = true;
            Combat.Thorns.Fill(blockDealt, window, stats);
            Conditions.NowBlocking = false;
            HitData idleDealt = new();
            Combat.Thorns.Fill(idleDealt, Combat.Thorns.Amount(stats), stats);
            Line($"  tower shield thorns on block: response {F(blockDealt.m_damage.GetTotalDamage())} vs idle {F(idleDealt.m_damage.GetTotalDamage())} (expected block = idle x 1.25 before other increases)");

            // The buckler case: increased thorns applies on a parry, not on a held block.
            Clear(p);
            Rows(new Mod(Stat.Thorns, 20f) { Form = Form.Flat });
            var buckler = SgSocketed(p, "ShieldBronzeBuckler", "PT_SigilAncientRoots", 'r');
            yield return Wield(p, buckler, 4f);
            yield return W(0.3f);
            stats = Progress.Current.Stats;
            // Blocking stays on across both reads and only the parry flag changes, which isolates
            // the parry condition. The expected increase is 0.5 on a parry and 0 on a held block.
            Conditions.NowBlocking = true;
            Conditions.NowParrying = true;
            float onParry = stats.Alt(Stat.Thorns, Form.Inc);
            Conditions.NowParrying = false;
            float onHold = stats.Alt(Stat.Thorns, Form.Inc);
            Conditions.NowBlocking = false;
            Line($"  buckler thorns: increased on parry {F(onParry)}, on a held block {F(onHold)} (expected 0.5, 0)");
            Clear(p);
            Rows(new Mod(Stat.Thorns, 20f) { Form = Form.Flat });
            var mirebashed = SgSocketed(p, "ShieldBronzeBuckler", "PT_SigilGraveMire", 'r');
            yield return Wield(p, mirebashed, 4f);
            yield return W(0.3f);
            // Worked numbers: 20 thorns with this sigil in the buckler should split evenly into 10
            // poison and 10 pierce.
            HitData.DamageTypes split = Conversion.Thorns(20f, Progress.Current.Stats);
            Line($"  thorns to poison (buckler): poison {F(split.m_poison)}, pierce {F(split.m_pierce)} (expected 10, 10)");

            // 4. Fire aura on fire taken, with the boar at 2 m, then its duration and area scaling.
            Clear(p);
            Rows();
            var retort = SgSocketed(p, "ArmorLeatherChest", "PT_SigilAshenCrown", 'r');
            yield return Wield(p, retort, 4f);
            yield return W(0.3f);
            stats = Progress.Current.Stats;
            var ember = SgBoar(p, 2f, 0f, 10000f);
            boars.Add(ember);
            yield return W(0.8f);
            Calm(boars);
            // Health and the tick counter are captured before the fire-taken trigger, so the log
            // counts only this aura's ticks.
            float emberBefore = ember.GetHealth();
            int ticksBefore = BossSigilPowers.RetortTicks;
            BossSigilPowers.OnFireTaken(SweepRadius);
            // Duration and area are read right after the trigger. After the 1.4 s wait the aura is
            // expected to be inactive, because its expected duration is 1 s.
            float auraDuration = BossSigilPowers.RetortDuration(stats);
            float auraArea = BossSigilPowers.RetortArea(stats);
            yield return W(1.4f);
            Line($"  fire aura: share {F(BossSigilPowers.RetortShare(stats))}, dps {F(BossSigilPowers.LastRetortDps)}, duration {F(auraDuration)} s, radius {F(auraArea)} m, ticks on the boar {BossSigilPowers.RetortTicks - ticksBefore}, boar lost {F(emberBefore - ember.GetHealth())}, active after 1.4 s {B(BossSigilPowers.RetortActive)} (expected 0.5, 20, 1, 4, 4, about 20 after its fire resistance, False)");
            Rows(new Mod(Stat.EffectDurationPct, 1f) { Overs = new[] { Subject.Aura } }, new Mod(Stat.AreaPct, 0.5f) { Overs = new[] { Subject.Aura } });
            stats = Progress.Current.Stats;
            // Worked numbers: a 1 s duration times (1 + 1) gives 2 s, and a 4 m radius times 1.5
            // gives 6 m.
            Line($"  fire aura scaling: duration {F(BossSigilPowers.RetortDuration(stats))} s with 100% increased aura duration, radius {F(BossSigilPowers.RetortArea(stats))} m with 50% increased aura area (expected 2, 6)");
            // Explosions: a trigger boar and a neighbour that takes the spread damage.
            Clear(p);
            Rows();
            var hearth = SgSocketed(p, "HelmetLeather", "PT_SigilLastFlame", 'r');
            yield return Wield(p, hearth, 4f);
            yield return W(0.3f);
            stats = Progress.Current.Stats;
            // The trigger boar has 1000 health, so the 5% share works out to exactly 50. The
            // neighbour has 10000 health, so it survives both explosions.
            var cinderTrigger = SgBoar(p, 3f, 0f, 1000f);
            var cinderNeighbour = SgBoar(p, 3.5f, ArenaFlat, 10000f);
            boars.Add(cinderTrigger);
            boars.Add(cinderNeighbour);
            yield return W(0.8f);
            Calm(boars);
            float neighbourBefore = cinderNeighbour.GetHealth();
            // Explode returns the damage it dealt, which is checked against 5% of the trigger's
            // 1000 health.
            float burned = BossSigilPowers.Explode(cinderTrigger, p, Subject.VsBurning);
            yield return W(0.3f);
            Line($"  burning explosion: chance {F(stats.Get(Stat.BurningExplodeChance, Subjects.Of(Subject.VsBurning).Slotted()))}, share {F(stats.Get(Stat.BurningExplodeShare, Subjects.Of(Subject.VsBurning).Slotted()))}, damage {F(burned)}, neighbour lost {F(neighbourBefore - cinderNeighbour.GetHealth())} (expected 0.15, 0.05, 50 = 5% of 1000 before increases, > 0)");
            Clear(p);
            Rows();
            var family = SgSocketed(p, "HelmetLeather", "PT_SigilCrimsonBrood", 'c');
            yield return Wield(p, family, 4f);
            yield return W(0.3f);
            stats = Progress.Current.Stats;
            // The neighbour already lost health in the burning explosion, so its health is
            // snapshotted again before the bleeding one.
            neighbourBefore = cinderNeighbour.GetHealth();
            // Worked numbers: a residue of 200 remaining bleed should give 100 damage before
            // increases, which is half the residue.
            burned = BossSigilPowers.Explode(cinderTrigger, p, Subject.VsBleeding, residue: 200f);
            yield return W(0.3f);
            Line($"  bleeding explosion: chance {F(stats.Get(Stat.BurningExplodeChance, Subjects.Of(Subject.VsBleeding).Slotted()))}, damage from 200 remaining bleed {F(burned)}, neighbour lost {F(neighbourBefore - cinderNeighbour.GetHealth())} (expected 0.25, 100 before increases, > 0)");

            // 5. Converted. Rune shield 200 gives 10 flat attack damage.
            Clear(p);
            Rows();
            var rune = SgSocketed(p, "SwordIron", "PT_SigilFirstOath", 'r');
            yield return Wield(p, rune, 4f);
            // The shield is set directly rather than built up. Worked numbers: 200 shield should
            // give 10 flat attack damage, a 5% share.
            EnergyShield.Current = 200f;
            stats = Progress.Current.Stats;
            Line($"  rune shield to attack damage: shield 200, flat attack damage {F(stats.Flat(Stat.AttackDamage, Subjects.Of(Subject.Attack).Slotted()))} (expected 10)");

            // 6. Maximum health hit, with the chance raised to 1, against a 5000 health boar.
            Clear(p);
            var coil = SgSocketed(p, "SwordIron", "PT_SigilOathDevourer", 'c');
            yield return Wield(p, coil, 4f);
            // Worked numbers: base 0.018 plus this flat 0.982 gives a chance of 1. The expected
            // extra damage is 5000 times 0.018, which is 90.
            Rows(new Mod(Stat.MaxHealthHitChance, 0.982f) { Form = Form.Flat });
            var bear = SgBoar(p, 3f, -1.2f, 5000f);
            boars.Add(bear);
            yield return W(0.8f);
            Calm(boars);
            int hitsBefore = BossSigilPowers.HealthHits;
            // The hit itself is small at 10, so the logged extra damage comes from the separate
            // counter and value rather than from the boar's health loss.
            bear.Damage(SgHit(p, bear, 10f, Skills.SkillType.Swords));
            yield return W(0.3f);
            Line($"  max health hit: chance {F(Progress.Current.Stats.Get(Stat.MaxHealthHitChance))}, share {F(Progress.Current.Stats.Get(Stat.MaxHealthHitShare), "0.###")}, hits +{BossSigilPowers.HealthHits - hitsBefore}, extra damage {F(BossSigilPowers.LastHealthHit)} (expected 1, 0.018, 1, 90 = 1.8% of 5000)");

            // 7. Melee damage and attack speed rows converted to spell damage and cast speed, read with
            //    the sigil in both the weapon and the helmet.
            Clear(p);
            // Worked numbers: 50% melee damage should give 0.2 spell damage and 30% attack speed
            // should give 0.12 cast speed, so each is converted at 40%.
            Rows(new Mod(Stat.DamagePct, 0.5f) { Overs = new[] { Subject.Melee } }, new Mod(Stat.AttackSpeedPct, 0.3f));
            var chains = SgSocketed(p, "SwordIron", "PT_SigilBrokenChains", 'r');
            yield return Wield(p, chains, 4f);
            var helm = SgSocketed(p, "HelmetLeather", "PT_SigilBrokenChains", 'r');
            yield return Wield(p, helm, 4f);
            yield return W(0.3f);
            stats = Progress.Current.Stats;
            // The spell bonuses are expected to equal the gifts because no other spell rows are
            // present after Clear.
            Line($"  Kall: spell damage gift {F(BossSigilPowers.SpellDamageGift(stats))}, cast speed gift {F(BossSigilPowers.CastSpeedGift(stats))}, spell damage bonus {F(CombatCategories.DamageBonus(Skills.SkillType.ElementalMagic, merged: false, stats))}, spell speed bonus {F(CombatCategories.SpeedBonus(CombatCategory.Spell, stats))} (expected 0.2, 0.12, 0.2, 0.12 with no other spell rows)");
            Clear(p);
            Rows();

            // 8. Boss-part sigils: a worn cape sigil allocates its node while worn, and jump rises with it.
            float jumpBefore = Progress.Current.Stats.Get(Stat.JumpPct);
            // Jump and allocation are both read before the cape is equipped, so the log can tell a
            // node granted by the worn sigil apart from one already bought.
            bool freakBefore = Progress.Current.Allocated.Contains("own11151");
            cape = SgSocketed(p, "CapeDeerHide", "PT_SigilFrostWing", 'r');
            yield return Wield(p, cape, 4f);
            yield return W(0.3f);
            BossSigils.Line jumpLine = BossSigils.LineFor("PT_SigilFrostWing", BossSigils.Slot.Cape);
            // If NodeOf returns null, the log shows MISSING instead of throwing, so the section
            // still finishes and the cleanup still runs.
            Line($"  Allocates: node {BossSigils.NodeOf(jumpLine)?.Id ?? "MISSING"} '{Plain(BossSigils.Text(jumpLine))}', bought before {B(freakBefore)}, allocated now {B(Progress.Current.IsAllocated("own11151"))}, jump {F(jumpBefore)} -> {F(Progress.Current.Stats.Get(Stat.JumpPct))} (expected own11151 'Allocates Feather', False, True, +0.15)");
            // The cape is unequipped to check that the allocation lasts only while the sigil is
            // worn. The earlier snapshot tells whether the node should stay allocated because it
            // was bought.
            p.UnequipItem(cape);
            yield return W(0.3f);
            Line($"  cape off: allocated {B(Progress.Current.IsAllocated("own11151"))} (expected False unless bought)");
        }
        finally
        {
            // Null entries are filtered out before the list is passed on. The flags are reset here
            // too, so a run that stops between setting and clearing them does not leave the player
            // blocking or parrying.
            Gone(boars.Where(x => x != null).ToList());
            Conditions.NowBlocking = false;
            Conditions.NowParrying = false;
        }
    }
}
