// Stand-in for the host game: FishingFloat (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class FishingFloat : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_maxDistance = 30f;
    public float m_breakDistance = 35f;
    public float m_pullLineSpeed = 1f;
    public float m_pullLineSpeedMaxSkill = 1f;
    public bool m_baitConsumed;
    /// <summary>
    /// Returns a new empty list here; the game returns its list of live floats.
    /// </summary>
    public static List<FishingFloat> GetAllInstances() { return new List<FishingFloat>(); }
    public Character GetOwner() { return null; }
    public string GetBait() { return ""; }
    public Fish GetCatch() { return null; }
    public Transform GetRodTop(Character owner) { return null; }
    public void Message(string msg, bool prioritized = false) { }
    public void FixedUpdate() { }
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { }
    public void ReturnBait() { }
    public static string Catch(Fish fish, Character owner) { return null; }
    public void SetCatch(Fish fish) { }
}
