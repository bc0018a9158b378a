using HarmonyLib;
using UnityEngine;

namespace PassiveTree.UI;

/// <summary>
/// Finds a tooltip prefab from Valheim's own UI so hovers that lack one can borrow it.
/// </summary>
public static class TooltipPrefabs
{
    private static GameObject cached;
    /// <summary>
    /// Starts far in the past so the very first call scans at once.
    /// </summary>
    private static float triedAt = -10f;

    // Counters: provisioned / suppressed hover starts.
    internal static int Filled, Skipped;

    public static GameObject Find()
    {
        // Once found, the prefab is kept and no further scans happen.
        if (cached != null) return cached;
        // Rescan at most every two seconds.
        if (Time.unscaledTime - triedAt < 2) return null;
        triedAt = Time.unscaledTime;

        // Prefer the inventory's craft button, then any tooltip inside the inventory.
        var inv = InventoryGui.instance;
        if (inv != null)
        {
            if (inv.m_craftButton != null)
            {
                var t = inv.m_craftButton.GetComponent<UITooltip>();
                if (t != null && t.m_tooltipPrefab != null) return cached = t.m_tooltipPrefab;
            }
            foreach (var t in inv.GetComponentsInChildren<UITooltip>(true))
                if (t != null && t.m_tooltipPrefab != null) return cached = t.m_tooltipPrefab;
        }
        // A scene-wide search, including inactive objects, is the costly fallback, hence the
        // throttle.
        foreach (var t in Object.FindObjectsByType<UITooltip>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (t != null && t.m_tooltipPrefab != null) return cached = t.m_tooltipPrefab;
        return null;
    }

    /// <summary>
    /// Gives a hover without a prefab the borrowed one. When none has been found yet,
    /// a hover that has text or a topic to show is skipped.
    /// </summary>
    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
    private static class Guard
    {
        /// <summary>
        /// Runs before other prefixes so they see the prefab already filled in.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(UITooltip __instance)
        {
            if (__instance == null) return true;
            // A hover that already has a prefab, or an existing shown tooltip, is left untouched.
            if (__instance.m_tooltipPrefab != null || UITooltip.m_tooltip != null) return true;
            var tip = Find();
            if (tip != null)
            {
                __instance.m_tooltipPrefab = tip;
                Filled++;
                return true;
            }
            if (__instance.m_text == "" && __instance.m_topic == "") return true;
            Skipped++;
            // Returning false skips the game's OnHoverStart, which would otherwise run without a
            // prefab.
            return false;
        }
    }
}
