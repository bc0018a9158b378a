/*
 * Runs self-test scenarios as enumerators. Each MoveNext call does one step, stores the value for
 * Current and sets the state for the next call, until a call returns false. bia reads an outdated
 * build code, checks what BuildCode.Check reports and shows the build in the builds and tree
 * windows. bic checks that a greydwarf's loaded hit carries nothing when dodged or evaded, and
 * that it carries wet and bleeding when it lands. bid checks that blight hits open bleeding wounds
 * only when they land. In bic and bid, state -3 marks steps that run after the creature was
 * spawned, and Dispose then runs Cleanup.
 */
using System; using System.IO; using System.Linq;
using System.Collections; using System.Collections.Generic; using System.Diagnostics;
using HarmonyLib; using UnityEngine; using UnityEngine.UI; using TMPro;
using Jotunn.Managers; using Shader = UnityEngine.Shader;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class bia : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Drops the references to the checker object, the packed code and the tree window,
            /// then sets uwc to -2, so any later MoveNext reaches the default branch and returns
            /// false.
            /// </summary>
            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                uwe = null;
                uwf = null;
                uwh = null;
                uwc = -2;
            }

            /// <summary>
            /// Each call sets uwc to -1, runs the step chosen by uwc, stores the next value in uwd
            /// and the next state in uwc, then returns true. A return of false ends the run.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                int num = uwc;
                Node node;
                string s;
                bool flag;
                BuildCode.Build result;
                string text;
                BuildCode.Fit fit;
                string text2;
                GameObject gameObject;
                string cutNote;
                bool applied;
                switch (num)
                {
                // Reached for -1 (a step in progress), -2 (after Dispose) and any state above 5.
                default:
                    return false;
                case 0:
                    uwc = -1;
                    // uwe holds the problem count, the chosen node ids and the check helper used
                    // by every later step, so it is created before the first uwe.qvl call.
                    uwe = new afr();
                    ErrStart();
                    uwe.bad = 0;
                    // The gate is the first entry of Tree.Gates found in Tree.Nodes. next is that
                    // gate's first link that is not "root" and is also in Tree.Nodes, so the path
                    // starts at a gate and goes one node further.
                    uwe.gate = Tree.Gates.FirstOrDefault((string g) => Tree.Nodes.ContainsKey(g));
                    uwe.next = ((uwe.gate != null) ? Tree.Nodes[uwe.gate].Links.FirstOrDefault((string l) => l != "root" && Tree.Nodes.ContainsKey(l)) : null);
                    // The far mastery is the first node that uwe.qvm accepts. Its id is later
                    // expected in CutOff, and next is expected not to be there.
                    node = Tree.Nodes.Values.FirstOrDefault(uwe.qvm);
                    uwe.qvl(uwe.gate != null && uwe.next != null && node != null, "picked nodes: gate " + uwe.gate + ", next " + uwe.next + ", far mastery " + ((node != null) ? node.Id : null));
                    // Without all three nodes no build string can be made, so the run reports and
                    // stops before touching the library or any window.
                    if (uwe.gate == null || uwe.next == null || node == null)
                    {
                        Line("  errors: " + ErrStop());
                        return false;
                    }
                    // Lists the gate, next, the far mastery and an id the tree lacks, then gives
                    // the mastery an option. Check is expected to report one removed and one
                    // changed entry. Example: gate g1, next n2 and mastery m9 give
                    // "1|1|g1,n2,m9,zz_removed_node|m9=o_gone_option|4.11.0|Old build (selftest)".
                    s = "1|1|" + string.Join(",", uwe.gate, uwe.next, node.Id, "zz_removed_node") + "|" + node.Id + "=o_gone_option" + "|4.11.0" + "|Old build (selftest)";
                    // Pack is private, so it is called through AccessTools reflection. "POV1-" is
                    // put in front of its result to form the code passed to TryRead.
                    uwf = "POV1-" + (string)AccessTools.Method(typeof(BuildCode), "Pack").Invoke(null, new object[1] { s });
                    // When reading fails, text holds the reason and is shown in the message. fit
                    // stays null, which is why the message uses null-conditional access.
                    flag = BuildCode.TryRead(uwf, out result, out text);
                    fit = (flag ? BuildCode.Check(result) : null);
                    // Passing needs all of these: a successful read, Outdated set, exactly one
                    // removed and one changed entry, the far mastery in CutOff, and next not in
                    // CutOff.
                    bool applied2 = flag && fit.Outdated && fit.Removed.Count == 1 && fit.Changed.Count == 1 && fit.CutOff.Contains(node.Id) && !fit.CutOff.Contains(uwe.next);
                    string format = "outdated check: read {0} {1}, removed {2}, changed {3}, cut off [{4}] (expected 1, 1, the far mastery only)";
                    uwe.qvl(applied2, string.Format(format, flag, text, fit?.Removed.Count, fit?.Changed.Count, (fit != null) ? string.Join(",", fit.CutOff) : ""));
                    // A non-null result from Add is taken as an error message. The window steps
                    // are then skipped and the run ends with its report.
                    text2 = BuildLibrary.Add("Old build (selftest)", uwf);
                    if (text2 != null)
                    {
                        Line("  library: " + text2 + " - window shot skipped");
                        Line("  builds1019: " + ((uwe.bad == 0) ? "OK" : (uwe.bad + " problem(s)")));
                        Line("  errors: " + ErrStop());
                        return false;
                    }
                    // The new build is taken to be the last entry of BuildLibrary.All. Step 2
                    // selects this index and step 5 removes it.
                    uwg = BuildLibrary.All.Count - 1;
                    // Ensure runs before Instance is read. The window is kept in uwh so later
                    // steps can reach its private root and close it.
                    PassiveTree.UI.TreeWindow.Ensure();
                    uwh = PassiveTree.UI.TreeWindow.Instance;
                    uwh.Open();
                    uwd = W(2f);
                    uwc = 1;
                    return true;
                // Step 1 closes the setup wizard through its test hook. It then opens the builds
                // window with the tree window's private root transform, read through Traverse.
                // Toggle is skipped if the builds window is already open.
                case 1:
                    uwc = -1;
                    PassiveTree.UI.SetupWizard.CloseForTest();
                    gameObject = Traverse.Create(uwh).Field("root").GetValue<GameObject>();
                    if (!PassiveTree.UI.BuildsWindow.IsOpen)
                    {
                        PassiveTree.UI.BuildsWindow.Toggle(gameObject.transform);
                    }
                    uwd = W(0.8f);
                    uwc = 2;
                    return true;
                case 2:
                    uwc = -1;
                    // Select is private, so it is invoked by reflection with the index saved in
                    // uwg. This makes the outdated build the selected one before the shot in step
                    // 3.
                    AccessTools.Method(typeof(PassiveTree.UI.BuildsWindow), "Select").Invoke(PassiveTree.UI.BuildsWindow.Instance, new object[1] { uwg });
                    uwd = W(0.8f);
                    uwc = 3;
                    return true;
                case 3:
                    uwc = -1;
                    // The shot's result is stored in uwd, just as the W results are in the other
                    // steps.
                    uwd = Shot("builds-outdated", 0.3f);
                    uwc = 4;
                    return true;
                case 4:
                    uwc = -1;
                    // ShowBuildCode gets the same packed code. applied tells whether it was put on
                    // the tree, and the returned note goes into the message.
                    cutNote = uwh.ShowBuildCode(uwf, out applied);
                    uwe.qvl(applied, $"shown on the tree {applied}: {cutNote}");
                    // The phantom is cleared and both windows are closed before step 5 removes the
                    // library entry.
                    uwh.ClearPhantom();
                    PassiveTree.UI.BuildsWindow.Hide();
                    uwh.Close();
                    uwd = W(0.4f);
                    uwc = 5;
                    return true;
                case 5:
                    uwc = -1;
                    // Removes the entry added in step 0. The summary says OK only when uwe.bad is
                    // zero, and otherwise gives the problem count.
                    BuildLibrary.Remove(uwg);
                    Line("  builds1019: " + ((uwe.bad == 0) ? "OK" : (uwe.bad + " problem(s)")));
                    Line("  errors: " + ErrStop());
                    return false;
                }
            }

            /// <summary>
            /// Both Current properties return uwd, the value stored by the last step.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return uwd;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Reset is not supported, so a new instance is needed for each run.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return uwd;
                }
            }
        }

        /// <summary>
        /// Drives one greydwarf through three loaded hits: a forced dodge, a loop that waits for an
        /// evaded hit, and one hit that lands. Only the landed hit may carry effects or cost
        /// health.
        /// </summary>
        private sealed class bic : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// 0 to start and 1 to 10 for the steps. -1 while a step runs or after Cleanup, -2
            /// after Dispose, and -3 while a step runs after the spawn.
            /// </summary>
            private int state;
            private object current;

            /// <summary>
            /// Must be set before the first MoveNext, since every step acts on this player.
            /// </summary>
            public Player p;
            private Character greydwarf;
            /// <summary>
            /// Health read just before a hit. Avoided hits allow a drop of at most 0.01, and the
            /// landed hit must lower it.
            /// </summary>
            private float healthBefore;
            /// <summary>
            /// IncomingHit.Dodged before the forced dodge. The check passes only if the counter
            /// grew.
            /// </summary>
            private int dodgedBefore;
            private bool evaded;
            /// <summary>
            /// Counts evasion tries. NextTry ends the loop at 30.
            /// </summary>
            private int tries;
            private int evadedBefore;

            [DebuggerHidden]
            public bic(int startState)
            {
                state = startState;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // States -3 and 2 to 10 occur only after the greydwarf was spawned. Only then does
                // Cleanup remove it and restore the evasion rows, god mode and health.
                if (state == -3 || (state >= 2 && state <= 10))
                {
                    Cleanup();
                }
                greydwarf = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                // If a step throws, completed stays false and the finally block calls Dispose.
                // Dispose runs Cleanup when the state shows the greydwarf exists.
                bool result = false;
                bool completed = false;
                try
                {
                    switch (state)
                    {
                        case 0:
                            state = -1;
                            Clear(p);
                            Rows(Array.Empty<Mod>());
                            // God mode is turned off so hits can change health. Cleanup and the
                            // spawn failure path turn it back on.
                            p.SetGodMode(godMode: false);
                            p.SetHealth(p.GetMaxHealth());
                            current = W(0.2f);
                            state = 1;
                            result = true;
                            break;
                        case 1:
                        {
                            state = -1;
                            Vector3 forward = p.transform.forward;
                            // Spawned three units ahead of the player, facing back toward it.
                            greydwarf = RcSpawn("Greydwarf", p.transform.position + forward * 3f, -forward);
                            if (greydwarf == null)
                            {
                                C1027(false, "no greydwarf");
                                // Only god mode needs restoring here. The run ends with state -1,
                                // so Dispose does no cleanup.
                                p.SetGodMode(godMode: true);
                                result = false;
                                break;
                            }
                            Calm(new List<Character> { greydwarf });
                            greydwarf.SetMaxHealth(3000f);
                            greydwarf.SetHealth(3000f);
                            // Set to -3 before the next state is stored, so from here on a
                            // throwing step leads Dispose into Cleanup.
                            state = -3;
                            current = W(0.3f);
                            state = 2;
                            result = true;
                            break;
                        }
                        case 2:
                            state = -3;
                            C1027Clean(p);
                            current = W(0.2f);
                            state = 3;
                            result = true;
                            break;
                        case 3:
                        {
                            state = -3;
                            // The blight key is set on the greydwarf's ZDO before any hit. Step
                            // 10's message expects the landed hit to carry blight bleeding.
                            greydwarf.m_nview.GetZDO().Set(BlightMist.MobKey, value: true);
                            healthBefore = p.GetHealth();
                            dodgedBefore = IncomingHit.Dodged;
                            // c1027Dodge returns a ref. The player's value is saved, forced true
                            // for this one hit and restored in finally even if Damage throws.
                            bool value = c1027Dodge(p);
                            c1027Dodge(p) = true;
                            try
                            {
                                p.Damage(C1027Loaded(greydwarf, p));
                            }
                            finally
                            {
                                c1027Dodge(p) = value;
                            }

                            current = W(0.4f);
                            state = 4;
                            result = true;
                            break;
                        }
                        case 4:
                        {
                            state = -3;
                            string text = C1027Carried(p);
                            // Passing needs the Dodged counter to have grown, an empty carried
                            // string, zero stagger and health no lower than before minus 0.01.
                            C1027(IncomingHit.Dodged > dodgedBefore && text == "" && p.GetStaggerPercentage() == 0f && p.GetHealth() >= healthBefore - 0.01f, $"dodged loaded hit (blight, fire, poison, wet, stagger, push): gate {IncomingHit.Dodged - dodgedBefore}, carried '{text}', stagger {p.GetStaggerPercentage():0.##}, HP {healthBefore:0.#}->{p.GetHealth():0.#}");
                            // A flat EvasionRatingPct row of 1000000 is set through Rows for the
                            // evasion loop. NextTry replaces it with an empty array once the loop
                            // ends.
                            Mod mod = new Mod(Stat.EvasionRatingPct, 1000000f);
                            mod.Form = Form.Flat;
                            Rows(new Mod[] { mod });
                            current = W(0.4f);
                            state = 5;
                            result = true;
                            break;
                        }
                        case 5:
                            state = -3;
                            evaded = false;
                            tries = 0;
                            // Starts the evasion loop. NextTry sets state 6 for another try or
                            // state 9 when the loop is over.
                            result = NextTry();
                            break;
                        case 6:
                            state = -3;
                            healthBefore = p.GetHealth();
                            evadedBefore = IncomingHit.Evaded;
                            // The dodge flag is not forced here. evadedBefore lets step 7 see
                            // whether IncomingHit.Evaded changed.
                            p.Damage(C1027Loaded(greydwarf, p));
                            current = W(0.3f);
                            state = 7;
                            result = true;
                            break;
                        case 7:
                            state = -3;
                            // An evaded hit is checked for no carried effects, no stagger and no
                            // health loss. Setting evaded then makes NextTry end the loop.
                            if (IncomingHit.Evaded != evadedBefore)
                            {
                                evaded = true;
                                string text3 = C1027Carried(p);
                                C1027(text3 == "" && p.GetStaggerPercentage() == 0f && p.GetHealth() >= healthBefore - 0.01f, $"evaded loaded hit: carried '{text3}', stagger {p.GetStaggerPercentage():0.##}, HP {healthBefore:0.#}->{p.GetHealth():0.#}");
                            }
                            else if (tries % 6 == 5)
                            {
                                // After a try that is not evaded, when tries is 5, 11, 17 and so
                                // on, W of the evasion.decay-reset tunable plus 0.2 is stored.
                                // Step 8 then counts the try and continues.
                                current = W(Tunables.Of("evasion.decay-reset") + 0.2f);
                                state = 8;
                                result = true;
                                break;
                            }
                            // Counts this try, then either starts the next one or ends the loop.
                            tries++;
                            result = NextTry();
                            break;
                        case 8:
                            state = -3;
                            tries++;
                            result = NextTry();
                            break;
                        case 9:
                            state = -3;
                            healthBefore = p.GetHealth();
                            // The evasion row was emptied in NextTry before this hit.
                            p.Damage(C1027Loaded(greydwarf, p));
                            current = W(0.4f);
                            state = 10;
                            result = true;
                            break;
                        case 10:
                        {
                            state = -3;
                            string text2 = C1027Carried(p);
                            // Passing needs the carried text to contain both "wet" and "bleeding",
                            // and health to have dropped.
                            C1027(text2.Contains("wet") && text2.Contains("bleeding") && p.GetHealth() < healthBefore, $"landed loaded hit: carried '{text2}', stagger {p.GetStaggerPercentage():0.##}, HP {healthBefore:0.#}->{p.GetHealth():0.#} (expected wet, blight bleeding, damage)");
                            // Cleanup sets state -1 before the false return, so a later Dispose
                            // does not clean up again.
                            Cleanup();
                            result = false;
                            break;
                        }
                        default:
                            result = false;
                            break;
                    }
                    completed = true;
                }
                finally
                {
                    if (!completed)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
                return result;
            }

            /// <summary>
            /// Each try clears carried effects, adds 999 stamina, refills health and sets state 6.
            /// After 30 tries, or once a hit was evaded, it records a failure if none was evaded.
            /// It then empties Rows, clears effects, refills health and moves to state 9.
            /// </summary>
            private bool NextTry()
            {
                if (tries < 30 && !evaded)
                {
                    C1027Clean(p);
                    p.AddStamina(999f);
                    p.SetHealth(p.GetMaxHealth());
                    current = W(0.05f);
                    state = 6;
                    return true;
                }
                if (!evaded)
                {
                    C1027(false, "no hit was evaded in 30 tries");
                }
                Rows(Array.Empty<Mod>());
                C1027Clean(p);
                p.SetHealth(p.GetMaxHealth());
                current = W(0.4f);
                state = 9;
                return true;
            }

            /// <summary>
            /// Called from Dispose or from the last step. It sets state -1 first, clears effects
            /// and destroys the greydwarf if one was spawned. It then empties Rows and restores god
            /// mode and full health.
            /// </summary>
            private void Cleanup()
            {
                state = -1;
                C1027Clean(p);
                if (greydwarf != null)
                {
                    ZNetScene.instance.Destroy(greydwarf.gameObject);
                }
                Rows(Array.Empty<Mod>());
                p.SetGodMode(godMode: true);
                p.SetHealth(p.GetMaxHealth());
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// Checks blight bleeding in stages. A forced dodge with spike bleed added opens no wound,
        /// and evaded hits open none. Landed hits open one, shown by a Bleeding status that goes
        /// away on reset. A ram push opens none. Two direct BuildOf checks come last.
        /// </summary>
        private sealed class bid : IEnumerator<object>, IDisposable, IEnumerator
        {
            private int state;
            private object current;

            public Player p;
            private Character attacker;
            /// <summary>
            /// Stable hash of "PassiveTree_Bleeding", used to find the status effect on the player.
            /// </summary>
            private int bleedingHash;
            private int evadedCount;
            private int landedCount;
            /// <summary>
            /// Starts true and turns false if any evaded hit leaves the player bleeding.
            /// </summary>
            private bool evadedClean;
            /// <summary>
            /// Starts true and turns false if any landed hit leaves the player not bleeding.
            /// </summary>
            private bool landedWounded;
            private int tries;
            /// <summary>
            /// Set in step 6 when Evasion.Total grew during the hit, and read in step 7.
            /// </summary>
            private bool lastEvaded;

            [DebuggerHidden]
            public bid(int startState)
            {
                state = startState;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Cleanup runs only for -3 and 2 to 13, the states reached after the attacker was
                // spawned.
                if (state == -3 || (state >= 2 && state <= 13))
                {
                    Cleanup();
                }
                attacker = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                bool result = false;
                bool completed = false;
                try
                {
                    switch (state)
                    {
                        case 0:
                            state = -1;
                            Clear(p);
                            Rows(Array.Empty<Mod>());
                            current = W(0.2f);
                            state = 1;
                            result = true;
                            break;
                        case 1:
                        {
                            state = -1;
                            Vector3 forward = p.transform.forward;
                            attacker = RcSpawn("Greydwarf", p.transform.position + forward * 3f, -forward);
                            if (attacker == null)
                            {
                                C1027(false, "no greydwarf");
                                result = false;
                                break;
                            }
                            Calm(new List<Character> { attacker });
                            attacker.SetMaxHealth(100000f);
                            attacker.SetHealth(100000f);
                            // The blight key is set on the attacker's ZDO at spawn, and step 2
                            // then checks BlightMist.IsBlighted on it.
                            attacker.m_nview.GetZDO().Set(BlightMist.MobKey, value: true);
                            bleedingHash = "PassiveTree_Bleeding".GetStableHashCode();
                            state = -3;
                            current = W(0.3f);
                            state = 2;
                            result = true;
                            break;
                        }
                        case 2:
                            state = -3;
                            C1027(BlightMist.IsBlighted(attacker), "the attacker is a blight creature");
                            C1027BleedReset(p);
                            current = W(0.2f);
                            state = 3;
                            result = true;
                            break;
                        case 3:
                            {
                                state = -3;
                                bool value = c1027Dodge(p);
                                c1027Dodge(p) = true;
                                try
                                {
                                    // Extra is the player's max health times the
                                    // monolith-boss.spike-bleed tunable, used for this hit only.
                                    // For example, 200 max health and a tunable of 0.5 give 100.
                                    // The finally block resets it to 0 along with the dodge flag.
                                    BlightBlood.Extra = p.GetMaxHealth() * Tunables.Of("monolith-boss.spike-bleed");
                                    p.Damage(C1027BlightHit(attacker, p));
                                }
                                finally
                                {
                                    c1027Dodge(p) = value;
                                    BlightBlood.Extra = 0f;
                                }

                                current = W(0.3f);
                                state = 4;
                                result = true;
                                break;
                            }
                        case 4:
                        {
                            state = -3;
                            // A dodged hit must leave Combat.Bleeding false even with Extra added.
                            C1027(!Combat.Bleeding(p), $"dodged blight hit (+ spike build): no wound (bleeding {Combat.Bleeding(p)})");
                            Mod mod = new Mod(Stat.EvasionRatingPct, 1000000f);
                            mod.Form = Form.Flat;
                            Rows(new Mod[] { mod });
                            current = W(0.4f);
                            state = 5;
                            result = true;
                            break;
                        }
                        case 5:
                            state = -3;
                            evadedCount = 0;
                            landedCount = 0;
                            evadedClean = true;
                            landedWounded = true;
                            tries = 0;
                            result = NextTry();
                            break;
                        case 6:
                            {
                                state = -3;
                                // Read before the hit. If Evasion.Total is higher afterwards, the
                                // hit counts as evaded in this loop.
                                int evasionBefore = Evasion.Total;
                                p.Damage(C1027BlightHit(attacker, p));
                                lastEvaded = Evasion.Total > evasionBefore;
                                current = W(0.05f);
                                state = 7;
                                result = true;
                                break;
                            }
                        case 7:
                            state = -3;
                            if (lastEvaded)
                            {
                                evadedCount++;
                                if (Combat.Bleeding(p))
                                {
                                    evadedClean = false;
                                }
                            }
                            else
                            {
                                landedCount++;
                                if (!Combat.Bleeding(p))
                                {
                                    landedWounded = false;
                                }
                            }
                            // When tries is 5, 11, 17 and so on, W of the evasion.decay-reset
                            // tunable plus 0.2 is stored, and step 8 counts the try.
                            if (tries % 6 == 5)
                            {
                                current = W(Tunables.Of("evasion.decay-reset") + 0.2f);
                                state = 8;
                                result = true;
                                break;
                            }
                            tries++;
                            result = NextTry();
                            break;
                        case 8:
                            state = -3;
                            tries++;
                            result = NextTry();
                            break;
                        case 9:
                            state = -3;
                            p.Damage(C1027BlightHit(attacker, p));
                            current = W(0.6f);
                            state = 10;
                            result = true;
                            break;
                        case 10:
                            {
                                state = -3;
                                // After a hit with the evasion row removed, Combat.Bleeding must
                                // be true. BleedLeft is only shown in the message.
                                bool flag = Combat.Bleeding(p);
                                StatusEffect statusEffect = p.GetSEMan().GetStatusEffect(bleedingHash);
                                C1027(flag, $"landed hit without evasion opens a wound: {flag}, damage to come {Combat.BleedLeft(p):0.#}");
                                // The status must exist, have a positive m_ttl and non-empty icon
                                // text. AgNone is printed when the status is missing.
                                C1027(statusEffect != null && statusEffect.m_ttl > 0f && !string.IsNullOrEmpty(statusEffect.GetIconText()), "Bleeding status on the player: " + ((statusEffect != null) ? (statusEffect.m_name + ", ttl " + statusEffect.m_ttl.ToString("0.#") + " s, icon text '" + statusEffect.GetIconText() + "'") : AgNone));
                                C1027BleedReset(p);
                                current = W(0.5f);
                                state = 11;
                                result = true;
                                break;
                            }
                        case 11:
                            state = -3;
                            // After the reset in step 10, the status must be gone when this step
                            // runs.
                            C1027(p.GetSEMan().GetStatusEffect(bleedingHash) == null, "the status goes away with the wound");
                            C1027BleedReset(p);
                            current = W(0.2f);
                            state = 12;
                            result = true;
                            break;
                        case 12:
                            state = -3;
                            // Ram hit of five times the player's max health from the blight
                            // attacker. Step 13 expects no wound.
                            ShieldOps.TestRamHit(p, attacker, p.GetMaxHealth() * 5f);
                            current = W(0.4f);
                            state = 13;
                            result = true;
                            break;
                        case 13:
                            state = -3;
                            C1027(!Combat.Bleeding(p), $"t1908 ram push from a blight creature: no wound (bleeding {Combat.Bleeding(p)})");
                            // BuildOf(300, 0, 0, 0.33) must be about 0, and BuildOf(300, 150, 20,
                            // 0.33, 100) about 119.5. Both are compared with Mathf.Approximately.
                            C1027(Mathf.Approximately(BlightBlood.BuildOf(300f, 0f, 0f, 0.33f), 0f) && Mathf.Approximately(BlightBlood.BuildOf(300f, 150f, 20f, 0.33f, 100f), 119.5f), $"t1905 build from landed damage: held block {BlightBlood.BuildOf(300f, 0f, 0f, 0.33f):0.#}, half landed {BlightBlood.BuildOf(300f, 150f, 20f, 0.33f, 100f):0.#}");
                            Cleanup();
                            result = false;
                            break;
                        default:
                            result = false;
                            break;
                    }
                    completed = true;
                }
                finally
                {
                    if (!completed)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
                return result;
            }

            /// <summary>
            /// Goes on while fewer than 40 tries were made and either an evaded or a landed hit is
            /// still missing. For example, if try 0 is evaded and try 1 lands, tries reaches 2 with
            /// both counts above zero and the loop ends. Each try resets bleeding and stamina only.
            /// </summary>
            private bool NextTry()
            {
                if (tries < 40 && (evadedCount == 0 || landedCount == 0))
                {
                    C1027BleedReset(p);
                    p.AddStamina(999f);
                    current = W(0.05f);
                    state = 6;
                    return true;
                }
                // Needs at least one evaded hit with none bleeding, and at least one landed hit
                // with all bleeding. The evasion row is then removed before state 9.
                C1027(evadedCount > 0 && evadedClean, $"evaded blight hits open no wound: {evadedCount} evaded, clean {evadedClean}");
                C1027(landedCount > 0 && landedWounded, $"landed blight hits open a wound: {landedCount} landed, all wounded {landedWounded}");
                Rows(Array.Empty<Mod>());
                C1027BleedReset(p);
                current = W(0.4f);
                state = 9;
                return true;
            }

            /// <summary>
            /// Sets state -1 first, resets bleeding, destroys the attacker if one was spawned, and
            /// empties Rows.
            /// </summary>
            private void Cleanup()
            {
                state = -1;
                C1027BleedReset(p);
                if (attacker != null)
                {
                    ZNetScene.instance.Destroy(attacker.gameObject);
                }
                Rows(Array.Empty<Mod>());
            }

            /// <summary>
            /// Both Current properties return the value stored by the last step.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Reset is not supported, so a new instance is needed for each run.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        private sealed partial class bif : IEnumerator<object>, IDisposable, IEnumerator
        {
            private int uxv;
            private object uxw;

            public Player p;
            private agn uxx;
            private ago uxy;
            private Vector3 uxz;
            private GameObject uya;
            private Vector3 uyb;
            private Vector3 uyc;
            private Vector3 uyd;
            private Vector3 uye;
            private Character uyf;

            /// <summary>
            /// uxv starts at the given state. Dispose reads it to decide whether to call uyg.
            /// </summary>
            [DebuggerHidden]
            public bif(int startState)
            {
                uxv = startState;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // uyg is called only when uxv is -3 or from 2 to 5. Afterwards the struct fields
                // go back to default, the object references are cleared and uxv becomes -2.
                if (uxv == -3 || (uxv >= 2 && uxv <= 5))
                {
                    uyg();
                }
                uxx = default(agn);
                uxy = default(ago);
                uya = null;
                uyf = null;
                uxv = -2;
            }
        }
    }
}
