/*
 * Runs in-game self-tests as iterator state machines that yield wait objects, or null for one
 * frame, between steps. The parry test patches combat methods with the SelfTest P33 hooks and
 * gives the player thorn and parry rows, a buckler and a sword. It then runs three modes of twenty
 * rounds, each spawning a pair of attackers and scoring whether both hits were parried, and writes
 * the collected log to a file. The owned-kills test spawns a minion owned by the player, lets it
 * and then the player kill one greydwarf each, and checks how each kill is credited. An integer
 * state drives each machine, and Dispose parks it at -2.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class bya : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
        {
            /// <summary>
            /// Resume point of this machine. The constructor seeds it, and Dispose reads it to
            /// decide whether acdv must run before parking it at -2.
            /// </summary>
            private int accy;

            private object accz;

            public Player p;

            private je acda;

            private jf acdb;

            private UI.TreeWindow acdc;

            private System.Collections.Generic.HashSet<string> acdd;

            private System.Collections.Generic.Dictionary<string, int> acde;

            private int acdf;

            private bool acdg;

            private bool acdh;

            private int acdi;

            private Progress.RespecPay acdj;

            private string acdk;

            private int acdl;

            private NodeSize[] acdm;

            private int acdn;

            private int acdo;

            private bool acdp;

            private float acdq;

            private int acdr;

            private Inventory acds;

            private int acdt;

            private bool acdu;

            [System.Diagnostics.DebuggerHidden]
            public bya(int a)
            {
                accy = a;
            }

            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
                int a = accy;
                // The unsigned compare holds only for a in 1..14, because 0 and every negative
                // value wrap to a huge number. Together with -3, these are the states in which
                // acdv runs.
                if (a == -3 || (uint)(a - 1) <= 13u)
                {
                    try
                    {
                    }
                    finally
                    {
                        acdv();
                    }
                }
                // References are dropped after cleanup so the disposed enumerator holds no
                // objects. acdb is a struct, so it is reset to its default instead.
                acda = null;
                acdb = default(jf);
                acdc = null;
                acdd = null;
                acde = null;
                acdk = null;
                acdm = null;
                acds = null;
                accy = -2;
            }
        }

        /// <summary>
        /// Parry test. Keeps round and mode counters and baselines of the shared P33 counters
        /// between yields, plus the Harmony instance whose patches Finish removes.
        /// </summary>
        private sealed class bxz : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
        {
            /// <summary>
            /// 0 means fresh. -1 means running or finished, -3 means inside the region Finish must
            /// clean up, 1..8 are suspended yields, and -2 means disposed.
            /// </summary>
            private int state;

            private object current;

            public Player p;

            /// <summary>
            /// scope and pair are structs passed by ref to gbn, gbo and gbp, so those helpers
            /// update them in place.
            /// </summary>
            private jc scope;

            private jd pair;

            private Harmony harmony;

            private ItemDrop.ItemData sword;

            private string[] modes;

            private int modeIndex;

            private string mode;

            /// <summary>
            /// Shared counter values captured when a mode starts. EndMode reports differences, so
            /// counts from earlier modes never reach a mode's line.
            /// </summary>
            private int parriesBefore;

            private int staggersBefore;

            private int thornsBefore;

            private int errorsBefore;

            private int caughtBefore;

            private int exceptions;

            /// <summary>
            /// Rounds in which the parry counter rose by at least 2. Both scripted modes must reach
            /// 20.
            /// </summary>
            private int bothParried;

            /// <summary>
            /// Longest wall-clock seconds spent in one round's hit calls. ok requires under 1.
            /// </summary>
            private float slowest;

            /// <summary>
            /// Attackers found dead or destroyed after frail rounds. With five frail rounds per
            /// mode, at most 10.
            /// </summary>
            private int frailKilled;

            private int round;

            private bool frail;

            private int roundParries;

            /// <summary>
            /// Polling time in real-attack mode, added in steps of 0.05 per wait. Polling stops at
            /// 2.2.
            /// </summary>
            private float waited;

            [System.Diagnostics.DebuggerHidden]
            public bxz(int a)
            {
                state = a;
            }

            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
                int a = state;
                // Finish runs only from -3 or a suspended state 1..8, where patches are live.
                // Finish itself sets -1, so a Dispose after a normal end does not unpatch twice.
                if (a == -3 || (uint)(a - 1) <= 7u)
                {
                    try
                    {
                    }
                    finally
                    {
                        Finish();
                    }
                }
                scope = default(jc);
                pair = default(jd);
                harmony = null;
                sword = null;
                modes = null;
                mode = null;
                // -2 matches no case in Step, so a disposed enumerator only returns false.
                state = -2;
            }

            /// <summary>
            /// If Step throws, go stays false and the finally disposes the enumerator. That
            /// unpatches and cleans up before the exception reaches the caller.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                bool go = false;
                try
                {
                    bool a = Step();
                    go = true;
                    return a;
                }
                finally
                {
                    if (!go)
                    {
                        ((System.IDisposable)this).Dispose();
                    }
                }
            }

            private bool Step()
            {
                switch (state)
                {
                case 0:
                    {
                        // -1 during setup means Dispose will not call Finish if something fails
                        // before the Harmony instance exists.
                        state = -1;
                        scope.p = p;
                        ErrStart();
                        harmony = new Harmony("pov.selftest.parry1133");
                        scope.list = new List<Character>();
                        // From here on, a throw or a Dispose must run Finish.
                        state = -3;
                        try
                        {
                            // Prefixes at priority 800 run ahead of Harmony's default 400. The
                            // block postfix and the SetControls prefix at 0 run after the others.
                            HarmonyMethod blockPre = new HarmonyMethod(typeof(SelfTest), "P33Pre");
                            blockPre.priority = 800;
                            HarmonyMethod blockPost = new HarmonyMethod(typeof(SelfTest), "P33Post");
                            blockPost.priority = 0;
                            harmony.Patch(AccessTools.Method(typeof(Humanoid), "BlockAttack"), blockPre, blockPost);
                            harmony.Patch(AccessTools.Method(typeof(Character), "RPC_Stagger"), null, new HarmonyMethod(typeof(SelfTest), "P33Stagger"));
                            HarmonyMethod damagePre = new HarmonyMethod(typeof(SelfTest), "P33Damage");
                            damagePre.priority = 800;
                            harmony.Patch(AccessTools.Method(typeof(Character), "Damage"), damagePre);
                            HarmonyMethod controlsPre = new HarmonyMethod(typeof(SelfTest), "P33Ctl");
                            controlsPre.priority = 0;
                            harmony.Patch(AccessTools.Method(typeof(Player), "SetControls"), controlsPre);
                            HarmonyMethod triggerPre = new HarmonyMethod(typeof(SelfTest), "P33Trigger");
                            triggerPre.priority = 800;
                            harmony.Patch(AccessTools.Method(typeof(Attack), "OnAttackTrigger"), triggerPre);
                        }
                        catch (System.Exception e)
                        {
                            // A failed patch is logged and the test continues. The report then
                            // shows the missing counts instead of the run stopping.
                            Line("  ! patches: " + e.Message);
                        }
                        Clear(scope.p);
                        // Flat 30 thorns, the three parry rows and 0.5 reflect. Finish clears them
                        // by passing an empty array to Rows.
                        Mod thorns = new Mod(Stat.Thorns, 30f, false);
                        thorns.Form = Form.Flat;
                        Rows(Quiet(new Mod[]
                        {
                            thorns,
                            new Mod(Stat.ParryStunArea, 1f, false),
                            new Mod(Stat.ParryThorns, 1f, false),
                            new Mod(Stat.ParryDoubleThorns, 1f, false),
                            new Mod(Stat.ReflectPct, 0.5f, false)
                        }));
                        // Each Wield result is yielded, so the next step waits on it: first the
                        // buckler, then the sword.
                        ItemDrop.ItemData buckler = Give(scope.p, "ShieldBronzeBuckler");
                        sword = Give(scope.p, "SwordIron");
                        current = Wield(scope.p, buckler, 4f);
                        state = 1;
                        return true;
                    }
                case 1:
                    state = -3;
                    current = Wield(scope.p, sword, 4f);
                    state = 2;
                    return true;
                case 2:
                    state = -3;
                    current = W(0.6f);
                    state = 3;
                    return true;
                case 3:
                    {
                        state = -3;
                        // With no current progress, stats is null, each row prints as off and
                        // reflect prints as 0.
                        StatSet stats = Progress.Current?.Stats;
                        Line(string.Format("  rows: stunning answer {0}, thornburst {1}, barbed riposte {2}, thorns {3:0.#}, reflect {4:0.##}",
                            B(stats != null && stats.Has(Stat.ParryStunArea)),
                            B(stats != null && stats.Has(Stat.ParryThorns)),
                            B(stats != null && stats.Has(Stat.ParryDoubleThorns)),
                            Combat.Thorns.Amount(stats),
                            stats == null ? 0f : stats.Get(Stat.ReflectPct)));
                        // Captured once here; the rounds reuse these directions.
                        pair.fwd = Fwd(scope.p);
                        pair.right = Right(scope.p);
                        // Attackers start null. State 4 treats a null attacker as a failed spawn.
                        pair.A = null;
                        pair.Bd = null;
                        pair.side = null;
                        // Modes run in this order. State 8 advances modeIndex, and NextMode stops
                        // after the third.
                        modes = new string[] { "same frame", "next frame", "real attacks" };
                        modeIndex = 0;
                        return NextMode();
                    }
                case 4:
                    {
                        state = -3;
                        // A missing attacker ends the whole mode early. The line then shows fewer
                        // than 20 parried rounds, which fails the scripted modes.
                        if (pair.A == null || pair.Bd == null)
                        {
                            Line("  ! could not spawn Draugr_Elite");
                            return EndMode();
                        }
                        // Full stamina gives every round the same starting point, whatever earlier
                        // blocks used.
                        scope.p.AddStamina(scope.p.GetMaxStamina());
                        // Round baseline: the round counts as parried once the shared counter is 2
                        // above it.
                        roundParries = p33Parries;
                        float start = Time.realtimeSinceStartup;
                        // Both Damage calls run back to back within one step, so one timer covers
                        // both hits.
                        if (mode == "same frame")
                        {
                            gbp(ref scope, ref pair);
                            try
                            {
                                scope.p.Damage(gbo(pair.A, ref scope, ref pair));
                                scope.p.Damage(gbo(pair.Bd, ref scope, ref pair));
                            }
                            catch (System.Exception e)
                            {
                                Caught(": ", e);
                            }
                            return AfterHits(start);
                        }
                        // Only the first hit lands now. Yielding null resumes next frame in state
                        // 5, where gbp runs again and the second attacker hits.
                        if (mode == "next frame")
                        {
                            gbp(ref scope, ref pair);
                            try
                            {
                                scope.p.Damage(gbo(pair.A, ref scope, ref pair));
                            }
                            catch (System.Exception e)
                            {
                                Caught(" first: ", e);
                            }
                            // Times the first hit alone; state 5 times the second separately.
                            slowest = Mathf.Max(slowest, Time.realtimeSinceStartup - start);
                            current = null;
                            state = 5;
                            return true;
                        }
                        // Real attacks: the pair goes into p33Swing and p33Hold is set. Both are
                        // cleared again in WaitSwing and Finish. Each attacker is turned toward
                        // the player on the flat plane before StartAttack.
                        p33Swing.Clear();
                        p33Swing.Add(pair.A);
                        p33Swing.Add(pair.Bd);
                        p33Hold = true;
                        foreach (Character attacker in new Character[] { pair.A, pair.Bd })
                        {
                            Vector3 toPlayer = scope.p.transform.position - attacker.transform.position;
                            toPlayer.y = 0f;
                            // Skipped when horizontal distance is under 0.1, where normalizing a
                            // near-zero vector gives no usable direction.
                            if (toPlayer.sqrMagnitude > 0.01f)
                            {
                                attacker.transform.rotation = Quaternion.LookRotation(toPlayer.normalized);
                                attacker.SetLookDir(toPlayer.normalized, 0f);
                            }
                        }
                        try
                        {
                            ((Humanoid)pair.A).StartAttack(scope.p, false);
                            ((Humanoid)pair.Bd).StartAttack(scope.p, false);
                        }
                        catch (System.Exception e)
                        {
                            Caught(" start: ", e);
                        }
                        waited = 0f;
                        return WaitSwing();
                    }
                case 5:
                    {
                        state = -3;
                        gbp(ref scope, ref pair);
                        float start = Time.realtimeSinceStartup;
                        try
                        {
                            if (pair.Bd != null)
                            {
                                scope.p.Damage(gbo(pair.Bd, ref scope, ref pair));
                            }
                        }
                        catch (System.Exception e)
                        {
                            Caught(" second: ", e);
                        }
                        return AfterHits(start);
                    }
                case 6:
                    state = -3;
                    // Counts the finished wait as 0.05, not as measured time.
                    waited += 0.05f;
                    return WaitSwing();
                case 7:
                    state = -3;
                    // Only frail rounds are scored for kills. An attacker that is null (destroyed)
                    // or dead counts as killed.
                    if (frail)
                    {
                        if (pair.A == null || pair.A.IsDead())
                        {
                            frailKilled++;
                        }
                        if (pair.Bd == null || pair.Bd.IsDead())
                        {
                            frailKilled++;
                        }
                    }
                    round++;
                    return NextRound();
                case 8:
                    state = -3;
                    mode = null;
                    modeIndex++;
                    return NextMode();
                default:
                    return false;
                }
            }

            private bool NextMode()
            {
                // After the third mode, clears references, runs Finish and logs the error total.
                // It writes the log to ntBase plus a suffix; a failed write is ignored and the
                // machine ends.
                if (modeIndex >= modes.Length)
                {
                    modes = null;
                    pair = default(jd);
                    sword = null;
                    Finish();
                    Line("  errors: " + ErrStop());
                    try
                    {
                        File.WriteAllText(ntBase + "-parry1133.txt", nt.ToString());
                    }
                    catch
                    {
                    }
                    return false;
                }
                // Fresh baselines and zeroed tallies, so each mode line covers only its own 20
                // rounds.
                mode = modes[modeIndex];
                parriesBefore = p33Parries;
                staggersBefore = p33Staggers;
                thornsBefore = p33Thorns;
                errorsBefore = errCount;
                // The same guard label is read again in EndMode. The difference counts exceptions
                // caught in the parry answer during this mode.
                caughtBefore = GuardCount("парирование: ответ блока");
                exceptions = 0;
                bothParried = 0;
                slowest = 0f;
                frailKilled = 0;
                round = 0;
                return NextRound();
            }

            private bool NextRound()
            {
                if (round >= 20)
                {
                    return EndMode();
                }
                // Rounds 3, 7, 11, 15 and 19 are frail: five per mode.
                frail = round % 4 == 3;
                gbn(frail, ref scope, ref pair);
                // Real attacks wait 0.8 s before state 4 runs, against 0.35 s for scripted hits.
                current = W(mode == "real attacks" ? 0.8f : 0.35f);
                state = 4;
                return true;
            }

            private bool WaitSwing()
            {
                // Polls until two parries are seen or 2.2 has built up, which is at most 44 polls
                // of 0.05.
                if (waited < 2.2f && p33Parries - roundParries < 2)
                {
                    current = W(0.05f);
                    state = 6;
                    return true;
                }
                // The start time passed is the current time, so real-attack rounds add no hit time
                // to slowest.
                p33Hold = false;
                p33Swing.Clear();
                return AfterHits(Time.realtimeSinceStartup);
            }

            private bool AfterHits(float start)
            {
                slowest = Mathf.Max(slowest, Time.realtimeSinceStartup - start);
                // Example: roundParries 10 and p33Parries 12 counts the round as parried. One
                // parry plus one clean hit leaves the tally unchanged.
                if (p33Parries - roundParries >= 2)
                {
                    bothParried++;
                }
                current = W(0.15f);
                state = 7;
                return true;
            }

            private bool EndMode()
            {
                // ok needs zero thrown exceptions, zero logged errors, zero caught exceptions and
                // slowest under 1 s. Scripted modes also need 20/20. The expected staggers, thorn
                // hits and real-attack parries are printed but are not part of ok.
                int errors = errCount - errorsBefore;
                int caught = GuardCount("парирование: ответ блока") - caughtBefore;
                bool realAttacks = mode == "real attacks";
                bool ok = exceptions == 0 && errors == 0 && caught == 0 && slowest < 1f && (realAttacks || bothParried == 20);
                Line(string.Format("  {0}: rounds with both hits parried {1}/20, parries {2}, staggers {3}, thorn hits {4}, frail draugr killed {5}, ",
                        mode, bothParried, p33Parries - parriesBefore, p33Staggers - staggersBefore, p33Thorns - thornsBefore, frailKilled)
                    + string.Format("exceptions thrown {0}, logged errors {1}, caught in the parry answer {2}, slowest hit call {3:0} ms ",
                        exceptions, errors, caught, slowest * 1000f)
                    + "(expected " + (realAttacks ? "parries > 0" : "20/20")
                    + ", staggers > 0, thorn hits > 0, 0 exceptions, 0 errors, 0 caught, < 1000 ms)"
                    + (ok ? "" : "  ! FAIL"));
                // Releases any block still held, so the next mode starts unblocked.
                scope.p.m_blocking = false;
                current = W(0.4f);
                state = 8;
                return true;
            }

            private void Caught(string where, System.Exception e)
            {
                // Any tally here makes the mode's ok false. The line names the mode, round and
                // call site.
                exceptions++;
                Line("  ! " + mode + " #" + round + where + e.GetType().Name + ": " + e.Message);
            }

            private void Finish()
            {
                // Set first, so a later Dispose sees -1 and skips Finish.
                state = -1;
                p33Hold = false;
                p33Swing.Clear();
                p33Mine.Clear();
                // UnpatchSelf removes the patches made under this instance's id. Rows then gets an
                // empty array, and scope.list goes to Gone.
                harmony.UnpatchSelf();
                Rows(System.Array.Empty<Mod>());
                Gone(scope.list);
            }

            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                // Reset is not supported; a new run needs a new instance.
                throw new System.NotSupportedException();
            }

            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// Owned-kills test. It yields the arena move, waits and spawns, then runs two nested kills
        /// and records each failed check through Ac.
        /// </summary>
        private sealed class bxs : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
        {
            private int state;

            private object current;

            public Player p;

            /// <summary>
            /// Shared with the poa helper. The checks read scope.ids[0] for the minion's kill and
            /// scope.ids[1] for the player's.
            /// </summary>
            private iy scope;

            private Character minion;

            private List<Character> victims;

            private Progress progress;

            /// <summary>
            /// Taken before the first kill. Level and xp only decorate messages, while the kill
            /// mark is checked in state 4.
            /// </summary>
            private int levelBefore;

            private float xpBefore;

            private float killMarkBefore;

            [System.Diagnostics.DebuggerHidden]
            public bxs(int a)
            {
                state = a;
            }

            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
                // Drops references and parks the state at -2, which matches no case.
                scope = null;
                minion = null;
                victims = null;
                progress = null;
                state = -2;
            }

            bool System.Collections.IEnumerator.MoveNext()
            {
                int a = state;
                switch (a)
                {
                default:
                    return false;
                case 0:
                    state = -1;
                    scope = new iy();
                    scope.p = p;
                    ErrStart();
                    // acBad counts failed Ac checks; the summary reads OK only while it is 0.
                    acBad = 0;
                    Clear(scope.p);
                    Rows(System.Array.Empty<Mod>());
                    current = ToArena(scope.p);
                    state = 1;
                    return true;
                case 1:
                    state = -1;
                    current = W(0.3f);
                    state = 2;
                    return true;
                case 2:
                    state = -1;
                    scope.fwd = scope.p.transform.forward;
                    // Spawns 3 m ahead of the player, facing back toward them. If the first prefab
                    // yields nothing, StaffRootPrefab is tried.
                    minion = RcSpawn("Skeleton_Friendly", scope.p.transform.position + scope.fwd * 3f, -scope.fwd);
                    if (minion == null)
                    {
                        minion = RcSpawn(StaffRootPrefab, scope.p.transform.position + scope.fwd * 3f, -scope.fwd);
                    }
                    if (minion == null)
                    {
                        // Without a minion nothing else can run, so one failure is recorded and
                        // the summary is logged at once.
                        Ac(false, "no minion spawned");
                        Line("  ownedkills: " + ((acBad == 0) ? "OK" : (acBad + " problem(s)")) + "; errors: " + ErrStop());
                        return false;
                    }
                    if (minion.GetComponent<MinionLife>() == null)
                    {
                        minion.gameObject.AddComponent<MinionLife>();
                    }
                    // Marks the minion in its ZDO with the birth time in network ticks, 120 life,
                    // q 1 and the player's id as both keeper and tamer. State 3 then checks it as
                    // the player's minion.
                    ZDO g = minion.m_nview.GetZDO();
                    g.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
                    g.Set("pt_minion_life", 120f);
                    g.Set("pt_minion_q", 1);
                    g.Set("pt_minion_keeper", scope.p.GetPlayerID());
                    g.Set("pt_tamer", scope.p.GetPlayerID());
                    current = W(0.5f);
                    state = 3;
                    return true;
                case 3:
                    state = -1;
                    Ac(CreatureTags.Minion(minion) && KillCredit.Of(minion) == scope.p, "the minion is the player's (" + CreatureTags.Say(minion) + ", keeper " + (KillCredit.Of(minion)?.GetPlayerName() ?? AgNone) + ")");
                    scope.ids = new List<ZDOID>();
                    victims = new List<Character>();
                    progress = Progress.Current;
                    levelBefore = progress?.Level ?? 0;
                    xpBefore = progress?.Xp ?? 0f;
                    // Seconds since the last on-kill trigger, measured before the minion's kill.
                    killMarkBefore = Events.Since(Trigger.Kill);
                    // The minion's kill runs as a nested routine yielded from here. state 4
                    // expects exactly one target in victims.
                    current = scope.poa(minion, "Greydwarf", victims);
                    state = 4;
                    return true;
                case 4:
                    {
                        state = -1;
                        float b = progress?.Xp ?? 0f;
                        float c = Events.Since(Trigger.Kill);
                        // Passes with exactly one victim that is either dead or already destroyed
                        // (null).
                        Ac(victims.Count == 1 && victims[0] == null || (victims.Count == 1 && victims[0].IsDead()), "the minion's blow killed the greydwarf");
                        // The last award must point at the first victim with own blow false.
                        Ac(XpSources.LastCredited == scope.ids[0] && !XpSources.LastCreditedOwnBlow, $"the minion's kill is credited to the player as their own kill (award: {XpSources.LastCredited == scope.ids[0]}, own blow {XpSources.LastCreditedOwnBlow}); xp {xpBefore:0.0}->{b:0.0}{((levelBefore >= 200) ? " (level cap)" : "")}");
                        // With no new on-kill, the time since the mark only grows, so it must be
                        // at least the old value plus about 1 s. Example: 5.0 before passes at
                        // 5.99 or more, while a fresh trigger resets it near 0.
                        Ac(c >= killMarkBefore - 0.01f + 1f, string.Format("no «on kill» for the minion's kill (last kill mark {0:0.0} s ago -> {1:0.0} s ago)", killMarkBefore, c));
                        // The player's own kill, added to the same victims list.
                        current = scope.poa(scope.p, "Greydwarf", victims);
                        state = 5;
                        return true;
                    }
                case 5:
                    state = -1;
                    // The second victim must be credited with own blow true and an on-kill mark
                    // under 2 s old.
                    Ac(XpSources.LastCredited == scope.ids[1] && XpSources.LastCreditedOwnBlow && Events.Since(Trigger.Kill) < 2f, $"the player's own kill: credited with own blow {XpSources.LastCreditedOwnBlow} and the «on kill» mark ({Events.Since(Trigger.Kill):0.0} s ago)");
                    // Despawns the victims through the network scene, skipping nulls, then the
                    // minion.
                    foreach (Character d in victims)
                    {
                        if (d != null)
                        {
                            ZNetScene.instance.Destroy(d.gameObject);
                        }
                    }
                    if (minion != null)
                    {
                        ZNetScene.instance.Destroy(minion.gameObject);
                    }
                    Line("  ownedkills: " + ((acBad == 0) ? "OK" : (acBad + " problem(s)")) + "; errors: " + ErrStop());
                    return false;
                }
            }

            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                throw new System.NotSupportedException();
            }

            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        private sealed partial class bxr : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
        {
            /// <summary>
            /// Both Current getters return abzg.
            /// </summary>
            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return abzg;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                // Reset is not supported; a new run needs a new instance.
                throw new System.NotSupportedException();
            }

            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return abzg;
                }
            }
        }
    }
}
