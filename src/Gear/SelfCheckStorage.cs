/*
 * Runs in-game checks of the storage service against a test provider that keeps cells in a
 * dictionary keyed by cell name. A Harmony postfix on the menu's Awake creates and registers that
 * provider once, and only when the config trigger file mentions "storage". Run is a coroutine that
 * puts food, coins and a demister into cells through the equipment API. It waits in real time for
 * effects to apply and reports each outcome through the line callback. Run reads Provider
 * directly, so it depends on that registration having happened first.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Selnotix.Api;
using static PassiveTree.Gear.Module;

namespace PassiveTree.Gear {

/// <summary>
/// Storage-cell checks: a second behaviour registered against the
/// generic storage service. Registered only when asked for with
/// veq-selftest.txt naming "storage".
/// </summary>
internal static class SelfCheckStorage {

    internal sealed class TestProvider : IStorageProvider {
        public string Id { get { return "pov.selftest.storage"; } }
        public int Contract { get { return 1; } }

        /// <summary>
        /// Maps a cell name to its item; Put removes an item's old keys before storing it, so an
        /// item placed through Put sits under only one cell.
        /// </summary>
        public readonly Dictionary<string, ItemDrop.ItemData> map =
            new Dictionary<string, ItemDrop.ItemData>();
        /// <summary>
        /// When set, ItemIn throws, so Run can see how the storage service copes with a failing
        /// provider.
        /// </summary>
        public bool Broken;

        public ItemDrop.ItemData ItemIn(Player player, string cell) {
            if (Broken) throw new InvalidOperationException("test failure");
            ItemDrop.ItemData d;
            return map.TryGetValue(cell, out d) ? d : null;
        }

        public bool Put(Player player, string cell, ItemDrop.ItemData item) {
            // Only an item already in the player's inventory can be stored; otherwise nothing
            // changes and false is returned.
            if (!player.GetInventory().ContainsItem(item)) return false;
            // The keys are copied first because removing from a dictionary while enumerating its
            // Keys throws.
            foreach (string k in new List<string>(map.Keys))
                if (ReferenceEquals(map[k], item)) map.Remove(k);
            map[cell] = item;
            Storage.Changed(cell);
            return true;
        }

        public bool TakeOut(Player player, string cell) {
            map.Remove(cell);
            Storage.Changed(cell);
            return true;
        }
    }

    internal static TestProvider Provider;
    private static string Trigger {
        get { return System.IO.Path.Combine(Paths.ConfigPath, "veq-selftest.txt"); }
    }
    /// <summary>
    /// Any read error yields false instead of throwing.
    /// </summary>
    public static bool Wanted {
        get { try { return System.IO.File.Exists(Trigger) && System.IO.File.ReadAllText(Trigger).Contains("storage"); } catch { return false; } }
    }

    [HarmonyPatch(typeof(FejdStartup), "Awake")]
    private static class RegisterInMenu {
        private static void Postfix() {
            // The Provider check stops a second registration if Awake runs again.
            if (Provider != null || !Wanted) return;
            Provider = new TestProvider();
            // A null result from Register is logged as "accepted"; any other string is logged as
            // returned.
            Module.Log("[check] test storage provider: " +
                       (Storage.Register(Provider) ?? "accepted"));
        }
    }

    public static IEnumerator Run(Player p, Action<string> line, ItemDrop.ItemData food) {
        Inventory inv = p.GetInventory();
        line("  provider " + (Storage.ProviderId ?? "-")
             + ", equipment on " + On
             + ", our rows attached " + EquipRows.Owns(inv)
             + ", inventory height " + inv.m_height
             + ", hosts: rows " + (Rows.HostedBy ?? "-")
             + ", window " + (Selnotix.Api.Equipment.HostedBy ?? "-"));

        bool put = Selnotix.Api.Equipment.Put(p, "food.0", food);
        // Eating counts if the stack shrank, the item left the inventory, or a food with the same
        // name is now active.
        int before = food.m_stack;
        State.Eat(p, 0);
        yield return new WaitForSecondsRealtime(1f);
        ItemDrop.ItemData atKey;
        // Counts only if that same instance is stored under "food.0".
        bool inProvider = Provider.map.TryGetValue("food.0", out atKey) && ReferenceEquals(atKey, food);
        line("  food.0: put " + put + ", provider holds it " + inProvider
             + ", eaten by its key "
             + (food.m_stack < before || !inv.ContainsItem(food)
                                       || p.GetFoods().Exists(x => x.m_item.m_shared.m_name == food.m_shared.m_name)));

        ItemDrop.ItemData coins = inv.AddItem("Coins", 37, 1, 0, 0, "", false, false);
        bool purseIn = coins != null && Selnotix.Api.Equipment.Put(p, "purse.0", coins);
        bool purseOpen = Selnotix.Api.Equipment.IsOpen(p, "purse.0");
        line("  purse.0: open " + purseOpen + ", put " + purseIn + ", purse total " + Purse.Coins(p)
             + ", kept on death " + Storage.KeptOnDeath(p, "purse.0"));

        ItemDrop.ItemData wisp = inv.AddItem("Demister", 1, 1, 0, 0, "", false, false);
        bool wispIn = wisp != null && Selnotix.Api.Equipment.Put(p, "utility.wisp", wisp);
        // The real-time wait gives the equip status effect time to appear before it is looked up.
        yield return new WaitForSecondsRealtime(1.5f);
        StatusEffect effect = wisp != null ? wisp.m_shared.m_equipStatusEffect : null;
        bool worn = effect != null && p.GetSEMan().HaveStatusEffect(effect.NameHash());
        line("  utility.wisp: put " + wispIn + ", its effect on the character " + worn);

        line("  position of food.0 for sorters: " + Selnotix.Api.Equipment.GridPosition(p, "food.0")
             + ", counted as a cell " + Selnotix.Api.Equipment.IsCellPosition(p,
                 inv.ContainsItem(food) ? food.m_gridPos : new Vector2i(-1, -1)));

        // With ItemIn throwing, this reports whether storage is suspended and what purse.0 then
        // reads as.
        Provider.Broken = true;
        ItemDrop.ItemData fallback = Selnotix.Api.Equipment.ItemIn(p, "purse.0");
        line("  provider fails: suspended " + Selnotix.Api.Storage.Suspended
             + ", cell reads " + (fallback != null ? fallback.m_shared.m_name : "nothing")
             + ", our rows attached " + EquipRows.Owns(inv));
        // Cleared so later reads reach the provider again.
        Provider.Broken = false;
    }
}
}
