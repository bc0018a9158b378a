// Stand-in for the host game: Demister (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Demister : MonoBehaviour
{
    public ParticleSystemForceField m_forceField;
}
