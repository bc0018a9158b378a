// Stand-in for the host game: MineRock5 (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class MineRock5 : MonoBehaviour, IDestructible
{
    public DestructibleType GetDestructibleType() { return DestructibleType.Default; }
    public List<HitArea> m_hitAreas = new List<HitArea>();
    public DropTable m_dropItems = new DropTable();
    public ZNetView m_nview;
    public MeshRenderer m_meshRenderer;
    public int m_minToolTier;
    public float m_health = 2f;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public bool m_allDestroyed;
    public HitData.DamageModifiers m_damageModifiers;
    public string m_name = "";
    public bool m_supportCheck = true;
    public void SaveHealth() { }
    public void LoadHealth() { }
    public void CheckSupport() { }
    public HitArea GetHitArea(int index) { return index >= 0 && index < m_hitAreas.Count ? m_hitAreas[index] : null; }
    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex) { }
    public void Damage(HitData hit) { }
    /// <summary>
    /// DamageArea changes no area health in this stub and returns false, whereas the game lowers
    /// the hit area's health when it takes damage.
    /// </summary>
    public bool DamageArea(int hitAreaIndex, HitData hit) { return false; }
    public void RPC_SetAreaHealth() { }
    public void Awake() { }

    public class HitArea
    {
        public MeshRenderer m_meshRenderer;
        public Collider m_collider;
        public float m_health;
    }
}
