// Stand-in for the host game: SE_Poison (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class SE_Poison : StatusEffect
{
    public float m_damagePerHit;
    public float m_damageLeft;
    public float m_damageInterval = 1f;
    public void AddDamage(float damage) { m_damageLeft += damage; }
}
