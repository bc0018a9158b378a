/*
 * Places a text label in a line under the minimap's small corner view when that view is visible on
 * screen, otherwise at the top-right of the HUD root. Place reparents the label only when its
 * parent differs and rewrites its anchors on each call. It returns false when nothing was placed,
 * including while the large map is open. OnScreen decides which placement applies.
 */
using TMPro;
using UnityEngine;

namespace PassiveTree.UI;

internal static class MinimapLine
{
    public static bool Place(TextMeshProUGUI label, Minimap map, float below, float height)
    {
        if (label == null || map == null || map.m_mode == Minimap.MapMode.Large) return false;
        var small = map.m_smallRoot;
        // The corner is used only if the small map root is active and its rect spans at least 8
        // screen pixels each way with its centre inside the screen.
        bool corner = small != null && small.activeInHierarchy && OnScreen(small.GetComponent<RectTransform>());
        var hud = Hud.instance != null && Hud.instance.m_rootObject != null ? Hud.instance.m_rootObject.transform : null;
        var parent = corner ? small.transform : hud;
        if (parent == null) return false;
        if (label.transform.parent != parent) label.transform.SetParent(parent, false);
        var rt = label.rectTransform;
        if (corner)
        {
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 1f);
            // A top-centre pivot hangs the label from the map's bottom edge, pushed down by below.
            rt.anchoredPosition = new Vector2(0f, -below);
            rt.sizeDelta = new Vector2(0f, height);
            label.alignment = TextAlignmentOptions.Top;
        }
        else
        {
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-24f, -24f - below);
            rt.sizeDelta = new Vector2(360f, height);
            label.alignment = TextAlignmentOptions.TopRight;
        }
        return true;
    }

    private static bool OnScreen(RectTransform rt)
    {
        if (rt == null) return false;
        var corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        var cam = rt.GetComponentInParent<Canvas>()?.worldCamera;
        var bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
        var tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
        if (tr.x - bl.x < 8f || tr.y - bl.y < 8f) return false;
        var mid = (bl + tr) * 0.5f;
        return mid.x >= 0 && mid.x <= Screen.width && mid.y >= 0 && mid.y <= Screen.height;
    }
}
