/*
 * Keeps the local player's top inventory row in a fixed layout outside fights and reshuffles it
 * during fights. Every frame Tick either drops all state when the perk is off, prunes the marked
 * list during a fight, or restores the saved layout and re-marks weapons once calm. The equip
 * patch calls Shuffle, which saves the pre-fight positions in before on its first call only.
 * Restore consumes that saved map, so the layout is put back once and the marks are then picked
 * again from the restored row.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace PassiveTree
{
    // Outside a fight, the weapons in the first two cells of the top row are marked. During a
    // fight, switching to a marked weapon equips it at once and reshuffles the top row until no
    // marked weapon is left in its own cell. When the fight ends, the row returns to the layout
    // it had before the first shuffle.
    internal static class QuickSwap
    {
        private const int Cells = 2;

        /// <summary>
        /// Null outside a fight; set by the first Shuffle of a fight and cleared by Restore, so
        /// later shuffles in the same fight keep the original layout.
        /// </summary>
        private static Dictionary<ItemDrop.ItemData, Vector2i> before;
        private static bool wasFight;

        private static bool On => Progress.Current?.Stats?.Has(Stat.QuickSwap) == true;

        private static bool InFight => !Calm.Ready;

        internal static bool IsMarked(ItemDrop.ItemData item) => item != null && marked.Contains(item);

        // True while weapons are marked and a fight is on.
        internal static bool Pulsing => marked.Count > 0 && InFight;

        private static void Tick(Player player)
        {
            Inventory inv = player.GetInventory();
            if (inv == null)
                return;
            if (!On)
            {
                Restore(inv);
                marked.Clear();
                wasFight = false;
                return;
            }
            bool fight = InFight;
            if (fight)
            {
                // Marked weapons that leave the inventory during a fight stop counting, so Pulsing
                // and the equip patch ignore them.
                marked.RemoveAll(item => !inv.ContainsItem(item));
            }
            else
            {
                // Restore runs before Pick so the marks come from the original cells and not from
                // the shuffled ones.
                if (wasFight || before != null)
                    Restore(inv);
                Pick(inv);
            }
            wasFight = fight;
        }

        private static void Pick(Inventory inv)
        {
            marked.Clear();
            for (int x = 0; x < Cells && x < inv.GetWidth(); x++)
            {
                ItemDrop.ItemData item = inv.GetItemAt(x, 0);
                if (item != null && item.IsWeapon())
                    marked.Add(item);
            }
        }

        // Every item in the inventory's top row.
        private static List<ItemDrop.ItemData> Row(Inventory inv)
        {
            var row = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // Items are kept in the order GetAllItems yields them, not sorted by column, so
                // row[k] and order[k] pair by list position.
                if (item != null && item.m_gridPos.y == 0 && item.m_gridPos.x >= 0 && item.m_gridPos.x < inv.GetWidth())
                    row.Add(item);
            }
            return row;
        }

        internal static void Shuffle(Inventory inv)
        {
            int width = inv.GetWidth();
            // A row narrower than two cells has no room to move a marked weapon.
            if (width < Cells)
                return;
            List<ItemDrop.ItemData> row = Row(inv);
            if (row.Count == 0)
                return;
            if (before == null)
            {
                before = new Dictionary<ItemDrop.ItemData, Vector2i>();
                foreach (ItemDrop.ItemData item in row)
                    before[item] = item.m_gridPos;
            }

            // A permutation of every column, not only the occupied ones, so items can land in
            // empty cells; row.Count items take the first row.Count entries, all distinct.
            var order = new List<int>(width);
            for (int x = 0; x < width; x++)
                order.Add(x);

            // Try a bounded number of times for an order that moves every marked item.
            for (int attempt = 0; attempt < 32; attempt++)
            {
                // Fisher–Yates shuffle; each attempt reshuffles the previous order, and the last
                // order is applied even if no attempt succeeds.
                for (int i = order.Count - 1; i > 0; i--)
                {
                    int j = UnityEngine.Random.Range(0, i + 1);
                    int swap = order[i];
                    order[i] = order[j];
                    order[j] = swap;
                }
                bool allMoved = true;
                for (int k = 0; k < row.Count; k++)
                {
                    // Example: marked sword at x=1 as row[0]; an order starting [1,…] would leave
                    // it in place, so that attempt is rejected.
                    if (IsMarked(row[k]) && order[k] == row[k].m_gridPos.x)
                    {
                        allMoved = false;
                        break;
                    }
                }
                if (allMoved)
                    break;
            }

            for (int k = 0; k < row.Count; k++)
                row[k].m_gridPos = new Vector2i(order[k], 0);
            inv.Changed(false, false);
        }

        private static void Restore(Inventory inv)
        {
            if (before == null)
                return;
            Dictionary<ItemDrop.ItemData, Vector2i> saved = before;
            // Cleared before any early return, so a second call does nothing until the next fight
            // saves a layout.
            before = null;
            int width = inv.GetWidth();
            List<ItemDrop.ItemData> row = Row(inv);
            if (row.Count == 0)
                return;

            var taken = new bool[width];
            var target = new Dictionary<ItemDrop.ItemData, int>();
            foreach (ItemDrop.ItemData item in row)
            {
                // First pass: items go back to their saved column if it is in range and no earlier
                // item claimed it.
                if (saved.TryGetValue(item, out Vector2i pos) && pos.x >= 0 && pos.x < width && !taken[pos.x])
                {
                    taken[pos.x] = true;
                    target[item] = pos.x;
                }
            }
            // Items with no saved cell, or whose cell is taken, keep theirs or get the first free one.
            foreach (ItemDrop.ItemData item in row)
            {
                if (target.ContainsKey(item))
                    continue;
                // Example with width 4: an unsaved item at x=2 where 2 is already claimed by a
                // saved item takes the first unclaimed column, say 0.
                int x = taken[item.m_gridPos.x] ? System.Array.IndexOf(taken, false) : item.m_gridPos.x;
                if (x < 0)
                    return;
                taken[x] = true;
                target[item] = x;
            }

            bool changed = false;
            foreach (KeyValuePair<ItemDrop.ItemData, int> pair in target)
            {
                if (pair.Key.m_gridPos.x != pair.Value)
                {
                    pair.Key.m_gridPos = new Vector2i(pair.Value, 0);
                    changed = true;
                }
            }
            if (changed)
                inv.Changed(false, false);
        }

        /// <summary>
        /// Refilled by Pick outside fights with at most Cells weapons; only pruned during a fight.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> marked = new List<ItemDrop.ItemData>(Cells);

        [HarmonyPatch(typeof(Player), "Update")]
        static class Player_Update
        {
            static void Postfix(Player __instance)
            {
                // Runs after every Player.Update, only for the local player.
                if (__instance == Player.m_localPlayer)
                    Tick(__instance);
            }
        }

        // During a fight, a marked weapon is equipped at once and the top row is reshuffled.
        [HarmonyPatch(typeof(Player), nameof(Player.ToggleEquipped))]
        static class Instant
        {
            /// <summary>
            /// Returning true lets the game's ToggleEquipped run; returning false skips it and
            /// reports success through __result.
            /// </summary>
            static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (__instance != Player.m_localPlayer || item == null || !QuickSwap.On || !QuickSwap.InFight
                    || !QuickSwap.IsMarked(item))
                    return true;
                if (__instance.IsItemEquiped(item) || __instance.InAttack() || !item.IsEquipable())
                    return true;              // the game's own path handles these
                __instance.RemoveEquipAction(item);
                if (!__instance.EquipItem(item, true))
                    return true;              // and this one
                // The shuffle happens only after a successful direct equip of a marked weapon
                // during a fight.
                QuickSwap.Shuffle(__instance.GetInventory());
                __result = true;
                return false;
            }
        }
    }
}
