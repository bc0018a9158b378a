using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree;

/// The game's own assets, grabbed while its loading screen still holds
/// them. A SoftReference to an asset the game unloaded can no longer give
/// it back, and the game never asks again once the reference is empty - so
/// anything wanted after that point has to have been kept by us.
internal static class GameAssets
{
    /// <summary>
    /// Ids loaded through Keep, used so a SoftReference is loaded only once per asset.
    /// </summary>
    static readonly HashSet<SoftReferenceableAssets.AssetID> held = new HashSet<SoftReferenceableAssets.AssetID>();

    /// The asset, loading it once and remembering that it was loaded so a
    /// later scene change cannot take it away.
    public static T Keep<T>(SoftReferenceableAssets.SoftReference<T> r) where T : UnityEngine.Object
    {
        if (!r.IsValid) return null;
        // Add returns false when the asset is already held, so Load runs once; a failed load gives
        // up the claim and rethrows, so the next call tries again.
        if (held.Add(r.m_assetID))
        {
            try { r.Load(); }
            catch { held.Remove(r.m_assetID); throw; }
        }
        return r.Asset;
    }

    public static bool Kept<T>(SoftReferenceableAssets.SoftReference<T> r) where T : UnityEngine.Object =>
        held.Contains(r.m_assetID);
}

/// Which items in the world can be collected - a few by name, the rest by
/// their family (trophies, hides, pelts, raw meat) or because a cooking
/// station takes them and a creature drops them.
public static class GameItems
{
    /// <summary>
    /// Ordinal comparison: names must match case exactly.
    /// </summary>
    static readonly HashSet<string> Named = new HashSet<string>(StringComparer.Ordinal)
    {
        "LeatherScraps", "Feathers", "NeckTail", "RawMeat"
    };

    static ZNetScene cookedFrom;
    static readonly HashSet<string> rawFood = new HashSet<string>(StringComparer.Ordinal);

    public static bool Is(string n)
    {
        if (string.IsNullOrEmpty(n)) return false;
        if (Named.Contains(n)) return true;
        if (n.StartsWith("Trophy", StringComparison.Ordinal)) return true;
        if (n.EndsWith("Hide", StringComparison.Ordinal) ||
            n.EndsWith("Pelt", StringComparison.Ordinal)) return true;
        // "Meat" names count only when they do not contain "Cooked", so "RawMeat"-style items pass
        // and their cooked forms do not.
        if (n.EndsWith("Meat", StringComparison.Ordinal) &&
            n.IndexOf("Cooked", StringComparison.Ordinal) < 0) return true;
        // Name patterns are checked first; the prefab scan below runs only for names they miss,
        // and only once per scene.
        ScanCooked();
        return rawFood.Contains(n);
    }

    static void ScanCooked()
    {
        var scene = ZNetScene.instance;
        // An empty or missing prefab list does not mark the scene as scanned, so a later call
        // tries again.
        if (scene == null || scene == cookedFrom || scene.m_prefabs == null || scene.m_prefabs.Count == 0) return;
        cookedFrom = scene;
        rawFood.Clear();

        // First pass collects everything a cooking station accepts; the second keeps only those a
        // creature drops, so raw food must meet both.
        var raws = new HashSet<string>(StringComparer.Ordinal);
        foreach (var prefab in scene.m_prefabs)
        {
            var cooking = prefab ? prefab.GetComponent<CookingStation>() : null;
            foreach (var conversion in cooking?.m_conversion ?? new List<CookingStation.ItemConversion>())
                if (conversion?.m_from)
                    raws.Add(Utils.GetPrefabName(conversion.m_from.gameObject));
        }

        foreach (var prefab in scene.m_prefabs)
        {
            var drops = prefab ? prefab.GetComponent<CharacterDrop>() : null;
            foreach (var drop in drops?.m_drops ?? new List<CharacterDrop.Drop>())
            {
                if (drop?.m_prefab == null) continue;
                var name = Utils.GetPrefabName(drop.m_prefab);
                if (raws.Contains(name)) rawFood.Add(name);
            }
        }
    }

    // ---- The world's own catalogue ----
    // Only items Is() accepts are taken, and only those that can stack at
    // all and are materials, consumables or trophies. Scanned, so it is the
    // roster the game has at that moment - vanilla plus whatever mods were
    // loaded.
    static ObjectDB scanned;
    static readonly List<string> all = new List<string>();
    public static IEnumerable<string> All { get { Scan(); return all; } }

    static void Scan()
    {
        var db = ObjectDB.instance;
        // The catalogue is rebuilt once per ObjectDB instance; an empty item list leaves it
        // unmarked so it is read again later.
        if (db == null || db == scanned || db.m_items == null || db.m_items.Count == 0) return;
        if (ZNetScene.instance == null) return;       // prefabs not surfaced yet - do not cache none
        scanned = db;
        all.Clear();
        foreach (var go in db.m_items)
        {
            if (go == null) continue;
            var name = Utils.GetPrefabName(go);
            if (!Is(name)) continue;
            var shared = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            // Items that cannot stack, with a max stack of 1 or less, are left out.
            if (shared == null || shared.m_maxStackSize <= 1) continue;
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Material ||
                shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable ||
                shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                all.Add(name);
        }
    }
}
