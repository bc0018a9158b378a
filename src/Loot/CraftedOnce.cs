/*
 * Keeps a per-player set of prefab ids crafted at least once, stored as a comma-joined string
 * under one custom-data key. Of parses that string into a shared cache and rebuilds it only when
 * the player or the stored string changes. A Harmony patch on crafting counts the recipe's item
 * before and after the craft, and records the prefab when the count grew.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace PassiveTree.Loot;

// Remembers, in the player's custom data, which item prefabs the player has crafted at least once.
public static class CraftedOnce
{
    const string Key = "pt.crafted";
    static Player cachedFor;
    static string cachedRaw;
    static readonly HashSet<string> cache = new HashSet<string>();

    static HashSet<string> Of(Player p)
    {
        // A missing key reads as an empty list. The cache is a single static set, so a call for
        // another player rebuilds it, and a returned set holds only until the next call.
        p.m_customData.TryGetValue(Key, out var raw);
        raw = raw ?? "";
        if (p != cachedFor || raw != cachedRaw)
        {
            cachedFor = p;
            cachedRaw = raw;
            cache.Clear();
            foreach (var id in raw.Split(','))
                if (id.Length > 0) cache.Add(id);
        }
        return cache;
    }

    public static bool Has(Player p, string prefab)
        => p != null && !string.IsNullOrEmpty(prefab) && Of(p).Contains(prefab);

    public static void Add(Player p, string prefab)
    {
        // An id containing a comma is refused because the comma is the separator, and an id
        // already recorded is not appended twice.
        if (p == null || string.IsNullOrEmpty(prefab) || prefab.IndexOf(',') >= 0 || Has(p, prefab)) return;
        p.m_customData.TryGetValue(Key, out var raw);
        p.m_customData[Key] = string.IsNullOrEmpty(raw) ? prefab : raw + "," + prefab;
    }

    // A craft counts when the inventory holds more of the item afterwards than before.
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    static class Record
    {
        static void Prefix(InventoryGui __instance, Player player, out (string, int) __state)
        {
            // The count taken here is compared in Postfix; a missing recipe item or player stores
            // a null id, which makes Postfix do nothing.
            var item = __instance.m_craftRecipe?.m_item;
            __state = item == null || player == null
                ? (null, 0)
                : (item.gameObject.name, player.GetInventory().CountItems(item.m_itemData.m_shared.m_name, -1, true));
        }

        static void Postfix(Player player, (string, int) __state)
        {
            if (__state.Item1 == null || player == null) return;
            var item = ObjectDB.instance?.GetItemPrefab(__state.Item1)?.GetComponent<ItemDrop>();
            if (item != null && player.GetInventory().CountItems(item.m_itemData.m_shared.m_name, -1, true) > __state.Item2)
                Add(player, __state.Item1);
        }
    }
}
