/*
 * Builds and shows, on each client, the sets and props of a halls run from the values kept in the
 * run's networked record. Show compares keys made from record values (node, sequence, phase,
 * offers, status, gone) with the key each holder was last built for. It rebuilds only the holders
 * whose key changed, so calling it often costs little. Set lays a layout under one shared slot at
 * the run's root; large layouts go to BuildSpread, which places parts over several frames and
 * marks the room ready when the latest room build ends. Props made through Add are kept in one
 * list that Show refreshes and Marks reads for quest marks. A dedicated server builds nothing.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>
    /// A run through the halls: its shared record and the sets and props it shows.
    /// </summary>
    public partial class HallsRun : MonoBehaviour
    {
        // ---- object of record --------------------------------------------------
        public const string PrefabId = "PoV_HallsRun";
        internal ZNetView nview;
        private object levelArea;
        static GameObject prefab;
        static Transform shelf;
        string routeRaw;
        Route route;
        Vector3 slotAtBirth;
        Vector3 rootSeen;
        float lastTick;

        // ---- status, phases and keys of the record ------------------------------
        public const int Open = 0;
        /// <summary>
        /// Status codes of the run; Marks treats Open as a state where every player counts as
        /// alive, and Show builds lobby props for Active even before a node is chosen.
        /// </summary>
        public const int Active = 1;
        public const int Won = 2;
        public const int Failed = 3;
        public const int Abandoned = 4;
        /// <summary>
        /// Phase codes; Show builds room props one way in PRoom and another in every other phase,
        /// and builds the treasury only in PTreasury.
        /// </summary>
        public const int PLobby = 0;
        public const int PRoom = 1;
        public const int PCleared = 2;
        public const int PTreasury = 3;
        /// <summary>
        /// The node number passed to FloorOf and SourceProps when they are asked about the
        /// treasury.
        /// </summary>
        public const int TreasuryNode = 99;
        /// <summary>
        /// Keys into the record; Marks also builds the shrine keys "h.alt" and "h.altgot" at run
        /// time by adding the shrine's index to them.
        /// </summary>
        internal const string KV = "h.v";
        internal const string KSeed = "h.seed";
        internal const string KLvl = "h.lvl";
        internal const string KTier = "h.tier";
        internal const string KTheme = "h.theme";
        internal const string KGate = "h.gate";
        internal const string KGateId = "h.gateid";
        internal const string KInit = "h.init";
        internal const string KStatus = "h.status";
        internal const string KRoute = "h.route";
        internal const string KNode = "h.node";
        internal const string KPhase = "h.phase";
        internal const string KDeals = "h.deals";
        internal const string KOffers = "h.offers";
        internal const string KVotes = "h.votes";
        internal const string KParty = "h.party";
        internal const string KNames = "h.names";
        internal const string KDead = "h.dead";
        internal const string KQuit = "h.quit";
        internal const string KGo = "h.go";
        internal const string KGoDoor = "h.godoor";
        internal const string KGoDeal = "h.godeal";
        internal const string KSeq = "h.seq";
        internal const string KT = "h.t";
        internal const string KP = "h.p";
        internal const string KW = "h.w";
        internal const string KSub = "h.sub";
        internal const string KGrp = "h.grp";
        internal const string KDc = "h.dc";
        internal const string KResume = "h.resume";
        internal const string KSeen = "h.seen";
        internal const string KSlot = "h.slot";
        internal const string KLeft = "h.left";
        internal const string KGone = "h.gone";
        internal const string KMade = "h.made";
        internal const string KStart = "h.start";
        internal const string KVisit = "h.visit";
        internal const string KWon = "h.won";
        internal const string KHits = "h.hits";
        internal const string KFill = "h.fill";
        internal const string KDeadAt = "h.deadat";
        internal const string KGates = "gates";
        internal const string KVisited = "cv";
        internal const string KCharge = "h.charge";
        internal const string KHold = "h.hold";

        // ---- the mobs' own marks --------------------------------------------------
        internal const string MobRun = "pt.halls.run";
        internal const string MobNode = "pt.halls.node";
        internal const string MobRole = "pt.halls.role";
        internal const string MobIdx = "pt.halls.idx";
        internal const string MobHp = "pt.halls.hp";
        internal const string MobDmg = "pt.halls.dmg";
        internal const string MobSpd = "pt.halls.spd";
        internal const int RoleMob = 0;
        internal const int RoleMarked = 1;
        internal const int RoleSealGuard = 2;
        internal const int RoleHunter = 3;
        internal const int RoleGuardian = 4;
        internal const int RoleBoss = 5;
        internal const int RoleBarrow = 6;
        internal const int RoleWave = 7;
        public const float MonolithTime = 60f;
        public const int CoreHits = 4;

        // ---- calls between peers ------------------------------------------------
        private const string AskRpc = "PoV_HallsAsk";
        private const string ReplyRpc = "PoV_HallsReply";
        private const string FxRpc = "PoV_HallsFx";
        private const string GoRpc = "PoV_HallsGo";
        long nextTicket;

        // ---- timers and travel -----------------------------------------------------
        int goTries;
        float goCheck;
        internal static float lastInside;
        internal static HallsRun lastRun;
        float nextTame;
        string hazardRoom;
        float nextPick;
        float goAt;
        (Vector3, HallsRooms.Kind, string, float)? moveTo;
        float moveAt;
        float slamAt;
        float volleyAt;
        float gauntletRock;
        float nextWave;

        // ---- the set it shows, built from parts -------------------------------
        // Four spaces in all, each at its own offset under the slot: the start, the
        // lobby, the node's room and the treasury.
        public const float Lift = 5450f;
        /// <summary>
        /// One set and one props holder for each of the four spaces; Show destroys a holder and
        /// builds it again when its key changes.
        /// </summary>
        GameObject startSet, lobbySet, roomSet, treasurySet;
        GameObject startProps, lobbyProps, roomProps, treasuryProps;
        GameObject env;
        EnvZone envZone;
        /// <summary>
        /// The key each holder was last built for; setting one to null forces a rebuild on the next
        /// Show.
        /// </summary>
        string roomKey, lobbyKey, roomPropsKey, treasuryKey;
        /// <summary>
        /// roomReady turns true once every part of the room set is placed; spreading is true while
        /// a room BuildSpread runs; spreadGen numbers room builds, so an older build that finishes
        /// late cannot mark a newer room ready.
        /// </summary>
        bool roomReady, spreading;
        int spreadGen;
        public const float Reach = 125f;
        GameObject slot;

        /// <summary>
        /// True on a dedicated server, where Show returns at once and no set or prop is made.
        /// </summary>
        static bool Headless => ZNet.instance != null && ZNet.instance.IsDedicated();

        /// <summary>Builds a set from its layout under the slot, spread over frames when it is
        /// large, and dresses it for its floor.</summary>
        GameObject Set(string name, Vector3 origin, Layout l, Trial t)
        {
            GameObject set = new GameObject(name);
            set.transform.SetParent(Slot, false);
            set.transform.localPosition = origin;
            if (l != null)
            {
                // Layouts of more than 150 parts are placed 80 at a time per frame by the
                // coroutine. StartCoroutine runs it up to its first yield before returning, so
                // spreading is already set when Set returns to Show.
                if (l.Parts.Count > 150) StartCoroutine(BuildSpread(l, set.transform));
                else
                {
                    // Pickable pieces are destroyed whole; every other piece loses its pickable
                    // children and is gutted.
                    foreach (GameObject c in l.Build(set.transform, (string)null))
                    {
                        if (Pickable(c.name)) Object.Destroy(c);
                        else { StripPickables(c); HallsProp.Gut(c); }
                    }
                    // Runs here only for an immediate build; a spread build clears the muck in
                    // BuildSpread's finally, once its parts exist.
                    HallsRooms.ClearMuck(set.transform, l, KindOf(name));
                }
            }
            // A failure while dressing is logged once and does not stop the set from being lit and
            // returned.
            try
            {
                // The floor comes from which space the origin is: the start hall is floor 1 when
                // there are floors and 0 otherwise, the lobby uses LobbyFloor(Node), the treasury
                // uses FloorOf(TreasuryNode), and any other origin is the node's room.
                int floor = origin == StartAt ? (HallsRooms.Floors > 0 ? 1 : 0)
                    : origin == LobbyAt ? LobbyFloor(Node)
                    : origin == TreasuryAt ? FloorOf(TreasuryNode)
                    : FloorOf(Node);
                HallsAtmosphere.Dress(set.transform, floor, HallsRooms.Size(KindOf(name), l), HallsAtmosphere.KindOf(KindOf(name), t), l);
            }
            catch (System.Exception e)
            {
                LogOnce.Say("[Чертоги]", "атмосфера набора: " + e.Message, true);
            }
            // For a spread build this runs before the parts exist; BuildSpread tames the root
            // again when it ends.
            HallsLight.Tame(set.transform);
            return set;
        }
        /// <summary>The node's room is built, its props too, and no move is under way.</summary>
        public bool RoomStands => Valid && Node >= 0
            && roomKey == Node + ":" + Z.GetInt(KSeq, 0)
            && roomPropsKey != null && roomPropsKey.StartsWith(roomKey + ":")
            && roomReady && goNode < 0;
        /// <summary>Lays a large set out a few parts per frame.</summary>
        IEnumerator BuildSpread(Layout l, Transform root)
        {
            int n = 0;
            // A build counts as a room build only by the names Show gives room and boss sets; only
            // such builds touch spreading, spreadGen and roomReady.
            bool room = root != null && (root.name.StartsWith("PT_HallsRoom") || root.name.StartsWith("PT_HallsBoss"));
            if (room) spreading = true;
            // Each room build takes a new generation number; other sets use 0 and never compare
            // it.
            int gen = room ? ++spreadGen : 0;
            try
            {
                foreach (Layout.Part part in l.Parts)
                {
                    // The root is gone once Show has destroyed the set for a newer one; the loop
                    // stops, and finally still runs.
                    if (root == null) yield break;
                    // Tagged parts, such as the shut-door pieces that Shut places, and pickable
                    // prefabs are never placed here.
                    if (part.Tag != null || Pickable(part.Prefab)) continue;
                    GameObject g = Decor.Local(part.Prefab, root, part.Pos, Quaternion.Euler(part.Rot), part.Scale);
                    if (g != null) { StripPickables(g); HallsProp.Gut(g); }
                    // Yields after every 80 parts tried, so a 400-part room takes five frames.
                    if (++n % 80 == 0) yield return null;
                }
            }
            finally
            {
                // This runs in finally so that, for the latest room build only, roomReady is set
                // and spreading cleared even when the loop stops early; otherwise RoomStands
                // could stay false for good.
                if (room && gen == spreadGen) { spreading = false; roomReady = true; }
                // Cleanup needs the root, so a destroyed set skips it.
                if (root != null)
                {
                    HallsRooms.ClearMuck(root, l, KindOf(root.name));
                    HallsLight.Tame(root);
                }
            }
        }
        /// <summary>
        /// Chooses the kind by a substring of the set's name, in this order; "PT_HallsStart" and
        /// "PT_HallsLobby" match none of them and count as Lobby.
        /// </summary>
        static HallsRooms.Kind KindOf(string set)
        {
            if (set.Contains("Treasury")) return HallsRooms.Kind.Treasury;
            if (set.Contains("Boss")) return HallsRooms.Kind.Boss;
            if (set.Contains("Room")) return HallsRooms.Kind.Room;
            return HallsRooms.Kind.Lobby;
        }
        /// <summary>
        /// An empty parent for props at one space's offset; unlike Set, it has no layout, dressing
        /// or light taming.
        /// </summary>
        GameObject Holder(string name, Vector3 origin)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(Slot, false);
            holder.transform.localPosition = origin;
            return holder;
        }
        /// <summary>The slot every set stands under, at the run's root.</summary>
        Transform Slot
        {
            get
            {
                // Made once at Root and not parented; its position is fixed when it is made.
                if (slot == null)
                {
                    slot = new GameObject("PT_HallsSlot");
                    slot.transform.position = Root;
                }
                return slot.transform;
            }
        }
        /// <summary>
        /// Builds what is missing and then syncs transforms, so physics queries in this same frame
        /// see the colliders just placed.
        /// </summary>
        internal void EnsureStart()
        {
            try { Show(); }
            catch (System.Exception e) { LogOnce.Say("[Чертоги]", "первый зал: " + e.Message, true); }
            Physics.SyncTransforms();
        }
        /// <summary>
        /// Status text for the log: the start set's part count, whether a room build is still
        /// spreading, and whether the slot exists.
        /// </summary>
        internal string StartDiag => "первый зал " + (startSet != null ? startSet.transform.childCount + " частей" : "не построен")
            + (spreading ? ", строится" : "") + ", слот " + (slot != null);
        void Show()
        {
            // No route means nothing to lay out yet; a later Show builds everything, since all
            // keys still differ.
            if (Headless || Route == null) return;
            HallsRooms.CheckSlotOnce();
            Theme th = Theme;
            // The environment zone is made once at Root and reused.
            if (env == null)
            {
                env = Interior(Root);
                envZone = env != null ? env.GetComponent<EnvZone>() : null;
            }
            // The start hall is built once per run object. Any entry kept under this run's Id has
            // its object destroyed after two seconds and is then removed, so this happens only
            // once.
            if (startSet == null)
            {
                startSet = Set("PT_HallsStart", StartAt, StartLayout, Trial.Watch);
                if (Kept.TryGetValue(Id, out var kept))
                {
                    if (kept.Item1 != null) Object.Destroy(kept.Item1, 2f);
                    Kept.Remove(Id);
                }
            }
            // The lobby set is rebuilt when the node's lobby floor changes; clearing lobbyKey
            // makes its props rebuild on this same pass.
            int floor = LobbyFloor(Node);
            if (lobbySet == null || lobbySetFloor != floor)
            {
                if (lobbySet != null) Object.Destroy(lobbySet);
                lobbySetFloor = floor;
                lobbySet = Set("PT_HallsLobby", LobbyAt, LayoutOf(HallsRooms.Kind.Lobby, Trial.Watch), Trial.Watch);
                lobbyKey = null;
            }
            // The start hall's props are built once, with start set to true.
            if (startProps == null) { startProps = Holder("PT_HallsStartProps", StartAt); LobbyProps(startProps.transform, true); }
            // the lobby's props, rebuilt when the node, the offers, the status or the gone change
            int nd = Node; int ph = Phase; int st = Status;
            // Example: node 2, some offers, status Active and an empty gone list give "2:o:1:".
            // Only whether offers exist counts, not which ones they are.
            string lk = nd + ":" + (Z.GetString(KOffers, "").Length > 0 ? "o" : "-") + ":" + st + ":" + Z.GetString(KGone, "");
            if (lk != lobbyKey)
            {
                lobbyKey = lk;
                if (lobbyProps != null) Object.Destroy(lobbyProps);
                lobbyProps = Holder("PT_HallsLobbyProps", LobbyAt);
                if (nd >= 0 || st == Active) LobbyProps(lobbyProps.transform, false);
            }
            // the node's room
            string rk = nd >= 0 ? nd + ":" + Z.GetInt(KSeq, 0) : "";
            if (rk != roomKey)
            {
                roomKey = rk;
                if (roomSet != null) Object.Destroy(roomSet);
                roomSet = null;
                roomReady = false;
                if (nd >= 0)
                {
                    // Both the layout and the dressing use the node's trial, so a boss room and a
                    // plain room on the same floor look different.
                    HallsRooms.Kind setKind = SetKind();
                    roomSet = Set(setKind == HallsRooms.Kind.Boss ? "PT_HallsBoss" : "PT_HallsRoom",
                        RoomAt, LayoutOf(setKind, CurrentTrialOf(nd)), CurrentTrialOf(nd));
                    // A spread build sets roomReady itself when it ends; an immediate build is
                    // complete here.
                    if (!spreading) roomReady = true;
                }
            }
            // Adds "f" in PRoom and "c" otherwise, so entering or leaving the fight rebuilds only
            // the props, for example "3:7:f" becomes "3:7:c".
            string pg = rk + ":" + (ph == PRoom ? "f" : "c");
            if (pg != roomPropsKey)
            {
                roomPropsKey = pg;
                if (roomProps != null) Object.Destroy(roomProps);
                roomProps = null;
                if (nd >= 0) { roomProps = Holder("PT_HallsRoomProps", RoomAt); RoomProps(roomProps.transform, nd, ph); }
            }
            // the treasury: its set, its props and the way out
            string tg = ph == PTreasury ? "t" : "";
            if (tg != treasuryKey)
            {
                treasuryKey = tg;
                if (treasurySet != null) Object.Destroy(treasurySet);
                if (treasuryProps != null) Object.Destroy(treasuryProps);
                treasurySet = treasuryProps = null;
                if (ph == PTreasury)
                {
                    treasurySet = Set("PT_HallsTreasury", TreasuryAt, LayoutOf(HallsRooms.Kind.Treasury, Trial.Treasury), Trial.Treasury);
                    treasuryProps = Holder("PT_HallsTreasuryProps", TreasuryAt);
                    SourceProps(treasuryProps.transform, TreasuryNode, LayoutOf(HallsRooms.Kind.Treasury, Trial.Treasury), true);
                    // The way out stands at the layout's portal anchor, or 10 units ahead when
                    // there is none, turned 180 degrees.
                    Vector3 tAt = LayoutOf(HallsRooms.Kind.Treasury, Trial.Treasury).Anchor("portal", new Vector3(0f, 0f, 10f));
                    Add(HallsProp.Make(this, treasuryProps.transform, PropKind.Portal, -1, 0, tAt, 180f, new[] { "portal_wood" }, new Vector3(2.4f, 3.2f, 0.6f), 1f), glow: new Color(0.6f, 0.8f, 1f), range: 6f, intensity: 1.6f, y: 1.6f);
                }
            }
            // Drops props whose objects were destroyed along with their holders before refreshing
            // the rest.
            props.RemoveAll(p => p == null);
            foreach (HallsProp p in props) p.Refresh();
            Marks();
        }
        /// <summary>Sets the quest mark over each prop the local player may still answer: the
        /// keeper, the book and the shrines.</summary>
        void Marks()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            // A player with no vote gets a default pair of zeros here, which is why each mark
            // below checks voted before it reads offer or doneNode.
            long mine = me.GetPlayerID();
            Dictionary<long, (int offer, int doneNode)> votes = Votes();
            votes.TryGetValue(mine, out (int offer, int doneNode) v);
            bool voted = votes.ContainsKey(mine);
            // Before the run starts every player counts; after that, only the players in Living.
            bool alive = Status == Open || Living.Contains(mine);
            bool live = Status == Open || Phase == PCleared || Phase == PLobby;
            foreach (HallsProp p in props)
            {
                if (p == null) continue;
                switch (p.Kind)
                {
                    case PropKind.Keeper:
                        // Only the lobby keeper, and only in the cleared phase with offers
                        // standing, while this player has not chosen one.
                        HallsQuestMark.Set(p, alive && !p.StartHall && Phase == PCleared && Offered.Count > 0 && (!voted || v.offer < 0));
                        break;
                    case PropKind.Book:
                        // The start hall's book is live while the run is Open, the lobby's book
                        // while it is Active; either needs a lobby or cleared phase, or an Open
                        // run, and no finished node in this player's vote.
                        HallsQuestMark.Set(p, alive && live && (p.StartHall ? Status == Open : Status == Active) && (!voted || v.doneNode < 0));
                        break;
                    case PropKind.Shrine:
                        int n = p.Idx;
                        // Example: shrine 2 reads "h.alt2" and "h.altgot2"; it is marked while the
                        // tier is above 0, this player is listed in the first and not in the
                        // second.
                        bool grant = Tier > 0 && Ids(Z.GetString("h.alt" + n, "")).Contains(mine) && !Ids(Z.GetString("h.altgot" + n, "")).Contains(mine);
                        HallsQuestMark.Set(p, grant);
                        break;
                    default: break;
                }
            }
        }
        /// <summary>The trial of a node's room, the default where there is none.</summary>
        Trial CurrentTrialOf(int node) { return Route?[node]?.Trial ?? default(Trial); }
        /// <summary>Sizes a door to the layout's measured aperture, where there is one.</summary>
        static HallsProp Fit(HallsProp p, Vector3 size)
        {
            HallsDoor d = p != null ? p.GetComponent<HallsDoor>() : null;
            // A zero width means the layout measured no aperture, so the door keeps its own size.
            if (d != null && size.x > 0f) d.Aperture = size;
            return p;
        }
        /// <summary>Keeps a prop and gives it a glow where one is asked for.</summary>
        HallsProp Add(HallsProp p, Color? glow = null, float range = 4f, float intensity = 1f, float y = 1.2f)
        {
            // A null prop is not kept; the list is shared by all holders and read by Show and
            // Marks.
            if (p == null) return null;
            props.Add(p);
            if (glow.HasValue) p.AddGlow(glow.Value, range, intensity, y);
            return p;
        }
        /// <summary>The lobby's props: the book, the keeper, the doors and the portal; the start
        /// hall gets the same.</summary>
        void LobbyProps(Transform root, bool start)
        {
            // The start hall places its props against its own layout's anchors, the lobby against
            // the lobby layout's.
            Layout lobby = start ? StartLayout : LayoutOf(HallsRooms.Kind.Lobby, Trial.Watch);
            Add(HallsProp.Make(this, root, PropKind.Book, -1, 0, lobby.Anchor("book", new Vector3(0f, 0f, 7.5f)), 180f, new[] { "=prop-oath-lectern", "blackmarble_altar_crystal", "stone_pillar" }, new Vector3(1, 1.3f, 1), 1f), glow: new Color(1f, 0.8f, 0.5f), range: 4f, intensity: 1.2f, y: 1.6f).StartHall = start;
            Vector3 kp = lobby.Anchor("keeper", new Vector3(-4.5f, 0f, 10f));
            // The keeper's yaw comes from the layout when it has one for the keeper, and is 120
            // degrees otherwise.
            float kr = lobby.AnchorRots.ContainsKey("keeper") ? lobby.RotOf("keeper", 0).y : 120f;
            Add(HallsProp.Make(this, root, PropKind.Keeper, -1, 0, kp, kr, new[] { "Haldor" }, new Vector3(1, 2f, 1), 1f), glow: new Color(0.75f, 0.85f, 1f), range: 3.5f, intensity: 0.8f, y: 2.2f).StartHall = start;
            List<Vector3> doorAt = lobby.AnchorsOf("door");
            // Doors in the start hall lead to the route's start nodes; lobby doors lead to the
            // nodes Doors returns.
            List<int> offered = start ? Route.Start : Doors();
            // At most max(3, anchors) doors are placed. Example: with two anchors and three
            // offered nodes, the third door stands at (5, 0, 15) with yaw 0.
            for (int i = 0; i < offered.Count && i < System.Math.Max(3, doorAt.Count); i++)
            {
                Vector3 at = i < doorAt.Count ? doorAt[i] : new Vector3(-5f + i * 5f, 0f, 15f);
                HallsProp d = Add(HallsProp.Make(this, root, PropKind.Door, -1, i, at, i < doorAt.Count ? lobby.RotOf("door", i).y : 0f, null, new Vector3(2.6f, 3f, 0.25f), 1f), glow: new Color(1f, 0.7f, 0.4f), range: 3f, intensity: 0.8f, y: 2f);
                d.StartHall = start;
                Fit(d, lobby.SizeOf("door", i));
                // where the lobby is not composed a stone arch frames the door; the room's
                // name hangs above it either way
                if (!HallsRooms.IsComposed(HallsRooms.Kind.Lobby, Theme, Trial.Watch, start ? (HallsRooms.Floors > 0 ? 1 : 0) : LobbyFloor(Node)))
                {
                    GameObject frame = Decor.Local("stone_arch", d.transform, new Vector3(0f, 0f, 0.15f), Quaternion.identity, Vector3.one);
                    if (frame != null) HallsProp.Gut(frame);
                }
                DoorSign(d.transform, HallsWindow.RoomName(Route[offered[i]]));
            }
            // the doors no road leads through, shut
            for (int i = offered.Count; i < doorAt.Count; i++) Shut(root, lobby, i, doorAt[i], lobby.RotOf("door", i).y, lobby.SizeOf("door", i));
            Vector3 entry = lobby.Anchor("portal", new Vector3(6f, 0f, 3.5f));
            Add(HallsProp.Make(this, root, PropKind.Portal, -1, 0, entry, -90f, new[] { "portal_wood" }, new Vector3(2.4f, 3.2f, 0.6f), 1f), glow: new Color(0.6f, 0.8f, 1f), range: 6f, intensity: 1.6f, y: 1.6f).StartHall = start;
        }
        /// <summary>A door the road leads not through, shut: the layout's parts tagged for it,
        /// or a plain sealed leaf in its place.</summary>
        static void Shut(Transform root, Layout l, int i, Vector3 at, float yaw, Vector3 size)
        {
            // Parts tagged "shut" plus the index belong to this one door; BuildSpread skips every
            // tagged part, so they appear only when the door is shut.
            string tag = "shut" + i;
            int held = 0;
            foreach (Layout.Part part in l.Parts)
            {
                if (part.Tag != tag) continue;
                GameObject g = Decor.Local(part.Prefab, root, part.Pos, Quaternion.Euler(part.Rot), part.Scale);
                if (g != null) { StripPickables(g); HallsProp.Gut(g); held++; }
            }
            // The layout's own pieces are enough; the plain leaf is made only when none were
            // placed.
            if (held > 0) return;
            // Measured sizes below 0.5 wide or 1.5 high count as missing and fall back to 2.6 by
            // 3.
            float w = size.x > 0.5f ? size.x : 2.6f;
            float h = size.y > 1.5f ? size.y : 3f;
            GameObject leaf = new GameObject("PT_HallsSealed" + i);
            leaf.transform.SetParent(root, false);
            leaf.transform.localPosition = at;
            leaf.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // The leaf is 0.1 wider and 0.05 taller than the opening, so it covers the edges; the
            // collider has the same size.
            HallsProp.Block(leaf.transform, new Vector3(w + 0.1f, h + 0.05f, 0.5f), new Color(0.16f, 0.15f, 0.14f)).name = "leaf";
            BoxCollider bc = leaf.AddComponent<BoxCollider>();
            bc.size = new Vector3(w + 0.1f, h + 0.05f, 0.5f);
            // Centred at half height, so the collider stands from the floor up.
            bc.center = new Vector3(0f, h / 2f, 0f);
        }
        /// <summary>The room's name on a sign above the door, on a plain board where the sign
        /// prefab is missing, lit by a small lamp.</summary>
        internal static GameObject DoorSign(Transform door, string name)
        {
            GameObject holder = new GameObject("PT_HallsSign");
            holder.transform.SetParent(door, false);
            // above the door, facing the walker, tilted down to be read coming up
            holder.transform.localPosition = new Vector3(0f, 3.15f, -0.35f);
            holder.transform.localRotation = Quaternion.Euler(-14f, 0f, 0f);
            // the game's sign under the letters, its own text hidden
            GameObject board = Decor.Local("sign", holder.transform, Vector3.zero, Quaternion.Euler(0f, 180f, 0f), new Vector3(1.6f, 1.4f, 1f));
            if (board != null)
            {
                HallsProp.Gut(board);
                // Hides every text on the sign, inactive ones too, so only this name shows.
                foreach (TMP_Text t in board.GetComponentsInChildren<TMP_Text>(true)) t.gameObject.SetActive(false);
            }
            else
            {
                // no sign prefab: a plain board under the letters
                GameObject panel = HallsProp.Block(holder.transform, new Vector3(2.2f, 0.62f, 0.06f), new Color(0.35f, 0.24f, 0.14f));
                // Lowered by 0.31, half of its 0.62 height.
                panel.transform.localPosition = new Vector3(0f, -0.31f, 0f);
            }
            GameObject text = new GameObject("PT_HallsSignText");
            text.transform.SetParent(holder.transform, false);
            // the letters stand off the board on the walker's side, facing him
            text.transform.localPosition = new Vector3(0f, board != null ? 0.32f : 0f, -0.12f);
            // The two half turns make up no turn at all.
            text.transform.localRotation = Quaternion.Euler(0f, 180f, 0f) * Quaternion.Euler(0f, 180f, 0f);
            TextMeshPro tm = text.AddComponent<TextMeshPro>();
            InventoryGui iv = InventoryGui.instance;
            // Uses the inventory's recipe font when it can be found, and TextMeshPro's default
            // font otherwise.
            if (iv != null && iv.m_recipeName != null && iv.m_recipeName.font != null) { tm.font = iv.m_recipeName.font; tm.fontSharedMaterial = iv.m_recipeName.fontSharedMaterial; }
            tm.text = name;
            tm.alignment = TextAlignmentOptions.Center;
            // Long names shrink within the 2.1 by 0.55 box, down to size 1.4.
            tm.rectTransform.sizeDelta = new Vector2(2.1f, 0.55f);
            tm.enableAutoSizing = true;
            tm.fontSizeMax = 3.2f;
            tm.fontSizeMin = 1.4f;
            tm.color = new Color(1f, 0.9f, 0.68f);
            tm.outlineWidth = 0.22f;
            tm.outlineColor = new Color32(20, 12, 6, 255);
            GameObject lightGo = new GameObject("light");
            lightGo.transform.SetParent(holder.transform, false);
            // A small lamp 0.9 in front of the sign, without shadows.
            lightGo.transform.localPosition = new Vector3(0f, 0.3f, -0.9f);
            Light l = lightGo.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 2.6f;
            l.intensity = 1.4f;
            l.color = new Color(1f, 0.82f, 0.55f);
            l.shadows = LightShadows.None;
            return holder;
        }
    }
}
