/*
 * Runs an in-game self-test of minion behaviour as enumerators that do one step per MoveNext call
 * and expose a value through Current between steps. In bvx, each step applies a set of passive
 * rows through SelfTest.Rows, lets time pass, then reads reserves, thrall counts, lifetimes and
 * ZDO values and hands each condition with its message to the shared checks object. Its bad
 * counter decides the closing OK line. The run forces the vanilla-summons setting off at the
 * start, and only the last step restores it along with the skill, the equipped staves and the
 * rows, so the enumerator must be driven to its end for that cleanup to happen.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class bvw : IDisposable, IEnumerator<object>, IEnumerator
        {
            object IEnumerator<object>.Current => this.abaj;

            /// <summary>
            /// Rewinding is not supported, so a fresh instance is needed to run the sequence again.
            /// </summary>
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current => this.abaj;
        }

        // Minion checks: reservation efficiency over Bone Call, lifetime ordering by staff, the Limit
        // keystone against free eitr and stamina, Deathless granted and taken away at runtime plus its
        // tooltip text, and Dead Raiser skeletons (level, MaxInstances, skill factor, follow command).
        private sealed class bvx : IDisposable, IEnumerator<object>, IEnumerator
        {
            /// <summary>
            /// Step cursor: the constructor seeds it, each case sets it to -1 while it runs and
            /// then to the next case number, and Dispose sets it to -2. Any value without a case
            /// makes MoveNext return false.
            /// </summary>
            private int state;
            private object current;
            public Player p;
            /// <summary>
            /// Shared per-run object: it carries the player, the bad counter read in the last step,
            /// the lifetimes array, and the sqn, sqo, sqp and sqq members that the steps call.
            /// </summary>
            private SelfTest.bbq checks;
            /// <summary>
            /// The setting value saved in step 0 and written back in step 25.
            /// </summary>
            private bool vanillaSummons;
            /// <summary>
            /// These three mods are built once and reused, so the same instances appear in every
            /// Rows call that re-applies them.
            /// </summary>
            private Mod eitrMod;
            private Mod staminaMod;
            private Mod deathlessMod;
            /// <summary>
            /// Bone Call reserve computed with null stats, used as the reference that both
            /// efficiency results and the thrall reserve totals are compared against.
            /// </summary>
            private float baseReserve;
            private float reserveAtPlus100;
            private float reserveAtMinus20;
            private ItemDrop.ItemData boneCallStaff;
            /// <summary>
            /// Number of thralls one cast should raise under the current stats, read just before
            /// the first cast.
            /// </summary>
            private int perCast;
            private float staminaBefore;
            private List<Character> thralls;
            /// <summary>
            /// Eitr left after draining the pool to two and a half reserves, used to derive the
            /// expected thrall count.
            /// </summary>
            private float freeEitr;
            private float castStamina;
            private float staminaLeft;
            /// <summary>
            /// Maximum eitr before the Deathless cast; the drop after the cast is compared with the
            /// reserve the thralls should hold.
            /// </summary>
            private float maxEitrBefore;
            private Character thrall;
            private MinionLife thrallLife;
            private ItemDrop.ItemData skeletonStaff;
            private List<Character> skeletons;
            private float healthBefore;

            [DebuggerHidden]
            public bvx(int a)
            {
                // Callers pass 0 to start at the first step.
                this.state = a;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Drops the references held between steps and marks the enumerator finished; it
                // does not restore the setting, skill or equipment.
                this.checks = null;
                this.eitrMod = default(Mod);
                this.staminaMod = default(Mod);
                this.deathlessMod = default(Mod);
                this.boneCallStaff = null;
                this.thralls = null;
                this.thrall = null;
                this.thrallLife = null;
                this.skeletonStaff = null;
                this.skeletons = null;
                this.state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                int num = this.state;
                switch (num)
                {
                    default:
                        return false;
                    case 0:
                        {
                            // Marking the step as running first means an exception inside the step
                            // leaves the cursor at -1, and the next MoveNext then returns false.
                            this.state = -1;
                            this.checks = new SelfTest.bbq();
                            this.checks.p = this.p;
                            SelfTest.ErrStart();

                            // The bad counter starts at zero and is read only in step 25 to decide
                            // the result line.
                            this.checks.bad = 0;
                            SelfTest.Clear(this.checks.p);

                            this.vanillaSummons = StarterStaves.VanillaSummons;

                            // The setting may be absent, and then nothing is overridden or
                            // restored. Otherwise it is forced off for the whole run and step 25
                            // writes back the value saved on the line above.
                            if (StarterStaves.VanillaSummonsSetting != null)
                            {
                                StarterStaves.VanillaSummonsSetting.Value = false;
                            }

                            // A large flat eitr pool keeps reserves from limiting the thrall count
                            // in every step except step 8, which drains eitr on purpose.
                            this.eitrMod = new Mod(Stat.MaxEitrFlat, 2500f, false)
                            {
                                Form = Form.Flat
                            };
                            this.staminaMod = new Mod(Stat.MaxStaminaFlat, 500f, false)
                            {
                                Form = Form.Flat
                            };
                            this.deathlessMod = new Mod(Stat.Deathless, 1f, false)
                            {
                                Form = Form.Flat
                            };

                            // Passing null stats gives the reserve without any passive efficiency,
                            // the baseline that the two later readings are compared against.
                            this.baseReserve = StarterStaves.ReserveOf(StarterStaves.BaseReserve("PT_StaffBoneCall"), (StatSet)null, 1);

                            SelfTest.Rows(new Mod[] { this.eitrMod, SelfTest.fzf(1f) });

                            this.current = SelfTest.W(0.5f);
                            this.state = 1;
                            return true;
                        }

                    case 1:
                        {
                            this.state = -1;
                            // Progress.Current may be null, and then null stats are passed just as
                            // for the baseline.
                            this.reserveAtPlus100 = StarterStaves.ReserveOf(StarterStaves.BaseReserve("PT_StaffBoneCall"), Progress.Current?.Stats, 1);

                            SelfTest.Rows(new Mod[] { this.eitrMod, SelfTest.fzf(-0.2f) });

                            this.current = SelfTest.W(0.5f);
                            this.state = 2;
                            return true;
                        }

                    case 2:
                        {
                            this.state = -1;
                            this.reserveAtMinus20 = StarterStaves.ReserveOf(StarterStaves.BaseReserve("PT_StaffBoneCall"), Progress.Current?.Stats, 1);

                            // Efficiency divides the reserve by one plus the bonus. With a base of
                            // 30, +100% must give 15 (30 / 2) and -20% must give 37.5 (30 / 0.8),
                            // each within 0.05.
                            this.checks.sqn(Mathf.Abs(this.reserveAtPlus100 - (this.baseReserve / 2f)) < 0.05f && Mathf.Abs(this.reserveAtMinus20 - (this.baseReserve / 0.8f)) < 0.05f, $"reservation efficiency over Minion: Bone Call holds {this.baseReserve:0.##} eitr, +100% -> {this.reserveAtPlus100:0.##} (expected {this.baseReserve / 2f:0.##}), -20% -> {this.reserveAtMinus20:0.##} (expected {this.baseReserve / 0.8f:0.##})");

                            // Expected lifetimes must rise strictly in this order, from the mod's
                            // own call staves to the vanilla staves.
                            string[] array = new string[]
                            {
                                "PT_StaffBoneCall",
                                "PT_StaffGraveCall",
                                "PT_StaffBarrowCall",
                                "PT_StaffFrostboneCall",
                                "PT_StaffWarboneCall",
                                "StaffSkeleton",
                                "StaffGreenRoots",
                                "StaffRedTroll",
                                "StaffSpiritCaller"
                            };

                            IEnumerable<string> enumerable = array;

                            // A staff without a mod call falls back to its vanilla entry, and one
                            // found in neither reads as 0, which breaks the ordering anywhere but
                            // first.
                            this.checks.lives = enumerable.Select((string id) =>
                            {
                                StarterStaves.Call call = StarterStaves.CallOf(id);

                                if (call == null)
                                {
                                    return StarterStaves.VanillaOf(id)?.Life ?? 0f;
                                }

                                return call.Life;
                            }).ToArray<float>();

                            bool flag = true;

                            // Equal neighbours count as a failure as well, because the comparison
                            // uses <=.
                            for (int i = 1; i < this.checks.lives.Length; i++)
                            {
                                if (this.checks.lives[i] <= this.checks.lives[i - 1])
                                {
                                    flag = false;
                                }
                            }
                            this.checks.sqn(flag, "lifetimes by staff: " + string.Join(SelfTest.AgComma, enumerable.Select(new Func<string, int, string>(this.checks.sqp))));
                            // The check messages label this row as Limit +2; the extra stamina
                            // lets one cast pay for every thrall.
                            SelfTest.Rows(new Mod[] { this.eitrMod, this.staminaMod, SelfTest.fze(2f) });

                            this.current = SelfTest.W(0.5f);
                            this.state = 3;
                            return true;
                        }

                    case 3:
                        this.state = -1;
                        this.checks.sqo();
                        this.boneCallStaff = SelfTest.Give(this.checks.p, "PT_StaffBoneCall");
                        // Four seconds are passed to Wield, and step 4 then adds one more wait
                        // before casting.
                        this.current = SelfTest.Wield(this.checks.p, this.boneCallStaff, 4f);
                        this.state = 4;
                        return true;

                    case 4:
                        this.state = -1;
                        this.current = SelfTest.W(1f);
                        this.state = 5;
                        return true;

                    case 5:
                        this.state = -1;
                        this.checks.sqo();

                        // Under Limit +2, one cast is expected to raise 3 thralls.
                        this.perCast = StarterStaves.PerCast(Progress.Current?.Stats);
                        this.staminaBefore = this.checks.p.GetStamina();
                        this.current = SelfTest.CastOnce(this.checks.p);
                        this.state = 6;
                        return true;

                    case 6:
                        this.state = -1;
                        this.thralls = SelfTest.Mine(this.checks.p);
                        // With a base reserve of 30, three thralls must hold 90 eitr in total,
                        // within 1.
                        this.checks.sqn(this.perCast == 3 && this.thralls.Count == 3 && Mathf.Abs(MinionReserve.Total - (this.baseReserve * 3f)) < 1f, $"Limit +2, Bone Call, one cast: {this.thralls.Count} thralls (expected 3, per cast {this.perCast}), eitr held {MinionReserve.Total:0.#} (expected {this.baseReserve * 3f:0.#}), stamina {this.staminaBefore:0} -> {this.checks.p.GetStamina():0}");
                        // Thralls are removed and the wait that follows lets the reserve be
                        // released before the rows are rebuilt.
                        SelfTest.Unsummon(this.thralls);

                        this.current = SelfTest.W(1.5f);
                        this.state = 7;
                        return true;

                    case 7:
                        this.state = -1;
                        SelfTest.Rows(new Mod[] { this.eitrMod, this.staminaMod, SelfTest.fze(2f) });

                        this.current = SelfTest.W(0.6f);
                        this.state = 8;
                        return true;

                    case 8:
                        {
                            this.state = -1;
                            // Food is recomputed and both pools are topped up so that the drain
                            // below starts from a known maximum.
                            Effects.RecomputeFood(this.checks.p);

                            this.checks.p.AddEitr(99999f);
                            this.checks.p.AddStamina(999f);

                            // Spends all but two and a half reserves of eitr, so the next cast can
                            // afford only part of the three thralls.
                            this.checks.p.UseEitr(Mathf.Max(0f, this.checks.p.GetEitr() - (this.baseReserve * 2.5f)));
                            this.freeEitr = this.checks.p.GetEitr();

                            this.current = SelfTest.CastOnce(this.checks.p);
                            this.state = 9;
                            return true;
                        }

                    case 9:
                        {
                            this.state = -1;
                            this.thralls = SelfTest.Mine(this.checks.p);

                            // With a base of 30, 75 free eitr gives floor(2.5001) = 2 expected
                            // thralls. The 0.0001 keeps a value just under a whole number from
                            // flooring down, and the cap of 3 matches the Limit +2 count.
                            int num4 = Mathf.Min(3, Mathf.FloorToInt(this.freeEitr / this.baseReserve + 0.0001f));
                            this.checks.sqn(this.thralls.Count == num4 && this.thralls.Count < 3, $"Limit +2 with {this.freeEitr:0} free eitr ({this.baseReserve:0.#} per thrall): {this.thralls.Count} thralls (expected {num4})");
                            SelfTest.Unsummon(this.thralls);

                            this.current = SelfTest.W(1.5f);
                            this.state = 10;
                            return true;
                        }

                    case 10:
                        this.state = -1;
                        SelfTest.Rows(new Mod[] { this.eitrMod, this.staminaMod, SelfTest.fze(2f) });

                        this.current = SelfTest.W(0.5f);
                        this.state = 11;
                        return true;

                    case 11:
                        {
                            this.state = -1;
                            this.checks.sqo();
                            this.castStamina = 0f;
                            // The cost is read from the staff's shared attack; with no attack it
                            // stays 0.
                            Attack shared = this.boneCallStaff.m_shared.m_attack;
                            this.castStamina = ((shared != null) ? shared.m_attackStamina : 0f);

                            // Leaves stamina for about one and a half casts, so a full set of
                            // three thralls should not be affordable.
                            this.checks.p.UseStamina(Mathf.Max(0f, this.checks.p.GetStamina() - (this.castStamina * 1.5f)));
                            this.staminaLeft = this.checks.p.GetStamina();

                            // The attack is started directly rather than through CastOnce, and the
                            // four-second wait gives it time to resolve.
                            this.checks.p.StartAttack(null, false);

                            this.current = SelfTest.W(4f);
                            this.state = 12;
                            return true;
                        }

                    case 12:
                        this.state = -1;
                        this.thralls = SelfTest.Mine(this.checks.p);
                        // Passes trivially when the staff's attack costs no stamina, since then
                        // nothing can be checked.
                        this.checks.sqn(this.castStamina <= 0f || this.thralls.Count < 3, $"Limit +2 with stamina for ~1.5 casts ({this.staminaLeft:0}, cast {this.castStamina:0}): {this.thralls.Count} thralls (expected fewer than 3)");

                        SelfTest.Unsummon(this.thralls);

                        this.current = SelfTest.W(1.5f);
                        this.state = 13;
                        return true;

                    case 13:
                        this.state = -1;
                        // Deathless is applied together with the row labelled -20% efficiency,
                        // which is why step 16 compares against reserveAtMinus20.
                        SelfTest.Rows(new Mod[] { this.eitrMod, this.deathlessMod, SelfTest.fzf(-0.2f) });

                        this.current = SelfTest.W(0.5f);
                        this.state = 14;
                        return true;

                    case 14:
                        {
                            this.state = -1;
                            this.checks.sqo();
                            List<string> list = StarterStaves.TooltipLines(this.boneCallStaff);
                            // The Bone Call tooltip must mention that the minion never withers
                            // while Deathless is active.
                            this.checks.sqn(list.Any((string l) => l.Contains("never withers")), "Deathless tooltip: " + string.Join(" | ", list));
                            this.maxEitrBefore = this.checks.p.GetMaxEitr();

                            this.current = SelfTest.CastOnce(this.checks.p);
                            this.state = 15;
                            return true;
                        }

                    case 15:
                        this.state = -1;
                        this.thralls = SelfTest.Mine(this.checks.p);
                        this.thrall = this.thralls.FirstOrDefault();
                        // Only the first thrall is followed through steps 16 and 17.
                        this.thrallLife = this.thrall != null ? this.thrall.GetComponent<MinionLife>() : null;
                        this.checks.sqn(this.thrall != null && this.thrallLife != null && this.thrallLife.Endless, $"Deathless: thrall {this.thrall != null}, endless {this.thrallLife != null && this.thrallLife.Endless}, lifetime {(this.thrallLife != null ? this.thrallLife.Life : 0f):0}");
                        // Without a thrall, the case breaks to the shared cleanup below the switch
                        // and steps 16 and 17 are skipped.
                        if (this.thrall != null)
                        {
                            this.healthBefore = this.thrall.GetHealth();
                            // The message states that Bone Call lives 15 seconds, so waiting 20
                            // seconds outlasts a normal lifetime.
                            this.current = SelfTest.W(20f);
                            this.state = 16;
                            return true;
                        }
                        break;

                    case 16:
                        this.state = -1;
                        // Needs the thrall alive, its health no more than 1 below the earlier
                        // reading, and the drop in maximum eitr equal to one -20% reserve per
                        // thrall, within 1.
                        this.checks.sqn(this.thrall != null && !this.thrall.IsDead() && this.thrall.GetHealth() >= this.healthBefore - 1f && Mathf.Abs(this.maxEitrBefore - this.checks.p.GetMaxEitr() - this.reserveAtMinus20 * this.thralls.Count) < 1f, $"Deathless after 20 s (Bone Call lives 15): alive {this.thrall != null && !this.thrall.IsDead()}, health {this.healthBefore:0} -> {(this.thrall != null ? this.thrall.GetHealth() : 0f):0}, eitr held {this.maxEitrBefore - this.checks.p.GetMaxEitr():0.#} (expected {this.reserveAtMinus20 * this.thralls.Count:0.#})");
                        // Re-applying only the eitr row takes Deathless away while the thrall is
                        // still alive.
                        SelfTest.Rows(new Mod[] { this.eitrMod });

                        this.current = SelfTest.W(2.5f);
                        this.state = 17;
                        return true;

                    case 17:
                        this.state = -1;
                        // Once the keystone is gone, the thrall must leave endless mode with a
                        // real lifetime over one second and an elapsed time under four, showing
                        // that its timer restarted rather than carrying the 20 seconds already
                        // spent.
                        this.checks.sqn(this.thrall != null && this.thrallLife != null && !this.thrallLife.Endless && this.thrallLife.Life > 1f && this.thrallLife.Elapsed < 4f, $"keystone taken away: endless {this.thrallLife != null && this.thrallLife.Endless}, lifetime {(this.thrallLife != null ? this.thrallLife.Life : 0f):0} s, elapsed {(this.thrallLife != null ? this.thrallLife.Elapsed : 0f):0.#} s (expected a fresh lifetime)");
                        // Like the no-thrall path in step 15, this falls through to the cleanup
                        // after the switch.
                        break;

                    case 18:
                        this.state = -1;
                        this.checks.p.UnequipItem(this.boneCallStaff, false);
                        // Blood Magic is raised to 100 for the Dead Raiser checks and reset in
                        // step 25.
                        this.checks.p.GetSkills().CheatRaiseSkill("bloodmagic", 100f, false);
                        SelfTest.Rows(new Mod[] { this.eitrMod, this.staminaMod, SelfTest.fze(2f) });

                        this.current = SelfTest.W(0.5f);
                        this.state = 19;
                        return true;

                    case 19:
                        this.state = -1;
                        this.checks.sqo();
                        this.skeletonStaff = SelfTest.Give(this.checks.p, "StaffSkeleton");
                        this.current = SelfTest.Wield(this.checks.p, this.skeletonStaff, 4f);
                        this.state = 20;
                        return true;

                    case 20:
                        this.state = -1;
                        this.current = SelfTest.W(1f);
                        this.state = 21;
                        return true;

                    case 21:
                        this.state = -1;
                        this.checks.sqo();
                        this.current = SelfTest.CastOnce(this.checks.p);
                        this.state = 22;
                        return true;

                    case 22:
                        this.state = -1;
                        // Eight seconds pass before the skeletons are counted.
                        this.current = SelfTest.W(8f);
                        this.state = 23;
                        return true;

                    case 23:
                        {
                            this.state = -1;
                            // The skeletons are picked out of every character in the scene by the
                            // checks object's filter.
                            this.skeletons = Character.GetAllCharacters().Where(new Func<Character, bool>(this.checks.sqq)).ToList();
                            float reserve = StarterStaves.ReserveOf(StarterStaves.BaseReserve("StaffSkeleton"), Progress.Current?.Stats, 1);
                            // Prints StarterStaves.LastCount for diagnosis only; it takes no part
                            // in the check.
                            SelfTest.Line("    sower: " + StarterStaves.LastCount);
                            // Characters without a network view or ZDO are left out, so the ZDO
                            // list can be shorter than the skeleton list.
                            List<ZDO> zdos = this.skeletons.Select((Character c) => c.GetComponent<ZNetView>()?.GetZDO()).Where((ZDO z) => z != null).ToList();
                            // -1 marks that no skeleton or ZDO was found, which fails the expected
                            // values of 0, 1 and level 1.
                            int maxInstances = zdos.Count > 0 ? zdos.Max((ZDO z) => z.GetInt(ZDOVars.s_maxInstances, 0)) : -1;
                            float skillFactor = zdos.Count > 0 ? zdos.Max((ZDO z) => z.GetFloat(ZDOVars.s_randomSkillFactor, 1f)) : -1f;
                            int level = this.skeletons.Count > 0 ? this.skeletons.Max((Character c) => c.GetLevel()) : -1;
                            // Three level-1 skeletons must hold three Dead Raiser reserves,
                            // computed with the current stats.
                            this.checks.sqn(this.skeletons.Count == 3 && level == 1 && maxInstances == 0 && Mathf.Approximately(skillFactor, 1f) && Mathf.Abs(MinionReserve.Total - reserve * 3f) < 1f, $"Dead Raiser, Blood Magic 100, Limit +2: {this.skeletons.Count} skeletons (expected 3), level {level} (expected 1), MaxInstances {maxInstances} (expected 0), skill factor {skillFactor:0.##} (expected 1), eitr held {MinionReserve.Total:0} (expected {reserve * 3f:0})");
                            foreach (Character skeleton in this.skeletons)
                            {
                                // Each skeleton receives a command from the player; one without a
                                // Tameable is skipped.
                                skeleton.GetComponent<Tameable>()?.Command(this.checks.p, false);
                            }

                            this.current = SelfTest.W(1.5f);
                            this.state = 24;
                            return true;
                        }

                    case 24:
                        {
                            this.state = -1;
                            // A destroyed Unity object compares equal to null, so this counts only
                            // skeletons that still exist and are not dead.
                            int staying = this.skeletons.Count((Character c) => c != null && !c.IsDead());
                            this.checks.sqn(staying == this.skeletons.Count, $"Dead Raiser follow command: {staying}/{this.skeletons.Count} skeletons stay");
                            SelfTest.Unsummon(this.skeletons);

                            this.current = SelfTest.W(1.5f);
                            this.state = 25;
                            return true;
                        }

                    case 25:
                        this.state = -1;
                        // Undoes the run's changes in reverse: the skill, then the staff, then the
                        // saved setting, and finally the rows are emptied.
                        this.checks.p.GetSkills().CheatResetSkill("bloodmagic");
                        this.checks.p.UnequipItem(this.skeletonStaff, false);
                        if (StarterStaves.VanillaSummonsSetting != null)
                        {
                            StarterStaves.VanillaSummonsSetting.Value = this.vanillaSummons;
                        }
                        SelfTest.Clear(this.checks.p);
                        SelfTest.Rows(new Mod[0]);
                        // Prints OK only when the bad counter is still zero, otherwise the number
                        // of problems.
                        SelfTest.Line("  minions1025: " + ((this.checks.bad == 0) ? "OK" : (this.checks.bad.ToString() + " problem(s)")));
                        // Closes the error capture opened by ErrStart in step 0 and prints what it
                        // reports.
                        SelfTest.Line("  errors: " + SelfTest.ErrStop());
                        return false;
                }
                // Shared tail reached from step 15 when no thrall exists and from step 17: it
                // removes every thrall the player still owns, then continues with the skeleton
                // checks at step 18.
                SelfTest.Unsummon(SelfTest.Mine(this.checks.p));

                this.current = SelfTest.W(1.5f);
                this.state = 18;
                return true;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.current;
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
                    return this.current;
                }
            }
        }

        private sealed partial class bvy : IDisposable, IEnumerator<object>, IEnumerator
        {
            /// <summary>
            /// Plays the same role as state in bvx: the constructor seeds it, and Dispose sets it
            /// to -2.
            /// </summary>
            private int abcy;
            private object abcz;
            public Player p;
            private SelfTest.bbr abda;
            private bool abdb;
            private Mod abdc;
            private Mod abdd;
            private float abde;
            private ItemDrop.ItemData abdf;
            private List<Character> abdg;
            private float abdh;
            private float abdi;
            private bool abdj;
            private bool abdk;
            private float abdl;
            private ItemDrop.ItemData abdm;
            private float abdn;
            private Func<int> abdo;
            private float abdp;
            private bool abdq;
            private float abdr;
            private int abds;
            private float abdt;

            [DebuggerHidden]
            public bvy(int a)
            {
                this.abcy = a;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Drops the held references and mods and marks the enumerator finished.
                this.abda = null;
                this.abdc = default(Mod);
                this.abdd = default(Mod);
                this.abdf = null;
                this.abdg = null;
                this.abdm = null;
                this.abdo = null;
                this.abcy = -2;
            }
        }
    }
}
