using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Halls;

/// <summary>
/// Death and respawn inside the halls.
///
/// On death the run's start spawn is written into the player's custom data as
/// the death point. While the game searches a spawn point, the search is held
/// until the run's first floor stands under that point: ZNet.SetReferencePosition
/// makes the zone load around it, and only then is the point handed back.
/// </summary>
public static class HallsDeath
{
    private const string RespawnKey = "pt.halls.respawn";
    private static GameObject safeFloor;
    /// <summary>The point for the current wait, read once.</summary>
    private static Vector3? pendingAt;
    private static bool pendingRead;
    private static bool loggedWait;
    /// <summary>The raw death point caught right after OnDeath, used while
    /// there is no local player to read it from.</summary>
    private static string lastRaw;
    private static float nextRescue;
    private static float nextRelic;

    private static void SafeFloor(Vector3 at)
    {
        if (safeFloor != null && Vector3.Distance(safeFloor.transform.position, at) < 2f)
        {
            return;
        }
        // A new floor is made only when none stands within 2 metres of the point; the old object
        // is destroyed first.
        if (safeFloor != null)
        {
            Object.Destroy(safeFloor);
        }
        safeFloor = new GameObject("PT_HallsSafeFloor");
        safeFloor.layer = LayerMask.NameToLayer("piece");
        // The top face of the 0.5-metre box sits exactly at the point: centre 0.25 below,
        // half-height 0.25.
        safeFloor.transform.position = at - Vector3.up * 0.25f;
        safeFloor.AddComponent<BoxCollider>().size = new Vector3(6f, 0.5f, 6f);
        // Without the sync the new collider is not seen by physics queries until the next
        // simulation step, so the player could still fall through on landing.
        Physics.SyncTransforms();
        Plugin.Log?.LogWarning("[Чертоги] первый зал ещё не встал под точкой возрождения - временный пол");
    }

    /// <summary>
    /// Reads through the same once-per-wait cache, so callers never force a fresh read of the
    /// custom data.
    /// </summary>
    internal static Vector3? PendingAt() => Pending();

