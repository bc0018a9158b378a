// Stand-in for the host game: Container, a chest or other storage with an inventory saved in its ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Contents exist only in the in-memory inventory, because Save and Load are empty while the game
/// writes them to the ZDO. Every player also passes CheckAccess, and removal is always allowed,
/// whatever the privacy setting or ward.
/// </summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public ZNetView m_rootObjectOverride;
    public GameObject m_destroyedLootPrefab;
    public ZNetView m_nview;
    public Inventory m_inventory;
    public uint m_lastRevision = uint.MaxValue;
    public bool m_loading;
    private bool m_inUse;

    public void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        try { m_inventory = (Inventory)Activator.CreateInstance(typeof(Inventory), m_name, m_bkg, m_width, m_height); }
        catch (Exception) { m_inventory = null; }
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;
    public bool CanBeRemoved() => true;
    public bool CheckAccess(long playerID) => true;
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        InventoryGui.instance?.Show(this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool TakeAll(Humanoid character) => false;
    // The stack request goes to the chest's owner, who grants it while nobody uses the chest; the answer
    // comes back through RPC_StackResponse (here at once, as for the one player of a local world).
    public bool StackAll()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        RPC_StackResponse(0L, !IsInUse());
        return true;
    }
    public void AddDefaultItems() { }
    public void DropAllItems() { }
    public void DropAllItems(GameObject lootContainerPrefab) { }
    public void CheckForChanges() { }
    public void OnContainerChanged() { if (!m_loading && IsOwner()) Save(); }
    public void OnDestroyed() { }
    public void UpdateRows() { }
    public void RPC_OpenResponse(long uid, bool granted) { }
    public void RPC_StackResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer != null) m_inventory?.StackAll(Player.m_localPlayer.GetInventory(), true);
    }
    public void RPC_TakeAllResponse(long uid, bool granted) { }

    public void Save() { }
    public void Load() { }
}
