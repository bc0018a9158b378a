/*
 * Two coroutine self-tests for treasure maps, each run from a coroutine that drives their yielded
 * waits and shots. The first looks for a drawable location in each of six biome cases with a valid
 * spot beside it, and makes a map there with the seed that passed the search. It then renders the
 * paper, checks its pixels, and opens and photographs the map in the window. Afterwards it
 * compares the places a client gets for the first map with the server's, and re-reads a shortened
 * record of it. The second checks kind spread over 300 maps, a kind kept on a copy, a far map,
 * Sigrid's stocked map at a set reach and the cartographer rooms.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Self-test: a treasure map paper in each of six biomes - a map is made beside a real place,
        /// its paper is drawn and checked: the cross stands alone in its colour, no symbol ink comes near it,
        /// every symbol has ink enough, the place itself got its symbol and a read map's ring keeps its gap.
        /// Each paper is opened and shot; then a client's places and an old record are checked.</summary>
        ///<param name="p">the player whose inventory holds each map while it is open</param>
        public static IEnumerator TreasureMapPaperTest(Player p)
        {
            ErrStart();
            // acBad is read at the end as this run's problem count, so it starts at zero here.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            // The tick count is cast to uint so a negative count still prints as plain hex (for
            // example -1 gives "ffffffff"), and the prefix keeps ids from different runs apart.
            string prefix = "sp" + ((uint)Environment.TickCount).ToString("x");
            // Every record id made here is collected and handed to Finish at the end.
            List<string> made = new List<string>();
            ZoneSystem zs = ZoneSystem.instance;
            float water = zs.m_waterLevel;
            (Heightmap.Biome Biome, bool Coast, string Name)[] cases =
            {
                (Heightmap.Biome.BlackForest, false, "blackforest"),
                (Heightmap.Biome.Meadows, true, "meadows-coast"),
                (Heightmap.Biome.Mountain, false, "mountain"),
                (Heightmap.Biome.Plains, false, "plains"),
                (Heightmap.Biome.Swamp, false, "swamp"),
                (Heightmap.Biome.Mistlands, false, "mistlands")
            };
            // Only locations whose prefab classifies as a drawable kind are kept, and unique ones
            // only once placed. They are sorted by XZ distance from the world origin, so nearer
            // places are tried first.
            List<ZoneSystem.LocationInstance> places = zs.m_locationInstances.Values
                .Where(li => li.m_location != null
                             && TreasureMapMarks.Classify(li.m_location.m_prefabName) != TreasureMapMarks.Kind.None
                             && (!li.m_location.m_unique || li.m_placed))
                .OrderBy(li => new Vector2(li.m_position.x, li.m_position.z).sqrMagnitude)
                .ToList();
            Line($"  {places.Count} drawable places of {zs.m_locationInstances.Count} locations");
            int opened = 0;
            foreach (var (biome, coast, name) in cases)
            {
                TreasureMaps.Record rec = null;
                ZoneSystem.LocationInstance at = default(ZoneSystem.LocationInstance);
                foreach (ZoneSystem.LocationInstance li in places)
                {
                    // The biome is checked at the location itself, not at the spot where the map
                    // will point.
                    if (WorldGenerator.instance.GetBiome(li.m_position) != biome) continue;
                    // A coast case also needs water: ground more than 1 m below water level 110 m
                    // away along one of 16 bearings 22.5° apart.
                    if (coast)
                    {
                        bool wet = false;
                        for (int a = 0; a < 16 && !wet; a++)
                        {
                            Vector3 probe = li.m_position + Quaternion.Euler(0f, a * 22.5f, 0f) * Vector3.forward * 110f;
                            wet = TreasureMaps.GenHeight(probe.x, probe.z, out _, out _) < water - 1f;
                        }
                        if (!wet) continue;
                    }
                    Vector3? spot = null;
                    int seed = 0;
                    // Spots are tried on rings of 70, 100 and 130 m at 12 bearings 30° apart,
                    // stopping at the first that passes. Its seed is 4000 + dist + step (dist 100,
                    // step 3 gives 4103), and reusing it in ServerMakeAt gives that map the
                    // fragment tested here.
                    for (int dist = 70; dist <= 130 && !spot.HasValue; dist += 30)
                    {
                        for (int step = 0; step < 12 && !spot.HasValue; step++)
                        {
                            Vector3 pos = li.m_position + Quaternion.Euler(0f, step * 30f, 0f) * Vector3.forward * dist;
                            if (!TreasureMaps.Valid(pos, biome, out float height, out _, null)) continue;
                            pos.y = height;
                            int trySeed = 4000 + dist + step;
                            // The fragment's center and size decide which part of the world the
                            // paper shows.
                            if (!TreasureMapPaper.Fragment(pos, new System.Random(trySeed), out Vector2 center, out float size, out _)) continue;
                            // Scaling by 384, the paper side used below, turns the location into a
                            // pixel position on the paper.
                            Vector2 onPaper = TreasureMapPaper.WorldToPaper(new TreasureMaps.Record { Pos = pos, Center = center, Size = size }, li.m_position) * 384f;
                            // The location must sit at least 26 px inside every edge and not where
                            // OverNorth reports a clash; otherwise the next bearing or ring is
                            // tried.
                            if (!(onPaper.x < 26f || onPaper.y < 26f || onPaper.x > 358f || onPaper.y > 358f) && !TreasureMapPaper.OverNorth(onPaper, 10))
                            {
                                spot = pos;
                                seed = trySeed;
                            }
                        }
                    }
                    if (spot.HasValue)
                    {
                        // Hyphens are dropped from the case name, so the id reads like prefix +
                        // "meadowscoast".
                        rec = TreasureMaps.ServerMakeAt(prefix + name.Replace("-", ""), spot.Value, new System.Random(seed), null);
                        made.Add(rec.Id);
                        at = li;
                        break;
                    }
                }
                // A biome with no usable place is only logged; the opened >= 3 check below decides
                // whether too few biomes worked.
                if (rec == null)
                {
                    Line("  " + name + ": no place with a free spot beside it in this world");
                    continue;
                }
                string prefab = at.m_location.m_prefabName;
                TreasureMapMarks.Kind kind = TreasureMapMarks.Classify(prefab);
                List<TreasureMapMarks.Mark> marks = TreasureMapMarks.Of(rec);
                List<TreasureMapMarks.Drawn> drawn = TreasureMapMarks.Layout(rec, marks);
                Line($"  {name}: {prefab} ({kind}), fragment {rec.Size:0} m, {marks.Count} places, {drawn.Count} symbols: "
                     + string.Join(AgComma, drawn.Select(d => d.Kind.ToString())));
                CrossCheck(rec, name);
                Stopwatch watch = Stopwatch.StartNew();
                // The unread paper comes back as a row-major 384 × 384 pixel array, indexed as row
                // * side + col.
                Color32[] pixels = TreasureMapPaper.Pixels(rec, false);
                Vector2 cross = TreasureMapPaper.CrossPixel(rec);
                int side = 384;
                Line($"  {name}: drawing the paper took {watch.ElapsedMilliseconds} ms");
                Color32 ink = TreasureMapPaper.MarkInk;
                Color32 crossInk = TreasureMapPaper.CrossInk;
                int stray = 0;
                int inClear = 0;
                for (int row = 0; row < side; row++)
                {
                    for (int col = 0; col < side; col++)
                    {
                        Color32 c = pixels[row * side + col];
                        // off is the Chebyshev distance from a pixel's centre to the cross, so the
                        // zones checked below are squares around it.
                        float off = Mathf.Max(Mathf.Abs(col + 0.5f - cross.x), Mathf.Abs(row + 0.5f - cross.y));
                        // Cross ink more than 9.5 px from the cross counts as stray. Symbol ink
                        // closer than 16 px counts as inside the clear square.
                        if (c.r == crossInk.r && c.g == crossInk.g && c.b == crossInk.b && off > 9.5f) stray++;
                        if (c.r == ink.r && c.g == ink.g && c.b == ink.b && off < 16f) inClear++;
                    }
                }
                Ac(stray == 0, $"{name}: the cross is the only thing of its colour ({stray} stray)");
                Ac(inClear == 0, $"{name}: no symbol ink within the cross's clear square ({inClear})");
                // This check uses symbol centres, not ink, so a symbol centred 25.5 px or more
                // from the cross passes.
                Ac(drawn.All(d => Mathf.Max(Mathf.Abs(d.Px.x - cross.x), Mathf.Abs(d.Px.y - cross.y)) >= 25.5f), name + ": every symbol stands outside the clear square");
                Ac(drawn.Count > 0, name + ": the fragment shows real places");
                // The location's own symbol is any drawn mark whose world point lies within 1.5 m
                // of it in XZ.
                bool own = drawn.Any(d => Utils.DistanceXZ(d.World, at.m_position) < 1.5f);
                Ac(own, name + ": " + prefab + " at " + at.m_position.ToString("F0") + " got its symbol");
                foreach (TreasureMapMarks.Drawn d in drawn)
                {
                    // A 13 × 13 texel window around each symbol centre is counted, clipped to the
                    // paper. Fewer than 24 exact-ink texels flags that symbol as too faint.
                    int cx = Mathf.RoundToInt(d.Px.x);
                    int cy = Mathf.RoundToInt(d.Px.y);
                    int texels = 0;
                    for (int y = cy - 6; y <= cy + 6; y++)
                    {
                        for (int x = cx - 6; x <= cx + 6; x++)
                        {
                            if (x < 0 || y < 0 || x >= side || y >= side) continue;
                            Color32 c = pixels[y * side + x];
                            if (c.r == ink.r && c.g == ink.g && c.b == ink.b) texels++;
                        }
                    }
                    if (texels < 24)
                    {
                        Ac(false, $"{name}: {d.Kind} at {d.Px} has only {texels} ink texels");
                    }
                }
                // The read paper is checked separately: no symbol ink may fall within 14 px of the
                // cross, which is what keeps the ring's gap.
                Color32[] readPixels = TreasureMapPaper.Pixels(rec, true);
                int gap = 0;
                for (int row = 0; row < side; row++)
                {
                    for (int col = 0; col < side; col++)
                    {
                        Color32 c = readPixels[row * side + col];
                        if (c.r == ink.r && c.g == ink.g && c.b == ink.b
                            && Mathf.Max(Mathf.Abs(col + 0.5f - cross.x), Mathf.Abs(row + 0.5f - cross.y)) < 14f)
                        {
                            gap++;
                        }
                    }
                }
                Ac(gap == 0, $"{name}: a read map's ring keeps its gap ({gap})");
                ItemDrop.ItemData item = TreasureMaps.ItemFor(rec);
                // The item goes into the player's inventory before the window opens, and is
                // removed again after Hide.
                p.GetInventory().AddItem(item);
                TreasureMapWindow.Show(item);
                // The 0.7 s wait lets the window settle before it must report IsOpen with Shown
                // equal to Ready.
                yield return W(0.7f);
                Ac(TreasureMapWindow.IsOpen && TreasureMapWindow.Shown == TreasureMaps.Reading.Ready, name + ": the paper is open");
                yield return Shot("tmappaper-" + name, 0.25f);
                opened++;
                TreasureMapWindow.Hide();
                p.GetInventory().RemoveItem(item);
                yield return W(0.2f);
            }
            // Three of the six cases are enough, since a world may lack suitable places in some
            // biomes.
            Ac(opened >= 3, $"maps opened in {opened} biomes");
            TreasureMaps.Record first = made.Count > 0 ? TreasureMaps.Get(made[0]) : null;
            if (first != null)
            {
                // The server's list is collected straight from the first map's area to serve as
                // the reference.
                List<TreasureMapMarks.Mark> server = TreasureMapMarks.Collect(first.Min, first.Size, 0f);
                // With ForceNet set and the id forgotten, Ready and Of are expected to answer the
                // way a client would. The flag is cleared at once so later calls take the normal
                // path.
                TreasureMapMarks.ForceNet = true;
                TreasureMapMarks.Forget(first.Id);
                bool ready = TreasureMapMarks.Ready(first);
                List<TreasureMapMarks.Mark> client = TreasureMapMarks.Of(first);
                TreasureMapMarks.ForceNet = false;
                Ac(ready && client != null && client.Count == server.Count && client.SequenceEqual(server),
                    $"a client gets the server's places by the map's id: {client?.Count} of {server.Count}");
                // The id is forgotten again so the client-side result does not stay behind for
                // later use.
                TreasureMapMarks.Forget(first.Id);
                // An old record is simulated by keeping only the first 15 '|'-separated fields of
                // Write. It must still read back the same point, center and size.
                TreasureMaps.Record old = TreasureMaps.Record.Read(first.Id, string.Join("|", first.Write().Split('|').Take(15)));
                Ac(old != null && old.Pos == first.Pos && old.Center == first.Center && old.Size == first.Size, "an old map's record keeps its point and fragment");
                if (old != null)
                {
                    CrossCheck(old, "old map");
                }
            }
            Finish(p, made);
            Line("  tmappaper: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }

        /// <summary>Self-test: map kinds, a far map, Sigrid's stocked map at a set reach and the cartographer rooms.
        /// The reach is put back afterwards.</summary>
        ///<param name="p">the player the maps are made around</param>
        public static IEnumerator TreasureMapV2Test(Player p)
        {
            ErrStart();
            // This test keeps its own problem count in bad, which Check raises and logs; acBad is
            // not used.
            int bad = 0;
            void Check(bool good, string what)
            {
                if (!good) bad++;
                Line((good ? "  " : "  PROBLEM: ") + what);
            }
            Clear(p);
            yield return ToArena(p);
            // The fixed seed 1105 makes the 300 maps the same on every run.
            System.Random rng = new System.Random(1105);
            List<ItemDrop.ItemData> maps = new List<ItemDrop.ItemData>();
            for (int i = 0; i < 300; i++)
            {
                // Null results are dropped, so a single failed Make makes the 300-count check
                // fail.
                ItemDrop.ItemData map = TreasureMaps.Make(40, p.transform.position, rng);
                if (map != null)
                {
                    maps.Add(map);
                }
            }
            List<string> kinds = maps.Select(m => TreasureMaps.KindOf(m)).ToList();
            int CountOf(string key)
            {
                return kinds.Count(k => k == key);
            }
            // Every known kind id is counted, and each must appear at least once among the 300
            // maps.
            Dictionary<string, int> counts = TreasureMapKinds.Ids.ToDictionary(k => k, k => CountOf(k));
            Check(maps.Count == 300 && kinds.All(k => TreasureMapKinds.Known(k)) && counts.Values.All(n => n > 0),
                "300 maps made, every one with a kind, all kinds come: " + string.Join(AgComma, counts.Select(kv => kv.Key + " " + kv.Value)));
            yield return W(1f);
            string id = "v2test" + UnityEngine.Random.Range(0, 99999);
            // The kind "runes" is given explicitly, and the record, the item copy and its display
            // name must all keep it.
            TreasureMaps.Record rec = TreasureMaps.ServerMakeAt(id, p.transform.position + p.transform.forward * 30f, rng, "runes");
            ItemDrop.ItemData copy = rec != null ? TreasureMaps.ItemFor(TreasureMaps.Get(id)) : null;
            string copyName = copy != null ? TreasureMaps.NameOf(copy) : "";
            Check(rec != null && TreasureMaps.Get(id)?.Kind == "runes" && copy != null && TreasureMaps.KindOf(copy) == "runes"
                  && copyName.Contains(TreasureMapKinds.Name("runes")),
                "the kind kept: record " + TreasureMaps.Get(id)?.Kind + ", copy " + (copy != null ? TreasureMaps.KindOf(copy) : "-") + ", name «" + copyName + "»");
            // A null chest is only logged, not counted as a problem.
            List<ItemDrop.ItemData> chest = TreasureMapCache.RollKind(p, TreasureMaps.Get(id), out string table);
            Line("  the runes chest: " + (chest == null ? "no treasure-runes table in the catalogue yet - the mixed chest stands in" : chest.Count + " item(s) (" + table + ")"));
            // A level 181 map aimed at AshLands must come back with State 1 to pass.
            TreasureMaps.Record far = TreasureMaps.ServerMake("v2far" + UnityEngine.Random.Range(0, 99999), p.transform.position, 181, Heightmap.Biome.AshLands, "unique");
            Check(far != null && far.State == 1,
                string.Format("a level 181 map made here finds a place: state {0} ({1})", far?.State,
                    far != null ? far.Biome + " " + Mathf.RoundToInt(Vector3.Distance(far.Pos, p.transform.position)) + " m away" : "-"));
            // The current reach is saved so it can be restored. The 0.5 s wait gives
            // WorldReach.Level time to follow the new key before it is read.
            int reach = WorldReach.Level;
            WorldKeys.Set("pov_reach 150");
            yield return W(0.5f);
            int level = WorldReach.Level;
            // A temporary Sigrid ZDO 60 m to the right gets stock rolled at the higher of its
            // place level and the reach.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(p.transform.position + Vector3.right * 60f, "PoV_Sigrid".GetStableHashCode());
            Sigrid.RollStock(zdo, zdo.GetPosition(), Mathf.Max(EncounterWorld.PlaceLevel(zdo.GetPosition()), WorldReach.Level), "v2test", new System.Random(Environment.TickCount));
            // The stock string is loaded into a 9 × 1 inventory. An empty string leaves it empty,
            // so hers has no maps and the check fails.
            Inventory stock = new Inventory("sig", null, 9, 1);
            string data = zdo.GetString("pt.sig.stock", "");
            if (data.Length > 0)
            {
                stock.Load(new ZPackage(data));
            }
            List<ItemDrop.ItemData> hers = stock.GetAllItems().Where(it => TreasureMaps.IsMap(it)).ToList();
            // The level stamped on the item must read "150", matching the reach that was set.
            string madeAt = hers.Count > 0 && hers[0].m_customData.TryGetValue("pt.tmap.lvl", out string lvl) ? lvl : "-";
            // The expected biome comes from TargetBiome at level 150 for Sigrid's position, and
            // her map must point into it.
            Heightmap.Biome expected = TreasureMaps.TargetBiome(zdo.GetPosition(), 150);
            Heightmap.Biome pointed = hers.Count > 0 ? TreasureMaps.BiomeOf(hers[0]) : Heightmap.Biome.None;
            if (hers.Count > 0)
            {
                Dictionary<string, string> custom = hers[0].m_customData;
                TreasureMaps.Record herRec = TreasureMaps.Get(TreasureMaps.IdOf(hers[0]));
                Line("  her map " + TreasureMaps.IdOf(hers[0]) + ": on the item biome " + (custom.TryGetValue("pt.tmap.biome", out string itemBiome) ? itemBiome : "-")
                     + ", prefab " + hers[0].m_dropPrefab?.name + ", record " + (herRec != null ? herRec.Biome + " level " + herRec.Level : AgNone));
            }
            // Exactly one map must be in her stock, with a known kind.
            Check(level == 150 && hers.Count == 1 && madeAt == "150" && pointed == expected && TreasureMapKinds.Known(TreasureMaps.KindOf(hers[0])),
                string.Format("Sigrid at reach {0}: {1} map(s) in her stock, made at level {2}, pointing into {3} (expected {4}), kind {5}",
                    level, hers.Count, madeAt, pointed, expected, hers.Count > 0 ? TreasureMaps.KindOf(hers[0]) : "-"));
            // The ZDO is destroyed, and the saved reach is restored; a saved level of zero or
            // below is written back as 0.
            ZDOMan.instance.DestroyZDO(zdo);
            if (reach > 0)
            {
                WorldKeys.Set("pov_reach " + reach);
            }
            else
            {
                WorldKeys.Set("pov_reach 0");
            }
            // There must be one cartographer room per HallMapDefs biome, each with an item prefab
            // in ObjectDB.
            List<RoomDef> rooms = HallMapDefs.Rooms.Where(d => d.Type == RoomType.Cartographer).ToList();
            Check(rooms.Count == HallMapDefs.Biomes.Length && rooms.All(d => ObjectDB.instance.GetItemPrefab(d.Id) != null),
                string.Format("cartographer rooms: {0} of {1} biomes as items ({2} ...)", rooms.Count, HallMapDefs.Biomes.Length,
                    string.Join(AgComma, rooms.Select(d => HallMapItems.Name(d)).Take(2))));
            Line("  tmapv2: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
