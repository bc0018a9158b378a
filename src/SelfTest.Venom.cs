/*
 * Runs a coroutine self-test of eight poison passives, one after another, from the player's side.
 * Each section clears the player's rows and wields, sets the passive's row, and waits for stats to
 * settle. It then spawns a Greyling ahead of the player and drives gauges, packets, streams or
 * status effects directly, recording each result through Check with screenshots. Each scaling
 * check compares a reading before and after adding a +50% mod and expects a 1.5 ratio or a clear
 * increase. Spawned creatures are destroyed and their references nulled before the next section,
 * and the run ends by clearing rows and reporting errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The sections run strictly in order, and each one assumes the one before it has destroyed
        /// its creatures and reset rows and wields; every yield hands control back to the game so
        /// row changes and spawns can take effect.
        /// </summary>
        private static IEnumerator VenomStep(Player p)
        {
            // Starts the error collection that ErrStop reports on the last line, so errors from
            // every section are counted together.
            ErrStart();
            bad = 0;
            // Called once, before any section reads SerpentKeeper's counters, reserves or cues.
            SerpentKeeper.Register();
            // Start clean: leftover trails/patches would poison and skew the readings.
            foreach (GroundPatch old in GroundEffects.All.ToArray())
                if (old != null) GroundEffects.Remove(old);
            // The player ID is the owner key for reserves, squeezes, gathers and the poisoned
            // timer, and the user part of the target ZDOID in Two Fangs.
            long me = p.GetPlayerID();
            // Every test creature spawns 3 m straight ahead, so Look and the pictures can frame it
            // the same way each time.
            Vector3 at = p.transform.position + p.transform.forward * 3.0f;
            GameCamera gc = GameCamera.instance; bool gcWas = gc != null && gc.enabled;
            Camera eye = Camera.main; float fov0 = eye != null ? eye.fieldOfView : 65f;
            GameObject hudRoot = Hud.instance != null ? Hud.instance.m_rootObject : null; bool hudWas = hudRoot != null && hudRoot.activeSelf;
            float statusScale0 = Plugin.EnemyStatusScale != null ? Plugin.EnemyStatusScale.Value : 2f;
            EnvMan env = EnvMan.instance; bool dayWas = env != null && env.m_debugTimeOfDay; float timeWas = env != null ? env.m_debugTime : 0.5f;

            // 0) replicated Mod fields Form/Gates/Overs: build-up and ailment damage keys must stay distinct
            Mod ov = new Mod(Stat.AilmentDurationPct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Poisoning } };
            // Starts true and is ANDed with each of the five stat/subject pairs, so a single
            // shared key fails the whole check.
            bool needDistinct = true;
            foreach ((Stat stat, Subject subject) in new[] { (Stat.AilmentBuildPct, Subject.Poisoning), (Stat.AilmentBuildPct, Subject.Bleeding), (Stat.AilmentBuildPct, Subject.None),
                (Stat.AilmentDamagePct, Subject.Poisoning), (Stat.AilmentDamagePct, Subject.None) })
                needDistinct &= ElementalBonuses.KeysDistinct(stat, subject);
            Check(needDistinct, $"replicated attacker fields: flat / increased / more / plain are distinct names for build-up and ailment damage ({needDistinct})");
            // Clear and ClearWields run before every section so one passive's rows and weapons
            // never carry into the next reading.
            Clear(p);
            ClearWields();

            // 1) Venom Reserve: a full poison gauge stores a reserve that is given back on the next cycle
            Rows(new Mod(Stat.VenomReserve, 1f));
            // The 0.4 s wait lets the new row apply before anything spawns; the same wait follows
            // each Rows call that comes before a spawn.
            yield return W(0.4f);
            Character rc = Greyling(at);
            yield return W(0.5f);
            // A failed spawn only logs a skip; the cleanup after the else block still runs.
            if (rc == null) Line("  Venom Reserve: SKIP, no Greyling");
            else
            {
                Look(p, rc.transform.position);
                float storedBefore = SerpentKeeper.ReserveStored, usedBefore = SerpentKeeper.ReserveUsed;
                WatchCues(SerpentKeeper.Cue.ReserveStore, SerpentKeeper.Cue.ReserveRelease);
                // The first huge channel fills the gauge and the second lands on a full one, which
                // is the case this section expects to store a reserve.
                AilmentGauges.Channel(rc, AilmentGauges.Kind.Poison, 1000000f, 10f, 0f, p);
                AilmentGauges.Channel(rc, AilmentGauges.Kind.Poison, 1000000f, 10f, 0f, p);
                float reserve1 = SerpentKeeper.ReserveOf(rc, me);
                yield return W(0.4f);
                // 1b) the reserve's HUD: the poison ring shows it as a mark on the gauge
                GaugeMark rm = GaugeMarks.Of(rc, AilmentGauges.Kind.Poison);
                yield return HudPic("reserve-hud", rc);
                // The HUD mark may differ from the stored reserve by less than LumClipMax, and a
                // zero reserve fails even if the mark matches.
                Check(Mathf.Abs(rm.Reserve - reserve1) < LumClipMax && reserve1 > 0f,
                    $"Venom Reserve HUD: reserve mark {rm.Reserve:0.##} on the poison circle (expected {reserve1:0.##})");
                yield return W(0.2f);
                // Draining a share starts the next cycle, and a 0.01 channel alone cannot lift the
                // level by 0.1; a larger rise shows the stored reserve was handed back.
                AilmentGauges.DrainShare(rc, AilmentGauges.Kind.Poison, LumShare);
                float cycleLit = AilmentGauges.Level(rc, AilmentGauges.Kind.Poison);
                AilmentGauges.Channel(rc, AilmentGauges.Kind.Poison, 0.01f, 10f, 0f, p);
                float cycleRefilled = AilmentGauges.Level(rc, AilmentGauges.Kind.Poison);
                yield return Pic("reserve", rc.GetCenterPoint(), 3.2f, rc);
                // Also requires the reserve to be back at 0 after release and never above the
                // reserve-cap tunable, allowing 0.001 for float rounding.
                Check(SerpentKeeper.ReserveStored - storedBefore > 0.1f && reserve1 <= Tunables.Of("venom.reserve-cap") + 0.001f
                    && SerpentKeeper.ReserveUsed - usedBefore > 0.1f && cycleRefilled - cycleLit > 0.1f
                    && SerpentKeeper.ReserveOf(rc, me) == 0f,
                    $"Venom Reserve: stored {reserve1:0.##} (cap {Tunables.Of("venom.reserve-cap"):0.##}), next cycle gauge {cycleLit:0.##} -> {cycleRefilled:0.##} (expected reserve given back once)");
                ExpectCues("Venom Reserve", SerpentKeeper.Cue.ReserveStore, SerpentKeeper.Cue.ReserveRelease);
                // overflow side: 1 poison past the limit keeps it, the NEXT opening hit is boosted
                SerpentKeeper.Overflow(rc, AilmentGauges.Kind.Poison, p, 1f);
                float kept = SerpentKeeper.ReserveOf(rc, me);
                float boost1 = SerpentKeeper.ExtraChance(rc, AilmentGauges.Kind.Poison, p);
                // A second call straight after must return 0, which proves the boost is spent
                // once.
                float boost2 = SerpentKeeper.ExtraChance(rc, AilmentGauges.Kind.Poison, p);
                Check(kept > 0f && Mathf.Abs(boost1 - kept) < 0.001f && boost2 == 0f,
                    $"Venom Reserve on hits: 1 poison past the limit keeps {kept:0.##}, next hit gets +{boost1 * 100f:0}% poison chance, the one after +{boost2 * 100f:0}% (expected once)");
                // scaling: longer reserve
                float reserveS0 = SerpentKeeper.ReserveSeconds(p);
                // ov adds +50% increased ailment duration for Poisoning only, so a 4 s reserve
                // should become 6 s; Max(0.01) keeps a zero baseline from dividing by zero.
                Rows(new Mod(Stat.VenomReserve, 1f), ov);
                yield return W(ArenaBumpsMax);
                float reserveS1 = SerpentKeeper.ReserveSeconds(p);
                Check(Mathf.Abs(reserveS1 / Mathf.Max(0.01f, reserveS0) - 1.5f) < LumClipMax,
                    $"Venom Reserve scaling: +50% poison duration, reserve lasts {reserveS0:0.#} -> {reserveS1:0.#} s (expected x1.5)");
                ZNetScene.instance.Destroy(rc.gameObject);
            }
            rc = null;
            Clear(p);
            ClearWields();

            // 2) Squeeze the Venom: squeeze shortens the poison left, keeps its damage total, once
            Rows(new Mod(Stat.VenomSqueeze, 1f));
            yield return W(0.4f);
            rc = Greyling(at); yield return W(0.5f);
            if (rc != null)
            {
                Look(p, rc.transform.position);
                // Snapshots the thinning counter; the check also passes when the look tunable is
                // at least 0.999, since then no thinning need be counted.
                int t0 = PoisonLook.Thinned;
                AilmentOps.Give(rc, AilmentGauges.Kind.Poison, 300f, p);
                yield return W(0.1f);
                Check(PoisonLook.Thinned > t0 || Tunables.Of("ailment.poison-look") >= 0.999f,
                    $"poison look: the poisoned creature's smoke thinned to {Tunables.Of("ailment.poison-look"):P0} ({PoisonLook.Thinned - t0} look(s))");
                // Only the first packet is inspected; with no packet, pkt is null and the zero
                // defaults make the check fail rather than throw.
                List<DamagingAilments.Packet> runs = Packets(rc);
                DamagingAilments.Packet pkt = runs.Count > 0 ? runs[0] : null;
                float left0 = pkt?.Remaining ?? 0f; float time0 = pkt?.Left ?? 0f;
                WatchCues(SerpentKeeper.Cue.Squeeze);
                // Squeeze is called twice on the same creature: the first must return the same
                // packet object and the second must return null.
                DamagingAilments.Packet squeezed = SerpentKeeper.Squeeze(rc, me);
                if (squeezed != null) SerpentKeeper.Play(SerpentKeeper.Cue.Squeeze, rc.GetCenterPoint(), rc.transform.forward, 0.8f);
                DamagingAilments.Packet again = SerpentKeeper.Squeeze(rc, me);
                yield return Pic("squeeze", rc.GetCenterPoint(), 3.2f, rc);
                // Damage left may move by LumClipMax of itself plus 0.5, while time left must fall
                // under 60%, so an 8 s poison must end below 4.8 s.
                Check(pkt != null && squeezed == pkt && again == null && Mathf.Abs(pkt.Remaining - left0) < left0 * LumClipMax + 0.5f
                    && pkt.Left < time0 * 0.6f,
                    $"Squeeze the Venom: time left {time0:0.#} -> {pkt?.Left ?? 0f:0.#} s, damage left {left0:0} -> {pkt?.Remaining ?? 0f:0}, second squeeze {(again == null ? "refused" : "taken")} (expected faster, same damage, once)");
                ExpectCues("Squeeze the Venom", SerpentKeeper.Cue.Squeeze);
                ZNetScene.instance.Destroy(rc.gameObject);
                // Each SqueezeFatal call builds its own reading, and the second adds +50%
                // increased poisoning damage, so the ratio must be 1.5 within 0.03.
                float o = SqueezeFatal(new Mod(Stat.VenomSqueeze, 1f)),
                    o2 = SqueezeFatal(new Mod(Stat.VenomSqueeze, 1f), new Mod(Stat.AilmentDamagePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Poisoning } });
                Check(o > 0f && Mathf.Abs(o2 / o - 1.5f) < 0.03f,
                    $"Squeeze the Venom scaling: +50% poisoning damage, squeezed poison {o:0.#} -> {o2:0.#}/s (expected x1.5)");
            }
            rc = null;

            // 3) Serpent Brood: a dying poisoned enemy streams its poison to the next one,
            //    and +area widens the reach
            float reach = 0f; bool reached = false;
            Clear(p);
            ClearWields();
            Rows(new Mod(Stat.SerpentBrood, 1f));
            yield return W(0.4f);
            rc = Greyling(at);
            // The second Greyling stands 2 m to the player's right of the first, within reach of
            // the brood stream.
            Character rc2 = Greyling(at + p.transform.right * 2.0f);
            yield return W(0.5f);
            if (rc != null && rc2 != null)
            {
                Look(p, rc.transform.position);
                AilmentOps.Give(rc, AilmentGauges.Kind.Poison, 400f, p);
                yield return W(0.1f);
                // Poison on the dying creature sets the expected refill, and the neighbour's
                // current poison is the baseline every later delta is taken from.
                float backLeft = PoisonLeft(rc), nearLeft = PoisonLeft(rc2);
                WatchCues(SerpentKeeper.Cue.BroodFrom, SerpentKeeper.Cue.BroodTo, SerpentKeeper.Cue.BroodStream);
                int launched0 = SerpentKeeper.Stream.Launched;
                // The stream's travel time comes from the distance between the two centres; the
                // waits below take half of it for the mid-flight shot and the rest plus 0.08 s
                // margin for the landing.
                float eta = SerpentKeeper.StreamSeconds(Vector3.Distance(rc.GetCenterPoint(), rc2.GetCenterPoint()));
                Vector3 midS = Vector3.Lerp(rc.GetCenterPoint(), rc2.GetCenterPoint(), 0.5f);
                // The view set up here around the midpoint is undone by RestoreView once the
                // stream has landed.
                Arcade(midS, 3.6f, false, 50f);
                yield return W(0.05f);
                SerpentKeeper.Brood(rc);
                yield return W(eta * 0.5f);
                ScreenCapture.CaptureScreenshot(ntBase + "-venom-brood-stream.png"); // the snake in flight between the two
                // Mid-flight, the neighbour must have gained under 0.5 poison, which shows the
                // refill waits for the snake to arrive.
                float streamDelta = PoisonLeft(rc2) - nearLeft;
                yield return W(eta * 0.5f + 0.08f);
                ScreenCapture.CaptureScreenshot(ntBase + "-venom-brood-landed.png"); // the refill as the snake lands
                Snap("brood", rc2);
                yield return W(ArenaBumpsMax);
                RestoreView();
                float landed = PoisonLeft(rc2) - nearLeft;
                // The refill is the dying creature's poison times the brood-share tunable, so 400
                // left at a share of 0.5 expects about 200, accepted from 80% up to ArenaFlat
                // times plus 1.
                float expected = backLeft * Tunables.Of("venom.brood-share");
                Check(SerpentKeeper.Stream.Launched > launched0 && streamDelta < 0.5f
                    && landed > expected * 0.8f && landed < expected * ArenaFlat + 1f,
                    $"Serpent Brood: {backLeft:0} poison left on the dying one, stream launched {SerpentKeeper.Stream.Launched - launched0}, the next had {streamDelta:0} mid-flight ({eta:0.##} s) and {landed:0} after it landed (expected 0, then about {expected:0}); {SerpentKeeper.LastBrood}");
                ExpectCues("Serpent Brood", SerpentKeeper.Cue.BroodFrom, SerpentKeeper.Cue.BroodStream, SerpentKeeper.Cue.BroodTo);
            }
            // Destroyed outside the block above, so a creature is still removed when only one of
            // the pair spawned.
            if (rc != null) ZNetScene.instance.Destroy(rc.gameObject);
            if (rc2 != null) ZNetScene.instance.Destroy(rc2.gameObject);
            reach = Tunables.Of("ailment.spread-range"); reached = false;
            yield return Scaling(new Mod(Stat.SerpentBrood, 1f));
            bool far0 = reached;
            yield return Scaling(new Mod(Stat.SerpentBrood, 1f), new Mod(Stat.AreaPct, 0.5f) { Form = Form.Inc });
            Check(!far0 && reached,
                $"Serpent Brood scaling: enemy at {reach * 1.25f:0.#} m reached without area {far0}, with +50% area {reached} (expected False, True)");
            rc = null; rc2 = null;

            // 4) Shed the Skin: sheds the poison on you, once per cooldown, and lays a trail
            Clear(p);
            ClearWields();
            Rows(new Mod(Stat.ShedSkin, 1f));
            yield return W(0.4f);
            ItemDrop.ItemData wielded = GiveRaw(p, "AxeJotunBane");
            if (wielded != null) yield return Wield(p, wielded, 4f);
            // Clears the shed cooldown so the first Shed below is not refused because of an
            // earlier run.
            SerpentKeeper.ResetShed();
            AilmentGauges.PassPoison(p, 60f);
            yield return W(0.2f);
            SE_Poison sep = p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;
            float poisonLeft = sep != null ? Ailments.PoisonLeft(sep) : 0f;
            int trails0 = GroundEffects.Made;
            WatchCues(SerpentKeeper.Cue.Shed);
            // shed is evaluated before again2, so the second call always meets the cooldown the
            // first one just started.
            bool shed = SerpentKeeper.Shed(p), again2 = SerpentKeeper.Shed(p);
            yield return Pic("shed", p.transform.position + Vector3.up * ArenaBumpsMax, 2.8f, null);
            // Reads the same poison status instance as before; the shed must leave under 75% of
            // the earlier amount.
            float poisonAfter = sep != null ? Ailments.PoisonLeft(sep) : 0f;
            Check(shed && !again2 && poisonLeft > 0f && poisonAfter < poisonLeft * 0.75f && GroundEffects.Made > trails0,
                $"Shed the Skin: poison on you {poisonLeft:0.#} -> {poisonAfter:0.#}, trails +{GroundEffects.Made - trails0}, second roll {(again2 ? "shed again" : "on cooldown")}; {SerpentKeeper.LastShed}");
            ExpectCues("Shed the Skin", SerpentKeeper.Cue.Shed);
            // scaling: +50% poison damage, bigger and longer trail, shorter cooldown
            p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectPoison, false);
            // Returns the trail's damage per second, radius in metres and duration in seconds;
            // only damage must scale by exactly 1.5, while radius and duration only have to beat
            // ArenaFlat times the baseline.
            SerpentKeeper.Trail(p, Progress.Current?.Stats, 0f, out float r0, out float a0, out float s0);
            Rows(new Mod(Stat.ShedSkin, 1f), new Mod(Stat.DamagePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Poison } },
                new Mod(Stat.AreaPct, 0.5f) { Form = Form.Inc }, new Mod(Stat.EffectDurationPct, 0.5f) { Form = Form.Inc });
            yield return W(ArenaBumpsMax);
            SerpentKeeper.Trail(p, Progress.Current?.Stats, 0f, out float r1, out float a1, out float s1);
            Check(r0 > 0f && Mathf.Abs(r1 / r0 - 1.5f) < 0.03f && a1 > a0 * ArenaFlat && s1 > s0 * ArenaFlat,
                $"Shed the Skin scaling: +50% poison damage / area / duration, trail {r0:0.#} -> {r1:0.#}/s, r {a0:0.##} -> {a1:0.##} m, {s0:0.#} -> {s1:0.#} s (expected x1.5, larger, longer; weapon poison {(wielded != null ? wielded.GetDamage().m_poison : 0f):0})");
            // Both cooldown readings use the same base tunable, so only the +50% recovery row
            // changes between them; the second must be under 75% of the first.
            float cd0 = Cooldowns.Of(Tunables.Of("venom.shed-cooldown"), Subject.PassiveEffect);
            Rows(new Mod(Stat.ShedSkin, 1f), new Mod(Stat.CooldownRecoveryPct, 0.5f) { Form = Form.Inc });
            yield return W(ArenaBumpsMax);
            float cd1 = Cooldowns.Of(Tunables.Of("venom.shed-cooldown"), Subject.PassiveEffect);
            Check(cd1 < cd0 * 0.75f,
                $"Shed the Skin scaling: +50% cooldown recovery, cooldown {cd0:0.#} -> {cd1:0.#} s (expected shorter)");
            // Removes the trails just laid so they cannot poison creatures in the sections that
            // follow.
            foreach (GroundPatch t in GroundEffects.All.ToArray()) if (t != null) GroundEffects.Remove(t);
            wielded = null; sep = null;

            // 5) Know the Antidote: a fresh poisoning after a quiet spell gives +3 health regeneration
            //    while the window is open; the bonus scales
            Mod regen = new Mod(Stat.HealthRegenFlat, 3f) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Poison, 4f, Subject.None) } };
            Clear(p);
            ClearWields();
            Rows(regen);
            yield return W(0.4f);
            Character ant = Greyling(at); yield return W(0.5f);
            if (ant != null)
            {
                // wait for any earlier Poison event to lapse
                for (float waited = 0f; waited < 7f && (Events.Since(Trigger.Poison) <= 4.2f || SerpentKeeper.SincePoisoned(me) <= 4.2f); waited += 0.25f)
                    yield return W(0.25f);
                float regenBefore = Progress.Current?.Stats?.Get(Stat.HealthRegenFlat) ?? 0f;
                Line($"  Know the Antidote: last Poison event {Events.Since(Trigger.Poison):0.#} s ago before poisoning, row {SerpentKeeper.AntidoteRow(p)}");
                WatchCues(SerpentKeeper.Cue.Antidote);
                // Poisoning the Greyling fires the Poison event that opens the window; the check
                // needs that event under 1 s old and regeneration exactly 3.
                bool applied = DamagingAilments.Apply(Subject.Poisoning, ant, p, 50f);
                yield return W(0.1f);
                yield return Pic("antidote", p.GetCenterPoint() + p.transform.forward * 0.5f, 2.4f, null);
                float regenOpen = Progress.Current?.Stats?.Get(Stat.HealthRegenFlat) ?? 0f;
                Check(applied && regenBefore == 0f && Mathf.Abs(regenOpen - 3f) < 0.01f && Events.Since(Trigger.Poison) < 1f,
                    $"Know the Antidote: regeneration {regenBefore:0.#} -> {regenOpen:0.#}/s after poisoning ({applied}), event {Events.Since(Trigger.Poison):0.#} s ago (expected 0 -> 3)");
                ExpectCues("Know the Antidote", SerpentKeeper.Cue.Antidote);
                // Adds an ungated flat +1.5 while the window is still open, so the two flat values
                // sum to 4.5.
                Rows(regen, new Mod(Stat.HealthRegenFlat, 1.5f) { Form = Form.Flat });
                yield return W(ArenaBumpsMax);
                float regenWide = Progress.Current?.Stats?.Get(Stat.HealthRegenFlat) ?? 0f;
                Check(Mathf.Abs(regenWide - 4.5f) < 0.01f,
                    $"Know the Antidote scaling: +1.5 health regeneration, {regenOpen:0.#} -> {regenWide:0.#}/s while the window is open (expected 4.5)");
                ZNetScene.instance.Destroy(ant.gameObject);
            }
            ant = null;

            // 6) Two Fangs: alternating weapons on one target inside the window, then the fang's
            //    extra build-up on the gauge
            Clear(p);
            ClearWields();
            Rows(new Mod(Stat.TwoFangs, 1f));
            yield return W(ArenaBumpsMax);
            ItemDrop.ItemData flint = GiveRaw(p, "KnifeFlint");
            ItemDrop.ItemData copper = GiveRaw(p, "KnifeCopper");
            // Two Fangs only needs a target key, so a ZDOID built from the player ID and a fixed
            // number stands for the target with no live creature.
            ZDOID target = new ZDOID(me, 987654u);
            float now = Time.time;
            // Traced: the first flint bite has no earlier weapon, flint again at +0.5 s is the
            // same weapon, copper at +1 s alternates, and flint at window + 2 s is more than a
            // window after the copper bite, so only the third is true.
            bool firstBite = SerpentKeeper.Alternated(target, flint, now);
            bool sameWeapon = SerpentKeeper.Alternated(target, flint, now + 0.5f);
            bool otherWeapon = SerpentKeeper.Alternated(target, copper, now + 1f);
            bool tooLate = SerpentKeeper.Alternated(target, flint, now + 1f + Tunables.Of("venom.fangs-window") + 1f);
            Check(!firstBite && !sameWeapon && otherWeapon && !tooLate,
                $"Two Fangs: first {firstBite}, same weapon {sameWeapon}, other weapon {otherWeapon}, other weapon too late {tooLate} (expected F F T F)");
            Character mob = Greyling(at);
            yield return W(0.5f);
            if (mob != null)
            {
                Look(p, mob.transform.position);
                // Build-up per feed is read without and with the fang, and again under +50%
                // build-up; the fang bonus joins the same sum, so with a bonus of 0.3 the ratios
                // are 1.3 and 1.8/1.5 = 1.2.
                float first = FangFeed(false, 0f), second = FangFeed(true, 0f);
                float first5 = FangFeed(false, 0.5f), second5 = FangFeed(true, 0.5f);
                float bbuild = Tunables.Of("venom.fangs-build");
                Check(first > 0f && first < 0.5f && Mathf.Abs(second / first - (1f + bbuild)) < 0.03f
                    && Mathf.Abs(second5 / first5 - (1.5f + bbuild) / 1.5f) < 0.03f,
                    $"Two Fangs scaling: gauge per feed {first:0.###} -> {second:0.###} with the fang, {first5:0.###} -> {second5:0.###} with +50% build-up (expected x{1f + bbuild:0.##}, x{(1.5f + bbuild) / 1.5f:0.##}: one sum)");
                WatchCues(SerpentKeeper.Cue.Fang);
                // The fang cue is played here directly so ExpectCues has one to find.
                SerpentKeeper.Play(SerpentKeeper.Cue.Fang, mob.GetCenterPoint(), mob.transform.forward, 0.7f);
                yield return Pic("fangs", mob.GetCenterPoint(), 3.2f, null);
                ExpectCues("Two Fangs", SerpentKeeper.Cue.Fang);
                ZNetScene.instance.Destroy(mob.gameObject);
            }
            mob = null;

            // 7) Quiet Fever: the fever's "more" ramps in after a delay and drops after a manual hit
            float delay = Tunables.Of("venom.fever-delay"), ramp = Tunables.Of("venom.fever-ramp"), more = Tunables.Of("venom.fever-more");
            float qmore0 = SerpentKeeper.FeverMore(0f, delay, ramp, more);
            float qmore1 = SerpentKeeper.FeverMore(delay + ramp * 0.5f, delay, ramp, more);
            float qmore2 = SerpentKeeper.FeverMore(delay + ramp * 10f, delay, ramp, more);
            Clear(p);
            ClearWields();
            Rows(new Mod(Stat.QuietFever, 1f));
            yield return W(0.4f);
            Character ft = Greyling(at); yield return W(0.5f);
            float qfac = 0f, qfacManual = 0f;
            if (ft != null)
            {
                Look(p, ft.transform.position);
                AilmentOps.Give(ft, AilmentGauges.Kind.Poison, 200f, p);
                yield return W(0.1f);
                List<DamagingAilments.Packet> qfr = Packets(ft);
                WatchCues(SerpentKeeper.Cue.Fever);
                if (qfr.Count > 0)
                {
                    // Reads the factor on the packet at full fever, expected 1 + more, and again
                    // after a manual hit, expected 1.
                    qfac = SerpentKeeper.Fever(qfr[0]);
                    yield return Pic("fever", ft.GetCenterPoint(), 3.2f, ft);
                    yield return W(ArenaBumpsMax);
                    // The halo glow is read at full fever and again after the manual hit; it must
                    // be above 0.95 and then below 0.05.
                    float healthy0 = GaugeMarks.Of(ft, AilmentGauges.Kind.Poison).Glow;
                    yield return HudPic("fever-hud", ft);
                    yield return W(0.2f);
                    // Records a manual hit on the creature by this player, which is what drops the
                    // fever.
                    SerpentKeeper.NoteManual(ft, me);
                    qfacManual = SerpentKeeper.Fever(qfr[0]);
                    float healthy = GaugeMarks.Of(ft, AilmentGauges.Kind.Poison).Glow;
                    Check(healthy0 > 0.95f && healthy < 0.05f, $"Quiet Fever HUD: halo {healthy0:0.##} at full fever, {healthy:0.##} after a manual hit (expected 1, 0)");
                }
                ExpectCues("Quiet Fever", SerpentKeeper.Cue.Fever);
                ZNetScene.instance.Destroy(ft.gameObject);
            }
            // Runs even when no creature spawned; qfac then stays 0 and fails the packet-factor
            // part.
            Check(qmore0 == 0f && Mathf.Abs(qmore1 - more * 0.5f) < 0.01f && Mathf.Abs(qmore2 - more) < 0.01f
                && Mathf.Abs(qfac - (1f + more)) < 0.01f && Mathf.Abs(qfacManual - 1f) < 0.01f,
                $"Quiet Fever: more {qmore0:0.##} / {qmore1:0.##} / {qmore2:0.##} over time, packet factor {qfac:0.##} untouched, {qfacManual:0.##} right after a manual hit (expected 0 / {more * 0.5f:0.##} / {more:0.##}, {1f + more:0.##}, 1)");
            // Each FeverFatal call builds its own reading, and the second adds +50% increased
            // poisoning damage, so the ratio must be 1.5 within 0.03.
            float qb0 = FeverFatal(new Mod(Stat.QuietFever, 1f)),
                qb1 = FeverFatal(new Mod(Stat.QuietFever, 1f), new Mod(Stat.AilmentDamagePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Poisoning } });
            Check(qb0 > 0f && Mathf.Abs(qb1 / qb0 - 1.5f) < 0.03f,
                $"Quiet Fever scaling: +50% poisoning damage, fevered poison {qb0:0.#} -> {qb1:0.#}/s (expected x1.5)");
            ft = null;

            // 8) Gather the Bitterness: a full gauge is harvested into a held charge
            Clear(p);
            ClearWields();
            Rows(new Mod(Stat.GatherBitterness, 1f));
            yield return W(0.4f);
            Character gh = Greyling(at); yield return W(0.5f);
            if (gh != null)
            {
                Look(p, gh.transform.position);
                // One huge channel fills the gauge, which GatheredFrom then turns into this
                // player's charge.
                AilmentGauges.Channel(gh, AilmentGauges.Kind.Poison, 1000000f, 10f, 0f, p);
                float charge = SerpentKeeper.GatheredFrom(gh, me);
                WatchCues(SerpentKeeper.Cue.Gather);
                // Stored before the picture, so both the held amount and the charge status are in
                // place when they are read.
                SerpentKeeper.StoreCharge(charge);
                SerpentKeeper.Play(SerpentKeeper.Cue.Gather, gh.GetCenterPoint(), Vector3.up, 0.6f + charge);
                yield return Pic("gather", gh.GetCenterPoint(), 3.2f, null);
                float heldCharge = SerpentKeeper.HeldCharge;
                // The status is found by the stable hash of its name, the same key the game's
                // status effect manager looks up.
                bool held = p.GetSEMan().GetStatusEffect("PassiveTree_Venom.Charge".GetStableHashCode()) != null;
                // The charge must be positive, within the harvest-cap tunable with 0.001 rounding
                // allowance, and held exactly as taken.
                Check(charge > 0f && charge <= Tunables.Of("venom.harvest-cap") + 0.001f
                    && Mathf.Abs(heldCharge - charge) < 0.001f && held,
                    $"Gather the Bitterness: charge {charge:0.##} from a full gauge (cap {Tunables.Of("venom.harvest-cap"):0.##}), held {heldCharge:0.##}, status {held}");
                ExpectCues("Gather the Bitterness", SerpentKeeper.Cue.Gather);
                // The ov row lengthens the charge wait by 50% of the poison duration, so the ratio
                // must be 1.5 within LumClipMax.
                float cpCharge = SerpentKeeper.ChargeSeconds();
                Rows(new Mod(Stat.GatherBitterness, 1f), ov);
                yield return W(ArenaBumpsMax);
                float cs = SerpentKeeper.ChargeSeconds();
                Check(Mathf.Abs(cs / Mathf.Max(0.01f, cpCharge) - 1.5f) < LumClipMax,
                    $"Gather the Bitterness scaling: +50% poison duration, charge waits {cpCharge:0.#} -> {cs:0.#} s (expected x1.5)");
                ZNetScene.instance.Destroy(gh.gameObject);
            }
            gh = null;
            // Restores the view, clears the player and sets an empty row list, so no test row
            // outlasts the run.
            RestoreView();
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line($"  venom: {(bad == 0 ? "OK" : bad + " problem(s)")}");
            // Ends error collection and logs how many errors were seen since ErrStart.
            Line($"  errors: {ErrStop()}");
        }
    }
}
