/*
 * Just before a character's root motion is applied, it zeroes that motion for a humanoid that is
 * mid-attack with a weapon that RuneVein.ChiselOf returns non-null for, so the swing keeps the
 * character where it stands.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

[HarmonyPatch(typeof(Character), nameof(Character.ApplyRootMotion))]
static class ChiselInPlace
{
    static void Prefix(Character __instance)
    {
        if (__instance is Humanoid h && h.InAttack() && RuneVein.ChiselOf(h.GetCurrentWeapon()) != null)
            __instance.m_rootMotion = Vector3.zero;
    }
}
