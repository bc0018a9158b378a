/*
 * After each InventoryGrid.UpdateGui, Paint maps every item to its grid cell and dresses each
 * cell's element, unless Selnotix.Api.Items.RarityFramesHostedBy is set. Dress first resets the
 * cell through Apply. It then hands the cell to the rarity, equipped-corner, influence, socket and
 * identify effects. InventorySlotFrame is a per-button component that snapshots the button's
 * vanilla visuals once, replaces them with a rarity sprite frame and restores the snapshot when
 * disabled.
 */
using HarmonyLib;
using System;
using Selnotix.Api;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// <summary>
/// Оформление каждой ячейки сумки: рамка, подсветка редкости, уголки
/// экипировки, влияние, гнёзда и затемнение неопознанных вещей.
/// </summary>
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
public static class InventorySlotSkin
{
    private static readonly Color White = Color.white;

    /// <summary>
    /// Reused map from cell index to item. It grows when a grid has more cells and never shrinks.
    /// </summary>
    private static ItemDrop.ItemData[] byCell = new ItemDrop.ItemData[64];

    [HarmonyPostfix]
    private static void Paint(InventoryGrid __instance)
    {
        if (Selnotix.Api.Items.RarityFramesHostedBy != null) return;

        var inventory = __instance?.GetInventory();
        if (inventory == null || __instance.m_elements == null) return;

        var width = inventory.GetWidth();
        var cells = __instance.m_elements.Count;
        if (byCell.Length < cells) byCell = new ItemDrop.ItemData[cells];
        // Only the first cells entries are cleared, which is all the loop below reads.
        Array.Clear(byCell, 0, cells);

        if (width > 0)
            foreach (var item in inventory.GetAllItems())
            {
                if (item == null) continue;
                // Row-major index: with width 8, an item at (3,2) lands in cell 19. The x range
                // check stops an out-of-range x from wrapping into the next row.
                var index = item.m_gridPos.y * width + item.m_gridPos.x;
                // When two items claim the same cell, the first one from GetAllItems keeps it.
                if (item.m_gridPos.x >= 0 && item.m_gridPos.x < width && index >= 0 && index < cells &&
                    byCell[index] == null)
                    byCell[index] = item;
            }

        for (var i = 0; i < cells; i++)
        {
            var element = __instance.m_elements[i];
            if (element == null || element.m_button == null) continue;

            Dress(element, width > 0 ? byCell[i] : inventory.GetItemAt(0, 0));
        }
    }

    public static void Dress(InventoryElement element, ItemDrop.ItemData item)
    {
        if (element == null || element.m_button == null)
            return;

        var selected = element.m_selected != null && element.m_selected.activeSelf;
        // Apply runs first so the button's original target graphic is back in place before
        // VisibleBackground is queried for the effects below.
        Apply(element, null, selected);
        RaritySlotFx.Sync(element, VisibleBackground(element), ExplicitLevel(item));
        EquippedCorners.Dress(element.m_equiped,
            element.m_icon != null ? element.m_icon.transform : null,
            element.m_button != null ? element.m_button.gameObject : null);
        InfluenceSlotFx.Sync(element, item);
        PassiveTree.Loot.ItemSockets.Sync(element, item);
        Identify.DimSlot(element, item);
    }

    /// <summary>
    /// A fixed rarity wins. Otherwise the "pt.rarity" custom data entry counts only if it matches
    /// an Id in Rarity.All; anything else gives null.
    /// </summary>
    private static string ExplicitRarity(ItemDrop.ItemData item)
    {
        if (Rarity.Fixed(item, out var fixedLevel))
            return Rarity.Of(fixedLevel).Id;

        return item?.m_customData != null
            && item.m_customData.TryGetValue("pt.rarity", out var id)
            && !string.IsNullOrEmpty(id)
            && Array.Exists(Rarity.All, r => r.Id == id)
                ? id
                : null;
    }

    /// <summary>
    /// Returns the position in Rarity.All cast to ItemRarity, so the enum and that array must share
    /// the same order.
    /// </summary>
    internal static ItemRarity? ExplicitLevel(ItemDrop.ItemData item)
    {
        if (!Rarity.CanHave(item) && !Rarity.Fixed(item, out _)) return null;
        var id = item != null ? ExplicitRarity(item) : null;
        if (id == null) return null;
        for (var i = 0; i < Rarity.All.Length; i++)
            if (Rarity.All[i].Id == id) return (ItemRarity)i;
        return null;
    }

