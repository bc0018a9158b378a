// Stand-in for the host game: SE_React (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class SE_React : StatusEffect
{
    public GameObject m_spawnObj;
    public float m_projectileVelocity = 10f;
    public HitData.DamageTypes m_damagePerLevel;
    public int m_itemLevel;
    public void SetLevel() { }
}
