using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// The open Runic Chest as the inventory window shows it: the ledger lives in the chest's ZDO,
    /// and the chest's own working cell is drawn by the container grid.
    /// </summary>
    public static class RuneChestWindow
    {
        /// <summary>
        /// The container-grid cell that holds the item, while a Runic Chest is open and the item
        /// sits in its working cell; null otherwise.
        /// </summary>
        public static InventoryElement WorkingElement(ItemDrop.ItemData item)
        {
            var gui = InventoryGui.instance;
            if (item == null || gui == null || !InventoryGui.IsVisible()) return null;
            var chest = gui.m_currentContainer;
            if (!RuneChest.Is(chest)) return null;
            var grid = gui.m_containerGrid;
            var inv = chest.GetInventory();
            if (grid == null || inv == null || grid.GetInventory() != inv || !inv.ContainsItem(item)) return null;
            return grid.GetElement(item.m_gridPos.x, item.m_gridPos.y, inv.GetWidth());
        }

        /// <summary>The icon of that cell, or null.</summary>
        public static Image WorkingIcon(ItemDrop.ItemData item)
        {
            var element = WorkingElement(item);
            return element != null ? element.m_icon : null;
        }
    }
}
