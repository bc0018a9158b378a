// Stand-in for the host game: InventoryGrid, the grid of cells that shows one inventory.
using System;
using System.Collections.Generic;
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop, None }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public int m_width = 8;
    public float m_elementSpace = 70f;
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    private Vector2i m_selected = new Vector2i(0, 0);

    public Inventory GetInventory() => m_inventory;
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem) => m_inventory = inventory;
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem) { }
    public void UpdateGamepad() { }
    public void OnLeftDown(UIInputHandler clickHandler) { }
    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) { }
    public Vector2i GetElementPos(InventoryElement element) => element != null ? element.Position : new Vector2i(-1, -1);
    public InventoryElement GetElement(int x, int y, int width)
    {
        int i = y * width + x;
        return i >= 0 && i < m_elements.Count ? m_elements[i] : null;
    }
    /// <summary>
    /// This stub always gives null. The game gives the cell under the mouse pointer.
    /// </summary>
    public InventoryElement GetHoveredElement() => null;
    public Vector2 GetButtonPos(int x, int y) => Vector2.zero;
}
