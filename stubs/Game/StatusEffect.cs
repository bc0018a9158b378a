// Stand-in for the host game: StatusEffect, one effect on a creature (as the plug-in uses, patches and derives from it).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// In this status-effect stub, UpdateStatusEffect only adds the elapsed time. TriggerStartEffects
/// and Stop do nothing, and time strings and icon text are always empty, whereas the game plays the
/// effects and formats the remaining time.
/// </summary>
public class StatusEffect : ScriptableObject
{
    public GameObject[] m_startEffectInstances = new GameObject[0];
    public float m_cooldown;
    public short m_hitVariant;
    public string m_name = "";
    public string m_category = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public bool m_flashIcon;
    public float m_ttl;
    public float m_time;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public Character m_character;
    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public StatusEffect Clone() { return (StatusEffect)MemberwiseClone(); }
    public float GetDuration() { return m_time; }
    public float GetRemaningTime() { return m_ttl - m_time; }
    public void ResetTime() { m_time = 0f; }
    public string GetTimeString() { return ""; }
    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false) { return ""; }
    public void TriggerStartEffects() { }
    public virtual void Setup(Character character) { m_character = character; }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }
    public virtual void Stop() { }
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public virtual string GetIconText() { return ""; }
    public virtual string GetTooltipString() { return m_tooltip; }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyEitrRegen(ref float staminaRegen) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }
    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyArmorMods(float baseArmor, ref float armor) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyStagger(float baseValue, ref float use) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float value) { }
}
