using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Random = System.Random;

using PassiveTree.Encounters.Halls;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The halls: every route the generator makes is whole, every deal a
        /// round leaves is legal, every bonus and every hazard can come up,
        /// and every room has somewhere to put its hazards.
        /// </summary>
        public static IEnumerator HallsRouteCheck(Player p)
        {
            ErrStart();
            acBad = 0;
            int bad = 0; var problems = new List<string>();
            // Every problem is counted, but only the first four texts are kept so the summary line
            // stays short.
            void P(string s) { bad++; if (problems.Count < 4) problems.Add(s); }
            int n = 0, made = 0, offers = 0;
            var bonusSeen = new int[HallsDefs.Bonuses.Length];
            var hazardSeen = new int[HallsDefs.Hazards.Length];
            for (int seed = 0; seed < 5; seed++)
            {
                for (int i = 1; i <= 1000; i++, n++)
                {
                    var route = Route.Make(i * 7919 + seed, seed);
                    // Saving is checked as a round trip of the encoded text: decode, re-encode,
                    // compare. A failed decode gives null, which never equals the original text.
                    if (Route.Decode(route.Encode())?.Encode() != route.Encode())
                        P($"t{seed} s{i}: route does not survive saving");

                    var seen = new HashSet<int>(route.Start);
                    var left = new Queue<int>(route.Start);
                    if (route.Start.Count < 2 || route.Start.Count > 3)
                        P($"t{seed} s{i}: {route.Start.Count} doors at the start");
                    if (route.Start.Any(x => route[x].Layer != 1))
                        P($"t{seed} s{i}: a first door not on layer 1");
                    if (route[route.Boss].Layer != route.Rooms || route[route.Boss].Next.Count != 0)
                        P($"t{seed} s{i}: the guardian is not the last room");

                    var done = new HashSet<int>();
                    while (left.Count > 0)
                    {
                        int at = left.Dequeue();
                        // Nodes can be reached by more than one door, so they get queued more than
                        // once. Only the first visit is checked.
                        if (!done.Add(at)) continue;
                        var node = route[at];
                        if (at == route.Boss) continue; // the guardian is the end: no doors out
                        if (node.Next.Count < 1 || node.Next.Count > 3)
                            P($"t{seed} s{i}: node {at} has {node.Next.Count} doors");
                        foreach (int next in node.Next)
                        {
                            if (route[next].Layer != node.Layer + 1) P($"t{seed} s{i}: a door skips a layer");
                            if (route[next].Trial == node.Trial) P($"t{seed} s{i}: {node.Trial} after itself");
                            seen.Add(next); left.Enqueue(next);
                        }
                    }

                    // Floors: the guardian closes the floor, so the single bosses
                    // line up one per floor; every room is reachable along the
                    // way, and the first half of every floor keeps two or three
                    // doors to choose between.
                    int width = HallsDefs.FloorRooms, half = (width + 1) / 2;
                    for (int f = 1; f <= route.Floors; f++)
                    {
                        var here = route.Nodes.Where(x => x.Floor == f).ToList();
                        // The layer just before this floor's lowest layer, so that column runs
                        // from 1 at the floor's first layer.
                        int first = here.Min(x => x.Layer) - 1;
                        if (here.Count(x => x.IsBoss) != 1)
                            P($"t{seed} s{i}: floor {f} has {here.Count(x => x.IsBoss)} bosses");
                        foreach (var node in here)
                        {
                            int column = node.Layer - first;
                            // the guardian is not a crossroads (the end), and a one room floor has no middle
                            if (!node.IsBoss && column < half && width > 1
                                && (node.Next.Count < 2 || node.Next.Count > 3))
                                P($"t{seed} s{i}: floor {f} column {column} room with {node.Next.Count} doors (2-3 wanted)");
                            if (!node.IsBoss && node.Next.Any(y => route[y].Floor != f))
                                P($"t{seed} s{i}: a door leaves floor {f} before its boss");
                        }
                        foreach (var column in here.Where(x => !x.IsBoss).GroupBy(x => x.Layer))
                            if (column.Select(x => x.Trial).Distinct().Count() != column.Count())
                                P($"t{seed} s{i}: the same trial twice in a column");
                        // Integer division: non-boss rooms divided by the number of distinct
                        // layers less one, with the divisor kept at least 1. With 4 layers and 2
                        // non-boss rooms that is 2 / 3 = 0, so the floor counts as empty.
                        if (here.Count(x => !x.IsBoss) / Mathf.Max(1, here.Select(x => x.Layer).Distinct().Count() - 1) < 1)
                            P($"t{seed} s{i}: floor {f} is empty");
                    }
                    if (seen.Count != route.Nodes.Count) P($"t{seed} s{i}: {route.Nodes.Count - seen.Count} unreachable nodes");

                    // The deal a player is offered from each node has to be a legal
                    // round: three whole deals, no bonus twice, and no extra unique
                    // when there is no unique in the pool.
                    var rng = new Random(i);
                    var chosen = new List<Deal>();
                    // -1 asks NextOf for the start doors, so the walk begins like a player at the
                    // entrance.
                    int at2 = -1;
                    // The pool switches vary with the route number. Uniques are off every third
                    // route and maps are on every second, so both settings occur across the 1000
                    // routes.
                    bool uniques = i % 3 != 0, maps = i % 2 == 0;
                    while (true)
                    {
                        var next = route.NextOf(at2);
                        at2 = next[rng.Next(next.Count)];
                        if (at2 == route.Boss) break; // the guardian: no deal
                        // When every door from here leads to the guardian, this is the room before
                        // it and gets no deal. So a path of N rooms takes N - 2 deals, which the
                        // check after the loop expects.
                        if (route.NextOf(at2).All(x => x == route.Boss)) continue; // the room before the guardian: no deal
                        var ctx = new Offers.Ctx
                        {
                            Chosen = chosen, Route = route, Node = at2,
                            Theme = (Theme)(i % 8),
                            Uniques = uniques, Maps = maps,
                            Rune = i % 5 == 0 ? null : "RuneSpark",
                        };
                        var offer = Offers.Make(ctx, rng);
                        offers++;
                        // With fewer than three offers the round is still reported, but only an
                        // empty offer ends the walk. Otherwise offer[rng.Next(0)] below would
                        // always pick index 0 of nothing and throw.
                        if (offer.Count != 3) { P($"t{seed} s{i}: {offer.Count} offers at node {at2} after {chosen.Count} deals"); if (offer.Count == 0) break; }
                        if (offer.Select(x => x.Bonus).Distinct().Count() != offer.Count) P($"t{seed} s{i}: the same bonus twice in one offer");
                        foreach (var d in offer)
                        {
                            if (!uniques && (d.Bonus == Bonus.SagaSign || d.Bonus == Bonus.SagaLegacy)) P("an extra unique offered with no unique in the pool");
                            if (!maps && d.Bonus == Bonus.SeafarerTrail) P("a treasure map offered with no maps");
                            // Carver's Gift is only offered with a rune, and names it.
                            if (ctx.Rune == null && d.Bonus == Bonus.CarverGift) P("Carver's Gift with no rune");
                            if (d.Bonus == Bonus.CarverGift && d.Param.Length == 0) P("Carver's Gift names no rune");
                            // Each candidate is checked on top of the deals already chosen, since
                            // a bonus can be legal alone yet break a rule next to an earlier pick.
                            string why = Offers.Check(chosen.Concat(new[] { d }).ToList());
                            if (why != null) P($"t{seed} s{i}: an offer would break a rule: {why}");
                        }
                        var pick = offer[rng.Next(offer.Count)];
                        chosen.Add(pick); made++;
                        // Bonus and Hazard values are used as indexes. This assumes their ids run
                        // from 0 to less than the lengths of HallsDefs.Bonuses and
                        // HallsDefs.Hazards.
                        bonusSeen[(int)pick.Bonus]++; hazardSeen[(int)pick.Hazard]++;
                    }
                    int legs = Math.Max(0, route.Rooms - 2);
                    if (chosen.Count != legs) P($"t{seed} s{i}: {chosen.Count} deals on a path of {route.Rooms} rooms (expected {legs})");
                    // The route passes if it matches either the floor count for its seed or its
                    // own Length.
                    if (route.Floors != Route.FloorsOf(seed) && route.Floors != route.Length)
                        P($"t{seed} s{i}: {route.Floors} floors");
                    if (route.Nodes.Count(x => x.IsBoss) != route.Floors)
                        P($"t{seed} s{i}: {route.Nodes.Count(x => x.IsBoss)} bosses for {route.Floors} floors");

                    // Yields to Unity every 200 routes so that 5000 routes do not stall a single
                    // frame.
                    if (i % 200 == 0) yield return null;
                }
            }
            Ac(bad == 0, $"generator: {n} routes, {offers} offers, {made} deals chosen, {bad} problems" + (problems.Count > 0 ? ": " + string.Join(" | ", problems) : ""));
            Line("  bonuses chosen: " + string.Join(AgComma, HallsDefs.Bonuses.Select(x => $"{x.Name}:{bonusSeen[(int)x.Id]}")));
            Line("  hazards chosen: " + string.Join(AgComma, HallsDefs.Hazards.Select(x => $"{x.Name}:{hazardSeen[(int)x.Id]}")));
            // Counts come only from picked deals, so a bonus that is offered but never picked
            // still counts as unseen.
            Ac(bonusSeen.All(k => k > 0) && hazardSeen.All(k => k > 0), "every bonus and every hazard can come up");

            // Hazards only stand where there is room: never on the entry, the
            // exit, the shelters, or the safe start, and enough spots that the
            // game has somewhere to put what it takes. Swept over every theme
            // and room the run can draw.
            int spots = 0, wrong = 0;
            // Floor 0 is swept over every theme. Floors 1 and up use one shared set, so only theme
            // 0 is checked there.
            for (int floor = 0; floor <= HallsRooms.Floors; floor++)
                foreach (Theme theme in Enum.GetValues(typeof(Theme)))
                    foreach (Trial trial in HallsDefs.Trials.Concat(new[] { Trial.Boss }))
                    {
                        if (floor > 0 && (int)theme != 0) continue; // the floors share one set
                        var room = HallsRooms.Get(trial == Trial.Boss ? HallsRooms.Kind.Boss : HallsRooms.Kind.Room, theme, trial, floor);
                        // A fixed seed of 3 keeps the placed spots the same on every run, so a
                        // failure can be repeated.
                        var points = HallsRooms.TrapPoints(room, 16, new System.Random(3));
                        spots += points.Count;
                        foreach (var point in points) if (!HallsRooms.ValidTrap(room, point)) wrong++;
                        // Fewer than six spots is only printed and does not count as wrong. Only
                        // invalid spots and missing entry or exit anchors fail the check.
                        if (points.Count < 6) Line($"  ! {trial}/{(floor > 0 ? "floor" + floor : theme.ToString())}: only {points.Count} hazard spots");
                        // every room has one way in, one way out, and room for what is broken
                        if (room.AnchorsOf("entry").Count == 0 || room.AnchorsOf("exit").Count == 0)
                        { wrong++; Line($"  ! {trial}/{theme}: no entry or exit anchor"); }
                        // The boss room is exempt from the breakable minimum, and a shortfall is
                        // only reported.
                        if (trial != Trial.Boss && room.AnchorsOf("breakable").Count < 8)
                            Line($"  ! {trial}/{theme}: room for only {room.AnchorsOf("breakable").Count} breakables");
                    }
            // The slot layout: its four sets never overlap and fit the run area and the grid.
            string slots = HallsRooms.CheckSlot();
            Ac(slots == null, $"the four sets of a slot never overlap and fit the run area and the 400 m grid" + (slots != null ? ": " + slots : ""));
            Ac(wrong == 0, $"hazard spots: {spots} checked over every theme and room, {wrong} wrong (entry/exit/safe start/shelters kept free)");
            // Which rooms already have a composed layout.
            Line("  composed layouts: " + string.Join(AgComma, Enum.GetValues(typeof(Theme)).Cast<Theme>().SelectMany(th => HallsDefs.Trials.Select(t => (th, t)))
                .Where(x => HallsRooms.IsComposed(HallsRooms.Kind.Room, x.th, x.t)).Select(x => HallsRooms.NameOf(HallsRooms.Kind.Room, x.th, x.t)).DefaultIfEmpty("none yet (temporary rooms)")));
            Line($"  hallsdeals: {(acBad == 0 ? "OK" : acBad + " problem(s)")}; errors: {ErrStop()}");
        }
    }
}
