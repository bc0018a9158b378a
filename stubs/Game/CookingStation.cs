// Stand-in for the host game: CookingStation, a cooking rack, oven or iron pan with its slots.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    public string HoverText() => GetHoverText();
    public Switch m_addFoodSwitch;
    public bool m_canOvercookItems = true;
    public ItemDrop m_overCookedItem;
    public bool IsItemAllowed(ItemDrop.ItemData item) => false;
    public ItemDrop.ItemData FindCookableItem(Inventory inventory) => null;
    public enum Status { NotDone, Done, Burnt }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public Transform[] m_slots = new Transform[0];
    public bool m_useFuel;
    public bool m_requireFire = true;
    public EffectList m_doneEffect = new EffectList();
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public void UpdateCooking() { }
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => CookItem(user, item);
    public bool OnInteract(Humanoid user) => false;
    public bool CookItem(Humanoid user, ItemDrop.ItemData item) => false;
    public void RPC_AddItem(long sender, string itemName) { }
    public void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount = 1) { }
    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool hasChanged = false, long owner = 0L) { }
    public void SpawnItem(string name, int slot, Vector3 userPoint, bool burnt) { }
    public bool IsItemDone(string itemName) => false;
    public bool HaveDoneItem() => false;
    public Status NextItemStatus() => Status.NotDone;
    /// <summary>
    /// Slot 0 is reported free whenever any slot exists, even if it is full, unlike the game, which
    /// looks for an empty slot.
    /// </summary>
    public int GetFreeSlot() => m_slots.Length > 0 ? 0 : -1;
}
