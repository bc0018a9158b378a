/*
 * Runs as a coroutine that checks how burning fire damage turns into spirit damage, how ignites
 * and self-burning behave, how an aura's fuel and strength scale, and how an elemental ban blocks
 * fire. Each section swaps the player's modifier rows through Rows and waits a few seconds so the
 * new stats apply. It then calls the damage, ailment and aura helpers directly and passes each
 * outcome to Ac, which counts failures in acBad. Nested finally blocks restore the RowsAlone flag
 * and the gem board, clear the rows and destroy the spawned foe, even when the step ends early.
 * ErrStart must run first so that ErrStop at the end can report what was caught in between.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // One 40 fire burning tick from the player on the foe, as periodic damage; tick is that hit as the foe took it.
        private static void BurningTick(Player p, Character foe, out HitData tick)
        {
            HitData.DamageTypes fire = default;
            fire.m_fire = 40f;
            GemHits.DealPeriodic(foe, p, fire, HitData.HitType.Burning);
            tick = GemHits.LastPeriodic;
        }

        /// <summary>
        /// The caller drives this iterator, and each yielded W pause lets the stat changes from the
        /// previous Rows call take effect before the code reads any values.
        /// </summary>
        private static IEnumerator PaleFlame1206Step(Player p)
        {
            // acBad is reset here so the closing tally only counts this step's failed checks.
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows();
            // God mode keeps the player alive through the self-burning and incoming-damage checks
            // below.
            p.SetGodMode(true);

            yield return ToArena(p);
            yield return W(ArenaBumpsMax);
            // toSpirit converts all burning to spirit and neverFire forbids elemental damage;
            // later sections reuse both in different combinations.
            Mod toSpirit = new Mod(Stat.Conversion, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Burning, Subject.Spirit } };
            Mod neverFire = new Mod(Stat.CannotDeal, 1f, false) { Overs = new[] { Subject.Elemental } };
            Character foe = GbFoe(p, 4f, 0f);
            yield return W(0.6f);
            try
            {
                Ac(foe != null, "a greydwarf stands in front");
                // Leaving with yield break still runs the outer finally, so the rows are cleared
                // even when no foe was spawned.
                if (foe == null) { Line("  t2618: " + acBad + " problem(s)"); Line("  errors: " + ErrStop()); yield break; }

                GemDef retort = GemCatalog.Find("effect-retort");
                Mod dmgPerSpirit = new Mod(Stat.DamagePct, 2.08f, false) { Overs = new[] { Subject.Spirit } };
                Mod firePen = new Mod(Stat.DamagePct, 0.5f, false) { Overs = new[] { Subject.Fire } };
                Rows(firePen);
                yield return W(ArenaBumpsMax);

                // The baseline is 100 fire passed through Periodic while only the firePen row is
                // active, and the checks in the loop measure against it.
                HitData.DamageTypes periodic = default; periodic.m_fire = 100f;
                GemCast.Periodic(ref periodic, retort, null);
                // The loop tests conversion shares of none, half and all.
                float[] steps = { 0f, 0.5f, 1f };
                for (int si = 0; si < steps.Length; si++)
                {
                    float s = steps[si];
                    Mod steppedOn = new Mod(Stat.Conversion, s, false) { Form = Form.Flat, Overs = new[] { Subject.Burning, Subject.Spirit } };
                    Rows(firePen, dmgPerSpirit, steppedOn);
                    yield return W(ArenaBumpsMax);
                    HitData.DamageTypes one = default; one.m_fire = 100f;
                    GemCast.Periodic(ref one, retort, null, HitData.HitType.Burning);
                    GemHits.DealPeriodic(foe, p, one, HitData.HitType.Burning, null, true, false);
                    HitData.DamageTypes hit = GemHits.LastPeriodic.m_damage;
                    // Only the converted part should gain the 208 from the 2.08 spirit row on the
                    // raw 100; with s = 0.5 and a baseline B, the expected result is fire 0.5B and
                    // spirit 0.5(B + 208).
                    bool converted = Mathf.Abs(hit.m_spirit - s * (periodic.m_fire + 208f)) < 0.1f
                                     && Mathf.Abs(hit.m_fire - (1 - s) * periodic.m_fire) < 0.1f;
                    Ac(converted, $"ring {s:P0} conversion: fire {hit.m_fire:0.##}, spirit {hit.m_spirit:0.##} (base with fire rows {periodic.m_fire:0.##})");
                    // The ignite and visual checks run only at full conversion, where every burn
                    // is spirit.
                    if (s == 1f)
                    {
                        // This first reading is taken while the spirit row is still active; the
                        // second, after the rows are swapped, is taken without it, so the gap
                        // should be 208 times the burning share.
                        DamagingAilments.Prepare(Subject.Burning, foe, p, 100f, null, out float beforeConversion, out _);
                        Rows(firePen, steppedOn);
                        yield return W(ArenaBumpsMax);
                        DamagingAilments.Prepare(Subject.Burning, foe, p, 100f, null, out float asFire, out _);
                        Ac(Mathf.Abs(beforeConversion - asFire - 208f * DamagingAilments.Share(Subject.Burning)) < 0.1f, $"ignite 100 reference: {asFire:0.##} -> {beforeConversion:0.##}");
                        AilmentGauges.Carrier(foe, SEMan.s_statusEffectBurning, Oils.VariantFor(HitData.DamageType.Fire));
                        // Carrier is called before the ignite is applied, and the check then
                        // requires the resulting burn status to share the native spirit status's
                        // start effects, which must not be empty.
                        DamagingAilments.Apply(Subject.Burning, foe, p, 100f, null);
                        var burned = foe.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning);
                        var nativeSpirit = ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectSpirit);
                        Ac(burned != null && nativeSpirit != null && burned.m_startEffects == nativeSpirit.m_startEffects
                            && nativeSpirit.m_startEffects.m_effectPrefabs.Length > 0,
                            "an existing orange burn switches to the native spirit flame");
                        // The burn is removed so that later sections start on a foe without an
                        // ailment.
                        foe.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning);
                        yield return W(ArenaBumpsMax);
                    }
                }

                var own10 = ClassTrees.Of("asc-soulkeeper").Local("own10").Node;
                // This grid of three spirit values with the node's mods off and on is only logged
                // for comparison and has no Ac check.
                foreach (float spiritPct in new[] { 0f, 1f, 2.08f })
                {
                    foreach (bool pale in new[] { false, true })
                    {
                        List<Mod> rows = new List<Mod>
                        {
                            firePen,
                            new Mod(Stat.DamagePct, spiritPct, false) { Overs = new[] { Subject.Spirit } },
                            new Mod(Stat.AilmentDamagePct, 0.4f, false) { Overs = new[] { Subject.Burning } },
                        };
                        // The mods of the own10 node are added only in the pale case.
                        if (pale) rows.AddRange(own10.Mods);
                        Rows(rows.ToArray());
                        yield return W(ArenaBumpsMax);
                        HitData fireHit = new HitData { m_hitType = HitData.HitType.PlayerHit };
                        fireHit.m_damage.m_fire = 100f;
                        // The hit is scaled by the current stats before Prepare, so the ignite is
                        // built from the scaled fire amount.
                        DamageModel.Scale(ref fireHit.m_damage, Progress.Current.Stats, 0f);
                        DamagingAilments.Prepare(Subject.Burning, foe, p, fireHit.m_damage.m_fire, fireHit, out float igniteDps, out _);
                        HitData.DamageTypes ring = default; ring.m_fire = 100f;
                        GemCast.Periodic(ref ring, retort, null, HitData.HitType.Burning);
                        HitData.DamageTypes self = Keystones.OwnBurnDamage(100f, Progress.Current.Stats);
                        Line($"  comparison spirit={spiritPct:0.00}, Pale Flame={pale}: fire hit {fireHit.m_damage.m_fire:0.##}, ignite DPS {igniteDps:0.##}, ring {ring.GetTotalDamage():0.##}, self at 100 HP {self.GetTotalDamage():0.##}");
                    }
                }

                // The RowsAlone flag is saved here and put back in the finally block, whatever the
                // checks below do.
                bool rowsAlone = GemGrants.RowsAlone;
                try
                {
                    GemGrants.RowsAlone = true;
                    Mod alwaysBurning = new Mod(Stat.AlwaysBurning, 1f, false);
                    Rows(alwaysBurning);
                    yield return W(1.5f);
                    // The player's own burn is read once with the bare AlwaysBurning row and again
                    // after conversion and spirit rows are added, so all fire should move to
                    // spirit.
                    HitData.DamageTypes before = Keystones.OwnBurnDamage(100f, Progress.Current.Stats);
                    Rows(alwaysBurning, toSpirit, dmgPerSpirit);
                    yield return W(2.5f);
                    HitData.DamageTypes own = Keystones.OwnBurnDamage(100f, Progress.Current.Stats);
                    var seAfter = p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning);
                    Ac(before.m_fire > 0f && before.m_spirit == 0f && own.m_fire == 0f && own.m_spirit > before.m_fire,
                        $"Eternal Pyre on bearer: fire {before.m_fire:0.##} -> {own.m_fire:0.##}, spirit {before.m_spirit:0.##} -> {own.m_spirit:0.##}");
                    Ac(seAfter != null && seAfter.m_startEffects == ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectSpirit).m_startEffects,
                        "player switches to spirit flame");
                    GameObject[] live = seAfter?.m_startEffectInstances;
                    // The status's live effect instances must include one whose name contains the
                    // pale flame marker; every instance name is logged either way.
                    Ac(live != null && Array.Exists(live, o => o != null && o.name.IndexOf("pale_flame", StringComparison.OrdinalIgnoreCase) >= 0), $"player has a live spirit particle effect: {(live != null ? string.Join(AgComma, Array.ConvertAll(live, o => o != null ? o.name : AgNone)) : AgNone)}");

                    Ac(BossSigilPowers.LastTick && BossSigilPowers.LastUsed == 0f && BossSigilPowers.LastAnsweringHeatFeed > 0f,
                        $"converted self-tick feeds Answering Heat with {BossSigilPowers.LastAnsweringHeatFeed:0.##} spirit ignite");

                    (HitData.HitType type, float fire, float spirit, float expect)[] heatIn =
                    {
                        (HitData.HitType.PlayerHit, 4f, 6f, 4f),
                        (HitData.HitType.PlayerHit, 0f, 6f, 0f),
                        (HitData.HitType.Burning, 0f, 6f, 6f),
                        (HitData.HitType.Burning, 4f, 6f, 10f),
                    };
                    // Fuel is expected to be the unmitigated fire amount plus spirit only from
                    // Burning ticks; for the last row, 10 - 4 + within gives 6 + within.
                    foreach ((HitData.HitType type, float fire, float spirit, float expect) in heatIn)
                    {
                        HitData bit = new HitData { m_hitType = type };
                        bit.m_damage.m_fire = fire; bit.m_damage.m_spirit = spirit;
                        // The unmitigated share is read before ApplyDamage, so it reflects the
                        // player's state before this hit lands.
                        float within = BossSigilPowers.Unmitigated(p, fire);
                        ((Character)p).ApplyDamage(bit, false, false);
                        float fed = BossSigilPowers.LastAnsweringHeatFeed;
                        Ac(Mathf.Abs(fed - (expect - fire + within)) < 0.1f,
                            $"incoming {type} fire {fire} spirit {spirit} -> Answering Heat fuel {fed:0.##}");
                    }

                    // Adding SoulVessel must not stop the converted self-tick from fuelling the
                    // feed.
                    Rows(alwaysBurning, toSpirit, dmgPerSpirit, new Mod(Stat.SoulVessel, 1f, false));
                    yield return W(2.1f);
                    Ac(BossSigilPowers.LastAnsweringHeatFeed > 0f, "Eternal Pyre still fuels the ring before spirit immunity");
                    Rows(alwaysBurning);
                    yield return W(0.5f);
                    // The same status instance captured earlier must revert to the ordinary
                    // burning start effects once the conversion rows are removed.
                    Ac(seAfter != null && seAfter.m_startEffects == ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectBurning).m_startEffects,
                        "player returns to ordinary flame on refund");
                }
                finally
                {
                    GemGrants.RowsAlone = rowsAlone;
                }

                Rows(toSpirit, new Mod(Stat.IgnitesWith, 1f, false) { Overs = new[] { Subject.Spirit } }, new Mod(Stat.AilmentBuildPct, 2f, false) { Form = Form.Flat, Overs = new[] { Subject.Burning } });
                yield return W(ArenaBumpsMax);
                // The burn is cleared so that PacketsLeft starts at zero, which makes a new
                // ailment detectable.
                foe.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning);
                HitData.DamageTypes spiritTick = default; spiritTick.m_spirit = 40f;
                GemHits.DealPeriodic(foe, p, spiritTick, HitData.HitType.Burning, null);
                yield return W(0.2f);
                Ac(DamagingAilments.PacketsLeft(foe, Subject.Burning) == 0f, "ordinary periodic spirit damage cannot ignite");
                // The same 40 spirit tick is dealt again with both trailing flags true, and only
                // this version is expected to ignite.
                GemHits.DealPeriodic(foe, p, spiritTick, HitData.HitType.Burning, null, true, true);
                yield return W(0.2f);
                Ac(DamagingAilments.PacketsLeft(foe, Subject.Burning) > 0f, "explicit periodic ignite can apply a separate ailment");
                foe.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning);

                Rows(neverFire);
                yield return W(ArenaBumpsMax);
                // Soulrotten.Banned is read before each tick so that a rise proves a ban happened
                // during that tick.
                int banned = Soulrotten.Banned;
                BurningTick(p, foe, out HitData rotAlone);
                yield return W(ArenaBumpsMax);
                Ac(Soulrotten.Banned > banned && rotAlone.m_damage.m_spirit == 0f,
                   $"Soul Rot alone: the burning tick's fire is banned (bans {(Soulrotten.Banned - banned)}, spirit {rotAlone.m_damage.m_spirit:0.#})");

                Rows(neverFire, toSpirit);
                yield return W(ArenaBumpsMax);
                foe.SetHealth(2000f);
                int burnsBefore = DamagingAilments.BurnsAsSpirit;
                banned = Soulrotten.Banned;
                BurningTick(p, foe, out HitData both);
                yield return W(ArenaBumpsMax);
                // The health lost is measured against 2000, so the check requires real damage and
                // not just a recorded packet.
                float lost = 2000f - foe.GetHealth();
                Ac(both.m_damage.m_fire == 0f && both.m_damage.m_spirit >= 39.9f && lost > 1f
                   && DamagingAilments.BurnsAsSpirit > burnsBefore && Soulrotten.Banned == banned,
                   $"Soul Rot + Pale Flame: the tick goes as spirit {both.m_damage.m_spirit:0.#} (fire {both.m_damage.m_fire:0.#}), health lost {lost:0.#}");

                Rows(toSpirit);
                yield return W(ArenaBumpsMax);
                BurningTick(p, foe, out HitData paleAlone);
                yield return W(ArenaBumpsMax);
                Ac(paleAlone.m_damage.m_fire == 0f && paleAlone.m_damage.m_spirit >= 39.9f,
                   $"Pale Flame alone: the skill's burning tick is spirit too ({paleAlone.m_damage.m_spirit:0.#})");

                Rows(neverFire, toSpirit);
                yield return W(ArenaBumpsMax);
                // The foe's health is reset to 2000 before the direct hit test.
                foe.SetHealth(2000f);
                banned = Soulrotten.Banned;
                // A PlayerHit carrying 40 fire is not a burning tick, so the spirit conversion
                // must not rescue it from the ban.
                HitData scorch = new HitData { m_point = foe.GetCenterPoint(), m_dir = p.transform.forward, m_hitType = HitData.HitType.PlayerHit };
                scorch.m_damage.m_fire = 40f;
                scorch.SetAttacker(p);
                foe.Damage(scorch);
                yield return W(ArenaBumpsMax);
                Ac(Soulrotten.Banned > banned && scorch.m_damage.m_spirit == 0f,
                   $"a fire hit (not a burning tick) stays banned with Pale Flame: bans {(Soulrotten.Banned - banned)}, spirit {scorch.m_damage.m_spirit:0.#}");

                // The saved board string is restored in finally; when it is null, a fresh board is
                // set instead.
                string raw = GemPlayer.Raw;
                try
                {
                    // The raised max eitr is filled right away so the aura has eitr to run on.
                    Mod eitr = new Mod(Stat.MaxEitrFlat, 120f, false) { Form = Form.Flat };
                    Rows(eitr);
                    yield return W(0.5f);
                    ((Character)p).AddEitr(120f);
                    var cell = GbAt(0, 0);
                    var board = GbBoard(new[] { (cell.Id, "effect-retort") });
                    board.On.Add(cell.Id);
                    // The one-cell board with the active retort gem is installed, and then
                    // Invalidate and SchemeChanged are called in that order so the auras rebuild
                    // from it.
                    GemPlayer.TestSet(board);
                    GemPlayer.Invalidate();
                    GemAuras.SchemeChanged();
                    // The foe is placed 2 units ahead of the player on the horizontal plane.
                    Vector3 ahead = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
                    Move(foe, p.transform.position + ahead * 2f);
                    yield return W(ArenaFlat);
                    var node = GemPlayer.Scheme.Nodes[cell.Id];
                    Ac(GemAuras.Has("effect-retort"), $"Answering Heat is active on the board ({node.State}, {((Character)p).GetMaxEitr():0} max eitr)");

                    float[] ticks = new float[2];
                    float[] strength = new float[2];
                    for (int i = 0; i < ticks.Length; i++)
                    {
                        if (i == 0) Rows(eitr);
                        else Rows(eitr, new Mod(Stat.AuraEffectPct, 1f, false) { Form = Form.Inc });
                        yield return W(ArenaFlat);
                        strength[i] = GemAuras.Strength(GemPlayer.Scheme.Nodes[cell.Id]);
                        int ticksBefore = GemAuras.RetortTicks;
                        // Each pass feeds the same 100 fire; a tick counts as 0 if RetortTicks did
                        // not rise, so a stale LastPeriodic value is never used.
                        GemAuras.FireTaken(100f);
                        yield return W(0.35f);
                        ticks[i] = GemAuras.RetortTicks <= ticksBefore ? 0f : GemHits.LastPeriodic.GetTotalDamage();
                    }
                    // The tick ratio must match the strength ratio within 0.025, so strengths of 1
                    // and 2 expect ticks such as 10 and 20. Max keeps the division finite when the
                    // first strength is zero.
                    float expected = strength[1] / Mathf.Max(0.01f, strength[0]);
                    Ac(strength[1] > strength[0] && ticks[0] > 0f && Mathf.Abs(ticks[1] / ticks[0] - expected) < 0.025f,
                        $"Answering Heat: same fuel, +100% aura effect gives {ticks[0]:0.##} -> {ticks[1]:0.##} per tick (strength {strength[0]:0.##} -> {strength[1]:0.##}, expected x{expected:0.###})");
                }
                finally
                {
                    GemPlayer.TestSet(raw != null ? BoardState.Parse(raw) : BoardState.Fresh());
                    GemPlayer.Invalidate();
                    GemAuras.SchemeChanged();
                }
            }
            finally
            {
                // Calling Rows with no arguments removes every test modifier before the foe is
                // destroyed.
                Rows();
                if (foe != null) ZNetScene.instance.Destroy(foe.gameObject);
            }

            Line("  t2618: " + (acBad == 0 ? "OK" : acBad + " problem(s)"));
            // ErrStop closes the capture that ErrStart opened and reports its result.
            Line("  errors: " + ErrStop());
        }
    }
}
