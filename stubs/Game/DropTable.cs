// Stand-in for the host game: DropTable (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;
    public DropTable Clone() { DropTable t = (DropTable)MemberwiseClone(); t.m_drops = new List<DropData>(m_drops); return t; }
    /// <summary>
    /// Gives null here; the game rolls the table and returns the chosen drops.
    /// </summary>
    public List<GameObject> GetDropList() { return default; }
    public List<ItemDrop.ItemData> GetDropListItems() { return default; }

    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }
}
