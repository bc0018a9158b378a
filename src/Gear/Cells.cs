using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree;
using UnityEngine;
using UnityEngine.UI;
using Selnotix.Api;
using Object = UnityEngine.Object;

namespace PassiveTree.Gear
{
    // The storage cells, routed.
    //
    // PoV's equipment cells can be kept by a registered storage provider instead of PoV's
    // own rows. A provider registers before a character is in the world; at each character
    // load it becomes the host of the "rows" and "equipment" data. A failing provider call
    // is logged once and pauses the cells until the next load.
    internal static class Cells
    {
        static IStorageProvider registered; // before a character loads: RegisterStorage's field
        static IStorageProvider active;     // chosen for this character
        static bool suspended;              // a provider call failed: the cells are paused; the next load retries

        static string Id(Slot s) => ids.TryGetValue(s, out var i) ? i : null;

        public static bool External => active != null;
        public static bool Suspended => suspended;

        // The provider keeping this character's cells, or null while PoV keeps its own.
        public static string ProviderId => (active ?? registered)?.Id;

        public static string Register(IStorageProvider provider)
        {
            if (provider == null) return "no provider";
            // Registering the same provider again succeeds; a different one is refused while one
            // is registered.
            if (registered != null && !ReferenceEquals(registered, provider)) return "another storage provider is active: " + registered.Id;
            // Only contract 1 is accepted.
            if (provider.Contract != 1) return "storage contract " + provider.Contract + " is not supported (this PoV speaks " + 1 + ")";
            // Registration is refused once a character is in the world; it applies from the next
            // load.
            if (Player.m_localPlayer) return "a character is already in the world: register before it loads";
            registered = provider;
            Module.Log("Storage: " + provider.Id + " keeps the equipment cells from the next character load");
            return null;
        }

        public static void Unregister(IStorageProvider provider)
        {
            if (provider == null || !ReferenceEquals(provider, registered)) return;
            // active is left alone, so the current character keeps the provider until the next
            // load.
            registered = null; // while a character is loaded the source stays until the next load
            Module.Log("Storage: " + provider.Id + " unregistered; PoV keeps its own rows from the next character load");
        }

        // Per character load: the registered provider, if any, becomes the host of this
        // character's rows and equipment.
        public static void Choose()
        {
            // Each load clears the pause, so a provider that failed is tried again.
            active = registered;
            suspended = false;
            if (active == null) return;
            Pov.SetHost("rows", active.Id);
            Pov.SetHost("equipment", active.Id);
            Module.Log("Storage: this character's cells are kept by " + active.Id);
        }

        // Gives the rows and equipment back to PoV where the active provider still hosts them.
        public static void Forget()
        {
            if (active == null) return;
            // Only hosts still set to this provider are cleared, so a host taken over by something
            // else stays.
            if (Pov.HostOf("rows") == active.Id) Pov.SetHost("rows", null);
            if (Pov.HostOf("equipment") == active.Id) Pov.SetHost("equipment", null);
            active = null;
            suspended = false;
        }

        static void Fail(string what, Exception e)
        {
            // Only the first failure per load is logged; after it every routed call gives up.
            if (suspended) return; // one log line per character load
            suspended = true;
            Module.Log("Storage: " + active?.Id + " failed (" + what + ": " + e.Message + "); the equipment cells are paused until the next load");
        }

        // ---- accessors routed ------

        public static ItemDrop.ItemData At(Player p, Slot slot)
        {
            // Without a provider PoV's own rows answer.
            if (!External) return EquipRows.At(p, slot);
            // A provider serves only the local player; other players read as empty.
            if (suspended || p == null || p != Player.m_localPlayer) return null;
            var id = Id(slot);
            if (id == null) return null;
            try
            {
                var held = active.ItemIn(p, id);
                // An item the provider names is returned only if it is still in the inventory and
                // fits the slot.
                return held != null && p.GetInventory().ContainsItem(held) && State.Accepts(slot, held) ? held : null;
            }
            catch (Exception e) { Fail("ItemIn " + id, e); return null; }
        }

        /// <summary>
        /// While paused no inventory counts as owned.
        /// </summary>
        public static bool Owns(Inventory inv) => !External ? EquipRows.Owns(inv) : !suspended && inv != null && Player.m_localPlayer && inv == Player.m_localPlayer.GetInventory();

