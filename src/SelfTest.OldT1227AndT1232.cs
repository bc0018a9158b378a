/*
 * Runs two coroutine self-tests that each log one line per check and a final count of failed
 * checks. The first hooks Aoe.Initiate, Projectile.OnHit and Character.RPC_Damage under its own
 * Harmony id and spawns a greydwarf. It then throws bombs with the sticky, impact, bounce and
 * plain rows applied in turn, and reads the blast, impact and damage records in t27Booms,
 * t27Impacts and t27Hits after each throw. The second makes two passes over a crossbow reload
 * while sprinting, one without modifiers as the control and one with them. It then compares reload
 * state, running share and speed against a sprint reference taken in the same pass.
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
    /// <summary>
    /// Coroutine for the bomb checks; every exit path unpatches h27 before ending so no hook
    /// outlives the test.
    /// </summary>
    private static IEnumerator T1227Step(Player p)
    {
        static void patchT27(Harmony h)
        {
            try
            {
                // Priority.Last on the OnHit postfix and the RPC_Damage prefix puts them after
                // other patches of the same kind, so they see the hit and the damage after earlier
                // patches have run; a failed lookup is only logged, and the run goes on without
                // that hook.
                h.Patch(AccessTools.Method(typeof(Aoe), "Initiate"),
                    postfix: new HarmonyMethod(typeof(SelfTest), nameof(T27Initiate)));
                h.Patch(AccessTools.Method(typeof(Projectile), "OnHit"),
                    postfix: new HarmonyMethod(typeof(SelfTest), nameof(T27OnHitPost)) { priority = Priority.Last });
                h.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                    prefix: new HarmonyMethod(typeof(SelfTest), nameof(T27Damage)) { priority = Priority.Last });
            }
            catch (Exception e) { Line("  ! t1227 patches: " + e.Message); }
        }
        static void rows(params Mod[] mods) => Rows(mods);
        // Counts a failed check in the caller's bad counter through ref, and logs it with the same
        // fixed-width ok/BAD prefix used by every check.
        static void expect(string name, bool ok, string detail, ref int bad)
        {
            if (!ok) bad++;
            Line((ok ? "  ok  " : "  BAD ") + name + ": " + detail);
        }

        ErrStart(); Clear(p); RcRelease();
        int bad = 0;
        // UnpatchSelf removes only patches registered under this id, leaving other Harmony patches
        // on the same methods in place.
        var h27 = new Harmony("pov.selftest.t1227");
        patchT27(h27);
        var bomb = Give(p, AuditBomb);
        // Follows the item's attack to its projectile prefab and then to the prefab spawned on
        // hit; a missing blast prefab only prints "-", while a missing bomb or projectile skips
        // the test.
        var flight = bomb?.m_shared?.m_attack?.m_attackProjectile;
        var boomGo = flight != null ? flight.GetComponent<Projectile>()?.m_spawnOnHit : null;
        var boomAoe = boomGo != null ? boomGo.GetComponent<Aoe>() : null;
        t27BlastName = boomGo != null ? boomGo.name : null;
        if (bomb == null || flight == null)
        {
            Line("  t1227 SKIP: no Ember Bomb or its projectile");
            h27.UnpatchSelf();
            yield break;
        }
        Line($"  t1227 Ember Bomb: projectile {flight.name}, blast {(boomGo != null ? boomGo.name : "-")}, blast prefab fuse (hitAfterTtl) {boomAoe != null && boomAoe.m_hitAfterTtl} ttl {(boomAoe != null ? boomAoe.m_ttl : -1f):0.##} s (a borrowed fuse must not survive into the thrown blast)");

        var fwd = RcOpen(p, 16f);
        // The greydwarf stands 5 m along fwd, facing -fwd, back toward the thrower.
        var g = RcSpawn("Greydwarf", p.transform.position + fwd * 5f, -fwd);
        if (g == null) { Line("  t1227 SKIP: no greydwarf"); h27.UnpatchSelf(); yield break; }
        // A single-element list, because Tough, Hold and Gone take a collection.
        var tough = new List<Character> { g };
        t27Target = g;
        yield return RcWait(ArenaFlat);

        // --- Sticky Charge ---
        Tough(tough); Hold(tough);
        var spot = p.transform.position + fwd * 5f;
        // Horizontal perpendicular to fwd; for fwd (0,0,1), Cross(up, fwd) is (1,0,0), so the
        // target moves sideways and not along the throw line.
        var side = Vector3.Cross(Vector3.up, fwd);
        float t27Fuse = Tunables.Of("bomb.sticky-fuse");
        // Every section sets its own skill to 1 and turns off all the other bomb and projectile
        // rows, so only one behaviour decides where and when the blast happens.
        rows(new(Stat.BombSticky, 1f), Off(Stat.BombBounceBurst), Off(Stat.ProjectileBounce), Off(Stat.BombMine),
            Off(Stat.ProjectileReturn), Off(Stat.ProjectileWallChain), Off(Stat.DoubleBlastChance), Off(Stat.BombReturnBlast));
        yield return RcWait(ArenaBumpsMax);
        RcPut(g, spot); Physics.SyncTransforms(); SyncCols();
        float t27Hp0 = g.GetHealth();
        t27Bomb = T27Throw(g.GetCenterPoint(), ArenaRadius);
        float t27Stuck = -1f;
        float t27Drift = 0f;
        float t27BombEnd = -1f;
        Vector3 t27Off = Vector3.zero;
        bool t27Moved = false;
        // Watches for the full fuse plus 3.5 s of slack; with a 2 s fuse the loop runs 5.5 s.
        float t27Until = Time.time + t27Fuse + 3.5f;
        while (Time.time < t27Until)
        {
            if (t27Bomb != null && t27Bomb.gameObject != null)
            {
                t27BombEnd = Time.time;
                t27BombPos = t27Bomb.transform.position; t27BombSeen = true;
                // The first frame the bomb reports stuck fixes the attach time and its offset from
                // the target's centre; later frames keep both unchanged.
                if (t27Stuck < 0 && ProjectileOps.IsStuck(t27Bomb))
                {
                    t27Stuck = Time.time;
                    t27Off = t27Bomb.transform.position - g.GetCenterPoint();
                }
                // Drift is measured only until the first blast is recorded, against the target's
                // current centre plus the attach offset, so a bomb that follows the moved target
                // stays near zero.
                if (t27Stuck >= 0 && t27Booms.Count == 0)
                {
                    float off = Vector3.Distance(t27Bomb.transform.position, g.GetCenterPoint() + t27Off);
                    t27Drift = Mathf.Max(t27Drift, off);
                    // The target is moved 2 m sideways once, half a fuse after attaching; with a 2
                    // s fuse that is 1 s after sticking.
                    if (!t27Moved && Time.time - t27Stuck > t27Fuse * 0.5f)
                    {
                        t27Moved = true;
                        RcPut(g, spot + side * 2f);
                        Physics.SyncTransforms();
                    }
                }
            }
            yield return null;
        }
        var i27S = t27Booms.FirstOrDefault();
        // Sums the damage amount (Item3) of every recorded hit whose victim (Item1) is this
        // greydwarf.
        float t27Dmg = t27Hits.Where(x => x.Item1 == g).Sum(x => x.Item3);
        expect("Sticky Charge: attaches on the enemy hit", t27Stuck >= 0, t27Stuck >= 0 ? "attached" : "never attached", ref bad);
        expect("Sticky Charge: stays on the target until it explodes (target moved 2 m mid-fuse)",
            t27Stuck >= 0 && t27Moved && t27Drift < 0.6f,
            $"max drift from the attach point {t27Drift:0.00} m, moved target {(t27Moved ? "yes" : "no")}, bomb alive until {t27BombEnd - t27Stuck:0.00} s after attaching (expected drift < 0.6 m)",
            ref bad);
        // Passes only with exactly one blast whose delay after attaching is within ArenaBumpsMax
        // of the tunable fuse.
        expect("Sticky Charge: explodes after its own fuse",
            i27S != null && t27Stuck >= 0 && Mathf.Abs(i27S.T - t27Stuck - t27Fuse) < ArenaBumpsMax && t27Booms.Count == 1,
            i27S != null ? $"{t27Booms.Count} explosion(s) of this bomb, first {i27S.T - t27Stuck:0.00} s after attaching (expected 1, at {t27Fuse:0.##} s +-0.3); all blasts in the window: {T27List()}" : "no explosion; all blasts in the window: " + T27List(), ref bad);
        expect("Sticky Charge: explosion at the target",
            i27S != null && i27S.ToTarget >= 0 && i27S.ToTarget < 1.5f,
            i27S != null ? $"{i27S.ToTarget:0.00} m from the greydwarf's centre and {i27S.ToBomb:0.00} m from the stuck bomb at the moment of the explosion (expected < 1.5 m)" : "no explosion", ref bad);
        expect("Sticky Charge: target damaged by the explosion", t27Dmg > 0f,
            $"greydwarf took {t27Dmg:0.#} from the explosion, health {t27Hp0:0} -> {g.GetHealth():0} (expected > 0)", ref bad);
        yield return RcWait(0.5f);

        // --- Impact Detonation ---
        rows(new(Stat.BombBounceBurst, 1f), Off(Stat.BombSticky), Off(Stat.ProjectileBounce), Off(Stat.BombMine),
            Off(Stat.ProjectileReturn), Off(Stat.ProjectileWallChain), Off(Stat.DoubleBlastChance), Off(Stat.BombReturnBlast));
        yield return RcWait(ArenaBumpsMax);
        RcPut(g, spot); Physics.SyncTransforms(); SyncCols();
        t27Bomb = T27Throw(g.GetCenterPoint(), ArenaRadius);
        yield return RcWait(2f);
        float t27ImpT = t27Impacts.Count > 0 ? t27Impacts[0] : -1f;
        var i27I = t27Booms.FirstOrDefault();
        float t27DmgI = t27Hits.Where(x => x.Item1 == g).Sum(x => x.Item3);
        // The blast must come no more than 0.05 s before and no more than 0.2 s after the first
        // recorded impact; an impact at 1.00 s passes a blast at 0.96 s or 1.18 s.
        expect("Impact Detonation: enemy hit explodes at contact",
            t27ImpT >= 0 && i27I != null && i27I.T - t27ImpT <= 0.2f && i27I.T >= t27ImpT - 0.05f,
            t27ImpT < 0 ? "no impact" : i27I == null ? "impact, no explosion within 2 s"
                : $"explosion {i27I.T - t27ImpT:0.000} s after impact, {i27I.ToTarget:0.0} m from the greydwarf, damage to it {t27DmgI:0.#} (expected <= 0.2 s)", ref bad);

        // Moving the target 6 m sideways clears the throw line, so this bomb aimed 4 m ahead lands
        // on the ground.
        RcPut(g, spot + side * 6f);
        Physics.SyncTransforms(); SyncCols();
        t27Bomb = T27Throw(RcGroundPoint(p.transform.position + fwd * 4f), 14f);
        yield return RcWait(2f);
        float t27ImpT2 = t27Impacts.Count > 0 ? t27Impacts[0] : -1f;
        var i27I2 = t27Booms.FirstOrDefault();
        expect("Impact Detonation: ground impact explodes at contact",
            t27ImpT2 >= 0 && i27I2 != null && i27I2.T - t27ImpT2 <= 0.2f && i27I2.T >= t27ImpT2 - 0.05f,
            t27ImpT2 < 0 ? "no impact" : i27I2 == null ? "impact, no explosion within 2 s"
                : $"explosion {i27I2.T - t27ImpT2:0.000} s after impact (expected <= 0.2 s)", ref bad);

        // Bounce count 2 is added to the impact skill, so the bomb touches down more than once and
        // the first touch is the one checked.
        rows(new(Stat.BombBounceBurst, 1f), new(Stat.ProjectileBounce, 2f),
            Off(Stat.BombSticky), Off(Stat.BombMine), Off(Stat.ProjectileReturn), Off(Stat.ProjectileWallChain),
            Off(Stat.DoubleBlastChance), Off(Stat.BombReturnBlast));
        yield return RcWait(ArenaBumpsMax);
        SyncCols();
        float t27BTime = Time.time;
        t27Bomb = T27Throw(RcGroundPoint(p.transform.position + fwd * 4f), 14f);
        float firstTouch = -1f;
        float until = Time.time + 4f;
        while (Time.time < until)
        {
            // The first touch is taken as the first frame the thrown object compares equal to
            // null, which for a Unity object also covers a destroyed one.
            if (firstTouch < 0 && t27Bomb == null) firstTouch = Time.time;
            yield return null;
        }
        var i27R = t27Booms.FirstOrDefault();
        expect("Impact Detonation: first bounce touch explodes at contact",
            i27R != null && firstTouch >= 0f && Mathf.Abs(i27R.T - firstTouch) <= 0.2f,
            i27R == null ? "no explosion within 4 s" : $"{t27Booms.Count} explosion(s); first {i27R.T - firstTouch:0.000} s from the first touch, at {i27R.T - t27BTime:0.00} s after the throw (expected <= 0.2 s, one per touch)", ref bad);

        // --- plain Ember Bomb ---
        rows(Off(Stat.BombBounceBurst), Off(Stat.BombSticky), Off(Stat.ProjectileBounce), Off(Stat.BombMine),
            Off(Stat.ProjectileReturn), Off(Stat.ProjectileWallChain), Off(Stat.DoubleBlastChance), Off(Stat.BombReturnBlast));
        yield return RcWait(ArenaBumpsMax);
        SyncCols();
        t27Bomb = T27Throw(RcGroundPoint(p.transform.position + fwd * 4f), 14f);
        yield return RcWait(4f);
        float t27ImpT3 = t27Impacts.Count > 0 ? t27Impacts[0] : -1f;
        var i27R3 = t27Booms.FirstOrDefault();
        expect("plain Ember Bomb explodes where it lands",
            t27ImpT3 >= 0 && i27R3 != null && i27R3.T - t27ImpT3 <= 0.2f,
            t27ImpT3 < 0 ? "no impact" : i27R3 == null ? "impact, no explosion within 4 s"
                : $"explosion {i27R3.T - t27ImpT3:0.000} s after impact (expected <= 0.2 s; before the fix 3 s)", ref bad);

        // An empty rows call clears the skill rows before the greydwarf is removed and the hooks
        // are dropped.
        rows();
        Gone(tough);
        RcRelease();
        h27.UnpatchSelf();
        t27Bomb = null; t27Target = null;
        Line($"  t1227/t1228 Sticky Charge and Impact Detonation: {bad} failed check(s); errors in log: {ErrStop()}");
    }

    /// <summary>
    /// Coroutine for the crossbow checks: pass 0 has no modifiers and serves as the control, pass 1
    /// applies the reload-while-moving mod and a -0.6 reload speed row.
    /// </summary>
    private static IEnumerator T1232Step(Player p)
    {
        static void Expect(string name, bool ok, string detail, ref int bad)
        {
            if (!ok) bad++;
            Line((ok ? "  ok  " : "  BAD ") + name + ": " + detail);
        }

        ErrStart(); Clear(p); RcRelease();
        int bad = 0;
        var crossbow = RcEquip(p, "CrossbowArbalest");
        RcAmmo(p, "BoltBone", 50);
        if (crossbow == null) { Line("  t1232 SKIP: no crossbow"); yield break; }

        var mods = new[] { new Mod(Stat.ReloadWhileMoving, 1f) { Form = Form.Flat }, new Mod(Stat.ReloadSpeedPct, -0.6f, true), };
        var label = new string[2]; var loadedRun = new bool[2]; var run = new float[2]; var speed = new float[2]; var sprint = new float[2];
        var kept = new bool[2];
        for (int kk = 0; kk < 2; kk++)
        {
            Rows(kk == 0 ? new Mod[0] : mods);
            yield return ToArena(p);
            RcRelease();
            yield return RcWait(0.5f);
            float until = 0f;
            // Waits up to 5 s in 0.1 s steps for the starting bolt to be loaded before the sprint
            // reference is taken.
            while (until < 5f && !p.IsWeaponLoaded()) { yield return RcWait(0.1f); until += 0.1f; }
            RcBtn("Forward", true); RcBtn("Run", true);

            float sum = 0f; int n = 0;
            until = 0f;
            while (until < 1.6f)
            {
                // Stamina is refilled every physics step so running out of it cannot end the
                // sprint in either pass.
                p.AddStamina(10f);
                T1232Steer(p, Time.fixedDeltaTime);
                // Samples horizontal speed only after 0.6 s and only while loaded, so acceleration
                // and any reload slowdown stay out of the sprint reference.
                if (until > 0.6f && p.IsWeaponLoaded()) { sum += RcFlat(RcVel(p)).magnitude; n++; }
                yield return new WaitForFixedUpdate();
                until += Time.fixedDeltaTime;
            }
            sprint[kk] = n > 0 ? sum / n : 0f;
            // Unloads the weapon, and the following frame lets the reload start before its
            // duration is read.
            p.ResetLoadedWeapon();

            yield return null;
            var rdBefore = T1232Reload(p);
            float reloadFor = rdBefore != null ? rdBefore.m_duration : 0f;
            // The reload gets its own duration plus 2 s, at least 3 s and at most 16 s; 3.2 s
            // gives 5.2 s, 0.4 s gives 3 s, 20 s gives 16 s.
            float window = Mathf.Min(16f, Mathf.Max(reloadFor, 1f) + 2f);
            int moving = 0, sprinting = 0; float dist = 0f;
            bool jumped = false; float timeBefore = 0f;
            until = 0f;
            while (until < window && !p.IsWeaponLoaded())
            {
                p.AddStamina(10f);
                T1232Steer(p, Time.fixedDeltaTime);
                // Frames after the first 0.5 s count toward running share and mean horizontal
                // speed.
                if (until > 0.5f) { moving++; if (p.IsRunning()) sprinting++; dist += RcFlat(RcVel(p)).magnitude; }
                if (!jumped && until > ArenaFlat && p.IsOnGround())
                {
                    var rdMid = T1232Reload(p);
                    timeBefore = rdMid != null ? rdMid.m_time : -1f;
                    p.Jump(false);
                    jumped = true;
                    var rdJump = T1232Reload(p);
                    // The reload counts as kept only if it had progressed past zero before the
                    // jump and its time did not drop after it; a missing reload state before the
                    // jump gives -1 and fails the check.
                    kept[kk] = rdJump != null && rdJump.m_time >= timeBefore && timeBefore > 0f;
                }
                yield return new WaitForFixedUpdate();
                until += Time.fixedDeltaTime;
            }
            loadedRun[kk] = p.IsWeaponLoaded();
            // Shares are per counted physics frame; zero counted frames yields 0, which fails the
            // pass-1 checks.
            run[kk] = moving > 0 ? (float)sprinting / moving : 0f;
            speed[kk] = moving > 0 ? dist / moving : 0f;
            RcRelease();
            yield return RcLand(p, 4f);
            label[kk] = $"reload {reloadFor:0.0} s, loaded on the run {B(loadedRun[kk])}, running {run[kk] * 100:0}% of frames, speed while reloading {speed[kk]:0.0} m/s (sprint reference {sprint[kk]:0.0}), reload kept after a jump {B(kept[kk])}";
        }
        Line("  t1232 without the keystone: " + label[0]);
        Line("  t1232 with On the Move: " + label[1]);
        Expect("with On the Move the crossbow reloads while sprinting", loadedRun[1], "loaded " + B(loadedRun[1]) + " (expected True)", ref bad);
        Expect("with On the Move the sprint is kept during reload", run[1] > 0.7f && speed[1] > 0.85f * sprint[1],
            $"running {run[1] * 100:0}%, {speed[1]:0.0} of {sprint[1]:0.0} m/s (expected >70% and >85% of the sprint)", ref bad);
        Expect("with On the Move a jump keeps the reload", kept[1], B(kept[1]) + " (expected True)", ref bad);
        // The control must show that sprinting without the keystone blocks loading or drops below
        // 70% of sprint speed; otherwise the pass-1 checks prove nothing.
        Expect("control: without the keystone sprinting blocks the reload or slows to a walk",
            !loadedRun[0] || speed[0] < 0.7f * sprint[0],
            $"loaded {B(loadedRun[0])}, {speed[0]:0.0} of {sprint[0]:0.0} m/s (expected not loaded or walk speed - otherwise the test measures nothing)", ref bad);
        Rows(Array.Empty<Mod>());
        if (crossbow != null) p.UnequipItem(crossbow, true);
        Line($"  t1232 On the Move: {bad} failed check(s); errors in log: {ErrStop()}");
    }
}