    /// <summary>Why the respawn point is not fit to stand on yet - written to
    /// the log so a stalled respawn can be diagnosed without a debugger.</summary>
    internal static string NotReady(Vector3 at)
    {
        try
        {
            Vector2s zone = ZoneSystem.GetZone(at);
            if (!ZoneSystem.instance.IsZoneLoaded(zone))
            {
                return $"zone {zone.x},{zone.y} not loaded";
            }
            var list = new List<ZDO>();
            // Looks at the zone's own sector only; objects in neighbouring zones do not show up in
            // the report.
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), list, null);
            var miss = System.Linq.Enumerable.Take(
                System.Linq.Enumerable.Where(list, z => ZNetScene.instance.IsPrefabZDOValid(z) && ZNetScene.instance.FindInstance(z) == null), 5);
            var names = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(miss, z =>
            {
                GameObject g = ZNetScene.instance.GetPrefab(z.GetPrefab());
                return (g != null ? g.name : z.GetPrefab().ToString()) + "@" + z.GetPosition().ToString("0");
            }));
            return names.Count == 0 ? "everything stands" : $"no instance yet: {string.Join(", ", names)}";
        }
        catch (System.Exception ex) { return "? " + ex.Message; }
    }

    private static Vector3? Pending()
    {
        if (!pendingRead)
        {
            // Set before the read, so a missing or undecodable point is also cached as null until
            // Clear or the OnDeath postfix resets the flag.
            pendingRead = true;
            pendingAt = null;
            // The result is discarded; only the call itself is kept.
            Game.instance?.GetPlayerProfile();
            Player p = Player.m_localPlayer;
            string raw = null;
            if (p != null)
            {
                p.m_customData.TryGetValue(RespawnKey, out raw);
            }
            else if (lastRaw != null)
            {
                // The local player is gone between death and respawn, so the value caught by the
                // OnDeath postfix stands in.
                raw = lastRaw;                                                      // post-death catch
            }
            if (raw != null && Grave.TryDecodePosition(raw, out Vector3 at))
            {
                pendingAt = at;
            }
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

    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    private static class OnDeath
    {
        private static void Prefix(Player __instance)
        {
            try
            {
                // Only the local player's death writes a point; remote players run their own copy
                // of this patch.
                if (__instance != Player.m_localPlayer) return;
                HallsRun run = HallsRun.At(__instance.transform.position);
                if (run == null) return;
                // The start spawn, not the place of death, becomes the respawn point.
                __instance.m_customData[RespawnKey] = Grave.EncodePosition(run.StartSpawn);
                HallsRun.lastRun = null;                // nothing is rescued off a grave
                if (run.Status == 1 && run.Party.Contains(__instance.GetPlayerID()))
                {
                    // An ask and not a send: the host runs the voyage.
                    run.Ask(HallsRun.Act.Died, 0, 0);
                }
            }
            catch (System.Exception ex) { LogOnce.Say("[Чертоги]", "смерть: " + ex.Message, true); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
    private static class Tomb
    {
        /// <summary>The relic is stripped before the tomb stone takes the
        /// inventory.</summary>
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer && HallsRun.At(__instance.transform.position) != null)
            {
                HallsUse.StripRelic(__instance, true);
            }
        }

        /// <summary>The game puts the stone next to the body; inside a run it is
        /// moved to a grave spot in the start lobby. Stones already lying in the
        /// lobby count toward the spot index.</summary>
        private static void Postfix(Player __instance)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
                HallsRun run = HallsRun.At(__instance.transform.position);
                if (run == null) return;
                long me = __instance.GetPlayerID();
                TombStone[] stones = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None);
                int mine = System.Linq.Enumerable.Count(stones, s =>
                {
                    ZNetView v = s.GetComponent<ZNetView>();
                    return v != null && v.IsValid() && run.InStartLobby(s.transform.position);
                });
                foreach (TombStone ts in stones)
                {
                    ZNetView nv = ts.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) continue;
                    // Stones already in the lobby are counted and left alone, so each moved stone
                    // takes the next free grave spot.
                    if (run.InStartLobby(ts.transform.position)) { continue; }
                    // Only stones this client owns and that belong to this player are moved, so
                    // another player's stone is never taken.
                    if (!nv.IsOwner() || nv.GetZDO().GetLong(ZDOVars.s_owner, 0L) != me) continue;
                    // Only the stone just dropped beside the body is moved: older stones of the
                    // same player lying farther than 4 metres stay where they are.
                    if (Vector3.Distance(ts.transform.position, __instance.GetCenterPoint()) > 4f)
                    {
                        continue;
                    }
                    Vector3 safe = run.GraveSpot(mine++);
                    ts.transform.position = safe;
                    Rigidbody body = ts.GetComponent<Rigidbody>();
                    if (body != null)
                    {
                        body.position = safe;
                        // Without zeroing, the body would carry its fall speed to the new spot.
                        body.linearVelocity = Vector3.zero;
                    }
                    // The spawn point follows the stone, so it is not dropped back
                    // where the body fell.
                    nv.GetZDO().Set(ZDOVars.s_spawnPoint, safe);
                    // The synced position is set too, so other clients and a reload see the stone
                    // in the lobby.
                    nv.GetZDO().SetPosition(safe);
                    Plugin.Log?.LogInfo($"[Чертоги] надгробие перенесено в первый зал забега {run.Id}");
                }
            }
            catch (System.Exception ex) { LogOnce.Say("[Чертоги]", "надгробие: " + ex.Message, true); }
        }
    }

    /// <summary>The finder: if there is a death point, wait for the run's first
    /// floor under it before handing it out; after 40 seconds fall back to the
    /// game's normal search.</summary>
    [HarmonyPatch(typeof(Game), nameof(Game.FindSpawnPoint))]
    private static class Spawn
    {
        private static bool Prefix(Game __instance, ref Vector3 point, ref bool usedLogoutPoint, float dt, ref bool __result)
        {
            if (__instance.m_playerProfile == null)
            {
                return true;
            }
            Vector3? pending = HallsDeath.Pending();
            if (pending == null)
            {
                return true;                                                    // no death point: normal search
            }

            // The zone streams in around the reference position; only then is
            // the point handed back to the game.
            __instance.m_respawnWait += dt;
            usedLogoutPoint = false;
            // Streams in the zone around the death point, not around the body.
            ZNet.instance.SetReferencePosition(pending.Value);
            HallsRun run = HallsRun.At(pending.Value);
            bool loading = run != null;
            bool floor = loading && HallsFloor.Under(pending.Value, 3f);
            // The first 1.5 seconds are left for the floor to load on its own before the run is
            // asked to build its start.
            if (loading && !floor && __instance.m_respawnWait > 1.5f)
            {
                run.EnsureStart();
                floor = HallsFloor.Under(pending.Value, 3f);
                // After 12 seconds the temporary floor stands in for the hall floor, so the check
                // counts as passed from then on.
                if (!floor && __instance.m_respawnWait > 12f)
                {
                    HallsDeath.SafeFloor(pending.Value);
                    floor = true;
                }
            }
            // The game's minimum load time is kept even when the floor already stands.
            if (__instance.m_respawnWait > __instance.m_respawnLoadDuration && loading && floor)
            {
                Vector3 land = pending.Value;
                // A lift of 0.3 metres keeps the player from spawning inside the floor.
                point = land + Vector3.up * 0.3f;
                __result = true;
                HallsDeath.Clear();
                return false;
            }
            if (!HallsDeath.loggedWait && __instance.m_respawnWait > 10f)
            {
                HallsDeath.loggedWait = true;
                Plugin.Log?.LogWarning($"[Чертоги] возрождение ждёт: {HallsDeath.NotReady(pending.Value)}, забег {(loading ? "есть (" + run.StartDiag + ")" : "нет")}, пол {floor}");
            }
            // The fallback comes last, so the 12-second floor and the 10-second log both happen
            // before it.
            if (__instance.m_respawnWait > 40f)
            {
                // Nothing answered: do not hang the respawn, take the normal point.
                HallsDeath.Clear();
                return true;
            }
            point = Vector3.zero;
            // Returning false with no result makes the game call again next frame and keeps the
            // wait going.
            __result = false;
            return false;
        }
    }

    /// <summary>The temporary floor goes once the player is back on the surface
    /// or has moved more than 60 metres away from it.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static class DropFloor
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer && HallsDeath.safeFloor != null)
            {
                // Below y 3000 counts as the surface; the halls sit above that height.
                if (__instance.transform.position.y < 3000f ||
                    Vector3.Distance(__instance.transform.position, HallsDeath.safeFloor.transform.position) > 60f)
                {
                    Object.Destroy(HallsDeath.safeFloor);
                    HallsDeath.safeFloor = null;
                }
            }
        }
    }

    /// <summary>Catch the death point the moment OnDeath has written it, so it
    /// can still be read while there is no local player.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    private static class Remember
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            HallsDeath.lastRaw = __instance.m_customData.TryGetValue(RespawnKey, out string raw) ? raw : null;
            // Forces Pending to read again, picking up the point just written.
            HallsDeath.pendingRead = false;
        }
    }

    /// <summary>After the respawn the death point is cleared; a player woken in a
    /// run that lists him among the dead is told so.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class Spawned
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // The point is removed from the profile so a later death outside a run does not
            // respawn here.
            __instance.m_customData.Remove(RespawnKey);
            HallsDeath.Clear();
            HallsRun run = HallsRun.At(__instance.transform.position);
            if (run != null && run.Dead.Contains(__instance.GetPlayerID()))
            {
                HallsUI.Say(run, "respawned", true);
            }
        }
    }

    /// <summary>No building inside the halls, ballistas excepted.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    private static class NoBuilding
    {
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // Outside a run, and for ballistas, the game's own placement runs unchanged.
            if (HallsRun.At(__instance.transform.position) == null || Ballista.Is(piece))
            {
                return true;
            }
            __instance.Message(MessageHud.MessageType.Center, L.Id("enc.halls.no-build", "The halls do not let you build here"));
            __result = false;
            return false;
        }
    }

    /// <summary>A player of the last run who fell below the slot or ended up
    /// above the vault is put back onto a safe place on the floor.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static class Rescue
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Time.time < HallsDeath.nextRescue)
            {
                return;
            }
            // Checked at most twice a second.
            HallsDeath.nextRescue = Time.time + 0.5f;
            HallsRun run = HallsRun.lastRun;
            if (run == null || !run.Valid || __instance.IsDead() || __instance.IsTeleporting())
            {
                return;
            }
            // Only players seen inside the halls within the last 15 seconds are rescued, so an old
            // lastRun is ignored.
            if (Time.time - HallsRun.lastInside > 15f)
            {
                return;
            }
            Vector3 body = __instance.transform.position;
            // Players more than 135 metres from the run root on the flat are left alone.
            if (HallsRooms.Flat(body, run.Root) > 135f)
            {
                return;
            }
            // Below the root by over 25 metres while still above y 3000; falling lower is left to
            // the surface.
            bool fell = body.y < run.Root.y - 25f && body.y > 3000f;
            // Above is the band from 17 to 60 metres over the root.
            bool above = body.y > run.Root.y + 17f && body.y < run.Root.y + 60f;
            if (!fell && !above)
            {
                return;
            }
            Vector3? at = run.SafePlace(__instance);
            if (at.HasValue)
            {
                HallsRun.Place(__instance, at.Value);
                Plugin.Log?.LogWarning($"[Чертоги] игрок {(fell ? "упал ниже слота" : "оказался над сводом")} забега {run.Id} ({run.Local(body):0}), возвращён на пол {run.Local(at.Value):0}");
                // Refreshes the 15-second window so a second fall right after can still be caught.
                HallsRun.lastInside = Time.time;                                // rescued
            }
        }
    }

    /// <summary>A relic is only kept while the player stands in a room of an
    /// active run it belongs to; anywhere else it is stripped.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static class RelicWatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Time.time < HallsDeath.nextRelic) return;
            // Checked once a second, and only when the inventory holds some relic at all.
            HallsDeath.nextRelic = Time.time + 1f;
            Inventory inv = __instance.GetInventory();
            if (inv == null || !System.Linq.Enumerable.Any(inv.GetAllItems(), i => HallsUse.IsRelic(i, null)))
            {
                return;
            }
            HallsRun run = HallsRun.At(__instance.transform.position);
            if (run == null || run.Phase != 1 || !run.InRoom(__instance.transform.position)
                || !System.Linq.Enumerable.Any(inv.GetAllItems(), i => HallsUse.IsRelic(i, run)))
            {
                HallsUse.StripRelic(__instance, false);
            }
        }
    }
}

