// Stand-in for the host game: MineRock (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class MineRock : MonoBehaviour, IDestructible
{
    public DestructibleType GetDestructibleType() { return DestructibleType.Default; }
    public ZNetView m_nview;
    public DropTable m_dropItems = new DropTable();
    public Collider[] m_hitAreas = new Collider[0];
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public float m_health = 2f;
    public GameObject m_areaRoot;
    public float GetHealth() { return m_health; }
    public Collider GetHitArea(int index) { return index >= 0 && index < m_hitAreas.Length ? m_hitAreas[index] : null; }
    public void RPC_Hit(HitData hit, int hitAreaIndex) { }
    /// <summary>
    /// Damage is empty here; in the game a hit lowers the rock's health.
    /// </summary>
    public void Damage(HitData hit) { }
    public void Start() { }
}