    private static void Apply(InventoryElement element, string rarity, bool selected)
    {
        var button = element.m_button;
        var background = VisibleBackground(element);
        if (background == null) return;

        // An empty rarity restores the vanilla slot and turns the legendary effect off.
        if (string.IsNullOrEmpty(rarity))
        {
            InventorySlotFrame.Disable(button);
            LegendarySlotFx.Sync(element, false, false);
            return;
        }

        var normal = UiKit.InventorySlot(rarity, false);
        // Without a hover sprite the frame uses the normal sprite in both states.
        var active = UiKit.InventorySlot(rarity, true) ?? normal;

        InventorySlotFrame.Sync(element, background, rarity, normal, active, selected);
        LegendarySlotFx.Sync(element, rarity == "legendary", selected);
    }

    /// <summary>
    /// Фон ячейки: целевая графика кнопки, иначе её Image, иначе самый большой
    /// дочерний Image, не являющийся иконкой, значком или нашим слоем.
    /// </summary>
    internal static Image VisibleBackground(InventoryElement element)
    {
        var button = element.m_button;
        if (button.targetGraphic is Image backing)
            return backing;

        var self = button.GetComponent<Image>();
        if (self != null) return self;

        // bestArea starts at -1 so even a zero-sized image can win; the result is null only when
        // no child image is left after the exclusions.
        Image best = null;
        var bestArea = -1f;

        foreach (var image in element.GetComponentsInChildren<Image>(true))
        {
            if (image == null || image == element.m_icon || image == element.m_equiped ||
                image == element.m_queued || image == element.m_noteleport ||
                image == element.m_food || image == element.m_dropFocus)
                continue;

            if (element.m_selected != null && image.transform.IsChildOf(element.m_selected.transform))
                continue;

            var name = image.transform.name;
            // Skips layers that the slot effects add to the cell by these names, so they are never
            // taken for the background.
            if (name == "RarityFrame" || name == "FrameGlow" || name == "RailGlint" || name == "Ember")
                continue;

            var rect = image.rectTransform.rect;
            // Abs keeps the area positive for rects with negative width or height.
            var area = Mathf.Abs(rect.width * rect.height);

            if (area > bestArea)
            {
                bestArea = area;
                best = image;
            }
        }

        return best;
    }
}

