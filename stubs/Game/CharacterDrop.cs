// Stand-in for the host game: CharacterDrop (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Nothing ever drops here: OnDeath and DropItems are empty and GenerateDropList returns null,
/// unlike the game's.
/// </summary>
public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public bool m_levelMultiplierNotAmount;
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }

    public static readonly Dictionary<int, int> s_pseudoCounter = new Dictionary<int, int>();
    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;
    public bool m_dropsEnabled = true;
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool onePerPlayer = false) { }
    public void OnDeath() { }
    public List<KeyValuePair<GameObject, int>> GenerateDropList() { return default; }
    public void Start() { }
}
