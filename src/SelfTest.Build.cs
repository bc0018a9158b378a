/*
 * Runs two in-game self-test coroutines and holds the field state of a third. The first spawns a
 * wild creature and a very tough Greydwarf, hooks Character.RPC_Damage through Harmony, sends one
 * 100-slash hit, and checks that the recorded damage equals 100 times
 * EnemyDifficulty.DamageFactor. The second checks DamageNet.LeechShare for each damage type and
 * the life-leech stat text. It then hits a fresh dummy four times and compares C1029Pool counts
 * before and after each hit. Each MoveNext advances an integer state field, stores the yielded
 * value for Current, and disposes itself from a finally block when an exception escapes; Reset is
 * not supported.
 */
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class bim : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
        {
            /// <summary>
            /// van selects the step (0, then 1, then 2); each yielding step stores vao and returns
            /// true. handled is set before every return, so the finally block disposes only when an
            /// exception leaves the method.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                bool handled = false;
                try
                {
                    switch (van)
                    {
                        case 0:
                            van = -1;
                            // The forward direction is captured once and reused for both spawn
                            // positions and the hit direction.
                            vap = p.transform.forward;
                            vaq = null;
                            vas = null;
                            // Prefabs are tried in order and the first one that exists and spawns
                            // is kept. vas is written before the null check, so if every spawn
                            // fails it names the last prefab tried, and the failure branch below
                            // runs.
                            foreach (string name in new string[] { "Charred_Melee", "Fenring", "Draugr" })
                            {
                                if (ZNetScene.instance.GetPrefab(name) != null)
                                {
                                    vaq = SelfTest.RcSpawn(name, p.transform.position + vap * 8f, vap);
                                    vas = name;
                                    if (vaq != null)
                                    {
                                        break;
                                    }
                                }
                            }
                            // The target goes 10 units ahead, 2 beyond the striking creature at 8,
                            // with the reversed forward direction as the third argument.
                            vat = SelfTest.RcSpawn("Greydwarf", p.transform.position + vap * 10f, -vap);
                            // If either spawn is missing, the failure is reported and whichever
                            // creature did spawn is removed. Returning false here ends the
                            // coroutine before the Harmony patch exists, so there is nothing to
                            // undo.
                            if (vaq == null || vat == null)
                            {
                                SelfTest.C1027(false, "wild attacker or target not spawned");
                                if (vaq != null)
                                {
                                    ZNetScene.instance.Destroy(vaq.gameObject);
                                }
                                if (vat != null)
                                {
                                    ZNetScene.instance.Destroy(vat.gameObject);
                                }
                                handled = true;
                                return false;
                            }
                            SelfTest.Calm(new System.Collections.Generic.List<Character>{ vaq, vat });
                            // A 100000 health pool keeps the target alive through a 100-slash hit
                            // even after a large difficulty multiplier, so step 2 can still
                            // destroy it.
                            vat.SetMaxHealth(100000f);
                            vat.SetHealth(100000f);
                            // The C1027Rpc method becomes a prefix on Character.RPC_Damage.
                            // Priority 0 is Harmony's lowest, so it runs after prefixes with
                            // higher priority. The dedicated id lets vaw remove exactly these
                            // patches with UnpatchSelf.
                            vau = new HarmonyLib.Harmony("pov.selftest.c1027wild");
                            vau.Patch(HarmonyLib.AccessTools.Method(typeof(Character), "RPC_Damage"), new HarmonyLib.HarmonyMethod(typeof(SelfTest), "C1027Rpc")
                            {
                                priority = 0
                            });
                            // vav starts at zero here because step 2 only adds to it.
                            vav = 0f;
                            // van holds -3 while W is evaluated and becomes 1 once its value is
                            // stored; steps 1 and 2 also start at -3, and vaw later sets -1.
                            van = -3;
                            vao = SelfTest.W(0.5f);
                            van = 1;
                            handled = true;
                            return true;
                        case 1:
                            van = -3;
                            // The static target, the cleared c1027Seen list and the marker are set
                            // just before the hit, so step 2 sums only records from this hit.
                            SelfTest.c1027Target = vat;
                            SelfTest.c1027Seen.Clear();
                            // The same marker value goes into the static field and into the hit's
                            // m_backstabBonus; vaw resets the field to 0 afterwards.
                            SelfTest.c1027Marker = 3.4567f;
                            HitData hit = new HitData
                            {
                                m_backstabBonus = SelfTest.c1027Marker,
                                m_point = vat.GetCenterPoint(),
                                m_dir = vap,
                                m_hitType = HitData.HitType.EnemyHit
                            };
                            // The 100 slash damage is the base that step 2 multiplies by the
                            // difficulty factor.
                            hit.m_damage.m_slash = 100f;
                            hit.SetAttacker(vaq);
                            vat.Damage(hit);
                            vao = SelfTest.W(0.3f);
                            van = 2;
                            handled = true;
                            return true;
                        case 2:
                            van = -3;
                            // Every DamageTypes entry collected in c1027Seen adds its total damage
                            // into vav.
                            foreach (HitData.DamageTypes seen in SelfTest.c1027Seen)
                            {
                                vav += seen.GetTotalDamage();
                            }
                            // vaw removes the patch and clears the statics before the result is
                            // judged and the creatures are destroyed.
                            vaw();
                            float factor = EnemyDifficulty.DamageFactor(vaq);
                            // The check passes only when the factor exceeds 1.01, so a factor of 1
                            // fails even if the damage matches. The measured total must also lie
                            // within 100·factor·LumClipMax of 100·factor. Example: a factor of 1.5
                            // expects 150, and a total of 150 gives a difference of 0.
                            SelfTest.C1027(factor > 1.01f && Mathf.Abs(vav - 100f * factor) <= 100f * factor * LumClipMax, string.Format("wild {0} hit is scaled by its difficulty: {1:0} -> {2:0.##} (DamageFactor {3:0.###}, must be > 1 to prove the scaling)", vas, 100f, vav, factor));
                            ZNetScene.instance.Destroy(vaq.gameObject);
                            ZNetScene.instance.Destroy(vat.gameObject);
                            handled = true;
                            return false;
                    }
                    // Any other van value, such as -1 or -3, ends the enumeration with false.
                    handled = true;
                    return false;
                }
                finally
                {
                    if (!handled)
                    {
                        ((System.IDisposable)this).Dispose();
                    }
                }
            }
            /// <summary>
            /// Sets van to -1, removes all patches under this Harmony id, and clears the target and
            /// marker statics. It is called only from step 2.
            /// </summary>
            private void vaw()
            {
                van = -1;
                vau.UnpatchSelf();
                SelfTest.c1027Target = null;
                SelfTest.c1027Marker = 0f;
            }
            /// <summary>
            /// Both Current implementations return the value stored by the last step that yielded.
            /// </summary>
            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return vao;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                // A finished or partly run instance cannot be rewound; running the test again
                // needs a new instance.
                throw new System.NotSupportedException();
            }

            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return vao;
                }
            }
        }
        /// <summary>
        /// Checks leech rules first as pure calculations and then with four live hits on a dummy,
        /// restoring god mode, full health and empty rows when it finishes or is disposed mid-run.
        /// </summary>
        private sealed class bio : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
        {
            /// <summary>
            /// 0 to 4 are resume points. -3 marks the live-hit section that Dispose must restore,
            /// -1 means running or restored, and -2 means disposed.
            /// </summary>
            private int state;
            private object current;
            public Player p;
            private Character dummy;
            /// <summary>
            /// Each case holds a label, skill, damage, C1029Pool key, and whether the hit should
            /// add a pool instance.
            /// </summary>
            private System.ValueTuple<string, Skills.SkillType, HitData.DamageTypes, string, bool>[] cases;
            private int caseIndex;
            private string label;
            private Skills.SkillType skill;
            private HitData.DamageTypes damage;
            private string poolKey;
            private bool expectNew;
            /// <summary>
            /// This is read in step 3 before the hit so that step 4 can compare against it.
            /// </summary>
            private int poolBefore;
            [System.Diagnostics.DebuggerHidden]
            public bio(int a)
            {
                state = a;
            }
            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
                // Only states -3, 3 and 4 fall inside the live-hit section, so Restore runs only
                // if god mode was switched off. Restore sets -1, and the method then ends at -2.
                int a = state;
                if (a == -3 || a == 3 || a == 4)
                {
                    Restore();
                }
                dummy = null;
                cases = null;
                label = null;
                poolKey = null;
                state = -2;
            }
            /// <summary>
            /// Steps run in order: formula checks and wield, row display, case setup, then
            /// alternating dummy spawn (state 3) and hit evaluation (state 4) until NextCase runs
            /// out of cases.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                bool handled = false;
                try
                {
                    bool result;
                    switch (state)
                    {
                        case 0:
                            state = -1;
                            SelfTest.Clear(p);
                            HitData fireHit = new HitData();
                            fireHit.m_damage.m_fire = 50f;
                            HitData bluntHit = new HitData();
                            bluntHit.m_damage.m_blunt = 50f;
                            HitData mixedHit = new HitData();
                            mixedHit.m_damage.m_blunt = 50f;
                            mixedHit.m_damage.m_lightning = 50f;
                            HitData spellHit = new HitData();
                            spellHit.m_damage.m_lightning = 50f;
                            bool n;
                            // Expected shares: fire 0, blunt 1, and blunt 50 with lightning 50
                            // gives 0.5, so lightning counts for nothing as an attack. Lightning
                            // with the spell flag true gives 1. The result is short-circuited, so
                            // a failed earlier term skips the spell check.
                            if (DamageNet.LeechShare(fireHit, false) == 0f && Mathf.Approximately(DamageNet.LeechShare(bluntHit, false), 1f) && Mathf.Abs(DamageNet.LeechShare(mixedHit, false) - 0.5f) < 0.001f)
                            {
                                n = Mathf.Approximately(DamageNet.LeechShare(spellHit, true), 1f);
                            }
                            else
                            {
                                n = false;
                            }
                            C1029(n, string.Format("leech share: fire attack {0:0.##}, blunt {1:0.##}, blunt+lightning {2:0.##}, lightning spell {3:0.##} (expected 0 / 1 / 0.5 / 1)", DamageNet.LeechShare(fireHit, false), DamageNet.LeechShare(bluntHit, false), DamageNet.LeechShare(mixedHit, false), DamageNet.LeechShare(spellHit, true)));
                            // The text built for a LifestealPct mod must contain the word
                            // "physical".
                            string g = StatText.DescribeMod(new Mod(Stat.LifestealPct, LumClipMax, false));
                            C1029(g.Contains("physical"), "life leech row says physical: «" + g + "»");
                            // Without a club, the wield wait is skipped and ShowRows runs at once,
                            // so state still reaches 2.
                            ItemDrop.ItemData club = SelfTest.GiveRaw(p, "Club");
                            if (club != null)
                            {
                                current = SelfTest.Wield(p, club, 4f);
                                state = 1;
                                result = true;
                            }
                            else
                            {
                                result = ShowRows();
                            }
                            break;
                        case 1:
                            state = -1;
                            result = ShowRows();
                            break;
                        case 2:
                            state = -1;
                            dummy = null;
                            // State -3 is set before god mode is switched off, so any later
                            // exception or Dispose switches it back through Restore.
                            state = -3;
                            p.SetGodMode(false);
                            // The first two cases expect no new pool instance and the last two
                            // expect one, matching the shares checked in step 0.
                            cases = new System.ValueTuple<string, Skills.SkillType, HitData.DamageTypes, string, bool>[]
                            {
                                new System.ValueTuple<string, Skills.SkillType, HitData.DamageTypes, string, bool>("fire club hit", Skills.SkillType.Clubs, new HitData.DamageTypes
                                {
                                    m_fire = 60f
                                }, "leechBody", false),
                                new System.ValueTuple<string, Skills.SkillType, HitData.DamageTypes, string, bool>("lightning attack hit", Skills.SkillType.Clubs, new HitData.DamageTypes
                                {
                                    m_lightning = 60f
                                }, "leechBody", false),
                                new System.ValueTuple<string, Skills.SkillType, HitData.DamageTypes, string, bool>("blunt club hit", Skills.SkillType.Clubs, new HitData.DamageTypes
                                {
                                    m_blunt = 60f
                                }, "leechBody", true),
                                new System.ValueTuple<string, Skills.SkillType, HitData.DamageTypes, string, bool>("lightning spell hit", Skills.SkillType.ElementalMagic, new HitData.DamageTypes
                                {
                                    m_lightning = 60f
                                }, "leechSpell", true)
                            };
                            caseIndex = 0;
                            result = NextCase();
                            break;
                        case 3:
                            state = -3;
                            // A missing dummy counts as a failed case and moves to the next one
                            // without hitting.
                            if (dummy == null)
                            {
                                C1029(false, label + ": no target");
                                caseIndex++;
                                result = NextCase();
                                break;
                            }
                            poolBefore = SelfTest.C1029Pool(poolKey);
                            // The hit carries the case's skill and damage, lands one unit above
                            // the dummy's origin, and is attributed to the player.
                            HitData hit = new HitData
                            {
                                m_skill = skill,
                                m_skillRaiseAmount = 1f,
                                m_damage = damage,
                                m_point = dummy.transform.position + Vector3.up,
                                m_dir = p.transform.forward
                            };
                            hit.SetAttacker(p);
                            dummy.Damage(hit);
                            current = SelfTest.W(0.3f);
                            state = 4;
                            result = true;
                            break;
                        case 4:
                            state = -3;
                            int after = SelfTest.C1029Pool(poolKey);
                            bool ok;
                            // A negative count before the hit always fails. Otherwise a
                            // new-instance case needs after > before, and the others need after <=
                            // before. Example: 2 -> 3 passes for blunt, and 2 -> 2 passes for
                            // fire.
                            if (poolBefore >= 0)
                            {
                                if (!expectNew)
                                {
                                    ok = after <= poolBefore;
                                }
                                else
                                {
                                    ok = after > poolBefore;
                                }
                            }
                            else
                            {
                                ok = false;
                            }
                            C1029(ok, string.Format("{0}: {1} instances {2} -> {3} (expected {4})", label, poolKey, poolBefore, after, expectNew ? "a new one" : AgNone));
                            // label and poolKey are cleared before NextCase loads the next case.
                            label = null;
                            poolKey = null;
                            caseIndex++;
                            result = NextCase();
                            break;
                        default:
                            result = false;
                            break;
                    }
                    handled = true;
                    return result;
                }
                finally
                {
                    // On an exception, Dispose runs Restore when the state is -3, which is what
                    // steps 2 to 4 hold while they work.
                    if (!handled)
                    {
                        ((System.IDisposable)this).Dispose();
                    }
                }
            }
            /// <summary>
            /// Shows two 0.5 LifestealPct rows, the second limited to Subject.Spell, yields once,
            /// and resumes at step 2.
            /// </summary>
            private bool ShowRows()
            {
                Mod[] r = new Mod[2]
                {
                    new Mod(Stat.LifestealPct, 0.5f, false),
                    new Mod(Stat.LifestealPct, 0.5f, false)
                    {
                        Overs = new Subject[1]
                        {
                            Subject.Spell
                        }
                    }
                };
                SelfTest.Rows(r);
                current = SelfTest.W(0.4f);
                state = 2;
                return true;
            }
            /// <summary>
            /// Loads the next case into fields, replaces the dummy, and yields toward step 3. After
            /// the last case it restores and returns false to finish.
            /// </summary>
            private bool NextCase()
            {
                if (caseIndex < cases.Length)
                {
                    System.ValueTuple<string, Skills.SkillType, HitData.DamageTypes, string, bool> k = cases[caseIndex];
                    label = k.Item1;
                    skill = k.Item2;
                    damage = k.Item3;
                    poolKey = k.Item4;
                    expectNew = k.Item5;
                    // Health is dropped to 20% of maximum but never below 1, so it sits below full
                    // before each hit. Example: max 125 gives 25, and max 3 gives 1.
                    p.SetHealth(Mathf.Max(1f, p.GetMaxHealth() * 0.2f));
                    // The previous dummy is destroyed only when it still has a valid network view.
                    if (dummy != null && dummy.m_nview != null && dummy.m_nview.IsValid())
                    {
                        ZNetScene.instance.Destroy(dummy.gameObject);
                    }
                    dummy = SelfTest.C1029Dummy(p, 3f);
                    current = SelfTest.W(0.3f);
                    state = 3;
                    return true;
                }
                cases = null;
                Restore();
                return false;
            }
            /// <summary>
            /// Sets state -1 so a later Dispose does not restore twice. It then re-enables god
            /// mode, refills health, removes the dummy, and clears the player and the rows.
            /// </summary>
            private void Restore()
            {
                state = -1;
                p.SetGodMode(true);
                p.SetHealth(p.GetMaxHealth());
                if (dummy != null && dummy.m_nview != null && dummy.m_nview.IsValid())
                {
                    ZNetScene.instance.Destroy(dummy.gameObject);
                }
                SelfTest.Clear(p);
                // Passing an empty array clears the rows shown by ShowRows.
                SelfTest.Rows(System.Array.Empty<Mod>());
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
        private sealed partial class biw : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
        {
            /// <summary>
            /// Set by the constructor and set to -2 by Dispose.
            /// </summary>
            private int vdm;
            private object vdn;
            public Player p;
            private afs vdo;
            private afu vdp;
            private afv vdq;
            private afw vdr;
            private afx vds;
            private ItemDrop.ItemData vdt;
            private int vdu;
            private int vdv;
            private bool vdw;
            private bool vdx;
            private Vector2i vdy;
            private TombStone vdz;
            private bool vea;
            private bool veb;
            private ItemDrop.ItemData vec;
            private float ved;
            private bool vee;
            private ItemDrop.ItemData vef;
            private bool veg;
            private bool veh;
            private ItemDrop.ItemData vei;
            private ItemDrop.ItemData vej;
            private ItemDrop.ItemData vek;
            private ItemDrop.ItemData vem;
            private Vector2i ven;
            private ItemDrop.ItemData veo;
            [System.Diagnostics.DebuggerHidden]
            public biw(int a)
            {
                vdm = a;
            }
            /// <summary>
            /// Releases every reference-type field and marks the instance -2; the int, bool and
            /// Vector2i fields keep their values.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
                vdo = null;
                vdp = null;
                vdq = null;
                vdr = null;
                vds = null;
                vdt = null;
                vdz = null;
                vec = null;
                vef = null;
                vei = null;
                vej = null;
                vek = null;
                vem = null;
                veo = null;
                vdm = -2;
            }
        }
    }
}
