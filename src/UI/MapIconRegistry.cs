using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.UI
{
    /// <summary>
    /// Every icon we draw on a map, in one place. Each entry owns its art and every prefab it answers to.
    /// Lookup goes prefab to entry, so a boss is found by the name it already has.
    /// </summary>
    public static class MapIconRegistry
    {
        public enum Use
        {
            /// <summary>Wired into something that runs.</summary>
            Live,
            /// <summary>Drawn for a cause that is written down but not yet in the game.</summary>
            Reserved,
        }

        public sealed class Entry
        {
            public string Id, What, Where;
            public Use Use;
            public string[] Prefabs;
            public string File;
        }

        /// <summary>
        /// Entries come from IconRegistry; both lookups below are built from it once and never
        /// rebuilt.
        /// </summary>
        public static Entry[] All => IconRegistry.MapEntries;

        private static Dictionary<string, string> byPrefab;
        private static Dictionary<string, Entry> byId;

        /// <summary>The entry that claims a prefab, by id. Null if nothing does.</summary>
        public static string ByPrefab(string prefab)
        {
            if (byPrefab == null)
            {
                // Prefab names match regardless of case. A prefab claimed twice goes to the later
                // entry.
                byPrefab = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in All)
                    if (e.Prefabs != null)
                        foreach (var p in e.Prefabs)
                            if (!string.IsNullOrEmpty(p) && !p.StartsWith("$")) byPrefab[p] = e.Id; // $ keys are matched in code, not here
            }
            return prefab != null && byPrefab.TryGetValue(prefab, out var id) ? id : null;
        }

        public static Entry Find(string id)
        {
            // Ids match by exact case. A repeated id keeps the later entry.
            if (byId == null) { byId = new Dictionary<string, Entry>(); foreach (var e in All) byId[e.Id] = e; }
            return id != null && byId.TryGetValue(id, out var entry) ? entry : null;
        }

        /// <summary>The sprite for a registry id, or null if it has none and nothing else serves it.</summary>
        public static Sprite Icon(string id)
        {
            // Item pins are not map art. Each one wears the item's own icon
            if (id != null && id.StartsWith("item:"))
            {
                // The text after "item:" is an item prefab name; five is the length of that
                // prefix.
                var item = ObjectDB.instance?.GetItemPrefab(id.Substring(5));
                // Falls back to IconRegistry when the object database is not loaded or the item
                // has no icon.
                return item?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon() ?? IconRegistry.Maybe(id);
            }

            var file = Find(id)?.File;
            // Eight is the length of "refined:"; the rest names refined art. Both paths mark the
            // sprite so IsOurs recognises it later.
            if (file != null && file.StartsWith("refined:")) return Mark(RefinedUI.Art(file.Substring(8), null, 100f));
            if (file != null) return Mark(UiKit.LoadSprite("PassiveTree.map." + file + ".png", 100f));
            // Ids with no file fall through to MapSight.
            return MapSight.Icon(id);
        }

        /// <summary>The sprites we have put on a map, recognised by identity.</summary>
        private static readonly HashSet<Sprite> ours = new HashSet<Sprite>();
        /// <summary>
        /// Null is passed through and never recorded.
        /// </summary>
        public static Sprite Mark(Sprite s) { if (s != null) ours.Add(s); return s; }
        public static bool IsOurs(Sprite s) => s != null && ours.Contains(s);
    }
}
