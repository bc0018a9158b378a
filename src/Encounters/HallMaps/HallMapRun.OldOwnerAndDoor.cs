using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PassiveTree;
using PassiveTree.Encounters.Halls;

namespace PassiveTree.Encounters.HallMaps
{
    public partial class HallMapRun : MonoBehaviour
    {
        #region Tick

        void Tick()
        {
            if (!Valid) return;
            float dt = Mathf.Clamp(Time.time - lastTick, 0, 1);
            lastTick = Time.time;

            rootSeen = Root;
            try { ClientTick(dt); } catch (Exception e) { LogOnce.Say("[Чертоги/карты]", "клиент: " + e.Message + "\n" + e.StackTrace, warning: true); }

            // Ownership belongs to whoever stands in the hall: a copy inside
            // it claims the record unless the current owner's player is here
            // too.
            var me0 = Player.m_localPlayer;
            if (!Headless && !(nview.IsOwner()) && me0 != null && !me0.IsDead() && Inside(me0.transform.position))
            {
                var livingNow = Living;
                var fighting = (Status == 2 || Status == 3) && livingNow.Contains(me0.GetPlayerID());
                var owner = Z.GetOwner();
                var someoneElseHere = owner != 0 &&
                                      Present().Any(p => p != me0 && p.m_nview != null && p.m_nview.IsValid() &&
                                                         p.m_nview.GetZDO().GetOwner() == owner &&
                                                         (!fighting || livingNow.Contains(p.GetPlayerID())));
                // The owner's player may not be visible to this copy, so the
                // stamp the owner leaves while standing in the hall counts too.
                if (!someoneElseHere && WriterHere(owner, fighting, livingNow))
                    someoneElseHere = true;
                if (!someoneElseHere && (Status == 0 || Status == 4 || Status == 5 || Living.Contains(me0.GetPlayerID()) || Living.Count == 0))
                    nview.ClaimOwnership();   // only offer the run to someone who can be counted
            }

            // The owner that stands in the hall says so.
            if (nview.IsOwner() && !Headless) StampWriter(me0);

            if (!nview.IsOwner() || Headless) return;
            try { OwnerTick(dt); } catch (Exception e) { LogOnce.Say("[Чертоги/карты]", "забег: " + e.Message + "\n" + e.StackTrace, warning: true); }
        }

        /// <summary>At most once a second.</summary>
        void StampWriter(Player me)
        {
            if (me == null || me.IsDead() || !Inside(me.transform.position)) return;
            if (Now - writerStamped < 1) return;
            writerStamped = Now;
            Z.Set(KWriter, me.GetPlayerID());
            SetT(KWriterT, Now);
        }

        bool WriterHere(long owner, bool fighting, List<long> living) =>
            WriterKeeps(owner != 0, Z.GetLong(KWriter, 0L), Now - T(KWriterT), fighting, living);

        /// <summary>Whether the room stays with its owner while another
        /// copy of the game sits in it. Both parts: the standing must be
        /// fresh, and while a fight is on it must be one of the living's.</summary>
        internal static bool WriterKeeps(bool owned, long writer, double age, bool fighting,
            List<long> living) =>
            owned && writer != 0 && age >= 0 && age < 3 && (!fighting || living.Contains(writer));

        /// <summary>Follows the people in it, clamped to the reach box while
        /// one was handed over recently.</summary>
        void Follow(List<Player> present)
        {
            bool feathered = Time.time < reachUntil;
            if (present.Count == 0 && !feathered) return;
            var want = new Vector3(transform.position.x, Root.y, transform.position.z);
            if (present.Count > 0)
            {
                // The living: a body does not drag the hall off in the grave.
                var living = Living;
                var carriers = present.Where(p => living.Contains(p.GetPlayerID())).ToList();
                if (carriers.Count == 0) carriers = present;   // a wipe still settles somewhere
                want.x = carriers.Average(p => p.transform.position.x);
                want.z = carriers.Average(p => p.transform.position.z);
            }
            if (feathered) want = Within(want, reachLo, reachHi);
            if (HallsRooms.Flat(want, transform.position) < 12) return;
            transform.position = want;
            Z.SetPosition(want);
        }

