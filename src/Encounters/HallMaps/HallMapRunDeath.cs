using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    // Death, respawn and the run's world rules. A death in a run respawns the player in the
    // run's lobby, and the tombstone is moved there. The run's mobs drop nothing, building is
    // limited, the lobby keeps out cold and wet, and a player who loses the floor is held or
    // brought back.
    public static partial class HallMapRunDeath
    {
        /// <summary>
        /// Custom data key holding the encoded lobby point; its presence after a respawn is what
        /// marks a death inside a run.
        /// </summary>
        private const string RespawnKey = "pt.hmap.respawn";

        /// <summary>
        /// Cache of the decoded respawn point, filled by Pending and valid only while pendingRead
        /// is true.
        /// </summary>
        private static Vector3? pendingAt;
        private static bool pendingRead;
        /// <summary>
        /// Copy of the respawn record taken at death, read by Pending when no local player exists
        /// yet.
        /// </summary>
        private static string lastRaw;
        /// <summary>
        /// Keeps the slow-respawn warning to one line per wait.
        /// </summary>
        private static bool loggedWait;
        /// <summary>
        /// Set by FindSpawnPoint when it placed the player in a lobby, consumed by the next
        /// OnSpawned.
        /// </summary>
        private static bool woke;
        /// <summary>
        /// Time of the next wading check; throttles it to once a second.
        /// </summary>
        private static float nextWade;

        // A player standing where the run's rooms are blocked.
        public static bool Spared(Player p)
        {
            return p != null && HallMapDrops.RoomsBlockedAt(p.transform.position);
        }

        // The local player is up in the band and inside a run.
        private static bool In()
        {
            Player p = Player.m_localPlayer;
            // 3000 is the height above which the run band starts; a run record alone is not
            // enough.
            return p != null && p.transform.position.y > 3000f && HallMapRun.Mine != null;
        }

        // A drop that belongs to one of the run's mobs.
        private static bool Ours(CharacterDrop d)
        {
            // m_character may be unset on the drop, so the component on the same object is looked
            // up as a fallback.
            Character c = d != null ? (d.m_character != null ? d.m_character : d.GetComponent<Character>()) : null;
            return c != null && !c.IsPlayer() && !c.IsTamed()
                && (HallMapRun.IsMob(c) || HallMapRun.At(c.transform.position) != null);
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class OnDeath
        {
            private static void Prefix(Player __instance)
            {
                try
                {
                    // Only the local player's death is redirected; remote players handle their
                    // own.
                    if (__instance != Player.m_localPlayer) return;
                    HallMapRun run = HallMapRun.At(__instance.transform.position);
                    if (run == null) return;
                    // The respawn goes to the run's lobby.
                    __instance.m_customData[RespawnKey] = Grave.EncodePosition(run.LobbySpawnWorld);
                    // Forget the run so Rescue does not pull the dying player back aboard.
                    HallMapRun.lastRun = null;
                    HallMapAtmo.Release();         // death settles the run's sound at once
                    // The death is reported only while the run counts deaths and the player is in
                    // its party; OnSpawned reports it later if this one was missed.
                    if (HallMapRun.Marks(run.Status) && run.Party.Contains(__instance.GetPlayerID()))
                        run.Ask(HallMapRun.Act.Died);
                }
                catch (System.Exception e) { LogOnce.Say("[Чертоги/карты]", "смерть: " + e.Message, true); }
            }

            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // Kept so Pending can still read the record while Player.m_localPlayer is gone
                // between death and respawn.
                lastRaw = __instance.m_customData.TryGetValue(RespawnKey, out string raw) ? raw : null;
                // Forces Pending to decode again on the next call.
                pendingRead = false;
            }
        }

        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        private static class Tomb
        {
            // The tombstone made at the death point is the player's own: once it exists it is
            // moved to a grave spot in the run's lobby.
            private static void Postfix(Player __instance)
            {
                try
                {
                    if (__instance != Player.m_localPlayer) return;
                    HallMapRun run = HallMapRun.At(__instance.transform.position);
                    if (run == null) return;
                    long me = __instance.GetPlayerID(); int index = 0;
                    // Fetched once and walked twice: first to count lobby graves, then to move the
                    // new one.
                    TombStone[] stones = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None);
                    // Graves of this player already in the lobby count, so the new grave takes
                    // the next spot.
                    foreach (TombStone done in stones)
                    {
                        ZNetView dv = done.GetComponent<ZNetView>();
                        if (dv != null && dv.IsValid() && dv.GetZDO().GetLong(ZDOVars.s_owner, 0L) == me
                            && run.InLobby(done.transform.position)) index++;
                    }
                    foreach (TombStone t in stones)
                    {
                        ZNetView nv = t.GetComponent<ZNetView>();
                        // Graves already in the lobby are skipped, so only the stone just made is
                        // moved.
                        if (nv == null || !nv.IsValid() || run.InLobby(t.transform.position)) continue;
                        if (!nv.IsOwner() || nv.GetZDO().GetLong(ZDOVars.s_owner, 0L) != me) continue;
                        // Only a stone within 4 m of the body is taken as the one this death made.
                        if (Vector3.Distance(t.transform.position, __instance.GetCenterPoint()) > 4f) continue;
                        Vector3 spot = run.GraveSpot(me, index++);
                        // The lobby must exist before the grave is set on its floor.
                        run.EnsureLobby();
                        Settle(t, spot);
                        // Spawn point and ZDO position are both written so the stone does not jump
                        // back when reloaded.
                        nv.GetZDO().Set(ZDOVars.s_spawnPoint, spot);
                        nv.GetZDO().SetPosition(spot);
                        Plugin.Log?.LogInfo("[Чертоги/карты] надгробие перенесено в лобби " + run.RunId);
                    }
                }
                catch (System.Exception e) { LogOnce.Say("[Чертоги/карты]", "надгробие: " + e.Message, true); }
            }
        }

        [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
        private static class Spawn
        {
            private static bool Prefix(Game __instance, ref Vector3 point, ref bool usedLogoutPoint,
                float dt, ref bool __result)
            {
                // Null means no run respawn is pending, and the game's own spawn search runs.
                Vector3? at = Pending();
                if (at == null) return true;
                Vector3 p = at.Value;
                // The wait is counted here because the original method, which would count it, is
                // skipped.
                __instance.m_respawnWait += dt;
                usedLogoutPoint = false;
                // Loads the zones around the lobby point so its floor can come in.
                ZNet.instance.SetReferencePosition(p);

                HallMapRun run = HallMapRun.At(p);
                bool floored = run != null && HallsFloor.Under(p, 3f);
                // Without a floor under the spot after 1.5 s the lobby is raised; after 12 s a
                // temporary floor is put under the spot.
                if (run != null && !floored && __instance.m_respawnWait > 1.5f)
                {
                    run.EnsureLobby();
                    floored = HallsFloor.Under(p, 3f);
                    if (!floored && __instance.m_respawnWait > 12f) { SafeFloor(p); floored = true; }
                }
                // Waits at least the game's load time, then needs a run record and a floor under
                // the point.
                if (__instance.m_respawnWait > __instance.m_respawnLoadDuration && run != null && floored)
                {
                    // Just above the floor.
                    point = p + Vector3.up * 0.3f;
                    __result = true;
                    // The pending point is spent, so a later respawn outside a run is not
                    // redirected.
                    Clear();
                    woke = true;    // the wake will be seen by OnSpawned
                    Plugin.Log?.LogInfo(string.Format(
                        "[Чертоги/карты] возрождение в лобби {0} (статус {1}) после {2:0.0} с",
                        run.RunId, run.Status, __instance.m_respawnWait));
                    return false;
                }
                if (!loggedWait && __instance.m_respawnWait > 10f)
                {
                    loggedWait = true;
                    Plugin.Log?.LogWarning("[Чертоги/карты] возрождение ждёт: запись "
                        + (run != null ? run.Status.ToString() : "не приехала")
                        + ", пол " + floored + ", зона: " + HallsDeath.NotReady(p));
                }
                // After 40 s the run record is given up on and the normal world spawn is used.
                if (__instance.m_respawnWait > 40f)
                {
                    Plugin.Log?.LogWarning("[Чертоги/карты] запись забега не пришла за 40 с: обычное возрождение в мире");
                    Clear();        // the world spawn
                    return true;
                }
                // Returning false with a false result makes the game call again next frame and
                // keep waiting.
                point = Vector3.zero;
                __result = false;
                return false;
            }
        }

        // After a respawn in a run: a death not yet counted is reported, the player is told,
        // and graves are brought onto the lobby floor.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Spawned
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // Read and reset at once, so the flag covers only this one spawn.
                bool woken = woke; woke = false;    // FindSpawnPoint saw this spawn
                // A new spawn ends any earlier hold.
                loginAt = null;
                // Login inside the band without a run and without an arrival waits for the
                // world to settle before it is judged.
                if (InHallsBand(__instance.transform.position) && !woken && arrive == null
                    && HallsRun.At(__instance.transform.position) == null) Hold(__instance);
                // Removing the key both reads it and ends the redirect for later deaths.
                bool hadGrave = __instance.m_customData.Remove(RespawnKey);
                Clear();
                HallMapRun afterSpawn = HallMapRun.At(__instance.transform.position);
                // A second report of the death is avoided by checking the run's dead list.
                if (hadGrave && afterSpawn != null && HallMapRun.Marks(afterSpawn.Status)
                    && afterSpawn.Party.Contains(__instance.GetPlayerID())
                    && !afterSpawn.Dead.Contains(__instance.GetPlayerID()))
                    afterSpawn.Ask(HallMapRun.Act.Died);
                if (hadGrave && afterSpawn != null && afterSpawn.Party.Contains(__instance.GetPlayerID()))
                    HallMapUI.Say(afterSpawn.Status == 3 ? "fellows" : "grave");
                // Graves may still be loading, so they are settled over the next ten seconds.
                if (hadGrave && afterSpawn != null)
                    afterSpawn.StartCoroutine(Resettle(afterSpawn));
            }
        }

        // --- building, weather, party -----------------------------------------------------

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class NoBuilding
        {
            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                // Outside a run building is left to the game.
                if (HallMapRun.At(__instance.transform.position) == null) return true;
                if (HallMapConstructs.MayPlace(piece)) return true;
                __instance.Message(MessageHud.MessageType.Center,
                    L.Id("enc.halls.no-build", "The halls do not let you build here"));
                __result = false;
                return false;
            }
        }

        // Inside a run the player is neither cold, freezing nor wet from the weather.
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsCold))]
        private static class Cold
        {
            private static void Postfix(ref bool __result) { if (__result && In()) __result = false; }
        }

        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsFreezing))]
        private static class Freezing
        {
            private static void Postfix(ref bool __result) { if (__result && In()) __result = false; }
        }

        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsWet))]
        private static class Wet
        {
            private static void Postfix(ref bool __result) { if (__result && In()) __result = false; }
        }

        // Inside a run the difficulty does not grow with the players nearby.
        [HarmonyPatch(typeof(Game), nameof(Game.GetPlayerDifficulty))]
        private static class NoVanillaParty
        {
            private static bool Prefix(Vector3 pos, ref int __result)
            {
                // Positions below the band cannot be in a run, so the run lookup is skipped for
                // them.
                if (pos.y < 3000f || HallMapRun.At(pos) == null) return true;
                // Difficulty is fixed at 1 in a run, whatever the number of players nearby.
                __result = 1; return false;
            }
        }

        // The run's mobs drop nothing.
        [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
        private static class NoVanillaDrops
        {
            /// <summary>
            /// Runs first so later patches on the same death already see an empty drop list.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(CharacterDrop __instance)
            {
                if (Ours(__instance)) { __instance.m_drops?.Clear(); __instance.m_dropsEnabled = false; }
            }
        }

        // Their drop list is emptied too.
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static class NoRagdollLoot
        {
            private static void Postfix(CharacterDrop __instance,
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> __result)
            {
                // Covers drops made from the generated list without going through OnDeath.
                if (Ours(__instance)) __result?.Clear();
            }
        }

        // Wading in a run makes the player wet, checked once a second.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Wading
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Time.time < nextWade) return;
                // The next check is set before the bail-outs, so the throttle holds whatever the
                // outcome.
                nextWade = Time.time + 1f;
                if (__instance.IsDead() || !__instance.InWater() || HallMapRun.Mine == null) return;
                __instance.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true, 0, 0f, -1);
            }
        }

        // While the record says the player is in this run, a position outside its rooms —
        // under them, or far above — is pulled back aboard.
        static float nextRescue;

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Rescue
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // While a login is held nothing else here runs; a failing check drops the hold so
                // the player is not stuck.
                if (loginAt != null) { try { LoginCheck(__instance); }
                    catch (System.Exception e) { loginAt = null; LogOnce.Say("[Чертоги/карты]", "вход в слоте: " + e.Message, true); } return; }
                // Runs every frame, ahead of the half-second throttle.
                DropSafeFloor(__instance);
                HallMapRun.SweepKept(__instance);
                if (Time.time < nextRescue) return;
                nextRescue = Time.time + 0.5f;
                NoFloor(__instance);
                try { Arriving(__instance); }
                catch (System.Exception e) { LogOnce.Say("[Чертоги/карты]", "прибытие: " + e.Message, true); }
                HallMapRun run = HallMapRun.lastRun;
                // The first test is by reference, the second by Unity's null; both together mean
                // the record's object was destroyed.
                if ((object)run != null && (Object)run == null)
                {
                    HallMapRun.lastRun = null;      // the record was destroyed
                    if (!__instance.IsDead() && !__instance.IsTeleporting() && Spared(__instance)
                        && HallMapRun.Mine == null
                        && HallsRun.At(__instance.transform.position) == null
                        && !HallsFloor.Under(__instance.transform.position, 40f))
                    {
                        // Held only when not in any run, not in the halls, and with no floor
                        // within 40 m.
                        HoldOnFloor(__instance);
                        Plugin.Log?.LogWarning("[Чертоги/карты] запись забега пропала под игроком: держим на месте");
                    }
                    return;
                }
                if (run == null || !run.Valid || __instance.IsDead() || __instance.IsTeleporting()) return;
                // A player not seen inside the run for 15 s is no longer pulled back.
                if (Time.time - HallMapRun.lastInside > 15f) return;
                Vector3 p = __instance.transform.position;
                // The room centre is 115 m along z from the root; beyond 450 m flat from it the
                // player is left alone.
                if (HallsRooms.Flat(p, run.Root + new Vector3(0, 0, 115f)) > 450f) return;
                // The y > 3000 test keeps players who left the band down to the world from being
                // pulled back.
                bool below = p.y < run.Root.y - 25f && p.y > 3000f;                     // off the vault
                // Above the roof only up to 80 m counts, so higher positions are not caught.
                bool above = p.y > run.Root.y + 30f && p.y < run.Root.y + 80f;          // off the roof
                if (!below && !above) return;
                Vector3? safe = run.SafePlace(__instance);
                if (safe != null)
                {
                    HallsRun.Place(__instance, safe.Value);
                    HallMapRun.lastInside = Time.time;
                    Plugin.Log?.LogWarning(string.Format(
                        "[Чертоги/карты] игрок {0}, возвращён на пол {1:0}",
                        below ? "упал ниже слота" : "над сводом", run.Local(safe.Value)));
                }
            }
        }

        // --- world settle: graves are put on the lobby floor ---------------------------------

        static GameObject safeFloor;    // a temporary collider when a run's spawn point is broken

        // Puts a tombstone at the given spot and holds it there.
        private static void Settle(TombStone t, Vector3 to)
        {
            ZNetView nv = t.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            t.transform.position = to;
            // The body is made kinematic with no velocity so physics does not move the stone off
            // the spot.
            Rigidbody body = t.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = to;
                body.linearVelocity = Vector3.zero;
                body.isKinematic = true;
            }
            nv.GetZDO().Set(ZDOVars.s_spawnPoint, to);
            nv.GetZDO().SetPosition(to);
        }

        // A spot on the lobby's floor level of the run.
        private static bool OnLobbyFloor(HallMapRun run, Vector3 p)
        {
            // The spot must be within 3 m of the root's height, so a grave on a lower level counts
            // as off the floor.
            return p.y > 3000f && HallsRooms.Flat(p, run.Root + new Vector3(0f, 0f, 115f)) < 450f
                && run.InLobby(p) && Mathf.Abs(p.y - run.Root.y) < 3f;
        }

        // For ten seconds after a respawn, the local player's graves near the run that are not
        // on the lobby floor are put onto it, once a second.
        internal static IEnumerator Resettle(HallMapRun run)
        {
            // At most ten passes, one second apart, stopping early if the run ends.
            for (int pass = 0; pass < 10 && run != null && run.Valid; pass++)
            {
                yield return new WaitForSeconds(1f);
                Player me = Player.m_localPlayer;
                if (me == null) yield break;
                List<TombStone> mine = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
                    .Where(t =>
                    {
                        ZNetView v = t.GetComponent<ZNetView>();
                        return v != null && v.IsValid() && v.GetZDO().GetLong(ZDOVars.s_owner, 0L) == me.GetPlayerID();
                    })
                    .ToList();
                // Graves already on the floor take the first spot numbers, so new ones do not
                // stack on them.
                int index = mine.Count(t => OnLobbyFloor(run, t.transform.position));
                foreach (TombStone t in mine)
                {
                    ZNetView nv = t.GetComponent<ZNetView>();
                    Vector3 was = t.transform.position;
                    if (OnLobbyFloor(run, was)) continue;
                    // Near the rooms and up in the band.
                    bool nearDeck = HallsRooms.Flat(was, run.Root + new Vector3(0f, 0f, 115f)) < 450f && was.y > 3000f;
                    // Near the root and either in the band or well below the run, as in a fall
                    // through the floor.
                    bool nearRoot = HallsRooms.Flat(was, run.Root) < 450f
                        && (was.y > 3000f || was.y < run.Root.y - 3f);
                    if (!nearDeck && !nearRoot) continue;
                    // Taking ownership first makes the ZDO changes in Settle take effect.
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    Vector3 spot = run.GraveSpot(me.GetPlayerID(), index++);
                    Settle(t, spot);
                    Plugin.Log?.LogInfo(string.Format(
                        "[Чертоги/карты] надгробие поставлено на пол лобби {0:0.0} (было {1:0.0})",
                        run.Local(spot), run.Local(was)));
                }
            }
        }

        // A temporary floor under the spawn point while the lobby has not come up.
        private static void SafeFloor(Vector3 at)
        {
            // A floor already within 2 m of the point is reused rather than another made.
            if (safeFloor != null && Vector3.Distance(safeFloor.transform.position, at) < 2f) return;
            safeFloor = new GameObject("PT_HMapSafeFloor");
            // The piece layer is used so the floor counts as ground when the player stands on it.
            safeFloor.layer = LayerMask.NameToLayer("piece");
            safeFloor.transform.position = at - Vector3.up * 0.25f;
            safeFloor.AddComponent<BoxCollider>().size = new Vector3(6f, 0.5f, 6f);
            // Colliders see the new box now rather than at the next physics step.
            Physics.SyncTransforms();
            Plugin.Log?.LogWarning("[Чертоги/карты] лобби ещё не встало под точкой возрождения - временный пол");
        }

        // The temporary floor goes once the player has left the band or walked away from it.
        private static void DropSafeFloor(Player me)
        {
            if (safeFloor == null) return;
            // The floor goes once the player is below 3000 or more than 60 m from it.
            if (me == null || me.transform.position.y < 3000f
                || Vector3.Distance(me.transform.position, safeFloor.transform.position) > 60f)
            {
                Object.Destroy(safeFloor);
                safeFloor = null;
            }
        }

        public static string LoginLast = "";
    }
}
