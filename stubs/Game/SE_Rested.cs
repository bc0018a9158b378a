// Stand-in for the host game: SE_Rested (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;
    public void UpdateTTL() { }
    public void UpdateStatusEffect(float dt) { }
    public void Setup(Character character) { }
    public static int CalculateComfortLevel(bool inShelter, Vector3 p1) { return default; }
}
