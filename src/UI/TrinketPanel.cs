/*
 * Builds and refreshes a row of trinket slot buttons under the inventory's player panel, driven by
 * a Harmony postfix on InventoryGui.Update. Every frame the postfix toggles the panel and pulls it
 * back inside the screen, but it rebuilds content at most once per 0.2 seconds of unscaled time.
 * The panel is created lazily and recreated whenever its parent m_player object changes. Parallel
 * static lists hold each slot's button, icon, label and tooltip by index; they grow with the slot
 * count and surplus entries are hidden. Clicking a slot acts on the player last drawn, and
 * ScreenRect exposes the panel's screen area.
 */
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gear;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// <summary>The equipped trinket row inside InventoryGui.</summary>
public static class TrinketPanel
{
    private static RectTransform root;
    private static TMP_Text title, threshold;
    /// <summary>
    /// Parallel per-slot lists: index i in each belongs to the same button, so they must be added
    /// to and cleared together.
    /// </summary>
    private static readonly List<Button> buttons = new();
    private static readonly List<Image> icons = new();
    private static readonly List<TMP_Text> labels = new();
    private static readonly List<UITooltip> tips = new();
    /// <summary>
    /// Shared scratch buffer for GetWorldCorners; each use overwrites it, so values are copied out
    /// before the next call.
    /// </summary>
    private static readonly Vector3[] corners = new Vector3[4];
    /// <summary>
    /// Player whose trinkets were last drawn; Click works on this player, not on a fresh lookup.
    /// </summary>
    private static Player shown;
    /// <summary>
    /// Unscaled time before which the content refresh is skipped.
    /// </summary>
    private static float next;
    private const float Height = 124;

    private static void KeepOnScreen(InventoryGui gui)
    {
        Canvas rootCanvas = root.GetComponentInParent<Canvas>();
        RectTransform screen = rootCanvas != null ? rootCanvas.rootCanvas.transform as RectTransform : null;
        if (screen == null)
            return;

        screen.GetWorldCorners(corners);
        Vector3 bottomLeft = corners[0];
        Vector3 topRight = corners[2];
        root.GetWorldCorners(corners);
        // Positive when the panel overhangs the left edge, negative when it overhangs the right: a
        // left edge at -20 against a screen edge at 0 gives dx = 20, moving the panel right by 20.
        float dx = Mathf.Max(0f, bottomLeft.x - corners[0].x) - Mathf.Max(0f, corners[2].x - topRight.x);
        float dy = Mathf.Max(0f, bottomLeft.y - corners[0].y) - Mathf.Max(0f, corners[2].y - topRight.y);
        if (Mathf.Abs(dx) > 0.01f || Mathf.Abs(dy) > 0.01f)
            root.position += new Vector3(dx, dy, 0f);
    }

