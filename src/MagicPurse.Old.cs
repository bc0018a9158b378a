/*
 * Makes coins weightless for a local player with the MagicPurse stat. Once a player spawns, Hook
 * hands Has to the gear module's Wallet delegates. Free asks Wallet when Module.On is true and Has
 * otherwise. The weight postfix subtracts coin weight itself only when the module is off, and
 * records the player and result it last counted. The Update postfix compares that every half
 * second and asks the inventory to refresh when the result changed.
 */
using System;
using HarmonyLib;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree
{
    // Магический Кошель: у локального игрока с этим навыком монеты в инвентаре ничего не весят.
    public static class MagicPurse
    {
        private static bool hooked;
        private static bool counted;
        private static Player countedFor;
        private static float nextCheck;

        private static bool Has(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return false;
            // Missing progress or stats count as not having the skill.
            return Progress.Current?.Stats?.Has(Stat.MagicPurse) ?? false;
        }

        public static void Hook()
        {
            // Hooked once; later spawns return at once.
            if (hooked) return;
            // Модуль снаряжения спрашивает о кошельке через эти делегаты.
            Wallet.Gate = Has;
            Wallet.Weightless = Has;
            hooked = true;
        }

        // Весят ли монеты сейчас ноль.
        internal static bool Free(Player p) { return Module.On ? Wallet.Enabled(p) && Wallet.Weightless != null && Wallet.Weightless(p) : Has(p); }


        [HarmonyPatch(typeof(Inventory), "UpdateTotalWeight")]
        private static class Inventory_UpdateTotalWeight
        {
            private static void Postfix(Inventory __instance)
            {
                Player p = Player.m_localPlayer;
                if (p == null || __instance != p.GetInventory()) return;
                // Recorded before the early return, so Player_Update sees the latest result even
                // when the module handles weight.
                counted = Free(p);
                countedFor = p;
                if (Module.On || !Has(p)) return;
                // Coins are matched by prefab name; the total is clamped at zero afterwards.
                foreach (ItemDrop.ItemData it in __instance.GetAllItems())
                    if (it?.m_dropPrefab != null && it.m_dropPrefab.name == "Coins")
                        __instance.m_totalWeight -= it.GetWeight();
                if (__instance.m_totalWeight < 0f) __instance.m_totalWeight = 0f;
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned
        {
            private static void Postfix() { Hook(); }
        }
        // Если условие кошелька поменялось без изменения инвентаря, вес пересчитывается.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Time.time < nextCheck) return;
                nextCheck = Time.time + 0.5f;
                if (countedFor == __instance && counted == Free(__instance)) return;
                __instance.GetInventory()?.Changed(false, false);
                // Updated here too, so the refresh is not repeated every half second when no
                // recount follows.
                countedFor = __instance;
                counted = Free(__instance);
            }
        }
    }
}
