/*
 * Names the Rune of Guise and marks inventory cells whose item wears another item's look. After
 * every InventoryGrid.UpdateGui, the Grid patch first hides the badge on every cell. It then finds
 * each item whose custom data holds the look key and shows the badge on the cell at that item's
 * grid position. Sync creates the badge on first need, beside the cell's icon, and finds it by
 * name afterwards; the badge sprite is loaded once and shared by all cells.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Gear {
  /// <summary>
  ///   The Rune of Guise, known by its prefab name, with its display name read from ObjectDB.
  /// </summary>
  internal static class Transmog {

    /// <summary>
    ///   The rune's prefab name.  Never matched on the displayed name, players own that.
    /// </summary>
    public const string RunePrefab = "PT_RuneOfGuise";

    public static string RuneName {
      get {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(RunePrefab) : null;

        // Before ObjectDB exists, or when the prefab is not registered, the localization token is
        // returned instead.
        return prefab ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : "$item_pt_runeofguise";
      }
    }

  }

  /// <summary>
  ///   The small violet mark an item in the inventory is drawn with while its looks are somebody
  ///   else's.  The badge is a sibling of the cell's item icon, so it draws with the cell.
  /// </summary>
  internal static class TransmogBadge {
    private static readonly Color Violet = new Color(0.78f, 0.45f, 1f, 1f);

    private static Sprite sprite;

    /// <summary>
    /// Only the key's presence counts; its value is never read.
    /// </summary>
    public static bool Transmogged(ItemDrop.ItemData item) =>
        item != null && item.m_customData != null && item.m_customData.ContainsKey("selnotix.equipment.v1.look");

    /// <summary>Shows it on, or takes it off, the one element's cell.</summary>
    public static void Sync(InventoryElement element, ItemDrop.ItemData item) {
      if (!element || !element.m_icon) return;

      Transform row   = element.m_icon.rectTransform.parent;
      // Found by name, so a cell holds at most one badge however often Sync runs.
      Transform badge = row.Find("Transmog badge");

      if (!Transmogged(item)) {
        if (badge) badge.gameObject.SetActive(false);
        return;
      }

      if (!badge) {
        if (!sprite) sprite = SlotArt.Built("PassiveTree.item.PT_RuneOfGuise.png");

        Image image = new GameObject("Transmog badge", typeof(RectTransform)).AddComponent<Image>();
        RectTransform rect = image.rectTransform;
        rect.SetParent(row, false);

        // pinned to its own cell's top right corner, on the same plane as the icon
        rect.pivot         = rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
        // The badge is 16 by 16, inset 3 pixels left of and below the top right corner.
        rect.anchoredPosition = new Vector2(-3f, -3f);
        rect.sizeDelta        = new Vector2(16f, 16f);
        image.sprite        = sprite;
        image.preserveAspect = true;
        image.raycastTarget = false;
        image.color         = Violet;
        badge = rect;
      }

      // Moved last every time, so it draws over the icon and over anything added to the cell
      // later.
      badge.SetAsLastSibling();
      badge.gameObject.SetActive(true);
    }

    /// <summary>
    ///   Valheim's own grid pass, the one place the inventory cells are repainted, so the badge is
    ///   kept in step with every drag, drop, split, sort, and stack merge without any polling of
    ///   our own.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui)), HarmonyPriority(Priority.Last)]
    private static class Grid {
      private static void Postfix(InventoryGrid __instance) {
        Inventory inventory = __instance.m_inventory;
        if (!Module.On || inventory == null || __instance.m_elements == null) return;

        int width = inventory.GetWidth();

        // Clearing every cell first hides the badge on a cell whose marked item has moved away.
        foreach (InventoryElement element in __instance.m_elements)
          if (element) TransmogBadge.Sync(element, null);

        if (width <= 0) return; // a grid with no columns

        foreach (ItemDrop.ItemData item in inventory.GetAllItems()) {
          if (!TransmogBadge.Transmogged(item)) continue;

          // Cells are row-major: with width 8, an item at (3, 2) maps to element 19; indices
          // outside the element list are skipped.
          int index = item.m_gridPos.y * width + item.m_gridPos.x;
          if (index >= 0 && index < __instance.m_elements.Count)
            TransmogBadge.Sync(__instance.m_elements[index], item);
        }
      }
    }
  }
}
