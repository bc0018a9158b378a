// Stand-in for the host game: ImpactEffect (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ImpactEffect : MonoBehaviour
{
    public HitData.DamageTypes m_damages;
    public void OnCollisionEnter() { }
}
