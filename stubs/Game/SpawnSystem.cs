// Stand-in for the host game: SpawnSystem, the per-zone spawner of the world's creatures.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// In this spawner stub, UpdateSpawning, UpdateSpawnList and Spawn do nothing, so no creature ever
/// appears. It only tracks its live instances.
/// </summary>
public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_levelUpMinCenterDistance;
        public string m_requiredGlobalKey = "";
        public string m_requiredEnvironment = "";
        public List<string> m_requiredEnvironments = new List<string>();
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;

        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }

    public static List<SpawnSystem> m_instances = new List<SpawnSystem>();
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public ZNetView m_nview;

    public void Awake()
    {
        m_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    public void OnDestroy() => m_instances.Remove(this);
    public void UpdateSpawning() { }
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners) { }
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner) { }
    /// <summary>
    /// Always gives 10, ignoring the override that the game uses when it is above zero.
    /// </summary>
    public static float GetLevelUpChance(Vector3 position, float levelUpChanceOverride = 0f) => 10f;
}
