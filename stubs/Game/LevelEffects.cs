// Stand-in for the host game: LevelEffects (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class LevelEffects : MonoBehaviour
{
    public Character m_character;
    public void GetColorChanges() { }
}
