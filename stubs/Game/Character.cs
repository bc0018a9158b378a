// Stand-in for the host game: Character (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Most members are empty or return fixed values, so a character in this stub never dies, moves,
/// staggers or takes real damage, unlike the game's. Health and maximum health are the only values
/// that change: SetHealth, SetMaxHealth and Heal write them, and GetHealth and GetHealthPercentage
/// read them back.
/// </summary>
public class Character : MonoBehaviour, IDestructible
{
    public long GetOwner() { return 0L; }
    public bool m_blocking;
    public Quaternion m_lookYaw = Quaternion.identity;
    public Vector3 GetEyePoint() { return transform.position; }
    public string GetName() { return m_name; }
    public void SetStaggerTime(float time) { }
    public virtual bool BlockAttack(HitData hit, Character attacker) { return false; }
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public void SetupMaxHealth() { }
    public bool m_iceShoes;
    public float m_lavaHeatLevel;
    public Collider m_lastGroundCollider;
    public Heightmap.Biome m_lastBiome;
    public Heightmap m_lastHeightmap;
    public float m_lavaProximity;
    public float m_aboveOrInLavaTimer;
    public float m_heatCooldownBase = 1f;
    public bool m_tolerateFire;
    public EffectList m_backstabHitEffects = new EffectList();
    public Transform m_eye;
    public virtual void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public virtual bool InCutscene() { return false; }
    public bool IsDebugFlying() { return false; }
    public virtual Vector3 GetLookDir() { return transform.forward; }
    public void SetRun(bool run) { m_run = run; }
    public virtual float GetSkillFactor(Skills.SkillType skill) { return 0f; }
    public virtual void ShowPickupMessage(ItemDrop.ItemData item, int amount) { }
    public virtual Ship GetStandingOnShip() { return null; }
    public virtual float GetEquipmentMovementModifier() { return 0f; }
    public float GetStaggerPercentage() { return 0f; }
    public DestructibleType GetDestructibleType() { return DestructibleType.Character; }
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_hitEffects = new EffectList();
    public BaseAI m_baseAI;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public float m_swimSpeed = 2f;
    public int m_level = 1;
    public Vector3 m_moveDir;
    public bool m_run;
    public float m_tarLevel = -10000f;
    public float m_waterLevel = -10000f;
    public bool m_tolerateWater = true;
    public float m_enemyAdrenalineMultiplier = 1f;
    public Animator m_animator;
    public Vector3 m_lastGroundNormal = Vector3.up;
    public bool m_sliding;
    public string GetPrefabName() { return name; }
    public bool InBed() { return false; }
    public bool IsCrouching() { return false; }
    public short FindWeakSpotIndex(Collider c) { return -1; }
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction;
    public bool m_boss;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    public string m_dreamCinematic = "";
    public string m_group = "";
    public float m_health = 10f;
    public float m_speed = 10f;
    public float m_walkSpeed = 5f;
    public float m_runSpeed = 20f;
    public float m_staggerDamage;
    public float m_staggerDamageFactor;
    public bool m_flying;
    public bool m_slipping;
    public bool m_isDead;
    public bool m_deathAnimation;
    public bool m_disableWhileSleeping;
    public float m_maxAirAltitude = 1000f;
    public HitData.DamageModifiers m_damageModifiers;
    public HitData m_lastHit;
    public Vector3 m_pushForce;
    public Vector3 m_rootMotion;
    public Transform m_head;
    public GameObject m_visual;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;
    /// <summary>
    /// Health lives in this field and the next one, not in the object's networked ZDO data where
    /// the game keeps it, so nothing stores or syncs it.
    /// </summary>
    private float m_stand_health = 10f;
    private float m_stand_maxHealth = 10f;
    public static List<Character> GetAllCharacters() { return s_characters; }
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters) { foreach (Character c in s_characters) if (c != null && Vector3.Distance(c.transform.position, point) < radius) characters.Add(c); }
    public static bool IsCharacterInRange(Vector3 point, float range) { return false; }
    public static bool InInterior(Vector3 position) { return false; }
    public bool InInterior() { return false; }
    public float GetHealth() { return m_stand_health; }
    public float GetHealthPercentage() { return m_stand_maxHealth > 0f ? m_stand_health / m_stand_maxHealth : 0f; }
    public float GetMaxHealthBase() { return m_health; }
    public int GetLevel() { return m_level; }
    /// <summary>
    /// This always returns false, even at zero health, whereas the game reads a dead flag from the
    /// ZDO.
    /// </summary>
    public bool IsDead() { return false; }
    public virtual bool IsPlayer() { return false; }
    public bool IsTamed() { return false; }
    public bool IsBoss() { return m_boss; }
    public bool IsFlying() { return false; }
    public bool IsSwimming() { return false; }
    public bool IsOnGround() { return true; }
    public bool IsRunning() { return false; }
    public bool IsAttached() { return false; }
    public bool IsStaggering() { return false; }
    public bool IsTeleporting() { return false; }
    public bool IsDodgeInvincible() { return false; }
    public bool IsPVPEnabled() { return false; }
    public bool InAttack() { return false; }
    public bool InDodge() { return false; }
    public bool InEmote() { return false; }
    public bool InMinorAction() { return false; }
    public bool CanMove() { return true; }
    public Faction GetFaction() { return m_faction; }
    /// <summary>
    /// This returns null even when m_baseAI is set, while the game returns that field.
    /// </summary>
    public BaseAI GetBaseAI() { return null; }
    /// <summary>
    /// The status effect manager is created on the first call here rather than in Awake as the game
    /// does, so it is built with whatever m_nview holds at that moment.
    /// </summary>
    public SEMan GetSEMan() { if (m_seman == null) m_seman = new SEMan(this, m_nview); return m_seman; }
    public SEMan m_seman;
    public virtual Skills GetSkills() { return null; }
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null) { return m_damageModifiers; }
    public WeakSpot GetWeakSpot(short index) { return null; }
    public Vector3 GetCenterPoint() { return transform.position; }
    public Vector3 GetTopPoint() { return transform.position; }
    public Vector3 GetHeadPoint() { return transform.position; }
    public Vector3 GetVelocity() { return Vector3.zero; }
    public float GetRadius() { return 0.5f; }
    public float GetHeight() { return 2f; }
    public CapsuleCollider GetCollider() { return m_collider; }
    public virtual float GetMaxEitr() { return 0f; }
    public virtual float GetMaxStamina() { return 0f; }
    public virtual void AddEitr(float v) { }
    public virtual void AddStamina(float v) { }
    public virtual void AddAdrenaline(float v) { }
    public virtual void UseEitr(float eitr) { }
    public virtual void UseStamina(float stamina) { }
    public virtual bool HaveEitr(float amount = 0f) { return false; }
    public virtual bool HaveStamina(float amount = 0f) { return false; }
    public virtual bool StartAttack(Character target, bool secondaryAttack) { return false; }
    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport) { return false; }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false) { }
    public void Stagger(Vector3 forceDirection) { }
    public virtual bool IsBlocking() { return false; }
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { }
    public ZDOID GetZDOID() { return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None; }
    /// <summary>
    /// Only the resistance calculation runs here, and its result is discarded: health, effects and
    /// death are untouched, unlike the game's damage handling.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit) { hit.ApplyResistance(GetDamageModifiers(), out _); }
    public void SetHealth(float health) { m_stand_health = health; }
    public bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit) { return default; }
    public float GetStaggerTreshold() { return default; }
    public void UpdateStagger(float dt) { }
    /// <summary>
    /// This is empty, so a hit passed here reaches no one, while the game forwards it as a damage
    /// RPC.
    /// </summary>
    public void Damage(HitData hit) { }
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal) { }
    public float GetMaxHealth() { return m_stand_maxHealth; }
    public void ApplyRootMotion(Vector3 vel) { }
    public virtual void OnDeath() { }
    public virtual void Awake() { m_nview = GetComponent<ZNetView>(); s_characters.Add(this); }
    public virtual string GetHoverName() { return m_name; }
    public virtual float GetRunSpeedFactor() { return default; }
    public virtual float GetJogSpeedFactor() { return default; }
    public void Jump(bool force = false) { }
    public void AddNoise(float range) { }
    public void AddFireDamage(float damage, short variant = 0) { }
    public void AddSpiritDamage(float damage) { }
    public void AddPoisonDamage(float damage, short variant) { }
    public void AddFrostDamage(float damage, short variant) { }
    public void AddLightningDamage(float damage, short variant) { }
    public void RPC_Stagger() { }
    public void SetMaxHealth(float health) { m_stand_maxHealth = health; }
    public void ApplyPushback(Vector3 dir, float pushForce) { }
    public void RPC_Heal(float hp) { }
    public void SetLevel(int level) { m_level = level; }
    public void UpdateSwimming() { }
    public virtual void CustomFixedUpdate(float dt) { }
    public void ApplyLiquidResistance() { }
    public virtual float GetBodyArmor() { return default; }
    public float UpdateRotation() { return default; }
    public void ApplySlippery(Vector3 currentVel, Vector3 bodyVel) { }
    public virtual void SetTamed(bool tamed) { }
    public void UpdateWalking() { }
    public void UpdateMotion(float dt) { }
    public void AddRootMotion(Vector3 vel) { }
    public void RPC_SetTamed(bool tamed) { }
    public bool InGodMode() { return default; }
    public void FreezeFrame() { }
    public void UpdateGroundContact() { }
    /// <summary>
    /// Healing is capped at the maximum, so health 8 with a maximum of 10 healed by 5 gives 10.
    /// Unlike the game, nothing is sent over the network and no text is shown, whatever showText
    /// is.
    /// </summary>
    public void Heal(float hp, bool showText = true) { m_stand_health = Mathf.Min(m_stand_health + hp, m_stand_maxHealth); }
    public void CheckDeath() { }
    public void Start() { }
    public void UpdateLava(float dt) { }

    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }
}
