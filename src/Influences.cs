using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Influences an item can carry: a name, a tint and the look of its overlay. They are
    /// fixed per prefab, or set on the item's customData.
    /// </summary>
    public static class Influences
    {
        public sealed class Def
        {
            public string Id, Name;
            /// <summary>What the item's name gets, translated when a catalog entry provides one.</summary>
            public string Shown => L.Id("influence." + Id, Name);
            public Color Color;
            /// <summary>The background overlay used, if any.</summary>
            public string Background;

            /// <summary>How the overlay draws this item: its style, spark shade and halo.</summary>
            public string Style = "mist";
            public Color Spark = new Color(0.773f, 0.961f, 1f);
            public Color Halo = new Color(0.49f, 0.62f, 0.95f);
        }
        public const string Key = "pt.influence";

        public static readonly List<Def> All = new()
        {
            new Def { Id = "mistlands", Name = "Mistlands influence", Color = new Color(0.718f, 0.627f, 0.898f), Background = "mistlands" },
            new Def { Id = "runic", Name = "Runic influence", Color = new Color(0.37f, 0.83f, 1f), Background = null, Style = "runic" },
            new Def { Id = "crimson", Name = "Crimson influence", Color = new Color(0.86f, 0.16f, 0.2f), Background = null,
                      Spark = new Color(1f, 0.62f, 0.58f), Halo = new Color(0.9f, 0.14f, 0.16f) },
        };

        public static Def Find(string id) => All.Find(d => d.Id == id);

        /// <summary>Influences fixed per prefab, so every item of it carries them.</summary>
        private static readonly Dictionary<string, List<string>> fixedByPrefab = new(StringComparer.Ordinal);

        /// <summary>Fixes an influence to every item of a prefab.</summary>
        public static void Fix(string prefab, string id)
        {
            if (!fixedByPrefab.TryGetValue(prefab, out var ids)) fixedByPrefab[prefab] = ids = new();
            // Fixing the same id to a prefab twice adds it only once.
            if (!ids.Contains(id)) ids.Add(id);
        }

        /// <summary>Whether the influence is fixed to every item of the prefab.</summary>
        public static bool Fixed(string prefab, string id) =>
            prefab != null && fixedByPrefab.TryGetValue(prefab, out var ids) && ids.Contains(id);

        public static void Unfix(string id) { foreach (var ids in fixedByPrefab.Values) ids.Remove(id); } // takes an influence off every prefab it was fixed to

        /// <summary>Influences the item runs under: the ones fixed to its prefab, then any set in customData.</summary>
        public static List<Def> Of(ItemDrop.ItemData item)
        {
            var o = new List<Def>();
            if (item == null) return o;
            // Fixed influences come first, and one that is also stored on the item is listed once.
            if (item.m_dropPrefab != null && fixedByPrefab.TryGetValue(item.m_dropPrefab.name, out var fx))
                foreach (var id in fx) { var d = Find(id); if (d != null && !o.Contains(d)) o.Add(d); }
            if (item.m_customData != null && item.m_customData.TryGetValue(Key, out string v) && !string.IsNullOrEmpty(v))
                foreach (var id in v.Split(','))
                { var d = Find(id.Trim()); if (d != null && !o.Contains(d)) o.Add(d); }
            return o;
        }

        /// <summary>Adds an influence to the item's customData; refused when the item already carries a different one.</summary>
        public static bool Add(ItemDrop.ItemData item, string id)
        {
            if (item == null || Find(id) == null) return false;
            // Fixed influences count as well, so a prefab fixed to one influence refuses any
            // other.
            foreach (var existing in Of(item))
                if (existing.Id != id) return false; // only one influence per item
            item.m_customData ??= new();
            item.m_customData.TryGetValue(Key, out string cur);
            var ids = new List<string>(string.IsNullOrEmpty(cur) ? new string[0] : cur.Split(','));
            // Adding an influence the item already stores leaves the value unchanged.
            if (!ids.Contains(id)) ids.Add(id);
            item.m_customData[Key] = string.Join(",", ids);
            return true;
        }
    }
}
