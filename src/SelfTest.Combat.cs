/*
 * Runs in game as one coroutine that checks combat behaviour in a fixed order: rain soaking a
 * training dummy with and without a roof, cost reductions that depend on moving, a real fireball's
 * flight path, and the Warm Hearth aura's healing against a no-board baseline. Each check goes
 * through FixCheck, and the summary at the end reads fxBad and ErrStop. The steps must keep this
 * order because each wait lets the game apply new rows, spawn pieces or tick regeneration before
 * values are read. The velocity patch, the rows and the shared board state are changed along the
 * way and put back before the summary.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    // t2253 under a storm, self-tested client side: the model's own roof test is used
    // (Cover.GetCoverForPoint, the game's own check)
    private static IEnumerator Combat1112Step(Player p)
    {
        ErrStart();
        // fxBad is read by the summary line at the end, so it is reset before any check runs.
        fxBad = 0;
        Clear(p);
        Rows();
        p.SetGodMode(true);
        yield return ToArena(p);
        NoMobs(p.transform.position);
        yield return W(ArenaBumpsMax);
        Dummy.Clear();
        Line("  " + Dummy.Spawn("piece_TrainingDummy"));
        yield return W(0.6f);
        // If no dummy is found, the whole rain section is skipped and a single failed check is
        // recorded.
        var dum = Character.GetAllCharacters().FirstOrDefault(c => Dummy.Is(c));
        if (dum == null) FixCheck(false, "t2253 a training dummy stands in front");
        else
        {
            var ds = dum.GetSEMan();
            Cover.GetCoverForPoint(dum.GetCenterPoint(), out _, out var rr, 0.5f);
            // The roof result rr is only logged and never asserted, because the dummy's own body
            // can count as cover here.
            Line($"  t2253 the game's roof test on the dummy under the open sky: under a roof = {rr} (its own body on the piece layer)");
            FixCheck(AirRain.Reaches(p.GetCenterPoint(), dum), "t2253 the rain reaches the dummy in the open (its own body is no roof)");
            // Wet is removed first so the polling below only sees the soak that C12Soak applies.
            ds.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            yield return W(0.2f);
            var off = dum.transform.position - p.transform.position;
            Line($"  t2253 the dummy {Fx2(new Vector2(off.x, off.z).magnitude)} m away, {Fx2(off.y)} m higher, owned here {dum.m_nview.IsOwner()}");
            var max = C12Soak(p);
            var wet = false;
            // Polls about fifteen times, every 0.1 s for up to 1.5 s, and stops at the first
            // sighting of wet.
            for (var elapsed = 0f; elapsed < 1.5f; elapsed += 0.1f)
            {
                if (DamageNet.Has(dum, SEMan.s_statusEffectWet)) { wet = true; break; }
                yield return W(0.1f);
            }

            var st = Dummy.States(dum);
            Line($"  t2253 the soak reached {max} creature(s)");
            FixCheck(wet && st.Length > 0, $"t2253 a cloud's soak wets the training dummy: wet {wet}, its plate reads «{st}»");
            // The roof sits 2.2 m above the dummy's centre, and the cover probe below is 0.4 m
            // above that centre, so the probe point is under it.
            var roof = C12Piece("wood_roof", dum.GetCenterPoint() + Vector3.up * 2.2f);
            yield return W(ArenaBumpsMax);
            // the game's own roof test, just above the dummy's centre under the roof
            Cover.GetCoverForPoint(dum.GetCenterPoint() + Vector3.up * 0.4f, out _, out var under, 0.5f);
            // thru starts beside the dummy and is expected to still reach it, while above starts 5
            // m overhead and must be stopped by the roof.
            var thru = AirRain.Reaches(p.GetCenterPoint(), dum);
            var above = AirRain.Reaches(dum.GetCenterPoint() + Vector3.up * 5.0f, dum);
            ds.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            yield return W(0.2f);
            C12Soak(p);
            var wetUnder = false;
            for (var elapsed = 0f; elapsed < 1.5f; elapsed += 0.1f)
            {
                if (DamageNet.Has(dum, SEMan.s_statusEffectWet)) { wetUnder = true; break; }
                yield return W(0.1f);
            }

            FixCheck(roof != null && under && thru && wetUnder, $"t2247 a roof over the target (game: under a roof {under}): the rain beside it reaches it {thru}, soaks it {wetUnder}");
            FixCheck(roof != null && !above, $"t2247 a floor between the rain and the target keeps it off: reaches {above} (expected False)");
            C12Drop(roof);
            // The second roof goes over the player, and the check that follows expects SoakSelf to
            // wet its own rider at once, with no wait and despite the cover.
            var roofP = C12Piece("wood_roof", p.transform.position + Vector3.up * 2.6f);
            yield return W(ArenaBumpsMax);
            Cover.GetCoverForPoint(p.GetCenterPoint(), out _, out var ours, 0.5f);
            p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            yield return W(0.1f);
            StormLord.SoakSelf(p);
            var wetOurs = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);
            FixCheck(roofP != null && ours && wetOurs, $"t2247 the Storm Lord's rider under a roof (game: under a roof {ours}) is wet by his own cloud: {wetOurs}");
            p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            C12Drop(roofP);
        }

        Dummy.Clear();

        // t2250 makes the player count as moving through the velocity the game reports
        var moveGate = new Gate(Condition.Moving, 0f);
        // A fixed Harmony id lets UnpatchSelf below remove only this patch.
        var harmony = new Harmony("pov.selftest.combat1112");
        // fxMoving is set before patching and cleared before unpatching, so the override never
        // outlives the cost test. A failed patch is only logged and the checks still run.
        fxMoving = true;
        try
        {
            harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.GetVelocity)),
                postfix: new HarmonyMethod(typeof(SelfTest), nameof(FxVelocity)));
        }
        catch (Exception e) { Line($"  ! velocity patch: {e.Message}"); }

        var shotBow = GiveRaw(p, "Bow");
        // Floored at 0.1 and used only in the log line, as the base flight cost.
        var fall = Mathf.Max(0.1f, Plugin.LevitateStamina.Value);
        Rows();
        yield return W(0.6f);

        // flight, bow draw and evasion cost while moving, and the stop at the ceiling under 120%
        {
            var bare = Bare();
            // The three moving-gated rows add up to 22.5% reduced cost, so every multiplier should
            // be 0.775 if the gate counts each row exactly once.
            Rows(new Mod(Stat.CostPct, -0.05f, false) { Gates = new[] { moveGate } },
                new Mod(Stat.CostPct, -0.05f, false) { Gates = new[] { moveGate } },
                new Mod(Stat.CostPct, -0.125f, false) { Gates = new[] { moveGate } });
            yield return W(0.6f);
            var mixed = Bare();
            // 70% plus 50% gives 120% increased reduction, which must stop at the 85% ceiling and
            // leave multipliers of 0.15. Bare() fills index 0 with flight, 1 with bow draw and 2
            // with evasion.
            Rows(new Mod(Stat.CostPct, -0.7f, false) { Form = Form.Inc },
                new Mod(Stat.CostPct, -0.5f, false) { Form = Form.Inc, Gates = new[] { moveGate } });
            yield return W(0.6f);
            var more = Bare();
            // The override is cleared only after the last reading, and the rows are reset before
            // the wait so later tests start bare.
            fxMoving = false;
            harmony.UnpatchSelf();
            Rows();
            yield return W(ArenaBumpsMax);
            Line($"  t2250 bare: flight {Fx2(bare[0])}/s (base {Fx2(fall)}), bow draw {Fx2(bare[1])}/s, evasion {Fx2(bare[2])}");
            FixCheck(Mathf.Abs(Imy(mixed, 0) - 0.775f) < 0.01f && Mathf.Abs(Imy(mixed, 1) - 0.775f) < 0.01f && Mathf.Abs(Imy(mixed, 2) - 0.775f) < 0.01f,
                $"t2250 22.5% reduced cost while moving counts once: flight x{Fx2(Imy(mixed, 0))}, bow draw x{Fx2(Imy(mixed, 1))}, evasion x{Fx2(Imy(mixed, 2))} (expected 0.775 each; the draw took it twice, x0.6)");
            // Requiring more[0] > 0 also shows the flight cost never turns into a stamina gain.
            FixCheck(Mathf.Abs(Imy(more, 0) - 0.15f) < 0.01f && Mathf.Abs(Imy(more, 1) - 0.15f) < 0.01f && Mathf.Abs(Imy(more, 2) - 0.15f) < 0.01f && more[0] > 0f,
                $"t2250 120% of reductions stop at the 85% ceiling: flight x{Fx2(Imy(more, 0))} ({Fx2(more[0])}/s), bow draw x{Fx2(Imy(more, 1))}, evasion x{Fx2(Imy(more, 2))} (expected 0.15 each; flight went negative and refilled stamina, the draw x0.02)");

            // Stamina a second of flight, a second of drawing the bow, and one evasion, under the rows in force.
            float[] Bare() => new[] { Levitate.DrainPerSecond(Progress.Current.Stats, false), ProjectileMods.DrawStaminaPerSecond(p, shotBow), Evasion.StaminaCost(p, Progress.Current.Stats) };
            // A cost as a multiple of the bare one.
            float Imy(float[] v, int i) => bare[i] > 0f ? v[i] / bare[i] : 0f;
        }
        // The bow is removed only if it is still in the inventory.
        if (shotBow != null && p.GetInventory().ContainsItem(shotBow)) p.GetInventory().RemoveItem(shotBow);

        // t2258: a real projectile in flight, moved by the game's own integration
        var froProjB = ZNetScene.instance?.GetPrefab("PT_SkeletonForm_Fireball");
        var fPro = froProjB != null ? froProjB.GetComponent<Projectile>() : null;
        FixCheck(fPro != null && fPro.m_gravity == 0, $"t2258 the mage's fireball does not fall: gravity {(fPro != null ? Fx2(fPro.m_gravity) : "-")} (was 4)");
        if (froProjB != null)
        {
            // The aim is steeply upward, so any gravity would pull the shot visibly off its line.
            var horiz = (p.transform.forward + Vector3.up * 1.6f).normalized;
            var muzzleP = p.transform.position + p.transform.forward * 1.5f + Vector3.up * 2.5f;
            var clone = UnityEngine.Object.Instantiate(froProjB, muzzleP, Quaternion.LookRotation(horiz));
            var one = clone.GetComponent<Projectile>();
            var t0 = Time.time;
            var last = 0f;
            var end = muzzleP;
            one.Setup(p, horiz * GbClear, 0f, new HitData(), null, null);
            // Samples once per frame for up to 0.6 s or until the clone is destroyed; last holds
            // the time of the final sampled position.
            for (var elapsed = 0f; elapsed < 0.6f && clone != null; elapsed += Time.deltaTime)
            {
                end = clone.transform.position;
                last = Time.time - t0;
                yield return null;
            }

            var d = end - muzzleP;
            var along = Vector3.Dot(d, horiz);
            // The offset is the part of the displacement at right angles to the aim, found by
            // removing its projection onto horiz.
            var off = (d - horiz * along).magnitude;
            // This is ½·4·t², the drop under a gravity of 4. At 0.5 s it gives 0.5 m, so the
            // allowed offset is 0.125 m plus LumClipMax.
            var fell = 2f * last * last;
            FixCheck(last >= 0.2f && off < 0.25f * fell + LumClipMax,
                $"t2258 a fireball flies where it was aimed: after {Fx2(last)} s off the line {Fx2(off)} m (with the old fall it would be {Fx2(fell)} m)");
            C12Drop(clone);
        }

        // t2263 Warm Hearth, self-tested with the shared board state;
        // restored at the end
        var savedBoardA = GemPlayer.Raw;
        p.ClearFood();
        // The large health and eitr pools leave room for healing to show, since health starts at
        // 40% of its maximum.
        Rows(new Mod(Stat.CapacityFlat, 100f, false) { Form = Form.Flat, Overs = new[] { Subject.SkillBoard } },
            new Mod(Stat.MaxEitrFlat, 3000f, false), new Mod(Stat.MaxHealthFlat, 3000f, false));
        yield return W(0.5f);
        // the bare baseline: no board at all
        GemPlayer.TestSet(BoardState.Fresh());
        // After every TestSet, Invalidate and then SchemeChanged are needed so the new board takes
        // effect; the same order is repeated below and at the restore.
        GemPlayer.Invalidate();
        GemAuras.SchemeChanged();
        p.SetHealth(p.GetMaxHealth() * 0.4f);
        var hpAtZero = p.GetHealth();
        yield return W(6.0f);
        var gainWithout = p.GetHealth() - hpAtZero;
        var flatWithout = Progress.Current.Stats.Get(Stat.HealthRegenFlat);

        // the aura the tree itself ships, on a steered board and in reach
        GemPlayer.TestSet(AfBoard("renewal-aura"));
        GemPlayer.Invalidate();
        _ = p.GetMaxEitr();
        GemAuras.SchemeChanged();
        p.AddEitr(9999f);
        yield return W(1.5f);
        var node = AfNode("renewal-aura");
        // rate is healing per second. It falls to 0 when the node is missing, which fails the next
        // check.
        var rate = node != null ? node.Def.P("regen") * GemAuras.Strength(node) : 0f;
        var interval = Mathf.Max(0.1f, Tunables.Of("gem.board.aura-pulse"));
        p.SetHealth(p.GetMaxHealth() * 0.4f);
        var hp0 = p.GetHealth();
        var t0b = Time.time;
        var healsBefore = GemAuras.AuraHeals;
        // LastBearerHeal is reset so a heal left over from before the wait cannot satisfy the
        // check.
        GemAuras.LastBearerHeal = 0f;
        yield return W(6.0f);
        var gainAura = p.GetHealth() - hp0;
        var span = Time.time - t0b;
        var pulses = GemAuras.AuraHeals - healsBefore;
        var flatWith = Progress.Current.Stats.Get(Stat.HealthRegenFlat);
        Line($"  t2263 Warm Hearth works {node != null}: {pulses} heals in {Fx2(span)} s (pulse {Fx2(interval)} s), the last on the bearer {Fx2(GemAuras.LastBearerHeal)}; without the aura +{Fx2(gainWithout)} in 6 s");
        // Allows one pulse fewer than the whole intervals elapsed: with a span of 6.02 s and a 1 s
        // pulse, at least 5 heals, each within 0.01 of rate times interval.
        FixCheck(node != null && rate > 0 && pulses >= Mathf.FloorToInt(span / interval) - 1 && Mathf.Abs(GemAuras.LastBearerHeal - rate * interval) < 0.01f,
            $"t2263 the bearer is healed every pulse: {pulses} heals of {Fx2(GemAuras.LastBearerHeal)} (expected about {Mathf.FloorToInt(span / interval)} of {Fx2(rate * interval)} = {Fx2(rate)}/s x {Fx2(interval)} s)");
        var expect = rate * span;
        var measured = gainAura - gainWithout;
        // Flat regeneration must not change, and the measured gain must lie within ±30% of rate
        // times span plus one pulse. For example, at 2/s over 6 s the expected 12 accepts 8.4 up
        // to 17.6.
        FixCheck(Mathf.Abs(flatWith - flatWithout) < 0.001f && measured >= expect * 0.7f && measured <= expect * 1.3f + rate * interval,
            $"t2263 no double count: flat regeneration {Fx2(flatWith)} with the aura, {Fx2(flatWithout)} without (expected equal: the aura adds no row), health +{Fx2(measured)} over the baseline in {Fx2(span)} s (expected about {Fx2(expect)})");
        GemPlayer.TestSet(savedBoardA != null ? BoardState.Parse(savedBoardA) : BoardState.Fresh());
        GemPlayer.Invalidate();
        GemAuras.SchemeChanged();
        Rows();
        // Full health is restored only after the board and rows are reset.
        p.SetHealth(p.GetMaxHealth());
        Line($"  combat1112: {(fxBad == 0 ? "OK" : $"{fxBad} FAIL(s)")}; errors: {ErrStop()}");
    }
}
