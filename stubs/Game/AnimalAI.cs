// Stand-in for the host game: AnimalAI (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class AnimalAI : BaseAI
{
    public Character m_target;
    public ZNetView m_nview;
    public override bool UpdateAI(float dt) { return default; }
}
