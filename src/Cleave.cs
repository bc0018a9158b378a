/*
 * Turns a fitting weapon's attack into a wide horizontal sweep, then widens and draws that sweep
 * on each of the local player's swings. The provider calls Make to build the replacement from the
 * weapon's own attack. When that attack triggers, the Swing prefix recognises it through Is,
 * resets its angle and reach, and pushes the area tag. The finalizer pops the tag even if the
 * trigger throws. Swings and LastReach record the latest swing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Cleave: one-handed axes, swords and weapons listed for the gem get a wide arc in place of
/// their attack. It strikes everything in front, reaches farther than the weapon's own blow
/// and grows with area. A weapon that is not paired swings at the cleave's own pace.
/// </summary>
public static class Cleave
{
    public const string Id = "tech-cleave";

    /// <summary>
    /// Counts the local player's cleave swings. LastReach keeps the reach of the latest one after
    /// area growth.
    /// </summary>
    public static int Swings;
    public static float LastReach;

    public static float Angle => Tunables.Of("cleave.angle");
    public static float Reach => Tunables.Of("cleave.reach");
    public static float Pace => Tunables.Of("cleave.pace");

    /// <summary>
    /// Listed weapons always fit. Because &amp;&amp; binds before ||, the rest reads as a
    /// one-handed axe or any sword, so a two-handed axe fits only through the gem's list.
    /// </summary>
    internal static bool Fits(ItemDrop.ItemData it)
    {
        if (GemWeapons.Listed(it, Id)) { return true; }
        return MeleeSkillsA.Kind(it, WeaponKind.Axes) && !MeleeSkillsA.TwoHanded(it)
            || MeleeSkillsA.Kind(it, WeaponKind.Swords);
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Attack, object> bases = new();

    /// <summary>
    /// The last argument gives 1 for a paired weapon and the cleave's pace for anything else.
    /// </summary>
    public static readonly AltAttacks.Provider Provider = MeleeSkillsA.Provider(
        Id, true, Fits, Make, a => MeleeSkillsA.Paired(a?.m_weapon) ? 1f : Pace);

    private static Attack Make(ItemDrop.ItemData it, Attack own)
    {
        // Works on a clone, so the weapon's own attack is left as it was. Projectile and trigger
        // spawns are cleared so the sweep stays a plain melee blow, and per-hit lowering is off.
        Attack a = own.Clone();
        a.m_attackType = Attack.AttackType.Horizontal;
        a.m_attackAngle = Angle;
        a.m_attackRange = own.m_attackRange + Reach;
        // The ray is never thinner than 0.4, so even a slim blade sweeps a band.
        a.m_attackRayWidth = Mathf.Max(own.m_attackRayWidth, 0.4f);
        a.m_multiHit = true;
        a.m_lowerDamagePerHit = false;
        a.m_damageMultiplier = 1f;
        a.m_attackProjectile = null;
        a.m_spawnOnTrigger = null;
        // ConditionalWeakTable.Add throws on a key it already holds, so the entry is removed
        // first.
        bases.Remove(a);
        bases.Add(a, own.m_attackRange + Reach);
        return a;
    }

    public static bool Is(Attack a)
    {
        return a != null && AltAttacks.MadeBy(a) == Provider;
    }

    /// <summary>
    /// The weapon's own primary reach plus the cleave's extra reach. Without a primary to
    /// read, the blow's current reach less the extra stands in, never below half a metre.
    /// </summary>
    private static float BaseReach(Attack a)
    {
        Attack own = AltAttacks.OwnPrimary(a.m_weapon?.m_shared);
        // Example with a cleave reach of 1: a primary of 2 m gives 3 m. With no primary and a
        // current reach of 1.2, the floor gives 0.5, and 0.5 + 1 = 1.5 m.
        return (own != null ? own.m_attackRange : Mathf.Max(0.5f, a.m_attackRange - Reach)) + Reach;
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static class Swing
    {
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Attack __instance, out HitTag? __state)
        {
            __state = null;
            // Other characters' blows and other attacks leave __state null, so the finalizer has
            // nothing to pop.
            if (__instance.m_character != Player.m_localPlayer || !Is(__instance)) { return; }
            __instance.m_attackAngle = Angle;
            /// The base reach, grown by the area rows.
            __instance.m_attackRange = BaseReach(__instance) * MeleeSkillsA.ExtraArea(__instance, false, HitTag.Area);
            LastReach = __instance.m_attackRange;
            Swings++;
            __state = HitContext.Push(HitTag.Area);
            Humanoid c = __instance.m_character;
            Vector3 forward = MeleeSkillsA.Forward(c);
            // The arc is drawn almost twice the reach long and centred ahead of the player. For
            // example, a reach of 3 gives 5.7, centred 3.15 m forward and 1 m up.
            float length = __instance.m_attackRange * 1.9f;
            Vector3 mid = c.transform.position + Vector3.up * 1f + forward * (length * 0.5f + 0.3f);
            SkillArcFx.Arc(mid, forward, length, 0f, 0.18f, 180f, SkillArcFx.Steel);
            if (MeleeSkillsA.Paired(__instance.m_weapon))
            {
                SkillArcFx.Arc(mid + Vector3.up * 0.3f, forward, length * 0.95f, 0f, 0.2f, 180f, SkillArcFx.Steel);
            }
            WaveFx.Play(WaveFx.Cue.CleaveSwing, c.GetCenterPoint(), forward, 0.5f);
        }

        /// <summary>
        /// Pops only a tag the prefix pushed, and hands back any exception unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, HitTag? __state)
        {
            if (__state is { } s) { HitContext.Pop(s); }
            return __exception;
        }
    }
}
