/*
 * Runs an in-game combat check as a resumable enumerator: each MoveNext call executes one numbered
 * step held in vmc, stores the step to resume at, and puts the object to hand out through Current
 * in vmd. The steps form a chain of phases run in a fixed order: a sceptre damage tooltip, a smite
 * blow against a troll, shield blocks against a goblin, and extra arrows from a bow affix. Helper
 * methods close one phase and pick the first step of the next. Results go through vme.qww, and
 * Finish prints the tally from vme.bad with the output of ErrStop. bjq has the same enumerator
 * shape, with its state taken from the constructor and cleared by Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class bjm : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Every case first sets vmc to -1, so a step that throws is not entered again and the
            /// next call ends the enumeration. Returning true with vmd set hands control back, and
            /// the following call resumes at the stored vmc. Any state without a case, including -1
            /// and -2, falls to default and returns false.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (vmc)
                {
                default:
                    return false;
                case 0:
                    vmc = -1;
                    // vme holds the state shared by all phases: p, the bad counter that Finish
                    // reports, and the qww result calls.
                    vme = new agl();
                    vme.p = p;
                    // ErrStart pairs with the ErrStop call in Finish, whose result is printed as
                    // the closing errors line.
                    SelfTest.ErrStart();
                    vme.bad = 0;
                    Clear(vme.p);
                    // Rows is called with no mods at phase boundaries, and with mods only around
                    // the measurements that depend on them.
                    Rows();
                    vmd = W(0.3f);
                    vmc = 1;
                    return true;
                case 1:
                    vmc = -1;
                    vme.sc = Give(vme.p, "PT_SceptrePious");
                    // Without the sceptre, the check is recorded as failed and control jumps
                    // straight to the shield phase, so the smite phase is skipped as well.
                    if (vme.sc == null)
                    {
                        vme.qww(false, "t1554 no sceptre");
                        return BeginShield();
                    }
                    vme.p.EquipItem(vme.sc, true);
                    vmd = W(0.5f);
                    vmc = 2;
                    return true;
                case 2:
                    vmc = -1;
                    // vmg keeps the tooltip text from before the +150 Might row, so case 3 can
                    // compare it against the text read afterwards.
                    vmg = ItemTooltip.DamageProbe(vme.sc);
                    Rows(new Mod(Stat.AttrMight, 150f) { Form = Form.Flat });
                    vmd = W(0.5f);
                    vmc = 3;
                    return true;
                case 3:
                    {
                        vmc = -1;
                        string text = ItemTooltip.DamageProbe(vme.sc);
                        ValueTuple<int, int> valueTuple = fph(vmg);
                        ValueTuple<int, int> valueTuple2 = fph(text);
                        // fpi of both texts must be equal, and both ends of the fph pair must
                        // strictly increase. A range whose minimum rises while its maximum stays
                        // the same fails.
                        vme.qww(fpi(vmg) == fpi(text) && valueTuple2.Item1 > valueTuple.Item1 && valueTuple2.Item2 > valueTuple.Item2, "t1554 sceptre tooltip without / with +150 Strength: [" + vmg + "] -> [" + text + "] (expected unchanged base and bonus, growing hit range)");
                        Rows();
                        vmd = W(0.4f);
                        vmc = 4;
                        return true;
                    }
                case 4:
                    {
                        vmc = -1;
                        // The tooltip text is dropped here. vmf.qwx links the smite-phase object
                        // back to vme, so later steps reach p and qww through it.
                        vmg = null;
                        vmf = new agm();
                        vmf.qwx = vme;
                        Vector3 forward = vmf.qwx.p.transform.forward;
                        // Zeroing y and then normalizing keeps the spawn point level. For example,
                        // forward (0, 0.6, 0.8) becomes (0, 0, 0.8) and then (0, 0, 1), which
                        // places the troll 3 units straight ahead.
                        forward.y = 0f;
                        forward.Normalize();
                        vmf.troll = RcSpawn("Troll", vmf.qwx.p.transform.position + forward * 3f, -forward);
                        vmd = W(0.8f);
                        vmc = 5;
                        return true;
                    }
                case 5:
                    {
                        vmc = -1;
                        // If the troll did not spawn, EndSmite still runs, so the phase exits
                        // through state 12 like the normal path.
                        if (vmf.troll == null)
                        {
                            vmf.qwx.qww(false, "t1527 no troll");
                            return EndSmite();
                        }
                        MonsterAI monsterAI = vmf.troll.GetComponent<MonsterAI>();
                        if (monsterAI != null)
                        {
                            // The AI is disabled and health is raised to one million so the troll
                            // stays in place and survives every pass that follows.
                            monsterAI.enabled = false;
                        }
                        vmf.troll.SetMaxHealth(1000000f);
                        vmf.troll.SetHealth(1000000f);
                        // The first Creation call runs between Push and Pop with the Strike and
                        // Area tag, and the second runs after Pop, without it. The check expects
                        // Spell for the tagged call and Melee for the untagged one.
                        HitTag tag = HitContext.Push(HitTag.Strike | HitTag.Area);
                        WeaponProfile weaponProfile = WeaponAffixes.Creation(vmf.qwx.p, Skills.SkillType.Clubs, false);
                        HitContext.Pop(tag);
                        WeaponProfile weaponProfile2 = WeaponAffixes.Creation(vmf.qwx.p, Skills.SkillType.Clubs, false);
                        vmf.qwx.qww(weaponProfile.Combat == CombatCategory.Spell && weaponProfile2.Combat == CombatCategory.Melee, $"t1527 sceptre: smite blow {weaponProfile.Combat}, swing {weaponProfile2.Combat} (expected Spell, Melee)");
                        vmf.dmg = new HitData.DamageTypes
                        {
                            m_lightning = 200f
                        };
                        vmf.mults = new List<float>();
                        // These are three lists, one per pass (plain, +100% spell, +100% melee),
                        // and case 11 averages each with fpj. vmf.mults starts empty here and must
                        // hold exactly three values by case 11.
                        vmh = new List<float>();
                        vmi = new List<float>();
                        vmj = new List<float>();
                        // The same -5 flat CritChance row appears in all three passes, so the
                        // DamagePct row is the only difference between them.
                        Rows(new Mod(Stat.CritChance, -5f) { Form = Form.Flat });
                        vmd = W(0.4f);
                        vmc = 6;
                        return true;
                    }
                case 6:
                    vmc = -1;
                    // The object qwy returns for the plain list is handed out as Current, and the
                    // next call resumes at state 7.
                    vmd = vmf.qwy(vmh);
                    vmc = 7;
                    return true;
                case 7:
                    vmc = -1;
                    // This adds +100% damage scoped to Spell on top of the shared crit row.
                    Rows(new Mod(Stat.CritChance, -5f) { Form = Form.Flat }, new Mod(Stat.DamagePct, 1f)
                    {
                        Overs = new Subject[1] { Subject.Spell }
                    });
                    vmd = W(0.4f);
                    vmc = 8;
                    return true;
                case 8:
                    vmc = -1;
                    vmd = vmf.qwy(vmi);
                    vmc = 9;
                    return true;
                case 9:
                    vmc = -1;
                    // This adds +100% damage scoped to Melee for the third pass.
                    Rows(new Mod(Stat.CritChance, -5f) { Form = Form.Flat }, new Mod(Stat.DamagePct, 1f)
                    {
                        Overs = new Subject[1] { Subject.Melee }
                    });
                    vmd = W(0.4f);
                    vmc = 10;
                    return true;
                case 10:
                    vmc = -1;
                    vmd = vmf.qwy(vmj);
                    vmc = 11;
                    return true;
                case 11:
                    {
                        vmc = -1;
                        float num2 = fpj(vmh);
                        float num3 = fpj(vmi);
                        float num4 = fpj(vmj);
                        // For example, mults of 1.50, 2.50 and 1.50 pass: 2.50 - 1.50 - 1 = 0 and
                        // 1.50 - 1.50 = 0, both under 0.01. The guards in the message print 0 for
                        // any missing entry.
                        vmf.qwx.qww(vmf.mults.Count == 3 && Mathf.Abs(vmf.mults[1] - vmf.mults[0] - 1f) < 0.01f && Mathf.Abs(vmf.mults[2] - vmf.mults[0]) < 0.01f, $"t1527 smite blow damage multiplier: plain {((vmf.mults.Count > 0) ? vmf.mults[0] : 0f):0.00}, +100% spell damage {((vmf.mults.Count > 1) ? vmf.mults[1] : 0f):0.00}, +100% melee damage {((vmf.mults.Count > 2) ? vmf.mults[2] : 0f):0.00} (expected +1.00 for spell, no change for melee)");
                        // The num2 > 0 test comes first, so no ratio is taken on a zero average.
                        // For example, plain 400 and spell 600 gives x1.50, which clears the 1.3
                        // bar, while the melee ratio must stay below ArenaFlat.
                        vmf.qwx.qww(num2 > 0f && num3 / num2 > 1.3f && num4 / num2 < ArenaFlat, $"t1527 smite on a troll, average of 12: plain {num2:0}, +100% spell damage {num3:0} (x{((num2 > 0f) ? (num3 / num2) : 0f):0.00}), +100% melee damage {num4:0} (x{((num2 > 0f) ? (num4 / num2) : 0f):0.00}) (expected clearly more with spell, not with melee)");
                        // The troll is destroyed and the lists are released before EndSmite resets
                        // the rows.
                        ZNetScene.instance.Destroy(vmf.troll.gameObject);
                        vmh = null;
                        vmi = null;
                        vmj = null;
                        return EndSmite();
                    }
                case 12:
                    vmc = -1;
                    // State 12 follows the pause set by EndSmite; the smite-phase object is
                    // released before the shield phase begins.
                    vmf = null;
                    return BeginShield();
                case 13:
                    vmc = -1;
                    // The bronze buckler is preferred and the wooden shield is the fallback. vmk
                    // may stay null, and that is checked in case 15, after the spawn.
                    vmk = (GiveRaw(vme.p, "ShieldBronzeBuckler") ?? GiveRaw(vme.p, "ShieldWood"));
                    if (vmk != null)
                    {
                        vme.p.EquipItem(vmk, true);
                    }
                    vmd = W(1f);
                    vmc = 14;
                    return true;
                case 14:
                    vmc = -1;
                    vml = RcSpawn("Goblin", vme.p.transform.position + vme.p.transform.forward * 2f, -vme.p.transform.forward);
                    vmd = W(0.8f);
                    vmc = 15;
                    return true;
                case 15:
                    {
                        vmc = -1;
                        // If either the shield or the goblin is missing, the check fails, any
                        // goblin that did spawn is destroyed, and the shield checks are skipped.
                        if (vmk == null || vml == null)
                        {
                            vme.qww(false, "t1560 no shield or fuling");
                            if (vml != null)
                            {
                                ZNetScene.instance.Destroy(vml.gameObject);
                            }
                            return BeginBow();
                        }
                        MonsterAI monsterAI2 = vml.GetComponent<MonsterAI>();
                        if (monsterAI2 != null)
                        {
                            monsterAI2.enabled = false;
                        }
                        vml.SetMaxHealth(100000f);
                        vml.SetHealth(100000f);
                        // God mode is switched off for the block checks and switched back on in
                        // NextBlock once the control run ends.
                        vme.p.SetGodMode(godMode: false);
                        vme.p.AddStamina(999f);
                        // The ram push uses half the shield's block power at the current Blocking
                        // skill. For example, a block power of 40 sends a push of 20.
                        float blockPower = vmk.GetBlockPower(vme.p.GetSkillFactor(Skills.SkillType.Blocking));
                        // The counter values are taken as a baseline, so case 16 counts only the
                        // blocks and parries caused by this push.
                        vmm = Combat.BlockCount;
                        vmn = Combat.ParryCount;
                        vme.p.m_blocking = true;
                        // The block timer is reached through Traverse by field name and set to
                        // 0.05 so the push lands just after the shield was raised.
                        Traverse.Create(vme.p).Field("m_blockTimer").SetValue(0.05f);
                        vme.p.AddStamina(999f);
                        ShieldOps.TestRamHit(vme.p, vml, blockPower * 0.5f);
                        // The timer is read right after the push; case 16 expects it still within
                        // 0.001 of 0.05.
                        vmo = Traverse.Create(vme.p).Field("m_blockTimer")
                            .GetValue<float>();
                        // Setting vmd to null instead of calling W means the counters are read on
                        // the very next resume.
                        vmd = null;
                        vmc = 16;
                        return true;
                    }
                case 16:
                    {
                        vmc = -1;
                        int num5 = Combat.BlockCount - vmm;
                        int num6 = Combat.ParryCount - vmn;
                        bool flag = vml.IsStaggering();
                        vme.qww(num5 == 1 && num6 == 0 && !flag && Mathf.Abs(vmo - 0.05f) < 0.001f, $"t1560 ram push 0.05 s after raising the shield: blocks {num5}, parries {num6}, fuling staggered {flag}, block timer after {vmo:0.000} (expected 1, 0, False, 0.050 - still a block, never a parry)");
                        vmd = W(0.6f);
                        vmc = 17;
                        return true;
                    }
                case 17:
                    vmc = -1;
                    // New baselines are taken for the control run, and vmp counts the blows
                    // already dealt.
                    vmm = Combat.BlockCount;
                    vmn = Combat.ParryCount;
                    vmp = 0;
                    return NextBlock();
                case 18:
                    vmc = -1;
                    vmd = W(0.3f);
                    vmc = 19;
                    return true;
                case 19:
                    vmc = -1;
                    // vmp rises after each blow's pause, so NextBlock deals blows at vmp 0 through
                    // 5.
                    vmp++;
                    return NextBlock();
                case 20:
                    {
                        vmc = -1;
                        // The fine wood bow is preferred and the plain bow is the fallback. vmk
                        // and vml were cleared in BeginBow, so the shield and goblin are no longer
                        // referenced.
                        vmk = (GiveRaw(vme.p, "BowFineWood") ?? GiveRaw(vme.p, "Bow"));
                        if (vmk == null)
                        {
                            vme.qww(false, "t1561 no bow");
                            return Finish();
                        }
                        // The envelope gets a fresh Guid on each run. Its one suffix affix carries
                        // a +3 value, which is written to the bow before the rarity is set, the
                        // item's affixes are invalidated and the stats are recomputed.
                        GearEnvelope gearEnvelope = new GearEnvelope
                        {
                            Guid = Guid.NewGuid().ToString("N"),
                            Origin = "selftest",
                            ItemLevel = 60
                        };
                        GearEnvelope.Affix affix = new GearEnvelope.Affix
                        {
                            Def = "tree.extraarrows.w",
                            Tier = "T0",
                            Place = LootCatalog.Place.Suffix,
                            Target = LootCatalog.Target.Character
                        };
                        affix.Mods.Add(new GearEnvelope.RawMod
                        {
                            Stat = 383,
                            Form = 1,
                            Value = 3f,
                            Rolled = 3f
                        });
                        gearEnvelope.Affixes.Add(affix);
                        gearEnvelope.Write(vmk);
                        Rarity.Set(vmk, ItemRarity.Magic);
                        ItemAffixes.Invalidate(vmk);
                        Progress.Current?.RecomputeStats();
                        vmd = W(0.4f);
                        vmc = 21;
                        return true;
                    }
                case 21:
                    vmc = -1;
                    // vmn now holds the extra-shot count while the bow is only in the inventory.
                    // The same field held the parry baseline in the shield phase.
                    vmn = ProjectileMods.AdditionalShots(WeaponKind.Bows, Progress.Current?.Stats);
                    vme.p.EquipItem(vmk, true);
                    vmd = W(0.6f);
                    vmc = 22;
                    return true;
                case 22:
                    vmc = -1;
                    Progress.Current?.RecomputeStats();
                    vmd = W(0.2f);
                    vmc = 23;
                    return true;
                case 23:
                    vmc = -1;
                    // vmm holds the count while the bow is worn, read after a recompute and a
                    // pause.
                    vmm = ProjectileMods.AdditionalShots(WeaponKind.Bows, Progress.Current?.Stats);
                    vme.p.UnequipItem(vmk, triggerEquipEffects: false);
                    vmd = W(0.6f);
                    vmc = 24;
                    return true;
                case 24:
                    vmc = -1;
                    Progress.Current?.RecomputeStats();
                    vmd = W(0.2f);
                    vmc = 25;
                    return true;
                case 25:
                    {
                        vmc = -1;
                        int num7 = ProjectileMods.AdditionalShots(WeaponKind.Bows, Progress.Current?.Stats);
                        // For example, a bag count of 2, a worn count of 5 and a taken-off count
                        // of 2 pass: the tree gives at least +2, wearing the bow adds exactly 3,
                        // and removing it restores the bag value.
                        vme.qww(vmn >= 2 && vmm == vmn + 3 && num7 == vmn, $"t1561 extra arrows per bow shot - tree +2, bow with +3 lying in the bag {vmn}, worn {vmm}, taken off {num7} (expected worn = bag + 3, taken off = bag, bag >= 2)");
                        // The bow's tooltip rows are only printed for inspection; no check reads
                        // them.
                        SelfTest.Line("  t1561 bow tooltip rows: " + string.Join(" | ", ItemTooltip.AffixProbe(vmk).ToArray()));
                        return Finish();
                    }
                }
            }

            /// <summary>
            /// EndSmite closes the smite phase on both the success and the failure path by
            /// resetting the rows, setting a pause and resuming at state 12.
            /// </summary>
            private bool EndSmite()
            {
                Rows();
                vmd = W(0.3f);
                vmc = 12;
                return true;
            }

            /// <summary>
            /// BeginShield clears p and the rows, then resumes at state 13. It is reached from
            /// state 12 or directly when the sceptre is missing.
            /// </summary>
            private bool BeginShield()
            {
                Clear(vme.p);
                Rows();
                vmd = W(0.3f);
                vmc = 13;
                return true;
            }

            /// <summary>
            /// While vmp is below 6, each call re-raises the shield, sets the timer to 0.05 and
            /// refills stamina, so every blow lands 0.05 s after raising. Each blow is a 5-blunt,
            /// blockable, undodgeable hit from the goblin aimed at p's center. After six blows, at
            /// least one block is required and the parry count must equal it: six blocks with six
            /// parries pass, while six blocks with five parries fail.
            /// </summary>
            private bool NextBlock()
            {
                if (vmp < 6)
                {
                    vme.p.m_blocking = true;
                    Traverse.Create(vme.p).Field("m_blockTimer").SetValue(0.05f);
                    vme.p.AddStamina(999f);
                    HitData hitData = new HitData
                    {
                        m_point = vme.p.GetCenterPoint(),
                        m_dir = -vme.p.transform.forward,
                        m_hitType = HitData.HitType.EnemyHit,
                        m_blockable = true,
                        m_dodgeable = false
                    };
                    hitData.m_damage.m_blunt = 5f;
                    hitData.SetAttacker(vml);
                    vme.p.Damage(hitData);
                    vmd = null;
                    vmc = 18;
                    return true;
                }
                int num5 = Combat.BlockCount - vmm;
                int num6 = Combat.ParryCount - vmn;
                vme.qww(num5 > 0 && num6 == num5, $"t1560 control, six fuling blows 0.05 s after raising the shield: blocks {num5}, parries {num6} (expected every block a parry)");
                // Blocking is turned off, god mode is restored and the goblin is destroyed before
                // the bow phase reuses vmk and vml.
                vme.p.m_blocking = false;
                vme.p.SetGodMode(godMode: true);
                ZNetScene.instance.Destroy(vml.gameObject);
                return BeginBow();
            }

            /// <summary>
            /// Two separate +1 flat ExtraArrows rows give the tree's +2 that the bow check compares
            /// against.
            /// </summary>
            private bool BeginBow()
            {
                vmk = null;
                vml = null;
                Clear(vme.p);
                Rows(new Mod(Stat.ExtraArrows, 1f) { Form = Form.Flat }, new Mod(Stat.ExtraArrows, 1f) { Form = Form.Flat });
                vmd = W(0.4f);
                vmc = 20;
                return true;
            }

            /// <summary>
            /// Finish returns false to end the enumeration. It prints OK only when vme.bad is zero,
            /// and otherwise prints the number of problems.
            /// </summary>
            private bool Finish()
            {
                vmk = null;
                Clear(vme.p);
                Rows();
                SelfTest.Line("  combat1023: " + ((vme.bad == 0) ? "OK" : (vme.bad + " problem(s)")));
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                return false;
            }

            /// <summary>
            /// Returns the object stored by the last step, or null after a step that set vmd to
            /// null.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return vmd;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Reset is not supported, so running the checks again needs a new instance.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return vmd;
                }
            }
        }

		private sealed partial class bjq : IEnumerator<object>, IDisposable, IEnumerator
		{
			/// <summary>
			/// vmz holds the step that bjq resumes at. The constructor sets it and Dispose sets it
			/// to -2.
			/// </summary>
			private int vmz;

			private object vna;

			public Player p;

			private agq vnb;

			private agr vnc;

			private Character vnd;

			private SEMan vne;

			private int vnf;

			private bool vng;

			private GameObject vnh;

			private bool vni;

			private bool vnj;

			private bool vnk;

			private bool vnl;

			private GameObject vnm;

			private bool vnn;

			private float vno;

			private Gate vnp;

			private HarmonyLib.Harmony vnq;

			private float[] vnr;

			private float[] vns;

			private Vector3 vnt;

			private Vector3 vnu;

			private float vnv;

			private Vector3 vnw;

			private float vnx;

			private string vny;

			private Node vnz;

			private float voa;

			private float vob;

			private float voc;

			private float vod;
			[DebuggerHidden]
			public bjq(int state)
			{
				vmz = state;
			}
			/// <summary>
			/// Dispose drops every reference field so the held objects can be released, then sets
			/// vmz to -2, a state with no step.
			/// </summary>
			[DebuggerHidden]
			void IDisposable.Dispose()
			{
				vnb = default(agq);
				vnc = default(agr);
				vnd = null;
				vne = null;
				vnh = null;
				vnm = null;
				vnq = null;
				vnr = null;
				vns = null;
				vny = null;
				vnz = null;
				vmz = -2;
			}
		}
    }
}
