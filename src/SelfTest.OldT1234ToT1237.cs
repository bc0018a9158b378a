/*
 * Two coroutine self-tests run against a live player and log each result with Line. The first
 * equips a shield and spawns a greydwarf in front of the player. It then makes two passes, the
 * second with a thorns rule over the parry response. Each pass compares the health the greydwarf
 * loses on a parry against a late block, and checks that ratio against one computed from the
 * Thorns helpers. The second test checks the skill-limit list, then freeze, cap and clamp rules,
 * the settings window and the reset, and restores config and skill values in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.UI;
using Jotunn.Managers;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // =====================================================================
        // A50: Barbed Riposte. A shield parry multiplies its reflected
        //      thorns damage by 2.5 compared to a late block.
        // =====================================================================
        static IEnumerator t1234_BarbedRiposte(Player p)
        {
            // ErrStart begins the error count that ErrStop reports in the last log line, including
            // on the early skip path.
            ErrStart();
            Clear(p);
            RcRelease();
            vv a;
            // bad starts at zero; each gib call below receives a by ref and counts failed checks
            // into it.
            a.bad = 0;

            var bk = Give(p, "ShieldBronzeBuckler");
            p.EquipItem(bk, true);
            yield return RcWait(0.4f);

            // an attacker just in front, held still
            var fwd = Fwd(p);
            // The spawn point is 1.6 units ahead of the player along Fwd, and every hit below
            // moves the greydwarf back to it.
            var at = p.transform.position + fwd * 1.6f;
            var att = Spawn("Greydwarf", at);
            // If nothing spawns, the shield is unequipped and the coroutine ends early, so no
            // checks run.
            if (att.Count == 0) { if (bk != null) p.UnequipItem(bk, true); Line("  t1234 SKIP: no greydwarf; errors in log: " + ErrStop()); yield break; }

            yield return RcWait(ArenaFlat);
            Still(att);

            // the other shield thorns effects are switched off; each pass
            // measures one late block and one parry, 2.5 s apart.
            var riposte = new Mod(Stat.Thorns, 1.5f, true){Overs = new[]{Subject.ParryResponse}};
            // The 20 flat thorns give the late block a nonzero amount, which the block thorns
            // check needs.
            var rs = new List<Mod>{
                new Mod(Stat.Thorns, 20f){Form = Form.Flat},
                Off(Stat.ParryDoubleThorns), Off(Stat.ParryThorns),
                Off(Stat.ParryStunArea), Off(Stat.ShieldBlockThorns)
            };
            // Every array is indexed by pass: 0 runs without Barbed Riposte, 1 runs with it.
            var ratio = new float[2]; var calc = new float[2]; var blockHurt = new float[2];
            var parryHurt = new float[2]; var parried = new bool[2];

            for (int i = 0; i < 2; i++)
            {
                // The list is copied so that adding riposte on pass 1 leaves the shared rs
                // unchanged.
                var ms = new List<Mod>(rs);
                if (i == 1) ms.Add(riposte);
                Rows(Quiet(ms.ToArray()));
                yield return RcWait(0.4f);
                // Stats are read after the wait so the formula below sees the rows just applied.
                var s = Progress.Current.Stats;

                // late block
                Put(att[0], at, p);
                // Health is reset to 5000 before each hit, so the loss is measured from the same
                // start and the greydwarf survives both passes.
                att[0].SetHealth(5000f);
                yield return RcWait(0.3f);
                {
                    var hp = att[0].GetHealth();
                    // The last argument selects the kind of response: 1 here for the late block, 2
                    // below for the parry.
                    Take(p, att[0], 10f, 1);
                    yield return RcWait(0.3f);
                    blockHurt[i] = hp - att[0].GetHealth();
                }
                yield return RcWait(2.5f);

                // parry
                Put(att[0], at, p);
                att[0].SetHealth(5000f);
                yield return RcWait(0.3f);
                {
                    var hp = att[0].GetHealth();
                    Take(p, att[0], 10f, 2);
                    // The parry check runs right after Take, before the wait, so only a parry
                    // event from the last 0.05 s counts.
                    parried[i] = Events.Since(Trigger.Parry) < 0.05f;
                    yield return RcWait(0.3f);
                    parryHurt[i] = hp - att[0].GetHealth();
                }
                yield return RcWait(2.5f);

                // Max(0.01) stops a zero block loss from dividing by zero. For example, a block
                // loss of 8 and a parry loss of 20 give a ratio of 2.5.
                ratio[i] = parryHurt[i] / Mathf.Max(0.01f, blockHurt[i]);
                // the same ratio computed from the stats
                calc[i] = (Thorns.ResponseMultiplier(true, true, true, s) * Thorns.WindowBase(s, true))
                  / Mathf.Max(0.01f, Thorns.ResponseMultiplier(true, true, false, s) * Thorns.WindowBase(s, false));
                Line($"  t1234 {(i == 0 ? "without" : "with Barbed Riposte")}: thorns {Thorns.Amount(s):0.#}, parry-window base {Thorns.WindowBase(s, true):0.#}, block-window base {Thorns.WindowBase(s, false):0.#}; " +
                     $"greydwarf lost on late block {blockHurt[i]:0.#}, on parry (parry {B(parried[i])}) {parryHurt[i]:0.#}, ratio {ratio[i]:0.00} (formula {calc[i]:0.00})");
            }

            gib("parry registered", parried[0] && parried[1], B(parried[0])+"/"+B(parried[1])+" (expected True/True)", ref a);
            gib("block thorns landed", blockHurt[0] > 0 && blockHurt[1] > 0,
                $"{blockHurt[0]:0.#}/{blockHurt[1]:0.#} (expected > 0)", ref a);
            // A tolerance of 0.15 accepts ratios from 0.85 to 1.15.
            gib("without the mastery the parry response equals a block", Mathf.Abs(ratio[0]-1f) < 0.15f, $"ratio {ratio[0]:0.00} (expected ~1.00)", ref a);
            // This passes only if the measured ratio is within 0.3 of 2.5 and the formula is
            // within 0.05 of it.
            gib("with Barbed Riposte the parry response is 250%", Mathf.Abs(ratio[1]-2.5f) < 0.3f && Mathf.Abs(calc[1]-2.5f) < 0.05f,
                $"measured {ratio[1]:0.00}, formula {calc[1]:0.00} (expected ~2.50)", ref a);

            // Cleanup removes the rows, despawns the greydwarf and unequips the shield before the
            // summary line.
            Rows();
            Gone(att);
            RcRelease();
            if (bk != null) p.UnequipItem(bk, true);
            Line($"  t1234 Barbed Riposte: {a.bad} failed check(s); errors in log: {ErrStop()}");
        }
        // =====================================================================
        // A16: skill limits. Per-skill caps and freezes, the settings
        //      window and the reset.
        // =====================================================================
        static IEnumerator t1237_SkillLimits(Player p)
        {
            var c = new vw();
            ErrStart();
            int bad = 0;

            var all = SkillLimits.All();
            var vanilla = all.Count(i => i.Vanilla);
            var withArt = all.Count(i => i.Def?.m_icon != null);
            // Icons must cover at least the vanilla count. For example, 20 vanilla skills with 18
            // icons fail.
            bool listOk = vanilla >= 15 && withArt >= vanilla;
            if (!listOk) bad++;
            Line($"  t1237 list: {all.Count} skills, vanilla {vanilla}, from mods {all.Count - vanilla}, with icons {withArt} [{string.Join(", ", all.Select(i => i.Name))}] (expected vanilla >= 15, all with icons){(listOk ? "" : "  ! FAIL")}");

            var skills = p.GetSkills();
            c.skills = skills;
            // Skills.GetSkill is looked up by reflection and stored on c with the skills object.
            c.getSkill = AccessTools.Method(typeof(Skills), "GetSkill");
            var types = new[]{Skills.SkillType.Swords, Skills.SkillType.Run, Skills.SkillType.Axes};
            // The current state of each of the three skills is captured here; Item1 and Item2 are
            // written back to level and accumulator in finally.
            var orig = types.ToDictionary(t => t, c.qes);
            // The rules string and the vanilla-skills switch are saved so finally can put them
            // back.
            string rules0 = SkillLimits.Rules.Value;
            bool disable0 = Plugin.DisableVanillaSkills.Value;
            SettingsWindow settingsWin = null;
            try
            {
                Plugin.DisableVanillaSkills.Value = false;
                var sw = c.qer(Skills.SkillType.Swords);
                sw.m_level = 5f;
                // A distinct accumulator of 0.3 shows whether a raise moved the skill at all while
                // it was frozen.
                sw.m_accumulator = 0.3f;
                bool setOk = SkillLimits.Set(Skills.SkillType.Swords,
                  new SkillLimits.Rule{ Cap = 100, Frozen = true });
                yield return W(0.4f);
                for (int i = 0; i < 5; i++) skills.RaiseSkill(Skills.SkillType.Swords, 50f);
                bool frozenOk = setOk && SkillLimits.Get(Skills.SkillType.Swords).Frozen
                  && sw.m_level == 5f && Mathf.Abs(sw.m_accumulator - 0.3f) < 0.0001f;  // nothing moves while frozen
                if (!frozenOk) bad++;
                Line($"  t1237 Swords frozen (sent {setOk}, rules '{SkillLimits.Rules.Value}'): after 5 raises level {sw.m_level}, accumulator {sw.m_accumulator:0.###} (expected 5, 0.3){(frozenOk ? "" : "  ! FAIL")}");

                // raises stop at the cap
                SkillLimits.Set(Skills.SkillType.Run, new SkillLimits.Rule{ Cap = 20, Frozen = false });
                yield return W(0.4f);
                var run = c.qer(Skills.SkillType.Run);
                // Starting at 19.9, just under the cap of 20, a 1000 raise would overshoot without
                // the cap; the check accepts 19.9 to 20.
                run.m_level = 19.9f;
                run.m_accumulator = 0f;
                for (int i = 0; i < 5; i++) skills.RaiseSkill(Skills.SkillType.Run, 1000f);
                bool runOk = run.m_level <= 20f && run.m_level >= 19.9f;
                if (!runOk) bad++;
                Line($"  t1237 Run max 20 from 19.9: after 5 big raises level {run.m_level}, accumulator {run.m_accumulator:0.###} (expected 19.9..20){(runOk ? "" : "  ! FAIL")}");

                // a level above the cap drops to it
                var ax = c.qer(Skills.SkillType.Axes);
                // The level is set above the cap before the rule is sent, so the 0.4 s wait must
                // bring it down to 25.
                ax.m_level = 40f;
                ax.m_accumulator = 1f;
                SkillLimits.Set(Skills.SkillType.Axes, new SkillLimits.Rule{ Cap = 25, Frozen = true });
                yield return W(0.4f);
                bool axesOk = ax.m_level == 25f;
                if (!axesOk) bad++;
                Line($"  t1237 Axes at 40 frozen at 25: level {ax.m_level} (expected 25){(axesOk ? "" : "  ! FAIL")}");

                // the settings window, actually opened
                TreeWindow.Ensure();
                // Toggle is called only when the tree is closed, so an already open window is not
                // closed.
                if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
                yield return W(0.6f);
                SettingsWindow.Toggle(TreeWindow.Instance.Root);
                yield return W(0.4f);
                settingsWin = SettingsWindow.Instance;
                bool openOk = settingsWin != null;
                if (settingsWin != null) settingsWin.OpenSkillLimits();
                yield return W(0.5f);
                Line($"  t1237 window opened {openOk}, admin can edit {DifficultyAdmin.CanEdit} (expected True, True)");
                // Either a window that failed to open or an admin who cannot edit counts as a
                // single failure.
                if (!openOk || !DifficultyAdmin.CanEdit) bad++;
                yield return Shot("t1237-window");

                // After ResetAll the rules string must be empty and Swords must grow again from
                // the level it was frozen at.
                bool resetOk = SkillLimits.ResetAll();
                yield return W(0.4f);
                float swordsBefore = sw.m_level;
                for (int i = 0; i < 5; i++) skills.RaiseSkill(Skills.SkillType.Swords, 50f);
                bool resetWorks = resetOk && SkillLimits.Rules.Value == ""
                  && (sw.m_level > swordsBefore || sw.m_accumulator > 0.3f);   // uncapped again, grows from its level
                if (!resetWorks) bad++;
                Line($"  t1237 reset (sent {resetOk}): rules '{SkillLimits.Rules.Value}', Swords {swordsBefore} -> {sw.m_level}, accumulator {sw.m_accumulator:0.###} (expected empty, grows){(resetWorks ? "" : "  ! FAIL")}");
            }
            finally
            {
                // The saved rules are written back through DifficultyAdmin.Set only if they differ
                // from the current value.
                if (SkillLimits.Rules.Value != rules0) DifficultyAdmin.Set(SkillLimits.Rules, rules0);
                Plugin.DisableVanillaSkills.Value = disable0;
                // Each of the three skills gets back its captured level and accumulator, whatever
                // the checks did to it.
                foreach (var kv in orig)
                {
                    var sk = c.qer(kv.Key);
                    sk.m_level = kv.Value.Item1;
                    sk.m_accumulator = kv.Value.Item2;
                }
                // The null-conditional handles a settings window that never opened.
                settingsWin?.CloseSkillLimits();
                SettingsWindow.Hide();
            }
            Line($"  t1237 vanilla skill limits: {(bad == 0 ? "OK" : bad + " problem(s)")}");
            Line("  errors: " + ErrStop());
        }
    }
}
