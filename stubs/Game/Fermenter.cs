// Stand-in for the host game: Fermenter, the barrel that turns mead bases into meads.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    public enum Status { Empty, Fermenting, Exposed, Ready }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public float m_tapDelay = 1.5f;
    public bool m_exposed;
    public bool m_hasRoof;
    public EffectList m_addedEffects = new EffectList();
    public EffectList m_tapEffects = new EffectList();
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;
    public string m_delayedTapItem = "";

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public void SlowUpdate() { }
    public void UpdateCover(float dt, bool forceUpdate = false) { }
    /// <summary>
    /// Only Empty or Fermenting here; the game also reports Exposed when uncovered and Ready once
    /// fermentation time passes the duration.
    /// </summary>
    public Status GetStatus() => GetContent() == 0 ? Status.Empty : Status.Fermenting;
    public int GetContent() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt(ZDOVars.s_content, 0) : 0;
    public bool IsItemAllowed(int itemHash) => m_conversion.Exists(c => c.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == itemHash);
    public ItemDrop.ItemData FindCookableItem(Inventory inventory) => null;
    public void drop(ItemDrop item) { }
    public bool IsItemAllowed(ItemDrop.ItemData item) => item != null && IsItemAllowed(StandIn.PrefabName(item));
    public bool IsItemAllowed(string itemName) => m_conversion.Exists(c => c.m_from != null && c.m_from.gameObject.name == itemName);
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => AddItem(user, item);
    /// <summary>
    /// Always false here; the game checks that the item is allowed and the barrel empty, then sends
    /// it to the add RPC.
    /// </summary>
    public bool AddItem(Humanoid user, ItemDrop.ItemData item) => false;
    public void RPC_AddItem(long sender, int itemHash) { }
    public void RPC_Tap(long sender) { }
    public void DelayedTap() { }
    public void DropAllItems() { }
    public void ResetFermentationTimer() { }
    public double GetFermentationTime() => 0.0;
    public ItemConversion GetItemConversion(string itemName) => m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName);
}
