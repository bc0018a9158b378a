/*
 * Maps the three vault key prefabs to display names, tints and a tier number from 1 to 3.
 */
using System;
using UnityEngine;

namespace PassiveTree.Encounters.Halls;

/// <summary>Vault key items: ids, names, tints and tier lookup.</summary>
public static class HallsKeys
{
    /// <summary>
    /// Ids, Names and Tints are parallel arrays indexed by tier minus one.
    /// </summary>
    public static readonly string[] Ids = { "PT_HallsKey1", "PT_HallsKey2", "PT_HallsKey3" };
    public static readonly string[] Names = { "Bronze Vault Key", "Silver Vault Key", "Gold Vault Key" };
    public static readonly Color[] Tints =
    {
        new Color(0.8f, 0.5f, 0.25f), new Color(0.8f, 0.84f, 0.9f), new Color(1f, 0.8f, 0.25f),
    };

    // 1=bronze 2=silver 3=gold, 0 = not one of ours.
    public static int TierOf(ItemDrop.ItemData it) =>
        it?.m_dropPrefab != null ? Array.IndexOf(Ids, it.m_dropPrefab.name) + 1 : 0;

    public static bool IsKey(ItemDrop.ItemData it) => TierOf(it) > 0;

    /// <summary>
    /// Looks up a localized tier name with an English fallback; any tier other than 1 or 2, 0
    /// included, falls back to Gold.
    /// </summary>
    public static string TierName(int t) => L.Id("enc.halls.key-tier" + t, t switch { 2 => "Silver", 1 => "Bronze", _ => "Gold" });
}
