using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Метки призванных существ и защита построек игрока от их ударов.
    ///
    /// Помечается префаб, а не экземпляр: спавн клонирует префаб вместе с меткой.
    /// </summary>
    public static class Minions
    {
        /// <summary>
        /// Marker component put on a prefab. Instances spawned from that prefab carry it.
        /// </summary>
        public class Mark : MonoBehaviour { }

        /// <summary>
        /// Marker for bound minions. Those cannot be sacrificed and do not explode.
        /// </summary>
        public class Bound : MonoBehaviour { }

        public static void Tag(GameObject prefab)
        {
            // Adding the mark is idempotent, so a prefab never gets two Mark components.
            if (prefab == null || prefab.GetComponent<Mark>() != null) return;
            prefab.AddComponent<Mark>();
        }

        public static bool Is(Component c)
            => c != null && c.GetComponent<Mark>() != null;

        public static bool Expendable(Component c)
            => c != null && c.GetComponent<Bound>() == null;

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
        private static class SparesBuildings
        {
            /// <summary>
            /// Cancels damage to player-placed pieces when the attacker is a marked minion. Damage
            /// from anyone else, and to any non-piece or wild piece, goes through unchanged.
            /// </summary>
            private static bool Prefix(WearNTear __instance, HitData hit)
            {
                Character a = hit?.GetAttacker();
                if (a == null || !Is(a)) return true;

                Piece p = __instance.GetComponent<Piece>();
                return p == null || !p.IsPlacedByPlayer();
            }
        }
    }
}
