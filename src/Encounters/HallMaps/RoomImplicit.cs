using System;
using System.Collections.Generic;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>Rerolls a map room item into another room type of the same biome, picked by the
    /// catalog's weights.</summary>
    public static class RoomImplicit
    {
        /// <summary>The other room types of the same biome that roll, are obtainable and carry a weight.</summary>
        public static List<(RoomDef, float)> Pool(RoomDef d)
        {
            List<(RoomDef, float)> pool = new List<(RoomDef, float)>();
            // Empty for a null def or one whose type does not roll; callers read an empty pool as
            // "no reroll".
            if (d == null || !d.TypeRolls) return pool;
            foreach (RoomDef e in HallMapDefs.OfBiome(d.Biome))
            {
                // The room's own type is left out, so a reroll always changes the kind. Each
                // candidate needs an item prefab, since Become replaces the item with it.
                if (e.TypeRolls && e.Type != d.Type && HallMapDefs.Obtainable(e) && ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(e.Id) != null)
                {
                    LootCatalog.CurrencyDef row = HallMapDefs.Row(e.Id);
                    // Rows with no weight, zero or negative are dropped, so Pick's total stays
                    // positive for every pool it gets.
                    if (row != null && !(row.Weight <= 0)) pool.Add((e, row.Weight));
                }
            }
            return pool;
        }

        /// <summary>
        /// Weighted pick over a pool that must not be empty. With weights 1 and 3, a roll below 1
        /// of the total 4 picks the first.
        /// </summary>
        public static RoomDef Pick(List<(RoomDef, float)> pool, System.Random rng)
        {
            float total = 0;
            foreach ((RoomDef, float) e in pool) total += e.Item2;
            float roll = (float)rng.NextDouble() * total;
            foreach ((RoomDef, float) e in pool)
            {
                roll -= e.Item2;
                if (roll < 0) return e.Item1;
            }
            // Float rounding can leave roll at exactly zero after the last subtraction; the last
            // entry then wins.
            return pool[pool.Count - 1].Item1; // rounding leaves the last one
        }

        /// <summary>True while this room has another kind to take and does not ride in a hand.</summary>
        public static bool Rerollable(ItemDrop.ItemData it)
        {
            RoomDef d = HallMapItems.DefOf(it);
            // An item held in the inventory drag hand is never rerollable.
            if (d == null || !d.TypeRolls || InventoryGui.instance?.m_dragItem == it) return false;
            return Pool(d).Count > 0;
        }

        /// <summary>Changes the room into another kind of the same biome. Returns false, with the
        /// reason, when there is none or the stack holds more than one.</summary>
        public static bool Reroll(Inventory holder, ItemDrop.ItemData it, System.Random rng, out ItemDrop.ItemData result, out string why)
        {
            result = null;
            why = null;
            List<(RoomDef, float)> pool = Pool(HallMapItems.DefOf(it));
            // An empty pool is checked before the stack, so a room that cannot change gives that
            // reason even in a stack.
            if (pool.Count == 0) { why = L.Id("rune.why.target", "This rune cannot be used on that item"); return false; }
            // The item's data is changed in place, so a stack of several would all change
            // together.
            if (it.m_stack > 1) { why = L.Id("rune.why.room-stack", "Take one room out of the stack first"); return false; }
            Become(it, ObjectDB.instance.GetItemPrefab(Pick(pool, rng).Id));
            result = it;
            return true;
        }

        /// <summary>The item takes the other kind's prefab and shared data.</summary>
        private static void Become(ItemDrop.ItemData it, GameObject prefab)
        {
            it.m_dropPrefab = prefab;
            // The item takes the new prefab's shared data as it is, so its name and icon follow
            // the new kind.
            it.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        }
    }
}
