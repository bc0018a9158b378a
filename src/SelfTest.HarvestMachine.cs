/*
 * Runs in-game self-tests as enumerators that a caller advances with MoveNext, pausing on the
 * value from W after each step. The bgy enumerator tests the beekeeper bonuses. For each rate in
 * {1, 0} it installs a matching modifier row, spawns a beehive, a sap collector and a tar pickable
 * in front of the player, harvests each one and compares the inventory gain with the expected
 * amount, then checks resin from a drop table. It ends by checking that a bee work-speed row
 * speeds up a player-built sap collector. Each object it spawns is tracked in one list, so Cleanup
 * can remove the leftovers whether the run ends normally or throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Closure state of the local checks below, as the decompiler split them out.
        private class aeg { public int bad; }
        private sealed partial class bgx : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Sets udz to -1, then undoes the levitation setup: RcRelease, all three Levitate
            /// flags switched off, and Rows called with no arguments.
            /// </summary>
            private void ufm()
            {
                udz = -1;
                RcRelease();
                Levitate.Forced = false;
                Levitate.ForcedLow = false;
                Levitate.Free = false;
                Rows();
            }

            /// <summary>
            /// Sets udz to -1 and switches EnemyDifficulty.TestForeign back off.
            /// </summary>
            private void ufn()
            {
                udz = -1;
                EnemyDifficulty.TestForeign = false;
            }

            /// <summary>
            /// Sets udz to -1, puts back the DungeonReawaken.Wait value kept in uei, and resets the
            /// two renew keys on ufd to 0 and an empty string.
            /// </summary>
            private void ufo()
            {
                udz = -1;
                DungeonReawaken.Wait = uei;
                ufd.Set("pt.dungeon.renew-until", 0f);
                ufd.Set("pt.dungeon.renew-done", "");
            }

            /// <summary>
            /// Sets udz to -1, puts back the Dungeons.WalkReach value kept in ueq, then calls
            /// Dungeons.TestForgetWalked.
            /// </summary>
            private void ufp()
            {
                udz = -1;
                Dungeons.WalkReach = ueq;
                Dungeons.TestForgetWalked();
            }

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return uea;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                // The enumerator cannot be rewound; a new instance is needed for another run.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return uea;
                }
            }
        }

        private sealed class bgy : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Resume point. It is 0 before the first MoveNext and 1 to 14 for the step that
            /// follows a yield. It is -3 while a step runs, -1 once finished and -2 after Dispose.
            /// </summary>
            private int state;

            private object current;

            /// <summary>
            /// Set by the creator before the first MoveNext; its position, facing and inventory
            /// drive every check.
            /// </summary>
            public Player p;

            /// <summary>
            /// Its bad field counts failed checks; foj receives it by ref and the last step reports
            /// the total.
            /// </summary>
            private aeg checks;

            private aeh resinCheck;

            /// <summary>
            /// Each object this run instantiates is added right after Instantiate and removed once
            /// it is destroyed by hand, so Cleanup only meets leftovers.
            /// </summary>
            private List<GameObject> spawned;

            private GameObject extractor;

            /// <summary>
            /// The two passes, 1 then 0. NextRate walks it with rateIndex and sets it to null once
            /// both passes are done.
            /// </summary>
            private float[] rates;

            private int rateIndex;

            /// <summary>
            /// Any value above 0 selects the doubled expectations and the "100%" label; 0 selects
            /// vanilla amounts.
            /// </summary>
            private float rate;

            private string label;

            private Vector3 spot;

            private GameObject hive;

            /// <summary>
            /// Inventory counts taken before each harvest; the step after the wait subtracts them
            /// from a fresh BkCount.
            /// </summary>
            private int honeyBefore;

            private GameObject collector;

            private int sapBefore;

            private bool sapTaken;

            private GameObject tarPit;

            /// <summary>
            /// Expected vanilla tar per pick, taken from the pickable so the check follows the
            /// prefab's own amount.
            /// </summary>
            private int tarVanilla;

            private int tarBefore;

            private bool tarPicked;

            [System.Diagnostics.DebuggerHidden]
            public bgy(int a)
            {
                state = a;
            }

            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Cleanup runs only when Dispose interrupts a live run: -3 means a step was in
                // progress, and 1 to 14 means the run was paused at a yield. Finished (-1) or
                // never-started (0) runs skip it.
                if (state == -3 || (state >= 1 && state <= 14))
                {
                    Cleanup();
                }
                resinCheck = null;
                spawned = null;
                extractor = null;
                rates = null;
                label = null;
                hive = null;
                collector = null;
                tarPit = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                // Stays false if a step throws, so the finally block disposes and destroyed
                // spawned objects are not left behind.
                bool handled = false;
                bool result;
                try
                {
                    switch (state)
                    {
                        case 0:
                            // The state is -1 until logging is done, so an early throw skips
                            // Cleanup while nothing has been spawned yet.
                            state = -1;
                            ErrStart();
                            checks.bad = 0;
                            spawned = new List<GameObject>();
                            Line("  beekeeper group: '" + SubjectText.Say(Subject.Honey) + "', items [" + string.Join(AgComma, BeeGoods.Items.ToArray()) + "]");
                            state = -3;
                            rates = new float[2] { 1f, 0f };
                            rateIndex = 0;
                            result = NextRate();
                            break;
                        case 1:
                            state = -3;
                            // Label shown in each check name, so the two passes can be told apart
                            // in the log.
                            label = ((!(rate > 0f)) ? "0%" : "100%");
                            spot = p.transform.position + Fw(p) * 3f;
                            // The spot sits 3 times Fw(p) away from the player and is lifted 0.2
                            // above the ground, so spawned pieces stand on the terrain.
                            spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.2f;
                            BkClean(p, spot);
                            current = W(0.3f);
                            state = 2;
                            result = true;
                            break;
                        case 2:
                            state = -3;
                            hive = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_beehive"), spot, Quaternion.identity);
                            spawned.Add(hive);
                            current = W(0.5f);
                            state = 3;
                            result = true;
                            break;
                        case 3:
                            {
                                state = -3;
                                Beehive component = hive.GetComponent<Beehive>();
                                // Sets the hive's stored level to 3, so one Extract yields three
                                // combs before any bonus.
                                component.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_level, 3);
                                honeyBefore = BkCount(p, "Honey", spot);
                                // Calls the Beehive method named Extract through Harmony's
                                // Traverse, which invokes it by name via reflection.
                                Traverse.Create(component).Method("Extract").GetValue();
                                current = W(2.5f);
                                state = 4;
                                result = true;
                                break;
                            }
                        case 4:
                            {
                                state = -3;
                                int num = BkCount(p, "Honey", spot);
                                // With 3 combs the expected gain is +3 at rate 0 and +6 at rate 1,
                                // because the bonus doubles the yield.
                                foj("honey from a hive, " + label, num - honeyBefore == ((!(rate > 0f)) ? 3 : 6), string.Format("3 combs, got +{0} (expected +{1})", num - honeyBefore, (!(rate > 0f)) ? 3 : 6), ref checks);
                                BkClean(p, spot);
                                ZNetScene.instance.Destroy(hive);
                                spawned.Remove(hive);
                                current = W(0.3f);
                                state = 5;
                                result = true;
                                break;
                            }
                        case 5:
                            state = -3;
                            collector = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_sapcollector"), spot, Quaternion.identity);
                            spawned.Add(collector);
                            current = W(0.5f);
                            state = 6;
                            result = true;
                            break;
                        case 6:
                            {
                                state = -3;
                                SapCollector component2 = collector.GetComponent<SapCollector>();
                                component2.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_level, 3);
                                sapBefore = BkCount(p, "Sap", spot);
                                // The return value of Interact is kept; the sap check fails if it
                                // is false, even when the count happens to match.
                                sapTaken = component2.Interact(p, false, false);
                                current = W(2.5f);
                                state = 7;
                                result = true;
                                break;
                            }
                        case 7:
                            {
                                state = -3;
                                int num = BkCount(p, "Sap", spot);
                                foj("sap from a sap extractor, " + label, sapTaken && num - sapBefore == ((!(rate > 0f)) ? 3 : 6), string.Format("level 3, interact {0}, got +{1} (expected +{2})", sapTaken, num - sapBefore, (!(rate > 0f)) ? 3 : 6), ref checks);
                                BkClean(p, spot);
                                ZNetScene.instance.Destroy(collector);
                                spawned.Remove(collector);
                                current = W(0.3f);
                                state = 8;
                                result = true;
                                break;
                            }
                        case 8:
                            state = -3;
                            tarPit = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Tar"), spot, Quaternion.identity);
                            spawned.Add(tarPit);
                            current = W(0.5f);
                            state = 9;
                            result = true;
                            break;
                        case 9:
                            {
                                state = -3;
                                Pickable component3 = tarPit.GetComponent<Pickable>();
                                // A missing Pickable gives 0, and foj then fails because tarPicked
                                // stays false. Otherwise an m_amount of 0 still counts as 1, so
                                // the expected gain is 1 at rate 0 and 2 at rate 1.
                                tarVanilla = ((component3 == null) ? 0 : Mathf.Max(1, component3.m_amount));
                                tarBefore = BkCount(p, "Tar", spot);
                                tarPicked = component3 != null && component3.Interact(p, false, false);
                                current = W(2.5f);
                                state = 10;
                                result = true;
                                break;
                            }
                        case 10:
                            {
                                state = -3;
                                int num = BkCount(p, "Tar", spot);
                                // Tar gains one extra unit at 100% instead of doubling. For
                                // example, with 2 vanilla the check expects +2 or +3.
                                foj("tar from a tar pit, " + label, tarPicked && num - tarBefore == tarVanilla + ((rate > 0f) ? 1 : 0), string.Format("pick {0}, got +{1} (expected +{2}: {3} vanilla{4})", tarPicked, num - tarBefore, tarVanilla + ((rate > 0f) ? 1 : 0), tarVanilla, (!(rate > 0f)) ? "" : " + 1"), ref checks);
                                BkClean(p, spot);
                                // Unity's null comparison is also true for a destroyed object, so
                                // Destroy is only called on a pit that still exists.
                                if (tarPit != null)
                                {
                                    ZNetScene.instance.Destroy(tarPit);
                                    spawned.Remove(tarPit);
                                }
                                current = W(0.3f);
                                state = 11;
                                result = true;
                                break;
                            }
                        case 11:
                            // This case does not set -3 itself; CheckResin does that first, then
                            // NextRate decides between state 1 and state 12.
                            CheckResin();
                            rateIndex++;
                            result = NextRate();
                            break;
                        case 12:
                            {
                                state = -3;
                                // Recomputes the position from the player's current placement
                                // instead of reusing spot.
                                Vector3 vector = p.transform.position + Fw(p) * 3f;
                                vector.y = ZoneSystem.instance.GetGroundHeight(vector) + 0.2f;
                                extractor = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_sapcollector"), vector, Quaternion.identity);
                                spawned.Add(extractor);
                                current = W(0.5f);
                                state = 13;
                                result = true;
                                break;
                            }
                        case 13:
                            state = -3;
                            // Marks the local player as the piece's creator before the next step
                            // reads its bonus.
                            extractor.GetComponent<Piece>().SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                            current = W(0.3f);
                            state = 14;
                            result = true;
                            break;
                        case 14:
                            {
                                state = -3;
                                SapCollector component4 = extractor.GetComponent<SapCollector>();
                                float num4 = Credit.Bonus(extractor.GetComponent<ZNetView>(), "hive");
                                float num5 = component4.m_secPerUnit;
                                // The bonus divides the time per unit. For example, a bonus of 1
                                // turns 60 s into 60 / 2 = 30 s, which is under the 36 s limit of
                                // 0.6 times 60.
                                float num6 = num5 / (1f + num4);
                                foj("hive speed speeds the sap extractor", num4 > 0.99f && num6 < num5 * 0.6f, string.Format("hive speed +{0:0}% on the extractor, {1:0} s per unit -> {2:0} s (expected +100%, half the time)", num4 * 100f, num5, num6), ref checks);
                                Line("    hover: " + component4.GetHoverText().Replace("\n", " | "));
                                // The extractor is still in spawned, so Cleanup destroys it.
                                // Cleanup also sets the state to -1, so the Dispose that follows
                                // the final false does not clean up a second time.
                                extractor = null;
                                Cleanup();
                                Line("  beekeeper: " + ((checks.bad != 0) ? (checks.bad + " problem(s)") : "OK"));
                                Line("  errors: " + ErrStop());
                                result = false;
                                break;
                            }
                        default:
                            result = false;
                            break;
                    }
                    handled = true;
                }
                finally
                {
                    if (!handled)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
                return result;
            }

            /// <summary>
            /// Starts the next pass while rates remain. It makes a fresh resin checker, clears the
            /// player through Clear and installs the matching row: an empty row array at rate 0, or
            /// BkChance(rate) otherwise.
            /// </summary>
            private bool NextRate()
            {
                if (rateIndex < rates.Length)
                {
                    rate = rates[rateIndex];
                    resinCheck = new aeh();
                    Clear(p);
                    Rows((!(rate > 0f)) ? new Mod[0] : new Mod[1] { BkChance(rate) });
                    current = W(0.3f);
                    state = 1;
                    return true;
                }
                // Both passes are done. A WorkSpeedPct modifier of 1 limited to Subject.Bee is
                // installed, and the run moves to the extractor check at state 12.
                rates = null;
                Clear(p);
                Rows(new Mod(Stat.WorkSpeedPct, 1f, negative: false)
                {
                    Overs = new Subject[1] { Subject.Bee }
                });
                current = W(0.3f);
                state = 12;
                return true;
            }

            private void CheckResin()
            {
                // Enters the guarded state, because case 11 reaches this point without setting it.
                state = -3;
                resinCheck.resin = ObjectDB.instance.GetItemPrefab("Resin");
                // One roll of one entry with a stack of exactly 2, so without any bonus
                // GetDropList yields two resin.
                DropTable dropTable = new DropTable
                {
                    m_dropMin = 1,
                    m_dropMax = 1,
                    m_dropChance = 1f,
                    m_drops = new List<DropTable.DropData>
                    {
                        new DropTable.DropData
                        {
                            m_item = resinCheck.resin,
                            m_stackMin = 2,
                            m_stackMax = 2,
                            m_weight = 1f
                        }
                    }
                };
                int num2;
                int num3;
                // TestTreeHit is switched off in a finally block, so a throwing GetDropList cannot
                // leave it on for the unguarded roll that follows.
                BeeGoods.TestTreeHit(on: true);
                try
                {
                    // Counts the entries that match the resin checker's qsi predicate in a roll
                    // made while TestTreeHit is on.
                    num2 = dropTable.GetDropList().Count(resinCheck.qsi);
                }
                finally
                {
                    BeeGoods.TestTreeHit(on: false);
                }
                // A second roll made with TestTreeHit off; at either rate this one must stay at 2.
                num3 = dropTable.GetDropList().Count(resinCheck.qsj);
                // The roll with TestTreeHit on must give 2 at rate 0 and 4 at rate 1. The roll
                // with it off must give 2 in both passes.
                foj("resin from a felled tree, " + label, (num2 == ((!(rate > 0f)) ? 2 : 4)) && num3 == 2, string.Format("my hit +{0} (expected +{1}), not my hit +{2} (expected +2)", num2, (!(rate > 0f)) ? 2 : 4, num3), ref checks);
                // Drops this pass's references, so the next pass starts with none of the old
                // objects.
                resinCheck = null;
                label = null;
                hive = null;
                collector = null;
                tarPit = null;
            }

            /// <summary>
            /// Marks the run finished first, so a later Dispose will not call this again. It
            /// destroys each spawned object that still exists and calls Rows with no arguments.
            /// </summary>
            private void Cleanup()
            {
                state = -1;
                foreach (GameObject item in spawned)
                {
                    if (item != null)
                    {
                        ZNetScene.instance.Destroy(item);
                    }
                }
                Rows();
            }

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        private sealed partial class bgz : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Resume value taken from the constructor; Dispose sets it to -2.
            /// </summary>
            private int ugl;

            private object ugm;

            public Player p;

            private ItemDrop.ItemData ugn;

            private StatSet ugo;

            private float ugp;

            private float ugq;

            private Vector3 ugr;

            private GameObject ugs;

            private int ugt;

            private ZDOID ugu;

            private float ugv;

            private CreatedTarget ugw;

            private bool ugx;

            private Vector3 ugy;

            private float ugz;

            private Vector3 uha;

            private Vector3 uhb;

            private List<Character> uhc;

            private List<Character> uhd;

            private List<Character> uhe;

            private List<Character> uhf;

            private int uhg;

            private int uhh;

            private int uhi;

            private float uhj;

            private float uhk;

            private float uhl;

            private float uhm;

            private float uhn;

            private float uho;

            private List<CreatedTarget> uhp;

            private float uhq;

            private CreatedTarget uhr;

            private int uhs;

            private float uht;

            private CreatedTarget uhu;

            private Vector3 uhv;

            private ItemDrop.ItemData uhw;

            private List<CreatedTarget> uhx;

            private int uhy;

            private float uhz;

            private Character uia;

            private float uib;

            private float uic;

            private int uie;

            private float uif;

            private float uig;

            private bool uih;

            [System.Diagnostics.DebuggerHidden]
            public bgz(int a)
            {
                ugl = a;
            }

            /// <summary>
            /// Drops the reference fields and marks the enumerator disposed (-2). Unlike bgy, it
            /// runs no cleanup step here.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
                ugn = null;
                ugo = null;
                ugs = null;
                ugw = null;
                uhc = null;
                uhd = null;
                uhe = null;
                uhf = null;
                uhp = null;
                uhr = null;
                uhu = null;
                uhw = null;
                uhx = null;
                uia = null;
                ugl = -2;
            }
        }
    }
}
