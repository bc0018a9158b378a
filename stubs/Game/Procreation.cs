// Stand-in for the host game: Procreation (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public float m_pregnancyChance = 0.5f;
    public void Procreate() { }
}
