using HarmonyLib;
using PassiveTree.Gear;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// <summary>
/// Rings, sigils, gems, jewels and keys are small accents, so their grid icons
/// are drawn at two-thirds size; every other item keeps its full size.
/// </summary>
public static class SmallItemIcons
{
    public const float Small = 0.66f;

    public static bool IsSmall(ItemDrop.ItemData it)
    {
        if (it?.m_shared is null) return false;
        var dn = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
        return dn.StartsWith("PT_Ring") || dn.StartsWith("PT_Sigil") || dn.StartsWith("PT_Gem")
            || dn.StartsWith("PT_Unique_Ring") || dn.StartsWith("PT_HallsKey") || State.IsRingItem(it) || Jewels.Is(it);
    }

    /// <summary>Target icon size for <paramref name="it"/>: two-thirds for small items, unity for everything else.</summary>
    public static float Scale(ItemDrop.ItemData it) => IsSmall(it) ? Small : 1f;

    /// <summary>Shrinks the icon to two-thirds for a small item, or back to full size for anything else.</summary>
    public static void Apply(Image icon, ItemDrop.ItemData it)
    {
        if (icon == null) return;
        // A null item resets to full size.
        var scale = it is not null ? Scale(it) : 1f;
        var slot = icon.rectTransform;
        // Skips the write when the scale already matches within 0.001, as this runs on every grid
        // refresh.
        if (Mathf.Abs(slot.localScale.x - scale) > 0.001f)
            slot.localScale = new Vector3(scale, scale, 1f);
    }

    /// <summary>
    /// The shrink is applied where the grid lays out its items; empty slots are
    /// reset to full size first.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    private static class Grid
    {
        /// <summary>
        /// Low priority runs after other postfixes, so this scale wins.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(InventoryGrid __instance)
        {
            var inv = __instance.m_inventory;
            if (inv is null || __instance.m_elements is null) return;
            var width = inv.GetWidth();
            // Unused slots are reset first; an element reused after its item moved would otherwise
            // stay shrunk.
            foreach (var el in __instance.m_elements)
                if (el != null && el.m_icon != null && !el.m_used)
                    Apply(el.m_icon, null);
            foreach (var item in inv.GetAllItems())
            {
                // Row-major index; positions outside the element list are skipped.
                var slot = item.m_gridPos.y * width + item.m_gridPos.x;
                if (slot < 0 || slot >= __instance.m_elements.Count) continue;
                var element = __instance.m_elements[slot];
                if (element != null) Apply(element.m_icon, item);
            }
        }
    }
}
