using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Fault isolation for the HUD's own update loop: a throw in one step would abort
/// the steps after it. Finalizers on the loop's methods swallow the exception so a
/// fault costs only that step; the first throw per step is logged with its type so
/// the cause can be found.
/// </summary>
[HarmonyPatch]
static class HudGuard
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (string name in new[] { "UpdateStatusEffects", "UpdateFood",
            "UpdateHealth", "UpdateStamina", "UpdateEitr", "UpdateAdrenaline",
            "UpdateStagger", "UpdateStealth", "UpdateGuardianPower", "UpdateMount",
            "UpdateEvent", "UpdateActionProgress", "UpdateCrosshair", "UpdateBuild",
            "UpdateDamageFlash" })
        {
            var m = AccessTools.Method(typeof(Hud), name);
            if (m != null) yield return m;
        }
        var draw = AccessTools.Method(typeof(Humanoid), "GetAttackDrawPercentage");
        if (draw != null) yield return draw;
    }

    [HarmonyPriority(Priority.First)]
    static Exception Finalizer(Exception __exception, MethodBase __originalMethod)
    {
        if (__exception == null) return null;
        string step = __originalMethod?.Name ?? "?";
        if (told.Add(step))
            Debug.LogWarning($"[PassiveTree] HUD step {step} threw and was skipped so the rest of the HUD keeps updating: {__exception}");
        return null;
    }

    static readonly HashSet<string> told = new();
}
