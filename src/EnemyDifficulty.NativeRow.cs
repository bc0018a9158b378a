namespace PassiveTree
{
    public static partial class EnemyDifficulty
    {
        /// <summary>
        /// Whether a spawn row brings its creature to this biome as a native: the row must name the
        /// biome, and a row over several biomes brings there only kinds no later than the biome.
        /// </summary>
        public static bool NativeRow(SpawnSystem.SpawnData row, Heightmap.Biome biome)
        {
            if (row == null || row.m_prefab == null || (row.m_biome & biome) == 0) return false;
            if (row.m_biome == biome) return true;
            Stage kind = Classify(row.m_prefab.name), land = FromBiome(biome);
            return kind == Stage.None || land == Stage.None || kind <= land;
        }
    }
}
