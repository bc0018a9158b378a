/*
 * Runs the shared simulation of one map run, with its state kept in a ZDO so every machine can
 * read it. Each machine's Tick first runs ClientTick, then lets a non-owner standing inside claim
 * ownership when no owner or recent writer counts as present. After that only a non-headless owner
 * stamps itself as writer and runs OwnerTick, which moves the record with the party, advances the
 * status and drives the lobby gate through DoorTick. Clients send requests with Ask, each tagged
 * with a ticket. The owner decodes and decides them in OnAsk and Handle, and OnReply on the sender
 * matches the ticket to run the stored callback. Static helpers scan every run record to tell
 * whether a map or gateway is in use and whether a position lies inside a run's slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    /// One map's record. Shared ZDO state; only the owner drives the simulation.
    public partial class HallMapRun : MonoBehaviour
    {
        /// <summary>
        /// Run status values stored under KStatus. SClosed, which an idle lobby is set to, is a
        /// separate value outside this list.
        /// </summary>
        private const int Lobby = 0;
        private const int Ready = 1;
        private const int Active = 2;
        private const int Running = 3;
        private const int Finished = 4;
        private const int Failed = 5;

        /// <summary>
        /// Door states stored under KDoor. CutOffFrom treats states 1 and 2 as an open door joining
        /// lobby and grid.
        /// </summary>
        private const int DoorClosed = 0;
        private const int RiseStretch = 1;
        private const int DoorUp = 2;
        private const int DoorDown = 3;

        /// <summary>
        /// Seconds, compared against Now minus the KDoorT stamp. A raised door lowers once every
        /// living member present has been in the grid for over DepartLag, or unconditionally after
        /// Arriving.
        /// </summary>
        private const double RiseTime = 7.0;
        private const double FallTime = 4.5;
        private const double DepartLag = 3.0;
        private const double Arriving = 120.0;

        /// <summary>
        /// Slot geometry. Bodies at or below SlotBand height are never in any slot, SlotHeight is
        /// the vertical tolerance around the slot's height, and ReachBack is how far the slot
        /// rectangle extends toward negative z.
        /// </summary>
        private const float SlotBand = 3000f;
        private const float SlotHeight = 60f;
        private const float ReachBack = 130f;

        private void Tick()
        {
            if (!Valid)
            {
                return;
            }

            // Clamped to 0 to 1 s, so a long stall or a zero lastTick yields at most one second of
            // simulated time.
            float dt = Mathf.Clamp(Time.time - lastTick, 0f, 1f);
            lastTick = Time.time;
            rootSeen = Root;

            // Everyone, owner included.
            try { ClientTick(dt); } catch (Exception exception) { LogOnce.Say("[Halls/maps]", "client: " + exception.Message + "\n" + exception.StackTrace, true); }

            // A headless host must never claim on behalf of a player.
            Player mine = Player.m_localPlayer;
            // Only a living local player inside the run, on a non-owning machine that is not
            // headless, may consider claiming.
            if (!Headless && !nview.IsOwner() && mine != null && !mine.IsDead() && Inside(mine.transform.position))
            {
                List<long> living = Living;
                // Fighting holds only during Active or Running, and only for a player still on the
                // living list.
                bool fighting = (Status == Active || Status == Running) && living.Contains(mine.GetPlayerID());
                long owner = Z.GetOwner();

                // Claim when nobody who counts is here: no owner, or the owner run off. Only
                // while fighting does "who counts" narrow to the players the run is tracking -
                // a spectator must not block ownership of a live fight.
                bool ownerHere = owner != 0L && Present().Any(p => p != mine && p.m_nview != null && p.m_nview.IsValid() && p.m_nview.GetZDO().GetOwner() == owner && (!fighting || living.Contains(p.GetPlayerID())));
                // An owner whose player body is not found here still counts while it keeps a fresh
                // writer stamp; see WriterKeeps.
                if (!ownerHere && WriterHere(owner, fighting, living))
                {
                    ownerHere = true;
                }

                // Even with nobody counting, a player who is not living may claim a live fight
                // only once no one is living, so spectators cannot take over an active party's
                // run.
                if (!ownerHere && (Status == Lobby || Status == Finished || Status == Failed || Living.Contains(mine.GetPlayerID()) || Living.Count == 0))
                {
                    nview.ClaimOwnership();
                }
            }

            // Every owner stamps itself, even before OwnerTick, so other machines see it as
            // present through WriterHere.
            if (nview.IsOwner() && !Headless)
            {
                StampWriter(mine);
            }

            if (!nview.IsOwner() || Headless)
            {
                return;
            }

            try { OwnerTick(dt); } catch (Exception exception) { LogOnce.Say("[Halls/maps]", "run: " + exception.Message + "\n" + exception.StackTrace, true); }
        }

        /// <summary>
        /// Writes at most once per second, and only for a living local player inside the run.
        /// WriterKeeps accepts stamps under 3 s old, which leaves room for a couple of missed
        /// stamps.
        /// </summary>
        private void StampWriter(Player me)
        {
            if (me == null || me.IsDead() || !Inside(me.transform.position) || Now - writerStamped < 1.0)
            {
                return;
            }

            writerStamped = Now;
            Z.Set(KWriter, me.GetPlayerID());
            this.SetT(KWriterT, Now);
        }

        private bool WriterHere(long owner, bool fighting, List<long> living)
        {
            return WriterKeeps(owner != 0L, Z.GetLong(KWriter, 0L), Now - T(KWriterT), fighting, living);
        }

        /// <summary>
        /// Example: owned, writer 42, age 2.5 s and not fighting gives true. Age 3.0 gives false,
        /// and so does a negative age. While fighting, writer 42 must also be living.
        /// </summary>
        internal static bool WriterKeeps(bool owned, long writer, double age, bool fighting, List<long> living)
        {
            return owned && writer != 0L && age >= 0 && age < 3 && (!fighting || living.Contains(writer));
        }

        /// Along with the party, preferring its living members.
        private void Follow(List<Player> present)
        {
            // The reach window stays open for 3 s after each OnReach, and while it is open the
            // record is re-clamped even with nobody present.
            bool reaching = Time.time < reachUntil;
            if (present.Count == 0 && !reaching)
            {
                return;
            }

            // Height stays at Root.y; only x and z follow the party.
            Vector3 at = new Vector3(transform.position.x, Root.y, transform.position.z);
            if (present.Count > 0)
            {
                List<long> living = Living;
                // Living members anchor the record when any are present. Otherwise everyone
                // present does, so spectators alone still carry it.
                List<Player> anchors = present.Where(p => living.Contains(p.GetPlayerID())).ToList();
                if (anchors.Count == 0)
                {
                    anchors = present;
                }

                // Example: living members at x 0 and x 20 put the record at x 10.
                at.x = anchors.Average(p => p.transform.position.x);
                at.z = anchors.Average(p => p.transform.position.z);
            }

            // Inside an open reach window the field stays within it.
            if (reaching)
            {
                at = Within(at, reachLo, reachHi);
            }

            // Moves under 12 m are skipped, which avoids rewriting the ZDO position every tick for
            // small drifts.
            if (HallsRooms.Flat(at, transform.position) < 12f)
            {
                return;
            }

            transform.position = at;
            Z.SetPosition(at);
        }

        private static Vector3 Within(Vector3 at, Vector3 lo, Vector3 hi)
        {
            // Only x and z are clamped; y passes through unchanged.
            return new Vector3(Mathf.Clamp(at.x, lo.x, hi.x), at.y, Mathf.Clamp(at.z, lo.z, hi.z));
        }

        private void OnReach(long sender, Vector3 lo, Vector3 hi)
        {
            reachLo = lo;
            reachHi = hi;
            // Each call replaces the bounds and restarts the 3 s window.
            reachUntil = Time.time + 3f;
        }

        /// Keeps the record within reach of every peer standing in its slot.
        private static void KeepInReach(ZDO rec, List<Vector3> peers)
        {
            // Only peers inside this record's slot constrain it; the rest are ignored.
            List<Vector3> here = peers.Where(p => InSlotOf(rec, p)).ToList();
            if (here.Count == 0)
            {
                return;
            }

            // The intersection of squares of half-size ReachRange around each peer. Example with a
            // range of 80: peers at x 0 and x 100 give lo.x 20 and hi.x 80.
            Vector3 lo = new Vector3(here.Max(p => p.x) - ReachRange, 0f, here.Max(p => p.z) - ReachRange);
            Vector3 hi = new Vector3(here.Min(p => p.x) + ReachRange, 0f, here.Min(p => p.z) + ReachRange);

            // Peers too far apart leave an empty interval, so both bounds collapse to its middle.
            // With a range of 80, peers at x 0 and x 200 give lo.x 120 and hi.x 80, which collapse
            // to 100.
            if (lo.x > hi.x)
            {
                lo.x = hi.x = (lo.x + hi.x) / 2f;
            }

            if (lo.z > hi.z)
            {
                lo.z = hi.z = (lo.z + hi.z) / 2f;
            }

            Vector3 healthy = rec.GetPosition();
            Vector3 target = Within(healthy, lo, hi);
            // Nothing is done when the record already sits within 1 m of the clamped spot and the
            // window is at least ReachRange wide in both axes.
            if (HallsRooms.Flat(target, healthy) < 1f && (hi.x - lo.x) >= ReachRange && (hi.z - lo.z) >= ReachRange)
            {
                return;
            }

            // True only when another machine owns the record.
            bool owned = rec.HasOwner() && !rec.IsOwner();
            ZNetPeer owner = owned ? ZNet.instance.GetPeer(rec.GetOwner()) : null;

            // Another machine owns the run: the window has to travel to it as an rpc.
            if (owner != null && HallsRooms.Flat(owner.GetRefPos(), rec.GetPosition()) <= ReachRange)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(rec.GetOwner(), rec.m_uid, ReachRpc, lo, hi);
                return;
            }

            // Otherwise the local instance, if any, takes the window directly.
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(rec) : null;
            HallMapRun local = view != null ? view.GetComponent<HallMapRun>() : null;
            if (local != null && !Headless)
            {
                local.OnReach(0, lo, hi);
            }

            // The window has been handed over, but the record moves only when it is at least 1 m
            // off the clamped spot.
            if (HallsRooms.Flat(target, healthy) < 1f)
            {
                return;
            }

            if (local != null)
            {
                local.transform.position = target;
            }

            // Ownership is taken first so this session can write the new position.
            if (!rec.IsOwner())
            {
                rec.SetOwner(ZDOMan.GetSessionID());
            }

            rec.SetPosition(target);
        }

        private void OwnerTick(float dt)
        {
            ZDO z = Z;
            int status = Status;
            // Presence is read once per tick and shared by Follow and every status branch.
            List<Player> present = Present();
            Follow(present);
            if (present.Count > 0)
            {
                // KSeen records the last time anyone was present, and the lobby idle check
                // compares against it.
                this.SetT(KSeen, Now);
            }

            switch (status)
            {
                case Lobby:
                    // Once nobody has been seen for the idle time the lobby closes down.
                    if (present.Count == 0 && Now - T(KSeen) > K("hmap.lobby-idle"))
                    {
                        z.Set(KStatus, SClosed);
                        z.Set(KClosed, true);
                    }

                    break;

                case Ready:
                    break;

                case Active:
                {
                    LiveTick();
                    DoorTick(present);
                    // The run starts when any living member stands in the grid. Handle's Enter can
                    // start it the same way.
                    if (present.Any(p => Living.Contains(p.GetPlayerID()) && InGrid(p.transform.position)))
                    {
                        z.Set(KStatus, Running);
                        this.SetT(KStart, Now);
                        Plugin.Log?.LogInfo($"[Halls/maps] run {RunId}: started, party {Party.Count}");
                    }

                    break;
                }

                case Running:
                {
                    LiveTick();
                    DoorTick(present);
                    // A wipe needs a non-empty party with nobody left living. Fail changes the
                    // status, so the rest of this branch is skipped.
                    if (Party.Count > 0 && Living.Count == 0)
                    {
                        Fail("wipe");
                        return;
                    }

                    FightTick(dt, present);
                    ArenaTick(dt, present);
                    // FoldTick runs at most every 2 s.
                    if (Time.time >= nextFold)
                    {
                        nextFold = Time.time + 2f;
                        HallMapConstructs.FoldTick(this, LivingPresent());
                    }

                    break;
                }

                case Finished:
                    ArenaTick(dt, present);
                    DoorTick(present);
                    if (!z.GetBool(KClosed, false))
                    {
                        // KGridSeen is refreshed while anyone stands in the grid.
                        bool grid = present.Any(p => InGrid(p.transform.position));
                        if (grid)
                        {
                            this.SetT(KGridSeen, Now);
                        }

                        // Cleanup waits until finishing and the door is fully closed (state 0), or
                        // the lobby has no gate. It then happens as soon as the grid is empty, or
                        // after FinishWait since KFinishT even if someone stays.
                        if (Finishing && (Door == 0 || !HasGate))
                        {
                            bool timedOut = !grid || Now - T(KFinishT) > FinishWait;
                            if (timedOut)
                            {
                                z.Set(KClosed, true);
                                ClearMobs();
                                RemoveLive(z);
                                PurgeSlot(z, "");
                                Plugin.Log?.LogInfo($"[Halls/maps] run {RunId}: halls closed and cleaned");
                            }
                        }
                    }

                    break;

                case Failed:
                    DoorTick(present);
                    // A Failed record without the closed flag is closed and cleared once; after
                    // that only the door keeps ticking.
                    if (!z.GetBool(KClosed, false))
                    {
                        z.Set(KClosed, true);
                        ClearMobs();
                        RemoveLive(z);
                    }

                    break;
            }
        }

        private void Fail(string why)
        {
            ZDO z = Z;
            // Only a running run can fail, so repeated calls after the first do nothing.
            if (Status != Running)
            {
                return;
            }

            z.Set(KStatus, Failed);
            z.Set(KClosed, true);
            ClearMobs();
            RemoveLive(z);
            Broadcast(FxKind.Message, Vector3.zero, 0f, 6f, "lost");
            Plugin.Log?.LogInfo("[Halls/maps] run " + RunId + " failed (" + why + ")");
        }

        // ---- lobby door -----------------------------------------------------------------

        public int Door => Z?.GetInt(KDoor, 0) ?? 0;

        /// <summary>
        /// Time of the last SetDoor, which DoorLift and DoorTick measure elapsed time from.
        /// </summary>
        public double DoorSince => T(KDoorT);
        public bool HasGate => HallMapLayouts.Gate(LobbyLayout(Theme)).HasValue;

        /// How far the door has risen, from 0 (down) to 1 (up).
        public float DoorLift
        {
            get
            {
                // Example: rising for 3.5 s gives 3.5 / 7 = 0.5, and SmoothStep keeps 0.5.
                // Lowering for 4.5 s or more gives 0.
                double elapsed = Now - DoorSince;
                switch (Door)
                {
                    case RiseStretch:
                        return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((float)(elapsed / RiseTime)));

                    case DoorUp:
                        return 1f;

                    case DoorDown:
                        return 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((float)(elapsed / FallTime)));

                    default:
                        return 0f;
                }
            }
        }

        private void SetDoor(int st)
        {
            // The state and its timestamp are written together, so elapsed time restarts at every
            // change.
            Z.Set(KDoor, st);
            this.SetT(KDoorT, Now);
            Plugin.Log?.LogInfo($"[Halls/maps] run {RunId}: door {(st == RiseStretch ? "rising" : st == DoorDown ? "lowering" : st == DoorUp ? "open" : "closed")}");
        }

        /// The pressure pad: both the entry cell and the lobby sill have floor under them.
        private bool EntryStands()
        {
            // Both rays start 2 m up and reach 4 m down. One is 10 m behind the entry cell centre
            // and one is 1 m into the lobby. Before the grid is built it is always false.
            PlacedCell top = Plan?.Entry;
            if (top == null || !gridBuilt)
            {
                return false;
            }

            return Physics.Raycast(this.World(top.At + new Vector3(0f, 2f, -10f)), Vector3.down, 4f, SolidMask, QueryTriggerInteraction.Ignore) && Physics.Raycast(this.World(HallMapPlan.Lobby + new Vector3(0f, 2f, 1f)), Vector3.down, 4f, SolidMask, QueryTriggerInteraction.Ignore);
        }

        private void DoorTick(List<Player> present)
        {
            if (!HasGate)
            {
                return;
            }

            int st = Door;
            double elapsed = Now - DoorSince;
            // Timed transitions come first and end the tick, so at most one door change happens
            // per tick.
            if (st == RiseStretch && elapsed >= RiseTime)
            {
                SetDoor(DoorUp);
                return;
            }

            if (st == DoorDown && elapsed >= FallTime)
            {
                SetDoor(DoorClosed);
                return;
            }

            // While finishing the exit only ever comes down.
            if (Finishing)
            {
                if (st == DoorUp)
                {
                    SetDoor(DoorDown);
                }

                return;
            }

            List<Player> alive = present.Where(p => Living.Contains(p.GetPlayerID())).ToList();
            // The gate position comes from the lobby layout's gate anchor, converted to world
            // space.
            Vector3 gateAt = this.World(HallMapPlan.Lobby + HallMapLayouts.Gate(LobbyLayout(Theme)).Value.Item1);

            switch (Status)
            {
                case Active:
                    // During Active the door rises once the pressure pad holds and HoldDoor is not
                    // set.
                    if (st == DoorClosed && EntryStands() && !HoldDoor)
                    {
                        SetDoor(RiseStretch);
                    }

                    break;

                case Running:
                    // A raised door lowers after DepartLag when every living member present is in
                    // the grid. An empty list never satisfies this, so then only the Arriving
                    // timeout lowers it.
                    if (st == DoorUp && ((alive.Count > 0 && alive.All(p => InGrid(p.transform.position)) && elapsed > DepartLag) || elapsed > Arriving))
                    {
                        SetDoor(DoorDown);
                    }
                    else if (st == DoorClosed && alive.Any(p => InLobby(p.transform.position) && HallsRooms.Flat(p.transform.position, gateAt) < StrayGrace))
                    {
                        // A living member waiting at the gate in the lobby opens it again.
                        SetDoor(RiseStretch);
                    }

                    break;

                case Finished:
                    // KWonOpen makes the victory opening happen once. After that the door stays
                    // closed when it closes.
                    if (!Z.GetBool(KWonOpen, false) && st == DoorClosed)
                    {
                        Z.Set(KWonOpen, true);
                        SetDoor(RiseStretch);
                    }

                    break;

                default:
                    // In any other status a raised door lowers. A rising door first completes to
                    // up, then lowers on a later tick.
                    if (st == DoorUp)
                    {
                        SetDoor(DoorDown);
                    }

                    break;
            }
        }

        public string Diagnose()
        {
            if (!Valid)
            {
                return "no record";
            }

            Player me = Player.m_localPlayer;
            // A one-line state summary for logs or console output, with the local player's
            // position given in run-local coordinates.
            return $"run {RunId}, status {Status}, map {MapId}, owner {(nview.IsOwner() ? "me" : Z.GetOwner().ToString())}, present {Present().Count}, living {Living.Count}, "
                 + $"mobs {Mobs(-1).Count}, built {gridCells}/{Plan?.Cells.Count ?? 0}, me {(me != null ? Local(me.transform.position).ToString("0.0") : "-")}";
        }

        // ---- requests (client to owner) ----------------------------------------------

        /// A request from here to the owner; the answer comes back through done.
        public void Ask(Act act, int a = 0, int b = 0, Action<bool, string> done = null)
        {
            Player me = Player.m_localPlayer;
            // Without a valid record or a local player the callback is answered false at once and
            // no rpc is sent.
            if (!Valid || me == null)
            {
                done?.Invoke(false, "");
                return;
            }

            // Tickets only increase, and a callback is stored only when one was given, so
            // fire-and-forget requests leave nothing waiting.
            long ticket = ++nextTicket;
            if (done != null)
            {
                waiting[ticket] = done;
            }

            // The write order here must match the read order in OnAsk.
            ZPackage pkg = new ZPackage();
            pkg.Write((int)act);
            pkg.Write(a);
            pkg.Write(b);
            pkg.Write(ticket);
            pkg.Write(me.GetPlayerID());
            pkg.Write(me.GetPlayerName());
            pkg.Write(me.transform.position);
            // The request goes to the view's owner, which alone answers it in OnAsk.
            nview.InvokeRPC(AskRpc, pkg);
        }

        private void OnAsk(long sender, ZPackage pkg)
        {
            // Non-owners drop requests, so only the owner's Handle ever changes the record.
            if (!nview.IsOwner())
            {
                return;
            }

            bool ok = false;
            string payload = "";
            long ticket = 0;
            try
            {
                Act act = (Act)pkg.ReadInt();
                int a = pkg.ReadInt();
                int b = pkg.ReadInt();
                ticket = pkg.ReadLong();
                long pid = pkg.ReadLong();
                string name = pkg.ReadString();
                Vector3 at = pkg.ReadVector3();
                // If reading or handling throws, ok stays false and the reply still goes out with
                // whatever ticket was read.
                ok = Handle(act, a, b, pid, name, at, out payload);
            }
            catch (Exception exception)
            {
                LogOnce.Say("[Halls/maps]", "request: " + exception.Message, true);
            }

            ZPackage reply = new ZPackage();
            reply.Write(ticket);
            reply.Write(ok);
            reply.Write(payload ?? "");
            // The reply goes only to the requesting peer.
            nview.InvokeRPC(sender, ReplyRpc, reply);
        }

        private void OnReply(long sender, ZPackage pkg)
        {
            long ticket = pkg.ReadLong();
            bool ok = pkg.ReadBool();
            string payload = pkg.ReadString();
            if (waiting.TryGetValue(ticket, out Action<bool, string> done))
            {
                // The entry is removed before the callback runs, so each callback fires at most
                // once. Unknown tickets are ignored.
                waiting.Remove(ticket);
                try { done?.Invoke(ok, payload); } catch (Exception exception) { LogOnce.Say("[Halls/maps]", "response: " + exception.Message, true); }
            }
        }

        /// Runs on the owner. True grants the request; the payload says what was granted or why not.
        private bool Handle(Act act, int a, int b, long pid, string name, Vector3 at, out string payload)
        {
            payload = "";
            ZDO z = Z;
            int status = Status;
            switch (act)
            {
                case Act.Enter:
                    // Non-members are refused before anything else is checked.
                    if (!Party.Contains(pid))
                    {
                        payload = "not-party";
                        return false;
                    }

                    // Members who fell are refused during a live run, and in Finished until Over
                    // is set.
                    if ((status == Active || status == Running || (status == Finished && !Over)) && Dead.Contains(pid))
                    {
                        payload = "fallen";
                        return false;
                    }

                    if (status == Active || status == Running)
                    {
                        if (!Living.Contains(pid))
                        {
                            payload = "fallen";
                            return false;
                        }

                        // The first accepted entry while Active starts the run, like the grid
                        // check in OwnerTick.
                        if (status == Active)
                        {
                            z.Set(KStatus, Running);
                            this.SetT(KStart, Now);
                            Plugin.Log?.LogInfo($"[Halls/maps] run {RunId}: started, party {Party.Count}");
                        }

                        payload = "entry";
                        return true;
                    }

                    // After a win, and until the run is over, entry leads to the arena.
                    if (status == Finished && !Over)
                    {
                        payload = "arena";
                        return true;
                    }

                    payload = status == Failed ? "failed" : "closed";
                    return false;

                case Act.Died:
                    // A death is recorded once per member, and only in a status accepted by Marks.
                    if (!Marks(status) || !Party.Contains(pid) || Dead.Contains(pid))
                    {
                        return false;
                    }

                    {
                        List<long> dd = Dead;
                        dd.Add(pid);
                        z.Set(KDead, Join(dd));
                        PlacedCell at2 = CellAt(at);
                        // A death inside the arena counts against the boss cell. Outside any cell
                        // it is recorded as -1.
                        int cellIndex = Plan != null && Plan.InArena(Local(at)) ? Plan.BossIndex : at2 != null ? at2.Index : -1;
                        // Entries are appended as id@cell, comma separated, for example
                        // 42@3,57@-1, which is the form DeadAt parses.
                        z.Set(KDeadAt, z.GetString(KDeadAt, "") + (z.GetString(KDeadAt, "").Length > 0 ? "," : "") + pid.ToString(CultureInfo.InvariantCulture) + "@" + cellIndex);
                        Broadcast(FxKind.Message, Vector3.zero, 0f, 4f, "fell:" + name);
                        return true;
                    }

                case Act.Quit:
                    // Quitting is accepted only during Running, once per member, and never for the
                    // fallen.
                    if (status != Running || !Party.Contains(pid) || Quit.Contains(pid) || Dead.Contains(pid))
                    {
                        return false;
                    }

                    {
                        List<long> qq = Quit;
                        qq.Add(pid);
                        z.Set(KQuit, Join(qq));
                        return true;
                    }

                case Act.Back:
                    // Members may always go back; anyone may while the status is Lobby.
                    return Party.Contains(pid) || status == Lobby;

                case Act.Open:
                case Act.Take:
                case Act.Break:
                case Act.Hit:
                case Act.Urn:
                case Act.Forge:
                    // All loot actions go to Loot, which fills the payload.
                    return this.Loot(act, a, b, pid, out payload);

                case Act.Altar:
                    return AltarAsk(pid, out payload);

                case Act.Mine:
                    return MineAsk(a, b, out payload);

                default:
                    return false;
            }
        }

        /// Statuses in which a party member's death is recorded.
        internal static bool Marks(int status)
        {
            return status == Active || status == Running || status == Finished;
        }

        /// Where each fallen member went down, by cell index.
        internal Dictionary<long, int> DeadAt()
        {
            var at = new Dictionary<long, int>();
            // Empty parts are skipped, malformed parts are ignored, and a repeated id keeps its
            // last cell.
            foreach (string part in (Z?.GetString(KDeadAt, "") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = part.Split('@');
                if (p.Length == 2 && long.TryParse(p[0], out long id) && int.TryParse(p[1], out int cell))
                {
                    at[id] = cell;
                }
            }

            return at;
        }

        internal void Broadcast(FxKind kind, Vector3 at, float r, float time, string text = "")
        {
            if (!Valid)
            {
                return;
            }

            ZPackage pkg = new ZPackage();
            pkg.Write((int)kind);
            pkg.Write(at);
            pkg.Write(r);
            pkg.Write(time);
            pkg.Write(text ?? "");
            // Sent to every peer. OnFx drops it for players outside the run.
            nview.InvokeRPC(ZNetView.Everybody, FxRpc, pkg);
        }

        private void OnFx(long sender, ZPackage pkg)
        {
            try
            {
                FxKind kind = (FxKind)pkg.ReadInt();
                Vector3 at = pkg.ReadVector3();
                float r = pkg.ReadSingle();
                float time = pkg.ReadSingle();
                string text = pkg.ReadString();

                Player me = Player.m_localPlayer;
                // Effects play only for a local player standing inside this run.
                if (me == null || !Inside(me.transform.position))
                {
                    return;
                }

                HallMapFx.Event(this, kind, at, r, time, text);
            }
            catch (Exception exception)
            {
                LogOnce.Say("[Halls/maps]", "fx: " + exception.Message, true);
            }
        }

        internal static void Fx(string prefab, Vector3 at)
        {
            HallsRun.Fx(prefab, at);
        }

        // ---- membership ------------------------------------------------------------

        private static List<ZDO> AllRecords()
        {
            return ZdoRegistry.Of(PrefabId, null);
        }

        internal static bool HoldsMap(string mapId)
        {
            // Counts a record of any status, closed ones included.
            return AllRecords().Any(z => z.GetString(KMapId, "") == mapId);
        }

        internal static bool EndedMap(string mapId)
        {
            // A map counts as ended once any record for it is Finished, Failed or SClosed.
            return AllRecords().Any(z => z.GetString(KMapId, "") == mapId && (z.GetInt(KStatus, 0) == Finished || z.GetInt(KStatus, 0) == Failed || z.GetInt(KStatus, 0) == SClosed));
        }

        private static List<ZDO> AllWith(string prefabName)
        {
            return ZdoRegistry.Of(prefabName, null);
        }

        private static Vector3 SlotOf(ZDO z)
        {
            // Records without a stored slot fall back to their current position.
            return z.GetVec3(KSlot, z.GetPosition());
        }

        private static List<Vector3> PeerPositions()
        {
            // Peer reference positions, plus the local player and, on a non-dedicated host, its
            // own reference position. Duplicates do not matter because callers only test Any.
            List<Vector3> peers = ZNet.instance != null
                ? ZNet.instance.GetPeers().Select(p => p.m_refPos).ToList()
                : new List<Vector3>();
            if (Player.m_localPlayer != null)
            {
                peers.Add(Player.m_localPlayer.transform.position);
            }

            if (ZNet.instance != null && !ZNet.instance.IsDedicated())
            {
                peers.Add(ZNet.instance.GetReferencePosition());
            }

            return peers;
        }

        private static Dictionary<long, Vector3> PlayerPositions()
        {
            var dict = new Dictionary<long, Vector3>();
            if (ZNet.instance == null)
            {
                return dict;
            }

            // Each player is keyed by the player ID read from its character ZDO, and players whose
            // ZDO is not loaded are skipped.
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                ZDO z = ZDOMan.instance.GetZDO(info.m_characterID);
                if (z != null)
                {
                    dict[z.GetLong(ZDOVars.s_playerID, 0)] = z.GetPosition();
                }
            }

            if (Player.m_localPlayer != null)
            {
                // The local player's live transform replaces its possibly older ZDO position.
                dict[Player.m_localPlayer.GetPlayerID()] = Player.m_localPlayer.transform.position;
            }

            return dict;
        }

        /// True inside that run's own lobby shell: its own world height band and its own side of the footpath.
        private static bool InLobbyOf(ZDO rec, Vector3 p)
        {
            // Needs the body above SlotBand, within SlotHeight of the slot's height, and inside
            // the lobby's local area relative to the slot.
            return p.y > SlotBand && Mathf.Abs(p.y - SlotOf(rec).y) < SlotHeight && InLobbyLocal(p - SlotOf(rec));
        }

        private static bool InSlotOf(ZDO rec, Vector3 p)
        {
            return InSlotAt(SlotOf(rec), p);
        }

        /// The rectangle around a known slot at the run's own height.
        private static bool InSlotAt(Vector3 slot, Vector3 p)
        {
            // Example: for a slot at height 3500, a body at 3550 passes the height check, while
            // one at 3570 or at 2900 fails.
            if (p.y < SlotBand || Mathf.Abs(p.y - slot.y) > SlotHeight)
            {
                return false;
            }

            Vector3 l = p - slot;
            // The rectangle spans ReachX each side, ReachBack behind and ReachZFront ahead of the
            // slot.
            return Mathf.Abs(l.x) < ReachX && l.z > -ReachBack && l.z < ReachZFront;
        }

        /// True while any other map run anchored at the same gateway is still up.
        internal static bool GateBusy(string gate)
        {
            if (string.IsNullOrEmpty(gate))
            {
                return false;
            }

            // Peer positions are read only once they are needed.
            List<Vector3> peers = null;
            foreach (ZDO z in AllRecords())
            {
                if (z.GetString(KGateId, "") != gate)
                {
                    continue;
                }

                int status = z.GetInt(KStatus, 0);
                // A record at this gateway keeps it busy while Ready, Active or Running.
                if (status == Ready || status == Active || status == Running)
                {
                    return true;
                }

                // A finished or lobby record keeps the gateway busy while it is not closed and any
                // peer still stands in its slot.
                if (!z.GetBool(KClosed, false))
                {
                    peers = peers ?? PeerPositions();
                    if (peers.Any(p => InSlotOf(z, p)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool GraveIn(ZDO rec, long pid = 0)
        {
            foreach (ZDO grave in AllWith("Player_tombstone"))
            {
                // A pid of 0 matches tombstones of any owner.
                if (pid != 0 && grave.GetLong(ZDOVars.s_owner, 0) != pid)
                {
                    continue;
                }

                if (InSlotOf(rec, grave.GetPosition()))
                {
                    return true;
                }
            }

            return false;
        }

        internal static Vector3 LobbySpawn(ZDO rec)
        {
            Theme theme = (Theme)rec.GetInt(KTheme, 0);
            Layout l = LobbyLayout(theme);

            // Lifted 0.4 m so the body does not start inside the lobby floor.
            return SlotOf(rec) + HallMapPlan.Lobby + Arrive(l) + Vector3.up * 0.4f;
        }

        public static Layout LobbyLayout(Theme t)
        {
            return HallMapLayouts.Hall(t);
        }

        /// The arrival point for a lobby; a layout without one falls back to its safe patch.
        internal static Vector3 Arrive(Layout l)
        {
            // A layout without an arrive anchor uses its safe anchor, or (0, 0, -30) when that is
            // missing too.
            if (!l.Anchors.ContainsKey("arrive"))
            {
                return l.Anchor("safe", new Vector3(0f, 0f, -30f));
            }

            return l.Anchor("arrive", Vector3.zero);
        }
    }
}
