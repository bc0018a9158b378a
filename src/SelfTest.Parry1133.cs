/*
 * Runs a coroutine self-test of shield parries against pairs of elite enemies. It hooks blocking,
 * stagger, damage, player controls and attack triggering through its own Harmony instance, so the
 * hook methods can raise shared counters such as p33Parries, p33Staggers and p33Thorns. It sets
 * the parry rows, equips a shield and a sword, then runs three phases of twenty rounds: two hits
 * in one frame, two hits one frame apart, and two enemies really swinging. Each phase reports
 * counter deltas against a snapshot taken at its start. The finally block removes the patches,
 * rows and spawned characters before the log is saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator Parry1133(Player p)
        {
            ErrStart();
            // A distinct Harmony id lets UnpatchSelf in the finally block remove only these
            // patches.
            var har = new Harmony("pov.selftest.parry1133");
            var list = new List<Character>();
            try
            {
                try
                {
                    // Priority.First on the prefix and Priority.Last on the postfix make these
                    // hooks run before and after any other patches of BlockAttack.
                    har.Patch(AccessTools.Method(typeof(Humanoid), "BlockAttack"),
                        new HarmonyMethod(typeof(SelfTest), "P33Pre") { priority = Priority.First },
                        new HarmonyMethod(typeof(SelfTest), "P33Post") { priority = Priority.Last });
                    har.Patch(AccessTools.Method(typeof(Character), "RPC_Stagger"), null,
                        new HarmonyMethod(typeof(SelfTest), "P33Stagger"));
                    har.Patch(AccessTools.Method(typeof(Character), "Damage"),
                        new HarmonyMethod(typeof(SelfTest), "P33Damage") { priority = Priority.First });
                    har.Patch(AccessTools.Method(typeof(Player), "SetControls"),
                        new HarmonyMethod(typeof(SelfTest), "P33Ctl") { priority = Priority.Last });
                    har.Patch(AccessTools.Method(typeof(Attack), "OnAttackTrigger"),
                        new HarmonyMethod(typeof(SelfTest), "P33Trigger") { priority = Priority.First });
                }
                catch (Exception e) { Line("  ! patches: " + e.Message); }
                // Thirty flat thorns, the three parry passives and a 0.5 reflect are set; the rows
                // line below reads them back from Progress.Current.
                Clear(p);
                Rows(Quiet(new Mod(Stat.Thorns, 30f, false) { Form = Form.Flat }, new Mod(Stat.ParryStunArea, 1f, false),
                    new Mod(Stat.ParryThorns, 1f, false), new Mod(Stat.ParryDoubleThorns, 1f, false), new Mod(Stat.ReflectPct, 0.5f, false)));
                var shield = Give(p, "ShieldBronzeBuckler");
                var dud = Give(p, "SwordIron");
                yield return Wield(p, shield, 4f);
                yield return Wield(p, dud, 4f);
                yield return W(0.6f);
                // The null-conditional chain prints false and 0 instead of throwing when there is
                // no current progress.
                var ser = Progress.Current?.Stats;
                Line(string.Format("  rows: stunning answer {0}, thornburst {1}, barbed riposte {2}, thorns {3:0.#}, reflect {4:0.##}",
                    B(ser?.Has(Stat.ParryStunArea) == true), B(ser?.Has(Stat.ParryThorns) == true), B(ser?.Has(Stat.ParryDoubleThorns) == true),
                    Combat.Thorns.Amount(ser), ser?.Get(Stat.ReflectPct) ?? 0f));
                var fwd = Fwd(p); var right = Right(p);
                // SpawnPair refills A, Bd and side by ref each round.
                Character A = null, Bd = null;
                List<Character> side = null;
                foreach (var label in new[] { "same frame", "next frame", "real attacks" })
                {
                    // These snapshots make every phase report deltas rather than totals since the
                    // test began.
                    int p33s0 = p33Parries, p33t0 = p33Staggers, p33n0 = p33Thorns;
                    int e0 = errCount, g0 = GuardCount("parry: block response");
                    int exn = 0, cout = 0, cnt2 = 0;
                    float worst = 0f;
                    for (int cnt = 0; cnt < 20; cnt++)
                    {
                        // This is true for rounds 3, 7, 11, 15 and 19, so five rounds per phase
                        // feed the killed count in cnt2.
                        bool tell = cnt % 4 == 3;
                        SpawnPair(tell, p, list, fwd, right, ref A, ref Bd, ref side);
                        // The real-attack phase waits 0.8 s instead of 0.35 s before the round
                        // starts.
                        yield return W(label == "real attacks" ? 0.8f : 0.35f);
                        if (A == null || Bd == null) { Line("  ! could not spawn Draugr_Elite"); break; }
                        p.AddStamina(p.GetMaxStamina());
                        // blk holds the parry count before this round, and the round counts as
                        // fully parried once it rises by two.
                        int blk = p33Parries; float start = Time.realtimeSinceStartup;
                        if (label == "same frame")
                        {
                            FaceT(p, A, Bd, side);
                            try { p.Damage(Hit(A, p, fwd, right)); p.Damage(Hit(Bd, p, fwd, right)); }
                            catch (Exception e) { exn++; Line("  ! " + label + " #" + cnt + ": " + e.GetType().Name + ": " + e.Message); }
                        }
                        else if (label == "next frame")
                        {
                            FaceT(p, A, Bd, side);
                            try { p.Damage(Hit(A, p, fwd, right)); }
                            catch (Exception e) { exn++; Line("  ! " + label + " #" + cnt + " first: " + e.GetType().Name + ": " + e.Message); }
                            worst = Mathf.Max(worst, Time.realtimeSinceStartup - start);
                            // Yielding null waits exactly one frame between the two hits, and
                            // start is reset so each hit call is timed alone.
                            yield return null;
                            FaceT(p, A, Bd, side);
                            start = Time.realtimeSinceStartup;
                            try { if (Bd != null) p.Damage(Hit(Bd, p, fwd, right)); }
                            catch (Exception e) { exn++; Line("  ! " + label + " #" + cnt + " second: " + e.GetType().Name + ": " + e.Message); }
                        }
                        else
                        {
                            // p33Swing and p33Hold are cleared after the swing and again in
                            // finally, so a break or exception does not leave them set.
                            p33Swing.Clear(); p33Swing.Add(A); p33Swing.Add(Bd); p33Hold = true;
                            foreach (var z in new[] { A, Bd })
                            {
                                // Zeroing y turns the enemy only around the vertical axis, and the
                                // 0.01 squared-distance check (0.1 m) avoids normalizing a
                                // near-zero vector.
                                var d = (p.transform.position - z.transform.position); d.y = 0;
                                if (d.sqrMagnitude > 0.01f) { z.transform.rotation = Quaternion.LookRotation(d.normalized); z.SetLookDir(d.normalized, 0f); }
                            }
                            try { ((Humanoid)A).StartAttack(p, false); ((Humanoid)Bd).StartAttack(p, false); }
                            catch (Exception e) { exn++; Line("  ! " + label + " #" + cnt + " start: " + e.GetType().Name + ": " + e.Message); }
                            var t0 = 0f;
                            // This polls every 0.05 s for up to 2.2 s, about 44 polls, and stops
                            // early once two parries are counted.
                            while (t0 < 2.2f && p33Parries - blk < 2)
                            {
                                yield return W(0.05f); t0 += 0.05f;
                            }
                            p33Hold = false; p33Swing.Clear();
                            // Resetting start after the wait keeps the polling time out of the
                            // slowest-hit figure.
                            start = Time.realtimeSinceStartup;
                        }
                        worst = Mathf.Max(worst, Time.realtimeSinceStartup - start);
                        // A round is counted when it adds at least two parries.
                        if (p33Parries - blk >= 2) cout++;
                        yield return W(0.15f);
                        if (tell)
                        {
                            // The Unity null comparison also treats a destroyed character as gone.
                            if (A == null || A.IsDead()) cnt2++;
                            if (Bd == null || Bd.IsDead()) cnt2++;
                        }
                    }
                    int ec = errCount - e0; int bc = GuardCount("parry: block response") - g0;
                    // A phase passes with no exceptions, no new logged errors, no guard catches
                    // and every call under one second; only the two scripted phases also need
                    // 20/20.
                    bool ok = exn == 0 && ec == 0 && bc == 0 && worst < 1f && (label == "real attacks" ||
                        cout == 20);
                    Line(string.Format("  {0}: rounds with both hits parried {1}/20, parries {2}, staggers {3}, thorn hits {4}, frail draugr killed {5}, ",
                            label, cout, p33Parries - p33s0, p33Staggers - p33t0, p33Thorns - p33n0, cnt2)
                        + string.Format("exceptions thrown {0}, logged errors {1}, caught in the parry answer {2}, slowest hit call {3:0} ms ",
                            exn, ec, bc, worst * 1000f)
                        + "(expected " + (label == "real attacks" ? "parries > 0" : "20/20") + ", staggers > 0, thorn hits > 0, 0 exceptions, 0 errors, 0 caught, < 1000 ms)"
                        + (ok ? "" : "  ! FAIL"));
                    // Blocking is cleared so the next phase does not start already blocking.
                    p.m_blocking = false;
                    yield return W(0.4f);
                }
            }
            finally
            {
                // This runs whether the phases end normally or throw.
                p33Hold = false;
                p33Swing.Clear();
                p33Mine.Clear();
                har.UnpatchSelf();
                Rows(Array.Empty<Mod>());
                Gone(list);
            }
            Line("  errors: " + ErrStop());
            // The log is written after cleanup, and a failed write is ignored.
            try { File.WriteAllText(ntBase + "-parry1133.txt", nt.ToString()); }
            catch { }
        }
    }
}
