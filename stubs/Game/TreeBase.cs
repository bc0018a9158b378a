// Stand-in for the host game: TreeBase (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class TreeBase : MonoBehaviour, IDestructible
{
    public DestructibleType GetDestructibleType() { return DestructibleType.Tree; }
    public float m_health = 1f;
    public ZNetView m_nview;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public HitData.DamageModifiers m_damageModifiers;
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;
    public void RPC_Damage(HitData hit) { }
    public void Damage(HitData hit) { }
    public void Awake() { }
    public void SpawnLog(Vector3 hitDir) { }
}
