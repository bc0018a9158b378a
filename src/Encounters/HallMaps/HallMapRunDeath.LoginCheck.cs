/*
 * Decides where a player held at login ends up. While a hold is set, the player Update patch calls
 * LoginCheck every frame. Each call pins the player to the held spot until a branch decides, then
 * clears the hold and records the outcome in LoginLast. A halls slot, a run's grid and a run's
 * lobby each get a time limit for the floor to appear before the player is moved. A player with no
 * place in the run, or with no run found after 12 s, is sent out through Out.
 */
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    public static partial class HallMapRunDeath
    {
        // A held login: once the world has had time to stand, the player stays, is moved to
        // the halls' first hall, the run's grid or lobby, or is sent out.
        internal static void LoginCheck(Player me)
        {
            if (loginAt == null || me == null) return;

            Vector3 at = loginAt.Value;
            float waited = Time.time - loginSince;
            // Setting both the body and the transform on every call keeps the held player from
            // falling, and zeroing the velocity stops physics from carrying them away between
            // frames.
            if (me.m_body != null) { me.m_body.position = at; me.m_body.linearVelocity = Vector3.zero; }
            me.transform.position = at;

            HallsRun home = HallsRun.At(at);
            if (home != null)
            {
                home.EnsureStart();
                bool under = HallsFloor.Under(at, 4f);
                // The halls slot waits up to 20 s for a floor within 4 units below. For example,
                // at waited = 21 s with no floor, the player is placed at StartSpawn.
                if (!under && waited < 20f) return;
                if (!under) HallsRun.Place(me, home.StartSpawn);
                loginAt = null;
                LoginLast = under ? "stays in the halls" : "moved to the first hall";
                Plugin.Log?.LogInfo("[Чертоги] игрок без пола в слоте: " + LoginLast);
                return;
            }

            HallMapRun runAt = HallMapRun.At(at);
            // A run record may still be arriving, so the check waits 12 s before treating the spot
            // as having no run.
            if (runAt == null && waited < 12f) return;
            {
                long id = me.GetPlayerID(); string note;
                if (runAt != null && runAt.Valid)
                {
                    // Only a party member the run is not closed to keeps a grid spot, and only
                    // while the status is 2 or 3, or is 4 and not over.
                    bool decided = runAt.Status == 2 || runAt.Status == 3;
                    if (runAt.Party.Contains(id) && !runAt.ClosedTo(id)
                        && (decided || (runAt.Status == 4 && !runAt.Over))
                        && runAt.InGrid(at))
                    {
                        runAt.EnsureLobby();
                        bool floored = Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, 4f,
                            HallMapRun.SolidMask, QueryTriggerInteraction.Ignore);
                        // The grid gets 40 s to stand. After that the player goes to the lobby
                        // spawn.
                        if (!floored && waited < 40f) return;
                        note = floored ? "back in the run's grid" : "the grid did not stand in 40 s - the lobby";
                        if (!floored) HallsRun.Place(me, runAt.LobbySpawnWorld);
                    }
                    else if (runAt.InLobby(at) || runAt.Party.Contains(id))
                    {
                        runAt.EnsureLobby();
                        bool floored = runAt.InLobby(at) && Physics.Raycast(at + Vector3.up * 1.5f,
                            Vector3.down, 4f, HallMapRun.SolidMask, QueryTriggerInteraction.Ignore);
                        // Only a spot inside the lobby waits for its floor. A party member outside
                        // the lobby is moved to the lobby spawn at once.
                        if (runAt.InLobby(at) && !floored && waited < 20f) return;
                        if (!floored) HallsRun.Place(me, runAt.LobbySpawnWorld);
                        note = floored ? "stays in the lobby" : "moved to the run's lobby"
                            + (decided || (runAt.Status == 4 && !runAt.Over) ? "" : " (the run is over)");
                    }
                    else { Out(me, runAt); note = "not of this run - out to its gate"; }
                }
                else { Out(me, null); note = "no run here any more - out"; }
                // Clearing loginAt ends the hold, so Holding turns false and the Update patch
                // resumes its usual checks.
                loginAt = null;
                LoginLast = note;
                Plugin.Log?.LogInfo("[Чертоги/карты] вход внутри слота " + at.ToString("0") + ": " + note);
            }
        }

        // Out to the run's gate, else to the saved way out of the halls, the custom spawn point
        // or the start location.
        private static void Out(Player me, HallMapRun run)
        {
            // Vector3.zero means that no point has been found yet at each fallback step.
            Vector3 point = run != null ? run.Gate : Vector3.zero;
            string saved;
            if (point == Vector3.zero
                && me.m_customData.TryGetValue("pt.halls.out", out saved))
                Grave.TryDecodePosition(saved, out point);
            if (point == Vector3.zero) { PlayerProfile profile = Game.instance != null ? Game.instance.m_playerProfile : null; point = profile != null ? profile.GetCustomSpawnPoint() : Vector3.zero; }
            if (point == Vector3.zero && ZoneSystem.instance != null
                && ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out Vector3 home))
                point = home;
            HallsGate.ExitTo(me, point);
        }
    }
}
