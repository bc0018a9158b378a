// Stand-in for the host game: CharacterTimedDestruction (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterTimedDestruction : MonoBehaviour
{
    public bool m_triggerOnAwake = true;
    public float m_timeoutMin = 1f;
    public float m_timeoutMax = 1f;
    public void Trigger(float timeout) { }
}
