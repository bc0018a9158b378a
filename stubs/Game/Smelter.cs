// Stand-in for the host game: Smelter, a kiln, furnace or other station that turns ore into product with fuel.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// In this smelter stub, adding ore or fuel always returns false, and UpdateSmelter, Spawn and the
/// bake timer do nothing, so nothing is ever smelted, unlike in the game.
/// </summary>
public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public bool m_spawnStack;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;
    public EffectList m_produceEffects = new EffectList();

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public void UpdateSmelter() { }
    public bool IsItemAllowed(ItemDrop.ItemData item) => item != null && IsItemAllowed(StandIn.PrefabName(item));
    public bool IsItemAllowed(string itemName) => m_conversion.Exists(c => c.m_from != null && c.m_from.gameObject.name == itemName);
    public int GetQueueSize() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt(ZDOVars.s_queued, 0) : 0;
    public float GetFuel() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item) => false;
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item) => false;
    public string OnHoverAddOre() => "";
    public string OnHoverAddFuel() => "";
    public string OnHoverEmptyOre() => "";
    public void RPC_AddOre(long sender, string name) { }
    public void QueueProcessed(string ore) { }
    public void SetBakeTimer(float t) { }
    public void Spawn(string ore, int stack) { }
    public void DropAllItems() { }
}
