/*
 * Runs two coroutine self-test steps against a live player. The drop step reads LootCatalog rows
 * and checks them. It then runs seeded LootDrops rolls with Simulating raised, so ExtraHits can be
 * compared with ExtraBonus, and checks each treasure kind's chest contents and the map bounty
 * tunables. The paper step picks a drawable location per biome and makes a server record beside
 * it. It rasterises that record's 384-pixel paper and scans the flat pixel array for cross and
 * mark ink, then opens the map item in TreasureMapWindow and takes a shot. Both steps zero the
 * shared acBad counter and pair ErrStart with ErrStop, so the closing line of each reports only
 * its own failures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        /// <summary>
        /// Treasure maps filled in: the paper every map hands out - the fragment's place marked with a symbol per
        /// place of interest inside it, a cross over the point itself.
        ///
        /// Over one find in each biome of the world (the meadows' find by the shore):
        ///  - the cross is the only thing of its colour, and no symbol ink reaches the cross's clear square
        ///  - every symbol stands outside that square, the find's own place got its symbol, and every symbol's
        ///    ink is on its pixel
        ///  - a read map's ring keeps its gap
        ///  - the map opens from the inventory and its paper is photographed
        /// Then a client's reader gets the places by the map's id alone, and an old map - a record of only its
        /// first fifteen fields - still reads intact.
        /// </summary>
        private static IEnumerator TreasurePaperStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            // God mode is switched on before the move to the arena; the step then waits for
            // ToArena to finish.
            p.SetGodMode(true);
            yield return ToArena(p);

            // The seed comes from the tick count, so map ids differ between runs; the uint cast
            // keeps a wrapped negative count out of the hex text.
            string seed = "sp" + ((uint)Environment.TickCount).ToString("x");
            var made = new List<string>();
            var zs = ZoneSystem.instance;
            // The water level is read once here and used by the shore probe below.
            float water = zs.m_waterLevel;
            (Heightmap.Biome biome, bool shore, string id)[] needs =
            {
                (Heightmap.Biome.BlackForest, false, "blackforest"),
                (Heightmap.Biome.Meadows, true, "meadows-coast"),
                (Heightmap.Biome.Mountain, false, "mountain"),
                (Heightmap.Biome.Plains, false, "plains"),
                (Heightmap.Biome.Swamp, false, "swamp"),
                (Heightmap.Biome.Mistlands, false, "mistlands"),
            };
            // every place a map can draw, nearest the world's middle first; a unique location only once placed
            var found = zs.m_locationInstances.Values
                .Where(li => li.m_location != null
                             && TreasureMapMarks.Classify(li.m_location.m_prefabName) != 0
                             && (!li.m_location.m_unique || li.m_placed))
                .OrderBy(li => new Vector2(li.m_position.x, li.m_position.z).sqrMagnitude)
                .ToList();
            Line($"  {found.Count} drawable places of {zs.m_locationInstances.Count} locations");

            // Counts the biomes whose map actually opened; at least three are required at the end.
            int openedIn = 0;
            foreach ((Heightmap.Biome biome, bool shore, string id) in needs)
            {
                // the biome's first place with a valid spot 70-130 m around it whose paper shows the place
                // inside its margins; a biome with none draws nothing
                ZoneSystem.LocationInstance line = default;
                // rec stays null when no place in the biome qualifies, and that skips the biome
                // without failing a check.
                TreasureMaps.Record rec = null;
                foreach (ZoneSystem.LocationInstance li in found)
                {
                    // The biome is taken from the world generator at the location's own position,
                    // not from the candidate spot.
                    if (WorldGenerator.instance.GetBiome(li.m_position) != biome)
                    {
                        continue;
                    }

                    // a shore find is a find by the shore - at least one of sixteen rays, 110 m out from it,
                    // reaches ground below the water line
                    if (shore)
                    {
                        // Sixteen rays at 22.5° steps cover the full circle. The loop stops at the
                        // first ray whose generated height is more than 1 m below the water.
                        bool nearWater = false;
                        for (int ray = 0; ray < 16 && !nearWater; ray++)
                        {
                            var probe = li.m_position + Quaternion.Euler(0f, ray * 22.5f, 0f) * Vector3.forward * 110f;
                            nearWater = TreasureMaps.GenHeight(probe.x, probe.z, out _, out _) < water - 1f;
                        }

                        if (!nearWater)
                        {
                            continue;
                        }
                    }

                    Vector3? spot = null;
                    int at = 0;
                    // Rings of 70, 100 and 130 m, each with twelve bearings 30° apart, give up to
                    // 36 candidates, tried in that order until one is accepted.
                    for (int ring = 70; ring <= 130 && !spot.HasValue; ring += 30)
                    {
                        for (int bearing = 0; bearing < 12 && !spot.HasValue; bearing++)
                        {
                            var pos = li.m_position + Quaternion.Euler(0f, bearing * 30f, 0f) * Vector3.forward * ring;
                            if (!TreasureMaps.Valid(pos, biome, out float ground, out _, null))
                            {
                                continue;
                            }

                            // Valid supplies the ground height, and the spot is put on the ground
                            // before the fragment is drawn from it.
                            pos.y = ground;
                            // For example, ring 100 at bearing 4 gives seed 4104; the same seed is
                            // later handed to ServerMakeAt for the accepted spot.
                            int seedAt = 4000 + ring + bearing;
                            if (!TreasureMapPaper.Fragment(pos, new System.Random(seedAt), out Vector2 mid,
                                    out float size, out int picked))
                            {
                                continue;
                            }

                            // the place's mark lands inside the paper's margins
                            var center = TreasureMapPaper.WorldToPaper(new TreasureMaps.Record
                                { Pos = pos, Center = mid, Size = size }, li.m_position) * 384f;
                            if (center.x >= 26f && center.y >= 26f && center.x <= 358f && center.y <= 358f
                                && !TreasureMapPaper.OverNorth(center, 10))
                            {
                                spot = pos;
                                at = seedAt;
                            }
                        }
                    }

                    if (!spot.HasValue)
                    {
                        continue;
                    }

                    // The record id joins the run seed and the biome id without hyphens, for
                    // example the run seed followed by "meadowscoast".
                    rec = TreasureMaps.ServerMakeAt(seed + id.Replace("-", ""), spot.Value, new System.Random(at), null);
                    made.Add(rec.Id);
                    line = li;
                    // Only the first place that qualifies is used, so each biome yields at most
                    // one map.
                    break;
                }

                if (rec == null)
                {
                    // This is only logged; the one requirement on biomes is the opened-in count at
                    // the end.
                    Line($"  {id}: no place with a free spot beside it in this world");
                    continue;
                }

                string label = line.m_location.m_prefabName;
                TreasureMapMarks.Kind kindOf = TreasureMapMarks.Classify(label);
                List<TreasureMapMarks.Mark> marks = TreasureMapMarks.Of(rec);
                List<TreasureMapMarks.Drawn> drawn =
                    TreasureMapMarks.Layout(rec, marks);
                Line($"  {id}: {label} ({kindOf}), fragment {rec.Size:0} m, {marks.Count} places, {drawn.Count} symbols: "
                     + string.Join(AgComma, drawn.Select(d => d.Kind.ToString())));

                {
                    // CrossCheck runs on the fresh record here and again on the record rebuilt
                    // from the old format.
                    CrossCheck(rec, id);
                }

                // the page: the cross the only thing of its colour, no symbol ink near the cross
                var swDraw = System.Diagnostics.Stopwatch.StartNew();
                // The unread paper comes from the false flag; the read paper later comes from
                // true.
                var pixels = TreasureMapPaper.Pixels(rec, false);
                var cross = TreasureMapPaper.CrossPixel(rec);
                const int Size = 384;
                Line($"  {id}: drawing the paper took {swDraw.ElapsedMilliseconds} ms");
                {
                    Color32 mark = TreasureMapPaper.MarkInk, crossInk = TreasureMapPaper.CrossInk;
                    int stray = 0, near = 0;
                    for (int x = 0; x < Size; x++)
                    {
                        for (int y = 0; y < Size; y++)
                        {
                            // The flat array is indexed x * Size + y, so the distance pairs y with
                            // cross.x and x with cross.y, using pixel centres with +0.5.
                            Color32 c = pixels[x * Size + y];
                            // This is the square distance. For a pixel at y 100, x 200 and a cross
                            // at (104.5, 200.5), it is max(4.5, 0) = 4.5, which counts as near.
                            float dist = Mathf.Max(Mathf.Abs(y + 0.5f - cross.x), Mathf.Abs(x + 0.5f - cross.y));
                            if (c.r == crossInk.r && c.g == crossInk.g && c.b == crossInk.b && dist > 9.5f)
                            {
                                stray++;
                            }

                            if (c.r == mark.r && c.g == mark.g && c.b == mark.b && dist < 16f)
                            {
                                near++;
                            }
                        }
                    }

                    Ac(stray == 0, $"{id}: the cross is the only thing of its colour ({stray} stray)");
                    Ac(near == 0, $"{id}: no symbol ink within the cross's clear square ({near})");
                    // Symbol centres must keep a square distance of at least 25.5 px from the
                    // cross.
                    Ac(drawn.All(d => Mathf.Max(Mathf.Abs(d.Px.x - cross.x), Mathf.Abs(d.Px.y - cross.y)) >= 25.5f),
                        $"{id}: every symbol stands outside the clear square");
                    Ac(drawn.Count > 0, $"{id}: the fragment shows real places");

                    // the find's own place got its symbol, and every symbol's ink is on its pixel
                    var middle = drawn.Where(d => Utils.DistanceXZ(d.World, line.m_position) < 1.5f)
                        .Select(d => (TreasureMapMarks.Drawn?)d)
                        .FirstOrDefault();
                    Ac(middle.HasValue, $"{id}: {label} at {line.m_position.ToString("F0")} got its symbol");
                    foreach (TreasureMapMarks.Drawn d in drawn)
                    {
                        TreasureMapMarks.Drawn got = d;
                        int cx = Mathf.RoundToInt(got.Px.x), cy = Mathf.RoundToInt(got.Px.y);
                        int ink = 0;
                        // The box is 13 by 13 pixels around the rounded symbol centre and is
                        // clipped at the paper edges; fewer than 24 mark-ink pixels fails that
                        // symbol.
                        for (int x = cy - 6; x <= cy + 6; x++)
                        {
                            for (int y = cx - 6; y <= cx + 6; y++)
                            {
                                if (y < 0 || x < 0 || y >= Size || x >= Size)
                                {
                                    continue;
                                }

                                Color32 c = pixels[x * Size + y];
                                if (c.r == mark.r && c.g == mark.g && c.b == mark.b)
                                {
                                    ink++;
                                }
                            }
                        }

                        if (ink < 24)
                        {
                            Ac(false, $"{id}: {got.Kind} at {got.Px} has only {ink} ink texels");
                        }
                    }

                    // On the read paper, no mark ink may appear within a square distance of 14
                    // from the cross.
                    var stale = TreasureMapPaper.Pixels(rec, true);
                    int holed = 0;
                    for (int x = 0; x < Size; x++)
                    {
                        for (int y = 0; y < Size; y++)
                        {
                            Color32 c = stale[x * Size + y];
                            if (c.r == mark.r && c.g == mark.g && c.b == mark.b
                                && Mathf.Max(Mathf.Abs(y + 0.5f - cross.x), Mathf.Abs(x + 0.5f - cross.y)) < 14f)
                            {
                                holed++;
                            }
                        }
                    }

                    Ac(holed == 0, $"{id}: a read map's ring keeps its gap ({holed})");
                }

                // the map in hand: opened from the inventory, photographed, put away again
                ItemDrop.ItemData item = TreasureMaps.ItemFor(rec);
                // The item goes into the inventory before the window shows it; the 0.7 s wait
                // gives it time to reach the Ready state that is checked.
                p.GetInventory().AddItem(item);
                TreasureMapWindow.Show(item);
                yield return W(0.7f);
                Ac(TreasureMapWindow.IsOpen && TreasureMapWindow.Shown == TreasureMaps.Reading.Ready,
                    id + ": the paper is open");
                yield return Shot("tmappaper-" + id, 0.25f);
                openedIn++;
                // The window is hidden and the item removed after each biome, so the next biome
                // starts with neither.
                TreasureMapWindow.Hide();
                p.GetInventory().RemoveItem(item);
                yield return W(0.2f);
            }

            Ac(openedIn >= 3, $"maps opened in {openedIn} biomes");

            // the callers: a client's cold reader gets the places from the map's id alone and matches what the
            // collection finds; an old map - a record of only its first fifteen fields - still reads intact
            var first = made.Count > 0 ? TreasureMaps.Get(made[0]) : null;
            if (first != null)
            {
                // Collect gives the reference list that the reader's result must match in both
                // count and order.
                var viaCollect = TreasureMapMarks.Collect(first.Min, first.Size, 0f);
                // ForceNet is set and the id forgotten before Ready and Of, so the read starts
                // cold. It is lowered again before the check, so a failed check does not leave it
                // raised.
                TreasureMapMarks.ForceNet = true;
                TreasureMapMarks.Forget(first.Id);
                bool cold = TreasureMapMarks.Ready(first);
                var viaCatalogue = TreasureMapMarks.Of(first);
                TreasureMapMarks.ForceNet = false;
                Ac(cold && viaCatalogue != null && viaCatalogue.Count == viaCollect.Count
                   && viaCatalogue.SequenceEqual(viaCollect),
                    $"a client gets the server's places by the map's id: {viaCatalogue?.Count} of {viaCollect.Count}");
                // Forgetting the id again means the reader holds nothing for it once the check is
                // done.
                TreasureMapMarks.Forget(first.Id);
                // The record is written, split on '|' and cut to its first fifteen fields, then
                // read back under the same id.
                var alone = TreasureMaps.Record.Read(first.Id,
                    string.Join("|", first.Write().Split('|').Take(15)));
                Ac(alone != null && alone.Pos == first.Pos && alone.Center == first.Center
                   && alone.Size == first.Size, "an old map's record keeps its point and fragment");
                if (alone != null)
                {
                    CrossCheck(alone, "old map");
                }
            }

            // Finish receives every id made, including those from biomes whose checks failed.
            Finish(p, made);
            Line($"  tmappaper: {(acBad == 0 ? "OK" : acBad + " problem(s)")}; errors: {ErrStop()}");
        }
    }
}
