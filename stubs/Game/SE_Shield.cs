// Stand-in for the host game: SE_Shield (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class SE_Shield : StatusEffect
{
    public float m_ttlPerItemLevel;
    public float m_absorbDamage = 100f;
    public float m_absorbDamagePerSkillLevel;
    public float m_absorbDamageWorldLevel;
    public float m_damage;
    public float m_totalAbsorbDamage = 100f;
    public Skills.SkillType m_levelUpSkillOnBreak;
    public float m_levelUpSkillFactor = 1f;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_breakEffects = new EffectList();
    public void SetLevel() { }
}
