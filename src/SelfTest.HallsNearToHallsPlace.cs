/*
 * Runs two in-game checks as coroutines against the live world, reporting each through Line.
 * HallsNearStep builds an entrance gate on flat ground 90 m from the player and measures how far
 * the nearest gate stands from that point. It then photographs and destroys that gate, marks the
 * player's zone as a made site, and reads a Black Forest vegvisir until that site comes back.
 * HallsPlaceStep lays out an older world by hand, with far sites, extra gate copies and stale
 * marks. It then runs the move and the tidy in order, checks the site list, the remaining gates
 * and the map marks, and finally visits one place of each biome to wait for its gate.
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
        /// <summary>
        /// Failures are counted in the local bad rather than in acBad, and all of them are reported
        /// in one summary line at the end.
        /// </summary>
        private static IEnumerator HallsNearStep(Player p)
        {
            int bad = 0;

            // near starts at the player and is overwritten with each candidate point, so after the
            // loop it holds the point that worked, or the last one tried if none did.
            Vector3 near = p.transform.position;
            ZoneSystem.GetZone(near);
            bool spot = false;
            foreach (Vector3 step in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
            {
                // Candidates lie 90 m along +x, -x, +z and -z from the player, in that order; the
                // loop stops at the first one where PlaceBeside returns true.
                near = p.transform.position + step * 90f;
                if (HallsGate.PlaceBeside(ZoneSystem.GetZone(near), near, Heightmap.FindBiome(near), false))
                {
                    spot = true;
                    break;
                }
            }
            Ac(ref bad, spot, "an entrance found flat ground beside the point");
            yield return new WaitForSeconds(1f);
            HallsGate built = null;
            // The huge start value makes the first gate found the nearest so far; with no gates at
            // all, built stays null and the check below fails.
            float gap = 1e9f;
            foreach (HallsGate gate in UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None))
            {
                float meters = Vector3.Distance(gate.transform.position, near);
                if (meters < gap)
                {
                    gap = meters;
                    built = gate;
                }
            }
            // The 3D distance must lie between 15 and 110 m: a closer gate counts as standing on
            // the point, and a farther one as not belonging to it.
            Ac(ref bad, built != null && gap >= 15f && gap <= 110f, "the gate stands beside, not on, the dungeon: " + gap.ToString("0.0") + " m");
            if (built != null)
            {
                // The player is put GbClear along world +z from the gate and 2 m up for the
                // screenshot, then moved back beside the point before the gate is destroyed
                // through ZNetScene.
                p.transform.position = built.transform.position + Vector3.forward * GbClear + Vector3.up * 2f;
                yield return Shot("hallsnear", 1.5f);
                p.transform.position = near + Vector3.up;
                ZNetScene.instance.Destroy(built.gameObject);
            }

            Vector2s zone = ZoneSystem.GetZone(p.transform.position);
            string madeKey = HallsGate.TestKey(zone);
            WorldKeys.Set(madeKey + " ");
            Ac(ref bad, HallsGate.TestMadeZone(zone), "a site in a made zone with no entrance waits for one");
            string madeSite = madeKey;
            Pins.Note(Pins.Kind.Halls, madeSite, p.transform.position, 0f, "", false, true, Pins.Overlay.None, false);
            int read = 0;
            bool seeds = false;
            // At most 50 reads are made, and the loop ends early when Reveal returns null or
            // returns the made site; read counts the reads, e.g. 3 if the third reveal gave it.
            for (int i = 0; i < 50 && !seeds; i++)
            {
                HallsGate.EntranceSite site = HallsVegvisir.Reveal("GDKing", p.transform.position);
                if (site == null) break;
                read++;
                if (site.Key == madeSite) seeds = true;
            }
            Ac(ref bad, seeds, "reading a Black Forest vegvisir marks the made zone's site, reading " + read);

            Pins.Note(Pins.Kind.Halls, madeSite, p.transform.position, 0f, "", false, true, Pins.Overlay.None, false);
            HallsGate.TestForget(zone);
            Line("  hallsnear: " + (bad == 0 ? "ok" : bad + " failed"));
        }

        private static IEnumerator HallsPlaceStep(Player p)
        {
            // acBad is cleared so that the summary at the end counts only this step; ErrStart
            // pairs with ErrStop, whose result that summary prints.
            ErrStart();
            acBad = 0;

            // 10.-14. the move: an old world, the places of the land nearest the
            // start, gates taken down, and the whole walk again
            yield return ToArena(p);
            p.SetGodMode(true);
            // keep is the arena spot that the step 11 gates are laid around and that the player
            // returns to.
            Vector3 keep = p.transform.position;
            ZoneSystem zs = ZoneSystem.instance;
            WorldGenerator wg = WorldGenerator.instance;
            Vector3 start = HallsGate.TestStart();
            List<HallsGate.Target> targets = HallsGate.TestTargets();
            Line("  start " + start.x.ToString("0") + "," + start.z.ToString("0") + "; places: " + string.Join("; ", targets.Select(t => t.Biome + " " + t.Kind + " " + t.At.x.ToString("0") + "," + t.At.z.ToString("0") + " (" + t.FromStart.ToString("0") + " m)")));

            // 10. beside the nearest land of each biome, on the land itself
            Heightmap.Biome[] sights = { Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth };
            foreach (Heightmap.Biome biome in sights)
            {
                List<HallsGate.Target> land = targets.Where(t => t.Biome == biome).ToList();
                // A biome without an entry in PlaceKinds only needs at least one target, with
                // every target lying in that biome; any other biome must pick the zone of the
                // first site TestSites lists.
                if (!PlaceKinds.ContainsKey(biome))
                {
                    Ac(land.Count >= 1 && land.All(t => Heightmap.FindBiome(t.At) == biome), biome + ": free ground of the land nearest the start (" + land.FirstOrDefault()?.At + ")");
                }
                else
                {
                    List<KeyValuePair<Vector2s, ZoneSystem.LocationInstance>> sites = HallsGate.TestSites(biome);
                    // A world without such a place is logged and not counted as a failure.
                    if (sites.Count == 0) { Line("  " + biome + ": no place of its kind in this world"); continue; }
                    KeyValuePair<Vector2s, ZoneSystem.LocationInstance> nearest = sites[0];
                    Ac(land.Count >= 1 && land[0].Zone == nearest.Key,
                        biome + ": beside the " + nearest.Value.m_location.m_prefabName + " nearest the start (" + Utils.DistanceXZ(nearest.Value.m_position, start).ToString("0") + " m; chosen " + land.FirstOrDefault()?.Kind + " " + land.FirstOrDefault()?.FromStart.ToString("0") + " m)");
                }
            }

            // 11. an older world: a far copy the move removes, plus a second copy of
            // the Black Forest place; a Swamp place with a player beside it waits
            List<KeyValuePair<Vector2s, ZoneSystem.LocationInstance>> bfSites = HallsGate.TestSites(Heightmap.Biome.BlackForest);
            List<KeyValuePair<Vector2s, ZoneSystem.LocationInstance>> swSites = HallsGate.TestSites(Heightmap.Biome.Swamp);
            // The last listed site serves as the far one; with fewer than two sites, a zone 6000 m
            // along +x from the start is used instead (along -x for the Swamp).
            Vector2s farBf = bfSites.Count > 1 ? bfSites[bfSites.Count - 1].Key : ZoneSystem.GetZone(start + new Vector3(6000f, 0f, 0f));
            Vector2s farSw = swSites.Count > 1 ? swSites[swSites.Count - 1].Key : ZoneSystem.GetZone(start + new Vector3(-6000f, 0f, 0f));
            string recBf = HallsGate.TestKeyOfSite(farBf);
            string recSw = HallsGate.TestKeyOfSite(farSw);
            string farKey = HallsGate.TestKeyOfSite(recBf);
            Vector3 fwd = p.transform.forward;
            Vector3 right = p.transform.right;
            HallsGate.TestOldSite(farBf, Heightmap.Biome.BlackForest, ZoneSystem.GetZonePos(farBf));
            HallsGate.TestOldSite(farSw, Heightmap.Biome.Swamp, ZoneSystem.GetZonePos(farSw));
            // Two copies of the far Black Forest entrance go 70 m ahead of the player, 9 m apart,
            // so that the tidy has a duplicate to remove.
            HallsGate.TestGateOf(recBf, keep + fwd * 70f, Heightmap.Biome.BlackForest);
            HallsGate.TestGateOf(recBf, keep + fwd * 70f + right * 9f, Heightmap.Biome.BlackForest);
            // This Swamp gate stands 8 m from the player, so the tidy should defer it instead of
            // taking it down.
            HallsGate.TestGateOf(recSw, keep + right * 8f, Heightmap.Biome.Swamp);
            // a second copy of one of the places
            List<(Heightmap.Biome, Vector2s, bool, bool)> before = HallsGate.TestRows();
            string secondKey = null;
            // The first listed site that already has a gate and is also a target gets a second
            // gate 70 m behind the player; if none qualifies, secondKey stays null and its check
            // is skipped.
            foreach ((Heightmap.Biome biome, Vector2s zone, _, _) in before)
            {
                if (HallsGate.TestGatesOf(HallsGate.TestKeyOfSite(zone)) >= 1 && targets.Any(t => t.Zone == zone))
                {
                    secondKey = HallsGate.TestKeyOfSite(zone);
                    HallsGate.TestGateOf(secondKey, keep - fwd * 70f, biome);
                    break;
                }
            }
            // a halls mark whose entrance does not stand any more: it goes with it
            Pins.Note(Pins.Kind.Halls, farKey, ZoneSystem.GetZonePos(farBf), 1e9f, "old", false, false, Pins.Overlay.None, false);
            // This mark's key has no entrance behind it, so the pin tidy must drop it.
            Pins.Note(Pins.Kind.Halls, "pov_hallsgate_9998_9998", keep, 1e9f, "lost", false, false, Pins.Overlay.None, false);
            yield return W(1f);
            Line("  older world: far Black Forest " + recBf + " (" + HallsGate.TestGatesOf(recBf) + " copies), far Swamp " + recSw + ", second copy of " + (secondKey ?? AgNone) + " (" + (secondKey != null ? HallsGate.TestGatesOf(secondKey) : 0) + ")");

            // Both the far Black Forest site and the far Swamp site should be taken down, hence
            // the expected count of at least two.
            int taken = HallsGate.TestPlace();
            List<(Heightmap.Biome, Vector2s, bool, bool)> rows = HallsGate.TestRows();
            Ac(taken >= 2, "the move: " + taken + " entrance site(s) to take down");
            Ac(!rows.Any(r => r.Item2 == farBf || r.Item2 == farSw), "the far sites are off the world's list");
            // Item3 and Item4 of each row choose the label in the message: instead, beside, or
            // free when both are false.
            Ac(rows.Count == targets.Count && rows.All(r => HallsGate.TestAtPlace(r.Item1, r.Item2, targets)), "every site of the list stands at its land's place (" + rows.Count + " sites, " + targets.Count + " places): " + string.Join(AgComma, rows.Select(r => r.Item1 + " " + HallsGate.TestKeyOfSite(r.Item2) + (r.Item3 ? " instead" : r.Item4 ? " beside" : " free"))));
            Ac(rows.GroupBy(r => r.Item2).All(g => g.Count() == 1), "no site twice");
            // the same walk starts the same way in a new world
            List<(Heightmap.Biome, Vector2s)> fresh = HallsGate.TestFresh();
            Ac(fresh.Count == rows.Count && fresh.All(q => HallsGate.TestAtPlace(q.Item1, q.Item2, targets)), "a new world gets the same places");

            // The tidy's count is only reported; the one-second wait lets the destroyed gates
            // disappear before they are counted.
            int gone = HallsGate.TestTidy();
            yield return W(1f);
            Ac(HallsGate.TestGatesOf(recBf) == 0 && !HallsGate.TestRecorded(recBf, out Vector3 _), "both copies of the far tier I entrance taken down with their record (" + gone + " went)");
            // Exactly one Swamp gate should remain, and its key should be in the deferred list.
            Ac(HallsGate.TestGatesOf(recSw) == 1 && HallsGate.TestDefer().Contains(recSw), "the far one with a player beside it waits");
            // Only the extra copy goes, so one gate and the site's record remain.
            if (secondKey != null) Ac(HallsGate.TestGatesOf(secondKey) == 1 && HallsGate.TestRecorded(secondKey, out Vector3 _), "the second copy of " + secondKey + " taken down, the entrance itself stays");
            HallsGate.TestTidyPins(p);
            HallsGate.EntranceSite black = HallsGate.KnownSites().FirstOrDefault(s => s.Biome == Heightmap.Biome.BlackForest);
            // The pin under farKey must be gone, and the first known Black Forest site must carry
            // a pin instead.
            Ac(!Pins.Has(farKey, out _) && black != null && Pins.Has(black.Key, out _), "the far entrance's mark moved to the Black Forest entrance now (" + (black?.Key) + ")");
            Ac(!Pins.Has("pov_hallsgate_9998_9998", out _), "a mark of an entrance the world no longer has goes");

            // 13. the player walks away from the one that waits
            Move(p, keep - right * 90f);
            yield return W(1.5f);
            HallsGate.TestTidy();
            yield return W(1f);
            Ac(HallsGate.TestGatesOf(recSw) == 0 && !HallsGate.TestDefer().Contains(recSw), "the player walked away: it is taken down too");

            // 12. the move again: the same sites, and nothing changed
            Move(p, keep);
            yield return W(0.5f);
            // A second move must take nothing down and must keep the site zones in the same order.
            Ac(HallsGate.TestPlace() == 0 && HallsGate.TestRows().Select(r => r.Item2).SequenceEqual(rows.Select(r => r.Item2)), "the move a second time changes nothing");

            // 14. the gates themselves: each near its place, in its biome
            foreach (HallsGate.Target t in targets.GroupBy(target => target.Biome).Select(group => group.First()))
            {
                // The row is found by matching against a list holding only this target; First
                // throws when no row matches.
                ValueTuple<Heightmap.Biome, Vector2s, bool, bool> row = rows.First(r => HallsGate.TestAtPlace(r.Item1, r.Item2, new List<HallsGate.Target> { t }));
                string key = HallsGate.TestKeyOfSite(row.Item2);
                yield return SeatGo(p, t.At);
                Vector3 at = Vector3.zero;
                float wait = 0;
                bool came = false;
                // Polls once per real-time second, up to 120 times, until the player has landed,
                // the zone is loaded, the site has a recorded position and a gate exists.
                while (wait < 120f)
                {
                    yield return new WaitForSecondsRealtime(1f);
                    if (!p.IsTeleporting() && zs.IsZoneLoaded(t.At) && HallsGate.TestRecorded(key, out at) && HallsGate.TestGatesOf(key) >= 1)
                    {
                        came = true;
                        break;
                    }
                    wait++;
                }
                // The recorded spot must lie within 250 m of the place in XZ, in the target's
                // biome according to the world generator, with exactly one gate; if the gate never
                // came, the distance shows as a dash.
                Ac(came && Utils.DistanceXZ(at, t.At) <= 250f && HallsGate.TestGatesOf(key) == 1 && wg.GetBiome(at) == t.Biome, t.Biome + ": the entrance " + key + " stands " + (came ? Utils.DistanceXZ(at, t.At).ToString("0") : "-") + " m from its " + t.Kind + " (at most " + 250f + "), " + HallsGate.TestGatesOf(key) + " copy");
            }

            // The player returns to keep and then to the arena before the summary line.
            yield return SeatGo(p, keep);
            yield return ToArena(p);
            Line("  hallsplace: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
