// Stand-in for the host game: Attack (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Attack
{
    public float GetAttackEitr() { return m_attackEitr; }
    public float m_attackHealthReturnHit;
    public float m_damageMultiplierByTotalHealthMissing;
    public float m_damageMultiplierPerMissingHP;
    public bool m_attackHealthLowBlockUse;
    public float m_drawEitrDrain;
    public bool m_projectileAttackStarted;
    public void Abort() { }
    public void ModifyDamage(HitData hitData, float damageFactor) { hitData.m_damage.Modify(damageFactor); }
    public bool m_destroyPreviousProjectile;
    public float m_burstInterval;
    public bool m_hitThroughWalls;
    public string m_drawAnimationState = "";
    public int m_selfDamage;
    public bool m_multiHit = true;
    public bool m_lowerDamagePerHit = true;
    public float m_attackStartNoise = 10f;
    public float m_harvestRadius;
    public float m_harvestRadiusMaxLevel;
    public bool m_randomVelocity;
    public bool m_attackKillsSelf;
    public float m_launchAngle;
    public EffectList m_hitTerrainEffect = new EffectList();
    public float m_attackUseAdrenaline;
    public bool m_hitFriendly;
    public float m_attackDrawPercentage;
    public string m_reloadAnimation = "";
    public bool m_skillAccuracy;
    public bool m_circularProjectileLaunch;
    public bool m_attackDone;
    public bool m_toggleFlying;
    public Skills.SkillType m_specialHitSkill;
    public DestructibleType m_specialHitType;
    public float m_reloadTime = 2f;
    public float m_projectileVelMin = 2f;
    public GameObject m_spawnOnTrigger;
    public float m_speedFactor = 0.2f;
    public float m_speedFactorRotation = 0.2f;
    public float m_projectileAccuracyMin = 20f;
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public float m_spawnOnHitChance;
    public float m_drawStaminaDrain;
    public bool m_bowDraw;
    public string m_attackOriginJoint = "";
    public GameObject m_spawnOnHit;
    public int m_nextAttackChainLevel;
    public DestructibleType m_resetChainIfHit = DestructibleType.Everything;
    public float m_attackHitNoise = 30f;
    public float m_raiseSkillAmount = 1f;
    public bool m_attach;
    public static int m_attackMask;
    public static int m_attackMaskCharacters;
    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public bool m_loopingAttack;
    public bool m_consumeItem;
    public bool m_hitTerrain = true;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_attackAdrenaline;
    public float m_drawDurationMin;
    public bool m_requiresReload;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_recoilPushback;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackHeightChar1;
    public float m_attackHeightChar2;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public bool m_useCharacterFacing;
    public bool m_harvest;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileAccuracy = 10f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public bool m_perBurstResourceUsage;
    public int m_projectileBurstsFired;
    public int m_currentAttackCainLevel;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammoItem;
    public Attack Clone() { return (Attack)MemberwiseClone(); }
    /// <summary>
    /// Always true here, so every attack counts as finished at once, whereas the game reports
    /// whether the running attack has ended.
    /// </summary>
    public bool IsDone() { return true; }
    /// <summary>
    /// Always the character's own transform here, or null without a character; the game can instead
    /// use the joint named by m_attackOriginJoint.
    /// </summary>
    public Transform GetAttackOrigin() { return m_character != null ? m_character.transform : null; }
    public void DoMeleeAttack(GameObject go, Collider collider, Vector3 point, float distance) { }
    public void DoAreaAttack() { }
    public void ProjectileAttackTriggered() { }
    public void OnTrailStart() { }
    private void DoNonAttack() { }
    /// <summary>
    /// Always false and does nothing in this stub, so no attack ever begins, whereas the game sets
    /// up and starts the attack here.
    /// </summary>
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage) { return default; }
    public void OnAttackTrigger() { }
    public void Stop() { }
    /// <summary>
    /// Returns zero, as does the two-argument GetAttackEitr below, so attacks cost no stamina or
    /// eitr in this stub, unlike the game, which works out the cost.
    /// </summary>
    public float GetAttackStamina() { return default; }
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) { return default; }
    public void ConsumeItem() { }
    public void FireProjectileBurst() { }
    public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character, float attackHitNoise, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, bool randomRotation) { return null; }
    public void AddHitPoint(GameObject go, Collider collider, Vector3 point, float distance, List<Attack.HitPoint> list) { }
    /// <summary>
    /// Fixed outputs here: no joint and a forward direction, and below a zero spawn point, whatever
    /// the character's pose.
    /// </summary>
    public void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir) { originJoint = null; attackDir = Vector3.forward; }
    public bool HaveAmmo(Humanoid character, ItemDrop.ItemData weapon) { return default; }
    public bool EquipAmmoItem(Humanoid character, ItemDrop.ItemData weapon) { return default; }
    public bool UseAmmo(out ItemDrop.ItemData ammoItem) { ammoItem = default; return default; }
    public float GetLevelDamageFactor() { return default; }
    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir) { spawnPoint = Vector3.zero; aimDir = Vector3.forward; }
    public void Update() { }

    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public class HitPoint
    {
        public GameObject go;
    }
}
