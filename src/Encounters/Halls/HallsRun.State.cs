/*
 * Keeps a dungeon run's state in the networked record of its ZNetView and reads it back through
 * properties that fall back to defaults when no record exists. Awake registers the RPCs and starts
 * Tick every 0.25 s. Tick rebuilds visuals and client logic on every peer and claims ownership for
 * an eligible local player inside the run. Only the owner runs OwnerTick, which spawns pickables,
 * moves the object after the players and advances the run status. Party, dead, quit, name and vote
 * lists are stored as delimited strings, and positions are converted to and from run-local space
 * through Root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    public partial class HallsRun : MonoBehaviour
    {
        /// <summary>
        /// Runs at most every 2 s. Each set (start, lobby, current room, and the treasury in phase
        /// 3) gets a key describing its contents, for example "r4:2" for node 4 at sequence 2. When
        /// that key differs from the one stored under "h.pk."+tag, the objects listed under
        /// "h.pkl."+tag are removed and new ones are spawned.
        /// </summary>
        private void PickablesTick()
        {
            if (Time.time < nextPick) return;
            nextPick = Time.time + 2f;
            var spots = new List<(string tag, string key, Vector3 at, Layout set)> {
                ("start", "s", StartAt, StartLayout),
                ("lobby", "l" + LobbyFloor(Node), LobbyAt, LayoutOf(HallsRooms.Kind.Lobby, Trial.Watch)),
            };
            // Putting the sequence in the key makes a room respawn its pickables when the sequence
            // changes, even if the node stays the same.
            if (Node >= 0) spots.Add(("room", "r" + Node + ":" + Z.GetInt(KSeq, 0), RoomAt, LayoutOf(SetKind(), CurrentTrial)));
            if (Phase == 3) spots.Add(("treasury", "t", TreasuryAt, LayoutOf(HallsRooms.Kind.Treasury, Trial.Treasury)));
            foreach (var (tag, key, at, set) in spots)
            {
                // The stored key matches, so this set's pickables are already placed.
                if (Z.GetString("h.pk." + tag) == key) continue;
                // Предыдущий набор сносится перед расстановкой нового.
                foreach (var tok in Z.GetString("h.pkl." + tag).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var p = tok.Split(':');
                    // The stored tokens have the form "userId:id". A token that fails to parse is
                    // skipped, and its object is left in place.
                    if (p.Length == 2 && long.TryParse(p[0], out var u0) && uint.TryParse(p[1], out var u1))
                        HallsSweep.Remove(ZDOMan.instance.GetZDO(new ZDOID(u0, u1)));
                }
                var now = new List<string>();
                if (set != null) foreach (var part in set.Parts)
                    {
                        // Parts that carry a Tag are not dressing and get no pickables.
                        if (part.Tag != null) continue;
                        foreach (var (pk, lpos, lrot) in RoomPickables(part.Prefab))
                        {
                            var pf = ZNetScene.instance.GetPrefab(pk);
                            if (pf == null) continue;
                            var q = Quaternion.Euler(part.Rot);
                            // The nested offset is scaled by the part's scale, rotated by its
                            // rotation, and added to its position. For example, rotation (0,90,0),
                            // scale (2,1,2) and lpos (1,0,0) give (2,0,0) after scaling and then
                            // (0,0,-2) after the yaw.
                            var pos = World(at, part.Pos + q * Vector3.Scale(part.Scale, lpos));
                            var go = UnityEngine.Object.Instantiate(pf, pos, q * lrot);
                            var pk2 = go.GetComponent<Pickable>();
                            // A zero respawn time keeps the pickable from coming back on its own
                            // timer.
                            if (pk2 != null) pk2.m_respawnTimeMinutes = 0f;
                            var znv = go.GetComponent<ZNetView>();
                            if (znv != null && znv.IsValid())
                            {
                                // The run Id is stored on the spawned record so the object can be
                                // traced back to this run, and its id is listed for the next
                                // removal.
                                znv.GetZDO().Set("pt.halls.pick", Id);
                                now.Add(znv.GetZDO().m_uid.UserID.ToString(CultureInfo.InvariantCulture) + ":" + znv.GetZDO().m_uid.ID.ToString(CultureInfo.InvariantCulture));
                            }
                        }
                        // When the part prefab is itself pickable, it is spawned directly, with
                        // the part's scale applied to its transform.
                        if (!Pickable(part.Prefab)) continue;
                        var prefab = ZNetScene.instance.GetPrefab(part.Prefab);
                        if (prefab == null) continue;
                        var go2 = UnityEngine.Object.Instantiate(prefab, World(at, part.Pos), Quaternion.Euler(part.Rot));
                        go2.transform.localScale = part.Scale;
                        var pk3 = go2.GetComponent<Pickable>();
                        if (pk3 != null) pk3.m_respawnTimeMinutes = 0f;
                        var znv2 = go2.GetComponent<ZNetView>();
                        if (znv2 != null && znv2.IsValid())
                        {
                            znv2.GetZDO().Set("pt.halls.pick", Id);
                            now.Add(znv2.GetZDO().m_uid.UserID.ToString(CultureInfo.InvariantCulture) + ":" + znv2.GetZDO().m_uid.ID.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                // The list is written before the key. The new list fully replaces the old one, so
                // only the latest batch is tracked.
                Z.Set("h.pkl." + tag, string.Join(";", now));
                Z.Set("h.pk." + tag, key);
            }
        }

        internal static GameObject Prefab => prefab;

        /// <summary>
        /// Every state accessor goes through Z and returns a default when there is no view or the
        /// view is invalid.
        /// </summary>
        internal ZDO Z => nview != null && nview.IsValid() ? nview.GetZDO() : null;
        public bool Valid => Z != null;
        /// <summary>
        /// The id is in hex, for example UserID 255 and ID 16 give "ff-10". It is empty when there
        /// is no record.
        /// </summary>
        public string Id => Z == null ? "" : Z.m_uid.UserID.ToString("x") + "-" + Z.m_uid.ID.ToString("x");

        public int Status => Z?.GetInt(KStatus, 0) ?? 0;
        public int Phase => Z?.GetInt(KPhase, 0) ?? 0;
        public int Node => Z?.GetInt(KNode, -1) ?? -1;
        /// <summary>
        /// The level is never below 1, even if the stored value is 0 or negative.
        /// </summary>
        public int Level => Mathf.Max(1, Z?.GetInt(KLvl, 1) ?? 1);
        public int Tier => Z?.GetInt(KTier, 0) ?? 0;
        public Theme Theme => Z == null ? Theme.Meadows : (Theme)Z.GetInt(KTheme, 0);
        public int Seed => Z?.GetInt(KSeed, 1) ?? 1;
        public long Initiator => Z?.GetLong(KInit, 0L) ?? 0L;
        public Vector3 Gate => Z?.GetVec3(KGate, Vector3.zero) ?? Vector3.zero;

        public Route Route
        {
            get
            {
                var raw = Z?.GetString(KRoute, "") ?? "";
                // The decoded route is cached and decoded again only when the stored string
                // changes.
                if (raw != routeRaw) { routeRaw = raw; route = Route.Decode(raw); }
                return route;
            }
        }
        public List<Deal> Deals => Deal.List(Z?.GetString(KDeals, "") ?? "");
        public List<Deal> Offered => Deal.List(Z?.GetString(KOffers, "") ?? "");

        /// <summary>
        /// Only the first KDc deals count, with the count clamped to the list size. For example, 5
        /// deals with KDc 7 keep all 5, and KDc -1 keeps none.
        /// </summary>
        public List<Deal> DealsInForce => Deals.Take(Mathf.Clamp(Z?.GetInt(KDc, 0) ?? 0, 0, Deals.Count)).ToList();

        /// <summary>
        /// Parses a comma-separated list of ids. Null or empty input gives an empty list, and
        /// entries that fail to parse are dropped.
        /// </summary>
        public static List<long> Ids(string s)
        {
            var r = new List<long>();
            if (string.IsNullOrEmpty(s)) return r;
            foreach (var x in s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (long.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) r.Add(v);
            return r;
        }
        private static string Join(IEnumerable<long> l) =>
            string.Join(",", l.Select(x => x.ToString(CultureInfo.InvariantCulture)));
        public List<long> Party => Ids(Z?.GetString(KParty));
        public List<long> Dead => Ids(Z?.GetString(KDead));
        public List<long> Quit => Ids(Z?.GetString(KQuit));
        /// <summary>
        /// Party order is kept, and anyone in Dead or Quit is left out.
        /// </summary>
        public List<long> Living
        {
            get
            {
                var d = Dead; var q = Quit;
                return Party.Where(x => !d.Contains(x) && !q.Contains(x)).ToList();
            }
        }

        /// <summary>
        /// Scans the "pid:name;" entries and returns the first match. Failing that, it returns the
        /// live player's name, or "?" when the player is not found.
        /// </summary>
        public string NameOf(long pid)
        {
            foreach (var p in (Z?.GetString(KNames) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var i = p.IndexOf(':');
                if (i > 0 && p.Substring(0, i) == pid.ToString(CultureInfo.InvariantCulture)) return p.Substring(i + 1);
            }
            var pl = Player.GetPlayer(pid);
            return pl != null ? pl.GetPlayerName() : "?";
        }

        /// <summary>
        /// Phase 3 is always the treasury trial. In the lobby (Node -1), or when the route has no
        /// entry for the node, the trial is Watch.
        /// </summary>
        public Trial CurrentTrial => Phase == 3 ? Trial.Treasury : (Node < 0 ? Trial.Watch : (Route?[Node]?.Trial ?? Trial.Watch));
        public int Depth => Node < 0 || Route == null ? 0 : (Route[Node]?.Layer ?? 0);

        /// <summary>
        /// Builds a per-node key. int.MinValue means "current": the TreasuryNode in phase 3,
        /// otherwise Node. For example, Node 2 and key "x" give "h.n2.x".
        /// </summary>
        internal string R(string key, int node = int.MinValue) =>
            "h.n" + (node == int.MinValue ? Phase == 3 ? TreasuryNode : Node : node) + "." + key;

        /// <summary>Серверное время, а не Time.time.</summary>
        public static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        /// <summary>
        /// Times are stored as whole milliseconds in a long. For example, 12.3456 s is stored as
        /// 12345 and read back as 12.345.
        /// </summary>
        internal double T(string key) => (Z?.GetLong(key, 0L) ?? 0L) / 1000d;
        internal void SetT(string key, double v) => Z?.Set(key, (long)(v * 1000d));

        /// <summary>
        /// Before Setup, or without a record, Root falls back to the position the object spawned
        /// at.
        /// </summary>
        public Vector3 Root => Z == null ? slotAtBirth : Z.GetVec3(KSlot, slotAtBirth);

        /// <summary>Локальная точка в мир: Root плюс origin комнаты плюс сдвиг.</summary>
        public Vector3 World(Vector3 setOrigin, Vector3 local) => Root + setOrigin + local;
        /// <summary>Точка в мире → локальная забега.</summary>
        public Vector3 Local(Vector3 world) => world - Root;

        /// <summary>
        /// A point counts as inside the run when it is above y 3000, within 60 units of Root
        /// vertically, and within Reach on the flat.
        /// </summary>
        public bool Inside(Vector3 p) => p.y > 3000f && Mathf.Abs(p.y - Root.y) < 60f && HallsRooms.Flat(p, Root) < Reach;

        /// <summary>
        /// Box test in set-local coordinates. x is centred on the origin, z runs from the origin
        /// across the set's depth, and each side has a 1 to 1.5 unit margin. Room and Boss use the
        /// taller y band. For example, a size of (20,_,30) accepts x in (-11,11) and z in
        /// (-1.5,31.5).
        /// </summary>
        public bool InSet(Vector3 p, Vector3 origin, HallsRooms.Kind k)
        {
            var l = Local(p) - origin;
            var s = HallsRooms.Size(k, LayoutOf(k, k == HallsRooms.Kind.Treasury ? Trial.Treasury : k == HallsRooms.Kind.Room ? CurrentTrial : Trial.Watch));
            var upper = k == HallsRooms.Kind.Room || k == HallsRooms.Kind.Boss;
            if (l.y > (upper ? -10f : -6f) && l.y < (upper ? 18f : 12f) && Mathf.Abs(l.x) < s.x / 2 + 1f
                && l.z > -1.5f && l.z < s.z + 1.5f) return true;
            return false;
        }
        public bool InStartLobby(Vector3 p) => InSet(p, StartAt, HallsRooms.Kind.Lobby);
        public bool InLobby(Vector3 p) => InSet(p, LobbyAt, HallsRooms.Kind.Lobby);
        public bool InRoom(Vector3 p) => InSet(p, RoomAt, SetKind());

        /// <summary>
        /// Same box as a room, but sized by the theme's room area instead of the current layout.
        /// </summary>
        public bool InRoomArea(Vector3 p) {
            var l = Local(p) - RoomAt;
            var s = HallsRooms.RoomArea(Theme);
            return l.y > -10f && l.y < 18f && Mathf.Abs(l.x) < s.x / 2 + 1f && l.z > -1.5f && l.z < s.z + 1.5f;
        }
        public bool InTreasury(Vector3 p) => InSet(p, TreasuryAt, HallsRooms.Kind.Treasury);

        /// <summary>
        /// Among valid runs that contain p, open or running runs (status 0 or 1) win. Ties go to
        /// the run with the later KMade time.
        /// </summary>
        public static HallsRun At(Vector3 p)
        {
            HallsRun best = null;
            foreach (var r in Runs) if (r != null && r.Valid && r.Inside(p))
                {
                    if (best == null || Rank(r) > Rank(best)
                        || (Rank(r) == Rank(best) && r.T(KMade) > best.T(KMade))) best = r;
                }
            return best;
        }
        private static int Rank(HallsRun r) => r.Status == 1 || r.Status == 0 ? 1 : 0;

        public static HallsRun Mine => Player.m_localPlayer != null ? At(Player.m_localPlayer.transform.position) : null;
        public static HallsRun ById(string id)
        {
            foreach (var r in Runs) if (r != null && r.Valid && r.Id == id) return r;
            return null;
        }

        /// <summary>
        /// Only players who are alive and inside the run count.
        /// </summary>
        public List<Player> Present()
        {
            var r = new List<Player>();
            foreach (var p in Player.GetAllPlayers())
                if (p != null && !p.IsDead() && Inside(p.transform.position)) r.Add(p);
            return r;
        }

        // ---------------------------------------------------------- жизненный цикл

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            // Recorded before the early return so that Root always has a fallback.
            slotAtBirth = transform.position;
            // Without a record the component stays inert: no RPCs, no Runs entry and no Tick.
            if (nview == null || nview.GetZDO() == null) return;
            nview.Register<ZPackage>(AskRpc, OnAsk);
            nview.Register<ZPackage>(ReplyRpc, OnReply);
            nview.Register<ZPackage>(FxRpc, OnFx);
            nview.Register<ZPackage>(GoRpc, OnGo);
            Runs.Add(this);

            // The area is anchored at Root as it is at Awake, and it reports level 0 once the run
            // record is gone.
            levelArea = CreatureLevels.AddInteriorArea(Root, 145f, () => Valid ? Level : 0);

            // The random first delay spreads the ticks of several runs apart.
            InvokeRepeating(nameof(Tick), UnityEngine.Random.Range(0.1f, 0.3f), 0.25f);
        }

        /// <summary>
        /// idSeen and rootSeen come from the last Tick, because the record may already be gone
        /// here. If the local player, or a pending death position, is in that slot, the built sets
        /// move to Kept and their fields are nulled, so TearDown(true) does not destroy them.
        /// </summary>
        private void OnDestroy()
        {
            Runs.Remove(this);
            CreatureLevels.RemoveArea(levelArea);
            var me = Player.m_localPlayer;
            var gonePos = HallsDeath.PendingAt();
            if (slot != null && idSeen != "")
            {
                if ((me != null && InSlotAt(rootSeen, me.transform.position)) ||
                    (gonePos.HasValue && InSlotAt(rootSeen, gonePos.Value)))
                {
                    Kept[idSeen] = (slot, rootSeen); slot = null;
                    startSet = lobbySet = roomSet = treasurySet = startProps = lobbyProps = roomProps = treasuryProps = null;
                }
            }
            TearDown(true);
        }
        /// <summary>
        /// Same test as Inside, but against a given root instead of the live record.
        /// </summary>
        static bool InSlotAt(Vector3 root, Vector3 p) => p.y > 3000f && Mathf.Abs(p.y - root.y) < 60f && HallsRooms.Flat(p, root) < Reach;

        /// <summary>
        /// Writes the initial record: status 0 (open), node -1 (lobby), phase 0, and a route
        /// derived from the seed, tier and floor count.
        /// </summary>
        internal void Setup(int seed, int level, Theme theme, Vector3 gate, string gateId, long initiator, string initiatorName)
        {
            var z = Z; if (z == null) return;
            var tier = HallsDefs.TierOf(level);
            z.Set(KV, 1);
            z.Set(KSlot, transform.position);
            z.Set(KSeed, seed);
            z.Set(KLvl, level);
            z.Set(KTier, tier);
            z.Set(KTheme, (int)theme);
            z.Set(KGate, gate);
            z.Set(KGateId, gateId);
            z.Set(KInit, initiator);
            z.Set(KStatus, 0);
            z.Set(KNode, -1);
            z.Set(KPhase, 0);
            z.Set(KRoute, Route.Make(seed, tier, HallsDefs.FloorsOfLevel(level)).Encode());
            SetT(KMade, Now);
            SetT(KSeen, Now);
            // Both ';' and ':' in the name become spaces, so the "pid:name;" format that NameOf
            // parses stays intact.
            z.Set(KNames, initiator.ToString(CultureInfo.InvariantCulture) + ":" + (initiatorName ?? "").Replace(";", " ").Replace(":", " "));
        }

        // --------------------------------------------------------- главный таймер

        private void Tick()
        {
            if (!Valid) return;
            // Clamped to at most 1 s so that a long stall does not feed one huge step to the
            // ticks.
            var dt = Mathf.Clamp(Time.time - lastTick, 0f, 1f);
            lastTick = Time.time;
            idSeen = Id;
            rootSeen = Root;
            // Each stage has its own try, so a failure while building visuals does not stop client
            // or owner logic.
            try { Show(); }
            catch (Exception e) { LogOnce.Say("[Чертоги]", "сборка комнат: " + e.Message, true); }
            try { ClientTick(dt); }
            catch (Exception e) { LogOnce.Say("[Чертоги]", "клиент: " + e.Message, true); }
            var me = Player.m_localPlayer;
            // Ownership is claimed only when nobody owns the record, and the local player is
            // alive, inside, and either the run is still open or they are a living party member.
            if (!nview.IsOwner() && !nview.GetZDO().HasOwner() && me != null && !me.IsDead() && Inside(me.transform.position)
                && (Status == 0 || Living.Contains(me.GetPlayerID()))) nview.ClaimOwnership();
            if (!nview.IsOwner()) return;
            try { OwnerTick(dt); } // только хозяину
            catch (Exception e) { LogOnce.Say("[Чертоги]", "забег: " + e.Message + "\n" + e.StackTrace, true); }
        }

        /// <summary>
        /// Moves the run object to where the eligible players gather: living members, or everyone
        /// present if none of them are. It picks the set holding the most of them, and on a tie the
        /// earlier entry in defs wins.
        /// </summary>
        private void Follow(List<Player> present)
        {
            if (present.Count == 0) return;
            var livingF = Living;
            var who = present.Where(p => Status == 0 || livingF.Contains(p.GetPlayerID())).ToList();
            if (who.Count == 0) who = present;
            var defs = new[] { (StartAt, HallsRooms.Kind.Lobby), (LobbyAt, HallsRooms.Kind.Lobby), (RoomAt, SetKind()), (TreasuryAt, HallsRooms.Kind.Treasury) };
            var best = defs.OrderByDescending(s => who.Count(p => InSet(p.transform.position, s.Item1, s.Item2))).First();
            if (who.Count(p => InSet(p.transform.position, best.Item1, best.Item2)) == 0) return;
            var here = who.Where(p => InSet(p.transform.position, best.Item1, best.Item2)).ToList();
            // In the room the object goes to the players' average x/z at Root height. In any other
            // set it goes to the set's centre.
            var sees = best.Item1 == RoomAt
                ? new Vector3(here.Average(p => p.transform.position.x), Root.y, here.Average(p => p.transform.position.z))
                : World(best.Item1, new Vector3(0f, 0f, HallsRooms.Size(best.Item2).z / 2));
            // Moves under 8 flat units are ignored, which avoids constant small position writes.
            if (HallsRooms.Flat(sees, transform.position) < 8f) return;
            transform.position = sees;
            Z.SetPosition(sees);
        }

        /// <summary>
        /// Status 0 is open and becomes 4 once nobody has been present for longer than
        /// "halls.open-for". Status 1 is running. Any other status only clears mobs when the run is
        /// empty. A running party with nobody left living fails.
        /// </summary>
        private void OwnerTick(float dt)
        {
            var z = Z;
            var st = Status;
            if (st == 0 || st == 1) { try { PickablesTick(); } catch (Exception e) { LogOnce.Say("[Чертоги]", "собираемое: " + e.Message, true); } }
            var present = Present();
            Follow(present);
            // Refreshing KSeen whenever anyone is present makes the open timeout count from the
            // last time the run was occupied.
            if (present.Count > 0) SetT(KSeen, Now);
            if (st == 0)
            {
                if (present.Count == 0 && Now - T(KSeen) > HallsDefs.K("halls.open-for")) z.Set(KStatus, 4);
                return;
            }
            if (st != 1)
            {
                if (present.Count == 0) ClearMobs();
                return;
            }
            if (Party.Count > 0 && Living.Count == 0) { Fail(); return; }

            if (Phase == 3)
            {
                // A treasury run ends as status 2 once everyone has left.
                if (present.Count == 0) z.Set(KStatus, 2);
                return;
            }
            var living = present.Where(p => Living.Contains(p.GetPlayerID())).ToList();
            if (living.Count == 0)
            {
                // awaySince uses local time and marks when no living member was present. Trials do
                // not tick meanwhile.
                if (awaySince < 0) awaySince = Time.time;
                return;
            }

            if (awaySince >= 0)
            {
                // Coming back to phase 1 after more than 8 s away gives a 5 s grace period through
                // KResume, announced to players.
                if (Phase == 1 && Time.time - awaySince > 8f) { SetT(KResume, Now + 5); Broadcast(FxKind.Message, Vector3.zero, 0f, 5f, "resume", 0); }
                awaySince = -1f;
            }

            switch (Phase)
            {
                case 1:
                    // Trials and hazards wait until the resume time has passed.
                    if (Now < T(KResume)) break;
                    TrialTick(dt, living);
                    HazardTick(dt, living);
                    break;
            }
        }

        public string Diagnose()
        {
            if (!Valid) return "no record";
            var me = Player.m_localPlayer;
            return $"status {Status}, phase {Phase}, node {Node}, owner {(nview.IsOwner() ? "me" : Z.GetOwner().ToString())}, " +
                $"present {Present().Count}, living {Living.Count}, " +
                $"resume in {T(KResume) - Now:0.0}s, setup {Z.GetBool("h.su", false)}, pending {pending.Count}, "
                + $"mobs {Mobs(-1, -1).Count}, t {Z.GetFloat(KT):0.0}, " +
                $"me " + (me != null ? Local(me.transform.position).ToString("0.0") : "-");
        }

        /// <summary>
        /// Sets the failed status (3), clears mobs and notifies boons before announcing the
        /// failure.
        /// </summary>
        private void Fail()
        {
            Z.Set(KStatus, 3);
            ClearMobs();
            HallsBoons.OnFail(this);
            Broadcast(FxKind.Message, Vector3.zero, 0f, 6f, "failed", 0);
            Plugin.Log?.LogInfo("[Чертоги] забег " + Id + " провален: все участники погибли");
        }

        // Голоса хранятся строкой «id:left:right;».
        internal Dictionary<long, (int left, int right)> Votes()
        {
            // Parses "id:left:right;" entries. Malformed entries are skipped, and a later
            // duplicate id overwrites an earlier one. For example, "7:1:0;9:0:1" gives {7:(1,0),
            // 9:(0,1)}.
            var v = new Dictionary<long, (int, int)>();
            foreach (var tok in (Z?.GetString(KVotes) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = tok.Split(':');
                if (f.Length >= 3 && long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                    && int.TryParse(f[1], out var l) && int.TryParse(f[2], out var r)) v[id] = (l, r);
            }
            return v;
        }

        private void SetVotes(Dictionary<long, (int left, int right)> v)
        {
            // Replaces the whole stored vote string with the given dictionary.
            Z.Set(KVotes, string.Join(";", v.Select(kv => kv.Key.ToString(CultureInfo.InvariantCulture) + ":" + kv.Value.left + ":" + kv.Value.right)));
        }

        /// <summary>
        /// While the run is open, anyone in the start lobby votes. Afterwards, only living members
        /// standing in the lobby do.
        /// </summary>
        public List<Player> Voters(List<Player> present) => Status == 0
            ? present.Where(p => InStartLobby(p.transform.position)).ToList()
            : present.Where(p => Living.Contains(p.GetPlayerID()) && InLobby(p.transform.position)).ToList();
    }
}
