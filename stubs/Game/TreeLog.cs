// Stand-in for the host game: TreeLog (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class TreeLog : MonoBehaviour, IDestructible
{
    public bool m_firstFrame = true;
    public DestructibleType GetDestructibleType() { return DestructibleType.Tree; }
    public float m_health = 1f;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public int m_minToolTier;
    public ZNetView m_nview;
    public HitData.DamageModifiers m_damages;
    public GameObject m_subLogPrefab;
    public void RPC_Damage(HitData hit) { }
    public void Damage(HitData hit) { }
    public void Awake() { }
}
