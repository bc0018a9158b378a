using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// PvE blight mists: red fog zones over part of the map. Each mist has a
/// seeded organic outline, a level, an altar spot on dry ground and a ZDO
/// record. Mists are never placed over player buildings or on top of another
/// mist, and at most three are open at once.
/// </summary>
public static class CorruptZones
{
    public const string Name = "PT_CorruptionZone";

    private static GameObject prefab;
    private static Transform shelf;
    // Largest area a mist may cover, in m².
    public const float MaxArea = 250000f;

    // ZDO keys.
    internal static readonly int SeedKey = "pt_corrupt_seed".GetStableHashCode();
    internal static readonly int RadiusKey = "pt_corrupt_radius".GetStableHashCode();

    internal static readonly List<CorruptZone> Live = new List<CorruptZone>();
    private static readonly List<Piece> pieces = new List<Piece>();

    /// <summary>The mist a point lies in, if any. The deepest one wins when
    /// mists overlap; interiors are never inside a mist.</summary>
    public static CorruptZone At(Vector3 p)
    {
        // Interiors are handled first, so a point in a dungeon is never in a mist, even one that
        // lies over it.
        if (Character.InInterior(p)) return null;
        CorruptZone best = null;
        // Starting at 0 means only points strictly inside an outline count. A point on the edge or
        // outside gives null.
        float d = 0f;
        foreach (var z in Live)
        {
            // Shape is null until the zone has been set up.
            if (z == null || z.Shape == null) continue;
            float dd = z.Shape.Depth(p);
            if (dd > d) { d = dd; best = z; }
        }
        return best;
    }
    public static bool Inside(Vector3 p) => At(p) != null;

    private static float Water
        => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    private static bool Land(float x, float z)
        => WorldGenerator.instance != null
            && WorldGenerator.instance.GetHeight(x, z) > Water + 0.5f;

    /// <summary>True if a player-placed piece lies inside the outline of
    /// <see cref="s"/> or within 10 m of it.</summary>
    private static bool Built(Shape s)
    {
        pieces.Clear();
        // The search radius of Max plus 10 m covers every point the depth test below can accept.
        Piece.GetAllPiecesInRadius(s.Center, s.Max + 10f, pieces);
        foreach (var p in pieces)
        {
            if (p == null) continue;
            if (!p.IsPlacedByPlayer()) continue;
            // The test reaches 10 m outside the edge, because depth is negative outside the
            // outline.
            if (s.Depth(p.transform.position) > -10f) return true;
        }
        return false;
    }

    /// <param name="radius">&gt;0 makes a mist of that size; 0 or less rolls
    /// the size from the mist's level.</param>
    public static GameObject Spawn(Vector3 near, float radius, bool here, out string why)
    {
        why = null;
        bool reroll = radius <= 0f;
        // Placeholder size used to find a spot; a rolled size is replaced by the level's radius
        // afterwards.
        if (reroll) radius = 225f;
        if (ZNetScene.instance == null || prefab == null)
        {
            why = "world is not ready"; return null;
        }
        if (CorruptMap.Count() >= 3)
        {
            why = "the world already has 3 mists; one has to close first"; return null;
        }

        // Both time and position feed the seed, so repeated spawns at the same place still differ.
        var rng = new System.Random(System.Environment.TickCount ^ near.GetHashCode());
        Vector3 center = Vector3.zero;
        int seed = 0;
        bool ok = false;
        if (here)
        {
            if (!Land(near.x, near.z)) { why = "you are not standing over land"; return null; }
            bool overlap = false;
            for (int i = 0; i < 20 && !ok; i++)
            {
                seed = rng.Next();
                var cand = new Shape(near, seed, reroll
                    ? BlightMist.RadiusFor(LevelOf(new Shape(near, seed, radius)))
                    : radius);
                if (CorruptMap.Overlaps(cand)) { overlap = true; continue; }
                ok = !Built(cand);
            }
            // An overlap on any attempt is reported as the reason, even if later attempts ran into
            // buildings.
            why = !ok ? (overlap ? "another mist is too close" : "player buildings are in the way") : null;
            if (!ok) return null;
            center = near;
        }
        else
        {
            // Candidate places around the player, over land, clear of player
            // builds and other mists. If none lies at a good distance, the
            // first clear candidate is taken.
            Vector3 fC = Vector3.zero; int fS = 0; bool hasF = false;
            for (int i = 0; i < 80 && !ok; i++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                // The center is placed 0.9 to 1.6 radii away. For example, at r 225 that is 202 to
                // 360 m.
                float dist = radius * (0.9f + (float)rng.NextDouble() * 0.7f);
                var c = near + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * dist;
                if (!Land(c.x, c.z)) continue;
                int s = rng.Next();
                var shape = new Shape(c, s, radius);
                if (Built(shape) || CorruptMap.Overlaps(shape)) continue;
                if (!hasF) { fC = c; fS = s; hasF = true; }
                // The player stays outside the mist, 8 to 40 m from its edge.
                float depth = shape.Depth(near);
                if (depth < -8f && depth > -40f) { center = c; seed = s; ok = true; }
            }
            // If no candidate leaves the player 8 to 40 m outside the edge, the first clear
            // candidate is used, even if the player ends up inside.
            if (!ok && hasF) { center = fC; seed = fS; ok = true; }
        }
        if (!ok) { why = "no land nearby without player buildings"; return null; }

        int level = LevelOf(new Shape(center, seed, radius));
        // A rolled size follows the level; an explicit size keeps what was asked.
        if (reroll)
        {
            float r = BlightMist.RadiusFor(level);
            var shape = new Shape(center, seed, r);
            // The level-sized outline is kept only if it still avoids buildings and other mists.
            // Otherwise the placement size stays.
            if (!Built(shape) && !CorruptMap.Overlaps(shape))
            {
                radius = r;
                level = Mathf.Max(level, LevelOf(new Shape(center, seed, radius)));
            }
        }
        center.y = WorldGenerator.instance.GetHeight(center.x, center.z);
        var inst = UnityEngine.Object.Instantiate(prefab, center, Quaternion.identity);
        var znv = inst.GetComponent<ZNetView>();
        if (znv == null || !znv.IsValid())
        {
            // Without a valid network view there is no ZDO to write the record into, so the
            // instance is removed.
            UnityEngine.Object.Destroy(inst);
            why = "network object failed"; return null;
        }
        Describe(znv.GetZDO(), center, seed, radius, level, rng, true);
        return inst;
    }

