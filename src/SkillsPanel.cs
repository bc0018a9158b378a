/*
 * A postfix on SkillsDialog.Setup runs only when DisableVanillaSkills is on and the dialog shows
 * the local player. It walks the skill list alongside the dialog's row objects by index and
 * rewrites each row's children, found by name. Skills that SkillLimits lets grow are left as the
 * game drew them. The total-skill header is replaced last.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PassiveTree;

// With skill growth frozen, each frozen skill's row shows its kept level greyed out, the gear's bonus to that skill and an empty progress bar; the header shows the base skill level and explains the freeze.
public static class SkillsPanel
{
  [HarmonyPatch(typeof(SkillsDialog), "Setup")]
  private static class SkillsDialog_Setup
  {
    private static void Postfix(SkillsDialog __instance, Player player)
    {
      if (!Plugin.DisableVanillaSkills.Value || (UnityEngine.Object)player == (UnityEngine.Object)null || (UnityEngine.Object)player != (UnityEngine.Object)Player.m_localPlayer)
        return;
      List<Skills.Skill> skillList = ((Character)player).GetSkills().GetSkillList();
      // Rows and skills are paired by position, and the loop stops at the shorter list, so it
      // never indexes past either one.
      for (int index = 0; index < skillList.Count && index < __instance.m_elements.Count; ++index)
      {
        GameObject element = __instance.m_elements[index];
        // Skips inactive or missing rows, and skills that SkillLimits lets grow during the freeze.
        if (!((UnityEngine.Object)element == (UnityEngine.Object)null) && element.activeSelf && (skillList[index]?.m_info == null || !SkillLimits.GrowsDespiteFreeze(skillList[index].m_info.m_skill)))
        {
          float level = skillList[index].m_level;
          Transform levelText = Utils.FindChild(element.transform, "leveltext");
          if ((UnityEngine.Object)levelText != (UnityEngine.Object)null)
          {
            TMP_Text component = ((Component)levelText).GetComponent<TMP_Text>();
            if ((UnityEngine.Object)component != (UnityEngine.Object)null)
              component.text = "<color=#909090>" + ((int) level).ToString() + "</color>";
          }
          Transform bonusText = Utils.FindChild(element.transform, "bonustext");
          if ((UnityEngine.Object)bonusText != (UnityEngine.Object)null)
          {
            TMP_Text component = ((Component)bonusText).GetComponent<TMP_Text>();
            float gearBonus = Effects.GearSkill(player, skillList[index].m_info.m_skill);
            if ((UnityEngine.Object)component != (UnityEngine.Object)null)
            {
              ((Component) bonusText).gameObject.SetActive(true);
              // A non-zero bonus is floored and signed: 12.7 shows as +12, while -2.3 floors to -3
              // and shows as -3, since the minus sign comes from the number itself.
              component.text = gearBonus != 0.0 ? "<color=#7ab0d4>" + ((double) gearBonus > 0.0 ? "+" : "") + Mathf.Floor(gearBonus).ToString() + "</color> <color=#b0b0b0>" + L.Id("ui.conveniences.from-gear", "from gear") + "</color>" : "<color=#b0b0b0>" + L.Id("ui.conveniences.no-effect", "no effect") + "</color>";
            }
            else
              ((Component) bonusText).gameObject.SetActive(false);
          }
          Transform levelBar = Utils.FindChild(element.transform, "levelbar");
          if ((UnityEngine.Object)levelBar != (UnityEngine.Object)null)
          {
            GuiBar component = ((Component)levelBar).GetComponent<GuiBar>();
            // The level bar fills by level over 100; for example, level 45 fills 0.45 of the bar.
            if ((UnityEngine.Object)component != (UnityEngine.Object)null)
              component.SetValue(level / 100f);
          }
          Transform currentLevel = Utils.FindChild(element.transform, "currentlevel");
          if ((UnityEngine.Object)currentLevel != (UnityEngine.Object)null)
          {
            GuiBar component = ((Component)currentLevel).GetComponent<GuiBar>();
            // Set to zero regardless of the skill's stored progress.
            if ((UnityEngine.Object)component != (UnityEngine.Object)null)
              component.SetValue(0.0f);
          }
        }
      }
      // The header is replaced only if the dialog has it. It shows the configured BaseSkillLevel
      // truncated to an int, not a sum of skill levels.
      if (!((UnityEngine.Object)__instance.m_totalSkillText != (UnityEngine.Object)null))
        return;
      __instance.m_totalSkillText.text = "<color=orange>" + ((int) Plugin.BaseSkillLevel.Value).ToString() + "</color>  <color=#b0b0b0>" + L.Id("ui.conveniences.skills-are-frozen-the-levels", "skills are frozen: the levels are kept but give nothing, and their growth goes into the tree") + "</color>";
    }
  }
}
