// Stand-in for the host game: SpawnArea, a spawner that keeps creatures around itself.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }

    public float m_levelupChance = 15f;
    public List<SpawnData> m_prefabs = new List<SpawnData>();

    public void Awake() { }
    public float GetLevelUpChance() => m_levelupChance;
}
