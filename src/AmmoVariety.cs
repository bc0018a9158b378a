/*
 * Records the local player's crossbow shots from a FireProjectileBurst hook. Each shot stamps its
 * ammo id with the current time in a dictionary, appends the time to a queue and becomes LastId.
 * Count and BoltCount are worked out when read, each removing entries that have aged past its
 * window of ten or three seconds. The queue is also pruned before each new shot. A local spawn
 * empties both collections but leaves LastId as it was.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>Tracks which kinds of ammo the player has recently fired from a crossbow, and how many shots fall within a short window.</summary>
public static class AmmoVariety
{
    /// <summary>Identifies a kind of ammo by its drop prefab, else by its shared name.</summary>
    public static string Id(ItemDrop.ItemData ammo) => ammo?.m_dropPrefab != null ? ammo.m_dropPrefab.name : ammo?.m_shared?.m_name;


    /// <summary>Drops shots older than the bolt window.</summary>
    private static void PruneBolts()
    {
        // The queue is oldest first, so once the head is inside the window every later entry is
        // too and the loop can stop. Example: shots at 1, 2 and 4.5 read at 5 drop the shot at 1
        // (4 seconds old) and keep the one at 2 (exactly 3, not more).
        while (bolts.Count > 0 && Time.time - bolts.Peek() > BoltWindow) { _ = bolts.Dequeue(); }
    }

    /// <summary>Seconds a fired kind of ammo stays counted.</summary>
    private const float Window = 10f;

    /// <summary>Different kinds of ammo fired within the last <see cref="Window"/> seconds. Forgets the older ones.</summary>
    public static int Count
    {
        get
        {
            if (fired.Count == 0) { return 0; }
            float now = Time.time;
            int active = 0;
            // Keys are gathered first and removed afterwards because removing from the dictionary
            // during its enumeration would throw; stale is a shared scratch list reused on every
            // read.
            stale.Clear();
            foreach (KeyValuePair<string, float> kv in fired)
            {
                // An entry exactly Window seconds old still counts; only strictly older ones are
                // forgotten.
                if (now - kv.Value > Window) { stale.Add(kv.Key); continue; }
                active++;
            }
            foreach (string id in stale) { _ = fired.Remove(id); }
            return active;
        }
    }

    /// <summary>Shots fired within the last <see cref="BoltWindow"/> seconds.</summary>
    public static int BoltCount
    {
        get { PruneBolts(); return bolts.Count; }
    }

    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    private static class Fired
    {
        private static void Postfix(Attack __instance)
        {
            if (__instance.m_character == null || __instance.m_character != Player.m_localPlayer) { return; }
            ItemDrop.ItemData weapon = __instance.m_weapon;
            // Any weapon whose skill is not Crossbows is ignored, as is a missing weapon or shared
            // data.
            if (weapon?.m_shared?.m_skillType != Skills.SkillType.Crossbows) { return; }
            string id = Id(__instance.m_ammoItem);
            // With no ammo, or ammo without a drop prefab or name, nothing is recorded and LastId
            // keeps its old value.
            if (string.IsNullOrEmpty(id)) { return; }
            // Firing the same ammo again only refreshes its time, so Count counts kinds, while the
            // queue gets one entry per burst.
            fired[id] = Time.time;
            // Pruning before each enqueue stops the queue from growing while BoltCount goes
            // unread.
            PruneBolts();
            bolts.Enqueue(Time.time);
            LastId = id;
        }
    }

    /// <summary>Forgets all fired ammo when the local player spawns.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class Fresh
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) { return; }
            fired.Clear();
            bolts.Clear();
        }
    }

    /// <summary>
    /// Ammo id to the Time.time of its latest shot.
    /// </summary>
    private static readonly Dictionary<string, float> fired = new();

    private static readonly List<string> stale = new();

    /// <summary>Seconds a shot counts toward <see cref="BoltCount"/>.</summary>
    private const float BoltWindow = 3f;

    /// <summary>When each shot was fired, oldest first.</summary>
    private static readonly Queue<float> bolts = new();

    /// <summary>The kind of ammo fired most recently.</summary>
    public static string LastId { get; private set; }

    /// <summary>Test seam: sets <see cref="LastId"/> as if that ammo had just been fired.</summary>
    internal static void TestLast(string id) => LastId = id;
}
