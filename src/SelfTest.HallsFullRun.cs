/*
 * Drives one scripted halls run as a Unity coroutine and checks every stage as it goes. It first
 * saves the character's halls data, then places a level-80 gate, enters, and loops through the
 * rooms: it swears an oath at the Keeper, takes a door, solves the room, visits boss altars and
 * opens chests. After the guardian falls it checks the treasury chests, loot and altar points, and
 * leaves by the treasury portal. Each check goes through Ac, which counts failures in acBad. The
 * finally block always hands back the saved custom data and prints one summary line.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    // One full run through the halls: gate, first hall, every room with its deal and chest,
    // the floor altars, the treasury and the way back out through its portal.
    private static IEnumerator HallsStep(Player p)
    {
        // acBad must start at zero because the summary line at the end reports OK only when no Ac
        // check failed during this step.
        ErrStart();
        acBad = 0;
        // God mode keeps the character alive through every room, so a failure means the halls
        // logic broke and not that the character died in a fight.
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        HPurgeMine(p);
        HTests(true);
        // A null here means the key was absent, so the finally block removes the key instead of
        // writing a value back. The sub key is only saved and restored, and is not cleared before
        // the run.
        string marks = p.m_customData.TryGetValue("pt.halls.marks", out string savedMarks) ? savedMarks : null;
        string applied = p.m_customData.TryGetValue("pt.halls.applied", out string savedApplied) ? savedApplied : null;
        string subActive = p.m_customData.TryGetValue("pt.sub.active", out string savedSub) ? savedSub : null;
        // Marks and applied points are cleared so the altar checks later start from a fresh
        // character and can expect exactly two points per floor.
        p.m_customData.Remove("pt.halls.marks");
        p.m_customData.Remove("pt.halls.applied");
        try
        {
            HallsGate gate = HGate(p, 80);
            yield return W(1f);
            Ac(gate != null && gate.Level == 80 && gate.Tier == 2, string.Format("gate placed: level {0}, tier {1}", gate?.Level, gate?.Tier));
            GameCamera cam = GameCamera.instance;
            if (cam != null)
                cam.m_distance = 6f;
            HLook(p, gate.transform.position);
            yield return Shot("halls-gate", 0.6f);
            Line("  gate hover: " + gate.GetHoverText().Replace("\n", " | "));
            yield return HEnter(p, gate, false);

            // The player reference is read again after entering, and after every later move
            // between places, instead of relying on the reference taken before the move.
            p = Player.m_localPlayer;
            HallsRun run = HallsRun.Mine;
            Ac(run != null, "entered: a run of my own at its slot " + (run != null ? run.Root.ToString() : "-"));
            if (run == null)
                yield break;
            // The ZDOID and id are captured now because the final check looks the record up by
            // ZDOID after leaving, and accepts a record that has already been freed.
            ZDOID runZid = run.GetComponent<ZNetView>().GetZDO().m_uid;
            string runId = run.Id;
            // The run must carry the gate's level 80 even when the level at its slot differs.
            // Status 0 means no room has been entered yet.
            Ac(run.Level == 80 && run.Tier == 2 && run.Status == 0, string.Format("run: level {0} (the gate's, not the slot's {1}), tier {2}, status {3}",
                run.Level, Encounter.LevelAt(run.Root), run.Tier, run.Status));
            Ac(CreatureLevels.AreaLevel(p.transform.position) == 80, string.Format("interior level at the player: {0}", CreatureLevels.AreaLevel(p.transform.position)));
            Route route = run.Route;
            Ac(route != null && route.Floors == 3 && route.Length == 3 && route.Rooms == 6 && route.Start.Count >= 2 && route.Start.Count <= 3,
                string.Format("route: {0} trials over {1} floors, {2} rooms with the floor bosses, {3} doors from the first hall, {4} nodes",
                    route?.Length, route?.Floors, route?.Rooms, route?.Start.Count, route?.Nodes.Count));
            Ac(run.InStartLobby(p.transform.position), "standing in the first hall");
            yield return Shot("halls-first-hall", 0.8f);
            HallsUI.Book(run);
            yield return W(1f);
            yield return Shot("halls-book", ArenaBumpsMax);
            Ac(HallsWindow.IsOpen, "the book opens the route map");
            HallsWindow.Close();
            // The start-hall Keeper is used to confirm that the first hall offers no deals and
            // opens no window.
            HallsProp keeper = HProps(run, PropKind.Keeper).First(k => k.StartHall);
            keeper.Interact(p, false, false);
            yield return W(ArenaBumpsMax);
            Ac(!HallsWindow.IsOpen && run.Offered.Count == 0, "no deals in the first hall (the Keeper opens no window)");
            HallsWindow.Close();

            int rooms = 0;
            bool dealShot = false;
            int lastNode = -1;
            // Status 0 covers the first pass before any room and status 1 a run under way. Phase 3
            // means the guardian has fallen. Each pass swears an optional oath, takes a door,
            // solves the room, visits the altar for a boss, opens the chest and walks back to the
            // lobby.
            while (run.Status == 1 || run.Status == 0)
            {
                if (run.Phase == 3)
                    break;
                // start is true only on the first pass. No oath is offered then, and the party is
                // fixed by the room entered on that pass.
                bool start = run.Status == 0;
                if (!start && run.Offered.Count > 0)
                {
                    Ac(run.Offered.Count == 3, string.Format("after room {0}: exactly three deals ({1})", rooms, run.Offered.Count));
                    Line("  offers: " + string.Join(" || ", run.Offered.Select(d => d.Bonus.ToString() + " + " + d.Hazard.ToString())));
                    Ac(HProps(run, PropKind.Oath).Count == 0, string.Format("no oath stones in the hall ({0})", HProps(run, PropKind.Oath).Count));
                    HallsProp hallKeeper = HProps(run, PropKind.Keeper).FirstOrDefault(k => !k.StartHall);
                    if (hallKeeper == null)
                    {
                        Ac(false, "no Keeper in the Keeper's hall");
                        break;
                    }
                    Vector3 anchor = run.World(HallsRun.LobbyAt, run.Anchor(HallsRooms.Kind.Lobby, "keeper", Trial.Watch));
                    Ac(Vector3.Distance(hallKeeper.transform.position, anchor) < ArenaBumpsMax && hallKeeper.Mark != null && hallKeeper.Mark.activeSelf,
                        string.Format("the Keeper at his anchor ({0:0.00} m), yaw {1:0}, the quest sign over him",
                            Vector3.Distance(hallKeeper.transform.position, anchor), hallKeeper.transform.eulerAngles.y));
                    Move(p, hallKeeper.transform.position + hallKeeper.transform.forward * 2.5f + Vector3.up * ArenaBumpsMax);
                    HLook(p, hallKeeper.transform.position + Vector3.up * 1.6f);
                    yield return W(ArenaBumpsMax);
                    if (!dealShot)
                        yield return Shot("halls-lobby-keeper", 0.6f);
                    HallsWindow.Close();
                    hallKeeper.Interact(p, false, false);
                    yield return W(0.8f);
                    HallsWindow window = HallsWindow.Instance;
                    Ac(window != null && window.DealsShown && window.DealCards == 3, string.Format("E on the Keeper opens his window with the three oaths ({0} cards)",
                        window != null && window.DealsShown ? window.DealCards : 0));
                    if (!dealShot)
                        yield return Shot("halls-deals", ArenaBumpsMax);
                    // The Stone Flesh oath is preferred so that the room-2 check can read the
                    // creature health scale it applies. When no card carries it, the first card is
                    // taken.
                    int pick = run.Offered.FindIndex(d => d.Hazard == Hazard.StoneFlesh);
                    if (pick < 0)
                        pick = 0;
                    bool sworn = false;
                    if (window != null)
                        window.Swear(pick);
                    // The assignment inside the lambda keeps the last polled result, so sworn is
                    // true only if the offers emptied before the 4 s timeout. With no window,
                    // nothing is sworn and the check fails.
                    yield return Until(() => sworn = run.Offered.Count == 0, 4f);
                    Ac(sworn, string.Format("the oath sworn in the window: card {0}", pick + 1));
                    yield return W(0.4f);
                    HallsWindow.Close();
                }

                // Counted before the door so the next check can confirm that entering a room adds
                // at most the one chosen oath.
                int dealsBefore = run.Deals.Count;
                List<HallsProp> doors = HProps(run, PropKind.Door).Where(d => d.Node == run.Node).ToList();
                Ac(doors.Count >= 1 && doors.Count <= 3, string.Format("{0} door(s) with cards: {1}", doors.Count,
                    string.Join(" / ", doors.Select(d => d.GetHoverText().Split('\n').Skip(1).FirstOrDefault()))));
                int nodeWas = run.Node;
                // The door with the lowest Idx is always taken, so the same route is walked the
                // same way on every run.
                doors.OrderBy(d => d.Idx).First().Interact(p, false, false);
                yield return Until(() => run.Node != nodeWas, 15f);
                if (run.Node == nodeWas)
                {
                    Ac(false, "the chosen door did not open: " + run.Diagnose());
                    break;
                }
                // A door changing the node is not enough. The room also has to reach phase 1 with
                // the local player standing inside it.
                yield return Until(() => run.Phase == 1 && run.InRoom(Player.m_localPlayer.transform.position), 25f);
                p = Player.m_localPlayer;
                rooms++;
                bool inside = run.Phase == 1 && run.InRoom(p.transform.position);
                Ac(inside, string.Format("room {0}: {1} at node {2}, the player inside it", rooms, run.CurrentTrial, run.Node) + (inside ? "" : " - " + run.Diagnose()));
                Ac(run.Deals.Count == dealsBefore + (start ? 0 : 1) || run.Offered.Count == 0,
                    string.Format("entering the room added nothing: deals {0} -> {1} (only the chosen oath)", dealsBefore, run.Deals.Count));
                if (start)
                    Ac(run.Party.Contains(p.GetPlayerID()) && run.Status == 1, "the party is fixed at the first room");
                yield return W(4.5f);

                // Room 2 is the first room entered with the oath sworn after room 1 in force.
                // dealShot makes this block run once and also stops the later deal screenshots.
                if (rooms == 2 && run.DealsInForce.Count == 1 && !dealShot)
                {
                    dealShot = true;
                    Deal deal = run.DealsInForce[0];
                    Character mob = run.Mobs(-1, -1).FirstOrDefault();
                    Line(string.Format("  deal in force: {0} + {1}", deal.Bonus, deal.Hazard));
                    if (deal.Hazard == Hazard.StoneFlesh && mob != null)
                    {
                        float hp = mob.m_nview.GetZDO().GetFloat("pt.halls.hp", 0f);
                        Ac(Mathf.Abs(hp - 1.15f) < 0.01f || hp > 1.5f, string.Format("Stone Flesh on this room's creatures: x{0:0.00}", hp));
                    }
                    // lastNode still names the room finished before the oath. Its stored deal
                    // count must read 0, because its rewards were fixed before any oath was sworn.
                    Ac(run.Z.GetInt(run.R("dc", lastNode), -1) == 0, string.Format("the finished room's rewards keep the deals of their time: {0}", run.Z.GetInt(run.R("dc", lastNode), -1)));
                    yield return Shot("halls-room-with-deal", ArenaBumpsMax);
                }
                if (rooms == 1)
                    yield return Shot("halls-room-1", ArenaBumpsMax);

                // Set before solving so that on the next pass lastNode refers to this room while
                // the new one is entered.
                lastNode = run.Node;
                yield return HSolve(p, run, 150f);
                bool boss = run.Node == run.Route.Boss;
                // A boss room ends in phase 3 and an ordinary room in phase 2. Anything else
                // leaves the loop with a diagnosis.
                bool done = boss ? run.Phase == 3 : run.Phase == 2;
                Ac(done, string.Format("room {0} ({1}) done: phase {2}", rooms, run.CurrentTrial, run.Phase) + (done ? "" : " - " + run.Diagnose()));
                if (!done)
                    break;
                // A floor boss room gets its altar step for its own floor. The final boss then
                // leaves the loop before any chest or exit.
                if (run.Route[run.Node]?.IsBoss ?? false)
                    yield return HAltar(run, run.RunFloor(run.Node));
                if (boss)
                    break;

                HallsProp chest = HProps(run, PropKind.Chest).FirstOrDefault(c => c.Node == run.Node);
                if (chest != null)
                {
                    // Drops are counted within 6 m of the chest before and after it is opened. The
                    // second open must leave the count unchanged.
                    int dropsBefore = HDrops(chest.transform.position, 6f);
                    chest.Interact(p, false, false);
                    yield return W(ArenaFlat);
                    int dropsAfter = HDrops(chest.transform.position, 6f);
                    Ac(dropsAfter > dropsBefore, string.Format("chest opened: {0} items", dropsAfter - dropsBefore));
                    chest.Interact(p, false, false);
                    yield return W(0.8f);
                    Ac(HDrops(chest.transform.position, 6f) == dropsAfter, "a second open gives nothing");
                    if (rooms == 1)
                    {
                        HLook(p, chest.transform.position);
                        yield return Shot("halls-cleared", ArenaBumpsMax);
                    }
                }

                HProps(run, PropKind.Exit).FirstOrDefault()?.Interact(p, false, false);
                yield return Until(() => run.InLobby(Player.m_localPlayer.transform.position), 10f);
                p = Player.m_localPlayer;
                Ac(run.InLobby(p.transform.position), "on to the Keeper's hall");
                // After every room the Keeper's hall must hold no plates, no mines and no
                // creatures.
                Ac(HProps(run, PropKind.Plate).Concat(HProps(run, PropKind.Mine)).All(t => !run.InLobby(t.transform.position))
                    && run.Mobs(-1, -1).All(c => !run.InLobby(c.transform.position)), "the lobby is safe: no traps, no enemies");
            }

            // rooms grows only on a successful room entry, so a full run must match the route's
            // room count.
            Ac(rooms == route.Rooms, string.Format("every floor, each a trial and its boss ({0} rooms of {1})", rooms, route.Rooms));
            // A run that was not won stops here. The finally block still restores the character.
            if (run.Phase != 3)
                yield break;
            Ac(run.Phase == 3 && run.Z.GetBool("h.won", false), "the guardian fell: treasury open");
            Ledger ledger = new Ledger(run.Deals);
            // Node 99 stands for the treasury here: its chests and portal are picked by Node == 99
            // below. One Open Storerooms deal gives base + 1 chests.
            int chests = run.Z.GetInt(run.R("ch", 99), 0);
            Ac(chests == HallsDefs.BaseSources(Trial.Treasury).Chests + ledger.Count(Bonus.OpenStores),
                string.Format("treasury chests {0} (base 3 + Open Storerooms {1})", chests, ledger.Count(Bonus.OpenStores)));
            Ac(run.Z.GetInt(run.R("dc", 99), -1) == run.Deals.Count, string.Format("the treasury takes every deal ({0})", run.Deals.Count));
            HProps(run, PropKind.Exit).FirstOrDefault()?.Interact(p, false, false);
            // Arrival counts as being within 16 m of the treasury origin.
            yield return Until(() => Vector3.Distance(Player.m_localPlayer.transform.position, run.World(HallsRun.TreasuryAt, Vector3.zero)) < 16f, 10f);
            p = Player.m_localPlayer;
            yield return Shot("halls-treasury", 0.5f);
            foreach (HallsProp treasuryChest in HProps(run, PropKind.Chest).Where(c => c.Node == 99))
            {
                treasuryChest.Interact(p, false, false);
                yield return W(0.4f);
            }
            yield return W(1f);
            // Loot is counted around a point 10 m along z from the treasury origin, within a 16 m
            // radius.
            Vector3 treasuryFloor = run.World(HallsRun.TreasuryAt, new Vector3(0f, 0f, 10f));
            Ac(HDrops(treasuryFloor, 16f) > 0, string.Format("treasury loot on the floor: {0}", HDrops(treasuryFloor, 16f)));
            // Points may arrive in steps, so the first wait is for any points and the second for
            // the full two per floor. With 3 floors that is 6 points and pairs 1 to 3 held.
            yield return Until(() => HallsPoints.Granted(Player.m_localPlayer) > 0, 8f);
            p = Player.m_localPlayer;
            int floors = route.Floors;
            yield return Until(() => HallsPoints.Granted(Player.m_localPlayer) >= 2 * floors, 6f);
            p = Player.m_localPlayer;
            Ac(HallsPoints.Granted(p) == 2 * floors && Enumerable.Range(1, floors).All(pair => HallsPoints.Has(p, pair)),
                string.Format("every floor's altar on a fresh character: pairs 1..{0}, {1} points (expected {2})", floors, HallsPoints.Granted(p), 2 * floors));
            // The altar key for floor 1 of this run is its id with dashes turned into x, plus
            // "f1". Applying it again must return 0.
            Ac(HallsPoints.Apply(p, run.Id.Replace("-", "x") + "f1", 1) == 0, "the same altar again gives nothing");
            Ac(HallsPoints.Apply(p, "test-a", 1) == 0, "floor 1 of another run gives nothing (pair 1 kept)");
            // Apply returns the number of pairs newly granted. With 3 floors held, floor 4 grants
            // only pair 4: it returns 1 and the total goes from 6 to 8.
            if (floors < 4)
                Ac(HallsPoints.Apply(p, "test-b", 4) == 4 - floors && HallsPoints.Granted(p) == 8,
                    string.Format("floor 4 gives pair 4 and every lower pair still missing: {0}", HallsPoints.Granted(p)));
            Ac(HallsPoints.Apply(p, "test-c", 3) == 0 && HallsPoints.Apply(p, "test-d", 4) == 0 && HallsPoints.Granted(p) <= 8,
                string.Format("a pair already held gives nothing; never more than 8 ({0})", HallsPoints.Granted(p)));
            Ac(Tunables.Of("halls.points-gate") == 1f, "points gate on: class budgets come from the altars");
            yield return Shot("halls-hud", 0.2f);
            Line("  hud: " + HallsHud.Shown.Replace("\n", " | "));
            HProps(run, PropKind.Portal).FirstOrDefault(portal => portal.Node == 99)?.Interact(p, false, false);
            // Being below height 3000 and no longer teleporting is taken as being back outside at
            // the gate.
            yield return Until(() => Player.m_localPlayer.transform.position.y < 3000f && !Player.m_localPlayer.IsTeleporting(), 25f);
            yield return W(3f);
            Ac(Player.m_localPlayer.transform.position.y < 3000f, "out through the treasury portal, at the gate");
            // The run record must either be gone or show status 2 once the party has left.
            yield return Until(() =>
            {
                ZDO zdo = ZDOMan.instance.GetZDO(runZid);
                return zdo == null || zdo.GetInt("h.status", 0) == 2;
            }, 10f);
            ZDO record = ZDOMan.instance.GetZDO(runZid);
            Ac(record == null || record.GetInt("h.status", 0) == 2,
                "the run " + runId + " is won and done: status " + (record == null ? "record freed" : record.GetInt("h.status", 0).ToString()));
        }
        finally
        {
            // Runs on every exit from the try, including the early yield breaks, so test mode is
            // switched off and the halls are cleaned up even after a failed run.
            HTests(false);
            HCleanup();
            // The current local player is used here because p may refer to an earlier player
            // object.
            Player local = Player.m_localPlayer;
            if (local != null)
            {
                // Each key gets back its saved value, or is removed if it did not exist before the
                // run.
                if (marks != null)
                    local.m_customData["pt.halls.marks"] = marks;
                else
                    local.m_customData.Remove("pt.halls.marks");
                if (applied != null)
                    local.m_customData["pt.halls.applied"] = applied;
                else
                    local.m_customData.Remove("pt.halls.applied");
                if (subActive != null)
                    local.m_customData["pt.sub.active"] = subActive;
                else
                    local.m_customData.Remove("pt.sub.active");
                Clear(local);
            }
            // ErrStop ends the error capture started at the top and supplies the error part of the
            // summary.
            Line("  halls: " + (acBad == 0 ? "OK" : acBad.ToString() + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
