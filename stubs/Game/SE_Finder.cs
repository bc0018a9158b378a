// Stand-in for the host game: SE_Finder (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class SE_Finder : StatusEffect
{
    public Beacon m_beacon;
    public float m_pingTimer;
    public float m_updateBeaconTimer;
    public float m_lastDistance;
    public float m_closeFrequency = 1f;
    public float m_distantFrequency = 5f;
    public EffectList m_pingEffectNear = new EffectList();
    public EffectList m_pingEffectMed = new EffectList();
    public EffectList m_pingEffectFar = new EffectList();
    public void UpdateStatusEffect(float dt) { }
}
