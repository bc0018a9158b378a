// Stand-in for the host game: Fish (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fish : MonoBehaviour
{
    public static readonly List<Fish> Instances = new List<Fish>();
    public float m_baseHookChance = 0.5f;
    public List<BaitSetting> m_baits = new List<BaitSetting>();
    public GameObject m_pickupItem;
    public void OnHooked(FishingFloat ff) { }
    /// <summary>
    /// Always false here; the game compares its height with the water level.
    /// </summary>
    public bool IsOutOfWater() { return false; }
    public bool TestBate(FishingFloat ff) { return default; }
    public void FindFloat() { }
    public float GetStaminaUse() { return default; }
    public bool Interact(Humanoid character, bool repeat, bool alt) { return default; }

    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance;
    }
}
