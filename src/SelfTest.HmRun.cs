/*
 * Runs one generated dungeon map end to end inside the live game as a single coroutine, and
 * records every finding as a logged pass or fail. It first resets the error capture and the
 * failure counter, makes the player invulnerable, and saves the player's halls data. It also wraps
 * the RunEnded hook, raises the view distance and equips a test build. It then launches a map,
 * waits in its lobby while the grid builds and then walks through the rising door. After that it
 * probes the geometry with raycasts, overlaps and navmesh queries, fights, checks the doors,
 * lights and rewards, kills the boss, uses the altar, and leaves. Every check goes through Ac, and
 * free-form notes go through Line. The finally block undoes the global and player changes wherever
 * the run stopped, then prints the summary.
 */
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>One generated map run end to end: the lobby, the build, the rooms, the arena, the altar and the way out; the player's marks are put back afterwards.</summary>
        private static IEnumerator HmRunStep(Player p)
        {
            // Opens error collection; ErrStop at the very end of the finally block closes it, and
            // its result is printed in the summary line.
            ErrStart();
            // The summary in the finally block reports OK only when acBad is still zero, so it is
            // zeroed here to count this run alone.
            acBad = 0;
            Clear(p);
            // God mode keeps the player alive through the scripted fights below, which rely on the
            // player standing still while enemies press in.
            p.SetGodMode(true);
            // ToArena finishes before anything is launched; the finally block later teleports the
            // player back to the arena position if they are left more than 3000 m up.
            yield return ToArena(p);
            // HmPurgeMine runs before the marks are read below, so the values restored at the end
            // are the ones after this purge.
            HmPurgeMine(p);
            // The player's marks and applied state, put back exactly as they were.
            string marksWas = p.m_customData.TryGetValue("pt.halls.marks", out string _hmm) ? _hmm : null;
            // Null here means the key was absent, and the finally block then removes the key
            // instead of writing an empty string back.
            string appliedWas = p.m_customData.TryGetValue("pt.halls.applied", out string _hma) ? _hma : null;
            // Collects every RunEnded call during the test; the close-out expects exactly one
            // entry, for this map, with victory true.
            var ended = new List<(string Id, bool Victory)>();
            // The previous handler is kept so the wrapper can still forward each call to it, and
            // so the finally block can put it back unchanged.
            var endedWas = HallMapApi.RunEnded;
            HallMapApi.RunEnded = (id, v) => { ended.Add((id, v)); endedWas?.Invoke(id, v); };
            // The view distance raised for the test.
            Tunables.TestSet("hmap.view", 10000f);

            // The requested build is consumed here and the field cleared, so a later run picks its
            // build afresh unless asked again.
            var build = HmPickBuild(hmBuildArg);
            hmBuildArg = null;

            // Everything changed above is undone in the finally block, including when the lobby is
            // never reached and the coroutine leaves through yield break, or when a step throws.
            try
            {
                // The game rooms and locations the halls copy from, and how many of them someone else holds already.
                List<string> sources = HmSourceNames(out var hmKeys);
                // Keys starting with '!' that LocationProp already has are copies made earlier in
                // the session; they are only reported, never asserted.
                int hmOwnCopies = hmKeys.Where(k => k[0] == '!' && LocationProp.Has(k)).Count();
                // HmHoldForeign returns how many of the source rooms and locations were held; they
                // are released again by HmReleaseForeign mid-test and once more in the finally
                // block.
                int hmHeld = HmHoldForeign(sources);
                Line($"  a crypt nearby: {hmHeld} of {sources.Count} game rooms/locations the halls copy from held by someone else before the build ({hmOwnCopies} piece copies made earlier this session - those prove nothing)");
                // HmWear equips the chosen build and is paired with HmUnwear in the finally block;
                // the build is also handed to the fight and siege steps.
                yield return HmWear(p, build);

                // One generated map: a real level, a real biome, a real boss.
                HallMap map = HallMapDemo.Make(Theme.Ash, 0, 0, null, "");
                // The map's id goes into hmTestMaps so the test's maps can be told apart from the
                // player's own later.
                hmTestMaps.Add(map.Id);

                // Launched, then into its lobby.
                var (made, madeHow, _) = HmLaunch(map, p.GetPlayerID());
                // Only the success flag and its text are used here; the same call at the end must
                // come back refused with the text "spent".
                Ac(made, $"demo launched: {madeHow} (level {map.Level}, entrance {map.Biome}, boss {map.Boss})");

                HallMapRun run = null;
                // The run instance comes back through a callback because a coroutine cannot return
                // a value; without one nothing else can be checked, so the test stops after
                // logging the failure.
                yield return HmEnterLobby(p, map, r => run = r);
                Ac(run != null, $"in the lobby: {(run != null ? run.Diagnose() : "no instance")}");
                if (run == null) { yield break; }
                yield return W(2f);

                // The lobby's furniture and its great door.
                var lobbyBook = HmProps(run, HmKind.Book).FirstOrDefault();
                var lobbyMerchant = HmProps(run, HmKind.Merchant).FirstOrDefault();
                var lobbyExit = HmProps(run, HmKind.WorldExit).FirstOrDefault();
                // The great door is found by scanning every HallMapGate in the scene for the one
                // bound to this run, so gates of other runs are ignored; it may be null and is
                // guarded below.
                var leaf = UnityEngine.Object.FindObjectsByType<HallMapGate>(FindObjectsSortMode.None).FirstOrDefault(g => g.Run == run);
                Ac(lobbyBook != null && lobbyMerchant != null && lobbyExit != null && leaf != null,
                    $"the lobby hall has its book {lobbyBook != null}, the merchant {lobbyMerchant != null}, the way out {lobbyExit != null}, the great door {leaf != null} ({(HallMapLayouts.IsStandIn(HallMapLayouts.Hall(map.Biome)) ? "stand-in hall" : "Unity hall")})");
                // The merchant is shown as the Oath Keeper's body.
                var merchantSkin = lobbyMerchant != null && lobbyMerchant.Body != null ? lobbyMerchant.Body.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
                // The renderer search includes inactive children, so this check also demands that
                // the renderer is enabled and its object active; the && chain keeps
                // lobbyMerchant.Body from being read when the merchant is missing.
                Ac(merchantSkin != null && merchantSkin.enabled && merchantSkin.gameObject.activeInHierarchy && lobbyMerchant.Body.name == "PoV_NpcBody",
                    "the room merchant is the Oath Keeper's body, shown: " + (lobbyMerchant != null && lobbyMerchant.Body != null ? lobbyMerchant.Body.name : AgNone));

                // The dungeon builds behind the shut door, then the door rises.
                var sw = Stopwatch.StartNew();
                // Door 0 means shut. This wait ends at the first change, which must be 1 (rising)
                // with the grid already built, so the build finished behind a closed door. Until
                // returns on timeout too, so the Ac sees whatever state was reached.
                yield return Until(() => run.Door != 0, 60f);
                Ac(run.gridBuilt && run.Door == 1, $"the dungeon built behind the shut door, then it rises: door {run.Door}, built {run.gridBuilt} after {sw.ElapsedMilliseconds} ms");
                // Build statistics are only logged, not asserted; they come from the run and from
                // counters kept by HallMapBuilder.
                Line($"  build: {run.Plan.Cells.Count} cells + {run.Plan.Seams.Count} seams + arena, {run.BuildParts} parts, {run.BuildMs:0} ms of work over {run.BuildFrames} frames ({run.BuildWall:0} ms wall); static-batched {HallMapBuilder.Batched} renderers (skipped {HallMapBuilder.BatchSkipped}), shadows off on {HallMapBuilder.ShadowsOff} lights");
                if (leaf != null)
                {
                    // The player is turned toward the door leaf so the shot taken three seconds
                    // later frames it part way up.
                    HLook(Player.m_localPlayer, leaf.transform.position);
                    yield return W(3f);           // mid-rise: part way up, above head height
                    yield return Shot("hmap-door-rising", 0.1f);
                }
                // Door 2 means fully up; GbClear serves as the timeout for the rise.
                yield return Until(() => run.Door == 2, GbClear);
                // A lift above 0.99 counts as fully up, which leaves room for float rounding at
                // the end of the rise.
                Ac(run.Door == 2 && run.DoorLift > 0.99f, $"the door is up after ~7 s: lift {run.DoorLift:0.00}");
                bool walkedIn = false;
                string howIn = "";
                // The walk target is 6 m short of the entry cell's centre along -z, just inside
                // it; arriving there must also switch the run to status 3.
                yield return HmWalk(run, run.World(run.Plan.Entry.At + new Vector3(0f, 0f, -6f)), 40f, (ok, s) => { walkedIn = ok; howIn = s; });
                Ac(walkedIn && run.Status == 3, $"walked from the lobby hall through the door into the entry cell: {howIn}; run {run.Status}");
                // Once the party is inside, the door must drop back to 0 within 15 s.
                yield return Until(() => run.Door == 0, 15f);
                // A ray starting 1.5 m up and 14 m south of the lobby point is cast 13 m north
                // against solid layers only, with triggers ignored; a hit means the closed door
                // blocks the way back.
                bool shutOut = Physics.Raycast(run.World(HallMapPlan.Lobby + new Vector3(0f, 1.5f, -14f)), Vector3.forward, 13f, HallMapRun.SolidMask, QueryTriggerInteraction.Ignore);
                Ac(run.Door == 0 && shutOut, $"the door shut behind the party (the way back from the hall blocked {shutOut})");
                // The expected part count is the sum of the layout parts for each cell in its
                // context, each seam between its two biomes, and the arena built as a room open on
                // side mask 4. Any difference from BuildParts means a part was skipped or doubled.
                int planned = run.Plan.Cells.Sum(c => HallMapBuilder.PartsFor(HallMapLayouts.CellOf(c), c.Ctx).Count)
                            + run.Plan.Seams.Sum(s => HallMapBuilder.PartsFor(HallMapLayouts.Seam(s.A, s.B), default).Count)
                            + HallMapBuilder.PartsFor(HallMapLayouts.Arena(run.Plan.ArenaBiome), new CellCtx { Open = 4, Room = true }).Count;
                Ac(run.BuildParts == planned, $"plan == built parts: {run.BuildParts} made of {planned} planned");
                // Interactive things appear a little after the build, so the count waits up to 8 s
                // for the first one before comparing it with the live-only parts of every cell.
                yield return Until(() => run.LiveCount > 0, 8f);
                int expectLive = run.Plan.Cells.Sum(c => HallMapBuilder.PartsFor(HallMapLayouts.CellOf(c), c.Ctx, live: true).Count);
                Ac(run.LiveCount == expectLive, $"the cells' interactive things are real (owner-placed once): {run.LiveCount} of {expectLive}");
                // Particle renderers are left out; any other renderer counts once if even one of
                // its materials has a shader this platform reports as unsupported.
                int badMats = run.GridRoot.GetComponentsInChildren<Renderer>(true)
                    .Where(rr => !(rr is ParticleSystemRenderer) && rr.sharedMaterials.Any(mm => mm != null && mm.shader != null && !mm.shader.isSupported)).Count();
                Ac(badMats == 0, $"no part draws with a shader this platform cannot draw (black on the Mac): {badMats} renderers left, {HallMapBuilder.Unsupported} materials swapped to the standard shader");
                // Every part draws with the game prefab's own material and shader; checked once more
                // after the crypt lets its rooms go, against the looks recorded before.
                Transform hmSlot = run.GridRoot.transform.parent;
                var hmLooks = HmLooks(hmSlot);
                // The first pass has no earlier looks, so it checks only against the game prefabs
                // named in hmKeys; hmDrawn must be above zero so an empty scene cannot pass.
                var faults = HmMatFaults(hmSlot, hmKeys, null, out int hmDrawn, out int hmMatched);
                Ac(hmDrawn > 0 && faults.Count == 0, $"every drawn part draws with the game prefab's own material and shader, none missing, none the error shader, all drawable here: " +
                    $"{hmDrawn} renderers, {hmMatched} matched to the game's prefab, {faults.Count} bad {string.Join("; ", faults.Take(6))}");
                // Releasing the held rooms lets their bundles unload; the 4 s wait gives that time
                // to happen before the same parts are checked again against hmLooks.
                int hmLet = HmReleaseForeign();
                yield return W(4f);
                faults = HmMatFaults(hmSlot, hmKeys, hmLooks, out hmDrawn, out _);
                Ac(faults.Count == 0, $"the crypt let its {hmLet} rooms go (their asset bundles may unload): every part keeps its material and shader (the purple floor of t2103/t2118) - " +
                    $"{hmDrawn} renderers, {faults.Count} bad {string.Join("; ", faults.Take(6))}");

                yield return Shot("hmap-entry", 0.5f);
                // Every cell and the arena is switched on so the physics queries below see all the
                // geometry whatever is currently culled.
                foreach (var c in run.Plan.Cells)
                {
                    var cobj = run.CellObject(c.Index);
                    if (cobj != null) { cobj.SetActive(true); }
                }
                if (run.ArenaObject != null) { run.ArenaObject.SetActive(true); }
                // Moved or activated objects do not update their colliders until the physics step,
                // so the transforms are synced before the raycasts in this same frame.
                Physics.SyncTransforms();
                int mask = HallMapRun.SolidMask;

                // Every open side is clear through its opening and has floor past the edge; every
                // closed side is capped - no way into the void.
                int sidesOk = 0, sidesNoFloor = 0, sidesCapped = 0, sidesBad = 0;
                var badSides = new List<string>();
                foreach (var c in run.Plan.Cells)
                {
                    foreach (Side s in Enum.GetValues(typeof(Side)))
                    {
                        var d = HallMapPlan.Delta(s);
                        var step = run.World(c.At + d * 10f);
                        if (c.Ctx.IsOpen(s))
                        {
                            bool open = true;
                            // The rays are cast at two heights and at three offsets across the
                            // opening, taken from Cross(up, d), so an obstacle in any part of the
                            // gap is found.
                            foreach (float h in new float[] { ArenaFlat, 3.8f })
                            {
                                foreach (float across in new float[] { -1.2f, 0f, ArenaFlat })
                                {
                                    Vector3 off = Vector3.Cross(Vector3.up, d) * across;
                                    if (Physics.Raycast(step + Vector3.up * h + off, d, out RaycastHit blocked, 20f, mask, QueryTriggerInteraction.Ignore))
                                    {
                                        open = false;
                                        if (badSides.Count < 6) { badSides.Add($"{c.C},{c.R} {s} hit {blocked.collider.name} at {run.Local(blocked.point):0.0}"); }
                                    }
                                }
                            }
                            // Floor must be found within 2.5 m below points 1.5 m up, at 18.5 to
                            // 21.5 m from the centre; this spans both sides of the cell edge.
                            foreach (float reachF in new float[] { 18.5f, 19.5f, 20.5f, 21.5f })
                            {
                                if (!Physics.Raycast(run.World(c.At + d * reachF) + Vector3.up * 1.5f, Vector3.down, 2.5f, mask, QueryTriggerInteraction.Ignore))
                                {
                                    open = false;
                                    if (badSides.Count < 6) { badSides.Add($"{c.C},{c.R} {s}: no floor at {reachF} m"); }
                                }
                            }
                            // A blocked opening and a missing floor both land in sidesNoFloor, and
                            // the detail list is capped at six entries across both kinds.
                            if (open) { sidesOk++; } else { sidesNoFloor++; }
                        }
                        else if (Physics.Raycast(step + Vector3.up * 1.5f, d, out RaycastHit solid, 8f, mask, QueryTriggerInteraction.Ignore))
                        {
                            sidesCapped++;
                        }
                        else { sidesBad++; if (badSides.Count < 6) { badSides.Add($"{c.C},{c.R} {s}: closed side lets a ray through"); } }
                    }
                }
                Ac(sidesNoFloor == 0, $"every open side leads into its neighbour (6 x 5 opening clear 30 m across stub, seam, stub; floor on both sides of the edge): {sidesOk} ok, {sidesNoFloor} bad {string.Join("; ", badSides.Take(6))}");
                Ac(sidesBad == 0, $"every closed side is capped (no door into the void): {sidesCapped} ok, {sidesBad} bad");

                // Reward slots are not in walls and stand on a floor; spawn points are clear of geometry.
                int slotBad = 0, slotN = 0, spawnBad = 0, spawnN = 0;
                var slotBadList = new List<string>();
                foreach (var c in run.Plan.Cells)
                {
                    var cell = HallMapLayouts.CellOf(c);
                    // Reward anchors are tested per tag, and each is filtered by
                    // HallMapTags.Anchor against the cell's context so only the slots used in this
                    // shape are checked.
                    foreach (string tag in new[] { "chest", "rack", "vein", "urn", "breakable", "forge" })
                    {
                        foreach (var slot in cell.AnchorsWhere(tag, t => HallMapTags.Anchor(t, c.Ctx)))
                        {
                            slotN++;
                            var pos = run.World(c.At + slot.Pos);
                            // The wall test is a sphere of radius ArenaBumpsMax centred 0.8 m
                            // above the anchor; any solid collider inside it counts.
                            bool inWall = Physics.CheckSphere(pos + Vector3.up * 0.8f, ArenaBumpsMax, mask, QueryTriggerInteraction.Ignore);
                            // A ray from 1.5 m up reaching 2.2 m down means the floor must lie
                            // between 1.5 m above and 0.7 m below the anchor point.
                            bool floored = Physics.Raycast(pos + Vector3.up * 1.5f, Vector3.down, 2.2f, mask, QueryTriggerInteraction.Ignore);
                            if (inWall || !floored)
                            {
                                slotBad++;
                                if (slotBadList.Count < 5) { slotBadList.Add($"{c.Biome} @{tag} {slot.Pos:0.0} {(inWall ? "in a wall" : "no floor")}"); }
                            }
                        }
                    }
                    foreach (var spawn in cell.AnchorsWhere("spawn", t => HallMapTags.Anchor(t, c.Ctx)))
                    {
                        spawnN++;
                        var pos = run.World(c.At + spawn.Pos);
                        // The overlap sphere of radius 0.45 centred 1.1 m up covers 0.65 to 1.55 m
                        // above the spawn point, so a floor hit does not count but a wall or a
                        // prop at body height does.
                        var blockers = Physics.OverlapSphere(pos + Vector3.up * 1.1f, 0.45f, mask, QueryTriggerInteraction.Ignore);
                        if (blockers.Length > 0 || !Physics.Raycast(pos + Vector3.up * 1.5f, Vector3.down, 2.2f, mask, QueryTriggerInteraction.Ignore))
                        {
                            spawnBad++;
                            // Spawn entries share the list with reward slots; slots stop adding at
                            // five, and spawns can keep adding until eight.
                            if (slotBadList.Count < 8) { slotBadList.Add($"{c.Biome} @spawn{spawn.Tags} {spawn.Pos:0.0}{(blockers.Length > 0 ? $" in {blockers[0].name} (parent {(blockers[0].transform.parent != null ? blockers[0].transform.parent.name : "-")}, layer {LayerMask.LayerToName(blockers[0].gameObject.layer)}, at {(run.Local(blockers[0].bounds.center) - c.At):0.0} size {blockers[0].bounds.size:0.0})" : " no floor")}"); }
                        }
                    }
                }
                Ac(slotBad == 0 && spawnBad == 0, $"reward slots not in walls, on a floor: {slotN - slotBad}/{slotN}; spawn points clear: {spawnN - spawnBad}/{spawnN} {string.Join("; ", slotBadList)}");

                // Nothing colliding across the central fight disc of any cell
                var stray = new List<string>();
                foreach (var c in run.Plan.Cells)
                {
                    var at = run.World(c.At + new Vector3(0f, 1.6f, 0f));
                    // The box has half-extents 4.2, 0.55 and 4.2 and is centred 1.6 m up, so it
                    // covers an 8.4 m square from 1.05 to 2.15 m high. Anything solid in that band
                    // at the middle of a cell is reported.
                    var hits = Physics.OverlapBox(at, new Vector3(4.2f, 0.55f, 4.2f), Quaternion.identity, mask, QueryTriggerInteraction.Ignore);
                    foreach (var h in hits)
                    {
                        // The report is capped at 12 entries, so the assertion fails whenever
                        // there is at least one hit but names twelve at most.
                        if (stray.Count < 12)
                        {
                            stray.Add($"{c.Biome}{(c.Room != null ? " " + c.Room.TypeKey : "")} {c.C},{c.R}: {h.name} ({h.gameObject.layer}) at {run.Local(h.bounds.center) - c.At:0.0} size {h.bounds.size:0.0}");
                        }
                    }
                }
                Ac(stray.Count == 0, $"nothing taller than 1 m in the central fight disc of any cell: {string.Join("; ", stray)}");

                // Real navmesh paths from the hall out to the edge of every open side; a detour or no
                // path lists what solid stands on the straight line.
                int sideOk = 0;
                var sideBad = new List<string>();
                var pathPts = new List<Vector3>();
                foreach (var c in run.Plan.Cells)
                {
                    foreach (Side s in Enum.GetValues(typeof(Side)))
                    {
                        if (!c.Ctx.IsOpen(s)) { continue; }
                        var d = HallMapPlan.Delta(s);
                        var inner = run.World(c.At + d * 4f);
                        var outer = run.World(c.At + d * 19.2f);
                        bool got = false;
                        float len = 0f;
                        // GetPath is retried up to 16 times, half a second apart, giving the
                        // navmesh up to 8 s to produce a path before the side counts as having
                        // none.
                        for (float t = 0f; t < 8f && !got; t += 0.5f)
                        {
                            got = Pathfinding.instance.GetPath(inner, outer, pathPts, Pathfinding.AgentType.Humanoid, true, true, false);
                            if (!got) { yield return W(0.5f); }
                        }
                        if (got) { for (int i = 1; i < pathPts.Count; i++) { len += Vector3.Distance(pathPts[i - 1], pathPts[i]); } }
                        if (got && len < 24.32f) { sideOk++; }
                        else
                        {
                            var onLine = new List<string>();
                            foreach (float y in new float[] { 0.5f, 1.5f })
                            {
                                // When a side fails, rays at 0.5 and 1.5 m along the straight line
                                // list every solid in the way in order of distance. Each hit is
                                // sorted by whether it belongs to a networked object, a runtime
                                // prop, an object named as a runtime piece, or a layout part.
                                var lineHits = Physics.RaycastAll(inner + Vector3.up * y, (outer - inner).normalized, Vector3.Distance(inner, outer), HallMapRun.SolidMask, QueryTriggerInteraction.Ignore).OrderBy(hh => hh.distance);
                                foreach (var hit in lineHits)
                                {
                                    Transform ht = hit.collider.transform;
                                    string kind;
                                    if (ht.GetComponentInParent<ZNetView>() != null) { kind = "live/networked"; }
                                    else if (ht.GetComponentInParent<HallMapProp>() != null) { kind = "runtime prop"; }
                                    else if (ht.name.StartsWith("PT_HMap") || (ht.parent != null && ht.parent.name.StartsWith("PT_HMap"))) { kind = "runtime " + (ht.parent != null ? ht.parent.name : ht.name); }
                                    else { kind = "layout part"; }
                                    Transform top = ht;
                                    // The walk climbs to the child just below a cell or grid root,
                                    // so each hit is reported by the piece it belongs to and not
                                    // by a deep collider name.
                                    while (top.parent != null && !top.parent.name.StartsWith("PT_HMapCell") && !top.parent.name.StartsWith("PT_HMapGrid")) { top = top.parent; }
                                    onLine.Add($"{top.name}/{hit.collider.name} ({kind}) at {run.Local(hit.point) - c.At:0.0} y{y}");
                                }
                            }
                            // pathPts is shared by all queries, so the path printed here is the
                            // one from the last GetPath attempt for this side.
                            sideBad.Add($"{c.C},{c.R} {c.Biome}{(c.Room != null ? " " + c.Room.TypeKey : "")} {s}: {(got ? "detour " + len.ToString("0") + " m" : "no path")} [mask {c.Ctx.Open} ({c.Ctx.Shape}), from {d * 4f:0.0} to {d * 19.2f:0.0} cell-local, path {string.Join(" > ", pathPts.Select(q => (run.Local(q) - c.At).ToString("0")))}; on the line: {(onLine.Count > 0 ? string.Join(AgComma, onLine.Distinct().Take(6)) : "nothing solid")}]");
                        }
                    }
                }
                Ac(sideBad.Count == 0, $"every open side walkable straight from the hall to the cell edge: {sideOk} ok {string.Join("; ", sideBad)}");

                // Every seam crossed straight: the path from one side to the other does not have to wander round.
                int seamOk = 0, seamBad = 0;
                var seamBadList = new List<string>();
                foreach (var sm in run.Plan.Seams)
                {
                    var off = HallMapPlan.Delta(sm.Side);
                    // The crossing runs from 3 m before the seam to 3 m after it along its side, a
                    // straight 6 m; it passes under 9.6 m (1.6 × 6), the same allowance used for
                    // the sides.
                    var lo = run.World(sm.At - off * 3f);
                    var hi2 = run.World(sm.At + off * 3f);
                    bool got = false;
                    float len = 0f;
                    for (float t = 0f; t < 8f && !got; t += 0.5f)
                    {
                        got = Pathfinding.instance.GetPath(lo, hi2, pathPts, Pathfinding.AgentType.Humanoid, true, true, false);
                        if (!got) { yield return W(0.5f); }
                    }
                    if (got) { for (int i = 1; i < pathPts.Count; i++) { len += Vector3.Distance(pathPts[i - 1], pathPts[i]); } }
                    // The floor heights under both ends are only used to explain a failure; they
                    // are not part of the pass rule.
                    bool fa = Physics.Raycast(lo + Vector3.up * 1.5f, Vector3.down, out RaycastHit fl, 3f, mask, QueryTriggerInteraction.Ignore);
                    bool fb = Physics.Raycast(hi2 + Vector3.up * 1.5f, Vector3.down, out RaycastHit fhh, 3f, mask, QueryTriggerInteraction.Ignore);
                    string fov = fa && fb ? $"floor {run.Local(fl.point).y:0.00}/{run.Local(fhh.point).y:0.00}" : "no floor";
                    if (got && len < 9.6f) { seamOk++; }
                    else { seamBad++; seamBadList.Add($"{sm.A}->{sm.B} at {sm.At:0} ({sm.Side}): {(got ? $"detour {len:0} m" : "no path")}, {fov}"); }
                }
                Ac(seamBadList.Count == 0, $"every seam crossed straight (6 m): {seamOk} ok {string.Join("; ", seamBadList)}");
                // From one cell to the next (or into the arena), both ways.
                int navOk = 0, navBad = 0;
                var navBadList = new List<string>();
                var navPts = new List<Vector3>();
                foreach (var c in run.Plan.Cells)
                {
                    // Only the north and east sides are tried, so each connection between two
                    // cells is tested once, from the cell with the lower column or row.
                    foreach (Side s2 in new[] { Side.N, Side.E })
                    {
                        if (!c.Ctx.IsOpen(s2)) { continue; }
                        var d = HallMap.Delta(s2);
                        var next = run.Plan.Cells.FirstOrDefault(x => x.C == c.C + d.Item1 && x.R == c.R + d.Item2);
                        // An open north or east side with no cell beyond it leads into the arena,
                        // whose target is 6 m along +z from the arena point.
                        var dest = next != null ? next.At : run.Plan.ArenaAt + new Vector3(0f, 0f, 6f);
                        // Each connection is pathed both ways between points offset 3 m diagonally
                        // from each end, since a route can exist in one direction and not the
                        // other.
                        foreach (var ex in new[] { (a: c.At + new Vector3(3f, 0f, 3f), b: dest + new Vector3(-3f, 0f, -3f)),
                                                   (a: dest + new Vector3(-3f, 0f, -3f), b: c.At + new Vector3(3f, 0f, 3f)) })
                        {
                            bool got = false;
                            float len = 0f;
                            // Here len only counts the retries, up to twenty at half a second
                            // each, and is not a path length.
                            for (; len < 10f && !got; len += 0.5f)
                            {
                                got = Pathfinding.instance.GetPath(run.World(ex.a), run.World(ex.b), navPts, Pathfinding.AgentType.Humanoid, true, true, false);
                                if (!got) { yield return W(0.5f); }
                            }
                            if (got) { navOk++; } else { navBad++; if (navBadList.Count < 5) { navBadList.Add($"{c.C},{c.R} {s2} ({c.Biome}->{next?.Biome.ToString() ?? "arena"})"); } }
                        }
                    }
                }
                Ac(navBad == 0, $"navmesh paths both ways across every connection (creatures and the camera's ground): {navOk} ok, {navBad} bad {string.Join("; ", navBadList)}");

                // Walk into a mob room: the real trigger fires, every mob is the cell's pool at the
                // map's level, and every mob stands inside its cell.
                var room = run.Plan.Cells.First(c => c.C == 2 && c.R == 1);
                bool walked = false;
                string how = "";
                yield return HmWalk(run, run.World(room.At + new Vector3(-3f, 0f, -3f)), 40f, (ok, s) => { walked = ok; how = s; });
                Ac(walked, $"real walk from the entry into the first room: {how}");
                // State 1 marks a room fighting; after it is reached, 3.5 s more lets the spawns
                // finish before the enemies are counted.
                yield return Until(() => run.CellState(room.Index) == 1, 6f);
                yield return W(3.5f);
                var mobs = run.Mobs(room.Index);
                Player me = Player.m_localPlayer;
                // The roster is the room type's regular spawns for that biome plus its one elite;
                // any enemy outside this set fails the next check.
                var roster = new HashSet<string>(HallMapSpawns.For(room.Biome, room.Room.Type).Concat(new[] { HallMapSpawns.EliteFor(room.Biome, room.Room.Type) }));
                Ac(run.CellState(room.Index) == 1 && mobs.Count >= 16,
                    $"the room wakes on entering: state {run.CellState(room.Index)}, {mobs.Count} enemies up (plan {run.Z.GetInt(run.C(room.Index, "plan"))}): {string.Join(AgComma, mobs.GroupBy(x => Utils.GetPrefabName(x.gameObject)).Select(x => x.Key + " x" + x.Count()))}");
                Ac(mobs.All(x => roster.Contains(Utils.GetPrefabName(x.gameObject))), $"every enemy is of the room's biome roster ({room.Biome})");
                // Positions are compared in the run's local space against the room centre; every
                // enemy must be within 16 m of it in both x and z.
                Ac(mobs.All(x => { var l = run.Local(x.transform.position) - room.At; return Mathf.Abs(l.x) < 16f && Mathf.Abs(l.z) < 16f; }), "every enemy stands inside its room");
                int scaled = mobs.Count(x => CreatureLevels.Of(x) == map.Level);
                Ac(scaled == mobs.Count, $"enemies at the map's level {map.Level}: {scaled}/{mobs.Count}");
                // Doors that let in and do not let out.
                int vFight = run.CellObject(room.Index).GetComponentsInChildren<Transform>(true).Count(t => t.name == "PT_HMapVeil");
                Ac(vFight == 4, $"the cross's four doors seal while it fights: {vFight} veils");
                var vFightList = run.CellObject(room.Index).GetComponentsInChildren<BoxCollider>(true).Where(c => c.name == "PT_HMapVeil").ToList();
                var atFight = run.CellObject(room.Index).transform.position;
                int vIn = 0, vOut = 0, vOpen = 0;
                foreach (var v in vFightList)
                {
                    // toHome is the flat direction from the veil to the cell centre. A point 3 m
                    // inward must be held, a point 3 m outward must not be, and a point
                    // ArenaBumpsMax inward must not be either.
                    var toHome = atFight - v.transform.position; toHome.y = 0f; toHome.Normalize();
                    if (HallMapRun.VeilHolds(v, v.transform.position + toHome * 3f)) { vIn++; }
                    if (!HallMapRun.VeilHolds(v, v.transform.position - toHome * 3f)) { vOut++; }
                    if (!HallMapRun.VeilHolds(v, v.transform.position + toHome * ArenaBumpsMax)) { vOpen++; }
                }
                Ac(vFightList.Count == 4 && vIn == 4 && vOut == 4 && vOpen == 4, $"each door lets the party in and not out: {vFightList.Count} veils, a wall from inside {vIn}, air from outside {vOut}, air in the opening {vOpen}");

                // Frame time and the most enemies alive at once in the fight.
                var ft = new List<float>();
                int peak = 0;
                // Frame times are sampled every frame for 10 s of unscaled time; the alive count
                // is read only on every 30th frame to keep the query cheap.
                for (float t = 0f; t < 10f; t += Time.unscaledDeltaTime)
                {
                    ft.Add(Time.unscaledDeltaTime * 1000f);
                    if (Time.frameCount % 30 == 0) { peak = Mathf.Max(peak, run.Mobs(room.Index).Count); }
                    yield return null;
                }
                Line($"  alive at once in the fight (10 s): up to {peak}");
                HLook(me, room.At + run.Root);
                yield return Shot("hmap-fight", 0.4f);
                // p95 sorts the samples and takes the one at index floor(count × 0.95); with 600
                // frames that is index 570.
                Line($"  frame time in the fight ({mobs.Count} enemies, {run.ActiveCells} cells on): avg {ft.Average():0.0} ms, p95 {ft.OrderBy(x => x).ElementAt((int)(ft.Count * 0.95f)):0.0} ms, max {ft.Max():0.0} ms");
                // Light culling under the same fight: first with every cell lit, then culled again.
                Tunables.TestSet("hmap.light-cull", 0f);
                yield return W(ArenaFlat);
                // GridLights returns the total lights as Item1 and those drawing as Item2; culling
                // must lower the drawing count, while the frame lists are only logged through iwv.
                var lit = run.GridLights();
                Line($"  lights per cell (all / on): {run.CellLights()}");
                var drawAll = new List<float>();
                for (float t = 0f; t < 5f; t += Time.unscaledDeltaTime)
                {
                    drawAll.Add(Time.unscaledDeltaTime * 1000f);
                    yield return null;
                }
                Tunables.TestSet("hmap.light-cull", null);
                yield return W(ArenaFlat);
                var litSome = run.GridLights();
                var drawSome = new List<float>();
                for (float t = 0f; t < 5f; t += Time.unscaledDeltaTime)
                {
                    drawSome.Add(Time.unscaledDeltaTime * 1000f);
                    yield return null;
                }
                Line($"  lights in the grid: {lit.Item1}; drawing with every cell lit {lit.Item2} -> {iwv(drawAll)}; with only this cell and its neighbours {litSome.Item2} ({run.FxDark} cells dark) -> {iwv(drawSome)}");
                Ac(litSome.Item2 < lit.Item2, $"far cells go dark: {lit.Item2} -> {litSome.Item2} lights drawing");
                // The party still stands inside every door of the fighting room, and a blink out through one is undone.
                Ac(run.CellObject(room.Index).GetComponentsInChildren<BoxCollider>(true).Where(c => c.name == "PT_HMapVeil").All(v => HallMapRun.VeilDepth(v, me.transform.position) > -0.5f),
                    "the party is still inside the fighting room");
                var vF = run.CellObject(room.Index).GetComponentsInChildren<BoxCollider>(true).First(c => c.name == "PT_HMapVeil");
                var atF = run.CellObject(room.Index).transform.position;
                var fromHomeF = vF.transform.position - atF; fromHomeF.y = 0f; fromHomeF.Normalize();
                // The player is first moved to the cell centre and given 1.5 s, so the blink
                // starts from a known inside position.
                me.transform.position = atF;
                Physics.SyncTransforms();
                yield return W(1.5f);
                // VeilReturns is read just before the blink; it must rise afterwards, showing that
                // the run put the player back.
                int returns = HallMapRun.VeilReturns;
                var beyondF = vF.transform.position + fromHomeF * 3f;
                // The blink target is 3 m past the veil on the outer side but at the player's
                // current height, so only the horizontal crossing is tested.
                beyondF.y = me.transform.position.y;
                me.transform.position = beyondF;
                Physics.SyncTransforms();
                yield return W(0.5f);
                Ac(HallMapRun.VeilReturns > returns && HallMapRun.VeilDepth(vF, me.transform.position) > 0f,
                    $"a blink out of a fighting room is undone: returns {HallMapRun.VeilReturns - returns}, now {HallMapRun.VeilDepth(vF, me.transform.position):0.0} m inside");
                // HmFightAs fights the room with the equipped build for up to 120 s; state 2
                // afterwards means every planned enemy, reinforcements included, was defeated.
                yield return HmFightAs(run, room.Index, build, 120f, $"room {room.C},{room.R} {room.Biome}");
                Ac(run.CellState(room.Index) == 2,
                    $"cleared (plan {run.Z.GetInt(run.C(room.Index, "plan"))}): reinforcements came until the whole number was out");
                // Siege builds leave ballistas behind, and HmPackBallistas packs them up before
                // the test moves on.
                if (build.Style == HmStyle.Siege)
                {
                    yield return HmPackBallistas(run, build, $"room {room.C},{room.R}", run.World(room.At), 99);
                }
                yield return W(1.5f);
                int veils = run.CellObject(room.Index).GetComponentsInChildren<Transform>(true).Count(t => t.name == "PT_HMapVeil");
                var chests = HmProps(run, HmKind.Chest).Where(x => x.Cell == room.Index).ToList();
                var racks = HmProps(run, HmKind.Rack).Where(x => x.Cell == room.Index).ToList();
                // Chests are only reported here; the check needs the veils gone and at least three
                // racks in the cleared room.
                Ac(veils == 0 && racks.Count >= 3, $"doors open ({veils} veils), the armory's racks {racks.Count} and chest {chests.Count} stand in their slots");
                if (racks.Count > 0)
                {
                    // Drops within 4 m are counted before and after the first take; a second take
                    // through run.Ask must be answered with false for the rack to count as giving
                    // once.
                    int before = HDrops(racks[0].transform.position, 4f);
                    racks[0].Interact(Player.m_localPlayer, false, false);
                    yield return W(1.5f);
                    int after = HDrops(racks[0].transform.position, 4f);
                    bool again = true;
                    run.Ask(HallMapRun.Act.Take, room.Index, racks[0].Idx, (ok, _) => again = ok);
                    yield return W(1f);
                    Ac(after > before && !again, $"a rack gives once: {after - before} drop(s), a second take refused {!again}");
                }
                yield return HmLiveCheck(run, run.World(room.At), ArenaRadius, "the first room");

                // A swamp room: waded, not swum, and its creatures on the floor and coming at the player.
                var swamp = run.Plan.Cells.FirstOrDefault(c => c.Biome == Theme.Swamp);
                if (swamp != null)
                {
                    yield return HmWalk(run, run.World(swamp.At + new Vector3(-4f, 0f, 0f)), 40f, (ok, s) => { walked = ok; how = s; });
                    Ac(walked, $"real walk down into the swamp hall: {how}");
                    yield return Until(() => run.CellState(swamp.Index) == 1, 6f);
                    yield return W(3f);       // let it all spawn
                    var player = Player.m_localPlayer;
                    // Standing in water is allowed only while the Wet status is on; swimming fails
                    // the check either way.
                    Ac(!player.IsSwimming() && (!player.InWater() || player.GetSEMan().HaveStatusEffect("Wet".GetStableHashCode())),
                        $"wading in the swamp's water, not swimming, wet: y {run.Local(player.transform.position).y:0.00}, in water {player.InWater()}, swimming {player.IsSwimming()}, wet {player.GetSEMan().HaveStatusEffect("Wet".GetStableHashCode())}");
                    var mobsW = run.Mobs(swamp.Index);
                    // Start positions are taken before any waiting, so the movement measured later
                    // covers exactly the 5 s after the shot.
                    var start = mobsW.ToDictionary(c => c, c => c.transform.position);
                    // An enemy counts as grounded when a ray from 1 m above it finds solid within
                    // 2.5 m, less than 0.6 m below its feet; up to two may fail.
                    int ground = mobsW.Count(c =>
                        Physics.Raycast(c.transform.position + Vector3.up, Vector3.down, out RaycastHit g, 2.5f, mask, QueryTriggerInteraction.Ignore) &&
                        c.transform.position.y - g.point.y < 0.6f);
                    // Every one of a room's crew stands on its cell's own floor.
                    Ac(mobsW.Count >= 16 && mobsW.Count(c => c.IsSwimming()) == 0 && ground >= mobsW.Count - 2,
                        $"the swamp's fight: {mobsW.Count} up, on the floor {ground}, swimming {mobsW.Count(c => c.IsSwimming())}: {string.Join(AgComma, mobsW.GroupBy(x => Utils.GetPrefabName(x.gameObject)).Select(x => x.Key + " x" + x.Count()))}");
                    // Shot while the crew presses forward; the 5 s that follow measure whether they
                    // come at the player at all, so the player stays still until after.
                    HLook(player, run.World(swamp.At));
                    yield return Shot("hmap-swamp-fight", ArenaBumpsMax);
                    yield return W(5f);
                    // Only enemies still alive are counted, and at least half must have moved more
                    // than 2 m on the flat; with 7 alive, integer division asks for 3.
                    int moved = start.Count(kv => kv.Key != null && !kv.Key.IsDead() && HallsRooms.Flat(kv.Key.transform.position, kv.Value) > 2f);
                    Ac(moved >= start.Count(kv => kv.Key != null && !kv.Key.IsDead()) / 2,
                        $"the swamp's creatures come at the player across the steps and the water: {moved} of {start.Count} moved over 2 m in 5 s");
                    // Every live swamp enemy is struck each half second for up to 90 s, stopping
                    // as soon as the cell leaves state 1.
                    for (float t = 0f; t < 90f && run.CellState(swamp.Index) == 1; t += 0.5f)
                    {
                        foreach (var c in run.Mobs(swamp.Index)) { c.Damage(HKill(Player.m_localPlayer, c.transform.position)); }
                        yield return W(0.5f);
                    }
                    Ac(run.CellState(swamp.Index) == 2, "the swamp room cleared");
                }

                // Every enemy left is killed and every fight cell marked done, then the main path is walked cell by cell.
                foreach (var c in run.Mobs(-1)) { c.Damage(HKill(Player.m_localPlayer, c.transform.position)); }
                foreach (var c in run.Plan.Cells.Where(x => x.Fight && run.CellState(x.Index) != 2)) { run.Z.Set(run.C(c.Index, "st"), 2); run.PlaceRewards(c); }
                yield return W(1.5f);
                // The main path starts at the entry, which is skipped, and the loop stops at the
                // boss cell, which is entered separately as the arena.
                foreach (int ix in run.Plan.MainPath().Skip(1))
                {
                    if (ix == run.Plan.BossIndex) { break; }
                    var c = run.Plan.Cell(ix);
                    yield return HmWalk(run, run.World(c.At + new Vector3(-2.5f, 0f, -2.5f)), 60f, (ok, s) => { walked = ok; how = s; });
                    Ac(walked, $"real walk into {c.C},{c.R} ({c.Biome} {c.Room?.Type}, {c.Ctx.Shape}): {how}");
                    if (!walked) { break; }
                    HLook(Player.m_localPlayer, run.World(c.At + new Vector3(0f, 0f, 8f)));
                    yield return Shot("hmap-" + c.Biome.ToString().ToLowerInvariant(), ArenaBumpsMax);
                    Line($"    air here: {HallMapAtmo.Last}");
                }
                yield return HmWalk(run, run.World(run.Plan.ArenaAt + new Vector3(0f, 0f, GbClear)), 80f, (ok, s) => { walked = ok; how = s; });
                Ac(walked, $"real walk into the arena: {how}");
                // Role 2 in the creature's ZDO marks the boss; the wait gives it up to 10 s to
                // spawn after the party enters.
                yield return Until(() => run.Mobs(run.Plan.BossIndex).Any(c => c.m_nview.GetZDO().GetInt("pt.hmap.role") == 2), 10f);
                var boss = run.Mobs(run.Plan.BossIndex).FirstOrDefault(c => c.m_nview.GetZDO().GetInt("pt.hmap.role") == 2);
                // The boss must be the prefab HallsBosses picks for the map's entrance biome, not
                // simply any boss.
                bool end = boss != null && Utils.GetPrefabName(boss.gameObject) == HallsBosses.MapBoss(map.Biome);
                Ac(end, $"the boss of the entrance biome {map.Biome}: {(boss != null ? $"{Utils.GetPrefabName(boss.gameObject)} scale {boss.transform.localScale.x:0.00}, level {CreatureLevels.Of(boss)}" : AgNone)}");
                if (boss != null)
                {
                    var bossH = boss.GetComponent<Humanoid>();
                    // The boss's default items are logged with their AI and hit ranges; items
                    // without an ItemDrop are listed by name alone.
                    Line("  boss attacks: " + (bossH != null ? string.Join(AgComma, bossH.m_defaultItems.Where(i => i != null).Select(i =>
                    {
                        var sh = i.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                        return i.name + (sh != null ? $" (ai {sh.m_aiAttackRange:0.0} m, hit {sh.m_attack?.m_attackRange:0.0} m)" : "");
                    })) : "-"));
                    var bAt = boss.transform.position;
                    HLook(Player.m_localPlayer, bAt);
                    yield return Shot("hmap-boss", 0.6f);
                }

                // The arena seals with one door and one veil while its boss lives
                int vArena = run.ArenaObject != null ? run.ArenaObject.GetComponentsInChildren<Transform>(true).Count(t => t.name == "PT_HMapVeil") : 0;
                Ac(vArena == 1, $"the arena seals while its boss lives: {vArena} veil");
                var vArenaList = run.ArenaObject != null ? run.ArenaObject.GetComponentsInChildren<BoxCollider>(true).Where(x => x.name == "PT_HMapVeil").ToList() : new List<BoxCollider>();
                // The arena's inward direction points from its first veil toward a point 29 m
                // along the arena's local z, flattened; the in and out test then matches the room
                // doors.
                var vArenaAt = run.ArenaObject != null ? run.ArenaObject.transform.TransformPoint(new Vector3(0f, 0f, 29f)) : Vector3.zero;
                var arenaIn = vArenaList.Count > 0 ? vArenaAt - vArenaList[0].transform.position : Vector3.forward;
                arenaIn.y = 0f; arenaIn.Normalize();
                Ac(vArenaList.Count > 0 && HallMapRun.VeilHolds(vArenaList[0], vArenaList[0].transform.position + arenaIn * 3f) && !HallMapRun.VeilHolds(vArenaList[0], vArenaList[0].transform.position - arenaIn * 3f),
                    "the arena's door lets the party in and not out");
                // Boss-cell enemies are struck every half second for up to 60 s until the run
                // leaves status 3; status 4 means victory.
                for (float t = 0f; t < 60f && run.Status == 3; t += 0.5f)
                {
                    foreach (var c in run.Mobs(run.Plan.BossIndex)) { c.Damage(HKill(Player.m_localPlayer, c.transform.position)); }
                    yield return W(0.5f);
                }
                bool run2 = run.Status == 4;
                Ac(run2, $"victory: status {run.Status}");
                yield return W(2f);

                // The close-out: the altar stands, it gives the pair once, and only victory ever ended the run (RunEnded once, with victory true).
                var altar = HmProps(run, HmKind.Altar).FirstOrDefault();
                var bossChests = HmProps(run, HmKind.Chest).Where(x => x.Cell == run.Plan.BossIndex).ToList();
                Ac(altar != null && bossChests.Count >= 2, $"the altar {altar != null} and the boss chests {bossChests.Count} stand");
                // marks0 is taken before the altar so the log can show the change; the check
                // itself uses HallsPoints.Has for the run's tier.
                int marks0 = HallsPoints.Marks(Player.m_localPlayer).Count;
                // The sub key is written back with its own value, or an empty string when absent,
                // so it exists before the altar is asked.
                p.m_customData["pt.sub.active"] = p.m_customData.TryGetValue("pt.sub.active", out string _hms) ? _hms : "";
                bool took = false, twice = true;
                // The altar is asked twice, three seconds apart; the first answer must be true and
                // the second false.
                run.Ask(HallMapRun.Act.Altar, (byte)0, (byte)0, (ok, _) => took = ok);
                yield return W(3f);
                run.Ask(HallMapRun.Act.Altar, (byte)0, (byte)0, (ok, _) => twice = ok);
                yield return W(3f);
                int marks1 = HallsPoints.Marks(Player.m_localPlayer).Count;
                Ac(took && !twice && HallsPoints.Has(Player.m_localPlayer, run.Tier), $"the altar gives the tier {run.Tier} pair once: first {took}, again {twice}, marks {marks0} -> {marks1}");
                // RunEnded should already have fired on victory; this waits up to 10 s, then
                // requires exactly one call, for this map, with victory true.
                yield return Until(() => ended.Count > 0, 10f);
                Ac(ended.Count == 1 && ended[0].Id == map.Id && ended[0].Victory,
                    $"RunEnded once with victory: {string.Join(AgComma, ended.Select(e => e.Id + ":" + e.Victory))}");
                // Every corner and every dead end is walked into too, starting from a landing spot
                // in the open neighbour next to it.
                foreach (var ln in run.Plan.Cells.Where(c => c.Ctx.Shape == CellShape.Corner || c.Ctx.Shape == CellShape.End))
                {
                    // The start cell is the neighbour one step away in column or row on a side
                    // that the corner or dead end has open.
                    var to = run.Plan.Cells.FirstOrDefault(n => n.Index != ln.Index &&
                        Math.Abs(n.C - ln.C) + Math.Abs(n.R - ln.R) == 1 && ln.Ctx.IsOpen(n.C > ln.C ? Side.E : n.C < ln.C ? Side.W : n.R > ln.R ? Side.N : Side.S));
                    if (to != null)
                    {
                        // The player is placed at a landing spot in that neighbour, when one is
                        // found, so each side room is entered by walking from next door.
                        var ast = run.LandingAt(new[] { to.At, to.At + new Vector3(2f, 0f, 2f) }, true);
                        if (ast.HasValue) { HallsRun.Place(Player.m_localPlayer, ast.Value); }
                        yield return W(0.5f);
                    }
                    // The walk targets 8 m from the side room's centre toward the neighbour; with
                    // no neighbour, ahead is zero and the target is the centre.
                    var ahead = to != null ? new Vector3(to.C - ln.C, 0f, to.R - ln.R) : Vector3.zero;
                    yield return HmWalk(run, run.World(ln.At + ahead * 8f), 60f, (ok, s) => { walked = ok; how = s; });
                    Ac(walked, $"real walk into the side room {ln.C},{ln.R} ({ln.Biome}, {ln.Ctx.Shape}): {how}");
                    if (walked)
                    {
                        var w0 = Player.m_localPlayer;
                        yield return W(0.6f);
                        HLook(w0, run.World(ln.At));
                        yield return Shot("hmap-" + ln.Biome.ToString().ToLowerInvariant(), ArenaBumpsMax);
                    }
                    // The forest dead end gets its own shot and live check
                    if (walked && ln.C == 1)
                    {
                        yield return Shot("hmap-deadend", 0.4f);
                        yield return HmLiveCheck(run, run.World(ln.At), ArenaRadius, "the forest dead end");
                    }
                }

                // The arena's way out leads back to the lobby, and the dungeon is let go once nobody is in it
                var lExit = HmProps(run, HmKind.Exit).FirstOrDefault(x => x.Cell == run.Plan.BossIndex);
                // The boss cell's exit is used if present; InLobby must then become true within 15
                // s.
                lExit?.Interact(Player.m_localPlayer, false, false);
                yield return Until(() => run.InLobby(Player.m_localPlayer.transform.position), 15f);
                Ac(run.InLobby(Player.m_localPlayer.transform.position), "the arena's way out leads to the lobby");
                // The grid must unload and the run report closed within 35 s once nobody is
                // inside; the lobby is not expected to go.
                yield return Until(() => run.GridRoot == null, 35f);
                Ac(run.GridRoot == null && run.Closed, $"nobody in the dungeon for 20 s: it is let go (grid {(run.GridRoot == null ? "unloaded" : "still built")}, closed {run.Closed}); the lobby stays");

                // A finished map cannot be launched again
                var (made2, how2, _) = HmLaunch(map, p.GetPlayerID());
                Ac(!made2 && how2 == "spent", "the finished map cannot be launched again: " + how2);
            }
            finally
            {
                // The restores run in order: held rooms are released, the view-distance and
                // light-cull overrides are cleared, the build is taken off and the previous
                // RunEnded handler is put back.
                HmReleaseForeign();
                Tunables.TestSet("hmap.view", null);
                Tunables.TestSet("hmap.light-cull", null);
                HmUnwear();
                HallMapApi.RunEnded = endedWas;
                // The player is fetched again here rather than using p, and every restore is
                // skipped when there is no local player.
                var me = Player.m_localPlayer;
                if (me != null)
                {
                    if (marksWas != null) { me.m_customData["pt.halls.marks"] = marksWas; }
                    else { me.m_customData.Remove("pt.halls.marks"); }
                    if (appliedWas != null) { me.m_customData["pt.halls.applied"] = appliedWas; }
                    else { me.m_customData.Remove("pt.halls.applied"); }
                    // The world key built from the player id is removed, so no grant from this run
                    // stays in the world.
                    WorldKeys.Remove("pov_hallsgrant_" + me.GetPlayerID());
                }
                // Only a player left more than 3000 m up is moved, and only when arena is set and
                // nonzero; they land 1 m above it.
                if (me != null && me.transform.position.y > 3000f && arena != null && arena != Vector3.zero) { me.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true); }
                HmCleanup();
                if (Player.m_localPlayer != null) { Clear(Player.m_localPlayer); }
                // The summary reports OK or the number of failed checks, followed by whatever
                // ErrStop returns for the whole run.
                Line("  hmaprun: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }
    }
}
