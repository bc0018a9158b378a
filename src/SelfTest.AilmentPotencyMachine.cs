/*
 * Runs in-game self-checks for shock potency, damage-over-time ailments and alternate weapon
 * attacks as hand-written enumerators that are stepped like coroutines. Each MoveNext runs one
 * stage of checks, stores the value returned by W as its current item and sets the state number,
 * so the next stage runs only after that value has been consumed. Stages set the active rows
 * through Rows, let the game settle over the wait, then read back computed values and compare them
 * with expected numbers within a tolerance. Each outcome and its message go to fmk or fmo,
 * together with a failure counter passed by ref. Each run opens with ErrStart, and its last stage
 * prints the problem count and then ErrStop's report; Reset is unsupported, so a new instance is
 * needed for every run.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Closure state of the local checks below, as the decompiler split them out.
        private struct ly { public HarmonyLib.AccessTools.FieldRef<Character, float> stag; }
        /// <summary>
        /// Holds the failure counter for the alternate-attack run; bey resets it at start, passes
        /// it by ref to every fmo call and prints OK only if it is still zero.
        /// </summary>
        private struct ml { public int bad; }
        private sealed partial class bew : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Stage machine for the ailment run: tir selects the stage and is set to -1 while a
            /// stage executes, so a re-entrant or exhausted call falls to default and returns
            /// false.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (tir)
                {
                    default:
                        return false;
                    case 0:
                    {
                        tir = -1;
                        ErrStart();
                        tit.bad = 0;
                        // Potency's arguments are read here as base amount, extra effect and a
                        // scale; the expected results are 20% at no extra effect and 30% at +50%,
                        // which is 0.2 × 1.5.
                        float shockBase = ShockAilment.Potency(1f, 0f, 1f);
                        float shockMore = ShockAilment.Potency(1f, 0.5f, 1f);
                        fmk(fml(shockBase, 0.2f, 5e-05f), string.Format("shock base: {0:0.###}% (expected 20%)", shockBase * 100f), ref tit);
                        fmk(fml(shockMore, 0.3f, 5e-05f), string.Format("shock +50% effect: {0:0.###}% (expected 30%)", shockMore * 100f), ref tit);
                        float shockNone = ShockAilment.Potency(0f, 0f, 1f);
                        // A huge base with +200% effect must still clamp to 50%, while a zero base
                        // must give exactly zero rather than merely a small value.
                        float shockCapped = ShockAilment.Potency(1000f, 2f, 1f);
                        fmk(shockNone == 0f, string.Format("no lightning - no shock: {0:0.###}%", shockNone * 100f), ref tit);
                        fmk(fml(shockCapped, 0.5f, 0.0001f), string.Format("capped at 50%: +200% effect -> {0:0.#}%", shockCapped * 100f), ref tit);
                        List<ShockAilment.Claim> claims = new List<ShockAilment.Claim>();
                        // Claim rules traced: 30% until 3 s is accepted, 10% until 5 s is accepted
                        // because it outlasts the strong one, and 10% until 2 s is refused because
                        // it is neither stronger nor longer than what is held.
                        bool strongTaken = ShockAilment.Add(claims, new ShockAilment.Claim { Owner = 1L, Potency = 0.3f, Until = 3f }, 0f);
                        bool weakTaken = ShockAilment.Add(claims, new ShockAilment.Claim { Owner = 2L, Potency = 0.1f, Until = 5f }, 0f);
                        bool shorterTaken = ShockAilment.Add(claims, new ShockAilment.Claim { Owner = 2L, Potency = 0.1f, Until = 2f }, 0f);
                        int strongest = ShockAilment.Strongest(claims, 1f);
                        fmk(strongTaken && weakTaken && !shorterTaken && strongest >= 0 && fml(claims[strongest].Potency, 0.3f, 1e-05f) && fml(claims[strongest].Until, 3f, 1e-05f),
                            string.Format("strong 30%/3 s, weak 10%/5 s waits, weaker-and-shorter refused: acting {0:0}% until {1:0.#} s, refused {2}", ShockAilment.Acting(claims, 1f) * 100f, strongest >= 0 ? claims[strongest].Until : 0f, !shorterTaken), ref tit);
                        // At 4 s the 30% claim has expired, so the 10% claim acts; at 6 s every
                        // claim has run out and the acting potency is 0.
                        fmk(fml(ShockAilment.Acting(claims, 4f), 0.1f, 1e-05f) && ShockAilment.Acting(claims, 6f) == 0f,
                            string.Format("after the strong one runs out the weak one acts ({0:0}% at 4 s), nothing at 6 s", ShockAilment.Acting(claims, 4f) * 100f), ref tit);
                        // Two flat DoT multiplier rows: 0.2 for everything and 0.15 only for fire,
                        // so fire expects 1 + 0.2 + 0.15 = 1.35 and other subjects expect 1.2.
                        Rows(new Mod[]
                        {
                            new Mod(Stat.DamageOverTimeMultiplier, 0.2f, false) { Form = Form.Flat },
                            new Mod(Stat.DamageOverTimeMultiplier, 0.15f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Fire } }
                        });
                        // The rows take effect only after the wait, so the multiplier reads happen
                        // in the next stage.
                        tis = W(0.5f);
                        tir = 1;
                        return true;
                    }
                    case 1:
                    {
                        tir = -1;
                        float fireMultiplier = DotMultiplier.Of(p, Subject.Fire);
                        float poisonMultiplier = DotMultiplier.Of(p, Subject.Poison);
                        // Reads the multiplier straight from the current stat set by damage type,
                        // so the per-player reader and the shared reader must agree on 1.35.
                        float sharedMultiplier = DotMultiplier.Of(Progress.Current.Stats, DmgType.Fire, Subject.None);
                        // Poison is compared with ArenaFlat, which the message expects to print as
                        // 1.2, because no fire-only row applies to it.
                        fmk(fml(fireMultiplier, 1.35f, 0.001f) && fml(sharedMultiplier, 1.35f, 0.001f) && fml(poisonMultiplier, ArenaFlat, 0.001f),
                            string.Format("DoT multiplier: fire ×{0:0.###} (shared reader ×{1:0.###}), poison ×{2:0.###} (expected 1.35 / 1.35 / 1.2)", fireMultiplier, sharedMultiplier, poisonMultiplier), ref tit);
                        DamagingAilments.Prepare(Subject.Burning, null, p, 100f, null, out float burnDps, out float burnTime);
                        DamagingAilments.Prepare(Subject.Poisoning, null, p, 100f, null, out float poisonDps, out float poisonTime);
                        DamagingAilments.Prepare(Subject.Bleeding, null, p, 100f, null, out float bleedDps, out float bleedTime);
                        // Burning expects 100 × 25% × 1.35 = 33.75/s; poison's 18/s and bleeding's
                        // 24/s, divided by the 1.2 multiplier, come to 15% and 20% of the hit per
                        // second; all three last 4 s.
                        fmk(fml(burnDps, 33.75f, 0.01f) && fml(burnTime, 4f, 0.01f), string.Format("burning from a 100 fire hit: {0:0.##}/s for {1:0.##} s (expected 33.75/s for 4 s: 25% × DoT ×1.35)", burnDps, burnTime), ref tit);
                        fmk(fml(poisonDps, 18f, 0.01f) && fml(poisonTime, 4f, 0.01f), string.Format("poison from a 100 poison hit: {0:0.##}/s for {1:0.##} s (expected 18/s for 4 s)", poisonDps, poisonTime), ref tit);
                        fmk(fml(bleedDps, 24f, 0.01f) && fml(bleedTime, 4f, 0.01f), string.Format("bleeding from a 100 slash hit: {0:0.##}/s for {1:0.##} s (expected 24/s for 4 s)", bleedDps, bleedTime), ref tit);
                        // Rows are cleared here so the next stage can confirm the unmodified burn
                        // rate.
                        Rows(Array.Empty<Mod>());
                        tis = W(0.3f);
                        tir = 2;
                        return true;
                    }
                    case 2:
                    {
                        tir = -1;
                        DamagingAilments.Prepare(Subject.Burning, null, p, 100f, null, out float plainBurnDps, out _);
                        // With no rows the multiplier is 1, so the same 100 hit must give exactly
                        // 25/s.
                        fmk(fml(plainBurnDps, 25f, 0.01f), string.Format("without rows burning is 25% of the reference per second: {0:0.##}/s", plainBurnDps), ref tit);
                        List<DamagingAilments.Packet> poisons = new List<DamagingAilments.Packet>();
                        for (int n = 0; n < 3; n++)
                        {
                            // Fills attacker 1 to the stack limit of 3 with 10/s poisons.
                            DamagingAilments.Place(poisons, fmm(1L, Subject.Poisoning, 10f, 4f), 3);
                        }
                        // Place returns null when a packet is refused: a 5/s fourth stack is
                        // weaker than every held stack, while a 20/s one must replace the weakest
                        // 10/s stack and keep the count at 3.
                        DamagingAilments.Packet weaker = DamagingAilments.Place(poisons, fmm(1L, Subject.Poisoning, 5f, 4f), 3);
                        DamagingAilments.Packet stronger = DamagingAilments.Place(poisons, fmm(1L, Subject.Poisoning, 20f, 4f), 3);
                        // A different attacker has its own limit, so its 7/s poison is added and
                        // the total becomes 4.
                        DamagingAilments.Place(poisons, fmm(2L, Subject.Poisoning, 7f, 4f), 3);
                        int fromFirst = poisons.FindAll(x => x.FromId == 1L).Count;
                        bool stacksOk = fromFirst == 3 && weaker == null && stronger != null
                            && poisons.Exists(x => x.FromId == 1L && x.Dps == 20f)
                            && poisons.Count == 4;
                        fmk(stacksOk, string.Format("poison: 3 stacks per attacker ({0}), weaker 4th refused {1}, stronger 4th replaced the weakest {2}, another attacker separate (total {3})", fromFirst, weaker == null, stronger != null, poisons.Count), ref tit);
                        List<DamagingAilments.Packet> burns = new List<DamagingAilments.Packet>();
                        DamagingAilments.Place(burns, fmm(1L, Subject.Burning, 30f, 1f), 1);
                        // With a limit of 1, a weaker 10/s burn from the same attacker must not
                        // replace or refresh the 30/s burn, whose remaining time must stay at 1 s.
                        DamagingAilments.Packet refresh = DamagingAilments.Place(burns, fmm(1L, Subject.Burning, 10f, 4f), 1);
                        DamagingAilments.Place(burns, fmm(2L, Subject.Burning, 10f, 4f), 1);
                        fmk(refresh == null && burns.Count == 2 && fml(burns[0].Left, 1f, 1e-05f) && burns[0].Dps == 30f,
                            string.Format("burning: weaker from the same attacker does not refresh the strong one (left {0:0.#} s), another attacker burns independently ({1} burns)", burns[0].Left, burns.Count), ref tit);
                        // Tick sizes include 0.37 s, which does not divide 4 s evenly, so the
                        // total only matches if the last partial tick is charged for the remaining
                        // time alone.
                        foreach (float tick in new float[] { 0.1f, 0.2f, 0.5f, 0.37f })
                        {
                            DamagingAilments.Packet burn = fmm(1L, Subject.Burning, 33.75f, 4f);
                            float total = 0f;
                            int guard = 0;
                            // The guard caps the loop at 1000 steps in case Left never reaches
                            // zero.
                            while (burn.Left > 0f && guard++ < 1000)
                            {
                                DamagingAilments.Accrue(burn, tick, 1f);
                                // Owed is read and zeroed after every Accrue, so the total is the
                                // sum of per-tick amounts: 33.75/s × 4 s = 135 whatever the tick
                                // size.
                                total += burn.Owed;
                                burn.Owed = 0f;
                            }
                            fmk(fml(total, 135f, 0.01f), string.Format("tick {0:0.##} s: total {1:0.###} (expected 135 = 33.75/s × 4 s)", tick, total), ref tit);
                        }
                        // Spawns the test troll on the ground six units ahead of the player, then
                        // waits a second before it is used.
                        Vector3 spot = GroundAt(p.transform.position + Fw(p) * 6f);
                        tit.troll = Mob(p, "Troll", spot);
                        tis = W(1f);
                        tir = 3;
                        return true;
                    }
                    case 3:
                    {
                        tir = -1;
                        if (tit.troll != null)
                        {
                            ly stagger;
                            MonsterAI ai = tit.troll.GetComponent<MonsterAI>();
                            if (ai != null)
                            {
                                // The troll's AI is turned off so that it does not act while
                                // damage is measured.
                                ai.enabled = false;
                            }
                            // Gives fmn a way to read the private stagger damage field on
                            // Character, carried in the ly struct by ref.
                            stagger.stag = AccessTools.FieldRefAccess<Character, float>("m_staggerDamage");
                            (float, float) before = fmn(false, ref tit, ref stagger);
                            (float, float) beforeDot = fmn(true, ref tit, ref stagger);
                            bool took = ShockAilment.Apply(tit.troll, p, 0.3f, 10f, -1);
                            float acting = ShockAilment.Current(tit.troll);
                            (float, float) after = fmn(false, ref tit, ref stagger);
                            (float, float) afterDot = fmn(true, ref tit, ref stagger);
                            // Item1 of each tuple is read as health damage and Item2 as stagger
                            // build-up; a zero baseline yields a ratio of 0, which fails the check
                            // instead of dividing by zero.
                            float hitRatio = before.Item1 > 0f ? after.Item1 / before.Item1 : 0f;
                            float staggerRatio = before.Item2 > 0f ? after.Item2 / before.Item2 : 0f;
                            float dotRatio = beforeDot.Item1 > 0f ? afterDot.Item1 / beforeDot.Item1 : 0f;
                            fmk(took && fml(acting, 0.3f, 0.0001f), string.Format("shock 30% applied to a troll: took {0}, acting {1:0.#}%", took, acting * 100f), ref tit);
                            fmk(fml(hitRatio, 1.3f, LumClipMax), string.Format("shocked: hit health damage ×{0:0.###} (expected ×1.3): {1:0.##} -> {2:0.##}", hitRatio, before.Item1, after.Item1), ref tit);
                            // Stagger must rise by 1.3 once; ×1.69 would mean the 30% shock was
                            // applied twice, which is 1.3 × 1.3.
                            fmk(fml(staggerRatio, 1.3f, LumClipMax), string.Format("shocked: stagger build-up ×{0:0.###} (expected ×1.3, not ×1.69): {1:0.##} -> {2:0.##}", staggerRatio, before.Item2, after.Item2), ref tit);
                            fmk(fml(dotRatio, 1.3f, LumClipMax), string.Format("shocked: a damage-over-time tick ×{0:0.###} (expected ×1.3)", dotRatio), ref tit);
                            // A 10% shock lasting 1 s is weaker and shorter than the 30% one
                            // lasting 10 s, so it must be refused and the acting potency must stay
                            // at 30%.
                            bool weakTook = ShockAilment.Apply(tit.troll, p, 0.1f, 1f, -1);
                            fmk(!weakTook && fml(ShockAilment.Current(tit.troll), 0.3f, 0.0001f), string.Format("a weaker, shorter shock is refused (took {0}), the 30% one still acts", weakTook), ref tit);
                            // Clears the troll's shock state before the troll is destroyed through
                            // the network scene.
                            ShockAilment.Clear(tit.troll);
                            ZNetScene.instance.Destroy(tit.troll.gameObject);
                        }
                        else
                        {
                            // If the spawn failed, this counts as a failure so the run cannot
                            // report OK.
                            fmk(false, "no troll to shock", ref tit);
                        }
                        // Prints the summary before ErrStop's error report and ends the
                        // enumeration by returning false.
                        Line("  ailments1027: " + (tit.bad == 0 ? "OK" : tit.bad.ToString() + " problem(s)"));
                        Line("  errors: " + ErrStop());
                        return false;
                    }
                }
            }

            /// <summary>
            /// Both Current getters return the last wait object set by a stage.
            /// </summary>
            object IEnumerator<object>.Current
            {
                get { return tis; }
            }

            void IEnumerator.Reset()
            {
                // Resetting is unsupported; rerunning needs a fresh instance.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                get { return tis; }
            }
        }

        /// <summary>
        /// Runs the alternate-attack check: a slam mastery row should give a sledge, and a
        /// two-handed weapon if one was given, a named secondary attack, and removing the row
        /// should take it away again.
        /// </summary>
        private sealed class bey : IEnumerator<object>, IDisposable, IEnumerator
        {
            private int state;
            private object current;
            public Player p;
            private ml checks;
            private ItemDrop.ItemData sledge;
            private ItemDrop.ItemData twoHander;

            /// <summary>
            /// The caller chooses the starting state, and it must set p before the first MoveNext.
            /// </summary>
            public bey(int state)
            {
                this.state = state;
            }

            void IDisposable.Dispose()
            {
                sledge = null;
                twoHander = null;
                // State -2 makes any later MoveNext fall through to default and return false.
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    default:
                        return false;
                    case 0:
                        state = -1;
                        ErrStart();
                        checks.bad = 0;
                        // Starts from a cleared player so the weapons given next are the ones
                        // inspected.
                        Clear(p);
                        sledge = Give(p, "SledgeIron");
                        // Falls back to a battleaxe when Give returns null for the sword; the
                        // two-hander may still end up null, which later checks allow for.
                        twoHander = Give(p, "THSwordKrom") ?? Give(p, "Battleaxe");
                        Rows(Array.Empty<Mod>());
                        current = W(0.5f);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        // The stat set is read and discarded, so this line is kept only for
                        // whatever its getter does before the baseline is logged.
                        _ = Progress.Current.Stats;
                        // Baseline with no rows: logs the applied count and each weapon's
                        // secondary attack animation, using null-conditional reads for attacks
                        // that may be missing.
                        Line(string.Format("  without: applied {0}, sledge alt {1} ({2}), sword alt {3}", AltAttacks.Applied, sledge.HaveSecondaryAttack(), sledge.m_shared.m_secondaryAttack?.m_attackAnimation, twoHander?.m_shared.m_secondaryAttack?.m_attackAnimation));
                        // Adds the MasterySlam1 row, then waits half a second before checking its
                        // effect.
                        Rows(new Mod[] { new Mod(Stat.MasterySlam1, 1f, false) });
                        current = W(0.5f);
                        state = 2;
                        return true;
                    case 2:
                    {
                        state = -1;
                        StatSet stats = Progress.Current.Stats;
                        Attack effective = AltAttacks.Effective(sledge, stats);
                        Line(string.Format("  stats has MasterySlam1 {0}; Effective(sledge) {1} {2} by {3}; applied {4}", stats.Has(Stat.MasterySlam1), effective?.m_attackAnimation, effective?.m_attackType, AltAttacks.NameOf(effective), AltAttacks.Applied));
                        // The sledge passes only if it now has a secondary attack that
                        // AltAttacks.NameOf can name, which tells a granted slam apart from a
                        // stock attack.
                        fmo(sledge.HaveSecondaryAttack() && AltAttacks.NameOf(sledge.m_shared.m_secondaryAttack) != null,
                            string.Format("with the mastery the sledge carries the slam: alt {0}, {1}, by {2}", sledge.HaveSecondaryAttack(), sledge.m_shared.m_secondaryAttack?.m_attackType, AltAttacks.NameOf(sledge.m_shared.m_secondaryAttack)), ref checks);
                        if (twoHander != null)
                        {
                            fmo(AltAttacks.NameOf(twoHander.m_shared.m_secondaryAttack) != null,
                                string.Format("{0} carries the slam: {1} by {2}", twoHander.m_shared.m_name, twoHander.m_shared.m_secondaryAttack?.m_attackType, AltAttacks.NameOf(twoHander.m_shared.m_secondaryAttack)), ref checks);
                        }
                        // Calls Refresh directly so the next stage can log whether applying the
                        // row again changes anything.
                        AltAttacks.Refresh();
                        current = W(0.2f);
                        state = 3;
                        return true;
                    }
                    case 3:
                        state = -1;
                        Line(string.Format("  after a direct Refresh(): applied {0}, sledge alt {1}", AltAttacks.Applied, sledge.HaveSecondaryAttack()));
                        // Removes all rows so the last stage can check that the slam is withdrawn.
                        Rows(Array.Empty<Mod>());
                        current = W(0.5f);
                        state = 4;
                        return true;
                    case 4:
                        state = -1;
                        // After the row is gone, the sledge must have no secondary attack and
                        // AltAttacks.Applied must be back to zero.
                        fmo(!sledge.HaveSecondaryAttack() && AltAttacks.Applied == 0, string.Format("without the mastery again: sledge alt {0}, applied {1}", sledge.HaveSecondaryAttack(), AltAttacks.Applied), ref checks);
                        Line("  alt1028: " + (checks.bad == 0 ? "OK" : checks.bad.ToString() + " problem(s)"));
                        Line("  errors: " + ErrStop());
                        return false;
                }
            }

            object IEnumerator<object>.Current
            {
                get { return current; }
            }

            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                get { return current; }
            }
        }

        private sealed partial class bfc : IEnumerator<object>, IDisposable, IEnumerator
        {
            private int state;
            private object current;
            public Player p;
            private mw checks;
            private mv scope;
            private bool flag;
            private ItemDrop.ItemData item;
            private Inventory inventory;
            private PassiveTree.UI.TreeWindow window;
            private Mod mod;
            private Node node;
            private Dictionary<ItemDrop.ItemData, Preview.Line> previews;
            private Node otherNode;
            private float time;

            public bfc(int state)
            {
                this.state = state;
            }

            void IDisposable.Dispose()
            {
                // tkk runs only when the enumerator is left in state -3 or in a suspended state
                // from 1 to 18; states 0, -1, -2 and anything above 18 skip it before the
                // references are dropped.
                if (state == -3 || (state >= 1 && state <= 18))
                {
                    tkk();
                }
                checks = null;
                item = null;
                inventory = null;
                window = null;
                // Resets mod to its default and drops every other reference the run held, so a
                // disposed instance keeps none of them.
                mod = default(Mod);
                node = null;
                previews = null;
                otherNode = null;
                // Marks the instance disposed with state -2.
                state = -2;
            }
        }
    }
}
