/*
 * Drives one complete run of a demo hall map as an automated self-test, from launch through the
 * lobby, the rising door, the built grid, fights, rewards, the boss arena and the altar, out to
 * the lobby again and a refused relaunch. The single coroutine works as a script: each stage waits
 * on the run's own state (door, cell state, status) through Until or W, then records a pass or
 * fail with Ac, while Line writes measurements to the report. Physics probes and navmesh queries
 * check the built geometry, and frame timings measure cost. Player data, tunables and the RunEnded
 * hook are changed along the way and put back in the finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Coroutine for one hall-map run test; yielding it runs every stage in order, and any early
    /// exit still passes through the finally block that restores player data, tunables and the
    /// RunEnded hook.
    /// </summary>
    static IEnumerator HmRunStep(Player p)
    {
        ErrStart();
        // The closing report line prints acBad as the problem count, so it starts from zero for
        // this step.
        acBad = 0;
        Clear(p);
        // God mode keeps the player alive through the fights, so a failed check reflects the map
        // and not a death.
        p.SetGodMode(true);
        yield return ToArena(p);
        HmPurgeMine(p);
        // The altar later grants marks and the run writes an applied record; both custom-data
        // values are saved here so the finally block can put them back, or remove the keys if they
        // were absent.
        var marksWas = p.m_customData.TryGetValue("pt.halls.marks", out var mk) ? mk : null;
        var appliedWas = p.m_customData.TryGetValue("pt.halls.applied", out var ap) ? ap : null;
        var ended = new List<(string, bool)>();
        var endedWas = HallMapApi.RunEnded;
        // Wraps the RunEnded hook so every ended run is recorded for the final check while any
        // earlier handler is still called; the original is restored in finally.
        HallMapApi.RunEnded = (id, v) =>
        {
            ended.Add((id, v));
            endedWas?.Invoke(id, v);
        };
        // Forces a test value for the map's view tunable; finally sets it back to null.
        Tunables.TestSet("hmap.view", 10000f);
        var build = HmPickBuild(hmBuildArg);
        // The build argument is consumed once, so a later run without one does not reuse it.
        hmBuildArg = null;
        try
        {
            var names = HmSourceNames(out var hmKeys);
            // Counts keys marked with a leading '!' that already have a location prop; the report
            // treats those earlier copies as proving nothing about this run.
            var alreadyHeld = hmKeys.Count(k => k[0] == '!' && PassiveTree.Encounters.LocationProp.Has(k));
            // Holds the source rooms/locations for the duration of the build; HmReleaseForeign
            // lets them go later, and again in finally.
            var foreign = HmHoldForeign(names);
            Line($"  a crypt nearby: {foreign} of {names.Count} game rooms/locations the halls copy from held by someone else before the build ({alreadyHeld} piece copies made earlier this session - those prove nothing)");
            yield return HmWear(p, build);
            var m = HallMapDemo.Make(PassiveTree.Encounters.Halls.Theme.Ash, 0, 0, null, "");
            // The demo map's id is kept in hmTestMaps along with the other maps this test made.
            hmTestMaps.Add(m.Id);
            // HmLaunch returns a success flag and a message; the same call at the end is expected
            // to fail with "spent".
            var go = HmLaunch(m, p.GetPlayerID());
            Ac(go.Item1, $"demo launched: {go.Item2} (level {m.Level}, entrance {m.Biome}, boss {m.Boss})");
            HallMapRun run = null;
            // A coroutine cannot return a value, so the entered run comes back through this
            // callback; run stays null if no instance appeared.
            yield return HmEnterLobby(p, m, x => run = x);
            Ac(run != null, "in the lobby: " + (run != null ? run.Diagnose() : "no instance"));
            // Nothing below can run without an instance; leaving here still runs the finally
            // block.
            if (run == null) yield break;
            yield return W(2f);
            var book = HmProps(run, HmKind.Book).FirstOrDefault();
            var seller = HmProps(run, HmKind.Merchant).FirstOrDefault();
            var exit0 = HmProps(run, HmKind.WorldExit).FirstOrDefault();
            // Every gate in the scene is scanned, and only the one whose Run is this run counts,
            // so gates of other runs are ignored.
            var door = Object.FindObjectsByType<HallMapGate>(FindObjectsSortMode.None)
                .FirstOrDefault(g => g.Run == run);
            Ac(book != null && seller != null && exit0 != null && door != null,
                $"the lobby hall has its book {book != null}, the merchant {seller != null}, the way out {exit0 != null}, the great door {door != null} ({(HallMapLayouts.IsStandIn(HallMapLayouts.Hall(m.Biome)) ? "stand-in hall" : "Unity hall")})");
            // The merchant's visible body is its first skinned mesh, including inactive children,
            // so the check can tell a hidden body from a missing one.
            var npc = seller != null && seller.Body != null ? seller.Body.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            Ac(npc != null && npc.enabled && npc.gameObject.activeInHierarchy && seller!.Body.name == "PoV_NpcBody",
                $"the room merchant is the Oath Keeper's body, shown: {(seller != null && seller.Body != null ? seller.Body.name : AgNone)}");
            // Times how long the grid takes to build before the door starts to move.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Door is 0 while shut, 1 while rising and 2 when fully up; the build must be finished
            // by the time it first leaves 0.
            yield return Until(() => run.Door != 0, 60f);
            Ac(run.gridBuilt && run.Door == 1, $"the dungeon built behind the shut door, then it rises: door {run.Door}, built {run.gridBuilt} after {sw.ElapsedMilliseconds} ms");
            Line($"  build: {run.Plan.Cells.Count} cells + {run.Plan.Seams.Count} seams + arena, {run.BuildParts} parts, {run.BuildMs:0} ms of work over {run.BuildFrames} frames ({run.BuildWall:0} ms wall); static-batched {HallMapBuilder.Batched} renderers (skipped {HallMapBuilder.BatchSkipped}), shadows off on {HallMapBuilder.ShadowsOff} lights");
            if (door != null)
            {
                HLook(Player.m_localPlayer, door.transform.position);
                yield return W(3f);
                yield return Shot("hmap-door-rising", 0.1f);
            }
            // Waits for the rise to finish; DoorLift near 1 confirms the door reached the top.
            yield return Until(() => run.Door == 2, 12f);
            Ac(run.Door == 2 && run.DoorLift > 0.99f, $"the door is up after ~7 s: lift {run.DoorLift:0.00}");
            var walkedIn = false;
            string howIn = "";
            // Walks to 6 m south of the entry cell's centre; run Status 3 is the in-dungeon state,
            // and 4 follows the boss's death.
            yield return HmWalk(run, run.World(run.Plan.Entry.At + new Vector3(0, 0, -6)), SweepRadius, (ok, s) => { walkedIn = ok; howIn = s; }, false, false);
            Ac(walkedIn && run.Status == 3, $"walked from the lobby hall through the door into the entry cell: {howIn}; run {run.Status}");
            // After the party passes, Door returns to 0, closing again.
            yield return Until(() => run.Door == 0, 15f);
            // A 13 m ray northward from a point 14 m south of the lobby at chest height must hit
            // something solid once the door is shut.
            var blockedIn = Physics.Raycast(run.World(HallMapPlan.Lobby + new Vector3(0, 1.5f, -14)), Vector3.forward, 13f, HallMapRun.SolidMask, QueryTriggerInteraction.Ignore);
            Ac(run.Door == 0 && blockedIn, $"the door shut behind the party (the way back from the hall blocked {blockedIn})");
            // The planned part count sums the non-live parts of every cell, every seam and the
            // arena (arena context: Open 4, a room); it must equal the number of parts the builder
            // made.
            var planGen = run.Plan.Cells.Sum(c => HallMapBuilder.PartsFor(HallMapLayouts.CellOf(c), c.Ctx, false).Count) +
                          run.Plan.Seams.Sum(s => HallMapBuilder.PartsFor(HallMapLayouts.Seam(s.A, s.B), default, false).Count) +
                          HallMapBuilder.PartsFor(HallMapLayouts.Arena(run.Plan.ArenaBiome), new CellCtx { Open = 4, Room = true }, false).Count;
            Ac(run.BuildParts == planGen, $"plan == built parts: {run.BuildParts} made of {planGen} planned");
            yield return Until(() => run.LiveCount > 0, 8f);
            // Only cells are counted for live parts; the second PartsFor argument true selects the
            // interactive things placed once by the owner.
            var planLive = run.Plan.Cells.Sum(c => HallMapBuilder.PartsFor(HallMapLayouts.CellOf(c), c.Ctx, true).Count);
            Ac(run.LiveCount == planLive, $"the cells' interactive things are real (owner-placed once): {run.LiveCount} of {planLive}");
            // A floor part drawn with a shader this platform cannot draw renders BLACK - the
            // Mac screenshots showed the maze's floor that way - so none may remain: every
            // such material was swapped to the shader the game uses here.
            var bad = run.GridRoot.GetComponentsInChildren<Renderer>(true).Where(rr => rr is not ParticleSystemRenderer &&
                rr.sharedMaterials.Any(mm => mm != null && mm.shader != null && !mm.shader.isSupported)).ToList();
            Ac(bad.Count == 0, $"no part draws with a shader this platform cannot draw (black on the Mac): {bad.Count} renderers left, {HallMapBuilder.Unsupported} materials swapped to the standard shader");
            // Every drawn surface must carry the game prefab's own material AND shader. The
            // check runs again after the crypt lets its rooms go, over the renderers as
            // they looked the first time.
            var hmSlot = run.GridRoot.transform.parent;
            // Snapshot of the renderers' materials before release, used by the second pass to
            // detect any that changed.
            var hmLooks = HmLooks(hmSlot);
            // hmR is the number of renderers checked and hmMatched those matched to a game prefab;
            // hmR must be above zero so an empty grid cannot pass.
            var hmBad = HmMatFaults(hmSlot, hmKeys, null, out var hmR, out var hmMatched);
            Ac(hmR > 0 && hmBad.Count == 0, $"every drawn part draws with the game prefab's own material and shader, none missing, none the error shader, all drawable here: {hmR} renderers, {hmMatched} matched to the game's prefab, {hmBad.Count} bad " + string.Join("; ", hmBad.Take(6)));
            // Lets the held source rooms go; the four-second wait gives their bundles time to
            // unload before the recheck.
            var hmLet = HmReleaseForeign();
            yield return W(4f);
            var hmBad2 = HmMatFaults(hmSlot, hmKeys, hmLooks, out var hmR2, out _);
            Ac(hmBad2.Count == 0, $"the crypt let its {hmLet} rooms go (their asset bundles may unload): every part keeps its material and shader (the purple floor of t2103/t2118) - {hmR2} renderers, {hmBad2.Count} bad " + string.Join("; ", hmBad2.Take(6)));
            yield return Shot("hmap-entry", 0.5f);
            // Check the whole map: every open side clear with a floor out to the seam, a
            // wall where nothing meets.
            foreach (var c in run.Plan.Cells)
            {
                // Every cell and the arena are switched on so their colliders take part in the
                // probes below.
                var g = run.CellObject(c.Index);
                if (g) g.SetActive(true);
            }
            if (run.ArenaObject) run.ArenaObject.SetActive(true);
            // Syncs transforms so the raycasts see the colliders just activated.
            Physics.SyncTransforms();
            var mask = HallMapRun.SolidMask;
            // cellOk/cellBad count open sides, capped counts closed sides that block, openFail
            // counts closed sides a ray passes through.
            int cellOk = 0, cellBad = 0, capped = 0, openFail = 0;
            var badPlan = new List<string>();
            foreach (var c in run.Plan.Cells)
            {
                foreach (var s in (Side[])Enum.GetValues(typeof(Side)))
                {
                    var d = HallMapPlan.Delta(s);
                    // Probes start 10 m from the cell's centre toward the side, the cell's edge
                    // region.
                    var leave = run.World(c.At + d * 10f);
                    if (c.Ctx.IsOpen(s))
                    {
                        // The opening must be clear at several heights and offsets, not just
                        // the middle.
                        var wide = true;
                        // Six rays per open side, at two heights and three sideways offsets, each
                        // going 20 m outward; any hit marks the side bad.
                        foreach (var h in new[] { ArenaFlat, 3.8f })
                        foreach (var side in new[] { -1.2f, 0f, ArenaFlat })
                        {
                            var o = Vector3.Cross(Vector3.up, d) * side;
                            if (Physics.Raycast(leave + Vector3.up * h + o, d, out var rh, 20f, mask, QueryTriggerInteraction.Ignore))
                            {
                                wide = false;
                                // At most six failures are described, keeping the report line
                                // short.
                                if (badPlan.Count < 6) badPlan.Add($"{c.C},{c.R} {s} hit {rh.collider.name} at {run.Local(rh.point):0.0}");
                            }
                        }
                        // A floor must stand out to the edge: the player walks through an
                        // open side, across the stub and the seam.
                        foreach (var out15 in new[] { 18.5f, 19.5f, 20.5f, 21.5f })
                        {
                            if (!Physics.Raycast(run.World(c.At + d * out15) + Vector3.up * 1.5f, Vector3.down, 2.5f, mask, QueryTriggerInteraction.Ignore))
                            {
                                wide = false;
                                if (badPlan.Count < 6) badPlan.Add($"{c.C},{c.R} {s}: no floor at {out15} m");
                            }
                        }
                        if (wide) cellOk++;
                        else cellBad++;
                    }
                    else if (Physics.Raycast(leave + Vector3.up * 1.5f, d, out _, 8f, mask, QueryTriggerInteraction.Ignore)) capped++;
                    else
                    {
                        openFail++;
                        if (badPlan.Count < 6) badPlan.Add($"{c.C},{c.R} {s}: closed side lets a ray through");
                    }
                }
            }
            Ac(cellBad == 0, $"every open side leads into its neighbour (6 x 5 opening clear 30 m across stub, seam, stub; floor on both sides of the edge): {cellOk} ok, {cellBad} bad " + string.Join("; ", badPlan.Take(6)));
            Ac(openFail == 0, $"every closed side is capped (no door into the void): {capped} ok, {openFail} bad");
            // Props in their slots: a chest/rack/vein/spawn point must not stand inside a wall,
            // on the ground - none floating over nothing.
            int propBad = 0, propChecked = 0, spawnBad = 0, spawnN = 0;
            var bad2 = new List<string>();
            foreach (var c in run.Plan.Cells)
            {
                var L = HallMapLayouts.CellOf(c);
                // Reward anchors of these six kinds are taken only where the anchor's tags fit the
                // cell's context.
                foreach (var tag in new[] { "chest", "rack", "vein", "urn", "breakable", "forge" })
                foreach (var a in L.AnchorsWhere(tag, t => HallMapTags.Anchor(t, c.Ctx)))
                {
                    propChecked++;
                    var w = run.World(c.At + a.Pos);
                    // A 0.3 m sphere 0.8 m up detects a wall; a 2.2 m ray down from 1.5 m up must
                    // find floor within 0.7 m below the anchor.
                    var inWall = Physics.CheckSphere(w + Vector3.up * 0.8f, 0.3f, mask, QueryTriggerInteraction.Ignore);
                    var onFloor = Physics.Raycast(w + Vector3.up * 1.5f, Vector3.down, 2.2f, mask, QueryTriggerInteraction.Ignore);
                    // bad2 is shared: props add up to five notes, spawns fill it up to eight.
                    if (inWall || !onFloor) { propBad++; if (bad2.Count < 5) bad2.Add($"{c.Biome} @{tag} {a.Pos:0.0} {(inWall ? "in a wall" : "no floor")}"); }
                }
                foreach (var a in L.AnchorsWhere("spawn", t => HallMapTags.Anchor(t, c.Ctx)))
                {
                    spawnN++;
                    var w = run.World(c.At + a.Pos);
                    // A spawn point needs a 0.45 m sphere 1.1 m up free of any solid collider,
                    // plus the same floor ray.
                    var cramped = Physics.OverlapSphere(w + Vector3.up * 1.1f, 0.45f, mask, QueryTriggerInteraction.Ignore);
                    var onFloor = Physics.Raycast(w + Vector3.up * 1.5f, Vector3.down, 2.2f, mask, QueryTriggerInteraction.Ignore);
                    // For a cramped spawn the note names the first overlapping collider, its
                    // parent, layer, centre relative to the cell and size.
                    if (cramped.Length != 0 || !onFloor) { spawnBad++; if (bad2.Count < 8) bad2.Add($"{c.Biome} @spawn{a.Tags} {a.Pos:0.0}{(cramped.Length == 0 ? " no floor" : $" in {cramped[0].name} (parent {(cramped[0].transform.parent != null ? cramped[0].transform.parent.name : "-")}, layer {LayerMask.LayerToName(cramped[0].gameObject.layer)}, at {run.Local(cramped[0].bounds.center) - c.At:0.0} size {cramped[0].bounds.size:0.0})")}"); }
                }
            }
            Ac(propBad == 0 && spawnBad == 0, $"reward slots not in walls, on a floor: {propChecked - propBad}/{propChecked}; spawn points clear: {spawnN - spawnBad}/{spawnN} {string.Join("; ", bad2)}");
            // Walkability, two ways. First the scene itself: nothing chest-high stands in the
            // central fight disc of any cell - a contour the eye ignored can wall a whole room
            // off. Then the NAVMESH, the thing creatures and the camera's ground actually use:
            // a straight path across every connection, stub and seam.
            var cored = new List<string>();
            foreach (var c in run.Plan.Cells)
            {
                // Box centred 1.6 m up with half-extents 4.2, 0.55, 4.2 covers 8.4 m square from
                // 1.05 m to 2.15 m high; any solid collider in it is reported, up to twelve.
                foreach (var h in Physics.OverlapBox(run.World(c.At + new Vector3(0, 1.6f, 0)), new Vector3(4.2f, 0.55f, 4.2f), Quaternion.identity, mask, QueryTriggerInteraction.Ignore))
                    if (cored.Count < 12) cored.Add($"{c.Biome}{(c.Room != null ? " " + c.Room.TypeKey : "")} {c.C},{c.R}: {h.name} ({h.gameObject.layer}) at {run.Local(h.bounds.center) - c.At:0.0} size {h.bounds.size:0.0}");
            }
            Ac(cored.Count == 0, $"nothing taller than 1 m in the central fight disc of any cell: {string.Join("; ", cored)}");
            int sideOk = 0;
            var sideBad = new List<string>();
            var pathL = new List<Vector3>();
            foreach (var c in run.Plan.Cells)
            foreach (var s0 in (Side[])Enum.GetValues(typeof(Side)))
            {
                if (!c.Ctx.IsOpen(s0)) continue;
                var d0 = HallMapPlan.Delta(s0);
                // Path runs from 4 m inside the room to 19.2 m out, a straight 15.2 m.
                var pa = run.World(c.At + d0 * 4f);
                var pb = run.World(c.At + d0 * 19.2f);
                var got = false;
                float len = 0;
                // Up to sixteen tries, half a second apart, before the side is called pathless.
                for (float t = 0f; t < 8f && !got; t += 0.5f)
                {
                    got = Pathfinding.instance.GetPath(pa, pb, pathL, Pathfinding.AgentType.Humanoid, true, true, false);
                    if (!got) yield return W(0.5f);
                }
                // Path length is the sum of its segment lengths.
                if (got) for (var j = 1; j < pathL.Count; j++) len += Vector3.Distance(pathL[j - 1], pathL[j]);
                // Accepted when shorter than 24.32 m, which is 1.6 times the 15.2 m straight line;
                // longer means a detour.
                if (got && len < 24.32f) { sideOk++; continue; }
                // Say what is BLOCKING it: the probes follow the path's straight line from
                // 4 m inside the room out to the cell edge, at two heights.
                var hits = new List<string>();
                foreach (var h in new[] { 0.5f, 1.5f })
                {
                    var from = pa + Vector3.up * h;
                    var to = pb - pa;
                    // Every hit along the straight pa-to-pb line is listed, nearest first, at knee
                    // and chest height.
                    foreach (var hit in Physics.RaycastAll(from, to.normalized, Vector3.Distance(pa, pb), mask, QueryTriggerInteraction.Ignore).OrderBy(k => k.distance))
                    {
                        var o = hit.collider.transform;
                        // Hits are sorted into networked objects, runtime props, runtime PT_HMap
                        // objects and plain layout parts.
                        var who = o.GetComponentInParent<ZNetView>() != null ? "live/networked"
                            : o.GetComponentInParent<HallMapProp>() != null ? "runtime prop"
                            : o.name.StartsWith("PT_HMap") || (o.parent != null && o.parent.name.StartsWith("PT_HMap")) ? $"runtime {(o.parent != null ? o.parent.name : o.name)}"
                            : "layout part";
                        var part = o;
                        while (part.parent != null && !part.parent.name.StartsWith("PT_HMapCell") && !part.parent.name.StartsWith("PT_HMapGrid")) part = part.parent;
                        hits.Add($"{part.name}/{hit.collider.name} ({who}) at {run.Local(hit.point) - c.At:0.0} y{h}");
                    }
                }
                // The note gives the open mask and shape, the cell-local endpoints, the path
                // points and up to six distinct blockers.
                sideBad.Add($"{c.C},{c.R} {c.Biome}{(c.Room != null ? " " + c.Room.TypeKey : "")} {s0}: {(got ? "detour " + len.ToString("0") + " m" : "no path")} [mask {c.Ctx.Open} ({c.Ctx.Shape}), from {d0 * 4f:0.0} to {d0 * 19.2f:0.0} cell-local, path {string.Join(" > ", pathL.Select(q => (run.Local(q) - c.At).ToString("0")))}; on the line: {(hits.Count > 0 ? string.Join(AgComma, hits.Distinct().Take(6)) : "nothing solid")}]");
            }
            Ac(sideBad.Count == 0, $"every open side walkable straight from the hall to the cell edge: {sideOk} ok " + string.Join("; ", sideBad));
            int seamOk = 0;
            var seamBad = new List<string>();
            foreach (var s in run.Plan.Seams)
            {
                var d = HallMapPlan.Delta(s.Side);
                // Each seam is tested from 3 m before to 3 m past it, a 6 m straight crossing.
                var pa = run.World(s.At - d * 3f);
                var pb = run.World(s.At + d * 3f);
                var got = false;
                float len = 0;
                for (float t = 0f; t < 8f && !got; t += 0.5f)
                {
                    got = Pathfinding.instance.GetPath(pa, pb, pathL, Pathfinding.AgentType.Humanoid, true, true, false);
                    if (!got) yield return W(0.5f);
                }
                if (got) for (var j = 1; j < pathL.Count; j++) len += Vector3.Distance(pathL[j - 1], pathL[j]);
                // The floor under each end of the crossing goes into the report.
                var adj = Physics.Raycast(pa + Vector3.up * 1.5f, Vector3.down, out var fa, 3f, mask, QueryTriggerInteraction.Ignore);
                var bdj = Physics.Raycast(pb + Vector3.up * 1.5f, Vector3.down, out var fb, 3f, mask, QueryTriggerInteraction.Ignore);
                var floorInfo = adj && bdj ? $"floor {run.Local(fa.point).y:0.00}/{run.Local(fb.point).y:0.00}" : "no floor";
                // Accepted below 9.6 m, 1.6 times the 6 m crossing, matching the ratio used for
                // the sides.
                if (got && len < 9.6f) seamOk++;
                else seamBad.Add($"{s.A}->{s.B} at {s.At:0} ({s.Side}): {(got ? "detour " + len.ToString("0") + " m" : "no path")}, {floorInfo}");
            }
            Ac(seamBad.Count == 0, $"every seam crossed straight (6 m): {seamOk} ok " + string.Join("; ", seamBad));
            int navOk = 0, navBad = 0;
            var nb = new List<string>();
            foreach (var c in run.Plan.Cells)
            foreach (var s0 in new[] { Side.N, Side.E })   // each adjacency once
            {
                if (!c.Ctx.IsOpen(s0)) continue;
                var d = HallMap.Delta(s0);
                // The neighbour is the cell one step away in the side's direction.
                var other = run.Plan.Cells.FirstOrDefault(x => x.C == c.C + d.Item1 && x.R == c.R + d.Item2);
                // Between the two cells, both ways, and the boss arena for the boss room's
                // matching connection.
                var nextAt = other != null ? other.At : run.Plan.ArenaAt + new Vector3(0, 0, 6);
                // Two paths per connection, one each way, between points offset 3 m diagonally
                // from each centre.
                foreach (var pair in new[] { (c.At + new Vector3(3, 0, 3), nextAt + new Vector3(-3, 0, -3)), (nextAt + new Vector3(-3, 0, -3), c.At + new Vector3(3, 0, 3)) })
                {
                    var (from, to) = pair;
                    var got = false;
                    float waited = 0;
                    // Up to twenty tries at half-second intervals, ten seconds in all.
                    while (waited < 10f && !got)
                    {
                        got = Pathfinding.instance.GetPath(run.World(from), run.World(to), pathL, Pathfinding.AgentType.Humanoid, true, true, false);
                        if (!got) yield return W(0.5f);
                        waited += 0.5f;
                    }
                    if (got) navOk++;
                    else { navBad++; if (nb.Count < 5) nb.Add($"{c.C},{c.R} {s0} ({c.Biome}->{(other != null ? other.Biome.ToString() : "arena")})"); }
                }
            }
            Ac(navBad == 0, $"navmesh paths both ways across every connection (creatures and the camera's ground): {navOk} ok, {navBad} bad {string.Join("; ", nb)}");
            // Walk the player into the first room: every step stood on real geometry.
            var room = run.Plan.Cells.First(c => c.C == 2 && c.R == 1);
            var walked = false;
            string how = "";
            yield return HmWalk(run, run.World(room.At + new Vector3(-3, 0, -3)), SweepRadius, (ok, s) => { walked = ok; how = s; }, false, false);
            Ac(walked, $"real walk from the entry into the first room: {how}");
            // Cell state 1 means the room woke and is fighting; the extra wait lets the spawns
            // come up.
            yield return Until(() => run.CellState(room.Index) == 1, 6f);
            yield return W(3.5f);
            var mobs = run.Mobs(room.Index);
            var me = Player.m_localPlayer;
            // The allowed roster is the room's spawn list for its biome and type plus its elite.
            var roster = new HashSet<string>(HallMapSpawns.For(room.Biome, room.Room.Type).Concat(new[] { HallMapSpawns.EliteFor(room.Biome, room.Room.Type) }));
            Ac(run.CellState(room.Index) == 1 && mobs.Count >= 16, $"the room wakes on entering: state {run.CellState(room.Index)}, {mobs.Count} enemies up (plan {run.Z.GetInt(run.C(room.Index, "plan"))}): " +
                string.Join(AgComma, mobs.GroupBy(x => Utils.GetPrefabName(x.gameObject)).Select(g => g.Key + " x" + g.Count())));
            Ac(mobs.All(x => roster.Contains(Utils.GetPrefabName(x.gameObject))), $"every enemy is of the room's biome roster ({room.Biome})");
            Ac(mobs.All(x =>
            {
                var lp = run.Local(x.transform.position) - room.At;
                // Each enemy must stand within 16 m of the room's centre on both axes.
                return Mathf.Abs(lp.x) < 16f && Mathf.Abs(lp.z) < 16f;
            }), "every enemy stands inside its room");
            var scaledRight = mobs.Count(x => CreatureLevels.Of(x) == m.Level);
            Ac(scaledRight == mobs.Count, $"enemies at the map's level {m.Level}: {scaledRight}/{mobs.Count}");
            // Checked while FIGHTING: the veils stand only while the room is armed.
            var veils = run.CellObject(room.Index).GetComponentsInChildren<Transform>(true).Count(t => t.name == "PT_HMapVeil");
            Ac(veils == 4, $"the cross's four doors seal while it fights: {veils} veils");
            // The cost of a fight the player actually lives through: frame times while this
            // room's mobs are up, the atmosphere still running.
            var ft = new List<float>();
            var peak = 0;
            // Ten seconds of unscaled frame times; the live enemy count is sampled every 30th
            // frame for the peak.
            for (float t = 0; t < 10f; t += Time.unscaledDeltaTime)
            {
                ft.Add(Time.unscaledDeltaTime * 1000f);
                if (Time.frameCount % 30 == 0) peak = Mathf.Max(peak, run.Mobs(room.Index).Count);
                yield return null;
            }
            Line($"  alive at once in the fight (10 s): up to {peak}");
            HLook(me, room.At + run.Root);
            yield return Shot("hmap-fight", 0.4f);
            // p95 takes the sorted sample at 95% of the count; with 600 frames that is index 570.
            Line($"  frame time in the fight ({mobs.Count} enemies, {run.ActiveCells} cells on): avg {ft.Average():0.0} ms, p95 {ft.OrderBy(x => x).ElementAt((int)(ft.Count * 0.95f)):0.0} ms, max {ft.Max():0.0} ms");
            // What the per-cell light cull saves: count and draw the SAME frames with the cull
            // off (every lamp in every cell lit at once) and on.
            Tunables.TestSet("hmap.light-cull", 0f);
            yield return W(ArenaFlat);
            // GridLights gives lights in the grid and lights drawing; this reading is the one with
            // the cull off.
            var dark = run.GridLights();
            Line("  lights per cell (all / on): " + run.CellLights());
            var litFts = new List<float>();
            for (float t = 0; t < 5f; t += Time.unscaledDeltaTime) { litFts.Add(Time.unscaledDeltaTime * 1000f); yield return null; }
            // Null restores the normal cull for the second five-second sample.
            Tunables.TestSet("hmap.light-cull", null);
            yield return W(ArenaFlat);
            var lit = run.GridLights();
            var culledFts = new List<float>();
            for (float t = 0; t < 5f; t += Time.unscaledDeltaTime) { culledFts.Add(Time.unscaledDeltaTime * 1000f); yield return null; }
            // Average of the fastest 95% of frames; 300 frames average the lowest 285.
            // DefaultIfEmpty keeps an empty list from throwing in Average.
            float Avg(List<float> l) => l.OrderBy(x => x).Take((int)(l.Count * 0.95f)).DefaultIfEmpty(0f).Average();
            Line($"  lights in the grid: {dark.Item1}; drawing with every cell lit {dark.Item2} -> {Avg(litFts)}; with only this cell and its neighbours {lit.Item2} ({run.FxDark} cells dark) -> {Avg(culledFts)}");
            // With the cull on, fewer lights must draw than with it off.
            Ac(lit.Item2 < dark.Item2, $"far cells go dark: {dark.Item2} -> {lit.Item2} lights drawing");
            // Fights the room with the chosen build for up to 120 s.
            yield return HmFightAs(run, room.Index, build, 120f, $"room {room.C},{room.R} {room.Biome}");
            // State 2 is cleared; reinforcements keep coming until the planned number has been
            // spent.
            Ac(run.CellState(room.Index) == 2, $"cleared (plan {run.Z.GetInt(run.C(room.Index, "plan"))}): reinforcements came until the whole number was out");
            // Siege builds pack their ballistas up before moving on.
            if (build.Style == HmStyle.Siege)
                yield return HmPackBallistas(run, build, $"room {room.C},{room.R}", run.World(room.At), 99);
            yield return W(1.5f);
            var veilsNow = run.CellObject(room.Index).GetComponentsInChildren<Transform>(true).Count(t => t.name == "PT_HMapVeil");
            var chests = HmProps(run, HmKind.Chest).Where(x => x.Cell == room.Index).ToList();
            var racks = HmProps(run, HmKind.Rack).Where(x => x.Cell == room.Index).ToList();
            // After the clear the veils are gone and at least three racks stand in the room.
            Ac(veilsNow == 0 && racks.Count >= 3, $"doors open ({veilsNow} veils), the armory's racks {racks.Count} and chest {chests.Count} stand in their slots");
            if (racks.Count > 0)
            {
                // Drops within 4 m are counted before and after taking from the first rack.
                var before = HDrops(racks[0].transform.position, 4f);
                racks[0].Interact(Player.m_localPlayer, false, false);
                yield return W(1.5f);
                var after = HDrops(racks[0].transform.position, 4f);
                var again = true;
                // A second take of the same rack index goes through run.Ask; its callback must
                // report refusal.
                run.Ask(HallMapRun.Act.Take, room.Index, racks[0].Idx, (ok, _) => again = ok);
                yield return W(1f);
                Ac(after > before && !again, $"a rack gives once: {after - before} drop(s), a second take refused {!again}");
            }
            // Checks the live objects around the first room within the arena radius.
            yield return HmLiveCheck(run, run.World(room.At), ArenaRadius, "the first room");
            // The swamp hall, walked into from inside: the player wades, nothing swims, and
            // the creatures stand on the floor and come at the player.
            var swamp = run.Plan.Cells.FirstOrDefault(c => c.Biome == PassiveTree.Encounters.Halls.Theme.Swamp);
            if (swamp != null)
            {
                // Walks to 4 m west of the swamp cell's centre; the run continues if the map has
                // no swamp cell.
                yield return HmWalk(run, run.World(swamp.At + new Vector3(-4f, 0, 0)), SweepRadius, (ok, s) => { walked = ok; how = s; }, false, false);
                Ac(walked, $"real walk down into the swamp hall: {how}");
                yield return Until(() => run.CellState(swamp.Index) == 1, 6f);
                yield return W(3f);
                var md = Player.m_localPlayer;
                var wet = "Wet".GetStableHashCode();
                // Being in water is allowed only with the Wet status; swimming fails the check.
                Ac(!md.IsSwimming() && (!md.InWater() || md.GetSEMan().HaveStatusEffect(wet)),
                    $"wading in the swamp's water, not swimming, wet: y {run.Local(md.transform.position).y:0.00}, in water {md.InWater()}, swimming {md.IsSwimming()}, wet {md.GetSEMan().HaveStatusEffect(wet)}");
                var mobs2 = run.Mobs(swamp.Index);
                // Start positions are stored so movement can be measured after five seconds.
                var start = mobs2.ToDictionary(c => c, c => c.transform.position);
                // A creature is on the floor when the ground hit below it is less than 0.6 m under
                // its position; two may miss.
                var atFloor = mobs2.Count(c => Physics.Raycast(c.transform.position + Vector3.up, Vector3.down, out var h, 2.5f, mask, QueryTriggerInteraction.Ignore) && c.transform.position.y - h.point.y < 0.6f);
                Ac(mobs2.Count >= 16 && mobs2.Count(c => c.IsSwimming()) == 0 && atFloor >= mobs2.Count - 2,
                    $"the swamp's fight: {mobs2.Count} up, on the floor {atFloor}, swimming {mobs2.Count(c => c.IsSwimming())}: " +
                    string.Join(AgComma, mobs2.GroupBy(x => Utils.GetPrefabName(x.gameObject)).Select(g => g.Key + " x" + g.Count())));
                HLook(md, run.World(swamp.At));
                yield return Shot("hmap-swamp-fight", 0.3f);
                yield return W(5f);
                // Counts living creatures that moved more than 2 m by HallsRooms.Flat from where
                // they started.
                var moved = start.Count(kv => kv.Key && !kv.Key.IsDead() && PassiveTree.Encounters.Halls.HallsRooms.Flat(kv.Key.transform.position, kv.Value) > 2f);
                // More than half, not all: one off its snap or pinned up a map pillar is still
                // fighting, and the test is about the body of the room not stopping dead.
                Ac(moved >= start.Count(kv => kv.Key && !kv.Key.IsDead()) / 2, $"the swamp's creatures come at the player across the steps and the water: {moved} of {start.Count} moved over 2 m in 5 s");
                var guard = 0f;
                // Kills everything in the swamp cell every half second for up to 90 s, until the
                // cell leaves state 1.
                while (guard < 90f && run.CellState(swamp.Index) == 1)
                {
                    foreach (var c in run.Mobs(swamp.Index)) c.Damage(HKill(Player.m_localPlayer, c.transform.position));
                    yield return W(0.5f);
                    guard += 0.5f;
                }
                Ac(run.CellState(swamp.Index) == 2, "the swamp room cleared");
            }
            // Clear the rest so the run can be finished: the unvisited rooms still have theirs
            // waiting, and a real player clears every room anyway.
            foreach (var c in run.Mobs(-1)) c.Damage(HKill(Player.m_localPlayer, c.transform.position));
            // Fight cells not yet cleared are set to state 2 in the run's data and given their
            // rewards directly; ToList fixes the set before the loop writes state.
            foreach (var c in run.Plan.Cells.Where(c => c.Fight && run.CellState(c.Index) != 2).ToList())
            {
                run.Z.Set(run.C(c.Index, "st"), 2);
                run.PlaceRewards(c);
            }
            // Walk the whole main path down to the boss room: every floor placed, every
            // connection walked.
            yield return W(1.5f);

            // The main path minus its first cell is walked in order; the walk stops before the
            // boss cell or after any failed walk.
            foreach (var next in run.Plan.MainPath().Skip(1))
            {
                if (next == run.Plan.BossIndex) break;
                var ncell = run.Plan.Cell(next);
                // Each walk targets 2.5 m southwest of the cell's centre, with up to 60 s.
                yield return HmWalk(run, run.World(ncell.At + new Vector3(-2.5f, 0, -2.5f)), 60f, (ok, s) => { walked = ok; how = s; }, false, false);
                Ac(walked, $"real walk into {ncell.C},{ncell.R} ({ncell.Biome} {ncell.Room?.Type}, {ncell.Ctx.Shape}): {how}");
                if (!walked) break;
                HLook(Player.m_localPlayer, run.World(ncell.At + new Vector3(0, 0, 8)));
                yield return Shot("hmap-" + ncell.Biome.ToString().ToLowerInvariant(), 0.3f);
                Line("    air here: " + HallMapAtmo.Last);
            }
            // The arena, with its boss.
            yield return HmWalk(run, run.World(run.Plan.ArenaAt + new Vector3(0, 0, 12)), 80f, (ok, s) => { walked = ok; how = s; }, false, false);
            Ac(walked, $"real walk into the arena: {how}");
            // The boss is the mob in the boss cell whose ZDO role is 2.
            yield return Until(() => run.Mobs(run.Plan.BossIndex).Any(c => c.m_nview.GetZDO().GetInt("pt.hmap.role") == 2), 10f);
            var boss = run.Mobs(run.Plan.BossIndex).FirstOrDefault(c => c.m_nview.GetZDO().GetInt("pt.hmap.role") == 2);
            // The boss prefab must be the one HallsBosses.MapBoss gives for the map's entrance
            // biome.
            var hid = boss != null && Utils.GetPrefabName(boss.gameObject) == PassiveTree.Encounters.Halls.HallsBosses.MapBoss(m.Biome);
            Ac(hid, $"the boss of the entrance biome {m.Biome}: {(boss != null ? $"{Utils.GetPrefabName(boss.gameObject)} scale {boss.transform.localScale.x:0.00}, level {CreatureLevels.Of(boss)}" : AgNone)}");
            if (boss != null)
            {
                var h = boss.GetComponent<Humanoid>();
                // Lists each default item with its AI range and hit range, where the item has
                // shared data.
                Line("  boss attacks: " + (h != null
                    ? string.Join(AgComma, h.m_defaultItems.Where(x => x != null).Select(i => i.name + (i.GetComponent<ItemDrop>()?.m_itemData.m_shared is { } sh ? $" (ai {sh.m_aiAttackRange:0.0} m, hit {sh.m_attack?.m_attackRange:0.0} m)" : "")))
                    : "-"));
                HLook(Player.m_localPlayer, boss.transform.position);
                yield return Shot("hmap-boss", 0.6f);
            }
            var arenaVeils = run.ArenaObject ? run.ArenaObject.GetComponentsInChildren<Transform>(true).Count(t => t.name == "PT_HMapVeil") : 0;
            // Exactly one veil closes the arena while the boss lives.
            Ac(arenaVeils == 1, $"the arena seals while its boss lives: {arenaVeils} veil");
            var guard2 = 0f;
            // Keeps hitting the boss cell's mobs for up to 60 s while the run is in Status 3.
            while (guard2 < 60f && run.Status == 3)
            {
                foreach (var c in run.Mobs(run.Plan.BossIndex)) c.Damage(HKill(Player.m_localPlayer, c.transform.position));
                yield return W(0.5f);
                guard2 += 0.5f;
            }
            Ac(run.Status == 4, "victory: status " + run.Status);
            yield return W(2f);
            var altar = HmProps(run, HmKind.Altar).FirstOrDefault();
            var bossChests = HmProps(run, HmKind.Chest).Where(x => x.Cell == run.Plan.BossIndex).ToList();

            // The boss cell must hold the altar and at least two chests.
            Ac(altar != null && bossChests.Count >= 2, $"the altar {altar != null} and the boss chests {bossChests.Count} stand");
            // The tier's own pair, once, from the altar.
            var marks0 = PassiveTree.Encounters.Halls.HallsPoints.Marks(Player.m_localPlayer).Count;
            // Makes sure the key exists, keeping any value already there.
            p.m_customData["pt.sub.active"] = p.m_customData.TryGetValue("pt.sub.active", out var sa) ? sa : "";
            var took = false;
            // The altar is asked twice; the first must grant, the second must be refused, and the
            // player must then hold the tier's marks.
            run.Ask(HallMapRun.Act.Altar, 0, 0, (ok, _) => took = ok);
            yield return W(3f);
            var twice = true;
            run.Ask(HallMapRun.Act.Altar, 0, 0, (ok, _) => twice = ok);
            yield return W(3f);
            var marksNow = PassiveTree.Encounters.Halls.HallsPoints.Marks(Player.m_localPlayer).Count;
            Ac(took && !twice && PassiveTree.Encounters.Halls.HallsPoints.Has(Player.m_localPlayer, run.Tier),
                $"the altar gives the tier {run.Tier} pair once: first {took}, again {twice}, marks {marks0} -> {marksNow}");
            yield return Until(() => ended.Count > 0, 10f);
            // Exactly one RunEnded call, for this map, with victory true.
            Ac(ended.Count == 1 && ended[0].Item1 == m.Id && ended[0].Item2, "RunEnded once with victory: " + string.Join(AgComma, ended.Select(e => e.Item1 + ":" + e.Item2)));
            // The corners and dead ends, each walked into from its open neighbour.
            foreach (var c in run.Plan.Cells.Where(c => c.Ctx.Shape is CellShape.Corner or CellShape.End))
            {
                // The neighbour is the cell at grid distance 1 whose direction from c is an open
                // side of c: east if its column is larger, west if smaller, else north or south by
                // row.
                var fresh = run.Plan.Cells.FirstOrDefault(x => x.Index != c.Index &&
                    (Math.Abs(x.C - c.C) + Math.Abs(x.R - c.R) == 1) && c.Ctx.IsOpen(x.C > c.C ? Side.E : x.C < c.C ? Side.W : x.R > c.R ? Side.N : Side.S));
                if (fresh != null)
                {
                    // The player is placed on a landing in the neighbour first, so the walk starts
                    // from the open side.
                    var place = run.LandingAt(new[] { fresh.At, fresh.At + new Vector3(2, 0, 2) }, true);
                    if (place != null) PassiveTree.Encounters.Halls.HallsRun.Place(Player.m_localPlayer, place.Value);
                    yield return W(0.5f);
                }
                // The walk target lies 8 m from c's centre toward the neighbour; with no neighbour
                // it is the centre.
                var to = fresh != null ? new Vector3(fresh.C - c.C, 0, fresh.R - c.R) : Vector3.zero;
                yield return HmWalk(run, run.World(c.At + to * 8f), 60f, (ok, s) => { walked = ok; how = s; }, false, false);
                Ac(walked, $"real walk into the side room {c.C},{c.R} ({c.Biome}, {c.Ctx.Shape}): {how}");
                if (walked)
                {
                    var me2 = Player.m_localPlayer;
                    yield return W(0.6f);
                    HLook(me2, run.World(c.At));
                    yield return Shot("hmap-" + c.Biome.ToString().ToLowerInvariant(), 0.3f);
                }
                // The cell in column 1 gets an extra screenshot and the live check for the dead
                // end there.
                if (walked && c.C == 1)
                {
                    yield return Shot("hmap-deadend", 0.4f);
                    yield return HmLiveCheck(run, run.World(c.At), ArenaRadius, "the forest dead end");
                }
            }

            // The boss cell's exit is used; it must bring the player back to the lobby within 15
            // s.
            var exit = HmProps(run, HmKind.Exit).FirstOrDefault(x => x.Cell == run.Plan.BossIndex);
            exit?.Interact(Player.m_localPlayer, false, false);
            yield return Until(() => run.InLobby(Player.m_localPlayer.transform.position), 15f);
            Ac(run.InLobby(Player.m_localPlayer.transform.position), "the arena's way out leads to the lobby");
            // Waits up to 35 s for the grid to be unloaded and the run closed once nobody is
            // inside.
            yield return Until(() => run.GridRoot == null, 35f);
            Ac(run.GridRoot == null && run.Closed, $"nobody in the dungeon for 20 s: it is let go (grid {(run.GridRoot == null ? "unloaded" : "still built")}, closed {run.Closed}); the lobby stays");
            var again2 = HmLaunch(m, p.GetPlayerID());
            // A finished map must refuse a new launch with "spent".
            Ac(!again2.Item1 && again2.Item2 == "spent", "the finished map cannot be launched again: " + again2.Item2);
        }
        finally
        {
            // Every restore below runs whether the test finished, failed or left early.
            HmReleaseForeign();
            Tunables.TestSet("hmap.view", null);
            Tunables.TestSet("hmap.light-cull", null);
            HmUnwear();
            HallMapApi.RunEnded = endedWas;
            var lp = Player.m_localPlayer;
            if (lp != null)
            {
                if (marksWas != null) lp.m_customData["pt.halls.marks"] = marksWas;
                else lp.m_customData.Remove("pt.halls.marks");
                if (appliedWas != null) lp.m_customData["pt.halls.applied"] = appliedWas;
                else lp.m_customData.Remove("pt.halls.applied");
                // Removes this player's halls-grant world key so a later run can grant again.
                WorldKeys.Remove("pov_hallsgrant_" + lp.GetPlayerID());
            }
            // A player left high above the world (over 3000 m) is brought back to the test arena,
            // if one is set.
            if (lp != null && lp.transform.position.y > 3000f && arena is { } ar && ar != Vector3.zero)
                lp.TeleportTo(ar + Vector3.up, Quaternion.identity, true);
            HmCleanup();
            if (Player.m_localPlayer != null) Clear(Player.m_localPlayer);
            // Reports this step's failed check count and the errors gathered since ErrStart.
            Line($"  hmaprun: {(acBad == 0 ? "OK" : acBad + " problem(s)")}; errors: {ErrStop()}");
        }
    }
}
