/*
 * Reports whether map-placed rooms are refused at a world position: strictly within 150 of height
 * 4400 or 80 of 5450, or wherever HallsRun.At finds a running hall.
 */
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>
    /// Checks for where map-placed halls may not be used.
    /// </summary>
    public static class HallMapDrops
    {
        public static bool RoomsBlockedAt(Vector3 pos)
        {
            // Two height bands are refused, as is any place inside a running hall.
            return Mathf.Abs(pos.y - 4400f) < 150f || Mathf.Abs(pos.y - 5450f) < 80f
                || HallsRun.At(pos) != null;
        }
    }
}
