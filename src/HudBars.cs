using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PassiveTree;

/// <summary>
/// A capped on-screen length for the player bars. Vanilla sizes the bars by their
/// maximum, so a large maximum makes a very long bar; capping the size caps the
/// width. The minion reserve is shown as a strip at the end of the eitr bar, and
/// health held by minions as a strip at the end of the health bar.
/// </summary>
public static class HudBars
{
    /// <summary>The width in pixels per 25 points of bar.</summary>
    public const float PixelsPer25 = 32f;

    /// <summary>The reserve's strip on the eitr bar.</summary>
    static RectTransform reservedPart;

    // The held health's strip on the health bar.
    static RectTransform healthPart;

    public static float Length(float max)
    {
        float cap = Mathf.Max(25f, Plugin.HudBarCap?.Value ?? 300f);
        return Mathf.Min(max, cap) / 25f * PixelsPer25;
    }

    /// <summary>The cap applied to a vanilla-sized bar.</summary>
    static float Cap(float vanillaSize)
    {
        return Length(vanillaSize / PixelsPer25 * 25f);
    }

    internal static RectTransform HealthPart => healthPart;

    internal static RectTransform ReservedPart => reservedPart;

    /// <summary>Shows <paramref name="held"/> as a coloured strip at the right end of
    /// the bar's track, on the same scale as the capped bar; hides it when nothing
    /// is held.</summary>
    static void Part(GuiBar gui, ref RectTransform part, float held, float max)
    {
        if (held <= 0.01f)
        {
            if (part != null) part.gameObject.SetActive(false);
            return;
        }
        RectTransform track = gui?.m_bar;
        if (track == null) return;
        float whole = max + held;
        // The strip is rebuilt when the bar's hierarchy was replaced.
        if (part == null || part.parent != track.parent)
        {
            var go = new GameObject("PT_ReservedPart",
                new Type[] { typeof(RectTransform), typeof(Image) });
            part = go.GetComponent<RectTransform>();
            part.SetParent(track.parent, false);
            Graphic g = go.GetComponent<Image>();
            g.color = ReservedColor;
            g.raycastTarget = false;
        }
        else part.gameObject.SetActive(true);
        part.SetAsLastSibling();
        part.anchorMin = track.anchorMin;
        part.anchorMax = track.anchorMax;
        part.pivot = new Vector2(0f, track.pivot.y);
        float width = Length(whole);
        float held2 = width * Mathf.Clamp01(held / whole);
        float trackLeft = track.anchoredPosition.x - track.pivot.x * track.rect.width;
        part.anchoredPosition = new Vector2(
            trackLeft + width - held2, track.anchoredPosition.y);
        part.sizeDelta = new Vector2(held2, track.sizeDelta.y);
    }

    static readonly AccessTools.FieldRef<GuiBar, float> barSmooth =
        AccessTools.FieldRefAccess<GuiBar, float>("m_smoothValue");
    static readonly AccessTools.FieldRef<GuiBar, float> barDelay =
        AccessTools.FieldRefAccess<GuiBar, float>("m_delayTimer");

    static readonly System.Action<Hud, float> setEitrSize =
        AccessTools.MethodDelegate<System.Action<Hud, float>>(AccessTools.Method(typeof(Hud), "SetEitrBarSize"));

    static readonly System.Action<Hud, float> setHealthSize =
        AccessTools.MethodDelegate<System.Action<Hud, float>>(AccessTools.Method(typeof(Hud), "SetHealthBarSize"));

    /// <summary>The strips' colour: dark violet.</summary>
    public static readonly Color ReservedColor = new Color(0.16f, 0.13f, 0.24f, 0.92f);

    [HarmonyPatch(typeof(Hud), "SetHealthBarSize")]
    static class Health
    { static void Prefix(ref float size) => size = HudBars.Cap(size); }

    [HarmonyPatch(typeof(Hud), "SetStaminaBarSize")]
    static class Stamina
    { static void Prefix(ref float size) => size = HudBars.Cap(size); }

    [HarmonyPatch(typeof(Hud), "SetEitrBarSize")]
    static class Eitr
    { static void Prefix(ref float size) => size = HudBars.Cap(size); }

    [HarmonyPatch(typeof(Hud), "UpdateHealth")]
    static class HealthNotAbove
    {
        // Runs after vanilla's update, so the strip and the bar values it sets are
        // the ones shown this frame.
        static void Postfix(Hud __instance, Player player)
        {
            GuiBar fast = __instance.m_healthBarFast;
            if (fast == null || player == null) return;
            float max = player.GetMaxHealth();
            if (max <= 0f) return;
            // Held health rides this bar as a coloured strip after the player's own
            // maximum, and both health bars are scaled to the whole.
            float heldHealth = MinionReserve.HealthHeld;
            Part(__instance.m_healthBarFast, ref healthPart, heldHealth, max);
            float whole = max + heldHealth;
            if (heldHealth > 0.01f)
            {
                setHealthSize.Invoke(__instance,
                    (max + heldHealth) / 25f * PixelsPer25);
                GuiBar[] both = { fast, __instance.m_healthBarSlow };
                foreach (var gui in both)
                {
                    gui.SetMaxValue(max + heldHealth);
                    gui.SetValue(player.GetHealth());
                }
            }
            float target = Mathf.Clamp01(player.GetHealth() / whole);
            // The smoothed fill never sits above the current health.
            if (barSmooth.Invoke(fast) > target + 0.001f)
            {
                barSmooth.Invoke(fast) = target;
                barDelay.Invoke(fast) = 0f;
            }
        }
    }

    /// <summary>Always-on stamina bar, when the option is set.</summary>
    [HarmonyPatch(typeof(Hud), "UpdateStamina")]
    static class ShowStamina
    {
        static void Postfix(Hud __instance)
        {
            if ((Plugin.HudAlwaysStamina?.Value ?? false)
                && __instance.m_staminaAnimator != null)
                __instance.m_staminaAnimator.SetBool("Visible", true);
        }
    }

    static void Reserved(Hud hud, Player player)
    {
        // The reserve rides the eitr bar as a strip after the player's own maximum.
        float held = MinionReserve.Total;
        if (held > 0.01f && player != null && (Plugin.HudReservedEitr?.Value ?? true))
        {
            float max = player.GetMaxEitr();
            float total = max + held;
            if (total > 0f)
            {
                if (hud.m_eitrAnimator != null)
                    hud.m_eitrAnimator.SetBool("Visible", true);
                float size = total / 25f * PixelsPer25;
                setEitrSize.Invoke(hud, size);
                float fill = player.GetEitr();
                hud.m_eitrBarSlow.SetMaxValue(total);
                hud.m_eitrBarSlow.SetValue(fill);
                hud.m_eitrBarFast.SetMaxValue(total);
                hud.m_eitrBarFast.SetValue(fill);
                Part(hud.m_eitrBarFast, ref reservedPart, held, max);
            }
            return;
        }
        if (reservedPart != null) reservedPart.gameObject.SetActive(false);
    }

    [HarmonyPatch(typeof(Hud), "UpdateEitr")]
    static class ShowEitr
    {
        static void Postfix(Hud __instance, Player player)
        {
            if (Plugin.HudAlwaysEitr?.Value ?? false)
            {
                if (__instance.m_eitrAnimator != null)
                    __instance.m_eitrAnimator.SetBool("Visible", true);
            }
            HudBars.Reserved(__instance, player);
        }
    }
}
