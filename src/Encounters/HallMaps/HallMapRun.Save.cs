/*
 * Moves the local player to standable floor spots for a hall run, works out grave positions in the
 * lobby, takes members off a run through a server round trip, and sets up and claims loot slots in
 * each room. A move request is stored with the time it was made. MoveTick retries it on each call,
 * asking Tries for candidate local points and LandingAt for a floor under them, and loosens the
 * search after eight seconds. Leaving goes from AskLeave to the server's LeaveRpc handler, which
 * checks the sender and calls ServerLeave, then answers over LeftRpc to the stored callback.
 * PlaceRewards writes loot counts and taken bitmasks onto the run record, and Count, Taken and
 * Loot read them back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    public partial class HallMapRun : MonoBehaviour
    {
        // ---- taking the party to the room ----

        private void BringFollowers(Player me)
        {
            // Throttles the check so the rest of the method runs at most once every half second.
            if (Time.time < nextBring)
                return;
            nextBring = Time.time + 0.5f;
            if (me.IsDead() || me.IsTeleporting())
                return;
            // Followers are only brought while Status is 2 or 3.
            if (Status != 2 && Status != 3)
                return;
            if (!Inside(me.transform.position) || !Living.Contains(me.GetPlayerID()))
                return;
            // HallFollowers.Bring runs only when CutOffFrom gives a value for the player's
            // position.
            var cut = CutOffFrom(me.transform.position);
            if (cut != null)
                HallFollowers.Bring(me, cut);
        }

        /// <summary>
        /// Only records the request and its time; MoveTick does the moving later, and the stored
        /// time drives both the eight-second loosening and the StrayReach expiry.
        /// </summary>
        public void MoveTo(Dest d)
        {
            move = (d, Time.time);
        }

        /// <summary>
        /// ToList takes a snapshot of the points, so later changes to the caller's sequence don't
        /// reach Tries when it reads moveHere for Dest.Here.
        /// </summary>
        public void MoveTo(IEnumerable<Vector3> local)
        {
            moveHere = local.ToList();
            move = (Dest.Here, Time.time);
        }

        /// <summary>
        /// The strict pass casts down from 3 m above each point over 6 m, then needs 1.8 m of clear
        /// space above the hit; the loose pass casts from 6 m above over 18 m with no headroom
        /// test. Either returns the hit raised 0.3 m. With loose set, the result is null only when
        /// there are no tries.
        /// </summary>
        internal Vector3? LandingAt(IEnumerable<Vector3> tries, bool loose)
        {
            // -1 marks the mask as not yet built, so it is computed on the first call and reused
            // after that.
            if (floorMask == -1)
                floorMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                                              "piece", "terrain", "vehicle");
            // Materialised once because the points may be walked twice, once per pass.
            var tried = tries.ToList();
            foreach (var c in tried)
            {
                var w = World(c);
                if (Physics.Raycast(w + Vector3.up * 3f, Vector3.down, out var h, 6f, floorMask, QueryTriggerInteraction.Ignore)
                    && !Physics.Raycast(h.point + Vector3.up * 0.2f, Vector3.up, 1.8f, floorMask, QueryTriggerInteraction.Ignore))
                    return h.point + Vector3.up * 0.3f;
            }
            if (!loose)
                return null;
            foreach (var c in tried)
            {
                var w = World(c);
                if (Physics.Raycast(w + Vector3.up * 6f, Vector3.down, out var h, 18f, floorMask, QueryTriggerInteraction.Ignore))
                    return h.point + Vector3.up * 0.3f;
            }
            // Last resort: the first try, 0.5 m up, with no floor found under it.
            return tried.Count > 0 ? World(tried[0]) + Vector3.up * 0.5f : (Vector3?)null;
        }

        /// <summary>
        /// Returns local-space candidates, most preferred first; LandingAt takes the first one that
        /// works.
        /// </summary>
        internal List<Vector3> Tries(Dest d)
        {
            var p = Plan;
            var t = new List<Vector3>();
            if (d == Dest.Here)
            {
                if (moveHere != null)
                    t.AddRange(moveHere);
                return t;
            }
            if (d == Dest.Entry)
            {
                var entry = p?.Entry;
                if (entry != null)
                {
                    // Uses the entry cell's first "arrive" anchor that passes the tag check, or
                    // (0,0,-9) when there is none.
                    var e = HallMapLayouts.CellOf(entry).AnchorsWhere("arrive", tag => HallMapTags.Anchor(tag, entry.Ctx))
                        .Select(x => x.Pos).DefaultIfEmpty(new Vector3(0f, 0f, -9f)).First();
                    t.Add(entry.At + e);
                    t.Add(entry.At + e + Vector3.forward * 2f);
                    t.Add(entry.At);
                }
                return t;
            }
            if (d == Dest.ArenaSafe)
            {
                if (p != null)
                {
                    var a = HallMapLayouts.Arena(p.ArenaBiome);
                    t.Add(p.ArenaAt + a.Anchor("safe", new Vector3(0f, 0f, 9f)));
                    t.Add(p.ArenaAt + new Vector3(0f, 0f, 14f));
                }
                return t;
            }
            // Every destination not handled above falls through to the lobby points.
            var lay = LobbyLayout(Theme);
            t.Add(HallMapPlan.Lobby + Arrive(lay));
            t.Add(HallMapPlan.Lobby + lay.Anchor("safe", new Vector3(0f, 0f, -28f)));
            t.Add(HallMapPlan.Lobby + Arrive(lay) + Vector3.forward * 3f);
            return t;
        }

        private void MoveTick(Player me)
        {
            if (move == null || me.IsTeleporting())
                return;
            var (d, asked) = move.Value;
            var age = Time.time - asked;
            // A request older than StrayReach seconds is dropped without moving the player.
            if (age > StrayReach)
            {
                move = null;
                return;
            }
            if (d == Dest.Here && moveHere != null && moveHere.Count > 0 && gridRoot != null)
            {
                Cull(World(moveHere[0]));
                // Synced so the raycast that finds the floor sees them at once.
                Physics.SyncTransforms();
            }
            // Example: asked at t=100, only the strict pass runs until t=108; after that the loose
            // pass runs, and it always lands when Tries gives at least one point.
            var p = LandingAt(Tries(d), age > 8f);
            if (p == null)
                return;
            HallsRun.Place(me, p.Value);
            move = null;
            if (d == Dest.Lobby)
            {
                // Arrivals in the lobby are turned to face +Z, both the body and the look
                // direction.
                var face = Quaternion.LookRotation(Vector3.forward);
                me.transform.rotation = face;
                me.SetLookDir(Vector3.forward, 0f);
            }
        }

        internal Vector3? SafePlace(Player me)
        {
            // Order of preference: the cell under the player (its origin, then 4 m diagonally
            // off), then the entry points, both strict; the lobby is the loose fallback.
            if (Living.Contains(me.GetPlayerID()) && (Status == 2 || Status == 3) && gridBuilt)
            {
                var c = Plan?.CellAt(Local(me.transform.position));
                var t = c == null ? null
                    : LandingAt(new[] { c.At, c.At + new Vector3(4f, 0f, 4f) }, false);
                if (t != null) return t;
                var g = LandingAt(Tries(Dest.Entry), false);
                if (g != null) return g;
            }
            return LandingAt(Tries(Dest.Lobby), true);
        }

        // ---- carrying on later ----

        internal Vector3 GraveSpot(long pid, int k) => GraveSpotAt(GravePlace(Party, pid) + k * 9);

        /// <summary>
        /// Party members at indexes 0 to 5 get their own slot; anyone else shares slots 6 to 8 by
        /// id. The cast to ulong keeps the remainder non-negative, so pid 10 outside the party gets
        /// 6 + 1 = 7.
        /// </summary>
        internal static int GravePlace(List<long> party, long pid)
        {
            int i = party.IndexOf(pid);
            return i >= 0 && i < 6 ? i : 6 + (int)((ulong)pid % 3UL);
        }

        /// <summary>
        /// Slots form a grid three columns wide with 1.4 m spacing, so slot 7 sits at (1.4, 0, 2.8)
        /// from the anchor. Each step of k in GraveSpot adds 9, which moves the spot three rows
        /// (4.2 m) further along Z.
        /// </summary>
        private Vector3 GraveSpotAt(int i)
        {
            var lay = LobbyLayout(Theme);
            var near = lay.Anchors.ContainsKey("grave") ? lay.Anchor("grave", Vector3.zero)
                : lay.Anchor("safe", new Vector3(0f, 0f, -28f)) + new Vector3(4f, 0f, -4f);
            var w = World(HallMapPlan.Lobby + near + new Vector3(i % 3 * 1.4f, 0f, i / 3 * 1.4f));
            // Drops the spot onto a solid surface within 3 m below it, or leaves it 0.8 m up when
            // the ray finds nothing.
            return Physics.Raycast(w + Vector3.up * 2f, Vector3.down, out var h, 5f, SolidMask, QueryTriggerInteraction.Ignore)
                ? h.point + Vector3.up * 0.6f : w + Vector3.up * 0.8f;
        }

        public Vector3 LobbySpawnWorld
            => World(HallMapPlan.Lobby + Arrive(LobbyLayout(Theme)) + Vector3.up * 0.4f);

        internal static bool Unfinished(ZDO r, long pid)
        {
            // A closed record is never unfinished, whatever its status.
            if (r == null || r.GetBool(KClosed))
                return false;
            int s = r.GetInt(KStatus);
            return (s == SActive || s == SWon)
                && Ids(r.GetString(KParty)).Contains(pid)
                && !Ids(r.GetString(KDead)).Contains(pid)
                && !Ids(r.GetString(KQuit)).Contains(pid);
        }

        // One ask can cover every hall the person is part of.
        private static string LeaveAsk(List<ZDO> runs)
        {
            // Theme and level come from the first record only, with the level at least 1; the list
            // must not be empty, which LeaveOthers guarantees.
            var head = runs[0];
            return "leave:" + string.Join(",", runs.Select(x => x.GetString(KRun)))
                   + "|" + head.GetInt(KTheme).ToString(CultureInfo.InvariantCulture)
                   + "|" + Mathf.Max(1, head.GetInt(KLvl, 1)).ToString(CultureInfo.InvariantCulture);
        }

        // Returns an ask covering the other runs they lose, or null when there were none.
        private static string LeaveOthers(List<ZDO> recs, string gate, long pid, string leave)
        {
            var left = recs.Where(r => r.GetString(KGateId) != gate && Unfinished(r, pid)).ToList();
            if (left.Count == 0)
                return null;
            // leave is the comma list of run ids the person has already been asked about.
            var asked = new HashSet<string>((leave ?? "").Split(new[] { ',' },
                StringSplitOptions.RemoveEmptyEntries));
            var fresh = left.Where(r => !asked.Contains(r.GetString(KRun))).ToList();
            // Two steps: runs not yet asked about are returned as a new ask, and only once every
            // one has been asked about are they left on the server.
            if (fresh.Count > 0)
                return LeaveAsk(fresh);
            foreach (var r in left)
                ServerLeave(r, pid, "entered through another gate " + gate);
            return null;
        }

        internal static bool ServerLeave(ZDO rec, long pid, string why)
        {
            if (!Unfinished(rec, pid))
                return false;
            // Takes ownership of the record before writing to it.
            if (!rec.IsOwner())
                rec.SetOwner(ZDOMan.GetSessionID());
            var q = Ids(rec.GetString(KQuit));
            q.Add(pid);
            rec.Set(KQuit, Join(q));
            var dead = Ids(rec.GetString(KDead));
            // The living count leaves out the dead and everyone who quit, including the pid just
            // added, so the last living member leaving fails the run.
            var live = Ids(rec.GetString(KParty)).Where(x => !dead.Contains(x) && !q.Contains(x)).ToList();
            Plugin.Log?.LogInfo($"[Halls/maps] run {rec.GetString(KRun)}: {pid} left it ({why}), living left {live.Count}");
            if (live.Count == 0)
                ServerFail(rec, "all the living left");
            else
                Tell(rec, "left:" + NameIn(rec, pid));
            rec.DataRevision += ServerLead;
            return true;
        }

        // Lost for good: the run is over and keeps no claim on the world.
        private static void ServerFail(ZDO rec, string why)
        {
            var id = rec.GetString(KRun);
            // Closing the record makes Unfinished false from then on, so later leave requests for
            // this run do nothing.
            rec.Set(KStatus, SFailed);
            rec.Set(KClosed, true);
            if (id.Length > 0)
                Purge(id);
            RemoveLive(rec);
            Tell(rec, "lost");
            Plugin.Log?.LogInfo("[Halls/maps] run " + id + " failed (" + why + ")");
        }

        private static void Tell(ZDO rec, string text)
        {
            if (ZRoutedRpc.instance == null) return;
            var p = new ZPackage();
            // The payload is written as int 0, a zero vector, 0f, 5f and then the text, and sent
            // to every peer (target 0) on the record's id.
            p.Write(0); p.Write(Vector3.zero); p.Write(0f); p.Write(5f); p.Write(text ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, rec.m_uid, FxRpc, p);
        }

        private static string NameIn(ZDO rec, long pid)
        {
            var key = pid.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // KNames holds "id:name" pairs joined by ';'. Splitting at the first ':' keeps colons
            // inside names, and blank names fall through to NameOf and then "?".
            foreach (var pair in rec.GetString(KNames).Split(';'))
            {
                var kv = pair.Split(new[] { ':' }, 2);
                if (kv.Length == 2 && kv[0] == key && kv[1].Trim().Length > 0) return kv[1];
            }
            var fromPlayers = NameOf(pid);
            return fromPlayers.Length > 0 ? fromPlayers : "?";
        }

        // The sender has to be the player being taken off the run.
        internal static bool SenderIs(long sender, long pid)
        {
            if (ZNet.instance == null) return false;
            // A request from this session passes when there is no local player or the local
            // player's id matches; a remote one passes only when its character record is found and
            // holds the same player id.
            if (sender == ZDOMan.GetSessionID())
                return Player.m_localPlayer == null || Player.m_localPlayer.GetPlayerID() == pid;
            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return false;
            var z = ZDOMan.instance.GetZDO(peer.m_characterID);
            return z != null && z.GetLong(ZDOVars.s_playerID, 0L) == pid;
        }

        private static void RegisterLeave()
        {
            // Registers once per ZRoutedRpc instance, so a new instance gets the handlers again.
            if (ZRoutedRpc.instance == null || leaveRegistered == ZRoutedRpc.instance)
                return;
            leaveRegistered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(LeaveRpc, (sender, pkg) =>
            {
                bool ok = false;
                try
                {
                    // A peer that is not the server returns here, before the reply at the end is
                    // sent.
                    if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                    // Read order must match what AskLeave writes: record id, run id, player id.
                    var uid = pkg.ReadZDOID();
                    var runId = pkg.ReadString();
                    var pid = pkg.ReadLong();
                    var rec = ZDOMan.instance.GetZDO(uid);
                    if (rec != null && rec.GetString(KRun) == runId && SenderIs(sender, pid))
                        ok = ServerLeave(rec, pid, "from the lobby");
                }
                catch (Exception e) { LogOnce.Say("[Halls/maps]", "leaving the run: " + e.Message, true); }
                // The reply goes out even after a mismatch or an exception, carrying false.
                var reply = new ZPackage();
                reply.Write(ok);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, LeftRpc, reply);
            });
            ZRoutedRpc.instance.Register<ZPackage>(LeftRpc, (sender, pkg) =>
            {
                var ok = pkg.ReadBool();
                // The callback is cleared before it is called, so each reply fires it once; a
                // second AskLeave before the reply replaces the first callback.
                var d = leaveDone; leaveDone = null;
                d?.Invoke(ok);
            });
        }

        // Whether this person can step away from THIS hall's lobby on their own.
        public bool MayLeave(long pid) => Valid && Unfinished(Z, pid);

        // Ask the server to take them off the run.
        public void AskLeave(Action<bool> done)
        {
            RegisterLeave();
            var me = Player.m_localPlayer;
            // Fails at once, calling done with false, when there is no run, no local player or no
            // RPC layer.
            if (!Valid || me == null || ZRoutedRpc.instance == null) { done?.Invoke(false); return; }
            leaveDone = done;
            var p = new ZPackage();
            p.Write(Z.m_uid);
            p.Write(RunId);
            p.Write(me.GetPlayerID());
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.instance.GetServerPeerID(), LeaveRpc, p);
        }

        // ---- rewards ----

        internal static string KeyOf(Src s) => s == Src.Breakable ? "brk" : s == Src.Urn ? "urn"
            : s == Src.Vein ? "vn" : s == Src.Rack ? "rk" : s == Src.Chest ? "ch" : "fg";

        /// <summary>
        /// Anchor names that Slots looks up in a cell's layout.
        /// </summary>
        internal static string AnchorOf(Src s) => s == Src.Breakable ? "breakable" : s == Src.Urn ? "urn"
            : s == Src.Vein ? "vein" : s == Src.Rack ? "rack" : s == Src.Chest ? "chest" : "forge";

        // How many spawn points this cell has.
        public int Count(int cell, Src s) => Z?.GetInt(C(cell, KeyOf(s)), 0) ?? 0;
        /// <summary>
        /// Reads bit i of the taken mask stored under the source key plus "m".
        /// </summary>
        public bool Taken(int cell, Src s, int i) => Bit(C(cell, KeyOf(s) + "m"), i);

        /// <summary>
        /// Racks in a cell whose rule is "monoliths" use "monolith" anchors instead of "rack".
        /// </summary>
        internal List<Layout.AnchorRow> Slots(PlacedCell cell, Src s)
            => HallMapLayouts.CellOf(cell).AnchorsWhere(
                s == Src.Rack && RuleOf(cell) == "monoliths" ? "monolith" : AnchorOf(s),
                t => HallMapTags.Anchor(t, cell.Ctx));

        internal void PlaceRewards(PlacedCell cell)
        {
            Func<Src, int> Cap = s => Slots(cell, s).Count;
            var z = Z;
            var aff = Affixes;
            // Seeded from the run id and cell index, so the same run and cell always get the same
            // breakable count.
            var rng = new System.Random(LootDrops.SeedOf(
                RunId + ":rewards:" + cell.Index));
            int chests = 0, racks = 0, veins = 0, urns = 0, forges = 0;
            // Next(0, 3) gives 0 to 2, so each cell has 3 to 5 breakables.
            int brk = 3 + rng.Next(0, 3);
            var secret = SecretOf(cell);
            // Secret cells ignore room type: "hoard" gives one chest, "throne" two, anything else
            // none.
            if (secret != null)
                chests = secret.Centre == "hoard" ? 1 : secret.Centre == "throne" ? 2 : 0;
            else switch (cell.Room.Type)
            {
                case RoomType.Armory: racks = 3; chests = 1; break;
                case RoomType.Treasury: chests = 3; break;
                case RoomType.Forge: forges = 2; chests = 1; break;
                case RoomType.OreHall: veins = 3; break;
                case RoomType.Burial: urns = 6; racks = 1; break;
                case RoomType.BossRoom: chests = 2; break;
                case RoomType.Cartographer: chests = 1; break;
                case RoomType.Gemcutter: chests = 2; break;
                default: chests = 1; break;
            }
            // The blight rule overrides room type and secrets alike.
            if (RuleOf(cell) == "blight") { chests = 3; racks = 0; urns = 0; }
            // Preserved chests and racks keep their counts and taken marks.
            var kept = z.GetInt(C(cell.Index, "pre"), 0) == 1;
            // Affix values are rounded and added before clamping, so an Armory with 2 rack anchors
            // and Racks 1.4 gets 3 + 1 = 4, clamped to 2.
            racks += UnityEngine.Mathf.RoundToInt(aff.Racks);
            veins += UnityEngine.Mathf.RoundToInt(aff.Veins);
            foreach (var (s, n) in new[] { (Src.Chest, chests), (Src.Rack, racks), (Src.Vein, veins),
                                           (Src.Urn, urns), (Src.Forge, forges), (Src.Breakable, brk) })
                if (!kept || (s != Src.Chest && s != Src.Rack))
                {
                    // Counts are capped by the cell's anchors and by 62.
                    z.Set(C(cell.Index, KeyOf(s)), Mathf.Clamp(n, 0, Mathf.Min(62, Cap(s))));
                    // Writing a count also clears its taken mask.
                    z.Set(C(cell.Index, KeyOf(s) + "m"), 0L);
                }
            // Clears every vein hit tally for the cell.
            z.Set(C(cell.Index, "vh"), "");
        }

        // ---- activation ----

        private bool Loot(Act act, int cell, int idx, long pid, out string payload)
        {
            payload = "";
            if (!Party.Contains(pid) || Status == SFailed) return false;
            var plan = Plan;
            if (plan == null) return false;
            bool boss = cell == plan.BossIndex;
            // The cell must be opened unless SpecialEarly allows it.
            if (CellState(cell) != CCleared && !SpecialEarly(cell)) return false;
            var s = act == Act.Open ? Src.Chest : act == Act.Take ? Src.Rack
                  : act == Act.Hit ? Src.Vein : act == Act.Urn ? Src.Urn
                  : act == Act.Forge ? Src.Forge : Src.Breakable;
            // In the boss cell only chests can be looted.
            if (boss && s != Src.Chest) return false;
            if (idx < 0 || idx >= Count(cell, s)) return false;
            if (s == Src.Vein)
            {
                // A vein pays out after five hits.
                if (Taken(cell, s, idx)) return false;
                // Hits are stored as "index:count" pairs joined by commas; the fifth hit on an
                // index sets its bit in "vnm" and returns "done".
                var hits = HallsRun.Counts(Z.GetString(C(cell, "vh"), ""));
                hits.TryGetValue(idx, out var h0); ++h0; hits[idx] = h0;
                Z.Set(C(cell, "vh"), string.Join(",", hits.Select(kv => kv.Key + ":" + kv.Value)));
                if (h0 < 5) { payload = "hit"; return true; }
                TakeBit(C(cell, "vnm"), idx);
                payload = "done"; return true;
            }
            if (!SpecialMay(cell, s, idx, out var block)) { payload = block; return false; }
            // Fails when TakeBit returns false for this index.
            if (!TakeBit(C(cell, KeyOf(s) + "m"), idx)) return false;
            payload = "ok";
            return true;
        }

        private static ItemDrop.ItemData Stack(GameObject go, int n)
        {
            // Works on a clone so the prefab's item data is left alone, and the stack is kept
            // between 1 and the item's maximum.
            var it = go.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = go;
            it.m_stack = Mathf.Clamp(n, 1, it.m_shared.m_maxStackSize);
            return it;
        }
    }
}
