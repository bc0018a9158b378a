// Stand-in for the host game: Inventory, a grid of items that holds what is added to it (as the plug-in uses and patches it).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public ItemDrop.ItemData FindItem(string name, int quality = -1) { return GetItem(name, quality); }
    public void GetWornItems(List<ItemDrop.ItemData> worn) { worn.AddRange(GetWornItems()); }
    public List<ItemDrop.ItemData> GetWornItems() { List<ItemDrop.ItemData> l = new List<ItemDrop.ItemData>(); foreach (ItemDrop.ItemData i in m_inventory) if (i.m_shared.m_useDurability && i.m_durability < i.GetMaxDurability()) l.Add(i); return l; }
    public bool ContainsItemByName(string name) { return HaveItem(name); }
    /// <summary>
    /// This stub gives true whatever the inventory holds. The game gives false while any item is
    /// marked as not teleportable, unless ignoreTeleportable is set.
    /// </summary>
    public bool IsTeleportable(bool ignoreTeleportable = false) { return true; }
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) { foreach (ItemDrop.ItemData i in m_inventory) if (i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)) return i; return null; }
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null) { foreach (ItemDrop.ItemData i in m_inventory) if (i.m_shared.m_ammoType == ammoName) return i; return null; }
    public string m_name = "";
    public Sprite m_bkg;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width = 4;
    public int m_height = 4;
    public float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public string GetName() { return m_name; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public int NrOfItems() { return m_inventory.Count; }
    public float GetTotalWeight() { return m_totalWeight; }

    public void Changed(bool a = false, bool b = false)
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    public void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) m_totalWeight += item.GetWeight();
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    /// <summary>
    /// This stub ignores topFirst and always scans from the top row down. In the game, false starts
    /// the search from the bottom row.
    /// </summary>
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }
    public bool HaveEmptySlot() { return GetEmptySlots() > 0; }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }

    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) return true;
        return false;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)) n += item.m_stack;
        return n;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_equipped) list.Add(item);
        return list;
    }

    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_stack < item.m_shared.m_maxStackSize) return item;
        return null;
    }

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_stack < item.m_shared.m_maxStackSize) n += item.m_shared.m_maxStackSize - item.m_stack;
        return n;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) { return HaveEmptySlot() || FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) >= (stack < 0 ? item.m_stack : stack); }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        if (m_inventory.Contains(item)) return true;
        ItemDrop.ItemData stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
        if (stack != null && stack.m_stack + item.m_stack <= stack.m_shared.m_maxStackSize)
        {
            stack.m_stack += item.m_stack;
            Changed();
            return true;
        }
        Vector2i slot = FindEmptySlot(true);
        if (slot.x < 0) return false;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || GetItemAt(pos.x, pos.y) != null) return AddItem(item);
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x = -1, int y = -1, bool allowSwap = false)
    {
        if (item == null) return false;
        if (x < 0 || y < 0) { ItemDrop.ItemData part = item.Clone(); part.m_stack = amount; return AddItem(part); }
        ItemDrop.ItemData copy = item.Clone();
        copy.m_stack = amount;
        return AddItem(copy, new Vector2i(x, y));
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp = false, bool applyWorldLevel = false, bool stackLast = false)
    {
        ItemDrop.ItemData item = Create(name, stack, quality, variant, crafterID, crafterName);
        if (item == null) return null;
        return AddItem(item, position) ? item : null;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality = 1, int variant = 0, long crafterID = 0L, string crafterName = "", bool pickedUp = false, bool applyWorldLevel = false)
    {
        ItemDrop.ItemData item = Create(name, stack, quality, variant, crafterID, crafterName);
        if (item == null) return null;
        return AddItem(item) ? item : null;
    }

    private static ItemDrop.ItemData Create(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveItem(int index)
    {
        if (index < 0 || index >= m_inventory.Count) return false;
        m_inventory.RemoveAt(index);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) { return RemoveItem(item, 1); }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void RemoveUnequipped()
    {
        m_inventory.RemoveAll(i => !i.m_equipped);
        Changed();
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
            if (AddItem(item)) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
        Changed();
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!AddItem(item)) return false;
        fromInventory.RemoveItem(item);
        return true;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    // Moves every stackable, unworn item of the other inventory whose kind this one already holds.
    public void StackAll(Inventory fromInventory, bool message = false)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.m_inventory))
            if (item.m_shared.m_maxStackSize > 1 && !item.m_equipped && ContainsItemByName(item.m_shared.m_name))
                MoveItemToThis(fromInventory, item);
        Changed();
    }
    /// <summary>
    /// Save and both Load overloads are empty here, so the package is neither written nor read. The
    /// game writes each item to the ZPackage and reads the items back from it.
    /// </summary>
    public void Save(ZPackage pkg) { }
    public void Load(ZPackage pkg) { }
    public void Load(ZPackage pkg, bool notify) { }
}
