using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// <summary>
/// Tamed creatures that have a companion owner get an icon to the left of their name on the
/// health bar. White for our own, dimmer for anyone else's.
/// </summary>
public static class CompanionHud
{
    public const string Icon = "v2:companions";
    const float Size = 22f;
    static readonly Dictionary<GameObject, Image> icons = new();

    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    static class UpdateHuds
    {
        static void Postfix(EnemyHud __instance)
        {
            try
            {
                var me = Player.m_localPlayer;
                // With no local player myId stays 0, so every owned creature is drawn faded.
                long myId = me != null ? me.GetPlayerID() : 0;
                foreach (var kv in __instance.m_huds)
                {
                    var character = kv.Key;
                    var hud = kv.Value;
                    var gui = hud?.m_gui;
                    // Players get no icon, and a hud without a name has nothing to sit beside.
                    if (character == null || gui == null || hud.m_name == null || character.IsPlayer()) continue;

                    long owner = character.IsTamed() ? Companions.OwnerId(character) : 0;
                    // Icons are keyed by the hud's GUI object, so each bar keeps one icon that is
                    // reused across frames.
                    icons.TryGetValue(gui, out var icon);
                    // Owner 0 means untamed or unowned; an icon left over from a reused bar is
                    // hidden rather than destroyed.
                    if (owner == 0)
                    {
                        if (icon != null && icon.gameObject.activeSelf) icon.gameObject.SetActive(false);
                        continue;
                    }
                    if (icon == null)
                    {
                        var go = new GameObject("PT_CompanionIcon", typeof(RectTransform), typeof(Image));
                        go.transform.SetParent(gui.transform, false);
                        icon = go.GetComponent<Image>();
                        icon.raycastTarget = false;
                        icon.preserveAspect = true;
                        ((RectTransform)go.transform).sizeDelta = new Vector2(Size, Size);
                        icon.sprite = UiKit.IconByKey(Icon);
                        icons[gui] = icon;
                    }
                    if (!icon.gameObject.activeSelf) icon.gameObject.SetActive(true);
                    icon.color = owner == myId ? Color.white : new Color(1f, 1f, 1f, 0.6f);
                    // The name is centered on the bar; its current half-width is what puts this
                    // left of the name rather than over it.
                    var nameRt = hud.m_name.rectTransform;
                    // Uses the text's preferred width, capped by the rect width when that is laid
                    // out; otherwise the cap is 999. Example: preferredWidth 80 in a 60-wide rect
                    // gives a half-width of 30, so the icon centre sits 30 + 11 + 4 = 45 left of
                    // the name.
                    float nameHalfW = Mathf.Min(hud.m_name.preferredWidth, nameRt.rect.width > 1f ? nameRt.rect.width : 999f) * 0.5f;
                    ((RectTransform)icon.transform).anchoredPosition =
                        nameRt.anchoredPosition - new Vector2(nameHalfW + Size * 0.5f + 4f, 0f);
                }
                // Drop references whose huds were destroyed, once the cache has grown large.
                if (icons.Count > 64)
                {
                    // Destroyed Unity objects compare equal to null, so their keys are collected
                    // first and removed afterwards, because the dictionary cannot change while it
                    // is being enumerated.
                    var stale = new List<GameObject>();
                    foreach (var kv in icons) if (kv.Key == null) stale.Add(kv.Key);
                    foreach (var go in stale) icons.Remove(go);
                }
            }
            catch (System.Exception ex) { Plugin.Log?.LogWarning("[CompanionHud] " + ex.Message); }
        }
    }
}