        static Vector3 Within(Vector3 at, Vector3 lo, Vector3 hi) =>
            new Vector3(Mathf.Clamp(at.x, lo.x, hi.x), at.y, Mathf.Clamp(at.z, lo.z, hi.z));

        void OnReach(long sender, Vector3 lo, Vector3 hi)
        {
            reachLo = lo;
            reachHi = hi;
            reachUntil = Time.time + 3;
        }

        /// <summary>Keeps the hall within reach of every peer standing in its
        /// slot.</summary>
        static void KeepInReach(ZDO rec, List<Vector3> peers)
        {
            var held = peers.Where(p => InSlotOf(rec, p)).ToList();
            if (held.Count == 0) return;
            var lo = new Vector3(held.Max(p => p.x) - ReachRange, 0, held.Max(p => p.z) - ReachRange);
            var hi = new Vector3(held.Min(p => p.x) + ReachRange, 0, held.Min(p => p.z) + ReachRange);
            // Peers too far apart to share a box: meet in the middle.
            if (lo.x > hi.x) lo.x = hi.x = (lo.x + hi.x) / 2;
            if (lo.z > hi.z) lo.z = hi.z = (lo.z + hi.z) / 2;
            var now = rec.GetPosition();
            var want = Within(now, lo, hi);
            if (HallsRooms.Flat(want, now) < 1 &&
                hi.x - lo.x >= ReachRange && hi.z - lo.z >= ReachRange) return;
            var owner = rec.HasOwner() && !rec.IsOwner() ? ZNet.instance.GetPeer(rec.GetOwner()) : null;
            if (owner != null && HallsRooms.Flat(owner.GetRefPos(), rec.GetPosition()) <= ReachRange)
            {
                // The owner is near enough to tend it itself.
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    rec.GetOwner(), rec.m_uid, ReachRpc, new object[] { lo, hi });
                return;
            }
            var at = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(rec) : null;
            var near = at != null ? at.GetComponent<HallMapRun>() : null;
            if (near != null && !Headless) near.OnReach(0, lo, hi);
            if (HallsRooms.Flat(want, now) < 1) return;   // the copy near it tends it now
            if (near != null) near.transform.position = want;   // this copy, at once
            if (!rec.IsOwner()) rec.SetOwner(ZDOMan.GetSessionID());
            rec.SetPosition(want);
        }

        void OwnerTick(float dt)
        {
            var z = Z;
            var status = Status;
            var present = Present();
            Follow(present);
            if (present.Count > 0) SetT(KSeen, Now);

            switch (status)
            {
                case 0: // waiting in the lobby
                    // A lobby everyone left without ever starting is given
                    // back once the last time someone was seen in it is older
                    // than the idle window.
                    if (present.Count == 0 && Now - T(KSeen) > K("hmap.lobby-idle"))
                    {
                        z.Set(KStatus, 6);
                        z.Set(KClosed, true);
                    }
                    break;
                case 1: // building
                    break;
                case 2: // in the lobby: the entry starts it
                    LiveTick();
                    DoorTick(present);
                    if (present.Any(p => Living.Contains(p.GetPlayerID()) && InGrid(p.transform.position)))
                    {
                        z.Set(KStatus, 3);
                        SetT(KStart, Now);
                        Plugin.Log?.LogInfo($"[Чертоги/карты] забег {RunId}: начат, отряд {Party.Count}");
                    }
                    break;
                case 3: // walking
                    LiveTick();
                    DoorTick(present);
                    if (Party.Count > 0 && Living.Count == 0) { Fail("wipe"); break; }
                    FightTick(dt, present);
                    ArenaTick(dt, present);
                    if (Time.time >= nextFold)
                    {
                        nextFold = Time.time + 2;
                        HallMapConstructs.FoldTick(this, LivingPresent());
                    }
                    break;
                case 4: // won: the way back stands
                    ArenaTick(dt, present);
                    DoorTick(present);
                    if (!z.GetBool(KClosed, false))
                    {
                        var anyInGrid = present.Any(p => InGrid(p.transform.position));
                        if (anyInGrid) SetT(KGridSeen, Now);
                        if (Finishing && (Door == 0 || !HasGate) &&
                            (!anyInGrid || Now - T(KFinishT) > FinishWait))
                        {
                            z.Set(KClosed, true);
                            ClearMobs();
                            RemoveLive(z);
                            PurgeSlot(z);
                            Plugin.Log?.LogInfo($"[Чертоги/карты] забег {RunId}: чертоги закрыты и очищены");
                        }
                    }
                    break;
                case 5: // failed: cleared at once
                    DoorTick(present);
                    if (!z.GetBool(KClosed, false))
                    {
                        z.Set(KClosed, true);
                        ClearMobs();
                        RemoveLive(z);
                    }
                    break;
            }
        }

