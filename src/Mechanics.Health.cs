using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Small shared player mechanics: flat health regeneration banked between the game's food
    /// ticks and paid out on the tick, and the speed a dodge roll plays at.
    /// </summary>
    internal static class Mechanics
    {
        /// <summary>Flat health gathered since the last food tick, not yet healed.</summary>
        internal static float PendingFlatHealth;

        /// <summary>Banks flat health for the local player's next food tick.</summary>
        internal static void FlatHealth(float amount)
        {
            if (amount > 0f) PendingFlatHealth += amount;
        }

        /// <summary>The roll's speed factor: the action slows on the player, floored at ActionSlows.Floor.</summary>
        internal static float DodgeFactor(Player p) => Mathf.Max(ActionSlows.Floor, ActionSlows.Of(p));

        /// <summary>Pays the banked flat health with the food tick (inside UpdateFood, so links share it).</summary>
        [HarmonyPatch(typeof(Player), "UpdateFood")]
        private static class PayFlatHealth
        {
            private static void Postfix(Player __instance)
            {
                if (!HealthRegenTicks.Ticked || __instance != Player.m_localPlayer || PendingFlatHealth <= 0f) return;
                float hp = PendingFlatHealth;
                PendingFlatHealth = 0f;
                if (!__instance.IsDead()) __instance.Heal(hp, true);
            }
        }
    }
}
