/*
 * Runs a scripted self-test as a resumable state machine and reports the results. Class cbi steps
 * through numbered cases in MoveNext, and each case ends by putting a value in advd and returning
 * true, so whatever drives the enumerator can pause between stages. Every check goes through gdo
 * with adve passed by ref, and the closing summary reports adve.bad. Between stages the shared
 * fields carry state forward: the player, the chest armour item, the armour rating and the first
 * gdp reading. Class cbj is a second enumerator whose Dispose runs its cleanup when it is
 * abandoned part way through a stage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Loot;
using UnityEngine;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class cbi : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Each call sets advc to -1 before doing any work, so a re-entrant call lands on the
            /// default branch and returns false; the case then stores the next state number just
            /// before it yields.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (advc)
                {
                    // Covers -1 (a stage is still running) and any state past the last case, so
                    // the sequence cannot restart after it finishes.
                    default:
                        return false;
                    case 0:
                        advc = -1;
                        adve.p = p;
                        // ErrStart here pairs with ErrStop in the final stage, which prints the
                        // error count collected in between.
                        ErrStart();
                        // The problem counter is reset before any check runs, so the closing
                        // summary counts only this run.
                        adve.bad = 0;
                        Clear(adve.p);
                        Rows();
                        // The player stays in god mode during setup so that nothing can kill it.
                        // God mode is switched off only for the two armour readings in stages 3 to
                        // 5.
                        adve.p.SetGodMode(godMode: true);
                        advd = ToArena(adve.p);
                        advc = 1;
                        return true;
                    case 1:
                        {
                            advc = -1;
                            StatSet statSet = new StatSet();
                            // Both a null stat set and an empty one must give the 5% base, which
                            // shows that MinionChance handles a missing set the same as an empty
                            // one.
                            gdo(Mathf.Abs(CreatureBonuses.MinionChance(null) - 0.05f) < 1E-05f && Mathf.Abs(CreatureBonuses.MinionChance(statSet) - 0.05f) < 1E-05f, "minions have 5% base critical chance without bonuses", ref adve);
                            Subject[] obj = new Subject[] { Subject.Minion };
                            statSet.AddAll(new Mod[]
                            {
                                new Mod(Stat.CritChance, 0.3f)
                                {
                                    Form = Form.Inc,
                                    Overs = obj
                                }
                            });
                            // The 30% increase is scoped to minions and scales the base: 0.05 × (1
                            // + 0.3) = 0.065.
                            gdo(Mathf.Abs(CreatureBonuses.MinionChance(statSet) - 0.065f) < 1E-05f, "30% increased minion critical chance scales 5% to 6.5%", ref adve);
                            Subject[] obj2 = new Subject[] { Subject.Bows };
                            statSet.AddAll(new Mod[]
                            {
                                new Mod(Stat.CritChance, 1f)
                                {
                                    Form = Form.Inc,
                                    Overs = obj2
                                }
                            });
                            // A 100% increase scoped to Bows is added to the same set, and the
                            // minion chance must still be 0.065. This shows that MinionChance
                            // ignores mods that are not scoped to minions.
                            gdo(Mathf.Abs(CreatureBonuses.MinionChance(statSet) - 0.065f) < 1E-05f, "player bow critical bonuses do not affect minions", ref adve);
                            // This applies the minion critical mod to the live player. It differs
                            // from the local statSet above, which only feeds the direct
                            // MinionChance calls.
                            Rows(new Mod(Stat.CritChance, 0.3f)
                            {
                                Form = Form.Inc,
                                Overs = new Subject[1] { Subject.Minion }
                            });
                            // Stage 2 reads the player's ZDO, so control yields first, after Rows
                            // has applied the minion mod.
                            advd = W(ArenaFlat);
                            advc = 2;
                            return true;
                        }
                    case 2:
                        {
                            advc = -1;
                            // The default of -1 means a missing key fails the check; only a stored
                            // value of 0.065 passes.
                            gdo(Mathf.Abs(adve.p.m_nview.GetZDO().GetFloat(StringExtensionMethods.GetStableHashCode("pt.cb.cc.m"), -1f) - 0.065f) < 1E-05f, "minion critical chance published to native player ZDO for network owners", ref adve);
                            Rows();
                            // With a stretch of 1, the factor is 1 at 12, 0.8 at 18 and 0.2 at 28.
                            // At 50 it stays at 0.2, so the far end is clamped rather than falling
                            // further.
                            gdo(Mathf.Abs(RangedFalloff.Factor(12f, 1f) - 1f) < 0.0001f && Mathf.Abs(RangedFalloff.Factor(18f, 1f) - 0.8f) < 0.0001f && Mathf.Abs(RangedFalloff.Factor(28f, 1f) - 0.2f) < 0.0001f && Mathf.Abs(RangedFalloff.Factor(50f, 1f) - 0.2f) < 0.0001f, "t1860 real configured range landmarks: ", ref adve);
                            StatSet statSet2 = new StatSet();
                            Subject[] obj3 = new Subject[2]
                            {
                                Subject.Shooting,
                                Subject.Falloff
                            };
                            statSet2.AddAll(new Mod[]
                            {
                                new Mod(Stat.RangePct, 1f)
                                {
                                    More = true,
                                    Overs = obj3
                                }
                            });
                            // A 100% "more" range mod scoped to Shooting and Falloff is expected
                            // to give a stretch of 2. At a stretch of 2, distance 36 must give the
                            // same 0.8 that distance 18 gives at a stretch of 1.
                            float num = RangedFalloff.Stretch(statSet2);
                            gdo(Mathf.Abs(num - 2f) < 0.0001f && Mathf.Abs(RangedFalloff.Factor(36f, num) - 0.8f) < 0.0001f, "audit 34/48 Shooting+Falloff works and stretches middle point", ref adve);
                            ItemDrop.ItemData itemData = Give(adve.p, "BowFineWood");
                            ItemDrop.ItemData itemData2 = Give(adve.p, "AxeFlint");
                            // The attacks are cloned from the item definitions, and the weapon and
                            // character are set on each clone, so the scoped lookups see a real
                            // bow and a real axe.
                            Attack attack = itemData.m_shared.m_attack.Clone();
                            attack.m_weapon = itemData;
                            attack.m_character = adve.p;
                            Attack attack2 = itemData2.m_shared.m_attack.Clone();
                            attack2.m_weapon = itemData2;
                            attack2.m_character = adve.p;
                            StatSet statSet3 = new StatSet();
                            statSet3.AddAll(new Mod[]
                            {
                                new Mod(Stat.AccuracyPct, 0.1f),
                                new Mod(Stat.AccuracyPct, 0.4f)
                                {
                                    Overs = new Subject[1] { Subject.Bows }
                                }
                            });
                            // The bow attack gets the 0.1 unscoped mod plus the 0.4 bow-scoped
                            // mod, 0.5 in total, with the bow mod counted once. The axe attack
                            // must come out at LumShare instead.
                            gdo(Mathf.Abs(TamingHunting.AccuracyFactor(statSet3, attack) - 0.5f) < 0.001f && Mathf.Abs(TamingHunting.AccuracyFactor(statSet3, attack2) - LumShare) < 0.001f, "audit 1 accuracy includes bow scope once and excludes it from other weapons", ref adve);
                            // VolleySpread must be smaller for the bow, which shows that it reads
                            // the same bow-scoped accuracy.
                            gdo(ProjectileMods.VolleySpread(statSet3, attack) < ProjectileMods.VolleySpread(statSet3, attack2), "audit 1 additional projectiles use the same scoped accuracy", ref adve);
                            StatSet statSet4 = new StatSet();
                            Subject[] obj4 = new Subject[1] { Subject.Immobilize };
                            statSet4.AddAll(new Mod[]
                            {
                                new Mod(Stat.ImmobilizeChance, 0.2f),
                                new Mod(Stat.AilmentBuildPct, 0.5f)
                                {
                                    Overs = obj4
                                }
                            });
                            // A 20% chance with 50% increased build-up scoped to Immobilize gives
                            // 0.2 × 1.5 = 0.3.
                            gdo(Mathf.Abs(Immobilize.ChanceFor(null, false, statSet4, Subjects.None) - 0.3f) < 1E-05f, "immobilize increased build-up scales application chance from 20% to 30%", ref adve);
                            // The target spawns 3 units in front of the player, facing it. Its
                            // health is raised to 10000 and it is calmed so that it stays in place
                            // while Impale reads it.
                            Character character = RcSpawn("Greydwarf", adve.p.transform.position + adve.p.transform.forward * 3f, -adve.p.transform.forward);
                            character.SetMaxHealth(10000f);
                            character.SetHealth(10000f);
                            Calm(new List<Character> { character });
                            adve.p.EquipItem(itemData, triggerEquipEffects: false);
                            HitData hitData = new HitData
                            {
                                m_skill = Skills.SkillType.Bows,
                                m_ranged = true
                            };
                            // This builds a ranged Bows hit with 100 pierce, and
                            // CriticalHits.Remember records it as a non-hit before the Impale
                            // calls read it.
                            hitData.m_damage.m_pierce = 100f;
                            CriticalHits.Remember(hitData, 1f, hit: false);
                            StatSet statSet5 = new StatSet();
                            Subject[] obj5 = new Subject[2]
                            {
                                Subject.Impale,
                                Subject.Bows
                            };
                            statSet5.AddAll(new Mod[]
                            {
                                new Mod(Stat.AilmentBuildPct, 0.5f)
                                {
                                    Overs = obj5
                                },
                                new Mod(Stat.AilmentDamagePct, 0.5f)
                                {
                                    Overs = new Subject[2]
                                    {
                                        Subject.Impale,
                                        Subject.Bows
                                    }
                                }
                            });
                            // The chance is first taken with an empty stat set. The scoped set
                            // must then raise both the chance and the per-stack value by exactly
                            // 1.5 times.
                            float percent = Impale.Chance(100f, character, new StatSet(), false, 0f, hitData);
                            gdo(Mathf.Abs(Impale.Chance(100f, character, statSet5, false, 0f, hitData) - percent * 1.5f) < 1E-05f && Mathf.Abs(Impale.PerStack(statSet5, hitData, character) - Impale.PerStack(new StatSet(), null, null) * 1.5f) < 1E-05f, "impale build-up and damage read the actual bow hit context", ref adve);
                            // The target is removed through ZNetScene so that it does not carry
                            // over into the armour stages.
                            ZNetScene.instance.Destroy(character.gameObject);
                            // The equipped chest item is kept in advf, because the affix stages
                            // later write to it and read it back.
                            advf = Give(adve.p, "ArmorIronChest");
                            adve.p.EquipItem(advf, triggerEquipEffects: false);
                            // Rows here carries only the flat health mod, so the first reading in
                            // stage 3 has no armour effectiveness bonus.
                            Rows(new Mod(Stat.MaxHealthFlat, 1500f));
                            advd = W(0.5f);
                            advc = 3;
                            return true;
                        }
                    case 3:
                        advc = -1;
                        // The displayed armour is recorded before the bonus is added, for the
                        // "rating unchanged" check in stage 5.
                        advg = adve.p.GetBodyArmor();
                        adve.p.SetGodMode(godMode: false);
                        // God mode is off while gdp runs, and the result is kept in advh as the
                        // baseline.
                        advh = gdp(ref adve);
                        advd = W(0.3f);
                        advc = 4;
                        return true;
                    case 4:
                        {
                            advc = -1;
                            // The health mod is given again alongside the two 4% effectiveness
                            // mods, so the two readings differ only in armour effectiveness.
                            Rows(new Mod(Stat.MaxHealthFlat, 1500f), new Mod(Stat.EffectivenessPct, 0.04f)
                            {
                                Overs = new Subject[1] { Subject.ItemArmour }
                            }, new Mod(Stat.EffectivenessPct, 0.04f)
                            {
                                Overs = new Subject[1] { Subject.ItemArmour }
                            });
                            advd = W(0.5f);
                            advc = 5;
                            return true;
                        }
                    case 5:
                        {
                            advc = -1;
                            float num2 = gdp(ref adve);
                            adve.p.SetGodMode(godMode: true);
                            // Four things must hold: the displayed armour matches the stage 3
                            // value, both readings are positive, and the second reading is
                            // smaller.
                            gdo(Mathf.Abs(adve.p.GetBodyArmor() - advg) < 0.001f && advh > 0f && num2 > 0f && num2 < advh, "t1859 native incoming hit mitigates more; displayed rating unchanged: " + advh + " -> " + num2 + ", armour=" + advg, ref adve);
                            // Two 4% increases must add to 1.08. If they multiplied, the result
                            // would be 1.0816, which falls outside the 0.001 tolerance.
                            gdo(Mathf.Abs(ArmorEffect.Factor(PassiveTree.Progress.Current.Stats) / Tunables.Of("armor.effect") - 1.08f) < 0.001f, "t1859 increases add, not multiply each other", ref adve);
                            LootCatalog.AffixDef affixDef = LootCatalog.Find("body.armour-effectiveness");
                            ItemDrop.ItemData item = Give(adve.p, "HelmetIron");
                            ItemDrop.ItemData item2 = Give(adve.p, "ArmorTrollLeatherChest");
                            bool fits;
                            // The affix must fit the iron chest but not the iron helmet or the
                            // troll leather chest, and its lowest tier minimum must be 2.
                            if (affixDef != null && affixDef.Fits(ItemTags.Of(advf), 100) && !affixDef.Fits(ItemTags.Of(item), 100) && !affixDef.Fits(ItemTags.Of(item2), 100) && affixDef.Tiers.Min((LootCatalog.TierDef t) => t.Min) == 2f)
                            {
                                // The highest maximum is taken only over tiers that
                                // TierNames.Reserved does not exclude, and it must equal 8.
                                fits = affixDef.Tiers.Where((LootCatalog.TierDef t) => !TierNames.Reserved(t.Id)).Max((LootCatalog.TierDef t) => t.Max) == 8f;
                            }
                            else
                            {
                                fits = false;
                            }
                            gdo(fits, "t1859 rare 2–8 property limited to pure strength body armour", ref adve);
                            if (affixDef != null && affixDef.Tiers.Any((LootCatalog.TierDef t) => t.Id == "T4"))
                            {
                                // A fixed seed of 1859 makes the T4 roll the same on every run.
                                GearEnvelope.Affix affix = LootRoller.Rematerialize(affixDef, affixDef.Tiers.First((LootCatalog.TierDef t) => t.Id == "T4"), ItemTags.Of(advf), new System.Random(1859));
                                new GearEnvelope
                                {
                                    Guid = "review1859",
                                    Origin = "selftest",
                                    ItemLevel = 100,
                                    Affixes = { affix }
                                }.Write(advf);
                                // The stored string is captured so the next check can confirm that
                                // reading the envelope back leaves it unchanged.
                                string text = advf.m_customData["pt.gear"];
                                Mod mod = GearEnvelope.Of(advf).Affixes[0].ModAt(0);
                                // The upper bound is 0.080001 rather than 0.08, which allows for
                                // float rounding at the top of the range.
                                gdo(mod.Key == Stat.EffectivenessPct && mod.Overs.Contains(Subject.ItemArmour) && mod.Value >= 0.06f && mod.Value <= 0.080001f && advf.m_customData["pt.gear"] == text, "t1859 native affix roll round-trips its stat, scope and stored value unchanged", ref adve);
                            }
                            else
                            {
                                gdo(false, "t1859 native affix roll round-trips its stat, scope and stored value unchanged", ref adve);
                            }
                            // "bare-hands" and "unarmed" must resolve to the same article object,
                            // and "fists" must resolve to a different one.
                            gdo(object.ReferenceEquals(Wiki.Find("bare-hands"), Wiki.Find("unarmed")) && !object.ReferenceEquals(Wiki.Find("unarmed"), Wiki.Find("fists")), "t1863 one unarmed article; fists remains distinct", ref adve);
                            // Both unarmed kinds map to the Fists subject, while the player's
                            // unarmed weapon, resolved from hands, still reports BareHands.
                            gdo(Subjects.OfKind(WeaponKind.Unarmed) == Subject.Fists && Subjects.OfKind(WeaponKind.BareHands) == Subject.Fists && WeaponAffixes.For(adve.p.m_unarmedWeapon.m_itemData, asBow: false, fromHands: true, adve.p).Kind == WeaponKind.BareHands, "t1863 bare hands share fists scope and retain distinct bare-hand profile", ref adve);
                            Node node = Tree.Nodes["own13707"];
                            string str = NodeNames.Key(node.Name);
                            // The value returned here is passed back in the finally block, so the
                            // override is undone even if reading the title throws.
                            string original = L.TestOverride(str, "Barbed Arrows");
                            try
                            {
                                gdo(node.Title != "Barbed Arrows", "t1864 keystone title ignores a conflicting shared-name translation: " + node.Title, ref adve);
                            }
                            finally
                            {
                                L.TestOverride(str, original);
                            }
                            // The player is cleared and the rows are reset to empty before the
                            // summary, so later tests start from a clean state.
                            Clear(adve.p);
                            Rows();
                            // The summary prints "OK" when adve.bad is zero and otherwise prints
                            // the count.
                            Line("  reviewtasks534: " + ((adve.bad == 0) ? "OK" : (adve.bad + " problem(s)")));
                            Line("  errors: " + ErrStop());
                            advd = W(0.1f);
                            advc = 6;
                            return true;
                        }
                    case 6:
                        // This is the resume point after the last yield. It returns false, which
                        // ends the enumeration.
                        advc = -1;
                        return false;
                }
            }

            /// <summary>
            /// Both Current properties return advd, the value that the last completed stage stored.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return advd;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Reset is not supported. To run again, create a new instance.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return advd;
                }
            }
        }

        private sealed partial class cbj : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// advi holds the state number, and its starting value comes from the constructor.
            /// </summary>
            private int advi;

            private object advj;

            /// <summary>
            /// p is the only public field, so it is how a caller passes in the player.
            /// </summary>
            public Player p;

            private np advk;

            private List<GameObject> advl;

            private Vector3 advm;

            private Character advn;

            private int advo;

            private int advp;

            private Resurrection.Grave advq;

            private ItemDrop.ItemData advr;

            private bool advs;

            private float advt;

            private float advu;

            private float advv;

            private Resurrection.Grave advw;

            private bool advx;

            private GameObject advy;

            [System.Diagnostics.DebuggerHidden]
            public cbj(int a)
            {
                advi = a;
            }

            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
                int num = advi;
                // advz runs only when the state is -3 or between 1 and 18, which are the states
                // that need cleanup. The empty try with finally makes advz run as cleanup code.
                if (num == -3 || (num >= 1 && num <= 18))
                {
                    try
                    {
                    }
                    finally
                    {
                        advz();
                    }
                }
                // The object references are cleared so that a disposed enumerator does not keep
                // the scene objects or items alive.
                advk = null;
                advl = null;
                advn = null;
                advq = null;
                advr = null;
                advw = null;
                advy = null;
                // Setting the state to -2 marks the enumerator as disposed.
                advi = -2;
            }
        }
    }
}
