/*
 * Caps the workbench level needed to craft items whose prefab name starts with PT_Staff or
 * pov_staff_link_ at 5, so 6 becomes 5 while 3 stays 3; other stations are untouched.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

[HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
internal static class StaffWorkbenchLevel
{
    private static void Postfix(Recipe __instance, ref int __result)
    {
        if (__instance?.m_craftingStation?.m_name != "$piece_workbench"
            || __instance.m_item == null) return;
        var name = __instance.m_item.gameObject.name;
        if (name.StartsWith("PT_Staff", System.StringComparison.Ordinal)
            || name.StartsWith("pov_staff_link_", System.StringComparison.Ordinal))
            __result = Mathf.Min(__result, 5);
    }
}
