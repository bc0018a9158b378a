/*
 * Two coroutine self-tests check that spores are made and that they burst, both driven through a
 * Player. Go puts the player in the arena in god mode and places a dummy behind them. It grants
 * the SporeOnImpact row, then checks that a sword swing into the ground, a sledge slam and a
 * downward arrow each raise CreatedTargets.Made. Its finally block removes the dummy, fades
 * leftover spores and clears the rows. SporeBurst places a spore before the player, swings fists
 * and then an iron sword at it, writes a PASS/FAIL report to Out if set, and quits the
 * application. Each test counts failures in a local tally rather than stopping at the first one.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator Go(Player p)
        {
            ErrStart();
            List<Character> dummies = new();
            int bad = 0;
            // Logs and captures each check, and only bumps the failure tally, so one failed check
            // never ends the run.
            void Expect(bool ok, string what)
            {
                Line(Str.Check + " " + what);
                Capture(what);
                if (!ok) bad++;
            }
            // Counts live spore-kind entries in CreatedTargets.All, skipping null entries.
            int Alive()
            {
                return System.Linq.Enumerable.Count(CreatedTargets.All, t => t != null && t.Kind == CreatedKind.Spore);
            }

            // The cleanup in finally also runs if a step throws, so dummies, spores and rows don't
            // leak into later tests.
            try
            {
                Clear(p);
                Rows();               // no sowstrike at all, to start with
                p.SetGodMode(true);
                yield return ToArena(p);

                // an enemy stands 8 m behind me
                Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
                dummies.Add(GhostDummy(p.transform.position - fwd * 8f, fwd));
                Rows(new Mod(Stat.SporeOnImpact, 1f) { Form = Form.Flat });
                yield return W(0.6f);
                Line("  in combat " + Spores.InCombat(p) + ", has the row " + Progress.Current.Stats.Has(Stat.SporeOnImpact) + ", spore prefab life " + CreatedTargets.Life(CreatedKind.Spore, p).ToString("0.0") + " s");

                // --- how the sword's one gets made happens: swung into the ground of the arena ---
                ItemDrop.ItemData sword = Give(p, "SwordIron");
                yield return Wield(p, sword);
                // Counter snapshots, so the differences taken after the swing count only spores
                // from this attack.
                int spored = CreatedTargets.Made;
                int gone = CreatedTargets.Expired;
                p.transform.rotation = Quaternion.LookRotation(fwd);
                // Tilts the aim down: for fwd (0,0,1) this gives (0,-0.8,1) normalized, about 39°
                // below horizontal, so the swing meets the arena floor.
                p.SetLookDir((fwd - Vector3.up * 0.8f).normalized);
                p.StartAttack(null, false);
                yield return W(1.3f);
                // Made is read at 1.3 s, then Alive is read 1.5 s later to see that spores outlive
                // the swing; the expired count is only reported, not tested.
                int fromSword = CreatedTargets.Made - spored;
                yield return W(1.5f);
                Expect(fromSword > 0 && Alive() > 0, "t2224 sword into the ground: spores made " + fromSword + ", alive 1.5 s later " + Alive() + ", expired " + (CreatedTargets.Expired - gone) + " (expected 1+, 1+)");
                yield return Shot("sowstrike-sword");

                // --- a sledge hits the ground: a sledge's wide slam is points across it ---
                ItemDrop.ItemData sledge = Give(p, "SledgeIron");
                yield return Wield(p, sledge);
                // Refills stamina after the sword swing so the sledge attack isn't held back by a
                // drained bar.
                p.AddStamina(999f);
                spored = CreatedTargets.Made;
                // Turns 60° about the vertical axis from the sword's heading before the slam.
                p.transform.rotation = Quaternion.LookRotation(Quaternion.Euler(0, 60, 0) * fwd);
                p.StartAttack(null, false);
                yield return W(1.6f);
                Expect(CreatedTargets.Made > spored, "t2224 sledge slam: spores made " + (CreatedTargets.Made - spored) + " (expected 1+)");

                // --- a projectile into the ground: an arrow shot down in front of the shooter ---
                ItemDrop.ItemData bow = Give(p, "BowFineWood");
                ItemDrop.ItemData arrow = p.GetInventory().AddItem("ArrowWood", 20, 1, 0, 0L, "");
                yield return Wield(p, bow);
                // The projectile prefab comes from the arrow's attack, falling back to the bow's
                // own attack if the arrow has none.
                GameObject proj = arrow?.m_shared?.m_attack?.m_attackProjectile ?? bow?.m_shared?.m_attack?.m_attackProjectile;
                spored = CreatedTargets.Made;
                if (proj != null)
                {
                    Vector3 pos = p.GetEyePoint() + Quaternion.Euler(0, -60, 0) * fwd * 0.6f;
                    // Heading is fwd turned -60°, dropped by 0.6 and normalized, about 31° below
                    // horizontal, so the arrow lands near the shooter.
                    Vector3 dir = (Quaternion.Euler(0, -60, 0) * fwd * 1f - Vector3.up * 0.6f).normalized;
                    Projectile pr = UnityEngine.Object.Instantiate(proj, pos, Quaternion.LookRotation(dir)).GetComponent<Projectile>();
                    HitData hit = new();
                    hit.m_damage.m_pierce = 10f;
                    hit.SetAttacker(p);
                    // Since dir is unit length, the launch speed equals SweepRadius.
                    pr.Setup(p, dir * SweepRadius, 0f, hit, bow, arrow);
                }
                yield return W(ArenaFlat);
                // A missing prefab fails this check outright, since no arrow was fired.
                Expect(proj != null && CreatedTargets.Made > spored, "t2224 arrow into the ground: spores made " + (CreatedTargets.Made - spored) + " (projectile " + (proj != null ? proj.name : AgNone) + "; expected 1+)");
                Line("  spores alive " + Alive() + ", limit " + CreatedTargets.Limit(CreatedKind.Spore, p));
            }
            finally
            {
                // --- done ---
                foreach (Character d in dummies) Gone(d);
                // Walks a snapshot list, so the loop is unaffected by any change Fade makes to
                // CreatedTargets.All.
                foreach (CreatedTarget t in System.Linq.Enumerable.ToList(CreatedTargets.All)) if (t != null && t.Kind == CreatedKind.Spore) CreatedTargets.Fade(t, false);
                Rows();
                Clear(p);
            }
            // Runs after the cleanup; ErrStop closes the error capture opened by ErrStart.
            Line("  sowstrike: " + (bad == 0 ? "OK" : bad + " problem(s)") + "; errors: " + ErrStop());
        }

        private static IEnumerator SporeBurst(Player p)
        {
            StringBuilder sb = new();
            void Log(string s)
            {
                sb.AppendLine(s);
            }

            // Errors from god mode are ignored so the burst test still runs.
            try { p.SetGodMode(true); } catch { }
            Clear(p);
            yield return new WaitForSecondsRealtime(1f);

            int fails = 0;
            // A null entry means no weapon is given, so that pass uses fists.
            foreach (string weapon in new string[] { null, "SwordIron" })
            {
                if (weapon != null)
                {
                    ItemDrop.ItemData item = Give(p, weapon);
                    if (item != null) p.EquipItem(item, true);
                }
                yield return new WaitForSecondsRealtime(0.6f);

                // a spore on the ground just in front of the player
                Vector3 fwd = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
                Vector3 at = p.transform.position + fwd * 1.4f;
                // Snaps the spore to terrain height when the zone system can give it; otherwise it
                // keeps the player's height.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ground)) at.y = ground;
                CreatedTarget spore = CreatedTargets.Create(CreatedKind.Spore, at, 10f, p);
                if (spore == null)
                {
                    Log((weapon ?? "fists") + ": no spore made -> FAIL");
                    fails++;
                    continue;
                }
                // Writes 120 into the spore's networked life value, so it doesn't expire during up
                // to four swings.
                spore.View.GetZDO().Set("pt.ct.life", 120f);
                SphereCollider col = spore.GetComponent<SphereCollider>();
                Transform visual = spore.transform.Find("visual");
                float top = 0f;
                if (visual != null)
                {
                    // Model top is the highest renderer bound above the placement point; it is
                    // only logged.
                    foreach (Renderer r in visual.GetComponentsInChildren<Renderer>()) top = Mathf.Max(top, r.bounds.max.y - at.y);
                }
                string shape = "collider " + (col != null ? col.radius.ToString("0.##") + " m at " + col.center.y.ToString("0.##") : AgNone) + ", layer " + LayerMask.LayerToName(spore.gameObject.layer);
                p.transform.rotation = Quaternion.LookRotation(fwd);
                yield return new WaitForSecondsRealtime(0.5f);

                // swing until it bursts, at most 4 times
                bool burst = false;
                int swings;
                // The increment runs before the loop test, so a burst during the first swing
                // leaves swings at 1, not 0.
                for (swings = 0; swings < 4 && !burst; swings++)
                {
                    p.StartAttack(null, false);
                    for (float waited = 0f; waited < ArenaFlat && !burst; waited += 0.1f)
                    {
                        yield return new WaitForSecondsRealtime(0.1f);
                        // A destroyed Unity object compares equal to null, so a burst shows up as
                        // spore == null.
                        burst = spore == null;
                    }
                }
                Log(string.Format("{0}: {1}, model top {2:0.##} m; burst after {3} swing(s): {4} -> {5}", weapon ?? "fists", shape, top, swings, burst, burst ? "PASS" : "FAIL"));
                if (!burst)
                {
                    fails++;
                    // A spore that never burst is destroyed so it doesn't sit in the next weapon's
                    // path.
                    if (spore) UnityEngine.Object.Destroy(spore.gameObject);
                }
            }

            Log(fails == 0 ? "ALL PASS" : fails + " FAIL");
            // The report file is written only when Out is set; the test quits either way.
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, sb.ToString());
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }
    }
}