    /// <summary>Writes a new mist's record into its ZDO, places its altar and
    /// announces it. Returns the mist's uid.</summary>
    internal static string Describe(
        ZDO zdo,
        Vector3 pick,
        int seed,
        float radius,
        int level,
        System.Random rng,
        bool loaded
    )
    {
        // Capping comes first so the stored radius, the area and the need all agree.
        radius = Capped(pick, seed, radius);
        var shape = new Shape(pick, seed, radius);
        Heightmap.Biome biome;
        // The level is rolled again here, so the level passed in is overwritten.
        level = LevelOf(shape, out biome);
        string uid = System.Guid.NewGuid().ToString("N").Substring(0, 12);
        var altar = AltarSpot(shape, rng);
        int need = BlightMist.NeedFor(shape.Area, level);
        zdo.Set(SeedKey, seed);
        zdo.Set(RadiusKey, radius);
        zdo.Set(BlightMist.UidKey, uid);
        zdo.Set(BlightMist.LevelKey, level);
        zdo.Set(BlightMist.BiomeKey, (int)biome);
        zdo.Set(BlightMist.AltarKey, altar);
        zdo.Set(BlightMist.NeedKey, need);
        zdo.Set(BlightMist.BornKey, (long)BlightMist.Now);
        zdo.Set(BlightMist.StateKey, 0);
        // A loaded area gets a live altar; a bare record gets only the altar's record.
        if (loaded) BlightAltar.Place(altar, uid);
        else BlightAltar.PlaceRecord(altar, uid);
        BlightMist.RequestClaim(uid, pick, seed, radius);
        BlightMist.Broadcast(0, pick, uid);
        Plugin.Log?.LogInfo($"[Blight] {uid} at {pick.x:0},{pick.z:0} "
            + $"r{radius:0} level {level} area {shape.Area:0} need {need} "
            + $"altar {altar.x:0},{altar.z:0}");
        return uid;
    }

    /// <summary>Creates a mist's record as a bare ZDO, without an instance.</summary>
    internal static string SpawnRecord(Vector3 pick, int seed, float radius, int level, System.Random rng)
    {
        if (ZDOMan.instance == null || prefab == null) return null;
        int nameHash = Name.GetStableHashCode();
        pick.y = WorldGenerator.instance.GetHeight(pick.x, pick.z);
        var zdo = ZDOMan.instance.CreateNewZDO(pick, nameHash);
        if (zdo == null) return null;
        // Persistent and distant, so the record is saved and synced even when no one is near.
        zdo.Persistent = true;
        zdo.Distant = true;
        zdo.Type = prefab.GetComponent<ZNetView>().m_type;
        zdo.SetPrefab(nameHash);
        return Describe(zdo, pick, seed, radius, level, rng, false);
    }

