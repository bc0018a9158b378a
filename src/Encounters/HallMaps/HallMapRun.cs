/*
 * keeps one hall map run's whole state on its network record: status, the encoded map, party, dead
 * and quit id lists, and per-cell values under keys built by C(). Map decodes the stored map
 * string only when it changes and rebuilds the plan alongside it; positions are slot-relative and
 * converted with World and Local. Awake starts Tick every 0.25 s. ArenaTick wakes the boss fight,
 * sends add waves and calls Victory, which fills the altar list that AltarAsk lets each member
 * claim once. LiveTick places room items once per run id and records their ids so RemoveLive can
 * destroy them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>
    /// one hall map run - lives at its slot, reads status/map off its own ZDO, runs the arena fight and the altar.
    /// </summary>
    public partial class HallMapRun : MonoBehaviour
    {
        public const float Lift = 4400f;

        /// <summary>
        /// run status stored under KStatus; a missing record reads as SLobby, HasRun counts SReady
        /// through SFailed, and Victory and ClearTick only move SActive to SWon
        /// </summary>
        public const int SLobby = 0;
        public const int SLaunching = 1;
        public const int SReady = 2;
        public const int SActive = 3;
        public const int SWon = 4;
        public const int SFailed = 5;
        public const int SClosed = 6;

        internal int gridCells = 0;
        internal bool gridBuilt = false;

        public int BuildParts;
        public int BuildFrames;
        public double BuildMs;
        public double BuildWall;

        /// <summary>
        /// per-cell state stored under "hm.c&lt;cell&gt;.st"; a missing key reads as CUntouched,
        /// and the arena goes untouched, then fighting, then cleared
        /// </summary>
        public const int CUntouched = 0;
        public const int CFighting = 1;
        public const int CCleared = 2;

        // hm.live names the run whose live room items are placed, hm.livel their ids
        internal const string KLive = "hm.live";
        internal const string KLiveIds = "hm.livel";

        /// <summary>
        /// keys of the run record; time values read through T and SetT (KMade, KGridSeen) are
        /// stored as whole milliseconds in a long
        /// </summary>
        internal const string KV = "hm.v";
        internal const string KSlot = "hm.slot";
        internal const string KGate = "hm.gate";
        internal const string KGateId = "hm.gateid";
        internal const string KTheme = "hm.theme";
        internal const string KLvl = "hm.lvl";
        internal const string KStatus = "hm.status";
        internal const string KMap = "hm.map";
        internal const string KMapId = "hm.mapid";
        internal const string KRun = "hm.run";
        internal const string KSeq = "hm.seq";
        /// <summary>
        /// party, dead and quit hold comma-joined player ids parsed by Ids, and Living is the party
        /// minus both of the other lists
        /// </summary>
        internal const string KParty = "hm.party";
        internal const string KNames = "hm.names";
        internal const string KDead = "hm.dead";
        internal const string KQuit = "hm.quit";
        internal const string KDeadAt = "hm.deadat";
        internal const string KMade = "hm.made";
        internal const string KSeen = "hm.seen";
        internal const string KLaunchAt = "hm.launchat";
        internal const string KStart = "hm.start";
        internal const string KEnded = "hm.ended";
        internal const string KClosed = "hm.closed";
        internal const string KFinish = "hm.finish";
        internal const string KFinishT = "hm.finisht";
        /// <summary>
        /// KAlt holds who earned the altar and KAltGot who has claimed it, both comma-joined ids;
        /// Victory fills the first and empties the second
        /// </summary>
        internal const string KAlt = "hm.alt";
        internal const string KAltGot = "hm.altgot";
        internal const string KGridSeen = "hm.gridseen";
        internal const string KDoor = "hm.door";
        internal const string KDoorT = "hm.doort";
        internal const string KWonOpen = "hm.wonopen";
        internal const string KWriter = "hm.wpid";
        internal const string KWriterT = "hm.wt";

        public const string MobRun = "pt.hmap.run";
        public const string MobCell = "pt.hmap.cell";
        public const string MobRole = "pt.hmap.role";
        public const string MobSlot = "pt.hmap.slot";

        public const string PrefabId = "PoV_HallMapRun";

        internal ZNetView nview;

        private object levelArea;
        private static GameObject prefab;
        private static Transform shelf;
        private string mapRaw;
        private HallMap map;
        private HallMapPlan plan;
        private Vector3 slotAtBirth;

        // reach of the footprint around the slot - a box in the slots own space
        public const float ReachX = 320f;
        public const float ReachZBack = 130f;
        public const float ReachZFront = 360f;

        private float lastTick;

        private const double WriterHold = 3d;
        private const double WriterStampEvery = 1d;
        private double writerStamped;

        internal static bool NoReach;

        #region ---------------- lifelines ----------------
        private const float ReachRange = 190f;
        private const float ReachHold = 3f;

        private const string ReachRpc = "PoV_HMapReach";

        private Vector3 reachLo, reachHi;
        private float reachUntil;

        private float nextFold;

        #endregion

        #region ---------------- closing force ----------------

        public const int DShut = 0;
        public const int DOpening = 1;
        public const int DOpen = 2;
        public const int DClosing = 3;

        public const float DoorOpenTime = 7f;
        public const float DoorCloseTime = 4.5f;

        internal static bool HoldDoor = false;

        #endregion

        #region ---------------- end conditions ----------------
        private const double EmptyGrace = 2d;

        private const double FinishWait = 20d;

        #endregion

        #region ---------------- map info over rpc ----------------

        private const string AskRpc = "PoV_HMapAsk";
        private const string ReplyRpc = "PoV_HMapReply";
        private const string FxRpc = "PoV_HMapFx";

        private long nextTicket;
        private static float nextWatch;
        private static ZNet gridSeenNet;
        internal static bool NoServerFinish;

        #endregion

        private GameObject slotGo, lobbySet, lobbyProps, gridRoot, env, arenaGo, arenaProps;
        private EnvZone envZone;
        private string arenaKey;

        private Vector3 rootSeen;
        private float nextCull;
        private float nextProps;

        internal static float lastInside;
        internal static HallMapRun lastRun;

        private HallMapProp lobbyAltar;
        private float nextAltar;

        private Player passer;

        internal const float VeilClear = 0.85f;

        internal static int VeilReturns;
        private Vector3 veilHome;
        private bool veilHomeSet;
        private static Material veilMat;
        private static Material mineMat;

        private float nextMine;

        private float nextKeep;
        private float nextRefuse;

        private float nextBring;

        private (Dest d, float timeLeft)? move;
        private List<Vector3> moveHere;

        internal const int GraveStride = 9;
        internal const int GravePartySeats = 6;

        private const uint ServerLead = 64u;
        private const string LeaveRpc = "PoV_HMapLeave";
        private const string LeftRpc = "PoV_HMapLeft";

        private static ZRoutedRpc leaveRegistered;

        private static System.Action<bool> leaveDone;

        private static bool lootHooked;

        public const string SecretTag = "pt.hmap.secret";

        public const string BornKey = "pt.hmap.born";
        private static bool secretHooked;

        private string affxRaw;
        private HallMapRun.Affx affx;

        /// <summary>
        /// role stored on each spawned mob under MobRole; ArenaTick queues bosses as RoleBoss and
        /// adds as RoleAdd, and only RoleBoss mobs are pulled back or drive the add waves
        /// </summary>
        internal const int RoleMob = 0;
        internal const int RoleElite = 1;
        internal const int RoleBoss = 2;
        internal const int RoleAdd = 3;
        internal const int RoleKeeper = 4;
        internal const int RoleGuard = 5;

        private const string KPending = "hm.pend";

        internal static int StrayCount;

        internal const float StrayReach = 40f;

        internal const float StrayGrace = 10f;

        private float nextFight;

        /// <summary>
        /// the overworld bosses the map calls, in call order - maps read before schema 2 carry one name only,
        /// later ones take the top rooms own roll. empty when the plan has no arena
        /// </summary>
        internal List<string> BossList()
        {
            var m = Map;
            var l = new List<string>();
            // no map, no plan or an arena-less plan gives an empty list
            if (m == null || Plan == null || !Plan.HasArena) return l;

            if (m.SchemaRead < 2)
            {
                // old maps use their stored boss name only if it resolves to a prefab whose
                // Character HallsBosses.Is accepts, and otherwise fall back to the biome boss
                var prefab = !string.IsNullOrEmpty(m.Boss) &&
                    ZNetScene.instance?.GetPrefab(m.Boss)?.GetComponent<Character>() is { } c &&
                    Halls.HallsBosses.Is(c)
                    ? m.Boss
                    : Halls.HallsBosses.MapBoss(m.Biome);
                // a null fallback leaves the list empty
                if (prefab != null) l.Add(prefab);
                return l;
            }

            // from schema 2 the bosses are the top rooms own roll
            var top = Plan.TopRoom;
            // a plan without a top room also gives an empty list
            return top == null ? l : HallMapBossRules.BossesOf(m, top.Id, top.Biome);
        }

        /// <summary>
        /// first boss of the list, or null when there is none
        /// </summary>
        internal string BossPrefab() => BossList().FirstOrDefault();

        /// <summary>
        /// a plan without an arena is won once every combat room is cleared
        /// </summary>
        private void ClearTick()
        {
            var pl = Plan;
            // only arena-less plans in an active run are judged here
            if (pl == null || pl.HasArena || Status != SActive) return;
            // any fight cell that is not detached and not yet cleared keeps the run going;
            // detached cells never block the win
            if (pl.Cells.Any(c => c.Fight && !c.Detached && CellState(c.Index) != CCleared)) return;

            var z = Z;
            // both altar lists are emptied, so after this win AltarAsk answers every member with
            // "training" or "not-earned"
            z.Set(KAlt, "");
            z.Set(KAltGot, "");
            z.Set(KStatus, SWon);
            // the grid-seen time is stamped at the moment of the win
            SetT(KGridSeen, Now);
            ClearMobs();
            Broadcast(FxKind.Message, Vector3.zero, 0f, 6f, "victory:0");
            Plugin.Log?.LogInfo("[Halls/maps] run " + RunId + ": victory without the final fight (top cell empty) - all combat rooms cleared");
        }

        /// <summary>
        /// reads as untouched while there is no plan
        /// </summary>
        private int ArenaState => Plan == null ? CUntouched : CellState(Plan.BossIndex);

        private void ArenaTick(float dt, List<Player> present)
        {
            var pl = Plan;
            if (pl == null) return;
            if (!pl.HasArena)
            {
                ClearTick();
                return;
            }

            var boss = pl.BossIndex;
            var state = CellState(boss);
            // living members among those present; the list is built before the status check and
            // only used below it
            var living = present.Where(p => Living.Contains(p.GetPlayerID())).ToList();
            if (Status != SActive) return;

            if (state == CUntouched)
            {
                // the fight wakes once a living member is well into the arena
                if (!living.Any(p =>
                {
                    var off = Local(p.transform.position) - pl.ArenaAt;
                    return pl.InArena(Local(p.transform.position)) && off.z > 8f;
                })) return;

                var layout = HallMapLayouts.Arena(pl.ArenaBiome);
                var bosses = BossList();
                // the cell is set to fighting before anything is queued, so the next tick takes
                // the fighting branch instead of waking again; the id list and wave counter are
                // reset
                Z.Set(C(boss, "st"), CFighting);
                Z.Set(C(boss, "ids"), "");
                Z.Set(C(boss, "wave"), 0);
                // with no boss to call the run is won at once, and Victory marks the arena cleared
                if (bosses.Count == 0)
                {
                    Plugin.Log?.LogWarning("[Halls/maps] no boss for " + pl.ArenaBiome);
                    Victory();
                    return;
                }

                // bosses stand at the layout's boss anchor, or 40 units forward of ArenaAt when
                // the layout has none
                var at = World(pl.ArenaAt + layout.Anchor("boss", new Vector3(0f, 0f, 40f)));
                for (var n = 0; n < bosses.Count; n++)
                {
                    // the first boss stands on the anchor and the rest on a ring of radius 7 at n
                    // * 360 / max(2, count - 1) + 90 degrees; with 3 bosses, n = 1 sits at 270 and
                    // n = 2 at 450, that is 90
                    var offset = n == 0
                        ? Vector3.zero
                        : Quaternion.Euler(0f, n * 360f / Mathf.Max(2, bosses.Count - 1) + 90f, 0f) * new Vector3(0f, 0f, 7f);
                    Queue(bosses[n], at + offset, boss, RoleBoss, Halls.HallsBosses.NativeOf(bosses[n]), 3f + n * 0.4f, -1);
                }
                // the queued boss count goes under both sp and plan; sp >= 1 is what later allows
                // Victory
                Z.Set(C(boss, "sp"), bosses.Count);
                Z.Set(C(boss, "plan"), bosses.Count);
                // repeated boss names show once in the message and log, joined with "+"
                var names = string.Join("+", bosses.Distinct());
                Fx("sfx_Bonemass_spawn_draugr_start", at);
                Broadcast(FxKind.Sealed, at, 0f, 3f, boss.ToString(CultureInfo.InvariantCulture));
                Broadcast(FxKind.Message, Vector3.zero, 0f, 4f, "boss:" + names);
                Plugin.Log?.LogInfo($"[Halls/maps] {RunId}: boss {names} (lvl {Map?.Level}) awakened");
                return;
            }

            if (state != CFighting) return;

            var me = Player.m_localPlayer;
            // the fighting branch runs only for a local player within 110 units of the point 36
            // units into the arena; headless or far-off peers return here
            if (me == null || Halls.HallsRooms.Flat(me.transform.position, World(pl.ArenaAt + new Vector3(0f, 0f, 36f))) > 110f) return;

            var alive = Alive(boss, true);
            var pending = PendingIn(boss);
            // only mobs tagged RoleBoss count for the pull-back and the health waves
            var bossMobs = Mobs(boss).Where(c => c.m_nview.GetZDO().GetInt(MobRole, 0) == RoleBoss).ToList();

            // bosses pulled out of the arena are put back
            foreach (var mob in bossMobs)
            {
                var local = Local(mob.transform.position);
                // only the mob's owner moves it back, to 40 units into the arena and 0.5 up, and
                // its rigidbody is put to sleep so it does not keep its momentum
                if (!pl.InArena(local) && mob.m_nview.IsOwner())
                {
                    mob.transform.position = World(pl.ArenaAt + new Vector3(0f, 0.5f, 40f));
                    mob.m_body?.Sleep();
                }
            }

            // adds come at two thirds and one third of the weakest bosses health
            var weakest = bossMobs.OrderBy(c => c.GetHealthPercentage()).FirstOrDefault();
            if (weakest != null)
            {
                var wave = Z.GetInt(C(boss, "wave"), 0);
                var hp = weakest.GetHealthPercentage();
                if ((wave == 0 && hp < 0.66f) || (wave == 1 && hp < 0.33f))
                {
                    Z.Set(C(boss, "wave"), wave + 1);
                    var layout = HallMapLayouts.Arena(pl.ArenaBiome);
                    // the random source is seeded from a string of the run id and the wave number,
                    // so each wave draws its own picks
                    var rng = new System.Random(LootDrops.SeedOf(RunId + ":adds:" + wave));
                    var groups = Groups(layout, pl.ArenaAt, new CellCtx { Open = 4, Room = true });
                    // the number of add spots comes from HallsParty.Count with a base of 3, the
                    // party in the boss cell and the halls.party.count tunable
                    var spots = Spots(groups,
                        Halls.HallsParty.Count(3, PartyIn(boss), Halls.HallsDefs.K("halls.party.count")),
                        new List<Vector3> { World(pl.ArenaAt + new Vector3(0f, 0f, 4.5f)) },
                        present, rng);
                    var adds = HallMapSpawns.For(pl.ArenaBiome, RoomType.Armory);
                    for (var i = 0; i < spots.Count; i++)
                        Queue(adds[rng.Next(adds.Length)], spots[i], boss, RoleAdd, 0, 1.3f + i * 0.15f, -1);
                    Broadcast(FxKind.Message, Vector3.zero, 0f, 3f, "boss-call");
                }
            }

            // the fight is won only once at least one spawn was recorded and no boss-cell mob is
            // alive or still pending
            if (alive == 0 && pending == 0 && Z.GetInt(C(boss, "sp"), 0) >= 1) Victory();
        }

        private void Victory()
        {
            var z = Z;
            var pl = Plan;
            // a run that is not active, or has no plan, cannot be won twice
            if (Status != SActive || pl == null) return;

            var boss = pl.BossIndex;
            z.Set(C(boss, "st"), CCleared);

            // the living and those who fell in the arena earn the altar
            var deadAt = DeadAt();
            // living members plus the dead whose recorded death cell is the boss cell; with party
            // A, B, C where B fell in the arena and C in another room, A and B earn the altar
            var earned = Living
                .Concat(Dead.Where(d => deadAt.TryGetValue(d, out var cell) && cell == boss))
                .Distinct()
                .ToList();
            z.Set(KAlt, Join(earned));
            z.Set(KAltGot, "");

            var layout = HallMapLayouts.Arena(pl.ArenaBiome);
            // chest count is 2 + tier capped by the layout's chest anchors; tier 3 with 4 anchors
            // gives 4, tier 0 gives 2
            z.Set(C(boss, "ch"), Mathf.Min(layout.AnchorsOf("chest").Count, 2 + Mathf.Max(0, Tier)));
            z.Set(C(boss, "chm"), 0L);
            z.Set(KStatus, SWon);
            SetT(KGridSeen, Now);
            ClearMobs();
            Broadcast(FxKind.Message, Vector3.zero, 0f, 6f, "victory:" + Tier);
            Fx("sfx_Bonemass_death", World(pl.ArenaAt + new Vector3(0f, 1f, 40f)));
            Plugin.Log?.LogInfo($"[Halls/maps] run {RunId}: victory, tier {Tier}, pair right for {earned.Count}");
        }

        /// <summary>
        /// checks run in order (not won, tier 0 or below, not earned, already claimed), and the
        /// first that fails puts its reason in payload
        /// </summary>
        private bool AltarAsk(long pid, out string payload)
        {
            payload = "";
            if (Status != SWon)
            {
                payload = "not-yet";
                return false;
            }
            if (Tier <= 0)
            {
                payload = "training";
                return false;
            }

            var earned = Ids(Z.GetString(KAlt, ""));
            var got = Ids(Z.GetString(KAltGot, ""));
            if (!earned.Contains(pid))
            {
                payload = "not-earned";
                return false;
            }
            if (got.Contains(pid))
            {
                payload = "done";
                return false;
            }

            // a successful claim adds the id to KAltGot before recording points, so a second ask
            // by the same id gets "done"
            got.Add(pid);
            Z.Set(KAltGot, Join(got));
            Halls.HallsPoints.Record(RunId, Tier, new[] { pid });
            return true;
        }

        /// <summary>
        /// AltarOpen checks earned and not yet claimed without the tier, AltarWoke only earned, and
        /// AltarWaits adds tier &gt; 0
        /// </summary>
        public bool AltarOpen(long pid)
            => Status == SWon && Ids(Z.GetString(KAlt, "")).Contains(pid) && !Ids(Z.GetString(KAltGot, "")).Contains(pid);

        public bool AltarWoke(long pid)
            => Status == SWon && Ids(Z.GetString(KAlt, "")).Contains(pid);

        public bool AltarWaits(long pid)
            => Status == SWon && Tier > 0 && Ids(Z.GetString(KAlt, "")).Contains(pid) && !Ids(Z.GetString(KAltGot, "")).Contains(pid);

        /// <summary>
        /// places the live room items of every cell once per run and records their ids
        /// </summary>
        private void LiveTick()
        {
            var pl = Plan;
            if (pl == null || ZNetScene.instance == null) return;
            // items are placed once per run id; a record already marked with this run's id is left
            // alone
            if (Z.GetString(KLive, "") == RunId) return;

            // items recorded for an earlier run are destroyed before new ones go down
            RemoveLive(Z);
            var ids = new List<string>();
            var placed = 0;
            var counts = new Dictionary<string, int>();

            foreach (var cell in pl.Cells)
            {
                var layout = HallMapLayouts.CellOf(cell);
                var idx = 0;
                // each cell's layout is expanded with its context, and parts whose live prefab
                // does not resolve are skipped
                foreach (var part in HallMapBuilder.PartsFor(layout, cell.Ctx, true))
                {
                    var src = HallMapLive.Prefab(part.Prefab);
                    if (src == null) continue;

                    var go = UnityEngine.Object.Instantiate(src, World(cell.At + part.Pos), Quaternion.Euler(part.Rot));
                    if (part.Scale != Vector3.one) go.transform.localScale = part.Scale;
                    var pick = go.GetComponent<Pickable>();
                    // pickables placed here get a respawn time of zero
                    if (pick != null) pick.m_respawnTimeMinutes = 0f;

                    var view = go.GetComponent<ZNetView>();
                    // only objects with a valid network view are tagged with the run, cell and
                    // per-cell index and recorded
                    if (view == null || !view.IsValid()) continue;
                    var zdo = view.GetZDO();
                    zdo.Set("pt.hmap.live", RunId);
                    zdo.Set("pt.hmap.livecell", cell.Index);
                    zdo.Set("pt.hmap.liveidx", idx++);
                    // ids are written as "user:id", the form RemoveLive parses back
                    ids.Add(zdo.m_uid.UserID.ToString(CultureInfo.InvariantCulture) + ":" + zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture));
                    placed++;
                    counts.TryGetValue(src.name, out var n);
                    counts[src.name] = n + 1;
                }
            }

            foreach (var cell in pl.Cells)
            {
                // the secret items of each cell are tagged with run and cell too, but get no
                // per-cell index
                foreach (var go in SecretLive(cell))
                {
                    var view = go != null ? go.GetComponent<ZNetView>() : null;
                    if (view == null || !view.IsValid()) continue;
                    var zdo = view.GetZDO();
                    zdo.Set("pt.hmap.live", RunId);
                    zdo.Set("pt.hmap.livecell", cell.Index);
                    ids.Add(zdo.m_uid.UserID.ToString(CultureInfo.InvariantCulture) + ":" + zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture));
                    placed++;
                    var name = Utils.GetPrefabName(go);
                    counts.TryGetValue(name, out var n);
                    counts[name] = n + 1;
                }
            }

            // the id list is written before KLive, and KLive is what makes later ticks skip
            // placing
            Z.Set(KLiveIds, string.Join(";", ids));
            Z.Set(KLive, RunId);
            Plugin.Log?.LogInfo($"[Halls/maps] {RunId}: live room items placed - {placed}: {string.Join(", ", counts.Select(kv => kv.Key + " x" + kv.Value))}");
        }

        /// <summary>
        /// number of recorded live item ids, 0 without a record
        /// </summary>
        internal int LiveCount => (Z?.GetString(KLiveIds, "") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Length;

        internal static void RemoveLive(ZDO rec)
        {
            if (rec == null || ZDOMan.instance == null) return;

            foreach (var entry in rec.GetString(KLiveIds, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split(':');
                // entries that are not two parseable numbers are skipped
                if (parts.Length != 2 || !long.TryParse(parts[0], out var user) || !uint.TryParse(parts[1], out var id)) continue;

                var zdo = ZDOMan.instance.GetZDO(new ZDOID(user, id));
                if (zdo == null) continue;

                var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                // the record is taken over before destroying, and objects with a loaded instance
                // go through the scene while the rest lose only their record
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                if (view != null) ZNetScene.instance.Destroy(view.gameObject);
                else ZDOMan.instance.DestroyZDO(zdo);
            }

            // both keys are emptied, so the next LiveTick places again
            rec.Set(KLiveIds, "");
            rec.Set(KLive, "");
        }

        public static float K(string id) => Tunables.Of(id);

        /// <summary>
        /// the hall maps tunable turns the feature on at 0.5 or more
        /// </summary>
        public static bool On => K("halls.maps") >= 0.5f;

        internal static GameObject Prefab => prefab;

        /// <summary>
        /// null when the view is missing or invalid; the properties below then fall back to their
        /// defaults
        /// </summary>
        internal ZDO Z => nview != null && nview.IsValid() ? nview.GetZDO() : null;

        public bool Valid => Z != null;

        public int Status => Z?.GetInt(KStatus, 0) ?? 0;

        /// <summary>
        /// at least 1, even if the stored level is 0 or below
        /// </summary>
        public int Level => Mathf.Max(1, Z?.GetInt(KLvl, 1) ?? 1);

        public Halls.Theme Theme
        {
            get
            {
                var z = Z;
                // without a record the theme reads as Meadows
                if (z == null) return Halls.Theme.Meadows;
                return (Halls.Theme)z.GetInt(KTheme, 0);
            }
        }

        public string GateId => Z?.GetString(KGateId, "") ?? "";

        public string RunId => Z?.GetString(KRun, "") ?? "";

        public string MapId => Z?.GetString(KMapId, "") ?? "";

        public int Seq => Z?.GetInt(KSeq, 0) ?? 0;

        public bool Closed => Z?.GetBool(KClosed, false) ?? false;

        public bool Finishing => Z?.GetBool(KFinish, false) ?? false;

        /// <summary>
        /// a run counts as over once closed or finishing
        /// </summary>
        public bool Over => Closed || Finishing;

        public Vector3 Gate => Z?.GetVec3(KGate, Vector3.zero) ?? Vector3.zero;

        public bool HasRun => Status == SReady || Status == SActive || Status == SWon || Status == SFailed;

        public HallMap Map
        {
            get
            {
                var raw = Z?.GetString(KMap, "") ?? "";
                // decoding only happens when the stored string differs from the cached one, and
                // the plan is rebuilt with it; a map that fails to decode leaves the plan null
                if (raw != mapRaw)
                {
                    mapRaw = raw;
                    map = HallMap.Decode(raw);
                    plan = map != null ? HallMapPlan.Of(map) : null;
                }
                return map;
            }
        }

        public HallMapPlan Plan
        {
            get
            {
                // reading Map refreshes the cache, so the plan always matches the current map
                // string
                _ = Map;
                return plan;
            }
        }

        /// <summary>
        /// tier comes from the map's level, or the run's level when no map decodes
        /// </summary>
        public int Tier => Halls.HallsDefs.TierOf(Map?.Level ?? Level);

        public static List<long> Ids(string s) => Halls.HallsRun.Ids(s);

        private static string Join(IEnumerable<long> l)
            => string.Join(",", l.Select(x => x.ToString(CultureInfo.InvariantCulture)));

        public List<long> Party => Ids(Z?.GetString(KParty, ""));

        public List<long> Dead => Ids(Z?.GetString(KDead, ""));

        public List<long> Quit => Ids(Z?.GetString(KQuit, ""));

        public List<long> Living
        {
            get
            {
                var dead = Dead;
                var quit = Quit;
                return Party.Where(x => !dead.Contains(x) && !quit.Contains(x)).ToList();
            }
        }

        public static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

        /// <summary>
        /// stored milliseconds back to seconds; SetT turns 2.5 s into 2500 and drops any fraction
        /// of a millisecond
        /// </summary>
        internal double T(string key) => (Z?.GetLong(key, 0L) ?? 0L) / 1000d;

        internal void SetT(string key, double v) => Z?.Set(key, (long)(v * 1000d));

        /// <summary>
        /// cell 3 with key "st" gives "hm.c3.st"
        /// </summary>
        internal string C(int cell, string key) => "hm.c" + cell.ToString() + "." + key;

        public int CellState(int cell) => Z?.GetInt(C(cell, "st"), 0) ?? 0;

        private long Mask(string key) => Z.GetLong(key, 0L);

        /// <summary>
        /// claims bit i (0 to 62) of a long mask once; with mask 0b101, i = 1 sets it to 0b111 and
        /// returns true, and i = 2 returns false; a valid record is required
        /// </summary>
        internal bool TakeBit(string key, int i)
        {
            var mask = Mask(key);
            if (i < 0 || i > 62 || (mask & (1L << i)) != 0L) return false;
            Z.Set(key, mask | (1L << i));
            return true;
        }

        public bool Bit(string key, int i) => Z != null && i >= 0 && i <= 62 && (Mask(key) & (1L << i)) != 0L;

        public Vector3 Root
        {
            get
            {
                var z = Z;
                // the slot stored on the record wins, otherwise the position the object had in
                // Awake
                return z == null ? slotAtBirth : z.GetVec3(KSlot, slotAtBirth);
            }
        }

        public Vector3 World(Vector3 local) => Root + local;

        public Vector3 Local(Vector3 world) => world - Root;

        public bool Inside(Vector3 p)
        {
            // a point must be at least 3000 high and within 60 of the slot's height, so with the
            // slot at y 4400, 4450 passes and 4470 does not
            if (p.y < 3000f || Mathf.Abs(p.y - Root.y) > 60f) return false;
            var l = Local(p);
            return Mathf.Abs(l.x) < ReachX && l.z > -ReachZBack && l.z < ReachZFront;
        }

        public bool InLobby(Vector3 p) => Inside(p) && InLobbyLocal(Local(p));

        /// <summary>
        /// lobby test in coordinates taken relative to the lobby position
        /// </summary>
        private static bool InLobbyLocal(Vector3 l) => HallMapPlan.InHall(l - HallMapPlan.Lobby);

        public bool InGrid(Vector3 p) => Inside(p) && Plan != null && Plan.InGrid(Local(p));

        public PlacedCell CellAt(Vector3 p) => Plan?.CellAt(Local(p));

        /// <summary>
        /// the newest run whose footprint holds the point
        /// </summary>
        public static HallMapRun At(Vector3 p)
        {
            HallMapRun best = null;
            foreach (var run in Runs)
            {
                if (run == null || !run.Valid || !run.Inside(p)) continue;
                // when footprints overlap, the run with the latest made time wins
                if (best == null || run.T(KMade) > best.T(KMade)) best = run;
            }
            return best;
        }

        public static HallMapRun Mine => Player.m_localPlayer != null ? At(Player.m_localPlayer.transform.position) : null;

        public List<Player> Present()
        {
            var list = new List<Player>();
            foreach (var p in Player.GetAllPlayers())
                if (p != null && !p.IsDead() && Inside(p.transform.position)) list.Add(p);
            return list;
        }

        public List<Player> LivingPresent()
        {
            var living = Living;
            return Present().Where(p => living.Contains(p.GetPlayerID())).ToList();
        }

        private static bool Headless => ZNet.instance != null && ZNet.instance.IsDedicated();

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            slotAtBirth = transform.position;
            // the birth position is kept even when there is no record yet, but RPCs, the run list
            // and the tick only start with one
            if (nview == null || nview.GetZDO() == null) return;

            nview.Register<ZPackage>(AskRpc, OnAsk);
            nview.Register<ZPackage>(ReplyRpc, OnReply);
            nview.Register<ZPackage>(FxRpc, OnFx);
            nview.Register<Vector3, Vector3>(ReachRpc, OnReach);
            Runs.Add(this);

            // creature levels in a 330 radius centred 115 units forward take the map's level, or
            // the run level, and 0 once the record is gone
            levelArea = CreatureLevels.AddInteriorArea(Root + new Vector3(0f, 0f, 115f), 330f,
                () => Valid ? Map?.Level ?? Level : 0);
            // a random first delay of 0.1 to 0.3 s keeps several runs from ticking on the same
            // frame
            InvokeRepeating("Tick", UnityEngine.Random.Range(0.1f, 0.3f), 0.25f);
        }

        private void OnDestroy()
        {
            // leaves the run list and drops the level area before the slot and scene objects are
            // let go
            Runs.Remove(this);
            CreatureLevels.RemoveArea(levelArea);
            KeepSlot();
            TearDown();
        }
    }
}
