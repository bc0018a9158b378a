/*
 * Tracks how much crafting an item can still take, stored in its custom data as a schema tag, the
 * amount spent and a base maximum. The live maximum is the base scaled by the item's
 * craft-capacity bonus, and the current amount is that maximum less the spent amount, so both are
 * worked out on every read. Set writes the spent amount back under the stored base.
 */
namespace PassiveTree.RunicCraft;

using PassiveTree.Loot;
using PassiveTree.Encounters.Mirror;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

// An item's potential: how much crafting it can still take, against a maximum raised by
// its craft-capacity bonus.
public static class Potential
{
    public const string Key = "pt.potential";

    private const int Schema = 2;

    public static bool Eligible(ItemDrop.ItemData it)
    {
        if (it == null || it.m_dropPrefab == null) return false;
        if (!Rarity.CanHave(it) || MirrorTotem.IsFull(it)) return false;
        if (Jewels.IsSpecial(it) || Runes.IsCurrency(it) || Rarity.Fixed(it, out _)) return false;
        // Uniques take no potential.
        if (LootAffixes.HasUnique(it.m_dropPrefab.name) || Rarity.Of(it) >= ItemRarity.Unique) return false;
        return true;
    }

    public static bool Has(ItemDrop.ItemData it) => it?.m_customData != null && it.m_customData.ContainsKey(Key);

    // The item's own craft-capacity increase; it multiplies the maximum only.
    public static float Bonus(ItemDrop.ItemData it)
    {
        return Mathf.Max(0f, GearEvaluator.Local(it, Stat.CapacityPct));
    }

    /// <summary>
    /// Example: base 65 with a bonus of .2 gives 78.
    /// </summary>
    private static int MaxOf(int baseMax, float bonus)
        => Mathf.Max(0, Mathf.RoundToInt(baseMax * (1f + bonus)));

    // The record is schema:amount:baseMax. Schema 1 stored the current amount, schema 2
    // the amount spent; 65 is the default maximum.
    private static void Read(ItemDrop.ItemData it, out int baseMax, out int spent)
    {
        baseMax = 65;
        spent = 0;
        if (it?.m_customData == null || !it.m_customData.TryGetValue(Key, out var v) || string.IsNullOrEmpty(v)) return;
        var parts = v.Split(':');
        if (parts.Length >= 3
            && int.TryParse(parts[0], out var tag) && int.TryParse(parts[1], out var a) && int.TryParse(parts[2], out var m)
            && m > 0)
        {
            // "1:40:65" and "2:25:65" both read as 25 spent of 65. An unknown tag, a bad number or
            // a maximum of zero or less falls through to the log line with the defaults, so the
            // item reads as full.
            if (tag == 1) { baseMax = m; spent = Mathf.Clamp(m - a, 0, m); return; }
            if (tag == Schema) { baseMax = m; spent = Mathf.Max(0, a); return; }
        }
        LogOnce.Say("[Runic craft]", "potential record not parsed, treating as full: " + v, true);
    }

    // What the item has and how much it can hold; zero both for anything else.
    public static void Of(ItemDrop.ItemData it, out int current, out int max)
    {
        current = max = 0;
        if (!Eligible(it)) return;
        Read(it, out var baseMax, out var spent);
        max = MaxOf(baseMax, Bonus(it));
        // Because spent is what is stored, a bonus change moves both numbers: 25 spent reads as 53
        // of 78 with a .2 bonus and 40 of 65 without it.
        current = Mathf.Clamp(max - spent, 0, max);
    }

    public static int Current(ItemDrop.ItemData it) { Of(it, out var c, out _); return c; }

    // The maximum's base and the spent beneath it are both stored, so the bonus can
    // change at any time without the current amount speaking for a different gear set.
    public static void Set(ItemDrop.ItemData it, int current, int max)
    {
        if (it == null) return;
        Read(it, out var baseMax, out _);
        it.m_customData ??= new Dictionary<string, string>();
        // The spent amount comes from the max passed in, while the stored base is kept from the
        // old record (65 when there is none), so the caller's max should be the one Of gave for
        // the same bonus.
        it.m_customData[Key] = Schema + ":" + Mathf.Clamp(max - current, 0, Mathf.Max(0, max)) + ":" + baseMax;
    }
}
