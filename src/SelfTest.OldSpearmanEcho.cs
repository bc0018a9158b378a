/*
 * Runs an in-world test of the spearman's echo effects as one coroutine and reports how many of
 * its checks failed. It first removes leftover class rows, then pins the environment to a clear
 * noon. Each scenario does the same steps in order: set effect rows with Rows or ApplyRows, place
 * Greyling dummies ahead of the player, take baseline readings from the static counters on
 * ArenaSpearman, PhantomGhosts and Strikes, yield a thrust or block, wait, and compare the
 * differences in Check. The first half tests behaviour and the second half tests fx cues and
 * scaling. At the end the environment, the dummies and the rows are put back.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// In-world runtime checks of the spearman's echo effects: training dummies are spawned in front of the player, effect rows are
    /// applied, thrusts, parries and dodges are performed and the resulting echoes, stagger, reach, timing, damage and effects are
    /// checked. The environment is forced to a clear noon during the run and put back at the end.
    /// </summary>
    public static partial class SelfTest
    {
        /// <summary>
        /// Coroutine driven by Unity, so each yield hands control back for at least one frame.
        /// Every wait and poll below relies on the game advancing between yields. Checks count
        /// failures in bad, which is summarised at the end.
        /// </summary>
        public static IEnumerator Run(Player p)
        {
            // ErrStart is paired with the ErrStop call in the last line, which reports what was
            // collected in between.
            ErrStart();
            // Check raises the shared bad, so it starts from zero for this run.
            bad = 0;

            // leftover class rows from an earlier session would stack extra effects on top and make the run meaningless
            foreach (string k in p.m_customData.Keys.Where(k => k.StartsWith("pt.class.")).ToList())
                p.m_customData.Remove(k);
            // The active sub-row is removed along with the class rows so that no earlier choice
            // adds effects to this run.
            p.m_customData.Remove("pt.sub.active");
            // Stats are recomputed after the removals so that the first Rows call starts from a
            // clean state; the null-conditional skips this when no progress object exists.
            Progress.Current?.RecomputeStats();

            // The Vector3 returned here is the forward axis for every dummy placement, push
            // direction and movement check that follows.
            Vector3 fwd = RcOpen(p, 12f);
            var env = EnvMan.instance;
            // The debug time flags are saved here and restored at the end. The 0.5 fallback only
            // matters when there is no EnvMan, and then nothing is restored.
            bool t0 = env != null && env.m_debugTimeOfDay;
            float t1 = env != null ? env.m_debugTime : 0.5f;
            if (env != null)
            {
                // Debug time of day set to 0.5 with the forced "Clear" environment keeps the scene
                // the same for every snapshot taken later.
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.5f;
                env.SetForceEnvironment("Clear");
            }

            // Both mods are limited to spears through Overs. echoMod and extraMod are reused as
            // the base pair in most later scenarios.
            var echoMod = new Mod(Stat.EchoThrusts, 1f) { Form = Form.Flat, Overs = new[] { Subject.Spears } };
            var extraMod = new Mod(Stat.ExtraStrikes, 2f) { Form = Form.Flat, Overs = new[] { Subject.Spears } };
            Rows(echoMod, extraMod);
            yield return Reset(p);

            Character g;

            // one strike, two echoes, no ordinary extra strikes
            g = SpawnDummyAt(p, 1.6f, "Greyling");
            yield return W(0.5f);
            // Baseline readings of the static counters. Every check uses differences from these,
            // so counts from earlier scenarios never leak in.
            int m0 = ArenaSpearman.Made;
            int q0 = Strikes.Made;
            int l0 = ArenaSpearman.Ghosts;
            yield return Stamp(p);
            yield return W(2f);
            // Two extra strikes with the echo row must become exactly two echoes and leave
            // Strikes.Made unchanged, which means no ordinary extra strike happened. At least two
            // ghosts must have been spawned.
            Check(ArenaSpearman.Made - m0 == 2 && Strikes.Made == q0 && ArenaSpearman.Ghosts - l0 >= 2,
                $"A Rank of One: echo thrusts {ArenaSpearman.Made - m0}, ordinary strikes {Strikes.Made - q0}, ghosts {ArenaSpearman.Ghosts - l0}; {ArenaSpearman.LastSeries} (expected 2, 0, 2+)");

            // without the notable a spear thrust makes no echo at all
            Rows(extraMod);
            // The short wait lets the new rows take effect before the next thrust.
            yield return W(0.3f);
            m0 = ArenaSpearman.Made;
            yield return Stamp(p);
            yield return W(2f);
            // The extra-strike row is still active here, so this shows that echoes depend on the
            // echo row alone.
            Check(ArenaSpearman.Made == m0,
                $"without the notable a spear thrust makes no echo thrusts ({ArenaSpearman.Made - m0}, expected 0)");
            // The dummy is removed before the next scenario and the reference is nulled, so the
            // later "g != null" guards skip it.
            Vanish(g);
            g = null;

            // stagger multiplier of the echoes, before and after more stagger build-up
            Rows(echoMod, new Mod(Stat.ExtraStrikes, 4f) { Form = Form.Flat, Overs = new[] { Subject.Spears } });
            // Reset runs after new rows whenever the next check depends on a fresh state.
            yield return Reset(p);
            g = SpawnDummyAt(p, 1.6f, "Greyling");
            yield return W(0.5f);
            yield return Stamp(p);
            yield return W(2f);
            // The echo stagger multiplier from the first series, taken before any stagger build-up
            // bonus, is the reference for the Press the Line check.
            float s = ArenaSpearman.LastStagger;
            // The dummy is put back at 1.6 m, because the first series may have moved it.
            if (g != null) PutAt(g, p.transform.position + fwd * 1.6f);

            Rows(echoMod, new Mod(Stat.ExtraStrikes, 8f) { Form = Form.Flat, Overs = new[] { Subject.Spears } },
                new Mod(Stat.EchoRush, 1f), new Mod(Stat.AilmentBuildPct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Staggering, Subject.Spears, Subject.Strike } });
            yield return W(0.3f);
            // Rush and series counters are recorded before the thrust, so one series can be told
            // apart from leftovers.
            int seriesBase = ArenaSpearman.Rushes;
            int seriesMade = ArenaSpearman.SeriesMade;
            yield return Stamp(p);
            yield return SeriesAfter(seriesMade);
            // The series counts as begun only if SeriesMade rose after SeriesAfter returned.
            bool inSeries = ArenaSpearman.SeriesMade > seriesMade;
            float waited = 0f;
            // Waits at most one second of frames for the dummy to stop staggering before it is
            // staggered again below.
            while (waited < 1f && g != null && g.IsStaggering()) { yield return null; waited += Time.deltaTime; }
            // stop their chasing so the distance walked below is the rush's own
            if (g != null && !g.IsDead()) g.Stagger(-fwd);
            // Starts the clock for the rest of the series once the dummy's own movement has been
            // stopped.
            float t0r = Time.time;
            int mb = ArenaSpearman.Made;
            while (ArenaSpearman.Made - mb < 3 && Time.time - t0r < 2f) yield return null;
            // The loop above waits for three more echoes or two seconds, whichever comes first, so
            // span is capped near 2 s when echoes stall. With an echoes.gap of 0.3 s, for example,
            // the check below needs span under 0.9 s.
            float span = Time.time - t0r;
            // The post-rush stagger multiplier has to exceed the earlier reference s scaled by
            // ArenaFlat, with +50% strike stagger build-up now applied.
            Check(inSeries && ArenaSpearman.LastStagger > s * ArenaFlat,
                $"Press the Line: series began {inSeries} ({ArenaSpearman.LastSeries}), echo stagger multiplier {s:0.##} -> " +
                $"{ArenaSpearman.LastStagger:0.##} with +50% spear strike stagger build-up (expected more)");
            // Exactly one rush per series is expected, and the remaining echoes must arrive faster
            // than three echo gaps.
            Check(ArenaSpearman.Rushes - seriesBase == 1 && span < 3f * Tunables.Of("echoes.gap"),
                $"Press the Line: rushes {ArenaSpearman.Rushes - seriesBase}, the rest of the series took {span:0.00} s (expected 1, under {3f * Tunables.Of("echoes.gap"):0.00} s)");
            yield return W(1f);

            // measured thrust: a far thrust empowers its echo, a point-blank one does not
            Vanish(g);
            g = null;
            Rows(echoMod, extraMod, new Mod(Stat.MeasuredThrust, 1f));
            yield return Reset(p);
            // The dummy is placed 0.3 m past the weapon's attack range, or at 2.2 m when no attack
            // data is found, so the thrust counts as far.
            g = SpawnDummyAt(p, (p.GetCurrentWeapon()?.m_shared?.m_attack?.m_attackRange ?? 1.9f) + 0.3f, "Greyling");
            yield return W(0.5f);
            int measured0 = ArenaSpearman.Measured;
            int series0 = ArenaSpearman.SeriesMade;
            yield return Stamp(p);
            yield return W(2f);
            // The far results are stored before the dummy is replaced, because LastSeries and the
            // counters are overwritten by the point-blank thrust.
            int farEmpowered = ArenaSpearman.Measured - measured0;
            int farSeries = ArenaSpearman.SeriesMade - series0;
            string farLog = ArenaSpearman.LastSeries;
            Vanish(g);
            // At 1.1 m the thrust is point-blank, so the measured counter should not rise this
            // time.
            g = SpawnDummyAt(p, 1.1f, "Greyling");
            yield return W(0.5f);
            measured0 = ArenaSpearman.Measured;
            series0 = ArenaSpearman.SeriesMade;
            yield return Stamp(p);
            yield return W(2f);
            int nearEmpowered = ArenaSpearman.Measured - measured0;
            int nearSeries = ArenaSpearman.SeriesMade - series0;
            // Both thrusts must start exactly one series each, and only the far one may add to
            // Measured.
            Check(farSeries == 1 && nearSeries == 1 && farEmpowered == 1 && nearEmpowered == 0,
                $"Measure of the Spear: series {farSeries}/{nearSeries}, empowered echoes {farEmpowered} after a far thrust ({farLog}), {nearEmpowered} point-blank ({ArenaSpearman.LastSeries}) (expected 1/1, 1, 0)");
            Vanish(g);
            g = null;

            // a parry returns exactly one echo on the thrust after, none on the next one
            Rows(new Mod(Stat.ParryEcho, 1f) { Form = Form.Flat });
            yield return Reset(p);
            g = SpawnDummyAt(p, 1.6f, "Greyling");
            yield return W(0.5f);
            // Passing true signals a parry from this dummy before any thrust, so the first thrust
            // below is the one after the parry.
            ArenaSpearman.Blocked(g, true);
            int made0 = ArenaSpearman.Made;
            yield return Stamp(p);
            yield return W(1.5f);
            // made0 is re-read between the two thrusts, so afterParry and nextThrust each count
            // one thrust only.
            int afterParry = ArenaSpearman.Made - made0;
            made0 = ArenaSpearman.Made;
            yield return Stamp(p);
            yield return W(1.5f);
            int nextThrust = ArenaSpearman.Made - made0;
            Check(afterParry == 1 && nextThrust == 0,
                $"Champion's Answer: echo thrusts {afterParry} on the thrust after a parry, {nextThrust} on the next one (expected 1, 0)");
            Vanish(g);
            g = null;

            // footwork: a dodge back during a series costs stamina, gives no invulnerability and keeps the echoes
            Rows(echoMod, extraMod, new Mod(Stat.ThrustRetreat, 1f));
            yield return Reset(p);
            g = SpawnDummyAt(p, 1.6f, "Greyling");
            yield return W(0.5f);
            made0 = ArenaSpearman.Made;
            int steps0 = ArenaSpearman.Steps;
            yield return Stamp(p);
            float sought = 0f;
            // Because && binds tighter than ||, this condition alone keeps looping while
            // SeriesMade is zero. The break inside, after one second of frames, is what bounds the
            // wait.
            while (ArenaSpearman.SeriesMade == 0 || !ArenaSpearman.Running && sought < 1f)
            {
                sought += Time.deltaTime;
                yield return null;
                if (sought > 1f) break;
            }
            Vector3 from = p.transform.position;
            float stamina = p.GetStamina();
            // Player.Dodge is looked up by name through Harmony's AccessTools and called by
            // reflection. If the method were renamed, Method would return null and Invoke would
            // throw.
            AccessTools.Method(typeof(Player), "Dodge").Invoke(p, new object[] { -fwd });
            // Invulnerability is read in the same frame as the dodge, before any later frame could
            // clear it.
            bool invulnerable = p.m_dodgeInvincible;
            yield return W(1.5f);
            Vector3 moved = p.transform.position - from;
            moved.y = 0f;
            // Passes only if there was one step, more than 0.8 m of horizontal travel backwards, a
            // stamina drop, no dodge invulnerability, and both echoes still landing.
            Check(ArenaSpearman.Steps - steps0 == 1 && Vector3.Dot(moved, -fwd) > 0.8f && p.GetStamina() < stamina && !invulnerable && ArenaSpearman.Made - made0 == 2,
                $"Footwork in the Sand: steps {ArenaSpearman.Steps - steps0}, back {Vector3.Dot(moved, -fwd):0.0} m, stamina {stamina:0} -> {p.GetStamina():0}, invulnerable {invulnerable}, echoes {ArenaSpearman.Made - made0} (expected 1, 0.8+ m, less, False, 2)");
            Vanish(g);
            g = null;

            // anchor: the first push drives the dummy back towards the point, the last towards it or none close by
            Rows(echoMod, extraMod, new Mod(Stat.EchoAnchor, 1f));
            yield return Reset(p);
            g = SpawnDummyAt(p, 1.6f, "Greyling");
            yield return W(0.5f);
            int anchored0 = ArenaSpearman.Anchored;
            series0 = ArenaSpearman.SeriesMade;
            yield return Stamp(p);
            yield return SeriesAfter(series0);
            bool began = ArenaSpearman.SeriesMade > series0;
            // Once the series has begun, the dummy is moved a further ArenaFlat along fwd. The
            // first anchored push is then expected to point back towards the player.
            if (g != null) PutAt(g, g.transform.position + fwd * ArenaFlat);
            float firstPush = -1f;
            Vector3 firstDir = Vector3.zero;
            Vector3 firstToPoint = Vector3.zero;
            float tAnchor = Time.time;
            // Polls for 1.5 s and captures only the first anchored push. The Last* fields keep
            // changing, so they describe the final push by the time the loop ends.
            while (Time.time - tAnchor < 1.5f)
            {
                if (firstPush < 0f && ArenaSpearman.Anchored > anchored0)
                {
                    firstPush = ArenaSpearman.LastPush;
                    firstDir = ArenaSpearman.LastPushDir;
                    firstToPoint = ArenaSpearman.LastAnchor - ArenaSpearman.LastAnchorFrom;
                }
                yield return null;
            }
            // The vertical parts are dropped so that only horizontal directions are compared.
            firstDir.y = 0f;
            firstToPoint.y = 0f;
            // firstOk requires all of these: more than 0.1 m to the point (squared length above
            // 0.01), a positive push, a push direction aligned with the way to the point beyond
            // LumShare, and a direction within 60° of -fwd (dot above 0.5).
            bool firstOk = firstToPoint.sqrMagnitude > 0.01f && firstPush > 0f && Vector3.Dot(firstDir.normalized, firstToPoint.normalized) > LumShare
                && Vector3.Dot(firstDir.normalized, -fwd) > 0.5f;
            Vector3 toPoint = ArenaSpearman.LastAnchor - ArenaSpearman.LastAnchorFrom;
            toPoint.y = 0f;
            Vector3 lastDir = ArenaSpearman.LastPushDir;
            lastDir.y = 0f;
            // The still radius is clamped at zero, so a negative tunable cannot make the no-push
            // case impossible.
            float still = Mathf.Max(0f, Tunables.Of("arena.anchor-still"));
            // If the last echo pushed, it must push towards the point. If it did not push, the
            // dummy must already be within the still radius of the point.
            bool lastOk = ArenaSpearman.LastPush > 0f
                ? toPoint.sqrMagnitude > 0.01f && Vector3.Dot(lastDir.normalized, toPoint.normalized) > LumShare
                : toPoint.magnitude <= still;
            Check(began && ArenaSpearman.Anchored - anchored0 >= 1 && firstOk && lastOk,
                $"Pinned on the Point: series began {began}, anchored pushes {ArenaSpearman.Anchored - anchored0}; first push {firstPush:0.#} along {firstDir}, to the point {firstToPoint}; " +
                $"last push {ArenaSpearman.LastPush:0.#} along {lastDir}, to the point {toPoint} (expected the first a push back towards the spearman along the way to the point, the last towards the point or none within {still:0.##} m of it)");
            Vanish(g);
            g = null;

            // ring of points: stagger taken during a series compared with idle
            Rows(echoMod, new Mod(Stat.ExtraStrikes, 5f) { Form = Form.Flat, Overs = new[] { Subject.Spears } },
                new Mod(Stat.StaggerResistPct, 0.5f) { Form = Form.Flat, Overs = new[] { Subject.Spears, Subject.Strike } });
            yield return Reset(p);
            g = SpawnDummyAt(p, 1.6f, "Greyling");
            yield return W(0.5f);
            // m_staggerDamage is reached through Harmony's Traverse by name. It is zeroed before
            // and after each sample, so every reading covers exactly one AddStaggerDamage(1f)
            // call.
            Traverse staggerField = Traverse.Create(p).Field("m_staggerDamage");
            staggerField.SetValue(0f);
            p.AddStaggerDamage(1f, -fwd, null);
            float idle = staggerField.GetValue<float>();
            staggerField.SetValue(0f);
            yield return Stamp(p);
            sought = 0f;
            while (!ArenaSpearman.Running && sought < 1f)
            {
                sought += Time.deltaTime;
                yield return null;
            }
            // running is captured before the hit, so the check knows whether the series was
            // actually active when the stagger was taken.
            bool running = ArenaSpearman.Running;
            p.AddStaggerDamage(1f, -fwd, null);
            float during = staggerField.GetValue<float>();
            staggerField.SetValue(0f);
            // Stagger resistance of 0.5 should roughly halve the hit. With idle at 1.0, during
            // must be below 0.6.
            Check(running && during < idle * 0.6f,
                $"Ring of Points: stagger taken {idle:0.##} idle, {during:0.##} during a series ({running}) (expected half)");
            yield return W(1.5f);
            Vanish(g);
            g = null;

            // next opponent: killing the first target moves the series on to the neighbour
            Rows(echoMod, new Mod(Stat.ExtraStrikes, 4f) { Form = Form.Flat, Overs = new[] { Subject.Spears } },
                new Mod(Stat.EchoRetarget, 1f));
            yield return Reset(p);
            g = SpawnDummyAt(p, 1.6f, "Greyling");
            // Both dummies are spawned at the same spot, then the second is moved 1.8 m ahead and
            // 1.5 m to the right (Cross(up, fwd)), about 2.34 m from the player.
            Character g2 = SpawnDummyAt(p, 1.6f, "Greyling");
            if (g2 != null)
                PutAt(g2, p.transform.position + fwd * 1.8f + Vector3.Cross(Vector3.up, fwd) * 1.5f);
            yield return W(0.5f);
            int ret0 = ArenaSpearman.Retargeted;
            series0 = ArenaSpearman.SeriesMade;
            yield return Stamp(p);
            yield return SeriesAfter(series0);
            bool retStart = ArenaSpearman.SeriesMade > series0;
            // Setting health to zero kills the first target in the middle of the series, which
            // should make the series move on.
            if (g != null) g.SetHealth(0f);
            yield return W(1.5f);
            // Reference equality with g2 confirms the last echo went to the neighbour and not to
            // some other character.
            Check(retStart && ArenaSpearman.Retargeted - ret0 == 1 && ArenaSpearman.LastTarget == g2,
                $"Next Opponent: series began {retStart} ({ArenaSpearman.LastSeries}), moved {ArenaSpearman.Retargeted - ret0} " +
                $"time(s), last echo at {(ArenaSpearman.LastTarget != null ? ArenaSpearman.LastTarget.m_name : AgNone)} (expected 1, the neighbour)");
            Vanish(g);
            Vanish(g2);
            g = null;
            g2 = null;

            // answering step: a block steps the player towards the attacker
            Rows(new Mod(Stat.GuardStepIn, 1f));
            yield return Reset(p);
            g2 = SpawnDummyAt(p, 4f, "Greyling");
            yield return W(0.5f);
            int stepInBase = ArenaSpearman.StepIns;
            Vector3 atBlock = p.transform.position;
            // Passing false signals a plain block from a dummy 4 m ahead, which should trigger a
            // single step in towards it.
            ArenaSpearman.Blocked(g2, false);
            yield return Stamp(p);
            yield return W(ArenaFlat);
            Vector3 stepTrack = p.transform.position - atBlock;
            stepTrack.y = 0f;
            // The player must have moved more than 1 m along fwd on the horizontal plane.
            Check(ArenaSpearman.StepIns - stepInBase == 1 && Vector3.Dot(stepTrack, fwd) > 1f,
                $"Answering Step: steps {ArenaSpearman.StepIns - stepInBase}, towards the attacker {Vector3.Dot(stepTrack, fwd):0.0} m (expected 1, 1+ m)");
            Vanish(g2);
            g2 = null;

            // melee range factor of the current weapon
            Rows();
            yield return Reset(p);
            StatSet stats = Progress.Current?.Stats;
            // The subjects come from the current weapon's affixes plus Attack, the same set passed
            // to RangeFactor both times.
            Subjects fighting = Subjects.Fighting(WeaponAffixes.For(p.GetCurrentWeapon(), false, false, null));
            fighting.Add(Subject.Attack);
            float rangeBase = Blasts.RangeFactor(stats, fighting);
            Rows(new Mod(Stat.RangePct, 0.1f) { Form = Form.Inc, Overs = new[] { Subject.Melee } });
            yield return W(0.3f);
            stats = Progress.Current?.Stats;
            float rangeMore = Blasts.RangeFactor(stats, fighting);
            // With no rows the factor must be exactly 1, and 10% increased melee range must give
            // 1.1 within 0.01.
            Check(Mathf.Approximately(rangeBase, 1f) && Mathf.Abs(rangeMore - 1.1f) < 0.01f,
                $"melee range: factor {rangeBase:0.##} -> {rangeMore:0.##} with 10% increased melee range (expected 1 -> 1.1)");
            yield return Reset(p);

            // fx: a series draws a spectral spear per echo
            g2 = SpawnDummyAt(p, 1.6f, "Greyling");
            yield return W(0.5f);
            // FxStart comes before the rows are applied, so the cues that follow are recorded for
            // Fx to check.
            FxStart();
            yield return ApplyRows(echoMod, new Mod(Stat.ExtraStrikes, 4f) { Form = Form.Flat, Overs = new[] { Subject.Spears } });
            float tFx = Time.time;
            while (PhantomGhosts.Live == 0 && Time.time - tFx < 1f) yield return null;
            // The extra 0.1 s after the first spectral spear appears lets the rest of the series
            // show before the count and snapshot.
            yield return W(0.1f);
            int live = PhantomGhosts.Live;
            yield return Snap("echo");
            yield return W(ArenaFlat);
            // Lists the expected sounds and effects and the cues that must have fired since
            // FxStart.
            Fx("A Rank of One", "sfx_spear_poke per echo; vfx_HitSparks + sfx_spear_hit on impact",
                EchoFx.Cue.EchoAppear, EchoFx.Cue.EchoImpact);
            Check(live > 0, $"A Rank of One fx: spectral spears on screen {live} (expected 1+)");

            // echo damage follows spear damage
            PinSkillRoll();
            // A -100% more crit chance mod is added to both runs, so crits cannot skew the ratio.
            var noCrit = new Mod(Stat.CritChance, -1f) { Form = Form.More };
            Key(g2, 1.6f);
            // The damage totals are cleared before each run, so EchoDamage reads only the hits of
            // that run.
            ArenaSpearman.DamageSum = 0f;
            ArenaSpearman.DamageHits = 0;
            yield return ApplyRows(echoMod, new Mod(Stat.ExtraStrikes, 4f) { Form = Form.Flat, Overs = new[] { Subject.Spears } }, noCrit);
            yield return W(1.5f);
            float normal = EchoDamage();
            Key(g2, 1.6f);
            ArenaSpearman.DamageSum = 0f;
            ArenaSpearman.DamageHits = 0;
            yield return ApplyRows(echoMod,
                new Mod(Stat.ExtraStrikes, 4f) { Form = Form.Flat, Overs = new[] { Subject.Spears } },
                new Mod(Stat.DamagePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Spears } },
                noCrit);
            yield return W(1.5f);
            float boosted = EchoDamage();
            UnpinSkillRoll();
            // +50% increased spear damage should scale echoes by about 1.5. The accepted band is
            // above 1.35 and below 1.58.
            Check(normal > 0f && boosted / normal > 1.35f && boosted / normal < 1.58f,
                $"A Rank of One scaling: echo damage {normal:0.#} -> {boosted:0.#} with +50% spear damage (expected about x1.5)");

            // 3 additional strikes make 3 echo thrusts
            Key(g2, 1.6f);
            int seenBefore = ArenaSpearman.Made;
            yield return ApplyRows(echoMod, new Mod(Stat.ExtraStrikes, 3f) { Form = Form.Flat, Overs = new[] { Subject.Spears } });
            // Key is re-applied every 0.05 s for about 1.5 s, roughly 30 times, while the series
            // with three extra strikes plays out.
            for (float t = 0f; t < 1.5f; t += 0.05f)
            {
                Key(g2, 1.6f);
                yield return W(0.05f);
            }
            // The series log and end reason are added to the message only when the count is wrong.
            Check(ArenaSpearman.Made - seenBefore == 3,
                $"A Rank of One scaling: 3 additional strikes -> {ArenaSpearman.Made - seenBefore} echo thrusts (expected 3)" +
                (ArenaSpearman.Made - seenBefore != 3 ? "; series " + ArenaSpearman.LastSeries + ", ended: " + ArenaSpearman.LastEnd : ""));

            // attack speed shortens each echo's wait, melee range lengthens the reach, area the search
            Key(g2, 1.6f);
            yield return ApplyRows(echoMod, extraMod);
            // Gap, reach and sweep are read straight after ApplyRows, so they describe the series
            // those rows started.
            float gapBase = ArenaSpearman.LastGap;
            float reachBase = ArenaSpearman.LastReach;
            float sweepBase = ArenaSpearman.LastSweep;
            yield return W(ArenaFlat);
            Key(g2, 1.6f);
            yield return ApplyRows(echoMod, extraMod,
                new Mod(Stat.AttackSpeedPct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Spears } },
                new Mod(Stat.RangePct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Melee } },
                new Mod(Stat.AreaPct, 0.5f) { Form = Form.Inc });
            float gapMore = ArenaSpearman.LastGap;
            float reachMore = ArenaSpearman.LastReach;
            float sweepMore = ArenaSpearman.LastSweep;
            yield return W(ArenaFlat);
            // +50% attack speed should divide the gap by 1.5, leaving about 0.67 of it. Anything
            // under 0.85 passes, and the reach and sweep checks likewise need over 1.3 times for a
            // 1.5 times target.
            Check(gapMore < gapBase * 0.85f, $"A Rank of One scaling: echo gap {gapBase:0.000} s -> {gapMore:0.000} s with +50% spear attack speed (expected about /1.5)");
            Check(reachMore > reachBase * 1.3f, $"echo reach {reachBase:0.0} m -> {reachMore:0.0} m with +50% melee range (expected x1.5)");
            Check(sweepMore > sweepBase * 1.3f, $"Next Opponent scaling: search radius {sweepBase:0.0} m -> {sweepMore:0.0} m with +50% area (expected x1.5)");
            Vanish(g2);
            g2 = null;
            yield return Reset(p);

            // rush fx
            g2 = SpawnDummyAt(p, 1.6f, "Greyling");
            yield return W(0.5f);
            FxStart();
            yield return ApplyRows(echoMod, new Mod(Stat.ExtraStrikes, 8f) { Form = Form.Flat, Overs = new[] { Subject.Spears } },
                new Mod(Stat.EchoRush, 1f));
            // The dummy is staggered right away so the rush has something to press into.
            if (g2 != null && !g2.IsDead()) g2.Stagger(-fwd);
            tFx = Time.time;
            while (Events(EchoFx.Cue.Rush).Length == 0 && Time.time - tFx < 1f) yield return null;
            yield return Snap("rush");
            yield return W(1.5f);
            Fx("Press the Line", "vfx_HitSparks + sfx_battleaxe_swing_wosh", EchoFx.Cue.Rush);
            Vanish(g2);
            g2 = null;
            yield return Reset(p);

            // measured thrust fx, from just outside the weapon's reach
            g2 = SpawnDummyAt(p, (p.GetCurrentWeapon()?.m_shared?.m_attack?.m_attackRange ?? 1.9f) + 0.5f, "Greyling");
            yield return W(0.5f);
            FxStart();
            ArenaSpearman.DamageSum = 0f;
            ArenaSpearman.DamageHits = 0;
            yield return ApplyRows(echoMod, extraMod, new Mod(Stat.MeasuredThrust, 1f));
            tFx = Time.time;
            while (Events(EchoFx.Cue.EchoEmpowered).Length == 0 && Time.time - tFx < 1f) yield return null;
            yield return Snap("measure");
            yield return W(ArenaFlat);
            Fx("Measure of the Spear", "fx_crit + sfx_spear_hit", EchoFx.Cue.EchoEmpowered);
            Vanish(g2);
            g2 = null;
            yield return Reset(p);

            // parry: the charge status, its arc, and effect duration lengthening the charge wait
            FxStart();
            Rows(new Mod(Stat.ParryEcho, 1f) { Form = Form.Flat });
            yield return W(0.3f);
            int arcsBase = PhantomGhosts.Arcs;
            // The parry is signalled with no attacker, so this check covers the charge only.
            // LastParryWait is read straight after the call.
            ArenaSpearman.Blocked(null, true);
            float parryWait = ArenaSpearman.LastParryWait;
            // Two frames pass before the status lookup, which finds the effect by the stable hash
            // of its name.
            yield return null;
            yield return null;
            bool charged = p.GetSEMan().GetStatusEffect("PassiveTree_ArenaParryEcho".GetStableHashCode()) != null;
            yield return W(0.08f);
            yield return Snap("parry");
            Fx("Champion's Answer", "vfx_HitSparks (cyan) + sfx_spear_poke", EchoFx.Cue.ParryCharge);
            Check(PhantomGhosts.Arcs > arcsBase,
                $"Champion's Answer: horizontal cyan arc drawn {PhantomGhosts.Arcs - arcsBase} (expected 1)");

            // Only effect duration changes between the two parries, so a wait ratio above 1.3
            // shows the scaling.
            Rows(new Mod(Stat.ParryEcho, 1f) { Form = Form.Flat },
                new Mod(Stat.EffectDurationPct, 0.5f) { Form = Form.Inc });
            yield return W(0.3f);
            ArenaSpearman.Blocked(null, true);
            float parryWaitMore = ArenaSpearman.LastParryWait;
            Check(charged && parryWaitMore > parryWait * 1.3f,
                $"Champion's Answer: status shown {charged}; charge waits {parryWait:0.#} s -> {parryWaitMore:0.#} s with +50% effect duration (expected x1.5)");
            yield return Reset(p);

            // footwork fx and its scaling with movement speed
            g2 = SpawnDummyAt(p, 1.6f, "Greyling");
            yield return W(0.5f);
            FxStart();
            float parried = 0f;
            // The two entries are the movement speed increases for the two dodges, 0 and then
            // +50%.
            var parryTimes = new[] { 0f, 0.5f };
            for (int pi = 0; pi < parryTimes.Length; pi++)
            {
                float parryT = parryTimes[pi];
                Key(g2, 1.6f);
                yield return ApplyRows(echoMod, extraMod, new Mod(Stat.ThrustRetreat, 1f), new Mod(Stat.MoveSpeedPct, parryT) { Form = Form.Inc });
                AccessTools.Method(typeof(Player), "Dodge").Invoke(p, new object[] { -fwd });
                yield return W(0.08f);
                // Only the first dodge, with no speed bonus, is captured in a snapshot and
                // recorded as the reference step distance.
                if (parryT == 0f)
                {
                    yield return Snap("footwork");
                    parried = ArenaSpearman.LastStepDistance;
                }
                yield return W(ArenaFlat);
            }
            // After the loop, LastStepDistance holds the step taken with +50% movement speed.
            float stepped = ArenaSpearman.LastStepDistance;
            Fx("Footwork in the Sand", "fx_JotunWitch_Dodge + sfx_jotunwitch_dodge, fx_footstep_run at the end",
                EchoFx.Cue.Step, EchoFx.Cue.StepEnd);
            Check(stepped > parried * 1.3f,
                $"Footwork in the Sand scaling: step {parried:0.0} m -> {stepped:0.0} m with +50% movement speed (expected x1.5)");
            Vanish(g2);
            g2 = null;
            yield return Reset(p);

            // anchor fx
            g2 = SpawnDummyAt(p, 1.6f, "Greyling");
            yield return W(0.5f);
            FxStart();
            yield return ApplyRows(echoMod, extraMod, new Mod(Stat.EchoAnchor, 1f));
            yield return Snap("anchor");
            yield return W(ArenaFlat);
            Fx("Pinned on the Point", "vfx_RockHit + sfx_spear_hit", EchoFx.Cue.Anchor);
            Vanish(g2);
            g2 = null;
            yield return Reset(p);

            // ring fx: the status is up during the series and gone after, more resistance takes less stagger
            g2 = SpawnDummyAt(p, 1.6f, "Greyling");
            yield return W(0.5f);
            FxStart();
            Traverse tr = Traverse.Create(p).Field("m_staggerDamage");
            yield return ApplyRows(echoMod, new Mod(Stat.ExtraStrikes, 6f) { Form = Form.Flat, Overs = new[] { Subject.Spears } },
                new Mod(Stat.StaggerResistPct, 0.3f) { Form = Form.Flat, Overs = new[] { Subject.Spears, Subject.Strike } });
            // The first sample is taken with +30% stagger resistance, the second further down with
            // +60%.
            float staggerA = Strike(0.3f, tr);
            yield return W(0.15f);
            // The ring status is looked up 0.15 s into the series and again after 1.5 s. It must
            // be present the first time and absent the second.
            bool ringOn = p.GetSEMan().GetStatusEffect("PassiveTree_ArenaRing".GetStableHashCode()) != null;
            yield return Snap("ring");
            yield return W(1.5f);
            Key(g2, 1.6f);
            yield return ApplyRows(echoMod, new Mod(Stat.ExtraStrikes, 6f) { Form = Form.Flat, Overs = new[] { Subject.Spears } },
                new Mod(Stat.StaggerResistPct, 0.6f) { Form = Form.Flat, Overs = new[] { Subject.Spears, Subject.Strike } });
            float staggerB = Strike(0.6f, tr);
            yield return W(1.5f);
            bool ringGone = p.GetSEMan().GetStatusEffect("PassiveTree_ArenaRing".GetStableHashCode()) == null;
            Fx("Ring of Points", "vfx_HitSparks (cyan) + sfx_battleaxe_swing_wosh", EchoFx.Cue.Ring);
            // The expected figures are 0.7 and 0.4. For example, 0.4 is below 0.7 × 0.75 = 0.525,
            // so it passes.
            Check(ringOn && ringGone && staggerB < staggerA * 0.75f,
                $"Ring of Points: status during the series {ringOn}, gone after {ringGone}; stagger taken {staggerA:0.##} at +30% -> {staggerB:0.##} at +60% (expected 0.7 -> 0.4)");
            Vanish(g2);
            g2 = null;
            yield return Reset(p);

            // retarget fx
            g2 = SpawnDummyAt(p, 1.6f, "Greyling");
            g = SpawnDummyAt(p, 1.6f, "Greyling");
            if (g != null)
                PutAt(g, p.transform.position + fwd * 1.8f + Vector3.Cross(Vector3.up, fwd) * 1.5f);
            yield return W(0.5f);
            FxStart();
            yield return ApplyRows(echoMod, new Mod(Stat.ExtraStrikes, 4f) { Form = Form.Flat, Overs = new[] { Subject.Spears } },
                new Mod(Stat.EchoRetarget, 1f));
            // The first dummy is killed as soon as the series starts, which should fire the
            // retarget cue.
            if (g2 != null) g2.SetHealth(0f);
            tFx = Time.time;
            while (Events(EchoFx.Cue.Retarget).Length == 0 && Time.time - tFx < 1f) yield return null;
            yield return Snap("retarget");
            yield return W(ArenaFlat);
            Fx("Next Opponent", "vfx_HitSparks + sfx_spear_poke", EchoFx.Cue.Retarget);
            Vanish(g2);
            Vanish(g);
            g2 = null;
            g = null;
            yield return Reset(p);

            // answering step fx and its scaling with effect duration and movement speed
            g = SpawnDummyAt(p, 7f, "Greyling");
            yield return W(0.5f);
            FxStart();
            Rows(new Mod(Stat.GuardStepIn, 1f));
            yield return W(0.3f);
            ArenaSpearman.Blocked(g, false);
            // The window length is read straight after the block, before the thrust.
            float stepOpen = ArenaSpearman.LastOathWait;
            yield return Stamp(p);
            yield return W(0.12f);
            yield return Snap("answering-step");
            yield return W(ArenaFlat);
            float stepDistBase = ArenaSpearman.LastStepInDistance;
            Fx("Answering Step", "fx_JotunWitch_Dodge + sfx_dodge, a spectral spear leading the step", EchoFx.Cue.StepIn);
            Key(g, 7f);
            Rows(new Mod(Stat.GuardStepIn, 1f), new Mod(Stat.EffectDurationPct, 0.5f) { Form = Form.Inc },
                new Mod(Stat.MoveSpeedPct, 0.5f) { Form = Form.Inc });
            yield return W(0.3f);
            ArenaSpearman.Blocked(g, false);
            float stepOpenMore = ArenaSpearman.LastOathWait;
            yield return Stamp(p);
            yield return W(ArenaFlat);
            float stepDist = ArenaSpearman.LastStepInDistance;
            Check(stepOpenMore > stepOpen * 1.3f,
                $"Answering Step scaling: window {stepOpen:0.#} s -> {stepOpenMore:0.#} s with +50% effect duration (expected x1.5)");
            // A step longer than 1.3 times the base shows the movement speed scaling, while the
            // gap to the enemy still caps it.
            Check(stepDist > stepDistBase * 1.3f,
                $"Answering Step scaling: step {stepDistBase:0.0} m -> {stepDist:0.0} m with +50% movement speed (expected longer, up to the gap to the enemy)");
            Vanish(g);
            g = null;

            // put the environment, the dummies and the effect rows back
            if (env != null)
            {
                // The saved debug time values are written back.
                env.m_debugTimeOfDay = t0;
                env.m_debugTime = t1;
                env.SetForceEnvironment("");
            }
            // Clear and an empty Rows call remove whatever dummies and effect rows are left from
            // the last scenario.
            Clear(p);
            Rows();
            // Prints OK when no check failed, otherwise the number of problems counted in bad.
            Line("  spearman: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
