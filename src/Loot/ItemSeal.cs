/*
 * Records one randomly chosen affix of an item's envelope under a custom-data key, adds the
 * crimson influence and drops an enchantment on that same affix. The seal time is kept only in
 * memory, in a weak table keyed by the item object, for Since to report.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PassiveTree.Loot;

/// <summary>Sealed affix: one affix of the item picked at random and recorded on it.</summary>
public static class ItemSeal
{
    public const string Key = "pt.sealed";
    /// <summary>Influence added to the item when an affix is sealed.</summary>
    public const string Influence = "crimson";

    /// <summary>The def id of the sealed affix, if any.</summary>
    public static string? Of(ItemDrop.ItemData? it) =>
        it?.m_customData != null && it.m_customData.TryGetValue(Key, out string? v) && !string.IsNullOrEmpty(v) ? v : null;

    public static bool Is(ItemDrop.ItemData it, GearEnvelope.Affix a) =>
        Of(it) is { } v && a != null && a.Def == v;

    /// <summary>Seconds
    /// since someone sealed it; effects.</summary>
    public static float Since(ItemDrop.ItemData? it) => it != null && sealedAt.TryGetValue(it, out Stamp s) ? UnityEngine.Time.unscaledTime - s.At : 999f;

    /// <summary>true if there was something to seal (at least one affix).
    /// Picks a random affix and records it, replacing any earlier seal, and clears
    /// an enchantment of the same affix.</summary>
    public static bool Seal(ItemDrop.ItemData it, System.Random rng)
    {
        GearEnvelope? env = GearEnvelope.Of(it);
        if (env == null || env.Affixes.Count == 0) return false;
        // Every affix is equally likely, and a new seal replaces any earlier one.
        GearEnvelope.Affix pick = env.Affixes[rng.Next(env.Affixes.Count)];
        if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
        it.m_customData[Key] = pick.Def;
        // An enchantment stored as the def id alone, or as the id followed by a bar and more text,
        // is removed.
        if (it.m_customData.TryGetValue("pt.enchant", out string? raw) && raw != null
            && (raw == pick.Def || raw.StartsWith(pick.Def + "|"))) it.m_customData.Remove("pt.enchant");
        Influences.Add(it, Influence);
        // The earlier entry is removed first because ConditionalWeakTable.Add throws for a key
        // that is already present.
        sealedAt.Remove(it); sealedAt.Add(it, new Stamp { At = UnityEngine.Time.unscaledTime }); // effect timer from 0
        return true;
    }

    /// <summary>
    /// Entries vanish with the item object and are never saved, so a reloaded item reports 999 from
    /// Since.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, Stamp> sealedAt = new();
    private sealed class Stamp { public float At; }
}
