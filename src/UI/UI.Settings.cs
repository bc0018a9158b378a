/*
 * Shows and edits a per-skill level limit inside the settings window. Paint reads the skill's rule
 * and growth state from SkillLimits using the owner's raw skill data, then sets the row's labels,
 * colours and which controls can be clicked. Step changes the cap and passes the rule back through
 * the owner's SetSkillRule.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class SettingsWindow : MonoBehaviour
    {
        internal enum Scope { Player, World }

        private struct Item { public RectTransform Rt; public float Lead, Advance; }

        private sealed partial class SkillRowState
        {
            private Func<Skills.Skill, bool> matchesSkill;

            internal void Paint()
            {
                var rule = SkillLimits.Get(owner.SkillRaw(), s.Type);
                bool editable = SettingsWindow.SkillCanEdit();
                bool growing = SkillLimits.Growing(owner.SkillRaw(), s.Type);

                tick.enabled = growing;
                // When editing isn't allowed, the box is tinted grey and semi-transparent, and the
                // button and every stepper are disabled together.
                box.color = editable ? Color.white : new Color(0.55f, 0.55f, 0.55f, 0.75f);
                btn.interactable = editable;
                foreach (var stepper in steppers)
                    stepper.interactable = editable;

                numLabel.text = rule.Frozen
                    ? L.Id("ui.settings.skills.frozen-at", "Frozen at")
                    : L.Id("ui.settings.skills.max", "Max level");
                numLabel.color = rule.Frozen ? RefinedUI.Gold : RefinedUI.Muted;

                value.text = rule.Cap.ToString();
                // A frozen rule is shown in gold, a cap below 100 in Ink, and a cap of exactly 100
                // in Good.
                value.color = rule.Frozen ? RefinedUI.Gold : (rule.Cap < 100 ? RefinedUI.Ink : RefinedUI.Good);

                Skills skills = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkills() : null;
                string yours = "";
                if (skills != null)
                {
                    // The delegate is created once and cached in matchesSkill, so later refreshes reuse it
                    // instead of allocating a new one.
                    var own = skills.GetSkillList().FirstOrDefault(matchesSkill ?? (matchesSkill = MatchesSkill));
                    // The level is rounded down, so 12.7 shows as 12; if the player doesn't have
                    // the skill, it shows 0.
                    yours = string.Format(L.Id("ui.settings.skills.yours", "Your level {0}"),
                        Mathf.FloorToInt(own?.m_level ?? 0f));
                }

                // The order of these checks matters: a frozen rule comes first, then the growth
                // switch, then a cap below 100.
                string state;
                if (rule.Frozen)
                    state = L.Id("ui.settings.skills.state-frozen", "frozen");
                else if (!growing)
                    state = L.Id("ui.settings.skills.state-switch-frozen", "frozen by «Disable vanilla progression»");
                else if (rule.Cap < 100)
                    state = L.Id("ui.settings.skills.state-capped", "limited");
                else
                    state = L.Id("ui.settings.skills.state-free", "grows as usual");

                // The separator is added only when the player's own level line was built.
                about.text = yours.Length > 0 ? yours + "  ·  " + state : state;

                float alpha = growing ? 1f : 0.6f;
                name.color = new Color(RefinedUI.Ink.r, RefinedUI.Ink.g, RefinedUI.Ink.b, alpha);
                if (glyph != null)
                    glyph.color = new Color(1f, 1f, 1f, growing ? 1f : 0.6f);
            }

            internal bool MatchesSkill(Skills.Skill k)
            {
                // If the skill or its info is null, the lifted comparison gives false, so no match
                // is made.
                return k?.m_info?.m_skill == s.Type;
            }

            internal void Step(int delta)
            {
                var rule = SkillLimits.Get(owner.SkillRaw(), s.Type);
                // The cap is kept between 0 and 100, so 98 + 5 gives 100 and 2 − 5 gives 0.
                rule.Cap = Mathf.Clamp(rule.Cap + delta, 0, 100);
                // Step does not repaint the row itself.
                owner.SetSkillRule(s.Type, rule);
            }
        }
    }
}
