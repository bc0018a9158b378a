using HarmonyLib;
using UnityEngine;

namespace PassiveTree.UI;

/// <summary>
/// Lets the tooltip delay setting shorten Valheim's half-second hover delay.
/// </summary>
[HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
internal static class TooltipDelay
{
    const float Vanilla = 0.5f;

    /// <summary>
    /// Only the tooltip that just became current is adjusted; the setting is
    /// clamped to the vanilla delay.
    /// </summary>
    static void Postfix(UITooltip __instance)
    {
        // Another hover may already have become current. Adjusting only our own instance leaves
        // that one's timer alone.
        if (UITooltip.m_current != __instance || Plugin.TooltipDelay == null) return;
        float spent = Mathf.Clamp(Plugin.TooltipDelay.Value, 0f, Vanilla);
        // The game shows the tip after 0.5 s of timer. A setting of 0.2 starts the timer at 0.3,
        // leaving a 0.2 s wait.
        __instance.m_showTimer = Vanilla - spent;
    }
}
