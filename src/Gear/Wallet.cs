/*
 * Keeps the player's coins in the wallet cells of the backpack and keeps coin stacks above the
 * save ceiling intact. Coin pickups are redirected by the AddItem prefix into the first filled
 * wallet cell, or else into the first empty one. Put and Gather move coins that are already
 * present, and Compact merges the remaining wallet stacks into that main stack. Save and load
 * patches carry oversized stacks through a customData entry. During inventory loads a counter
 * tracks nesting, and the coin prefab's max stack size is raised temporarily, then restored when
 * the outermost load ends. Separate patches remove wallet coins from the carried weight, route
 * keys into key cells, and keep wallet items out of the tombstone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gear
{
    /// <summary>
    /// Coins live in the wallet cells of the backpack: income and gathered coins fold into the first
    /// filled wallet cell. Stacks above the save format's ceiling ride in customData, the coin stack
    /// cap is lifted while such a stack loads, and the wallet is kept on death.
    /// </summary>
    public static class Wallet
    {
        /// <summary>
        /// When Gate is null, Enabled is true for any non-null player.
        /// </summary>
        public static Func<Player, bool> Gate;
        /// <summary>
        /// When Weightless is null, the weight patch leaves the total weight unchanged.
        /// </summary>
        public static Func<Player, bool> Weightless; // coins off total_weight
        public static Func<Player, bool> Decided;
        /// <summary>
        /// Depth of the Inventory.Load calls in progress; both Load overloads raise it, so if loads
        /// nest, only the outermost finish runs the cleanup in LoadDone.
        /// </summary>
        static int loading;
        /// <summary>
        /// The coin prefab's max stack size from before the first lift in the current load; 0 means
        /// nothing is lifted.
        /// </summary>
        static int liftWas;
        /// <summary>
        /// Compared with the prefab hash that ItemData.Load returns, to spot coin items while they
        /// load.
        /// </summary>
        static readonly int CoinHash = "Coins".GetStableHashCode();
        /// <summary>
        /// The key exists only while the item is being written and is stripped again on load, so it
        /// does not stay in live customData.
        /// </summary>
        const string BigStackKey = "pt.bigstack"; // vanilla caps stacks at 65535, so a fat stack rides in customData

        /// <summary>
        /// Harmony runs the Finalizer even when Load throws, so the counter and the coin cap are
        /// restored after a failed load as well.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), typeof(ZPackage))] static class CoinLoad
        { static void Prefix() => LoadStart(); static void Finalizer(Inventory __instance) => LoadDone(__instance); }
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), typeof(ZPackage), typeof(bool))] static class CoinLoadFlag
        { static void Prefix() => LoadStart(); static void Finalizer(Inventory __instance) => LoadDone(__instance); }

        // stacks above the ceiling keep their real size in customData while they are saved
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.Save))] static class BigStackSave
        {
            /// <summary>
            /// For a stack of 65535 or less, any leftover key is removed. A larger stack, for
            /// example 100000, stores "100000" in invariant culture, independent of the locale.
            /// </summary>
            static void Prefix(ItemDrop.ItemData __instance)
            {
                if (__instance.m_stack <= 65535) { __instance.m_customData?.Remove(BigStackKey); return; }
                // Creates customData when the item has none, so that the big-stack entry can be
                // stored.
                __instance.m_customData ??= new();
                __instance.m_customData[BigStackKey] = __instance.m_stack.ToString(CultureInfo.InvariantCulture);
            }
            /// <summary>
            /// Removes the key after the write, including when Save throws, so the entry lives only
            /// in the saved data.
            /// </summary>
            static void Finalizer(ItemDrop.ItemData __instance) { __instance.m_customData?.Remove(BigStackKey); }
        }
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.Load),
            typeof(ZPackage), typeof(ItemDrop.ItemData), typeof(Version.Item))] static class BigStackLoad
        {
            /// <summary>
            /// The prefab hash that Load returns is passed on to LiftFor, so the check for a coin
            /// stack does not rely on the item's shared data.
            /// </summary>
            static void Postfix(ItemDrop.ItemData itemData, int __result)
            {
                var item = itemData;
                if (item?.m_customData != null && item.m_customData.TryGetValue(BigStackKey, out var raw))
                {
                    // The key is removed before parsing, so an unreadable value is also dropped
                    // rather than kept.
                    item.m_customData.Remove(BigStackKey);
                    // Only a positive integer replaces the stack; anything else keeps the stack
                    // size that was loaded.
                    if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0)
                        item.m_stack = n;
                }
                // Runs for every loaded item, not only restored big stacks, because an ordinary
                // coin stack can also exceed a lowered cap.
                LiftFor(__result, item);
            }
        }

        static bool IsCoins(ItemDrop.ItemData item) => item != null && State.Prefab(item) == "Coins";
        /// <summary>
        /// Null whenever ObjectDB or the coin prefab is not available; callers then skip their
        /// work.
        /// </summary>
        static ItemDrop.ItemData.SharedData CoinShared => ObjectDB.instance?.GetItemPrefab("Coins")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        // while loading, a coin stack above the cap lifts the cap; LoadDone restores it
        static void LiftFor(int prefabHash, ItemDrop.ItemData item)
        {
            // Lifts only during a load, only for coins and only for stacks above 1.
            if (loading <= 0 || prefabHash != CoinHash || item == null || item.m_stack <= 1) return;
            var s = CoinShared;
            // With a cap of 999 and a stack of 100000, liftWas becomes 999 and the cap becomes
            // 100000. A later stack of 50000 changes nothing. A stack of 200000 raises the cap
            // again, but liftWas stays 999, because it is recorded only while it is still 0.
            if (s == null || s.m_maxStackSize >= item.m_stack) return;
            if (liftWas <= 0) liftWas = s.m_maxStackSize;
            s.m_maxStackSize = item.m_stack;
        }
        static void LoadStart() => loading++;

        // the whole load ended: restore the stack ceiling, drop empty coin stacks, clamp foreign caps
        static void LoadDone(Inventory inv)
        {
            // Inner loads return here; only the outermost finish continues, and resetting to 0
            // keeps the counter from going below zero.
            if (--loading > 0) return;
            loading = 0;
            var shared = CoinShared;
            if (shared == null) return;
            // Puts back the cap that was in place before the first lift of this load.
            if (liftWas > 0) { shared.m_maxStackSize = liftWas; liftWas = 0; }
            var cap = shared.m_maxStackSize;
            if (inv?.m_inventory == null || cap <= 0) return;
            var dropped = false;
            // Iterates over a copy because empty coin stacks are removed from the list during the
            // loop.
            foreach (var it in inv.m_inventory.ToList())
            {
                if (!IsCoins(it) || it.m_shared == null) continue;
                if (it.m_stack <= 0) { inv.m_inventory.Remove(it); dropped = true; continue; }
                // Coin items whose shared data is a separate object from the prefab's get the
                // prefab cap when their own cap is higher or not positive.
                if (it.m_shared != shared && (it.m_shared.m_maxStackSize > cap || it.m_shared.m_maxStackSize <= 0))
                    it.m_shared.m_maxStackSize = cap;
            }
            // Reports the change to the inventory only when a stack was actually removed.
            if (dropped) { Module.Log("Coin stacks of no coins dropped from " + inv.m_name + " (t2320)"); inv.Changed(false, false); }
        }

        // coins go to the main wallet stack, or to the first free wallet cell
        public static bool Put(Inventory inv, Inventory from, ItemDrop.ItemData item, int amount)
        {
            // Returns false for anything but coins, so the caller can go on with its usual
            // handling.
            if (!IsCoins(item)) return false;
            if (Cells.External)
            {
                var pl = Player.m_localPlayer;
                // In external mode it handles only moves within the player's own inventory and
                // tries Wallet0 to Wallet7 in turn; the first cell that takes the coins ends the
                // call.
                if (!Cells.Owns(inv) || from != inv || !pl) return false;
                // The loop steps through enum values one by one from Wallet0 to Wallet7, so it
                // depends on the wallet slots being consecutive in Slot.
                for (var s = Slot.Wallet0; s <= Slot.Wallet7; s++)
                    if (Cells.MoveIn(pl, s, item, amount)) return true;
                return false;
            }
            if (!EquipRows.Owns(inv)) return false;
            var main = Main(inv);
            // For example, with a source stack of 30 and an amount of 20, the main stack grows by
            // 20 and 10 coins stay in the source. The main stack is not capped here.
            if (main != null && main != item)
            {
                main.m_stack += amount;
                if (amount >= item.m_stack) from.RemoveItem(item); else from.RemoveItem(item, amount);
                inv.Changed(false, false);
                return true;
            }
            // This point is reached only when no wallet cell is filled or the item is the main
            // stack itself; the coins then go to the first empty wallet cell.
            for (var s = Slot.Wallet0; s <= Slot.Wallet7; s++)
            {
                var p = EquipRows.Pos(inv, s);
                if (inv.GetItemAt(p.x, p.y) == null)
                    return inv.MoveItemToThis(from, item, amount, p.x, p.y);
            }
            // False when every wallet cell is occupied.
            return false;
        }

        // the first filled wallet cell: income lands there
        static ItemDrop.ItemData Main(Inventory inv)
        {
            // The filled cell with the lowest wallet slot is the main stack; null when all wallet
            // cells are empty.
            for (var s = Slot.Wallet0; s <= Slot.Wallet7; s++)
            {
                var p = EquipRows.Pos(inv, s);
                var it = inv.GetItemAt(p.x, p.y);
                if (it != null) return it;
            }
            return null;
        }
        // the other wallet stacks fold into the main one
        static void Compact(Inventory inv)
        {
            var main = Main(inv);
            if (main == null) return;
            var moved = false;
            for (var s = Slot.Wallet0; s <= Slot.Wallet7; s++)
            {
                var p = EquipRows.Pos(inv, s);
                var it = inv.GetItemAt(p.x, p.y);
                // Merged stacks are not capped, so the main stack can exceed the max stack size;
                // the save patch carries such stacks.
                if (it != null && it != main) { main.m_stack += it.m_stack; inv.m_inventory.Remove(it); moved = true; }
            }
            if (moved) inv.Changed(false, false);
        }

        // coins in the visible rows move into the wallet
        public static void Gather(Inventory inv)
        {
            // Does nothing while the wallet is disabled or in external mode.
            if (!Enabled(Player.m_localPlayer) || Cells.External) return;
            var rows = EquipRows.Visible(inv);
            // Coins count only when their row index is below the number of visible rows. The list
            // is copied because Put can remove items from the inventory.
            foreach (var it in inv.GetAllItems().Where(i => IsCoins(i) && i.m_gridPos.y < rows).ToList())
                Put(inv, inv, it, it.m_stack);
            // Compact runs even when nothing was moved, merging any wallet stacks that were
            // already split.
            Compact(inv);
        }
        // wallet stacks move out to the backpack, split into capped stacks where free cells allow
        public static void Empty(Player p)
        {
            var inv = p.GetInventory();
            var changed = false;
            for (var s = Slot.Wallet0; s <= Slot.Wallet7; s++)
            {
                var it = Cells.At(p, s);
                if (it == null) continue;
                var cap = it.m_shared.m_maxStackSize;
                // With a cap of 999 and 2500 coins, two stacks of 999 go into free cells and 502
                // coins stay in the wallet cell. That remainder then moves out through
                // Cells.MoveOut.
                while (it.m_stack > cap && !Cells.External)
                {
                    var free = EquipRows.FreeCell(inv);
                    // Without a free cell, the remaining coins stay above the cap in the wallet.
                    if (free.x < 0) break;
                    var part = it.Clone();
                    part.m_stack = cap;
                    part.m_gridPos = free;
                    inv.m_inventory.Add(part);
                    it.m_stack -= cap;
                    changed = true;
                }
                // A stack still above the cap, or a failed MoveOut, stops the whole loop, so later
                // wallet cells keep their coins.
                if (it.m_stack > cap || !Cells.MoveOut(p, s)) break;
                changed = true;
            }
            if (changed) inv.Changed(false, false);
        }
        public static bool Enabled(Player p) => p != null && (Gate == null || Gate(p));
        public static int Total(Player p)
        {
            var total = 0;
            for (var s = Slot.Wallet0; s <= Slot.Wallet7; s++)
            { var it = Cells.At(p, s); if (it != null) total += it.m_stack; }
            return total;
        }
        /// <summary>
        /// On a tie the earlier slot is kept, because only a strictly larger stack replaces the
        /// current best.
        /// </summary>
        public static ItemDrop.ItemData Biggest(Player p)
        {
            ItemDrop.ItemData best = null;
            for (var s = Slot.Wallet0; s <= Slot.Wallet7; s++)
            { var it = Cells.At(p, s); if (it != null && (best == null || it.m_stack > best.m_stack)) best = it; }
            return best;
        }

        // wallet coins come off the backpack weight while Weightless says so
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.UpdateTotalWeight))] static class Weight
        { static void Postfix(Inventory __instance)
        {
            var p = Player.m_localPlayer;
            if (!Cells.Owns(__instance) || Weightless == null || !Enabled(p) || !Weightless(p)) return;
            for (var s = Slot.Wallet0; s <= Slot.Wallet7; s++)
            { var it = Cells.At(p, s); if (it != null) __instance.m_totalWeight -= it.GetWeight(-1); }
            // Clamped at zero, in case the subtraction goes below.
            if (__instance.m_totalWeight < 0f) __instance.m_totalWeight = 0f;
        } }

        // all coin income goes into the wallet
        [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData))] static class Income
        {
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Every other inventory, item or disabled state goes through the game's own
                // AddItem.
                if (!EquipRows.Owns(__instance) || !IsCoins(item) || !Enabled(Player.m_localPlayer)) return true;
                var main = Main(__instance);
                if (main != null)
                { main.m_stack += item.m_stack; item.m_stack = 0; __instance.Changed(false, false); __result = true; return false; }
                for (var s = Slot.Wallet0; s <= Slot.Wallet7; s++)
                {
                    var p = EquipRows.Pos(__instance, s);
                    if (__instance.GetItemAt(p.x, p.y) == null)
                    { __instance.AddItem(item, item.m_stack, p.x, p.y); __result = true; return false; }
                }
                return true; // no wallet cell free: keep the game route
            }
        }

        // keys go to the key cells, filled ones first; surplus keeps the backpack
        [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData))] static class KeyIncome
        {
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // The Income patch on the same method does the same for coins; this prefix handles
                // only items that State.IsKeyItem accepts.
                if (!Module.On || !EquipRows.Owns(__instance) || item == null || !State.IsKeyItem(item)) return true;
                // The first pass visits only key cells that already hold something, so matching
                // stacks fill up first; the second pass visits the empty cells.
                foreach (var empty in new[] { false, true })
                    for (var s = Slot.Key0; s <= Slot.Key7 && item.m_stack > 0; s++)
                    {
                        var p = EquipRows.Pos(__instance, s);
                        var it = __instance.GetItemAt(p.x, p.y);
                        if (empty ? it != null : it == null) continue;
                        __instance.AddItem(item, item.m_stack, p.x, p.y);
                        // If the item object itself is now in the inventory, it has been placed,
                        // and the call ends reporting success.
                        if (__instance.ContainsItem(item)) { __result = true; return false; }
                    }
                // Whatever is left when all key cells have been tried goes through the game's
                // usual route.
                if (item.m_stack > 0) return true;
                // The whole stack went into key cells, so success is reported without calling the
                // game's method.
                __result = true; return false;
            }
        }

        // the wallet stays with the player on death
        [HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))] static class KeptOnDeath
        {
            /// <summary>
            /// Wallet items are taken out of the inventory list before the tombstone is created, so
            /// they are not part of it; the state stays null when the module is off, the player is
            /// not the local one, or the wallet is disabled.
            /// </summary>
            static void Prefix(Player __instance, out List<ItemDrop.ItemData> __state)
            {
                __state = null;
                if (!Module.On || __instance != Player.m_localPlayer || !Enabled(__instance)) return;
                var inv = __instance.GetInventory();
                __state = [];
                for (var s = Slot.Wallet0; s <= Slot.Wallet7; s++)
                { var it = Cells.At(__instance, s); if (it != null) __state.Add(it); }
                foreach (var it in __state) inv.m_inventory.Remove(it);
            }
            /// <summary>
            /// Harmony runs this even when tombstone creation throws, so the wallet coins return in
            /// every case.
            /// </summary>
            static void Finalizer(Player __instance, List<ItemDrop.ItemData> __state)
            {
                if (__state == null || __state.Count == 0) return;
                var inv = __instance.GetInventory();
                // a blind re-add would duplicate what is already back
                foreach (var it in __state) if (!inv.m_inventory.Contains(it)) inv.m_inventory.Add(it);
                // Reported as a single change after all wallet items are back.
                inv.Changed(false, false);
                // Logs the total number of coins kept across all wallet stacks.
                Module.Log("Purse kept on death: " + __state.Sum(i => i.m_stack) + " coins");
            }
        }
    }
}
