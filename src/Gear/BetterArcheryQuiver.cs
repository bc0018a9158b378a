using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using PassiveTree;
using UnityEngine;
using UnityEngine.UI;
using Selnotix.Api;
using Object = UnityEngine.Object;

namespace PassiveTree.Gear
{
    internal static class BetterArcheryQuiver
    {
        private const string Prefab = "LeatherQuiver";
        static bool done;
        static bool typeLooked;
        static Type type;
        static MethodInfo isEquipped;

        public static void Tick()
        {
            // Waits until the item database exists and has items.
            if (done || !ObjectDB.instance || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0) return;
            // The type is looked up once and shared with Sync.
            if (!typeLooked) { typeLooked = true; type = AccessTools.TypeByName("BetterArchery.BetterArchery"); }
            // Without BetterArchery there is nothing to register, so polling stops.
            if (type == null) { done = true; return; } // BetterArchery not loaded
            // done stays false here so the next Tick looks again.
            if (!ObjectDB.instance.GetItemPrefab(Prefab)) return; // its prefabs arrive a little later: try again
            done = true;
            isEquipped = AccessTools.Method(type, "IsQuiverEquipped");
            // Registered once with 3 arrow cells: equip leaves an already equipped quiver alone,
            // unequip plays the equip effects, and worn also accepts BetterArchery's own report.
            EquipmentApi.RegisterQuiver(
                Prefab, 3,
                (p, item) => p.IsItemEquiped(item) || p.EquipItem(item),
                (p, item) => p.UnequipItem(item, triggerEquipEffects: true),
                (p, item) => Worn(p, item));
            Module.Log("BetterArchery found: its leather quiver goes into the quiver cell (3 arrow cells).");
        }

        // Before Player.Awake, SetLocalPlayer and SetInventorySize: BetterArchery's
        // inventory-expansion flag follows the module's switch, so its own quiver row gives
        // way to PoV's cells while the module is on and comes back while it is off.
        internal static void Sync()
        {
            if (!typeLooked) { typeLooked = true; type = AccessTools.TypeByName("BetterArchery.BetterArchery"); }
            if (type == null) return; // BetterArchery is not loaded
            // Fields are looked up once; a missing flag is logged once and leaves BetterArchery's
            // row as it is.
            if (!fieldsLooked) { fieldsLooked = true; epiFlag = AccessTools.Field(type, "epiPresent"); quiverRow = AccessTools.Field(type, "QuiverRowIndex"); if (epiFlag == null) Module.Log("BetterArchery: its inventory-expansion flag was not found, its quiver row stays on."); }
            if (epiFlag == null) return;
            try
            {
                // Nothing is written when the flag already matches.
                int want = Module.On ? 1 : -1; // BA's own convention: 1 on, -1 off
                if ((int)epiFlag.GetValue(null) == want) return;
                epiFlag.SetValue(null, want);
                // The row index is reset only when switching on.
                if (want == 1 && quiverRow != null) quiverRow.SetValue(null, 0);
                Module.Log("BetterArchery: its quiver row " + (want == 1 ? "is off (PoV's quiver and arrow cells take over)" : "is back (PoV's cells are off)") + ".");
            }
            catch (Exception e) { Module.Log("BetterArchery: quiver row switch failed: " + e.Message); }
        }

        static bool fieldsLooked;
        static FieldInfo epiFlag;   // BetterArchery's "the inventory-expansion mod is present"
        static FieldInfo quiverRow; // its quiver row's index

        static bool Worn(Player p, ItemDrop.ItemData item) // quiver: equipped here, or BA reports its quiver equipped and the item carries the flag
        {
            if (p == null || item == null) return false;
            if (p.IsItemEquiped(item)) return true;
            // BetterArchery's report holds only for the local player and only for an item marked
            // equipped; any failure from the reflected call counts as not worn.
            try { return isEquipped != null && p == Player.m_localPlayer && (bool)isEquipped.Invoke(null, null) && item.m_equipped; }
            catch { return false; }
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        static class SyncOnAwake
        {
            /// <summary>
            /// Runs ahead of other prefixes so BetterArchery sees the flag before it lays out the
            /// inventory.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix() => Sync();
        }

        [HarmonyPatch(typeof(Player), "SetLocalPlayer")]
        static class SyncOnLocal
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix() => Sync();
        }

        [HarmonyPatch(typeof(Player), "SetInventorySize")]
        static class SyncOnSize
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix() => Sync();
        }
    }
}
