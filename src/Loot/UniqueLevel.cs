/*
 * Records on an item's custom data the level it was made at, and reads it back. Set ignores null
 * items and levels below 1 and creates the table when it is absent; Of gives 0 for a missing,
 * unparsable or non-positive value.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>left on an unique: the level it was made at. 0 / absent: none recorded.</summary>
    public static class UniqueLevel
    {
        public const string Key = "pt.ilvl";

        public static int Of(ItemDrop.ItemData it)
        {
            if (it?.m_customData == null || !it.m_customData.TryGetValue(Key, out var s)) return 0;
            return int.TryParse(s, out var v) && v > 0 ? v : 0;
        }

        public static void Set(ItemDrop.ItemData it, int level)
        {
            if (it == null || level <= 0) return;
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            it.m_customData[Key] = level.ToString(CultureInfo.InvariantCulture);
        }
    }
}
