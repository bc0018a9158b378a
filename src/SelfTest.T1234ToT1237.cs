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
        private static IEnumerator T1234Step(Player p)
        {
            ErrStart();
            Clear(p);
            RcRelease();

            // T12.34 - Barbed Riposte: with a shield equipped, a greydwarf takes the thorns of a late block and then of a parry,
            // once without and once with the mastery. Without it the parry response equals a block; with it the response is 250%.
            int bad = 0;
            // Local function that captures bad, so every failed check in this method raises the
            // count reported in the final line.
            void Check(string what, bool ok, string detail)
            {
                if (!ok) bad++;
                Line("  t1234 " + what + ": " + detail + (ok ? "" : "  ! FAIL"));
            }

            // The shield is equipped before the spawn so that both the block hit and the parry hit
            // below go through a shield.
            ItemDrop.ItemData s0 = Give(p, "ShieldBronzeBuckler");
            p.EquipItem(s0, true);
            yield return RcWait(0.4f);
            // spawn position in front of the player
            Vector3 fwd = Fwd(p);
            Vector3 dest = p.transform.position + fwd * 1.6f;
            // Spawn returns a list, and an empty list means nothing appeared, so the test ends
            // early with a SKIP line, after taking the shield off and stopping the error capture.
            var list = Spawn("Greydwarf", new[] { dest });
            if (list.Count == 0)
            {
                if (s0 != null) p.UnequipItem(s0, true);
                Line("  t1234 SKIP: no greydwarf; errors in log: " + ErrStop());
                yield break;
            }
            yield return RcWait(ArenaFlat);
            Still(list);
            // The mastery row applies only to Subject.ParryResponse, so it should change the parry
            // measurement and leave the block measurement alone.
            Mod mas = new(Stat.Thorns, 1.5f, true) { Overs = new[] { Subject.ParryResponse } };
            // These rows are the same in both passes, and the second pass only adds mas, so any
            // change between res[0] and res[1] comes from mas.
            var guard = new List<Mod>
            {
                new Mod(Stat.Thorns, 20f, false) { Form = Form.Flat },
                Off(Stat.ParryDoubleThorns),
                Off(Stat.ParryThorns),
                Off(Stat.ParryStunArea),
                Off(Stat.ShieldBlockThorns),
            };
            // Every array is indexed by pass: 0 is without the mastery and 1 is with it.
            float[] res = new float[2], exp = new float[2], blk = new float[2], rec = new float[2];
            bool[] hit = new bool[2];
            for (int c = 0; c < 2; c++)
            {
                Rows(Quiet(c == 0 ? guard.ToArray() : guard.Concat(new[] { mas }).ToArray()));
                yield return RcWait(0.4f);
                // Read after the wait so the stats reflect the rows just applied for this pass.
                var set = Progress.Current.Stats;
                // first a late block (parry window over, block window open) and then a parry (parry window open),
                // each against a freshly healed greydwarf starting from the same spot.
                Put(list[0], dest, p);
                list[0].SetHealth(5000f);
                yield return RcWait(ArenaBumpsMax);
                float b0 = list[0].GetHealth();
                // The final argument, 1 here and 2 below, is what separates the late-block hit
                // from the parry hit in this test.
                Take(p, list[0], 10f, 1);
                yield return RcWait(ArenaBumpsMax);
                blk[c] = b0 - list[0].GetHealth();
                // The pause separates the block from the parry, so damage from one is not counted
                // in the other's measurement.
                yield return RcWait(2.5f);
                Put(list[0], dest, p);
                list[0].SetHealth(5000f);
                yield return RcWait(ArenaBumpsMax);
                float b1 = list[0].GetHealth();
                Take(p, list[0], 10f, 2);
                // Structural assertion on the parry path itself (independent of the stat's value):
                // the 'Parry' event must have fired for this hit.
                hit[c] = Events.Since(Trigger.Parry) < 0.05f;
                yield return RcWait(ArenaBumpsMax);
                rec[c] = b1 - list[0].GetHealth();
                yield return RcWait(2.5f);
                // Mathf.Max keeps the division finite when the block did no damage. For example, a
                // block loss of 20 and a parry loss of 50 give a ratio of 2.5.
                res[c] = rec[c] / Mathf.Max(0.01f, blk[c]);
                // the expected ratio as the formulas give it: the parry response times the parry-window base
                // over the block response times the block-window base.
                exp[c] = Combat.Thorns.ResponseMultiplier(true, true, true, set) * Combat.Thorns.WindowBase(set, true) /
                         Mathf.Max(0.01f, Combat.Thorns.ResponseMultiplier(true, true, false, set) * Combat.Thorns.WindowBase(set, false));
                Line(string.Format("  t1234 {0}: thorns {1:0.#}, parry-window base {2:0.#}, block-window base {3:0.#}; ", c == 0 ? "without" : "with Barbed Riposte", Combat.Thorns.Amount(set), Combat.Thorns.WindowBase(set, true), Combat.Thorns.WindowBase(set, false))
                   + string.Format("greydwarf lost on late block {0:0.#}, on parry (parry {1}) {2:0.#}, ratio {3:0.00} (formula {4:0.00})", blk[c], B(hit[c]), rec[c], res[c], exp[c]));
                set = null;
            }

            Check("parry registered", hit[0] && hit[1], B(hit[0]) + "/" + B(hit[1]) + " (expected True/True)");
            // A block that landed no thorns would make res meaningless, so this check guards the
            // two ratio checks after it.
            Check("block thorns landed", blk[0] > 0f && blk[1] > 0f, string.Format("{0:0.#}/{1:0.#} (expected > 0)", blk[0], blk[1]));
            Check("without the mastery the parry response equals a block", Mathf.Abs(res[0] - 1f) < 0.15f, string.Format("ratio {0:0.00} (expected ~1.00)", res[0]));
            // Passing needs both the measured ratio near 2.5, with ArenaBumpsMax as the tolerance,
            // and the formula ratio within 0.05 of 2.5.
            Check("with Barbed Riposte the parry response is 250%", Mathf.Abs(res[1] - 2.5f) < ArenaBumpsMax && Mathf.Abs(exp[1] - 2.5f) < 0.05f, string.Format("measured {0:0.00}, formula {1:0.00} (expected ~2.50)", res[1], exp[1]));

            // Applying an empty set of rows removes this test's mods before the greydwarf is
            // removed and the shield is unequipped.
            Rows(Array.Empty<Mod>());
            Gone(list);
            RcRelease();
            if (s0 != null) p.UnequipItem(s0, true);
            Line(string.Format("  t1234 Barbed Riposte: {0} failed check(s); errors in log: {1}", bad, ErrStop()));
        }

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
