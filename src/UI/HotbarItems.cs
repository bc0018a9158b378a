using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    internal static class HotbarItems
    {
        /// <summary>
        /// The bar's private item list is read through a field accessor.
        /// </summary>
        private static readonly AccessTools.FieldRef<HotkeyBar, List<ItemDrop.ItemData>> barItems =
            AccessTools.FieldRefAccess<HotkeyBar, List<ItemDrop.ItemData>>("m_items");

        // The item in bar slot i: the inventory's item at that column when its icon matches the
        // slot's, else the bar's own item list matched by icon. Null when the slot's icon is
        // hidden or has no sprite.
        public static ItemDrop.ItemData At(HotkeyBar bar, int i, Inventory inv)
        {
            if (bar?.m_elements == null || i < 0 || i >= bar.m_elements.Count) return null;
            Image ic = bar.m_elements[i]?.m_icon;
            if (ic == null || !ic.gameObject.activeSelf || ic.sprite == null) return null;
            // Checks column i of the inventory's first row first.
            ItemDrop.ItemData live = inv?.GetItemAt(i, 0);
            if (live != null && live.GetIcon() == ic.sprite) return live;
            List<ItemDrop.ItemData> rows = null;
            // Any failure reading the field falls through to null.
            try { rows = barItems(bar); } catch { }
            if (rows != null)
                foreach (ItemDrop.ItemData row in rows)
                    if (row != null && row.GetIcon() == ic.sprite) return row;
            return null;
        }
    }
}
