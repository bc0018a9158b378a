// Stand-in for the host game: Growup (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Growup : MonoBehaviour
{
    public GameObject m_grownPrefab;
    public float m_growTime = 60f;
    public void GrowUpdate() { }
}
