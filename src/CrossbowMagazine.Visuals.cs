/*
 * Draws a bolt counter under the crosshair and clears magazine flow state when the local player
 * spawns. The crosshair postfix builds its tick row lazily the first time a crossbow is held, then
 * on each update hides it for any other weapon or shows one bar per remaining bolt, up to
 * MaxTicks, plus the overflow label from Ticks. The spawn postfix drops the attack references and
 * the restoring flag kept by the shot patches, so no attack from before the spawn is treated as
 * the current one.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PassiveTree
{
    public static partial class CrossbowMagazine
    {
        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
        private static class Counter
        {
            private static void Postfix(Hud __instance, Player player)
            {
                try
                {
                    if (__instance.m_crosshair == null) return;
                    var w = player != null && player == Player.m_localPlayer ? player.GetCurrentWeapon() : null;
                    // Any non-crossbow weapon, or a player who is not local, hides the row without
                    // rebuilding it.
                    if (!Is(w)) { if (tickRoot != null) tickRoot.SetActive(false); return; }
                    if (tickRoot == null) Make(__instance);
                    if (tickRoot == null) return;
                    tickRoot.SetActive(true);
                    // Unloaded shows zero ticks; loaded without magazine state counts as the
                    // single vanilla bolt. For 7 bolts Ticks gives 5 bars and the label "×7".
                    Ticks(player.IsWeaponLoaded() ? (HasState(w) ? Remaining(w) : 1) : 0, out var ticks, out var extra);
                    // Amber while the saved-ammo flash set by a shot that kept its bolt is still
                    // running, white otherwise.
                    var lit = Time.time < SavedFlashUntil ? new Color(1f, 0.85f, 0.4f, 0.95f) : new Color(1f, 1f, 1f, 0.8f);
                    for (var i = 0; i < MaxTicks; i++) { tickBars[i].enabled = i < ticks; tickBars[i].color = lit; }
                    tickText.text = extra; tickText.color = lit;
                }
                catch (Exception e) { Guard.Report("магазин арбалета: чёрточки", e); }
            }

            private static void Make(Hud hud)
            {
                tickRoot = new GameObject("PT_CrossbowMagazine", typeof(RectTransform));
                tickRoot.transform.SetParent(hud.m_crosshair.transform.parent, false);
                var r = (RectTransform)tickRoot.transform;
                var src = hud.m_crosshair.rectTransform;
                r.anchorMin = src.anchorMin; r.anchorMax = src.anchorMax; r.pivot = new Vector2(0.5f, 1f);
                // Sits 22 units below the crosshair, pivoted at its top edge.
                r.anchoredPosition = src.anchoredPosition + new Vector2(0f, -22f);
                r.sizeDelta = new Vector2(60f, 12f);
                var start = -14f;
                tickBars = new Image[MaxTicks];
                for (var i = 0; i < MaxTicks; i++)
                {
                    var bar = new GameObject("tick" + i, typeof(RectTransform));
                    bar.transform.SetParent(tickRoot.transform, false);
                    var img = bar.AddComponent<Image>(); img.raycastTarget = false;
                    var rt = (RectTransform)bar.transform;
                    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                    rt.pivot = new Vector2(0.5f, 1f);
                    rt.sizeDelta = new Vector2(3f, 10f);
                    // Bars 3 units wide are centred every 7 units from -14, so with MaxTicks at 5
                    // they sit at -14, -7, 0, 7 and 14.
                    rt.anchoredPosition = new Vector2(start + i * 7f, 0f);
                    var sh = bar.AddComponent<Shadow>(); sh.effectColor = new Color(0f, 0f, 0f, 0.6f); sh.effectDistance = new Vector2(1f, -1f);
                    tickBars[i] = img;
                }
                var label = new GameObject("count", typeof(RectTransform));
                label.transform.SetParent(tickRoot.transform, false);
                // Uses the health text's font when the HUD has one, so the label matches the HUD.
                var font = hud.m_healthText != null && hud.m_healthText.font != null ? hud.m_healthText.font : UI.UiKit.Font();
                tickText = UI.UiKit.TextOn(label, font);
                // The material is copied only when the font is the same, since a TMP material
                // belongs to its font atlas.
                if (hud.m_healthText != null && hud.m_healthText.font == font) try { tickText.fontSharedMaterial = hud.m_healthText.fontSharedMaterial; } catch { }
                tickText.fontSize = 13f; tickText.fontStyle = FontStyles.Bold;
                tickText.alignment = TextAlignmentOptions.Left; tickText.raycastTarget = false;
                var lr = (RectTransform)label.transform;
                lr.anchorMin = lr.anchorMax = new Vector2(0.5f, 1f);
                lr.pivot = new Vector2(0f, 1f);
                // The label's left edge lands at x = 14 + 3 + 4 = 21, just past the right edge of
                // the last bar.
                lr.anchoredPosition = new Vector2(-start + 3f + 4f, 2f);
                lr.sizeDelta = new Vector2(48f, 14f);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class Fresh
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                firing = null; restoring = false; tracked = null; fired = null;
            }
        }
    }
}
