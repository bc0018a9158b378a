// Stand-in for the host game: SE_Spawn (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class SE_Spawn : StatusEffect
{
    public void UpdateStatusEffect() { }
}