/// <summary>
/// Рамка редкости поверх фона ячейки: при наведении или выделении меняет спрайт
/// и сдвигается, а при отключении возвращает исходный вид ячейки.
/// </summary>
internal sealed class InventorySlotFrame : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Snapshot of the vanilla background, button and selection-marker state, taken once while
    /// cached is false. custom is true while the rarity frame replaces that state.
    /// </summary>
    private Image frame, background;
    private Button button;
    private InventoryElement element;
    private Sprite normal, active, originalSprite;
    private Material originalMaterial;
    private Image.Type originalType;
    private Color originalColor, originalHighlightColor, originalTouchHighlightColor;
    private bool originalPreserveAspect;
    private Selectable.Transition originalTransition;
    private SpriteState originalSpriteState;
    private ColorBlock originalColors;
    private Graphic originalTargetGraphic;
    private Graphic[] selectedGraphics;
    private Color[] selectedColors;
    private Vector2 activeRegistration;
    private bool cached, custom, selected, hovered;

    /// <summary>
    /// Adds the component to the button on first use, then reapplies the custom state and the frame
    /// sprite on every call.
    /// </summary>
    public static void Sync(InventoryElement element, Image background, string rarity, Sprite normal, Sprite active, bool selected)
    {
        var button = element?.m_button;
        if (button == null || background == null || normal == null)
            return;

        var slot = button.GetComponent<InventorySlotFrame>();
        if (slot == null)
            slot = button.gameObject.AddComponent<InventorySlotFrame>();

        slot.Ensure(element, background);
        slot.normal = normal;
        slot.active = active != null ? active : normal;
        slot.activeRegistration = Registration(rarity);
        slot.selected = selected;
        slot.custom = true;
        slot.ApplyCustomState();
        slot.Refresh();
    }

    /// <summary>
    /// Offset in 384-unit art space that the hovered or selected sprite is shifted by; Refresh
    /// scales it to the frame's size.
    /// </summary>
    private static Vector2 Registration(string rarity) => rarity switch
    {
        "common" => new Vector2(-1.5f, 5f),
        "magic" => new Vector2(-2f, 11.5f),
        "rare" => new Vector2(-3.5f, 18.5f),
        "unique" => new Vector2(-5f, 12.5f),
        "legendary" => new Vector2(-9.5f, 15.5f),
        _ => Vector2.zero,
    };

    /// <summary>Removes and restores the vanilla slot component visuals.</summary>
    public static void Disable(Button button)
    {
        if (button == null)
            return;

        var slot = button.GetComponent<InventorySlotFrame>();
        if (slot != null)
            slot.RestoreVanilla();
    }

    private void Ensure(InventoryElement owner, Image host)
    {
        // The snapshot is taken only once, so later calls never record the cleared custom colours
        // as the vanilla look.
        if (!cached)
        {
            cached = true;
            element = owner;
            button = owner.m_button;
            background = host;
            originalSprite = host.sprite;
            originalMaterial = host.material;
            originalType = host.type;
            originalPreserveAspect = host.preserveAspect;
            originalColor = host.color;
            originalTransition = button.transition;
            originalSpriteState = button.spriteState;
            originalColors = button.colors;
            originalTargetGraphic = button.targetGraphic;
            originalHighlightColor = owner.HighlightOriginalColor;
            originalTouchHighlightColor = owner.m_touchHighlightColor;
            if (owner.m_selected != null)
            {
                selectedGraphics = owner.m_selected.GetComponentsInChildren<Graphic>(true);
                selectedColors = new Color[selectedGraphics.Length];
                for (var i = 0; i < selectedGraphics.Length; i++) selectedColors[i] = selectedGraphics[i].color;
            }
        }

        // The frame is rebuilt only when the background image has changed; the old one is
        // destroyed first.
        if (frame != null && frame.transform.parent == host.transform)
            return;

        if (frame != null)
            Destroy(frame.gameObject);

        var go = new GameObject(
            "RarityFrame",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image));

        go.transform.SetParent(host.transform, false);
        // Sibling index 0 draws the frame behind the background's other children.
        go.transform.SetSiblingIndex(0);

        frame = go.GetComponent<Image>();
        frame.raycastTarget = false;
        frame.type = Image.Type.Simple;
        frame.preserveAspect = true;
        frame.material = null;

        var rect = frame.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // The frame extends 11 units past each edge of the background, so a 70-unit cell gets a
        // 92-unit frame.
        rect.offsetMin = new Vector2(-11f, -11f);
        rect.offsetMax = new Vector2(11f, 11f);
        rect.localScale = Vector3.one;
    }

    private void ApplyCustomState()
    {
        if (background == null || button == null)
            return;

        // Transition None and a clear background stop the game's tint or sprite swap from showing
        // behind the frame. White highlight colours and clear selection graphics leave the lifted
        // frame as the only hover and selection mark.
        button.targetGraphic = background;
        button.transition = Selectable.Transition.None;
        background.color = Color.clear;
        background.canvasRenderer.SetColor(Color.clear);
        element.HighlightOriginalColor = Color.white;
        element.m_touchHighlightColor = Color.white;
        if (selectedGraphics != null)
            for (var i = 0; i < selectedGraphics.Length; i++)
                if (selectedGraphics[i] != null) selectedGraphics[i].color = Color.clear;

        if (frame != null)
            frame.gameObject.SetActive(normal != null);
    }

    private void RestoreVanilla()
    {
        // Without a snapshot or while already vanilla there is nothing to restore, so repeated
        // calls do nothing.
        if (!cached || !custom)
            return;

        custom = false;
        hovered = selected = false;
        if (frame != null) frame.gameObject.SetActive(false);
        if (background != null)
        {
            background.sprite = originalSprite;
            background.material = originalMaterial;
            background.type = originalType;
            background.preserveAspect = originalPreserveAspect;
            background.color = originalColor;
            background.canvasRenderer.SetColor(originalColor);
        }

        if (button != null)
        {
            button.targetGraphic = originalTargetGraphic;
            button.transition = originalTransition;
            button.spriteState = originalSpriteState;
            button.colors = originalColors;
        }
        if (element != null)
        {
            element.HighlightOriginalColor = originalHighlightColor;
            element.m_touchHighlightColor = originalTouchHighlightColor;
        }
        if (selectedGraphics != null)
            for (var i = 0; i < selectedGraphics.Length; i++)
                if (selectedGraphics[i] != null) selectedGraphics[i].color = selectedColors[i];
    }

    private void Refresh()
    {
        if (!custom)
            return;

        // A hovered or selected slot uses the active sprite and the rarity offset.
        var lifted = hovered || selected;

        if (frame == null || normal == null)
            return;

        frame.sprite = lifted ? active : normal;
        // Example: a 92-unit frame gives a scale of 92/384 ≈ 0.24, so the legendary offset (-9.5,
        // 15.5) becomes about (-2.3, 3.7).
        var scale = Mathf.Min(frame.rectTransform.rect.width, frame.rectTransform.rect.height) / 384f;
        frame.rectTransform.anchoredPosition = lifted ? activeRegistration * scale : Vector2.zero;
        frame.color = Color.white;
        frame.canvasRenderer.SetColor(Color.white);
    }

    public void OnPointerEnter(PointerEventData _)
    {
        // Pointer events change nothing while the slot shows its vanilla look.
        if (!custom)
            return;

        hovered = true;
        Refresh();
    }

    public void OnPointerExit(PointerEventData _)
    {
        if (!custom)
            return;

        hovered = false;
        Refresh();
    }
}
