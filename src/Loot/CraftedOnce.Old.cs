using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>
    /// Which items a character has crafted, and the local cache the
    /// recipe dots read. The set lives on Player.m_customData under one key.
    /// </summary>
    public static class CraftedOnce
    {
        /// <summary>
        /// The set is stored as one comma-joined string, for example "Bow,Club,KnifeFlint", so an
        /// id may never contain a comma.
        /// </summary>
        private const string Key = "pt.crafted";
        private static readonly HashSet<string> cache = new();
        private static Player cachedFor;
        private static string cachedRaw;

        private static HashSet<string> Of(Player p)
        {
            p.m_customData.TryGetValue(Key, out string raw);
            raw ??= "";
            // The cache is rebuilt only when the player or the raw string changes, so repeated
            // lookups for the same character skip the split.
            if (p != cachedFor || raw != cachedRaw)
            {
                cachedFor = p;
                cachedRaw = raw;
                // The set is shared by every player; a lookup for another player clears and
                // refills it, so a returned set is only valid until the next call.
                cache.Clear();
                foreach (string id in raw.Split(','))
                    if (id.Length > 0) cache.Add(id);
            }
            return cache;
        }

        /// <summary>True once this character has crafted that item.</summary>
        public static bool Has(Player p, string prefab)
        {
            return p != null && !string.IsNullOrEmpty(prefab) && Of(p).Contains(prefab);
        }

        /// <summary>Records one craft. Prefab names contain no commas, but the
        /// check keeps the list well formed.</summary>
        public static void Add(Player p, string prefab)
        {
            // Has goes first so a repeat craft never appends a duplicate id to the stored string.
            if (p == null || string.IsNullOrEmpty(prefab) || prefab.IndexOf(',') >= 0 || Has(p, prefab)) return;
            p.m_customData.TryGetValue(Key, out string raw);
            p.m_customData[Key] = string.IsNullOrEmpty(raw) ? prefab : raw + "," + prefab;
        }

        /// <summary>Records a craft when the crafted item's count in the inventory
        /// rose across InventoryGui.DoCrafting.</summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        private static class Record
        {
            /// <summary>
            /// The count is taken before crafting runs, matched by the item's shared name and
            /// counting every quality (-1), so the postfix can compare it.
            /// </summary>
            private static void Prefix(InventoryGui __instance, Player player, out (string name, int count) __state)
            {
                ItemDrop made = __instance.m_craftRecipe?.m_item;
                __state = made == null || player == null ? (null, 0)
                    : (made.gameObject.name, player.GetInventory()
                        .CountItems(made.m_itemData.m_shared.m_name, -1, true));
            }

            /// <summary>
            /// The craft is recorded only if that count rose, so a craft that failed or consumed
            /// nothing records nothing.
            /// </summary>
            private static void Postfix(Player player, (string name, int count) __state)
            {
                if (__state.name == null || player == null) return;
                // The prefab is looked up again by its name, since the state holds only the name
                // and the count.
                ItemDrop made = ObjectDB.instance?.GetItemPrefab(__state.name)?.GetComponent<ItemDrop>();
                if (made != null
                    && player.GetInventory().CountItems(made.m_itemData.m_shared.m_name, -1, true) > __state.count)
                    Add(player, __state.name);
            }
        }
    }
}
