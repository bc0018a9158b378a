/*
 * Seals one affix, chosen at random from the item's gear envelope, by writing that affix's
 * definition under the sealed key in custom data. Sealing also removes an enchant on the same
 * affix line and adds a crimson influence to the item. Of and Is read the mark back. A weak table
 * records the unscaled time of each seal made in this session, so Since can report how long ago it
 * happened; that table is not stored in the item.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = System.Random;

namespace PassiveTree.Loot
{
    // Marks one affix of an item as sealed. The affix itself is unchanged; the
    // mark is kept in the item's custom data together with an influence.
    public static class ItemSeal
    {
        public const string Key = "pt.sealed";

        public const string Influence = "crimson";

        public static string Of(ItemDrop.ItemData it)
        {
            return it?.m_customData != null
                && it.m_customData.TryGetValue(Key, out var s) && !string.IsNullOrEmpty(s)
                ? s : null;
        }

        public static bool Is(ItemDrop.ItemData it, GearEnvelope.Affix a)
        {
            var sealed_ = Of(it);
            // Matching is exact string equality between the affix definition and the stored value.
            return sealed_ != null && a != null && a.Def == sealed_;
        }

        readonly static ConditionalWeakTable<ItemDrop.ItemData, Stamp> sealedAt = new ConditionalWeakTable<ItemDrop.ItemData, Stamp>();
        sealed class Stamp { public float At; }

        public static float Since(ItemDrop.ItemData it)
        {
            // Items not sealed during this session, including sealed items that were loaded,
            // report 999 seconds.
            return it != null && sealedAt.TryGetValue(it, out var s) ? Time.unscaledTime - s.At : 999f;
        }

        // Seals a random affix. An enchant on the same line is removed.
        public static bool Seal(ItemDrop.ItemData it, Random rng)
        {
            var env = GearEnvelope.Of(it);
            if (env == null || env.Affixes.Count == 0)
            {
                // Nothing is written when the item has no envelope or no affixes.
                return false;
            }
            var pool = env.Affixes;
            var a = pool[rng.Next(pool.Count)];
            it.m_customData ??= new Dictionary<string, string>();
            it.m_customData[Key] = a.Def;
            // An enchant matches if it equals the definition or begins with it followed by "|";
            // for example, "life" removes "life|5" but not "lifesteal".
            if (it.m_customData.TryGetValue("pt.enchant", out var e) && e != null
                && (e == a.Def || e.StartsWith(a.Def + "|")))
            {
                it.m_customData.Remove("pt.enchant");
            }
            Influences.Add(it, Influence);
            // ConditionalWeakTable.Add throws on an existing key, so any earlier entry is removed
            // first; resealing resets the time.
            sealedAt.Remove(it);
            sealedAt.Add(it, new Stamp { At = Time.unscaledTime });
            return true;
        }
    }
}
