// Stand-in for the host game: ObjectDB, the registry of item prefabs, recipes and status effects.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    /// <summary>The game wakes its item database here; the plug-in adds its items after it.</summary>
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[GetPrefabHash(item)] = item;
        m_terrainOpsByHash.Clear();
        foreach (TerrainOp op in m_terrainOps)
            if (op != null) m_terrainOpsByHash[GetPrefabHash(op.gameObject)] = op;
    }

    public int GetPrefabHash(GameObject prefab) => prefab.name.GetStableHashCode();

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    /// <summary>
    /// Unlike the game, which answers only from the hash dictionary, this stub scans m_items by
    /// name hash on a miss and caches any hit, so items added after UpdateRegisters are still
    /// found.
    /// </summary>
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null) return item;
        foreach (GameObject go in m_items)
            if (go != null && go.name.GetStableHashCode() == hash) { m_itemByHash[hash] = go; return go; }
        return null;
    }

    public bool TryGetItemPrefab(ItemDrop.ItemData.SharedData shared, out GameObject prefab)
    {
        foreach (GameObject go in m_items)
        {
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop != null && StandIn.Get(StandIn.Get(drop, "m_itemData"), "m_shared") == (object)shared) { prefab = go; return true; }
        }
        prefab = null;
        return false;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        string name = StandIn.ItemName(item);
        foreach (Recipe recipe in m_recipes)
            if (recipe != null && recipe.m_item != null && name != null && StandIn.ItemName(StandIn.Get(recipe.m_item, "m_itemData")) == name) return recipe;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se != null && se.name.GetStableHashCode() == nameHash) return se;
        return null;
    }
}
