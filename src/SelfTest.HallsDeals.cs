/*
 * Stress-tests the halls route and offer generator as one coroutine step of the self-test. For
 * tiers 0 to 4 with a thousand seeds each, it builds a route, checks that it survives Encode and
 * Decode, and walks it breadth-first from the start doors to check layers, door counts, trial
 * repeats and reachability. It then checks each floor's boss, column and exit rules, and walks one
 * random path asking Offers.Make for deals, testing each offer against the deals already picked.
 * Tallies of picked bonuses and hazards show that each can come up. Last, it checks hazard spots,
 * anchors and slot fit for every layout, reporting through Ac and Line between ErrStart and
 * ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        
        static IEnumerator HallsDealsStep(Player p)
        {
            ErrStart();
            // acBad is read by the summary line at the end, so it starts from zero for this step.
            acBad = 0;
            int bad = 0, routes = 0, offers = 0, chosen = 0;
            List<string> problems = new List<string>();
            int[] bonusSeen = new int[HallsDefs.Bonuses.Length];
            int[] hazardSeen = new int[HallsDefs.Hazards.Length];
            // Fail records a problem without stopping the sweep, so one run reports every broken
            // seed in a single result.
            void Fail(string why) { bad++; problems.Add(why); }
            for (int t = 0; t <= 4; t++)
            for (int s = 1; s <= 1000; s++)
            {
                // The seed s*7919+t differs for every pair, because t is always below 7919; for
                // example, t=2 and s=3 give 23759.
                Route r = Route.Make(s * 7919 + t, t);
                routes++;

                // Re-encoding the decoded route and comparing strings also catches a failed
                // decode, since ?. then yields null, which never equals the encoding.
                if (Route.Decode(r.Encode())?.Encode() != r.Encode()) Fail($"t{t} s{s}: route does not survive saving");
                if (r.Start.Count < 2 || r.Start.Count > 3) Fail($"t{t} s{s}: {r.Start.Count} doors at the start");

                // Rooms can share successors, so done skips a node already expanded, while reach
                // collects every node any door leads to.
                HashSet<int> reach = new HashSet<int>(r.Start), done = new HashSet<int>();
                Queue<int> q = new Queue<int>(r.Start);
                if (r.Start.Any(x => r[x].Layer != 1)) Fail($"t{t} s{s}: a first door not on layer 1");
                if (r[r.Boss].Layer != r.Rooms || r[r.Boss].Next.Count != 0) Fail($"t{t} s{s}: the guardian is not the last room");
                while (q.Count > 0)
                {
                    int n = q.Dequeue();
                    if (!done.Add(n)) continue;
                    Route.Node node = r[n];
                    // The boss is marked done but not expanded, because it has no doors; its
                    // position and empty door list are checked above.
                    if (n == r.Boss) continue;
                    if (node.Next.Count < 1 || node.Next.Count > 3) Fail($"t{t} s{s}: node {n} has {node.Next.Count} doors");
                    foreach (int m in node.Next)
                    {
                        if (r[m].Layer != node.Layer + 1) Fail($"t{t} s{s}: a door skips a layer");
                        // Consecutive rooms along any door must differ in trial.
                        if (r[m].Trial == node.Trial) Fail($"t{t} s{s}: {node.Trial} after itself");
                        reach.Add(m);
                        q.Enqueue(m);
                    }
                }

                
                // col numbers a room's layer from 1 within its floor, since lo is one below the
                // floor's first layer. With FloorRooms 5, half is 3, so columns 1 and 2 need 2 to
                // 3 doors; on a floor starting at layer 6, layer 7 is column 2.
                int span = HallsDefs.FloorRooms;
                int half = (span + 1) / 2;
                for (int fl = 1; fl <= r.Floors; fl++)
                {
                    List<Route.Node> floor = r.Nodes.Where(x => x.Floor == fl).ToList();
                    int lo = floor.Min(x => x.Layer) - 1;
                    if (floor.Count(x => x.IsBoss) != 1) Fail($"t{t} s{s}: floor {fl} has {floor.Count(x => x.IsBoss)} bosses");
                    foreach (Route.Node node in floor)
                    {
                        int col = node.Layer - lo;
                        if (!node.IsBoss && col < half && span > 1 && (node.Next.Count < 2 || node.Next.Count > 3))
                            Fail($"t{t} s{s}: floor {fl} column {col} room with {node.Next.Count} doors (2-3 wanted)");
                        if (!node.IsBoss && node.Next.Any(y => r[y].Floor != fl))
                            Fail($"t{t} s{s}: a door leaves floor {fl} before its boss");
                    }
                    // Within one column, meaning the same layer, the non-boss rooms must all have
                    // different trials.
                    foreach (IGrouping<int, Route.Node> col in floor.Where(x => !x.IsBoss).GroupBy(x => x.Layer))
                        if (col.Select(x => x.Trial).Distinct().Count() != col.Count()) Fail($"t{t} s{s}: the same trial twice in a column");
                    // Integer division of non-boss rooms by the non-boss layer count gives 0 when
                    // a floor has fewer rooms than layers; for example, 2 rooms over 4 layers
                    // gives 2/3 = 0.
                    if (floor.Count(x => !x.IsBoss) / Mathf.Max(1, floor.Select(x => x.Layer).Distinct().Count() - 1) < 1)
                        Fail($"t{t} s{s}: floor {fl} is empty");
                }
                // Any node no door path leads to from the start is counted here as unreachable.
                if (reach.Count != r.Nodes.Count) Fail($"t{t} s{s}: {r.Nodes.Count - reach.Count} unreachable nodes");

                
                // The walk is seeded with s so it repeats exactly. Uniques are off every third
                // seed, maps are on for even seeds, and the rune is missing every fifth seed.
                System.Random rnd = new System.Random(s);
                List<Deal> chosen2 = new List<Deal>();
                // node2 starts at -1, before any room, and each pass moves to a random successor.
                int node2 = -1;
                bool uniques = s % 3 != 0;
                bool maps = s % 2 == 0;
                while (true)
                {
                    List<int> go = r.NextOf(node2);
                    node2 = go[rnd.Next(go.Count)];
                    if (node2 == r.Boss) break;
                    // A room whose doors lead only to the boss gets no offer. Together with the
                    // boss itself, that is why a path of Rooms rooms expects Rooms-2 deals; for
                    // example, 6 rooms give 4.
                    if (r.NextOf(node2).All(x => x == r.Boss)) continue;
                    Offers.Ctx ctx = new Offers.Ctx { Chosen = chosen2, Route = r, Node = node2, Theme = (Theme)(s % 8), Uniques = uniques, Maps = maps, Rune = s % 5 == 0 ? null : "RuneSpark" };
                    List<Deal> made = Offers.Make(ctx, rnd);
                    offers++;
                    // A short offer is recorded, but an empty one ends the walk, since a pick
                    // needs at least one deal.
                    if (made.Count != 3) { Fail($"t{t} s{s}: {made.Count} offers at node {node2} after {chosen2.Count} deals"); if (made.Count == 0) break; }
                    if (made.Select(x => x.Bonus).Distinct().Count() != made.Count) Fail($"t{t} s{s}: the same bonus twice in one offer");
                    foreach (Deal d in made)
                    {
                        if (!uniques && (d.Bonus == Bonus.SagaSign || d.Bonus == Bonus.SagaLegacy)) Fail("an extra unique offered with no unique in the pool");
                        if (!maps && d.Bonus == Bonus.SeafarerTrail) Fail("a treasure map offered with no maps");
                        if (ctx.Rune == null && d.Bonus == Bonus.CarverGift) Fail("Carver's Gift with no rune");
                        if (d.Bonus == Bonus.CarverGift && d.Param.Length == 0) Fail("Carver's Gift names no rune");
                        // Each deal is checked together with everything picked so far, so taking
                        // any of the offered deals would keep Offers.Check returning null.
                        string why = Offers.Check(chosen2.Concat(new[] { d }).ToList());
                        if (why != null) Fail($"t{t} s{s}: an offer would break a rule: {why}");
                    }
                    Deal pick = made[rnd.Next(made.Count)];
                    chosen2.Add(pick);
                    chosen++;
                    // Tallies are indexed by enum value into arrays sized from the def tables.
                    bonusSeen[(int)pick.Bonus]++;
                    hazardSeen[(int)pick.Hazard]++;
                }
                int stops = Math.Max(0, r.Rooms - 2);
                if (chosen2.Count != stops) Fail($"t{t} s{s}: {chosen2.Count} deals on a path of {r.Rooms} rooms (expected {stops})");
                // The floor count may match either the tier's FloorsOf value or the route's
                // Length.
                if (r.Floors != Route.FloorsOf(t) && r.Floors != r.Length) Fail($"t{t} s{s}: {r.Floors} floors");
                if (r.Nodes.Count(x => x.IsBoss) != r.Floors) Fail($"t{t} s{s}: {r.Nodes.Count(x => x.IsBoss)} bosses for {r.Floors} floors");
                
                
                // Yields a frame every 200 seeds, five times per tier, so the sweep does not stall
                // one frame.
                if (s % 200 == 0) yield return null;
            }
            Ac(bad == 0, $"generator: {routes} routes, {offers} offers, {chosen} deals chosen, {bad} problems"
                + (problems.Count > 0 ? ": " + string.Join(" | ", problems) : ""));
            Line("  bonuses chosen: " + string.Join(AgComma, HallsDefs.Bonuses.Select(b => b.Name + " " + bonusSeen[Array.IndexOf(HallsDefs.Bonuses, b)])));
            Line("  hazards chosen: " + string.Join(AgComma, HallsDefs.Hazards.Select(h => h.Name + " " + hazardSeen[Array.IndexOf(HallsDefs.Hazards, h)])));
            // Passes only if every bonus and every hazard was picked at least once over all the
            // walks.
            Ac(bonusSeen.All(n => n > 0) && hazardSeen.All(n => n > 0), "every bonus and every hazard can come up");

            int traps = 0, badTrap = 0;
            // Floor 0 covers every theme, while higher floors are tried only with the Halls theme;
            // the boss trial uses the Arena kind.
            for (int floor = 0; floor <= HallsRooms.Floors; floor++)
                foreach (Theme th in Enum.GetValues(typeof(Theme)))
                    foreach (Trial tr in HallsDefs.Trials.Concat(new[] { Trial.Boss }))
                    {
                        if (floor > 0 && th != Theme.Meadows) continue;
                        Layout lay = HallsRooms.Get(tr == Trial.Boss ? HallsRooms.Kind.Boss : HallsRooms.Kind.Room, th, tr, floor);
                        // A fixed Random(3) makes the 16 requested spots the same on every run.
                        var spots = HallsRooms.TrapPoints(lay, 16, new System.Random(3));
                        traps += spots.Count;
                        foreach (Vector3 pt in spots) if (!HallsRooms.ValidTrap(lay, pt)) badTrap++;
                        // Too few spots or breakables only prints a warning, while a missing entry
                        // or exit anchor counts as a failure.
                        if (spots.Count < 6) Line($"  ! {tr}/{(floor > 0 ? "floor" + floor.ToString() : th.ToString())}: only {spots.Count} hazard spots");
                        if (lay.AnchorsOf("entry").Count == 0 || lay.AnchorsOf("exit").Count == 0) { badTrap++; Line($"  ! {tr}/{th}: no entry or exit anchor"); }
                        if (tr != Trial.Boss && lay.AnchorsOf("breakable").Count < 8) Line($"  ! {tr}/{th}: room for only {lay.AnchorsOf("breakable").Count} breakables");
                    }
            // CheckSlot returns null when the slot is fine, otherwise a reason that is appended to
            // the result.
            string slot = HallsRooms.CheckSlot();
            Ac(slot == null, "the four sets of a slot never overlap and fit the run area and the 400 m grid" + (slot != null ? ": " + slot : ""));
            Ac(badTrap == 0, $"hazard spots: {traps} checked over every theme and room, {badTrap} wrong (entry/exit/safe start/shelters kept free)");
            // Lists the room layouts that IsComposed reports, or a fallback note when there are
            // none.
            Line("  composed layouts: " + string.Join(AgComma,
                Enum.GetValues(typeof(Theme)).Cast<Theme>().SelectMany(th => HallsDefs.Trials.Select(t => (th, t)))
                    .Where(x => HallsRooms.IsComposed(HallsRooms.Kind.Room, x.th, x.t))
                    .Select(x => HallsRooms.NameOf(HallsRooms.Kind.Room, x.th, x.t)).DefaultIfEmpty("none yet (temporary rooms)")));
            // ErrStop closes the error capture opened by ErrStart, and its text ends the step's
            // summary.
            Line("  hallsdeals: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