        void Fail(string why)
        {
            var z = Z;
            if (Status != 3) return;
            z.Set(KStatus, 5);
            z.Set(KClosed, true);
            ClearMobs();
            RemoveLive(z);
            Broadcast(FxKind.Message, Vector3.zero, 0, 6, "lost");
            Plugin.Log?.LogInfo($"[Чертоги/карты] забег {RunId} провален ({why})");
        }

        #endregion

        #region Door

        // The way back, shared: 0 shut, 1 rising, 2 open, 3 falling. Only the
        // owner's copy decides; each copy reads `DoorLift` from the shared
        // clock.

        public int Door => Z?.GetInt(KDoor, 0) ?? 0;
        public double DoorSince => T(KDoorT);

        /// <summary>Whether the lobby layout has a gate at all.</summary>
        public bool HasGate => HallMapLayouts.Gate(LobbyLayout(Theme)).HasValue;

        /// <summary>The door's lift, 0 shut and 1 open, read from the shared
        /// clock since the last change, so every copy eases along the same
        /// seven seconds up and four and a half down.</summary>
        public float DoorLift
        {
            get
            {
                var elapsed = Now - DoorSince;
                switch (Door)
                {
                    case 1: return Mathf.SmoothStep(0, 1, Mathf.Clamp01((float)(elapsed / 7)));
                    case 2: return 1;
                    case 3: return 1 - Mathf.SmoothStep(0, 1, Mathf.Clamp01((float)(elapsed / 4.5)));
                    default: return 0;
                }
            }
        }

        void SetDoor(int st)
        {
            Z.Set(KDoor, st);
            SetT(KDoorT, Now);
            Plugin.Log?.LogInfo($"[Чертоги/карты] {RunId}: дверь {(st == 1 ? "поднимается" : st == 2 ? "открыта" : st == 3 ? "опускается" : "закрыта")}");
        }

        /// <summary>The door begins to rise only once the grid is built and
        /// there is ground under the run's entrance and under the lobby's
        /// lift point.</summary>
        bool EntryStands()
        {
            var entry = Plan?.Entry;
            if (entry == null || !gridBuilt) return false;
            return Physics.Raycast(World(entry.At + new Vector3(0, 2, -10)), Vector3.down, 4, SolidMask, QueryTriggerInteraction.Ignore) &&
                   Physics.Raycast(World(HallMapPlan.Lobby + new Vector3(0, 2, 1)), Vector3.down, 4, SolidMask, QueryTriggerInteraction.Ignore);
        }

