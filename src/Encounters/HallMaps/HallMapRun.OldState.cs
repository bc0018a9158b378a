/*
 * Runs one hall map in the sky and keeps all of its shared state in the run's ZDO, under the hm.*
 * keys and per-cell keys built by C(). Status moves through the S* codes and each cell through the
 * C* codes. Maps with an arena are won by the boss fight in ArenaTick, which wakes the bosses,
 * spawns adds as the boss loses health, and calls Victory. Maps without an arena are won in
 * ClearTick once every fight cell is cleared. The altar methods then read and update the lists of
 * players who earned or already claimed a reward, while LiveTick places each run's room objects
 * once and RemoveLive removes them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>
    /// Забег по карте.
    /// </summary>
    public partial class HallMapRun : MonoBehaviour
    {
        public const string PrefabId = "PoV_HallMapRun";

        public const float Lift = 4400f;

        /// <summary>
        /// Run status codes stored under KStatus; Status reads 0 (SLobby) when there is no ZDO, and
        /// HasRun is true only for SReady through SFailed.
        /// </summary>
        public const int SLobby = 0, SLaunching = 1, SReady = 2, SActive = 3, SWon = 4, SFailed = 5, SClosed = 6;
        /// <summary>
        /// Per-cell states stored under C(cell, "st"), where a missing key reads as CUntouched;
        /// ArenaTick moves the boss cell from untouched to fighting to cleared.
        /// </summary>
        public const int CUntouched = 0, CFighting = 1, CCleared = 2;

        // --- Схема ZDO ---
        internal const string KLive    = "hm.live";
        /// <summary>
        /// Holds a ";"-joined list of "user:id" ZDOID pairs for the placed room objects, while
        /// KLive holds the RunId they were placed for.
        /// </summary>
        internal const string KLiveIds = "hm.livel";
        internal const string KV       = "hm.v";
        internal const string KSlot    = "hm.slot";
        internal const string KGate    = "hm.gate";
        internal const string KGateId  = "hm.gateid";
        internal const string KTheme   = "hm.theme";
        internal const string KLvl     = "hm.lvl";   // уровень карты
        internal const string KStatus  = "hm.status";
        internal const string KMap     = "hm.map";
        internal const string KMapId   = "hm.mapid";
        internal const string KRun     = "hm.run";
        internal const string KSeq     = "hm.seq";
        internal const string KParty   = "hm.party";
        internal const string KNames   = "hm.names";
        internal const string KDead    = "hm.dead";
        internal const string KQuit    = "hm.quit";
        internal const string KDeadAt  = "hm.deadat";
        internal const string KMade    = "hm.made";
        internal const string KSeen    = "hm.seen";
        internal const string KLaunchAt= "hm.launchat";
        internal const string KStart   = "hm.start";
        internal const string KEnded   = "hm.ended";
        internal const string KClosed  = "hm.closed";
        internal const string KFinish  = "hm.finish";
        internal const string KFinishT = "hm.finisht";
        /// <summary>
        /// KAlt holds the comma-joined ids of players who earned the altar reward, and KAltGot
        /// holds those who already claimed it.
        /// </summary>
        internal const string KAlt     = "hm.alt";
        internal const string KAltGot  = "hm.altgot";
        internal const string KGridSeen= "hm.gridseen";
        internal const string KDoor    = "hm.door";
        internal const string KDoorT   = "hm.doort";
        internal const string KWonOpen = "hm.wonopen";
        internal const string KWriter  = "hm.wpid";
        internal const string KWriterT = "hm.wt";

        /// <summary>
        /// Keys written on mob ZDOs; ArenaTick reads MobRole with RoleMob as the default to pick
        /// out bosses.
        /// </summary>
        public const string MobRun = "pt.hmap.run", MobCell = "pt.hmap.cell", MobRole = "pt.hmap.role", MobSlot = "pt.hmap.slot";

        /// <summary>
        /// Assigned in Awake; while it is missing or invalid, Z returns null and every state
        /// accessor falls back to its default.
        /// </summary>
        internal ZNetView nview;
        object levelArea;
        static GameObject prefab;
        static Transform shelf;

        // --- Кэш карты: ZDO декодируется раз, пока строка не сменилась ---
        string mapRaw;
        HallMap map;
        /// <summary>
        /// Rebuilt together with map in the Map getter, and null whenever the decoded map is null.
        /// </summary>
        HallMapPlan plan;

        /// <summary>
        /// The transform position at Awake, which Root uses until the ZDO carries KSlot.
        /// </summary>
        Vector3 slotAtBirth;

        #region Funnel (как в HallsRun, локальные константы)

        /// <summary>
        /// Inside accepts local x within ±320 and local z between -130 and 360 of Root.
        /// </summary>
        public const float ReachX = 320f, ReachZBack = 130f, ReachZFront = 360f;

        float lastTick;
        #endregion

        const double WriterHold = 3.0, WriterStampEvery = 1.0;
        double writerStamped;

        internal static bool NoReach;
        private const float ReachRange = 190f, ReachHold = 3f;
        private const string ReachRpc = "PoV_HMapReach";
        Vector3 reachLo, reachHi;
        float reachUntil, nextFold;

        public const int DShut = 0, DOpening = 1, DOpen = 2, DClosing = 3;
        public const float DoorOpenTime = 7f, DoorCloseTime = 4.5f;

        internal static bool HoldDoor;

        const double EmptyGrace = 2d, FinishWait = 20d;
        const string AskRpc = "PoV_HMapAsk", ReplyRpc = "PoV_HMapReply";
        const string FxRpc = "PoV_HMapFx";
        long nextTicket = 0;
        static float nextWatch;

        static ZNet gridSeenNet;
        internal static bool NoServerFinish;

        GameObject slotGo, lobbySet, lobbyProps, gridRoot, env;
        GameObject arenaGo, arenaProps;
        EnvZone envZone;
        string arenaKey;
        internal int gridCells;
        internal bool gridBuilt;
        public int BuildParts, BuildFrames;
        public double BuildMs, BuildWall;

        Vector3 rootSeen;
        float nextCull;

        float nextProps;
        internal static float lastInside;
        internal static HallMapRun lastRun;
        HallMapProp lobbyAltar;
        float nextAltar;

        Player passer;

        static Material veilMat, mineMat;
        float nextMine;

        float nextKeep, nextRefuse;

        float nextBring;

        (Dest, float)? move;

        internal const int GraveStride = 9;
        internal const int GravePartySeats = 6;
        const uint ServerLead = 64u;
        const string LeaveRpc = "PoV_HMapLeave";
        const string LeftRpc = "PoV_HMapLeft";
        static ZRoutedRpc leaveRegistered;
        static Action<bool> leaveDone;
        static bool lootHooked;
        string affxRaw;
        Affx affx;

        /// <summary>
        /// Role codes written to a mob's MobRole; ArenaTick queues bosses as RoleBoss and wave
        /// spawns as RoleAdd.
        /// </summary>
        internal const int RoleMob = 0, RoleElite = 1, RoleBoss = 2, RoleAdd = 3, RoleKeeper = 4, RoleGuard = 5;

        const string KPending = "hm.pend";

        internal static int StrayCount;

        internal const float StrayReach = 40f, StrayGrace = 10f;

        float nextFight;

        #region Boss list
        /// <summary>
        /// Returns an empty list when there is no map, no plan or no arena, so callers treat a
        /// count of zero as "no boss".
        /// </summary>
        internal List<string> BossList()
        {
            HallMap m = Map;
            var list = new List<string>();
            if (m == null || Plan == null || !Plan.HasArena)
            {
                return list;
            }
            // For schema below 2, the stored Boss is kept only if its prefab has a Character that
            // HallsBosses.Is accepts; otherwise the biome default is used, and a null default
            // leaves the list empty.
            if (m.SchemaRead < 2)
            {
                Character c = string.IsNullOrEmpty(m.Boss) ? null : ZNetScene.instance?.GetPrefab(m.Boss)?.GetComponent<Character>();
                string boss = c != null && HallsBosses.Is(c) ? m.Boss : HallsBosses.MapBoss(m.Biome);
                if (boss != null)
                {
                    list.Add(boss);
                }
                return list;
            }
            // For newer schemas the bosses come from the rules for the plan's top room, using that
            // room's id and biome.
            RoomDef top = Plan.TopRoom;
            if (top == null)
            {
                return list;
            }
            return HallMapBossRules.BossesOf(m, top.Id, top.Biome);
        }

        /// <summary>
        /// The first boss in the list, or null when the list is empty.
        /// </summary>
        internal string BossPrefab()
        {
            return BossList().FirstOrDefault();
        }
        #endregion

        #region Contents
        /// <summary>
        /// Win path for plans without an arena: while the run is active and no Fight cell is left
        /// uncleared, the run is won; a plan with no Fight cells wins on the first active tick.
        /// </summary>
        void ClearTick()
        {
            var pl = Plan;
            if (pl == null || pl.HasArena || Status != SActive)
            {
                return;
            }
            if (pl.Cells.Any(c => c.Fight && CellState(c.Index) != CCleared))
            {
                return;
            }
            var z = Z;
            // KAlt is left empty on this path, so AltarAsk answers "not-earned" to every player.
            z.Set(KAlt, "");
            z.Set(KAltGot, "");
            z.Set(KStatus, SWon);
            SetT(KGridSeen, Now);
            ClearMobs();
            Broadcast(FxKind.Message, Vector3.zero, 0f, 6f, "victory:0");
            Plugin.Log?.LogInfo("[Чертоги/карты] забег " + RunId + ": победа без финального боя (верхняя клетка пуста) - все боевые комнаты зачищены");
        }
        #endregion

        #region Arena and boss (writer side of Main)
        int ArenaState { get { return Plan != null ? CellState(Plan.BossIndex) : CUntouched; } }

        /// <summary>
        /// Writer-side arena step. An untouched boss cell wakes when a living party member steps
        /// into the arena, and a fighting cell is driven to victory when its mobs are gone.
        /// </summary>
        void ArenaTick(float dt, List<Player> present)
        {
            var pl = Plan;
            if (pl == null) return;
            // Arena-less plans hand off to ClearTick before the arena-specific checks.
            if (!pl.HasArena) { ClearTick(); return; }
            int cell = pl.BossIndex;
            int state = CellState(cell);
            var players = present.Where(p => Living.Contains(p.GetPlayerID())).ToList();
            if (Status != SActive) return;
            if (state == CUntouched)
            {
                // Wakes only when some living present player is both inside the arena and more
                // than 8 units past ArenaAt along z.
                if (!players.Any(p => { var l = Local(p.transform.position) - pl.ArenaAt; return pl.InArena(Local(p.transform.position)) && l.z > 8f; }))
                {
                    return;
                }
                var lay = HallMapLayouts.Arena(pl.ArenaBiome);
                var bosses = BossList();
                // The cell is marked fighting before the boss check, so later ticks take the fight
                // branch; with no bosses Victory runs at once, since Status is still SActive.
                Z.Set(C(cell, "st"), CFighting);
                Z.Set(C(cell, "ids"), "");
                Z.Set(C(cell, "wave"), 0);
                if (bosses.Count == 0)
                {
                    Plugin.Log?.LogWarning("[Чертоги/карты] нет босса для " + pl.ArenaBiome);
                    Victory();
                    return;
                }
                Vector3 bossAt = World(pl.ArenaAt + lay.Anchor("boss", new Vector3(0f, 0f, 40f)));
                for (int i = 0; i < bosses.Count; i++)
                {
                    // The first boss sits on the anchor and the others on a 7-unit ring at
                    // i*360/max(2, count-1)+90 degrees; with 3 bosses, i=1 gets 270° and i=2 gets
                    // 450°, which is 90°, so the two flank the first.
                    Vector3 off = i == 0 ? Vector3.zero : Quaternion.Euler(0f, i * 360f / Mathf.Max(2, bosses.Count - 1) + 90f, 0f) * new Vector3(0f, 0f, 7f);
                    // The float passed to Queue grows by 0.4 per boss: 3, 3.4, 3.8 and so on.
                    Queue(bosses[i], bossAt + off, cell, RoleBoss, HallsBosses.NativeOf(bosses[i]), 3f + i * 0.4f, -1);
                }
                // "sp" records how many bosses were queued; the victory check needs it to be at
                // least 1, so a cell that never spawned cannot be won by an empty count.
                Z.Set(C(cell, "sp"), bosses.Count);
                Z.Set(C(cell, "plan"), bosses.Count);
                // Distinct makes duplicate bosses appear once in the "+"-joined name sent to
                // clients.
                string names = string.Join("+", bosses.Distinct());
                Fx("sfx_Bonemass_spawn_draugr_start", bossAt);
                Broadcast(FxKind.Sealed, bossAt, 0f, 3f, cell.ToString(CultureInfo.InvariantCulture));
                Broadcast(FxKind.Message, Vector3.zero, 0f, 4f, "boss:" + names);
                Plugin.Log?.LogInfo(string.Format("[Чертоги/карты] {0}: босс {1} (ур. {2}) пробуждён", RunId, names, Map?.Level));
                return;
            }
            if (state != CFighting) return;
            var c0 = Player.m_localPlayer;
            // The fight branch runs only on a peer whose local player is within 110 flat units of
            // the arena point at z 36; with no local player, as on a dedicated server, it returns
            // here.
            if (c0 == null || HallsRooms.Flat(c0.transform.position, World(pl.ArenaAt + new Vector3(0f, 0f, 36f))) > 110f) return;
            int living = Alive(cell, true);
            int pending = PendingIn(cell);
            var nativeBosses = Mobs(cell).Where(m => m.m_nview.GetZDO().GetInt(MobRole, RoleMob) == RoleBoss).ToList();
            foreach (var b in nativeBosses)
            {
                Vector3 l = Local(b.transform.position);
                // Only the owning peer pulls a boss that left the arena back to z 40 and puts its
                // rigidbody to sleep.
                if (pl.InArena(l) || !b.m_nview.IsOwner()) continue;
                b.transform.position = World(pl.ArenaAt + new Vector3(0f, 0.5f, 40f));
                var br = b.m_body;
                br?.Sleep();
            }
            // The boss with the lowest health fraction drives the add waves.
            var boss = nativeBosses.OrderBy(c => c.GetHealthPercentage()).FirstOrDefault();
            if (boss != null)
            {
                int wave = Z.GetInt(C(cell, "wave"), 0);
                float last = boss.GetHealthPercentage();
                // Wave 0 triggers below 66% and wave 1 below 33%, one wave per tick and two at
                // most; a boss falling from 70% to 30% at once gets wave 1 this tick and wave 2 on
                // the next.
                if ((wave == 0 && last < 0.66f) || (wave == 1 && last < 0.33f))
                {
                    Z.Set(C(cell, "wave"), wave + 1);
                    var lay = HallMapLayouts.Arena(pl.ArenaBiome);
                    // Seeded from RunId and the wave number, so each wave draws the same spots and
                    // prefabs for the same run.
                    var rng = new System.Random(LootDrops.SeedOf(RunId + ":adds:" + wave));
                    var groups = Groups(lay, pl.ArenaAt, new CellCtx { Open = 4, Room = true });
                    var spots = Spots(groups, HallsParty.Count(3, PartyIn(cell), HallsDefs.K("halls.party.count")), new List<Vector3> { World(pl.ArenaAt + new Vector3(0f, 0f, 4.5f)) }, present, rng);
                    // Adds are drawn from the arena biome's Armory spawn list.
                    string[] mins = HallMapSpawns.For(pl.ArenaBiome, RoomType.Armory);
                    for (int i = 0; i < spots.Count; i++)
                    {
                        Queue(mins[rng.Next(mins.Length)], spots[i], cell, RoleAdd, 0, 1.3f + i * 0.15f, -1);
                    }
                    Broadcast(FxKind.Message, Vector3.zero, 0f, 3f, "boss-call");
                }
            }
            // Won only when no mob is alive, none are pending, and at least one boss was queued.
            if (living == 0 && pending == 0 && Z.GetInt(C(cell, "sp"), 0) >= 1)
            {
                Victory();
            }
        }

        /// <summary>
        /// Does nothing unless the run is active, so repeated calls after a win have no effect.
        /// </summary>
        void Victory()
        {
            var z = Z;
            if (Status != SActive)
            {
                return;
            }
            var pl = Plan;
            if (pl == null) return;
            int cell = pl.BossIndex;
            z.Set(C(cell, "st"), CCleared);
            var deadAt = DeadAt();
            // Earners are the living party plus dead members whose recorded death cell is the boss
            // cell; Distinct removes repeats.
            var alive = Living.Concat(Dead.Where(d => deadAt.TryGetValue(d, out var c) && c == cell)).Distinct().ToList();
            z.Set(KAlt, Join(alive));
            z.Set(KAltGot, "");
            var lay = HallMapLayouts.Arena(pl.ArenaBiome);
            // Chest count is the smaller of the layout's chest anchors and 2 + max(0, Tier); Tier
            // 3 with 4 anchors gives min(4, 5) = 4.
            z.Set(C(cell, "ch"), Mathf.Min(lay.AnchorsOf("chest").Count, 2 + Mathf.Max(0, Tier)));
            // Written as a long so TakeBit and Bit can use it as a bit mask, starting with no bits
            // taken.
            z.Set(C(cell, "chm"), 0L);
            z.Set(KStatus, SWon);
            SetT(KGridSeen, Now);
            ClearMobs();
            Broadcast(FxKind.Message, Vector3.zero, 0f, 6f, "victory:" + Tier);
            Fx("sfx_Bonemass_death", World(pl.ArenaAt + new Vector3(0f, 1f, 40f)));
            Plugin.Log?.LogInfo(string.Format("[Чертоги/карты] забег {0}: победа, ступень {1}, право на пару у {2}", RunId, Tier, alive.Count));
        }
        #endregion

        #region Altar: кому положена пара
        /// <summary>
        /// The checks run in order won, tier, earned, claimed, and payload names the first one that
        /// fails; on success the id is added to KAltGot and points are recorded, so a second ask
        /// for the same player returns "done".
        /// </summary>
        bool AltarAsk(long pid, out string payload)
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
            var alive = Ids(Z.GetString(KAlt, ""));
            var got = Ids(Z.GetString(KAltGot, ""));
            if (!alive.Contains(pid))
            {
                payload = "not-earned";
                return false;
            }
            if (got.Contains(pid))
            {
                payload = "done";
                return false;
            }
            got.Add(pid);
            Z.Set(KAltGot, Join(got));
            HallsPoints.Record(RunId, Tier, new long[] { pid });
            return true;
        }

        /// <summary>
        /// Unlike AltarWaits, this does not check Tier, so it can be true for a tier-0 run whose
        /// ask would answer "training".
        /// </summary>
        public bool AltarOpen(long pid)
        {
            return Status == SWon && Ids(Z.GetString(KAlt, "")).Contains(pid) && !Ids(Z.GetString(KAltGot, "")).Contains(pid);
        }

        /// <summary>
        /// True for earners even after they claimed.
        /// </summary>
        public bool AltarWoke(long pid)
        {
            return Status == SWon && Ids(Z.GetString(KAlt, "")).Contains(pid);
        }

        public bool AltarWaits(long pid)
        {
            return Status == SWon && Tier > 0 && Ids(Z.GetString(KAlt, "")).Contains(pid) && !Ids(Z.GetString(KAltGot, "")).Contains(pid);
        }
        #endregion

        #region Живые вещи комнат
        /// <summary>
        /// Runs once per run id: if KLive already equals RunId it returns; otherwise objects left
        /// from an earlier run are removed first and every cell's live parts are placed again.
        /// </summary>
        void LiveTick()
        {
            var pl = Plan;
            if (pl == null || ZNetScene.instance == null)
            {
                return;
            }
            if (Z.GetString(KLive, "") == RunId)
            {
                return;
            }
            RemoveLive(Z);
            var ids = new List<string>();
            int count = 0;
            var byName = new Dictionary<string, int>();
            foreach (PlacedCell cell in pl.Cells)
            {
                Layout lay = HallMapLayouts.CellOf(cell);
                int idx = 0;
                foreach (Layout.Part part in HallMapBuilder.PartsFor(lay, cell.Ctx, true))
                {
                    // Parts with no live prefab are skipped and give no object.
                    GameObject src = HallMapLive.Prefab(part.Prefab);
                    if (src == null)
                    {
                        continue;
                    }
                    GameObject go = Instantiate(src, World(cell.At + part.Pos), Quaternion.Euler(part.Rot));
                    if (part.Scale != Vector3.one)
                    {
                        go.transform.localScale = part.Scale;
                    }
                    var pick = go.GetComponent<Pickable>();
                    if (pick != null)
                    {
                        // Pickables get a respawn time of zero.
                        pick.m_respawnTimeMinutes = 0f;
                    }
                    var nv = go.GetComponent<ZNetView>();
                    // Objects without a valid ZNetView are not tagged or listed, so RemoveLive
                    // cannot find them.
                    if (nv == null || !nv.IsValid())
                    {
                        continue;
                    }
                    ZDO zdo = nv.GetZDO();
                    zdo.Set("pt.hmap.live", RunId);
                    zdo.Set("pt.hmap.livecell", cell.Index);
                    zdo.Set("pt.hmap.liveidx", idx++);
                    // Written as "user:id", the form RemoveLive parses back into a ZDOID.
                    ids.Add(zdo.m_uid.UserID.ToString(CultureInfo.InvariantCulture) + ":" + zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture));
                    count++;
                    byName.TryGetValue(src.name, out int n);
                    byName[src.name] = n + 1;
                }
            }
            // The id list is written before the KLive marker that makes later ticks skip
            // placement.
            Z.Set(KLiveIds, string.Join(";", ids));
            Z.Set(KLive, RunId);
            Plugin.Log?.LogInfo(string.Format("[Чертоги/карты] {0}: живые вещи комнат поставлены - {1}: {2}", RunId, count,
                string.Join(", ", byName.Select(kv => kv.Key + " x" + kv.Value))));
        }

        /// <summary>
        /// Counts the stored entries; reads 0 when there is no ZDO.
        /// </summary>
        internal int LiveCount
        {
            get
            {
                return (Z?.GetString(KLiveIds, "") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Length;
            }
        }

        /// <summary>
        /// Static and given a ZDO, so a run record can be cleaned without its component; malformed
        /// or unknown entries are skipped, and the peer takes ownership before it destroys each
        /// one.
        /// </summary>
        internal static void RemoveLive(ZDO rec)
        {
            if (rec == null || ZDOMan.instance == null)
            {
                return;
            }
            foreach (string entry in rec.GetString(KLiveIds, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(':');
                if (parts.Length != 2 || !long.TryParse(parts[0], out long user) || !uint.TryParse(parts[1], out uint id))
                {
                    continue;
                }
                ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(user, id));
                if (zdo == null)
                {
                    continue;
                }
                ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                if (!zdo.IsOwner())
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                }
                // A loaded instance is destroyed through the scene, and an unloaded one by
                // destroying its ZDO directly.
                if (view != null)
                {
                    ZNetScene.instance.Destroy(view.gameObject);
                }
                else
                {
                    ZDOMan.instance.DestroyZDO(zdo);
                }
            }
            // Clearing both keys lets LiveTick place the objects again.
            rec.Set(KLiveIds, "");
            rec.Set(KLive, "");
        }
        #endregion

        #region ZDO
        public static float K(string id)
        {
            return Tunables.Of(id);
        }

        /// <summary>
        /// Maps are on when the tunable is at least 0.5.
        /// </summary>
        public static bool On
        {
            get
            {
                return K("halls.maps") >= 0.5f;
            }
        }

        internal static GameObject Prefab
        {
            get
            {
                return prefab;
            }
        }

        internal ZDO Z
        {
            get
            {
                if (nview != null && nview.IsValid())
                {
                    return nview.GetZDO();
                }
                return null;
            }
        }

        public bool Valid { get { return Z != null; } }
        public int Status { get { return Z != null ? Z.GetInt(KStatus, 0) : 0; } }
        /// <summary>
        /// Never below 1, even if the stored level is 0 or negative.
        /// </summary>
        public int Level { get { return Mathf.Max(1, Z != null ? Z.GetInt(KLvl, 1) : 1); } }
        public Theme Theme { get { var z = Z; return z != null ? (Theme)z.GetInt(KTheme, 0) : Theme.Meadows; } }
        public string GateId { get { return Z != null ? Z.GetString(KGateId, "") : ""; } }
        public string RunId { get { return Z != null ? Z.GetString(KRun, "") : ""; } }
        public string MapId { get { return Z != null ? Z.GetString(KMapId, "") : ""; } }
        public int Seq { get { return Z != null ? Z.GetInt(KSeq, 0) : 0; } }
        public bool Closed { get { return Z != null && Z.GetBool(KClosed, false); } }
        public bool Finishing { get { return Z != null && Z.GetBool(KFinish, false); } }
        public bool Over { get { return Closed || Finishing; } }
        public Vector3 Gate { get { return Z != null ? Z.GetVec3(KGate, Vector3.zero) : Vector3.zero; } }
        public bool HasRun { get { return Status == SReady || Status == SActive || Status == SWon || Status == SFailed; } }

        /// <summary>
        /// Decodes only when the raw string differs from the last one seen, including the first
        /// read, and rebuilds the plan at the same time.
        /// </summary>
        public HallMap Map
        {
            get
            {
                string s = Z != null ? Z.GetString(KMap, "") : "";
                if (s != mapRaw) { mapRaw = s; map = HallMap.Decode(s); plan = map != null ? HallMapPlan.Of(map) : null; }
                return map;
            }
        }

        /// <summary>
        /// Reading Map first refreshes the cached plan.
        /// </summary>
        public HallMapPlan Plan { get { var _ = Map; return plan; } }
        /// <summary>
        /// Uses the decoded map's level when there is one, otherwise the ZDO level.
        /// </summary>
        public int Tier { get { return HallsDefs.TierOf(Map != null ? Map.Level : Level); } }

        public static List<long> Ids(string s) { return HallsRun.Ids(s); }
        static string Join(IEnumerable<long> l)
        {
            return string.Join(",", l.Select(x => x.ToString(CultureInfo.InvariantCulture)));
        }

        public List<long> Party { get { return Ids(Z != null ? Z.GetString(KParty, "") : ""); } }
        public List<long> Dead { get { return Ids(Z != null ? Z.GetString(KDead, "") : ""); } }
        public List<long> Quit { get { return Ids(Z != null ? Z.GetString(KQuit, "") : ""); } }

        /// <summary> Не умершие и не сдавшиеся. </summary>
        public List<long> Living { get { var d = Dead; var q = Quit; return Party.Where(x => !d.Contains(x) && !q.Contains(x)).ToList(); } }

        /// <summary>
        /// Network time when ZNet exists, otherwise local Unity time.
        /// </summary>
        public static double Now { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; } }
        /// <summary>
        /// Times are kept as whole milliseconds in a long; 12.3456 s is stored as 12345 and read
        /// back as 12.345.
        /// </summary>
        internal double T(string key) { return (Z != null ? Z.GetLong(key, 0L) : 0L) / 1000.0; }
        internal void SetT(string key, double v) { if (Z != null) Z.Set(key, (long)(v * 1000.0)); }

        #region The room: cells over one floor
        /// <summary>
        /// For example C(3, "st") gives "hm.c3.st".
        /// </summary>
        internal string C(int cell, string key) { return "hm.c" + cell.ToString() + "." + key; }
        public int CellState(int cell) { return Z != null ? Z.GetInt(C(cell, "st"), 0) : 0; }
        long Mask(string key) { return Z.GetLong(key, 0L); }
        /// <summary>
        /// Sets bit i and returns true only the first time; bits 0 to 62 are allowed, so the sign
        /// bit is never used. Mask 5 (bits 0 and 2) with i=1 becomes 7 and returns true, and a
        /// repeat returns false. It needs a valid ZDO.
        /// </summary>
        internal bool TakeBit(string key, int i)
        {
            long m = Mask(key);
            if (i < 0 || i > 62 || (m & (1L << i)) != 0) return false;
            Z.Set(key, m | (1L << i));
            return true;
        }
        public bool Bit(string key, int i)
        {
            return Z != null && i >= 0 && i <= 62 && (Mask(key) & (1L << i)) != 0;
        }
        #endregion
        #endregion

        #region Где сейчас запись
        /// <summary>
        /// The run's world origin, read from KSlot with slotAtBirth as the fallback.
        /// </summary>
        public Vector3 Root { get { var z = Z; return z != null ? z.GetVec3(KSlot, slotAtBirth) : slotAtBirth; } }
        public Vector3 World(Vector3 local) { return Root + local; }
        public Vector3 Local(Vector3 world) { return world - Root; }

        /// <summary>
        /// Rejects points below y 3000 or more than 60 units above or below Root before the
        /// horizontal box check.
        /// </summary>
        public bool Inside(Vector3 p)
        {
            if (p.y < 3000f || Mathf.Abs(p.y - Root.y) > 60f)
            {
                return false;
            }
            Vector3 l = Local(p);
            return Mathf.Abs(l.x) < ReachX && l.z > -ReachZBack && l.z < ReachZFront;
        }

        public bool InLobby(Vector3 p)
        {
            return Inside(p) && InLobbyLocal(Local(p));
        }

        static bool InLobbyLocal(Vector3 l)
        {
            return HallMapPlan.InHall(l - HallMapPlan.Lobby);
        }

        public bool InGrid(Vector3 p)
        {
            return Inside(p) && Plan != null && Plan.InGrid(Local(p));
        }

        /// <summary> В какой-то ячейке и в какой именно. </summary>
        public PlacedCell CellAt(Vector3 p)
        {
            var pl = Plan;
            return pl != null ? pl.CellAt(Local(p)) : null;
        }

        /// <summary>
        /// Among valid runs containing p, picks the one with the latest KMade time; null when none
        /// contains p.
        /// </summary>
        public static HallMapRun At(Vector3 p)
        {
            HallMapRun best = null;
            foreach (var r in Runs)
            {
                if (r == null || !r.Valid || !r.Inside(p))
                {
                    continue;
                }
                if (best == null || r.T(KMade) > best.T(KMade))
                {
                    best = r;
                }
            }
            return best;
        }

        public static HallMapRun Mine
        {
            get
            {
                return Player.m_localPlayer != null ? At(Player.m_localPlayer.transform.position) : null;
            }
        }

        /// <summary>
        /// Lists players who are not dead and whose position is inside the run box; LivingPresent
        /// further keeps only Living ids.
        /// </summary>
        public List<Player> Present()
        {
            List<Player> r = new List<Player>();
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && !p.IsDead() && Inside(p.transform.position))
                {
                    r.Add(p);
                }
            }
            return r;
        }

        public List<Player> LivingPresent()
        {
            var l = Living;
            return Present().Where(p => l.Contains(p.GetPlayerID())).ToList();
        }
        #endregion

        #region Lifecycle (как в HallsRun: только ZDO)
        static bool Headless
        {
            get
            {
                return ZNet.instance != null && ZNet.instance.IsDedicated();
            }
        }

        /// <summary>
        /// The birth position is captured before the ZDO check; RPCs, Runs membership, the level
        /// area and the tick start only when a ZDO exists.
        /// </summary>
        void Awake()
        {
            nview = GetComponent<ZNetView>();
            slotAtBirth = transform.position;
            if (nview == null || nview.GetZDO() == null)
            {
                return;
            }
            nview.Register<ZPackage>(AskRpc, OnAsk);
            nview.Register<ZPackage>(ReplyRpc, OnReply);
            nview.Register<ZPackage>(FxRpc, OnFx);
            nview.Register<Vector3, Vector3>(ReachRpc, OnReach);
            Runs.Add(this);
            // The level area is centred 115 units ahead of Root with radius 330, and its delegate
            // returns 0 once the run is invalid.
            levelArea = CreatureLevels.AddInteriorArea(Root + new Vector3(0f, 0f, 115f), 330f,
                delegate () { if (!Valid) return 0; var m = Map; return m != null ? m.Level : Level; });
            // Ticks every 0.25 s after a random 0.1–0.3 s delay, so runs created together do not
            // tick in the same frame.
            InvokeRepeating("Tick", UnityEngine.Random.Range(0.1f, 0.3f), 0.25f);
        }

        /// <summary>
        /// Unregisters from Runs and the level area before KeepSlot and TearDown.
        /// </summary>
        void OnDestroy()
        {
            Runs.Remove(this);
            CreatureLevels.RemoveArea(levelArea);
            KeepSlot();
            TearDown();
        }
        #endregion
    }
}
