/*
 * Drives one scripted pass through a Halls run as a resumable state machine: each call to MoveNext
 * runs from the step stored in ypd until it hands a sub-step to ype and returns true, then picks
 * up there on the next call. Numbered cases are resume points after a yield, while the named At
 * constants are loop targets reached with continue in the same call, so several of them can run
 * without yielding. The pass places a level 80 gate, enters it, clears every room and boss while
 * swearing oaths at the Keeper, then checks treasury loot, altar points and the exit. Shared
 * progress lives in fields (ypg for the run, ypi for the current hall, yph for the current deal)
 * that are cleared as each stage ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class bqh : IEnumerator<object>, IDisposable, IEnumerator
        {
            bool IEnumerator.MoveNext()
            {
                // Jump targets sit from 100 up so they never collide with the yield resume points
                // 0 to 35.
                const int AtHall = 100, AtKeeper = 101, AtOath = 102, AtDoors = 103, AtRoomShot = 104,
                    AtSolve = 105, AtChest = 106, AtExit = 107, AtNext = 108, AtEnd = 109,
                    AtTreasury = 110, AtQuit = 111;
                // Every return sets pf first, so the finally block below disposes only when an
                // exception leaves the method.
                bool pf = false;
                try
                {
                    // ypd is read once into at, and the loop then moves between states through at
                    // alone until a step yields.
                    int at = ypd;
                    for (;;)
                    {
                        switch (at)
                        {
                        // Any value with no case, including the negative values written while a
                        // step runs, ends the sequence without disposing.
                        default:
                            pf = true;
                            return false;
                        case 0:
                            // Writing a negative value before the work means a call that lands
                            // before the next resume point is stored falls to the default branch
                            // instead of repeating this step.
                            ypd = -1;
                            ypf = new apk();
                            ypf.p = p;
                            SelfTest.ErrStart();
                            SelfTest.acBad = 0;
                            SelfTest.Clear(ypf.p);
                            ypf.p.SetGodMode(true);
                            ype = SelfTest.ToArena(ypf.p);
                            ypd = 1;
                            pf = true;
                            return true;
                        case 1:
                            ypd = -1;
                            SelfTest.HPurgeMine(ypf.p);
                            SelfTest.HTests(true);
                            // The three custom-data entries are kept in ypj, ypk and ypl before
                            // the marks and applied entries are removed, so the run starts with
                            // none of them set; pt.sub.active is saved but left in place.
                            ypj = ypf.p.m_customData.TryGetValue("pt.halls.marks", out var mk) ? mk : null;
                            ypk = ypf.p.m_customData.TryGetValue("pt.halls.applied", out var ap) ? ap : null;
                            ypl = ypf.p.m_customData.TryGetValue("pt.sub.active", out var sb) ? sb : null;
                            ypf.p.m_customData.Remove("pt.halls.marks");
                            ypf.p.m_customData.Remove("pt.halls.applied");
                            ypd = -3;
                            // ypg and ypf share the same player reference through ypg.ron, so
                            // later reassignments of ypg.ron.p are seen by everything that reads
                            // through ypf.
                            ypg = new apl();
                            ypg.ron = ypf;
                            // Gate level 80 is what the checks in the next steps expect on the
                            // gate, the run and the interior.
                            ypm = SelfTest.HGate(ypg.ron.p, 80);
                            ype = SelfTest.W(1f);
                            ypd = 2;
                            pf = true;
                            return true;
                        case 2:
                            ypd = -3;
                            // The message uses null-conditional reads so it can still be built
                            // when the gate is missing.
                            SelfTest.Ac(ypm != null && ypm.Level == 80 && ypm.Tier == 2,
                                $"gate placed: level {ypm?.Level}, tier {ypm?.Tier}");
                            {
                                var cam = GameCamera.instance;
                                // A distance of 6 is set only when a camera instance exists,
                                // before the look and the halls-gate shot.
                                if (cam != null) cam.m_distance = 6f;
                            }
                            SelfTest.HLook(ypg.ron.p, ypm.transform.position);
                            ype = SelfTest.Shot("halls-gate", 0.6f);
                            ypd = 3;
                            pf = true;
                            return true;
                        case 3:
                            ypd = -3;
                            SelfTest.Line("  gate hover: " + ypm.GetHoverText().Replace("\n", " | "));
                            ype = SelfTest.HEnter(ypg.ron.p, ypm, false);
                            ypd = 4;
                            pf = true;
                            return true;
                        case 4:
                            ypd = -3;
                            // The player is read again from Player.m_localPlayer after entering,
                            // and the same refresh follows every later step that moves the player
                            // between areas.
                            ypg.ron.p = Player.m_localPlayer;
                            ypg.run = HallsRun.Mine;
                            SelfTest.Ac(ypg.run != null,
                                "entered: a run of my own at its slot " + (ypg.run != null ? ypg.run.Root.ToString() : "-"));
                            // Without a run no later state has anything to act on, so the pass
                            // jumps straight to the quit path.
                            if (ypg.run == null) { at = AtQuit; continue; }
                            // The run record's id is kept in ypg.runZid so the final step can look
                            // the record up again even after the run object is gone.
                            ypg.runZid = ypg.run.GetComponent<ZNetView>().GetZDO().m_uid;
                            ypn = ypg.run.Id;
                            // The run must carry the gate's level 80 and tier 2 and status 0; the
                            // slot's own level is printed only to show it differs.
                            SelfTest.Ac(ypg.run.Level == 80 && ypg.run.Tier == 2 && ypg.run.Status == 0,
                                $"run: level {ypg.run.Level} (the gate's, not the slot's {Encounters.Encounter.LevelAt(ypg.run.Root)}), tier {ypg.run.Tier}, status {ypg.run.Status}");
                            SelfTest.Ac(CreatureLevels.AreaLevel(ypg.ron.p.transform.position) == 80,
                                $"interior level at the player: {CreatureLevels.AreaLevel(ypg.ron.p.transform.position)}");
                            ypo = ypg.run.Route;
                            // The route must be 3 trials over 3 floors, 6 rooms counting the floor
                            // bosses, with 2 or 3 doors leading out of the first hall.
                            SelfTest.Ac(ypo != null && ypo.Floors == 3 && ypo.Length == 3 && ypo.Rooms == 6
                                && ypo.Start.Count >= 2 && ypo.Start.Count <= 3,
                                $"route: {ypo?.Length} trials over {ypo?.Floors} floors, {ypo?.Rooms} rooms with the floor bosses, {ypo?.Start.Count} doors from the first hall, {ypo?.Nodes.Count} nodes");
                            SelfTest.Ac(ypg.run.InStartLobby(ypg.ron.p.transform.position), "standing in the first hall");
                            ype = SelfTest.Shot("halls-first-hall", 0.8f);
                            ypd = 5;
                            pf = true;
                            return true;
                        case 5:
                            ypd = -3;
                            HallsUI.Book(ypg.run);
                            ype = SelfTest.W(1f);
                            ypd = 6;
                            pf = true;
                            return true;
                        case 6:
                            ypd = -3;
                            ype = SelfTest.Shot("halls-book", 0.3f);
                            ypd = 7;
                            pf = true;
                            return true;
                        case 7:
                            ypd = -3;
                            SelfTest.Ac(HallsWindow.IsOpen, "the book opens the route map");
                            HallsWindow.Close();
                            // Only the Keeper flagged StartHall is used here; First throws if the
                            // start hall has none.
                            ypp = SelfTest.HProps(ypg.run, PropKind.Keeper).First(k => k.StartHall);
                            ypp.Interact(ypg.ron.p, false, false);
                            ype = SelfTest.W(0.3f);
                            ypd = 8;
                            pf = true;
                            return true;
                        case 8:
                            ypd = -3;
                            // In the first hall the Keeper must open no window and the run must
                            // hold no offered deals.
                            SelfTest.Ac(!HallsWindow.IsOpen && ypg.run.Offered.Count == 0,
                                "no deals in the first hall (the Keeper opens no window)");
                            HallsWindow.Close();
                            // ypq counts rooms entered, ypr records that the one-time deal-room
                            // check has run, and yps holds the node of the last room solved, with
                            // -1 meaning none yet.
                            ypq = 0;
                            ypr = false;
                            yps = -1;
                            // Entry to the hall loop goes through AtNext so the run status decides
                            // whether there is a hall to visit.
                            at = AtNext;
                            continue;
                        case AtHall:
                            // A fresh ypi per hall holds that hall's start flag and the node seen
                            // before a door is used.
                            ypi = new apm();
                            ypi.rpf = ypg;
                            // Phase 3 means the guardian is already down, so the loop moves to the
                            // end checks.
                            if (ypi.rpf.run.Phase == 3) { at = AtEnd; continue; }
                            ypi.start = ypi.rpf.run.Status == 0;
                            // Status 0 marks the first hall, and an empty offer list means nothing
                            // to swear, so both go straight to the doors.
                            if (ypi.start || ypi.rpf.run.Offered.Count <= 0) { at = AtDoors; continue; }
                            yph = new apn();
                            yph.rpi = ypi;
                            // Outside the first hall exactly three deals must be offered, and none
                            // of them may appear as oath stones placed in the hall.
                            SelfTest.Ac(yph.rpi.rpf.run.Offered.Count == 3,
                                $"after room {ypq}: exactly three deals ({yph.rpi.rpf.run.Offered.Count})");
                            SelfTest.Line("  offers: " + string.Join(" || ",
                                yph.rpi.rpf.run.Offered.Select(d => d.Bonus.ToString() + " + " + d.Hazard.ToString())));
                            SelfTest.Ac(SelfTest.HProps(yph.rpi.rpf.run, PropKind.Oath).Count == 0,
                                $"no oath stones in the hall ({SelfTest.HProps(yph.rpi.rpf.run, PropKind.Oath).Count})");
                            // The hall's own Keeper is the one not flagged StartHall; without him
                            // no oath can be sworn and the pass ends.
                            ypw = SelfTest.HProps(yph.rpi.rpf.run, PropKind.Keeper).FirstOrDefault(k => !k.StartHall);
                            if (ypw == null)
                            {
                                SelfTest.Ac(false, "no Keeper in the Keeper's hall");
                                at = AtEnd;
                                continue;
                            }
                            {
                                // The expected spot is the lobby's keeper anchor for Trial.Watch,
                                // turned into a world position, and the Keeper must stand within
                                // 0.3 m of it with his mark object active.
                                var anchor = yph.rpi.rpf.run.World(HallsRun.LobbyAt,
                                    yph.rpi.rpf.run.Anchor(HallsRooms.Kind.Lobby, "keeper", Trial.Watch));
                                SelfTest.Ac(Vector3.Distance(ypw.transform.position, anchor) < 0.3f
                                        && ypw.Mark != null && ypw.Mark.activeSelf,
                                    $"the Keeper at his anchor ({Vector3.Distance(ypw.transform.position, anchor):0.00} m), yaw {ypw.transform.eulerAngles.y:0}, the quest sign over him");
                            }
                            // The player is placed 2.5 m along the Keeper's forward direction and
                            // 0.3 m up, then looks at a point 1.6 m above his feet.
                            SelfTest.Move(yph.rpi.rpf.ron.p,
                                ypw.transform.position + ypw.transform.forward * 2.5f + Vector3.up * 0.3f);
                            SelfTest.HLook(yph.rpi.rpf.ron.p, ypw.transform.position + Vector3.up * 1.6f);
                            ype = SelfTest.W(0.3f);
                            ypd = 9;
                            pf = true;
                            return true;
                        case 9:
                            ypd = -3;
                            // Once ypr is set the keeper shot is skipped, so it is taken only in
                            // halls visited before the deal-room check.
                            if (ypr) { at = AtKeeper; continue; }
                            ype = SelfTest.Shot("halls-lobby-keeper", 0.6f);
                            ypd = 10;
                            pf = true;
                            return true;
                        case 10:
                            ypd = -3;
                            at = AtKeeper;
                            continue;
                        case AtKeeper:
                            // Any open window is closed first so the Keeper's window is the one
                            // read back in the next step.
                            HallsWindow.Close();
                            ypw.Interact(yph.rpi.rpf.ron.p, false, false);
                            ype = SelfTest.W(0.8f);
                            ypd = 11;
                            pf = true;
                            return true;
                        case 11:
                            ypd = -3;
                            ypx = HallsWindow.Instance;
                            // The Keeper's window must be open with its deals shown as exactly
                            // three cards.
                            SelfTest.Ac(ypx != null && ypx.DealsShown && ypx.DealCards == 3,
                                $"E on the Keeper opens his window with the three oaths ({(ypx != null && ypx.DealsShown ? ypx.DealCards : 0)} cards)");
                            if (ypr) { at = AtOath; continue; }
                            ype = SelfTest.Shot("halls-deals", 0.3f);
                            ypd = 12;
                            pf = true;
                            return true;
                        case 12:
                            ypd = -3;
                            at = AtOath;
                            continue;
                        case AtOath:
                            // The Stone Flesh deal is chosen when offered, since the deal-room
                            // check later looks for its effect; otherwise the first card is sworn.
                            yph.pick = yph.rpi.rpf.run.Offered.FindIndex(d => d.Hazard == Hazard.StoneFlesh);
                            if (yph.pick < 0) yph.pick = 0;
                            yph.sworn = false;
                            if (ypx != null) ypx.Swear(yph.pick);
                            // The step handed to Until uses yph.rpj, and the next state reads
                            // yph.sworn, which is reset just above.
                            ype = SelfTest.Until(yph.rpj, 4f);
                            ypd = 13;
                            pf = true;
                            return true;
                        case 13:
                            ypd = -3;
                            SelfTest.Ac(yph.sworn, $"the oath sworn in the window: card {yph.pick + 1}");
                            ype = SelfTest.W(0.4f);
                            ypd = 14;
                            pf = true;
                            return true;
                        case 14:
                            ypd = -3;
                            HallsWindow.Close();
                            // Hall-local references are dropped so the next hall starts without a
                            // stale Keeper or window.
                            yph = null; ypw = null; ypx = null;
                            at = AtDoors;
                            continue;
                        case AtDoors:
                            // The deal count before any door is used is kept in ypt for the check
                            // after entering the room.
                            ypt = ypi.rpf.run.Deals.Count;
                            {
                                // Only doors that pass ypi.rpg are counted; one to three must
                                // qualify, and the one with the lowest Idx is used.
                                var doors = SelfTest.HProps(ypi.rpf.run, PropKind.Door).Where(ypi.rpg).ToList();
                                SelfTest.Ac(doors.Count >= 1 && doors.Count <= 3,
                                    $"{doors.Count} door(s) with cards: {string.Join(" / ", doors.Select(d => d.GetHoverText().Split('\n').Skip(1).FirstOrDefault()))}");
                                ypi.nodeWas = ypi.rpf.run.Node;
                                doors.OrderBy(d => d.Idx).First().Interact(ypi.rpf.ron.p, false, false);
                            }
                            ype = SelfTest.Until(ypi.rph, 15f);
                            ypd = 15;
                            pf = true;
                            return true;
                        case 15:
                            ypd = -3;
                            // An unchanged node means the door did not move the run, so the run's
                            // diagnosis is reported and the pass ends.
                            if (ypi.rpf.run.Node == ypi.nodeWas)
                            {
                                SelfTest.Ac(false, "the chosen door did not open: " + ypi.rpf.run.Diagnose());
                                at = AtEnd;
                                continue;
                            }
                            // The predicate is created once and cached in ypi.rpf.roo, so later
                            // halls reuse the same delegate.
                            ype = SelfTest.Until(ypi.rpf.roo ?? (ypi.rpf.roo = ypi.rpf.rou), 25f);
                            ypd = 16;
                            pf = true;
                            return true;
                        case 16:
                            ypd = -3;
                            ypi.rpf.ron.p = Player.m_localPlayer;
                            // The room counter rises here, so the first room entered is room 1.
                            ypq++;
                            {
                                bool inside = ypi.rpf.run.Phase == 1 && ypi.rpf.run.InRoom(ypi.rpf.ron.p.transform.position);
                                SelfTest.Ac(inside, $"room {ypq}: {ypi.rpf.run.CurrentTrial} at node {ypi.rpf.run.Node}, the player inside it"
                                    + (inside ? "" : " - " + ypi.rpf.run.Diagnose()));
                                // Entering may add only the sworn oath: with ypt at 1 in a later
                                // hall the count must become 2, while in the first hall it must
                                // stay at ypt; an empty offer list also passes.
                                SelfTest.Ac(ypi.rpf.run.Deals.Count == ypt
                                        + (ypi.start ? 0 : 1)
                                    || ypi.rpf.run.Offered.Count == 0,
                                    $"entering the room added nothing: deals {ypt} -> {ypi.rpf.run.Deals.Count} (only the chosen oath)");
                                // Only the first room fixes the party, which must then hold this
                                // player with run status 1.
                                if (ypi.start)
                                    SelfTest.Ac(ypi.rpf.run.Party.Contains(ypi.rpf.ron.p.GetPlayerID()) && ypi.rpf.run.Status == 1,
                                        "the party is fixed at the first room");
                            }
                            ype = SelfTest.W(4f + 0.5f);
                            ypd = 17;
                            pf = true;
                            return true;
                        case 17:
                            ypd = -3;
                            // The deal-room check runs once, in room 2, and only while exactly one
                            // deal is in force.
                            if (ypq != 2 || ypi.rpf.run.DealsInForce.Count != 1 || ypr) { at = AtRoomShot; continue; }
                            ypr = true;
                            {
                                var d = ypi.rpf.run.DealsInForce[0];
                                var alive = ypi.rpf.run.Mobs(-1, -1).FirstOrDefault();
                                SelfTest.Line($"  deal in force: {d.Bonus} + {d.Hazard}");
                                // With Stone Flesh in force a living creature's pt.halls.hp must
                                // be 1.15 within 0.01 or above 1.5.
                                if (d.Hazard == Hazard.StoneFlesh && alive != null)
                                    SelfTest.Ac(Mathf.Abs(alive.m_nview.GetZDO().GetFloat("pt.halls.hp", 0f) - 1.15f) < 0.01f
                                            || alive.m_nview.GetZDO().GetFloat("pt.halls.hp", 0f) > 1.5f,
                                        $"Stone Flesh on this room's creatures: x{alive.m_nview.GetZDO().GetFloat("pt.halls.hp", 0f):0.00}");
                                // yps still holds the node of room 1, whose rewards must record 0
                                // deals, since it was entered before any oath was sworn.
                                SelfTest.Ac(ypi.rpf.run.Z.GetInt(ypi.rpf.run.R("dc", yps), -1) == 0,
                                    $"the finished room's rewards keep the deals of their time: {ypi.rpf.run.Z.GetInt(ypi.rpf.run.R("dc", yps), -1)}");
                            }
                            ype = SelfTest.Shot("halls-room-with-deal", 0.3f);
                            ypd = 18;
                            pf = true;
                            return true;
                        case 18:
                            ypd = -3;
                            at = AtRoomShot;
                            continue;
                        case AtRoomShot:
                            // Only room 1 gets the halls-room-1 shot.
                            if (ypq != 1) { at = AtSolve; continue; }
                            ype = SelfTest.Shot("halls-room-1", 0.3f);
                            ypd = 19;
                            pf = true;
                            return true;
                        case 19:
                            ypd = -3;
                            at = AtSolve;
                            continue;
                        case AtSolve:
                            // The node is stored before solving so the next room's deal check can
                            // read the rewards of this one.
                            yps = ypi.rpf.run.Node;
                            ype = SelfTest.HSolve(ypi.rpf.ron.p, ypi.rpf.run, 150f);
                            ypd = 20;
                            pf = true;
                            return true;
                        case 20:
                            ypd = -3;
                            // Reaching the route's boss node marks the final room: there a win
                            // means phase 3, elsewhere phase 2.
                            ypu = ypi.rpf.run.Node == ypi.rpf.run.Route.Boss;
                            {
                                bool won = ypu ? ypi.rpf.run.Phase == 3 : ypi.rpf.run.Phase == 2;
                                SelfTest.Ac(won, $"room {ypq} ({ypi.rpf.run.CurrentTrial}) done: phase {ypi.rpf.run.Phase}"
                                    + (won ? "" : " - " + ypi.rpf.run.Diagnose()));
                                if (!won) { at = AtEnd; continue; }
                            }
                            // Rooms whose route node is a boss also get HAltar for that node's
                            // floor; a node missing from the route counts as not a boss.
                            if (!(ypi.rpf.run.Route[ypi.rpf.run.Node]?.IsBoss ?? false)) { at = AtChest; continue; }
                            ype = SelfTest.HAltar(ypi.rpf.run, ypi.rpf.run.RunFloor(ypi.rpf.run.Node));
                            ypd = 21;
                            pf = true;
                            return true;
                        case 21:
                            ypd = -3;
                            at = AtChest;
                            continue;
                        case AtChest:
                            // After the final boss the run's treasury is checked at the end
                            // instead of a room chest.
                            if (ypu) { at = AtEnd; continue; }
                            // The chest predicate is cached in ypi.rpf.rop just like the door
                            // predicates; with no matching chest the pass goes straight to the
                            // exit.
                            ypv = SelfTest.HProps(ypi.rpf.run, PropKind.Chest)
                                .FirstOrDefault(ypi.rpf.rop ?? (ypi.rpf.rop = ypi.rpf.rov));
                            if (ypv == null) { at = AtExit; continue; }
                            // Drops within 6 m of the chest are counted before and after opening,
                            // so the difference is what the chest gave.
                            ypy = SelfTest.HDrops(ypv.transform.position, 6f);
                            ypv.Interact(ypi.rpf.ron.p, false, false);
                            ype = SelfTest.W(SelfTest.ArenaFlat);
                            ypd = 22;
                            pf = true;
                            return true;
                        case 22:
                            ypd = -3;
                            ypz = SelfTest.HDrops(ypv.transform.position, 6f);
                            SelfTest.Ac(ypz > ypy, $"chest opened: {ypz - ypy} items");
                            // The chest is used a second time to check it gives nothing more,
                            // compared against the count kept in ypz.
                            ypv.Interact(ypi.rpf.ron.p, false, false);
                            ype = SelfTest.W(0.8f);
                            ypd = 23;
                            pf = true;
                            return true;
                        case 23:
                            ypd = -3;
                            SelfTest.Ac(SelfTest.HDrops(ypv.transform.position, 6f) == ypz, "a second open gives nothing");
                            if (ypq != 1) { at = AtExit; continue; }
                            SelfTest.HLook(ypi.rpf.ron.p, ypv.transform.position);
                            ype = SelfTest.Shot("halls-cleared", 0.3f);
                            ypd = 24;
                            pf = true;
                            return true;
                        case 24:
                            ypd = -3;
                            at = AtExit;
                            continue;
                        case AtExit:
                            // A missing exit leaves nothing to interact with, and the following
                            // Until step then decides whether the player moved.
                            SelfTest.HProps(ypi.rpf.run, PropKind.Exit).FirstOrDefault()
                                ?.Interact(ypi.rpf.ron.p, false, false);
                            ype = SelfTest.Until(ypi.rpf.roq ?? (ypi.rpf.roq = ypi.rpf.rox), 10f);
                            ypd = 25;
                            pf = true;
                            return true;
                        case 25:
                            ypd = -3;
                            ypi.rpf.ron.p = Player.m_localPlayer;
                            SelfTest.Ac(ypi.rpf.run.InLobby(ypi.rpf.ron.p.transform.position),
                                "on to the Keeper's hall");
                            {
                                // Plates and mines must all pass the cached ror check and every
                                // creature the cached ros check in the Keeper's hall.
                                var walk = SelfTest.HProps(ypi.rpf.run, PropKind.Plate).Concat(SelfTest.HProps(ypi.rpf.run, PropKind.Mine));
                                SelfTest.Ac(walk.All(ypi.rpf.ror ?? (ypi.rpf.ror = ypi.rpf.roy))
                                        && ypi.rpf.run.Mobs(-1, -1).All(ypi.rpf.ros ?? (ypi.rpf.ros = ypi.rpf.roz)),
                                    "the lobby is safe: no traps, no enemies");
                            }
                            // ypp moves to this hall's Keeper when one exists and otherwise keeps
                            // the previous one.
                            ypp = SelfTest.HProps(ypi.rpf.run, PropKind.Keeper).FirstOrDefault(k => !k.StartHall)
                                ?? ypp;
                            ypi = null; ypv = null;
                            at = AtNext;
                            continue;
                        case AtNext:
                            // Status 0 or 1 keeps the hall loop going; any other status leads to
                            // the end checks.
                            at = ypg.run.Status == 1 || ypg.run.Status == 0 ? AtHall : AtEnd;
                            continue;
                        case AtEnd:
                            // With the route checked earlier, ypq must reach 6 rooms, one trial
                            // and one boss on each of the 3 floors.
                            SelfTest.Ac(ypq == ypo.Rooms, $"every floor, each a trial and its boss ({ypq} rooms of {ypo.Rooms})");
                            // Without phase 3 the treasury was never reached, so the pass quits.
                            if (ypg.run.Phase != 3) { at = AtQuit; continue; }
                            SelfTest.Ac(ypg.run.Phase == 3 && ypg.run.Z.GetBool("h.won", false),
                                "the guardian fell: treasury open");
                            {
                                // Treasury chests are read under node 99 and must equal the
                                // treasury's base chest count plus one for each Open Storerooms
                                // deal, so two such deals with a base of 3 give 5.
                                var ledger = new Ledger(ypg.run.Deals);
                                int chests = ypg.run.Z.GetInt(ypg.run.R("ch", 99), 0);
                                SelfTest.Ac(chests == HallsDefs.BaseSources(Trial.Treasury).Chests
                                        + ledger.Count(Bonus.OpenStores),
                                    $"treasury chests {chests} (base 3 + Open Storerooms {ledger.Count(Bonus.OpenStores)})");
                            }
                            // The count stored under node 99 for dc must match every deal taken in
                            // the run.
                            SelfTest.Ac(ypg.run.Z.GetInt(ypg.run.R("dc", 99), -1)
                                == ypg.run.Deals.Count,
                                $"the treasury takes every deal ({ypg.run.Deals.Count})");
                            SelfTest.HProps(ypg.run, PropKind.Exit).FirstOrDefault()
                                ?.Interact(ypg.ron.p, false, false);
                            ype = SelfTest.Until(ypg.rpa, 10f);
                            ypd = 26;
                            pf = true;
                            return true;
                        case AtQuit:
                            yqb();
                            pf = true;
                            return false;
                        case 26:
                            ypd = -3;
                            ypg.ron.p = Player.m_localPlayer;
                            ype = SelfTest.Shot("halls-treasury", 0.5f);
                            ypd = 27;
                            pf = true;
                            return true;
                        case 27:
                            ypd = -3;
                            // Chests at node 99 are walked one per resume; ypd is set to -4 while
                            // the enumerator in yqa is live.
                            yqa = SelfTest.HProps(ypg.run, PropKind.Chest).Where(c => c.Node == 99).GetEnumerator();
                            ypd = -4;
                            at = AtTreasury;
                            continue;
                        // Case 28 is the resume point after each chest, looping back to take the
                        // next one.
                        case 28:
                            ypd = -4;
                            at = AtTreasury;
                            continue;
                        case AtTreasury:
                            if (yqa.MoveNext())
                            {
                                yqa.Current.Interact(ypg.ron.p, false, false);
                                ype = SelfTest.W(0.4f);
                                ypd = 28;
                                pf = true;
                                return true;
                            }
                            // When the chests run out, yqc runs and the enumerator is dropped
                            // before the wait.
                            yqc();
                            yqa = null;
                            ype = SelfTest.W(1f);
                            ypd = 29;
                            pf = true;
                            return true;
                        case 29:
                            ypd = -3;
                            // Loot is counted within 16 m of the treasury point 10 m along its z
                            // axis and must be above zero.
                            SelfTest.Ac(SelfTest.HDrops(ypg.run.World(HallsRun.TreasuryAt, new Vector3(0f, 0f, 10f)), 16f)
                                > 0, $"treasury loot on the floor: {SelfTest.HDrops(ypg.run.World(HallsRun.TreasuryAt, new Vector3(0f, 0f, 10f)), 16f)}");
                            ype = SelfTest.Until(() => HallsPoints.Granted(Player.m_localPlayer) > 0, 8f);
                            ypd = 30;
                            pf = true;
                            return true;
                        case 30:
                            ypd = -3;
                            ypg.ron.p = Player.m_localPlayer;
                            // The floor count is copied into ypg.fl so the check delegates see it.
                            ypg.fl = ypo.Floors;
                            ype = SelfTest.Until(ypg.rpb, 6f);
                            ypd = 31;
                            pf = true;
                            return true;
                        case 31:
                            ypd = -3;
                            ypg.ron.p = Player.m_localPlayer;
                            // Each floor's altar adds a pair, so 3 floors must give 6 points, with
                            // ypg.ron.rom true for floors 1 to 3.
                            SelfTest.Ac(HallsPoints.Granted(ypg.ron.p) == 2 * ypg.fl
                                && Enumerable.Range(1, ypg.fl).All(ypg.ron.rom),
                                $"every floor's altar on a fresh character: pairs 1..{ypg.fl}, {HallsPoints.Granted(ypg.ron.p)} points (expected {2 * ypg.fl})");
                            // The run's own floor 1 key is its Id with dashes replaced by x and f1
                            // appended; applying it again must add nothing.
                            SelfTest.Ac(HallsPoints.Apply(ypg.ron.p, ypg.run.Id.Replace("-", "x") + "f1", 1) == 0,
                                "the same altar again gives nothing");
                            SelfTest.Ac(HallsPoints.Apply(ypg.ron.p, "test-a", 1) == 0,
                                "floor 1 of another run gives nothing (pair 1 kept)");
                            // With fewer than 4 floors, floor 4 of another run adds one pair, so 3
                            // floors go from 6 to 8 points.
                            if (ypg.fl < 4)
                            {
                                SelfTest.Ac(HallsPoints.Apply(ypg.ron.p, "test-b", 4) == 1
                                        && HallsPoints.Granted(ypg.ron.p) == 2 * ypg.fl + 2,
                                    $"floor 4 gives pair 4: {HallsPoints.Granted(ypg.ron.p)}");
                            }
                            // Both checks change the points, and test-d is applied only when
                            // test-c returned 0; the total must stay at 8 or below.
                            SelfTest.Ac(HallsPoints.Apply(ypg.ron.p, "test-c", 3) == 0
                                    && HallsPoints.Apply(ypg.ron.p, "test-d", 4) == 0
                                    && HallsPoints.Granted(ypg.ron.p) <= 8,
                                $"a pair already held gives nothing; never more than 8 ({HallsPoints.Granted(ypg.ron.p)})");
                            SelfTest.Ac(Tunables.Of("halls.points-gate") == 1f, "points gate on: class budgets come from the altars");
                            ype = SelfTest.Shot("halls-hud", 0.2f);
                            ypd = 32;
                            pf = true;
                            return true;
                        case 32:
                            ypd = -3;
                            SelfTest.Line("  hud: " + HallsHud.Shown.Replace("\n", " | "));
                            // Only a portal that passes ypg.rpd is used; the step after waits on
                            // the player dropping below a height of 3000 and not teleporting, with
                            // a limit of 25.
                            SelfTest.HProps(ypg.run, PropKind.Portal).FirstOrDefault(ypg.rpd)?.Interact(ypg.ron.p, false, false);
                            ype = SelfTest.Until(() => Player.m_localPlayer.transform.position.y < 3000f
                                && !Player.m_localPlayer.IsTeleporting(), 25f);
                            ypd = 33;
                            pf = true;
                            return true;
                        case 33:
                            ypd = -3;
                            ype = SelfTest.W(3f);
                            ypd = 34;
                            pf = true;
                            return true;
                        case 34:
                            ypd = -3;
                            // The height is checked again after a further wait, so a late teleport
                            // back up would show here.
                            SelfTest.Ac(Player.m_localPlayer.transform.position.y < 3000f, "out through the treasury portal, at the gate");
                            ype = SelfTest.Until(ypg.rpe, 10f);
                            ypd = 35;
                            pf = true;
                            return true;
                        case 35:
                            ypd = -3;
                            {
                                // The run record is looked up by the id saved on entering; either
                                // it is gone or its h.status reads 2.
                                var tz = ZDOMan.instance.GetZDO(ypg.runZid);
                                SelfTest.Ac(tz == null || tz.GetInt("h.status", 0) == 2,
                                    "the run " + ypn + " is won and done: status "
                                    + (tz == null ? "record freed" : tz.GetInt("h.status", 0).ToString()));
                            }
                            // The run fields are cleared before yqb runs and the sequence ends.
                            ypg = null; ypm = null; ypn = null; ypo = null; ypp = null;
                            yqb();
                            pf = true;
                            return false;
                        }
                    }
                }
                finally
                {
                    // The state machine disposes itself only on the exception path, since each
                    // normal return has set pf.
                    if (!pf) ((IDisposable)this).Dispose();
                }
            }
        }
    }
}
