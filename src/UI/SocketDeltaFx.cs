using System;
using System.Collections.Generic;
using PassiveTree.Loot;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// <summary>
/// A "+1" or "−1" rising off each socket slot that changed, then fading.
///
/// Capped, because a bulk edit should not scatter glyphs; the slot redraw always plays.
/// </summary>
public sealed class SocketDeltaFx : MonoBehaviour
{
    private const float Life = 1.1f;
    private static readonly List<SocketDeltaFx> live = [];

    private RectTransform rect;
    private TextMeshProUGUI text;
    private Vector2 from;
    private float born;

    /// <summary>
    /// Plays the feedback for a just-completed socket edit on <paramref name="item"/>;
    /// <paramref name="before"/> is its socket string prior to the edit.
    /// </summary>
    public static void Play(Inventory holder, ItemDrop.ItemData item, string before)
    {
        var gui = InventoryGui.instance;
        if (gui == null || !InventoryGui.IsVisible() || holder == null || item == null) return;

        var count = ItemSockets.Count(item);
        // Same socket count means nothing to animate.
        if (count == before.Length) return;

        var grid = gui.m_playerGrid != null && gui.m_playerGrid.GetInventory() == holder ? gui.m_playerGrid
            : gui.m_containerGrid != null && gui.m_containerGrid.GetInventory() == holder ? gui.m_containerGrid : null;
        // Only the player or the open container grid is animated; other inventories are ignored.
        if (grid == null || !holder.ContainsItem(item)) return;

        var elIndex = item.m_gridPos.y * holder.GetWidth() + item.m_gridPos.x;

        // The rune chest's working element for the item, if any, otherwise its grid slot.
        var element = RuneChestWindow.WorkingElement(item)
            ?? (elIndex >= 0 && elIndex < grid.m_elements.Count ? grid.m_elements[elIndex] : null);
        var icon = element?.m_icon;
        if (icon == null) return;
        var canvas = icon.GetComponentInParent<Canvas>();
        if (canvas == null) return;

        var shown = item;
        // On a removal, draw the pre-edit sockets on a copy first so the removed
        // slots can be located.
        if (before.Length > count)
        {
            // The clone gets its own dictionary so writing the old sockets does not change the
            // real item.
            shown = item.Clone();
            shown.m_customData = new Dictionary<string, string>(item.m_customData);
            shown.m_customData["pt.sockets"] = before;
        }

        // This draws the larger set: the old one on a removal, the new one on an addition.
        ItemSockets.Sync(icon.transform, shown, element);

        // Remember where each slot that changed sits before the real slots are redrawn.
        var sockets = icon.transform.Find("PT_Sockets");
        var anchors = new List<Vector3>();
        // Only indexes between the old and new counts changed, as sockets are added or removed at
        // the end.
        for (var i = Mathf.Min(before.Length, count); i < Mathf.Max(before.Length, count); i++)
            if (sockets != null && i < sockets.childCount && sockets.GetChild(i) is RectTransform dot)
                anchors.Add(dot.TransformPoint(dot.rect.center));

        // Redraw with the real item so the slots match its current state.
        ItemSockets.Sync(icon.transform, item, element);

        foreach (var anchor in anchors) Spawn(canvas, anchor, count > before.Length);
    }

    private static void Spawn(Canvas canvas, Vector3 at, bool added)
    {
        // Oldest glyphs are dropped first to keep at most 24 on screen.
        while (live.Count >= 24)
        {
            var gone = live[0];
            live.RemoveAt(0);
            if (gone != null) Destroy(gone.gameObject);
        }

        var text = UiKit.Text(canvas.transform, "PT_SocketDelta", added ? "+1" : "−1", 24,
            added ? new Color(0.48f, 1f, 0.66f) : new Color(1f, 0.48f, 0.42f),
            TextAlignmentOptions.Center, false);
        text.fontStyle = FontStyles.Bold;
        text.outlineWidth = 0.20f;
        text.outlineColor = new Color32(15, 20, 25, 240);
        var rect = text.rectTransform;
        rect.sizeDelta = new Vector2(76f, 44f);
        rect.position = at;
        rect.SetAsLastSibling();

        var fx = text.gameObject.AddComponent<SocketDeltaFx>();
        fx.rect = rect;
        fx.text = text;
        fx.from = rect.anchoredPosition;
        fx.born = Time.unscaledTime;
        live.Add(fx);
    }

    private void Update()
    {
        var t = (Time.unscaledTime - born) / Life;
        // Closing the inventory removes glyphs at once.
        if (t >= 1f || !InventoryGui.IsVisible())
        {
            Destroy(gameObject);
            return;
        }

        // Ease-out climb; pop in, then dissolve over the last half. Unscaled, so the
        // pause menu opening mid-flight cannot freeze the fade.
        rect.anchoredPosition = from + Vector2.up * (38f * (1f - (1f - t) * (1f - t)));
        rect.localScale = Vector3.one * Mathf.Lerp(1.25f, 1f, Mathf.Clamp01(t / 0.2f));
        var c = text.color;
        // Fades in over the first 7% of life, out over the last half.
        c.a = Mathf.Clamp01(t / 0.07f) * (1f - Mathf.SmoothStep(0.50f, 1f, t));
        text.color = c;
    }

    /// <summary>
    /// Also clears entries destroyed by the inventory closing, so the list holds no dead objects.
    /// </summary>
    private void OnDestroy() => live.Remove(this);
}
