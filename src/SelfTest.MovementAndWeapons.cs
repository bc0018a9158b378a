/*
 * Runs a scripted in-game check as a coroutine for a batch of movement and weapon modifiers, one
 * scenario after another, and writes one result Line per scenario that puts the measured values
 * beside the values expected from Tunables and Plugin config. Each scenario follows the same
 * order: Clear or Rows sets the active modifiers, a short RcWait lets them take effect, ToArena
 * and RcOpen place the player and return the facing vector, then simulated buttons, direct calls
 * such as StartAttack, or a reflected Dodge drive the player while positions and velocities are
 * sampled each fixed step. Comparative scenarios run twice, without and then with the modifier,
 * and fill two-slot arrays that the result Line joins. Spawned boars go into arenaSpawned so the
 * final Gone removes any that remain.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Checks for t929: levitation, jumps out of sprint and roll, block dash, charge from running,
        // cast recoil in the air, bow hover and stored draw, crossbow recoil, pickaxe hook,
        // one-hand step and inverted knockback
        private static IEnumerator MovementAndWeapons(Player player)
        {
            Clear(player);
            RcRelease();
            // Every spawned character is collected here as well as being removed after its own
            // scenario, so the cleanup at the end still covers a scenario that left one behind.
            List<Character> arenaSpawned = new List<Character>();
            // Reflection handle on the static MovementOps type, used later to reset its private
            // runDistance and lastPos fields and to read storedDraw.
            Traverse movement = Traverse.Create(typeof(MovementOps));
            Rows(new[] { new Mod(Stat.Levitation, 1f) });
            yield return RcWait(.3f);
            yield return ToArena(player);
            // The returned vector serves as the facing direction for each scenario: points ahead
            // are the player position plus it times a distance, and dot products with it give
            // signed distances or speeds along it.
            Vector3 arenaCenter = RcOpen(player, 20f);

            // Hold the jump button to levitate
            RcBtn("Jump", true);
            // Holds jump for about 2.2 s of 0.1 s waits and tops up stamina each step, so running
            // out of stamina cannot end the levitation before the height is sampled.
            for (float elapsed = 0f; elapsed < 2.2f; elapsed += .1f)
            {
                player.AddStamina(10f);
                yield return RcWait(.1f);
            }

            // Read while jump is still held, because the state is expected to be active only
            // during the hold.
            bool active = Levitate.Active;
            // Height above the ground under the player, not absolute y, so uneven arena ground
            // does not skew the value.
            float rise = player.transform.position.y - RcGround(player.transform.position);

            RcBtn("Forward", true);
            Vector3 sprintStart = player.transform.position;
            float sprintTime = Time.time;
            for (float elapsed = 0f; elapsed < ArenaFlat; elapsed += .1f)
            {
                player.AddStamina(10f);
                yield return RcWait(.1f);
            }
            // Flat distance over elapsed time. The Mathf.Max floor of 0.01 s keeps the division
            // finite if no time has passed.
            float sprintSpeed = RcFlat(player.transform.position - sprintStart).magnitude
                / Mathf.Max(.01f, Time.time - sprintTime);

            // Run is added on top of the held Forward. The first loop is only a settling period,
            // so speed is measured afterwards over a separate 1 s window that starts from
            // runStart.
            RcBtn("Run", true);
            for (float elapsed = 0f; elapsed < ArenaFlat; elapsed += .1f)
            {
                player.AddStamina(10f);
                yield return RcWait(.1f);
            }
            Vector3 runStart = player.transform.position;
            float runTime = Time.time;
            for (float elapsed = 0f; elapsed < 1f; elapsed += .1f)
            {
                player.AddStamina(10f);
                yield return RcWait(.1f);
            }
            float runSpeed = RcFlat(player.transform.position - runStart).magnitude
                / Mathf.Max(.01f, Time.time - runTime);
            // Sampled while run is still held, because the expected hover height with run is lower
            // than without it.
            float high = player.transform.position.y - RcGround(player.transform.position);

            // Forward and run are released, but jump stays held, so the next part keeps hovering
            // while JumpPct is added.
            RcBtn("Run", false);
            RcBtn("Forward", false);

            // Jump strength raises the hover height
            Rows(new Mod[] { new Mod(Stat.Levitation, 1f), new Mod(Stat.JumpPct, 0.5f) });
            for (float elapsed = 0f; elapsed < 2f; elapsed += .1f)
            {
                player.AddStamina(10f);
                yield return RcWait(.1f);
            }
            float looped = player.transform.position.y - RcGround(player.transform.position);
            yield return Shot("t929-levitation", 0.1f);
            // Only now are all buttons released, so the player drops and RcLand waits up to 4 s
            // for touchdown before the next scenario.
            RcRelease();
            yield return RcLand(player, 4f);

            // The expected heights derive from this floor-clamped config value. For example, a
            // LevitateHeight of 3 gives an expected 3.0 m plain, 1.35 m while running (x0.45) and
            // 4.5 m with JumpPct (x1.5). A configured value below 0.5 is raised to 0.5.
            float roof = Mathf.Max(0.5f, Plugin.LevitateHeight.Value);
            Line("  t929 levitation: config switch " + B(Plugin.LevitateEnabled.Value) + ", active while jump held "
                + B(active) + ", height " + rise.ToString("0.0") + " m, speed " + sprintSpeed.ToString("0.0")
                + " m/s; holding run: height " + high.ToString("0.0") + " m, speed " + runSpeed.ToString("0.0")
                + " m/s; with JumpPct +50%: height " + looped.ToString("0.0") + " m (expected True, True, about "
                + roof.ToString("0.0") + " m at " + (player.m_speed * Plugin.LevitateHighSpeed.Value).ToString("0.0") + " m/s; about "
                + (roof * 0.45f).ToString("0.0") + " m at " + (player.m_speed * Plugin.LevitateLowSpeed.Value).ToString("0.0")
                + " m/s; about " + (roof * 1.5f).ToString("0.0") + " m)");

            string[] windowOutcome = new string[2];
            for (int which = 0; which < 2; which++)
            {
                // Pass 0 runs with an empty modifier set as the baseline and pass 1 with
                // JumpFromSprint, so the two entries of windowOutcome can be compared directly.
                Rows(which == 0 ? new Mod[0] : new[] { new Mod(Stat.JumpFromSprint, 1f) });
                yield return RcWait(.3f);
                yield return ToArena(player);
                arenaCenter = RcOpen(player, 20f);
                yield return RcRun(player, 1.3f);
                bool running = player.IsRunning();
                // Velocity is read just before and just after Jump(false) within the same frame,
                // so the difference is the jump's immediate effect on the velocity.
                Vector3 runVelocity = RcVel(player);
                player.Jump(false);
                Vector3 afterJump = RcVel(player);
                windowOutcome[which] = "running " + B(running) + ", run " + RcFlat(runVelocity).magnitude.ToString("0.0")
                    + " -> horizontal " + RcFlat(afterJump).magnitude.ToString("0.0")
                    + " m/s, up " + afterJump.y.ToString("0.0") + " m/s";
                RcRelease();
                yield return RcLand(player, 4f);
            }

            // The expected text is built from the tunables. If jump.sprint-share were 0.4 and
            // jump.sprint-lift 0.5, the horizontal speed would be expected at x0.60 of the run,
            // and the upward speed higher by x0.20 of the run speed.
            Line("  t929 jump from sprint: without " + windowOutcome[0] + "; with JumpFromSprint "
                + windowOutcome[1] + " (expected with the option: horizontal x"
                + (1f - Tunables.Of("jump.sprint-share")).ToString("0.00") + " of the run and up higher by run x"
                + (Tunables.Of("jump.sprint-share") * Tunables.Of("jump.sprint-lift")).ToString("0.00") + ")");

            string[] windowResult = new string[2];
            // Dodge is looked up by name through reflection and called with the facing vector as
            // its argument, so a roll starts without simulated input.
            var dodge = AccessTools.Method(typeof(Player), "Dodge");
            for (int which = 0; which < 2; which++)
            {
                Rows(which == 0 ? new Mod[0] : new[] { new Mod(Stat.JumpDodgeCarry, 1f) });
                yield return RcWait(.3f);

                // Dodge once per case, then press jump near the end of the roll
                yield return ToArena(player);
                arenaCenter = RcOpen(player, 12f);
                player.AddStamina(999f);
                dodge.Invoke(player, new object[] { arenaCenter });
                float rollBegan = Time.time;
                // Waits one fixed step at a time until the roll registers, giving up after 1 s, so
                // rolled records whether the roll started at all.
                while (!player.InDodge() && Time.time - rollBegan < 1f)
                    yield return new WaitForFixedUpdate();
                bool rolled = player.InDodge();
                // Waits the configured roll window plus 0.08 s, so the jump is pressed near the
                // end of the roll. stillRolling shows whether the roll was still active at that
                // moment.
                yield return RcWait(Tunables.Of("jump.roll-window") + 0.08f);
                bool stillRolling = player.InDodge();
                Vector3 carried = RcVel(player);
                player.Jump(false);
                Vector3 afterJump = RcVel(player);
                windowResult[which] = "rolled " + B(rolled) + ", still rolling " + B(stillRolling) + ", roll "
                    + RcFlat(carried).magnitude.ToString("0.0") + " -> jump horizontal " + RcFlat(afterJump).magnitude.ToString("0.0")
                    + " m/s up " + afterJump.y.ToString("0.0") + " m/s";
                yield return RcLand(player, 4f);
            }

            Line("  t929 jump at roll end: without " + windowResult[0] + "; with JumpDodgeCarry " + windowResult[1]
                + " (expected without: no jump in a roll (up ~0); with: a jump (up > 0) keeping the roll's horizontal speed)");

            string[] dashData = new string[2];
            for (int which = 0; which < 2; which++)
            {
                // Pass 0 runs without modifiers and pass 1 with SprintGuard. A wooden shield is
                // equipped so that pressing Block while running has something to block with.
                Rows(which == 0 ? new Mod[0] : new[] { new Mod(Stat.SprintGuard, 1f) });
                yield return RcWait(.3f);

                yield return ToArena(player);
                arenaCenter = RcOpen(player, 20f);
                RcEquip(player, "ShieldWood");
                yield return RcRun(player, 1.3f);
                float dashRunSpeed = RcFlat(RcVel(player)).magnitude;
                RcBtn("Block", true);
                bool wasDashing = false;
                Vector3 dashStart = player.transform.position;
                // Samples Motion.Active on every fixed step for 0.45 s, because the dash is short
                // and a single check after the window could miss it.
                for (float frame = 0f; frame < 0.45f; frame += Time.fixedDeltaTime)
                {
                    if (Motion.Active) wasDashing = true;
                    yield return new WaitForFixedUpdate();
                }

                dashData[which] = "run " + dashRunSpeed.ToString("0.0") + " m/s, dash " + B(wasDashing)
                    + ", " + RcFlat(player.transform.position - dashStart).magnitude.ToString("0.0") + " m in 0.45 s";
                RcRelease();
                yield return RcWait(.5f);
            }

            // Expected distance is run speed times guard-seconds times 0.6. For example, a
            // guard-seconds of 0.5 prints speed x0.30 over 0.5 s.
            Line("  t929 block dash while running: without " + dashData[0] + "; with SprintGuard " + dashData[1]
                + " (expected dash False, then True: about speed x" + (Tunables.Of("sprint.guard-seconds") * 0.6f).ToString("0.00") + " m over "
                + Tunables.Of("sprint.guard-seconds").ToString("0.##") + " s)");

            Clear(player);
            Rows(new[] { new Mod(Stat.MovementCharge, 1f) });
            yield return RcWait(.3f);
            // Clears the private charge state of ChargedAttacks, and the ?. skips this if the
            // state is null, so Ready starts false and only the sprint below can set it.
            Traverse.Create(typeof(ChargedAttacks)).Field("state").GetValue<AttackChargeState>()?.Clear();
            // Zeroing the run distance and setting the last position to the current spot makes
            // distance counting start here, not from earlier movement.
            movement.Field("runDistance").SetValue(0f);
            movement.Field("lastPos").SetValue(player.transform.position);
            bool readyWasAtStart = ChargedAttacks.Ready;
            yield return ToArena(player);
            arenaCenter = RcOpen(player, SweepRadius);
            Vector3 sprintOrigin = player.transform.position;
            float sprinted = 0f;
            RcBtn("Forward", true);
            RcBtn("Run", true);
            // Sprints until the charge becomes ready or 7 s pass, whichever is first. sprinted
            // therefore holds the time needed, or 7 if the charge never became ready.
            while (!ChargedAttacks.Ready && sprinted < 7f)
            {
                player.AddStamina(5f);
                sprinted += Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }
            float sprintDistance = RcFlat(player.transform.position - sprintOrigin).magnitude;
            RcRelease();
            Line("  t929 charge from running: charged before " + B(readyWasAtStart) + ", after "
                + sprintDistance.ToString("0.0") + " m of sprint in " + sprinted.ToString("0.0") + " s charged "
                + B(ChargedAttacks.Ready) + " (expected False, True at about " + Tunables.Of("movement.charge-distance").ToString("0") + " m)");
            yield return RcWait(.5f);

            Clear(player);
            // The player is given eitr and the fire staff is equipped before the modifier is read.
            // The extra 999 eitr right before the cast ensures the cast is not refused for lack of
            // eitr.
            RcEitr(player);
            Rows(new[] { new Mod(Stat.AirCastRecoil, 1f) });
            ItemDrop.ItemData staffData = RcEquip(player, "StaffFireball");
            yield return RcWait(0.5f);
            yield return ToArena(player);
            arenaCenter = RcOpen(player, 20f);
            RcLook(player, arenaCenter);

            // In the air: the recoil happens only when no ground holds the caster
            Move(player, player.transform.position + Vector3.up * 7f);
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();

            bool airborne = !player.IsOnGround();
            player.AddEitr(999f);
            bool cast = player.StartAttack(null, false);

            // The fastest speed toward the aim while the cast is open stands for the push
            float worst = 0f;
            bool pushed = false;
            for (float elapsed = 0f; elapsed < ArenaFlat; elapsed += Time.fixedDeltaTime)
            {
                float toward = Vector3.Dot(RcFlat(RcVel(player)), arenaCenter);
                if (toward < worst) worst = toward;
                if (Motion.Active) pushed = true;
                yield return new WaitForFixedUpdate();
            }

            // The recoil is expected to scale with the staff's eitr cost. If the staff item were
            // not found, the cost counts as 0 and the expected push is 0.
            float recoilStrength = staffData != null ? staffData.m_shared.m_attack.m_attackEitr : 0f;
            yield return RcLand(player, 4f);
            Line("  t929 cast recoil in air: airborne " + B(airborne) + ", cast started " + B(cast)
                + ", pushed " + B(pushed) + ", fastest speed toward the aim " + worst.ToString("0.0")
                + " m/s (expected True, True, True, about -" + (recoilStrength * Tunables.Of("air.recoil-per-eitr")).ToString("0") + " m/s"
                + " - away from the aim, eitr " + recoilStrength.ToString("0") + " x air.recoil-per-eitr)");

            // Waits up to 3 s for the attack to finish, so the cast does not overlap the bow
            // scenario.
            yield return RcAttackEnd(player, 3f);

            Clear(player);
            string[] hoverData = new string[2];
            RcEquip(player, "BowFineWood");
            RcAmmo(player, "ArrowWood", 50);
            for (int which = 0; which < 2; which++)
            {
                Rows(which == 0 ? new Mod[0] : new[] { new Mod(Stat.DrawHover, 1f) });
                yield return RcWait(.3f);
                yield return ToArena(player);
                arenaCenter = RcOpen(player, 20f);
                player.AddStamina(999f);

                // The attack button is held for 0.4 s to start drawing the bow on the ground
                // before the player is lifted 5 m.
                RcBtn("Attack", true);
                yield return RcWait(.4f);
                bool drewBow = player.IsDrawingBow();
                Vector3 standing = player.transform.position + Vector3.up * 5f;
                Move(player, standing);

                // Air after a jump, not a held airwalk
                for (int frame = 0; frame < 2; frame++)
                {
                    // Clearing ground contact and setting the last ground touch for two steps
                    // makes the player count as airborne after a jump rather than as held in a
                    // levitation.
                    player.m_groundContact = false;
                    player.m_lastGroundTouch = 1f;
                    yield return new WaitForFixedUpdate();
                }

                Vector3 drawStart = player.transform.position;
                float descent = 0f;
                float staminaStart = player.GetStamina();
                for (float elapsed = 0f; elapsed < ArenaFlat; elapsed += Time.fixedDeltaTime)
                {
                    // Tracks the lowest vertical speed reached, which is the fastest fall, during
                    // the sampling window.
                    descent = Mathf.Min(descent, RcVel(player).y);
                    yield return new WaitForFixedUpdate();
                }

                float fell = drawStart.y - player.transform.position.y;
                hoverData[which] = "drawing " + B(drewBow) + ", fell " + fell.ToString("0.0")
                    + " m in 1.2 s (slowest descent " + descent.ToString("0.0") + " m/s), stamina "
                    + staminaStart.ToString("0") + " -> " + player.GetStamina().ToString("0");
                RcBtn("Attack", false);
                yield return RcLand(player, 4f);
            }

            // The descent limit adds one physics step of gravity to -0.4 m/s. With a 0.02 s fixed
            // step, this gives -0.4 - 0.196, printed as -0.6.
            Line("  t929 hang on the bowstring: without " + hoverData[0] + "; with DrawHover " + hoverData[1]
                + " (expected with the option: falls under about 0.5 m, descent no faster than -0.4 m/s"
                + " plus one physics step of gravity (" + (-0.4f - 9.81f * Time.fixedDeltaTime).ToString("0.0")
                + "), stamina drains " + Tunables.Of("draw.hover-stamina").ToString("0") + "/s plus the draw)");

            Rows(new[] { new Mod(Stat.DrawStoredAim, 1f) });
            yield return RcWait(.3f);
            yield return ToArena(player);
            arenaCenter = RcOpen(player, 12f);
            player.AddStamina(999f);
            RcBtn("Attack", true);
            // The draw is held for a while before the roll, so there is a partial draw whose
            // percentage and stored seconds can be recorded before it.
            yield return RcWait(ArenaFlat);
            float drawBefore = player.GetAttackDrawPercentage();
            float storedDraw = movement.Field("storedDraw").GetValue<float>();
            dodge.Invoke(player, new object[] { arenaCenter });
            float rollStarted = Time.time;
            while (!player.InDodge() && Time.time - rollStarted < 1f)
                yield return new WaitForFixedUpdate();
            bool storedRolled = player.InDodge();
            float drawDuring = player.GetAttackDrawPercentage();
            // Waits for the roll to end, up to 2 s from its start, then one more physics step, so
            // drawAfter is read in the first step after the roll.
            while (player.InDodge() && Time.time - rollStarted < 2f)
                yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            float drawAfter = player.GetAttackDrawPercentage();
            RcBtn("Attack", false);
            yield return RcWait(.6f);
            Line("  t929 draw through roll (DrawStoredAim): draw " + (drawBefore * 100f).ToString("0")
                + "% (stored " + storedDraw.ToString("0.00") + " s), rolled " + B(storedRolled)
                + ", during the roll " + (drawDuring * 100f).ToString("0")
                + "%, right after the roll " + (drawAfter * 100f).ToString("0")
                + "% (expected the draw after the roll about the stored " + (drawBefore * 100f).ToString("0")
                + "%, not restarting from 0)");
            yield return RcAttackEnd(player, 3f);

            Clear(player);
            RcEitr(player);
            // The crossbow item data is kept because RcLoaded uses it before each shot to wait for
            // the bolt to be loaded.
            ItemDrop.ItemData bowFluffData = RcEquip(player, "CrossbowArbalest");
            RcAmmo(player, "BoltBone", 50);
            yield return RcWait(.5f);
            Rows(new[] { new Mod(Stat.CrossbowRecoilMovement, 1f) });
            yield return RcWait(.3f);
            yield return ToArena(player);
            arenaCenter = RcOpen(player, 12f);
            RcLook(player, arenaCenter);
            yield return RcWait(.4f);
            yield return RcLoaded(player, bowFluffData);
            Vector3 muzzle = player.transform.position;
            bool bowFluffStarted = player.StartAttack(null, false);
            yield return RcWait(1f);

            // Displacement is dotted with the reversed facing vector, so a backward recoil counts
            // as positive metres and a forward drift as negative.
            float step = Vector3.Dot(RcFlat(player.transform.position - muzzle), -arenaCenter);
            yield return RcAttackEnd(player, 3f);

            // A dummy boar 2.5 m ahead for the stand crack
            Rows(new[] { new Mod(Stat.CrossbowRecoilMovement, 1f), new Mod(Stat.MasteryPushres2, 1f) });
            yield return RcWait(.3f);
            yield return ToArena(player);
            arenaCenter = RcOpen(player, 12f);
            // The boar is spawned 2.5 m ahead and faces back toward the player, along the reversed
            // facing vector.
            Character dummyGo = RcSpawn("Boar", player.transform.position + arenaCenter * 2.5f, -arenaCenter);
            arenaSpawned.Add(dummyGo);
            yield return RcWait(ArenaFlat);
            Tough(new List<Character> { dummyGo });
            Calm(new List<Character> { dummyGo });
            // The aim is tilted upward by half a unit and renormalised, so the bolt passes over
            // the boar and only the crack is expected to hurt it.
            RcLook(player, (arenaCenter + Vector3.up * 0.5f).normalized);
            yield return RcWait(.5f);
            yield return RcLoaded(player, bowFluffData);
            Vector3 standMuzzle = player.transform.position;
            float health = dummyGo.GetHealth();
            bool standStarted = player.StartAttack(null, false);
            yield return RcWait(1f);
            // Plain flat magnitude is used here, not a signed step, because the expectation is
            // about 0 m of movement in any direction.
            float standStep = RcFlat(player.transform.position - standMuzzle).magnitude;
            Line("  t929 crossbow recoil step and stand crack: shot " + B(bowFluffStarted)
                + ", recoil moved you back " + step.ToString("0.0") + " m; standing with Grounded Recoil shot "
                + B(standStarted) + ", moved " + standStep.ToString("0.0") + " m, boar 2.5 m ahead "
                + health.ToString("0") + " -> " + dummyGo.GetHealth().ToString("0")
                + " (expected about " + Tunables.Of("crossbow.recoil-distance").ToString("0.0")
                + " m back; then about 0 m and the boar hurt by the crack, "
                + (Tunables.Of("crossbow.crack-share") * 100f).ToString("0")
                + "% of the bolt, the bolt itself aimed over it)");
            yield return RcAttackEnd(player, 3f);
            Gone(new List<Character> { dummyGo });

            Clear(player);
            Rows(new[] { new Mod(Stat.MasteryPickaxes1, 1f) });
            ItemDrop.ItemData fluffData = RcEquip(player, "PickaxeIron");
            yield return RcWait(.5f);
            yield return ToArena(player);
            // The pickaxe item is kept so the check can show whether it has a secondary attack at
            // all.
            arenaCenter = RcOpen(player, 10f);

            // A dummy boar a few metres out
            Character hookGo = RcSpawn("Boar", player.transform.position + arenaCenter * 2.8f, -arenaCenter);
            arenaSpawned.Add(hookGo);
            yield return RcWait(ArenaFlat);
            Tough(new List<Character> { hookGo });
            Calm(new List<Character> { hookGo });
            // The player is aimed at the boar's center point, so the secondary swing is directed
            // at it.
            yield return RcAimAt(player, hookGo.GetCenterPoint());

            float distanceBefore = RcFlat(hookGo.transform.position - player.transform.position).magnitude;
            float healthBefore = hookGo.GetHealth();
            bool hasAlternate = fluffData != null && fluffData.HaveSecondaryAttack();

            // The alternate attack is the secondary swing
            bool hookFluffStarted = player.StartAttack(null, true);
            yield return RcWait(1.3f);
            // The flat distance is compared before and after the swing. A pull shows as the
            // distance shrinking toward about the swing radius plus 1 m.
            float distanceAfter = RcFlat(hookGo.transform.position - player.transform.position).magnitude;
            Line("  t929 pickaxe hook: pickaxe has an alternate attack " + B(hasAlternate) + ", started "
                + B(hookFluffStarted) + ", boar hit " + healthBefore.ToString("0") + " -> "
                + hookGo.GetHealth().ToString("0") + ", distance " + distanceBefore.ToString("0.0")
                + " -> " + distanceAfter.ToString("0.0") + " m (expected True, True, hurt, pulled to about radius + 1 m)");

            yield return RcAttackEnd(player, 3f);
            Gone(new List<Character> { hookGo });

            Clear(player);
            RcEquip(player, "SwordIron");
            float[] forwardData = new float[2];
            for (int which = 0; which < 2; which++)
            {
                Rows(which == 0 ? new Mod[0] : new[] { new Mod(Stat.MasteryOnehand2, 1f) });
                yield return RcWait(.4f);
                yield return ToArena(player);
                arenaCenter = RcOpen(player, 10f);
                RcLook(player, arenaCenter);
                yield return RcWait(.2f);
                Vector3 before = player.transform.position;
                // The sword's secondary attack runs once per pass, and the forward step is
                // measured 1 s later as a signed distance along the facing vector.
                player.StartAttack(null, true);
                yield return RcWait(1f);
                forwardData[which] = Vector3.Dot(RcFlat(player.transform.position - before), arenaCenter);
                yield return RcAttackEnd(player, 3f);
            }

            Line("  t929 one-hand step: sword alternate attack moved you " + forwardData[0].ToString("0.0")
                + " m without, " + forwardData[1].ToString("0.0") + " m with MasteryOnehand2 (expected about +"
                + Tunables.Of("onehand.step").ToString("0.0") + " m with the option)");

            string[] aoeData = new string[2];
            for (int which = 0; which < 2; which++)
            {
                // KnockbackPct=2 twice as hard; KnockbackInvert flips the same push
                Rows(which == 0
                    ? new[] { new Mod(Stat.KnockbackPct, 2f) }
                    : new[] { new Mod(Stat.KnockbackPct, 2f), new Mod(Stat.KnockbackInvert, 1f) });
                yield return RcWait(.3f);
                yield return ToArena(player);
                arenaCenter = RcOpen(player, 10f);

                // A boar 1.7 m ahead, plenty of room behind it
                Character knockGo = RcSpawn("Boar", player.transform.position + arenaCenter * 1.7f, -arenaCenter);
                arenaSpawned.Add(knockGo);
                yield return RcWait(ArenaFlat);
                Tough(new List<Character> { knockGo });
                Calm(new List<Character> { knockGo });
                // Any earlier attack is finished first. The boar is then put back to 1.7 m ahead,
                // because it may have moved during the settling wait.
                yield return RcAttackEnd(player, 3f);
                RcPut(knockGo, player.transform.position + arenaCenter * 1.7f);
                yield return RcAimAt(player, knockGo.GetCenterPoint());

                float knockDistanceBefore = RcFlat(knockGo.transform.position - player.transform.position).magnitude;
                float knockHealthBefore = knockGo.GetHealth();

                // The attack on the boar runs through Go, and Started gives the start outcome as
                // text for the result line. Done waits with a 4 s limit.
                yield return Go(player, knockGo, false, 4f, true);
                string started = Started();
                yield return Done(player, 4f);

                // The result compares distances: with KnockbackPct alone the boar should end
                // farther than 1.7 m, and with KnockbackInvert added it should end closer.
                float knockDistanceAfter = RcFlat(knockGo.transform.position - player.transform.position).magnitude;
                aoeData[which] = "started " + started + ", boar hit " + B(knockGo.GetHealth() < knockHealthBefore)
                    + ", distance " + knockDistanceBefore.ToString("0.0") + " -> " + knockDistanceAfter.ToString("0.0") + " m";
                Gone(new List<Character> { knockGo });
            }

            Line("  t929 inverted knockback: KnockbackPct=2 alone " + aoeData[0] + "; with KnockbackInvert "
                + aoeData[1] + " (expected pushed farther, then pulled closer)");
            // An empty modifier set is applied so no tested modifier stays active after the check,
            // and then every boar collected along the way is removed.
            Rows(System.Array.Empty<Mod>());
            Gone(arenaSpawned);
            yield return RcWait(.5f);
        }
    }
}
