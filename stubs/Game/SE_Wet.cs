// Stand-in for the host game: SE_Wet (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class SE_Wet : StatusEffect
{
    public void UpdateStatusEffect(float dt) { }
}
