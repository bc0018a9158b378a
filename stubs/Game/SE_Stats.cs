// Stand-in for the host game: SE_Stats, a status effect that changes a creature's numbers (as the plug-in uses, patches and derives from it).
using System;
using System.Collections.Generic;
using UnityEngine;

public class SE_Stats : StatusEffect
{
    public Skills.SkillType m_modifyAttackSkill;
    public float m_timedBlockBonus;
    public float m_adrenalineUpFront;
    public float m_stealthModifier;
    public float m_skillLevelModifier;
    public float m_skillLevelModifier2;
    public float m_tickInterval;
    public Character m_pheromoneTarget;
    public int m_attributes;
    public float m_armorMultiplier;
    public float m_staggerModifier;
    public float m_maxMaxFallSpeed;
    public bool m_cooldownIcon;
    public bool m_hidden;
    public EffectList m_tickEffect = new EffectList();
    public string m_startMessage = "";
    public string m_stopMessage = "";
    public string m_repeatMessage = "";
    public float m_repeatInterval;
    public bool m_pheromoneFlee;
    public float m_pheromoneSpawnChanceOverride;
    public int m_pheromoneMaxInstanceOverride;
    public float m_adrenalineModifier;
    public Skills.SkillType m_skillLevel;
    public Skills.SkillType m_skillLevel2;
    public float m_healthUpFront;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_healthOverTimeInterval = 5f;
    public float m_healthOverTimeTicks;
    public float m_healthOverTimeTickHP;
    public float m_healthPerTick;
    public float m_staminaUpFront;
    public float m_staminaOverTime;
    public float m_staminaOverTimeDuration;
    public float m_staminaDrainPerSec;
    public float m_eitrUpFront;
    public float m_eitrOverTime;
    public float m_eitrOverTimeDuration;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_speedModifier;
    public float m_swimSpeedModifier;
    public Vector3 m_jumpModifier;
    public float m_addMaxCarryWeight;
    public float m_addArmor;
    public float m_damageModifier = 1f;
    public float m_fallDamageModifier;
    public float m_noiseModifier;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_attackStaminaUseModifier;
    public float m_blockStaminaUseModifier;
    public float m_dodgeStaminaUseModifier;
    public float m_swimStaminaUseModifier;
    public float m_homeItemStaminaUseModifier;
    public float m_sneakStaminaUseModifier;
    public float m_runStaminaUseModifier;
    public float m_windRunStaminaModifier;
    public float m_windMovementModifier;
    public float m_raiseSkillModifier;
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    /// <summary>
    /// Only calls the base, unlike the game, which also applies the up-front health, stamina and
    /// eitr here.
    /// </summary>
    public override void Setup(Character character) { base.Setup(character); }
    /// <summary>
    /// Only calls the base, so health, stamina and eitr over time never tick, unlike the game.
    /// </summary>
    public override void UpdateStatusEffect(float dt) { base.UpdateStatusEffect(dt); }
    public override string GetTooltipString() { return base.GetTooltipString(); }
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    /// <summary>
    /// Empty in this stub, so m_speedModifier has no effect, unlike the game, which adds it to the
    /// speed.
    /// </summary>
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public override void ModifyHealthRegen(ref float regenMultiplier) { regenMultiplier *= m_healthRegenMultiplier; }
    public override void ModifyStaminaRegen(ref float staminaRegen) { staminaRegen *= m_staminaRegenMultiplier; }
    public override void ModifyEitrRegen(ref float staminaRegen) { staminaRegen *= m_eitrRegenMultiplier; }
    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) { limit += m_addMaxCarryWeight; }
    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }
    public override void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public override void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public override void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public override void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public override void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public override void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public override void ModifyArmorMods(float baseArmor, ref float armor) { }
    public override void ModifyFallDamage(float baseDamage, ref float damage) { }
    public override void ModifyStagger(float baseValue, ref float use) { }
    public override void ModifySkillLevel(Skills.SkillType skill, ref float value) { }
    /// <summary>
    /// Always gives an empty string in this stub, unlike the game, which lists each damage modifier
    /// in the tooltip.
    /// </summary>
    public static string GetDamageModifiersTooltipString(List<HitData.DamageModPair> mods) { return ""; }
}
