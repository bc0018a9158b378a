// Stand-in for the host game: SE_Burning (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class SE_Burning : StatusEffect
{
    public bool AddFireDamage(float damage) { m_fireDamageLeft += damage; return true; }
    public float m_spiritDamagePerHit;
    public float m_spiritDamageLeft;
    public float m_fireDamagePerHit;
    public float m_timer;
    public float m_fireDamageLeft;
    public float m_damageInterval = 1f;
    public void UpdateStatusEffect(float dt) { }
}
