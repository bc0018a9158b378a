/*
 * Runs the self-test cases for the venom passives as one coroutine, each against Greylings spawned
 * in front of the player. Most cases follow the same order: Clear and Settle the player, set rows
 * with Rows, wait for them to apply, spawn, call the SerpentKeeper or AilmentGauges step directly,
 * then record the result with Check, a screenshot and a pair of Arrow calls around the action. The
 * class fields bad and me, and the camera, HUD and time-of-day values saved at the start, are
 * shared across all cases. Scaling checks add a +50% modifier and compare the new value against
 * the old one, mostly expecting a ratio of 1.5.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace PassiveTree;
public static partial class SelfTest
{
    // ----- the Venom cases -----

    static IEnumerator Venom(Player p)
    {
        // The summary at the end reports bad, so it starts from zero here and only counts this
        // run's failures.
        bad = 0;
        ErrStart();
        SerpentKeeper.Register();
        // Removes ground effects left by earlier tests. It loops over a copied array so that
        // removing entries does not change the collection being enumerated.
        foreach (var d in GroundEffects.All.ToArray()) if (d != null) GroundEffects.Remove(d);
        // The player ID is the owner key passed to ReserveOf, Squeeze, GatheredFrom, SincePoisoned
        // and NoteManual, and it is also used in the ZDOID for Two Fangs.
        me = p.GetPlayerID();
        // Every spawn point below is derived from this point, 3 m in front of the player.
        var at = p.transform.position + p.transform.forward * 3f;
        gc = GameCamera.instance;
        // Camera, HUD, status scale and time-of-day values are saved before any case runs, so they
        // hold the starting state and not one a case has changed. The literals are fallbacks for
        // when the object is missing.
        gcWas = gc != null && gc.enabled;
        eye = Camera.main;
        fov0 = eye != null ? eye.fieldOfView : 65f;
        hudRoot = Hud.instance != null ? Hud.instance.m_rootObject : null;
        hudWas = hudRoot != null && hudRoot.activeSelf;
        statusScale0 = Plugin.EnemyStatusScale != null ? Plugin.EnemyStatusScale.Value : 2f;
        env = EnvMan.instance;
        dayWas = env != null && env.m_debugTimeOfDay;
        timeWas = env != null ? env.m_debugTime : 0.5f;

        // A +50% increased ailment duration, limited to poisoning. It is reused as the duration
        // scaling for both Venom Reserve and Gather the Bitterness.
        var more = new Mod(Stat.AilmentDurationPct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Poisoning } };
        bool keys = true;
        // The &= means keys stays true only if all five stat and subject pairs produce distinct
        // names.
        foreach (var (st, subj) in new[] { (Stat.AilmentBuildPct, Subject.Poisoning), (Stat.AilmentBuildPct, Subject.Bleeding),
                                       (Stat.AilmentBuildPct, Subject.None), (Stat.AilmentDamagePct, Subject.Poisoning),
                                       (Stat.AilmentDamagePct, Subject.None) })
            keys &= ElementalBonuses.KeysDistinct(st, subj);
        Check(keys, $"replicated attacker fields: flat / increased / more / plain are distinct names for build-up and ailment damage ({keys})");

        // ----- Venom Reserve: stored from the overflow above the limit, and given back once on the next cycle
        Clear(p); Settle();
        // Only this row is active, so any reserve seen below comes from Venom Reserve.
        Rows(new Mod(Stat.VenomReserve, 1f));
        yield return W(0.4f);
        var r = SpawnGreyling(at);
        yield return W(0.5f);
        // Without a creature the case logs a skip and runs none of its checks.
        if (r == null) Line("  Venom Reserve: SKIP, no Greyling");
        else
        {
            Look(p, r.transform.position);
            // ReserveStored is the running sum of every banking, so the delta below is what this cast
            // put into the reserve alone, whatever an earlier cue left in it
            float storedBefore = SerpentKeeper.ReserveStored;
            float usedBefore = SerpentKeeper.ReserveUsed;
            Arrow(SerpentKeeper.Cue.ReserveStore, SerpentKeeper.Cue.ReserveRelease);
            AilmentGauges.Channel(r, AilmentGauges.Kind.Poison, 1e6f, 10f, 0f, p); // a stack over the limit
            AilmentGauges.Channel(r, AilmentGauges.Kind.Poison, 1e6f, 10f, 0f, p); // the first past the limit
            // Read straight after the overflowing channels and before the wait, so it is the
            // amount just banked for this creature and owner.
            float stashed = SerpentKeeper.ReserveOf(r, me);
            yield return W(0.4f);

            // the reserve mark on the poison circle
            var marks = PassiveTree.UI.GaugeMarks.Of(r, AilmentGauges.Kind.Poison);
            yield return ShotHud("reserve-hud", r);
            // LumClipMax serves here as a tolerance. The stashed > 0 term stops an empty reserve
            // from passing with a matching zero mark.
            Check(Mathf.Abs(marks.Reserve - stashed) < LumClipMax && stashed > 0f,
                $"Venom Reserve HUD: reserve mark {marks.Reserve:0.##} on the poison circle (expected {stashed:0.##})");
            yield return W(0.2f);

            // the next cycle: drain part of the gauge, feed it again, and the reserve comes back once
            AilmentGauges.DrainShare(r, AilmentGauges.Kind.Poison, LumShare);
            float afterTake = AilmentGauges.Level(r, AilmentGauges.Kind.Poison);
            AilmentGauges.Channel(r, AilmentGauges.Kind.Poison, 0.01f, 10f, 0f, p);
            float refunded = AilmentGauges.Level(r, AilmentGauges.Kind.Poison);
            yield return Shot("reserve", r.GetCenterPoint(), 3.2f, r);
            // The final term, ReserveOf == 0, shows the reserve was emptied by the refund, which
            // is what "given back once" means here.
            Check(SerpentKeeper.ReserveStored - storedBefore > 0.1f && stashed <= Tunables.Of("venom.reserve-cap") + 1e-3f
                && SerpentKeeper.ReserveUsed - usedBefore > 0.1f && refunded - afterTake > 0.1f
                && SerpentKeeper.ReserveOf(r, me) == 0f,
                $"Venom Reserve: stored {stashed:0.##} (cap {Tunables.Of("venom.reserve-cap"):0.##}), next cycle gauge {afterTake:0.##} -> {refunded:0.##} (expected reserve given back once)");
            Arrow("Venom Reserve", SerpentKeeper.Cue.ReserveStore, SerpentKeeper.Cue.ReserveRelease);

            // Venom Reserve on hits: the overflow goes into the reserve, and the next hit takes it as extra poison chance once
            SerpentKeeper.Overflow(r, AilmentGauges.Kind.Poison, p, 1f);
            float stash = SerpentKeeper.ReserveOf(r, me);
            float right = SerpentKeeper.ExtraChance(r, AilmentGauges.Kind.Poison, p);
            float spent = SerpentKeeper.ExtraChance(r, AilmentGauges.Kind.Poison, p);
            Check(stash > 0 && Mathf.Abs(right - stash) < 1e-3f && spent == 0f,
                $"Venom Reserve on hits: 1 poison past the limit keeps {stash:0.##}, next hit gets +{right*100:0}% poison chance, the one after +{spent*100:0}% (expected once)");

            // ... and the duration: +50% poison duration lengthens the reserve
            float baseSeconds = SerpentKeeper.ReserveSeconds(p);
            Rows(new Mod(Stat.VenomReserve, 1f), more);
            yield return W(0.3f);
            float lastingS = SerpentKeeper.ReserveSeconds(p);
            Check(Mathf.Abs(lastingS / Mathf.Max(0.01f, baseSeconds) - 1.5f) < LumClipMax,
                $"Venom Reserve scaling: +50% poison duration, reserve lasts {baseSeconds:0.#} -> {lastingS:0.#} s (expected x1.5)");
            ZNetScene.instance.Destroy(r.gameObject);
        }
        // The local is cleared so later sections cannot touch the destroyed creature.
        r = null;

        // ----- Squeeze the Venom: the poison left runs out faster for the same damage, once per creature
        Clear(p); Settle();
        Rows(new Mod(Stat.VenomSqueeze, 1f));
        yield return W(0.4f);
        var s = SpawnGreyling(at);
        yield return W(0.5f);
        if (s != null)
        {
            Look(p, s.transform.position);
            // Snapshot of the Thinned counter. The check passes if the counter grew, or if the
            // poison-look tunable is at least 0.999, meaning no visible thinning is configured.
            var item = PoisonLook.Thinned;
            AilmentOps.Give(s, AilmentGauges.Kind.Poison, 300f, p);
            yield return W(0.1f);
            Check(PoisonLook.Thinned > item || Tunables.Of("ailment.poison-look") >= 0.999f,
                $"poison look: the poisoned creature's smoke thinned to {Tunables.Of("ailment.poison-look"):P0} ({PoisonLook.Thinned - item} look(s))");
            var q = Packets(s);
            var after = q.Count > 0 ? q[0] : null;
            // Damage and time left are captured before the squeeze, falling back to 0 when there
            // is no packet, which fails the check below.
            float damage0 = after?.Remaining ?? 0f, time0 = after?.Left ?? 0f;
            Arrow(SerpentKeeper.Cue.Squeeze);
            // Squeeze returns the packet it changed, or null. The check expects it to be the same
            // object as the first packet, and expects the second call to return null.
            var beam = SerpentKeeper.Squeeze(s, me);
            if (beam != null) SerpentKeeper.Play(SerpentKeeper.Cue.Squeeze, s.GetCenterPoint(), s.transform.forward, 0.8f);
            var second = SerpentKeeper.Squeeze(s, me);   // the creature is marked already
            yield return Shot("squeeze", s.GetCenterPoint(), 3.2f, s);
            // The remaining damage must stay within a relative tolerance plus 0.5, while time left
            // must drop below 60% of what it was.
            Check(after != null && ReferenceEquals(beam, after) && second == null
                && Mathf.Abs(after.Remaining - damage0) < damage0 * LumClipMax + 0.5f && after.Left < time0 * 0.6f,
                $"Squeeze the Venom: time left {time0:0.#} -> {after?.Left ?? 0f:0.#} s, damage left {damage0:0} -> {after?.Remaining ?? 0f:0}, second squeeze {(second == null ? "refused" : "taken")} (expected faster, same damage, once)");
            Arrow("Squeeze the Venom", SerpentKeeper.Cue.Squeeze);
            ZNetScene.instance.Destroy(s.gameObject);
            // Compares the squeezed rate with and without +50% poisoning damage. The two must
            // differ by a factor of 1.5, within 0.03.
            float sq0 = SqueezedRate(new Mod(Stat.VenomSqueeze, 1f));
            float sq5 = SqueezedRate(new Mod(Stat.VenomSqueeze, 1f), new Mod(Stat.AilmentDamagePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Poisoning } });
            Check(sq0 > 0 && Mathf.Abs(sq5 / sq0 - 1.5f) < 0.03f,
                $"Squeeze the Venom scaling: +50% poisoning damage, squeezed poison {sq0:0.#} -> {sq5:0.#}/s (expected x1.5)");
        }
        s = null;

        // ----- Serpent Brood: the poison left on a dying creature streams over to the next one
        Clear(p); Settle();
        Rows(new Mod(Stat.SerpentBrood, 1f));
        yield return W(0.4f);
        s = SpawnGreyling(at);
        // The receiving creature stands 2 m to the right of the first one.
        var n = SpawnGreyling(at + p.transform.right * 2f);
        yield return W(0.5f);
        if (s != null && n != null)
        {
            Look(p, s.transform.position);
            AilmentOps.Give(s, AilmentGauges.Kind.Poison, 400f, p);
            yield return W(0.1f);
            // Baseline poison on both creatures. Only the gain on the second one is measured
            // afterwards.
            float left0 = PoisonOn(s), left1 = PoisonOn(n);
            Arrow(SerpentKeeper.Cue.BroodFrom, SerpentKeeper.Cue.BroodTo, SerpentKeeper.Cue.BroodStream);
            // Snapshot of the launch counter, so a new stream shows up as an increase.
            float outbound = SerpentKeeper.Stream.Launched;
            // Flight time for the distance between the two centres. It is used to split the waits
            // into a mid-flight capture and a landed capture.
            float flight = SerpentKeeper.StreamSeconds(Vector3.Distance(s.GetCenterPoint(), n.GetCenterPoint()));
            Vector3 mid = Vector3.Lerp(s.GetCenterPoint(), n.GetCenterPoint(), 0.5f);
            SeedPoison(mid, 3.6f, false, 50f);
            yield return W(0.05f);
            // Triggers Brood directly on the first creature instead of killing it.
            SerpentKeeper.Brood(s);
            yield return W(flight * 0.5f);
            ScreenCapture.CaptureScreenshot(ntBase + "-venom-brood-stream.png");
            // Measured halfway through the flight. The check needs it below 0.5, showing the
            // poison has not arrived early.
            float midFlight = PoisonOn(n) - left1;
            // The rest of the flight plus a 0.08 s margin before the landed measurement.
            yield return W(flight * 0.5f + 0.08f);
            ScreenCapture.CaptureScreenshot(ntBase + "-venom-brood-landed.png");
            Record("brood", n);
            yield return W(0.3f);
            Restore();
            float landed = PoisonOn(n) - left1;
            // Expected transfer is the poison left times the brood share. The check accepts 0.8 of
            // that up to ArenaFlat times it plus 1.
            float expected = left0 * Tunables.Of("venom.brood-share");
            Check(SerpentKeeper.Stream.Launched > outbound && midFlight < 0.5f
                && landed > expected * 0.8f && landed < expected * ArenaFlat + 1f,
                $"Serpent Brood: {left0:0} poison left on the dying one, stream launched {SerpentKeeper.Stream.Launched - outbound}, the next had {midFlight:0} mid-flight ({flight:0.##} s) and {landed:0} after it landed (expected 0, then about {expected:0}); {SerpentKeeper.LastBrood}");
            Arrow("Serpent Brood", SerpentKeeper.Cue.BroodFrom, SerpentKeeper.Cue.BroodStream, SerpentKeeper.Cue.BroodTo);
        }
        if (s != null) ZNetScene.instance.Destroy(s.gameObject);
        if (n != null) ZNetScene.instance.Destroy(n.gameObject);

        // spread scaling: +50% area reaches an enemy the base range does not
        reach = Tunables.Of("ailment.spread-range");
        reached = false;
        yield return TryReach(new Mod(Stat.SerpentBrood, 1f));
        bool withoutArea = reached;
        yield return TryReach(new Mod(Stat.SerpentBrood, 1f), new Mod(Stat.AreaPct, 0.5f) { Form = Form.Inc });
        bool withArea = reached;
        Check(!withoutArea && withArea,
            $"Serpent Brood scaling: enemy at {reach * 1.25f:0.#} m reached without area {withoutArea}, with +50% area {withArea} (expected False, True)");
        s = null;
        n = null;

        // ----- Shed the Skin: the poison on you is shed into trails, then a cooldown, and its scaling
        Clear(p); Settle();
        Rows(new Mod(Stat.ShedSkin, 1f));
        yield return W(0.4f);
        // A weapon is given and wielded when available. Its poison damage appears in the scaling
        // message below.
        var before = GiveRaw(p, "AxeJotunBane");
        if (before != null) yield return Wield(p, before, 4f);
        // Clears any earlier shed cooldown, so the first Shed below is not refused.
        SerpentKeeper.ResetShed();
        AilmentGauges.PassPoison(p, 60f);
        yield return W(0.2f);
        // If no poison status is found, left stays 0 and the check fails.
        var sp = p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;
        float left = sp != null ? Ailments.PoisonLeft(sp) : 0f;
        int made0 = GroundEffects.Made;
        Arrow(SerpentKeeper.Cue.Shed);
        bool released = SerpentKeeper.Shed(p);
        bool again = SerpentKeeper.Shed(p);   // straight after: on cooldown
        yield return Shot("shed", p.transform.position + Vector3.up * 0.3f, 2.8f, null);
        float leftAfter = sp != null ? Ailments.PoisonLeft(sp) : 0f;
        // Passes when the first shed succeeds and the second is refused, the poison left drops
        // below 75%, and at least one ground effect was made.
        Check(released && !again && left > 0 && leftAfter < left * 0.75f && GroundEffects.Made > made0,
            $"Shed the Skin: poison on you {left:0.#} -> {leftAfter:0.#}, trails +{GroundEffects.Made - made0}, second roll {(again ? "shed again" : "on cooldown")}; {SerpentKeeper.LastShed}");
        Arrow("Shed the Skin", SerpentKeeper.Cue.Shed);
        p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectPoison, false);

        // scaling: +50% poison damage, +50% area, +50% effect duration on the release; then cooldown recovery
        SerpentKeeper.Trail(p, Progress.Current?.Stats, 0f, out float trail0, out float radius0, out float seconds0);
        Rows(new Mod(Stat.ShedSkin, 1f), new Mod(Stat.DamagePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Poison } },
             new Mod(Stat.AreaPct, 0.5f) { Form = Form.Inc }, new Mod(Stat.EffectDurationPct, 0.5f) { Form = Form.Inc });
        yield return W(0.3f);
        SerpentKeeper.Trail(p, Progress.Current?.Stats, 0f, out float trail1, out float radius1, out float seconds1);
        // Damage must scale by 1.5. Radius and duration only need to exceed ArenaFlat times their
        // base.
        Check(trail0 > 0 && Mathf.Abs(trail1 / trail0 - 1.5f) < 0.03f && radius1 > radius0 * ArenaFlat && seconds1 > seconds0 * ArenaFlat,
            $"Shed the Skin scaling: +50% poison damage / area / duration, trail {trail0:0.#} -> {trail1:0.#}/s, r {radius0:0.##} -> {radius1:0.##} m, {seconds0:0.#} -> {seconds1:0.#} s (expected x1.5, larger, longer; weapon poison {before?.GetDamage().m_poison ?? 0:0})");
        // The cooldown must fall below 75% of the base after +50% cooldown recovery.
        float cd0 = Cooldowns.Of(Tunables.Of("venom.shed-cooldown"), Subject.PassiveEffect);
        Rows(new Mod(Stat.ShedSkin, 1f), new Mod(Stat.CooldownRecoveryPct, 0.5f) { Form = Form.Inc });
        yield return W(0.3f);
        float cd1 = Cooldowns.Of(Tunables.Of("venom.shed-cooldown"), Subject.PassiveEffect);
        Check(cd1 < cd0 * 0.75f, $"Shed the Skin scaling: +50% cooldown recovery, cooldown {cd0:0.#} -> {cd1:0.#} s (expected shorter)");
        // Removes the trails made by the shed before the next case.
        foreach (var d in GroundEffects.All.ToArray()) if (d != null) GroundEffects.Remove(d);
        before = null; sp = null;

        // ----- Know the Antidote: regeneration for a while after poisoning an enemy
        var anti = new Mod(Stat.HealthRegenFlat, 3f) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Poison, 4f) } };
        Clear(p); Settle(); Rows(anti);
        yield return W(0.4f);
        s = SpawnGreyling(at);
        yield return W(0.5f);
        if (s != null)
        {
            // wait until an earlier poisoning has left the window
            float waited = 0f;
            // Polls every 0.25 s, for up to 7 s, until both the last Poison event and this
            // player's last poisoning are more than 4.2 s old, just past the 4 s gate. This makes
            // regen0 read as 0.
            while (waited < 7f && (Events.Since(Trigger.Poison) <= 4.2f || SerpentKeeper.SincePoisoned(me) <= 4.2f))
            {
                yield return W(0.25f);
                waited += 0.25f;
            }
            float regen0 = Progress.Current?.Stats?.Get(Stat.HealthRegenFlat) ?? 0f;
            Line($"  Know the Antidote: last Poison event {Events.Since(Trigger.Poison):0.#} s ago before poisoning, row {SerpentKeeper.AntidoteRow(p)}");
            Arrow(SerpentKeeper.Cue.Antidote);
            // The poisoning opens the gate. The check then expects regeneration to go from 0 to 3
            // and the event to be less than 1 s old.
            bool poisoned = DamagingAilments.Apply(Subject.Poisoning, s, p, 50f, null, -1);
            yield return W(0.1f);
            yield return Shot("antidote", p.GetCenterPoint() + p.transform.forward * 0.5f, 2.4f, null);
            float regen1 = Progress.Current?.Stats?.Get(Stat.HealthRegenFlat) ?? 0f;
            Check(poisoned && regen0 == 0f && Mathf.Abs(regen1 - 3f) < 0.01f && Events.Since(Trigger.Poison) < 1f,
                $"Know the Antidote: regeneration {regen0:0.#} -> {regen1:0.#}/s after poisoning ({poisoned}), event {Events.Since(Trigger.Poison):0.#} s ago (expected 0 -> 3)");
            Arrow("Know the Antidote", SerpentKeeper.Cue.Antidote);
            // Adds an ungated +1.5 on top of the gated row. While the window is still open the
            // total should be 4.5.
            Rows(anti, new Mod(Stat.HealthRegenFlat, 1.5f) { Form = Form.Flat });
            yield return W(0.3f);
            float regen2 = Progress.Current?.Stats?.Get(Stat.HealthRegenFlat) ?? 0f;
            Check(Mathf.Abs(regen2 - 4.5f) < 0.01f,
                $"Know the Antidote scaling: +1.5 health regeneration, {regen1:0.#} -> {regen2:0.#}/s while the window is open (expected 4.5)");
            ZNetScene.instance.Destroy(s.gameObject);
        }
        s = null;

        // ----- Two Fangs: a hit with the other weapon soon after adds build-up
        Clear(p); Settle();
        Rows(new Mod(Stat.TwoFangs, 1f));
        yield return W(0.3f);
        var flint = GiveRaw(p, "KnifeFlint");
        var copper = GiveRaw(p, "KnifeCopper");
        // A fixed ZDOID built from the player ID, used only as the target key for Alternated.
        var target = new ZDOID(me, 987654u);
        float t0 = Time.time;
        // Hit times follow t0: flint at t0 starts the pair and gives false, flint again at +0.5 s
        // is the same weapon and gives false, copper at +1 s switches weapon inside the window and
        // gives true, and flint at window + 2 s is too late and gives false.
        bool first = SerpentKeeper.Alternated(target, flint, t0);
        bool same = SerpentKeeper.Alternated(target, flint, t0 + 0.5f);
        bool other = SerpentKeeper.Alternated(target, copper, t0 + 1f);
        bool late = SerpentKeeper.Alternated(target, flint, t0 + 1f + Tunables.Of("venom.fangs-window") + 1f);
        Check(!first && !same && other && !late,
            $"Two Fangs: first {first}, same weapon {same}, other weapon {other}, other weapon too late {late} (expected F F T F)");
        // The creature goes into the field mob rather than a local.
        mob = SpawnGreyling(at);
        yield return W(0.5f);
        if (mob != null)
        {
            Look(p, mob.transform.position);
            // Feeds with and without the fang, with and without +50% build-up. If the fang bonus
            // joins the same sum as build-up, the ratios are 1 + build and (1.5 + build) / 1.5;
            // with a bonus of 0.5 those are 1.5 and 2.0 / 1.5 ≈ 1.33.
            float plain = FeedGauge(false, 0f);
            float fang = FeedGauge(true, 0f);
            float plainMore = FeedGauge(false, 0.5f);
            float fangMore = FeedGauge(true, 0.5f);
            float build = Tunables.Of("venom.fangs-build");
            Check(plain > 0f && plain < 0.5f && Mathf.Abs(fang / plain - (1f + build)) < 0.03f
                && Mathf.Abs(fangMore / plainMore - (1.5f + build) / 1.5f) < 0.03f,
                $"Two Fangs scaling: gauge per feed {plain:0.###} -> {fang:0.###} with the fang, {plainMore:0.###} -> {fangMore:0.###} with +50% build-up (expected x{1f + build:0.##}, x{(1.5f + build) / 1.5f:0.##}: one sum)");
            Arrow(SerpentKeeper.Cue.Fang);
            SerpentKeeper.Play(SerpentKeeper.Cue.Fang, mob.GetCenterPoint(), mob.transform.forward, 0.7f);
            yield return Shot("fangs", mob.GetCenterPoint(), 3.2f, null);
            Arrow("Two Fangs", SerpentKeeper.Cue.Fang);
            ZNetScene.instance.Destroy(mob.gameObject);
        }
        mob = null;

        // ----- Quiet Fever: more poison damage over time, reset by a manual hit
        float delay = Tunables.Of("venom.fever-delay");
        float ramp = Tunables.Of("venom.fever-ramp");
        float maxMore = Tunables.Of("venom.fever-more");
        // FeverMore is sampled at 0, at half the ramp past the delay, and at ten ramps past it.
        // The check expects 0, half of the maximum and the maximum. For example, with a delay of
        // 2, a ramp of 4 and a maximum of 0.6, time 4 should give 0.3.
        float more0 = SerpentKeeper.FeverMore(0f, delay, ramp, maxMore);
        float moreHalf = SerpentKeeper.FeverMore(delay + ramp * 0.5f, delay, ramp, maxMore);
        float moreFull = SerpentKeeper.FeverMore(delay + ramp * 10f, delay, ramp, maxMore);
        Clear(p); Settle();
        Rows(new Mod(Stat.QuietFever, 1f));
        yield return W(0.4f);
        s = SpawnGreyling(at);
        yield return W(0.5f);
        // Both start at 0, so a missing creature or packet fails the check that follows.
        float factor = 0f;
        float afterManual = 0f;
        if (s != null)
        {
            Look(p, s.transform.position);
            AilmentOps.Give(s, AilmentGauges.Kind.Poison, 200f, p);
            yield return W(0.1f);
            var packets = Packets(s);
            Arrow(SerpentKeeper.Cue.Fever);
            if (packets.Count > 0)
            {
                // The packet factor should equal 1 + maxMore, meaning the packet counts as fully
                // fevered here.
                factor = SerpentKeeper.Fever(packets[0]);
                yield return Shot("fever", s.GetCenterPoint(), 3.2f, s);
                yield return W(0.3f);
                float glow = PassiveTree.UI.GaugeMarks.Of(s, AilmentGauges.Kind.Poison).Glow;
                yield return ShotHud("fever-hud", s);
                yield return W(0.2f);
                // A manual hit by this player. Afterwards the factor should be 1 and the halo
                // should fade from above 0.95 to below 0.05.
                SerpentKeeper.NoteManual(s, me);
                afterManual = SerpentKeeper.Fever(packets[0]);
                float glowAfter = PassiveTree.UI.GaugeMarks.Of(s, AilmentGauges.Kind.Poison).Glow;
                Check(glow > 0.95f && glowAfter < 0.05f,
                    $"Quiet Fever HUD: halo {glow:0.##} at full fever, {glowAfter:0.##} after a manual hit (expected 1, 0)");
            }
            Arrow("Quiet Fever", SerpentKeeper.Cue.Fever);
            ZNetScene.instance.Destroy(s.gameObject);
        }
        // Sits outside the if, so the pure FeverMore values are checked even when no creature
        // spawned.
        Check(more0 == 0f && Mathf.Abs(moreHalf - maxMore * 0.5f) < 0.01f && Mathf.Abs(moreFull - maxMore) < 0.01f
            && Mathf.Abs(factor - (1f + maxMore)) < 0.01f && Mathf.Abs(afterManual - 1f) < 0.01f,
            $"Quiet Fever: more {more0:0.##} / {moreHalf:0.##} / {moreFull:0.##} over time, packet factor {factor:0.##} untouched, {afterManual:0.##} right after a manual hit (expected 0 / {maxMore * 0.5f:0.##} / {maxMore:0.##}, {1f + maxMore:0.##}, 1)");
        // The fevered rate with +50% poisoning damage must be 1.5 times the base, within 0.03.
        float fever0 = FeverRate(new Mod(Stat.QuietFever, 1f));
        float fever5 = FeverRate(new Mod(Stat.QuietFever, 1f), new Mod(Stat.AilmentDamagePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Poisoning } });
        Check(fever0 > 0 && Mathf.Abs(fever5 / fever0 - 1.5f) < 0.03f,
            $"Quiet Fever scaling: +50% poisoning damage, fevered poison {fever0:0.#} -> {fever5:0.#}/s (expected x1.5)");
        s = null;

        // ----- Gather the Bitterness: a full gauge gives a charge, held with its status
        Clear(p); Settle();
        Rows(new Mod(Stat.GatherBitterness, 1f));
        yield return W(0.4f);
        s = SpawnGreyling(at);
        yield return W(0.5f);
        if (s != null)
        {
            Look(p, s.transform.position);
            // A huge channel fills the gauge, so GatheredFrom should yield a charge between 0 and
            // the harvest cap.
            AilmentGauges.Channel(s, AilmentGauges.Kind.Poison, 1e6f, 10f, 0f, p);
            float charge = SerpentKeeper.GatheredFrom(s, me);
            Arrow(SerpentKeeper.Cue.Gather);
            // The stored charge must read back unchanged through HeldCharge, and the charge status
            // must be present on the player, looked up by stable hash.
            SerpentKeeper.StoreCharge(charge);
            SerpentKeeper.Play(SerpentKeeper.Cue.Gather, s.GetCenterPoint(), Vector3.up, 0.6f + charge);
            yield return Shot("gather", s.GetCenterPoint(), 3.2f, null);
            float held = SerpentKeeper.HeldCharge;
            bool hasStatus = p.GetSEMan().GetStatusEffect("PassiveTree_Venom.Charge".GetStableHashCode()) != null;
            Check(charge > 0f && charge <= Tunables.Of("venom.harvest-cap") + 1e-3f && Mathf.Abs(held - charge) < 1e-3f && hasStatus,
                $"Gather the Bitterness: charge {charge:0.##} from a full gauge (cap {Tunables.Of("venom.harvest-cap"):0.##}), held {held:0.##}, status {hasStatus}");
            Arrow("Gather the Bitterness", SerpentKeeper.Cue.Gather);
            // Charge wait time with Gather the Bitterness alone, then with `more` added. The check
            // expects a factor of 1.5.
            float waits0 = SerpentKeeper.ChargeSeconds();
            Rows(new Mod(Stat.GatherBitterness, 1f), more);
            yield return W(0.3f);
            float waits1 = SerpentKeeper.ChargeSeconds();
            Check(Mathf.Abs(waits1 / Mathf.Max(0.01f, waits0) - 1.5f) < LumClipMax,
                $"Gather the Bitterness scaling: +50% poison duration, charge waits {waits0:0.#} -> {waits1:0.#} s (expected x1.5)");
            ZNetScene.instance.Destroy(s.gameObject);
        }
        s = null;

        // Afterwards the player is cleared and left with no rows, so no test modifier outlasts the
        // run.
        Restore();
        Clear(p); Rows(System.Array.Empty<Mod>());
        // The summary line reports the bad counter reset at the start.
        Line($"  venom: {(bad == 0 ? "OK" : $"{bad} problem(s)")}");
        // ErrStop closes the error capture opened by ErrStart at the start of the run.
        Line("  errors: " + ErrStop());
    }

}
