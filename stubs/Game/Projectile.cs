// Stand-in for the host game: Projectile (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Projectile : MonoBehaviour, IProjectile
{
    public bool m_noDamageFriendly;
    public bool m_onlySpawnedProjectilesDealDamage;
    public bool m_canHitWater = true;
    public float m_bounceRoughness;
    public bool m_onlyStopOnTerrain;
    public int m_maxBounces = 99;
    public float m_minBounceVel = 0.25f;
    public float m_bouncePower;
    public bool m_hitFriendly = true;
    public HashSet<Collider> m_hitList = new HashSet<Collider>();
    public float m_hitNoise = 50f;
    public float m_attackForce;
    public float m_backstabBonus = 1f;
    public bool m_blockable;
    public Skills.SkillType m_skill;
    public Vector3 m_startPoint;
    public bool m_haveStartPoint;
    public float m_spawnOnHitChance = 1f;
    public HitData.HitType m_hitType;
    public bool m_didBounce;
    public bool m_bounce;
    public static int s_rayMaskSolids;
    public ZNetView m_nview;
    public float m_ttl = 4f;
    public Vector3 m_vel;
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public Character m_owner;
    public GameObject m_visual;
    public HitData.DamageTypes m_damage;
    public bool m_didHit;
    public bool m_respawnItemOnHit;
    public float m_gravity;
    public float m_drag;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;
    public ItemDrop.ItemData m_spawnItem;
    public float m_aoe;
    public bool m_spawnOnTtl;
    public bool m_attachToRigidBody;
    public bool m_attachToClosestBone;
    public bool m_stayAfterHitStatic;
    public bool m_stayAfterHitDynamic;
    public float m_stayTTL = 1f;
    public float m_rayRadius;
    public GameObject m_hideOnHit;
    public bool m_stopEmittersOnHit = true;
    public Transform m_attachParent;
    public bool m_hitMidFlight;
    public int m_statusEffectHash;
    public HitData m_originalHitData;
    public float m_adrenaline;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    public bool m_changedVisual;
    public bool m_hitOwner;
    public bool m_doOwnerRaytest;
    public int m_spawnCount = 1;
    public bool m_canChangeVisuals;
    public float m_rotateVisual;
    public float m_rotateVisualY;
    public float m_rotateVisualZ;
    public bool m_dodgeable;
    public Vector3 GetVelocity() { return m_vel; }
    /// <summary>
    /// Gives the collider's own object in this stub, whereas the game first resolves a parent
    /// object that can take damage, or the attached rigidbody's object, when there is one.
    /// </summary>
    public static GameObject FindHitObject(Collider collider) { return collider != null ? collider.gameObject : null; }
    /// <summary>
    /// Empty in this stub, so owner, velocity, damage and weapon are never set, unlike the game,
    /// which stores them here before flight.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { }
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal) { }
    public bool IsValidTarget(IDestructible destr) { return default; }
    public void SpawnOnHit() { }
    /// <summary>
    /// Empty in this stub, so the projectile never moves, falls or hits anything, unlike the game,
    /// which advances it and tests for hits each physics step.
    /// </summary>
    public void FixedUpdate() { }
    public void Awake() { }
    public void UpdateVisual() { }
    public void DoAOE() { }
    public void RPC_OnHit() { }
}
