/*
 * Runs an in-game test, as Unity coroutines, of where hall entrances get seated. HallsSeatStep
 * finds up to three terrain spots near the player and runs SeatCase on each. Each case spawns an
 * entrance the older way, inspects it and checks it in place, then lets the placement rule seat
 * one and measures it with SeatMeasure. HallsSeatStep then runs SeatGen twice: it registers a site
 * in a zone that has not been generated and walks there until the zone appears with its entrance.
 * Every spawned object and registered zone is appended to lists owned by HallsSeatStep, whose
 * finally block wipes them and restores the environment; ErrStart at the top pairs with ErrStop
 * there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    /// <summary>
    /// Self-test steps for the placement of hall entrances.
    /// </summary>
    public static partial class SelfTest
    {
        /// <summary>
        /// Drives the whole test: it sets up the environment, runs the three terrain cases and the
        /// two generated-zone cases in sequence, and always cleans up in finally.
        /// </summary>
        private static IEnumerator HallsSeatStep(Player p)
        {
            ErrStart(); acBad = 0; Clear(p); p.SetGodMode(true);
            EnvMan em = EnvMan.instance;
            // The previous debug time settings are saved here and put back in finally; when EnvMan
            // is missing nothing is changed, so nothing is restored.
            bool dbgWas = em != null && em.m_debugTimeOfDay;
            float timeWas = em != null ? em.m_debugTime : 0.5f;
            // Pins the time of day and forces an environment so every case runs under the same
            // conditions.
            if (em != null) { em.m_debugTimeOfDay = true; em.m_debugTime = 0.5f; em.SetForceEnvironment("Clear"); }
            // Both lists are filled by the child coroutines, so the finally block can clean up
            // after a case that stopped part-way.
            List<GameObject> made = new List<GameObject>();
            List<Vector2s> sitesAdded = new List<Vector2s>();
            try
            {
                Vector3 home = p.transform.position;
                // The three searches differ only in biome and the two numbers passed; any spot may
                // be missing, and a missing one just skips its case.
                Vector3? mountain = SeatFind(home, Heightmap.Biome.Mountain, 6f, 16f);
                Vector3? hill = SeatFind(home, Heightmap.Biome.BlackForest, 3.5f, 8f);
                Vector3? forest = SeatFind(home, Heightmap.Biome.BlackForest, 0f, 2.5f);
                Line("  spots: mountain slope " + (mountain?.ToString("F0") ?? "none")
                    + ", forest hillside " + (hill?.ToString("F0") ?? "none") + ", forest floor " + (forest?.ToString("F0") ?? "none"));
                // Only the forest-floor case passes true for the boulder flag, which makes
                // SeatCase move its site onto a nearby rock.
                if (mountain.HasValue) yield return SeatCase(p, "mountain", mountain.Value, Heightmap.Biome.Mountain, false, made);
                if (forest.HasValue) yield return SeatCase(p, "boulder", forest.Value, Heightmap.Biome.BlackForest, true, made);
                if (hill.HasValue) yield return SeatCase(p, "hillside", hill.Value, Heightmap.Biome.BlackForest, false, made);
                Ac(mountain.HasValue && forest.HasValue && hill.HasValue, "the three hard spots were found");
                // The crypt-replacing zone (true) runs before the plain mountain zone (false).
                yield return SeatGen(p, home, true, made, sitesAdded);
                yield return SeatGen(p, home, false, made, sitesAdded);
            }
            finally
            {
                // Unity's null check also skips objects already destroyed, since SeatCase and
                // SeatWipe usually remove the gates themselves before this point.
                foreach (GameObject o in made) if (o != null) SeatWipe(o);
                foreach (Vector2s s in sitesAdded)
                {
                    // Applies the same per-zone reset that SeatCase performs after each case.
                    // Zones registered by SeatGen get it only here.
                    Encounters.Halls.HallsGate.TestForget(s); WorldKeys.Set(Encounters.Halls.HallsGate.TestKey(s) + " ");
                    Encounters.Pins.Note(Encounters.Pins.Kind.Halls, Encounters.Halls.HallsGate.TestKey(s), Vector3.zero, 0f, "", false, true, Encounters.Pins.Overlay.None, false);
                }
                if (em != null) { em.m_debugTimeOfDay = dbgWas; em.m_debugTime = timeWas; em.SetForceEnvironment(""); }
                Line("  hallsseat: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }
        /// <summary>Destroys a seated entrance and the pads under it.</summary>
        private static void SeatWipe(GameObject gate)
        {
            // A null gate does nothing.
            if (gate == null) return;
            Vector3 at = gate.transform.position;
            foreach (string f in new[] { "PoV_HallsPad", "PoV_HallsPadEdge" })
                foreach (ZDO z in SeatZdos(f)) if (Encounters.Halls.HallsRooms.Flat(z.GetPosition(), at) < 14f) SeatKill(z);
            ZNetView v = gate.GetComponent<ZNetView>();
            // Ownership is claimed before the scene destroys the gate. An invalid view leaves the
            // gate object in place.
            if (v != null && v.IsValid()) { v.ClaimOwnership(); ZNetScene.instance.Destroy(gate); }
        }
        /// <summary>A ZDO with no instance in the scene is destroyed through ZDOMan.</summary>
        private static void SeatKill(ZDO z)
        {
            // A live instance is destroyed through the scene. Otherwise the ZDO is first given to
            // this session if it is not the owner, then destroyed directly.
            ZNetView v = ZNetScene.instance.FindInstance(z);
            if (v != null) { v.ClaimOwnership(); ZNetScene.instance.Destroy(v.gameObject); return; }
            if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }
        /// <summary>The fitness of one placed entrance, walked around rather than seen in a picture.</summary>
        private static void SeatMeasure(string name, GameObject gate)
        {
            Transform t = gate.transform;
            ZoneSystem zs = ZoneSystem.instance;
            // G maps a local offset (lx to the side, lz along the gate's facing, negative being in
            // front of the door) into world space and returns the ground height there, or NaN when
            // none is found.
            float G(float lx, float lz) { Vector3 w = t.position + t.rotation * new Vector3(lx, 0f, lz); return zs.GetGroundHeight(w, out float x) ? x : float.NaN; }
            // On the bench, two metres before the door, five out in front, and the paved path.
            float level = 0f;
            // Seven sample points. The result is the worst absolute height difference from the
            // gate's floor, with NaN samples skipped; e.g. ground 0.3 m below the floor at (0, -5)
            // and 0.1 m elsewhere gives 0.3, which passes.
            foreach ((float lx, float lz) in new[] { (0f, -1f), (0f, -2.4f), (0f, -5f), (-2f, -4f), (2f, -4f), (-1.5f, -7f), (1.5f, -7f) })
            { float d = Mathf.Abs(G(lx, lz) - t.position.y); if (!float.IsNaN(d)) level = Mathf.Max(level, d); }
            Ac(level < 0.45f, string.Format("{0}: the ground at the door and on the paved path is level with the floor (worst {1:0.00} m)", name, level));
            // Walked in metre steps past the paved path: the steepest step of the approach.
            float steep = 0f, prev = G(0f, -7.5f);
            // Takes eight one-metre steps from -7.5 out to -15.5 and keeps the largest height
            // change between neighbouring samples.
            for (int i = 1; i <= 8; i++) { float g = G(0f, -7.5f - i); steep = Mathf.Max(steep, Mathf.Abs(g - prev)); prev = g; }
            Ac(steep < 1f, string.Format("{0}: the approach is walkable (steepest metre {1:0.00} m)", name, steep));
            // Whether a player can stand ten metres before the door, and at the way out.
            Vector3 outside = Encounters.Halls.HallsGate.OutsideOf(gate.GetComponent<ZNetView>().GetZDO());
            // The far point sits 10 m in front of the door, 5 cm above the sampled ground.
            Vector3 far = t.position + t.rotation * new Vector3(0f, 0f, -10f);
            far.y = G(0f, -10f) + 0.05f;
            // Standability at the way out only appears in the message text; only the far point
            // decides the check.
            bool standable = Encounters.Encounter.Standable(outside + Vector3.down * 0.25f);
            Ac(Encounters.Encounter.Standable(far), string.Format("{0}: a player can stand 10 m before the door and walk away (at the way out: {1})", name, standable));
            // Nothing wild in the corridor or right in front of it.
            Quaternion inv = Quaternion.Inverse(t.rotation);
            int blocking = 0;
            List<ZDO> all = new List<ZDO>();
            // Collects ZDOs around the gate's zone, then keeps only wild prefabs.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(t.position), new SimulationDistance(1, 0, false), all, null);
            foreach (ZDO z in all)
            {
                if (z == null || !z.IsValid() || !Encounters.Halls.HallsSeat.IsWild(z.GetPrefab())) continue;
                // Rotates each position into the gate's frame. The corridor box is 6 m wide and
                // runs from 1 m behind the door plane to 12 m in front: a rock at local (2, -8)
                // counts, one at (4, -8) does not.
                Vector3 rel = inv * (z.GetPosition() - t.position);
                if (Mathf.Abs(rel.x) <= 3f && rel.z <= 1f && rel.z >= -12f) blocking++;
            }
            Ac(blocking == 0, string.Format("{0}: no tree or rock in the corridor or right in front ({1})", name, blocking));
            // And what the check for older entrances says about this placement.
            Ac(Encounters.Halls.HallsSeat.Inspect(t.position, t.eulerAngles.y, out Encounters.Halls.HallsSeat.Spot spot, out string why) == 4,
                name + ": the check for older entrances finds nothing wrong with it (" + (why.Length > 0 ? why : "fine") + ")");
        }
        /// <summary>
        /// Tests one terrain spot. It compares an entrance set the older way, checked in place,
        /// against one placed by the rule, and adds every spawned gate to made.
        /// </summary>
        private static IEnumerator SeatCase(Player p, string name, Vector3 site, Heightmap.Biome biome, bool boulder, List<GameObject> made)
        {
            Line($"  -- {name} ({biome}) at {site:F0}");
            // The player is moved 20 m along world -z from the site before anything is spawned.
            yield return SeatGo(p, site + new Vector3(0f, 0f, -20f));
            ZoneSystem zs = ZoneSystem.instance;
            // On a boulder: the nearest rock, and a second one more than 30 m from it for the rule.
            Vector3? ruleSite = null;
            if (boulder)
            {
                List<ZDO> all = new List<ZDO>();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(site), new SimulationDistance(1, 0, false), all, null);
                // The nearest wild ZDO whose prefab name contains "rock" becomes the site. Without
                // one, the site stays on the forest floor.
                ZDO rock = all.Where(z => z != null && z.IsValid() && Encounters.Halls.HallsSeat.IsWild(z.GetPrefab())
                    && (ZNetScene.instance.GetPrefab(z.GetPrefab())?.name ?? "").ToLowerInvariant().Contains("rock"))
                    .OrderBy(z => Encounters.Halls.HallsRooms.Flat(z.GetPosition(), site)).FirstOrDefault();
                if (rock != null) { site = rock.GetPosition(); Line($"    on the boulder {ZNetScene.instance.GetPrefab(rock.GetPrefab()).name} at {site:F0}"); }
                else Line("    ! no boulder near - the forest floor itself");
                // The rule gets a second rock more than 30 m from the first, so the rule's
                // placement is not on the same boulder. It stays null when there is no first rock.
                ZDO bench = rock == null ? null : all.Where(z => z != null && z.IsValid() && Encounters.Halls.HallsSeat.IsWild(z.GetPrefab())
                    && (ZNetScene.instance.GetPrefab(z.GetPrefab())?.name ?? "").ToLowerInvariant().Contains("rock")
                    && Encounters.Halls.HallsRooms.Flat(z.GetPosition(), site) > 30f).OrderBy(z => Encounters.Halls.HallsRooms.Flat(z.GetPosition(), site)).FirstOrDefault();
                if (bench != null) { ruleSite = bench.GetPosition(); Line($"    the rule's boulder {ZNetScene.instance.GetPrefab(bench.GetPrefab()).name} at {ruleSite:F0}"); }
            }
            Vector2s zone = ZoneSystem.GetZone(site);
            // Snaps the site to ground height when the zone reports one; otherwise the site's own
            // y is kept.
            var g = site; if (zs.GetGroundHeight(g, out float gy)) g.y = gy;
            // A yaw derived from the zone in 22.5° steps. C#'s % keeps the sign, so negatives are
            // wrapped: zone (2,-5) gives 19 % 16 = 3, 67.5°; zone (-3,1) gives -100 % 16 = -4,
            // -90°, then 270°.
            float oldYaw = (zone.x * 37 + zone.y * 11) % 16 * 22.5f; if (oldYaw < 0) oldYaw += 360f;
            // An entrance set the older way, photographed and inspected, then checked in place.
            var old = Encounters.Halls.HallsGate.SpawnAt(g, oldYaw);
            made.Add(old.gameObject);
            old.Setup(Encounters.Halls.HallsDefs.ThemeOf(biome), 0, "t-old-" + name);
            yield return W(2.5f);
            yield return SeatShot(p, old.transform, name + "-old");
            ZDO zo = old.GetComponent<ZNetView>().GetZDO();
            Vector3 oldAt = zo.GetPosition();
            // From the message below: 4 means fine, 2 broken but repairable, anything else broken
            // and left.
            int stale = Encounters.Halls.HallsSeat.Inspect(oldAt, oldYaw, out Encounters.Halls.HallsSeat.Spot oldSpot, out string oldWhy);
            Line($"    old placement: {(stale == 4 ? "fine" : (stale == 2 ? "broken, repairable" : "broken, left"))} - {oldWhy}; {oldSpot}");
            old.Setup(Encounters.Halls.HallsDefs.ThemeOf(biome), 0, (zone.x + 4000) + "_" + (zone.y + 4000));
            // CheckStanding is expected to write a nonzero h.gseat, and to not move the entrance
            // by more than 1 cm (squared tolerance 0.0001).
            Encounters.Halls.HallsSeat.CheckStanding(new List<ZDO> { zo });
            int sg = zo.GetInt("h.gseat", 0);
            Ac(sg != 0, $"{name}: the older entrance was checked once in place (seat {sg})");
            Ac((zo.GetPosition() - oldAt).sqrMagnitude < 0.0001f, name + ": and never moved");
            // Seat 2 is the repaired outcome, which must have at least three pads at the old
            // position.
            if (sg == 2)
            {
                Ac(SeatPads(oldAt) >= 3, $"{name}: its pad was laid at its own height ({SeatPads(oldAt)} modifiers)");
                yield return W(3f);
                yield return SeatShot(p, old.transform, name + "-repaired");
            }
            // The old entrance is removed before the rule runs, so the rule does not see it.
            SeatWipe(old.gameObject);
            yield return W(2f);
            // The rule runs on the second boulder when one was found.
            if (ruleSite.HasValue) { site = ruleSite.Value; zone = ZoneSystem.GetZone(site); }
            var (go, s) = Encounters.Halls.HallsGate.TestPlace(site, biome, zone, 15f);
            Ac(go != null, $"{name}: the rule found a spot: {s}");
            // On failure nothing was spawned by the rule, so there is nothing extra to wipe.
            if (go == null) yield break;
            made.Add(go);
            // A rule placement must carry seat 1, unlike the repaired value 2 above.
            Ac(go.GetComponent<ZNetView>().GetZDO().GetInt("h.gseat", 0) == 1 && SeatPads(go.transform.position) >= 3,
                $"{name}: seated with its pad ({SeatPads(go.transform.position)} modifiers)");
            string key = Encounters.Halls.HallsGate.TestKey(zone);
            // The stored record must start with the gate's rounded x and z: a gate at (123.6, 40,
            // -87.2) needs a value starting "124_-87_".
            Ac(WorldKeys.Get(key, out string stored) && stored.StartsWith(Mathf.RoundToInt(go.transform.position.x) + "_" + Mathf.RoundToInt(go.transform.position.z) + "_"),
                name + ": the map record points at the entrance itself (" + stored + ")");
            yield return W(3.5f);
            SeatMeasure(name, go);
            yield return SeatShot(p, go.transform, name + "-fitted");
            yield return SeatShot(p, go.transform, name + "-fitted-side", 11f, 13f);
            SeatWipe(go);    // purged, so the next case starts from nothing
            // The case's zone is not in sitesAdded, so this reset and pin note are the only
            // cleanup of its record.
            WorldKeys.Set(key + " ");
            Encounters.Pins.Note(Encounters.Pins.Kind.Halls, key, Vector3.zero, 0f, "", false, true, Encounters.Pins.Overlay.None, false);
            yield return W(1f);
        }
        /// <summary>Registers a site in a zone not generated yet, walks there so the game generates
        /// the zone, and measures the entrance that came with it.</summary>
        private static IEnumerator SeatGen(Player p, Vector3 home, bool replace, List<GameObject> made, List<Vector2s> added)
        {
            ZoneSystem zs = ZoneSystem.instance;
            WorldGenerator wg = WorldGenerator.instance;
            string name = replace ? "gen-crypt" : "gen-mountain";
            Vector2s zone = default; Vector3 at = Vector3.zero;
            bool found = false;
            // Picks the nearest unplaced instance of one of four location prefabs that is at least
            // 500 m away and whose own zone and eight neighbours are all ungenerated.
            if (replace)
            {
                string[] ids = { "Crypt2", "Crypt3", "Crypt4", "TrollCave02" };
                foreach (var kv in zs.m_locationInstances.OrderBy(k => Encounters.Halls.HallsRooms.Flat(k.Value.m_position, home)))
                {
                    ZoneSystem.LocationInstance li = kv.Value;
                    if (li.m_placed || zs.IsZoneGenerated(kv.Key) || li.m_location == null || !ids.Contains(li.m_location.m_prefabName)) continue;
                    if (Encounters.Halls.HallsRooms.Flat(li.m_position, home) < 500f) continue;
                    bool clear = true;
                    for (int i = -1; i <= 1 && clear; i++) for (int j = -1; j <= 1 && clear; j++)
                        if (zs.IsZoneGenerated(new Vector2s((short)(kv.Key.x + i), (short)(kv.Key.y + j)))) clear = false;
                    if (!clear) continue;
                    zone = kv.Key; at = li.m_position; found = true;
                    Line($"  -- {name}: {li.m_location.m_prefabName} in zone {zone.x},{zone.y} at {at:F0}");
                    // Instances are sorted by distance, so the first match is the nearest.
                    break;
                }
            }
            else
            {
                // Probes rings from 600 m in 64 m steps (85 rings, the last at 5976 m), each in 48
                // directions 7.5° apart, stopping at the first match.
                for (float r = 600f; r < 6000f && !found; r += 64f)
                    for (int i = 0; i < 48 && !found; i++)
                    {
                        float a = i * Mathf.PI / 24f;
                        Vector2s z = ZoneSystem.GetZone(home + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
                        Vector3 zp = ZoneSystem.GetZonePos(z);
                        // Rejects generated zones, zones holding a location instance, and zones
                        // whose centre is not Mountain.
                        if (zs.IsZoneGenerated(z) || zs.m_locationInstances.ContainsKey(z) || wg.GetBiome(zp) != Heightmap.Biome.Mountain) continue;
                        float lo = wg.GetHeight(zp.x, zp.z), hi = lo;
                        for (int k = 0; k < 8; k++)
                        {
                            float h = k * Mathf.PI / 4f;
                            float g = wg.GetHeight(zp.x + Mathf.Cos(h) * 16f, zp.z + Mathf.Sin(h) * 16f);
                            lo = Mathf.Min(lo, g); hi = Mathf.Max(hi, g);
                        }
                        // The centre plus eight points on a 16 m circle must span at least 8 m of
                        // height, with the lowest at least 5 m above water; e.g. heights 40 to 46
                        // are rejected.
                        if (hi - lo < 8f || lo < zs.m_waterLevel + 5f) continue;
                        zone = z; at = zp; found = true;
                        Line($"  -- {name}: zone {zone.x},{zone.y} at {at:F0}, {hi - lo:0} m of height across 32 m");
                    }
            }
            Ac(found, name + ": a zone not made yet was found");
            if (!found) yield break;
            // The site is registered before the player approaches, so the zone's generation can
            // include it. The zone is recorded for the finally cleanup.
            Encounters.Halls.HallsGate.TestAddSite(zone, replace ? Heightmap.Biome.BlackForest : Heightmap.Biome.Mountain, replace);
            added.Add(zone);
            yield return SeatGo(p, at + new Vector3(0f, 0f, -28f));
            // Polls up to 60 times in 0.5 steps, stopping as soon as the zone is generated.
            for (float t = 0f; t < 30f && !zs.IsZoneGenerated(zone); t += 0.5f) yield return W(0.5f);
            Line($"    zone {zone.x},{zone.y} made: {zs.IsZoneGenerated(zone)}, loaded: {zs.IsZoneLoaded(at)}; the player at {p.transform.position:F0}");
            yield return W(3f);
            // Takes the HallsGate nearest the site's point that is either in the zone or within
            // SweepRadius of the point.
            Encounters.Halls.HallsGate gate = UnityEngine.Object.FindObjectsByType<Encounters.Halls.HallsGate>(FindObjectsSortMode.None)
                .Where(g => ZoneSystem.GetZone(g.transform.position) == zone || Encounters.Halls.HallsRooms.Flat(g.transform.position, at) < SweepRadius)
                .OrderBy(g => Encounters.Halls.HallsRooms.Flat(g.transform.position, at)).FirstOrDefault();
            Ac(gate != null, name + ": the zone was made with its entrance in it"
                + (gate != null ? string.Format(" at {0:F1}, {1:0} m from the site's point", gate.transform.position, Encounters.Halls.HallsRooms.Flat(gate.transform.position, at)) : ""));
            if (gate == null) yield break;
            made.Add(gate.gameObject);
            if (replace)
            {
                Ac(zs.m_locationInstances.TryGetValue(zone, out var li) && li.m_placed, name + ": the dungeon of the zone was not made");
            }
            Ac(gate.GetComponent<ZNetView>().GetZDO().GetInt("h.gseat", 0) == 1 && SeatPads(gate.transform.position) >= 3,
                $"{name}: seated with its pad ({SeatPads(gate.transform.position)} modifiers)");
            // Unlike SeatCase, the player stands 20 m in front along the gate's own facing.
            yield return SeatGo(p, gate.transform.position + gate.transform.rotation * new Vector3(0f, 0f, -20f));
            SeatMeasure(name, gate.gameObject);
            yield return SeatShot(p, gate.transform, name);
            yield return SeatShot(p, gate.transform, name + "-side", 11f, 13f);
        }
        /// <summary>The floor under a point, or the point itself when nothing is hit.</summary>
        private static Vector3 HFloor(Vector3 at)
        {
            // The ray starts 4 m above the point and is 12 m long, so floors down to 8 m below the
            // point are found; triggers are ignored.
            if (!Physics.Raycast(at + Vector3.up * 4f, Vector3.down, out RaycastHit hit, 12f, hFloorMask, QueryTriggerInteraction.Ignore)) return at;
            return hit.point;
        }
    }
}
