// Stand-in for the host game: Destructible (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Destructible : MonoBehaviour, IDestructible
{
    public bool m_firstFrame = true;
    public float m_ttl;
    public float m_hitNoise;
    public float m_destroyNoise;
    public DestructibleType GetDestructibleType() { return m_destructibleType; }
    public ZNetView m_nview;
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public Action m_onDestroyed;
    public bool m_autoCreateFragments;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public GameObject m_spawnWhenDestroyed;
    /// <summary>
    /// Damage does nothing here; the game sends the hit through the network view's damage RPC
    /// instead.
    /// </summary>
    public void RPC_Damage(HitData hit) { }
    public void Damage(HitData hit) { }
    public void Destroy(HitData hit = null) { }
    public void Awake() { }
}
