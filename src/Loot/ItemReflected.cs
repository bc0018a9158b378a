/*
 * Builds a single-stack, unequipped copy of an item for the tear: custom data is copied into a new
 * map, per-instance keys (sigils, uid, quality marks, grid cells) are dropped, the envelope is
 * re-encoded under a new id and the reflected flag is set. Reflect checks for bag room, places the
 * copy and logs it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Loot;

/// <summary>Reflection by the tear: returns a copy of an item with the same level
/// and rolls, except sigils, the unique id, quality marks and grid cells. The copy
/// gets a new envelope id and is flagged as reflected, so its properties are locked.</summary>
public static class ItemReflected
{
    public const string TearId = "PT_TearOfTheNameless";
    public const string Key = "pt.reflected";
    /// <summary>
    /// Exact keys the copy must not inherit; keys starting with an entry of ownPrefixes are dropped
    /// as well.
    /// </summary>
    private static readonly string[] own = { "pt.sigils", "pt.uid", "pt.qmarks" };
    private static readonly string[] ownPrefixes = { "pt.gcell:" };

    public static bool Is(ItemDrop.ItemData? it) => it?.m_customData != null && it.m_customData.ContainsKey(Key);

    /// <summary>The reflection of <paramref name="it"/>: a clone with its own copy of the
    /// custom data, without the item's own keys, with a fresh envelope id and the
    /// reflected flag; null for a null item.</summary>
    public static ItemDrop.ItemData Of(ItemDrop.ItemData? it)
    {
        if (it == null) return null!;
        ItemDrop.ItemData c = it.Clone();
        // A new map, so the removals below leave the original's custom data untouched.
        c.m_customData = it.m_customData != null
            ? new Dictionary<string, string>(it.m_customData)
            : new Dictionary<string, string>();
        foreach (string k in own) c.m_customData.Remove(k);
        // Matching keys are gathered with ToList first, since a dictionary cannot be changed while
        // it is being enumerated.
        foreach (string k in c.m_customData.Keys.Where(k => ownPrefixes.Any(k.StartsWith)).ToList())
            c.m_customData.Remove(k);
        GearEnvelope? env = GearEnvelope.Of(c);
        if (env != null)
        {
            // The round trip through Encode and Decode yields a separate envelope object, and
            // writing it back stores the new id on the copy only.
            env = GearEnvelope.Decode(env.Encode());
            env.Guid = Guid.NewGuid().ToString("N"); // distinct from the original
            env.Write(c);
        }
        c.m_customData[Key] = "1";
        c.m_equipped = false; c.m_stack = 1; c.m_pickedUp = true;
        ItemAffixes.Invalidate(c);
        return c;
    }

    /// <summary>Places the reflection in <paramref name="holder"/>'s bag (null = the local player).
    /// Returns false with <paramref name="why"/> set when it cannot be placed.</summary>
    public static bool Reflect(ItemDrop.ItemData it, Inventory? holder, out ItemDrop.ItemData? copy, out string? why)
    {
        copy = null; why = null;
        Inventory? bag = holder ?? Player.m_localPlayer?.GetInventory();
        // Room is checked before the copy is built, and AddItem can still refuse it, which gives
        // the same message.
        if (bag == null || !bag.HaveEmptySlot()) { why = L.Id("rune.why.tear-room", "No free slot for the reflection"); return false; }
        ItemDrop.ItemData c = Of(it);
        if (c == null) { why = L.Id("rune.why.target", "This rune cannot be used on that item"); return false; }
        if (!bag.AddItem(c)) { why = L.Id("rune.why.tear-room", "No free slot for the reflection"); return false; }
        copy = c;
        Plugin.Log?.LogInfo($"[Tear] reflected {it.m_dropPrefab?.name} (level {GearEnvelope.Of(it)?.ItemLevel ?? 0})");
        return true;
    }
}
