// Stand-in for the host game: SpawnAbility (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Setup does nothing here, whereas in the game it spawns the prefabs. TargetType has no values
/// here.
/// </summary>
public class SpawnAbility : MonoBehaviour
{
    public List<LevelUpSettings> m_levelUpSettings = new List<LevelUpSettings>();
    public Skills.SkillType m_copySkill;
    public EffectList m_spawnEffects = new EffectList();
    public int m_maxSpawned;
    public bool m_setMaxInstancesFromWeaponLevel;
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public TargetType m_targetType;
    
    public enum TargetType {  }
    public int m_minToSpawn = 1;
    public int m_maxToSpawn = 1;
    public float m_spawnRadius = 3f;
    public void Setup(Character owner, ItemDrop.ItemData item) { }

    public class LevelUpSettings
    {
    }
}
