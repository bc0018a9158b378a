using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    public static partial class HallMapRunDeath
    {
        // A login held in place: where the player is held, and since when.
        internal static Vector3? loginAt;
        /// <summary>
        /// Time the hold began; LoginCheck's waits of 12, 20 and 40 s are counted from it.
        /// </summary>
        private static float loginSince;
    }
}
