/*
 * Server-side upkeep for hall slots, driven every 3 s from a postfix on ZNet.Update. For each hall
 * run record, it tracks whether anyone is near the slot and pushes the record to nearby peers. It
 * then collects the slot's objects and removes dropped items and junk. Once a slot has been empty
 * past the grace period and its run has concluded with no tombstone left, it also removes
 * creatures, pickables and the run record. Runs found idle are remembered by data revision so
 * later passes can skip them until the record changes. Per-prefab lookups are cached for the life
 * of the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>
    /// Уборка слотов чертогов на сервере. Убираются выброшенные предметы,
    /// мусор, а также завершённые забеги вместе с тем, что после них осталось.
    /// </summary>
    public static class HallsSweep
    {
        /// <summary>
        /// Seconds between sweeps.
        /// </summary>
        const float Every = 3f;

        /// <summary>Предметы ниже слота на столько метров убираются сразу.</summary>
        const float Below = 15f;

        /// <summary>Сколько секунд слот должен простоять без игроков.</summary>
        const float Grace = 30f;

        /// <summary>
        /// Time.time at which the next sweep may start.
        /// </summary>
        static float next;

        /// <summary>
        /// Running totals that are incremented here and never reset.
        /// </summary>
        public static int ItemsRemoved, RunsRemoved, MobsRemoved;

        /// <summary>
        /// Positions are the peers' reference positions plus either the local player or, on a
        /// non-dedicated host without a player, the host's reference position.
        /// </summary>
        static List<Vector3> People()
        {
            var people = ZNet.instance.GetPeers().Select(p => p.m_refPos).ToList();
            if (Player.m_localPlayer != null) people.Add(Player.m_localPlayer.transform.position);
            else if (!ZNet.instance.IsDedicated()) people.Add(ZNet.instance.GetReferencePosition());
            return people;
        }

        /// <summary>
        /// Keyed by prefab hash. Entries are never dropped, including the false cached for an
        /// unknown prefab.
        /// </summary>
        static readonly Dictionary<int, bool> isItem = new Dictionary<int, bool>();

        static readonly Dictionary<int, bool> isMob = new Dictionary<int, bool>();

        /// <summary>
        /// A creature is a prefab with a Character component that is not a Player.
        /// </summary>
        static bool Creature(ZDO z)
        {
            int pre = z.GetPrefab();
            if (isMob.TryGetValue(pre, out var hit)) return hit;
            var go = ZNetScene.instance.GetPrefab(pre);
            return isMob[pre] = go != null && go.GetComponent<Character>() != null && go.GetComponent<Player>() == null;
        }

        static bool Item(ZDO z)
        {
            int pre = z.GetPrefab();
            if (isItem.TryGetValue(pre, out var hit)) return hit;
            var go = ZNetScene.instance.GetPrefab(pre);
            return isItem[pre] = go != null && go.GetComponent<ItemDrop>() != null && go.GetComponent<TombStone>() == null;
        }

        /// <summary>
        /// A tombstone in the slot keeps a concluded run from being removed.
        /// </summary>
        static readonly int TombHash = "Player_tombstone".GetStableHashCode();
        static readonly Dictionary<int, bool> isJunk = new Dictionary<int, bool>();

        /// <summary>Мусор: <c>Ragdoll</c>, <c>Projectile</c> или <c>Aoe</c>,
        ///         но не могила (<c>TombStone</c>).</summary>
        static bool Junk(ZDO z)
        {
            int pre = z.GetPrefab();
            if (isJunk.TryGetValue(pre, out var hit)) return hit;
            var go = ZNetScene.instance.GetPrefab(pre);
            return isJunk[pre] = go != null && go.GetComponent<TombStone>() == null
                && (go.GetComponent<Ragdoll>() != null || go.GetComponent<Projectile>() != null || go.GetComponent<Aoe>() != null);
        }

        /// <summary>
        /// Matches only creatures stamped with this run's Id.
        /// </summary>
        static bool RunMob(ZDO z, HallsRun run)
        {
            return Creature(z) && run != null && z.GetString("pt.halls.run") == run.Id;
        }

        /// <summary>
        /// Removes items, junk and, when mobs is true, this run's creatures. Room and Boss use the
        /// run's room area, and other kinds use the set at origin. Returns the count without
        /// touching the running totals.
        /// </summary>
        internal static int ClearSet(HallsRun run, Vector3 origin, HallsRooms.Kind kind, bool mobs)
        {
            int n = 0;
            foreach (var z in SlotObjects(run.Root))
            {
                if (!Item(z) && !Junk(z) && !(mobs && RunMob(z, run))) continue;
                bool here = kind == HallsRooms.Kind.Room || kind == HallsRooms.Kind.Boss
                    ? run.InRoomArea(z.GetPosition())
                    : run.InSet(z.GetPosition(), origin, kind);
                if (!here) continue;
                Remove(z);
                n++;
            }
            return n;
        }

        static List<ZDO> SlotObjects(Vector3 slot)
        {
            var all = new List<ZDO>();
            var seen = new HashSet<Vector2s>();
            const float rad = 135f;
            // Samples a grid in 32 m steps from -135 m to 135 m around the slot. The last step is
            // clamped to 135, and each sector is queried once.
            for (float dx = -rad; dx < rad + 32f; dx += 32f)
                for (float dz = -rad; dz < rad + 32f; dz += 32f)
                {
                    var sec = ZoneSystem.GetZone(slot + new Vector3(Mathf.Min(dx, rad), 0, Mathf.Min(dz, rad)));
                    if (seen.Add(sec))
                        ZDOMan.instance.FindSectorObjects(sec, new SimulationDistance(0, 0, false), all, null);
                }
            // Keeps objects above 2800 m height and within the flat radius, since sectors reach
            // beyond it.
            return all.Where(z => z != null && z.GetPosition().y > 2800f && HallsRooms.Flat(z.GetPosition(), slot) < rad).Distinct().ToList();
        }

        internal static void Remove(ZDO z)
        {
            if (z == null || !z.IsValid()) return;
            var view = ZNetScene.instance.FindInstance(z);
            // Ownership is taken first so the destroy is done by this peer. A loaded instance is
            // destroyed through the scene, and an unloaded one by its ZDO alone.
            if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
            if (view != null) ZNetScene.instance.Destroy(view.gameObject);
            else ZDOMan.instance.DestroyZDO(z);
        }

        /// <summary>
        /// Maps a run to the data revision it had when last seen idle with nothing to do.
        /// </summary>
        static readonly Dictionary<ZDOID, uint> idle = new Dictionary<ZDOID, uint>();
        internal static int IdleRuns { get { return idle.Count; } }

        internal static double TestRun(bool fresh)
        {
            // Clearing the idle map lets the timing cover a full pass with no skips.
            if (fresh) idle.Clear();
            var w = Stopwatch.StartNew();
            Run();
            return w.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Time.time at which each run's slot was first seen empty. It is removed as soon as
        /// someone is present.
        /// </summary>
        static readonly Dictionary<ZDOID, float> emptySince = new Dictionary<ZDOID, float>();

        static void Run()
        {
            var people = People();
            var runs = ZdoRegistry.Of("PoV_HallsRun");
            // idleSeen is reset before the pass, so the finally block prunes runs missing from
            // this pass even if RunAll throws.
            idleSeen.Clear();
            try { RunAll(people, runs); }
            finally
            {
                // Забеги, которых в этом проходе не было, из списка простоя вычёркиваются.
                if (idle.Count > 0)
                    foreach (var k in idle.Keys.Where(k => !idleSeen.Contains(k)).ToList())
                        idle.Remove(k);
            }
        }

        static readonly HashSet<ZDOID> idleSeen = new HashSet<ZDOID>();

        static void RunAll(List<Vector3> people, List<ZDO> runs)
        {
            foreach (var z in runs)
            {
            if (z == null || !z.IsValid()) continue;
            var slot = z.GetVec3("h.slot", z.GetPosition());

            // Someone is present only above 3000 m height, within 60 m vertically and 125 m flat
            // of the slot.
            var here = people.Where(p => p.y > 3000f && Mathf.Abs(p.y - slot.y) < 60f && HallsRooms.Flat(p, slot) < 125f).ToList();
            if (here.Count > 0) emptySince.Remove(z.m_uid);
            else if (!emptySince.ContainsKey(z.m_uid)) emptySince[z.m_uid] = Time.time;
            // Pushes the run record to every ready peer near the slot.
            foreach (var p in ZNet.instance.GetPeers())
                if (p.IsReady() && p.m_refPos.y > 3000f && HallsRooms.Flat(p.m_refPos, slot) < 125f)
                    ZDOMan.instance.ForceSendZDO(p.m_uid, z.m_uid);

            // Простаивающий забег, чья запись не менялась с прошлого прохода, пропускается.
            var grace = here.Count == 0 && Time.time - emptySince[z.m_uid] > Grace;
            idleSeen.Add(z.m_uid);
            // A skip also needs a non-zero status, so a run with status 0 is always rechecked for
            // its time limit.
            if (grace && idle.TryGetValue(z.m_uid, out var at) && at == z.DataRevision && z.GetInt("h.status") != 0) continue;
            idle.Remove(z.m_uid);

            var objs = SlotObjects(slot);

            try { HallsCooldown.FromRun(z); }
            catch (Exception e) { LogOnce.Say("[Чертоги]", "пауза: " + e.Message, true); }

            var status = z.GetInt("h.status");
            // A run in status 1 and phase 3 that everyone has left past the grace period is marked
            // won, with status 2.
            if (status == 1 && z.GetInt("h.phase") == 3 && grace)
            {
                if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                z.Set("h.status", 2);
                status = 2;
                HallsCooldown.FromRun(z);
                Plugin.Log?.LogInfo("[Чертоги] уборка: сокровищницу покинули все - забег выигран");
            }

            var concluded = status == 2 || status == 3 || status == 4;
            // A run with status 0 also concludes once the seconds since "h.seen" (stored in
            // milliseconds) exceed halls.open-for. Example: h.seen 1 000 000 ms is 1000 s, so at
            // 1700 s with open-for 600 the run has concluded.
            concluded |= status == 0 && grace && ZNet.instance.GetTimeSeconds() - z.GetLong("h.seen") / 1000d > HallsDefs.K("halls.open-for");
            bool running = objs.Any(o => o.GetPrefab() == TombHash);

            if (here.Count == 0)
            {
                int left = 0;
                foreach (var o in objs)
                    if (Item(o) || Junk(o)) { Remove(o); ItemsRemoved++; left++; }
                // If anything was removed, the run is not marked idle, so the next pass looks
                // again.
                if (grace && left == 0 && (!concluded || running)) idle[z.m_uid] = z.DataRevision;
                if (grace && concluded && !running)
                {
                    foreach (var o in objs)
                        if (Creature(o) || HallsRun.Pickable(o.GetPrefab())) { Remove(o); MobsRemoved++; }
                    Remove(z);
                    RunsRemoved++;
                    Plugin.Log?.LogInfo("[Чертоги] уборка: завершённый забег у слота " + slot + " убран вместе с тем, что после него осталось");
                }
                continue;
            }

            // The run is looked up by its record's user id and id in hex, joined by "-".
            var run = HallsRun.ById(z.m_uid.UserID.ToString("x") + "-" + z.m_uid.ID.ToString("x"));
            // При игроках в слоте предмет убирается, только если в его наборе никого нет.
            foreach (var o in objs)
            {
                if (!Item(o) && !Junk(o)) continue;
                // Objects more than 15 m below the slot are removed whoever is present.
                if (o.GetPosition().y < slot.y - Below) { Remove(o); ItemsRemoved++; continue; }
                if (run == null) continue;
                // The first set containing the object decides, and later sets are not checked.
                foreach (var set in Sets(run))
                {
                    var rooms = set.Origin == HallsRun.RoomAt;
                    bool InSet(Vector3 q) => rooms ? run.InRoomArea(q) : run.InSet(q, set.Origin, set.Kind);
                    if (!InSet(o.GetPosition())) continue;
                    if (!here.Any(InSet)) { Remove(o); ItemsRemoved++; }
                    break;
                }
            }
        }
        }

        /// <summary>
        /// The order sets priority: the room set, then treasury, lobby and start, with start using
        /// the lobby kind.
        /// </summary>
        static IEnumerable<(Vector3 Origin, HallsRooms.Kind Kind)> Sets(HallsRun run)
        {
            yield return (HallsRun.RoomAt, run.SetKind());
            yield return (HallsRun.TreasuryAt, HallsRooms.Kind.Treasury);
            yield return (HallsRun.LobbyAt, HallsRooms.Kind.Lobby);
            yield return (HallsRun.StartAt, HallsRooms.Kind.Lobby);
        }

        [HarmonyPatch(typeof(ZNet), "Update")]
        static class Tick
        {
            static void Postfix(ZNet __instance)
            {
                if (!__instance.IsServer() || Time.time < HallsSweep.next || ZDOMan.instance == null || ZNetScene.instance == null)
                    return;
                // The next time is set before running, so a failing sweep still waits a full
                // interval.
                HallsSweep.next = Time.time + HallsSweep.Every;

                try { HallsSweep.Run(); }
                catch (Exception e) { LogOnce.Say("[Чертоги]", "уборка: " + e.Message, true); }
            }
        }
    }
}
