/*
 * Links the player's backpack to the character portrait and adds a clickable coin purse plate
 * beside the inventory. After each refresh of the player's inventory grid, the portrait is told
 * which backpack item to focus. PursePlate copies the weight display into a coin display. Each
 * tick it places itself, shows the coin total and builds a tooltip for the largest coin stack.
 * Clicks either store dragged coins or take coins out. Two optional patches make equipment-row
 * cells count as protected cells in another mod's checks.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.Gear;

[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory))]
static class BackpackHoverFocus
{
    /// <summary>
    /// When set, this item is focused instead of the hovered one; null means follow the cursor.
    /// </summary>
    public static ItemDrop.ItemData TestItem;

    static void Postfix(InventoryGrid __instance)
    {
        var gui = InventoryGui.instance;
        // Container grids also run UpdateInventory, so only the player's own grid drives the
        // portrait.
        if (!gui || __instance != gui.m_playerGrid) return;
        Portrait doll = Module.CurrentSheet?.Doll;
        if (doll == null) return;
        ItemDrop.ItemData item = TestItem;
        InventoryElement hovering = item == null ? __instance.GetHoveredElement() : null;
        if (hovering != null) item = ItemOf(__instance, hovering);
        // Runs even with a null item, so the portrait can drop its focus when nothing is hovered.
        doll.FocusBackpack(item);
    }

    /// <summary>
    /// Reads the item in the element's slot; a negative x position yields null.
    /// </summary>
    internal static ItemDrop.ItemData ItemOf(InventoryGrid grid, InventoryElement el)
    {
        Vector2i pos = grid.GetElementPos(el);
        return pos.x >= 0 ? grid.m_inventory?.GetItemAt(pos.x, pos.y) : null;
    }
}

/// <summary>
/// Coin display built from a copy of the weight display, which holds a coin icon and count. It may
/// take over the trash plate's slot and push that plate lower.
/// </summary>
internal sealed class PursePlate
{
    readonly InventoryGui gui;
    readonly RectTransform plate;
    readonly TMP_Text amount;
    readonly UITooltip tooltip;
    readonly RectTransform weight;
    /// <summary>
    /// Item the tooltip was last built for, so the tooltip is rebuilt only when the largest stack
    /// changes.
    /// </summary>
    ItemDrop.ItemData tipFor;
    bool logged;
    bool movedTrash;
    RectTransform movedPlate;
    Vector2 trashHome;
    /// <summary>
    /// Consecutive ticks since the panel opened; during the first 30 the plate is placed every
    /// frame.
    /// </summary>
    int openFrames;
    float placeAt;

    public PursePlate(InventoryGui inventory)
    {
        gui = inventory;
        var weightRoot = (RectTransform)gui.m_weight.transform.parent;
        var visual = new NativeVisual(weightRoot, weightRoot.parent);
        plate = visual.Root;
        plate.name = "Purse";
        weight = weightRoot;
        amount = visual.Get<TMP_Text>(gui.m_weight);
        ItemDrop.ItemData coin = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Coins")?.GetComponent<ItemDrop>()?.m_itemData : null;
        // Maps each original child to its copy and hides every copy except the background, icon
        // and weight text. If the coin prefab exists, the icon shows coins.
        foreach (Transform child in weightRoot)
        {
            RectTransform c = visual.Node(child);
            if (!c) continue;
            if ((child.name != "bkg" && child.name != "weight_icon") && child != gui.m_weight.transform)
                c.gameObject.SetActive(false);
            else if (child.name == "weight_icon" && coin != null)
            {
                var img = c.GetComponent<Image>();
                if (img)
                {
                    img.sprite = coin.GetIcon();
                    img.preserveAspect = true;
                }
            }
        }
        // Uses the plate's own Image when the copy has no "bkg" child.
        Image bg = visual.Node(weightRoot.Find("bkg"))?.GetComponent<Image>() ?? plate.GetComponent<Image>();
        // Lets clicks land on any visible image inside the plate.
        foreach (Image image in plate.GetComponentsInChildren<Image>(true))
            if (image.enabled) image.raycastTarget = true;
        PassiveTree.UI.PlateClick.HitArea(plate);
        var button = plate.gameObject.AddComponent<Button>();
        button.targetGraphic = bg;
        button.transition = Selectable.Transition.ColorTint;
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        plate.gameObject.AddComponent<SlotEvents>().Click = Click;
        // This path and SlotEvents both lead to Click with a left-button event.
        plate.gameObject.AddComponent<PassiveTree.UI.PlateClick>().Act = () => Click(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        tooltip = plate.gameObject.AddComponent<UITooltip>();
        plate.SetAsLastSibling();
    }

    public bool Alive => plate;
    public RectTransform Root => plate;
    /// <summary>
    /// World-space top edge of the plate, or NaN once the plate is destroyed.
    /// </summary>
    public float Top
    {
        get
        {
            if (!plate) return float.NaN;
            plate.GetWorldCorners(corners);
            return corners[2].y;
        }
    }

    /// <summary>
    /// Shared by all instances; each use fills it just before reading it.
    /// </summary>
    static readonly Vector3[] corners = new Vector3[4];

    /// <summary>
    /// Finds an active text under the canvas whose label is "Trash" or the localized trash label
    /// and that lies outside the plate. Returns that text's parent and logs the first match once.
    /// </summary>
    RectTransform Trash()
    {
        var canvas = weight.GetComponentInParent<Canvas>();
        if (!canvas) return null;
        foreach (TMP_Text text in canvas.GetComponentsInChildren<TMP_Text>(false))
        {
            if (text.transform.IsChildOf(plate) || text.text == null) continue;
            string shown = text.text.Trim();
            if (shown != "Trash" && shown.IndexOf("$", StringComparison.Ordinal) < 0 && shown != Localization.instance.Localize("$inventory_trash")) continue;
            if (shown != "Trash" && shown != Localization.instance.Localize("$inventory_trash")) continue;
            if (!(text.transform.parent is RectTransform p) || p == weight.parent) continue;
            if (!logged)
            {
                logged = true;
                Module.Log("Trash plate: " + p.name + " under " + (p.parent ? p.parent.name : "-"));
            }
            return p;
        }
        return null;
    }

    /// <summary>
    /// The first time a trash plate is found, the purse takes its parent, anchors, pivot, position
    /// and sibling index. The trash plate is then moved so its top sits below the weight display.
    /// With no trash plate and no columned side plates, the purse goes between the armor and weight
    /// rows.
    /// </summary>
    void Place()
    {
        RectTransform trash = movedTrash ? null : Trash();
        if (trash && !movedTrash)
        {
            plate.SetParent(trash.parent, false);
            plate.anchorMin = trash.anchorMin;
            plate.anchorMax = trash.anchorMax;
            plate.pivot = trash.pivot;
            plate.anchoredPosition = trash.anchoredPosition;
            plate.SetSiblingIndex(trash.GetSiblingIndex());
            movedTrash = true;
            movedPlate = trash;
            trashHome = trash.anchoredPosition;
        }
        if (movedPlate) TopTo(movedPlate, BelowY());
        else if (!trash && !movedTrash && !PassiveTree.UI.SidePlates.Columned) Between();
    }

    /// <summary>
    /// Example: armor bottom 200, weight top 100, weight height 50. The gap of 100 is at least 45,
    /// so the midpoint is 150 and the plate's top goes to 175. A smaller gap puts the plate below
    /// instead.
    /// </summary>
    void Between()
    {
        var armorRow = gui.m_armor ? gui.m_armor.transform.parent as RectTransform : null;
        if (!armorRow)
        {
            TopTo(plate, BelowY());
            return;
        }
        armorRow.GetWorldCorners(corners);
        float armorBottom = corners[0].y;
        weight.GetWorldCorners(corners);
        float weightTop = corners[2].y;
        float weightH = corners[2].y - corners[0].y;
        if ((armorBottom - weightTop) < weightH * 0.90f)
        {
            TopTo(plate, BelowY());
            return;
        }
        float mid = (armorBottom + weightTop) * 0.5f;
        TopTo(plate, mid + weightH * 0.5f);
    }

    /// <summary>
    /// Starts at the weight's bottom edge and moves down past any "PT_"-named element under the
    /// player panel that overlaps it horizontally. Example: weight from 100 to 150 and such an
    /// element from 60 to 90 give y0 60, then 60 − 90×0.05 = 55.5.
    /// </summary>
    float BelowY()
    {
        weight.GetWorldCorners(corners);
        float x0 = corners[0].x, x1 = corners[2].x;
        float y0 = corners[0].y, y1 = corners[2].y;
        RectTransform parent = gui.m_player ? gui.m_player : (RectTransform)weight.parent;
        foreach (RectTransform rt in parent.GetComponentsInChildren<RectTransform>(false))
        {
            if (rt == weight || rt == plate || rt.IsChildOf(plate)) continue;
            if (movedPlate && rt.IsChildOf(movedPlate)) continue;
            if (!rt.name.StartsWith("PT_")) continue;
            rt.GetWorldCorners(corners);
            bool overlaps = corners[2].x > x0 && corners[0].x < x1 && corners[2].y <= y1 && corners[0].y < y0;
            if (overlaps) y0 = corners[0].y;
        }
        return y0 - (y1 - corners[0].y) * 0f - (y1 - y0) * 0.05f;
    }

    /// <summary>
    /// Moves the rect only vertically, so that its top edge lands on y.
    /// </summary>
    static void TopTo(RectTransform rt, float y)
    {
        rt.GetWorldCorners(corners);
        rt.position += new Vector3(0f, y - corners[2].y, 0f);
    }

    public void Tick(Player p)
    {
        if (!plate || !p) return;
        // Visibility follows Wallet.Enabled, and switching the plate off empties the wallet.
        bool on = Wallet.Enabled(p);
        if (plate.gameObject.activeSelf != on)
        {
            plate.gameObject.SetActive(on);
            if (!on) Wallet.Empty(p);
        }
        if (!on) return;
        // A gap of more than one frame means the panel was closed, so reopening restarts the
        // 30-frame placement run. After that, placement repeats every 0.5 s.
        if (Time.frameCount - lastTickFrame > 1) openFrames = 0;
        lastTickFrame = Time.frameCount;

        if (openFrames++ < 30 || Time.unscaledTime >= placeAt)
        {
            Place();
            placeAt = Time.unscaledTime + 0.5f;
        }

        int total = Wallet.Total(p);
        // shownTotal starts at int.MinValue, so the first tick always writes the text.
        if (amount && total != shownTotal)
        {
            amount.text = total.ToString();
            shownTotal = total;
        }

        // Falls back to the coin prefab so the tooltip still exists when the purse holds no coins.
        ItemDrop.ItemData biggest = Wallet.Biggest(p) ?? ObjectDB.instance?.GetItemPrefab("Coins")?.GetComponent<ItemDrop>()?.m_itemData;
        if (biggest != null && biggest != tipFor)
        {
            gui.m_playerGrid.CreateItemTooltip(biggest, tooltip);
            tipFor = biggest;
        }
    }

    int lastTickFrame = -10;
    int shownTotal = int.MinValue;

    void Click(PointerEventData e)
    {
        Player p = Player.m_localPlayer;
        if (!p || e.button != PointerEventData.InputButton.Left || !PassiveTree.UI.PlateClick.Guard()) return;
        Inventory purse = p.GetInventory();

        // A dragged stack that isn't coins is ignored. Dropped coins go through Wallet.Put, and
        // the drag is cleared only if that succeeds.
        if (gui.m_dragItem != null)
        {
            if (State.Prefab(gui.m_dragItem) != "Coins") return;
            Inventory from = gui.m_dragInventory;
            ItemDrop.ItemData coin = gui.m_dragItem;
            int stack = gui.m_dragAmount;
            if (Wallet.Put(purse, from, coin, stack)) gui.SetupDragItem(null, null, 1);
            return;
        }

        ItemDrop.ItemData biggest = Wallet.Biggest(p);
        if (biggest == null) return;
        // Stacks above one open the split dialog, limited to the maximum stack size when the stack
        // exceeds it. A single coin is picked up directly.
        if (biggest.m_stack > 1)
        {
            gui.ShowSplitDialog(biggest, purse);
            if (biggest.m_stack > biggest.m_shared.m_maxStackSize)
                gui.m_splitDialog.UpdateLimits(biggest.m_shared.m_maxStackSize, false);
        }
        else gui.SetupDragItem(biggest, purse, 1);
    }

    public void Dispose()
    {
        // Puts the moved trash plate back at the position it had when it was taken.
        if (movedPlate) movedPlate.anchoredPosition = trashHome;
        if (plate) UnityEngine.Object.Destroy(plate.gameObject);
    }

    public bool SplitOpen => gui.m_splitDialog && gui.m_splitDialog.gameObject.activeInHierarchy;

    public void Press() => Click(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
}

/// <summary>
/// Prepare returns false when the other mod's type or method is absent, so Harmony skips the patch.
/// The postfix only turns false into true for equipment-row cells while the module is on.
/// </summary>
[HarmonyPatch]
static class QuickStackModEquipCells
{
    static MethodBase Target() => AccessTools.Method(
        AccessTools.TypeByName("QuickStackStore.CompatibilitySupport"), "InternalIsEquipOrQuickSlot");

    static bool Prepare() => Target() != null;
    static MethodBase TargetMethod() => Target();

    static void Postfix(Vector2i itemPos, ref bool __result)
    {
        if (!__result && Module.On && EquipRows.IsCell(Player.m_localPlayer, itemPos)) __result = true;
    }
}

[HarmonyPatch]
static class QuickStackModFavouriteCells
{
    static MethodBase Target() => AccessTools.Method(
        AccessTools.TypeByName("QuickStackStore.UserConfig"), "IsSlotFavorited",
        new[] { typeof(Vector2i) });

    static bool Prepare() => Target() != null;
    static MethodBase TargetMethod() => Target();

    static void Postfix(Vector2i position, ref bool __result)
    {
        if (!__result && Module.On && EquipRows.IsCell(Player.m_localPlayer, position)) __result = true;
    }
}
