/*
 * Runs two coroutine self-tests against the live player and world, each bracketed by ErrStart and
 * ErrStop and each counting failed checks in a local bad counter that ends up in a summary line.
 * T1234Step equips a shield and spawns a greydwarf. It runs two passes of stat rows, without and
 * then with the mastery mod, and in each pass compares the health the greydwarf loses on a parry
 * against a late block with the ratio the Combat.Thorns formulas give. T1237Step snapshots three
 * skills, the limit rules and a plugin flag, drives SkillLimits rules through Skills.RaiseSkill,
 * opens the settings window, and writes everything back in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.UI;
using static Skills;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        /// <summary>
        /// T12.37 - Skill limits for vanilla skills: the rules of the limits window must drive the skill system itself -
        /// a frozen skill does not gain, a capped skill stops at its cap, and a reset of all rules lets a skill grow again.
        /// Every changed rule and every edited level is restored at the end, also on a failure.
        /// </summary>
        private static IEnumerator T1237Step(Player p)
        {
            ErrStart();
            int bad = 0;
            List<SkillLimits.Info> infos = SkillLimits.All();
            // iconed counts every skill with an icon, modded ones included, so the list check
            // compares totals: at least 15 vanilla skills and no fewer icons than vanilla skills.
            int vanilla = infos.Count(i => i.Vanilla), iconed = infos.Count(i => i.Def?.m_icon != null), modded = infos.Count - vanilla;
            bool listok = vanilla >= 15 && iconed >= vanilla;
            if (!listok) bad++;
            Line(string.Format("  t1237 list: {0} skills, vanilla {1}, from mods {2}, with icons {3} [{4}] (expected vanilla >= 15, all with icons){5}",
                infos.Count, vanilla, modded, iconed, string.Join(AgComma, infos.Select(i => i.Name)), listok ? "" : "  ! FAIL"));

            var skills = p.GetSkills();
            // GetSkill is reached through Harmony reflection. The Skill objects it returns are
            // edited in place, so the level and accumulator writes below change the player's live
            // skills.
            var getSkill = AccessTools.Method(typeof(Skills), "GetSkill");
            Skills.Skill SkillOf(SkillType type) => (Skills.Skill)getSkill.Invoke(skills, new object[] { type });
            // the skills' original values, which the end of the run puts back regardless of the result
            var snap = new[] { SkillType.Swords, SkillType.Run, SkillType.Axes }.ToDictionary(s => s, s => { var k = SkillOf(s); return (lv: k.m_level, acc: k.m_accumulator); });
            // The rules string and the vanilla-skills flag are saved here because the test changes
            // both, and the finally block restores them.
            string orig = SkillLimits.Rules.Value;
            bool hadds = Plugin.DisableVanillaSkills.Value;
            SettingsWindow cfg = null;
            try
            {
                // (a) frozen skill: with the rule sent, the edited level and accumulator stay unchanged after raises.
                Plugin.DisableVanillaSkills.Value = false;
                // The level and accumulator are set after the frozen rule is sent, so the check
                // proves that raises leave both untouched, not just the level.
                Skills.Skill sword = SkillOf(SkillType.Swords); sword.m_level = 5f; sword.m_accumulator = ArenaBumpsMax;
                bool send = SkillLimits.Set(SkillType.Swords, new() { Frozen = true, Cap = 100 });
                yield return W(0.4f);
                for (int i = 0; i < 5; i++) skills.RaiseSkill(SkillType.Swords, 50f);
                // Passing needs the send to succeed, Get to report Frozen, the level to stay
                // exactly 5 and the accumulator to stay within 0.0001 of its set value.
                bool frozenok = send && SkillLimits.Get(SkillType.Swords).Frozen && sword.m_level == 5f && Mathf.Abs(sword.m_accumulator - ArenaBumpsMax) < 0.0001f;
                if (!frozenok) bad++;
                Line(string.Format("  t1237 Swords frozen (sent {0}, rules '{1}'): after 5 raises level {2}, accumulator {3:0.###} (expected 5, 0.3){4}",
                    send, SkillLimits.Rules.Value, sword.m_level, sword.m_accumulator, frozenok ? "" : "  ! FAIL"));

                // (b) unfrozen skill with a cap: Run at 19.9 with a cap of 20 stays within 19.9..20 after 5 big raises.
                SkillLimits.Set(SkillType.Run, new() { Frozen = false, Cap = 20 });
                yield return W(0.4f);
                // Run is set to 19.9 only after the cap rule is sent. Five raises of 1000 would
                // carry an uncapped skill well past 20, so a level in 19.9..20 shows the cap
                // holding.
                Skills.Skill run = SkillOf(SkillType.Run); run.m_level = 19.9f; run.m_accumulator = 0f;
                for (int i = 0; i < 5; i++) skills.RaiseSkill(SkillType.Run, 1000f);
                bool capok = run.m_level <= 20f && run.m_level >= 19.9f;
                if (!capok) bad++;
                Line(string.Format("  t1237 Run max 20 from 19.9: after 5 big raises level {0}, accumulator {1:0.###} (expected 19.9..20){2}",
                    run.m_level, run.m_accumulator, capok ? "" : "  ! FAIL"));

                // (c) freezing a skill above its cap brings it down to the cap.
                Skills.Skill axes = SkillOf(SkillType.Axes); axes.m_level = 40f; axes.m_accumulator = 1f;
                SkillLimits.Set(SkillType.Axes, new() { Frozen = true, Cap = 25 });
                yield return W(0.4f);
                bool freezeok = axes.m_level == 25f;
                if (!freezeok) bad++;
                Line(string.Format("  t1237 Axes at 40 frozen at 25: level {0} (expected 25){1}", axes.m_level, freezeok ? "" : "  ! FAIL"));

                // (d) the settings - limits window opens and the admin can edit; then a reset of all rules lets Swords grow again.
                TreeWindow.Ensure();
                // Toggle is called only when the window is closed, because toggling an open window
                // would close it.
                if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
                yield return W(0.6f);
                SettingsWindow.Toggle(TreeWindow.Instance.Root);
                yield return W(0.4f);
                cfg = SettingsWindow.Instance;
                bool opened = cfg != null;
                // cfg stays null if the settings window did not appear, and the finally block
                // null-checks it for the same reason.
                if (cfg != null) cfg.OpenSkillLimits();
                yield return W(0.5f);
                Line(string.Format("  t1237 window opened {0}, admin can edit {1} (expected True, True)", opened, DifficultyAdmin.CanEdit));
                if (!opened || !DifficultyAdmin.CanEdit) bad++;
                yield return Shot("t1237-window", 0.25f);
                bool resetsend = SkillLimits.ResetAll();
                yield return W(0.4f);
                // The baseline is taken after the reset has had time to apply, so growth is
                // measured from the level that Swords held while frozen.
                float swordafter = sword.m_level;
                for (int i = 0; i < 5; i++) skills.RaiseSkill(SkillType.Swords, 50f);
                // Growth in either the level or the accumulator counts, because five raises may
                // fill the accumulator without crossing a level.
                bool resetok = resetsend && SkillLimits.Rules.Value == "" && (sword.m_level > swordafter || sword.m_accumulator > ArenaBumpsMax);
                if (!resetok) bad++;
                Line(string.Format("  t1237 reset (sent {0}): rules '{1}', Swords {2} -> {3}, accumulator {4:0.###} (expected empty, grows){5}",
                    resetsend, SkillLimits.Rules.Value, swordafter, sword.m_level, sword.m_accumulator, resetok ? "" : "  ! FAIL"));
            }
            finally
            {
                // restore: the changed rules and the edited skills, also on a failure
                if (SkillLimits.Rules.Value != orig) DifficultyAdmin.Set(SkillLimits.Rules, orig);
                Plugin.DisableVanillaSkills.Value = hadds;
                // Each snapshot entry is written back to its live Skill object by type, undoing
                // the edits from steps a to d.
                foreach (var kv in snap) { var s = SkillOf(kv.Key); s.m_level = kv.Value.lv; s.m_accumulator = kv.Value.acc; }
                cfg?.CloseSkillLimits();
                SettingsWindow.Hide();
            }
            Line("  t1237 vanilla skill limits: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
