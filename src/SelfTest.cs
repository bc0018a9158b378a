/*
 * Two coroutine self-tests for the passive tree, each logging "ok"/"FAIL" lines through Line and
 * closing with an errors count from the ErrStart/ErrStop pair. RavenTreeStep snapshots the
 * player's save-related state, then drives RavenTree and Progress through marking a road to a
 * keystone, allocating along it, displacing it and restoring it from the save, and then placing,
 * filling, moving and dropping a nest. Everything it changes is put back in a finally block.
 * SceptreBladeStep works in the arena, gives each sceptre prefab and switches the living-weapon
 * host on through Rows. It then polls ForgeHost counters while the weapon strikes dummies, with
 * its durability topped up on every wait.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// In-game checks for the skill tree itself, each ending on its own line: raventree: OK and sceptreblade: OK.
/// </summary>
public static partial class SelfTest
{
    /// <summary>
    /// A ravens test: the road to a keystone and the nest. The save is put right back afterwards (the class path, the
    /// free-allocation flag, the bonus points, the nest-sockets tunable, the raven save keys and the rows): the tests must
    /// not eat a player's own config.
    /// </summary>
    static IEnumerator RavenTreeStep(Player p)
    {
        // Pairs with ErrStop at the end, which reports the errors collected while the test ran.
        ErrStart();
        var bad = 0;
        // This local Ac keeps its own failure tally in bad, separate from the acBad counter that
        // SceptreBladeStep resets and reads.
        void Ac(bool ok, string what) { Line(string.Format("  {0}: {1}", ok ? "ok" : "FAIL", what)); if (!ok) bad++; }

        var pr = Progress.Current;
        // Returns before anything is changed, so nothing needs restoring and the try block is
        // never entered.
        if (pr == null) { Line("raventree: FAIL (no progress)"); yield break; }
        // Read before a class path may be chosen below, so the finally block can restore the
        // player's own value, or remove the key if there was none.
        var saveClass = p.m_customData.TryGetValue("pt.path", out var sc) ? sc : null;
        var saveFreeKey = p.m_customData.TryGetValue("pt.path.free", out var sk) ? sk : null;
        // The road search and the log line below both read TreePaths.Chosen, so a path is forced
        // when the player has none.
        if (TreePaths.Chosen == null) TreePaths.Choose(TreePaths.All[0]);
        var saveFree = Progress.FreeAllocation;
        var saveBonus = pr.BonusPoints;
        var saveAlloc = pr.Allocated.ToList();
        var saveChoices = pr.Choices.ToList();
        var saveNest = p.m_customData.TryGetValue("pt.raven.nest", out var sn) ? sn : null;
        var saveRoad = p.m_customData.TryGetValue("pt.raven.path", out var sr) ? sr : null;
        // Starts from an empty raven state with no nest save key, so a nest the player already had
        // cannot affect the counts below.
        RavenTree.ResetForTest();
        p.m_customData.Remove("pt.raven.nest");

        // The try block contains no yield, so the whole test and its restoration run in a single
        // step of the coroutine.
        try
        {
            // flags: the rows run at fixed numbers of their own, so the flags can be tested whatever the player rolled
            Rows();
            // Rows with no arguments sets no mods, so both flags must read false; the dev rows
            // then switch both on regardless of the player's own rows.
            Ac(!RavenTree.HasPath(p) && !RavenTree.HasNest(p), "no flags without the rows");
            Rows(new Mod(Stat.FlockRoad, 1f), new Mod(Stat.FlockNest, 1f));
            Ac(RavenTree.HasPath(p) && RavenTree.HasNest(p), "both flags on from dev rows");

            // the road: the shortest path of four or more nodes to a keystone outside the class nodes (deterministic picks)
            var kss = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Keystone && !ClassTrees.IsClassNode(n) && !n.Broken)
                .OrderBy(n => n.Id, System.StringComparer.Ordinal).ToList();
            // Each keystone is stored with its road, and the shortest road is used first.
            var goal = new List<(Node k, List<string> path)>();
            foreach (var k in kss)
                if (RavenTree.PathOffered(pr, k))
                {
                    var path = RavenTree.PathTo(pr, k);
                    // Four nodes or more is needed so the middle node has no allocated neighbour.
                    // With 4 nodes the middle is path[2], whose neighbours are path[1] and
                    // path[3], never the allocated path[0]; with 3 nodes the middle would be
                    // path[1], right next to path[0].
                    if (path != null && path.Count >= 4) goal.Add((k, path));
                }
            goal.Sort((a, b) => a.path.Count.CompareTo(b.path.Count));
            Ac(goal.Count > 0, "a keystone with a road of 4+ nodes: " + (goal.Count > 0 ? goal[0].k.Id : "-") + " (" + (goal.Count > 0 ? goal[0].path.Count : 0) + " nodes, path " + TreePaths.Chosen?.Key + ")");

            if (goal.Count > 0)
            {
                var (k, path) = goal[0];
                bool chain = true;
                // Each node must list the node before it among its neighbours, so the road is a
                // connected walk.
                for (int i = 1; i < path.Count; i++)
                    if (!Tree.Around(Tree.Nodes[path[i]]).Contains(path[i - 1])) chain = false;
                Ac(chain && path[path.Count - 1] == k.Id, "the road is a chain of neighbours ending at the keystone");

                // Taken before marking to prove that the mark itself spends no points and
                // allocates nothing.
                var (availBefore, allocBefore) = (pr.AvailablePoints, pr.Allocated.Count);
                Ac(RavenTree.Mark(pr, k.Id), "road marked to " + k.Id + " «" + k.Name + "»");
                Ac(pr.Allocated.Count == allocBefore && pr.AvailablePoints == availBefore,
                    "nothing taken by the mark: points " + availBefore + " -> " + pr.AvailablePoints);
                // The save value is the road's ids joined by commas in road order, so order
                // matters as well as membership.
                Ac(p.m_customData.TryGetValue("pt.raven.path", out var sv) && sv == string.Join(",", path), "saved: " + sv);
                Ac(RavenTree.Road(pr).Count == path.Count && path.All(id => RavenTree.OnRoad(pr, id)), "every node of the road on the mark");

                // the first node opens the start; after that a node of the road is taken without an allocated neighbour
                Ac(pr.CanAllocate(path[0]) && pr.Allocate(path[0]), "first node " + path[0] + " taken by its neighbour (opens the start)");
                availBefore = pr.AvailablePoints;
                // The middle index is Count/2: for a 5-node road this is path[2], two steps from
                // the allocated first node.
                string mid = path[path.Count / 2];
                bool noRoot = !Tree.Around(Tree.Nodes[mid]).Any(pr.Allocated.Contains); // the whole point: taken for one point on its own right, no node around it
                // This node costs exactly one point even though nothing around it is allocated.
                Ac(noRoot && pr.CanAllocate(mid) && pr.Allocate(mid) && pr.AvailablePoints == availBefore - 1,
                    "middle node " + mid + " (no allocated neighbour: " + noRoot + ") taken for one point: " + availBefore + " -> " + pr.AvailablePoints);
                // Still measured against availBefore, so the keystone must bring the total spend
                // to two.
                Ac(pr.Allocate(k.Id) && pr.AvailablePoints == availBefore - 2, "the keystone taken for one more: " + pr.AvailablePoints);
                // May be null when every neighbour of mid lies on the road; the check then passes
                // trivially.
                var off = Tree.Nodes.Values.FirstOrDefault(n => !path.Contains(n.Id) && Tree.Around(n).Contains(mid));
                Ac(off == null || !pr.CanAllocate(off.Id), "a neighbour of " + mid + " off the road (" + off?.Id + ") is not allocatable: the road extends only along itself");
                var held = pr.RoadNow();
                // Passing an empty array to Hanging must report no nodes, so road-held nodes are
                // not treated as disconnected.
                Ac(held.Contains(mid) && held.Contains(k.Id) && pr.Hanging(new string[0]).Count == 0, "the road's held nodes stand by the mark (not hanging)");

                availBefore = pr.AvailablePoints;
                // Rows replaces the whole set, so listing only the nest flag turns the road flag
                // off.
                Rows(new Mod(Stat.FlockNest, 1f)); // the nest flag alone: the road is gone, the allocated road nodes go back to the player
                Ac(RavenTree.Road(pr).Count == 0 && !p.m_customData.ContainsKey("pt.raven.path"), "flag off: mark gone, save key gone");
                // Only mid and the keystone hung on the road, so the refund is exactly 2. path[0]
                // was rooted by its own neighbour and stays allocated.
                Ac(!pr.Allocated.Contains(mid) && !pr.Allocated.Contains(k.Id) && pr.Allocated.Contains(path[0])
                   && pr.AvailablePoints == availBefore + 2,
                    "road nodes without a road off, the rooted first one stays: points " + availBefore + " -> " + pr.AvailablePoints);

                // ONE road: a second mark must displace the first, and what came off the road goes back to the player
                Rows(new Mod(Stat.FlockRoad, 1f), new Mod(Stat.FlockNest, 1f));
                // Displacement needs a second keystone with its own road of four or more nodes.
                if (goal.Count > 1)
                {
                    Ac(RavenTree.Mark(pr, k.Id) && pr.Allocate(mid), "marked again, " + mid + " taken");
                    // If no other keystone matched, FirstOrDefault yields the default tuple, whose
                    // null k2 skips the block.
                    var (k2, _) = goal.FirstOrDefault(g => g.k.Id != k.Id);
                    if (k2 != null)
                    {
                        availBefore = pr.AvailablePoints;
                        Ac(RavenTree.Mark(pr, k2.Id) && RavenTree.RoadTarget(pr) == k2.Id && !RavenTree.OnRoad(pr, mid),
                            "new flight to " + k2.Id + " replaces the road");
                        // Only mid had been taken on the old road, so exactly one point comes
                        // back.
                        Ac(!pr.Allocated.Contains(mid) && pr.AvailablePoints == availBefore + 1,
                            mid + " of the old road off: points " + availBefore + " -> " + pr.AvailablePoints);
                    }

                    // Arrange brings the mark back from the save: go straight in with a fresh tree (cached nothing)
                    var savedRoad = RavenTree.Road(pr).ToList();
                    // Clearing the raven state first means Arrange can only rebuild the road from
                    // the save key.
                    RavenTree.ResetForTest();
                    RavenTree.Arrange(pr);
                    Ac(RavenTree.Road(pr).SequenceEqual(savedRoad), "Arrange brings the mark back from the save (" + savedRoad.Count + " nodes)");
                }
            }

            // the nest: the densest cluster of mastery notables on the map. Inside it the mastery notables become sockets,
            // and the cap is the player's tunable (raven.nest-sockets)
            var R = RavenTree.Radius;
            // centre ends as the mastery notable with the most others within radius R. The strict
            // comparison keeps the first one found on a tie.
            Node centre = null;
            var nestCount = 0;
            var mns = Tree.Nodes.Values.Where(RavenTree.NestTake).ToList();
            foreach (var c in mns)
            {
                // The 0.001 tolerance counts nodes lying exactly on the radius despite float
                // rounding, and the same test is used for the inside list below.
                var around = mns.Count(m => m != c && (m.Pos - c.Pos).magnitude <= R + 0.001f);
                if (around > nestCount) { nestCount = around; centre = c; }
            }
            Ac(centre != null && nestCount >= 2,
                "densest cluster of mastery notables: " + nestCount + " around " + (centre?.Id));
            if (centre != null && nestCount >= 2)
            {
                // Inside holds the centre plus nestCount other nest nodes, so ownSock is
                // nestCount+1. When that fits under the cap, the cap drops to nestCount-1 to leave
                // sockets past it: with nestCount 4 and a cap of 5, the cap becomes 3, five
                // sockets exist, and ids[3] must be refused.
                if (nestCount <= RavenTree.Cap) Tunables.TestSet("raven.nest-sockets", nestCount - 1);
                var cap = RavenTree.Cap;

                // what the nest leaves alone must come out of it unchanged: the skeleton, and the other nodes inside only sleep
                var inside = Tree.Nodes.Values.Where(n => (n.Pos - centre.Pos).magnitude <= R + 0.001f).ToList();
                var ownSock = inside.Where(RavenTree.NestTake).ToList();
                // Size, the Mods reference and the Name are captured before placement so the
                // skeleton can be compared field by field afterwards.
                var snap = inside.Where(TreeAreas.Skeleton)
                    .Select(n => (n, n.Size, n.Mods, n.Name)).ToList();
                var others = inside.Where(n => !RavenTree.NestTake(n) && !TreeAreas.Skeleton(n)).ToList();

                // Keyed by id so the check below can confirm Tree.Nodes still holds the very same
                // Node objects after they turn into sockets.
                var sockDict = ownSock.ToDictionary(n => n.Id, n => n);
                Ac(RavenTree.Place(pr, centre.Pos),
                    "nest set at " + centre.Id + " (" + inside.Count + " nodes inside, " + snap.Count + " skeleton, cap " + cap + ")");
                Ac(ownSock.All(n => n.Size == NodeSize.Socket && RavenTree.IsNestSocket(n.Id)
                        && ReferenceEquals(Tree.Nodes[n.Id], sockDict[n.Id]))
                    && RavenTree.NestSockets.Count() == ownSock.Count,
                    "mastery notables turned sockets, same ids and nodes: " + ownSock.Count + " (" + string.Join(",", ownSock.Select(n => n.Id)) + ")");
                Ac(snap.All(s => s.n.Size == s.Size && ReferenceEquals(s.n.Mods, s.Mods) && s.n.Name == s.Name && !RavenTree.IsNestSocket(s.n.Id)),
                    "the skeleton keeps its shape and rows");
                // The dormant and awake checks are made only after the stats are recomputed.
                pr.RecomputeStats();
                Ac(others.All(RavenTree.Dormant) && snap.All(s => RavenTree.Awake(s.n)),
                    "the other nodes inside sleep: " + others.Count(RavenTree.Dormant) + " of " + others.Count + ", skeleton awake");
                Ac(p.m_customData.TryGetValue("pt.raven.nest", out var nv) && !string.IsNullOrEmpty(nv), "saved: " + nv);

                // every socket up to the cap is taken, one click at a time, and the one past the cap is refused
                Progress.FreeAllocation = true;
                pr.BonusPoints += ownSock.Count + 2;
                // Sorted ordinally so the sockets kept under the cap, and the one refused past it,
                // are the same on every run.
                var ids = ownSock.Select(n => n.Id).OrderBy(id => id, System.StringComparer.Ordinal).ToList();
                int took = 0;
                foreach (var id in ids.Take(cap)) if (pr.Allocate(id)) took++;
                Ac(took == cap && RavenTree.NestHeld(pr) == cap,
                    took + " of " + cap + " sockets of the nest taken");
                // Skipped when the cluster holds no more sockets than the cap.
                if (ids.Count > cap)
                    Ac(!pr.CanAllocate(ids[cap]) && !pr.Allocate(ids[cap]) && RavenTree.NestFull(pr, ids[cap]),
                        "socket " + (cap + 1) + " (" + ids[cap] + ") refused");

                // the layout survives a save: after a reset the sockets are mastery notables again,
                // and Arrange puts the nest back with the same nodes held
                RavenTree.ResetForTest();
                // After a reset the shapes must be as before a load, with every socket back to a
                // notable and no nest.
                Ac(ownSock.All(n => n.Size == NodeSize.Notable) && !RavenTree.NestOn(pr), "shapes reset (as before a load)");
                RavenTree.Arrange(pr);
                // Arrange runs first, then AfterChange; the held count is read after both.
                pr.AfterChange();
                Ac(ownSock.All(n => n.Size == NodeSize.Socket) && RavenTree.NestOn(pr) && RavenTree.NestHeld(pr) == cap,
                    "Arrange from the save: " + RavenTree.NestSockets.Count() + " sockets, " + RavenTree.NestHeld(pr) + " held");

                // a new nest on a player who had one MOVES it: the old sockets go back and the held ones are refunded
                var spot = Tree.Nodes.Values.Where(n => !ClassTrees.IsClassNode(n))
                    .OrderByDescending(n => (n.Pos - centre.Pos).magnitude).First();
                var availNest = pr.AvailablePoints;
                var droppedNest = RavenTree.SocketsDropped;
                Ac(RavenTree.Place(pr, spot.Pos), "nest moved to " + spot.Id);
                Ac(ownSock.All(n => n.Size == NodeSize.Notable && !pr.Allocated.Contains(n.Id)), "old sockets back as mastery notables, none held");
                // All cap held sockets are refunded at once, and SocketsDropped must grow by the
                // same number.
                Ac(pr.AvailablePoints == availNest + cap && RavenTree.SocketsDropped - droppedNest == cap,
                    "points " + availNest + " -> " + pr.AvailablePoints + " (expected +" + cap + ")");
                Ac(!RavenTree.InNest(pr, centre) && others.All(n => RavenTree.Awake(n)), "the old area awake");

                // the nest flag off: the nest and its save key go, and the held sockets are refunded
                var sockets = RavenTree.NestSockets.ToList();
                // Holds one socket of the new nest so the flag-off refund has something to return.
                // If the nest has no sockets, nothing is taken and heldCount is 0.
                foreach (var id in sockets.Take(1)) pr.Allocate(id);
                availNest = pr.AvailablePoints;
                var heldCount = sockets.Count(pr.Allocated.Contains);
                // Listing only the road flag turns the nest flag off.
                Rows(new Mod(Stat.FlockRoad, 1f));
                Ac(!RavenTree.NestOn(pr) && !p.m_customData.ContainsKey("pt.raven.nest"), "flag off: nest gone, save key gone");
                Ac(sockets.All(id => Tree.Nodes[id].Size == NodeSize.Notable && !pr.Allocated.Contains(id)) && pr.AvailablePoints == availNest + heldCount,
                    "its sockets back, " + heldCount + " held one(s) off: points " + availNest + " -> " + pr.AvailablePoints);
                // With neither the save key nor the flag, Arrange must not bring a nest back.
                RavenTree.Arrange(pr);
                Ac(!RavenTree.NestOn(pr), "Arrange without the save and the flag: no nest");
            }
        }
        finally
        {
            // Passing null removes the test value of the tunable, so the player's own setting
            // applies again.
            Tunables.TestSet("raven.nest-sockets", null);
            Progress.FreeAllocation = saveFree;
            pr.BonusPoints = saveBonus;
            pr.Allocated.Clear(); pr.Allocated.UnionWith(saveAlloc);
            pr.Choices.Clear(); foreach (var kv in saveChoices) pr.Choices[kv.Key] = kv.Value;
            RavenTree.ResetForTest();
            p.m_customData.Remove("pt.raven.nest");
            p.m_customData.Remove("pt.raven.path");
            // Restores the player's class path key, or removes it when the player had none.
            if (saveClass == null) p.m_customData.Remove("pt.path");
            else p.m_customData["pt.path"] = saveClass;
            if (saveFreeKey != null) p.m_customData["pt.path.free"] = saveFreeKey;
            // Clears the test rows after the save keys are tidied, then puts the player's own raven
            // keys back and rebuilds their road and nest from them.
            Rows();
            if (saveNest != null) p.m_customData["pt.raven.nest"] = saveNest;
            if (saveRoad != null) p.m_customData["pt.raven.path"] = saveRoad;
            if (saveNest != null || saveRoad != null) RavenTree.Arrange(pr);
            // Writes the restored bonus and allocations to the save as well.
            pr.AfterChange();
        }
        Line("  errors: " + ErrStop());
        Line(bad == 0 ? "raventree: OK" : "raventree: FAIL (" + bad + ")");
    }

    /// <summary>
    /// Each sceptre is checked on its own; a missing prefab is logged but does not count as a
    /// failure.
    /// </summary>
    static IEnumerator SceptreBladeStep(Player p)
    {
        ErrStart();
        // This step uses the class-level Ac tally, so acBad is reset here.
        acBad = 0;
        Clear(p);
        Rows();
        // The arena setup is yielded so the rest of the step waits for it to finish.
        yield return ToArena(p);
        p.SetGodMode(true);
        GemGrants.RowsAlone = true;

        var inv = p.GetInventory();
        foreach (var name in new[] { "PT_SceptrePious", "PT_Unique_Sceptre" })
        {
            if (ObjectDB.instance.GetItemPrefab(name) == null) { Line("  no prefab " + name); continue; }
            var it = GiveRaw(p, name);
            // Waits briefly after giving the item before it is checked and moved.
            yield return W(0.2f);
            if (it == null) { Ac(false, "could not give " + name); continue; }
            // Puts the item in grid slot (7,0), then signals the inventory that it changed.
            it.m_gridPos = new Vector2i(7, 0);
            inv.Changed(false, false);
            Line(string.Format("  {0}: skill {1}, type {2}, attack {3}, durability {4:0}, use durability {5}, damage {6:0.#}",
                name, it.m_shared.m_skillType, it.m_shared.m_itemType, it.m_shared.m_attack?.m_attackType,
                it.GetMaxDurability(), it.m_shared.m_useDurability, it.GetDamage().GetTotalDamage()));
            Ac(ForgeHost.Eligible(it), name + " qualifies as a living weapon");

            // the host: on from the rows, then wait until the weapon comes alive
            Rows(new Mod(Stat.ForgeHost, 1f) { Form = Form.Flat });
            yield return W(ArenaBumpsMax);
            var due = 0f;
            // Polls every 0.1 s for up to 6 s, which is at most 60 checks, until at least one
            // weapon is alive.
            while (due < 6f && ForgeHost.AliveCount < 1) { yield return W(0.1f); due += 0.1f; }
            Ac(ForgeHost.AliveCount >= 1, name + ": alive " + ForgeHost.AliveCount + " (" + ForgeHost.LastWhy + ")");

            // the living weapon strikes a dummy 3 m ahead on its own
            var foe = C1029Dummy(p, 3f);
            yield return W(ArenaBumpsMax);
            if (foe != null)
            {
                // due is reused here to hold the dummy's starting health.
                due = foe.GetHealth();
                var t = 0f;
                // Durability is refilled on every poll so the weapon cannot wear out during the
                // wait, which lasts up to 25 s.
                while (t < 25f && foe.GetHealth() >= due) { it.m_durability = it.GetMaxDurability(); yield return W(0.2f); t += 0.2f; }
                Ac(foe.GetHealth() < due, string.Format("{0}: the living sceptre struck {1:0} -> {2:0}", name, due, foe.GetHealth()));

                // one smite per swing: the smites may not outrun the swings
                var ownSmite0 = ForgeHost.BladeSmites;
                var ownWorn0 = ForgeHost.Worn;
                t = 0f;
                // Waits up to 10 s for two new smites.
                while (t < 10f && ForgeHost.BladeSmites - ownSmite0 < 2) { it.m_durability = it.GetMaxDurability(); yield return W(0.2f); t += 0.2f; }
                // Screenshot file names use Out as a prefix, or "pov-shot" when Out is empty.
                UnityEngine.ScreenCapture.CaptureScreenshot((string.IsNullOrEmpty(Out) ? "pov-shot" : Out) + "-blade-smite-" + name + ".png");
                yield return W(ArenaBumpsMax);
                var fired = ForgeHost.BladeSmites - ownSmite0;
                var fires = ForgeHost.Worn - ownWorn0;
                // The tolerance allows one smite more than the swings counted: 3 smites with 2
                // swings passes, while 4 with 2 fails.
                Ac(fired >= 2 && fired <= fires + 1,
                    string.Format("{0}: each swing calls one smite on its own: {1} smites, {2} swings", name, fired, fires));

                // with the kinship, the smite is the smith's: the blows are routed
                Rows(new Mod(Stat.ForgeHost, 1f) { Form = Form.Flat }, new Mod(Stat.ForgeKinship, 1f) { Form = Form.Flat });
                yield return W(0.5f);
                var ourSmite = ForgeHost.BladeSmites;
                var ourRouted = ForgeHost.Routed;
                t = 0f;
                while (t < 30f && ForgeHost.BladeSmites - ourSmite < 2) { it.m_durability = it.GetMaxDurability(); yield return W(0.2f); t += 0.2f; }
                Ac(ForgeHost.BladeSmites - ourSmite >= 2 && ForgeHost.Routed > ourRouted,
                    string.Format("{0}: with One with the Steel the smite is the smith's: {1} smites, {2} routed blows", name, ForgeHost.BladeSmites - ourSmite, ForgeHost.Routed - ourRouted));
                // The routed swing must be purely physical: exactly zero elemental and a positive
                // base.
                Ac(ForgeHost.LastRoutedElemental == 0f && ForgeHost.LastRoutedBase > 0f,
                    string.Format("{0}: the routed swing is physical, base {1:0.0}, elemental {2:0.0}", name, ForgeHost.LastRoutedBase, ForgeHost.LastRoutedElemental));

                // the smith's extra strikes and targets must not reach the weapon's smite: one point only
                Rows(new Mod(Stat.ForgeHost, 1f) { Form = Form.Flat }, new Mod(Stat.ForgeKinship, 1f) { Form = Form.Flat },
                    new Mod(Stat.ExtraStrikes, 3f) { Form = Form.Flat }, new Mod(Stat.StrikeTargets, 3f) { Form = Form.Flat });
                // A second dummy is placed 4 m away, so extra targets would have something to hit.
                var foe2 = C1029Dummy(p, 4f);
                yield return W(.5f);
                var plusSmite = ForgeHost.BladeSmites;
                t = 0f;
                // Waits only for the first new smite, then a short extra wait, so its points can
                // be counted.
                while (t < 25f && ForgeHost.BladeSmites == plusSmite) { it.m_durability = it.GetMaxDurability(); yield return W(.1f); t += .1f; }
                yield return W(0.2f);
                // Even with 3 extra strikes and 3 extra targets, the smite must record exactly one
                // point.
                var ticks = Smite.TestPoints;
                Ac(ForgeHost.BladeSmites > plusSmite && ticks.Count == 1, string.Format("{0}: the smith's +strikes do not reach the weapon's smite: {1} point(s)", name, ticks.Count));
                if (foe2 != null) ZNetScene.instance.Destroy(foe2.gameObject);
                // Both dummies are removed so they do not carry over to the next sceptre.
                ZNetScene.instance.Destroy(foe.gameObject);
            }

            // back to normal: the host goes off, and the weapon leaves the inventory again
            Rows();
            yield return W(.6f);
            // The short wait lets the host switch off before the item leaves the inventory.
            inv.RemoveItem(it);
        }
        Clear(p);
        Rows();
        // Reports the failure count from acBad and the errors collected since ErrStart.
        Line("  sceptreblade: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    // The task read from pov-selftest.txt by Read: "phase[:arg] [out]".
    static string Phase, Arg;
    static bool read;
    // The start menu's and the world's step counter (FejdStartup and Player patches), and which check pass runs.
    static int step, entry;
    // A network client restarts or reconnects once when these are set; QaPort is where the local host listens.
    static bool hmRestartWait, hmReconnect;
    const int QaPort = 2456;
    // Shared distances and tolerances: a sweep runs from -SweepRadius to SweepRadius (40 m); LumClipMax is a fiftieth; GbClear is 12 (a 12 s lifetime).
    const float SweepRadius = 40f, LumClipMax = 0.02f, GbClear = 12f;
    // NewTry: more than one class listed; LetDie lets the character die without the keep-alive; runeUv is the rune light view.
    static bool ntMany, LetDie, runeUv;

    private const float ArenaFlat      = 1.2f;
    private const float ArenaBumpsMax  = 0.3f;
    private const float LumShare       = 0.9f;

    /// <summary>
    /// Set true only after the LateUpdate patch succeeds and cleared before it is removed, so
    /// it is true exactly while tooltips are held.
    /// </summary>
    private static bool sgFreeze;

    // A calm Greydwarf with a deep pool, `ahead` metres in front.
    static Character C1029Dummy(Player p, float ahead)
    {
        Vector3 fwd = p.transform.forward;
        // A negative ahead places the creature behind the player. It is turned by -fwd, so it
        // faces the player when in front.
        Character c = RcSpawn("Greydwarf", p.transform.position + fwd * ahead, -fwd);
        if (c != null) {
            c.SetMaxHealth(3000f);
            c.SetHealth(3000f);
            Calm(new List<Character> { c });
        }
        return c;
    }

    /// A check line counted in acBad: "PASS text" or "FAIL text".
    private static void Ac(bool ok, string text)
    {
        if (!ok) acBad++;
        Line("  " + (ok ? "PASS " : "FAIL ") + text);
    }

    /// <summary>
    /// The chat text that starts the checks; changing it changes what has to be typed to run
    /// them.
    /// </summary>
    const string Name = "povselftest";

    static float at;

    /// <summary>
    /// True only in the "newtry" phase, and only while LetDie is off.
    /// </summary>
    private static bool KeepingAlive => Phase == "newtry" && !LetDie;

    /// <summary>
    /// Always false while LetDie is set, even if the player is dead or missing.
    /// </summary>
    private static bool CharacterGone => !LetDie && (Player.m_localPlayer == null
        || Player.m_localPlayer.IsDead());

    // What the chisel postfix logs of each hit on a rune vein, when a step sets it.
    static StringBuilder chiselLog;
    // Counters and flags that the combat postfixes fill while a step has them on.
    static bool gaOn, rvOn, saOn;
    static int fullKeySends, rvBorn, rvHits, rvRavenHits, rcBlocks, saShots, swarmStings;
    static float saSelf;
    static string rvAoe;

    /// A check line of a step that sums up through Summary: a failure is marked "! FAIL".
    static void PrintCheck(bool ok, string what) => Line("  " + what + (ok ? "" : "  ! FAIL"));

    /// The step's summary line from its lines since <paramref name="from"/>: "name: OK" or "name: N FAIL".
    static void Summary(string name, int from)
    {
        int fails = Regex.Matches(nt.ToString(from, nt.Length - from), "! FAIL").Count;
        Line("  " + name + ": " + (fails == 0 ? "OK" : fails + " FAIL"));
    }

    /// A static method of this class by its name, or null when no built file holds it.
    static MethodInfo ByMethod(string name) =>
        typeof(SelfTest).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(m => m.Name == name);

    /// A coroutine of this class by its method name, for the phases and commands whose step may not be built; a
    /// missing one says "name: UNKNOWN".
    static IEnumerator ByName(string name, params object[] args)
    {
        var m = ByMethod(name);
        if (m == null) { Say(name + ": UNKNOWN (not built)"); yield break; }
        yield return (IEnumerator)m.Invoke(null, args);
    }

    /// <summary>
    /// Runs one scenario by its name: "t1223" runs T1223Step, "sheetloadout2" SheetLoadout2Step, and a scenario whose
    /// method has no "Step" ending by that name itself, "shields1018" Shields1018 (case and '-' do not count). What
    /// follows an '=' goes to a step that takes a string, or a bool ("1" or "true"). A name with no step prints
    /// "name: UNKNOWN", which the list's summary check reads.
    /// </summary>
    static IEnumerator RunOne(Player p, string arg)
    {
        var s = (arg ?? "").Trim();
        var eq = s.IndexOf('=');
        var name = eq < 0 ? s : s.Substring(0, eq);
        var val = eq < 0 ? null : s.Substring(eq + 1);
        var steps = typeof(SelfTest).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => typeof(IEnumerator).IsAssignableFrom(m.ReturnType)).ToList();
        var step = steps.FirstOrDefault(m => string.Equals(m.Name, name.Replace("-", "") + "Step", StringComparison.OrdinalIgnoreCase))
            ?? steps.FirstOrDefault(m => string.Equals(m.Name, name.Replace("-", ""), StringComparison.OrdinalIgnoreCase));
        if (step == null) { Line(name + ": UNKNOWN (no such step)"); yield break; }
        var args = step.GetParameters().Select(x =>
            x.ParameterType == typeof(Player) ? p :
            x.ParameterType == typeof(string) ? val :
            x.ParameterType == typeof(bool) ? (object)(val == "1" || string.Equals(val, "true", StringComparison.OrdinalIgnoreCase)) :
            x.HasDefaultValue ? x.DefaultValue : null).ToArray();
        yield return (IEnumerator)step.Invoke(null, args);
    }
}
