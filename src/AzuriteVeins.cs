/*
 * Places azurite vein network objects across the world on the server, then keeps them in step with
 * play. A Game.Update hook drives two throttled ticks. The placement tick runs once per
 * combination of settings, which it records as a world key: it thins seeded mountain veins, then
 * fills deterministic spots found by a seeded walk over 64-unit cells. The respawn tick walks the
 * same spots a little each frame, marks places whose vein vanished with stump objects, and regrows
 * veins there after a delay. Settle and Reground move vein objects onto the real ground once their
 * zone is loaded, and all spacing uses a 6-unit hash grid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Азуритовые жилы в мире: расставляются один раз на мир и набор настроек,
    // а на выработанных местах со временем вырастают снова.
    public static class AzuriteVeins
    {
        /// <summary>
        /// World key prefix. The full key appends the five placement tunables, so changing any of
        /// them starts a fresh placement pass.
        /// </summary>
        private const string PlacedKey = "pov_azurite_veins_4_";
        /// <summary>
        /// Heights are compared as y - Water, so this is the height treated as the water line.
        /// </summary>
        private const float Water = 30f;
        /// <summary>
        /// Radius around the origin inside which scan cells are kept.
        /// </summary>
        private const float Edge = 10200f;
        private const float Zone = 64f;
        /// <summary>
        /// Minimum horizontal spacing between veins and also the hash grid cell size, so any point
        /// closer than this sits in the same or an adjacent cell.
        /// </summary>
        private const float Apart = 6f;

        /// <summary>
        /// Unscaled time before which ServerTick does nothing; set to float.MaxValue once this
        /// world's key exists.
        /// </summary>
        private static float nextTry;

        /// <summary>
        /// Settle calls past this count in one frame return early and leave the vein unsettled.
        /// </summary>
        private const int SettlePerFrame = 3;
        private static int settledThisFrame;
        /// <summary>
        /// Vertical drift Reground ignores, so tiny differences do not rewrite positions.
        /// </summary>
        internal const float Tolerance = 0.3f;

        public const string StumpId = "PT_AzuriteStump";
        /// <summary>
        /// Regrowth is skipped within this horizontal distance of any player.
        /// </summary>
        private const float QuietRange = 100f;
        private static GameObject stumpPrefab;
        /// <summary>
        /// Inactive holder kept across scene loads; the stump template is parented under it and so
        /// stays inactive.
        /// </summary>
        private static Transform shelf;
        private static float nextRespawn;
        /// <summary>
        /// Spot list from the last full walk and the settings string it was built for; a mismatch
        /// forces a rebuild.
        /// </summary>
        private static List<Vector3> spotsCache;
        private static string spotsFor;
        /// <summary>
        /// Respawn walk in progress, resumed each frame until it ends; null when idle.
        /// </summary>
        private static IEnumerator<object> respawn;
        private const float RespawnEvery = 300f;
        /// <summary>
        /// Seconds of real time the respawn walk may use per frame.
        /// </summary>
        private const float Budget = 0.002f;

        /// <summary>
        /// Marks veins made by this code; only these are thinned or settled.
        /// </summary>
        public static readonly int SeededKey = StringExtensionMethods.GetStableHashCode("pt_azurite_seeded");
        /// <summary>
        /// Set once a vein has been moved to loaded ground height, so Settle moves it only once.
        /// </summary>
        public static readonly int SettledKey = StringExtensionMethods.GetStableHashCode("pt_azurite_settled");
        /// <summary>
        /// Buffer reused by every Settle call.
        /// </summary>
        private static readonly List<Piece> pieces = new List<Piece>();
        private static int settleFrame = -1;
        /// <summary>
        /// Stump fields: game time of creation, and whether regrowth there is barred.
        /// </summary>
        private static readonly int TimeKey = StringExtensionMethods.GetStableHashCode("pt_stump_time");
        private static readonly int BlockedKey = StringExtensionMethods.GetStableHashCode("pt_stump_blocked");

        /// <summary>
        /// Tunables are read fresh on each access. ZoneMax is raised to ZoneMin if set lower, so
        /// the range is never negative.
        /// </summary>
        private static int ZoneMin => Mathf.Max(0, Mathf.RoundToInt(Tunables.Of("azurite.mountain-zone-min")));

        private static int ZoneMax => Mathf.Max(ZoneMin, Mathf.RoundToInt(Tunables.Of("azurite.mountain-zone-max")));

        private static float Altitude => Tunables.Of("azurite.mountain-altitude");

        private static float MountainKeep => Mathf.Clamp01(Tunables.Of("azurite.mountain-keep"));

        private static float OtherTries => Mathf.Max(0f, Tunables.Of("azurite.other-zone-tries"));

        private static float RespawnDays => Mathf.Max(0f, Tunables.Of("azurite.respawn-days"));

        // Детерминированное число 0..1 по точке: решает, оставлять ли горную жилу.
        private static float Keep(float x, float z)
        {
            // Coordinates are rounded to 0.1 units first, so small float differences give the same
            // value. The top 24 bits over 2^24 give [0,1); a point is kept when this is below
            // MountainKeep, so with mountain-keep 0.4 about 40% of mountain points survive.
            var h = Mathf.RoundToInt(x * 10f) * 73856093 ^ Mathf.RoundToInt(z * 10f) * 19349663 ^ -1640531527;
            h = (h ^ (int)((uint)h >> 15)) * 739982445;
            h = (h ^ (int)((uint)h >> 12)) * 695872825;
            return ((uint)(h ^ (int)((uint)h >> 15)) >> 8) / 16777216f;
        }

        /// <summary>
        /// Biomes other than Mountain that get veins through the OtherTries path; every other
        /// biome, Mountain included, returns false.
        /// </summary>
        private static bool Other(Heightmap.Biome b)
        {
            switch (b)
            {
                case Heightmap.Biome.Swamp:
                case Heightmap.Biome.BlackForest:
                case Heightmap.Biome.Plains:
                case Heightmap.Biome.AshLands:
                case Heightmap.Biome.DeepNorth:
                case Heightmap.Biome.Mistlands:
                    return true;
                default:
                    return false;
            }
        }

        private static void ServerTick()
        {
            // Runs at most every 15 seconds, only on the server, and waits for location instances
            // because SpotsWalk keeps veins off location footprints.
            if (Time.unscaledTime < nextTry) return;
            nextTry = Time.unscaledTime + 15f;
            var net = ZNet.instance;
            var zs = ZoneSystem.instance;
            if (net == null || !net.IsServer() || zs == null || ZDOMan.instance == null || WorldGenerator.instance == null) return;
            var prefab = ZNetScene.instance?.GetPrefab("PT_AzuriteVein");
            if (prefab == null) return;

            // With zone-min 2, zone-max 5, altitude 40, other-tries 0.25 and keep 0.4 the suffix
            // is 2_5_40_25_40; settings that round alike share a key.
            var key = PlacedKey + ZoneMin + "_" + ZoneMax + "_" + Mathf.RoundToInt(Altitude) + "_" +
                      Mathf.RoundToInt(OtherTries * 100f) + "_" + Mathf.RoundToInt(MountainKeep * 100f);
            if (WorldKeys.Has(key))
            {
                // Not checked again until WorldStart resets nextTry.
                nextTry = float.MaxValue;
                return;
            }

            if (zs.m_locationInstances == null || zs.m_locationInstances.Count == 0) return;

            var watch = Stopwatch.StartNew();
            // Thinning runs before the grid is built, so removed veins no longer block spots.
            // Standing veins and stumps both enter the grid, keeping new veins off existing ones
            // and worked places.
            var thinned = Thin();
            var standing = Standing();
            var grid = new Dictionary<long, List<Vector3>>();
            foreach (var p in standing) Add(grid, p);
            foreach (var s in Stumps()) Add(grid, s.GetPosition());
            var before = standing.Count;
            var placed = 0;
            var byBiome = new Dictionary<Heightmap.Biome, int>();
            var hash = StringExtensionMethods.GetStableHashCode("PT_AzuriteVein");
            var type = prefab.GetComponent<ZNetView>().m_type;
            foreach (var at in Spots())
            {
                // Spots are spaced among themselves only, so each is checked again against what
                // already stands.
                if (Crowded(grid, at)) continue;
                var zdo = ZDOMan.instance.CreateNewZDO(at, hash);
                if (zdo == null) continue;
                // Only a ZDO is made here; Settle later moves the object to the loaded ground.
                zdo.Persistent = true;
                zdo.Type = type;
                zdo.Distant = false;
                zdo.SetPrefab(hash);
                // Yaw comes from position so it is repeatable: at (100, 200) it is |731 + 634| mod
                // 360 = 285 degrees.
                zdo.SetRotation(Quaternion.Euler(0f, Mathf.Abs(at.x * 7.31f + at.z * 3.17f) % 360f, 0f));
                zdo.Set(SeededKey, true);
                Add(grid, at);
                placed++;
                // Biome counts feed the log line only.
                var biome = WorldGenerator.instance.GetBiome(at.x, at.z, 0.02f, false);
                byBiome.TryGetValue(biome, out var count);
                byBiome[biome] = count + 1;
            }

            // Set even when nothing was placed, so the pass does not repeat for these settings.
            WorldKeys.Set(key);
            var sb = new StringBuilder();
            foreach (var pair in byBiome)
                sb.Append(sb.Length > 0 ? ", " : "").Append(pair.Key).Append(' ').Append(pair.Value);
            Plugin.Log?.LogInfo(string.Format("[Азуритовые жилы] поставлено {0} ({1}), было {2}, прорежено в горах {3}, за {4} мс",
                placed, sb, before, thinned, watch.ElapsedMilliseconds));
        }

        // Убирает лишние нетронутые горные жилы, которые не проходят Keep.
        private static int Thin()
        {
            var found = new List<ZDO>();
            var index = 0;
            // The iterative query is called until it reports completion, gathering every vein in
            // one frame.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PT_AzuriteVein", found, ref index)) { }
            var keep = MountainKeep;
            var removed = 0;
            foreach (var zdo in found)
            {
                if (zdo == null || !zdo.IsValid() || !zdo.GetBool(SeededKey, false)) continue;
                // A positive kind or a set state flag means the vein was used, and it is left
                // alone.
                if (zdo.GetInt(AzuriteState.KindKey, -1) > 0 || zdo.GetBool(AzuriteState.Key, false)) continue;
                var p = zdo.GetPosition();
                // The cheap hash test runs before the biome lookup.
                if (Keep(p.x, p.z) < keep) continue;
                if (WorldGenerator.instance.GetBiome(p.x, p.z, 0.02f, false) != Heightmap.Biome.Mountain) continue;
                // Claims ownership first so this peer issues the destroy.
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
                removed++;
            }

            return removed;
        }

        /// <summary>
        /// Positions of every valid vein, seeded or not.
        /// </summary>
        private static List<Vector3> Standing()
        {
            var result = new List<Vector3>();
            var found = new List<ZDO>();
            var index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PT_AzuriteVein", found, ref index)) { }
            foreach (var zdo in found)
                if (zdo != null && zdo.IsValid())
                    result.Add(zdo.GetPosition());
            return result;
        }

        /// <summary>
        /// Horizontal distance only; points exactly r apart do not count.
        /// </summary>
        private static bool Near(List<Vector3> list, Vector3 at, float r)
        {
            foreach (var p in list)
            {
                var dx = p.x - at.x;
                var dz = p.z - at.z;
                if (dx * dx + dz * dz < r * r) return true;
            }

            return false;
        }

        private static float Rnd(ref uint state)
        {
            // Linear congruential step on the caller's state, so the order of calls fixes every
            // spot.
            state = state * 1664525u + 1013904223u;
            return (state >> 8) / 16777216f;
        }

        private static List<Vector3> Spots()
        {
            var spots = new List<Vector3>();
            // Runs the walk to the end in one frame; RespawnWalk instead spreads it across frames.
            var walk = SpotsWalk(spots);
            while (walk.MoveNext()) { }
            return spots;
        }

        // Обход всех зон мира; по строке зон за шаг.
        private static IEnumerator<object> SpotsWalk(List<Vector3> spots)
        {
            // The result depends only on the world seed, the generator, location positions and the
            // settings, so ServerTick and RespawnWalk arrive at the same spots.
            var gen = WorldGenerator.instance;
            var zs = ZoneSystem.instance;
            var seed = ZNet.World != null ? ZNet.World.m_seed : 0;
            // Each location blocks a circle of its exterior radius (at least 8, or 16 without
            // location data) plus Apart.
            var busy = new List<KeyValuePair<Vector3, float>>();
            foreach (var loc in zs.m_locationInstances.Values)
                busy.Add(new KeyValuePair<Vector3, float>(loc.m_position,
                    (loc.m_location != null ? Mathf.Max(loc.m_location.m_exteriorRadius, 8f) : 16f) + Apart));
            var grid = new Dictionary<long, List<Vector3>>();
            // n = ceil(10200 / 64) = 160, so cells run from -160 to 159 per axis before the
            // circular cut.
            var n = Mathf.CeilToInt(Edge / Zone);
            for (var zx = -n; zx < n; zx++)
            {
                // This yield is where RespawnWalk can pause the walk.
                yield return null;
                for (var zz = -n; zz < n; zz++)
                {
                    var x0 = zx * Zone;
                    var z0 = zz * Zone;
                    var cx = x0 + Zone / 2f;
                    var cz = z0 + Zone / 2f;
                    if (cx * cx + cz * cz > Edge * Edge) continue;

                    var mountain = false;
                    var other = false;
                    // Samples the cell centre (i = 0) and four corners: for i = 1..4, i % 2 gives
                    // x 1,0,1,0 and i / 3 gives z 0,0,1,1. A cell can qualify for both loops.
                    for (var i = 0; i < 5; i++)
                    {
                        var biome = gen.GetBiome(x0 + (i == 0 ? 0.5f : i % 2) * Zone, z0 + (i == 0 ? 0.5f : i / 3) * Zone, 0.02f, false);
                        mountain |= biome == Heightmap.Biome.Mountain;
                        other |= Other(biome);
                    }

                    if (mountain)
                    {
                        // Per-cell seed; OR 1 keeps it odd. Different constants and tails keep the
                        // two loops' sequences apart.
                        var state = (uint)(seed * 83492791 ^ zx * 73856093 ^ zz * 19349663 ^ 181) | 1u;
                        // Zone-min 2, zone-max 5 gives range 3; Rnd × 4 floors to 0..3, so 2..5
                        // tries. The Min guards the top edge.
                        var tries = ZoneMin + Mathf.Min(ZoneMax - ZoneMin, Mathf.FloorToInt(Rnd(ref state) * (ZoneMax - ZoneMin + 1)));
                        for (var t = 0; t < tries; t++)
                        {
                            var x = x0 + Rnd(ref state) * Zone;
                            var z = z0 + Rnd(ref state) * Zone;
                            if (gen.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Mountain) continue;
                            var y = gen.GetHeight(x, z);
                            // Needs Altitude above the water line and must pass the same Keep test
                            // Thin applies.
                            if (y - Water < Altitude || Keep(x, z) >= MountainKeep) continue;
                            Take(new Vector3(x, y, z), busy, grid, spots);
                        }
                    }

                    if (other)
                    {
                        var state = (uint)(seed * 19349663 ^ zx * 83492791 ^ zz * 73856093 ^ 126) | 1u;
                        var per = OtherTries;
                        // With other-tries 1.25 each cell gets 1 try plus a second with chance
                        // 0.25.
                        var tries = Mathf.FloorToInt(per) + (Rnd(ref state) < per - Mathf.Floor(per) ? 1 : 0);
                        for (var t = 0; t < tries; t++)
                        {
                            var x = x0 + Rnd(ref state) * Zone;
                            var z = z0 + Rnd(ref state) * Zone;
                            var biome = gen.GetBiome(x, z, 0.02f, false);
                            if (!Other(biome)) continue;
                            var y = gen.GetHeight(x, z, out var mask);
                            // Needs at least 1.5 units above the water line.
                            if (y - Water < 1.5f) continue;
                            // Ash Lands points whose height mask alpha exceeds 0.4 are skipped.
                            if (biome == Heightmap.Biome.AshLands && mask.a > 0.4f) continue;
                            Take(new Vector3(x, y, z), busy, grid, spots);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a point only if no accepted spot lies within Apart and it is outside every
        /// location circle; accepted points enter the grid for later tries.
        /// </summary>
        private static void Take(Vector3 at, List<KeyValuePair<Vector3, float>> busy, Dictionary<long, List<Vector3>> grid, List<Vector3> spots)
        {
            if (Crowded(grid, at)) return;
            foreach (var b in busy)
            {
                var dx = b.Key.x - at.x;
                var dz = b.Key.z - at.z;
                if (dx * dx + dz * dz < b.Value * b.Value) return;
            }

            spots.Add(at);
            Add(grid, at);
        }

        /// <summary>
        /// gz is cast to uint so a negative value does not sign-extend over gx in the high 32 bits;
        /// (-1, 2) and (0, 2) get distinct keys.
        /// </summary>
        private static long Key(int gx, int gz) => (long)gx << 32 ^ (uint)gz;

        private static void Add(Dictionary<long, List<Vector3>> grid, Vector3 at)
        {
            // With Apart 6, a point at (13, -1) falls in cell (2, -1).
            var key = Key(Mathf.FloorToInt(at.x / Apart), Mathf.FloorToInt(at.z / Apart));
            if (!grid.TryGetValue(key, out var list)) grid[key] = list = new List<Vector3>();
            list.Add(at);
        }

        /// <summary>
        /// The 3×3 block suffices because cells are Apart wide.
        /// </summary>
        private static bool Crowded(Dictionary<long, List<Vector3>> grid, Vector3 at)
        {
            var gx = Mathf.FloorToInt(at.x / Apart);
            var gz = Mathf.FloorToInt(at.z / Apart);
            for (var dx = -1; dx <= 1; dx++)
            for (var dz = -1; dz <= 1; dz++)
                if (grid.TryGetValue(Key(gx + dx, gz + dz), out var list) && Near(list, at, Apart))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns false only when it destroyed the vein. Non-owners, unseeded and already settled
        /// veins are left untouched.
        /// </summary>
        internal static bool Settle(ZNetView nv)
        {
            var zdo = nv.GetZDO();
            if (!nv.IsOwner() || !zdo.GetBool(SeededKey, false) || zdo.GetBool(SettledKey, false)) return true;
            // The counter resets on the first call of each frame.
            if (Time.frameCount != settleFrame)
            {
                settleFrame = Time.frameCount;
                settledThisFrame = 0;
            }

            if (++settledThisFrame > SettlePerFrame) return true;
            var zs = ZoneSystem.instance;
            var t = nv.transform;
            if (zs == null || !zs.IsZoneLoaded(t.position)) return true;
            pieces.Clear();
            // A vein within 12 units of a player-built piece is replaced by a blocked stump, which
            // RespawnWalk never regrows.
            Piece.GetAllPiecesInRadius(t.position, 12f, pieces);
            foreach (var p in pieces)
                if (p != null && p.IsPlacedByPlayer())
                {
                    Plugin.Log?.LogInfo("[Азуритовые жилы] у постройки - убрана: " + t.position);
                    Stump(t.position, true);
                    nv.Destroy();
                    return false;
                }

            // Without ground height yet, the vein stays unsettled.
            if (!zs.GetGroundHeight(t.position, out var buried)) return true;
            // Generator heights used at placement may differ from the loaded ground; the ZDO is
            // updated too, so every peer sees the new height.
            var at = t.position;
            at.y = buried;
            t.position = at;
            zdo.SetPosition(at);
            zdo.Set(SettledKey, true);
            return true;
        }

        /// <summary>
        /// Returns false when the zone or ground is unavailable. Any peer moves its transform; only
        /// the owner writes the ZDO.
        /// </summary>
        internal static bool Reground(ZNetView nv)
        {
            var zs = ZoneSystem.instance;
            var t = nv.transform;
            if (zs == null || !zs.IsZoneLoaded(t.position) || !zs.GetGroundHeight(t.position, out var ground)) return false;
            if (Mathf.Abs(ground - t.position.y) > Tolerance)
            {
                var at = t.position;
                at.y = ground;
                t.position = at;
                if (nv.IsOwner()) nv.GetZDO().SetPosition(at);
            }

            return true;
        }

        private static List<ZDO> Stumps()
        {
            var found = new List<ZDO>();
            var index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(StumpId, found, ref index)) { }
            found.RemoveAll(z => z == null || !z.IsValid());
            return found;
        }

        // Отметка выработанного места.
        private static void Stump(Vector3 at, bool blocked)
        {
            // Blocked stumps bar regrowth for good; the stored game time starts RespawnWalk's
            // wait.
            if (ZDOMan.instance == null || ZNet.instance == null) return;
            var hash = StringExtensionMethods.GetStableHashCode(StumpId);
            var zdo = ZDOMan.instance.CreateNewZDO(at, hash);
            if (zdo == null) return;
            zdo.Persistent = true;
            zdo.Distant = false;
            zdo.SetPrefab(hash);
            zdo.Set(TimeKey, (float)ZNet.instance.GetTimeSeconds());
            zdo.Set(BlockedKey, blocked);
        }

        /// <summary>
        /// Starts a walk at most every RespawnEvery seconds, on the server with respawn enabled,
        /// the stump prefab built and a placement pass recorded; then advances it for up to Budget
        /// seconds per frame.
        /// </summary>
        private static void RespawnTick()
        {
            if (respawn == null)
            {
                if (Time.unscaledTime < nextRespawn) return;
                // Advanced before the checks, so a failed check waits a full period.
                nextRespawn = Time.unscaledTime + RespawnEvery;
                if (Tunables.Of("azurite.respawn") <= 0f) return;
                var net = ZNet.instance;
                var zs = ZoneSystem.instance;
                if (net == null || !net.IsServer() || zs == null || ZDOMan.instance == null || WorldGenerator.instance == null || stumpPrefab == null) return;
                if (zs.m_locationInstances == null || zs.m_locationInstances.Count == 0 || !HasPlacedLayer(zs)) return;
                respawn = RespawnWalk();
            }

            var until = Time.realtimeSinceStartup + Budget;
            try
            {
                while (Time.realtimeSinceStartup < until)
                    if (!respawn.MoveNext())
                    {
                        respawn = null;
                        return;
                    }
            }
            catch (Exception e)
            {
                // An exception drops the walk; the next starts from scratch after the interval.
                respawn = null;
                Plugin.Log?.LogWarning("[Азуритовые жилы] возврат: " + e.Message);
            }
        }

        private static IEnumerator<object> RespawnWalk()
        {
            var seed = ZNet.World != null ? ZNet.World.m_seed : 0;
            // Spots are rebuilt only when this key differs from the cached one.
            var key = seed + "_" + ZoneMin + "_" + ZoneMax + "_" + Altitude.ToString() + "_" + OtherTries.ToString();
            if (spotsCache == null || spotsFor != key)
            {
                // The cache is replaced only after a complete walk, so an abandoned walk leaves it
                // intact.
                var fresh = new List<Vector3>();
                var walk = SpotsWalk(fresh);
                while (walk.MoveNext()) yield return null;
                spotsCache = fresh;
                spotsFor = key;
            }

            var found = new List<ZDO>();
            var index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PT_AzuriteVein", found, ref index)) yield return null;
            var veins = new Dictionary<long, List<Vector3>>();
            foreach (var zdo in found)
                if (zdo != null && zdo.IsValid())
                    Add(veins, zdo.GetPosition());
            yield return null;

            var stumps = new List<ZDO>();
            index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(StumpId, stumps, ref index)) yield return null;
            var stumpGrid = new Dictionary<long, List<Vector3>>();
            // Maps each stump's exact stored position back to its ZDO, since the grid holds only
            // positions.
            var stumpAt = new Dictionary<Vector3, ZDO>();
            foreach (var zdo in stumps)
                if (zdo != null && zdo.IsValid())
                {
                    var p = zdo.GetPosition();
                    Add(stumpGrid, p);
                    stumpAt[p] = zdo;
                }

            yield return null;

            var net = ZNet.instance;
            if (net == null || ZDOMan.instance == null) yield break;
            // Peer reference positions plus the local player, for the QuietRange check.
            var players = new List<Vector3>();
            foreach (var peer in net.GetPeers())
                if (peer != null)
                    players.Add(peer.m_refPos);
            if (Player.m_localPlayer != null) players.Add(Player.m_localPlayer.transform.position);

            var now = net.GetTimeSeconds();
            // With respawn-days 2, a stump must be two DayLength spans of game time old.
            double wait = RespawnDays * BlightMist.DayLength;
            var marked = 0;
            var grown = 0;
            var step = 0;
            foreach (var at in spotsCache)
            {
                // Yields every 400 spots and stops if ZDOMan disappeared meanwhile.
                if (++step % 400 == 0)
                {
                    yield return null;
                    if (ZDOMan.instance == null) yield break;
                }

                // A vein within Apart means the spot is still occupied.
                if (Crowded(veins, at)) continue;
                var stump = NearestStump(stumpGrid, stumpAt, at);
                if (stump == null)
                {
                    // No vein and no stump means the place was just worked out; an unblocked stump
                    // stamped now starts its wait.
                    Stump(at, false);
                    marked++;
                }
                else if (stump.IsValid() && !stump.GetBool(BlockedKey, false) && now - stump.GetFloat(TimeKey, 0f) >= wait &&
                         !Near(players, at, QuietRange) && !CorruptMap.InsideAny(at) && Grow(at))
                {
                    // Reached only for an unblocked stump old enough, no player within QuietRange,
                    // a point outside every CorruptMap area and a successful Grow; the new vein
                    // joins the grid.
                    if (!stump.IsOwner()) stump.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(stump);
                    Add(veins, at);
                    grown++;
                }
            }

            if (marked > 0 || grown > 0)
                Plugin.Log?.LogInfo(string.Format("[Азуритовые жилы] выработано мест: +{0}, выросло снова: {1}", marked, grown));
        }

        /// <summary>
        /// True if any world key starts with the placement prefix, whatever its settings suffix.
        /// </summary>
        private static bool HasPlacedLayer(ZoneSystem zs)
        {
            foreach (var line in WorldKeys.Lines())
                if (line.StartsWith(PlacedKey, StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the first stump within Apart found while scanning the 3×3 cells, which is not
        /// always the closest, or null.
        /// </summary>
        private static ZDO NearestStump(Dictionary<long, List<Vector3>> grid, Dictionary<Vector3, ZDO> at, Vector3 p)
        {
            var gx = Mathf.FloorToInt(p.x / Apart);
            var gz = Mathf.FloorToInt(p.z / Apart);
            for (var dx = -1; dx <= 1; dx++)
            for (var dz = -1; dz <= 1; dz++)
            {
                if (!grid.TryGetValue(Key(gx + dx, gz + dz), out var list)) continue;
                foreach (var s in list)
                {
                    var ox = s.x - p.x;
                    var oz = s.z - p.z;
                    if (ox * ox + oz * oz < Apart * Apart && at.TryGetValue(s, out var zdo)) return zdo;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the same vein ZDO as ServerTick, seeded flag included, so Settle treats it like a
        /// placed vein. Returns false without a prefab or ZDO.
        /// </summary>
        private static bool Grow(Vector3 at)
        {
            var prefab = ZNetScene.instance?.GetPrefab("PT_AzuriteVein");
            if (prefab == null) return false;
            var hash = StringExtensionMethods.GetStableHashCode("PT_AzuriteVein");
            var zdo = ZDOMan.instance.CreateNewZDO(at, hash);
            if (zdo == null) return false;
            zdo.Persistent = true;
            zdo.Type = prefab.GetComponent<ZNetView>().m_type;
            zdo.Distant = false;
            zdo.SetPrefab(hash);
            zdo.SetRotation(Quaternion.Euler(0f, Mathf.Abs(at.x * 7.31f + at.z * 3.17f) % 360f, 0f));
            zdo.Set(SeededKey, true);
            return true;
        }

        /// <summary>
        /// Per world start: placement is retried at once, a running walk and cached spots are
        /// dropped, and the first respawn walk waits 60 seconds.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "Start")]
        private static class WorldStart
        {
            private static void Postfix()
            {
                nextTry = 0f;
                respawn = null;
                spotsCache = null;
                nextRespawn = Time.unscaledTime + 60f;
            }
        }

        /// <summary>
        /// Runs every game frame; both ticks throttle themselves.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Update")]
        private static class Poll
        {
            private static void Postfix()
            {
                ServerTick();
                RespawnTick();
            }
        }

        /// <summary>
        /// The stump prefab is built once, a bare object with a persistent ZNetView, and handed to
        /// Content.Prefab on every ZNetScene wake.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Register
        {
            private static void Postfix()
            {
                try
                {
                    if (stumpPrefab == null)
                    {
                        if (shelf == null)
                        {
                            var template = new GameObject("PT_AzuriteStump_Template");
                            template.SetActive(false);
                            UnityEngine.Object.DontDestroyOnLoad(template);
                            shelf = template.transform;
                        }

                        var go = new GameObject(StumpId);
                        go.transform.SetParent(shelf, false);
                        go.AddComponent<ZNetView>().m_persistent = true;
                        stumpPrefab = go;
                    }

                    Content.Prefab(stumpPrefab);
                }
                catch (Exception e)
                {
                    // If building failed, stumpPrefab stays null and RespawnTick never starts a
                    // walk.
                    Plugin.Log?.LogWarning("[Азуритовые жилы] пень: " + e.Message);
                }
            }
        }
    }
}
