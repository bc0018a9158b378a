/*
 * Computes one speed factor per character from frost chill and the curse time slow, then applies
 * it in several places. The game's own frost movement slow is switched off, so the factor is the
 * only frost slow on movement speed. The factor also scales animator speed for creatures this
 * client owns, which slows their idle motion and their attack swings. Of is the single entry
 * point, and every patch reads through it.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class ActionSlows
{
    /// <summary>
    /// Lowest animator factor a slowed creature can reach, so even a full slow leaves it moving at
    /// ten percent.
    /// </summary>
    public const float Floor = 0.1f;

    /// <summary>
    /// Multiplies the two remaining-speed fractions rather than adding the slows. For example,
    /// chill 0.3 and time slow 0.2 give 0.7 × 0.8 = 0.56. A null character is treated as unslowed.
    /// </summary>
    public static float Of(Character c)
    {
        if (c == null) return 1f;
        return Mathf.Clamp01(1f - Chill(c)) * Mathf.Clamp01(1f - Gems.Curses.TimeSlow(c));
    }

    /// <summary>
    /// Returns the slow fraction from an active frost effect, or 0 when there is no effect, its ttl
    /// is not positive, or the target resists frost at any level. The ratio GetDuration / m_ttl is
    /// squared, so the slow fades gently at first and then faster as the ratio nears 1. With
    /// m_minSpeedFactor 0.5 and multiplier 1, a ratio of 0.5 gives f 0.25 and a slow of lerp(0.5,
    /// 0, 0.25) = 0.375.
    /// </summary>
    public static float Chill(Character c)
    {
        SE_Frost se = c?.GetSEMan()?.GetStatusEffect(SEMan.s_statusEffectFrost) as SE_Frost;
        if (se == null || se.m_ttl <= 0f) return 0f;
        HitData.DamageModifier mod = c.GetDamageModifiers().m_frost;
        switch (mod)
        {
            case HitData.DamageModifier.Immune: case HitData.DamageModifier.VeryResistant: case HitData.DamageModifier.Resistant:
            case HitData.DamageModifier.SlightlyResistant: return 0f;
        }
        float mult = 1f;
        // The first entry matching the target's frost modifier sets the multiplier. With no match
        // it stays 1.
        foreach (ResistanceMultiplier m in se.m_frostSlowMultipliers)
            if (m.m_modifier == mod) { mult = m.m_multiplier; break; }
        if (mult <= 0f) return 0f;
        float f = Mathf.Clamp01(se.GetDuration() / se.m_ttl);
        f *= f;
        float slow = Mathf.Lerp(1f - se.m_minSpeedFactor / mult, 0f, f);
        if (c == Player.m_localPlayer) slow *= MoveSlows.ChillOnYou();
        return Mathf.Clamp01(slow);
    }

    /// <summary>
    /// Animator slowing applies only to non-player creatures whose network view is valid and owned
    /// here. All other characters get 1, which leaves their animator untouched.
    /// </summary>
    private static float CreatureSlowed(CharacterAnimEvent e)
    {
        Character c = e == null ? null : e.m_character;
        if (c == null || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return 1f;
        return Of(c);
    }

    [HarmonyPatch(typeof(SE_Frost), nameof(SE_Frost.ModifySpeed))]
    private static class FrostMoveOff
    {
        /// <summary>
        /// Returning false skips the original, so frost never lowers speed through it.
        /// </summary>
        private static bool Prefix() => false;
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
    private static class Move
    {
        /// <summary>
        /// Priority 600 is above Harmony's default, so this postfix runs before default-priority
        /// postfixes on the same method.
        /// </summary>
        [HarmonyPriority(600)]
        private static void Postfix(SEMan __instance, ref float speed)
        {
            float f = Of(__instance?.m_character);
            if (f < 1f) speed *= f;
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    private static class AnimIdle
    {
        private static void Postfix(CharacterAnimEvent __instance)
        {
            float f = CreatureSlowed(__instance);
            if (f >= 1f) return;
            Character c = __instance.m_character;
            // Idle slowing stays out of attacks, minor actions, emotes and rooted states. It also
            // skips a near-stopped animator, because assigning the floored factor would restart it
            // at 0.1 or more.
            if (c.InAttack() || c.InMinorAction() || c.InEmote() || !c.CanMove()) return;
            if (__instance.m_animator.speed < 0.01f) return;
            __instance.m_animator.speed = Mathf.Max(Floor, f);
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.Speed))]
    private static class AnimSwing
    {
        private static void Postfix(CharacterAnimEvent __instance)
        {
            float f = CreatureSlowed(__instance);
            if (f >= 1f || __instance.m_animator.speed < 0.01f) return;
            // Multiplies the speed the original just set, instead of replacing it, so the slow
            // stacks onto the swing speed.
            __instance.m_animator.speed *= Mathf.Max(Floor, f);
        }
    }
}
