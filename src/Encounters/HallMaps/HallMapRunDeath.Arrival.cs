using HarmonyLib;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    public static partial class HallMapRunDeath
    {
        /// <summary>
        /// Set by Arrive and cleared once the player is placed or after 40 s.
        /// </summary>
        private static Vector3? arrive;
        private static float arriveAt;

        // An arrival into a run: the player is put on its floor once it stands.
        public static void Arrive(Vector3 at) { arrive = at; arriveAt = Time.time; }

        // After a second out of the teleport the player is set on the arrival spot if far off
        // its height; while still teleporting, the spot is taken once the floor under it stands
        // (after 2.2 s). After 40 s the arrival is dropped.
        private static void Arriving(Player me)
        {
            if (arrive == null) return;
            Vector3 at = arrive.Value;
            HallMapRun run = HallMapRun.At(at);
            bool arrived;
            // After the teleport ends, the player is placed only when more than 3 m off in height
            // and under 40 m away flat.
            if (!me.IsTeleporting() && Time.time - arriveAt > 1f)
            {
                if (run != null && Mathf.Abs(me.transform.position.y - at.y) > 3f
                    && HallsRooms.Flat(me.transform.position, at) < 40f)
                    HallsRun.Place(me, at);
                arrive = null; arrived = true;
            }
            else if (Time.time - arriveAt > 40f) { arrive = null; arrived = false; }
            else if (run != null && Time.time - arriveAt > 2.2f)
            {
                run.EnsureLobby();
                // Casts 5 m down from 2 m above the spot, so anything solid up to 3 m below it
                // counts as floor.
                if (Physics.Raycast(at + Vector3.up * 2f, Vector3.down, 5f, HallMapRun.SolidMask,
                        QueryTriggerInteraction.Ignore))
                {
                    HallsRun.Place(me, at);
                    arrive = null; arrived = true;
                }
                else { arrived = false; }
            }
            else { arrived = false; }
            if (!arrived) return;
            Home(run);
        }

        // Graves are brought onto the run's lobby floor.
        private static void Home(HallMapRun run)
        {
            if (run != null && run.Valid) run.StartCoroutine(Resettle(run));
        }

        // A player in the band with no floor under them and no run or halls around is held.
        private static void NoFloor(Player me)
        {
            Vector3 p = me.transform.position;
            // Debug flight, an arrival under way and a floor within 40 m all leave the player
            // alone.
            if (me.IsDead() || me.IsTeleporting() || arrive != null || !HallsFloor.Band(p.y)
                || me.InDebugFlyMode() || HallsFloor.Under(p, 40f)) return;
            if (HallMapRun.At(p) != null || HallsRun.At(p) != null) return;
            HoldOnFloor(me);
            Plugin.Log?.LogWarning(string.Format("[Чертоги/карты] под игроком нет пола на {0:0}: держим на месте", p));
        }

        // The lobby point the local player is to respawn at, if any.
        internal static Vector3? PendingAt() { return Pending(); }

        private static Vector3? Pending()
        {
            // Decoded once and cached until Clear resets pendingRead.
            if (!pendingRead)
            {
                pendingRead = true;
                pendingAt = null;
                Player me = Player.m_localPlayer;
                string raw = null;
                if (me != null) me.m_customData.TryGetValue(RespawnKey, out raw);
                else if (lastRaw != null) raw = lastRaw;
                if (raw != null && Grave.TryDecodePosition(raw, out Vector3 at)) pendingAt = at;
            }
            return pendingAt;
        }

        private static void Clear()
        {
            pendingAt = null;
            pendingRead = false;
            lastRaw = null;
            loggedWait = false;
        }
    }
}