        void DoorTick(List<Player> present)
        {
            if (!HasGate) return;
            var st = Door;
            var open = Now - DoorSince;
            if (st == 1 && open >= 7) { SetDoor(2); return; }
            if (st == 3 && open >= 4.5) { SetDoor(0); return; }
            // A finishing run only brings an open door down.
            if (Finishing)
            {
                if (st == 2) SetDoor(3);
                return;
            }
            var here = present.Where(p => Living.Contains(p.GetPlayerID())).ToList();
            var gateAt = World(HallMapPlan.Lobby + HallMapLayouts.Gate(LobbyLayout(Theme)).Value.Item1);
            switch (Status)
            {
                case 2: // ready: the door rises once the entry has ground under it
                    if (st == 0 && EntryStands() && !HoldDoor) { SetDoor(1); return; }
                    break;
                case 3: // walking
                    // Closed once every living member present is in the grid,
                    // or after two minutes whatever they do.
                    if (st == 2)
                    {
                        var allIn = here.Count > 0 && here.All(p => InGrid(p.transform.position));
                        if (allIn && open > 3 || open > 120) { SetDoor(3); return; }
                    }
                    // Reopened for a living member waiting in the lobby near the gate.
                    if (st == 0 && here.Any(p => InLobby(p.transform.position) &&
                                                 HallsRooms.Flat(p.transform.position, gateAt) < StrayGrace))
                    {
                        SetDoor(1);
                        return;
                    }
                    break;
                case 4: // won: the way back opens once
                    if (!Z.GetBool(KWonOpen, false) && st == 0)
                    {
                        Z.Set(KWonOpen, true);
                        SetDoor(1);
                        return;
                    }
                    break;
                default:
                    // Any other state keeps the door closed.
                    if (st == 2) SetDoor(3);
                    break;
            }
        }

        #endregion

        #region Diagnostics and calls

        public string Diagnose()
        {
            if (!Valid) return "no record";
            var me = Player.m_localPlayer;
            return $"run {RunId}, status {Status}, map {MapId}, owner {(nview.IsOwner() ? "me" : Z.GetOwner().ToString())}, " +
                   $"present {Present().Count}, living {Living.Count}, " +
                   $"mobs {Mobs(-1).Count}, built {gridCells}/{Plan?.Cells.Count ?? 0}, me {(me != null ? Local(me.transform.position).ToString("0.0") : "-")}";
        }

        public void Ask(Act act, int a, int b, Action<bool, string> done = null)
        {
            var me = Player.m_localPlayer;
            if (!Valid || me == null)
            {
                done?.Invoke(false, "");
                return;
            }
            long ticket;
            ticket = ++nextTicket;
            if (done != null) waiting[ticket] = done;
            var pkg = new ZPackage();
            pkg.Write((int)act);
            pkg.Write(a);
            pkg.Write(b);
            pkg.Write(ticket);
            pkg.Write(me.GetPlayerID());
            pkg.Write(me.GetPlayerName());
            pkg.Write(me.transform.position);
            nview.InvokeRPC(AskRpc, pkg);
        }

        void OnAsk(long sender, ZPackage pkg)
        {
            if (!nview.IsOwner()) return;
            var ok = false;
            var payload = "";
            long ticket = 0;
            try
            {
                var act = (Act)pkg.ReadInt();
                var a = pkg.ReadInt();
                var b = pkg.ReadInt();
                ticket = pkg.ReadLong();
                var pid = pkg.ReadLong();
                var name = pkg.ReadString();
                var at = pkg.ReadVector3();
                ok = Handle(act, a, b, pid, name, at, out payload);
            }
            catch (Exception e) { LogOnce.Say("[Чертоги/карты]", "запрос: " + e.Message, warning: true); }
            var back = new ZPackage();
            back.Write(ticket);
            back.Write(ok);
            back.Write(payload ?? "");
            nview.InvokeRPC(sender, ReplyRpc, back);
        }

        void OnReply(long sender, ZPackage pkg)
        {
            var ticket = pkg.ReadLong();
            var ok = pkg.ReadBool();
            var payload = pkg.ReadString();
            if (waiting.TryGetValue(ticket, out var done))
            {
                waiting.Remove(ticket);
                try { done(ok, payload); } catch (Exception e) { LogOnce.Say("[Чертоги/карты]", "ответ: " + e.Message, warning: true); }
            }
        }

