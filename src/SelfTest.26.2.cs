using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using TMPro;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    // ---- Halls: route, gate, altar, rooms, trials, rewards, exit -----------------

    // Puts a player who fell out of the run back at a safe place inside it.
    private static System.Collections.IEnumerator HRecover(HallsRun run)
    {
        var me = Player.m_localPlayer;
        // Nothing happens when there is no player, no valid run, or the player is already inside.
        // This makes it safe to call at any time.
        if (me == null || run == null || !run.Valid || run.Inside(me.transform.position)) yield break;
        // StartSpawn is the fallback when SafePlace finds nothing for this player.
        var to = run.SafePlace(me) ?? run.StartSpawn;
        Line($"  ! recovering the player from {run.Local(me.transform.position):0} to {run.Local(to):0}");
        HallsRun.Place(me, to);
        yield return Until(() => Player.m_localPlayer != null && run.Inside(Player.m_localPlayer.transform.position), 5f);
    }

    // The boss arena's altar: its quest sign, then the first class that isn't locked.
    private static System.Collections.IEnumerator HAltar(HallsRun run, int floor)
    {
        var me = Player.m_localPlayer;
        yield return Until(() => HProps(run, PropKind.Shrine).Count > 0, 8f);
        var shrine = HProps(run, PropKind.Shrine).FirstOrDefault();
        if (shrine == null) { Ac(false, $"floor {floor}: no altar in the boss arena - " + run.Diagnose()); yield break; }
        yield return W(0.6f);
        // A tier of zero or below passes without a sign. Only tiers above zero require an active
        // mark.
        Ac(shrine.Mark != null && shrine.Mark.activeSelf || !(run.Tier > 0), $"floor {floor}: the quest sign over the altar");
        shrine.Interact(me, false, false);
        yield return W(0.6f);
        if (HallsClassWindow.IsOpen)
        {
            // This takes the first unlocked class in list order. If every class is locked, the
            // window is closed instead, so the run is not left waiting on a choice.
            var pick = HallsClassWindow.Classes.FirstOrDefault(d => !HallsClassWindow.Locked(d));
            if (pick != null)
            {
                HallsClassWindow.Instance.TestSelect(pick.Key);
                yield return W(0.4f);
                HallsClassWindow.Instance.TestConfirm();
            }
            else HallsClassWindow.Close();
            yield return W(0.6f);
        }
        yield return W(0.8f);
    }

    private static System.Collections.IEnumerator HIntoRoom(HallsRun run, float max = 25f)
    {
        // Waits until phase 1 with the room standing, the player inside it, and any teleport
        // finished, then one more frame so the room settles. It gives up after max seconds.
        yield return Until(() => run.Phase == 1 && run.RoomStands && Player.m_localPlayer != null
            && run.InRoom(Player.m_localPlayer.transform.position) && !Player.m_localPlayer.IsTeleporting(), max);
        yield return null;
    }

    private static void HNoMenu(string what)
    {
        // This only acts when the menu is both visible and has an instance to hide.
        if (!global::Menu.IsVisible() || global::Menu.instance == null) return;
        global::Menu.instance.Hide();
        Line("  ! " + what + ": the pause menu was open - closed");
    }

    private static System.Collections.IEnumerator HallsBookStep(Player p)
    {
        ErrStart();
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        HPurgeMine(p);
        // The test flag is cleared in the finally block, even when the step ends early through
        // yield break.
        HTests(true);
        // Resetting the floor-rooms tunable keeps the route at its normal size, so the cell and
        // tick counts below hold.
        Tunables.TestSet("halls.floor-rooms", null);
        try
        {
            var gate = HGate(p, 80);
            yield return W(1f);
            yield return HEnter(Player.m_localPlayer, gate, limited: false);
            // The local player is read again after entering, because the reference from before the
            // gate may no longer be the one in the run.
            p = Player.m_localPlayer;
            var run = HallsRun.Mine;
            if (run == null) { Ac(false, "no run"); yield break; }

            // The first floor's map, before anyone walks it: one plate per door, the
            // room it leads to.
            var doors = HProps(run, PropKind.Door)
                .Where(d => d.StartHall).OrderBy(d => d.Idx).ToList();
            var names = run.Route.Start.Select(n => HallsWindow.RoomName(run.Route[n])).ToList();
            var plates = doors.Select(d => d.GetComponentsInChildren<TMP_Text>(true)
                .Where(t => t.name == "PT_HallsSignText").Select(t => t.text).FirstOrDefault() ?? "").ToList();
            // Plates and names are compared in order: doors sorted by Idx must line up with
            // Route.Start.
            Ac(doors.Count == names.Count && plates.SequenceEqual(names),
                "door plates match the map: " + string.Join(" / ", plates) + " | map " + string.Join(" / ", names));
            if (doors.Count > 0) // the plate, a step from the door
            {
                // The middle door is used for the plate shots, so both neighbours show in frame.
                var d0 = doors[doors.Count / 2];
                foreach (var back in new[] { 4f, 6f })
                {
                    Move(p, d0.transform.position + Vector3.back * back + Vector3.up * 0.4f);
                    HLook(p, d0.transform.position + Vector3.up * 2.8f);
                    if (GameCamera.instance != null) GameCamera.instance.m_distance = 3f;
                    yield return Shot("hallsbook-plate-" + back.ToString("0") + "m", 0.8f);
                }
            }

            var book = HProps(run, PropKind.Book).FirstOrDefault(b => b.StartHall);
            if (book != null) { Move(Player.m_localPlayer, book.transform.position + Vector3.back * 4f + Vector3.up * 0.4f); HLook(Player.m_localPlayer, book.transform.position + Vector3.up * 2f); yield return W(0.6f); yield return Shot("hallsbook-book-mark"); }
            Ac(book != null && book.Mark != null && book.Mark.activeSelf,
                "the quest sign over the book while no door is chosen");

            // The book, with the first floor's map: one cell per room of the floor.
            var before = Player.m_localPlayer.transform.position;
            HallsUI.Book(run);
            yield return W(1.0f);
            yield return Shot("hallsbook-before");
            var win = HallsWindow.Instance;
            var cells = win != null ? win.GetComponentsInChildren<UITooltip>(true).Where(t => t.name == "Cell").ToList() : new List<UITooltip>();
            var first = run.Route.Nodes.Count(n => n.Floor == 1) + 1 + 1
                      + (run.Route.Floors == 1 ? 1 : 0); // a one-floor run ends in the vault
            Ac(win != null && win.Cells == first && cells.Count == win.Cells,
                $"parchment rooms: {win?.Cells} for the first floor's {first} (its own map), each with the game's tooltip ({cells.Count})");
            var map = win != null ? win.Map : null;
            if (map != null) // the kind of every room on this floor, plus door and vault
            {
                var wanted = run.Route.Nodes.Where(n => n.Floor == 1)
                    .Select(n => HallsMap.KindOf(n.Trial)).Append("door").Append("vault").Distinct().OrderBy(x => x).ToList();
                var got = map.KindsShown.OrderBy(x => x).ToList();
                Ac(wanted.All(got.Contains) && map.Rooms.All(x => x.Item2.sprite != null && x.Item2.preserveAspect),
                    "every room drawn in ink, not stretched: kinds " + string.Join(",", got) + " (wanted " + string.Join(",", wanted) + ")");
                // The current room's circle pulses in alpha.
                var cur = map.Current;
                var a0 = cur != null ? cur.color.a : -1f;
                yield return W(0.8f);
                var a1 = cur != null ? cur.color.a : -1f;
                // Both samples must differ by more than 0.01 and stay at or above 0.67. A circle
                // that is hidden, static or faded out fails. The -1 fallback fails when there is
                // no current circle.
                Ac(cur != null && cur.gameObject.activeSelf && Mathf.Abs(a0 - a1) > 0.01f && a0 >= 0.67f && a1 >= 0.67f,
                    $"the current room's ink circles pulse (alpha {a0:0.00} then {a1:0.00})");
                Ac(map.Ticks == 0 && map.WalkedLinks == 0, $"nothing walked yet: ticks {map.Ticks}, walked links {map.WalkedLinks}");
            }
            else Ac(false, "no parchment map in the book");
            Ac(cells.All(c => c.GetComponent<UnityEngine.UI.Button>() == null
                && c.GetComponent<UnityEngine.EventSystems.EventTrigger>() == null),
                "the map's cells have no buttons: the book never moves anyone");
            // Only the first three cells get real click events; any handler that teleports would
            // show in the distance check.
            foreach (var c in cells.Take(3)) // click never moves
                UnityEngine.EventSystems.ExecuteEvents.Execute(c.gameObject,
                    new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current),
                    UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
            yield return W(1f);
            Ac(Vector3.Distance(before, Player.m_localPlayer.transform.position) < 0.5f
                && !Player.m_localPlayer.IsTeleporting(), "clicking cells moved nobody");
            // At least one tooltip topic must equal a plate name, which ties the map's naming to
            // the signs.
            Ac(cells.Any(c => names.Contains(c.m_topic)),
                "the tooltips name the rooms as the plates do");
            HallsWindow.Close();

            // Entering through the first door sorted by Idx makes the walked state after one room
            // predictable.
            doors.First().Interact(Player.m_localPlayer, false, false);
            yield return Until(() => run.Phase == 1 && run.InRoom(Player.m_localPlayer.transform.position)
                && !Player.m_localPlayer.IsTeleporting(), 25f);
            yield return W(3f);
            // The way back: its opening measured in meters from the frame.
            var back0 = HProps(run, PropKind.Back).FirstOrDefault();
            if (back0 != null)
            {
                Move(Player.m_localPlayer, back0.transform.position + back0.transform.forward * -4f + Vector3.up * 0.4f);
                HLook(Player.m_localPlayer, back0.transform.position + Vector3.up * 1.5f);
                if (GameCamera.instance != null) GameCamera.instance.m_distance = 4f;
                yield return W(0.6f);
                yield return Shot("hallsbook-way-back");
                var bd = back0.GetComponent<HallsDoor>();
                Line($"  way back: opening {bd?.Width:0.00} x {bd?.Height:0.00} m, measured from the frame {bd?.Measured}");
                Ac(HWayBackInFrame(run, back0, out var how), "the way back sits in the room's @entry aperture: " + how);
            }
            yield return HSolve(Player.m_localPlayer, run, 120f);
            HProps(run, PropKind.Exit).FirstOrDefault()?.Interact(Player.m_localPlayer, false, false);
            // The exit leads back to the lobby; the Keeper is then looked up outside the start
            // hall.
            yield return Until(() => run.InLobby(Player.m_localPlayer.transform.position)
                && !Player.m_localPlayer.IsTeleporting(), 15f);
            var keeper0 = HProps(run, PropKind.Keeper).FirstOrDefault(k => !k.StartHall);
            if (keeper0 != null)
            {
                Move(Player.m_localPlayer, keeper0.transform.position + keeper0.transform.forward * 4f + Vector3.up * 0.4f);
                HLook(Player.m_localPlayer, keeper0.transform.position + Vector3.up * 2f);
                yield return W(0.6f);
                yield return Shot("hallsbook-keeper-mark");
            }
            // The Keeper's sign must track the offers: shown when at least one oath is offered,
            // hidden when none are. A missing Keeper or mark fails outright.
            Ac(keeper0 != null && keeper0.Mark != null && keeper0.Mark.activeSelf == (run.Offered.Count > 0),
                $"the quest sign over the Keeper while an oath waits ({run.Offered.Count} offers)");
            HallsUI.Book(run);
            yield return W(1.0f);
            yield return Shot("hallsbook-after");
            Ac(run.Phase == 2 && HallsWindow.IsOpen, $"the book after the first room (phase {run.Phase})");
            // The first layer walked: a tick by every room behind, a walked link
            // between, the current circled.
            var map2 = HallsWindow.Instance != null ? HallsWindow.Instance.Map : null;
            Ac(map2 != null && map2.Ticks >= 1 && map2.WalkedLinks >= 1 && map2.Current != null,
                $"after the first room: ticks by the rooms behind {map2?.Ticks}, walked links in rust ink {map2?.WalkedLinks}, current circled {map2 != null && map2.Current != null}");
            // The trials' drawings, all loaded and shown, every kind.
            HallsWindow.Instance?.TestGallery();
            yield return W(0.8f);
            yield return Shot("hallsbook-map-kinds");
            var map3 = HallsWindow.Instance != null ? HallsWindow.Instance.Map : null;
            // TestGallery is expected to show every kind and leave exactly 3 ticks and 3 walked
            // links. These fixed counts only hold for the run this step builds.
            Ac(map3 != null && map3.KindsShown.Count() == HallsMap.Kinds.Length && map3.Ticks == 3 && map3.WalkedLinks == 3,
                $"all {HallsMap.Kinds.Length} drawings load and show: {(map3 != null ? string.Join(",", map3.KindsShown) : "-")}, ticks {map3?.Ticks}, walked {map3?.WalkedLinks}");
            HallsWindow.Close();
        }
        finally { HTests(false); HCleanup(); Line("  hallsbook: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop()); }

        var me2 = Player.m_localPlayer;
        // A y above 3000 is taken to mean the player is still far up in the run's space, so they
        // are returned to the arena.
        if (me2 != null && me2.transform.position.y > 3000f) yield return ToArena(me2);
    }
}
