/*
 * Coroutine steps for an in-game self test, each written as a hand-built enumerator whose MoveNext
 * is called again after the driver has waited on the yielded value. cfi clears non-player objects
 * around a point over several frames and reports what it removed. cfk runs a fixed chain of checks
 * on T0 enchantments against a spawned dummy, recording each result through Ac and keeping the
 * failure count in SelfTest.acBad. cfl's Dispose runs cleanup matched to the step it stopped at.
 * The enumerators share state only through SelfTest's static members, so each run resets acBad and
 * the active rows itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class cfi : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Both Current getters return afma, the value last yielded; cfi only ever yields null,
            /// which makes a Unity coroutine wait one frame.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return afma;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return afma;
                }
            }

            /// <summary>
            /// Runs the sweep in case 0, waits two frames, recounts creatures and, if any remain,
            /// removes them again and waits two more frames before one final recount and the report
            /// line.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                // aflz is the resume point: 0 at the start, -1 while a step runs, 1 to 4 between
                // frames; any other value ends the enumeration.
                int num = aflz;
                int num2;
                int num3;
                switch (num)
                {
                    default:
                        return false;
                    case 0:
                        aflz = -1;
                        // afmb carries the centre and the squared radius by reference into every
                        // fmx call, so the square is computed once per sweep.
                        afmb.at = at;
                        afmb.r2 = radius * radius;
                        // afmc and afmd map a name to how many objects of that kind were removed,
                        // filled by Count, for creatures and player pieces.
                        afmc = new Dictionary<string, int>();
                        afmd = new Dictionary<string, int>();
                        afme = 0;
                        afmf = 0;
                        afmg = 0;
                        // ToArray takes a snapshot, so removing characters inside the loop does
                        // not change the sequence being walked.
                        foreach (Character allCharacter in Character.GetAllCharacters().ToArray())
                        {
                            // Players are never swept. The UnityEngine.Object casts make destroyed
                            // objects compare equal to null.
                            if ((UnityEngine.Object)allCharacter != (UnityEngine.Object)null && !allCharacter.IsPlayer() && fmx(allCharacter.transform.position, ref afmb))
                            {
                                GameObject gameObject = allCharacter.gameObject;
                                // A creature is counted only when Remove reports success.
                                if (Remove(gameObject))
                                {
                                    Count(afmc, gameObject);
                                }
                            }
                        }
                        foreach (Ragdoll item in UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None))
                        {
                            // Ragdolls go into afme. Projectiles and free-standing Aoe clouds
                            // share afmf.
                            if ((UnityEngine.Object)item != (UnityEngine.Object)null && fmx(item.transform.position, ref afmb) && Remove(item.gameObject))
                            {
                                int num4 = afme;
                                afme = num4 + 1;
                            }
                        }
                        foreach (Projectile item2 in UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None))
                        {
                            if ((UnityEngine.Object)item2 != (UnityEngine.Object)null && fmx(item2.transform.position, ref afmb) && Remove(item2.gameObject))
                            {
                                int num4 = afmf;
                                afmf = num4 + 1;
                            }
                        }
                        foreach (Aoe item3 in UnityEngine.Object.FindObjectsByType<Aoe>(FindObjectsSortMode.None))
                        {
                            // An Aoe attached to a Character is skipped, so effects carried by a
                            // creature or player survive.
                            if ((UnityEngine.Object)item3 != (UnityEngine.Object)null && (UnityEngine.Object)item3.GetComponentInParent<Character>() == (UnityEngine.Object)null && fmx(item3.transform.position, ref afmb) && Remove(item3.gameObject))
                            {
                                int num4 = afmf;
                                afmf = num4 + 1;
                            }
                        }
                        // Item drops and pieces are touched only when world is set.
                        if (world)
                        {
                            foreach (ItemDrop item4 in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                            {
                                // Drops held under a Character, or lacking a valid ZNetView, are
                                // skipped.
                                if ((UnityEngine.Object)item4 != (UnityEngine.Object)null && (UnityEngine.Object)item4.GetComponentInParent<Character>() == (UnityEngine.Object)null && (item4.GetComponent<ZNetView>()?.IsValid() ?? false) && fmx(item4.transform.position, ref afmb) && Remove(item4.gameObject))
                                {
                                    int num4 = afmg;
                                    afmg = num4 + 1;
                                }
                            }
                            List<Piece> list = new List<Piece>();
                            // The piece query takes the plain radius, not r2, and fills the list
                            // passed in.
                            Piece.GetAllPiecesInRadius(afmb.at, radius, list);
                            foreach (Piece item5 in list)
                            {
                                // Only pieces placed by a player and not part of a Player object
                                // are removed.
                                if ((UnityEngine.Object)item5 != (UnityEngine.Object)null && item5.IsPlacedByPlayer() && (UnityEngine.Object)item5.GetComponentInParent<Player>() == (UnityEngine.Object)null)
                                {
                                    GameObject gameObject2 = item5.gameObject;
                                    if (Remove(gameObject2))
                                    {
                                        Count(afmd, gameObject2);
                                    }
                                }
                            }
                        }
                        // Yielding null twice, through case 1, gives removals two frames to take
                        // effect before the recount.
                        afma = null;
                        aflz = 1;
                        return true;
                    case 1:
                        aflz = -1;
                        afma = null;
                        aflz = 2;
                        return true;
                    case 2:
                        {
                            aflz = -1;
                            // num2 is the number of creatures still in range. If it is 0, the code
                            // breaks straight to the report.
                            num2 = CreaturesNear(afmb.at, radius);
                            if (num2 > 0)
                            {
                                foreach (Character allCharacter2 in Character.GetAllCharacters().ToArray())
                                {
                                    if ((UnityEngine.Object)allCharacter2 != (UnityEngine.Object)null && !allCharacter2.IsPlayer() && fmx(allCharacter2.transform.position, ref afmb))
                                    {
                                        // Creatures removed in this second pass are not added to
                                        // afmc, so the reported count reflects the first pass
                                        // only.
                                        Remove(allCharacter2.gameObject);
                                    }
                                }
                                afma = null;
                                aflz = 3;
                                return true;
                            }
                            break;
                        }
                    case 3:
                        aflz = -1;
                        afma = null;
                        aflz = 4;
                        return true;
                    case 4:
                        aflz = -1;
                        // The final recount after the retry frames is reported as is, even when it
                        // is still above 0.
                        num2 = CreaturesNear(afmb.at, radius);
                        break;
                }
                // For a radius of 30 with three creatures removed, the line starts "sweep <where>
                // (30 m): removed 3 creature(s)". The drop and piece part appears only in world
                // mode, and the tail either warns how many creatures remain or says none are left.
                num3 = afmc.Values.Sum();
                Line(string.Concat("  sweep ", where, " (", radius.ToString("0"), " m): removed ", num3.ToString(), " creature(s)", Names(afmc), AgComma, afme.ToString(), " ragdoll(s), ", afmf.ToString(), " projectile(s)/cloud(s)", world ? (AgComma + afmg + " item drop(s), " + afmd.Values.Sum() + " player piece(s)" + Names(afmd)) : "", (num2 > 0) ? ("; ! " + num2 + " creature(s) still there") : "; none left"));
                return false;
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Restarting is unsupported; a fresh instance is needed for another sweep.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Steps through the T0 enchantment checks one at a time: it sets up the arena, checks the
        /// rows' data, spawns a dummy, then enables one enchantment at a time through Rows and
        /// tests it, with waits in between so the game can apply each effect.
        /// </summary>
        private sealed class cfk : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// state is 0 before the first step, -1 while a step runs, 1 to 21 between steps and -2
            /// after Dispose, which the default branch turns into a finished enumeration.
            /// </summary>
            private int state;

            private object current;

            public Player p;

            /// <summary>
            /// locals holds the player, the enchantment rows, the dummy foe and the helpers qay,
            /// qaz and qba. The checks treat the float from qaz as the damage actually taken.
            /// </summary>
            private tq locals;

            /// <summary>
            /// liquid is passed by reference to qba. Its resist field is set to
            /// Character.ApplyLiquidResistance just before the speed measurements and reset
            /// afterwards.
            /// </summary>
            private ty liquid;

            /// <summary>
            /// maxHealth is read once, before any enchantment is active, and every hit size in the
            /// Anvil and Last Breath checks is scaled from it.
            /// </summary>
            private float maxHealth;

            private bool wasHidden;

            private StatusEffect burning;

            /// <summary>
            /// firstBloods and misses are counter snapshots, so the checks measure only what the
            /// following swings add.
            /// </summary>
            private int firstBloods;

            private int misses;

            /// <summary>
            /// swing counts attacks within the current series: up to 3 for First Blood and up to 4
            /// for Rhythm.
            /// </summary>
            private int swing;

            /// <summary>
            /// away is the flat direction from the foe to the player, used to face away so the
            /// Rhythm swings can miss.
            /// </summary>
            private Vector3 away;

            private float speedWithout;

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            /// <summary>
            /// The argument becomes the starting state, normally 0.
            /// </summary>
            [DebuggerHidden]
            public cfk(int a)
            {
                state = a;
            }

            /// <summary>
            /// Drops the references and sets state to -2, so a later MoveNext returns false.
            /// </summary>
            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                this.locals = null;
                this.liquid = default(ty);
                this.burning = null;
                this.state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                switch (this.state)
                {
                    default:
                        return false;
                    case 0:
                        {
                            this.state = -1;
                            this.locals = new tq();
                            this.locals.p = this.p;
                            // ErrStart is paired with ErrStop in the final summary, and acBad is
                            // reset so the summary counts only this run's failures.
                            SelfTest.ErrStart();
                            SelfTest.acBad = 0;
                            SelfTest.Clear(this.locals.p);
                            SelfTest.Rows(Array.Empty<Mod>());
                            // The arena coroutine is yielded, so the checks begin only after it
                            // completes.
                            this.current = SelfTest.ToArena(this.locals.p);
                            this.state = 1;
                            return true;
                        }
                    case 1:
                        this.state = -1;
                        // Eleven row ids, each of which must have its own T0.
                        string[] array = new string[11]
                        {
                            "weapon.local-damage",
                            "weapon.local-attack-speed",
                            "weapon.local-crit-flat",
                            "armour.local-armour",
                            "armour.local-evasion",
                            "gear.max-health",
                            "gear.fire-resist",
                            "gear.frost-resist",
                            "gear.lightning-resist",
                            "gear.poison-resist",
                            "legs.move-speed"
                        };
                        this.locals.rows = Enchants.Rows;
                        // The ids for which locals.qay returns true are collected and reported as
                        // failures.
                        List<string> list = array.Where(this.locals.qay).ToList();
                        SelfTest.Ac(list.Count == 0, "every row has its own T0: " + string.Join(AgComma, list));
                        // Index 5 of Tiers is the T0 slot. The durability row passes only if that
                        // slot exists.
                        SelfTest.Ac(this.locals.rows.FirstOrDefault((Enchants.Row x) => x.Def.Id == "gear.durability")?.Tiers[5] != null, "durability keeps Unbreakable as T0");
                        // The check fails if any enchantment id contains one of the four
                        // whole-count chance fragments.
                        SelfTest.Ac(!this.locals.rows.Any((Enchants.Row x) => x.Def.Id.Contains("extra-projectile") || x.Def.Id.Contains("pierce-chance") || x.Def.Id.Contains("chain-chance") || x.Def.Id.Contains("ricochet-chance")), "no whole-count chance rows among enchantments");
                        string[] array2 = array;
                        foreach (string id in array2)
                        {
                            Enchants.Row row = this.locals.rows.First((Enchants.Row x) => x.Def.Id == id);
                            // First throws if an id is missing from the rows.
                            SelfTest.Line("  " + id + " T0: " + Enchants.Line(row.Owners[5], "#", false));
                        }
                        this.locals.foe = SelfTest.C1029Dummy(this.locals.p, 3f);
                        this.current = SelfTest.W(0.4f);
                        this.state = 2;
                        return true;
                    case 2:
                        this.state = -1;
                        // Without a dummy the run fails one check and stops at once, so no summary
                        // line is printed.
                        if ((UnityEngine.Object)this.locals.foe == (UnityEngine.Object)null)
                        {
                            SelfTest.Ac(cond: false, "no dummy");
                            return false;
                        }
                        maxHealth = this.locals.p.GetMaxHealth();
                        // ggo yields the mods for one stat. Rows makes them the only active ones,
                        // which isolates each enchantment under test.
                        SelfTest.Rows(SelfTest.ggo(Stat.EnchantAnvil));
                        this.current = SelfTest.W(0.2f);
                        this.state = 3;
                        return true;
                    case 3:
                        {
                            this.state = -1;
                            int anvils = EnchantZero.Anvils;
                            // With maxHealth 100, the two hits are 3 and 20 blunt. The first must
                            // take 0, and the Anvils counter must rise by exactly one over both
                            // hits; the second hit's damage is only logged.
                            float num = this.locals.qaz(new HitData.DamageTypes
                            {
                                m_blunt = maxHealth * 0.03f
                            }, HitData.HitType.EnemyHit, false);
                            float num2 = this.locals.qaz(new HitData.DamageTypes
                            {
                                m_blunt = maxHealth * 0.2f
                            }, HitData.HitType.EnemyHit, false);
                            SelfTest.Ac(num == 0f && EnchantZero.Anvils == anvils + 1, string.Format("Anvil: a 3% hit took {0:0.#}, a 20% hit passed the rule (held {1} of 2; the rune shield may take the rest, {2:0.#})", num, EnchantZero.Anvils - anvils, num2));
                            SelfTest.Rows(SelfTest.ggo(Stat.EnchantLastBreath));
                            this.current = SelfTest.W(0.2f);
                            this.state = 4;
                            return true;
                        }
                    case 4:
                        {
                            this.state = -1;
                            // Full health first, then a blunt hit of three times maximum (300 at
                            // 100 health) from the foe. It passes only if the player lives with
                            // health between LumShare and 1.1 and Saves rises by one.
                            this.p.SetHealth(maxHealth);
                            HitData hitData = new HitData
                            {
                                m_hitType = HitData.HitType.EnemyHit
                            };
                            hitData.m_damage.m_blunt = maxHealth * 3f;
                            hitData.SetAttacker(this.locals.foe);
                            int saves = EnchantZero.Saves;
                            this.p.ApplyDamage(hitData, false, false, HitData.DamageModifier.Normal);
                            SelfTest.Ac(this.p.GetHealth() >= LumShare && this.p.GetHealth() <= 1.1f && !this.p.IsDead() && EnchantZero.Saves == saves + 1, $"Last Breath: left {this.p.GetHealth():0.#} after a lethal hit");
                            // Health is restored so later checks start from full.
                            this.p.SetHealth(maxHealth);
                            SelfTest.Rows(SelfTest.ggo(Stat.EnchantAntidote));
                            this.current = SelfTest.W(0.2f);
                            this.state = 5;
                            return true;
                        }
                    case 5:
                        {
                            this.state = -1;
                            // A Poisoned hit of 8 must take at most 6.01, a cut of at least about
                            // a quarter, and Antidotes must be above 0.
                            float num3 = this.locals.qaz(new HitData.DamageTypes
                            {
                                m_damage = 8f
                            }, HitData.HitType.Poisoned, false);
                            SelfTest.Ac(EnchantZero.Antidotes > 0 && num3 <= 6.01f, $"Antidote: a poison tick of 8 took {num3:0.#}");
                            SelfTest.Rows(SelfTest.ggo(Stat.EnchantAnsweringHeat));
                            this.current = SelfTest.W(0.7f);
                            this.state = 6;
                            return true;
                        }
                    case 6:
                        this.state = -1;
                        // Only this hit passes true as the last qaz argument. The burn on the
                        // attacker is checked after a 0.3 s wait.
                        this.locals.qaz(new HitData.DamageTypes
                        {
                            m_fire = SweepRadius
                        }, HitData.HitType.EnemyHit, true);
                        this.current = SelfTest.W(0.3f);
                        this.state = 7;
                        return true;
                    case 7:
                        this.state = -1;
                        SelfTest.Ac(this.locals.foe.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning), $"Answering Heat: the attacker burns {this.locals.foe.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning)}");
                        SelfTest.Rows(SelfTest.ggo(Stat.EnchantRime));
                        this.current = SelfTest.W(0.7f);
                        this.state = 8;
                        return true;
                    case 8:
                        this.state = -1;
                        // A blunt hit under Rime, followed by a check that the attacker has the
                        // frost effect.
                        this.locals.qaz(new HitData.DamageTypes
                        {
                            m_blunt = SweepRadius
                        }, HitData.HitType.EnemyHit, false);
                        this.current = SelfTest.W(0.3f);
                        this.state = 9;
                        return true;
                    case 9:
                        this.state = -1;
                        SelfTest.Ac(this.locals.foe.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectFrost), $"Rime: the attacker is chilled {this.locals.foe.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectFrost)}");
                        SelfTest.Rows(SelfTest.ggo(Stat.EnchantGrounding));
                        this.current = SelfTest.W(0.2f);
                        this.state = 10;
                        return true;
                    case 10:
                        {
                            this.state = -1;
                            // Grounding passes when a lightning hit raises Charge and Grounded
                            // reports true for the player.
                            float charge = EnchantZero.Charge;
                            this.locals.qaz(new HitData.DamageTypes
                            {
                                m_lightning = SweepRadius
                            }, HitData.HitType.EnemyHit, false);
                            SelfTest.Ac(EnchantZero.Charge > charge && EnchantZero.Grounded(this.locals.p), $"Grounding: charge {EnchantZero.Charge:0.#}, no shock on you");
                            SelfTest.Rows(SelfTest.ggo(Stat.EnchantShade));
                            this.current = SelfTest.W(0.2f);
                            this.state = 11;
                            return true;
                        }
                    case 11:
                        this.state = -1;
                        // Evaded should put the player in ghost mode at once. After 1.3 s, state
                        // 12 expects it to have ended.
                        EnchantZero.Evaded(this.locals.foe);
                        wasHidden = this.p.InGhostMode();
                        this.current = SelfTest.W(1.3f);
                        this.state = 12;
                        return true;
                    case 12:
                        this.state = -1;
                        SelfTest.Ac(wasHidden && !this.p.InGhostMode(), $"Shade: hidden {wasHidden}, then back");
                        // The dummy's health is raised to 3000 before the burn and the sword
                        // swings.
                        this.locals.foe.SetMaxHealth(3000f);
                        this.locals.foe.SetHealth(3000f);
                        // When AddStatusEffect returns null, the existing burning effect is
                        // fetched instead.
                        burning = (this.locals.foe.GetSEMan().AddStatusEffect(SEMan.s_statusEffectBurning, resetTime: true) ?? this.locals.foe.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning));
                        this.current = SelfTest.W(0.2f);
                        this.state = 13;
                        return true;
                    case 13:
                        {
                            this.state = -1;
                            if ((UnityEngine.Object)burning != (UnityEngine.Object)null)
                            {
                                // The m_ttl before Prolong is kept, so the check needs a strictly
                                // larger value afterwards.
                                float num4 = burning.m_ttl;
                                EnchantZero.Prolong(this.locals.foe, 2f);
                                SelfTest.Ac(burning.m_ttl > num4, $"Cruel Eye: a burn lasts {num4:0.#} -> {burning.m_ttl:0.#}");
                            }
                            else
                            {
                                SelfTest.Ac(cond: false, "no burning on the dummy");
                            }
                            // Rhythm and First Blood are enabled together because one series of
                            // hits tests both.
                            SelfTest.Rows(SelfTest.ggo(Stat.EnchantRhythm), SelfTest.ggo(Stat.EnchantFirstBlood));
                            this.current = SelfTest.W(0.2f);
                            this.state = 14;
                            return true;
                        }
                    case 14:
                        {
                            this.state = -1;
                            this.locals.foe.SetHealth(this.locals.foe.GetMaxHealth());
                            // Wield is yielded with 4f, and state 15 adds a further 0.3 s before
                            // swinging.
                            ItemDrop.ItemData weapon = SelfTest.Give(this.p, "SwordIron");
                            this.current = SelfTest.Wield(this.p, weapon, 4f);
                            this.state = 15;
                            return true;
                        }
                    case 15:
                        this.state = -1;
                        this.current = SelfTest.W(0.3f);
                        this.state = 16;
                        return true;
                    case 16:
                        this.state = -1;
                        // The snapshot is taken before the first swing.
                        firstBloods = EnchantZero.FirstBloods;
                        this.swing = 0;
                        return FirstBloodStep();
                    case 17:
                        this.state = -1;
                        this.swing++;
                        return FirstBloodStep();
                    case 18:
                        this.state = -1;
                        this.p.AddStamina(999f);
                        this.p.StartAttack(null, secondaryAttack: false);
                        this.current = SelfTest.W(1.3f);
                        this.state = 19;
                        return true;
                    case 19:
                        this.state = -1;
                        this.swing++;
                        return RhythmStep();
                    case 20:
                        {
                            this.state = -1;
                            // The speed without Light Step is measured first, then Light Step is
                            // enabled and the same measurement is repeated in state 21.
                            speedWithout = this.locals.qba(ref this.liquid);
                            SelfTest.Rows(SelfTest.ggo(Stat.EnchantLightStep));
                            this.current = SelfTest.W(0.2f);
                            this.state = 21;
                            return true;
                        }
                    case 21:
                        {
                            this.state = -1;
                            float num6 = this.locals.qba(ref this.liquid);
                            // It passes when the speed without Light Step is under 4.5 and the
                            // speed with it is approximately 5.
                            SelfTest.Ac(speedWithout < 4.5f && Mathf.Approximately(num6, 5f), $"Light Step: speed 5 in water stays {num6:0.##}, without it {speedWithout:0.##}");
                            this.liquid = default(ty);
                            // The dummy is removed through ZNetScene, and the player and rows are
                            // reset before the summary.
                            ZNetScene.instance.Destroy(this.locals.foe.gameObject);
                            SelfTest.Clear(this.p);
                            SelfTest.Rows(Array.Empty<Mod>());
                            // The summary reads "OK" when acBad is 0, otherwise the failure count,
                            // followed by what ErrStop returns.
                            SelfTest.Line("  t0enchants: " + ((SelfTest.acBad == 0) ? "OK" : (SelfTest.acBad + " FAIL(s)")) + "; errors: " + SelfTest.ErrStop());
                            return false;
                        }
                }
            }

            /// <summary>
            /// Makes three swings facing the foe, each yielding 1.3 s and returning through state
            /// 17. It then checks that First Blood fired exactly once and that Rhythm is at least
            /// 3%, and starts the Rhythm series.
            /// </summary>
            private bool FirstBloodStep()
            {
                if (this.swing < 3)
                {
                    // The offset is flattened so the player faces the foe level. The player is
                    // then placed 1.4 m from the foe along that line.
                    Vector3 toFoe = this.locals.foe.transform.position - this.p.transform.position;
                    toFoe.y = 0f;
                    SelfTest.RcLook(this.p, toFoe.normalized);
                    this.p.transform.position = this.locals.foe.transform.position - toFoe.normalized * 1.4f;
                    this.p.AddStamina(999f);
                    this.p.StartAttack(null, secondaryAttack: false);
                    this.current = SelfTest.W(1.3f);
                    this.state = 17;
                    return true;
                }
                // Rhythm reads the current Progress stats, passing null when there is no current
                // progress.
                float num7 = EnchantZero.Rhythm(Progress.Current?.Stats);
                SelfTest.Ac(EnchantZero.FirstBloods - firstBloods == 1 && num7 >= 0.03f, $"First Blood fired {EnchantZero.FirstBloods - firstBloods} (1), Rhythm {num7:P0} after a series");
                misses = EnchantZero.RhythmMisses;
                // away is taken from the last standing position, pointing from the foe toward the
                // player.
                this.away = this.p.transform.position - this.locals.foe.transform.position;
                this.away.y = 0f;
                this.swing = 0;
                return RhythmStep();
            }

            /// <summary>
            /// Swings facing away from the foe until a new Rhythm miss is recorded or four swings
            /// are made. Each pass turns, waits 0.4 s, attacks in state 18, waits 1.3 s, and
            /// returns through state 19.
            /// </summary>
            private bool RhythmStep()
            {
                // The loop ends as soon as RhythmMisses changes from the snapshot.
                if (this.swing < 4 && EnchantZero.RhythmMisses == this.misses)
                {
                    SelfTest.RcLook(this.p, this.away.normalized);
                    this.current = SelfTest.W(0.4f);
                    this.state = 18;
                    return true;
                }
                // It passes only if at least one miss was recorded and Rhythm has dropped to 0.
                SelfTest.Ac(EnchantZero.RhythmMisses > this.misses && EnchantZero.Rhythm(Progress.Current?.Stats) == 0f, $"Rhythm: a miss ends the series ({EnchantZero.RhythmMisses - this.misses} misses, {EnchantZero.Rhythm(Progress.Current?.Stats):P0} left)");
                // Before the speed checks, all rows are cleared so the first measurement has no
                // enchantment active.
                this.liquid.resist = AccessTools.Method(typeof(Character), "ApplyLiquidResistance");
                SelfTest.Rows(Array.Empty<Mod>());
                this.current = SelfTest.W(0.2f);
                this.state = 20;
                return true;
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Restarting is unsupported, as in cfi.
                throw new NotSupportedException();
            }
        }

        private sealed partial class cfl : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// afmz holds the state that Dispose switches on. The constructor sets it and Dispose
            /// finally sets it to -2.
            /// </summary>
            private int afmz;

            private object afna;

            public Player p;

            private uf afnb;

            private GameObject afnc;

            private RuneMonolith afnd;

            private ZDO afne;

            private GameObject afnf;

            private int afng;

            private ZoneSystem afnh;

            private DungeonGenerator afni;

            private string afnj;

            private Teleport afnk;

            private bool afnl;

            private long afnm;

            private int afnn;

            private int afno;

            private List<Character> afnp;

            private int afnq;

            private bool afnr;

            private bool afns;

            [DebuggerHidden]
            public cfl(int a)
            {
                afmz = a;
            }

            /// <summary>
            /// Runs the cleanup tied to the state the enumerator stopped in, then clears every
            /// reference field and marks it disposed.
            /// </summary>
            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                int a = this.afmz;
                switch (a)
                {
                    case -4:
                    case -3:
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                    case 8:
                    case 9:
                    case 10:
                        try
                        {
                            // afnu runs only from states -4 and 10, before afnt.
                            if (a == -4 || a == 10)
                            {
                                this.afnu();
                            }
                        }
                        finally
                        {
                            // afnt runs for every state in this group, even if afnu throws.
                            this.afnt();
                        }
                        break;
                    case -5:
                    case 17:
                    case 18:
                    case 19:
                    case 20:
                    case 21:
                        // States -5 and 17 to 21 use afnv instead. Any other state skips straight
                        // to clearing the fields.
                        this.afnv();
                        break;
                }
                this.afnb = null;
                this.afnc = null;
                this.afnd = null;
                this.afne = null;
                this.afnf = null;
                this.afnh = null;
                this.afni = null;
                this.afnj = null;
                this.afnk = null;
                this.afnp = null;
                // -2 marks the enumerator as disposed.
                this.afmz = -2;
            }
        }
    }
}
