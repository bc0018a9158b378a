/*
 * Runs a batch of in-game checks one after another as a coroutine against a live Player. The
 * checks cover ray-based floor and sky detection under a temporary roof, levitation heights over
 * open ground, the gate record registry, a tamed wolf's max health, gate collider and veil sizing
 * from entrance layouts, rune refunds from DungeonReawaken requests and a crypt spawn-point
 * census. Each result goes through run.Check, and a missing wolf, crypt, interior or sleeping
 * point adds to run.bad directly. Static switches are changed inside try blocks whose finally
 * restores them. ErrStart at the beginning pairs with ErrStop in the closing report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// An iterator, so every yield hands control back between steps, and later steps read
        /// positions and state left by earlier ones.
        /// </summary>
        static IEnumerator LevitationCheck(Player p)
        {
            Probe run = new Probe();
            run.p = p;
            ErrStart();
            // The closing summary prints OK only if this count is still 0, counting both failed
            // checks and direct increments.
            run.bad = 0;
            Vector3 start = run.p.transform.position;
            // God mode stays on for the whole batch and is switched off only near the end, after
            // the player is moved back to the start.
            run.p.SetGodMode(true);
            // A 20 x 20 m slab, 0.5 m thick, is centred 7 m above the player on the Default layer,
            // so a ray cast down from high above meets it before the floor.
            GameObject roof = GameObject.CreatePrimitive(PrimitiveType.Cube);
            roof.layer = LayerMask.NameToLayer("Default");
            roof.transform.position = run.p.transform.position + Vector3.up * 7f;
            roof.transform.localScale = new Vector3(20f, 0.5f, 20f);
            yield return W(0.3f);

            Vector3 at = run.p.transform.position;
            // The two rays must disagree: the sky query from 1000 m reports the roof, and
            // SolidBelow reports the floor. With at.y = 10, sky must be above 15 and floor must
            // lie in (7, 10.6].
            bool skyHit = ZoneSystem.instance.GetSolidHeight(at, out float sky, 1000);
            bool floorHit = Levitate.SolidBelow(at, out float floor, null);
            run.Check(skyHit && sky > at.y + 5f && floorHit && floor <= at.y + 0.6f && floor > at.y - 3f,
                $"t2025 under a roof 7 m up: the sky ray finds {sky - at.y:0.0} m (the roof), the player's ray finds {floor - at.y:0.0} m (the floor)");
            // Diagnostic only: it prints what a downward ray over these layers meets first, and it
            // does not affect the check.
            if (Physics.Raycast(at + Vector3.up * 1000f, Vector3.down, out RaycastHit hit, 2000f,
                    LayerMask.GetMask(new[] { "Default", "static_solid", "Default_small", "piece", "terrain" })))
                Line($"  t2025 the sky ray's first hit: {hit.collider.name} (layer {LayerMask.LayerToName(hit.collider.gameObject.layer)}) {hit.point.y - at.y:0.0} m up");
            // The roof goes before the standing test so it cannot be what that ray reports.
            Object.Destroy(roof);
            yield return W(0.2f);

            // Passing the player's transform is what the message calls skipping the player's own
            // colliders, and the floor must then be within 0.4 m of the player's feet.
            bool standing = Levitate.SolidBelow(run.p.transform.position, out float below, run.p.transform);
            run.Check(standing && Mathf.Abs(below - run.p.transform.position.y) < 0.4f,
                $"t2025 standing: the ray with the player's own colliders skipped finds the floor {below - run.p.transform.position.y:0.00} m (expected about 0)");
            yield return ToArena(run.p);

            Clear(run.p);
            // Same layers as the sky ray, plus "vehicle".
            int openMask = LayerMask.GetMask(new[] { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle" });
            // The open-sky search runs only when something is overhead at the arena. Otherwise the
            // lift is measured where the player already stands.
            if (!OpenSky(run.p.transform.position, openMask))
            {
                // The cast starts 0.5 m above the player, so the printed height adds that 0.5
                // back. If nothing is hit, the name prints empty and the layer prints "-".
                Physics.SphereCast(run.p.transform.position + Vector3.up * 0.5f, 0.6f, Vector3.up, out RaycastHit over, 15f,
                    openMask, QueryTriggerInteraction.Ignore);
                Line($"  t2025 over the arena: {over.collider?.name} (layer {(over.collider != null ? LayerMask.LayerToName(over.collider.gameObject.layer) : "-")}) {over.distance + 0.5f:0.0} m up - looking for open sky");
                Vector3 centre = run.p.transform.position;
                Vector3? openAt = null;
                // Probes 6 rings 8 m apart in 8 directions 45 degrees apart, at most 48 points out
                // to 48 m. The first open point wins: inner rings first, and within a ring from
                // forward turning right.
                for (int ring = 1; ring <= 6 && !openAt.HasValue; ring++)
                {
                    for (int step = 0; step < 8 && !openAt.HasValue; step++)
                    {
                        Vector3 probe = centre + Quaternion.Euler(0f, step * 45f, 0f) * Vector3.forward * (ring * 8f);
                        // Points with no ground height, or with ground less than 0.5 m above water
                        // level, are skipped. With water at 30, ground at 30.4 is skipped and
                        // ground at 30.5 is kept.
                        if (ZoneSystem.instance.GetGroundHeight(probe, out float ground) && !(ground < ZoneSystem.instance.m_waterLevel + 0.5f))
                        {
                            probe.y = ground;
                            if (OpenSky(probe, openMask)) openAt = probe;
                        }
                    }
                }
                if (openAt.HasValue)
                {
                    // Set 0.2 m above the found ground height.
                    HallsRun.Place(run.p, openAt.Value + Vector3.up * 0.2f);
                    yield return W(1f);
                    Line($"  t2025 open sky at {openAt.Value}");
                }
                else
                {
                    // Falling through here leaves the player under the obstacle, so the heights
                    // below may read low.
                    Line("  ! t2025 no open sky within 48 m - the lift is measured under the obstacle");
                }
            }

            // The expected height never goes below 0.5, whatever the configured value.
            float height = Mathf.Max(0.5f, Plugin.LevitateHeight.Value);
            // These flags stay set across the yields below, and ClearLevitation in the finally
            // runs even if a step throws.
            Levitate.Forced = true;
            Levitate.Free = true;
            try
            {
                // A single row granting Levitation 1, with no jump bonus yet.
                Rows(new[] { new Mod(Stat.Levitation, 1f, false) });
                yield return W(0.3f);
                RcBtn("Jump", true);
                yield return W(3f);

                // Three readings follow: high with Jump held, low after ForcedLow, and jump with
                // +50% JumpPct. With height 2 they must fall in (1.3, 2.7), 0.9 plus or minus 0.6,
                // and 3 within LumShare.
                float high = run.Height(), groundH = run.Terrain();
                bool active = Levitate.Active;
                // ForcedLow is switched off again before the jump row, so the jump reading is not
                // lowered.
                Levitate.ForcedLow = true;
                yield return W(2.5f);
                float low = run.Height(), groundL = run.Terrain();
                Levitate.ForcedLow = false;

                Rows(new[] { new Mod(Stat.Levitation, 1f, false), new Mod(Stat.JumpPct, 0.5f, false) });
                yield return W(3f);
                float jump = run.Height();
                float groundJ = run.Terrain();
                // If there is no current progress, the JumpPct printout shows NaN instead of
                // failing.
                StatSet increasedStats0 = Progress.Current?.Stats;
                float jumpPctRead0 = increasedStats0 != null ? increasedStats0.Get(Stat.JumpPct) : float.NaN;
                Line($"  t2025 +50% jump: JumpPct read {jumpPctRead0:0.000}, lift {Levitate.LastLift:0.00}, " +
                     $"target {Levitate.LastTarget - Levitate.LastGround:0.00} m over the ground, " +
                     $"player {jump:0.00} m, vertical speed {run.p.m_body.linearVelocity.y:0.00}");
                // The reading 3 s later is only printed and is not part of the check.
                yield return W(3f);
                Line($"  t2025 +50% jump, 3 s later: player {run.Height():0.00} m (target {Levitate.LastTarget - Levitate.LastGround:0.00})");

                run.Check(active && Mathf.Abs(high - height) < 0.7f && Mathf.Abs(low - height * 0.45f) < 0.6f
                    && Mathf.Abs(jump - height * 1.5f) < LumShare,
                    $"t2025 lift over open ground: active {active}; high {high:0.0} m (terrain {groundH:0.0}), " +
                    $"low {low:0.0} m (terrain {groundL:0.0}), +50% jump {jump:0.0} m (terrain {groundJ:0.0}) " +
                    $"(expected about {height:0.0}, {height * 0.45f:0.0}, {height * 1.5f:0.0})");
            }
            finally
            {
                ClearLevitation();
            }
            // Runs after ClearLevitation, so the player is brought down before the gate and wolf
            // steps.
            yield return RcLand(run.p, 4f);

            (int, int) before = ZdoRegistry.TestCompare("PoV_HallsGate");
            // The gate goes 30 m ahead. It exists only for the registry counts and is destroyed
            // straight after.
            Teleport bundle = HallsGate.SpawnAt(run.p.transform.position + run.p.transform.forward * 30f, 0f);
            yield return W(0.5f);
            (int, int) oneMore = ZdoRegistry.TestCompare("PoV_HallsGate");
            ZNetScene.instance.Destroy(bundle.gameObject);
            yield return W(1.5f);
            (int, int) back = ZdoRegistry.TestCompare("PoV_HallsGate");
            (int, int) mapRuns = ZdoRegistry.TestCompare("PoV_HallMapRun");
            // Each pair compares the registry count with a full walk, as the message labels them.
            // Both must match at every stage, go up by exactly one with the gate and come back
            // after its destroy, and the halls-run records only have to match.
            run.Check(before.Item1 == before.Item2 && oneMore.Item1 == oneMore.Item2 && oneMore.Item1 == before.Item1 + 1
                && back.Item1 == back.Item2 && back.Item1 == before.Item1 && mapRuns.Item1 == mapRuns.Item2,
                $"world-record registry: gates {before.Item1}/{before.Item2} -> one made {oneMore.Item1}/{oneMore.Item2} " +
                $"-> destroyed {back.Item1}/{back.Item2}, halls runs {mapRuns.Item1}/{mapRuns.Item2} " +
                $"(registry/full walk, expected equal, +1, back)");

            // A missing prefab or a missing Character component leaves wolf null and counts as one
            // problem.
            GameObject wolfPrefab = ZNetScene.instance.GetPrefab("Wolf");
            Character wolf = wolfPrefab != null
                ? Object.Instantiate(wolfPrefab, run.p.transform.position + run.p.transform.forward * 4f, Quaternion.identity).GetComponent<Character>()
                : null;
            if (wolf == null)
            {
                Line("  ! t1752 no wolf");
                run.bad++;
            }
            else
            {
                // AI off and tamed, so the wolf stays put while its health is changed.
                MonsterAI wolfAi = wolf.GetComponent<MonsterAI>();
                if (wolfAi != null) wolfAi.enabled = false;
                wolf.SetTamed(true);
                yield return W(1f);
                float plain = wolf.GetMaxHealth();
                float hpNow = wolf.GetHealth();
                // With TestForeign set, the +200 and then -200 must round-trip through
                // GetMaxHealth within 0.5, for example 80 -> 280 -> 80, and the wolf must keep
                // health above 0.
                EnemyDifficulty.TestForeign = true;
                try
                {
                    wolf.SetMaxHealth(wolf.GetMaxHealth() + 200f);
                    float withExtra = wolf.GetMaxHealth();
                    wolf.SetMaxHealth(wolf.GetMaxHealth() - 200f);
                    float backNow = wolf.GetMaxHealth();
                    float hpAfter = wolf.GetHealth();
                    run.Check(Mathf.Abs(withExtra - (plain + 200f)) < 0.5f && Mathf.Abs(backNow - plain) < 0.5f && hpAfter > 0f,
                        $"t1752 tamed wolf, a mod's armour on and off from GetMaxHealth(): max {plain:0} -> {withExtra:0} -> {backNow:0}, " +
                        $"health {hpNow:0} -> {hpAfter:0} (expected {plain:0} -> {plain + 200f:0} -> {plain:0}, alive)");
                    yield return null;

                    // Control case: a fixed 500 is set without reading first. The result is only
                    // printed and is not checked.
                    float foreign = 500f;
                    wolf.SetMaxHealth(foreign);
                    float mineKept = wolf.GetMaxHealth();
                    Line($"  t1752 control: a mod's own number {foreign:0} set without a read becomes {mineKept:0} (our factor applies as before)");
                }
                finally
                {
                    // Both the flag and the cache are reset even if a step above throws.
                    EnemyDifficulty.TestForeign = false;
                    EnemyDifficulty.ClearCache();
                }
                ZNetScene.instance.Destroy(wolf.gameObject);
            }

            // A gate width of 0.1 or less means the layout has no sized gate, and the whole
            // entrance block is skipped.
            Layout entrance = HallsRooms.Get(HallsRooms.Kind.Entrance, Theme.Forest, Trial.Watch, 'a');
            if (entrance.SizeOf("gate", 0).x <= 0.1f)
            {
                Line("  entrance check skipped: halls-entrance-forest-a has no sized @gate yet (the new entrances are not merged)");
            }
            else
            {
                Vector3 faceAnchor = entrance.Anchor("gate", Vector3.zero);
                Vector3 gateSize = entrance.SizeOf("gate", 0);
                // When the layout has no @out anchor, the fallback is 3.2 m behind the origin.
                Vector3 outAnchor = entrance.Anchor("out", new Vector3(0f, 0f, -3.2f));
                // The collider is expected to be 0.8 larger than the gate in width and height, and
                // at least ArenaFlat deep. A 2.4 x 2.8 gate gives 3.2 x 3.6. The veil keeps the
                // gate's face size at 0.15 deep.
                Vector3 faceSize = new Vector3(gateSize.x + 0.8f, gateSize.y + 0.8f, Mathf.Max(ArenaFlat, gateSize.z));
                Vector3 veilSize = new Vector3(gateSize.x, gateSize.y, 0.15f);
                Vector3 placed = run.p.transform.position + run.p.transform.forward * 12f;
                // The forest gate is turned 30 degrees, so the way-out test below also checks that
                // the rotation is applied. The swamp gate sits 14 m to the right, unturned.
                Teleport facedGate = HallsGate.SpawnAt(placed, 30f);
                facedGate.Setup(Theme.Forest, 0, "selftest-gate-new");
                Teleport facedOther = HallsGate.SpawnAt(placed + run.p.transform.right * 14f, 0f);
                facedOther.Setup(Theme.Swamp, 0, "selftest-gate-old");
                yield return W(0.5f);

                BoxCollider facedCollider = facedGate.GetComponent<BoxCollider>();
                BoxCollider otherCollider = facedOther.GetComponent<BoxCollider>();
                Transform facedVeil = FindVeil(facedGate);
                Transform otherVeil = FindVeil(facedOther);
                // All vector comparisons use a 0.01 tolerance. The sized path must place the veil
                // at the gate anchor and must not add the code glow.
                run.Check(facedCollider != null && (facedCollider.size - faceSize).magnitude < 0.01f
                        && (facedCollider.center - faceAnchor).magnitude < 0.01f && facedVeil != null
                        && (facedVeil.localScale - veilSize).magnitude < 0.01f
                        && (facedVeil.localPosition - faceAnchor).magnitude < 0.01f && !HasFaceGlow(facedGate),
                    $"entrance forest-a (@gate {gateSize.x} x {gateSize.y} at {faceAnchor}): collider {facedCollider?.size} at {facedCollider?.center}, veil {facedVeil?.localScale} at {facedVeil?.localPosition}, code glow {HasFaceGlow(facedGate)} (expected {faceSize} and {veilSize} at {faceAnchor}, no glow)");
                // The unsized path is checked only while swamp-a still has no sized gate. It
                // expects the fixed 3.2 x 3.4 collider, a 2.4 x 2.8 veil and the glow.
                if (HallsRooms.Get(HallsRooms.Kind.Entrance, Theme.Swamp, Trial.Watch, 'a').SizeOf("gate", 0).x > 0.1f)
                {
                    Line("  entrance swamp-a is sized now: the old path is not checked");
                }
                else
                {
                    run.Check(otherCollider != null &&
                            (otherCollider.size - new Vector3(3.2f, 3.4f, ArenaFlat)).magnitude < 0.01f &&
                            otherVeil != null && (otherVeil.localScale - new Vector3(2.4f, 2.8f, 0.15f)).magnitude < 0.01f &&
                            HasFaceGlow(facedOther),
                        $"entrance swamp-a (old, no size): collider {otherCollider?.size}, veil {otherVeil?.localScale}, code glow {HasFaceGlow(facedOther)} (expected 3.2x3.4x1.2, 2.4x2.8, True)");
                }
                ZDO gateZdo = facedGate.GetComponent<ZNetView>().GetZDO();
                Vector3 wayOut = HallsGate.OutsideOf(gateZdo);
                // Expected way out: the gate's position plus its rotation applied to the @out
                // anchor raised 0.3 m.
                Vector3 wayOutExpected = gateZdo.GetPosition() + gateZdo.GetRotation() * (outAnchor + Vector3.up * 0.3f);
                run.Check((wayOut - wayOutExpected).magnitude < 0.01f,
                    $"the way out of forest-a: @out {outAnchor} + 0.3 up ({(wayOut - wayOutExpected).magnitude:0.000} m off)");
                ZNetScene.instance.Destroy(facedGate.gameObject);
                ZNetScene.instance.Destroy(facedOther.gameObject);
            }

            // Looks for the nearest of four crypt prefabs by horizontal distance. The found flag
            // is needed because started is a default struct when none match.
            ZoneSystem.LocationInstance started = default;
            float ds = float.MaxValue;
            bool found = false;
            foreach (ZoneSystem.LocationInstance loc in ZoneSystem.instance.m_locationInstances.Values)
            {
                string n = loc.m_location?.m_prefabName ?? "";
                if (n == "Crypt2" || n == "Crypt3" || n == "Crypt4" || n == "SunkenCrypt4")
                {
                    float gd = Utils.DistanceXZ(loc.m_position, run.p.transform.position);
                    if (gd < ds) { ds = gd; started = loc; found = true; }
                }
            }
            if (!found)
            {
                Line("  ! no crypt in this world");
                run.bad++;
            }
            else
            {
                Bounds box;
                // Waits up to 80 times while the player is still teleporting or the interior
                // cannot yet be found near the crypt.
                run.p.TeleportTo(started.m_position + Vector3.up * 2f, Quaternion.identity, true);
                for (int w = 0; w < 80 && (run.p.IsTeleporting() ||
                      Dungeons.InteriorOf(started.m_position, out _, out _) == null); w++)
                    yield return W(0.5f);
                // box and dungeonKey from here bound every later spawner, spawn area and teleport
                // lookup and name the world key.
                DungeonGenerator dw = Dungeons.InteriorOf(started.m_position, out box, out string dungeonKey);
                if (dw == null)
                {
                    Line("  ! crypt interior not found");
                    run.bad++;
                }
                else
                {
                    ZDO interiorZdo = dw.m_nview.GetZDO();
                    // Ownership of the interior record is claimed before its renew keys are
                    // written below.
                    dw.m_nview.ClaimOwnership();
                    foreach (CreatureSpawner sp in Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None))
                    {
                        if (sp != null && box.Contains(sp.transform.position))
                            sp.m_triggerDistance = 0.01f;
                    }

                    float oldWait = DungeonReawaken.Wait;
                    // Shortened so each request below resolves within its tick loop, and restored
                    // in the finally.
                    DungeonReawaken.Wait = 2f;
                    try
                    {
                        GameObject runePrefab = ObjectDB.instance.GetItemPrefab("PT_GreatRuneOfAwakening");
                        string runeName = runePrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                        // Three requests follow. With no lease and no done mark, the rune must
                        // come back (+1). When the done mark equals the request id, nothing comes
                        // back. Under a lease 6 s ahead, the request must still be pending after 4
                        // s and then end.
                        int bagBefore = run.p.GetInventory().CountItems(runeName, -1, true);
                        interiorZdo.Set("pt.dungeon.renew-until", 0f);
                        interiorZdo.Set("pt.dungeon.renew-done", "");
                        var lost = DungeonReawaken.TestPend(run.p, interiorZdo.m_uid, RuneItem(runePrefab), "selftest-lost");
                        for (int tick = 0; tick < 20 && DungeonReawaken.TestPending(lost); tick++)
                            yield return W(0.5f);
                        int bagLost = run.p.GetInventory().CountItems(runeName, -1, true);
                        run.Check(!DungeonReawaken.TestPending(lost) && bagLost == bagBefore + 1,
                            $"t2041 no answer: the request ends and the rune comes back (bag {bagBefore} -> {bagLost}, expected +1)");

                        interiorZdo.Set("pt.dungeon.renew-done", "selftest-done");
                        var done = DungeonReawaken.TestPend(run.p, interiorZdo.m_uid, RuneItem(runePrefab), "selftest-done");
                        for (int tick = 0; tick < 20 && DungeonReawaken.TestPending(done); tick++)
                            yield return W(0.5f);
                        int bagDone = run.p.GetInventory().CountItems(runeName, -1, true);
                        run.Check(!DungeonReawaken.TestPending(done) && bagDone == bagLost,
                            $"t2041 no answer, but the dungeon recorded this request as done: no rune back (bag {bagLost} -> {bagDone}, expected same)");

                        // The busy case only checks that the request is held and then ends. It
                        // does not count the rune.
                        interiorZdo.Set("pt.dungeon.renew-until", (float)ZNet.instance.GetTimeSeconds() + 6f);
                        interiorZdo.Set("pt.dungeon.renew-done", "");
                        var busy = DungeonReawaken.TestPend(run.p, interiorZdo.m_uid, RuneItem(runePrefab), "selftest-busy");
                        yield return W(4f);
                        bool held = DungeonReawaken.TestPending(busy);
                        for (int tick = 0; tick < 40 && DungeonReawaken.TestPending(busy); tick++)
                            yield return W(0.5f);
                        run.Check(held && !DungeonReawaken.TestPending(busy),
                            $"t2041 still renewing at the deadline: waits (held {held}), then gives the rune back once the lease ends");
                        // Removes whatever the three requests added, taking the bag back to its
                        // starting count, for example 2 - 0 = 2.
                        run.p.GetInventory().RemoveItem(runeName, run.p.GetInventory().CountItems(runeName, -1, true) - bagBefore, -1, true);
                    }
                    finally
                    {
                        DungeonReawaken.Wait = oldWait;
                    }

                    // The dungeon's world key is taken off for the census, and at the end it is
                    // put back if it was there before, or removed again if it was absent.
                    bool hadKey = WorldKeys.Has(dungeonKey);
                    if (hadKey) WorldKeys.Remove(dungeonKey);
                    // The player moves to 1.5 m in front of the first teleport inside the box and
                    // 0.3 m up, so later distances are measured from the door.
                    Teleport exit = Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None)
                        .FirstOrDefault(t => t != null && box.Contains(t.transform.position));
                    if (exit != null)
                        yield return run.MoveTo(exit.transform.position + exit.transform.forward * 1.5f + Vector3.up * 0.3f,
                            exit.transform.rotation, false);
                    // Spawn areas inside the box are destroyed before the census.
                    foreach (SpawnArea area in Object.FindObjectsByType<SpawnArea>(FindObjectsSortMode.None))
                    {
                        if (area != null && box.Contains(area.transform.position))
                            ZNetScene.instance.Destroy(area.gameObject);
                    }
                    yield return W(0.5f);

                    List<CreatureSpawner> spawners = Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None)
                        .Where(s => s != null && box.Contains(s.transform.position)).ToList();
                    // If every point has already woken, the farthest one by horizontal distance is
                    // reset: its spawned creature is destroyed and its Spawned connection cleared,
                    // so a sleeping target exists.
                    if (!spawners.Any(s => IsAsleep(s)) && spawners.Count > 0)
                    {
                        Vector3 door0 = run.p.transform.position;
                        CreatureSpawner far = spawners
                            .OrderByDescending(s => { Vector3 dy = s.transform.position - door0; dy.y = 0f; return dy.sqrMagnitude; }).First();
                        ZDO farZdo = far.GetComponent<ZNetView>().GetZDO();
                        ZDOID spawnedId = farZdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
                        GameObject spawned = !spawnedId.IsNone() ? ZNetScene.instance.FindInstance(spawnedId) : null;
                        if (spawned != null) ZNetScene.instance.Destroy(spawned);
                        far.GetComponent<ZNetView>().ClaimOwnership();
                        farZdo.SetConnection(ZDOExtraData.ConnectionType.None, ZDOID.None);
                        Line("  t2005 every point of this crypt had woken - the farthest one put back to sleep for the check");
                    }
                    // The target is the farthest sleeping point from the door, compared on the
                    // horizontal plane.
                    foreach (CreatureSpawner sp in spawners) sp.m_triggerDistance = 0.01f;
                    Vector3 door = run.p.transform.position;
                    CreatureSpawner target = spawners.Where(s => IsAsleep(s))
                        .OrderByDescending(s => Utils.DistanceXZ(s.transform.position, door)).FirstOrDefault();

                    float oldReach = Dungeons.WalkReach;
                    // Reach is cut to 5 m and the walked history is forgotten, so only this walk
                    // can count. The reach is restored in the finally.
                    Dungeons.WalkReach = 5f;
                    Dungeons.TestForgetWalked();
                    try
                    {
                        if (target == null)
                        {
                            Line("  ! t2005 no sleeping spawn point in the crypt");
                            run.bad++;
                        }
                        else
                        {
                            // A census at the door, a walk to the target, then a second census.
                            Dungeons.TestCleared(box);
                            int unsprung = Dungeons.LastUnsprung;
                            Line($"  t2005 census at the door: spawners {Dungeons.LastSpawners}, living {Dungeons.LastLiving}, unsprung {Dungeons.LastUnsprung}, stopped early: '{Dungeons.LastWhy}'; sleeping points in the box {spawners.Count(IsAsleep)} of {spawners.Count}");
                            Vector3 pointAt = target.transform.position;
                            Vector3 walked = pointAt - door;
                            walked.y = 0f;
                            yield return run.MoveTo(pointAt + Vector3.up * 0.5f, Quaternion.identity, false);
                            Vector3 left = run.p.transform.position - pointAt;
                            left.y = 0f;
                            yield return W(0.5f);
                            Dungeons.TestCleared(box);
                            int unsprungAfter = Dungeons.LastUnsprung;
                            // The point must lie beyond reach from the door and must still be
                            // asleep, the player must end within reach of it, and unsprung must
                            // drop. A 30 m walk ending 0.4 m away should turn 6 into 5.
                            run.Check(walked.magnitude > Dungeons.WalkReach && IsAsleep(target) && left.magnitude < Dungeons.WalkReach && unsprungAfter < unsprung,
                                $"t2005 walked to a spawn point {walked.magnitude:0} m away that never woke (still asleep {IsAsleep(target)}, now {left.magnitude:0.0} m, reach {Dungeons.WalkReach:0} m): unsprung {unsprung} -> {unsprungAfter} (expected fewer)");
                        }
                    }
                    finally
                    {
                        Dungeons.WalkReach = oldReach;
                    }
                    if (hadKey) WorldKeys.Set(dungeonKey); else WorldKeys.Remove(dungeonKey);
                }
            }

            // Returns 1 m above the starting position before god mode is switched off.
            yield return run.MoveTo(start + Vector3.up * 1f, Quaternion.identity, true);
            run.p.SetGodMode(false);
            Clear(run.p);
            // An empty row set drops the levitation and jump rows set earlier.
            SelfTest.Rows(Array.Empty<Mod>());
            // Reports run.bad, which counts failed checks together with the direct increments
            // above.
            SelfTest.Line("  batch1104: " + (run.bad == 0 ? "OK" : run.bad + " problem(s)"));
            SelfTest.Line("  errors: " + SelfTest.ErrStop());
        }
    }
}
