/*
 * Gives tooltips that have no box prefab a borrowed one before the game handles the hover. Find
 * searches the inventory UI, then the whole scene, for any UITooltip with a prefab. It caches a
 * hit and waits two unscaled seconds after a miss. The Guard prefix runs first on OnHoverStart,
 * fills the prefab, and skips the hover only when nothing was found and the tooltip has text or a
 * topic.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.UI
{
  /// <summary>
  /// Hands our buttons a tooltip box.
  /// <para>
  /// The game shows a button's tip through a shared box prefab, and a tooltip built without one has
  /// nowhere to show it. The box is borrowed from a tooltip the game already set up.
  /// </para>
  /// </summary>
  public static class TooltipPrefabs
  {
    static GameObject cached;
    /// <summary>
    /// Starts far enough back that the first call is not held off: at time 0, 0 - (-10) = 10, which
    /// is not below 2.
    /// </summary>
    static float      triedAt = -10f;

    /// <summary>How many hovers were given a borrowed box, and how many were skipped for want of one.</summary>
    internal static int Filled, Skipped;

    /// <summary>
    /// A working tooltip box, or <c>null</c> when there is not one to borrow yet.
    /// <para>
    /// A miss is retried after two seconds, because the first hover can land before the inventory UI
    /// exists, and holding that miss would leave every row borrowing nothing for the whole session.
    /// </para>
    /// </summary>
    public static GameObject Find()
    {
      // A cached box that was destroyed compares as null, so the search runs again.
      if (cached != null) return cached;
      // Unscaled time, so a paused game does not stall the retry.
      if (Time.unscaledTime - triedAt < 2f) return null;

      triedAt = Time.unscaledTime;

      var inv = InventoryGui.instance;

      if (inv != null)
      {
        // The craft button's box first, then any other in the inventory.
        var craft = inv.m_craftButton != null ? inv.m_craftButton.GetComponent<UITooltip>() : null;
        if (craft != null && craft.m_tooltipPrefab != null)
          return cached = craft.m_tooltipPrefab;

        foreach (UITooltip t in inv.GetComponentsInChildren<UITooltip>(true))
          if (t != null && t.m_tooltipPrefab != null) return cached = t.m_tooltipPrefab;
      }

      // Includes inactive objects; unsorted, so which tooltip wins is not fixed.
      foreach (UITooltip t in Object.FindObjectsByType<UITooltip>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        if (t != null && t.m_tooltipPrefab != null) return cached = t.m_tooltipPrefab;

      return null;
    }

    /// <summary>
    /// A hover whose tooltip still has no box. It is given a borrowed one; if there is none to borrow,
    /// a tooltip with text or a topic skips the hover rather than show nothing.
    /// </summary>
    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
    static class Guard
    {
      // First, so the box is in place before any other prefix on the hover runs.
      [HarmonyPriority(Priority.First)]
      static bool Prefix(UITooltip __instance)
      {
        // Passes the hover on untouched when the tooltip already has a box or another tooltip is
        // already shown.
        if (__instance == null || __instance.m_tooltipPrefab != null || UITooltip.m_tooltip != null) return true;

        var box = Find();

        if (box != null)
        {
          __instance.m_tooltipPrefab = box;
          Filled++;
          return true;
        }

        // A tooltip with no text and no topic runs as normal.
        if (__instance.m_text == "" && __instance.m_topic == "") return true;

        Skipped++;

        // Returning false skips the game's own OnHoverStart for this hover.
        return false;
      }
    }
  }
}
