using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// While a penetration amount is pending, the local player's body armour reads that much lower, never below zero.
public static class ArmorPen
{
  /// <summary>
  /// Per-thread, so a pending value set on one thread never lowers armour read on another.
  /// </summary>
  [ThreadStatic]
  public static float Pending;

  [HarmonyPatch]
  private static class Humanoid_GetBodyArmor
  {
    private static MethodBase TargetMethod()
    {
      // Prefers a Player override when one exists, else the Humanoid method.
      return AccessTools.Method(typeof (Player), "GetBodyArmor") ?? AccessTools.Method(typeof (Humanoid), "GetBodyArmor");
    }

    /// <summary>
    /// Runs last so it subtracts from the armour after other patches have added theirs.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Humanoid __instance, ref float __result)
    {
      if ((double) ArmorPen.Pending <= 0.0 || (UnityEngine.Object) __instance != (UnityEngine.Object) Player.m_localPlayer)
        return;
      // Example: 30 armour with 45 pending gives 0, not -15.
      __result = Mathf.Max(0.0f, __result - ArmorPen.Pending);
    }
  }
}
