/*
 * Runs an in-game check in two phases and logs a line for each verdict. First it gives the player
 * a battleaxe, spawns three tough monsters in front of them and confirms that one secondary attack
 * lowers every monster's health. Then it teleports to the world's Kall boss-room location and
 * makes two round trips through the nearest linked teleport gate, timing each trip and checking
 * where the player lands. Each check goes through one scope object, which counts failures and
 * keeps the health baseline. Modifiers are installed before the slam and cleared after each phase.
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
        /// <summary>
        /// Coroutine: the slam check runs first, then two enter/leave round trips through the Kall
        /// dungeon entrance; each result is recorded through ctx.Verify.
        /// </summary>
        private static IEnumerator GroundSlamAndKall(Player p)
        {
            GroundSlamAndKallScope ctx = new GroundSlamAndKallScope();
            ctx.p = p;
            ErrStart();
            ctx.bad = 0;
            Clear(ctx.p);
            // Installs the two modifiers used for the slam; they are replaced with an empty set
            // once the slam check ends.
            Rows(new[] { new Mod(Stat.MasterySlam1, 1f, false), new Mod(Stat.AreaPct, 1.1f, false) });
            ctx.p.SetGodMode(true);
            yield return ToArena(ctx.p);

            ItemDrop.ItemData axe = GiveRaw(ctx.p, "Battleaxe");
            yield return Wield(ctx.p, axe, 4f);

            List<Character> targets = new List<Character>();
            for (int i = 0; i < 3; i++)
            {
                // The three mobs stand 2 units ahead, offset sideways by (i - 1) * 1.3, so i = 0,
                // 1, 2 gives -1.3, 0 and +1.3. They face back toward the player.
                Character mob = RcSpawn(new[] { "Boar", "Greydwarf", "Skeleton" }[i],
                    ctx.p.transform.position + ctx.p.transform.forward * 2f + ctx.p.transform.right * (float)(i - 1) * 1.3f,
                    -ctx.p.transform.forward);
                if (mob != null)
                {
                    // Very high health keeps the slam from killing a target, so its health can
                    // still be compared with the baseline.
                    mob.SetMaxHealth(100000f);
                    mob.SetHealth(100000f);
                    targets.Add(mob);
                }
            }
            yield return W(0.6f);

            Calm(targets);
            // Snapshot taken after the targets are calmed, in the same order as targets, so
            // health[i] belongs to targets[i].
            ctx.health = targets.Select(c => c.GetHealth()).ToArray();
            // Topping up stamina and eitr keeps the attack from being refused for lack of
            // resources.
            ctx.p.AddStamina(99999f);
            ctx.p.AddEitr(99999f);
            bool swung = ctx.p.StartAttack(null, secondaryAttack: true);
            yield return W(3f);

            // Requiring a count of 3 fails the check if any spawn returned null. Both Select
            // overloads pass each target's index to qop and qoq.
            ctx.Verify(swung && targets.Count == 3 && targets.Select(ctx.qop).All(v => v),
                "t1711 native two-handed axe ground slam hits boar, greydwarf and skeleton: " +
                string.Join(",", targets.Select(ctx.qoq)));
            foreach (Character c in targets)
                if (c != null) ZNetScene.instance.Destroy(c.gameObject);
            Clear(ctx.p);
            Rows(Array.Empty<Mod>());

            Vector3 homePos = ctx.p.transform.position;
            Quaternion homeRot = ctx.p.transform.rotation;
            // A missing match is detected through the result's m_location, which the next lines
            // test.
            ZoneSystem.LocationInstance kall = ZoneSystem.instance.m_locationInstances.Values
                .FirstOrDefault(li => li.m_location?.m_prefabName == "DN_Bossroom");
            ctx.Verify(kall.m_location != null, "t1713 actual Kall dungeon location exists in test world");
            if (kall.m_location != null)
            {
                bool started = ctx.p.TeleportTo(kall.m_position + Vector3.up * 2f, homeRot, distantTeleport: true);
                float t0 = Time.realtimeSinceStartup;
                // The wait is capped at SweepRadius seconds, so a teleport that never finishes
                // still lets the test continue.
                while (ctx.p.IsTeleporting() && Time.realtimeSinceStartup - t0 < SweepRadius)
                    yield return W(0.2f);
                yield return W(3f);

                Teleport[] gates = UnityEngine.Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None);
                Line(string.Format("  t1713 location {0}, arrived {1}, distant start={2}, teleporting={3}, loaded native teleports={4}",
                    kall.m_position, ctx.p.transform.position, started, ctx.p.IsTeleporting(), gates.Length));
                foreach (Teleport g in gates.Take(8))
                    Line("  t1713 native gate " + g.name + " at " + g.transform.position.ToString() + " -> " +
                        (g.m_targetPoint == null ? "unlinked" : g.m_targetPoint.transform.position.ToString()));
                // Only gates that have a linked exit qualify, and the one nearest the player is
                // chosen.
                Teleport gate = gates.Where(t => t != null && t.m_targetPoint != null).OrderBy(ctx.qor).FirstOrDefault();
                ctx.Verify(started && gate != null, "t1713 Kall's native dungeon entrance and linked exit loaded");

                if (gate != null)
                {
                    for (int pass = 0; pass < 2; pass++)
                    {
                        bool entered = gate.Interact(ctx.p, false, false);
                        t0 = Time.realtimeSinceStartup;
                        // The wait allows 35 s but a pass needs under 29 s, so a slow but finished
                        // trip is logged as a failure rather than left waiting.
                        while (ctx.p.IsTeleporting() && Time.realtimeSinceStartup - t0 < 35f)
                            yield return W(0.2f);
                        float took = Time.realtimeSinceStartup - t0;
                        // Arrival must be within 12 units of the linked exit point.
                        ctx.Verify(entered && !ctx.p.IsTeleporting() && took < 29f &&
                                Vector3.Distance(ctx.p.transform.position, gate.m_targetPoint.transform.position) < 12f,
                            string.Format("t1713 Kall entry {0}: {1:0.0}s, y={2:0.0}", pass + 1, took, ctx.p.transform.position.y));
                        if (pass == 0)
                            yield return Shot("kall-inside", 0.6f);
                        yield return W(2f);

                        // Leaving uses the linked exit's own Interact, so the player should land
                        // within 12 units of the entrance gate.
                        bool left = gate.m_targetPoint.Interact(ctx.p, false, false);
                        t0 = Time.realtimeSinceStartup;
                        while (ctx.p.IsTeleporting() && Time.realtimeSinceStartup - t0 < 35f)
                            yield return W(0.2f);
                        took = Time.realtimeSinceStartup - t0;
                        ctx.Verify(left && !ctx.p.IsTeleporting() && took < 29f &&
                                Vector3.Distance(ctx.p.transform.position, gate.transform.position) < 12f,
                            string.Format("t1713 Kall exit {0}: {1:0.0}s, y={2:0.0}", pass + 1, took, ctx.p.transform.position.y));
                        yield return W(2f);
                    }
                }

                // Returns the player to the position and rotation saved before the Kall trip.
                ctx.p.TeleportTo(homePos, homeRot, distantTeleport: true);
                t0 = Time.realtimeSinceStartup;
                while (ctx.p.IsTeleporting() && Time.realtimeSinceStartup - t0 < SweepRadius)
                    yield return W(0.2f);
            }

            Clear(ctx.p);
            Rows(Array.Empty<Mod>());
            // Any nonzero count of failed checks is reported as problems.
            Line("  world533: " + (ctx.bad == 0 ? "OK" : ctx.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Holds the player, the failure count and the health baseline, which the coroutine and the
        /// LINQ selectors share.
        /// </summary>
        private sealed class GroundSlamAndKallScope
        {
            public Player p;
            public int bad;
            // the targets' health before the slam, in target order
            public float[] health;

            /// <summary>
            /// A failed check adds one to bad and marks its line with "! FAIL"; passing lines are
            /// logged unmarked.
            /// </summary>
            internal void Verify(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

            // whether the i-th target lost health since the baseline
            internal bool qop(Character c, int i) => c != null && c.GetHealth() < health[i];

            /// <summary>
            /// Gives, for example, "Boar -1200" for a target that lost 1200 health, or "gone" once
            /// the target no longer exists.
            /// </summary>
            internal string qoq(Character c, int i) => c == null ? "gone" : c.m_name + " -" + (health[i] - c.GetHealth()).ToString("0");

            // gates nearest the player first
            internal float qor(Teleport t) => Vector3.Distance(t.transform.position, p.transform.position);
        }
    }
}
