// Stand-in for the host game: SE_Frost (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class SE_Frost : StatusEffect
{
    public float m_minSpeedFactor = 0.4f;
    public List<ResistanceMultiplier> m_frostSlowMultipliers = new List<ResistanceMultiplier>();
    public void ModifySpeed(Character character, float speed) { }
    public void AddDamage(float damage) { }
}

public class ResistanceMultiplier
{
    public HitData.DamageModifier m_modifier;
    public float m_multiplier = 1f;
}
