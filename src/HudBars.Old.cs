using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    // Longer bars. Vanilla draws 25 health/stamina per 32px cell; ours are measured in those same
    // 32px cells and capped at HudBarCap.
    //
    // While a minion holds part of a vital, the bar runs to the wider maximum and a tinted part
    // at its right end shows what is held.
    public static class HudBars
    {
        public const float PixelsPer25 = 32f;

        static readonly AccessTools.FieldRef<GuiBar, float> barSmooth = AccessTools.FieldRefAccess<GuiBar, float>("m_smoothValue");
        static readonly AccessTools.FieldRef<GuiBar, float> barDelay = AccessTools.FieldRefAccess<GuiBar, float>("m_delayTimer");
        static readonly Action<Hud, float> setEitrSize =
            AccessTools.MethodDelegate<Action<Hud, float>>(AccessTools.Method(typeof(Hud), "SetEitrBarSize"));
        static readonly Action<Hud, float> setHealthSize =
            AccessTools.MethodDelegate<Action<Hud, float>>(AccessTools.Method(typeof(Hud), "SetHealthBarSize"));

        public static readonly Color ReservedColor = new Color(0.16f, 0.13f, 0.24f, 0.92f);

        // What `max` points of bar are worth in pixels; the total never grows past the cap.
        public static float Length(float max)
        {
            // A missing or smaller cap setting falls back to 300 points, and the cap never drops
            // below one 25-point cell, so a 10 in the config still gives 32px.
            float cap = Mathf.Max(25f, Plugin.HudBarCap?.Value ?? 300f);
            // Example: with the cap at 300, a max of 450 gives 300 / 25 * 32 = 384px, and a max of
            // 100 gives 128px.
            return Mathf.Min(max, cap) / 25f * PixelsPer25;
        }

        /// <summary>
        /// The game hands over a pixel size built on 32px per 25 points; it is turned back into
        /// points and passed through Length so all three bars share one cap.
        /// </summary>
        static float Cap(float vanillaSize) => Length(vanillaSize / PixelsPer25 * 25f);

        // One part has to stop showing when there is nothing of its kind held, or its colour would
        // hang on the bar after the last hold is let go. One instance per kind is enough.
        static RectTransform healthPart, reservedPart;
        internal static RectTransform HealthPart => healthPart;
        internal static RectTransform ReservedPart => reservedPart;

        [HarmonyPatch(typeof(Hud), "SetHealthBarSize")]
        static class Health
        {
            /// <summary>
            /// Every size the game asks for is capped here, including the wider size this file
            /// requests while a minion holds health or eitr.
            /// </summary>
            static void Prefix(ref float size) { size = Cap(size); }
        }

        [HarmonyPatch(typeof(Hud), "SetStaminaBarSize")]
        static class Stamina
        {
            static void Prefix(ref float size) { size = Cap(size); }
        }

        [HarmonyPatch(typeof(Hud), "SetEitrBarSize")]
        static class Eitr
        {
            static void Prefix(ref float size) { size = Cap(size); }
        }

        // The smoothed fill is snapped down whenever it sits above the real share of health.

        [HarmonyPatch(typeof(Hud), "UpdateHealth")]
        static class HealthNotAbove
        {
            static void Postfix(Hud __instance, Player player)
            {
                var fast = __instance.m_healthBarFast;
                if (fast == null || player == null) return;
                float max = player.GetMaxHealth();
                if (max <= 0f) return;
                float held = MinionReserve.HealthHeld;

                // Runs before the resize so the part is hidden as soon as nothing is held, even
                // when the bar keeps its normal size.
                Part(__instance.m_healthBarFast, ref healthPart, held, max);
                if (held > 0.01f)
                {
                    // Both bars run to the wider maximum, so the bar stays one piece and the part is
                    // measured from the true length.
                    setHealthSize(__instance, (max + held) / 25f * PixelsPer25);
                    foreach (var bar in new[] { fast, __instance.m_healthBarSlow })
                    {
                        bar.SetMaxValue(max + held);
                        // With the maximum at max + held, the current health only fills its own
                        // share, leaving the held share empty for the part.
                        bar.SetValue(player.GetHealth());
                    }
                }
                // Example: 60 health of 100 with 50 held gives 60 / 150 = 0.4 of the bar.
                float p = Mathf.Clamp01(player.GetHealth() / (max + held));
                // The smoothed value only ever drops here, and the delay is reset so the slow
                // animation does not linger above the real share; small gaps of 0.001 or less are
                // left to the game.
                if (barSmooth(fast) > p + 0.001f) { barSmooth(fast) = p; barDelay(fast) = 0f; }
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateStamina")]
        static class ShowStamina
        {
            static void Postfix(Hud __instance)
            {
                if ((Plugin.HudAlwaysStamina?.Value ?? false) && __instance.m_staminaAnimator != null)
                    __instance.m_staminaAnimator.SetBool("Visible", true);
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateEitr")]
        static class ShowEitr
        {
            static void Postfix(Hud __instance, Player player)
            {
                if ((Plugin.HudAlwaysEitr?.Value ?? false) && __instance.m_eitrAnimator != null)
                    __instance.m_eitrAnimator.SetBool("Visible", true);
                Reserved(__instance, player);
            }
        }

        // Eitr a minion holds back, drawn as part of the bar rather than a number above it.

        static void Reserved(Hud hud, Player player)
        {
            // Uses the total held rather than a per-vital figure, and reservedPart is the only
            // instance kept for eitr.
            float held = MinionReserve.Total;
            if (held <= 0.01f || player == null || !(Plugin.HudReservedEitr?.Value ?? true))
            {
                if (reservedPart != null) reservedPart.gameObject.SetActive(false);
                return;
            }
            float max = player.GetMaxEitr();
            float total = max + held;
            // Guards against a zero total so the share below never divides by zero.
            if (total <= 0f) return;

            // Keep the bar shown while something is held.
            if (hud.m_eitrAnimator != null) hud.m_eitrAnimator.SetBool("Visible", true);
            float pixels = total / 25f * PixelsPer25;
            setEitrSize(hud, pixels);

            // Bars here take points against a maximum of max + held, e.g. 40 eitr of 80 max with
            // 20 held fills 0.4 of the bar.
            float f = player.GetEitr();
            hud.m_eitrBarSlow.SetMaxValue(total);
            hud.m_eitrBarFast.SetMaxValue(total);
            hud.m_eitrBarSlow.SetValue(f);
            hud.m_eitrBarFast.SetValue(f);

            Part(hud.m_eitrBarFast, ref reservedPart, held, max);
        }

        // Lay a tinted section across the right end of one of the game's own bars. It is a sibling
        // of the bar rather than painted over the fill, which keeps the fill's own colour.
        static void Part(GuiBar gui, ref RectTransform part, float held, float max)
        {
            if (held <= 0.01f)
            {
                // Nothing of this kind held: hide the part.
                if (part != null) part.gameObject.SetActive(false);
                return;
            }
            RectTransform bar = gui?.m_bar;
            if (bar == null) return;
            float total = max + held;

            // Rebuilt when the bar's parent changes, e.g. after the HUD is recreated, since the
            // old part would sit under a parent no longer shown.
            if (part == null || part.parent != bar.parent)
            {
                var go = new GameObject("PT_ReservedPart", typeof(RectTransform), typeof(Image));
                part = go.GetComponent<RectTransform>();
                part.SetParent(bar.parent, false);
                var img = go.GetComponent<Image>();
                img.color = ReservedColor;
                img.raycastTarget = false;     // things below the bar are still clickable
            }
            part.gameObject.SetActive(true);
            // Sibling order sets draw order, so it is moved last on every call in case the game
            // adds or reorders siblings.
            part.SetAsLastSibling();           // always above the bar it belongs to

            part.anchorMin = bar.anchorMin;
            part.anchorMax = bar.anchorMax;
            part.pivot = new Vector2(0f, bar.pivot.y);

            float total_ = Length(total);
            // Example: 100 max and 50 held with a cap of 300 gives 192px in all and a 64px part at
            // the right end.
            float width = total_ * Mathf.Clamp01(held / total);
            // The left edge is found from the pivot so the part lines up whatever pivot the game's
            // bar uses.
            float barLeft = bar.anchoredPosition.x - bar.pivot.x * bar.rect.width;
            part.anchoredPosition = new Vector2(barLeft + total_ - width, bar.anchoredPosition.y);
            part.sizeDelta = new Vector2(width, bar.sizeDelta.y);
        }
    }

    // When one HUD step throws, the exception unwinds Hud.Update before the later steps run, and
    // much of the HUD stops updating. A finalizer turns that into one logged line per step instead
    // of a dead screen, and changes nothing while everything works.
    [HarmonyPatch]
    static class HudGuard
    {
        static readonly System.Collections.Generic.HashSet<string> told = new System.Collections.Generic.HashSet<string>();

        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var name in new[] {
                "UpdateStatusEffects", "UpdateFood", "UpdateHealth", "UpdateStamina", "UpdateEitr", "UpdateAdrenaline",
                "UpdateStagger", "UpdateStealth", "UpdateGuardianPower", "UpdateMount", "UpdateEvent",
                "UpdateActionProgress", "UpdateCrosshair", "UpdateBuild", "UpdateDamageFlash" })
            {
                var m = AccessTools.Method(typeof(Hud), name);
                // Methods the game does not have are left out rather than failing the whole patch.
                if (m != null) yield return m;
            }
            // Called every frame for the weapon meter; a failure there is caught here rather than
            // taking all of UpdateCrosshair with it.
            var draw = AccessTools.Method(typeof(Humanoid), "GetAttackDrawPercentage");
            if (draw != null) yield return draw;
        }

        /// <summary>
        /// Runs first among finalizers so the exception is swallowed before others see it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static Exception Finalizer(Exception __exception, System.Reflection.MethodBase __originalMethod)
        {
            if (__exception == null) return null;
            string name = __originalMethod?.Name ?? "?";
            // Each method warns once per session, so a step that throws every frame does not flood
            // the log.
            if (told.Add(name))
                UnityEngine.Debug.LogWarning("[PassiveTree] HUD step " + name + " threw and was skipped so the rest of the HUD keeps updating: " + __exception);
            // Returning null drops the exception; the step's remaining work for that frame is
            // lost.
            return null;
        }
    }
}
