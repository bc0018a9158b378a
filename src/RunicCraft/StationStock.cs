/*
 * Checks and collects a crafting material bill from three sources: the player's inventory, storage
 * containers, and a pool near a crafting table or a given anvil. Have sums the three counts for
 * one item. Pay merges the bill and checks every item before taking anything. It then takes from
 * the inventory first and from the other sources second. If any take falls short, Pay uses the
 * Receipt to put the inventory back and hand out again whatever came from outside, then returns
 * null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.RunicCraft
{
    public static class StationStock
    {
        /// <summary>
        /// Picks which nearby pool Runic and TakeOutside use; None uses only the inventory and the
        /// containers.
        /// </summary>
        public enum Near { None, Table, Anvil }
        public static int Have(Player p, string id, Near near = Near.Table, Container anvil = null)
        {
            if ((UnityEngine.Object)p == (UnityEngine.Object)null || id == null) return 0;
            // Sums as long and clamps, so a huge container count cannot wrap to a negative int.
            long total = (long)Anvil.InBag(id) + (long)Anvil.InBoxes(id) + Runic(p, id, near, anvil);
            return (int)Math.Min(total, int.MaxValue);
        }
        private static int Runic(Player p, string id, Near near, Container anvil)
        {
            if (near == Near.Table) return Anvil.NearDust(p, id);
            if (near == Near.Anvil && (UnityEngine.Object)anvil != (UnityEngine.Object)null) return Anvil.DustAround(p, anvil, id);
            return 0;
        }
        public static Receipt Pay(Player p, IEnumerable<(string id, int n)> bill,
                                  Near near = Near.Table, Container anvil = null)
        {
            if ((UnityEngine.Object)p == (UnityEngine.Object)null || bill == null) return null;
            var need = new Dictionary<string, int>();
            foreach ((string id, int n) in bill)
            {
                if (id == null || n <= 0) continue;
                // Merges repeated ids, so ("Wood",3) and ("Wood",2) become Wood=5; checked makes
                // an overflowing total throw instead of wrapping.
                need[id] = checked((need.TryGetValue(id, out int c) ? c : 0) + n);
            }
            foreach (var kv in need)
                if (Have(p, kv.Key, near, anvil) < kv.Value) return null;
            Inventory bag = p.GetInventory();
            var outside = new List<(string id, int n)>();
            // The inventory state is captured before the first take, so Refund can return the
            // inventory to its state before payment.
            var receipt = new Receipt(p, new RuneChest.InventoryState(bag), outside);
            bool ok = true;
            foreach (var kv in need)
            {
                // Inventory first: with Wood=5 and 3 in the inventory, 3 come from the inventory
                // and rest=2 comes from outside.
                int fromBag = Mathf.Min(kv.Value, Anvil.InBag(kv.Key));
                if (fromBag > 0 && !Anvil.TakeFromBag(bag, kv.Key, fromBag)) { ok = false; break; }
                int rest = kv.Value - fromBag;
                if (rest > 0)
                {
                    int taken = TakeOutside(p, kv.Key, rest, near, anvil);
                    // Partial takes are recorded before the shortfall check, so a refund also
                    // returns them.
                    if (taken > 0) outside.Add((kv.Key, taken));
                    if (taken < rest) { ok = false; break; }
                }
            }
            if (ok) return receipt;
            receipt.Refund();
            return null;
        }
        private static int TakeOutside(Player p, string id, int n, Near near, Container anvil)
        {
            int done = 0;
            string area = Anvil.SharedName(id);
            // Containers are searched under the shared name, and only when the setting allows it;
            // the nearby pool covers what is still missing.
            if (area != null && CraftAttributes.ChestsForRepair) done += Conveniences.RepairTake(p, area, n);
            if (done < n)
            {
                if (near == Near.Table) done += Anvil.TakeNearDust(p, id, n - done);
                else if (near == Near.Anvil && (UnityEngine.Object)anvil != (UnityEngine.Object)null) done += Anvil.TakeDustAround(p, anvil, id, n - done);
            }
            return done;
        }
        private static void GiveBack(Player p, string id, int n)
        {
            var prefab = ObjectDB.instance?.GetItemPrefab(id);
            var drop = prefab?.GetComponent<ItemDrop>();
            if ((UnityEngine.Object)p == (UnityEngine.Object)null || (UnityEngine.Object)drop == (UnityEngine.Object)null) return;
            // Splits the refund into full stacks, for example 120 with a stack size of 50 gives
            // 50, 50 and 20; the floor of 1 keeps the loop finite.
            int cap = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            while (n > 0)
            {
                int part = Mathf.Min(n, cap); n -= part;
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab; item.m_stack = part;
                // Whatever does not fit in the inventory is dropped just in front of the player,
                // so nothing is lost.
                if (!p.GetInventory().AddItem(item) && item.m_stack > 0)
                    ItemDrop.DropItem(item, item.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            }
        }
        public sealed class Receipt
        {
            readonly Player p; readonly RuneChest.InventoryState bag;
            readonly List<(string id, int n)> outside;
            internal Receipt(Player p, RuneChest.InventoryState bag, List<(string id, int n)> outside) { this.p = p; this.bag = bag; this.outside = outside; }
            public void Refund()
            {
                bag.Restore();
                foreach ((string id, int n) in outside) GiveBack(p, id, n);
                // Clearing stops a second Refund from handing out the outside items again.
                outside.Clear();
            }
        }
    }
}
