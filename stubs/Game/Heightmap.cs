// Stand-in for the host game: Heightmap, the terrain patches and the biomes they belong to.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 0x10, AshLands = 0x20, DeepNorth = 0x40,
        Ocean = 0x100, Mistlands = 0x200, All = 0x37F
    }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public Biome m_biome = Biome.Meadows;

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.Meadows;
    public static Heightmap FindHeightmap(Vector3 point) => null;
    /// <summary>
    /// Always true here, from the world generator; the game returns false where no loaded heightmap
    /// covers the point.
    /// </summary>
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(worldPos.x, worldPos.z) : 0f;
        return true;
    }

    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => m_biome;
    public bool GetWorldHeight(Vector3 worldPos, out float height) => GetHeight(worldPos, out height);
    public float GetHeightOffset(Vector3 worldPos) => 0f;
    public bool IsCultivated(Vector3 worldPos) => false;
}
