/*
 * Decides, on the server, where an arriving player goes in the instanced halls, and launches,
 * watches and closes runs, all by reading and writing fields on shared record ZDOs returned by
 * AllRecords. ServerEnter tries the records in a fixed order: the player's own run or grave, then
 * a party gathering at the same entrance, then a new floor from FreeSlot and NewRecord.
 * ServerLaunch claims a record and marks it Launching while it resets cells and party. It then
 * clears the floor of other runs with Purge and PurgeSlot and marks the record Live, rolling back
 * if an exception is thrown. ServerWatch acts at most once a second: it grows fresh parties, drops
 * stalled launches, fails runs whose living members are offline, lowers the gate through
 * ServerFinish and fires each run end once. Times are stored as milliseconds and compared in
 * seconds against Now.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    public partial class HallMapRun : MonoBehaviour
    {
        /// <summary>
        /// Returns a spawn point and a note naming the case chosen. A refusal from LeaveOthers and
        /// the "full" case both come with Vector3.zero, so callers must read the note before using
        /// the point.
        /// </summary>
        internal static (Vector3 spawn, string note) ServerEnter(ZDO gz, long pid, string name, bool fresh, string leave = null)
        {
            string gate = HallsGate.KeyOf(gz);
            var recs = AllRecords();
            if (LeaveOthers(recs, gate, pid, leave) is string refused) return (Vector3.zero, refused);
            HashSet<string> standing = null;
            // A record is reachable when it belongs to this entrance, or when its entrance key is
            // not among the gates still standing. So a grave on the floor of another standing
            // entrance can only be entered through that entrance.
            bool Reachable(ZDO m)
            {
                string mg = m.GetString(KGateId, "");
                if (mg == gate) return true;
                // The set of standing gate keys is built on first need and reused by later calls
                // within this ServerEnter.
                standing ??= new HashSet<string>(AllWith("PoV_HallsGate").Select(g0 => HallsGate.KeyOf(g0)));
                return !standing.Contains(mg);
            }
            // 1. a record this player belongs to or has a grave in
            foreach (ZDO r in recs)
            {
                // Skips records that are closed and not won, unless the player has a grave there;
                // open records and closed victories stay in play.
                if (!(!r.GetBool(KClosed, false) || r.GetInt(KStatus, 0) == SWon) && !GraveIn(r, pid)) continue;
                bool here = r.GetString(KGateId, "") == gate;
                // A player outside the party is only ever placed in this record for a grave.
                if (!Ids(r.GetString(KParty, "")).Contains(pid))
                {
                    if (GraveIn(r, pid) && Reachable(r)) return (LobbySpawn(r), "grave");
                    continue;
                }
                int st = r.GetInt(KStatus, 0); bool died = Ids(r.GetString(KDead, "")).Contains(pid);
                bool alive = !died && !Ids(r.GetString(KQuit, "")).Contains(pid);
                // A living member of a live or cleared run rejoins only through its own entrance;
                // from any other entrance the loop moves on to other records.
                if ((st == SReady || st == SActive) && alive) { if (here) return (LobbySpawn(r), "rejoin"); continue; }
                // A member who died in a cleared run goes back to the lobby; this check comes
                // before the grave check, so it wins even when a grave exists.
                if (st == SActive && died) return (LobbySpawn(r), "fellows");
                if (GraveIn(r, pid) && Reachable(r)) return (LobbySpawn(r), "grave");
                // A won, lost or still-gathering record that is not closed takes its member back
                // to its lobby, and only at its own entrance.
                if ((st == SWon || st == SFailed || st == SLobby) && !r.GetBool(KClosed, false) && here)
                    return (LobbySpawn(r), "lobby");
            }
            // 2. a party already gathering here, and who is standing in it
            if (!fresh)
            {
                // With fresh set this step is skipped. Otherwise an open lobby at this entrance is
                // joined only while some peer is standing in it, so an empty open lobby is not
                // reused.
                var spots = PeerPositions();
                foreach (ZDO r in recs)
                {
                    if (r.GetString(KGateId, "") != gate) continue;
                    if (r.GetBool(KClosed, false) || r.GetInt(KStatus, 0) != SLobby) continue;
                    if (spots.Any(p => InLobbyOf(r, p)))
                        return (LobbySpawn(r), "joined");
                }
            }
            // 3. a new floor near the entrance
            Vector3? free = FreeSlot(gz.GetPosition(), recs);
            return free == null ? (Vector3.zero, "full") : (LobbySpawn(NewRecord(free.Value, gz, pid, name)), "new");
        }

        /// <summary>The open (not closed) run record of that entrance key, or null.</summary>
        internal static ZDO LiveOf(string gate) =>
            AllRecords().FirstOrDefault(r => r.GetString(KGateId, "") == gate && !r.GetBool(KClosed, false));

        /// <summary>
        /// Spawns the record prefab at the slot and fills its ZDO as an Open lobby. With a null
        /// entrance the theme is 1 and the level 0 before clamping; ServerLaunch then overwrites
        /// gate key, theme and level itself.
        /// </summary>
        private static ZDO NewRecord(Vector3 slot, ZDO gz, long pid, string name)
        {
            var go = Object.Instantiate(prefab, slot, Quaternion.identity);
            var z = go.GetComponent<ZNetView>().GetZDO();
            int lvl = gz != null ? gz.GetInt("pt.enc.lvl", 0) : 0;
            // An entrance level of zero or less falls back to the level at the entrance position.
            if (lvl <= 0 && gz != null) lvl = Encounter.LevelAt(gz.GetPosition());
            var th = (Theme)(gz != null ? gz.GetInt("h.gtheme", 0) : 1);
            z.Set(KV, 1); z.Set(KSlot, slot);
            // The stored level is at least 1, while the log line below prints the raw value.
            z.Set(KLvl, Mathf.Max(1, lvl)); z.Set(KTheme, (int)th);
            z.Set(KGate, gz != null ? HallsGate.OutsideOf(gz) : Vector3.zero);
            z.Set(KGateId, gz != null ? HallsGate.KeyOf(gz) : "");
            z.Set(KStatus, SLobby);
            z.Set(KMade, (long)(Now * 1000)); z.Set(KSeen, (long)(Now * 1000));
            // Names are stored as id:name pairs joined by ';', so both separators become spaces
            // inside a name; for example player 42 named a:b is stored as "42:a b".
            z.Set(KNames, pid.ToString(CultureInfo.InvariantCulture) + ":" + (name ?? "").Replace(";", " ").Replace(":", " "));
            Plugin.Log?.LogInfo($"[Halls/maps] new lobby at entrance {z.GetString(KGateId, "")}: lvl {lvl}, {th}, slot {slot}");
            return z;
        }

        // I server zdo fär: en plats nära dörren, där ingen rumsring rör en annan, och med minst
        // 600 m till varje record på planet, levande eller inte
        private static Vector3? FreeSlot(Vector3 near, List<ZDO> recs)
        {
            // Slots lie on a 900 m grid around the nearest column and row. For example, near x
            // 1400, z -500 gives column 2 and row -1, so the first candidate is (1950, Lift,
            // -750).
            int col = Mathf.RoundToInt(near.x / 900f), row = Mathf.RoundToInt(near.z / 900f);
            var spots = PeerPositions();
            // The first pass only looks for an unblocked cell. The second pass runs only when the
            // first found none, and may also reclaim stale records. Each pass walks square rings
            // outward from radius 0 to 8, which is 289 cells.
            for (int pass = 0; pass < 2; pass++)
            for (int radius = 0; radius <= 8; radius++)
            for (int dx = -radius; dx <= radius; dx++)
            for (int dy = -radius; dy <= radius; dy++)
            {
                // Keeps only the cells on the border of the current ring, so each cell is tried
                // once per pass, nearest rings first.
                if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) != radius) continue;
                var plat = new Vector3((col + dx) * 900f + 150f, Lift, (row + dy) * 900f + 150f);
                // Cells more than 10000 m horizontally from the world origin are never used.
                if (new Vector2(plat.x, plat.z).magnitude > 10000f) continue;
                bool taken = false;
                foreach (ZDO rec in recs)
                {
                    // A record whose slot is more than 600 m away horizontally does not block this
                    // cell.
                    if (HallsRooms.Flat(SlotOf(rec), plat) > 600f) continue;
                    // the second pass clears away a closed record that nobody stands in and no grave holds
                    if (pass == 1 && rec.GetBool(KClosed, false) && rec.GetInt(KStatus, 0) != SActive
                        && rec.GetInt(KStatus, 0) != SReady && rec.GetInt(KStatus, 0) != SLaunching
                        && !spots.Any(p => InSlotOf(rec, p)) && !GraveIn(rec, 0L))
                    {
                        // After the record is destroyed, the loop keeps checking the other records
                        // near the cell instead of marking it taken.
                        if (!rec.IsOwner()) rec.SetOwner(ZDOMan.GetSessionID());
                        RemoveLive(rec); ZDOMan.instance.DestroyZDO(rec); continue;
                    }
                    taken = true; break;
                }
                // Null comes back only when both passes find every cell blocked.
                if (!taken) return plat;
            }
            return null;
        }

        // run = map id; one map, one run
        public static string RunIdOf(string mapId) => "hm-" + mapId;

        // I server zdo fär: starta kartan en grupp åt gången
        public static void ServerLaunch(HallMap map, List<long> party, System.Action<bool, string> done)
        {
            // done is invoked at most once, through Reply; any Fail after a reply does nothing.
            bool called = false; ZDO rec = null;
            void Reply(bool ok, string why) { if (!called) { called = true; done?.Invoke(ok, why); } }
            void Fail(string why) => Reply(false, why);
            // These keep the record's state from before this launch so the catch block can restore
            // it. mine is set only once this call has marked the record Launching.
            int oldStatus = -1; string oldMapId = null, oldMap = null; bool mine = false;
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) { Fail("not-server"); return; }
                if (map == null || string.IsNullOrEmpty(map.Id)) { Fail("no-map"); return; }
                string runId = RunIdOf(map.Id);
                var recs = AllRecords();
                var ours = recs.FirstOrDefault(r => r.GetString(KRun, "") == runId);
                if (ours != null)
                {
                    int st = ours.GetInt(KStatus, 0);
                    // A repeated launch of a map whose run is live or cleared returns the same run
                    // id without touching the record.
                    if (st == SReady || st == SActive) { Reply(true, runId); return; }
                    if (st == SWon || st == SFailed || st == SClosed) { Fail("spent"); return; }
                    if (st == SLaunching) rec = ours; // a launch that never finished
                }
                var plan = HallMapPlan.Of(map);
                var fault = plan.Verify();
                // A map that fails verification never goes Live. A resumed Launching record is
                // handed back as Open with no map, and the reply carries the first fault.
                if (fault.Count > 0)
                {
                    Plugin.Log?.LogWarning("[Halls/maps] map " + map.Id + " does not build: " + string.Join("; ", fault));
                    if (rec != null) { rec.SetOwner(ZDOMan.GetSessionID()); rec.Set(KStatus, SLobby); rec.Set(KMapId, ""); }
                    Fail("build:" + fault[0]); return;
                }
                // The first party entry is the opener; with no party it is 0, and 0 is left out of
                // the member list below.
                long opener = party != null && party.Count > 0 ? party[0] : 0;
                var where = PlayerPositions();
                // When no record holds this map, any closed record that did not end in Victory or
                // Defeat refuses the launch. Otherwise a leftover Launching record is taken first,
                // then any Open one, whichever entrance it belongs to.
                if (rec == null)
                {
                    // a later map may not start while earlier halls are still standing
                    if (recs.Any(r => r.GetBool(KClosed, false) && r.GetInt(KStatus, 0) != SWon && r.GetInt(KStatus, 0) != SFailed))
                        { Fail(L.Id("enc.hmap.why.halls-open", "These halls are still open: wait until the last one is out and the door comes down")); return; }
                    rec = recs.FirstOrDefault(r => r.GetInt(KStatus, 0) == SLaunching)
                       ?? recs.FirstOrDefault(r => r.GetInt(KStatus, 0) == SLobby);
                }
                if (rec == null)
                {
                    // A new floor goes near the entrance whose key matches map.Gate, else near the
                    // opener, else near the world origin.
                    var entrance = AllWith("PoV_HallsGate").FirstOrDefault(g => HallsGate.KeyOf(g) == map.Gate);
                    Vector3 near = entrance != null ? entrance.GetPosition() : where.TryGetValue(opener, out var w) ? w : Vector3.zero;
                    var free = FreeSlot(near, recs);
                    if (free == null) { Fail("full"); return; }
                    rec = NewRecord(free.Value, entrance, opener, "");
                    // Without a standing entrance, the record takes its gate key, theme and level
                    // from the map.
                    if (entrance == null) { rec.Set(KGateId, map.Gate); rec.Set(KTheme, (int)map.Biome); rec.Set(KLvl, map.Level); }
                }
                int was = rec.GetInt(KStatus, 0);
                // A record already running a different map is refused as busy.
                if ((was == SReady || was == SActive) && rec.GetString(KMapId, "") != map.Id)
                    { Fail("busy"); return; }
                oldStatus = was; oldMapId = rec.GetString(KMapId, ""); oldMap = rec.GetString(KMap, "");
                rec.SetOwner(ZDOMan.GetSessionID());
                string old = rec.GetString(KRun, "");
                // The record stays Launching while it is reset. ServerWatch turns a Launching
                // record back to Open after 120 s, so a launch cut off midway does not hold the
                // floor.
                rec.Set(KStatus, SLaunching);
                rec.Set(KMapId, map.Id); rec.Set(KMap, map.Encode());
                SetT(rec, KLaunchAt, Now); mine = true;
                // The sequence counter rises once per launch; resuming an unfinished launch does
                // not raise it again.
                if (was != SLaunching) rec.Set(KSeq, rec.GetInt(KSeq, 0) + 1);
                // Every plan cell and the boss cell pass through ResetCell, so no cell state from
                // an earlier run carries over.
                foreach (int cell in plan.Cells.Select(x => x.Index).Concat(new[] { plan.BossIndex }))
                    ResetCell(rec, cell);
                rec.Set(KDead, ""); rec.Set(KQuit, ""); rec.Set(KDeadAt, "");
                rec.Set(KPending, ""); // requests from last time
                rec.Set(KEnded, false); rec.Set(KClosed, false); rec.Set(KFinish, false);
                rec.Set(KAlt, ""); rec.Set(KAltGot, "");
                rec.Set(KDoor, 0); rec.Set(KWonOpen, false);
                rec.Set(KLvl, map.Level); rec.Set(KTheme, (int)map.Biome);
                // the party: the opener, whoever stands in the lobby, then the rest of the list
                var members = new List<long>();
                // Example: party [7, 3] with player 9 standing in the lobby gives members 7, 9, 3;
                // duplicates and 0 are dropped.
                if (opener != 0) members.Add(opener);
                foreach (var kv in where)
                    if (InLobbyOf(rec, kv.Value) && !members.Contains(kv.Key)) members.Add(kv.Key);
                if (party != null) foreach (var pid in party) if (pid != 0 && !members.Contains(pid)) members.Add(pid);
                rec.Set(KParty, Join(members));
                Plugin.Log?.LogInfo("[Halls/maps] launch: party [" + string.Join(", ", members) + "]; server players: "
                    + string.Join("; ", where.Select(kv => kv.Key + " at " + kv.Value)));
                rec.Set(KNames, string.Join(";", members.Select(id => id.ToString(CultureInfo.InvariantCulture) + ":"
                    + NameOf(id).Replace(";", " ").Replace(":", " "))));
                // Creatures of the record's previous run are removed world-wide only when that run
                // differs from this one. PurgeSlot then clears the slot of other runs' objects,
                // keeping this run's objects.
                if (!string.IsNullOrEmpty(old) && old != runId) { Purge(old); RemoveLive(rec); }
                PurgeSlot(rec, runId);
                HallMapConstructs.TakeDown(SlotOf(rec), "relaunch");
                // Run id and Live are written last, so an exception before this point leaves KRun
                // unchanged and lets the catch reset the status.
                rec.Set(KRun, runId); rec.Set(KStatus, SReady);
                Reply(true, runId);
            }
            catch (System.Exception e)
            {
                Plugin.Log?.LogWarning("[Halls/maps] launch: " + e);
                // Rolls back only when this call marked the record and it is still Launching. The
                // status returns to its saved value, or to Open when none was saved.
                if (rec != null && mine && rec.GetInt(KStatus, 0) == SLaunching)
                {
                    rec.Set(KStatus, oldStatus < 0 ? SLobby : oldStatus);
                    rec.Set(KMapId, oldMapId ?? ""); rec.Set(KMap, oldMap ?? "");
                }
                Fail("error");
            }
        }

        // I server zdo fär: sätt millisekundetiden
        private static void SetT(ZDO z, string key, double v) => z.Set(key, (long)(v * 1000));

        // I server zdo fär: lämna tillbaka spelarnamnet
        private static string NameOf(long pid)
        {
            // Looks first among connected players, matching the player id stored on each
            // character's ZDO, then falls back to Player.GetPlayer. An unknown id gives an empty
            // name.
            if (ZNet.instance != null)
                foreach (var pi in ZNet.instance.GetPlayerList())
                {
                    var zdo = ZDOMan.instance.GetZDO(pi.m_characterID);
                    if (zdo != null && zdo.GetLong(ZDOVars.s_playerID, 0L) == pid) return pi.m_name ?? "";
                }
            var p = Player.GetPlayer(pid);
            return p != null ? p.GetPlayerName() : "";
        }

        // I server zdo fär: nollställ allt som rör cell n
        private static void ResetCell(ZDO z, int cell)
        {
            foreach (string key in CellKeys)
            {
                // Keys take the form hm.c<cell>.<key>; for example cell 3 with key ids gives
                // hm.c3.ids.
                string k = "hm.c" + cell + "." + key;
                // The five listed keys hold strings. This test comes before the suffix test, so pm
                // is cleared as a string even though it ends in m. Other keys ending in m are
                // cleared as longs, and the rest as ints.
                if (key == "ids" || key == "vh" || key == "mn" || key == "pt" || key == "pm") z.Set(k, "");
                else if (key.EndsWith("m")) z.Set(k, 0L);
                else z.Set(k, 0);
            }
        }

        /// <summary>
        /// Destroys objects in the record's slot that belong to runs other than keep, plus remains
        /// and dropped items outside the lobby. Matches are collected during the scan and destroyed
        /// only after it.
        /// </summary>
        private static void PurgeSlot(ZDO rec, string keep)
        {
            int mobs = 0, parts = 0, loot = 0;
            var kill = new List<ZDO>();
            Vector3 floor0 = SlotOf(rec);
            foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values)
            {
                if (z == null) continue;
                var p = z.GetPosition();
                // Objects below a height of 3000 are checked only for another run's live-part
                // label, and their position is moved to the floor's height before the slot test.
                if (p.y < 3000f)
                {
                    string lbl = z.GetString("pt.hmap.live", "");
                    if (lbl.Length > 0 && lbl != keep && InSlotOf(rec, new Vector3(p.x, floor0.y, p.z))) { kill.Add(z); parts++; }
                    continue;
                }
                if (!InSlotOf(rec, p)) continue;
                string own = z.GetString(MobRun, "");
                // Creatures are judged only by their run tag: those of keep stay wherever they
                // are.
                if (own.Length > 0) { if (own != keep) { kill.Add(z); mobs++; } continue; }
                string part = z.GetString("pt.hmap.live", "");
                if (part.Length > 0) { if (part != keep) { kill.Add(z); parts++; } continue; }
                if (InLobbyOf(rec, p)) continue; // the lobby stays
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
                if (prefab == null) continue;
                // Outside the lobby, untagged objects are removed only when their prefab has a
                // Ragdoll or ItemDrop; unknown prefabs and everything else stay.
                if (prefab.GetComponent<Ragdoll>() != null || prefab.GetComponent<ItemDrop>() != null)
                    { kill.Add(z); loot++; }
            }
            foreach (ZDO z in kill)
            {
                // Ownership is taken before each destroy.
                if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
            }
            if (mobs + parts + loot > 0)
                Plugin.Log?.LogInfo($"[Halls/maps] slot cleared of other runs: creatures {mobs}, live parts {parts}, remains and loot {loot}");
        }

        /// <summary>
        /// Unlike PurgeSlot, this scans every spawn prefab across the whole world rather than one
        /// slot, and removes only creatures tagged with oldRun.
        /// </summary>
        private static void Purge(string oldRun)
        {
            int n = 0;
            foreach (string prefab in HallMapSpawns.AllPrefabs())
                foreach (var z in AllWith(prefab))
                    if (z.GetString(MobRun, "") == oldRun)
                    { if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); n++; }
            if (n > 0) Plugin.Log?.LogInfo($"[Halls/maps] creatures of the previous run {oldRun} removed: {n}");
        }

        /// <summary>
        /// Acts on the first record carrying the run id. A run already won, lost or ended is left
        /// alone and reported, and the returned text is the reply to the caller.
        /// </summary>
        internal static string ServerFailRun(string run)
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer()) return "not the server";
            foreach (ZDO z in AllRecords())
            {
                if (z.GetString(KRun, "") != run) continue;
                int st = z.GetInt(KStatus, 0);
                if (st == SWon || st == SFailed || st == SClosed) return "run " + run + " is already over";
                if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                ServerFail(z, "admin");
                return "run " + run + " failed and closed";
            }
            return "no run " + run + "; pt_halls runs lists them";
        }

        // I server zdo fär: vilka halls som inte är över
        internal static string ServerRuns()
        {
            // Lists each record that is not Victory, Defeat or Ended, with its numeric status; a
            // missing run or map id shows as "-".
            var rows = new List<string>();
            foreach (ZDO z in AllRecords())
                if (z.GetInt(KStatus, 0) is int s && s != SWon && s != SFailed && s != SClosed)
                    rows.Add("run " + z.GetString(KRun, "-") + " status " + s + " map " + z.GetString(KMapId, "-") + " party " + z.GetString(KNames, ""));
            return rows.Count == 0 ? "no open runs" : string.Join("\n", rows);
        }

        /// <summary>
        /// Does nothing off the server and acts at most once a second, using nextWatch. A branch
        /// that changes a record's status ends with continue, so the later checks never act on the
        /// old st.
        /// </summary>
        internal static void ServerWatch()
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer() || Time.time < nextWatch) return;
            nextWatch = Time.time + 1f;
            Dictionary<long, Vector3> where = null;
            var spots = PeerPositions();
            foreach (ZDO rec in AllRecords())
            {
                int st = rec.GetInt(KStatus, 0);
                string runA = rec.GetString(KMapId, "");
                if (!NoReach) KeepInReach(rec, spots);
                // Every ready peer whose reference position lies in the record's slot gets the
                // record ZDO sent to it.
                foreach (ZNetPeer peer in net.GetPeers())
                    if (peer.IsReady())
                    {
                        if (InSlotOf(rec, peer.m_refPos))
                            ZDOMan.instance.ForceSendZDO(peer.m_uid, rec.m_uid);
                    }
                // For 8 s after launch, players who step into the lobby are added to a live party.
                // where is fetched once per watch and shared by all records.
                if (st == SReady && Now - rec.GetLong(KLaunchAt, 0L) / 1000.0 < 8)
                {
                    where = where ?? PlayerPositions();
                    var standing = Ids(rec.GetString(KParty, ""));
                    var joined = where.Where(kv => InLobbyOf(rec, kv.Value) && !standing.Contains(kv.Key)).Select(kv => kv.Key).ToList();
                    if (joined.Count > 0)
                    {
                        if (!rec.IsOwner()) rec.SetOwner(ZDOMan.GetSessionID());
                        standing.AddRange(joined); rec.Set(KParty, Join(standing));
                        rec.Set(KNames, string.Join(";", standing.Select(id => id.ToString(CultureInfo.InvariantCulture) + ":"
                            + NameOf(id).Replace(";", " ").Replace(":", " "))));
                        Plugin.Log?.LogInfo("[Halls/maps] launch: added to the party those standing in the lobby " + string.Join(", ", joined));
                    }
                }
                // A launch that has not reached Live after 120 s is set back to Open with no map.
                if (st == SLaunching && Now - rec.GetLong(KLaunchAt, 0L) / 1000.0 > 120)
                {
                    rec.SetOwner(ZDOMan.GetSessionID());
                    rec.Set(KStatus, SLobby); rec.Set(KMapId, "");
                    Plugin.Log?.LogWarning("[Halls/maps] interrupted launch of map " + runA + " removed");
                    continue;
                }
                if (st == SReady || st == SActive)
                {
                    where = where ?? PlayerPositions();
                    var party = Ids(rec.GetString(KParty, ""));
                    // living leaves out dead and quit members. where is keyed by player id, so a
                    // member counts as online while present in it.
                    var living = party.Except(Ids(rec.GetString(KDead, ""))).Except(Ids(rec.GetString(KQuit, ""))).ToList();
                    string stale = rec.m_uid + "/" + rec.GetString(KRun, "");
                    // The idle timer is keyed by record id and run. It starts the first time no
                    // living member is online, and it is cleared whenever one is online or none is
                    // left. Example: with a run-idle value of 300 and everyone offline from 1000
                    // s, the run fails on the first watch after 1300 s.
                    if (living.Count > 0 && !living.Any(where.ContainsKey))
                    {
                        if (!staleSince.TryGetValue(stale, out var since)) staleSince[stale] = since = Time.time;
                        if (Time.time - since > K("hmap.run-idle"))
                        { staleSince.Remove(stale); if (!rec.IsOwner()) rec.SetOwner(ZDOMan.GetSessionID());
                            ServerFail(rec, "no living member online for " + K("hmap.run-idle").ToString("0") + " s"); continue; }
                    }
                    else staleSince.Remove(stale);
                }
                // ServerFinish only starts the gate closing, and it is checked on every watch
                // while the run stands at Victory.
                if (st == SWon) ServerFinish(rec, where ??= PlayerPositions());
                // the floor's constructs come down once for each run that is over
                if (st == SWon || st == SFailed || st == SClosed)
                {
                    // downSent.Add returns true only the first time for a record and run pair, so
                    // the constructs come down once per run in this process.
                    if (downSent.Add(rec.m_uid + "/" + rec.GetString(KRun, "")))
                    {
                        Vector3 floor = SlotOf(rec);
                        string why = st == SWon ? "won" : st == SFailed ? "failed" : "closed";
                        HallMapConstructs.TakeDown(floor, why);
                    }
                }
                // The end event uses the map id. endedSent stops repeat work in this process, and
                // the world key check decides whether the callback, the key and the save happen.
                // Example: map id a-b gives key pov_hmapend_ab.
                if (st == SWon || st == SFailed)
                    if (runA.Length > 0 && !endedSent.Contains(runA))
                    {
                        string einit = "pov_hmapend_" + runA.Replace("-", "");
                        if (!WorldKeys.Has(einit))
                        {
                            // A throwing callback is logged and does not stop the world key from
                            // being set.
                            try { HallMapApi.RunEnded?.Invoke(runA, st == SWon); }
                            catch (System.Exception e) { Plugin.Log?.LogWarning("[Halls/maps] RunEnded: " + e.Message); }
                            WorldKeys.Set(einit + " " + (st == SWon ? "won" : "failed"));
                            Plugin.Log?.LogInfo("[Halls/maps] map run " + runA + " ended: " + (st == SWon ? "victory" : "defeat"));
                            HallMapServer.SaveNow("run end", true);
                        }
                        endedSent.Add(runA);
                    }
            }
        }

        /// <summary>
        /// Sets KFinish once nobody has been in the halls outside the lobby for more than 2 s.
        /// </summary>
        private static void ServerFinish(ZDO rec, Dictionary<long, Vector3> where)
        {
            if (NoServerFinish) return;
            // Timestamps from an earlier network session are dropped when the ZNet instance
            // changes.
            if (gridSeenNet != ZNet.instance) { gridSeenNet = ZNet.instance; serverGridSeen.Clear(); }
            if (rec.GetBool(KClosed, false) || rec.GetBool(KFinish, false)) { serverGridSeen.Remove(rec.m_uid); return; }
            // The timer restarts while anyone stands in the slot outside the lobby, or while a
            // non-dedicated host has no local player. It also starts the first time a record is
            // seen, so the gate never lowers on the first check.
            if (((!ZNet.instance.IsDedicated() && Player.m_localPlayer == null) || where.Values.Any(p => InSlotOf(rec, p) && !InLobbyOf(rec, p))) || !serverGridSeen.ContainsKey(rec.m_uid)) { serverGridSeen[rec.m_uid] = Now; return; }
            // The later of the server's own stamp and the record's KGridSeen counts. Example:
            // stamps of 100 and 101.5 give 101.5, so at Now 103.4 it waits and at 103.6 the gate
            // lowers.
            double since = System.Math.Max(serverGridSeen[rec.m_uid], rec.GetLong(KGridSeen, 0L) / 1000.0);
            if (Now - since <= 2) return;
            if (!rec.IsOwner()) rec.SetOwner(ZDOMan.GetSessionID());
            rec.Set(KFinish, true); SetT(rec, KFinishT, Now);
            serverGridSeen.Remove(rec.m_uid);
            Plugin.Log?.LogInfo("[Halls/maps] run " + rec.GetString(KRun, "") + ": nobody in the halls (per server), the gate lowers");
        }

        public GameObject GridRoot => gridRoot;
        // where cell n sits, once built
        public GameObject CellObject(int index) => cellGos.TryGetValue(index, out var g) ? g : null;
        public GameObject ArenaObject => arenaGo;
        /// <summary>
        /// Unity's == null also treats a destroyed object as missing, so reading Slot after its
        /// object is destroyed creates a fresh one at Root.
        /// </summary>
        private Transform Slot
        {
            // lazily
            get { if (slotGo == null) { slotGo = new GameObject("PT_HMapSlot"); slotGo.transform.position = Root; } return slotGo.transform; }
        }
    }
}
