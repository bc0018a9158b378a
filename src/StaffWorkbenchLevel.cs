/*
 * Lowers the computed station level of workbench recipes whose crafted prefab name starts with a
 * staff prefix, leaving lower requirements as they are.
 */
using HarmonyLib;
using UnityEngine;


namespace PassiveTree;


/// <summary>
/// Staff recipes at the workbench need at most workbench level 5.
/// </summary>
[HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
internal static class StaffWorkbenchLevel
{
    /// <summary>
    /// Example: a required level of 7 becomes 5, while 3 stays 3. Recipes for other stations, or
    /// with no item, keep the game's value.
    /// </summary>
    static void Postfix(Recipe __instance, ref int __result)
    {
        if (__instance?.m_craftingStation?.m_name != "$piece_workbench" ||
            __instance.m_item == null)
            return;
        string n = __instance.m_item.gameObject.name;
        // Every keyword staff, and the staff link family.
        if (n.StartsWith("PT_Staff", System.StringComparison.Ordinal) ||
            n.StartsWith("pov_staff_link_", System.StringComparison.Ordinal))
            __result = Mathf.Min(__result, 5);
    }
}
