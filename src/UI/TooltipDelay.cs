/*
 * A Harmony postfix on UITooltip.OnHoverStart. When a hover makes its tooltip the current one, it
 * resets the show timer from the configured delay.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.UI
{
  /// <summary>
  /// How long the game holds back its tooltips before showing them, cut short.
  ///
  /// <para>
  /// When a tooltip becomes the current one on hover, its show timer is started at the vanilla half
  /// second less the configured delay, which is clamped between zero and that half second.
  /// </para>
  /// </summary>
  [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
  internal static class TooltipDelay
  {
    const float Vanilla = 0.5f;

    static void Postfix(UITooltip __instance)
    {
      // Skips tooltips that did not become current, and skips everything while the setting is not
      // bound.
      if (UITooltip.m_current != __instance || Plugin.TooltipDelay == null) return;
      float step = Mathf.Clamp(Plugin.TooltipDelay.Value, 0f, Vanilla);
      // For example, a delay of 0.2 sets the timer to 0.3. A delay of 0.8 clamps to 0.5 and sets
      // 0, and a negative delay sets 0.5.
      __instance.m_showTimer = Vanilla - step;
    }
  }
}
