/*
 * Coroutine self-tests for one class tree's passives. Each case sets its stat rows with
 * SelfTest.Rows, calls StormLord.Reset, drives the player (Jump held, stamina refilled, hits
 * applied by hand) and spawns dummies around the shared home point. It then compares StormLord's
 * counters, radii and chances against tuned values through Check. Counters are read as differences
 * from baselines taken just before the action, and each case ends by clearing dummies or restoring
 * overrides (TestChance, TestClearance, adrenaline) so the next case starts from the same arena.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Storm Lord cases: one shared arena (player, home, facing, the staff) for the whole run.
        private sealed partial class StormLordCase
        {
            /// <summary>
            /// Holds Jump long enough to take off and keep the cloud up. It checks exactly one
            /// takeoff, that the declared rain radius matches the cloud radius, and which dummies
            /// and the rider get wet. It also measures stamina drain per second before and after a
            /// 15% glide-cost cut and radius growth with +50% area. After landing, the declared
            /// rain must be 0.
            /// </summary>
            internal IEnumerator RideTheStorm()
            {
                // The flat +400 maximum stamina leaves room for two one-second drain samples. The
                // row list at 43 repeats these two rows, so only the cost and area rows differ
                // between the samples.
                SelfTest.Rows(new Mod[] { SelfTest.Grant(Stat.StormRide), new Mod(Stat.MaxStaminaFlat, 400f, false) { Form = Form.Flat } });
                StormLord.Reset();
                Effects.RecomputeFood(p);
                yield return SelfTest.W(0.3f);
                p.AddStamina(999f);
                // The player starts dry, so a wet rider at the end (f) and a higher SelfSoaks
                // count can only come from the ride's own rain.
                p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                // Dummies a and b stand within a few metres of home, under the cloud. The one at
                // 14 m must stay dry, well past the expected radius of just over 3.5 m.
                Character a = SpawnDummy(home + fwd * 2f + right * 1f, false);
                Character b = SpawnDummy(home + fwd * 2.5f - right * ArenaFlat, false);
                Character far = SpawnDummy(home + fwd * 14f, false);
                yield return SelfTest.W(0.6f);
                BeginFx();
                // Baselines for the takeoff and self-soak counters. The checks below use only the
                // differences.
                int take0 = StormLord.Takeoffs;
                int self0 = StormLord.SelfSoaks;
                SelfTest.RcBtn("Jump", true);
                // About 26 steps of 0.1 s. Each adds 20 stamina so the glide never runs dry before
                // the radius and drain are read.
                for (float t = 0f; t < 2.6f; t += 0.1f)
                {
                    p.AddStamina(20f);
                    yield return SelfTest.W(0.1f);
                }
                float declared = AirRain.Declared(p);
                float radius = StormLord.CloudRadius(p);
                // The camera is aimed and a screenshot taken while airborne. Shoot also advances
                // time by its second argument, so s0 is read after that.
                yield return AimCamera(home + fwd * 2.2f, 5.5f, -0.35f);
                yield return Shoot("ride-the-storm", 0.2f);
                float s0 = p.GetStamina();
                yield return SelfTest.W(1f);
                // Stamina lost over one second at the first rows, e.g. 130 → 120 gives a drain of
                // 10.
                float drain = s0 - p.GetStamina();
                SelfTest.Rows(new Mod[]
                {
                    SelfTest.Grant(Stat.StormRide),
                    new Mod(Stat.MaxStaminaFlat, 400f, false) { Form = Form.Flat },
                    SelfTest.Inc(Stat.CostPct, -0.15f, new Subject[] { Subject.Glide }),
                    SelfTest.Inc(Stat.AreaPct, 0.5f, Array.Empty<Subject>())
                });
                // The wait lets the new rows take effect. The refill keeps the second sample from
                // starting near empty, which would cap the measured loss.
                yield return SelfTest.W(0.4f);
                p.AddStamina(999f);
                float s1 = p.GetStamina();
                yield return SelfTest.W(1f);
                float cheaper = s1 - p.GetStamina();
                float wider = StormLord.CloudRadius(p);
                SelfTest.RcBtn("Jump", false);
                yield return SelfTest.RcLand(p, 4f);
                bool c = StormLord.Wet(a);
                bool d = StormLord.Wet(b);
                bool e = StormLord.Wet(far);
                bool f = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);
                // Levitate must be off after landing. This also proves the takeoff counter rose by
                // exactly one for one held Jump.
                Check(!Levitate.Active && StormLord.Takeoffs - take0 == 1 && Mathf.Abs(declared - radius) < 0.05f && radius > 3.5f,
                    string.Format("Ride the Storm: one takeoff ({0}), declared rain {1:0.##} m = cloud {2:0.##} m (expected 1, equal, {3:0.#} m)",
                        StormLord.Takeoffs - take0, declared, radius, SelfTest.Tune("storm.cloud-radius")));
                Check(c && d && !e && f && StormLord.SelfSoaks > self0,
                    string.Format("Ride the Storm rain: under the cloud wet {0}/{1}, 14 m away {2}, the rider {3} (soaks {4}) (expected True/True, False, True)",
                        c, d, e, f, StormLord.SelfSoaks - self0));
                // Max(0.01, drain) keeps the ratio finite if no drain was measured. drain > 0
                // makes that case fail instead of passing by accident.
                Check(drain > 0f && Mathf.Abs(cheaper / Mathf.Max(0.01f, drain) - 0.85f) < 0.08f,
                    string.Format("Ride the Storm stamina: {0:0.#}/s -> {1:0.#}/s with 15% reduced gliding cost (expected x0.85)", drain, cheaper));
                // +50% area multiplies the radius once, e.g. 4 m → 6 m, within 0.1 m.
                Check(Mathf.Abs(wider - radius * 1.5f) < 0.1f,
                    string.Format("Ride the Storm scaling: rain radius {0:0.##} -> {1:0.##} m with +50% area (expected x1.5)", radius, wider));
                ExpectCues("Ride the Storm", new StormLordFx.Cue[] { default(StormLordFx.Cue) });
                yield return SelfTest.W(0.8f);
                // Read 0.8 s after landing. Any nonzero value means the cloud still declares rain
                // on the ground.
                Check(AirRain.Declared(p) == 0f,
                    string.Format("Ride the Storm: landed, cloud declared {0:0.##} (expected 0 - no rain on the ground)", AirRain.Declared(p)));
                ClearDummies();
            }

            /// <summary>
            /// Grants the ride plus SkyReach. While airborne it checks that Reach equals
            /// ReachAt(clearance) and that the area multiplier grows by (1 + Reach). It then forces
            /// the clearance above the tuned reach height to check the cap, and forces half height
            /// after building a preview stat set. Finally it restores the clearance, lands and
            /// times the live-row update against a full recompute.
            /// </summary>
            internal IEnumerator OpenSky()
            {
                SelfTest.Rows(new Mod[] { SelfTest.Grant(Stat.StormRide), SelfTest.Grant(Stat.SkyReach), new Mod(Stat.MaxStaminaFlat, 400f, false) { Form = Form.Flat } });
                StormLord.Reset();
                yield return SelfTest.W(0.3f);
                p.AddStamina(999f);
                // AreaPct applied to 1 gives the current area multiplier. With no area rows it is
                // 1.0, which is the baseline for d.
                float area0 = SelfTest.CurrentStats().Apply(Stat.AreaPct, 1f);
                SelfTest.RcBtn("Jump", true);
                for (float t = 0f; t < 2.4f; t += 0.1f)
                {
                    p.AddStamina(20f);
                    yield return SelfTest.W(0.1f);
                }
                float a = StormLord.Clearance(p);
                float b = StormLord.Reach;
                float c = StormLord.ReachAt(a);
                float d = SelfTest.CurrentStats().Apply(Stat.AreaPct, 1f);
                // For example, area0 1.0 and ReachAt(a) 0.2 require d to be 1.2 within 0.01.
                // Clearance must be over 1 m so the flight really left the ground.
                Check(a > 1f && Mathf.Abs(b - c) < 0.001f && Mathf.Abs(d - area0 * (1f + c)) < 0.01f,
                    string.Format("Open Sky: clearance {0:0.##} m -> +{1:P0} more area (expected +{2:P0}); area x{3:0.##} -> x{4:0.##}", a, b, c, area0, d));
                BeginFx();
                // TestClearance replaces the measured height. Being 3 m above the tuned reach
                // height, Reach should sit exactly on the tuned reach-max cap.
                StormLord.TestClearance = SelfTest.Tune("storm.reach-height") + 3f;
                yield return SelfTest.W(0.6f);
                float full = StormLord.Reach;
                float rFull = StormLord.CloudRadius(p);
                yield return AimCamera(home + fwd * 2f, 6.5f, -0.4f);
                yield return Shoot("open-sky", 0.25f);
                // The rain radius carries the reach bonus as a multiplier on the tuned base
                // radius. For example, a base of 4 m and a cap of 0.5 give 6 m.
                Check(Mathf.Abs(full - SelfTest.Tune("storm.reach-max")) < 0.001f && Mathf.Abs(rFull - SelfTest.Tune("storm.cloud-radius") * (1f + full)) < 0.05f,
                    string.Format("Open Sky cap: clearance {0:0.#} m -> +{1:P0} (expected the cap {2:P0}); rain {3:0.##} m (expected {4:0.##})",
                        StormLord.TestClearance, full, SelfTest.Tune("storm.reach-max"), rFull, SelfTest.Tune("storm.cloud-radius") * (1f + full)));
                ExpectCues("Open Sky", new StormLordFx.Cue[] { StormLordFx.Cue.ReachFull });
                SelfTest.Rows(new Mod[]
                {
                    SelfTest.Grant(Stat.StormRide),
                    SelfTest.Grant(Stat.SkyReach),
                    new Mod(Stat.MaxStaminaFlat, 400f, false) { Form = Form.Flat },
                    SelfTest.Inc(Stat.AreaPct, 0.5f, Array.Empty<Subject>())
                });
                yield return SelfTest.W(0.6f);
                float e = StormLord.CloudRadius(p);
                // Expected radius is base × 1.5 × (1 + full): the +50% increase and the reach
                // "more" are each applied once and multiplied. For example, 4 × 1.5 × 1.5 = 9 m.
                Check(Mathf.Abs(e - SelfTest.Tune("storm.cloud-radius") * 1.5f * (1f + full)) < 0.05f,
                    string.Format("Open Sky scaling: rain {0:0.##} m with +50% area (expected {1:0.##}, the increase and the more once each)",
                        e, SelfTest.Tune("storm.cloud-radius") * 1.5f * (1f + full)));
                // Builds a stat set as if the staff were worn with an empty item list. probe stays
                // null when staff or Progress.Current is null, which fails the check at 127.
                StatSet probe = staff != null ? Progress.Current?.StatsAsIfWorn(staff, new List<ItemDrop.ItemData>()) : null;
                // Half the reach height gives a partial bonus. f must still equal ReachAt of that
                // height after the preview build, and the live area must follow it.
                StormLord.TestClearance = SelfTest.Tune("storm.reach-height") * 0.5f;
                yield return SelfTest.W(0.6f);
                float f = StormLord.Reach;
                float g = SelfTest.CurrentStats().Apply(Stat.AreaPct, 1f);
                float h = StormLord.ReachAt(SelfTest.Tune("storm.reach-height") * 0.5f);
                // g must be 1.5 × (1 + h), the ordinary +50% row times the reach bonus. For
                // example, h 0.25 gives 1.875.
                Check(probe != null && Mathf.Abs(f - h) < 0.001f && Mathf.Abs(g - 1.5f * (1f + h)) < 0.01f,
                    string.Format("Open Sky after a preview set (built {0}): half height -> +{1:P0}, area x{2:0.###} (expected +{3:P0}, x{4:0.###})",
                        probe != null, f, g, h, 1.5f * (1f + h)));
                // Puts the clearance override back to the saved clear0, so later cases do not fly
                // with a forced height.
                StormLord.TestClearance = clear0;
                SelfTest.RcBtn("Jump", false);
                yield return SelfTest.RcLand(p, 4f);
                yield return SelfTest.W(0.6f);
                // On the ground Reach must be exactly 0. Only the +50% row remains, so the area
                // multiplier is 1.5.
                Check(StormLord.Reach == 0f && Mathf.Abs(SelfTest.CurrentStats().Apply(Stat.AreaPct, 1f) - 1.5f) < 0.01f,
                    string.Format("Open Sky: landed, bonus {0:P0}, area x{1:0.##} (expected 0%, x1.5 - the ordinary row only)",
                        StormLord.Reach, SelfTest.CurrentStats().Apply(Stat.AreaPct, 1f)));
                float fullMs, ratioMs;
                // Runs 20 timed iterations and returns the cost of a full recompute and of a ratio
                // update in milliseconds.
                StormLord.MeasureForTest(p, 20, out fullMs, out ratioMs);
                // The ratio update must cost under a quarter of the full recompute, with a floor
                // of 0.5 ms. For example, a 4 ms full recompute allows 1 ms, while 1.2 ms still
                // allows 0.5 ms.
                Check(ratioMs < Mathf.Max(0.5f, fullMs * 0.25f),
                    string.Format("Open Sky live row: full recompute {0:0.###} ms, ratio update {1:0.###} ms (expected far cheaper)", fullMs, ratioMs));
            }

            /// <summary>
            /// Checks the per-check chance against the tuned value. With the chance forced to 1 and
            /// only a dry dummy nearby, there must be empty rolls and no strikes. A wet dummy
            /// inside presence must then be struck while one outside presence is not. The case also
            /// checks cadence over four intervals and 1.5× scaling of bolt damage and presence.
            /// </summary>
            internal IEnumerator WillOfThunder()
            {
                SelfTest.Rows(new Mod[] { SelfTest.Grant(Stat.ThunderWill) });
                StormLord.Reset();
                yield return SelfTest.W(0.3f);
                Check(Mathf.Abs(StormLord.Chance() - SelfTest.Tune("storm.will-chance")) < 0.0001f,
                    string.Format("Will of Thunder: chance per check {0:P0} (expected {1:P0})", StormLord.Chance(), SelfTest.Tune("storm.will-chance")));
                Character dry = SpawnDummy(home + fwd * 4f, false);
                yield return SelfTest.W(0.5f);
                // TestChance 1 makes every roll succeed, so the outcome depends only on the
                // targets present. It is set back to -1 at 186.
                StormLord.TestChance = 1f;
                int d0 = StormLord.Discharges;
                int e0 = StormLord.Empty;
                // 2.2 intervals guarantees at least two checks elapse with only the dry dummy in
                // range.
                yield return SelfTest.W(SelfTest.Tune("storm.will-interval") * 2.2f);
                Check(StormLord.Discharges == d0 && StormLord.Empty > e0,
                    string.Format("Will of Thunder, only a dry enemy: strikes {0}, empty rolls {1} (expected 0, 1+ - nothing kept for later)",
                        StormLord.Discharges - d0, StormLord.Empty - e0));
                Character wet = SpawnDummy(home + fwd * 5f + right * 2f, true);
                // Placed 4 m beyond the presence radius computed from the current stats, measured
                // from home along fwd.
                Character outside = SpawnDummy(home + fwd * (StormLord.Presence(SelfTest.CurrentStats()) + 4f), true);
                yield return SelfTest.W(0.4f);
                float hp0 = wet.GetHealth();
                float hpOut = outside.GetHealth();
                yield return AimCamera(wet.GetCenterPoint(), 4.2f, -0.22f);
                BeginFx();
                int d1 = StormLord.Discharges;
                float t0 = Time.time;
                // Polls each frame until the discharge counter moves, giving up after 2.5
                // intervals. This puts the screenshot right after a strike.
                while (StormLord.Discharges == d1 && Time.time - t0 < SelfTest.Tune("storm.will-interval") * 2.5f)
                {
                    yield return null;
                }
                yield return Shoot("will-of-thunder", LumClipMax);
                yield return SelfTest.W(0.3f);
                float lost = hp0 - wet.GetHealth();
                // Exactly one strike since d1, landing on the wet dummy with some health lost. The
                // wet dummy outside presence must keep its health within 0.01.
                Check(StormLord.Discharges - d1 == 1 && StormLord.LastTarget == wet && lost > 0f && Mathf.Abs(outside.GetHealth() - hpOut) < 0.01f && dry.GetHealth() >= 49999f,
                    string.Format("Will of Thunder: struck {0} ({1}), lost {2:0.#} of {3:0.#}; outside presence and dry untouched (expected the wet one, 1)",
                        StormLord.LastTarget?.m_name, StormLord.Discharges - d1, lost, StormLord.LastDamage));
                int d2 = StormLord.Discharges;
                float w0 = Time.time;
                // Four intervals plus 0.1 s should hold four strikes. The 3 to 5 range allows for
                // where the interval timer stood when the wait began.
                yield return SelfTest.W(SelfTest.Tune("storm.will-interval") * 4f + 0.1f);
                int strikes = StormLord.Discharges - d2;
                Check(strikes >= 3 && strikes <= 5,
                    string.Format("Will of Thunder cadence: {0} strikes in {1:0.#} s at {2:0.#} s (expected 4 - fixed interval, not frames)",
                        strikes, Time.time - w0, SelfTest.Tune("storm.will-interval")));
                ExpectCues("Will of Thunder", new StormLordFx.Cue[] { StormLordFx.Cue.Bolt });
                StormLord.TestChance = -1f;
                // Baselines taken with only ThunderWill granted. The rows at 189 add +50%
                // lightning damage and +50% range against near targets.
                float plain = StormLord.BoltDamage(p);
                float presence = StormLord.Presence(SelfTest.CurrentStats());
                SelfTest.Rows(new Mod[]
                {
                    SelfTest.Grant(Stat.ThunderWill),
                    SelfTest.Inc(Stat.DamagePct, 0.5f, new Subject[] { Subject.Lightning }),
                    SelfTest.Inc(Stat.RangePct, 0.5f, new Subject[] { Subject.VsNear })
                });
                yield return SelfTest.W(0.3f);
                float c = StormLord.BoltDamage(p);
                float d = StormLord.Presence(SelfTest.CurrentStats());
                // Both must scale by exactly 1.5 within 0.05, e.g. presence 10 m → 15 m.
                Check(Mathf.Abs(c - plain * 1.5f) < 0.05f && Mathf.Abs(d - presence * 1.5f) < 0.05f,
                    string.Format("Will of Thunder scaling: strike {0:0.#} -> {1:0.#} with +50% lightning damage, presence {2:0.#} -> {3:0.#} m with +50% range (nearby) (expected x1.5, x1.5)",
                        plain, c, presence, d));
                ClearDummies();
            }

            /// <summary>
            /// Shock build-up rows, the one-check-per-first-shock rule, which hits qualify, and a
            /// limit on simultaneous first shocks.
            /// </summary>
            internal IEnumerator ConductiveFlesh()
            {
                SelfTest.Rows(new Mod[]
                {
                    SelfTest.Grant(Stat.ThunderWill),
                    SelfTest.Grant(Stat.ConductiveFlesh),
                    SelfTest.Inc(Stat.AilmentBuildPct, 0.4f, new Subject[] { Subject.Shock, Subject.VsWet }),
                    SelfTest.Inc(Stat.AilmentBuildPct, 14f, new Subject[] { Subject.Shock })
                });
                StormLord.Reset();
                yield return SelfTest.W(0.3f);
                // Both sums include the +14 plain shock row, so it cancels. For example, 14.4 −
                // 14.0 = 0.4 isolates the against-wet row.
                float a = SelfTest.CurrentStats().Get(Stat.AilmentBuildPct, Subjects.Of(new Subject[] { Subject.Shock, Subject.VsWet }).Slotted())
                    - SelfTest.CurrentStats().Get(Stat.AilmentBuildPct, Subjects.Of(new Subject[] { Subject.Shock }).Slotted());
                Check(Mathf.Abs(a - 0.4f) < 0.001f,
                    string.Format("Conductive Flesh row: shock build-up against wet +{0:P0} over the plain shock rows (expected +40%)", a));
                Character m = SpawnDummy(home + fwd * 3f, true);
                // 1500 health absorbs the 300-lightning hits below without killing the dummy.
                m.SetMaxHealth(1500f);
                m.SetHealth(1500f);
                yield return SelfTest.W(0.5f);
                StormLord.TestChance = 1f;
                yield return AimCamera(m.GetCenterPoint(), 3.6f, -0.22f);
                StormLord.Reset();
                BeginFx();
                int c0 = StormLord.FleshChecks;
                int x0 = StormLord.ExtraRolls;
                // The first hit applies a fresh shock and should give one flesh check and one
                // extra roll. The second hit lands on an already shocked target and must add
                // neither, so both deltas stay at 1.
                LightningHit(m);
                yield return SelfTest.W(0.05f);
                yield return Shoot("conductive-flesh", 0.06f);
                bool shocked = StormLord.Shocked(m);
                LightningHit(m);
                yield return SelfTest.W(0.2f);
                Check(shocked && StormLord.FleshChecks - c0 == 1 && StormLord.ExtraRolls - x0 == 1,
                    string.Format("Conductive Flesh: shocked {0}; extra checks {1}, extra rolls {2} after two hits (expected True, 1, 1 - a shock already on gives none)",
                        shocked, StormLord.FleshChecks - c0, StormLord.ExtraRolls - x0));
                ExpectCues("Conductive Flesh", new StormLordFx.Cue[] { StormLordFx.Cue.FleshArc });
                Character m2 = SpawnDummy(home + fwd * 3f + right * 2.5f, true);
                yield return SelfTest.W(0.4f);
                // Two hits differ only in the flags written by HitFlags.Set. FleshCandidate must
                // reject the first and accept the second on a wet target.
                HitData boltHit = new HitData();
                HitFlags.Set(boltHit, 0x30000000);
                HitData plainHitF = new HitData();
                HitFlags.Set(plainHitF, 0x20000000);
                bool byBolt = StormLord.FleshCandidate(m2, p, boltHit);
                bool byHit = StormLord.FleshCandidate(m2, p, plainHitF);
                // The same plain hit must stop qualifying once m2 is no longer wet.
                m2.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                yield return SelfTest.W(0.1f);
                bool byDry = StormLord.FleshCandidate(m2, p, plainHitF);
                Check(!byBolt && byHit && !byDry,
                    string.Format("Conductive Flesh rule: storm bolt {0}, a plain hit {1}, a dry enemy {2} (expected False - no chain, True, False)", byBolt, byHit, byDry));
                ShockAilment.Clear(m);
                yield return SelfTest.W(ArenaFlat);
                int c2 = StormLord.FleshChecks;
                int l2 = StormLord.FleshLimited;
                Character m3 = SpawnDummy(home + fwd * 4f - right * 2f, true);
                m3.SetMaxHealth(1500f);
                m3.SetHealth(1500f);
                yield return SelfTest.W(0.4f);
                // Reset is called again right before the simultaneous-hit test. The baselines are
                // re-read so the deltas count only the two hits below.
                StormLord.Reset();
                c2 = StormLord.FleshChecks;
                l2 = StormLord.FleshLimited;
                // Clearing m's shock makes both hits first shocks in the same frame. Only one may
                // get a check, and the other must be counted as held back.
                ShockAilment.Clear(m);
                LightningHit(m);
                LightningHit(m3);
                yield return SelfTest.W(0.2f);
                Check(StormLord.FleshChecks - c2 == 1 && StormLord.FleshLimited - l2 >= 1,
                    string.Format("Conductive Flesh limit: two first shocks at once -> {0} check, {1} held back (expected 1, 1+)",
                        StormLord.FleshChecks - c2, StormLord.FleshLimited - l2));
                StormLord.TestChance = -1f;
                ClearDummies();
            }

            /// <summary>
            /// Applies a 300-lightning player hit from p at the target's centre. A null or dead
            /// target bumps bad and logs instead of throwing. Health is refilled first so each hit
            /// meets a full bar.
            /// </summary>
            internal void LightningHit(Character c)
            {
                if (c == null || c.IsDead())
                {
                    bad++;
                    SelfTest.Line("  ! Conductive Flesh: the test Greyling is gone");
                    return;
                }
                c.SetHealth(c.GetMaxHealth());
                HitData hit = new HitData { m_point = c.GetCenterPoint(), m_dir = fwd, m_hitType = HitData.HitType.PlayerHit };
                hit.m_damage.m_lightning = 300f;
                hit.SetAttacker(p);
                c.Damage(hit);
            }

            /// <summary>
            /// A wet crit must report a split and write the tuned shock build-up onto the hit. A
            /// non-crit and a dry crit must not. The bonus must survive a serialize and deserialize
            /// round trip of the hit, and it must add to a plain shock row as one sum.
            /// </summary>
            internal IEnumerator SplitTheSky()
            {
                SelfTest.Rows(new Mod[] { SelfTest.Inc(Stat.CritChance, 0.5f, new Subject[] { Subject.VsWet }), SelfTest.Grant(Stat.SkySplit) });
                StormLord.Reset();
                yield return SelfTest.W(0.3f);
                // Reads the increased crit chance against wet from the stat set. The granted row
                // gives 0.5.
                float vsWet = SelfTest.CurrentStats().Alt(Stat.CritChance, Form.Inc, Subjects.Of(new Subject[] { Subject.VsWet }).Slotted());
                Character m = SpawnDummy(home + fwd * 3f, true);
                Character dryM = SpawnDummy(home + fwd * 3f + right * 2f, false);
                yield return SelfTest.W(0.4f);
                HitData hit = new HitData { m_point = m.GetCenterPoint() };
                hit.m_damage.m_lightning = 50f;
                hit.SetAttacker(p);
                HitData hitDry = new HitData { m_point = dryM.GetCenterPoint() };
                hitDry.m_damage.m_lightning = 50f;
                hitDry.SetAttacker(p);
                yield return AimCamera(m.GetCenterPoint(), 3.6f, -0.22f);
                BeginFx();
                // An empty hit with crit false gives the negative baseline. It carries no attacker
                // and no damage.
                bool noCrit = StormLord.SplitForTest(m, new HitData(), false);
                bool split = StormLord.SplitForTest(m, hit, true);
                yield return Shoot("split-the-sky", 0.06f);
                bool dryCrit = StormLord.SplitForTest(dryM, hitDry, true);
                // Reads the shock build-up that the split wrote onto hit. The dry crit was applied
                // to hitDry, so it cannot contribute here.
                float added = CrossAilments.Read(hit, Stat.AilmentBuildPct, Subject.Shock);
                Check(Mathf.Abs(vsWet - 0.5f) < 0.001f && !noCrit && split && !dryCrit && Mathf.Abs(added - SelfTest.Tune("storm.split-buildup")) < 0.001f,
                    string.Format("Split the Sky: crit chance against wet +{0:P0}; no crit {1}, wet crit {2} (+{3:P0} shock build-up on that hit), dry crit {4} (expected +50%, False, True +{5:P0}, False)",
                        vsWet, noCrit, split, added, dryCrit, SelfTest.Tune("storm.split-buildup")));
                ZPackage pkg = new ZPackage();
                hit.Serialize(ref pkg);
                // Rewinds the package so Deserialize reads from where Serialize started writing.
                pkg.SetPos(0);
                HitData r = new HitData();
                r.Deserialize(ref pkg);
                float travelled = CrossAilments.Read(r, Stat.AilmentBuildPct, Subject.Shock);
                Check(Mathf.Abs(travelled - added) < 0.001f,
                    string.Format("Split the Sky: the bonus travels with the hit to the target's owner ({0:P0}, expected {1:P0})", travelled, added));
                ExpectCues("Split the Sky", new StormLordFx.Cue[] { StormLordFx.Cue.SplitCrit });
                SelfTest.Rows(new Mod[] { SelfTest.Grant(Stat.SkySplit), SelfTest.Inc(Stat.AilmentBuildPct, 0.5f, new Subject[] { Subject.Shock }) });
                yield return SelfTest.W(0.3f);
                // Adds the hit's carried build-up to the +50% shock row. For example, 0.5 plus a
                // tuned 0.3 must read 0.8.
                float d = SelfTest.CurrentStats().Get(Stat.AilmentBuildPct, Subjects.Of(new Subject[] { Subject.Shock }).Slotted()) + added;
                Check(Mathf.Abs(d - (0.5f + SelfTest.Tune("storm.split-buildup"))) < 0.001f,
                    string.Format("Split the Sky scaling: shock build-up of a wet crit {0:P0} (expected {1:P0}, one sum)", d, 0.5f + SelfTest.Tune("storm.split-buildup")));
                ClearDummies();
            }

            /// <summary>
            /// Filling adrenaline must open one echo window that raises the strike chance by the
            /// tuned echo chance, clamped to 1. A second Echo call must refresh the timer without
            /// adding chance again, and +50% buff duration must stretch the window 1.5×.
            /// </summary>
            internal IEnumerator EchoOfTheStorm()
            {
                SelfTest.Rows(new Mod[] { SelfTest.Grant(Stat.ThunderWill), SelfTest.Grant(Stat.StormEcho) });
                StormLord.Reset();
                yield return SelfTest.W(0.3f);
                float base0 = StormLord.Chance();
                yield return AimCamera(home + fwd * 3f, 3.6f, -0.22f);
                BeginFx();
                int e0 = StormLord.Echoes;
                // Adrenaline is zeroed first so the add crosses from empty to full. One over the
                // maximum guarantees it reaches full.
                p.m_adrenaline = 0f;
                p.AddAdrenaline(p.GetMaxAdrenaline() + 1f);
                yield return SelfTest.W(0.05f);
                yield return Shoot("echo-of-the-storm", 0.06f);
                float up = StormLord.Chance();
                float left = StormLord.EchoLeft;
                Check(StormLord.Echoes - e0 == 1 && Mathf.Abs(up - Mathf.Clamp01(base0 + SelfTest.Tune("storm.echo-chance"))) < 0.0001f && left > 0f,
                    string.Format("Echo of the Storm: trinket pop -> window {0}, chance {1:P0} -> {2:P0}, {3:0.#} s (expected 1, +{4:P0})",
                        StormLord.Echoes - e0, base0, up, left, SelfTest.Tune("storm.echo-chance")));
                yield return SelfTest.W(1f);
                StormLord.Echo(p);
                // After one second the window has run down. A refresh must bring EchoLeft back to
                // at least left − 0.2 while the chance stays at up.
                Check(Mathf.Abs(StormLord.Chance() - up) < 0.0001f && StormLord.EchoLeft > left - 0.2f,
                    string.Format("Echo of the Storm: a second activation refreshes ({0:0.#} s) and does not stack ({1:P0})", StormLord.EchoLeft, StormLord.Chance()));
                ExpectCues("Echo of the Storm", new StormLordFx.Cue[] { StormLordFx.Cue.Echo });
                SelfTest.Rows(new Mod[] { SelfTest.Grant(Stat.ThunderWill), SelfTest.Grant(Stat.StormEcho), SelfTest.Inc(Stat.BuffDurationPct, 0.5f, Array.Empty<Subject>()) });
                yield return SelfTest.W(0.3f);
                StormLord.Echo(p);
                float a = StormLord.EchoLeft;
                // For example, a tuned 8 s window must become 12 s, within 0.1 s.
                Check(Mathf.Abs(a - SelfTest.Tune("storm.echo-seconds") * 1.5f) < 0.1f,
                    string.Format("Echo of the Storm scaling: {0:0.#} s -> {1:0.#} s with +50% buff duration (expected x1.5)", SelfTest.Tune("storm.echo-seconds"), a));
                // Leaves adrenaline empty so a later case cannot trigger an echo it did not ask
                // for.
                p.m_adrenaline = 0f;
            }

            // One 100-blunt hit on the player from the given attacker; returns the health lost (the rune shield is emptied first).
            internal float HitMe(Character from, bool wetMe, ref HitProbe probe)
            {
                // The player's wet state is set per call so the probe can compare wet and dry
                // defenders with the same attacker.
                if (wetMe)
                {
                    p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true, 0, 0f, -1);
                }
                else
                {
                    p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                }
                // The shield value is kept only for the log line. Zeroing it lets the whole hit
                // reach health, so lost measures mitigation alone.
                float shield0 = EnergyShield.Current;
                EnergyShield.Current = 0f;
                float hp0 = p.GetHealth();
                HitData hit = new HitData
                {
                    m_point = p.GetCenterPoint(),
                    m_dir = -fwd,
                    m_hitType = HitData.HitType.EnemyHit,
                    m_dodgeable = false,
                    m_blockable = false
                };
                hit.m_damage.m_blunt = 100f;
                hit.m_staggerMultiplier = 0f;
                hit.SetAttacker(from);
                p.Damage(hit);
                // Health is refilled right after measuring, so every call starts from full health
                // and results stay comparable.
                float lost = hp0 - p.GetHealth();
                p.SetHealth(p.GetMaxHealth());
                // The attacker is labelled by reference against the probe's two near dummies, and
                // any other attacker is logged as the wet far one.
                SelfTest.Line(string.Format("    hit from {0}, you {1}: {2}; rune shield before {3:0.#} of {4:0.#} (emptied)",
                    from == probe.wetM ? "wet near" : from == probe.dryM ? "dry near" : "wet far",
                    wetMe ? "wet" : "dry", StormLord.LastProbe, shield0, EnergyShield.Max));
                return lost;
            }

            // The blunt left after mitigation of a 100-blunt hit from the given attacker (pending armour penetration kept).
            internal float MitigatedBlunt(Character from)
            {
                HitData hit = new HitData { m_hitType = HitData.HitType.EnemyHit };
                hit.m_damage.m_blunt = 100f;
                hit.SetAttacker(from);
                // MitigateIncoming runs on a hit that is never applied. Saving and restoring
                // ArmorPen.Pending leaves it as it was, whatever the call did with it.
                float pending = ArmorPen.Pending;
                Effects.MitigateIncoming(p, hit, SelfTest.CurrentStats(), from, 0f);
                ArmorPen.Pending = pending;
                return hit.m_damage.m_blunt;
            }

            /// <summary>
            /// Polls once per second until the tree has nodes or SweepRadius seconds have passed,
            /// then logs the wait. It expects 17 nodes carrying at least 18 stat rows in total.
            /// </summary>
            internal IEnumerator ClassTreeCheck()
            {
                float waited = 0f;
                while ((ClassTrees.Of("asc-storm-lord")?.Nodes.Count ?? 0) == 0 && waited < SweepRadius)
                {
                    yield return SelfTest.W(1f);
                    waited++;
                }
                if (waited > 0f)
                {
                    SelfTest.Line(string.Format("    class tree: waited {0:0} s for the dev shelf", waited));
                }
                ClassTrees.Def def = ClassTrees.Of("asc-storm-lord");
                // Sums the mod rows of every node, and gives 0 when the tree is missing, so the
                // check fails without throwing.
                int rows = def == null ? 0 : def.Nodes.Sum(n => n.Node.Mods.Count);
                Check(def != null && def.Nodes.Count == 17 && rows >= 18,
                    string.Format("class tree: {0} {1} nodes, {2} rows from {3} (expected 17 nodes, 18+ rows once docs/asc/asc-storm-lord.json is on the panel and the class enabled)",
                        "asc-storm-lord", def != null ? def.Nodes.Count : 0, rows, ClassTrees.Source));
            }
        }
    }
}
