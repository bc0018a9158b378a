// Stand-in for the host game: WorldGenerator, the world's shape (here a flat meadow at height 31).
using System;
using UnityEngine;

public class WorldGenerator
{
    public struct BiomeSector
    {
        public Heightmap.Biome m_biome;
        public string GetName(bool localized) => m_biome.ToString();
    }

    public static WorldGenerator instance;
    public int m_seed;

    public WorldGenerator(World world)
    {
        m_seed = world != null ? world.m_seed : 0;
        instance = this;
    }

    public static bool InForest(Vector3 pos) => false;
    public static float GetForestFactor(Vector3 pos) => 1f;

    public int GetSeed() => m_seed;
    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => Heightmap.Biome.Meadows;
    public BiomeSector GetBiomeSector(Vector3 point, bool waterAlwaysOcean) => new BiomeSector { m_biome = GetBiome(point) };
    public float GetHeight(float wx, float wy) => 31f;
    public float GetHeight(float wx, float wy, out Color mask) { mask = Color.black; return GetHeight(wx, wy); }
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool noMask = false)
    {
        mask = Color.black;
        return GetHeight(wx, wy);
    }
    /// <summary>
    /// Always reports no height change and no slope; the game samples heights around the center.
    /// </summary>
    public void GetTerrainDelta(Vector3 center, float radius, out float delta, out Vector3 slopeDirection)
    {
        delta = 0f;
        slopeDirection = Vector3.zero;
    }
}
