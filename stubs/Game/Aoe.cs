// Stand-in for the host game: Aoe (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Aoe : MonoBehaviour
{
    public bool m_hitSame;
    public int m_statusEffectHash;
    public bool m_hitFriendly = true;
    public bool m_gaveSkill;
    public float m_radius = 4f;
    public ZNetView m_nview;
    public BoxCollider m_useCollider;
    public HitData.DamageTypes m_damage;
    public float m_activationDelay;
    public float m_activationTimer;
    public Character m_owner;
    public float m_ttl = 4f;
    public bool m_hitAfterTtl;
    public bool m_useAttackSettings = true;
    public string m_statusEffect = "";
    public float m_hitInterval = 1f;
    public bool m_hitOwner;
    public float m_damageSelf;
    public bool m_initRun = true;
    public float m_attackForce;
    public bool m_hitTerrain;
    public bool m_useTriggers;
    public bool m_canRaiseSkill = true;
    public bool m_hitCharacters = true;
    public bool m_dodgeable;
    public float m_chainStartChance;
    public ItemDrop.ItemData m_itemData;
    public ItemDrop.ItemData m_ammo;
    public HitData m_hitData;
    /// <summary>
    /// ShouldHit and OnHit always return false here, and every other method is empty, so this stub
    /// never finds or deals a hit.
    /// </summary>
    public bool ShouldHit(Collider collider) { return default; }
    public bool OnHit(Collider collider) { return default; }
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { }
    public void Awake() { }
    public void CauseTriggerDamage() { }
    public void Initiate() { }
    public void CustomFixedUpdate() { }
    public void Update() { }
}