    /// <summary>Screen rectangle of the panel; empty when hidden.</summary>
    internal static Rect ScreenRect
    {
        get
        {
            if (root == null || !root.gameObject.activeInHierarchy)
                return Rect.zero;

            Canvas canvas = root.GetComponentInParent<Canvas>();
            // Overlay canvases take a null camera in RectTransformUtility; other render modes
            // convert through the canvas camera.
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            root.GetWorldCorners(corners);
            Vector2 min = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
            Vector2 max = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
            // Corner 0 is bottom-left and corner 2 is top-right, so these give the min and max
            // points.
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
    }

    private static void Click(int slot)
    {
        if (shown == null)
            return;

        List<ItemDrop.ItemData> worn = Trinkets.Worn(shown);
        // Slots past the worn count are empty, so clicking them shows the equip hint instead of
        // unequipping.
        if (slot < worn.Count)
            shown.UnequipItem(worn[slot], true);
        else
            shown.Message(MessageHud.MessageType.TopLeft, L.Id("ui.trinket.equip", "Right-click a trinket in the inventory to equip it."));
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    private static class Draw
    {
        private static void Postfix(InventoryGui __instance)
        {
            // The panel shows while the inventory is open with a local player, and when Module.On
            // is set it also needs more than one slot.
            bool show = InventoryGui.IsVisible() && Player.m_localPlayer != null && (!Module.On || Trinkets.Slots > 1);
            if (root != null)
                root.gameObject.SetActive(show);

            if (show && root != null)
                KeepOnScreen(__instance);

            // Visibility and clamping above run every frame; the rebuild below is throttled to
            // five times a second.
            if (!show || Time.unscaledTime < next)
                return;

            next = Time.unscaledTime + .2f;
            Player player = Player.m_localPlayer;
            // A changed parent means the inventory's player panel was replaced, so the old root is
            // destroyed and rebuilt under the new one.
            if (root == null || root.parent != __instance.m_player)
            {
                if (root != null)
                    Object.Destroy(root.gameObject);

                root = UiKit.Rect(
                    UiKit.Go("PT_TrinketSeats", __instance.m_player),
                    new Vector2(0, 0),
                    new Vector2(10, -8),
                    new Vector2(140, Height),
                    new Vector2(0, 1));
                // The old buttons died with the old root, so the lists are emptied before slots
                // are created again.
                buttons.Clear();
                icons.Clear();
                labels.Clear();
                tips.Clear();
                title = UiKit.Text(root, "Title", L.Id("ui.trinket.seats", "Trinkets"),
                    15, Color.white, TextAlignmentOptions.Center);
                UiKit.Rect(title.gameObject, new Vector2(0, 1), new Vector2(4, 0), new Vector2(260, 22), new Vector2(0, 1));
                title.alignment = TextAlignmentOptions.Left;
                threshold = UiKit.Text(root, "Threshold", "", 13, Color.white, TextAlignmentOptions.Center);
                UiKit.Rect(threshold.gameObject, new Vector2(0, 0), new Vector2(4, 0), new Vector2(260, 22), new Vector2(0, 0));
                threshold.alignment = TextAlignmentOptions.Left;
            }

            shown = player;
            int count = Trinkets.Slots;
            List<ItemDrop.ItemData> worn = Trinkets.Worn(player);
            while (buttons.Count < count)
            {
                // Copied to a local so that each click handler captures its own slot; slot 2 sits
                // at x = 37 + 2 * 66 = 169.
                int slot = buttons.Count;
                Button button = UiKit.Button(
                    root,
                    "",
                    new Vector2(0, 1),
                    new Vector2(37 + slot * 66, -53),
                    new Vector2(58, 58),
                    () => Click(slot),
                    14);
                Image icon = UiKit.Image(button.transform, "Item");
                icon.preserveAspect = true;
                UiKit.Stretch(icon.gameObject, 8, 8, 8, 8);
                icon.raycastTarget = false;
                TextMeshProUGUI label = UiKit.Text(button.transform, "Slot", "", 11, Color.white, TextAlignmentOptions.Center);
                UiKit.Rect(label.gameObject, new Vector2(.5f, 0), new Vector2(0, -7), new Vector2(94, 18));
                UITooltip tip = button.gameObject.AddComponent<UITooltip>();
                buttons.Add(button);
                icons.Add(icon);
                labels.Add(label);
                tips.Add(tip);
            }

            // The width fits every slot plus margin, with 140 as a floor: three slots give 3 * 66
            // + 16 = 214.
            root.sizeDelta = new Vector2(Mathf.Max(140, count * 66 + 16), Height);
            for (int i = 0; i < buttons.Count; i++)
            {
                buttons[i].gameObject.SetActive(i < count);
                if (i >= count)
                    continue;

                ItemDrop.ItemData item = i < worn.Count ? worn[i] : null;
                // The slot shows the item's first icon, or no icon when the slot is empty or the
                // item has none.
                icons[i].sprite = item?.m_shared?.m_icons is { Length: > 0 } icons2 ? icons2[0] : null;
                icons[i].gameObject.SetActive(icons[i].sprite != null);
                // Slots from OrdinarySlots onward are hand slots; their labels are unnumbered and
                // their tooltips add the shield-hand rule.
                bool hand = i >= Trinkets.OrdinarySlots;
                labels[i].text = hand ? L.Id("ui.trinket.hand-slot", "Hand") : L.Id("ui.trinket.slot", "Trinket") + " " + (i + 1);
                tips[i].m_topic = item != null ? Localization.instance.Localize(item.m_shared.m_name) : labels[i].text;
                tips[i].m_text = item != null
                    ? L.Id("ui.trinket.remove", "Click to unequip. The item remains in the inventory.")
                    : L.Id("ui.trinket.equip", "Right-click a trinket in the inventory to equip it.");
                if (hand)
                    tips[i].m_text += "\n" + L.Id("ui.trinket.hand-rule", "A filled hand slot occupies the shield hand; an empty slot leaves it free.");
            }

            // The "0.#" format drops a zero decimal, so 12 shows as "12" and 12.5 as "12.5".
            threshold.text = string.Format(L.Id("ui.trinket.threshold", "Adrenaline: {0}"), player.GetMaxAdrenaline().ToString("0.#"));
        }
    }
}
