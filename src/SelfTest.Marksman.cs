/*
 * Drives one long coroutine through every archery passive in sequence. For each passive it sets a
 * row loadout and waits for it to settle, then reads derived values from Marksman, ProjectileMods
 * or RangedFalloff and compares them with the tunables. It then shoots or holds the draw, films
 * the moment, and compares counters and "Last…" fields sampled before and after the action. Each
 * passive gets a second loadout with an extra +50% row, and the ratio against the first reading
 * must match. The two SetControls prefixes and the camera, weather and inventory changes made at
 * the start are undone at the end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // === The Marksman ===

        // The current target; Dumb replaces it.
        static Character dummy;

        static IEnumerator MarksmanStep(Player p)
        {
            ErrStart();
            bad = 0;
            // The two prefixes share one Harmony id so that the single UnpatchSelf call at the end
            // removes both. Priority.Last makes them run after any other prefix on SetControls.
            var selfHold = new HarmonyLib.Harmony("pov.selftest.marksman");
            selfHold.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)), prefix:
                new HarmonyMethod(typeof(SelfTest), nameof(F18Ctl)) { priority = Priority.Last });
            selfHold.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)), prefix:
                new HarmonyMethod(typeof(SelfTest), nameof(MkAltCtl)) { priority = Priority.Last });
            GameCamera gcDump = null;
            try
            {
            yield return ToArena(p);

            // The returned direction is kept as the shooting line. Later hold loops aim along it,
            // and camera shots and the crowd's sideways offsets are built from it.
            Vector3 fwd = MkClearLine(p, 14f);
            gcDump = GameCamera.instance;
            // The camera distance is set to 5 here and put back to 4 during cleanup. The weather
            // forced here is likewise cleared at the end.
            if (gcDump != null) gcDump.m_distance = 5f;
            EnvMan.instance?.SetForceEnvironment("Clear");
            Clear(p);
            Rows();
            MkDress(p);
            yield return W(ArenaBumpsMax);

            ItemDrop.ItemData kit = Kit(Give(p, "BowFineWood"));
            // 400 wooden arrows are enough for every shot, hold and volley that follows, so no
            // step runs out of ammunition partway through.
            p.GetInventory().AddItem("ArrowWood", 400, 1, 0, 0L, "", false, false);
            yield return Wield(p, kit, 4f);

            dummy = null;
            // A flat FarShot of 1 stands for having the Beyond the Shot node. It is passed again
            // with each later Rows call because each call sets the whole loadout, not one row.
            var farMod = new Mod(Stat.FarShot, 1f) { Form = Form.Flat };
            Rows(farMod);
            yield return W(ArenaBumpsMax);
            StatSet A = Progress.Current.Stats;
            // The falloff curve is sampled at four distances: 2 m, three quarters of the edge, the
            // edge and twice the edge. The factor must start at exactly 1, rise strictly before
            // the edge, reach 1 + far-more at the edge and stay there beyond it. For example, if
            // far-more were 0.5, the expected readings are 1, a value between 1 and 1.5, 1.5 and
            // 1.5.
            float edge = Marksman.FarEdge(A);
            float atStart = Marksman.FarFactor(2f, A);
            float part = Marksman.FarFactor(edge * 0.75f, A);
            float atEdge = Marksman.FarFactor(edge, A);
            float beyond = Marksman.FarFactor(edge * 2f, A);
            float more = 1f + Tunables.Of("marksman.far-more");
            Yh(Mathf.Approximately(atStart, 1f)
                && part > 1f && part < atEdge && NearF(atEdge, more, 0.001f) && NearF(beyond, more, 0.001f),
                $"Beyond the Shot: x{atStart:0.00} at 2 m, x{part:0.00} at 3/4 of {edge:0.#} m, x{atEdge:0.00} at the edge, " +
                $"x{beyond:0.00} past it (expected 1, between, {more:0.00}, {more:0.00})");

            // The +50% increased RangePct row applies only to Falloff and Bows. It must stretch
            // the edge distance by 1.5 within 5%, which shows that the edge is derived from the
            // bow's effective range.
            Rows(farMod, new Mod(Stat.RangePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Falloff, Subject.Bows } });
            yield return W(ArenaBumpsMax);
            float wider = Marksman.FarEdge(Progress.Current.Stats);
            Yh(NearF(wider / edge, 1.5f, 0.05f),
                $"Beyond the Shot scaling: +50% effective bow range moves the edge {edge:0.#} -> {wider:0.#} m (expected x1.5)");
            // The loadout goes back to the plain FarShot row before the live shot, so the hit is
            // measured at the unscaled edge. The dummy distance is capped at 26 m.
            Rows(farMod);
            yield return W(ArenaBumpsMax);
            yield return Dumb(Mathf.Min(edge, 26f));

            // LastFar is set to 1 before the shot so the loop below can detect the hit: it waits
            // until a value above 1 is written, or 1.5 s pass.
            Marksman.TakePlayed(Marksman.Cue.FarHit);
            Marksman.LastFar = 1f;
            yield return Shoot(0f, 0f);
            float farWait = Time.time;
            while (Marksman.LastFar <= 1f && Time.time - farWait < 1.5f) yield return null;
            yield return MkCam(p, dummy.GetCenterPoint(), "marksman-beyond-the-shot", LumClipMax, 1f);
            yield return W(0.6f);
            Yh(Marksman.LastFar > ArenaFlat, $"Beyond the Shot: a hit at {Mathf.Min(edge, 26f):0.#} m took x{Marksman.LastFar:0.00} (expected > 1.2)");
            Ys("Beyond the Shot", Marksman.Cue.FarHit);

            // ---- One Arrow ----
            Rows(new Mod(Stat.ExtraArrows, 2f) { Form = Form.Flat }, Node(Stat.SingleShot));
            yield return W(ArenaBumpsMax);
            yield return Dumb(6f);
            int shotsBefore = Marksman.BowShots;
            Marksman.TakePlayed(Marksman.Cue.OneArrow);
            yield return Shoot(0f, 0.03f);
            yield return MkCam(p, dummy.GetCenterPoint(), "marksman-one-arrow", LumClipMax, 1f);
            yield return W(1f);
            // Each cancelled arrow multiplies damage by 1 + single-more, so two cancelled arrows
            // give that factor squared. The shot counter must also rise by exactly one, since the
            // extra arrows are not fired.
            float cancelled = 1f + Tunables.Of("marksman.single-more");
            float exact = cancelled * cancelled;
            float seen = Marksman.LastSingleMore;
            Yh(Marksman.BowShots - shotsBefore == 1 && Marksman.LastCancelled == 2 && NearF(seen, exact, 0.001f),
                $"One Arrow: shots {Marksman.BowShots - shotsBefore}, cancelled {Marksman.LastCancelled}, more x{seen:0.00} (expected 1, 2, x{exact:0.00})");
            Ys("One Arrow", Marksman.Cue.OneArrow);

            Rows(new Mod(Stat.ExtraArrows, 4f) { Form = Form.Flat }, Node(Stat.SingleShot));
            yield return W(ArenaBumpsMax);
            yield return Shoot(0f, ArenaFlat);
            // With four extra arrows the multiplier is the factor to the fourth power. Its ratio
            // to the two-arrow reading is therefore the factor squared again. For example, 1.2^4 /
            // 1.2^2 = 1.44 = 1.2^2.
            Yh(NearF(Marksman.LastSingleMore / seen, cancelled * cancelled, 0.001f),
                $"One Arrow scaling: +2 more arrows to cancel -> x{seen:0.00} becomes x{Marksman.LastSingleMore:0.00} (expected x{cancelled * cancelled:0.00} more)");

            // ---- Overdraw ----
            Rows(Node(Stat.Overdraw));
            yield return W(ArenaBumpsMax);
            // The time of full overdraw is read before the hold starts, so the loop knows how long
            // to keep drawing after the bow is fully drawn. LastOverdrawInc is reset to 0 so the
            // reading after release comes only from this shot.
            float full = Marksman.OverdrawSeconds(kit, Progress.Current.Stats);
            Marksman.LastOverdrawInc = 0f;
            Marksman.TakePlayed(Marksman.Cue.OverdrawFull);
            p.AddStamina(999f);
            float holdStart = Time.time;
            float reached = -1f;
            bool camOver = false;
            // The loop is capped at 10 s. Every physics step it re-aims at the dummy, keeps both
            // hold flags set and tops up stamina, so that a long hold does not stop from lack of
            // stamina.
            while (Time.time - holdStart < 10f)
            {
                Vector3 toDummy = dummy.GetCenterPoint() - p.GetEyePoint();
                p.SetLookDir(toDummy.normalized);
                mkHold.SetValue(p, true);
                f18Hold = true;
                p.AddStamina(5f);
                // A draw percentage of 0.999 or more counts as fully drawn. Only the first such
                // time is recorded, because reached is still negative until then.
                if (p.GetAttackDrawPercentage() >= 0.999f && reached < 0f) reached = Time.time;
                // The glow check and the close camera shot happen once, 0.05 s after the overdraw
                // time has passed since full draw. At that point the glow should already be on.
                if (reached >= 0f && !camOver && Time.time - reached >= full + 0.05f)
                {
                    camOver = true;
                    Yh(Marksman.FeetGlow.Has(p.GetPlayerID(), Marksman.FeetGlow.Kind.Overdraw),
                        $"Overdraw: glow at the bow while overdrawn {Marksman.FeetGlow.Has(p.GetPlayerID(), Marksman.FeetGlow.Kind.Overdraw)} (expected True)");
                    yield return MkCam(p, p.GetCenterPoint() + p.GetLookDir() * 1.5f, "marksman-overdraw", 0f, -1f);
                }
                // The hold ends 0.4 s after the full overdraw time. The release is then well past
                // the maximum, so the bonus should reach overdraw-max.
                if (reached >= 0f && Time.time - reached >= full + 0.4f) break;
                yield return new WaitForFixedUpdate();
            }
            mkHold.SetValue(p, false);
            f18Hold = false;
            yield return W(0.04f);
            yield return MkCam(p, dummy.GetCenterPoint(), "marksman-overdraw-shot", LumClipMax, 1f);
            yield return W(1f);
            float overdrawMax = Tunables.Of("marksman.overdraw-max");
            Yh(NearF(Marksman.LastOverdrawInc, overdrawMax, LumClipMax),
                $"Overdraw: +{Marksman.LastOverdrawInc:P0} increased after holding {full + 0.4f:0.0} s (expected +{overdrawMax:P0})");
            Ys("Overdraw", Marksman.Cue.OverdrawFull);
            yield return W(1f);

            // This is a normal shot with no extra hold. Loosed at full draw it should carry almost
            // no overdraw bonus, below 0.1.
            yield return Shoot(0f, ArenaFlat);
            Yh(Marksman.LastOverdrawInc < 0.1f,
                $"Overdraw: +{Marksman.LastOverdrawInc:P0} for a shot loosed at full draw (expected about 0)");
            // FasterDraw adds +50% bow draw speed. The overdraw time must shrink to 1/1.5 of the
            // first reading, so full / half must be about 1.5.
            Rows(Node(Stat.Overdraw), FasterDraw());
            yield return W(ArenaBumpsMax);
            float half = Marksman.OverdrawSeconds(kit, Progress.Current.Stats);
            Yh(NearF(full / half, 1.5f, 0.05f),
                $"Overdraw scaling: +50% bow draw speed -> overdraw time {full:0.00} -> {half:0.00} s (expected x1/1.5)");
            Rows();
            yield return W(ArenaBumpsMax);

            // ---- Close Hunt ----
            float baseSpeed = ProjectileMods.ShotSpeed(kit, Progress.Current.Stats);
            // The Close Hunt loadout combines auto-release, a more DrawSpeedPct of 2 and a more
            // RangePct of -0.7 on falloff with bows. The expected results follow from these: 1 + 2
            // = 3 times the shot speed, and 1 - 0.7 = 0.3 times the falloff stretch.
            Mod[] hunt = { Node(Stat.AutoRelease), new Mod(Stat.DrawSpeedPct, 2f) { Form = Form.More, Overs = new[] { Subject.Bows } },
                new Mod(Stat.RangePct, -0.7f) { Form = Form.More, Overs = new[] { Subject.Falloff, Subject.Bows } } };
            Rows(hunt);
            yield return W(ArenaBumpsMax);
            float fast = ProjectileMods.ShotSpeed(kit, Progress.Current.Stats);
            // The base speed is read before the Rows call, from the empty loadout, so fast /
            // baseSpeed isolates the more row.
            float stretch = RangedFalloff.Stretch(Progress.Current.Stats);
            int autosBefore = Marksman.AutoReleases;
            Marksman.TakePlayed(Marksman.Cue.AutoRelease);
            p.AddStamina(999f);
            float huntStart = Time.time;
            bool camHunt = false;
            while (Time.time - huntStart < 4f)
            {
                mkHold.SetValue(p, true);
                f18Hold = true;
                p.SetLookDir(fwd);
                p.AddStamina(5f);
                // The camera fires once, after the second automatic release since the hold began.
                // Filming the first one would not show a repeat.
                if (!camHunt && Marksman.AutoReleases > autosBefore + 1)
                {
                    camHunt = true;
                    yield return MkCam(p, p.GetCenterPoint() + fwd * 4f, "marksman-close-hunt", 0.04f, 1f);
                }
                yield return new WaitForFixedUpdate();
            }
            mkHold.SetValue(p, false);
            f18Hold = false;
            yield return W(1f);
            int autos = Marksman.AutoReleases - autosBefore;
            // At least two releases within 4 s of a continuous hold show that the draw re-triggers
            // itself without the input being let go.
            Yh(autos >= 2 && NearF(fast / baseSpeed, 3f, 0.05f) && NearF(stretch, ArenaBumpsMax, LumClipMax),
                $"Close Hunt: {autos} automatic releases in 4 s held, draw x{fast / baseSpeed:0.00}, effective range x{stretch:0.00} (expected 2+, x3, x0.3)");
            Ys("Close Hunt", Marksman.Cue.AutoRelease);

            // The same rows plus FasterDraw must give more releases in an equal 4 s hold than the
            // first run, because each draw completes sooner.
            Rows(new List<Mod>(hunt) { FasterDraw() }.ToArray());
            yield return W(ArenaBumpsMax);
            int autosBefore2 = Marksman.AutoReleases;
            yield return Held(4f);
            Yh(Marksman.AutoReleases - autosBefore2 > autos,
                $"Close Hunt scaling: +50% bow draw speed -> releases in 4 s {autos} -> {Marksman.AutoReleases - autosBefore2} (expected more)");

            // ---- Arrow on the Run ----
            Rows(Node(Stat.ShotStride));
            yield return W(ArenaBumpsMax);
            Marksman.TakePlayed(Marksman.Cue.Stride);
            yield return Shoot(0f, 0.05f);
            // StrideOpen is read right after the shot, before the camera coroutine runs, so the
            // window cannot close while the shot is being filmed.
            bool strideOpen = Marksman.StrideOpen;
            yield return MkCam(p, p.transform.position + Vector3.up * 0.6f, "marksman-arrow-on-the-run", LumClipMax, 1f);
            Yh(strideOpen, $"Arrow on the Run: sprint window open right after a shot {strideOpen} (expected True)");
            Ys("Arrow on the Run", Marksman.Cue.Stride);
            float strideWindow = Marksman.StrideSeconds();
            float strideStart = Time.time;
            while (Time.time - strideStart < strideWindow + 0.2f && Time.time - strideStart < 10f) yield return null;
            Yh(!Marksman.StrideOpen,
                $"Arrow on the Run: the window closes after {strideWindow:0.#} s {!Marksman.StrideOpen} (expected True)");
            Rows(Node(Stat.ShotStride), MoreDuration());
            yield return W(ArenaBumpsMax);
            Yh(NearF(Marksman.StrideSeconds() / strideWindow, 1.5f, 0.05f),
                $"Arrow on the Run scaling: +50% effect duration -> window {strideWindow:0.00} -> {Marksman.StrideSeconds():0.00} s (expected x1.5)");

            // ---- Aerial Aim ----
            Mod[] aloft = { Node(Stat.AimAloft), new Mod(Stat.DrawSpeedPct, ArenaBumpsMax) { Form = Form.Inc, Overs = new[] { Subject.Bows }, Gates = new[] { new Gate(Condition.Airborne, 0f) } } };
            Rows(aloft);
            yield return W(ArenaBumpsMax);
            float budget = Marksman.AloftBudget();
            Marksman.TakePlayed(Marksman.Cue.Aloft);
            p.AddStamina(999f);
            // The body is lifted 6 m and its velocity is zeroed, and one physics step passes
            // before the start height is read. The fall is then measured from rest in the air.
            p.m_body.position = p.m_body.position + Vector3.up * 6f;
            p.m_body.linearVelocity = Vector3.zero;
            yield return new WaitForFixedUpdate();
            float jumpFrom = p.transform.position.y;
            float aloftStart = Time.time;
            bool camAloft = false;
            while (Time.time - aloftStart < 1.5f)
            {
                mkHold.SetValue(p, true);
                f18Hold = true;
                p.SetLookDir(fwd);
                p.AddStamina(5f);
                if (!camAloft && Time.time - aloftStart > 0.6f)
                {
                    camAloft = true;
                    Yh(Marksman.FeetGlow.Has(p.GetPlayerID(), Marksman.FeetGlow.Kind.Aloft),
                        $"Aerial Aim: glow under the feet while hovering {Marksman.FeetGlow.Has(p.GetPlayerID(), Marksman.FeetGlow.Kind.Aloft)} (expected True)");
                    yield return MkCam(p, p.GetCenterPoint() - Vector3.up * 0.4f, "marksman-aerial-aim", 0f, 1f);
                }
                yield return new WaitForFixedUpdate();
            }
            // The fall and the used hover budget are read before the hold flags are cleared.
            // Without the hover, 1.5 s of free fall would take the player well past 2 m.
            float totalFall = jumpFrom - p.transform.position.y;
            float hovered = Marksman.AloftUsed;
            mkHold.SetValue(p, false);
            f18Hold = false;
            // The 3 s wait leaves time to come down from the lifted height before the next loadout
            // is applied.
            yield return W(3f);
            Yh(totalFall < 2f && hovered > 1f,
                $"Aerial Aim: fell {totalFall:0.0} m in 1.5 s of drawing in the air, hover budget used {hovered:0.0} of {budget:0.0} s (expected < 2 m, > 1 s)");
            Ys("Aerial Aim", Marksman.Cue.Aloft);

            Rows(new List<Mod>(aloft) { MoreDuration() }.ToArray());
            yield return W(ArenaBumpsMax);
            Yh(NearF(Marksman.AloftBudget() / budget, 1.5f, 0.05f),
                $"Aerial Aim scaling: +50% effect duration -> hover budget {budget:0.0} -> {Marksman.AloftBudget():0.0} s (expected x1.5)");
            // The Spectral Archer damage comparisons below all run between this call and
            // UnpinSkillRoll.
            PinSkillRoll();

            // ---- The Spectral Archer ----
            Rows(Node(Stat.SpectralArcher));
            yield return W(ArenaBumpsMax);
            yield return Dumb(10f);
            float specSeconds = Marksman.SpectreSeconds();
            float fireInterval = Marksman.SpectreInterval(kit, Progress.Current.Stats);
            // The shot counter is saved and both cues are taken before the shot, so the cue checks
            // and the count of 2+ refer only to this summon.
            int acted = Marksman.SpectralShots;
            Marksman.TakePlayed(Marksman.Cue.SpectreOn);
            Marksman.TakePlayed(Marksman.Cue.SpectreShot);
            yield return Shoot(0f, 0.6f);
            long me = p.GetPlayerID();
            Yh(Marksman.GhostBow.Has(me), $"Spectral Archer: ghost bow above the player {Marksman.GhostBow.Has(me)} (expected True)");

            float firstShotWait = Time.time;
            while (Marksman.SpectralShots == acted && Time.time - firstShotWait < 2f) yield return null;
            Line("  Spectral Archer look: ghost bow " + Marksman.GhostBow.Describe(me));
            Yh(!Marksman.GhostBow.Broken(me), "Spectral Archer look: the ghost bow's shader is supported and not the error shader (expected True)");
            // The camera target lies 40% of the way from the last spectral spawn to the dummy, so
            // the frame holds both the ghost bow and the arrow's path.
            yield return MkCam(p, Vector3.Lerp(Marksman.Spectre_LastSpawn, dummy.GetCenterPoint(), 0.4f), "marksman-spectral-archer", 0f, 1f);
            Yh(Marksman.Spectre_LastAimError <= 10f, $"Spectral Archer: the bow points {Marksman.Spectre_LastAimError:0.0} deg off its shot at release (expected <= 10)");
            Yh(Marksman.Spectre_LastSpawnOffset <= ArenaBumpsMax, $"Spectral Archer: the arrow leaves {Marksman.Spectre_LastSpawnOffset:0.00} m from the bow (expected <= 0.3)");
            yield return W(0.5f);
            Yh(Marksman.Spectre_LastTravel > 3f, $"Spectral Archer: the arrow flew {Marksman.Spectre_LastTravel:0.0} m from the bow (expected > 3)");
            yield return W(2.5f);
            Yh(Marksman.SpectralShots - acted >= 2, $"Spectral Archer: {Marksman.SpectralShots - acted} shots of its own within ~3 s (expected 2+)");
            Ys("Spectral Archer (call)", Marksman.Cue.SpectreOn);
            Ys("Spectral Archer (shot)", Marksman.Cue.SpectreShot);
            float shotDamage = Marksman.LastSpectralDamage;
            Line($"  Spectral Archer components, first run: {Marksman.LastSourceNote}; archer arrow {shotDamage:0.0}");

            // Duration, draw speed and +50% increased damage are scaled together in one run. Each
            // ratio below then compares one quantity against the plain run.
            Rows(Node(Stat.SpectralArcher), MoreDuration(), FasterDraw(), new Mod(Stat.DamagePct, 0.5f) { Form = Form.Inc });
            yield return W(ArenaBumpsMax);
            yield return Shoot(0f, 2.5f);
            float specSeconds2 = Marksman.SpectreSeconds();
            float fireInterval2 = Marksman.SpectreInterval(kit, Progress.Current.Stats);
            float more50 = Marksman.LastSpectralDamage;
            Line("  Spectral Archer components, +50% increased run: " + Marksman.LastSourceNote);

            // The plain and x1.5 more runs are shot back to back. Their source and arrow damages
            // can then be compared directly.
            Rows(Node(Stat.SpectralArcher));
            yield return W(ArenaBumpsMax);
            yield return Shoot(0f, 2f);
            float plainSource = Marksman.LastSourceDamage;
            float plainArrow = Marksman.LastSpectralDamage;
            string plainNote = Marksman.LastSourceNote;

            Rows(Node(Stat.SpectralArcher), new Mod(Stat.DamagePct, 0.5f) { Form = Form.More });
            yield return W(ArenaBumpsMax);
            yield return Shoot(0f, 2f);
            float moreSource = Marksman.LastSourceDamage;
            float moreArrow = Marksman.LastSpectralDamage;
            string moreNote = Marksman.LastSourceNote;
            Line($"  Spectral Archer components, plain: {plainNote}; archer arrow {plainArrow:0.0}");
            Line($"  Spectral Archer components, x1.5 more: {moreNote}; archer arrow {moreArrow:0.0}");
            UnpinSkillRoll();

            Yh(NearF(specSeconds2 / specSeconds, 1.5f, 0.05f), $"Spectral Archer scaling: +50% effect duration -> {specSeconds:0.0} -> {specSeconds2:0.0} s (expected x1.5)");
            Yh(NearF(fireInterval / fireInterval2, 1.5f, 0.05f), $"Spectral Archer scaling: +50% bow draw speed -> a shot every {fireInterval:0.00} -> {fireInterval2:0.00} s (expected x1/1.5)");
            // Increased damage is only required to raise the arrow by more than 5%, not by 1.5.
            // The message explains why: the row joins the character's existing increased sum
            // instead of multiplying it.
            Yh(shotDamage > 0f && more50 / shotDamage > 1.05f,
                $"Spectral Archer scaling: +50% increased damage -> its arrow {shotDamage:0.#} -> {more50:0.#} (expected more; it joins the character's own increased sum)");
            // A more multiplier of 1.5 must scale both the source shot and the spectral arrow by
            // 1.5 within 0.05.
            Yh(plainArrow > 0f && Mathf.Abs(moreArrow / plainArrow - 1.5f) < 0.05f && Mathf.Abs(moreSource / plainSource - 1.5f) < 0.05f,
                $"Spectral Archer scaling: x1.5 more damage -> source shot {plainSource:0.#} -> {moreSource:0.#}, its arrow {plainArrow:0.#} -> {moreArrow:0.#} (expected x1.5 both)");
            // The spectral arrow must deal the tunable share spectre-damage of the source shot,
            // within 0.01. The Max in the message only guards the printed ratio against dividing
            // by zero.
            Yh(plainSource > 0f && Mathf.Abs(plainArrow / plainSource - Tunables.Of("marksman.spectre-damage")) < 0.01f,
                $"Spectral Archer: its arrow is {plainArrow / Mathf.Max(0.01f, plainSource):P0} of the source shot (expected {Tunables.Of("marksman.spectre-damage"):P0})");

            // With the empty loadout, the archer must be gone within 0.8 s.
            Rows();
            yield return W(0.8f);
            Yh(!Marksman.SpectreActive, $"Spectral Archer: gone when the node is given back {!Marksman.SpectreActive} (expected True)");
            if (dummy != null) { Gone(dummy); dummy = null; }

            // ---- Off the Shoulders ----
            Rows(Node(Stat.SpectralArcher), Node(Stat.SpectreDescends));
            yield return W(ArenaBumpsMax);
            int descendBefore = Marksman.Descended;
            Marksman.TakePlayed(Marksman.Cue.Descend);
            yield return Shoot(0f, 1.5f);
            // Minion is cast to Humanoid because only a Humanoid exposes the current weapon. If
            // the cast fails, mini is null and every later block guarded by mini != null is
            // skipped.
            Humanoid mini = Marksman.Descend.Minion as Humanoid;
            ItemDrop.ItemData gearInHand = mini != null ? mini.GetCurrentWeapon() : null;
            string gear = Marksman.Descend.GearOf(mini);
            Line($"  Off the Shoulders: last call: {Marksman.Descend.LastWhy}");
            // Exactly one summon, a registered minion, holding BowFineWood with the bow attack
            // animation and listing it in its gear string: all of these must hold together.
            Yh(Marksman.Descended - descendBefore == 1 && mini != null && Minions.Is(mini)
                && gearInHand != null && gearInHand.m_shared.m_attack.m_attackAnimation == "attack_bow"
                && gear.Contains("W=BowFineWood"),
                $"Off the Shoulders: spectres called {Marksman.Descended - descendBefore}, minion {mini != null && Minions.Is(mini)}, holds {gearInHand?.m_dropPrefab?.name ?? "nothing"} with {gearInHand?.m_shared?.m_attack?.m_attackAnimation ?? "-"}, gear '{gear}' (expected 1, True, BowFineWood with attack_bow)");

            // Every skinned body mesh, inactive ones included, must use a material whose name
            // starts with PT_GhostBody. A minion with no meshes fails, because bodyMeshes must be
            // above 0.
            int bodyMeshes = 0, ghosted = 0;
            if (mini != null)
                foreach (var sr in mini.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    ++bodyMeshes;
                    if (sr.sharedMaterial != null && sr.sharedMaterial.name.StartsWith("PT_GhostBody")) ++ghosted;
                }
            Yh(bodyMeshes > 0 && ghosted == bodyMeshes,
                $"Off the Shoulders: ghost material on {ghosted}/{bodyMeshes} body meshes (expected all)");

            // Each skinned or plain mesh renderer is described in the log. Only those on the ghost
            // material count toward the broken-shader check.
            if (mini != null)
            {
                int ghostMeshBroken = 0;
                foreach (var r in mini.GetComponentsInChildren<Renderer>(true))
                    if (r is SkinnedMeshRenderer || r is MeshRenderer)
                    {
                        Line("  Off the Shoulders look: " + r.name + ": " + PhantomGhosts.Describe(r));
                        if (r.sharedMaterial != null && r.sharedMaterial.name.StartsWith("PT_GhostBody") && PhantomGhosts.Broken(r)) ghostMeshBroken++;
                    }
                Yh(ghostMeshBroken == 0, $"Off the Shoulders look: ghost renderers on a broken or error shader {ghostMeshBroken} (expected 0)");

                // The renderers of the chest, leg and shoulder instances on the visible-equipment
                // component must all be disabled, so copied armour is never drawn on the skeleton.
                var visibleArmor = mini.GetComponent<VisEquipment>();
                int drawn = 0;
                if (visibleArmor != null)
                    foreach (var list in new[] { visibleArmor.m_chestItemInstances, visibleArmor.m_legItemInstances, visibleArmor.m_shoulderItemInstances })
                        if (list != null) foreach (var item in list)
                                if (item != null)
                                    foreach (var r in item.GetComponentsInChildren<Renderer>(true)) if (r.enabled) ++drawn;
                Yh(drawn == 0, $"Off the Shoulders look: copied armour drawn on the skeleton {drawn} renderer(s) (expected 0: it only adds armour)");
            }
            if (mini != null)
                yield return MkCam(p, mini.GetCenterPoint(), "marksman-off-the-shoulders", 2.5f, 1f);
            Ys("Off the Shoulders", Marksman.Cue.Descend);

            // After the owner wields a sword, the spectre gets 2.5 s to follow it. It must then
            // hold SwordIron with the plain attack animation instead of the bow attack.
            ItemDrop.ItemData sword = Give(p, "SwordIron");
            yield return Wield(p, sword, 4f);
            yield return W(2.5f);
            gearInHand = mini != null ? mini.GetCurrentWeapon() : null;
            Yh(gearInHand?.m_dropPrefab?.name == "SwordIron" && gearInHand.m_shared.m_attack.m_attackAnimation == "attack",
                $"Off the Shoulders: after the owner takes a sword the spectre holds {gearInHand?.m_dropPrefab?.name ?? "nothing"} with {gearInHand?.m_shared?.m_attack?.m_attackAnimation ?? "-"} (expected SwordIron with attack)");
            if (mini != null)
                yield return MkCam(p, mini.GetCenterPoint(), "marksman-off-the-shoulders-sword", 0.1f, 1f);

            // The bow is wielded again before the scaling run, because the next summon must copy
            // the bow.
            yield return Wield(p, kit, 4f);

            // Max health and the pt_minion_life value stored on the network object are read before
            // the minion is destroyed. They are the baseline for the +50% minion health and
            // duration ratios.
            float miniMaxBefore = mini != null ? mini.GetMaxHealth() : 0f;
            float lifeBefore = mini != null ? mini.m_nview.GetZDO().GetFloat("pt_minion_life", 0f) : 0f;
            if (mini != null) ZNetScene.instance.Destroy(mini.gameObject);
            yield return W(0.5f);
            Rows(Node(Stat.SpectralArcher), Node(Stat.SpectreDescends),
                new Mod(Stat.MaxHealthPct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Minion } }, MoreDuration());
            yield return W(ArenaBumpsMax);
            yield return Shoot(0f, 2f);
            Character miniAfter = Marksman.Descend.Minion;
            float miniMaxAfter = miniAfter != null ? miniAfter.GetMaxHealth() : 0f;
            float miniLifeAfter = miniAfter != null ? miniAfter.m_nview.GetZDO().GetFloat("pt_minion_life", 0f) : 0f;
            Yh(miniMaxBefore > 0f && miniMaxAfter / miniMaxBefore > 1.4f && miniMaxAfter / miniMaxBefore < 1.6f,
                $"Off the Shoulders scaling: +50% minion health -> {miniMaxBefore:0} -> {miniMaxAfter:0} (expected x1.5)");
            Yh(lifeBefore > 0f && NearF(miniLifeAfter / lifeBefore, 1.5f, 0.05f),
                $"Off the Shoulders scaling: +50% effect duration -> life {lifeBefore:0.#} -> {miniLifeAfter:0.#} s (expected x1.5)");
            // The second minion is destroyed and mini is cleared before ToArena, so nothing from
            // this section carries into Arrow Rain.
            if (miniAfter != null) ZNetScene.instance.Destroy(miniAfter.gameObject);
            mini = null;
            yield return ToArena(p);

            // ---- Arrow Rain ----
            fwd = MkClearLine(p, 14f);
            List<Mod> skyRows = new List<Mod> { Node(Stat.SkyVolley) };
            Rows(skyRows.ToArray());
            yield return W(ArenaBumpsMax);
            StatSet stR = Progress.Current.Stats;
            float rainCharge = Marksman.Rain.ChargeTime(stR);
            float rainR = Marksman.Rain.RadiusOf(stR);
            // With only the node, the charge time and radius must equal the rain-charge and
            // rain-radius tunables within 0.01.
            Yh(Mathf.Abs(rainCharge - Tunables.Of("marksman.rain-charge")) < 0.01f
                && Mathf.Abs(rainR - Tunables.Of("marksman.rain-radius")) < 0.01f,
                $"Arrow Rain: charge {rainCharge:0.00} s, radius {rainR:0.0} m without rows (expected {Tunables.Of("marksman.rain-charge"):0.00}, {Tunables.Of("marksman.rain-radius"):0.0})");
            // +50% increased attack speed with bows must shorten the charge to 1/1.5. +50%
            // increased area with bows must widen the radius by 1.5.
            Rows(Node(Stat.SkyVolley), new Mod(Stat.AttackSpeedPct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Bows } },
                new Mod(Stat.AreaPct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Bows } });
            yield return W(ArenaBumpsMax);
            StatSet stR2 = Progress.Current.Stats;
            Yh(Mathf.Abs(rainCharge / Marksman.Rain.ChargeTime(stR2) - 1.5f) < 0.05f,
                $"Arrow Rain scaling: +50% attack speed with bows -> charge {rainCharge:0.00} -> {Marksman.Rain.ChargeTime(stR2):0.00} s (expected x1/1.5)");
            Yh(Mathf.Abs(Marksman.Rain.RadiusOf(stR2) / rainR - 1.5f) < 0.05f,
                $"Arrow Rain scaling: +50% area with bows -> radius {rainR:0.0} -> {Marksman.Rain.RadiusOf(stR2):0.0} m (expected x1.5)");
            // A more area of -0.5 halves the radius. A more attack speed of -0.75 leaves a 0.25
            // multiplier, which by the rule above makes the charge four times the base time and
            // leaves room for the aim and pose checks during it.
            Rows(Node(Stat.SkyVolley), new Mod(Stat.AreaPct, -0.5f) { Form = Form.More }, new Mod(Stat.AttackSpeedPct, -0.75f) { Form = Form.More, Overs = new[] { Subject.Bows } });
            yield return W(ArenaBumpsMax);

            yield return Dumb(10f);
            Vector3 crowdSpot = dummy.transform.position;
            List<Character> crowd = new List<Character> { dummy };
            // The Lox stands on the crowd spot and the Troll stands ArenaFlat metres to its side,
            // across fwd.
            foreach (var (pref, off) in new[] { ("Lox", Vector3.zero), ("Troll", Vector3.Cross(Vector3.up, fwd) * ArenaFlat) })
            {
                Character ch = Spawn(pref, crowdSpot + off);
                if (ch != null) crowd.Add(ch);
            }
            // Four ghost dummies are placed 1.4 m from the spot at 45, 135, 225 and 315 degrees,
            // all facing back toward the player along -fwd.
            for (int i = 0; i < 4; ++i)
            {
                Character g = GhostDummy(crowdSpot + Quaternion.Euler(0f, 45f + i * 90f, 0f) * Vector3.forward * 1.4f, -fwd);
                if (g != null) crowd.Add(g);
            }
            yield return W(0.8f);
            AimAt(crowdSpot);
            yield return W(0.2f);
            long meRain = p.GetPlayerID();
            // All rain counters, the hit counts and the crowd's total health are captured before
            // the secondary-attack press. Every later rain check compares against these.
            int rainStarts = Marksman.Rain.Starts, rainFallen0 = Marksman.Rain.Fallen;
            float crowdHp = HpTotal(crowd);
            int hitsBefore = Marksman.HitsByMe;
            int rainHits = Marksman.Rain.RainHits;
            Marksman.TakePlayed(Marksman.Cue.RainUp);
            Marksman.TakePlayed(Marksman.Cue.RainLand);
            yield return MkAltPress();

            Yh(Marksman.Rain.Charging && Marksman.Rain.Starts == rainStarts + 1,
                $"Arrow Rain: started by the secondary attack input {Marksman.Rain.Charging} (expected True)");
            Yh(Marksman.Rain.ZoneShown(meRain), $"Arrow Rain: the green circle is on the ground {Marksman.Rain.ZoneShown(meRain)} (expected True)");

            // The circle position at the start of the charge is kept, so the check below can
            // confirm the circle moved when the aim moved.
            Vector3 zoneOpen = Marksman.Rain.ZoneAt;
            Vector3 sideways = Vector3.Cross(Vector3.up, fwd);
            Vector3 aimSpot = crowdSpot + sideways * 4f;
            float aimedClear = ClearanceAt(aimSpot);
            // The search starts 4 m to the side of the crowd and steps outward 1 m at a time on
            // both sides, up to GbClear. It snaps each candidate to the ground and keeps the spot
            // with the most clearance. The break only leaves the inner side loop, and the outer
            // condition then ends the search once 3 m of clearance is found.
            for (float off = 4.0f; off <= GbClear && aimedClear < 3f; off += 1f)
                foreach (float side in new[] { 1f, -1f })
                {
                    Vector3 cand = crowdSpot + sideways * (off * side);
                    // The 1000 passed to GetSolidHeight is used as its lookup height. If no height
                    // is found, the candidate keeps the crowd's height.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(cand, out float gh, 1000))
                        cand.y = gh;
                    float clr = ClearanceAt(cand);
                    if (clr > aimedClear) { aimedClear = clr; aimSpot = cand; }
                    if (aimedClear >= 3f) break;
                }
            Line($"  Arrow Rain: open ground for the aim {Vector3.Distance(new Vector3(aimSpot.x, 0f, aimSpot.z), new Vector3(crowdSpot.x, 0f, crowdSpot.z)):0.0} m beside the crowd, clearance {aimedClear:0.0} m (wanted >= 3)");
            AimAt(aimSpot);
            yield return W(ArenaBumpsMax);

            // With the aim on open ground, the circle must have moved more than 1.5 m from where
            // it opened, must be drawn within 1.5 m of its logical centre, and must not be locked
            // onto any creature.
            Vector3 aimedZone = Marksman.Rain.ZoneAt;
            Character openOn = Marksman.Rain.LastAimOn;
            string openWho = openOn == null ? AgNone
                : Utils.GetPrefabName(openOn.gameObject) + " " + Vector3.Distance(openOn.transform.position, aimSpot).ToString("0.0") + " m from the aimed spot";
            Yh(openOn == null,
                $"Arrow Rain: aimed at open ground the circle takes no creature ({openWho}, nearest creature {aimedClear:0.0} m from it; expected none)");
            Yh(Vector3.Distance(zoneOpen, aimedZone) > 1.5f && Vector3.Distance(Marksman.Rain.ZoneShownAt(meRain), aimedZone) < 1.5f,
                $"Arrow Rain: the circle follows the aim {Vector3.Distance(zoneOpen, aimedZone):0.0} m, drawn where aimed {Vector3.Distance(Marksman.Rain.ZoneShownAt(meRain), aimedZone):0.0} m off (expected > 1.5, < 1.5)");
            AimAt(crowdSpot);
            yield return W(0.25f);

            // Over 20 frames, the frame-to-frame chest rotation is compared with the raw animated
            // chest rotation. Their difference is what the lean adds. For example, a 3 degree
            // change against 2.5 degrees of animation counts as 0.5 of jitter, and the largest
            // such value must stay at or below 1 degree.
            float leanJitter = 0f;
            float allMotion = 0f;
            Quaternion chestPrev = Marksman.Rain.ChestOf(meRain);
            Quaternion rawPrev = Marksman.Rain.ChestRawOf(meRain);
            for (int frame = 0; frame < 20; frame++)
            {
                yield return null;
                AimAt(crowdSpot);
                Quaternion chest = Marksman.Rain.ChestOf(meRain);
                Quaternion raw = Marksman.Rain.ChestRawOf(meRain);
                float change = Quaternion.Angle(chestPrev, chest);
                float anim = Quaternion.Angle(rawPrev, raw);
                leanJitter = Mathf.Max(leanJitter, change - anim);
                allMotion = Mathf.Max(allMotion, change);
                chestPrev = chest;
                rawPrev = raw;
                if (frame < 6)
                    Line($"  Arrow Rain pose frame {frame}: {Marksman.Rain.PoseFrame(meRain)}, change {change:0.00} (animation {anim:0.00})");
            }
            Yh(leanJitter <= 1f,
                $"Arrow Rain: the sky aim holds still - largest change the lean adds between frames {leanJitter:0.00} deg (all motion {allMotion:0.00}) over 20 frames (expected <= 1)");
            Line($"  Arrow Rain look at aim: {Marksman.Rain.DescribeZone(meRain)}");
            Character aimedOn = Marksman.Rain.LastAimOn;
            Vector3 onAt = aimedOn != null ? aimedOn.transform.position : crowdSpot;
            // The distances are measured on the ground plane, with y set to 0, so terrain height
            // does not count. The circle must sit within 0.5 m of the creature it locked onto, and
            // that creature must be one of the crowd.
            float offCrowd = Vector3.Distance(new Vector3(Marksman.Rain.ZoneAt.x, 0f, Marksman.Rain.ZoneAt.z), new Vector3(onAt.x, 0f, onAt.z));
            float crowdFromCenter = Vector3.Distance(new Vector3(onAt.x, 0f, onAt.z), new Vector3(crowdSpot.x, 0f, crowdSpot.z));
            Yh(aimedOn != null && crowd.Contains(aimedOn) && offCrowd < 0.5f,
                $"Arrow Rain: aimed at the crowd the circle is under {(aimedOn != null ? Utils.GetPrefabName(aimedOn.gameObject) : "no creature")} ({crowdFromCenter:0.0} m from the crowd centre), {offCrowd:0.00} m off it (expected one of the crowd, < 0.5)");

            Yh(Marksman.Rain.PoseWeight(meRain) > LumShare,
                $"Arrow Rain: the archer leans back to aim at the sky while charging (pose {Marksman.Rain.PoseWeight(meRain):0.00}, expected about 1)");
            yield return MkCamAt(p.transform.position + Vector3.Cross(Vector3.up, fwd) * -4.2f + Vector3.up * 1.7f + fwd * 2.5f,
                Vector3.Lerp(p.transform.position + Vector3.up * 1.5f, Marksman.Rain.ZoneAt, 0.45f),
                "marksman-rain-aim", 0.15f);
            // The aim is kept on the crowd every frame until the charge ends, with a 10 s cap. The
            // release then lands where the checks expect.
            float chargeStart = Time.time;
            while (Marksman.Rain.Charging && Time.time - chargeStart < 10f)
            {
                AimAt(crowdSpot);
                yield return null;
            }
            // The circle's position at release is stored. The aim is then pushed 5 m sideways, and
            // the circle must stay within 0.01 m of this point.
            Vector3 landAt = Marksman.Rain.ZoneAt;
            yield return W(0.6f);

            Yh(Marksman.Rain.PoseWeight(meRain) < 0.1f,
                $"Arrow Rain: the lean back eases out after the shot (pose {Marksman.Rain.PoseWeight(meRain):0.00}, expected 0)");
            Yh(Marksman.Rain.Locked, $"Arrow Rain: loosed into the sky after the charge {Marksman.Rain.Locked} (expected True)");
            yield return MkCam(p, p.transform.position + Vector3.up * 7f, "marksman-rain-sky", 0.05f, 1f);
            AimAt(crowdSpot - Vector3.Cross(Vector3.up, fwd) * 5f);
            yield return W(ArenaBumpsMax);
            Yh(Vector3.Distance(Marksman.Rain.ZoneAt, landAt) < 0.01f,
                $"Arrow Rain: the circle stays put after the shot ({Vector3.Distance(Marksman.Rain.ZoneAt, landAt):0.00} m, expected 0)");
            float fallWait = Time.time;
            while (Marksman.Rain.Fallen == rainFallen0 && Time.time - fallWait < 4f) yield return null;
            Line($"  Arrow Rain look at landing: {Marksman.Rain.DescribeZone(meRain)}");
            foreach (string s in Marksman.Rain.Spawns) Line($"  Arrow Rain spawn: {s}");
            yield return MkCam(p, landAt, "marksman-rain-landing", 0.65f, 1f);
            foreach (string s in Marksman.Rain.FirstHits) Line($"  Arrow Rain first hit: {s}");
            yield return W(ArenaFlat);

            // A one-arrow shot must produce exactly the rounded rain-count of arrows, and all of
            // them must have fallen. Each arrow must deal the rain-damage share of the shot,
            // within 0.01.
            Yh(Marksman.Rain.LastCount == Mathf.RoundToInt(Tunables.Of("marksman.rain-count"))
                && Marksman.Rain.Fallen - rainFallen0 == Marksman.Rain.LastCount,
                $"Arrow Rain: {Marksman.Rain.Fallen - rainFallen0} arrows fell for a one-arrow shot (expected {Tunables.Of("marksman.rain-count"):0})");
            Yh(Marksman.Rain.LastShotDamage > 0f && Mathf.Abs(Marksman.Rain.LastArrowDamage / Marksman.Rain.LastShotDamage - Tunables.Of("marksman.rain-damage")) < 0.01f,
                $"Arrow Rain: each arrow {Marksman.Rain.LastArrowDamage:0.0} of the shot's {Marksman.Rain.LastShotDamage:0.0} (expected x{Tunables.Of("marksman.rain-damage"):0.00})");
            Line($"  Arrow Rain: centre {landAt.ToString("F1")} vs the crowd at {crowdSpot.ToString("F1")} ({Vector3.Distance(new Vector3(landAt.x, 0f, landAt.z), new Vector3(crowdSpot.x, 0f, crowdSpot.z)):0.0} m apart), radius {Marksman.Rain.Radius:0.0} m");
            // Either a rain-hit count of zero or unchanged crowd health fails this check. The
            // blows seen by the damage hook are only printed.
            Yh(Marksman.Rain.RainHits - rainHits > 0 && HpTotal(crowd) < crowdHp,
                $"Arrow Rain: {crowd.Count} targets in the circle, {Marksman.Rain.RainHits - rainHits} rain arrows struck ({Marksman.HitsByMe - hitsBefore} blows seen by the damage hook), their health {crowdHp:0} -> {HpTotal(crowd):0} (expected lower)");
            Ys("Arrow Rain (shot up)", Marksman.Cue.RainUp);
            Ys("Arrow Rain (landing)", Marksman.Cue.RainLand);

            // The wait is the stay time plus 1.5 s. After it, no fallen arrows may remain.
            yield return W(Tunables.Of("marksman.rain-stay") + 1.5f);
            Yh(Marksman.Rain.Live == 0, $"Arrow Rain: fallen arrows left in the ground after {Tunables.Of("marksman.rain-stay"):0} s: {Marksman.Rain.Live} (expected 0)");

            // Two extra arrows make three arrows per shot, and each brings its own set of rain
            // arrows, so the expected count is three times rain-count.
            Rows(Node(Stat.SkyVolley), new Mod(Stat.ExtraArrows, 2f) { Form = Form.Flat });
            yield return W(ArenaBumpsMax);
            AimAt(crowdSpot);
            yield return MkAltPress();
            float volleyWait = Time.time;
            // The loop waits through both the charge and the locked flight, at most 8 s, before
            // LastCount is read.
            while (Marksman.Rain.Charging || Marksman.Rain.Locked)
            {
                if (Time.time - volleyWait > 8f) break;
                AimAt(crowdSpot);
                yield return null;
            }
            Yh(Marksman.Rain.LastCount == 3 * Mathf.RoundToInt(Tunables.Of("marksman.rain-count")),
                $"Arrow Rain: +2 arrows per shot -> {Marksman.Rain.LastCount} falling arrows (expected {3f * Tunables.Of("marksman.rain-count"):0})");

            // SingleShot with two extra arrows, plus the Spectral Archer and Return Volley nodes,
            // checks that the rain falls back to one set without the per-cancelled-arrow
            // multiplier. It also checks that the rain fires no bow shot, no spectral archer and
            // no returning arrows.
            Rows(Node(Stat.SkyVolley), new Mod(Stat.ExtraArrows, 2f) { Form = Form.Flat }, Node(Stat.SingleShot),
                Node(Stat.SpectralArcher), Node(Stat.ReturnVolley));
            yield return W(ArenaBumpsMax);
            int returnNow = Marksman.Returned, bowShotsNow = Marksman.BowShots;
            AimAt(crowdSpot);
            yield return MkAltPress();
            float oneArrowWait = Time.time;
            while (Marksman.Rain.Charging || Marksman.Rain.Locked)
            {
                if (Time.time - oneArrowWait > 8f) break;
                AimAt(crowdSpot);
                yield return null;
            }
            yield return W(1f);
            Yh(Marksman.Rain.LastCount == Mathf.RoundToInt(Tunables.Of("marksman.rain-count"))
                && Mathf.Abs(Marksman.Rain.LastArrowDamage / Marksman.Rain.LastShotDamage - Tunables.Of("marksman.rain-damage")) < 0.01f,
                $"Arrow Rain with One Arrow: {Marksman.Rain.LastCount} arrows at x{Marksman.Rain.LastArrowDamage / Mathf.Max(0.01f, Marksman.Rain.LastShotDamage):0.00} of the shot (expected {Tunables.Of("marksman.rain-count"):0}, x{Tunables.Of("marksman.rain-damage"):0.00}: no per-cancelled-arrow more)");
            Yh(Marksman.Returned == returnNow && Marksman.BowShots == bowShotsNow && !Marksman.SpectreActive,
                $"Arrow Rain: no spectral archer ({Marksman.SpectreActive}), no returning arrows ({Marksman.Returned - returnNow}) from the rain (expected False, 0)");
            Rows(skyRows.ToArray());
            yield return W(ArenaBumpsMax);

            // A new charge is started and then cancelled directly. It must add exactly one to
            // Cancels, stop the charge and hide the circle.
            int cancelsBefore = Marksman.Rain.Cancels;
            AimAt(crowdSpot);
            yield return MkAltPress();
            yield return W(ArenaBumpsMax);
            Marksman.Rain.Cancel(p);
            yield return W(0.2f);
            // Every crowd member except the original dummy is removed. The return volley tests
            // then run against that single target.
            foreach (Character c in crowd) if (c != null && c != dummy) Gone(c);
            Rows(skyRows.ToArray());
            Yh(Marksman.Rain.Cancels == cancelsBefore + 1 && !Marksman.Rain.Charging && !Marksman.Rain.ZoneShown(meRain),
                $"Arrow Rain: a cancelled charge takes its circle away {!Marksman.Rain.ZoneShown(meRain)} (expected True)");

            // ---- Return Volley ----
            Mod[] volley = { Node(Stat.ReturnVolley), new Mod(Stat.DamagePct, -0.5f) { Form = Form.More, Overs = new[] { Subject.Projectile } } };
            Rows(volley);
            yield return W(ArenaBumpsMax);
            yield return Dumb(GbClear);
            int ret0 = Marksman.Returned, arrived0 = Marksman.Arrived, pierced0 = Marksman.Pierced;
            Marksman.TakePlayed(Marksman.Cue.ReturnLaunch);
            Marksman.TakePlayed(Marksman.Cue.ReturnArrive);
            yield return Shoot(0f, 0.15f);
            float returnWait = Time.time;
            while (Marksman.Returned == ret0 && Time.time - returnWait < 2f) yield return null;
            yield return MkCam(p, p.transform.position + fwd * 6f + Vector3.up, "marksman-return-volley", 0.08f, 1f);
            yield return W(2.5f);
            Yh(Marksman.Returned - ret0 >= 1 && Marksman.Arrived - arrived0 >= 1,
                $"Return Volley: returned {Marksman.Returned - ret0}, arrived {Marksman.Arrived - arrived0}, pierced on the way {Marksman.Pierced - pierced0} (expected 1+, 1+)");
            Ys("Return Volley (launch)", Marksman.Cue.ReturnLaunch);
            Ys("Return Volley (arrival)", Marksman.Cue.ReturnArrive);

            float retSpeed = Marksman.LastReturnSpeed;
            // +50% increased projectile speed must raise the return speed by about 1.5. The check
            // accepts ratios between 1.35 and 1.65.
            Rows(new List<Mod>(volley) { new Mod(Stat.ProjectileSpeedPct, 0.5f) { Form = Form.Inc } }.ToArray());
            yield return W(ArenaBumpsMax);
            yield return Shoot(0f, 3f);
            Yh(retSpeed > 0f && Marksman.LastReturnSpeed / retSpeed > 1.35f && Marksman.LastReturnSpeed / retSpeed < 1.65f,
                $"Return Volley scaling: +50% projectile speed -> return speed {retSpeed:0.#} -> {Marksman.LastReturnSpeed:0.#} m/s (expected about x1.5)");

            // ---- Spectral Archer with a worn quiver ----
            ItemDrop.ItemData quiver = Give(p, "PoV_QuiverLeather");
            if (quiver != null) p.EquipItem(quiver, false);
            ItemDrop.ItemData stack = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "ArrowWood");
            if (stack != null) p.EquipItem(stack, false);
            yield return W(0.5f);
            int cells = PassiveTree.Gear.State.ArrowCount(p);
            List<string> onBow = new List<string>();
            for (int i = 0; i < cells; ++i)
            {
                ItemDrop.ItemData it = PassiveTree.Gear.Cells.At(p, PassiveTree.Gear.Slot.Arrow0 + i);
                onBow.Add(it?.m_dropPrefab != null ? it.m_dropPrefab.name + " " + it.m_stack : "-");
            }
            bool worn = quiver != null && QuiverSlot.Get(p) == quiver;
            string inCell = p.GetAmmoItem()?.m_dropPrefab?.name ?? "-";

            Rows(Node(Stat.SpectralArcher));
            yield return W(ArenaBumpsMax);
            yield return Dumb(10f);
            int shotsWithQuiver0 = Marksman.BowShots, spectreWithQuiver0 = Marksman.SpectralShots;
            yield return Shoot(0f, 0.6f);
            bool callsWithQuiver = Marksman.GhostBow.Has(p.GetPlayerID());
            float calledAt = Time.time;
            while (Marksman.SpectralShots == spectreWithQuiver0 && Time.time - calledAt < 3f) yield return null;
            // The worn quiver, a rise in bow shots, the ghost bow appearing, and a spectral shot
            // whose source note names ArrowWood ammunition must all hold. Together they show the
            // archer still draws ammunition through the quiver.
            Yh(worn && Marksman.BowShots > shotsWithQuiver0 && callsWithQuiver && Marksman.SpectralShots > spectreWithQuiver0
                && Marksman.LastSourceNote.Contains("ammo ArrowWood"),
                $"Spectral Archer with a worn quiver: worn {worn}, arrow cells {cells} [{string.Join(AgComma, onBow)}], ammo {inCell}, bow shots {Marksman.BowShots - shotsWithQuiver0}, ghost bow {callsWithQuiver}, its shots {Marksman.SpectralShots - spectreWithQuiver0} (expected True, ArrowWood in a cell, 1+, True, 1+)");
            Rows();
            yield return W(0.5f);

            // The quiver is unequipped before it is removed from the inventory.
            if (quiver != null)
            {
                p.UnequipItem(quiver, false);
                p.GetInventory().RemoveItem(quiver);
            }
            // Cleanup removes the dummy and clears the inventory and rows. The finally block
            // below undoes the SetControls prefixes, the hold flag, the forced weather and the
            // camera distance set at the start.
            if (dummy != null) Gone(dummy);
            Clear(p);
            Rows();
            Line("  marksman: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
            }
            finally
            {
                selfHold.UnpatchSelf();
                f18Hold = false;
                EnvMan.instance?.SetForceEnvironment("");
                if (gcDump != null) gcDump.m_distance = 4f;
            }
        }
    }
}