    /// <summary>The radius that fits <see cref="MaxArea"/>, shrinking an
    /// over-sized outline without changing anything smaller.</summary>
    public static float Capped(Vector3 c, int seed, float radius)
    {
        float area = new Shape(c, seed, radius).Area;
        // Area grows with the square of the radius, so scaling by the square root hits MaxArea
        // exactly. For example, 1,000,000 m² scales the radius by 0.5.
        return area <= MaxArea ? radius : radius * Mathf.Sqrt(MaxArea / area);
    }

    /// <summary>The same roll, by position alone (no ZDO kept).</summary>
    internal static int LevelAt(Vector3 c, int seed, float radius)
        => LevelOf(new Shape(c, seed, radius));

    /// <summary>Any player-made object inside the footprint or within 20 m of
    /// its edge.</summary>
    internal static bool BuiltAnywhere(Shape s, List<ZDO> scratch)
    {
        var zm = ZDOMan.instance;
        if (zm == null) return false;
        var sector = ZoneSystem.GetZone(s.Center);
        // Converts the reach into a count of 64 m sectors, with one extra sector for margin.
        int radius = Mathf.CeilToInt((s.Max + 20f) / 64f) + 1;
        scratch.Clear();
        zm.FindSectorObjects(sector, new SimulationDistance(radius, 0, true), scratch);
        foreach (var z in scratch)
        {
            // Objects with no creator are world-generated, so only objects a player made count.
            if (z == null || z.GetLong(ZDOVars.s_creator, 0L) == 0L) continue;
            if (s.Depth(z.GetPosition()) > -20f) return true;
        }
        return false;
    }

    /// <summary>The level of a blight mist, from the creature level
    /// progression.</summary>
    private static int LevelOf(Shape s)
        => CreatureLevels.NextBossLevel();

    private static int LevelOf(Shape s, out Heightmap.Biome top)
    {
        top = CreatureLevels.NextBossBiome();
        return CreatureLevels.NextBossLevel();
    }

    /// <summary>
    /// The biome the outline covers most ground in, inner ground counting
    /// most and water not at all. Ties go to the higher-level biome.
    /// </summary>
    public static Heightmap.Biome MainBiome(Shape s)
    {
        var wg = WorldGenerator.instance;
        if (wg == null) return Heightmap.Biome.Meadows;
        var weights = new Dictionary<Heightmap.Biome, float>();
        for (int ring = 0; ring < 6; ring++)
        {
            // Ring midpoints run from 1/12 to 11/12 of the way out. The same value weights each
            // sample, so outer samples count more here.
            float t = (ring + 0.5f) / 6f;
            for (int i = 0; i < 32; i++)
            {
                // Odd rings are turned half a step so the samples don't line up along the spokes.
                float a = (i + (ring % 2) * 0.5f) * Mathf.PI * 2f / 32f;
                var edge = s.Edge(a);
                var b = wg.GetBiome(s.Center + (edge - s.Center) * t);
                if (b == Heightmap.Biome.Ocean) continue;   // water, not ground
                weights.TryGetValue(b, out float w);
                weights[b] = w + t;   // inner ground counts most
            }
        }
        // Meadows is returned when every sample is water.
        var top = Heightmap.Biome.Meadows; float best = 0f;
        foreach (var kv in weights)
            if (kv.Value > best || (kv.Value == best
                    && BiomeLevels.Of(kv.Key) > BiomeLevels.Of(top)))
                { best = kv.Value; top = kv.Key; }
        return top;
    }

    /// <summary>A spot on dry ground inside the outline – the altar must be
    /// reachable.</summary>
    private static Vector3 AltarSpot(Shape s, System.Random rng)
    {
        for (int tries = 0; tries < 60; tries++)
        {
            float a = (float)rng.NextDouble() * Mathf.PI * 2f;
            float d = (float)rng.NextDouble() * s.Max * 0.6f;
            var p = s.Center + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
            // The altar sits at least 0.35 of the smallest radius inside the edge, so it isn't
            // right at the boundary.
            if (s.Depth(p) < s.Min * 0.35f) continue;
            if (!Land(p.x, p.z)) continue;
            p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
            return p;
        }
        // After 60 failed tries the center is used, even if it is over water.
        var c = s.Center;
        c.y = WorldGenerator.instance.GetHeight(c.x, c.z);
        return c;
    }