        public static bool MoveIn(Player p, Slot slot, ItemDrop.ItemData item, int amount = -1)
        {
            var inv = p.GetInventory();
            if (!External)
            {
                var to = EquipRows.Pos(inv, slot);
                var cur = inv.GetItemAt(to.x, to.y);
                // Moving an item onto itself counts as done.
                if (cur == item) return true;
                // A tool cell holding a different item, or an unstackable one, swaps places
                // instead of merging.
                if (State.IsTool(slot) && cur != null && (!cur.IsSameType(item) || cur.m_shared.m_maxStackSize == 1))
                {
                    // The swap needs the whole stack from this inventory and never moves a quest
                    // item.
                    if (!inv.ContainsItem(item) || amount >= 0 && amount != item.m_stack || cur.m_shared.m_questItem) return false;
                    var dest = item.m_gridPos;
                    var origin = EquipRows.SlotAt(inv, dest);
                    // The displaced item may only land in the mover's old cell if that cell
                    // accepts it.
                    if (origin is Slot os && !State.Accepts(os, cur)) return false;
                    p.RemoveEquipAction(cur);
                    // The displaced item loses any queued equip and is unequipped before it moves.
                    if (p.IsItemEquiped(cur)) p.UnequipItem(cur, false);
                    cur.m_gridPos = dest;
                    item.m_gridPos = to;
                    inv.Changed(false, false);
                    return true;
                }
                // A negative amount moves the whole stack.
                return inv.MoveItemToThis(inv, item, amount < 0 ? item.m_stack : amount, to.x, to.y);
            }
            if (suspended || p != Player.m_localPlayer) return false;
            var id = Id(slot);
            if (id == null) return false;
            try { return active.Put(p, id, item); }
            catch (Exception e) { Fail("Put " + id, e); return false; }
        }

        public static bool MoveOut(Player p, Slot slot)
        {
            var held = At(p, slot);
            // An empty cell counts as already emptied.
            if (held == null) return true;
            if (!External)
            {
                var free = EquipRows.FreeCell(p.GetInventory());
                // Fails when the inventory has no free cell.
                if (free.x < 0) return false;
                held.m_gridPos = free;
                p.GetInventory().Changed(false, false);
                return true;
            }
            if (suspended) return false;
            var id = Id(slot);
            // The provider gets the cell id; a failure pauses the cells.
            try { return active.TakeOut(p, id); }
            catch (Exception e) { Fail("TakeOut " + id, e); return false; }
        }

        public static bool Holds(Player p, ItemDrop.ItemData item)
        {
            if (!External) return EquipRows.Holds(p, item);
            if (item == null || suspended) return false;
            // Only storage slots are compared.
            foreach (var s in ids.Keys)
                if (State.IsStorage(s) && At(p, s) == item) return true;
            return false;
        }

        // A change the provider made to its cells itself: bumps the revision and marks the
        // equipment data for saving.
        public static void ChangedByProvider(string cell)
        {
            State.Revision++;
            Pov.Mark("equipment");
        }

        // The purse cells are those whose id starts with "purse.".
        static bool Purse(string cell) => cell != null && cell.StartsWith("purse.", StringComparison.Ordinal);

        /// <summary>
        /// Purse cells survive death only while the module and wallet are on.
        /// </summary>
        public static bool KeptOnDeath(Player p, string cell)
            => Purse(cell) && Module.On && Wallet.Enabled(p);

        // A purse cell weighs nothing while the module is on, the wallet is enabled and
        // the wallet says so.
        public static bool Weightless(Player p, string cell)
            => Purse(cell) && Module.On && Wallet.Enabled(p) && Wallet.Weightless != null && Wallet.Weightless(p);

        // ---- the storage cells, bar the bolt magazine ----------

        public static readonly IReadOnlyList<string> StorageCells = Selnotix.Api.Equipment.Cells
            .Where(c => State.IsStorage(c.Slot) && c.Slot != Slot.BoltMagazine)
            .Select(c => c.Id).ToList();

        /// <summary>
        /// Every slot maps to one cell id; ToDictionary throws at type load if a slot appears
        /// twice.
        /// </summary>
        static readonly Dictionary<Slot, string> ids = Selnotix.Api.Equipment.Cells.ToDictionary(c => c.Slot, c => c.Id);
    }
}
