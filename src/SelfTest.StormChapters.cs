/*
 * Runs the storm-ability self-test chapters as coroutines, and abgs wraps each chapter body. abgs
 * steps the body, catches a throw and reports it with its stack lines, then always puts the shared
 * test state back: buttons, spawned Greylings, god mode, the probe, the forced chance and
 * clearance, the glancing setting and any unequipped items. Each chapter sets its stat rows,
 * resets StormLord and spawns staked Greylings through abgv. It then acts by jumping, hitting or
 * filling adrenaline, and passes condition and message pairs to abgr. abgt snapshots the effect
 * counters before an act so abgu can demand the cue afterwards. abgx frames the shot and abgy
 * takes it and restores the view, so they are used as a pair.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest {
    private sealed partial class bkq {
        /// <summary>
        /// Steps the body by hand instead of yielding it whole, because a C# iterator may not yield
        /// inside a try that has a catch. Only MoveNext and Current sit in the try, and the yield
        /// happens outside it. The cleanup below runs after a normal end and after a crash alike.
        /// </summary>
        internal IEnumerator abgs(string name, IEnumerator body) {
            while (true) {
                object cur;
                try {
                    // False here means the chapter finished normally; the loop leaves and falls
                    // through to the cleanup.
                    if (!body.MoveNext()) {
                        break;
                    }

                    cur = body.Current;
                } catch (Exception e) {
                    // A crash counts as one more failure and ends the chapter, so the later steps
                    // of that body never run.
                    bad++;
                    Line("  ! " + name + " crashed: " + e.GetType().Name + ": " + e.Message);
                    // A null stack trace becomes an empty string, so the split gives no lines to
                    // print. Blank lines are dropped and each kept line is indented under the
                    // crash line.
                    foreach (string l in (e.StackTrace ?? "").Split('\n')) {
                        if (l.Trim().Length > 0) {
                            Line("      " + l.Trim());
                        }
                    }

                    Debug.LogException(e);
                    break;
                }

                // Whatever the body yields, such as a wait, null or a nested coroutine, is passed
                // up unchanged to the caller.
                yield return cur;
            }

            // Disposing the iterator runs any finally blocks the body left pending when it stopped
            // early. A throw there is only reported, not counted as a failure.
            try {
                (body as IDisposable)?.Dispose();
            } catch (Exception e) {
                Line("  ! " + name + " cleanup: " + e.Message);
            }

            // All restores share one try, so a throw part way skips every restore after it but is
            // still reported rather than escaping.
            try {
                RcRelease();
                // abgw removes every Greyling spawned through abgv in the chapter.
                abgw();
                p.SetGodMode(true);
                StormLord.Probe = false;
                // glanceWas is null when no chapter changed the setting. It is cleared after
                // restoring, so a second cleanup writes nothing back.
                if (glanceWas.HasValue) {
                    Plugin.GlancingEnabled.Value = glanceWas.Value;
                    glanceWas = null;
                }

                // Only items still present and not already worn are equipped again, so an item
                // already on is left as it is. The list is emptied afterwards.
                foreach (ItemDrop.ItemData it in wornOut) {
                    if (it != null && !it.m_equipped) {
                        p.EquipItem(it, false);
                    }
                }

                wornOut.Clear();
                // -1 is the value that releases the forced chance and clearance; chapters write 1
                // or a height into them to force a result.
                StormLord.TestChance = -1f;
                StormLord.TestClearance = -1f;
            } catch (Exception e) {
                Line("  ! " + name + " cleanup: " + e.Message);
            }
        }

        // The marks note what fired so far, so two checks never watch each
        // other's effect.
        internal void abgt() {
            // Copies the current Shown count of every cue into mark, so abgu measures from this
            // moment. Shown must have at least mark.Length entries, since both are read with the
            // same index.
            for (int i = 0; i < mark.Length; i++) {
                mark[i] = StormLordFx.Shown[i];
            }

            // The seen-piece sets are emptied per cue, so pieces noted in an earlier chapter
            // cannot satisfy the next one.
            foreach (HashSet<string> seen in StormLordFx.Seen) {
                seen.Clear();
            }
        }

        // That the thing the mode is FOR was seen and heard since the last mark.
        internal void abgu(string notable, params StormLordFx.Cue[] cues) {
            // Each cue is checked on its own: its Shown count must have grown since abgt, and its
            // Seen set must hold at least two distinct names. For example, one drawn piece plus
            // one sound gives a count of 2 and passes, while a lone sound gives 1 and fails.
            foreach (StormLordFx.Cue cue in cues) {
                HashSet<string> seen = StormLordFx.Seen[(int)cue];
                abgr(StormLordFx.Shown[(int)cue] > mark[(int)cue] && seen.Count > 1,
                    string.Format("{0} look/sound {1}: shown {2}, pieces [{3}] (expected 1+, a drawn piece and a sound)",
                        notable, cue, StormLordFx.Shown[(int)cue] - mark[(int)cue],
                        string.Join(AgComma, seen)));
            }
        }

        // A charge target, staked still so a swing cannot walk the test out of
        // the current.
        internal Character abgv(Vector3 at, bool wet) {
            // Spawns at the ground height under the given point. When the spawn gives null,
            // nothing is tracked and null is returned.
            Character c = Mob(p, "Greyling", GroundAt(at));
            if (c == null) {
                return null;
            }

            // With the AI off and all three speeds at zero, the Greyling neither chases nor walks.
            MonsterAI ai = c.GetComponent<MonsterAI>();
            if (ai != null) {
                ai.enabled = false;
            }

            c.m_speed = c.m_runSpeed = c.m_walkSpeed = 0f;
            // 50000 health lets test hits show as a loss without killing. abhb later reads 49999
            // or more as untouched.
            c.SetMaxHealth(50000f);
            c.SetHealth(50000f);
            // Wet targets are soaked at spawn rather than by rain, so the checks that need wetness
            // do not depend on the storm.
            if (wet) {
                c.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
            }

            // Tracked so that abgw, called by the chapters and by the cleanup in abgs, can remove
            // it.
            mobs.Add(c);
            return c;
        }

        internal void abgw() {
            // Null entries are skipped because a Greyling may already be gone. Each one is
            // destroyed through ZNetScene, and the list is cleared so the next chapter starts
            // empty.
            foreach (Character c in mobs) {
                if (c != null) {
                    ZNetScene.instance.Destroy(c.gameObject);
                }
            }

            mobs.Clear();
        }

        // The root body turned toward the storm and the camera brought down onto
        // the sky, so every photograph of the act frames the air over the player
        // the same way.
        internal IEnumerator abgx(Vector3 at, float dist = 3.6f, float pitch = -0.22f) {
            // Only the flat direction to the target is used. When the target is within 0.1 m
            // horizontally (squared length below 0.01), the player's forward is used instead, so
            // Normalize never gets a zero vector.
            Vector3 d = at - p.transform.position;
            d.y = 0f;
            if (d.sqrMagnitude < 0.01f) {
                d = p.transform.forward;
            }

            d.Normalize();
            // face is kept in a field because abgy writes the same rotation again just before the
            // photograph.
            face = Quaternion.LookRotation(d);
            // The look direction is the facing turned 55 degrees to the left about the vertical
            // axis. Its y is then replaced by pitch before normalizing; with pitch -0.22 the view
            // tilts about 12 degrees downward.
            Vector3 look = Quaternion.Euler(0f, -55f, 0f) * d;
            look.y = pitch;
            p.SetLookDir(look.normalized);
            p.transform.rotation = face;
            if (p.m_body != null) {
                p.m_body.rotation = face;
            }

            // The camera and the HUD are each changed only when present. The HUD's hidden state is
            // saved in hud0 before hiding, so abgy can put it back.
            if (cam0 != null) {
                cam0.m_distance = dist;
            }

            if (Hud.instance != null) {
                hud0 = Hud.instance.m_userHidden;
                Hud.instance.m_userHidden = true;
            }

            yield return W(0.5f);
            p.transform.rotation = face;
            if (p.m_body != null) {
                p.m_body.rotation = face;
            }
        }

        internal IEnumerator abgy(string name, float delay = 0.06f) {
            // Re-fixed, because the game's own update can turn the body away
            // between a chapter and the photograph that follows it.
            p.transform.rotation = face;
            if (p.m_body != null) {
                p.m_body.rotation = face;
            }

            // The shot name gets the stormlord- prefix. The HUD state and camera distance go back
            // only after the shot, so every abgx must be followed by abgy to undo its changes.
            yield return Shot("stormlord-" + name, delay);
            if (Hud.instance != null) {
                Hud.instance.m_userHidden = hud0;
            }

            if (cam0 != null) {
                cam0.m_distance = dist0;
            }
        }

        // Ride the Storm: one takeoff declares a rain as wide as the cloud, the
        // rain soaks what is under it and the rider, gliding costs follow the
        // cost rows and the rain follows the area rows.
        internal IEnumerator abgz() {
            // Starts with the Ride the Storm row and 400 flat maximum stamina; the later Rows call
            // repeats both of these alongside the new rows.
            SelfTest.Rows(SelfTest.igc(Stat.StormRide), new Mod(Stat.MaxStaminaFlat, 400, false) {
                Form = Form.Flat,
            });

            StormLord.Reset();
            Effects.RecomputeFood(p);
            yield return W(ArenaBumpsMax);
            p.AddStamina(999f);

            // The rain falls wherever it is declared, so both Greylings under the
            // cloud are soaked and the one far off is not.
            p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            // Both near Greylings are expected to get wet despite the name dryM: one stands 2 m
            // ahead and 1 m right, the other 2.5 m ahead and ArenaFlat to the left. far stands 14
            // m ahead and must stay dry.
            Character wetM = abgv(home + (fwd * 2f) + (right * 1f), false);
            Character dryM = abgv(home + (fwd * 2.5f) - (right * ArenaFlat), false);
            Character far = abgv(home + (fwd * 14f), false);
            yield return W(0.6f);

            // The marks and the takeoff and self-soak counters are taken before Jump, so every
            // later difference belongs to this one press.
            abgt();
            int take0 = StormLord.Takeoffs;
            int self0 = StormLord.SelfSoaks;
            RcBtn("Jump", true);
            // Jump stays held for about 2.6 s in 0.1 s steps, with 20 stamina added each step so
            // the climb is not cut short by running dry.
            for (float t = 0f; t < 2.6f; t += 0.1f) {
                p.AddStamina(20f); // the lift keeps costing while it rises
                yield return W(0.1f);
            }

            // declared and radius are read while still airborne; the first check needs them equal
            // within 0.05 m and the radius above 3.5 m.
            float declared = AirRain.Declared(p);
            float radius = StormLord.CloudRadius(p);
            yield return abgx(home + (fwd * 2.2f), 5.5f, -0.35f);
            yield return abgy("ride-the-storm", 0.2f);

            // Stamina: the 15% reduction applies to gliding, so the same press of
            // Jump must cost less.
            float sZero = p.GetStamina();
            yield return W(1f);
            float drain0 = sZero - p.GetStamina();
            // The new set adds 15% lower glide cost and 50% more area. After 0.4 s for the rows to
            // apply, stamina is refilled and drain1 is measured over another second.
            SelfTest.Rows(SelfTest.igc(Stat.StormRide),
                new Mod(Stat.MaxStaminaFlat, 400, false) { Form = Form.Flat },
                SelfTest.igd(Stat.CostPct, -0.15f, Subject.Glide),
                SelfTest.igd(Stat.AreaPct, 0.5f));
            yield return W(0.4f);
            p.AddStamina(999f);
            float s1 = p.GetStamina();
            yield return W(1f);
            float drain1 = s1 - p.GetStamina();

            // wider is read before Jump is released. The scaling check expects 1.5 times radius
            // within 0.1 m, so 4 m should become 6 m.
            float wider = StormLord.CloudRadius(p);
            RcBtn("Jump", false);
            yield return RcLand(p, 4f);

            // The wet states are read only after landing.
            bool wetW = StormLord.Wet(wetM);
            bool wetD = StormLord.Wet(dryM);
            bool wetF = StormLord.Wet(far);
            bool self = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);
            abgr(!Levitate.Active && StormLord.Takeoffs - take0 == 1
                  && Mathf.Abs(declared - radius) < 0.05f && radius > 3.5f,
                string.Format("Ride the Storm: one takeoff ({0}), declared rain {1:0.##} m = cloud {2:0.##} m "
                              + "(expected 1, equal, {3:0.#} m)",
                    StormLord.Takeoffs - take0, declared, radius,
                    SelfTest.igf("storm.cloud-radius")));
            abgr(wetW && wetD && !wetF && self && StormLord.SelfSoaks > self0,
                string.Format("Ride the Storm rain: under the cloud wet {0}/{1}, 14 m away {2}, the rider {3} "
                              + "(soaks {4}) (expected True/True, False, True)",
                    wetW, wetD, wetF, self, StormLord.SelfSoaks - self0));
            // The ratio divides by at least 0.01 so it never divides by zero, and drain0 must be
            // positive. A ratio within 0.08 of 0.85 passes, so drains of 10/s and 8.6/s give 0.86
            // and pass.
            abgr(drain0 > 0f && Mathf.Abs(drain1 / Mathf.Max(0.01f, drain0) - 0.85f) < 0.08f,
                string.Format("Ride the Storm stamina: {0:0.#}/s -> {1:0.#}/s with 15% reduced gliding cost "
                              + "(expected x0.85)", drain0, drain1));
            abgr(Mathf.Abs(wider - radius * 1.5f) < 0.1f,
                string.Format("Ride the Storm scaling: rain radius {0:0.##} -> {1:0.##} m with +50% area "
                              + "(expected x1.5)", radius, wider));
            abgu("Ride the Storm", StormLordFx.Cue.Clap);
            // After 0.8 s on the ground the declared rain must be exactly zero.
            yield return W(0.8f);
            abgr(AirRain.Declared(p) == 0f, string.Format(
                "Ride the Storm: landed, cloud declared {0:0.##} (expected 0 - no rain on the ground)",
                AirRain.Declared(p)));
            abgw();
        }

        // Open Sky: height over the ground is measured while gliding and widens
        // the rain, and the area row inherits exactly what was measured.
        internal IEnumerator abha() {
            SelfTest.Rows(SelfTest.igc(Stat.StormRide), SelfTest.igc(Stat.SkyReach),
                new Mod(Stat.MaxStaminaFlat, 400, false) { Form = Form.Flat });
            StormLord.Reset();
            yield return W(ArenaBumpsMax);
            p.AddStamina(999f);

            // areaKeep is the area multiplier applied to 1 before any height bonus, the baseline
            // for the live reading.
            float areaKeep = SelfTest.ige().Apply(Stat.AreaPct, 1f);

            RcBtn("Jump", true);
            for (float t = 0f; t < 2.4f; t += 0.1f) {
                p.AddStamina(20f);
                yield return W(0.1f);
            }

            // The live reach must equal ReachAt of the measured clearance, and the area must be
            // the baseline times 1 plus that reach. For example, a baseline of 1 and a reach of
            // 0.2 expect 1.2. The clearance must also exceed 1 m.
            float clearance = StormLord.Clearance(p);
            float reach0 = StormLord.Reach;
            float measured = StormLord.ReachAt(clearance);
            float areaLive = SelfTest.ige().Apply(Stat.AreaPct, 1f);
            abgr(clearance > 1f && Mathf.Abs(reach0 - measured) < 0.001f
                  && Mathf.Abs(areaLive - areaKeep * (1f + measured)) < 0.01f,
                string.Format("Open Sky: clearance {0:0.##} m -> +{1:P0} more area (expected +{2:P0}); "
                              + "area x{3:0.##} -> x{4:0.##}",
                    clearance, reach0, measured, areaKeep, areaLive));

            // The ceiling: above the reach height the bonus climbs to the cap and
            // stops there.
            abgt();
            // Forcing the clearance 3 m above the reach height must drive the bonus to exactly the
            // reach-max value. The rain must then be the cloud radius times 1 plus that cap.
            StormLord.TestClearance = SelfTest.igf("storm.reach-height") + 3f;
            yield return W(0.6f);
            float full = StormLord.Reach;
            float rFull = StormLord.CloudRadius(p);
            yield return abgx(home + (fwd * 2f), 6.5f, -0.4f);
            yield return abgy("open-sky", 0.25f);
            abgr(Mathf.Abs(full - SelfTest.igf("storm.reach-max")) < 0.001f
                  && Mathf.Abs(rFull - SelfTest.igf("storm.cloud-radius") * (1f + full)) < 0.05f,
                string.Format("Open Sky cap: clearance {0:0.#} m -> +{1:P0} (expected the cap {2:P0}); rain {3:0.##} m "
                              + "(expected {4:0.##})",
                    StormLord.TestClearance, full, SelfTest.igf("storm.reach-max"), rFull,
                    SelfTest.igf("storm.cloud-radius") * (1f + full)));
            abgu("Open Sky", StormLordFx.Cue.ReachFull);

            // The row's dependency: a widening gathered after the measurement
            // rides on the reading.
            SelfTest.Rows(SelfTest.igc(Stat.StormRide), SelfTest.igc(Stat.SkyReach),
                new Mod(Stat.MaxStaminaFlat, 400, false) { Form = Form.Flat },
                SelfTest.igd(Stat.AreaPct, 0.5f));
            // The forced clearance stays in place while +50% area goes on, so the radius must
            // apply each factor once. With a base of 4 and a cap of 0.5 that gives 4 x 1.5 x 1.5 =
            // 9 m.
            yield return W(0.6f);
            float rWide = StormLord.CloudRadius(p);
            // Here radius is the tuned base value, not a measurement.
            float radius = SelfTest.igf("storm.cloud-radius");
            abgr(Mathf.Abs(rWide - radius * 1.5f * (1f + full)) < 0.05f,
                string.Format("Open Sky scaling: rain {0:0.##} m with +50% area (expected {1:0.##}, the increase and "
                              + "the more once each)",
                    rWide, radius * 1.5f * (1f + full)));

            // A preview set built from the staff leaves the live reading alone:
            // at half height the bonus and the area follow the measurement.
            StatSet probe = staff != null
                ? Progress.Current?.StatsAsIfWorn(staff, new List<ItemDrop.ItemData>())
                : null;
            // After the preview set is built, the clearance is forced to half the reach height.
            // The live bonus must still equal ReachAt of that height, and the area must be 1.5
            // from the row times 1 plus the bonus. When staff is null, probe stays null and the
            // check fails.
            StormLord.TestClearance = SelfTest.igf("storm.reach-height") * 0.5f;
            yield return W(0.6f);
            float reach2 = StormLord.Reach;
            float area2 = SelfTest.ige().Apply(Stat.AreaPct, 1f);
            float measured2 = StormLord.ReachAt(SelfTest.igf("storm.reach-height") * 0.5f);
            abgr(probe != null && Mathf.Abs(reach2 - measured2) < 0.001f
                  && Mathf.Abs(area2 - 1.5f * (1f + measured2)) < 0.01f,
                string.Format("Open Sky after a preview set (built {0}): half height -> +{1:P0}, area x{2:0.###} "
                              + "(expected +{3:P0}, x{4:0.###})",
                    probe != null, reach2, area2, measured2, 1.5f * (1f + measured2)));
            StormLord.TestClearance = clear0;

            RcBtn("Jump", false);
            yield return RcLand(p, 4f);
            yield return W(0.6f);
            // On the ground the bonus must be exactly 0, leaving only the 1.5 from the row.
            abgr(StormLord.Reach == 0f
                  && Mathf.Abs(SelfTest.ige().Apply(Stat.AreaPct, 1f) - 1.5f) < 0.01f,
                string.Format("Open Sky: landed, bonus {0:P0}, area x{1:0.##} (expected 0%, x1.5 - the ordinary row "
                              + "only)",
                    StormLord.Reach, SelfTest.ige().Apply(Stat.AreaPct, 1f)));

            // The live row update must be far cheaper than a full recompute.
            float full_ms, fast_ms;
            // MeasureForTest is given 20 and returns both timings in ms. The fast path passes when
            // under the larger of 0.5 ms and a quarter of the full time, so 4 ms allows 1 ms and 1
            // ms full still allows 0.5 ms.
            StormLord.MeasureForTest(p, 20, out full_ms, out fast_ms);
            abgr(fast_ms < Mathf.Max(0.5f, full_ms * 0.25f),
                string.Format("Open Sky live row: full recompute {0:0.###} ms, ratio update {1:0.###} ms "
                              + "(expected far cheaper)",
                    full_ms, fast_ms));
        }

        // Will of Thunder: the chance per check, a charge target that is NOT wet
        // (the chance cannot stand in for the drenching test), the bolt that
        // follows, and the damage and range that stay in the build's hands.
        internal IEnumerator abhb() {
            SelfTest.RowsG(SelfTest.igc(Stat.ThunderWill));
            StormLord.Reset();
            yield return W(ArenaBumpsMax);

            // Read right after Reset, before any forced chance or echo window, so the tuned base
            // chance is what gets compared.
            float c = StormLord.Chance();
            abgr(Mathf.Abs(c - SelfTest.igf("storm.will-chance")) < 0.0001f,
                string.Format("Will of Thunder: chance per check {0:P0} (expected {1:P0})",
                    c, SelfTest.igf("storm.will-chance")));

            // A charge target that is NOT wet: even with the chance forced to 1,
            // nothing lands on it through a check that needs another condition.
            Character dry = abgv(home + (fwd * 4f), false);
            yield return W(0.5f);
            // Forcing the chance to 1 means any miss comes from the target, not the roll. The wait
            // of 2.2 intervals leaves room for about two checks.
            StormLord.TestChance = 1f;

            int d0 = StormLord.Discharges;
            int e0 = StormLord.Empty;
            yield return W(SelfTest.igf("storm.will-interval") * 2.2f);
            abgr(StormLord.Discharges == d0 && StormLord.Empty > e0,
                string.Format("Will of Thunder, only a dry enemy: strikes {0}, empty rolls {1} "
                              + "(expected 0, 1+ - nothing kept for later)",
                    StormLord.Discharges - d0, StormLord.Empty - e0));

            // Now the enemies that matter: one wet inside the presence, one wet
            // outside it.
            Character wetM = abgv(home + (fwd * 5f) + (right * 2f), true);
            // outside stands 4 m beyond the current presence distance along fwd from home, and it
            // is wet like wetM.
            Character outside = abgv(home + fwd * (StormLord.Presence(SelfTest.ige())
                                                   + 4f), true);
            yield return W(0.4f);
            float hp0 = wetM.GetHealth();
            float hpOut = outside.GetHealth();

            yield return abgx(wetM.GetCenterPoint(), 4.2f, -0.22f);
            abgt();
            int d1 = StormLord.Discharges;
            float t0 = Time.time;
            // Waits frame by frame for the next strike and gives up after 2.5 intervals, so the
            // photograph lands just after the bolt.
            while (StormLord.Discharges == d1
                   && Time.time - t0 < SelfTest.igf("storm.will-interval") * 2.5f) {
                yield return null;
            }

            yield return abgy("will-of-thunder", LumClipMax);
            yield return W(ArenaBumpsMax);
            float lost = hp0 - wetM.GetHealth();
            // Exactly one strike must have landed, on wetM, costing health. outside must lose
            // under 0.01, and dry, spawned at 50000, passes at 49999 or more.
            abgr(StormLord.Discharges - d1 == 1 && StormLord.LastTarget == wetM
                  && lost > 0f && Mathf.Abs(outside.GetHealth() - hpOut) < 0.01f
                  && dry.GetHealth() >= 49999f,
                string.Format("Will of Thunder: struck {0} ({1}), lost {2:0.#} of {3:0.#}; outside presence and dry "
                              + "untouched (expected the wet one, 1)",
                    StormLord.LastTarget?.m_name,
                    StormLord.Discharges - d1, lost, StormLord.LastDamage));

            // The cadence: one bolt per Will interval, about four in four
            // intervals.
            int d2 = StormLord.Discharges;
            // Four intervals plus 0.1 s should hold four strikes; 3 to 5 passes because the window
            // can start anywhere within an interval.
            float w0 = Time.time;
            yield return W(SelfTest.igf("storm.will-interval") * 4f + 0.1f);
            int struck = StormLord.Discharges - d2;
            abgr(struck >= 3 && struck <= 5,
                string.Format("Will of Thunder cadence: {0} strikes in {1:0.#} s at {2:0.#} s (expected 4 - "
                              + "fixed interval, not frames)",
                    struck, Time.time - w0, SelfTest.igf("storm.will-interval")));
            abgu("Will of Thunder", StormLordFx.Cue.Bolt);
            // The forced chance is released before the scaling rows go on.
            StormLord.TestChance = -1f;

            // Scaling: the damage with lightning damage rows, the presence with
            // nearby range rows.
            float baseDmg = StormLord.BoltDamage(p);
            float pres = StormLord.Presence(SelfTest.ige());
            SelfTest.RowsG(SelfTest.igc(Stat.ThunderWill),
                SelfTest.igd(Stat.DamagePct, 0.5f, Subject.Lightning),
                SelfTest.igd(Stat.RangePct, 0.5f, Subject.VsNear));
            yield return W(ArenaBumpsMax);
            float damage = StormLord.BoltDamage(p);
            float presence = StormLord.Presence(SelfTest.ige());
            abgr(Mathf.Abs(damage - baseDmg * 1.5f) < 0.05f
                  && Mathf.Abs(presence - pres * 1.5f) < 0.05f,
                string.Format("Will of Thunder scaling: strike {0:0.#} -> {1:0.#} with +50% lightning damage, "
                              + "presence {2:0.#} -> {3:0.#} m with +50% range (nearby) (expected x1.5, x1.5)",
                    baseDmg, damage, pres, presence));
            abgw();
        }

        // Conductive Flesh: the build-up row reads only against wet enemies, a
        // shock already on gives no extra check, the hits that do not qualify
        // are no candidates, and two first shocks at once are held to one check.
        internal IEnumerator abhc() {
            // The vs wet row of 0.4 and a plain shock row of 14 both go in, so the difference
            // between the two reads below leaves only the vs wet part.
            SelfTest.RowsG(SelfTest.igc(Stat.ThunderWill), SelfTest.igc(Stat.ConductiveFlesh),
                SelfTest.igd(Stat.AilmentBuildPct, 0.4f, Subject.Shock, Subject.VsWet),
                SelfTest.igd(Stat.AilmentBuildPct, 14f, Subject.Shock));
            StormLord.Reset();
            yield return W(ArenaBumpsMax);

            // The row's own arithmetic: vs wet adds exactly its number.
            float rows = SelfTest.ige().Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Shock, Subject.VsWet).Slotted())
                         - SelfTest.ige().Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Shock).Slotted());
            abgr(Mathf.Abs(rows - 0.4f) < 0.001f,
                string.Format("Conductive Flesh row: shock build-up against wet +{0:P0} over the plain shock rows "
                              + "(expected +40%)",
                    rows));

            // One wet Greyling, with health enough that the check reads rather
            // than kills.
            Character m = abgv(home + (fwd * 3f), true);
            m.SetMaxHealth(1500f);
            m.SetHealth(1500f);
            yield return W(0.5f);
            StormLord.TestChance = 1f; // the bolt must strike for the chain to arc

            yield return abgx(m.GetCenterPoint(), 3.6f, -0.22f);
            // Reset runs after the framing, and c0 and x0 are read after it, so the differences
            // count only the hits below.
            StormLord.Reset();
            abgt();
            int c0 = StormLord.FleshChecks;
            int x0 = StormLord.ExtraRolls;
            abhd(m); // qualifying first shock: the permission opens
            yield return W(0.05f);
            yield return abgy("conductive-flesh", 0.06f);
            bool shocked = StormLord.Shocked(m);

            // A second shock while the first still charges: no new check.
            abhd(m);
            // After 0.2 s, exactly one flesh check and one extra roll must have counted across
            // both hits.
            yield return W(0.2f);
            abgr(shocked && StormLord.FleshChecks - c0 == 1 && StormLord.ExtraRolls - x0 == 1,
                string.Format("Conductive Flesh: shocked {0}; extra checks {1}, extra rolls {2} after two hits "
                              + "(expected True, 1, 1 - a shock already on gives none)",
                    shocked, StormLord.FleshChecks - c0, StormLord.ExtraRolls - x0));
            abgu("Conductive Flesh", StormLordFx.Cue.FleshArc);

            // Not every hit: a storm bolt does not chain, and a dry enemy is no
            // candidate.
            Character m2 = abgv(home + (fwd * 3f) + (right * 2.5f), true);
            yield return W(0.4f);
            // The two hits differ only in the value given to HitFlags.Set. The first must not make
            // m2 a candidate and the second must.
            HitData boltHit = new HitData();
            HitFlags.Set(boltHit, 0x30000000);
            HitData plainHitF = new HitData();
            HitFlags.Set(plainHitF, 0x20000000);
            bool byBolt = StormLord.FleshCandidate(m2, p, boltHit);
            bool byHit = StormLord.FleshCandidate(m2, p, plainHitF);
            // The same plain hit must fail once the wet status is removed and 0.1 s has passed.
            m2.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            yield return W(0.1f);
            bool dryTarget = StormLord.FleshCandidate(m2, p, plainHitF);
            abgr(!byBolt && byHit && !dryTarget,
                string.Format("Conductive Flesh rule: storm bolt {0}, a plain hit {1}, a dry enemy {2} "
                              + "(expected False - no chain, True, False)",
                    byBolt, byHit, dryTarget));

            // The limit: one extra check at a time.
            ShockAilment.Clear(m);
            yield return W(ArenaFlat);
            int checks0 = StormLord.FleshChecks;
            int limit0 = StormLord.FleshLimited;
            Character m3 = abgv(home + (fwd * 4f) - (right * 2f), true);
            m3.SetMaxHealth(1500f);
            m3.SetHealth(1500f);
            yield return W(0.4f);
            // Reset and a second clear come just before two hits that land in the same frame. Only
            // one may raise a check, and at least one must count as held back.
            StormLord.Reset();
            ShockAilment.Clear(m);
            abhd(m);
            abhd(m3);
            yield return W(0.2f);
            abgr(StormLord.FleshChecks - checks0 == 1 && StormLord.FleshLimited - limit0 >= 1,
                string.Format("Conductive Flesh limit: two first shocks at once -> {0} check, {1} held back "
                              + "(expected 1, 1+)",
                    StormLord.FleshChecks - checks0, StormLord.FleshLimited - limit0));
            StormLord.TestChance = -1f;
            abgw();
        }

        internal void abhd(Character c) {
            // A missing or dead target counts as a failure and is reported instead of being hit.
            if (c == null || c.IsDead()) {
                bad++;
                Line("  ! Conductive Flesh: the test Greyling is gone");
                return;
            }

            // Topped up between hits, so the checking hit never kills.
            c.SetHealth(c.GetMaxHealth());
            // A player hit of 300 lightning from the player, aimed along fwd at the target's
            // centre; abhc calls this for every shock it needs.
            HitData hit = new HitData {
                m_point = c.GetCenterPoint(),
                m_dir = fwd,
                m_hitType = HitData.HitType.PlayerHit,
            };
            hit.m_damage.m_lightning = 300f;
            hit.SetAttacker(p);
            c.Damage(hit);
        }

        // Split the Sky: crit chance against wet, the shock build-up a wet crit
        // adds, and that the bonus survives the hit serializer.
        internal IEnumerator abhe() {
            SelfTest.Rows(SelfTest.igd(Stat.CritChance, 0.5f, Subject.VsWet),
                SelfTest.igc(Stat.SkySplit));
            StormLord.Reset();
            yield return W(ArenaBumpsMax);
            // vsWet reads the increased form of crit chance for the vs wet subject, which the row
            // sets to 0.5.
            float vsWet = SelfTest.ige().Alt(Stat.CritChance, Form.Inc, Subjects.Of(Subject.VsWet).Slotted());

            Character m = abgv(home + (fwd * 3f), true);
            Character dryM = abgv(home + (fwd * 3f) + (right * 2f), false);
            yield return W(0.4f);
            // Two 50 lightning hits from the player, one aimed at the wet Greyling and one at the
            // dry one.
            HitData hit = new HitData { m_point = m.GetCenterPoint() };
            hit.m_damage.m_lightning = 50f;
            hit.SetAttacker(p);
            HitData hitDry = new HitData { m_point = dryM.GetCenterPoint() };
            hitDry.m_damage.m_lightning = 50f;
            hitDry.SetAttacker(p);
            yield return abgx(m.GetCenterPoint(), 3.6f, -0.22f);
            abgt();

            // Without a crit even the wet target gives false; with a crit only the wet target
            // gives true. The shock build-up is then read from hit, the wet crit's own HitData.
            bool noCrit = StormLord.SplitForTest(m, new HitData(), false);
            bool split = StormLord.SplitForTest(m, hit, true);
            yield return abgy("split-the-sky", 0.06f);
            bool dry = StormLord.SplitForTest(dryM, hitDry, true);
            float added = CrossAilments.Read(hit, Stat.AilmentBuildPct, Subject.Shock);
            abgr(Mathf.Abs(vsWet - 0.5f) < 0.001f && !noCrit && split && !dry
                  && Mathf.Abs(added - SelfTest.igf("storm.split-buildup")) < 0.001f,
                string.Format("Split the Sky: crit chance against wet +{0:P0}; no crit {1}, wet crit {2} "
                              + "(+{3:P0} shock build-up on that hit), dry crit {4} "
                              + "(expected +50%, False, True +{5:P0}, False)",
                    vsWet, noCrit, split, added,
                    dry, SelfTest.igf("storm.split-buildup")));

            // The bonus rides the hit, not the attacker.
            ZPackage pkg = new ZPackage();
            // hit is written to a ZPackage, rewound to position 0 and read into a fresh HitData.
            // The shock build-up read back must match the value before writing.
            hit.Serialize(ref pkg);
            pkg.SetPos(0);
            HitData back = new HitData();
            back.Deserialize(ref pkg);
            float carried = CrossAilments.Read(back, Stat.AilmentBuildPct, Subject.Shock);
            abgr(Mathf.Abs(carried - added) < 0.001f,
                string.Format("Split the Sky: the bonus travels with the hit to the target's owner ({0:P0}, "
                              + "expected {1:P0})",
                    carried, added));
            abgu("Split the Sky", StormLordFx.Cue.SplitCrit);

            // And it scales: the shock build-up rows add to the bonus, in one sum.
            SelfTest.Rows(SelfTest.igc(Stat.SkySplit),
                SelfTest.igd(Stat.AilmentBuildPct, 0.5f, Subject.Shock));
            yield return W(ArenaBumpsMax);
            // scaled adds the row's 0.5 shock build-up to the bonus read earlier; a split build-up
            // of 0.25, for example, expects 0.75.
            float scaled = SelfTest.ige().Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Shock).Slotted()) + added;
            abgr(Mathf.Abs(scaled - (0.5f + SelfTest.igf("storm.split-buildup"))) < 0.001f,
                string.Format("Split the Sky scaling: shock build-up of a wet crit {0:P0} "
                              + "(expected {1:P0}, one sum)",
                    scaled, 0.5f + SelfTest.igf("storm.split-buildup")));
            abgw();
        }

        // Echo of the Storm: a trinket activation opens a window that adds to
        // the chance per check.
        internal IEnumerator abhg() {
            SelfTest.RowsG(SelfTest.igc(Stat.ThunderWill), SelfTest.igc(Stat.StormEcho));
            StormLord.Reset();
            yield return W(ArenaBumpsMax);
            // base0 is the chance with Will of Thunder alone, before any window opens.
            float base0 = StormLord.Chance();

            yield return abgx(home + (fwd * 3f), 3.6f, -0.22f);
            abgt();
            int e0 = StormLord.Echoes;

            // The real open: adrenaline filled past its maximum pops the trinket.
            p.m_adrenaline = 0f;
            p.AddAdrenaline(p.GetMaxAdrenaline() + 1f);
            yield return W(0.05f);
            yield return abgy("echo-of-the-storm", 0.06f);
            float up = StormLord.Chance();
            float left = StormLord.EchoLeft;
            // The expected chance is clamped to 0..1, so a base of 0.8 with an echo of 0.3 expects
            // 1, not 1.1. The Echoes counter must rise by exactly one and the window must have
            // time left.
            abgr(StormLord.Echoes - e0 == 1
                  && Mathf.Abs(up - Mathf.Clamp01(base0 + SelfTest.igf("storm.echo-chance"))) < 0.0001f
                  && left > 0f,
                string.Format("Echo of the Storm: trinket pop -> window {0}, chance {1:P0} -> {2:P0}, {3:0.#} s "
                              + "(expected 1, +{4:P0})",
                    StormLord.Echoes - e0, base0, up, left, SelfTest.igf("storm.echo-chance")));

            // Extend, not stack: a second activation inside the window resets the
            // clock and adds nothing.
            yield return W(1f);
            // Called 1 s into the window. EchoLeft may be at most 0.2 s below its earlier reading:
            // a refresh meets this, a clock left running (about 1 s lower) does not.
            StormLord.Echo(p);
            abgr(Mathf.Abs(StormLord.Chance() - up) < 0.0001f && StormLord.EchoLeft > left - 0.2f,
                string.Format("Echo of the Storm: a second activation refreshes ({0:0.#} s) and does not stack ({1:P0})",
                    StormLord.EchoLeft, StormLord.Chance()));
            abgu("Echo of the Storm", StormLordFx.Cue.Echo);

            // Scaling: the window length scales with the buff rows.
            SelfTest.RowsG(SelfTest.igc(Stat.ThunderWill), SelfTest.igc(Stat.StormEcho),
                SelfTest.igd(Stat.BuffDurationPct, 0.5f));
            yield return W(ArenaBumpsMax);
            // Under the new rows Echo is called directly, and the window must be 1.5 times the
            // tuned seconds within 0.1 s.
            StormLord.Echo(p);
            float span = StormLord.EchoLeft;
            abgr(Mathf.Abs(span - SelfTest.igf("storm.echo-seconds") * 1.5f) < 0.1f,
                string.Format("Echo of the Storm scaling: {0:0.#} s -> {1:0.#} s with +50% buff duration (expected x1.5)",
                    SelfTest.igf("storm.echo-seconds"), span));
            // Adrenaline is set back to zero so the next chapter starts from an empty meter.
            p.m_adrenaline = 0f;
        }

        // One blow of 100 blunt from the given attacker on the player, wet or
        // dry, with the rune shield emptied first; returns the health it cost.
        internal float abhi(Character from, bool wetMe, ref bks a) {
            // The player's wet state is set as asked before the blow lands.
            if (wetMe) {
                p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
            } else {
                p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            }

            // Emptying the rune shield lets the whole blow reach health; the earlier amount is
            // kept only for the printed line.
            float pool = EnergyShield.Current;
            EnergyShield.Current = 0f;
            float before = p.GetHealth();
            // Not dodgeable, not blockable and with zero stagger, so the loss depends only on what
            // reduces the damage.
            HitData hit = new HitData {
                m_point = p.GetCenterPoint(),
                m_dir = -fwd,
                m_hitType = HitData.HitType.EnemyHit,
                m_dodgeable = false,
                m_blockable = false,
            };
            hit.m_damage.m_blunt = 100f;
            hit.m_staggerMultiplier = 0f;
            hit.SetAttacker(from);
            p.Damage(hit);
            float lost = before - p.GetHealth();
            // lost is health before minus after. Health is then refilled so repeated calls each
            // start full.
            p.SetHealth(p.GetMaxHealth());
            // The label compares from against a.wetM and a.dryM; any other attacker is printed as
            // wet far.
            Line(string.Format("    hit from {0}, you {1}: {2}; rune shield before {3:0.#} of {4:0.#} (emptied)",
                from == a.wetM ? "wet near" : from == a.dryM ? "dry near" : "wet far",
                wetMe ? "wet" : "dry", StormLord.LastProbe, pool,
                EnergyShield.Max));
            return lost;
        }

        /// <summary>
        /// Runs only the incoming mitigation on a 100 blunt hit from the given attacker, with no
        /// Damage call, and returns the blunt left afterwards. ArmorPen.Pending is saved before and
        /// written back after, so the probe leaves it as it was.
        /// </summary>
        internal float abhj(Character from) {
            HitData hit = new HitData { m_hitType = HitData.HitType.EnemyHit };
            hit.m_damage.m_blunt = 100f;
            hit.SetAttacker(from);
            float pen0 = ArmorPen.Pending;
            Effects.MitigateIncoming(p, hit, SelfTest.ige(), from, 0f);
            ArmorPen.Pending = pen0;
            return hit.m_damage.m_blunt;
        }
    }
}
