using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    public static partial class HallMapRunDeath
    {
        public static bool Holding
        {
            get { return loginAt.HasValue; }
        }

        internal static bool InHallsBand(Vector3 p)
        {
            // Below 3000 the band check is skipped.
            return p.y > 3000f && HallsFloor.Band(p.y);
        }

        // Holds the player where they stand until LoginCheck has judged the place.
        internal static void Hold(Player me)
        {
            // LoginCheck pins the player to this point every frame until it decides.
            loginAt = me.transform.position;
            loginSince = Time.time;
        }

        // Holds the player, at the last ground point if it is just above them.
        private static void HoldOnFloor(Player me)
        {
            Hold(me);
            Vector3 ground = me.m_lastGroundPoint;
            // Only a ground point above the player and under 8 m away (64 is 8 squared) is used,
            // so a player who fell through is put back on top.
            if (ground.y > me.transform.position.y
                && (ground - me.transform.position).sqrMagnitude < 64f)
                loginAt = ground + Vector3.up * 0.1f;
        }
    }
}