    /// <summary>Closes every mist within range; returns how many.</summary>
    public static int Clear(Vector3 near, float range)
    {
        int n = 0;
        // A copy is used because closing a mist may change Live while the loop runs.
        foreach (var z in Live.ToArray())
        {
            if (z == null || z.Shape == null) continue;
            var c = z.Shape.Center;
            if (new Vector2(c.x - near.x, c.z - near.z).magnitude > range + z.Shape.Max) continue;
            var znv = z.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid()) continue;
            if (!string.IsNullOrEmpty(z.Uid)) { BlightMist.RequestClose(z.Uid, false); n++; continue; }
            // Mists without a uid are destroyed directly.
            if (!znv.IsOwner()) znv.ClaimOwnership();
            ZNetScene.instance.Destroy(z.gameObject);
            n++;
        }
        return n;
    }

    /// <summary>Registers the prefab once.</summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class Register
    {
        private static void Postfix()
        {
            try
            {
                if (prefab == null)
                {
                    // The template sits under an inactive parent so it never
                    // runs itself.
                    if (shelf == null)
                    {
                        var parkGo = new GameObject("PT_CorruptionZone_Template");
                        // The template parent is inactive and survives scene loads, so the prefab
                        // is kept but never wakes.
                        parkGo.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(parkGo);
                        shelf = parkGo.transform;
                    }
                    var go = new GameObject(Name);
                    go.transform.SetParent(shelf, false);
                    var znv = go.AddComponent<ZNetView>();
                    znv.m_persistent = true;
                    znv.m_distant = true;
                    go.AddComponent<CorruptZone>();
                    prefab = go;
                }
                Content.Prefab(prefab);
            }
            catch (Exception e)
            { Plugin.Log?.LogWarning($"[Corruption] {e.Message}"); }
        }
    }

    /// <summary>
    /// The outline of a mist, generated from the seed: five random harmonics
    /// around the radius, so no two mists have the same silhouette.
    /// </summary>
    public sealed class Shape
    {
        public const int N = 128;
        public readonly Vector3 Center;
        public float Max, Min;

        public Shape(Vector3 center, int seed, float radius)
        {
            Center = center;
            var rng = new System.Random(seed);
            const int harmonics = 5;
            var amp = new float[harmonics];
            var phase = new float[harmonics];
            for (int h = 0; h < harmonics; h++)
            {
                // Higher harmonics get smaller amplitudes (divided by sqrt(h+1)), so the outline
                // wobbles without spiking.
                amp[h] = (0.09f + (float)rng.NextDouble() * 0.13f) / Mathf.Sqrt(h + 1);
                phase[h] = (float)rng.NextDouble() * Mathf.PI * 2f;
            }
            Max = 0f; Min = float.MaxValue;
            for (int i = 0; i < N; i++)
            {
                float angle = i * Mathf.PI * 2f / N;
                float f = 1f;
                for (int h = 0; h < harmonics; h++)
                    f += amp[h] * Mathf.Sin((h + 2) * angle + phase[h]);
                // Clamping keeps every radius between 0.45 and 1.6 times the nominal radius, so
                // the outline never folds in or flies out.
                R[i] = radius * Mathf.Clamp(f, 0.45f, 1.6f);
                Max = Mathf.Max(Max, R[i]);
                Min = Mathf.Min(Min, R[i]);
            }
        }

        private Shape(Vector3 center) { Center = center; }

        /// <summary>The same outline around an anchor, smaller or larger.
        /// Radii and extremes move together, so the outline keeps its
        /// silhouette.</summary>
        public Shape Scaled(Vector3 anchor, float s)
        {
            var c = new Shape(anchor + (Center - anchor) * s);
            for (int i = 0; i < N; i++) c.R[i] = R[i] * s;
            c.Max = Max * s; c.Min = Min * s;
            return c;
        }

        /// <summary>Distance from the center along ANGLE, per the seed.</summary>
        public readonly float[] R = new float[N];

        /// <summary>Area in m².</summary>
        public float Area
        {
            // This is the polar area: the sum of ½r² over slices of 2π/N each. A circle of r 100
            // gives 31,416 m².
            get { float a = 0f; for (int i = 0; i < N; i++) a += R[i] * R[i]; return a * Mathf.PI / N; }
        }

        /// <summary>Radius at an angle.</summary>
        public float RadiusAt(float angle)
        {
            float t = Mathf.Repeat(angle, Mathf.PI * 2f) / (Mathf.PI * 2f) * N;
            int i = (int)t; float f = t - i;
            // Interpolation wraps from the last sample back to the first, so the outline closes.
            return Mathf.Lerp(R[i % N], R[(i + 1) % N], f);
        }

        /// <summary>How far INSIDE the outline a point is (negative = outside,
        /// distance from the edge).</summary>
        public float Depth(Vector3 p)
        {
            float dx = p.x - Center.x, dz = p.z - Center.z;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            // Far outside, the outline lookup is skipped.
            if (d > Max + 50f) return Max - d;
            return RadiusAt(Mathf.Atan2(dz, dx)) - d;
        }

        /// <summary>The boundary point at an angle, for drawing.</summary>
        public Vector3 Edge(float angle)
        {
            float r = RadiusAt(angle);
            return new Vector3(Center.x + Mathf.Cos(angle) * r, Center.y,
                Center.z + Mathf.Sin(angle) * r);
        }
    }
}