        bool Handle(Act act, int a, int b, long pid, string name, Vector3 at, out string payload)
        {
            payload = "";
            var z = Z;
            var st = Status;
            switch (act)
            {
                case Act.Enter:
                    // Only the party enters.
                    if (!Party.Contains(pid)) { payload = "not-party"; return false; }
                    if ((st == 2 || st == 3 || (st == 4 && !Over)) && Dead.Contains(pid)) { payload = "fallen"; return false; }
                    if (st == 2 || st == 3)
                    {
                        if (!Living.Contains(pid)) { payload = "fallen"; return false; }
                        if (st == 2)
                        {
                            z.Set(KStatus, 3);
                            SetT(KStart, Now);
                            Plugin.Log?.LogInfo($"[Чертоги/карты] забег {RunId}: начат, отряд {Party.Count}");
                        }
                        payload = "entry";
                        return true;
                    }
                    if (st == 4 && !Over) { payload = "arena"; return true; } // walking back into a hall already won
                    payload = st == 5 ? "failed" : "closed";
                    return false;

                case Act.Died:
                    if (!Marks(st)) return false;
                    if (!Party.Contains(pid) || Dead.Contains(pid)) return false;
                    var dead = Dead; dead.Add(pid);
                    z.Set(KDead, Join(dead));
                    // Where the body fell, by cell index, or the boss's in the arena.
                    var c = CellAt(at);
                    var loop = Plan != null && Plan.InArena(Local(at));
                    var at2 = loop ? Plan.BossIndex : (c != null ? c.Index : -1);
                    z.Set(KDeadAt, z.GetString(KDeadAt, "") + (z.GetString(KDeadAt, "").Length > 0 ? "," : "") + pid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "@" + at2);
                    Broadcast(FxKind.Message, Vector3.zero, 0, 4, "fell:" + name);
                    return true;

                case Act.Quit:
                    if (st != 3 || !Party.Contains(pid) || Quit.Contains(pid) || Dead.Contains(pid)) return false;
                    var quit = Quit; quit.Add(pid);
                    z.Set(KQuit, Join(quit));
                    return true;

                case Act.Back:
                    // A party member, or anyone while the lobby is still waiting.
                    return Party.Contains(pid) || st == 0;

                case Act.Open: case Act.Take: case Act.Break: case Act.Hit: case Act.Urn: case Act.Forge:
                    return Loot(act, a, b, pid, out payload);

                case Act.Altar:
                    return AltarAsk(pid, out payload);
                case Act.Mine:
                    return MineAsk(a, b, out payload);
            }
            return false;
        }

        /// <summary>Statuses in which a death is recorded: ready, walking
        /// and won.</summary>
        internal static bool Marks(int status) => status == 2 || status == 3 || status == 4;

