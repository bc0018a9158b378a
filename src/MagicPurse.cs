/*
 * Makes coins weigh nothing for the local player who has the Magic Purse stat. With the gear
 * module on, Hook hands Wallet three checks, and Free uses Wallet's verdict. With it off, the
 * UpdateTotalWeight postfix subtracts the coins' weight itself. A half-second check in
 * Player.Update compares the verdict with the one the last count used, and forces a recount when
 * it changes or the player differs.
 */
using HarmonyLib;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Magic Purse: coins carried at no weight. With the gear module on, Wallet's hooks carry it; with it
    /// off, the coins' weight is taken off the inventory's total here.</summary>
    public static class MagicPurse
    {
        /// <summary>
        /// Keeps Hook from assigning Wallet's delegates again on every spawn.
        /// </summary>
        private static bool hooked;

        /// <summary>
        /// True only for the local player whose current progress has the stat; a null Progress or
        /// Stats gives false.
        /// </summary>
        private static bool Has(Player p) => p != null && p == Player.m_localPlayer && Progress.Current?.Stats?.Has(Stat.MagicPurse) == true;

        /// <summary>True once the player is loaded, has progress and the craft tree is settled.</summary>
        private static bool Known(Player p) => p != null && !p.m_isLoading && Progress.Peek(p) != null && CraftTreeSync.Settled;

        /// <summary>Hands Wallet the purse's checks, once.</summary>
        public static void Hook()
        {
            // The three delegates are assigned once, and every later call returns here.
            if (hooked) return;
            // The same check serves as both Gate and Weightless, while Decided gets Known.
            Wallet.Gate = Has;
            Wallet.Weightless = Has;
            Wallet.Decided = Known;
            hooked = true;
        }


        /// <summary>Whether coins weigh nothing: the purse's own verdict with the gear module off, Wallet's with it on.</summary>
        internal static bool Free(Player p) => !Module.On ? Has(p) : Wallet.Enabled(p) && Wallet.Weightless != null && Wallet.Weightless(p);

        /// <summary>
        /// Runs after the game totals the inventory weight, so the total can be corrected and the
        /// verdict recorded.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.UpdateTotalWeight))]
        private static class Inventory_UpdateTotalWeight
        {
            private static void Postfix(Inventory __instance)
            {
                var p = Player.m_localPlayer;
                // Only the local player's own inventory is handled; containers and other players
                // are left as they are.
                if (p == null || __instance != p.GetInventory()) return;
                // Records the verdict this count was made under, for Player_Update to compare.
                counted = Free(p);
                countedFor = p;
                // with the gear module off, the purse takes the coins' weight off the total itself.
                if (Module.On || !Has(p)) return;
                // Only stacks whose prefab is named "Coins" are subtracted, each by its full
                // weight.
                foreach (var it in __instance.GetAllItems())
                    if (it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == "Coins") __instance.m_totalWeight -= it.GetWeight();
                // The total never goes below zero.
                if (__instance.m_totalWeight < 0f) __instance.m_totalWeight = 0f;
            }
        }

        /// <summary>
        /// Each spawn calls Hook, which returns at once after the first time.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class Player_OnSpawned { private static void Postfix() => Hook(); }

        /// <summary>The verdict the last weight count used: when it changes, the inventory is recounted.</summary>
        private static bool counted;

        /// <summary>Whose count the verdict above is about.</summary>
        private static Player countedFor;

        /// <summary>
        /// The next time Player_Update may compare verdicts, at most every half second.
        /// </summary>
        private static float nextCheck;

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Player_Update
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player is checked, and at most twice a second.
                if (!ReferenceEquals(__instance, Player.m_localPlayer) || Time.time < nextCheck) return;
                nextCheck = Time.time + 0.5f;
                // Nothing is done while the player is the same and the verdict is unchanged.
                if (ReferenceEquals(countedFor, __instance) && counted == Free(__instance)) return;
                __instance.GetInventory()?.Changed(); // UpdateTotalWeight recounts
                // The same values are stored again here, so the next check stays quiet even if
                // Changed did not lead to a recount.
                countedFor = __instance;
                counted = Free(__instance);
            }
        }
    }
}
