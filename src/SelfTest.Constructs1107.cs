/*
 * Runs the construct checks of the passive-tree self-test as a coroutine. It moves the player to
 * the arena, then repeatedly applies a set of passive rows and yields so they take effect. Each
 * time it compares measured lifetimes, durability, damage, ailment build-up and ballista hit
 * results against multiples of unmodified baselines taken earlier. Later checks reuse those
 * baselines (crystaled, small, big), so the order of the blocks matters. Spawned gear, the
 * crystal, the dummy and the player's ballistas are removed before the closing summary line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    // constructs1107
    private static IEnumerator Constructs1107Step(Player p)
    {
        ErrStart();
        // acBad is zeroed here and read again only at the end, where zero prints OK and anything
        // else prints the failure count.
        acBad = 0;
        Clear(p);
        Rows();
        yield return ToArena(p);

        // God mode is switched on for the rest of the run; nothing in this method turns it off
        // again.
        p.SetGodMode(true);
        Vector3 fwd = p.transform.forward;
        Vector3 spot = Ground(p.transform.position + fwd * 5f);

        // Baselines with no rows applied; every lifetime expectation below is a multiple of these
        // three values.
        float spored = Lifetime(CreatedKind.Spore);
        float crystaled = Lifetime(CreatedKind.IceCrystal);
        float shattered = Lifetime(CreatedKind.ArmourShard);
        Rows(ing(Stat.EffectDurationPct, 0.5f));
        yield return W();
        float spored2 = Lifetime(CreatedKind.Spore);
        float crystaled2 = Lifetime(CreatedKind.IceCrystal);
        float shattered2 = Lifetime(CreatedKind.ArmourShard);
        // +50% effect duration must scale every construct kind by 1.5, so a 20 s spore should read
        // 30 s.
        Ac(inf(spored2, spored * 1.5f) && inf(crystaled2, crystaled * 1.5f) && inf(shattered2, shattered * 1.5f),
            $"+50% construct lifetime: spore {spored:0.#}->{spored2:0.#}, crystal {crystaled:0.#}->{crystaled2:0.#}, shard {shattered:0.#}->{shattered2:0.#}");

        // The override limits the bonus to ice crystals, so the check expects crystals at ×1.5 and
        // spores unchanged at their baseline.
        Rows(new Mod(Stat.EffectDurationPct, 0.5f, false) { Form = Form.Inc, Overs = [Subject.IceCrystal] });
        yield return W();
        Ac(inf(Lifetime(CreatedKind.IceCrystal), crystaled * 1.5f) && inf(Lifetime(CreatedKind.Spore), spored),
            $"+50% for ice crystals only: crystal {Lifetime(CreatedKind.IceCrystal):0.#}, spore {Lifetime(CreatedKind.Spore):0.#}");

        Rows(ing(Stat.DurabilityLossPct, -0.5f));
        yield return W();
        float halved = Lifetime(CreatedKind.IceCrystal);
        Rows(ing(Stat.DurabilityLossPct, -0.5f), ing(Stat.EffectDurationPct, 0.5f));
        yield return W();
        float both = Lifetime(CreatedKind.IceCrystal);
        // Halving the loss rate doubles the time to run out, and combining that with +50% duration
        // gives 1.5 / 0.5 = 3, so a 10 s crystal reads 20 s and then 30 s.
        Ac(inf(halved, crystaled * 2f) && inf(both, crystaled * 3f),
            $"50% reduced decay doubles the time {halved:0.#} (x2), with +50% lifetime it multiplies {both:0.#} (x3)");

        var bow = Give(p, "CrossbowArbalest");
        yield return W();
        // With no crossbow the whole ballista lifetime block is skipped and recorded as a failure.
        if (bow is not null)
        {
            Rows();
            yield return W();
            // Taken with rows cleared, so the three-row reading below can be compared against it.
            var bare = Ballista.Take(p, bow);
            Rows(ing(Stat.CraftDurabilityPct, 0.5f), ing(Stat.EffectDurationPct, 0.5f), ing(Stat.DurabilityLossPct, -0.5f));
            yield return W();
            var made = Ballista.Take(p, bow);
            // Durability is expected at ×1.5 within 0.6, and lifetime at ×3 for the same reason as
            // the crystal case.
            Ac(inf(made.Durability, bare.Durability * 1.5f, 0.6f) && inf(made.Lifetime, bare.Lifetime * 3f),
                $"ballista with construct rows: durability {bare.Durability:0}->{made.Durability:0}, lifetime {bare.Lifetime:0.#}->{made.Lifetime:0.#}");
            p.GetInventory().RemoveItem(bow);
        }
        else Ac(false, "no crossbow");
        Rows(ing(Stat.CraftDurabilityPct, 0.5f));
        yield return W();

        // The crystal's durability tunable, without bonuses, read while CraftDurabilityPct +50% is
        // active.
        float baseLife = Tunables.Of("crystal.durability");
        var deco = CreatedTargets.Create(CreatedKind.IceCrystal, spot, 10f, p);
        yield return W(0.1f);
        var cto = deco.View.GetZDO();
        // The stored maximum must be 1.5 × the tunable, and the current value must not exceed it
        // beyond a 0.01 rounding margin.
        Ac(inf(cto.GetFloat("pt.ct.max", 0), baseLife * 1.5f, 0.1f) && cto.GetFloat(ZDOVars.s_health, 0) <= baseLife * 1.5f + 0.01f,
            $"crystal durability with +50%: {cto.GetFloat(ZDOVars.s_health, 0):0.#}/{cto.GetFloat("pt.ct.max", 0):0.#} (base {baseLife:0})");
        float t0 = Time.time;
        yield return W(3f);
        // cto was captured before the wait; if the crystal object is already gone, -1 is used so
        // the check fails.
        float frac1 = deco != null ? cto.GetFloat(ZDOVars.s_health, 0) / cto.GetFloat("pt.ct.max", 0) : -1f;
        // The drain is expected to follow the base crystal lifetime even though the maximum is
        // larger: after 3 s of a 30 s lifetime, about 90% should remain (tolerance 0.1).
        float expected = 1f - (Time.time - t0) / crystaled;
        Ac(inf(frac1, expected, 0.1f), $"it runs out: {frac1:P0} after {Time.time - t0:0.0} s (expected {expected:P0})");
        if (deco != null)
        {
            ZNetScene.instance.Destroy(deco.gameObject);
        }
        yield return W(0.2f);

        var dummy = C1029Dummy(p, 5f);
        yield return W(ArenaBumpsMax);
        if (dummy != null)
        {
            // −70% duration shortens the crystal's lifetime, and that shortened lifetime is what
            // is handed to Hit.
            Rows(ing(Stat.EffectDurationPct, -0.7f));
            yield return W();
            float plain = 0f, strong = 0f;
            float invis = Lifetime(CreatedKind.IceCrystal);
            yield return Hit(invis, d => plain = d);
            Rows(ing(Stat.EffectDurationPct, -0.7f), ing(Stat.DamagePct, 0.5f));
            yield return W();
            yield return Hit(invis, d => strong = d);
            // plain must be positive on its own; the Mathf.Max guard only keeps the printed ratio
            // from dividing by zero. +50% damage is expected to give ×1.5 within 0.12.
            Ac(plain > 0 && inf(strong / Mathf.Max(0.01f, plain), 1.5f, 0.12f),
                $"burst at zero hits, construct damage counts: {plain:0.#} -> {strong:0.#} with +50% (x{strong / Mathf.Max(0.01f, plain):0.##})");
        }
        else Ac(false, "no dummy");

        var stats = Progress.Current?.Stats;
        Rows(ing(Stat.AilmentBuildPct, 0.5f, Form.Inc, Subject.Ailment));
        yield return W();
        // Re-read after the rows change so Capture sees the stats with the ailment bonus.
        stats = Progress.Current?.Stats;
        float burst = Built(inh(HitTag.Created));
        float living = Built(inh(HitTag.LivingSteel));
        var h = new HitData();
        CrossAilments.Capture(dummy, h, stats);
        float buildB = CrossAilments.Read(h, Stat.AilmentBuildPct, Subject.Burning);
        var ballistaHit = new HitData();
        Ballista.CaptureAilments(dummy, ballistaHit);
        float buildShock = CrossAilments.Read(ballistaHit, Stat.AilmentBuildPct, Subject.Shock);
        // Construct-tagged hits, living-weapon hits and ballista captures must carry the 0.5
        // build-up. The untagged HitData h must read 0, because the bonus only applies to
        // construct hits.
        Ac(inf(burst, 0.5f) && inf(living, 0.5f) && inf(buildShock, 0.5f) && inf(buildB, 0f),
            $"ailment build-up rides construct hits: burst {burst:0.##}, living weapon {living:0.##}, ballista {buildShock:0.##}, the player's own blow {buildB:0.##}");
        Rows(ing(Stat.AilmentBuildPct, 0.04f, Form.Flat, Subject.Ailment));
        yield return W();
        stats = Progress.Current?.Stats;
        var h2 = inh(HitTag.Created);
        CrossAilments.Capture(dummy, h2, stats);
        // The row targets Subject.Ailment, yet the check reads Bleeding, so the broad subject is
        // expected to reach a specific ailment too.
        float buildFlat = CrossAilments.ReadFlat(h2, Subject.Bleeding);
        Ac(inf(buildFlat, 0.04f, 0.005f), $"flat ailment chance rides it too: {buildFlat:0.###}");

        var bow2 = Give(p, "CrossbowArbalest");
        yield return W();
        Ballista.TestNoDrain = true;
        var bolt = Ballista.PiecePrefab.GetComponent<Piece>();
        // Removing this player's earlier ballistas lets the LastOrDefault lookup below find only
        // the piece placed next.
        foreach (var old in BallistaPiece.All.ToArray())
        {
            if (old != null && old.Builder == p.GetPlayerID())
            {
                ZNetScene.instance.Destroy(old.gameObject);
            }
        }
        yield return W(0.4f);
        Vector3 spot2 = Ground(p.transform.position + p.transform.forward * 4f);
        p.PlacePiece(bolt, spot2, Quaternion.LookRotation(p.transform.forward), false, false);
        yield return W(ArenaBumpsMax);

        // IsPlan pieces are excluded, so only a placed ballista counts.
        var bp = BallistaPiece.All.LastOrDefault(b => b.Builder == p.GetPlayerID() && !b.IsPlan);
        if (bp == null || dummy == null)
        {
            Ac(false, "no ballista set up");
            foreach (var leftover in BallistaPiece.All.ToArray())
            {
                if (leftover != null && leftover.Builder == p.GetPlayerID())
                    ZNetScene.instance.Destroy(leftover.gameObject);
            }
        }
        else
        {
            var wnt = bp.GetComponent<WearNTear>();
            var zd = bp.GetComponent<ZNetView>().GetZDO();
            float max = bp.MaxHealth;

            float small = BallistaHit(10f);
            float big = BallistaHit(max * LumShare);
            // Without options the game's own damage applies, so a hit of max × LumShare must take
            // more than half the maximum. big and small are kept as the baseline for the later
            // checks.
            Ac(big > max * 0.5f,
                $"ballista without the options: a {max * LumShare:0} hit took {big:0.#} of {max:0} (the game's own damage, {small:0.#} from a 10 hit)");

            Rows(new Mod(Stat.MaxHitLoss, 1f, false) { Overs = [Subject.Construct] });
            yield return W(ArenaBumpsMax);
            float bigK = BallistaHit(max * LumShare);
            // With max 1000 and a tunable of 0.25, the cap is 250, and a large hit must land
            // within 0.5 of it.
            float cap = max * Tunables.Of("construct.hit-limit");
            Ac(inf(bigK, cap, 0.5f), $"ballista with the limit: {max * LumShare:0} took {bigK:0.#} (the limit {cap:0.#})");
            Ac(inf(BallistaHit(10f), small, 0.05f), "ballista with the limit: a small hit is left alone");

            // The iron chest and legs give the player armour for the ballista to inherit.
            var chest = Give(p, "ArmorIronChest");
            if (chest is not null)
            {
                p.EquipItem(chest, false);
            }
            var legs = Give(p, "ArmorIronLegs");
            if (legs is not null)
            {
                p.EquipItem(legs, false);
            }
            yield return W(ArenaBumpsMax);
            Rows(
                new Mod(Stat.InheritDefences, 1f, false) { Overs = [Subject.Construct] },
                new Mod(Stat.ShieldFlat, 60f) { Form = Form.Flat });
            yield return W(0.5f);
            float shieldMax = EnergyShield.Max, shieldNow = EnergyShield.Current;
            // The ballista's defence pool is filled before the hit, so the full shieldMax is
            // available to absorb damage.
            bp.Defences.Fill(bp);
            float armour = ArmorEffect.Against(p, Progress.Current?.Stats, dummy);
            var h3 = new HitData();
            h3.m_damage.m_blunt = 300f;
            // Expected loss is computed in stages: 300 blunt, then the ballista's WearNTear
            // resistances, then the player's armour, then minus the shield pool, clamped at 0. If
            // armour leaves 250 and the pool is 60, the expected loss is 190.
            h3.ApplyResistance(wnt.m_damages, out _);
            float raw = h3.GetTotalDamage();
            float afterArmour = HitData.DamageTypes.ApplyArmor(raw, armour);
            float took = BallistaHit(300f);
            float expect = Mathf.Max(0f, afterArmour - shieldMax);
            // The player's own shield must stay unchanged, so the ballista's pool is checked as
            // separate from the builder's.
            Ac(armour > 0 && shieldMax > 0 && inf(took, expect, 0.5f) && inf(EnergyShield.Current, shieldNow, 0.01f),
                $"ballista with inherited defences: 300 raw, {raw:0.#} after its resistances, {afterArmour:0.#} after armour {armour:0.#}, pool {shieldMax:0.#}: took {took:0.#} (expected {expect:0.#}); the builder's own shield {shieldNow:0.#} -> {EnergyShield.Current:0.#}");
            yield return W(0.5f);
            // The published shield maximum must match shieldMax within 0.5, and the hover text
            // must mention the shield.
            Ac(Constructs.Shown(zd, out float shown, out float shownMax) && inf(shownMax, shieldMax, 0.5f)
                && bp.Turret.GetHoverText().Contains("Rune shield"),
                $"ballista: the shield is published {shown:0.#}/{shownMax:0.#} and the hover shows it");
            Rows();
            yield return W(0.5f);
            // After the rows are cleared, the same large hit must again match big, showing the
            // options leave nothing behind.
            Ac(inf(BallistaHit(max * LumShare), big, 0.5f), "ballista without the options again: nothing changes");
            foreach (var leftover in BallistaPiece.All.ToArray())
            {
                if (leftover != null && leftover.Builder == p.GetPlayerID())
                    ZNetScene.instance.Destroy(leftover.gameObject);
            }
            if (chest is not null)
            {
                p.UnequipItem(chest, false);
                p.GetInventory().RemoveItem(chest);
            }
            if (legs is not null)
            {
                p.UnequipItem(legs, false);
                p.GetInventory().RemoveItem(legs);
            }
            yield return W(ArenaBumpsMax);
        }

        if (bow2 is not null)
        {
            p.GetInventory().RemoveItem(bow2);
        }
        if (dummy != null)
        {
            ZNetScene.instance.Destroy(dummy.gameObject);
        }
        // Clearing state and rows last leaves the player without test rows after the summary.
        Clear(p);
        Rows();
        Line("  constructs1107: " + (acBad == 0 ? "OK" : $"{acBad} FAIL(s)") + "; errors: " + ErrStop());
    }
}