        internal Dictionary<long, int> DeadAt()
        {
            var map = new Dictionary<long, int>();
            foreach (var w in (Z?.GetString(KDeadAt, "") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var q = w.Split('@');
                if (q.Length == 2 && long.TryParse(q[0], out var pid) && int.TryParse(q[1], out var at)) map[pid] = at;
            }
            return map;
        }

        internal void Broadcast(FxKind kind, Vector3 at, float r, float time, string text)
        {
            if (!Valid) return;
            var pkg = new ZPackage();
            pkg.Write((int)kind);
            pkg.Write(at);
            pkg.Write(r);
            pkg.Write(time);
            pkg.Write(text ?? "");
            nview.InvokeRPC(ZNetView.Everybody, FxRpc, pkg);
        }

        void OnFx(long sender, ZPackage pkg)
        {
            try
            {
                var kind = (FxKind)pkg.ReadInt();
                var at = pkg.ReadVector3();
                var r = pkg.ReadSingle();
                var time = pkg.ReadSingle();
                var text = pkg.ReadString();
                var me = Player.m_localPlayer;
                if (me == null || !Inside(me.transform.position)) return;
                HallMapFx.Event(this, kind, at, r, time, text);
            }
            catch (Exception e) { LogOnce.Say("[Чертоги/карты]", "fx: " + e.Message, warning: true); }
        }

        internal static void Fx(string prefab, Vector3 at) => HallsRun.Fx(prefab, at);

        #endregion

        #region Registry

        static List<ZDO> AllRecords() => ZdoRegistry.Of(PrefabId);
        internal static bool HoldsMap(string mapId) =>
            AllRecords().Any(z => z.GetString(KMapId, "") == mapId);
        static List<ZDO> AllWith(string prefabName) => ZdoRegistry.Of(prefabName);

        /// <summary>The slot a record stands at, as stored on the record,
        /// falling back to its position.</summary>
        static Vector3 SlotOf(ZDO z) => z.GetVec3(KSlot, z.GetPosition());

        /// <summary>The reference positions of every peer, the local
        /// player's, and this game's own unless it is a dedicated server.</summary>
        static List<Vector3> PeerPositions()
        {
            var peers = ZNet.instance != null
                ? ZNet.instance.GetPeers().Select(p => p.m_refPos).ToList()
                : new List<Vector3>();
            if (Player.m_localPlayer != null) peers.Add(Player.m_localPlayer.transform.position);
            if (ZNet.instance != null && !ZNet.instance.IsDedicated())
                peers.Add(ZNet.instance.GetReferencePosition());
            return peers;
        }

        static Dictionary<long, Vector3> PlayerPositions()
        {
            var map = new Dictionary<long, Vector3>();
            if (ZNet.instance == null) return map;
            foreach (var pi in ZNet.instance.GetPlayerList())
            {
                var z = ZDOMan.instance.GetZDO(pi.m_characterID);
                if (z != null) map[z.GetLong(ZDOVars.s_playerID, 0)] = z.GetPosition();
            }
            if (Player.m_localPlayer != null) map[Player.m_localPlayer.GetPlayerID()] = Player.m_localPlayer.transform.position;
            return map;
        }

        static bool InLobbyOf(ZDO rec, Vector3 p) =>
            p.y > 3000 &&
            Mathf.Abs(p.y - SlotOf(rec).y) < 60 && InLobbyLocal(p - SlotOf(rec));

        /// <summary>Whether a point stands within a hall's reach.</summary>
        static bool InSlotOf(ZDO rec, Vector3 p) => InSlotAt(SlotOf(rec), p);

        static bool InSlotAt(Vector3 slot, Vector3 p)
        {
            if (p.y < 3000) return false;                                      // below the hall level
            if (Mathf.Abs(p.y - slot.y) > 60) return false;                    // another level
            var local = p - slot;
            return Mathf.Abs(local.x) < ReachX && local.z > -130 && local.z < ReachZFront;
        }

        /// <summary>Whether a tombstone, of anyone or of the given player,
        /// lies within the hall's reach.</summary>
        static bool GraveIn(ZDO rec, long pid = 0)
        {
            foreach (var grave in AllWith("Player_tombstone"))
            {
                if ((pid == 0 || grave.GetLong(ZDOVars.s_owner, 0L) == pid) && InSlotOf(rec, grave.GetPosition()))
                    return true;
            }
            return false;
        }

        internal static Vector3 LobbySpawn(ZDO rec)
        {
            var layout = LobbyLayout((Theme)rec.GetInt(KTheme, 0));
            return SlotOf(rec) + HallMapPlan.Lobby + Arrive(layout) + Vector3.up * 0.4f;
        }

        /// <summary>The lobby layout of a theme.</summary>
        public static Layout LobbyLayout(Theme t) => HallMapLayouts.Hall(t);

        /// <summary>Where one arrives: on the layout's own "arrive" anchor
        /// when it has one, and on the "safe" anchor otherwise.</summary>
        internal static Vector3 Arrive(Layout l) =>
            l.Anchors.ContainsKey("arrive") ? l.Anchor("arrive") : l.Anchor("safe", new Vector3(0, 0, -30));

        #endregion
    }
}
