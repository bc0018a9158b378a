/*
 * Runs the marksman passive checks as one coroutine that steers the player through the arena,
 * section by section. Each section sets a list of mods with Rows, snapshots Marksman counters or
 * "Last" values, drives a shot, hold or secondary press, then compares the change with values
 * derived from Tunables through Ok. Ok adds each failure to the shared bad count, and the closing
 * line reports that count. The same static dummy and fwd values are passed from one section to the
 * next, and fwd is recomputed after each ToArena. Two SetControls prefixes are patched at the
 * start and removed at the end with UnpatchSelf. The hold loops set mkHold and f18Hold on every
 * step and clear them afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Number of failed checks in the current Run. It is reset to zero at the start, raised by
        /// Ok on each false result, and printed as "OK" or "n problem(s)" in the summary line.
        /// </summary>
        private static int bad;
        /// <summary>
        /// Target creature for aimed shots and camera framing. It is set to null before the first
        /// MkDummy, then read through GetCenterPoint and transform after each MkDummy step. It is
        /// also passed to Gone and nulled after the Spectral Archer checks and at the end, so a
        /// removed creature is not aimed at again.
        /// </summary>
        private static Character dummy;
        /// <summary>
        /// Clear direction from MkClearLine. Held draws look along it, and it places the cameras
        /// and the side offsets for the Arrow Rain crowd. It is recomputed after each ToArena
        /// because the player's spot changes.
        /// </summary>
        private static Vector3 fwd;

        /// <summary>
        /// Records one check: a false ok adds one to bad. The "  OK   " and "  FAIL " prefixes are
        /// both seven characters long, so the info text lines up in the log whichever result is
        /// printed.
        /// </summary>
        private static void Ok(bool ok, string info)
        {
            if (!ok) bad++;
            Line((ok ? "  OK   " : "  FAIL ") + info);
        }

        /// <summary>
        /// Sections run in a fixed order and share the same bow, player inventory and counters.
        /// Each one begins from the rows left by the previous section's closing Rows call, so
        /// moving a section also moves the mods it starts with.
        /// </summary>
        public static IEnumerator Run(Player p)
        {
            // ErrStart is paired with ErrStop at the very end. The ErrStop result is printed as
            // the last log line of the run.
            ErrStart();
            bad = 0;
            // Both prefixes are registered under this one Harmony instance, so the UnpatchSelf
            // call near the end removes exactly these two patches.
            var bases = new Harmony("pov.selftest.marksman");
            // With Priority.Last, this prefix is ordered after any other prefix on
            // Player.SetControls that has a higher priority. The prefix on the next line gets the
            // same ordering.
            bases.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)), prefix: new HarmonyMethod(typeof(SelfTest), nameof(F18Ctl)) { priority = Priority.Last });
            bases.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)), prefix: new HarmonyMethod(typeof(SelfTest), nameof(MkAltCtl)) { priority = Priority.Last });
            yield return ToArena(p);

            // ---- Beyond the Shot: the edge and the loss past it ----
            fwd = MkClearLine(p, 14f);
            // The camera instance is kept in cam1 so the end of the run can set the distance back
            // to 4. If there is no camera, both steps are skipped.
            GameCamera cam1 = GameCamera.instance;
            if (cam1 != null) cam1.m_distance = 5f;
            // Forcing "Clear" keeps the weather the same for every capture. The empty string
            // passed at the end releases the forced environment.
            EnvMan.instance?.SetForceEnvironment("Clear");
            Clear(p);
            Rows();
            MkDress(p);
            yield return W(.3f);
            // bow1 is passed to OverdrawSeconds, ShotSpeed and SpectreInterval, and it is wielded
            // again after the sword swap. The 400 wood arrows added next cover every bow shot in
            // the run.
            var bow1 = Kit(Give(p, "BowFineWood"));
            ((Humanoid)p).GetInventory().AddItem("ArrowWood", 400, 1, 0, 0L, "", false, false);
            yield return Wield(p, bow1, 4f);
            dummy = null;
            // Flat 1 point of FarShot. The far-shot checks re-apply this mod alone so that later
            // mods can be removed by another Rows(far) call.
            var far = new Mod(Stat.FarShot, 1f, false) { Form = Form.Flat };
            Rows(far);
            yield return W(.3f);

            // The stats are read after Rows(far) and the following step, so the FarEdge and
            // FarFactor calls below see the FarShot mod.
            StatSet s1 = Progress.Current.Stats;
            float edge = Marksman.FarEdge(s1);
            float inside = Marksman.FarFactor(2f, s1), near = Marksman.FarFactor(edge * .75f, s1);
            // Worked case: if the tunable gives loss = 1.5 and the edge is 20 m, then FarFactor
            // must be 1 at 2 m, between 1 and 1.5 at 15 m, 1.5 at 20 m, and still 1.5 at 40 m. The
            // bonus stops growing past the edge.
            float atEdge = Marksman.FarFactor(edge, s1), out1 = Marksman.FarFactor(edge * 2f, s1);
            float loss = 1f + Tunables.Of("marksman.far-more");
            Ok(Mathf.Approximately(inside, 1f) && near > 1f && near < atEdge && Close(atEdge, loss, .001f) && Close(out1, loss, .001f), "Beyond the Shot: x" + inside.ToString("0.00") + " at 2 m, x" + near.ToString("0.00") + " at 3/4 of " + edge.ToString("0.#") + " m, x" + atEdge.ToString("0.00") + " at the edge, x" + out1.ToString("0.00") + " past it (expected 1, between, " + loss.ToString("0.00") + ", " + loss.ToString("0.00") + ")");

            // +50% increased range with the Falloff and Bows subjects must move the far edge by
            // the same factor. For example, an edge of 20 m must become 30 m within 0.05 of the
            // 1.5 ratio.
            Rows(far, new Mod(Stat.RangePct, .50f, false) { Form = Form.Inc, Overs = new[] { Subject.Falloff, Subject.Bows } });
            yield return W(.3f);
            float longer = Marksman.FarEdge(Progress.Current.Stats);
            Ok(Close(longer / edge, 1.5f, .05f), "Beyond the Shot scaling: +50% effective bow range moves the edge " + edge.ToString("0.#") + " -> " + longer.ToString("0.#") + " m (expected x1.5)");
            Rows(far);
            yield return W(.3f);

            // The dummy is placed at the edge distance, capped at 26 m, so the hit lands where the
            // full far bonus applies.
            yield return MkDummy(p, Mathf.Min(edge, 26f));
            // Each section calls TakePlayed with its cue before the action and FyCue with the same
            // cue afterwards, so each cue report covers only that section's action.
            Marksman.TakePlayed(Marksman.Cue.FarHit);
            // LastFar is reset to 1 so the wait below ends only when a new far factor above 1 is
            // recorded. If none appears within 1.5 s, the check below sees the reset value.
            Marksman.LastFar = 1f;
            yield return MkBow(p, 0f, 0f);
            float maxR = UnityEngine.Time.time;
            while (Marksman.LastFar <= 1f && UnityEngine.Time.time - maxR < 1.5f) yield return null;
            yield return MkCam(p, dummy.GetCenterPoint(), "marksman-beyond-the-shot", LumClipMax, 1f);
            yield return W(.6f);
            Ok(Marksman.LastFar > ArenaFlat, "Beyond the Shot: a hit at " + Mathf.Min(edge, 26f).ToString("0.#") + " m took x" + Marksman.LastFar.ToString("0.00") + " (expected > 1.2)");
            FyCue("Beyond the Shot", Marksman.Cue.FarHit);
            // Two extra arrows together with the SingleShot node give One Arrow two arrows to
            // cancel, which the next check expects in LastCancelled.
            Rows(new Mod(Stat.ExtraArrows, 2f, false) { Form = Form.Flat }, Pick(Stat.SingleShot));
            yield return W(.3f);
            yield return MkDummy(p, 6f);

            // ---- One Arrow ----
            int baseBow = Marksman.BowShots;
            Marksman.TakePlayed(Marksman.Cue.OneArrow);
            yield return MkBow(p, 0f, 0.03f);
            yield return MkCam(p, dummy.GetCenterPoint(), "marksman-one-arrow", LumClipMax, 1f);
            yield return W(1f);
            float singleMore = 1f + Tunables.Of("marksman.single-more");
            // The expected bonus is singleMore squared, one factor for each of the two cancelled
            // arrows. For example, a tunable of 0.2 gives 1.2 × 1.2 = 1.44.
            float predicted = singleMore * singleMore;
            float oneMore = Marksman.LastSingleMore;
            Ok(Marksman.BowShots - baseBow == 1 && Marksman.LastCancelled == 2 && Close(oneMore, predicted, .001f), "One Arrow: shots " + (Marksman.BowShots - baseBow) + ", cancelled " + Marksman.LastCancelled + ", more x" + oneMore.ToString("0.00") + " (expected 1, 2, x" + predicted.ToString("0.00") + ")");
            FyCue("One Arrow", Marksman.Cue.OneArrow);
            // Raising the extra arrows to 4 means two more cancelled arrows. The new bonus divided
            // by the old one must be another singleMore squared: with 0.2, 1.2⁴ / 1.2² = 1.44.
            Rows(new Mod(Stat.ExtraArrows, 4f, false) { Form = Form.Flat }, Pick(Stat.SingleShot));
            yield return W(.3f);
            yield return MkBow(p, 0f, ArenaFlat);
            Ok(Close(Marksman.LastSingleMore / oneMore, singleMore * singleMore, .001f), "One Arrow scaling: +2 more arrows to cancel -> x" + oneMore.ToString("0.00") + " becomes x" + Marksman.LastSingleMore.ToString("0.00") + " (expected x" + (singleMore * singleMore).ToString("0.00") + " more)");
            Rows(Pick(Stat.Overdraw));
            yield return W(.3f);

            // ---- Patient Hands: overdraw ----
            float full = Marksman.OverdrawSeconds(bow1, Progress.Current.Stats);
            // LastOverdrawInc is zeroed so that the value read after release comes from this hold
            // and not from an earlier shot.
            Marksman.LastOverdrawInc = 0f;
            Marksman.TakePlayed(Marksman.Cue.OverdrawFull);
            // A large stamina top-up here, plus 5 more on every fixed step, keeps the draw from
            // being cut short during the up to 10 s hold.
            p.AddStamina(999f);
            float base2 = UnityEngine.Time.time, fullAt = -1f;
            bool glowUp = false;
            // The loop is capped at 10 s. It normally ends sooner through the break below, once
            // the hold has run 0.4 s past the overdraw time after full draw.
            while (UnityEngine.Time.time - base2 < 10f)
            {
                // The aim is renewed toward the dummy's centre on every fixed step, so the
                // released arrow is aimed at the target.
                Vector3 aim = dummy.GetCenterPoint() - p.GetEyePoint();
                p.SetLookDir(aim.normalized, 0f);
                // mkHold and f18Hold are set on every step of each hold loop and cleared together
                // right after it. The SetControls prefixes patched at the start are active
                // throughout.
                mkHold.SetValue(p, true);
                f18Hold = true;
                p.AddStamina(5f);
                // fullAt keeps the first moment the draw reaches 99.9%. The fullAt < 0 guard stops
                // later frames from moving that moment.
                if (p.GetAttackDrawPercentage() >= .999f && fullAt < 0) fullAt = UnityEngine.Time.time;
                // The glow check and its capture happen once, 0.05 s after full overdraw is
                // reached, that is, the overdraw time counted from full draw. glowUp stops the
                // check from repeating.
                if (fullAt >= 0 && !glowUp && UnityEngine.Time.time - fullAt >= full + 0.05f)
                {
                    glowUp = true;
                    Ok(Marksman.FeetGlow.Has(p.GetPlayerID(), Marksman.FeetGlow.Kind.Overdraw), "Overdraw: glow at the bow while overdrawn " + Marksman.FeetGlow.Has(p.GetPlayerID(), Marksman.FeetGlow.Kind.Overdraw) + " (expected True)");
                    yield return MkCam(p, p.GetCenterPoint() + p.GetLookDir() * 1.5f, "marksman-overdraw", 0f, -1f); // at the bow
                }
                // Releasing at full + 0.4 s past full draw gives a hold longer than the overdraw
                // time. The failure message quotes the same figure.
                if (fullAt >= 0 && UnityEngine.Time.time - fullAt >= full + 0.4f) break;
                yield return new WaitForFixedUpdate();
            }
            // Clearing both flags releases the draw; the arrow checked below is fired from this
            // release.
            mkHold.SetValue(p, false);
            f18Hold = false;
            yield return W(.04f); // let the model finish the shot
            yield return MkCam(p, dummy.GetCenterPoint(), "marksman-overdraw-shot", LumClipMax, 1f);
            yield return W(1f);
            // The maximum overdraw bonus from Tunables is the expected value after the long hold.
            // The tolerance passed to Close is LumClipMax.
            float most = Tunables.Of("marksman.overdraw-max");
            Ok(Close(Marksman.LastOverdrawInc, most, LumClipMax), string.Format("Overdraw: +{0:P0} increased after holding {1:0.0} s (expected +{2:P0})", Marksman.LastOverdrawInc, full + 0.4f, most));
            FyCue("Overdraw", Marksman.Cue.OverdrawFull);
            yield return W(1f);
            // A plain shot with no hold past full draw must leave LastOverdrawInc below 0.1.
            yield return MkBow(p, 0f, ArenaFlat);
            Ok(Marksman.LastOverdrawInc < 0.1f, "Overdraw: +" + Marksman.LastOverdrawInc.ToString("P0") + " for a shot loosed at full draw (expected about 0)");
            // Adding MoreDrawSpeed must shorten the overdraw time by the same factor. "slower"
            // holds the new time: for example, 1.2 s becoming 0.8 s gives full / slower = 1.5.
            Rows(Pick(Stat.Overdraw), MoreDrawSpeed());
            yield return W(.3f);
            float slower = Marksman.OverdrawSeconds(bow1, Progress.Current.Stats);
            Ok(Close(full / slower, 1.5f, .05f), "Overdraw scaling: +50% bow draw speed -> overdraw time " + full.ToString("0.00") + " -> " + slower.ToString("0.00") + " s (expected x1/1.5)");
            // Rows with no arguments clears all rows, so the next section's base shot speed is
            // measured without extra mods.
            Rows();
            yield return W(.3f);

            // ---- Close Hunt: automatic releases ----
            float shotBase = ProjectileMods.ShotSpeed(bow1, Progress.Current.Stats);
            // AutoRelease, plus More +200% bow draw speed (×3) and More −70% range (×0.3). The
            // check expects drawn / shotBase ≈ 3 and stretch ≈ 0.3. The Falloff subject on the
            // range mod is what RangedFalloff.Stretch reads.
            Mod[] moreDraw = { Pick(Stat.AutoRelease), new Mod(Stat.DrawSpeedPct, 2f, false) { Form = Form.More, Overs = new[] { Subject.Bows } }, new Mod(Stat.RangePct, -.7f, false) { Form = Form.More, Overs = new[] { Subject.Falloff, Subject.Bows } } };
            Rows(moreDraw);
            yield return W(.3f);
            float drawn = ProjectileMods.ShotSpeed(bow1, Progress.Current.Stats);
            float stretch = RangedFalloff.Stretch(Progress.Current.Stats);
            // Releases are counted from rel0, so counts from earlier sections do not enter the
            // "2+" test.
            int rel0 = Marksman.AutoReleases;
            Marksman.TakePlayed(Marksman.Cue.AutoRelease);
            p.AddStamina(999f);
            base2 = UnityEngine.Time.time;
            bool aimUp = false;
            // A 4 s hold on fixed steps with the aim kept along fwd. The capture happens once,
            // when at least two releases have occurred since rel0 (AutoReleases > rel0 + 1).
            while (UnityEngine.Time.time - base2 < 4f)
            {
                mkHold.SetValue(p, true);
                f18Hold = true;
                p.SetLookDir(fwd, 0f);
                p.AddStamina(5f);
                if (!aimUp && Marksman.AutoReleases > rel0 + 1)
                {
                    aimUp = true;
                    yield return MkCam(p, p.GetCenterPoint() + fwd * 4f, "marksman-close-hunt", 0.04f, 1f);
                }
                yield return new WaitForFixedUpdate();
            }
            mkHold.SetValue(p, false);
            f18Hold = false;
            yield return W(1f);
            // fired is this hold's release count. It is both checked to be at least 2 and used as
            // the baseline for the scaling run below.
            int fired = Marksman.AutoReleases - rel0;
            Ok(fired >= 2 && Close(drawn / shotBase, 3f, .05f) && Close(stretch, .3f, LumClipMax), "Close Hunt: " + fired + " automatic releases in 4 s held, draw x" + (drawn / shotBase).ToString("0.00") + ", effective range x" + stretch.ToString("0.00") + " (expected 2+, x3, x0.3)");
            FyCue("Close Hunt", Marksman.Cue.AutoRelease);
            // The same three mods plus MoreDrawSpeed. MkDrawFor holds for another 4 s, and the
            // release count must be strictly greater than fired.
            Rows(new List<Mod>(moreDraw) { MoreDrawSpeed() }.ToArray());
            yield return W(.3f);
            int rel1 = Marksman.AutoReleases;
            yield return MkDrawFor(p, 4f);
            Ok(Marksman.AutoReleases - rel1 > fired, "Close Hunt scaling: +50% bow draw speed -> releases in 4 s " + fired + " -> " + (Marksman.AutoReleases - rel1) + " (expected more)");
            // moreDraw is cleared here and filled again for Aerial Aim, so the two sections do not
            // share a list.
            moreDraw = null;
            Rows(Pick(Stat.ShotStride));
            yield return W(.3f);

            // ---- Arrow on the Run ----
            Marksman.TakePlayed(Marksman.Cue.Stride);
            // StrideOpen is read straight after the shot and before the capture step, so the check
            // sees the window while it is still expected to be open.
            yield return MkBow(p, 0f, 0.05f);
            bool strideOpen = Marksman.StrideOpen;
            yield return MkCam(p, p.transform.position + Vector3.up * .6f, "marksman-arrow-on-the-run", LumClipMax, 1f);
            Ok(strideOpen, "Arrow on the Run: sprint window open right after a shot " + strideOpen + " (expected True)");
            FyCue("Arrow on the Run", Marksman.Cue.Stride);
            // The wait runs to the window length plus 0.2 s, capped at 10 s. After that,
            // StrideOpen must be false.
            float dur = Marksman.StrideSeconds();
            float sa = UnityEngine.Time.time;
            while (UnityEngine.Time.time - sa < dur + 0.2f && UnityEngine.Time.time - sa < 10f) yield return null;
            Ok(!Marksman.StrideOpen, "Arrow on the Run: the window closes after " + dur.ToString("0.#") + " s " + !Marksman.StrideOpen + " (expected True)");
            // MoreDuration must stretch StrideSeconds by 1.5, for example from 2.0 s to 3.0 s.
            Rows(Pick(Stat.ShotStride), MoreDuration());
            yield return W(.3f);
            Ok(Close(Marksman.StrideSeconds() / dur, 1.5f, .05f), "Arrow on the Run scaling: +50% effect duration -> window " + dur.ToString("0.00") + " -> " + Marksman.StrideSeconds().ToString("0.00") + " s (expected x1.5)");
            // The AimAloft pick, with +30% bow draw speed gated on Condition.Airborne. The Aerial
            // Aim scaling check reuses this list and adds MoreDuration to it.
            moreDraw = new Mod[] { Pick(Stat.AimAloft), new Mod(Stat.DrawSpeedPct, .3f, false) { Form = Form.Inc, Overs = new[] { Subject.Bows }, Gates = new[] { new Gate(Condition.Airborne, 0f) } } };
            Rows(moreDraw);
            yield return W(.3f);

            // ---- Aerial Aim ----
            dur = Marksman.AloftBudget();
            Marksman.TakePlayed(Marksman.Cue.Aloft);
            p.AddStamina(999f);
            // The body is lifted 6 m with its velocity zeroed, then one fixed step passes, so
            // groundY holds the raised start height rather than the ground. fell is measured from
            // that height.
            p.m_body.position += Vector3.up * 6f;
            p.m_body.linearVelocity = Vector3.zero;
            yield return new WaitForFixedUpdate();
            float groundY = p.transform.position.y, t0 = UnityEngine.Time.time;
            bool hasAloft = false;
            // A 1.5 s draw in the air. The glow check and capture happen once, after 0.6 s, while
            // the player should be hovering.
            while (UnityEngine.Time.time - t0 < 1.5f)
            {
                mkHold.SetValue(p, true);
                f18Hold = true;
                p.SetLookDir(fwd, 0f);
                p.AddStamina(5f);
                if (!hasAloft && UnityEngine.Time.time - t0 > .6f)
                {
                    hasAloft = true;
                    Ok(Marksman.FeetGlow.Has(p.GetPlayerID(), Marksman.FeetGlow.Kind.Aloft), "Aerial Aim: glow under the feet while hovering " + Marksman.FeetGlow.Has(p.GetPlayerID(), Marksman.FeetGlow.Kind.Aloft) + " (expected True)");
                    yield return MkCam(p, p.GetCenterPoint() - Vector3.up * .4f, "marksman-aerial-aim", 0f, 1f);
                }
                yield return new WaitForFixedUpdate();
            }
            // fell and AloftUsed are read before the release, so the figures cover only the
            // drawing period: less than 2 m of fall and more than 1 s of budget used.
            float fell = groundY - p.transform.position.y, eased = Marksman.AloftUsed;
            mkHold.SetValue(p, false);
            f18Hold = false;
            yield return W(3f);
            Ok(fell < 2f && eased > 1f, "Aerial Aim: fell " + fell.ToString("0.0") + " m in 1.5 s of drawing in the air, hover budget used " + eased.ToString("0.0") + " of " + dur.ToString("0.0") + " s (expected < 2 m, > 1 s)");
            FyCue("Aerial Aim", Marksman.Cue.Aloft);
            Rows(new List<Mod>(moreDraw) { MoreDuration() }.ToArray());
            yield return W(.3f);
            Ok(Close(Marksman.AloftBudget() / dur, 1.5f, .05f), "Aerial Aim scaling: +50% effect duration -> hover budget " + dur.ToString("0.0") + " -> " + Marksman.AloftBudget().ToString("0.0") + " s (expected x1.5)");
            moreDraw = null;

            // ---- Spectral Archer ----
            PinSkillRoll();
            Rows(Pick(Stat.SpectralArcher));
            yield return W(.3f);
            yield return MkDummy(p, 10f);
            // spectreDur and every are read with only the SpectralArcher pick, before any scaling
            // rows. They are later compared with longerDur and quicker.
            float spectreDur = Marksman.SpectreSeconds();
            float every = Marksman.SpectreInterval(bow1, Progress.Current.Stats);
            int sp = Marksman.SpectralShots;
            Marksman.TakePlayed(Marksman.Cue.SpectreOn);
            Marksman.TakePlayed(Marksman.Cue.SpectreShot);
            yield return MkBow(p, 0f, 0.6f);
            long me = p.GetPlayerID();
            Ok(Marksman.GhostBow.Has(me), "Spectral Archer: ghost bow above the player " + Marksman.GhostBow.Has(me) + " (expected True)");
            float ca = UnityEngine.Time.time;
            while (Marksman.SpectralShots == sp && UnityEngine.Time.time - ca < 2f) yield return null;
            Line("  Spectral Archer look: ghost bow " + Marksman.GhostBow.Describe(me));
            Ok(!Marksman.GhostBow.Broken(me), "Spectral Archer look: the ghost bow's shader is supported and not the error shader (expected True)");
            yield return MkCam(p, Vector3.Lerp(Marksman.Spectre_LastSpawn, dummy.GetCenterPoint(), 0.4f), "marksman-spectral-archer", 0f, 1f);
            Ok(Marksman.Spectre_LastAimError <= 10f, "Spectral Archer: the bow points " + Marksman.Spectre_LastAimError.ToString("0.0") + " deg off its shot at release (expected <= 10)");
            Ok(Marksman.Spectre_LastSpawnOffset <= 0.3f, "Spectral Archer: the arrow leaves " + Marksman.Spectre_LastSpawnOffset.ToString("0.00") + " m from the bow (expected <= 0.3)");
            yield return W(.5f);
            Ok(Marksman.Spectre_LastTravel > 3f, "Spectral Archer: the arrow flew " + Marksman.Spectre_LastTravel.ToString("0.0") + " m from the bow (expected > 3)");
            yield return W(2.5f);
            // At least two spectral shots must land between the bow shot and this point, about 3 s
            // later counting the waits above.
            Ok(Marksman.SpectralShots - sp >= 2, "Spectral Archer: " + (Marksman.SpectralShots - sp) + " shots of its own within ~3 s (expected 2+)");
            FyCue("Spectral Archer (call)", Marksman.Cue.SpectreOn);
            FyCue("Spectral Archer (shot)", Marksman.Cue.SpectreShot);
            float firstDamage = Marksman.LastSpectralDamage;
            Line("  Spectral Archer components, first run: " + Marksman.LastSourceNote + "; archer arrow " + firstDamage.ToString("0.0"));
            // One run applies MoreDuration, MoreDrawSpeed and +50% increased damage together.
            // longerDur, quicker and incDamage are all taken from it.
            Rows(Pick(Stat.SpectralArcher), MoreDuration(), MoreDrawSpeed(), new Mod(Stat.DamagePct, .5f, false) { Form = Form.Inc });
            yield return W(.3f);
            yield return MkBow(p, 0f, 2.5f);
            float longerDur = Marksman.SpectreSeconds();
            float quicker = Marksman.SpectreInterval(bow1, Progress.Current.Stats);
            float incDamage = Marksman.LastSpectralDamage;
            Line("  Spectral Archer components, +50% increased run: " + Marksman.LastSourceNote);
            Rows(Pick(Stat.SpectralArcher));
            yield return W(.3f);
            // The plain run and the ×1.5 More run are fired with the same settings and only the
            // More damage mod added. Each arrow/source pair comes from the same shot.
            yield return MkBow(p, 0f, 2f);
            float plainSource = Marksman.LastSourceDamage;
            float plainArrow = Marksman.LastSpectralDamage;
            string plainNote = Marksman.LastSourceNote;
            Rows(Pick(Stat.SpectralArcher), new Mod(Stat.DamagePct, .5f, false) { Form = Form.More });
            yield return W(.3f);
            yield return MkBow(p, 0f, 2f);
            float moreSource = Marksman.LastSourceDamage;
            float moreArrow = Marksman.LastSpectralDamage;
            string moreNote = Marksman.LastSourceNote;
            Line("  Spectral Archer components, plain: " + plainNote + "; archer arrow " + plainArrow.ToString("0.0"));
            Line("  Spectral Archer components, x1.5 more: " + moreNote + "; archer arrow " + moreArrow.ToString("0.0"));
            UnpinSkillRoll();
            Ok(Close(longerDur / spectreDur, 1.5f, .05f), "Spectral Archer scaling: +50% effect duration -> " + spectreDur.ToString("0.0") + " -> " + longerDur.ToString("0.0") + " s (expected x1.5)");
            // every / quicker must be 1.5: for example, a shot every 1.5 s becoming one every 1.0
            // s.
            Ok(Close(every / quicker, 1.5f, .05f), "Spectral Archer scaling: +50% bow draw speed -> a shot every " + every.ToString("0.00") + " -> " + quicker.ToString("0.00") + " s (expected x1/1.5)");
            // Increased damage only has to raise the archer's arrow by more than 5%. The expected
            // ×1.5 is applied only to the More damage case below.
            Ok(firstDamage > 0f && incDamage / firstDamage > 1.05f, "Spectral Archer scaling: +50% increased damage -> its arrow " + firstDamage.ToString("0.#") + " -> " + incDamage.ToString("0.#") + " (expected more; it joins the character's own increased sum)");
            Ok(plainArrow > 0f && Mathf.Abs(moreArrow / plainArrow - 1.5f) < 0.05f && Mathf.Abs(moreSource / plainSource - 1.5f) < 0.05f, "Spectral Archer scaling: x1.5 more damage -> source shot " + plainSource.ToString("0.#") + " -> " + moreSource.ToString("0.#") + ", its arrow " + plainArrow.ToString("0.#") + " -> " + moreArrow.ToString("0.#") + " (expected x1.5 both)");
            // The archer's arrow must be the spectre-damage share of its source shot, within 0.01.
            // Mathf.Max in the message avoids dividing by zero when no source damage was recorded.
            Ok(plainSource > 0f && Mathf.Abs(plainArrow / plainSource - Tunables.Of("marksman.spectre-damage")) < 0.01f, "Spectral Archer: its arrow is " + (plainArrow / Mathf.Max(0.01f, plainSource)).ToString("P0") + " of the source shot (expected " + Tunables.Of("marksman.spectre-damage").ToString("P0") + ")");
            // Clearing all rows removes the SpectralArcher node, and 0.8 s later SpectreActive
            // must be false.
            Rows();
            yield return W(.8f);
            Ok(!Marksman.SpectreActive, "Spectral Archer: gone when the node is given back " + !Marksman.SpectreActive + " (expected True)");
            if (dummy != null)
            {
                Gone(dummy);
                dummy = null;
            }

            // ---- Off the Shoulders ----
            Rows(Pick(Stat.SpectralArcher), Pick(Stat.SpectreDescends));
            yield return W(.3f);
            int d0 = Marksman.Descended;
            Marksman.TakePlayed(Marksman.Cue.Descend);
            yield return MkBow(p, 0f, 1.5f);
            // The as-cast leaves spectre null when there is no minion or it is not a Humanoid.
            // Every read below checks for null first.
            Humanoid spectre = Marksman.Descend.Minion as Humanoid;
            ItemDrop.ItemData held = spectre != null ? spectre.GetCurrentWeapon() : null;
            // GearOf gives a text summary of the spectre's gear. The check expects it to contain
            // "W=BowFineWood".
            string gear = Marksman.Descend.GearOf(spectre);
            Line("  Off the Shoulders: last call: " + Marksman.Descend.LastWhy);
            Ok(Marksman.Descended - d0 == 1 && spectre != null && Minions.Is(spectre) && held != null && held.m_shared.m_attack.m_attackAnimation == "attack_bow" && gear.Contains("W=BowFineWood"), "Off the Shoulders: spectres called " + (Marksman.Descended - d0) + ", minion " + (spectre != null && Minions.Is(spectre)) + ", holds " + ((held != null ? held.m_dropPrefab?.name : null) ?? "nothing") + " with " + ((held != null ? held.m_shared?.m_attack?.m_attackAnimation : null) ?? "-") + ", gear '" + gear + "' (expected 1, True, BowFineWood with attack_bow)");
            // Skinned meshes are counted including inactive children. Every one must use a
            // material whose name starts with PT_GhostBody, so ghostM must equal bodyM and bodyM
            // must be above zero.
            int ghostM = 0, bodyM = 0;
            if (spectre != null)
                foreach (SkinnedMeshRenderer r in spectre.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    bodyM++;
                    if (r.sharedMaterial != null && r.sharedMaterial.name.StartsWith("PT_GhostBody")) ghostM++;
                }
            Ok(bodyM > 0 && ghostM == bodyM, "Off the Shoulders: ghost material on " + ghostM + "/" + bodyM + " body meshes (expected all)");
            if (spectre != null)
            {
                // Every skinned and plain mesh renderer is logged. Only those with a PT_GhostBody
                // material that PhantomGhosts reports as broken are counted as failures.
                int broken = 0;
                foreach (Renderer r in spectre.GetComponentsInChildren<Renderer>(true))
                    if (r is SkinnedMeshRenderer || r is MeshRenderer)
                    {
                        Line("  Off the Shoulders look: " + r.name + ": " + PhantomGhosts.Describe(r));
                        if (r.sharedMaterial != null && r.sharedMaterial.name.StartsWith("PT_GhostBody") && PhantomGhosts.Broken(r)) broken++;
                    }
                Ok(broken == 0, "Off the Shoulders look: ghost renderers on a broken or error shader " + broken + " (expected 0)");
                // Any enabled renderer under the chest, leg or shoulder item instances counts as
                // leaked armour. Null lists and null objects are skipped.
                VisEquipment vis = spectre.GetComponent<VisEquipment>();
                int leaked = 0;
                if (vis != null)
                    foreach (List<GameObject> list in new[] { vis.m_chestItemInstances, vis.m_legItemInstances, vis.m_shoulderItemInstances })
                        if (list != null)
                            foreach (GameObject g in list)
                                if (g != null)
                                    foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
                                        if (r.enabled) leaked++;
                Ok(leaked == 0, "Off the Shoulders look: copied armour drawn on the skeleton " + leaked + " renderer(s) (expected 0: it only adds armour)");
            }
            if (spectre != null)
                yield return MkCam(p, spectre.GetCenterPoint(), "marksman-off-the-shoulders", 2.5f, 1f);
            FyCue("Off the Shoulders", Marksman.Cue.Descend);

            // An owner who takes a sword lends the spectre a sword instead.
            ItemDrop.ItemData swordKit = Give(p, "SwordIron");
            yield return Wield(p, swordKit, 4f);
            yield return W(2.5f);
            held = spectre != null ? spectre.GetCurrentWeapon() : null;
            // When held is null, the name comparison is false and && stops before held.m_shared is
            // read.
            Ok((held != null ? held.m_dropPrefab?.name : null) == "SwordIron" && held.m_shared.m_attack.m_attackAnimation == "attack", "Off the Shoulders: after the owner takes a sword the spectre holds " + ((held != null ? held.m_dropPrefab?.name : null) ?? "nothing") + " with " + ((held != null ? held.m_shared?.m_attack?.m_attackAnimation : null) ?? "-") + " (expected SwordIron with attack)");
            if (spectre != null)
                yield return MkCam(p, spectre.GetCenterPoint(), "marksman-off-the-shoulders-sword", 0.1f, 1f);
            // bow1 is wielded again before the scaling run, so the next spectre is lent the bow.
            yield return Wield(p, bow1, 4f);
            // Max health and the "pt_minion_life" ZDO value (0 when missing) are taken as
            // baselines before the spectre is destroyed, so the next shot calls a fresh one.
            float maxHp = spectre != null ? spectre.GetMaxHealth() : 0f;
            float life = spectre != null ? spectre.m_nview.GetZDO().GetFloat("pt_minion_life", 0f) : 0f;
            if (spectre != null) ZNetScene.instance.Destroy(spectre.gameObject);
            yield return W(.5f);

            // +50% increased minion health and MoreDuration. tm / maxHp must fall between 1.4 and
            // 1.6, and tl / life must be about 1.5, for example 30 s becoming 45 s.
            Rows(Pick(Stat.SpectralArcher), Pick(Stat.SpectreDescends), new Mod(Stat.MaxHealthPct, .5f, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } }, MoreDuration());
            yield return W(.3f);
            yield return MkBow(p, 0f, 2f);
            Character tied = Marksman.Descend.Minion;
            float tm = tied != null ? tied.GetMaxHealth() : 0f, tl = tied != null ? tied.m_nview.GetZDO().GetFloat("pt_minion_life", 0f) : 0f;
            Ok(maxHp > 0f && tm / maxHp > 1.4f && tm / maxHp < 1.6f, "Off the Shoulders scaling: +50% minion health -> " + maxHp.ToString("0") + " -> " + tm.ToString("0") + " (expected x1.5)");
            Ok(life > 0f && Close(tl / life, 1.5f, .05f), "Off the Shoulders scaling: +50% effect duration -> life " + life.ToString("0.#") + " -> " + tl.ToString("0.#") + " s (expected x1.5)");
            // The second spectre is destroyed and ToArena runs again before Arrow Rain, so fwd
            // must be recomputed next.
            if (tied != null) ZNetScene.instance.Destroy(tied.gameObject);
            spectre = null;
            yield return ToArena(p);

            // ---- Arrow Rain ----
            fwd = MkClearLine(p, 14f);
            // rain1 holds the SkyVolley-only rows so the later sections can go back to them with
            // Rows(rain1.ToArray()).
            var rain1 = new List<Mod> { Pick(Stat.SkyVolley) };
            Rows(rain1.ToArray());
            yield return W(.3f);
            StatSet s2 = Progress.Current.Stats;
            // With no other rows, the charge time and radius must equal their tunables within
            // 0.01.
            float charge0 = Marksman.Rain.ChargeTime(s2), radius0 = Marksman.Rain.RadiusOf(s2);
            Ok(Mathf.Abs(charge0 - Tunables.Of("marksman.rain-charge")) < .01f && Mathf.Abs(radius0 - Tunables.Of("marksman.rain-radius")) < .01f, "Arrow Rain: charge " + charge0.ToString("0.00") + " s, radius " + radius0.ToString("0.0") + " m without rows (expected " + Tunables.Of("marksman.rain-charge").ToString("0.00") + ", " + Tunables.Of("marksman.rain-radius").ToString("0.0") + ")");
            // +50% increased bow attack speed must shorten the charge to 1/1.5, for example from
            // 1.5 s to 1.0 s. +50% increased bow area must widen the radius by 1.5.
            Rows(Pick(Stat.SkyVolley), new Mod(Stat.AttackSpeedPct, .5f, false) { Form = Form.Inc, Overs = new[] { Subject.Bows } }, new Mod(Stat.AreaPct, .5f, false) { Form = Form.Inc, Overs = new[] { Subject.Bows } });
            yield return W(.3f);
            StatSet s3 = Progress.Current.Stats;
            Ok(Mathf.Abs(charge0 / Marksman.Rain.ChargeTime(s3) - 1.5f) < 0.05f, "Arrow Rain scaling: +50% attack speed with bows -> charge " + charge0.ToString("0.00") + " -> " + Marksman.Rain.ChargeTime(s3).ToString("0.00") + " s (expected x1/1.5)");
            Ok(Mathf.Abs(Marksman.Rain.RadiusOf(s3) / radius0 - 1.5f) < 0.05f, "Arrow Rain scaling: +50% area with bows -> radius " + radius0.ToString("0.0") + " -> " + Marksman.Rain.RadiusOf(s3).ToString("0.0") + " m (expected x1.5)");
            // More −50% area and More −75% bow attack speed are the rows for the crowd test. Its
            // charge wait is capped at 10 s.
            Rows(Pick(Stat.SkyVolley), new Mod(Stat.AreaPct, -.5f, false) { Form = Form.More }, new Mod(Stat.AttackSpeedPct, -.75f, false) { Form = Form.More, Overs = new[] { Subject.Bows } });
            yield return W(.3f);
            yield return MkDummy(p, 10f);

            // A crowd around the dummy: two monsters and a ring of ghosts.
            Vector3 fspot = dummy.transform.position;
            List<Character> crowd = new List<Character> { dummy };
            foreach (var add in new[] { ("Lox", Vector3.zero), ("Troll", Vector3.Cross(Vector3.up, fwd) * ArenaFlat) })
            {
                Character a = MkSpawn(add.Item1, fspot + add.Item2);
                if (a != null) crowd.Add(a);
            }
            for (int f = 0; f < 4; f++)
            {
                Character fa = GhostDummy(fspot + Quaternion.Euler(0f, 45f + f * 90f, 0f) * Vector3.forward * 1.4f, -fwd);
                if (fa != null) crowd.Add(fa);
            }
            yield return W(0.8f);
            MkAiming(p, fspot);
            yield return W(.2f);
            me = p.GetPlayerID();
            // Starts, Fallen, total health and both hit counters are saved before the press. Every
            // check in this section compares against these values.
            int f18base = Marksman.Rain.Starts, d0F = Marksman.Rain.Fallen;
            float creatFor = CrowdHealth(crowd);
            int hits0F = Marksman.HitsByMe, rainHits0F = Marksman.Rain.RainHits;
            Marksman.TakePlayed(Marksman.Cue.RainUp);
            Marksman.TakePlayed(Marksman.Cue.RainLand);
            // The secondary press must start exactly one charge (Starts rises by one) and show the
            // zone.
            yield return MkAltPress();
            Ok(Marksman.Rain.Charging && Marksman.Rain.Starts == f18base + 1, "Arrow Rain: started by the secondary attack input " + Marksman.Rain.Charging + " (expected True)");
            Ok(Marksman.Rain.ZoneShown(me), "Arrow Rain: the green circle is on the ground " + Marksman.Rain.ZoneShown(me) + " (expected True)");
            // clearAim is the zone while aiming at the crowd. Aiming at open ground must later
            // move it more than 1.5 m away.
            Vector3 clearAim = Marksman.Rain.ZoneAt;
            // Open ground beside the crowd, walked out until it clears 3 m.
            Vector3 nx = Vector3.Cross(Vector3.up, fwd);
            Vector3 open = fspot + nx * 4f;
            float deep = MkDepth(open);
            for (float step = 4f; step <= 12f && deep < 3f; step += 1f)
                foreach (float side in new[] { 1f, -1f })
                {
                    Vector3 c = fspot + nx * (step * side);
                    float hh;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(c, out hh, 1000)) c.y = hh;
                    float d = MkDepth(c);
                    if (d > deep) { deep = d; open = c; }
                    if (deep >= 3f) break;
                }
            Line("  Arrow Rain: open ground for the aim " + Vector3.Distance(new Vector3(open.x, 0, open.z), new Vector3(fspot.x, 0, fspot.z)).ToString("0.0") + " m beside the crowd, clearance " + deep.ToString("0.0") + " m (wanted >= 3)");
            MkAiming(p, open);
            yield return W(.3f);
            // aimZone and flatHit are read after aiming at open ground. No creature may be taken,
            // and the drawn zone must sit within 1.5 m of the logical one.
            Vector3 aimZone = Marksman.Rain.ZoneAt;
            float flatDeep = deep;
            Character flatHit = Marksman.Rain.LastAimOn;
            Ok(flatHit == null, "Arrow Rain: aimed at open ground the circle takes no creature (" + (flatHit != null ? Utils.GetPrefabName(flatHit.gameObject) + " " + Vector3.Distance(flatHit.transform.position, open).ToString("0.0") + " m from the aimed spot" : AgNone) + ", nearest creature " + flatDeep.ToString("0.0") + " m from it; expected none)");
            Ok(Vector3.Distance(clearAim, aimZone) > 1.5f && Vector3.Distance(Marksman.Rain.ZoneShownAt(me), aimZone) < 1.5f, "Arrow Rain: the circle follows the aim " + Vector3.Distance(clearAim, aimZone).ToString("0.0") + " m, drawn where aimed " + Vector3.Distance(Marksman.Rain.ZoneShownAt(me), aimZone).ToString("0.0") + " m off (expected > 1.5, < 1.5)");
            MkAiming(p, fspot);
            yield return W(.25f);
            // The aim holds still with the lean: what the lean adds on top of
            // the animation's own motion is read frame by frame.
            float holdErr = 0f, swing = 0f;
            // For each frame, holdErr takes the chest's change minus the raw animation's change,
            // which is what the lean adds. For example, a 1.3° chest change with 0.8° of animation
            // counts as 0.5°.
            Quaternion chest0 = Marksman.Rain.ChestOf(me), chestRaw0 = Marksman.Rain.ChestRawOf(me);
            for (int i = 0; i < 20; i++)
            {
                yield return null;
                MkAiming(p, fspot);
                Quaternion chest = Marksman.Rain.ChestOf(me), chestRaw = Marksman.Rain.ChestRawOf(me);
                float change = Quaternion.Angle(chest0, chest), wiggle = Quaternion.Angle(chestRaw0, chestRaw);
                holdErr = Mathf.Max(holdErr, change - wiggle);
                swing = Mathf.Max(swing, change);
                // The baselines move forward each frame, so each change is measured against the
                // previous frame only, not against the first.
                chest0 = chest; chestRaw0 = chestRaw;
                // Only the first six frames are logged in detail; all 20 frames enter holdErr and
                // swing.
                if (i < 6) Line("  Arrow Rain pose frame " + i + ": " + Marksman.Rain.PoseFrame(me) + ", change " + change.ToString("0.00") + " (animation " + wiggle.ToString("0.00") + ")");
            }
            Ok(holdErr <= 1.0f, "Arrow Rain: the sky aim holds still - largest change the lean adds between frames " + holdErr.ToString("0.00") + " deg (all motion " + swing.ToString("0.00") + ") over 20 frames (expected <= 1)");
            Line("  Arrow Rain look at aim: " + Marksman.Rain.DescribeZone(me));
            Character eyeHit = Marksman.Rain.LastAimOn;
            // Without a creature under the aim, fspot is the reference. eyeKeep is the horizontal
            // gap between the zone and that point and must be under 0.5 m, with the creature in
            // the crowd.
            Vector3 eyeAt = eyeHit != null ? eyeHit.transform.position : fspot;
            float eyeKeep = Vector3.Distance(new Vector3(Marksman.Rain.ZoneAt.x, 0, Marksman.Rain.ZoneAt.z), new Vector3(eyeAt.x, 0, eyeAt.z)), eyeDist = Vector3.Distance(new Vector3(eyeAt.x, 0, eyeAt.z), new Vector3(fspot.x, 0, fspot.z));
            Ok(eyeHit != null && crowd.Contains(eyeHit) && eyeKeep < 0.5f, "Arrow Rain: aimed at the crowd the circle is under " + (eyeHit != null ? Utils.GetPrefabName(eyeHit.gameObject) : "no creature") + " (" + eyeDist.ToString("0.0") + " m from the crowd centre), " + eyeKeep.ToString("0.00") + " m off it (expected one of the crowd, < 0.5)");
            Ok(Marksman.Rain.PoseWeight(me) > LumShare, "Arrow Rain: the archer leans back to aim at the sky while charging (pose " + Marksman.Rain.PoseWeight(me).ToString("0.00") + ", expected about 1)");
            yield return MkCamAt(p.transform.position + Vector3.Cross(Vector3.up, fwd) * -4.2f + Vector3.up * 1.7f + fwd * 2.5f, Vector3.Lerp(p.transform.position + Vector3.up * 1.5f, Marksman.Rain.ZoneAt, 0.45f), "marksman-rain-aim", 0.15f);
            // The aim is kept on the crowd every frame until the charge ends, with a 10 s cap on
            // the slowed charge.
            base2 = UnityEngine.Time.time;
            while (Marksman.Rain.Charging && UnityEngine.Time.time - base2 < 10f)
            {
                MkAiming(p, fspot);
                yield return null;
            }
            // skyAim is the zone when the charge ends. The aim then moves 5 m aside, and the zone
            // must stay within 0.01 m of skyAim.
            Vector3 skyAim = Marksman.Rain.ZoneAt;
            yield return W(.6f);
            Ok(Marksman.Rain.PoseWeight(me) < .1f, "Arrow Rain: the lean back eases out after the shot (pose " + Marksman.Rain.PoseWeight(me).ToString("0.00") + ", expected 0)");
            Ok(Marksman.Rain.Locked, "Arrow Rain: loosed into the sky after the charge " + Marksman.Rain.Locked + " (expected True)");
            yield return MkCam(p, p.transform.position + Vector3.up * 7f, "marksman-rain-sky", 0.05f, 1f);
            MkAiming(p, fspot - Vector3.Cross(Vector3.up, fwd) * 5f); // the aim wanders off afterwards
            yield return W(.3f);
            Ok(Vector3.Distance(Marksman.Rain.ZoneAt, skyAim) < 0.01f, "Arrow Rain: the circle stays put after the shot (" + Vector3.Distance(Marksman.Rain.ZoneAt, skyAim).ToString("0.00") + " m, expected 0)");

            // ---- the landing ----
            base2 = UnityEngine.Time.time;
            while (Marksman.Rain.Fallen == d0F && UnityEngine.Time.time - base2 < 4f) yield return null;
            Line("  Arrow Rain look at landing: " + Marksman.Rain.DescribeZone(me));
            foreach (string line in Marksman.Rain.Spawns) Line("  Arrow Rain spawn: " + line);
            yield return MkCam(p, skyAim, "marksman-rain-landing", 0.65f, 1f);
            foreach (string line in Marksman.Rain.FirstHits) Line("  Arrow Rain first hit: " + line);
            yield return W(ArenaFlat);
            // A one-arrow shot must drop the rounded rain-count, and the Fallen increase must
            // equal LastCount.
            Ok(Marksman.Rain.LastCount == Mathf.RoundToInt(Tunables.Of("marksman.rain-count")) && Marksman.Rain.Fallen - d0F == Marksman.Rain.LastCount, "Arrow Rain: " + (Marksman.Rain.Fallen - d0F) + " arrows fell for a one-arrow shot (expected " + Tunables.Of("marksman.rain-count").ToString("0") + ")");
            Ok(Marksman.Rain.LastShotDamage > 0 && Mathf.Abs(Marksman.Rain.LastArrowDamage / Marksman.Rain.LastShotDamage - Tunables.Of("marksman.rain-damage")) < .01f, "Arrow Rain: each arrow " + Marksman.Rain.LastArrowDamage.ToString("0.0") + " of the shot's " + Marksman.Rain.LastShotDamage.ToString("0.0") + " (expected x" + Tunables.Of("marksman.rain-damage").ToString("0.00") + ")");
            Line("  Arrow Rain: centre " + skyAim.ToString("F1") + " vs the crowd at " + fspot.ToString("F1") + " (" + Vector3.Distance(new Vector3(skyAim.x, 0, skyAim.z), new Vector3(fspot.x, 0, fspot.z)).ToString("0.0") + " m apart), radius " + Marksman.Rain.Radius.ToString("0.0") + " m");
            // At least one rain hit must be recorded, and the crowd's total health must drop below
            // the value saved before the press.
            Ok(Marksman.Rain.RainHits - rainHits0F > 0 && CrowdHealth(crowd) < creatFor, "Arrow Rain: " + crowd.Count + " targets in the circle, " + (Marksman.Rain.RainHits - rainHits0F) + " rain arrows struck (" + (Marksman.HitsByMe - hits0F) + " blows seen by the damage hook), their health " + creatFor.ToString("0") + " -> " + CrowdHealth(crowd).ToString("0") + " (expected lower)");
            FyCue("Arrow Rain (shot up)", Marksman.Cue.RainUp);
            FyCue("Arrow Rain (landing)", Marksman.Cue.RainLand);
            // rain-stay plus 1.5 s must pass before Live is checked, so every fallen arrow has had
            // time to be removed.
            yield return W(Tunables.Of("marksman.rain-stay") + 1.5f);
            Ok(Marksman.Rain.Live == 0, "Arrow Rain: fallen arrows left in the ground after " + Tunables.Of("marksman.rain-stay").ToString("0") + " s: " + Marksman.Rain.Live + " (expected 0)");
            // +2 extra arrows make three arrows per shot, so LastCount must be three times the
            // rounded rain-count: for example, 10 becomes 30.
            Rows(Pick(Stat.SkyVolley), new Mod(Stat.ExtraArrows, 2f, false) { Form = Form.Flat });
            yield return W(.3f);

            // ---- more arrows per shot ----
            MkAiming(p, fspot);
            yield return MkAltPress();
            base2 = UnityEngine.Time.time;
            // The loop keeps the aim while charging or locked, capped at 8 s, so the count is read
            // after the volley has resolved.
            while ((Marksman.Rain.Charging || Marksman.Rain.Locked) && UnityEngine.Time.time - base2 <= 8f)
            {
                MkAiming(p, fspot);
                yield return null;
            }
            Ok(Marksman.Rain.LastCount == 3 * Mathf.RoundToInt(Tunables.Of("marksman.rain-count")), "Arrow Rain: +2 arrows per shot -> " + Marksman.Rain.LastCount + " falling arrows (expected " + (3f * Tunables.Of("marksman.rain-count")).ToString("0") + ")");
            // Adding SingleShot, SpectralArcher and ReturnVolley must leave the rain at one
            // arrow's count and the plain damage share, with no bow shots, returns or spectre
            // started by it.
            Rows(Pick(Stat.SkyVolley), new Mod(Stat.ExtraArrows, 2f, false) { Form = Form.Flat }, Pick(Stat.SingleShot), Pick(Stat.SpectralArcher), Pick(Stat.ReturnVolley));
            yield return W(.3f);

            // ---- with One Arrow, the spectral archer and Return Volley ----
            int parted0 = Marksman.Returned;
            int bows0 = Marksman.BowShots;
            MkAiming(p, fspot);
            yield return MkAltPress();
            base2 = UnityEngine.Time.time;
            while ((Marksman.Rain.Charging || Marksman.Rain.Locked) && UnityEngine.Time.time - base2 <= 8f)
            {
                MkAiming(p, fspot);
                yield return null;
            }
            yield return W(1f);
            Ok(Marksman.Rain.LastCount == Mathf.RoundToInt(Tunables.Of("marksman.rain-count")) && Mathf.Abs(Marksman.Rain.LastArrowDamage / Marksman.Rain.LastShotDamage - Tunables.Of("marksman.rain-damage")) < .01f, "Arrow Rain with One Arrow: " + Marksman.Rain.LastCount + " arrows at x" + (Marksman.Rain.LastArrowDamage / Mathf.Max(0.01f, Marksman.Rain.LastShotDamage)).ToString("0.00") + " of the shot (expected " + Tunables.Of("marksman.rain-count").ToString("0") + ", x" + Tunables.Of("marksman.rain-damage").ToString("0.00") + ": no per-cancelled-arrow more)");
            Ok(Marksman.Returned == parted0 && Marksman.BowShots == bows0 && !Marksman.SpectreActive, "Arrow Rain: no spectral archer (" + Marksman.SpectreActive + "), no returning arrows (" + (Marksman.Returned - parted0) + ") from the rain (expected False, 0)");
            Rows(rain1.ToArray());
            yield return W(.3f);

            // ---- a cancelled charge ----
            int cancels0 = Marksman.Rain.Cancels;
            MkAiming(p, fspot);
            yield return MkAltPress();
            yield return W(.3f);
            Marksman.Rain.Cancel(p);
            yield return W(.2f);
            // Every crowd member except dummy is removed with Gone before the next section.
            foreach (Character c in crowd) if (c != null && c != dummy) Gone(c);
            Rows(rain1.ToArray());
            Ok(Marksman.Rain.Cancels == cancels0 + 1 && !Marksman.Rain.Charging && !Marksman.Rain.ZoneShown(me), "Arrow Rain: a cancelled charge takes its circle away " + (!Marksman.Rain.ZoneShown(me)) + " (expected True)");
            crowd = null;
            rain1 = null;

            // ---- Return Volley ----
            Mod[] returnRows = { Pick(Stat.ReturnVolley), new Mod(Stat.DamagePct, -.5f, false) { Form = Form.More, Overs = new[] { Subject.Projectile } } };
            Rows(returnRows);
            yield return W(.3f);
            yield return MkDummy(p, 12f);
            // Three counters are saved: returned and arrived must each rise by at least one, while
            // pierced is only reported.
            int returned0 = Marksman.Returned, arrived0 = Marksman.Arrived, pierced0 = Marksman.Pierced;
            Marksman.TakePlayed(Marksman.Cue.ReturnLaunch);
            Marksman.TakePlayed(Marksman.Cue.ReturnArrive);
            yield return MkBow(p, 0f, 0.15f);
            float cb = UnityEngine.Time.time;
            while (Marksman.Returned == returned0 && UnityEngine.Time.time - cb < 2f) yield return null;
            yield return MkCam(p, p.transform.position + fwd * 6f + Vector3.up, "marksman-return-volley", 0.08f, 1f);
            yield return W(2.5f);
            Ok(Marksman.Returned - returned0 >= 1 && Marksman.Arrived - arrived0 >= 1, "Return Volley: returned " + (Marksman.Returned - returned0) + ", arrived " + (Marksman.Arrived - arrived0) + ", pierced on the way " + (Marksman.Pierced - pierced0) + " (expected 1+, 1+)");
            FyCue("Return Volley (launch)", Marksman.Cue.ReturnLaunch);
            FyCue("Return Volley (arrival)", Marksman.Cue.ReturnArrive);
            // rv is the baseline return speed. With +50% increased projectile speed, the ratio
            // must fall between 1.35 and 1.65.
            float rv = Marksman.LastReturnSpeed;
            Rows(new List<Mod>(returnRows) { new Mod(Stat.ProjectileSpeedPct, .5f, false) { Form = Form.Inc } }.ToArray());
            yield return W(.3f);
            yield return MkBow(p, 0f, 3f);
            Ok(rv > 0 && Marksman.LastReturnSpeed / rv > 1.35f && Marksman.LastReturnSpeed / rv < 1.65f, "Return Volley scaling: +50% projectile speed -> return speed " + rv.ToString("0.#") + " -> " + Marksman.LastReturnSpeed.ToString("0.#") + " m/s (expected about x1.5)");
            returnRows = null;

            // ---- Spectral Archer with a worn quiver ----
            ItemDrop.ItemData quiver = Give(p, "PoV_QuiverLeather");
            if (quiver != null) ((Humanoid)p).EquipItem(quiver, false);
            // FirstOrDefault gives null when no ArrowWood stack is found, and the equip step is
            // then skipped.
            ItemDrop.ItemData qArrow = ((Humanoid)p).GetInventory().GetAllItems().FirstOrDefault(it => it.m_dropPrefab != null && it.m_dropPrefab.name == "ArrowWood");
            if (qArrow != null) ((Humanoid)p).EquipItem(qArrow, false);
            yield return W(.5f);
            int arrowCells = Gear.State.ArrowCount(p);
            var shownCells = new List<string>();
            for (int i = 0; i < arrowCells; i++)
            {
                // Arrow cells are addressed as consecutive slots from Arrow1; an empty cell is
                // logged as "-".
                ItemDrop.ItemData a = Gear.Cells.At(p, Gear.Slot.Arrow1 + i);
                shownCells.Add(a != null && a.m_dropPrefab != null ? a.m_dropPrefab.name + " " + a.m_stack : "-");
            }
            // wearing compares the item in the quiver slot with the given item by reference.
            bool wearing = quiver != null && QuiverSlot.Get(p) == quiver;
            string ammo = p.GetAmmoItem()?.m_dropPrefab?.name ?? "-";
            Rows(Pick(Stat.SpectralArcher));
            yield return W(.3f);
            yield return MkDummy(p, 10f);
            int q0 = Marksman.BowShots, sq0 = Marksman.SpectralShots;
            yield return MkBow(p, 0f, 0.6f);
            bool ghost2 = Marksman.GhostBow.Has(p.GetPlayerID());
            float cq = UnityEngine.Time.time;
            while (Marksman.SpectralShots == sq0 && UnityEngine.Time.time - cq < 3f) yield return null;
            Ok(wearing && Marksman.BowShots > q0 && ghost2 && Marksman.SpectralShots > sq0 && Marksman.LastSourceNote.Contains("ammo ArrowWood"), "Spectral Archer with a worn quiver: worn " + wearing + ", arrow cells " + arrowCells + " [" + string.Join(AgComma, shownCells) + "], ammo " + ammo + ", bow shots " + (Marksman.BowShots - q0) + ", ghost bow " + ghost2 + ", its shots " + (Marksman.SpectralShots - sq0) + " (expected True, ArrowWood in a cell, 1+, True, 1+)");
            Rows();
            yield return W(.5f);

            // Teardown runs in order: remove the quiver, unpatch both prefixes, clear f18Hold,
            // release the forced environment, remove the dummy, set the camera distance to 4,
            // clear the player and the rows, then print the summary.
            if (quiver != null) { ((Humanoid)p).UnequipItem(quiver, false); ((Humanoid)p).GetInventory().RemoveItem(quiver); }
            quiver = null;
            shownCells = null;
            ammo = null;
            bases.UnpatchSelf();
            f18Hold = false;
            EnvMan.instance?.SetForceEnvironment("");
            if (dummy != null) Gone(dummy);
            if (cam1 != null) cam1.m_distance = 4f;
            Clear(p);
            Rows();
            Line("  marksman: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
