// Stand-in for the host game: Ragdoll (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public ZNetView m_nview;
    public void Setup(CharacterDrop characterDrop) { }
    public void SpawnLoot() { }
}
