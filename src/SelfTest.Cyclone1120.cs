/*
 * Runs one coroutine check of the spinning technique, first on a polearm and then on a sword. It
 * stages a stamina row, a board holding only the cyclone gem and four dummies around the player.
 * It then holds the attack through a test flag while sampling animator speed, position and heading
 * every frame. Each phase reads Cyclone and CycloneLoop counters before and after, so only deltas
 * are judged. The finally block undoes shared state (hold flag, dummies, dev affixes, board), and
 * the closing line reports acBad, zeroed at the start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Gems;

namespace PassiveTree
{
    // Each check stages its own mods, performs the thing that changed, and reads the result as
    // numbers.
    public static partial class SelfTest
    {
        private static IEnumerator Cyclone1120Step(Player p)
        {
            // Paired with ErrStop on the last line, whose text ends the result line.
            ErrStart();
            acBad = 0;
            // Extra maximum stamina so the long holds can be paid for; the same single row is set
            // again before the sword phase.
            var mSpd = new Mod(Stat.MaxStaminaFlat, 500f);
            Clear(p);
            Rows(mSpd);
            p.SetGodMode(true);
            yield return ToArena(p);
            // Read before the try so finally can put the board back; a null snapshot means a fresh
            // board is set instead.
            var snap = GemPlayer.Raw;
            var got = new List<Character>();
            try
            {
                // Every TestSet here, including the restore in finally, is followed by Invalidate
                // and SchemeChanged.
                GemPlayer.TestSet(GbBoard(new[] { (GbAt(0, 0).Id, "tech-cyclone") }));
                GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
                yield return W(0.5f);
                var sw = Give(p, "AtgeirIron");
                yield return Wield(p, sw, 4f);
                AltAttacks.Refresh();
                yield return W(0.2f);
                Ac(Cyclone.Is(sw.m_shared.m_attack), "the atgeir's attack is the cyclone: " + AltAttacks.MadeBy(sw.m_shared.m_attack)?.Id);

                // The dummies are around the player, so the turn hits all of them.
                var fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
                // Angles 45, 135, 225 and 315 degrees from forward at 2.2 m put one dummy on each
                // diagonal, none straight ahead.
                for (int i = 0; i < 4; i++)
                    got.Add(ArFoe(p, Quaternion.AngleAxis(45f + 90f * i, Vector3.up) * fwd, 2.2f));
                yield return W(0.6f);
                p.SetLookDir(fwd);
                yield return W(0.2f);
                // Index-aligned with got; each entry is compared with the same dummy's health
                // after the spin.
                var hp0 = got.Select(c => c.GetHealth()).ToArray();
                var t0 = Cyclone.Turns;
                var l0 = CycloneLoop.Loops;
                p.AddStamina(1000f);
                var stam0 = p.GetStamina();
                // Every phase clears TestHold before waiting for the attack to end, and finally
                // clears it again.
                Cyclone.TestHold = true;
                p.StartAttack(null, false);
                var t = Time.time;
                var spun = false; var mult = 0f;
                float animMin = 0f, animMax = 0f; int animN = 0;
                float wind = 0f, far = 0f; int nWind = 0, nFar = 0;
                var loop = p.GetComponent<CycloneLoop>();
                float drift = 0f; bool turned = false;
                var startPos = p.transform.position;
                float lowMin = 99f; int missed = 0;
                while (Time.time - t < 4f)
                {
                    spun |= Cyclone.Spinning;
                    mult = Mathf.Max(mult, p.m_animator.speed);
                    if (Cyclone.Spinning && p.InAttack()) lowMin = Mathf.Min(lowMin, p.m_animator.speed);

                    // The spin's own pace is seen on the animator speed: the pace at which the clip is played.
                    var st = p.m_animator.GetCurrentAnimatorStateInfo(0);
                    // Only frames in the spin clip and not blending are sampled. Below 0.44
                    // normalized time counts as wind-up, and 0.44 to 0.655 as the spin window.
                    if (st.shortNameHash == Cyclone.AnimHash && !p.m_animator.IsInTransition(0))
                    {
                        // Despite its name, animMin keeps the highest speed seen during the
                        // wind-up.
                        if (st.normalizedTime < 0.44f) animMin = Mathf.Max(animMin, p.m_animator.speed);
                        else if (st.normalizedTime < 0.655f)
                        {
                            animMax += p.m_animator.speed; animN++;
                            var at2 = Time.time - t;
                            // Spin-window samples from 0.8 to 1.8 s go to wind, and those after 3
                            // s go to far; both are averaged after the loop.
                            if (at2 > 0.8f && at2 < 1.8f) { wind += p.m_animator.speed; nWind++; }
                            else if (at2 > 3f) { far += p.m_animator.speed; nFar++; }
                        }
                    }

                    // At most three snapshots: the first after 1 s, then one every LumShare
                    // seconds. missed++ both names and counts them.
                    if (missed < 3 && Cyclone.Spinning && Time.time - t > 1f + missed * LumShare)
                        Snap("cyclone-spin-" + missed++);

                    // After two seconds the body is turned 90 degrees; the spin keeps its own heading.
                    if (!turned && Time.time - t > 2f)
                    {
                        // Heading is read before the body turns, and one frame is yielded so the
                        // spin can react. A drift near 90 would mean the spin followed the body.
                        var heading = p.m_animator.transform.eulerAngles.y + loop.Extra;
                        p.transform.rotation = Quaternion.AngleAxis(90f, Vector3.up) * p.transform.rotation;
                        yield return null;
                        drift = Mathf.Abs(Mathf.DeltaAngle(heading, p.m_animator.transform.eulerAngles.y + loop.Extra));
                        turned = true;
                    }
                    yield return null;
                }
                // Straight-line distance from the start, so walking in a circle back to the start
                // would fail.
                var moved = Vector3.Distance(startPos, p.transform.position);
                Ac(moved > 1.5f && Cyclone.Walking != Vector3.zero,
                    $"spinning, you walk where you look: {moved:0.#} m in 4 s (standing still is not allowed)");
                Ac(lowMin > 0.1f, $"no hit-stop freeze frames while spinning: animator speed never below {lowMin:0.##}");
                Ac(turned && drift < 15, $"the body turned 90°, the spin held its own heading: drift {drift:0.#}°");

                // Mathf.Max(1, n) avoids dividing by zero when no frame fell in the window; the
                // average then stays 0 and the check fails.
                animMax /= Mathf.Max(1, animN);
                // For example, a wind-up peak of 1.2 passes only if the spin average is below 0.8.
                Ac(animN > 0 && animMin > animMax * 1.5f, $"attack speed only in the spin: wind-up at the clip's pace {animMin:0.##}, the spin {animMax:0.##} (×{Cyclone.SpeedMore})");
                wind /= Mathf.Max(1, nWind); far /= Mathf.Max(1, nFar);
                Ac(nWind > 0 && nFar > 0 && far > wind * LumShare, $"the spin keeps its pace turn after turn: {wind:0.##} in the first second, {far:0.##} in the last");
                var spent = stam0 - p.GetStamina();
                Ac(spun && p.m_nview.GetZDO().GetBool("pt.cyclone"), $"spinning while held: {spun}, ZDO {p.m_nview.GetZDO().GetBool("pt.cyclone")}");
                // Needs at least 2 new loops and 3 new turns within the 4 s hold.
                Ac(CycloneLoop.Loops - l0 >= 2 && Cyclone.Turns - t0 >= 3, $"looped {CycloneLoop.Loops - l0} times, {Cyclone.Turns - t0} turns in 4 s (anim speed up to {mult:0.##})");
                bool allHit = true;
                // A dummy that is gone counts as not hit, so allHit fails.
                for (int i = 0; i < got.Count; i++) allHit &= got[i] != null && got[i].GetHealth() < hp0[i];
                Ac(allHit, "every enemy around was hit: " + string.Join(AgComma, got.Select((c, i) => c.GetName() + "=" + c.GetHealth().ToString("0"))));
                // For example, an attack cost of 20 needs more than 30 stamina spent over the
                // hold.
                Ac(spent > sw.m_shared.m_attack.m_attackStamina * 1.5f, $"stamina every second: {spent:0} spent in 4 s (attack {sw.m_shared.m_attack.m_attackStamina:0})");
                // With no area rows, the last radius must match the base radius within 0.05 m.
                Ac(Mathf.Abs(Cyclone.LastRadius - Cyclone.Radius) < 0.05f, $"radius {Cyclone.LastRadius:0.##} m without area rows");
                Cyclone.TestHold = false;

                // Waits at most 3 s for the release; the check below fails if the spin is still
                // running.
                t = Time.time;
                while ((p.InAttack() || Cyclone.Spinning) && Time.time - t < 3f) yield return null;
                Ac(!Cyclone.Spinning && !p.InAttack(), $"let go: the spin ends (in attack {p.InAttack()})");

                // t2578: a cast right after a spin has ended must spin at full pace, not at the pace
                // left over from the last spin's tail.
                Effects.AnimBase = ArenaBumpsMax;
                // Sets the animator speed by hand before the cast, so any pace carried over would
                // show in the samples.
                p.m_animator.speed = ArenaBumpsMax;
                p.AddStamina(1000f);
                Cyclone.TestHold = true;
                var started = p.StartAttack(null, false);
                t = Time.time;
                float again = 0, nAgain = 0;
                while (Time.time - t < 2f)
                {
                    var st2 = p.m_animator.GetCurrentAnimatorStateInfo(0);
                    // Only samples after 0.8 s and inside the spin window. The average must exceed
                    // 0.85 of the first spin's early average.
                    if (Time.time - t > 0.8f && st2.shortNameHash == Cyclone.AnimHash && !p.m_animator.IsInTransition(0)
                        && st2.normalizedTime >= 0.44f && st2.normalizedTime < 0.655f) { again += p.m_animator.speed; nAgain++; }
                    yield return null;
                }
                Cyclone.TestHold = false;
                again /= Mathf.Max(1, nAgain);
                Ac(started && nAgain > 0 && again > wind * 0.85f, $"t2578 cast again right after the last spin (its tail's pace 0.3 left on): started {started}, the spin {again:0.##} (the first {wind:0.##})");
                t = Time.time;
                while ((p.InAttack() || Cyclone.Spinning) && Time.time - t < 3f) yield return null;
                // Adds +100% increased area next to the stamina row. The radius then has to exceed
                // Radius × ArenaFlat and at least one new turn must happen.
                Rows(mSpd, new Mod(Stat.AreaPct, 1f) { Form = Form.Inc });
                yield return W(ArenaBumpsMax);
                Cyclone.TestHold = true;
                p.AddStamina(1000f);
                p.StartAttack(null, false);
                var turnsArea = Cyclone.Turns;
                yield return W(2.5f);
                Cyclone.TestHold = false;
                Ac(Cyclone.Turns > turnsArea && Cyclone.LastRadius > Cyclone.Radius * ArenaFlat,
                    $"+100% area: radius {Cyclone.LastRadius:0.##} m ({Cyclone.Turns - turnsArea} turns)");
                t = Time.time;
                while (p.InAttack() && Time.time - t < 3f) yield return null;
                // Drops the area row so the sword phase runs with only the stamina row.
                Rows(mSpd);
                var sw2 = Give(p, "SwordIron");
                yield return Wield(p, sw2, 4f);
                AltAttacks.Refresh();
                yield return W(ArenaBumpsMax);
                var turnsSword = Cyclone.Turns;
                Cyclone.TestHold = true;
                p.AddStamina(1000f);
                p.StartAttack(null, false);
                yield return W(2.5f);
                Cyclone.TestHold = false;
                // Passes only if the sword's attack is the cyclone and it makes at least 2 turns.
                Ac(Cyclone.Is(sw2.m_shared.m_attack) && Cyclone.Turns - turnsSword >= 2, $"a sword spins: {Cyclone.Turns - turnsSword} turns");
                t = Time.time;
                while (p.InAttack() && Time.time - t < 3f) yield return null;
                // The kit's returned text is added to the final message.
                var kitOut = DevKits.RunKit(p, "cyclone");
                yield return W(ArenaFlat);

                // After the kit runs, it expects the atgeir equipped, the gem working and exactly
                // five non-player characters.
                var atgeir = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "AtgeirIron");
                var dummies = Character.GetAllCharacters().Count(c => c != null && !c.IsPlayer());
                var inHands = atgeir != null && p.IsItemEquiped(atgeir);
                Ac(inHands && GemTechniques.On("tech-cyclone") && dummies == 5,
                    string.Format("pt_cyclone: atgeir in hands {0}, gem working {1}, {2} dummies\n{3}", inHands, GemTechniques.On("tech-cyclone"), dummies, kitOut));
            }
            finally
            {
                Cyclone.TestHold = false;
                // The Unity truth test on c skips dummies that were already destroyed.
                foreach (var c in got) if (c) ZNetScene.instance.Destroy(c.gameObject);
                Dummy.Clear();
                Progress.DevAffixes.Clear(); Progress.DevAffixesChanged();
                if (snap != null) GemPlayer.TestSet(BoardState.Parse(snap));
                else GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
            }

            // Runs after the finally block, so only when the coroutine reaches its end.
            Clear(p);
            Rows();
            Line("  cyclone1120: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
