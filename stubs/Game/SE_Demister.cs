// Stand-in for the host game: SE_Demister (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
    public GameObject m_ballInstance;
    public void UpdateStatusEffect() { }
}
