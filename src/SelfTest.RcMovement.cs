/*
 * Plays the movement perk scenarios back to back as one coroutine on a live player. Each scenario
 * sets its modifier rows, returns to the arena, drives inputs or calls player methods directly,
 * and samples positions, velocities, draw percentages or health. It then writes one report line
 * that puts the measured numbers beside expectations built from config entries and Tunables.
 * Several scenarios run twice, pass 0 without the perk and pass 1 with it, so both results share a
 * line. The scenarios share the aim vector, the reflected Dodge method, the MovementOps Traverse
 * and the spawned list, and each ends by releasing input, landing or finishing its attack before
 * the next begins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /* Scenarios of the Movement page, all played on the flat arena.
           Levitation: with the jump button held the player hovers; measured
           are the height and the speed with Forward, then with Run as well,
           then the height with JumpPct +50%. Jump out of a sprint, without
           and with JumpFromSprint. A jump at the end of a roll, without and
           with JumpDodgeCarry. A block dash while running, without and with
           SprintGuard. Charging an attack by running with MovementCharge.
           Then recoil from a cast in the air, hovering while drawing a bow,
           a draw kept through a roll, crossbow recoil and the standing crack,
           the pickaxe hook, the one-hand step and inverted knockback.

           The ground beneath is read against the player each time. */
        static IEnumerator RcMovement(Player p)
        {
            Clear(p);
            RcRelease();
            // Collects every boar spawned below. Scenarios already pass their own boars to Gone,
            // and the closing Gone call receives the whole list again.
            var spawned = new List<Character>();
            // Traverse over the MovementOps type reaches its static fields by name (runDistance,
            // lastPos, storedDraw), so the compiler does not catch a renamed field.
            var ops = Traverse.Create(typeof(MovementOps));

            Rows(new Mod[] { new Mod(Stat.Levitation, 1f, false) });
            yield return RcWait(ArenaBumpsMax);
            yield return ToArena(p);
            // aim serves as a horizontal unit direction throughout: boars are placed at aim times
            // a distance, and flattened displacements and velocities are projected onto it with
            // Vector3.Dot.
            Vector3 aim = RcOpen(p, 20f);
            // Jump stays held until the RcRelease after the JumpPct pass, so all three levitation
            // readings are taken with it down. Stamina is topped up on every one of the 22 steps
            // of 0.1 s so that the stamina bar does not limit the hover.
            RcBtn("Jump", true);
            for (float t = 0f; t < 2.2f; t += 0.1f)
            {
                p.AddStamina(10f);
                yield return RcWait(0.1f);
            }
            bool levActive = Levitate.Active;
            float levHoldHeight = p.transform.position.y - RcGround(p.transform.position);
            RcBtn("Forward", true);
            Vector3 levFrom = p.transform.position;
            float levSince = Time.time;
            for (float t = 0f; t < ArenaFlat; t += 0.1f)
            {
                p.AddStamina(10f);
                yield return RcWait(0.1f);
            }
            // Speed divides the flat distance by the measured Time.time span, not by the loop's
            // nominal length, and Mathf.Max keeps the divisor at 0.01 s or more. Example: 7.2 m
            // over 1.2 s gives 6.0 m/s.
            float levSpeed = RcFlat(p.transform.position - levFrom).magnitude / Mathf.Max(0.01f, Time.time - levSince);
            RcBtn("Run", true);
            // The first ArenaFlat seconds after Run is pressed are not measured, so the switch
            // from the walking hover to the running one stays out of the 1 s sample that follows.
            for (float t = 0f; t < ArenaFlat; t += 0.1f)
            {
                p.AddStamina(10f);
                yield return RcWait(0.1f);
            }
            Vector3 levRunFrom = p.transform.position;
            float levRunSince = Time.time;
            for (float t = 0f; t < 1f; t += 0.1f)
            {
                p.AddStamina(10f);
                yield return RcWait(0.1f);
            }
            float levRunSpeed = RcFlat(p.transform.position - levRunFrom).magnitude / Mathf.Max(0.01f, Time.time - levRunSince);
            float levRunHeight = p.transform.position.y - RcGround(p.transform.position);
            RcBtn("Run", false);
            RcBtn("Forward", false);
            // Levitation is listed again beside JumpPct so it stays on. Forward and Run are
            // already up and Jump is still held, so only the hover height should change during the
            // 2 s settle.
            Rows(new Mod[] { new Mod(Stat.Levitation, 1f, false), new Mod(Stat.JumpPct, 0.5f, false) });
            for (float t = 0f; t < 2f; t += 0.1f)
            {
                p.AddStamina(10f);
                yield return RcWait(0.1f);
            }
            float levJumpHeight = p.transform.position.y - RcGround(p.transform.position);
            yield return Shot("t929-levitation", 0.1f);
            RcRelease();
            yield return RcLand(p, 4f);
            // Expectations: with forward alone, the configured height (never below 0.5 m) at
            // m_speed times LevitateHighSpeed. With Run, 0.45 of that height at m_speed times
            // LevitateLowSpeed. With JumpPct +50%, 1.5 times the height. Example: a LevitateHeight
            // of 2 gives 2.0, 0.9 and 3.0 m.
            float levHeight = Mathf.Max(0.5f, Plugin.LevitateHeight.Value);
            Line(string.Format("  t929 levitation: config switch {0}, active while jump held {1}, height {2:0.0} m, speed {3:0.0} m/s; holding run: height {4:0.0} m, speed {5:0.0} m/s; with JumpPct +50%: height {6:0.0} m (expected True, True, about {7:0.0} m at {8:0.0} m/s; about {9:0.0} m at {10:0.0} m/s; about {11:0.0} m)",
                B(Plugin.LevitateEnabled.Value), B(levActive), levHoldHeight, levSpeed, levRunHeight, levRunSpeed, levJumpHeight,
                levHeight, p.m_speed * Plugin.LevitateHighSpeed.Value, levHeight * 0.45f, p.m_speed * Plugin.LevitateLowSpeed.Value, levHeight * 1.5f));

            var sprintJump = new string[2];
            for (int i = 0; i < 2; i++)
            {
                // Pass 0 runs with no rows and pass 1 with JumpFromSprint only, so each string in
                // sprintJump holds one side of the comparison. The roll, guard, hover, one-hand
                // and knockback loops follow the same pattern.
                Rows(i == 0 ? new Mod[0] : new Mod[] { new Mod(Stat.JumpFromSprint, 1f, false) });
                yield return RcWait(ArenaBumpsMax);
                yield return ToArena(p);
                aim = RcOpen(p, 20f);
                yield return RcRun(p, 1.3f);
                bool running = p.IsRunning();
                // Velocity is read just before and just after Jump in the same frame, so the
                // difference is only what Jump itself wrote, with no physics step in between.
                Vector3 before = RcVel(p);
                p.Jump(false);
                Vector3 after = RcVel(p);
                sprintJump[i] = string.Format("running {0}, run {1:0.0} -> horizontal {2:0.0} m/s, up {3:0.0} m/s",
                    B(running), RcFlat(before).magnitude, RcFlat(after).magnitude, after.y);
                RcRelease();
                yield return RcLand(p, 4f);
            }
            // Expected with the perk: horizontal speed of run times (1 - jump.sprint-share), and
            // extra upward speed of run times share times jump.sprint-lift. Example: share 0.4,
            // lift 0.5 and a run of 8 m/s give 4.8 m/s forward and 1.6 m/s more lift.
            Line(string.Format("  t929 jump from sprint: without {0}; with JumpFromSprint {1} (expected with the option: horizontal x{2:0.00} of the run and up higher by run x{3:0.00})",
                sprintJump[0], sprintJump[1], 1f - Tunables.Of("jump.sprint-share"), Tunables.Of("jump.sprint-share") * Tunables.Of("jump.sprint-lift")));

            var rollJump = new string[2];
            // Player.Dodge is reached through AccessTools and invoked with the aim as its only
            // argument. The same MethodInfo is reused in the draw-through-roll scenario.
            MethodInfo dodge = AccessTools.Method(typeof(Player), "Dodge");
            for (int i = 0; i < 2; i++)
            {
                Rows(i == 0 ? new Mod[0] : new Mod[] { new Mod(Stat.JumpDodgeCarry, 1f, false) });
                yield return RcWait(ArenaBumpsMax);
                yield return ToArena(p);
                aim = RcOpen(p, GbClear);
                p.AddStamina(999f);
                dodge.Invoke(p, new object[] { aim });
                float rollStart = Time.time;
                // Waits up to 1 s of game time for the roll to begin. rolled records whether it
                // did, so a refused dodge shows in the report instead of stalling the test.
                while (!p.InDodge() && Time.time - rollStart < 1f)
                    yield return new WaitForFixedUpdate();
                bool rolled = p.InDodge();
                // The jump comes 0.08 s after jump.roll-window has passed since the roll was seen.
                // stillRolling confirms the player is still in the dodge, so the jump falls in the
                // roll's late part.
                yield return RcWait(Tunables.Of("jump.roll-window") + 0.08f);
                bool stillRolling = p.InDodge();
                Vector3 before = RcVel(p);
                p.Jump(false);
                Vector3 after = RcVel(p);
                rollJump[i] = string.Format("rolled {0}, still rolling {1}, roll {2:0.0} -> jump horizontal {3:0.0} m/s up {4:0.0} m/s",
                    B(rolled), B(stillRolling), RcFlat(before).magnitude, RcFlat(after).magnitude, after.y);
                yield return RcLand(p, 4f);
            }
            Line("  t929 jump at roll end: without " + rollJump[0] + "; with JumpDodgeCarry " + rollJump[1] + " (expected without: no jump in a roll (up ~0); with: a jump (up > 0) keeping the roll's horizontal speed)");

            var guardDash = new string[2];
            for (int i = 0; i < 2; i++)
            {
                Rows(i == 0 ? new Mod[0] : new Mod[] { new Mod(Stat.SprintGuard, 1f, false) });
                yield return RcWait(ArenaBumpsMax);
                yield return ToArena(p);
                aim = RcOpen(p, 20f);
                RcEquip(p, "ShieldWood");
                yield return RcRun(p, 1.3f);
                float sprintSpeed = RcFlat(RcVel(p)).magnitude;
                RcBtn("Block", true);
                bool dashed = false;
                Vector3 dashFrom = p.transform.position;
                // Motion.Active is sampled at every physics step of the 0.45 s window after Block
                // goes down, so a dash that starts and ends inside the window still sets dashed.
                for (float t = 0f; t < 0.45f; t += Time.fixedDeltaTime)
                {
                    if (Motion.Active)
                        dashed = true;
                    yield return new WaitForFixedUpdate();
                }
                guardDash[i] = string.Format("run {0:0.0} m/s, dash {1}, {2:0.0} m in 0.45 s",
                    sprintSpeed, B(dashed), RcFlat(p.transform.position - dashFrom).magnitude);
                RcRelease();
                yield return RcWait(0.5f);
            }
            // The expected dash length is sprint speed times 0.6 times sprint.guard-seconds.
            // Example: 6 m/s with 0.5 s gives 1.8 m over 0.5 s.
            Line(string.Format("  t929 block dash while running: without {0}; with SprintGuard {1} (expected dash False, then True: about speed x{2:0.00} m over {3:0.##} s)",
                guardDash[0], guardDash[1], Tunables.Of("sprint.guard-seconds") * 0.6f, Tunables.Of("sprint.guard-seconds")));

            Clear(p);
            Rows(new Mod[] { new Mod(Stat.MovementCharge, 1f, false) });
            yield return RcWait(ArenaBumpsMax);
            // The charge state in ChargedAttacks and the run-tracking fields in MovementOps are
            // reset so that distance run in earlier scenarios does not count. The null-conditional
            // skips Clear when no state object exists.
            Traverse.Create(typeof(ChargedAttacks)).Field("state").GetValue<AttackChargeState>()?.Clear();
            ops.Field("runDistance").SetValue(0f);
            ops.Field("lastPos").SetValue(p.transform.position);
            bool chargedBefore = ChargedAttacks.Ready;
            yield return ToArena(p);
            aim = RcOpen(p, 40f);
            Vector3 chargeFrom = p.transform.position;
            float chargeTime = 0f;
            RcBtn("Forward", true);
            RcBtn("Run", true);
            // Stops as soon as the charge is ready, or after 7 s counted in fixed steps. Stamina
            // is added each step so that it does not end the sprint.
            while (!ChargedAttacks.Ready && chargeTime < 7f)
            {
                p.AddStamina(5f);
                chargeTime += Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }
            float chargeDistance = RcFlat(p.transform.position - chargeFrom).magnitude;
            RcRelease();
            Line(string.Format("  t929 charge from running: charged before {0}, after {1:0.0} m of sprint in {2:0.0} s charged {3} (expected False, True at about {4:0} m)",
                B(chargedBefore), chargeDistance, chargeTime, B(ChargedAttacks.Ready), Tunables.Of("movement.charge-distance")));
            yield return RcWait(0.5f);

            Clear(p);
            RcEitr(p);
            Rows(new Mod[] { new Mod(Stat.AirCastRecoil, 1f, false) });
            ItemDrop.ItemData staff = RcEquip(p, "StaffFireball");
            yield return RcWait(0.5f);
            yield return ToArena(p);
            aim = RcOpen(p, 20f);
            RcLook(p, aim);
            // The player is lifted 7 m and two physics steps pass before IsOnGround is read, so
            // airborne reflects the state after physics has run on the new position.
            Move(p, p.transform.position + Vector3.up * 7f);
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            bool airborne = !p.IsOnGround();
            p.AddEitr(999f);
            bool castStarted = p.StartAttack(null, false);
            // fastestToAim keeps the most negative flat velocity along aim. Because it starts at
            // 0, only motion away from the aim changes it, and that is the direction the recoil is
            // expected to push.
            float fastestToAim = 0f;
            bool castPushed = false;
            for (float t = 0f; t < ArenaFlat; t += Time.fixedDeltaTime)
            {
                float toAim = Vector3.Dot(RcFlat(RcVel(p)), aim);
                if (toAim < fastestToAim)
                    fastestToAim = toAim;
                if (Motion.Active)
                    castPushed = true;
                yield return new WaitForFixedUpdate();
            }
            // castEitr comes from the staff's attack data and is 0 when RcEquip returned null,
            // which makes the expected speed 0. Example: 20 eitr at 0.5 per eitr expects about -10
            // m/s.
            float castEitr = staff != null ? staff.m_shared.m_attack.m_attackEitr : 0f;
            yield return RcLand(p, 4f);
            Line(string.Format("  t929 cast recoil in air: airborne {0}, cast started {1}, pushed {2}, fastest speed toward the aim {3:0.0} m/s (expected True, True, True, about -{4:0} m/s - away from the aim, eitr {5:0} x air.recoil-per-eitr)",
                B(airborne), B(castStarted), B(castPushed), fastestToAim, castEitr * Tunables.Of("air.recoil-per-eitr"), castEitr));
            yield return RcAttackEnd(p, 3f);

            Clear(p);
            var hover = new string[2];
            RcEquip(p, "BowFineWood");
            RcAmmo(p, "ArrowWood", 50);
            for (int i = 0; i < 2; i++)
            {
                Rows(i == 0 ? new Mod[0] : new Mod[] { new Mod(Stat.DrawHover, 1f, false) });
                yield return RcWait(ArenaBumpsMax);
                yield return ToArena(p);
                aim = RcOpen(p, 20f);
                p.AddStamina(999f);
                RcBtn("Attack", true);
                yield return RcWait(0.4f);
                bool drawing = p.IsDrawingBow();
                // The player is lifted 5 m mid-draw, and for two physics steps the ground contact
                // fields are forced off so the player counts as off the ground at once. hoverFrom
                // is then reread from where the player actually is.
                Vector3 hoverFrom = p.transform.position + Vector3.up * 5f;
                Move(p, hoverFrom);
                for (int n = 0; n < 2; n++)
                {
                    p.m_groundContact = false;
                    p.m_lastGroundTouch = 1f;
                    yield return new WaitForFixedUpdate();
                }
                hoverFrom = p.transform.position;
                float descent = 0f;
                float staminaBefore = p.GetStamina();
                for (float t = 0f; t < ArenaFlat; t += Time.fixedDeltaTime)
                {
                    // descent keeps the lowest vertical velocity seen, which is the fastest fall,
                    // starting from 0.
                    descent = Mathf.Min(descent, RcVel(p).y);
                    yield return new WaitForFixedUpdate();
                }
                float fell = hoverFrom.y - p.transform.position.y;
                hover[i] = string.Format("drawing {0}, fell {1:0.0} m in 1.2 s (slowest descent {2:0.0} m/s), stamina {3:0} -> {4:0}",
                    B(drawing), fell, descent, staminaBefore, p.GetStamina());
                RcBtn("Attack", false);
                yield return RcLand(p, 4f);
            }
            // The descent bound adds one fixed step of gravity to -0.4 m/s. With a 0.02 s step it
            // is -0.4 - 0.196, about -0.6 m/s.
            Line(string.Format("  t929 hang on the bowstring: without {0}; with DrawHover {1} (expected with the option: falls under about 0.5 m, descent no faster than -0.4 m/s plus one physics step of gravity ({2:0.0}), stamina drains {3:0}/s plus the draw)",
                hover[0], hover[1], -0.4f - 9.81f * Time.fixedDeltaTime, Tunables.Of("draw.hover-stamina")));

            // No Clear comes before this scenario, so the bow and arrows equipped for the hover
            // test are still in hand for the draw.
            Rows(new Mod[] { new Mod(Stat.DrawStoredAim, 1f, false) });
            yield return RcWait(ArenaBumpsMax);
            yield return ToArena(p);
            aim = RcOpen(p, GbClear);
            p.AddStamina(999f);
            RcBtn("Attack", true);
            yield return RcWait(ArenaFlat);
            // The draw is read at three moments: before the roll, once the roll is seen to start,
            // and one physics step after the roll ends or 2 s have passed since the dodge call.
            // The perk is judged by whether the last reading matches the first.
            float drawBefore = p.GetAttackDrawPercentage();
            float storedDraw = ops.Field("storedDraw").GetValue<float>();
            dodge.Invoke(p, new object[] { aim });
            float drawRollStart = Time.time;
            while (!p.InDodge() && Time.time - drawRollStart < 1f)
                yield return new WaitForFixedUpdate();
            bool drawRolled = p.InDodge();
            float drawInRoll = p.GetAttackDrawPercentage();
            while (p.InDodge() && Time.time - drawRollStart < 2f)
                yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            float drawAfter = p.GetAttackDrawPercentage();
            RcBtn("Attack", false);
            yield return RcWait(0.6f);
            Line(string.Format("  t929 draw through roll (DrawStoredAim): draw {0:0}% (stored {1:0.00} s), rolled {2}, during the roll {3:0}%, right after the roll {4:0}% (expected the draw after the roll about the stored {5:0}%, not restarting from 0)",
                drawBefore * 100f, storedDraw, B(drawRolled), drawInRoll * 100f, drawAfter * 100f, drawBefore * 100f));
            yield return RcAttackEnd(p, 3f);

            Clear(p);
            RcEitr(p);
            ItemDrop.ItemData crossbow = RcEquip(p, "CrossbowArbalest");
            RcAmmo(p, "BoltBone", 50);
            yield return RcWait(0.5f);
            Rows(new Mod[] { new Mod(Stat.CrossbowRecoilMovement, 1f, false) });
            yield return RcWait(ArenaBumpsMax);
            yield return ToArena(p);
            aim = RcOpen(p, GbClear);
            RcLook(p, aim);
            yield return RcWait(0.4f);
            // RcLoaded is awaited before each shot so that each StartAttack is made with the
            // crossbow loaded.
            yield return RcLoaded(p, crossbow);
            Vector3 shotFrom = p.transform.position;
            bool shot = p.StartAttack(null, false);
            yield return RcWait(1f);
            // Displacement is projected onto -aim, so a positive result is the distance moved back
            // from the aim and sideways drift is ignored. Example: moving 1.2 m straight back
            // gives 1.2.
            float recoilBack = Vector3.Dot(RcFlat(p.transform.position - shotFrom), -aim);
            yield return RcAttackEnd(p, 3f);

            Rows(new Mod[] { new Mod(Stat.CrossbowRecoilMovement, 1f, false), new Mod(Stat.MasteryPushres2, 1f, false) });
            yield return RcWait(ArenaBumpsMax);
            yield return ToArena(p);
            aim = RcOpen(p, GbClear);
            // The boar stands 2.5 m along the aim and faces the player, inside the distance the
            // crack is expected to reach.
            Character crackBoar = RcSpawn("Boar", p.transform.position + aim * 2.5f, -aim);
            spawned.Add(crackBoar);
            yield return RcWait(ArenaFlat);
            Tough(new List<Character> { crackBoar });
            Calm(new List<Character> { crackBoar });
            // Tilting the look by half a unit upward, about 27 degrees for a unit aim, points the
            // bolt above the boar, so any health it loses should come from the crack.
            RcLook(p, (aim + Vector3.up * 0.5f).normalized);
            yield return RcWait(0.5f);
            yield return RcLoaded(p, crossbow);
            Vector3 standFrom = p.transform.position;
            float crackHealth = crackBoar.GetHealth();
            bool standShot = p.StartAttack(null, false);
            yield return RcWait(1f);
            // Here the full flat distance is used instead of a projection, since the expected
            // movement is about 0 in any direction.
            float standMoved = RcFlat(p.transform.position - standFrom).magnitude;
            Line(string.Format("  t929 crossbow recoil step and stand crack: shot {0}, recoil moved you back {1:0.0} m; standing with Grounded Recoil shot {2}, moved {3:0.0} m, boar 2.5 m ahead {4:0} -> {5:0} (expected about {6:0.0} m back; then about 0 m and the boar hurt by the crack, {7:0}% of the bolt, the bolt itself aimed over it)",
                B(shot), recoilBack, B(standShot), standMoved, crackHealth, crackBoar.GetHealth(), Tunables.Of("crossbow.recoil-distance"), Tunables.Of("crossbow.crack-share") * 100f));
            yield return RcAttackEnd(p, 3f);
            Gone(new List<Character> { crackBoar });

            Clear(p);
            Rows(new Mod[] { new Mod(Stat.MasteryPickaxes1, 1f, false) });
            ItemDrop.ItemData pickaxe = RcEquip(p, "PickaxeIron");
            yield return RcWait(0.5f);
            yield return ToArena(p);
            aim = RcOpen(p, 10f);
            Character hookBoar = RcSpawn("Boar", p.transform.position + aim * 2.8f, -aim);
            spawned.Add(hookBoar);
            yield return RcWait(ArenaFlat);
            Tough(new List<Character> { hookBoar });
            Calm(new List<Character> { hookBoar });
            yield return RcAimAt(p, hookBoar.GetCenterPoint());
            // Distances are flat and taken between the two root positions, so the expected pull to
            // radius + 1 m is compared against a centre-to-centre figure.
            float hookFrom = RcFlat(hookBoar.transform.position - p.transform.position).magnitude;
            float hookHealth = hookBoar.GetHealth();
            // hasAlternate allows for a null pickaxe and reports whether a secondary attack
            // exists, so a failed StartAttack(null, true) can be told apart from a missing
            // alternate.
            bool hasAlternate = pickaxe != null && pickaxe.HaveSecondaryAttack();
            bool hooked = p.StartAttack(null, true);
            yield return RcWait(1.3f);
            float hookTo = RcFlat(hookBoar.transform.position - p.transform.position).magnitude;
            Line(string.Format("  t929 pickaxe hook: pickaxe has an alternate attack {0}, started {1}, boar hit {2:0} -> {3:0}, distance {4:0.0} -> {5:0.0} m (expected True, True, hurt, pulled to about radius + 1 m)",
                B(hasAlternate), B(hooked), hookHealth, hookBoar.GetHealth(), hookFrom, hookTo));
            yield return RcAttackEnd(p, 3f);
            Gone(new List<Character> { hookBoar });

            Clear(p);
            RcEquip(p, "SwordIron");
            var stepped = new float[2];
            for (int i = 0; i < 2; i++)
            {
                Rows(i == 0 ? new Mod[0] : new Mod[] { new Mod(Stat.MasteryOnehand2, 1f, false) });
                yield return RcWait(0.4f);
                yield return ToArena(p);
                aim = RcOpen(p, 10f);
                RcLook(p, aim);
                yield return RcWait(0.2f);
                Vector3 stepFrom = p.transform.position;
                p.StartAttack(null, true);
                yield return RcWait(1f);
                // stepped is the displacement along aim, so a step backward shows as a negative
                // number. The StartAttack result is not recorded in this scenario.
                stepped[i] = Vector3.Dot(RcFlat(p.transform.position - stepFrom), aim);
                yield return RcAttackEnd(p, 3f);
            }
            Line(string.Format("  t929 one-hand step: sword alternate attack moved you {0:0.0} m without, {1:0.0} m with MasteryOnehand2 (expected about +{2:0.0} m with the option)",
                stepped[0], stepped[1], Tunables.Of("onehand.step")));

            var knockback = new string[2];
            for (int i = 0; i < 2; i++)
            {
                // Both passes keep KnockbackPct at 2, so KnockbackInvert is the only difference
                // and the change in distance should flip sign between them.
                Rows(i == 0
                    ? new Mod[] { new Mod(Stat.KnockbackPct, 2f, false) }
                    : new Mod[] { new Mod(Stat.KnockbackPct, 2f, false), new Mod(Stat.KnockbackInvert, 1f, false) });
                yield return RcWait(ArenaBumpsMax);
                yield return ToArena(p);
                aim = RcOpen(p, 10f);
                Character boar = RcSpawn("Boar", p.transform.position + aim * 1.7f, -aim);
                spawned.Add(boar);
                yield return RcWait(ArenaFlat);
                Tough(new List<Character> { boar });
                Calm(new List<Character> { boar });
                // Any earlier attack is finished and the boar is put back at 1.7 m after the
                // ArenaFlat wait, so both passes start from the same distance.
                yield return RcAttackEnd(p, 3f);
                RcPut(boar, p.transform.position + aim * 1.7f);
                yield return RcAimAt(p, boar.GetCenterPoint());
                float knockFrom = RcFlat(boar.transform.position - p.transform.position).magnitude;
                float knockHealth = boar.GetHealth();
                yield return Go(p, boar, false, 4f, true);
                string started = Started();
                yield return Done(p, 4f);
                float knockTo = RcFlat(boar.transform.position - p.transform.position).magnitude;
                knockback[i] = string.Format("started {0}, boar hit {1}, distance {2:0.0} -> {3:0.0} m",
                    started, B(boar.GetHealth() < knockHealth), knockFrom, knockTo);
                Gone(new List<Character> { boar });
            }
            Line("  t929 inverted knockback: KnockbackPct=2 alone " + knockback[0] + "; with KnockbackInvert " + knockback[1] + " (expected pushed farther, then pulled closer)");

            // Rows is emptied and every spawned boar is passed to Gone once more, so neither a
            // perk nor a creature carries past this coroutine.
            Rows(Array.Empty<Mod>());
            Gone(spawned);
            yield return RcWait(0.5f);
        }
    }
}
