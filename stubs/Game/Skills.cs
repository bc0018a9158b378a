// Stand-in for the host game: Skills, a creature's skills and their levels, kept as they are raised (as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps skill levels in memory only, creating each skill the first time it is asked for.
/// </summary>
public class Skills : MonoBehaviour
{
    public Player m_player;
    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            SkillDef def = m_skills.Find(d => d.m_skill == skillType) ?? new SkillDef { m_skill = skillType };
            skill = new Skill(def);
            m_skillData[skillType] = skill;
        }
        return skill;
    }

    public List<Skill> GetSkillList() { return new List<Skill>(m_skillData.Values); }
    public float GetSkillLevel(SkillType skillType) { return skillType == SkillType.None ? 0f : GetSkill(skillType).m_level; }
    public float GetSkillFactor(SkillType skillType) { return GetSkillLevel(skillType) / 100f; }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        GetSkill(skillType).Raise(factor);
    }

    /// <summary>
    /// This stub ignores showMessage, whereas the game shows the player a message about the change.
    /// </summary>
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
            if (string.Equals(t.ToString(), name, StringComparison.OrdinalIgnoreCase)) { Skill s = GetSkill(t); s.m_level = Mathf.Clamp(s.m_level + value, 0f, 100f); }
    }

    public void CheatResetSkill(string name)
    {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
            if (string.Equals(t.ToString(), name, StringComparison.OrdinalIgnoreCase)) GetSkill(t).m_level = 0f;
    }

    public void Load() { }
    public void OnDeath() { }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += factor * (m_info != null ? m_info.m_increseStep : 1f);
            // Here one accumulated point always earns a level, whereas in the game the amount
            // needed grows as the level rises.
            if (m_accumulator < 1f) return false;
            m_level = Mathf.Min(100f, m_level + 1f);
            m_accumulator = 0f;
            return true;
        }
    }

    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Farming = 106, Crafting = 107 }

    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }
}
