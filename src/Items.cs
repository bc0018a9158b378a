/*
 * Finds item prefabs in ObjectDB by a free-text query and puts them into a player's inventory.
 * Find folds the query and each candidate's prefab name, localized name and name token the same
 * way before matching words; Give takes the prefab Find returns and reports the outcome as a
 * one-line message.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
    public static class Items {
        /// <summary>
        /// Null becomes empty, and ё folds to е so either spelling matches.
        /// </summary>
        private static string Fold(string value) => (value ?? "").ToLowerInvariant().Replace('ё', 'е');

        // Every word of the query must appear in the prefab name, the shown name or the name token.
        // An exact name wins; otherwise the shortest shown name does.
        public static GameObject Find(string query) {
            var db = ObjectDB.instance;
            if (db == null || string.IsNullOrEmpty(query)) return null;
            var words = Fold(query).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A query of only spaces leaves no words and finds nothing.
            if (words.Length == 0) return null;
            GameObject best = null;
            int bestLength = int.MaxValue;
            bool bestExact = false;
            foreach (var prefab in db.m_items) {
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                var shared = drop.m_itemData.m_shared;
                var name = Localization.instance != null ? Localization.instance.Localize(shared.m_name) : shared.m_name;
                var searchText = Fold(prefab.name + " " + name + " " + shared.m_name);
                var all = true;
                foreach (var word in words)
                    if (searchText.IndexOf(word, StringComparison.Ordinal) < 0) { all = false; break; }
                if (!all) continue;
                var exact = Fold(name) == Fold(query) || Fold(prefab.name) == Fold(query);
                // The first exact match in m_items order stays, since bestExact blocks later ones;
                // among partial matches a strict comparison keeps the earlier of equal lengths, so
                // names of 9 and 11 characters pick the 9.
                if (exact && !bestExact) { best = prefab; bestLength = name.Length; bestExact = true; }
                else if (!bestExact && name.Length < bestLength) { best = prefab; bestLength = name.Length; }
            }
            return best;
        }

        // Gives up to a hundred, stack by stack, each marked with the rarity, and says what was given.
        public static string Give(Player player, GameObject prefab, int count, ItemRarity rarity) {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (player == null || drop == null) return "не нашёл такой вещи";
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            var name = Localization.instance != null ? Localization.instance.Localize(shared.m_name) : shared.m_name;
            // A max stack of zero still gives pieces of one, so the loop always ends.
            int stack = Mathf.Max(1, shared.m_maxStackSize);
            int remaining = Mathf.Clamp(count, 1, 100);
            int given = 0;
            string shown;
            // With count 120 and stack 50: clamped to 100, then pieces of 50 and 50.
            while (remaining > 0) {
                int piece = Mathf.Min(remaining, stack);
                remaining -= piece;
                var added = player.GetInventory().AddItem(prefab.name, piece, drop.m_itemData.m_quality, drop.m_itemData.m_variant, 0, "");
                // A null result means no room; only pieces added before it are counted.
                if (added == null) break;
                Rarity.Set(added, rarity);
                given += piece;
            }
            player.GetInventory().Changed();
            if (given == 0) return "в рюкзаке нет места";
            // Common items get no rarity suffix.
            shown = rarity == ItemRarity.Common ? "" : ", " + Rarity.Of(rarity).Shown.ToLowerInvariant();
            return "выдано: " + name + " ×" + given + shown;
        }
    }
}
