/*
 * Draws a small aura icon beside the name of each enemy HUD that Valheim's EnemyHud is tracking,
 * by running after its UpdateHuds through a Harmony postfix. Aura state comes from each
 * character's ZDO: an expiry time and an aura key. One Image per HUD GameObject is kept in a
 * static cache, created on first need and hidden rather than destroyed. Any exception is logged as
 * a warning instead of breaking the HUD update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using PassiveTree;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using PassiveTree.UI;
namespace PassiveTree.UI;

public static class AuraHud {
    const float Size = 20f;
    /// <summary>
    /// Keyed by HUD GameObject; entries whose GameObject Unity has destroyed compare equal to null
    /// and are pruned below.
    /// </summary>
    static readonly Dictionary<GameObject, Image> icons = new Dictionary<GameObject, Image>();

    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    static class UpdateHuds {
        static void Postfix(EnemyHud __instance) {
            try {
                if (ZNet.instance == null) return;
                float now = (float)ZNet.instance.GetTimeSeconds();
                foreach (var kv in __instance.m_huds) {
                    Character c = kv.Key;
                    EnemyHud.HudData data = kv.Value;
                    GameObject gui = data != null ? data.m_gui : null;
                    if (c == null || gui == null || data.m_name == null) continue;
                    ZDO zdo = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
                    // The aura counts only while its expiry time is later than the network clock;
                    // otherwise the key is empty and the icon is hidden.
                    string on = zdo != null && zdo.GetFloat("pt.aura.until", 0f) > now
                        ? zdo.GetString("pt.aura.on", "") : "";
                    Image img;
                    icons.TryGetValue(gui, out img);
                    if (on.Length == 0) { if (img != null && img.gameObject.activeSelf) img.gameObject.SetActive(false); continue; }
                    if (img == null) {
                        GameObject go = new GameObject("PT_AuraIcon", typeof(RectTransform), typeof(Image));
                        go.transform.SetParent(gui.transform, false);
                        img = go.GetComponent<Image>();
                        img.raycastTarget = false;
                        img.preserveAspect = true;
                        ((RectTransform)go.transform).sizeDelta = new Vector2(Size, Size);
                        icons[gui] = img;
                    }
                    Sprite sp = Auras.SpriteOf(on);
                    if (img.sprite != sp) img.sprite = sp;
                    if (!img.gameObject.activeSelf) img.gameObject.SetActive(true);
                    RectTransform nt = data.m_name.rectTransform;
                    // Half the visible name width, capped by the rect width, or 999 when the rect
                    // is not laid out. Example: preferred 80 and rect 60 give 30, so the icon sits
                    // 30 + 10 + 4 = 44 units right of the name.
                    float half = Mathf.Min(data.m_name.preferredWidth, nt.rect.width > 1f ? nt.rect.width : 999f) * .5f;
                    var it = (RectTransform)img.transform;
                    it.anchoredPosition = nt.anchoredPosition + new Vector2(half + Size * .5f + 4f, 0f);
                }
                // Dead keys are collected first because a dictionary cannot be changed while it is
                // being enumerated.
                if (icons.Count > 64) {
                    List<GameObject> dead = new List<GameObject>();
                    foreach (GameObject key in icons.Keys) if (key == null) dead.Add(key);
                    foreach (GameObject key in dead) icons.Remove(key);
                }
            } catch (Exception e) { Plugin.Log?.LogWarning("[AuraHud] " + e.Message); }
        }
    }
}
