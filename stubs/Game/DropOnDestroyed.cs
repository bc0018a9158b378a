// Stand-in for the host game: DropOnDestroyed (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class DropOnDestroyed : MonoBehaviour
{
    public float m_spawnYOffset = 0.5f;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public void OnDestroyed() { }
}
