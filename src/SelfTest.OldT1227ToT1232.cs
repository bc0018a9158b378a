/*
 * Runs two coroutine self-tests from the shared SelfTest class, each logging pass/fail lines and a
 * count of failed checks. The bomb test hooks blast start, projectile hit and the damage RPC
 * through Harmony. It then gives an Ember Bomb, spawns a held greydwarf and sets a different row
 * of mods for each scenario. It clears the static t27 recordings with T27Reset before every throw
 * and reads them back after a timed wait. The crossbow test runs two passes, first without and
 * then with the On the Move mods. Each pass measures a loaded sprint as a reference, then a reload
 * on the run with one jump, and compares the two passes at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    // Sticky Charge (t1227) and Impact Detonation (t1228): an Ember Bomb thrown at a held greydwarf,
    // then onto the ground, with and without bounces.
    private static IEnumerator T1227StickyCharge(Player p)
    {
        // The run object carries the player, bomb, target and explosion between steps; its bad
        // field is the failed-check count printed in the closing summary.
        var run = new T1227Run();
        run.p = p;
        ErrStart();
        Clear(run.p);
        RcRelease();
        run.bad = 0;
        // A dedicated Harmony id lets UnpatchSelf at each exit remove just these three patches.
        var harmony = new Harmony("pov.selftest.t1227");
        try
        {
            // These hooks on blast start, projectile hit and damage are how the test observes the
            // bomb. Priority.Last puts the hit postfix and damage prefix after other patches on
            // the same methods.
            harmony.Patch(AccessTools.Method(typeof(Aoe), "Initiate"),
                postfix: new HarmonyMethod(typeof(SelfTest), "T27Initiate"));
            harmony.Patch(AccessTools.Method(typeof(Projectile), "OnHit"),
                postfix: new HarmonyMethod(typeof(SelfTest), "T27OnHitPost") { priority = Priority.Last });
            harmony.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                prefix: new HarmonyMethod(typeof(SelfTest), "T27Damage") { priority = Priority.Last });
        }
        catch (Exception e)
        {
            // A patch failure is only logged; the run goes on, so the later checks report the
            // missing recordings as failures.
            Line("  ! t1227 patches: " + e.Message);
        }

        // The chain goes from the bomb item to its attack projectile prefab and then to the prefab
        // spawned on hit. The blast name goes into a static field, where the static hook methods
        // can reach it.
        run.bomb = Give(run.p, "PT_BombEmber");
        run.flight = run.bomb?.m_shared?.m_attack?.m_attackProjectile;
        GameObject blast = run.flight != null ? run.flight.GetComponent<Projectile>()?.m_spawnOnHit : null;
        Aoe blastAoe = blast != null ? blast.GetComponent<Aoe>() : null;
        t27BlastName = blast != null ? blast.name : null;
        // There is no finally block, so every early exit must unpatch by hand before yield break.
        if (run.bomb == null || run.flight == null)
        {
            Line("  t1227 SKIP: no Ember Bomb or its projectile");
            harmony.UnpatchSelf();
            yield break;
        }
        // A ttl of -1 in this line means the blast prefab has no Aoe component.
        Line(string.Format("  t1227 Ember Bomb: projectile {0}, blast {1}, blast prefab fuse (hitAfterTtl) {2} ttl {3:0.##} s (a borrowed fuse must not survive into the thrown blast)",
            run.flight.name,
            blast != null ? blast.name : "-",
            blastAoe != null && blastAoe.m_hitAfterTtl,
            blastAoe != null ? blastAoe.m_ttl : -1f));

        // The greydwarf is spawned 5 m ahead along dir and faces back toward the player (-dir).
        Vector3 dir = RcOpen(run.p, 16f);
        run.g = RcSpawn("Greydwarf", run.p.transform.position + dir * 5f, -dir);
        if (run.g == null)
        {
            Line("  t1227 SKIP: no greydwarf");
            harmony.UnpatchSelf();
            yield break;
        }
        var mobs = new List<Character> { run.g };
        t27Target = run.g;
        yield return RcWait(ArenaFlat);

        Tough(mobs);
        Hold(mobs);
        // spot is that same 5 m point, used to put the greydwarf back before each throw. side is
        // the horizontal perpendicular of dir, used for the 2 m and 6 m sideways moves.
        Vector3 spot = run.p.transform.position + dir * 5f;
        Vector3 side = Vector3.Cross(Vector3.up, dir);
        float fuse = Tunables.Of("bomb.sticky-fuse");

        // Sticky Charge on the greydwarf
        Rows(new Mod[]
        {
            new Mod(Stat.BombSticky, 1f, false), Off(Stat.BombBounceBurst), Off(Stat.ProjectileBounce), Off(Stat.BombMine),
            Off(Stat.ProjectileReturn), Off(Stat.ProjectileWallChain), Off(Stat.DoubleBlastChance), Off(Stat.BombReturnBlast)
        });
        // A short pause after changing the rows, before anything is thrown.
        yield return RcWait(0.3f);
        RcPut(run.g, spot);
        Physics.SyncTransforms();
        // Clearing the recordings here makes every count and time read below belong to this throw
        // alone.
        T27Reset();
        float healthBefore = run.g.GetHealth();
        t27Bomb = run.Throw(run.g.GetCenterPoint(), ArenaRadius);
        float attachedAt = -1f;
        float drift = 0f;
        float aliveUntil = -1f;
        Vector3 offset = Vector3.zero;
        bool moved = false;
        // The watch window is the fuse plus 3.5 s of slack, long enough for a late explosion to
        // show up.
        float end = Time.time + fuse + 3.5f;
        while (Time.time < end)
        {
            // A destroyed Unity object compares equal to null, so this also stops tracking once
            // the bomb has exploded.
            if (t27Bomb != null && t27Bomb.gameObject != null)
            {
                aliveUntil = Time.time;
                t27BombPos = t27Bomb.transform.position;
                t27BombSeen = true;
                // The attach time and the offset from the greydwarf's centre are taken once, on
                // the first frame the projectile reports stuck.
                if (attachedAt < 0f && ProjectileOps.IsStuck(t27Bomb))
                {
                    attachedAt = Time.time;
                    offset = t27Bomb.transform.position - run.g.GetCenterPoint();
                }
                // Drift is only measured between attaching and the first explosion.
                if (attachedAt >= 0f && t27Booms.Count == 0)
                {
                    float distance = Vector3.Distance(t27Bomb.transform.position, run.g.GetCenterPoint() + offset);
                    drift = Mathf.Max(drift, distance);
                    // Halfway through the fuse the greydwarf is moved 2 m sideways, once. A bomb
                    // that follows it keeps its offset, so drift stays small. For example, with a
                    // 2 s fuse the move happens 1 s after attaching.
                    if (!moved && Time.time - attachedAt > fuse * 0.5f)
                    {
                        moved = true;
                        RcPut(run.g, spot + side * 2f);
                        Physics.SyncTransforms();
                    }
                }
            }
            yield return null;
        }
        run.boom = t27Booms.FirstOrDefault();
        // Only damage entries that the run accepts as coming from the sticky blast are summed;
        // Item3 is the amount.
        float dealt = t27Hits.Where(run.IsStickyHit).Sum(x => x.Item3);
        run.Check("Sticky Charge: attaches on the enemy hit", attachedAt >= 0f, attachedAt >= 0f ? "attached" : "never attached");
        run.Check("Sticky Charge: stays on the target until it explodes (target moved 2 m mid-fuse)",
            attachedAt >= 0f && moved && drift < 0.6f,
            string.Format("max drift from the attach point {0:0.00} m, moved target {1}, bomb alive until {2:0.00} s after attaching (expected drift < 0.6 m)",
                drift, moved ? "yes" : "no", aliveUntil - attachedAt));
        // The first blast must land at attach time plus fuse, within 0.3 s, and be the only one.
        // For example, attaching at 1.2 s with a 2 s fuse and a blast at 3.4 s gives 0.2 and
        // passes.
        run.Check("Sticky Charge: explodes after its own fuse",
            run.boom != null && attachedAt >= 0f && Mathf.Abs(run.boom.T - attachedAt - fuse) < 0.3f && t27Booms.Count == 1,
            run.boom != null
                ? string.Format("{0} explosion(s) of this bomb, first {1:0.00} s after attaching (expected 1, at {2:0.##} s +-0.3); all blasts in the window: {3}",
                    t27Booms.Count, run.boom.T - attachedAt, fuse, T27List())
                : "no explosion; all blasts in the window: " + T27List());
        run.Check("Sticky Charge: explosion at the target",
            run.boom != null && run.boom.ToTarget >= 0f && run.boom.ToTarget < 1.5f,
            run.boom != null
                ? string.Format("{0:0.00} m from the greydwarf's centre and {1:0.00} m from the stuck bomb at the moment of the explosion (expected < 1.5 m)",
                    run.boom.ToTarget, run.boom.ToBomb)
                : "no explosion");
        run.Check("Sticky Charge: target damaged by the explosion", dealt > 0f,
            string.Format("greydwarf took {0:0.#} from the explosion, health {1:0} -> {2:0} (expected > 0)",
                dealt, healthBefore, run.g.GetHealth()));
        yield return RcWait(0.5f);

        // Impact Detonation on the greydwarf
        Rows(new Mod[]
        {
            new Mod(Stat.BombBounceBurst, 1f, false), Off(Stat.BombSticky), Off(Stat.ProjectileBounce), Off(Stat.BombMine),
            Off(Stat.ProjectileReturn), Off(Stat.ProjectileWallChain), Off(Stat.DoubleBlastChance), Off(Stat.BombReturnBlast)
        });
        yield return RcWait(0.3f);
        RcPut(run.g, spot);
        Physics.SyncTransforms();
        T27Reset();
        t27Bomb = run.Throw(run.g.GetCenterPoint(), ArenaRadius);
        yield return RcWait(2f);
        // -1 marks that no impact was recorded within the 2 s wait.
        float impact = t27Impacts.Count > 0 ? t27Impacts[0] : -1f;
        run.boom = t27Booms.FirstOrDefault();
        dealt = t27Hits.Where(run.IsImpactHit).Sum(x => x.Item3);
        // The blast must fall between 0.05 s before and 0.2 s after the first impact. For an
        // impact at 1.00 s, that means 0.95 to 1.20 s.
        run.Check("Impact Detonation: enemy hit explodes at contact",
            impact >= 0f && run.boom != null && run.boom.T - impact <= 0.2f && run.boom.T >= impact - 0.05f,
            impact < 0f ? "no impact"
            : run.boom == null ? "impact, no explosion within 2 s"
            : string.Format("explosion {0:0.000} s after impact, {1:0.0} m from the greydwarf, damage to it {2:0.#} (expected <= 0.2 s)",
                run.boom.T - impact, run.boom.ToTarget, dealt));

        // Impact Detonation on the ground
        RcPut(run.g, spot + side * 6f);
        // The greydwarf has just been moved 6 m to the side, out of the throw path, so this throw
        // can only hit the ground 4 m ahead.
        Physics.SyncTransforms();
        T27Reset();
        t27Bomb = run.Throw(RcGroundPoint(run.p.transform.position + dir * 4f), 14f);
        yield return RcWait(2f);
        impact = t27Impacts.Count > 0 ? t27Impacts[0] : -1f;
        run.boom = t27Booms.FirstOrDefault();
        run.Check("Impact Detonation: ground impact explodes at contact",
            impact >= 0f && run.boom != null && run.boom.T - impact <= 0.2f && run.boom.T >= impact - 0.05f,
            impact < 0f ? "no impact"
            : run.boom == null ? "impact, no explosion within 2 s"
            : string.Format("explosion {0:0.000} s after impact (expected <= 0.2 s)", run.boom.T - impact));

        // Impact Detonation with bounces
        Rows(new Mod[]
        {
            new Mod(Stat.BombBounceBurst, 1f, false), new Mod(Stat.ProjectileBounce, 2f, false), Off(Stat.BombSticky), Off(Stat.BombMine),
            Off(Stat.ProjectileReturn), Off(Stat.ProjectileWallChain), Off(Stat.DoubleBlastChance), Off(Stat.BombReturnBlast)
        });
        yield return RcWait(0.3f);
        T27Reset();
        float thrownAt = Time.time;
        // The greydwarf stays 6 m to the side, so the bounces happen on open ground.
        t27Bomb = run.Throw(RcGroundPoint(run.p.transform.position + dir * 4f), 14f);
        float firstTouch = -1f;
        end = Time.time + 4f;
        while (Time.time < end)
        {
            // The first touch is taken as the first frame on which the tracked projectile reads as
            // null.
            if (firstTouch < 0f && t27Bomb == null)
            {
                firstTouch = Time.time;
            }
            yield return null;
        }
        run.boom = t27Booms.FirstOrDefault();
        // Only the first explosion is timed against the first touch; the total count is just
        // logged.
        run.Check("Impact Detonation: first bounce touch explodes at contact",
            run.boom != null && firstTouch >= 0f && Mathf.Abs(run.boom.T - firstTouch) <= 0.2f,
            run.boom == null ? "no explosion within 4 s"
            : string.Format("{0} explosion(s); first {1:0.000} s from the first touch, at {2:0.00} s after the throw (expected <= 0.2 s, one per touch)",
                t27Booms.Count, run.boom.T - firstTouch, run.boom.T - thrownAt));

        // plain Ember Bomb
        Rows(new Mod[]
        {
            Off(Stat.BombBounceBurst), Off(Stat.BombSticky), Off(Stat.ProjectileBounce), Off(Stat.BombMine),
            Off(Stat.ProjectileReturn), Off(Stat.ProjectileWallChain), Off(Stat.DoubleBlastChance), Off(Stat.BombReturnBlast)
        });
        yield return RcWait(0.3f);
        T27Reset();
        t27Bomb = run.Throw(RcGroundPoint(run.p.transform.position + dir * 4f), 14f);
        yield return RcWait(4f);
        impact = t27Impacts.Count > 0 ? t27Impacts[0] : -1f;
        run.boom = t27Booms.FirstOrDefault();
        // Unlike the earlier impact checks, there is no lower bound here; only lateness is
        // checked.
        run.Check("plain Ember Bomb explodes where it lands",
            impact >= 0f && run.boom != null && run.boom.T - impact <= 0.2f,
            impact < 0f ? "no impact"
            : run.boom == null ? "impact, no explosion within 4 s"
            : string.Format("explosion {0:0.000} s after impact (expected <= 0.2 s; before the fix 3 s)", run.boom.T - impact));

        // Cleanup clears the rows and removes the mobs before unpatching, then drops the static
        // references so later tests start clean.
        Rows(Array.Empty<Mod>());
        Gone(mobs);
        RcRelease();
        harmony.UnpatchSelf();
        t27Bomb = null;
        t27Target = null;
        Line(string.Format("  t1227/t1228 Sticky Charge and Impact Detonation: {0} failed check(s); errors in log: {1}", run.bad, ErrStop()));
    }

    // On the Move (t1232): crossbow reload while sprinting, without and with the keystone.
    private static IEnumerator T1232OnTheMove(Player p)
    {
        // default() only works here because T1232Run is a struct. That is why it is passed by ref
        // to T1232Check, so that increments of bad reach this copy.
        var run = default(T1232Run);
        ErrStart();
        Clear(p);
        RcRelease();
        run.bad = 0;
        ItemDrop.ItemData crossbow = RcEquip(p, "CrossbowArbalest");
        RcAmmo(p, "BoltBone", 50);
        if (crossbow == null)
        {
            Line("  t1232 SKIP: no crossbow");
            yield break;
        }
        // The keystone is a flat ReloadWhileMoving flag plus a -0.6 percentage ReloadSpeedPct.
        Mod[] keystone =
        {
            new Mod(Stat.ReloadWhileMoving, 1f, false) { Form = Form.Flat },
            new Mod(Stat.ReloadSpeedPct, -0.6f, true)
        };
        // Each array is indexed by pass: 0 is the control without the keystone, 1 is with it.
        var report = new string[2];
        var loaded = new bool[2];
        var running = new float[2];
        var speed = new float[2];
        var sprint = new float[2];
        var keptAfterJump = new bool[2];
        for (int pass = 0; pass < 2; pass++)
        {
            Rows(pass == 0 ? new Mod[0] : keystone);
            yield return ToArena(p);
            RcRelease();
            yield return RcWait(0.5f);
            // This waits up to 5 s, in 0.1 s steps, for the crossbow to be loaded before the
            // sprint reference.
            for (float t = 0f; t < 5f && !p.IsWeaponLoaded(); t += 0.1f)
            {
                yield return RcWait(0.1f);
            }

            // sprint reference with a loaded crossbow
            RcBtn("Forward", true);
            RcBtn("Run", true);
            float speedSum = 0f;
            int samples = 0;
            // The sprint lasts 1.6 s of physics steps with stamina topped up every step. Speed is
            // sampled only after 0.6 s, to skip acceleration, and only while the weapon is loaded.
            for (float t = 0f; t < 1.6f; t += Time.fixedDeltaTime)
            {
                p.AddStamina(10f);
                T1232Steer(p, Time.fixedDeltaTime);
                if (t > 0.6f && p.IsWeaponLoaded())
                {
                    speedSum += RcFlat(RcVel(p)).magnitude;
                    samples++;
                }
                yield return new WaitForFixedUpdate();
            }
            // With no loaded samples, the reference falls back to 0.
            sprint[pass] = samples > 0 ? speedSum / samples : 0f;
            // Unloading, then waiting two frames, lets the reload queried next start from an empty
            // crossbow.
            p.ResetLoadedWeapon();
            yield return null;
            yield return null;

            // reload on the run, with one jump
            Player.MinorActionData reload = T1232Reload(p);
            float reloadTime = reload != null ? reload.m_duration : 0f;
            // The time limit is the reload time plus 2 s, kept between 3 s and 16 s. A 3.2 s
            // reload gives 5.2 s, a 0.5 s reload gives 3 s, and a 20 s reload gives 16 s.
            float limit = Mathf.Min(16f, Mathf.Max(reloadTime, 1f) + 2f);
            int frames = 0;
            int runFrames = 0;
            float speedWhile = 0f;
            bool jumped = false;
            float before = 0f;
            // The loop ends early as soon as the weapon reports loaded.
            for (float t = 0f; t < limit && !p.IsWeaponLoaded(); t += Time.fixedDeltaTime)
            {
                p.AddStamina(10f);
                T1232Steer(p, Time.fixedDeltaTime);
                // The first 0.5 s are skipped so that the running share and mean speed reflect a
                // settled sprint.
                if (t > 0.5f)
                {
                    frames++;
                    if (p.IsRunning())
                    {
                        runFrames++;
                    }
                    speedWhile += RcFlat(RcVel(p)).magnitude;
                }
                // The single jump comes once ArenaFlat seconds have passed and the player is
                // grounded. The reload counts as kept if its m_time had started (above 0) and did
                // not go down across the jump.
                if (!jumped && t > ArenaFlat && p.IsOnGround())
                {
                    Player.MinorActionData pending = T1232Reload(p);
                    before = pending != null ? pending.m_time : -1f;
                    p.Jump(false);
                    jumped = true;
                    Player.MinorActionData after = T1232Reload(p);
                    keptAfterJump[pass] = after != null && after.m_time >= before && before > 0f;
                }
                yield return new WaitForFixedUpdate();
            }
            loaded[pass] = p.IsWeaponLoaded();
            // The running share is the fraction of sampled frames in which IsRunning was true. For
            // example, 140 of 160 frames gives 0.875.
            running[pass] = frames > 0 ? (float)runFrames / frames : 0f;
            speed[pass] = frames > 0 ? speedWhile / frames : 0f;
            RcRelease();
            yield return RcLand(p, 4f);
            report[pass] = string.Format("reload {0:0.0} s, loaded on the run {1}, running {2:0}% of frames, speed while reloading {3:0.0} m/s (sprint reference {4:0.0}), reload kept after a jump {5}",
                reloadTime, B(loaded[pass]), running[pass] * 100f, speed[pass], sprint[pass], B(keptAfterJump[pass]));
        }
        Line("  t1232 without the keystone: " + report[0]);
        Line("  t1232 with On the Move: " + report[1]);
        T1232Check("with On the Move the crossbow reloads while sprinting", loaded[1],
            "loaded " + B(loaded[1]) + " (expected True)", ref run);
        // With the keystone, the player must be running in over 70% of frames and keep over 85% of
        // the reference sprint speed.
        T1232Check("with On the Move the sprint is kept during reload", running[1] > 0.7f && speed[1] > 0.85f * sprint[1],
            string.Format("running {0:0}%, {1:0.0} of {2:0.0} m/s (expected >70% and >85% of the sprint)",
                running[1] * 100f, speed[1], sprint[1]), ref run);
        T1232Check("with On the Move a jump keeps the reload", keptAfterJump[1],
            B(keptAfterJump[1]) + " (expected True)", ref run);
        // This control makes the comparison meaningful: without the keystone, the reload must
        // either fail to finish or drop the speed below 70% of the sprint.
        T1232Check("control: without the keystone sprinting blocks the reload or slows to a walk", !loaded[0] || speed[0] < 0.7f * sprint[0],
            string.Format("loaded {0}, {1:0.0} of {2:0.0} m/s (expected not loaded or walk speed - otherwise the test measures nothing)",
                B(loaded[0]), speed[0], sprint[0]), ref run);
        Rows(Array.Empty<Mod>());
        if (crossbow != null)
        {
            p.UnequipItem(crossbow, true);
        }
        // The summary reports run.bad as filled in by the T1232Check calls, together with
        // ErrStop's report of errors logged since ErrStart.
        Line(string.Format("  t1232 On the Move: {0} failed check(s); errors in log: {1}", run.bad, ErrStop()));
    }
}
