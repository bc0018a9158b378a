// Stand-in for the host game: SEMan, a creature's status effects, kept as they are added and removed (as the plug-in uses and patches it).
using System;
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    /// <summary>
    /// minZero is ignored in this stub, and the same holds in the block, jump and run stamina
    /// methods, so the total can fall below zero, whereas the game clamps it at zero when minZero
    /// is true.
    /// </summary>
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { foreach (StatusEffect se in m_statusEffects) se.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse); }
    public void ModifySkillLevel(Skills.SkillType skill, ref float level) { foreach (StatusEffect se in m_statusEffects) se.ModifySkillLevel(skill, ref level); }
    /// <summary>
    /// Empty in this stub, so effects never change adrenaline use, unlike the game, which lets each
    /// active effect adjust it.
    /// </summary>
    public void ModifyAdrenaline(float baseValue, ref float use) { }
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { foreach (StatusEffect se in m_statusEffects) se.ModifyJumpStaminaUsage(baseStaminaUse, ref staminaUse); }
    /// <summary>
    /// Empty in this stub, so effects never change the timed block bonus, unlike the game, which
    /// lets each active effect adjust it.
    /// </summary>
    public void ModifyTimedBlockBonus(ref float timedBlockBonus) { }
    public void ModifyStagger(float baseValue, ref float use) { foreach (StatusEffect se in m_statusEffects) se.ModifyStagger(baseValue, ref use); }
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectEncumbered = "Encumbered".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public static readonly int s_statusEffectSmoked = "Smoked".GetStableHashCode();
    public static readonly int s_statusEffectSoftDeath = "SoftDeath".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectTared = "Tared".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public Character m_character;
    public ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    public void GetHUDStatusEffects(List<StatusEffect> effects)
    {
        foreach (StatusEffect se in m_statusEffects) if (se.m_icon != null) effects.Add(se);
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects) if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }

    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }

    public bool HaveStatusEffectCategory(string cat)
    {
        if (string.IsNullOrEmpty(cat)) return false;
        foreach (StatusEffect se in m_statusEffects) if (se.m_category == cat) return true;
        return false;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short env = -1)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        se.SetLevel(itemLevel, skillLevel);
        return se;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short env = -1)
    {
        return Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel);
    }

    public StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel)
    {
        StatusEffect have = GetStatusEffect(nameHash);
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect prefab = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return prefab != null ? AddStatusEffect(prefab, resetTime, itemLevel, skillLevel) : null;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        return se != null && RemoveStatusEffect(se, quiet);
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se)) return false;
        se.Stop();
        return true;
    }

    /// <summary>
    /// Clears the list without calling Stop on any effect, unlike the game, which stops each one
    /// first.
    /// </summary>
    public void RemoveAllStatusEffects(bool quiet = false) { m_statusEffects.Clear(); }

    /// <summary>
    /// The ZDO is ignored in this stub, so other clients never learn of these effects, unlike the
    /// game, which writes the effects' state into it.
    /// </summary>
    public void Update(ZDO zdo, float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se, true);
        }
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData); }
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir) { float baseSpeed = speed; foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, m_character, dir); }
    public void ApplyArmorMods(ref float armor) { float baseArmor = armor; foreach (StatusEffect se in m_statusEffects) se.ModifyArmorMods(baseArmor, ref armor); }
    public void ApplyDamageMods(ref HitData.DamageModifiers mods) { foreach (StatusEffect se in m_statusEffects) se.ModifyDamageMods(ref mods); }
    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (StatusEffect se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier); }
    public void ModifyStaminaRegen(ref float staminaRegen) { foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref staminaRegen); }
    public void ModifyEitrRegen(ref float eitrRegen) { foreach (StatusEffect se in m_statusEffects) se.ModifyEitrRegen(ref eitrRegen); }
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { foreach (StatusEffect se in m_statusEffects) se.ModifyBlockStaminaUsage(baseStaminaUse, ref staminaUse); }
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true) { foreach (StatusEffect se in m_statusEffects) se.ModifyRunStaminaDrain(baseDrain, ref drain, dir); }
}
