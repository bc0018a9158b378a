/*
 * Runs a chain of in-game checks for one player and logs each result. The checks cover the
 * levitation ray under a temporary roof, the forced lift over open ground, gate-record counts in
 * the registry, max-health edits on a tamed wolf, the sizing of two entrance gates and, inside the
 * nearest crypt, the rune refund of pending renewals and the count of unsprung spawn points. Each
 * check adds what Bad returns to the running count bad, and missing preconditions add one
 * directly. Every test switch it flips is set back in a finally block, so a check that throws
 * still restores it. The player starts and ends near the recorded home.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // A creature spawn point that has never woken: no spawned creature is linked to it.
        private static bool Asleep(CreatureSpawner s)
        {
            ZDO z = s != null ? s.GetComponent<ZNetView>()?.GetZDO() : null;
            return z != null && z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned).IsNone();
        }

        // The gate's dark veil: its thin (0.15 deep) opening panel.
        private static Transform GlowChild(Component gate)
        {
            foreach (Transform c in gate.transform)
                if (c.GetComponent<MeshRenderer>() != null && Mathf.Abs(c.localScale.z - 0.15f) < 0.001f) return c;
            return null;
        }

        // Whether the gate carries the code-made point light an unframed gate gets.
        private static bool HasCodeGlow(Component gate) => gate.transform.Find("glow") != null;

        /// <summary>
        /// As an iterator, the method hands control back at every yield return, so every reading
        /// taken after a yield sees whatever the world did in between.
        /// </summary>
        private static IEnumerator Batch1104Step(Player p)
        {
            // ErrStart opens the capture whose result ErrStop returns in the last log line, so the
            // two calls bracket the whole batch.
            ErrStart();
            // Counts failed checks and also missing preconditions (no wolf, no crypt, no interior,
            // no sleeping point), each of which adds one.
            int bad = 0;
            // Captured before any move, so the closing ArenaAt can put the player back 1 m above
            // the starting spot.
            Vector3 home = p.transform.position;
            p.SetGodMode(true);

            // Both local functions re-read the player's current position at each call, so they
            // measure at the moment of reading; for example, a player at y 32.4 over ground at
            // 30.0 gives a Height of 2.4.
            float Terrain() => ZoneSystem.instance.GetGroundHeight(p.transform.position);
            float Height() => p.transform.position.y - Terrain();

            // --- t2025: under a roof 7 m up, the sky ray's first hit is the roof,
            // while the player's own ray finds the floor.
            var roof = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // On the Default layer the cube is inside every raycast mask used below, so the rays
            // cannot pass through it.
            roof.layer = LayerMask.NameToLayer("Default");
            // The roof is centred 7 m up and is 0.5 m thick, so its underside sits 6.75 m above
            // the player and its top 7.25 m; at 20 m across it covers every ray cast at the
            // player's spot.
            roof.transform.position = p.transform.position + Vector3.up * 7f;
            roof.transform.localScale = new Vector3(20f, 0.5f, 20f);
            yield return W(ArenaBumpsMax);
            var below = p.transform.position;
            // Cast from above, the first hit must be the roof, more than 5 m over the player,
            // while SolidBelow must land between 3 m below and 0.6 m above the feet.
            bool gv = ZoneSystem.instance.GetSolidHeight(below, out float rt, 1000);
            bool under = Levitate.SolidBelow(below, out float flr);
            bad += Ok(gv && rt > below.y + 5f && under
                   && flr <= below.y + 0.6f && flr > below.y - 3f,
                $"t2025 under a roof 7 m up: the sky ray finds {(rt - below.y):0.0} m (the roof), the player's ray finds {(flr - below.y):0.0} m (the floor)");
            // Diagnostic only: it logs the collider and layer that a 2000 m downward ray started
            // 1000 m up meets first, and it never changes bad.
            if (Physics.Raycast(below + Vector3.up * 1000f, Vector3.down, out var dbg, 2000f,
                    LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain")))
            {
                Line($"  t2025 the sky ray's first hit: {dbg.collider.name} "
                     + $"(layer {LayerMask.LayerToName(dbg.collider.gameObject.layer)}) {(dbg.point.y - below.y):0.0} m up");
            }
            // Unity destroys the object only at the end of the frame, which is why the standing
            // measurement waits before it casts.
            UnityEngine.Object.Destroy(roof);
            yield return W(0.2f);
            // This call passes the player's transform and must find the floor within 0.4 m of the
            // feet; the earlier call without it only had to land within the wider -3 to +0.6 m
            // band.
            bool stand = Levitate.SolidBelow(p.transform.position, out float fl, p.transform);
            bad += Ok(stand && Mathf.Abs(fl - p.transform.position.y) < 0.4f,
                $"t2025 standing: the ray with the player's own colliders skipped finds the floor {(fl - p.transform.position.y):0.00} m (expected about 0)");
            roof = null;

            // Back on the arena. Where the sky above the player is not open, the
            // check looks around for a spot where it is, and says so if there is none.
            yield return ToArena(p);
            Clear(p);
            var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            // Sweeps a 0.6 m sphere upward from 0.5 m above the point for 15 m against the solid
            // layers plus vehicle, ignoring triggers, so open sky means nothing solid in roughly
            // the 15.5 m above the point.
            bool ClearSky(Vector3 at) => !Physics.SphereCast(at + Vector3.up * 0.5f, 0.6f, Vector3.up, out _, 15f, mask, QueryTriggerInteraction.Ignore);
            if (!ClearSky(p.transform.position))
            {
                // The same sweep is repeated only to report what blocked it; distance runs from
                // the cast origin, so 0.5 is added back to give the height above the feet.
                Physics.SphereCast(p.transform.position + Vector3.up * 0.5f, 0.6f, Vector3.up, out var up0, 15f, mask, QueryTriggerInteraction.Ignore);
                Line($"  t2025 over the arena: {up0.collider?.name} "
                     + $"(layer {(up0.collider != null ? LayerMask.LayerToName(up0.collider.gameObject.layer) : "-")}) "
                     + $"{(up0.distance + 0.5f):0.0} m up - looking for open sky");
                Vector3 origin = p.transform.position;
                Vector3? open = null;
                // Searches 6 rings 8 m apart in 8 directions 45 degrees apart, nearest ring first,
                // and stops at the first open spot; for example, ring 2 with k 3 is 16 m out at
                // 135 degrees, and the outer ring at 48 m matches the message below.
                for (int ring = 1; ring <= 6 && open == null; ring++)
                {
                    for (int k = 0; k < 8 && open == null; k++)
                    {
                        Vector3 spot = origin + Quaternion.Euler(0f, k * 45f, 0f) * Vector3.forward * (ring * 8f);
                        // Spots where GetGroundHeight returns false are passed over without a sky
                        // test.
                        if (!ZoneSystem.instance.GetGroundHeight(spot, out float gh)) continue;
                        // Ground less than 0.5 m above the water level is never chosen, so the
                        // lift is not measured over water.
                        if (gh < ZoneSystem.instance.m_waterLevel + 0.5f) continue;
                        spot.y = gh;
                        // The sweep starts from the ground height just written into spot, not from
                        // the player's height.
                        if (ClearSky(spot)) open = spot;
                    }
                }
                if (open != null)
                {
                    // Placed 0.2 m above the ground; when no spot is found, the player stays under
                    // the obstacle and the log says so.
                    Encounters.Halls.HallsRun.Place(p, open.Value + Vector3.up * 0.2f);
                    yield return W(1f);
                    Line($"  t2025 open sky at {open.Value}");
                }
                else Line("  ! t2025 no open sky within 48 m - the lift is measured under the obstacle");
            }

            // Forced lift: high, cut low, then with +50% jump.
            float set = Mathf.Max(0.5f, Plugin.LevitateHeight.Value);
            // Forced, Free and ForcedLow are all reset in the finally block along with the rows,
            // even if a reading throws.
            Levitate.Forced = true;
            Levitate.Free = true;
            try
            {
                // One Levitation row; the finally block calls Rows with no rows.
                Rows(new Mod(Stat.Levitation, 1f));
                yield return W(ArenaBumpsMax);
                // The Jump press stays in effect through all three phases and ends with RcRelease
                // in the finally block.
                RcBtn("Jump", true);
                yield return W(3f);
                // Read 3 s after the lift starts; ground heights are kept with each phase for the
                // failure message.
                float liftStuck = Height();
                float gYStuck = Terrain();
                bool activeStuck = Levitate.Active;
                // Expected to hold 0.45 of the configured height, for example 0.9 m when set is
                // 2.0, within 0.6 m.
                Levitate.ForcedLow = true; // cut without changing the score
                yield return W(2.5f);
                float liftLow = Height();
                float gYLow = Terrain();
                Levitate.ForcedLow = false;
                // Adding +50% jump expects 1.5 times set, for example 3.0 m when set is 2.0,
                // within LumShare.
                Rows(new Mod(Stat.Levitation, 1f), new Mod(Stat.JumpPct, 0.5f));
                yield return W(3f);
                float liftHigh = Height();
                float gYHigh = Terrain();
                // With no current progress the stat reads as NaN; this log and the later one never
                // change bad.
                var st = Progress.Current?.Stats;
                float jst = st != null ? st.Get(Stat.JumpPct) : float.NaN;
                Line($"  t2025 +50% jump: JumpPct read {jst:0.000}, lift {Levitate.LastLift:0.00}, "
                     + $"target {Levitate.LastTarget - Levitate.LastGround:0.00} m over the ground, player {liftHigh:0.00} m, "
                     + $"vertical speed {p.m_body.linearVelocity.y:0.00}");
                // The second reading, taken 3 s later, shows whether the height is still drifting,
                // but only liftHigh from before is judged.
                yield return W(3f);
                Line($"  t2025 +50% jump, 3 s later: player {Height():0.00} m (target {Levitate.LastTarget - Levitate.LastGround:0.00})");
                // Active is judged only in the first phase; the low and +50% phases are judged by
                // height alone.
                bad += Ok(activeStuck
                    && Mathf.Abs(liftStuck - set) < 0.7f
                    && Mathf.Abs(liftLow - set * 0.45f) < 0.6f
                    && Mathf.Abs(liftHigh - set * 1.5f) < LumShare,
                    $"t2025 lift over open ground: active {activeStuck}; "
                    + $"high {liftStuck:0.0} m (terrain {gYStuck:0.0}), low {liftLow:0.0} m (terrain {gYLow:0.0}), "
                    + $"+50% jump {liftHigh:0.0} m (terrain {gYHigh:0.0}) (expected about {set:0.0}, {set * 0.45f:0.0}, {set * 1.5f:0.0})");
            }
            finally
            {
                RcRelease();
                Levitate.Forced = false;
                Levitate.ForcedLow = false;
                Levitate.Free = false;
                Rows();
            }

            // --- the world-record registry: its count must match a full walk.
            // Spawn one gate, count again, take it away, count again.
            yield return RcLand(p, 4f);
            // Each pair holds the registry count and the full-walk count, as the message labels
            // them; they must agree every time, rise by one after the spawn and return to the
            // start after the destroy.
            var gateReg0 = Encounters.ZdoRegistry.TestCompare("PoV_HallsGate");
            // Spawned 30 m ahead with rotation 0.
            var gate01 = Encounters.Halls.HallsGate.SpawnAt(p.transform.position + p.transform.forward * 30f, 0f);
            yield return W(0.5f);
            var gateReg1 = Encounters.ZdoRegistry.TestCompare("PoV_HallsGate");
            ZNetScene.instance.Destroy(gate01.gameObject);
            // The longer pause lets the destroyed gate's record leave before the registry is
            // counted again.
            yield return W(1.5f);
            var gateReg2 = Encounters.ZdoRegistry.TestCompare("PoV_HallsGate");
            // Halls runs are checked only for agreement, because this step neither adds nor
            // removes one.
            var runReg = Encounters.ZdoRegistry.TestCompare("PoV_HallMapRun");
            bad += Ok(gateReg0.Item1 == gateReg0.Item2 && gateReg1.Item1 == gateReg1.Item2
                && gateReg1.Item1 == gateReg0.Item1 + 1 && gateReg2.Item1 == gateReg2.Item2 && gateReg2.Item1 == gateReg0.Item1
                && runReg.Item1 == runReg.Item2,
                $"world-record registry: gates {gateReg0.Item1}/{gateReg0.Item2} -> one made {gateReg1.Item1}/{gateReg1.Item2} "
                + $"-> destroyed {gateReg2.Item1}/{gateReg2.Item2}, halls runs {runReg.Item1}/{runReg.Item2} (registry/full walk, expected equal, +1, back)");
            gate01 = null;

            // --- t1752: a tamed wolf, with another mod raising and lowering its
            // max health from GetMaxHealth().
            var wolfPf = ZNetScene.instance.GetPrefab("Wolf");
            // A missing prefab leaves wolf null, which is logged and counted as one problem.
            var wolf = wolfPf != null ? UnityEngine.Object.Instantiate(wolfPf, p.transform.position + p.transform.forward * 4f,
                Quaternion.identity).GetComponent<Character>() : null;
            if (wolf == null) { Line("  ! t1752 no wolf"); bad++; }
            else
            {
                var wai = wolf.GetComponent<MonsterAI>();
                // With the AI off, the wolf stays where it was placed while its health is read.
                if (wai != null) wai.enabled = false;
                wolf.SetTamed(true);
                yield return W(1f);
                float hm0 = wolf.GetMaxHealth();
                float h0 = wolf.GetHealth();
                // TestForeign stays true only across the edits; the finally block clears it before
                // the wolf is destroyed.
                EnemyDifficulty.TestForeign = true;
                try
                {
                    // Each edit reads GetMaxHealth first and then changes it by 200, so a starting
                    // max of 300 must read 500 and then 300 again, with health still above zero.
                    wolf.SetMaxHealth(wolf.GetMaxHealth() + 200f);
                    float hm1 = wolf.GetMaxHealth();
                    wolf.SetMaxHealth(wolf.GetMaxHealth() - 200f);
                    float hm2 = wolf.GetMaxHealth();
                    float h1 = wolf.GetHealth();
                    bad += Ok(Mathf.Abs(hm1 - (hm0 + 200f)) < 0.5f && Mathf.Abs(hm2 - hm0) < 0.5f && h1 > 0f,
                        $"t1752 tamed wolf, a mod's armour on and off from GetMaxHealth(): "
                        + $"max {hm0:0} -> {hm1:0} -> {hm2:0}, health {h0:0} -> {h1:0} (expected {hm0:0} -> {hm0 + 200f:0} -> {hm0:0}, alive)");
                    // In a Unity coroutine, yield return null resumes on the next frame.
                    yield return null;
                    // Control: a number set without a read first.
                    const float own = 500f;
                    // Set without a prior read, logged only; the message notes the mod's own
                    // factor still applies, so the result need not read 500.
                    wolf.SetMaxHealth(own);
                    float bb = wolf.GetMaxHealth();
                    Line($"  t1752 control: a mod's own number {own:0} set without a read becomes {bb:0} (our factor applies as before)");
                }
                finally
                {
                    EnemyDifficulty.TestForeign = false;
                }
                // Reached only when a wolf was made, after TestForeign is cleared.
                ZNetScene.instance.Destroy(wolf.gameObject);
            }
            wolf = null;

            // --- entrance gates: a sized forest-a entrance takes its collider,
            // veil and way out from its @gate and @out; an unsized swamp-a keeps
            // the old fixed sizes and the code glow.
            var e01 = Encounters.Halls.HallsRooms.Get(
                Encounters.Halls.HallsRooms.Kind.Entrance, Encounters.Halls.Theme.Forest,
                Encounters.Halls.Trial.Watch, 'a');
            // A gate width of 0.1 or less means the forest-a entrance has no sized @gate; the
            // whole block is then skipped and nothing is counted.
            if (e01.SizeOf("gate", 0).x <= 0.1f)
            {
                Line("  entrance check skipped: halls-entrance-forest-a has no sized @gate yet (the new entrances are not merged)");
            }
            else
            {
                // Anchor falls back to the given default when the entrance has no such anchor;
                // @out defaults to 3.2 m behind.
                var gateFore = e01.Anchor("gate", Vector3.zero);
                var gateScaleFore = e01.SizeOf("gate", 0);
                var outFore = e01.Anchor("out", new Vector3(0f, 0f, -3.2f));
                // The collider is the gate size plus 0.8 on width and height, with depth the
                // larger of ArenaFlat and the gate's depth; for example, a 2.4 by 3.0 gate wants
                // 3.2 by 3.8.
                var wantCol = new Vector3(gateScaleFore.x + 0.8f, gateScaleFore.y + 0.8f,
                    Mathf.Max(ArenaFlat, gateScaleFore.z));
                var wantVeil = new Vector3(gateScaleFore.x, gateScaleFore.y, 0.15f);
                Vector3 near1 = p.transform.position + p.transform.forward * GbClear;
                // The forest gate is turned 30 degrees and the swamp gate sits 14 m to the side,
                // so the two do not overlap; size and position are compared in local space.
                gate01 = Encounters.Halls.HallsGate.SpawnAt(near1, 30f);
                gate01.Setup(Encounters.Halls.Theme.Forest, 0, "selftest-gate-new");
                var gate02 = Encounters.Halls.HallsGate.SpawnAt(near1 + p.transform.right * 14f, 0f);
                gate02.Setup(Encounters.Halls.Theme.Swamp, 0, "selftest-gate-old");
                yield return W(0.5f);
                var box01 = gate01.GetComponent<BoxCollider>();
                var box02 = gate02.GetComponent<BoxCollider>();
                var c01 = GlowChild(gate01);
                var c02 = GlowChild(gate02);
                bad += Ok(box01 != null && (box01.size - wantCol).magnitude < 0.01f
                    && (box01.center - gateFore).magnitude < 0.01f
                    && c01 != null && (c01.localScale - wantVeil).magnitude < 0.01f
                    && (c01.localPosition - gateFore).magnitude < 0.01f
                    && !HasCodeGlow(gate01),
                    $"entrance forest-a (@gate {gateScaleFore.x} x {gateScaleFore.y} at {gateFore}): "
                    + $"collider {box01?.size} at {box01?.center}, veil {c01?.localScale} at {c01?.localPosition}, "
                    + $"code glow {HasCodeGlow(gate01)} (expected {wantCol} and {wantVeil} at {gateFore}, no glow)");
                // Once swamp-a has a sized @gate, the fixed-size path can no longer be reached, so
                // it is logged instead of judged.
                if (Encounters.Halls.HallsRooms.Get(Encounters.Halls.HallsRooms.Kind.Entrance,
                    Encounters.Halls.Theme.Swamp, Encounters.Halls.Trial.Watch, 'a').SizeOf("gate", 0).x > 0.1f)
                {
                    Line("  entrance swamp-a is sized now: the old path is not checked");
                }
                else
                {
                    bad += Ok(box02 != null && (box02.size - new Vector3(3.2f, 3.4f, ArenaFlat)).magnitude < 0.01f
                        && c02 != null && (c02.localScale - new Vector3(2.4f, 2.8f, 0.15f)).magnitude < 0.01f
                        && HasCodeGlow(gate02),
                        $"entrance swamp-a (old, no size): collider {box02?.size}, veil {c02?.localScale}, "
                        + $"code glow {HasCodeGlow(gate02)} (expected 3.2x3.4x1.2, 2.4x2.8, True)");
                }

                // The way out is stamped from the entrance's @out.
                var fz = gate01.GetComponent<ZNetView>().GetZDO();
                // OutsideOf must match the stored position plus the stored rotation applied to
                // @out lifted by ArenaBumpsMax, so the 30 degree turn of the forest gate also
                // turns the way out.
                var outPos = Encounters.Halls.HallsGate.OutsideOf(fz);
                var outWorld = fz.GetPosition() + fz.GetRotation() * (outFore + Vector3.up * ArenaBumpsMax);
                bad += Ok((outPos - outWorld).magnitude < 0.01f,
                    $"the way out of forest-a: @out {outFore} + 0.3 up ({(outPos - outWorld).magnitude:0.000} m off)");
                ZNetScene.instance.Destroy(gate01.gameObject);
                ZNetScene.instance.Destroy(gate02.gameObject);
                gate01 = null; gate02 = null;
            }

            // --- crypt checks: go to the nearest crypt and into its interior.
            ZoneSystem.LocationInstance crypt = default(ZoneSystem.LocationInstance);
            // Among the four crypt prefabs, the one nearest on the ground plane wins, and a tie
            // keeps the first one met.
            float nearest = float.MaxValue;
            bool found = false;
            foreach (var li in ZoneSystem.instance.m_locationInstances.Values)
            {
                string prefab = li.m_location?.m_prefabName ?? "";
                if (prefab == "Crypt2" || prefab == "Crypt3" || prefab == "Crypt4" || prefab == "SunkenCrypt4")
                {
                    float dist = Utils.DistanceXZ(li.m_position, p.transform.position);
                    if (dist < nearest)
                    {
                        nearest = dist;
                        crypt = li;
                        found = true;
                    }
                }
            }
            if (!found)
            {
                Line("  ! no crypt in this world");
                bad++;
            }
            else
            {
                // Lands 2 m above the location's origin.
                p.TeleportTo(crypt.m_position + Vector3.up * 2f, Quaternion.identity, true);
                // Polls for at most 80 rounds until the teleport ends and an interior is found at
                // the crypt's position.
                for (int i = 0; i < 80 && (p.IsTeleporting() || Dungeons.InteriorOf(crypt.m_position, out _, out _) == null); i++)
                    yield return W(0.5f);
                // box and cryptKey from this call bound every later containment test and key
                // operation.
                var dg = Dungeons.InteriorOf(crypt.m_position, out Bounds box, out string cryptKey);
                if (dg == null)
                {
                    Line("  ! crypt interior not found");
                    bad++;
                }
                else
                {
                    var dgZdo = dg.m_nview.GetZDO();
                    // The dungeon record is claimed before its renewal keys are written below.
                    dg.m_nview.ClaimOwnership();
                    foreach (var sp in UnityEngine.Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None))
                    {
                        // Every spawner inside the box gets a trigger distance of 0.01, so
                        // standing near it does not reach its trigger range.
                        if (sp != null && box.Contains(sp.transform.position)) sp.m_triggerDistance = 0.01f;
                    }

                    // --- t2041: a renewal request the dungeon never takes up gives
                    // the rune back; one the dungeon recorded as done does not; one
                    // still renewing at the deadline waits for the lease to end.
                    float keptWait = DungeonReawaken.Wait;
                    // Shortened to 2 for the three renewal cases and restored in the finally
                    // block.
                    DungeonReawaken.Wait = 2f;
                    try
                    {
                        var pendPf = ObjectDB.instance.GetItemPrefab("PT_GreatRuneOfAwakening");
                        var pendName = pendPf.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                        // The baseline count of runes in the bag, used by both refund cases and by
                        // the cleanup.
                        int bag0 = p.GetInventory().CountItems(pendName);
                        // Both keys are cleared so the first request sees no lease and no done
                        // record.
                        dgZdo.Set("pt.dungeon.renew-until", 0f);
                        dgZdo.Set("pt.dungeon.renew-done", "");

                        // No answer: the request ends and the rune comes back.
                        int idMiss = DungeonReawaken.TestPend(p, dgZdo.m_uid, Template("PT_GreatRuneOfAwakening"), "selftest-lost");
                        // Polls for at most 20 rounds until the request stops pending.
                        for (int i = 0; i < 20 && DungeonReawaken.TestPending(idMiss); i++) yield return W(0.5f);
                        int histLoss = p.GetInventory().CountItems(pendName);
                        bad += Ok(!DungeonReawaken.TestPending(idMiss) && histLoss == bag0 + 1,
                            $"t2041 no answer: the request ends and the rune comes back (bag {bag0} -> {histLoss}, expected +1)");

                        // Recorded as done: no rune back.
                        dgZdo.Set("pt.dungeon.renew-done", "selftest-done");
                        // The done record carries the same tag this request is made with, so when
                        // it ends, the rune count must stay as it was.
                        int idDone = DungeonReawaken.TestPend(p, dgZdo.m_uid, Template("PT_GreatRuneOfAwakening"), "selftest-done");
                        for (int i = 0; i < 20 && DungeonReawaken.TestPending(idDone); i++) yield return W(0.5f);
                        int histDone = p.GetInventory().CountItems(pendName);
                        bad += Ok(!DungeonReawaken.TestPending(idDone) && histDone == histLoss,
                            $"t2041 no answer, but the dungeon recorded this request as done: no rune back (bag {histLoss} -> {histDone}, expected same)");

                        // Still renewing at the deadline: the request waits out the lease.
                        dgZdo.Set("pt.dungeon.renew-until", (float)ZNet.instance.GetTimeSeconds() + 6f);
                        // The lease ends 6 s from now while Wait is 2, so 4 s after the request it
                        // must still be pending and must end only once the lease has passed.
                        dgZdo.Set("pt.dungeon.renew-done", "");
                        int idTaken = DungeonReawaken.TestPend(p, dgZdo.m_uid, Template("PT_GreatRuneOfAwakening"), "selftest-busy");
                        yield return W(4f);
                        bool heldOnBusy = DungeonReawaken.TestPending(idTaken);
                        for (int i = 0; i < 40 && DungeonReawaken.TestPending(idTaken); i++) yield return W(0.5f);
                        bad += Ok(heldOnBusy && !DungeonReawaken.TestPending(idTaken),
                            $"t2041 still renewing at the deadline: waits (held {heldOnBusy}), then gives the rune back once the lease ends");

                        // Removes only what was gained since bag0; for example, a bag that held 3
                        // and now holds 5 loses 2.
                        p.GetInventory().RemoveItem(pendName, p.GetInventory().CountItems(pendName) - bag0);
                        pendPf = null; pendName = null;
                    }
                    finally
                    {
                        // Restores Wait and clears both keys, even when a case throws.
                        DungeonReawaken.Wait = keptWait;
                        dgZdo.Set("pt.dungeon.renew-until", 0f);
                        dgZdo.Set("pt.dungeon.renew-done", "");
                    }

                    // Whether the crypt's key was held is recorded, and a held key is removed
                    // before the spawn checks.
                    bool keyHeld = WorldKeys.Has(cryptKey);
                    if (keyHeld) WorldKeys.Remove(cryptKey);

                    // Step out onto the crypt's portal and take away the crypt's spawn areas.
                    var exitPortal = UnityEngine.Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None)
                        .FirstOrDefault(t => t != null && box.Contains(t.transform.position));
                    // With no portal inside the box, the player stays where the teleport put them.
                    if (exitPortal != null)
                    {
                        yield return ArenaAt(exitPortal.transform.position + exitPortal.transform.forward * 1.5f + Vector3.up * ArenaBumpsMax,
                            exitPortal.transform.rotation, false);
                    }
                    // Spawn areas inside the box are destroyed before the spawn points are listed.
                    foreach (var area in UnityEngine.Object.FindObjectsByType<SpawnArea>(FindObjectsSortMode.None))
                    {
                        if (area != null && box.Contains(area.transform.position))
                            ZNetScene.instance.Destroy(area.gameObject);
                    }
                    yield return W(0.5f);

                    // --- t2005: walking up to a spawn point that never woke counts
                    // it as sprung. At least one point must still be asleep; if
                    // none is, the farthest one is put back to sleep.
                    var inside0 = UnityEngine.Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None)
                        .Where(s => s != null && box.Contains(s.transform.position)).ToList();
                    // When no listed point is asleep, the one farthest on the ground plane has its
                    // Spawned link cleared, and its linked instance is destroyed if it is loaded.
                    if (!inside0.Any(s => Asleep(s)) && inside0.Count > 0)
                    {
                        Vector3 door0 = p.transform.position;
                        var farOne = inside0.OrderByDescending(s =>
                        { var d = s.transform.position - door0; d.y = 0f; return d.sqrMagnitude; }).First();
                        var fv0 = farOne.GetComponent<ZNetView>().GetZDO();
                        var fid = fv0.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
                        var heirs = !fid.IsNone() ? ZNetScene.instance.FindInstance(fid) : null;
                        if (heirs != null) ZNetScene.instance.Destroy(heirs);
                        // The spawner's record is claimed before its link is rewritten.
                        farOne.GetComponent<ZNetView>().ClaimOwnership();
                        fv0.SetConnection(ZDOExtraData.ConnectionType.None, ZDOID.None);
                        Line("  t2005 every point of this crypt had woken - the farthest one put back to sleep for the check");
                    }
                    foreach (var sp in inside0)
                    {
                        // Applied again to the listed points after the re-sleep step.
                        sp.m_triggerDistance = 0.01f;
                    }
                    Vector3 door = p.transform.position;
                    // Squared ground distance orders the same as distance, so this picks the
                    // farthest sleeping point without a square root.
                    var far = inside0
                        .Where(s => Asleep(s))
                        .OrderByDescending(s => { var d = s.transform.position - door; d.y = 0f; return d.sqrMagnitude; })
                        .FirstOrDefault();
                    float keptReach = Dungeons.WalkReach;
                    // WalkReach is 5 for the walk, and the walked memory is forgotten both before
                    // and after, so earlier walks do not count.
                    Dungeons.WalkReach = 5f;
                    Dungeons.TestForgetWalked();
                    try
                    {
                        if (far == null)
                        {
                            Line("  ! t2005 no sleeping spawn point in the crypt");
                            bad++;
                        }
                        else
                        {
                            // The first census at the door gives the baseline unsprung count.
                            Dungeons.TestCleared(box);
                            int atDoor = Dungeons.LastUnsprung;
                            Line($"  t2005 census at the door: spawners {Dungeons.LastSpawners}, living {Dungeons.LastLiving}, "
                                 + $"unsprung {Dungeons.LastUnsprung}, stopped early: '{Dungeons.LastWhy}'; "
                                 + $"sleeping points in the box {inside0.Count(Asleep)} of {inside0.Count}");
                            Vector3 pos = far.transform.position;
                            Vector3 offset = pos - door;
                            offset.y = 0f;
                            // Placed 0.5 m above the point itself, so the remaining ground
                            // distance should be well inside the reach.
                            yield return ArenaAt(pos + Vector3.up * 0.5f, Quaternion.identity, false);
                            Vector3 gone = p.transform.position - pos;
                            gone.y = 0f;
                            yield return W(0.5f);
                            Dungeons.TestCleared(box);
                            int afterWalk = Dungeons.LastUnsprung;
                            // The point must start beyond the reach, stay asleep, end within it
                            // and lower the unsprung count; for example, 23 m away, ending 0.4 m
                            // off with a reach of 5, the count drops from 4 to 3.
                            bad += Ok(offset.magnitude > Dungeons.WalkReach
                                && Asleep(far) && gone.magnitude < Dungeons.WalkReach
                                && afterWalk < atDoor,
                                $"t2005 walked to a spawn point {offset.magnitude:0} m away that never woke "
                                + $"(still asleep {Asleep(far)}, now {gone.magnitude:0.0} m, reach {Dungeons.WalkReach:0} m): "
                                + $"unsprung {atDoor} -> {afterWalk} (expected fewer)");
                        }
                    }
                    finally
                    {
                        Dungeons.WalkReach = keptReach;
                        Dungeons.TestForgetWalked();
                    }
                    if (keyHeld) WorldKeys.Set(cryptKey); else WorldKeys.Remove(cryptKey);
                }
            }

            // Put back where it stood.
            yield return ArenaAt(home + Vector3.up * 1f, Quaternion.identity, true);
            p.SetGodMode(false);
            Clear(p);
            Rows();
            // Reports OK only when no check or missing precondition added to bad.
            Line("  batch1104: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
