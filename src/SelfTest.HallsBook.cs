/*
 * Runs an in-game check of a dungeon run's map book, door plates and quest signs as Unity
 * coroutines. HallsBookStep drives the whole sequence, and the H-prefixed helpers handle
 * recovering the player, the altar, entering a room and the pause menu. Every check goes through
 * Ac, and the acBad count is zeroed at the start and reported in the finally block. The order
 * matters: the map's "nothing walked yet" counts are read before the first room is crossed, and
 * the ticked and walked counts are read only after the player returns to the lobby.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Does nothing unless there is a player and a valid run and the player stands outside it.
    /// Otherwise it places the player at the run's safe place, or at its start spawn when there is
    /// none, and waits at most 5 seconds for the player to be inside again.
    /// </summary>
    static System.Collections.IEnumerator HRecover(Encounters.Halls.HallsRun run)
    {
        var me = Player.m_localPlayer;
        if (me == null || run == null || !run.Valid || run.Inside(me.transform.position)) yield break;

        // SafePlace may give null; the start spawn is the fallback, so the player always gets a
        // target.
        var goal = run.SafePlace(me) ?? run.StartSpawn;
        Line($"  ! recovering the player from {run.Local(me.transform.position):0} to {run.Local(goal):0}");
        Encounters.Halls.HallsRun.Place(me, goal);
        yield return Until(() => Player.m_localPlayer != null && run.Inside(Player.m_localPlayer.transform.position), 5f);
    }

    // Down altar stairs into the boss arena.
    static System.Collections.IEnumerator HAltar(Encounters.Halls.HallsRun run, int floor)
    {
        var me = Player.m_localPlayer;
        // The altar can appear after arrival, so this waits up to 8 seconds before querying the
        // props again for the shrine itself.
        yield return Until(() => HProps(run, Encounters.Halls.PropKind.Shrine).Count > 0, 8f);
        var shrine = HProps(run, Encounters.Halls.PropKind.Shrine).FirstOrDefault();
        if (shrine == null)
        {
            // Without an altar nothing below can run, so the failure carries the run's own
            // diagnosis and the coroutine stops.
            Ac(false, $"floor {floor}: no altar in the boss arena - " + run.Diagnose());
            yield break;
        }
        yield return W(0.6f);
        // The sign check passes unconditionally when the tier is 0 or below, so the mark is
        // required only on tiered runs.
        Ac((shrine.Mark != null && shrine.Mark.activeSelf) || run.Tier <= 0, $"floor {floor}: the quest sign over the altar");
        shrine.Interact(me, false, false);
        yield return W(0.6f);
        // The class dialog opens at the altar; pick the first unlocked class.
        if (Encounters.Halls.HallsClassWindow.IsOpen)
        {
            // Takes the first class not reported as locked; when every class is locked, the window
            // is closed instead, so the dialog cannot block the steps that follow.
            var pick = Encounters.Halls.HallsClassWindow.Classes.FirstOrDefault(d => !Encounters.Halls.HallsClassWindow.Locked(d));
            if (pick != null)
            {
                Encounters.Halls.HallsClassWindow.Instance.TestSelect(pick.Key);
                yield return W(0.4f);
                Encounters.Halls.HallsClassWindow.Instance.TestConfirm();
            }
            else Encounters.Halls.HallsClassWindow.Close();
            yield return W(0.6f);
        }
        yield return W(0.8f);
    }

    // Waits until the door has carried the player into a standing room.
    static System.Collections.IEnumerator HIntoRoom(Encounters.Halls.HallsRun run, float max = 25f)
    {
        // All five conditions must hold at once: phase 1, a standing room, a player in that room
        // and no teleport still running. Otherwise the wait ends after max seconds (25 by
        // default); the extra null yield gives one more frame afterwards.
        yield return Until(() => run.Phase == 1 && run.RoomStands &&
                                 Player.m_localPlayer != null && run.InRoom(Player.m_localPlayer.transform.position) && !Player.m_localPlayer.IsTeleporting(), max);
        yield return null;
    }

    static System.Collections.IEnumerator HallsBookStep(Player p)
    {
        // Error capture and the failure count are reset first, so the summary in the finally block
        // covers only this step.
        ErrStart(); acBad = 0;
        Clear(p); p.SetGodMode(true);
        yield return ToArena(p);
        // HTests(true) is paired with HTests(false) in the finally block.
        HPurgeMine(p); HTests(true); Tunables.TestSet("halls.floor-rooms", null);
        try
        {
            // -- the book walks over to the player and studies the gate it was picked from ------
            var gate = HGate(p, 80);
            yield return W(1f);
            yield return HEnter(Player.m_localPlayer, gate, false);
            // Entering through the gate can change the local player, so the reference is read
            // again before any later use.
            p = Player.m_localPlayer;
            var run = Encounters.Halls.HallsRun.Mine;
            if (run == null) { Ac(false, "no run"); yield break; }

            // The plates are the map: the doors in Route.Start's own order, each under
            // the room that door opens.
            var doors = HProps(run, Encounters.Halls.PropKind.Door).Where(d => d.StartHall).OrderBy(d => d.Idx).ToList();
            var names = run.Route.Start.Select(n => Encounters.Halls.HallsWindow.RoomName(run.Route[n])).ToList();
            var plates = doors.Select(d => d.GetComponentsInChildren<TMP_Text>(true)
                .Where(t => t.name == "PT_HallsSignText").Select(t => t.text).FirstOrDefault() ?? "").ToList();
            // Both the count and the order must agree: plates A/B/C against map A/B/C pass, while
            // A/C/B or a missing door fail.
            Ac(doors.Count == names.Count && plates.SequenceEqual(names),
                "door plates match the map: " + string.Join(" / ", plates) + " | map " + string.Join(" / ", names));

            // Shoot the middle door's plate from two distances.
            if (doors.Count > 0)
            {
                // Integer division picks the middle door: index 1 of 3 doors, index 2 of 4.
                var d0 = doors[doors.Count / 2];
                foreach (var dist in new[] { 4f, 6f })
                {
                    // Stands 4 m and then 6 m back along world -z, 0.4 m up, looking at a point
                    // 2.8 m above the door.
                    Move(p, d0.transform.position + Vector3.back * dist + Vector3.up * 0.4f);
                    HLook(p, d0.transform.position + Vector3.up * 2.8f);
                    if (GameCamera.instance != null) GameCamera.instance.m_distance = 3f;
                    yield return Shot("hallsbook-plate-" + dist.ToString("0") + "m", 0.8f);
                }
            }

            // The start hall's book carries the quest sign.
            var book = HProps(run, Encounters.Halls.PropKind.Book).FirstOrDefault(b => b.StartHall);
            if (book != null)
            {
                Move(Player.m_localPlayer, book.transform.position + Vector3.back * 4f + Vector3.up * 0.4f);
                HLook(Player.m_localPlayer, book.transform.position + Vector3.up * 2f);
                yield return W(0.6f);
                yield return Shot("hallsbook-book-mark", 0.3f);
            }
            Ac(book != null && book.Mark != null && book.Mark.activeSelf,
                "the quest sign over the book while no door is chosen");

            // -- the book shows the run's map, room by room -------
            var before = Player.m_localPlayer.transform.position;
            Encounters.Halls.HallsUI.Book(run);
            yield return W(1f);
            yield return Shot("hallsbook-before", 0.3f);
            var win = Encounters.Halls.HallsWindow.Instance;
            // The map's cells: the game's tooltip boxes named Cell, each holding its room's name.
            var cells = win != null ? win.GetComponentsInChildren<UITooltip>(true).Where(t => t.name == "Cell").ToList() : new List<UITooltip>();
            // Expected cells are the first floor's nodes plus two, plus one more on a single-floor
            // route: 5 first-floor nodes on a 2-floor route give 7, and on a 1-floor route give 8.
            var want = run.Route.Nodes.Count(n => n.Floor == 1) + 1 + 1 + (run.Route.Floors == 1 ? 1 : 0);
            Ac(win != null && win.Cells == want && cells.Count == win.Cells,
                $"parchment rooms: {win?.Cells} for the first floor's {want} (its own map), each with the game's tooltip ({cells.Count})");

            // The map itself: inked rooms, the current room circled, every type drawn - and
            // no button anywhere, so the map moves nobody.
            var map = win != null ? win.Map : null;
            if (map != null)
            {
                // The expected kinds are each first-floor trial's kind plus "door" and "vault",
                // deduplicated; the map may show extra kinds, because the check only requires that
                // these are all present.
                var drawn = run.Route.Nodes.Where(n => n.Floor == 1).Select(n => Encounters.Halls.HallsMap.KindOf(n.Trial))
                    .Append("door").Append("vault").Distinct().OrderBy(x => x).ToList();
                var shown = map.KindsShown.OrderBy(x => x).ToList();
                Ac(drawn.All(shown.Contains) && map.Rooms.All(x => x.Item2.sprite != null && x.Item2.preserveAspect),
                    "every room drawn in ink, not stretched: kinds " + string.Join(",", shown) + " (wanted " + string.Join(",", drawn) + ")");
                var cur = map.Current;
                // Alpha is sampled 0.8 s apart and must change by more than 0.01 while staying at
                // or above 0.67: 0.90 then 0.75 passes, but 0.90 then 0.90 fails.
                var a0 = cur != null ? cur.color.a : -1f;
                yield return W(0.8f);
                var a1 = cur != null ? cur.color.a : -1f;
                Ac(cur != null && cur.gameObject.activeSelf && Mathf.Abs(a0 - a1) > 0.01f && a0 >= 0.67f && a1 >= 0.67f,
                    $"the current room's ink circles pulse (alpha {a0:0.00} then {a1:0.00})");
                Ac(map.Ticks == 0 && map.WalkedLinks == 0,
                    $"nothing walked yet: ticks {map.Ticks}, walked links {map.WalkedLinks}");
            }
            else Ac(false, "no parchment map in the book");
            Ac(cells.All(c => c.GetComponent<Button>() == null && c.GetComponent<EventTrigger>() == null),
                "the map's cells have no buttons: the book never moves anyone");
            // Sends real click events to the first three cells; the position taken before the book
            // opened must then be within 0.5 m, with no teleport running.
            foreach (var c0 in cells.Take(3))
                ExecuteEvents.Execute<IPointerClickHandler>(c0.gameObject,
                    new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
            yield return W(1f);
            Ac(Vector3.Distance(before, Player.m_localPlayer.transform.position) < 0.5f
                && !Player.m_localPlayer.IsTeleporting(), "clicking cells moved nobody");
            Ac(cells.Any(c => names.Contains(c.m_topic)), "the tooltips name the rooms as the plates do");
            Encounters.Halls.HallsWindow.Close();

            // -- up a door and down a way back: the run does both halves ------------------------
            doors.FirstOrDefault()?.Interact(Player.m_localPlayer, false, false);
            // Waits up to 25 seconds for the door to carry the player into the first room.
            yield return Until(() => run.Phase == 1 &&
                                     run.InRoom(Player.m_localPlayer.transform.position) && !Player.m_localPlayer.IsTeleporting(), 25f);
            yield return W(3f); // Let the room settle before the shot.
            var back0 = HProps(run, Encounters.Halls.PropKind.Back).FirstOrDefault();
            if (back0 != null)
            {
                // Stands 4 m behind the way back along its own facing, so the shot frames the
                // aperture from inside the room.
                Move(Player.m_localPlayer, back0.transform.position + back0.transform.forward * -4f + Vector3.up * 0.4f);
                HLook(Player.m_localPlayer, back0.transform.position + Vector3.up * 1.5f);
                if (GameCamera.instance != null) GameCamera.instance.m_distance = 4f;
                yield return W(0.6f);
                yield return Shot("hallsbook-way-back", 0.3f);
                var wbd = back0.GetComponent<Encounters.Halls.HallsDoor>();
                Line($"  way back: opening {wbd?.Width:0.00} x {wbd?.Height:0.00} m, measured from the frame {wbd?.Measured}");
                // The out value wb carries the measurement text into the check's message.
                Ac(HWayBackInFrame(run, back0, out var wb), "the way back sits in the room's @entry aperture: " + wb);
            }
            // Clears the room within 120 seconds, uses the first exit when one exists, then waits
            // up to 15 seconds for the lobby.
            yield return HSolve(Player.m_localPlayer, run, 120f);
            HProps(run, Encounters.Halls.PropKind.Exit).FirstOrDefault()?.Interact(Player.m_localPlayer, false, false);
            yield return Until(() => run.InLobby(Player.m_localPlayer.transform.position) && !Player.m_localPlayer.IsTeleporting(), 15f);

            // -- the Keeper's sign while an oath waits ----------
            var keeper = HProps(run, Encounters.Halls.PropKind.Keeper).FirstOrDefault(k => !k.StartHall);
            if (keeper != null)
            {
                Move(Player.m_localPlayer, keeper.transform.position + keeper.transform.forward * 4 + Vector3.up * 0.4f);
                HLook(Player.m_localPlayer, keeper.transform.position + Vector3.up * 2f);
                yield return W(0.6f); yield return Shot("hallsbook-keeper-mark", 0.3f);
            }
            // The sign must be lit exactly when offers exist and dark when there are none, so a
            // lit sign with zero offers also fails.
            Ac(keeper != null && keeper.Mark != null && keeper.Mark.activeSelf == (run.Offered.Count > 0),
                $"the quest sign over the Keeper while an oath waits ({run.Offered.Count} offers)");
            Encounters.Halls.HallsUI.Book(run);
            yield return W(1f);
            yield return Shot("hallsbook-after", 0.3f);
            // After one cleared room the run is expected in phase 2 with the book open.
            Ac(run.Phase == 2 && Encounters.Halls.HallsWindow.IsOpen,
                $"the book after the first room (phase {run.Phase})");
            // After the crossing the room behind is ticked, the door walked and the current room circled.
            var curt = Encounters.Halls.HallsWindow.Instance != null ? Encounters.Halls.HallsWindow.Instance.Map : null;
            Ac(curt != null && curt.Ticks >= 1 && curt.WalkedLinks >= 1 && curt.Current != null,
                $"after the first room: ticks by the rooms behind {curt?.Ticks}, walked links in rust ink {curt?.WalkedLinks}, current circled {curt?.Current != null}");
            Encounters.Halls.HallsWindow.Instance?.TestGallery();
            yield return W(0.8f);
            yield return Shot("hallsbook-map-kinds", 0.3f);
            var m2 = Encounters.Halls.HallsWindow.Instance != null ? Encounters.Halls.HallsWindow.Instance.Map : null;
            // The gallery shows every kind's drawing.
            Ac(m2 != null && m2.KindsShown.Count() == Encounters.Halls.HallsMap.Kinds.Length && m2.Ticks == 3 && m2.WalkedLinks == 3,
                $"all {Encounters.Halls.HallsMap.Kinds.Length} drawings load and show: {(m2 != null ? string.Join(",", m2.KindsShown) : "-")}, ticks {m2?.Ticks}, walked {m2?.WalkedLinks}");
            Encounters.Halls.HallsWindow.Close();
        }
        finally { HTests(false); HCleanup(); Line($"  hallsbook: {(acBad == 0 ? "OK" : acBad + " problem(s)")}; errors: {ErrStop()}"); }

        // Restore footing for whatever runs after us.
        var pf = Player.m_localPlayer;
        // A player still above 3000 units on y is taken back to the arena before the next step.
        if (pf != null && pf.transform.position.y > 3000f) yield return ToArena(pf);
    }
}