/// <summary>
/// The air of the halls: inside a run's floors the surface weather does not
/// apply - no cold, no freezing, no wet, and a thinner fog.
/// </summary>
public static class HallsAir
{
    private static bool In()
    {
        Player p = Player.m_localPlayer;
        // Both conditions are needed: above y 3000 and in a run of this player.
        return p != null && p.transform.position.y > 3000f && HallsRun.Mine != null;
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsCold))]
    private static class Cold
    {
        private static void Postfix(ref bool __result)
        {
            // Only turns a true result off; a false result is never touched.
            if (__result && HallsAir.In())
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsFreezing))]
    private static class Freezing
    {
        private static void Postfix(ref bool __result)
        {
            if (__result && HallsAir.In())
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsWet))]
    private static class Wet
    {
        private static void Postfix(ref bool __result)
        {
            if (__result && HallsAir.In())
            {
                __result = false;
            }
        }
    }

    /// <summary>The fog density is capped inside the halls unless a hall
    /// atmosphere is active.</summary>
    [HarmonyPatch(typeof(EnvMan), "FixedUpdate")]
    private static class Haze
    {
        private static void Postfix()
        {
            if (HallsAir.In() && !HallsAtmosphere.Current && RenderSettings.fogDensity > 0.006f)
            {
                // Only lowers the fog; a thinner fog is left as it is.
                RenderSettings.fogDensity = 0.006f;
            }
        }
    }
}
