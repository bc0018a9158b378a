/*
 * Tracks, for the local player, which ammo IDs were fired from crossbows and when, plus a queue of
 * recent shot times. A Harmony postfix on FireProjectileBurst records each qualifying shot. Count
 * reports how many distinct IDs were fired within the last 10 seconds and deletes older entries as
 * it reads. BoltCount trims the queue to the last 3 seconds. Spawning the local player empties
 * both stores.
 */
namespace PassiveTree;

using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// counts distinct ammo among recently fired bolts
public static class AmmoVariety
{
    const float Window = 10f; // judges recently fired ammo, not a live inventory scan

    static readonly Dictionary<string, float> fired = new Dictionary<string, float>();
    static readonly List<string> stale = new List<string>();
    static readonly Queue<float> bolts = new Queue<float>(); // bounded to 3s

    // bolts fired within the last 3s
    public static int BoltCount { get { PruneBolts(); return bolts.Count; } }

    static void PruneBolts()
    {
        while (bolts.Count > 0 && Time.time - bolts.Peek() > 3f) bolts.Dequeue();
    }

    public static int Count
    {
        get
        {
            if (fired.Count == 0) return 0;
            float now = Time.time;
            int n = 0;
            stale.Clear();
            foreach (var kv in fired)
            {
                // A shot exactly 10 seconds old still counts. For example, a shot at 3 read at 12
                // is counted, while at 14 it is marked stale.
                if (now - kv.Value <= Window) n++; else stale.Add(kv.Key);
            }
            // Removal waits until the loop ends because changing the dictionary while enumerating
            // it would throw.
            foreach (string k in stale) fired.Remove(k);
            return n;
        }
    }

    public static string LastId { get; private set; }

    internal static void TestLast(string id) => LastId = id;

    // prefab name, else the shared item name
    public static string Id(ItemDrop.ItemData ammo) =>
        ammo?.m_dropPrefab != null ? ammo.m_dropPrefab.name : ammo?.m_shared?.m_name;

    [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
    static class Fired
    {
        static void Postfix(Attack __instance)
        {
            if (__instance.m_character == null
                || __instance.m_character != Player.m_localPlayer) return;
            // crossbows only
            if (__instance.m_weapon?.m_shared?.m_skillType
                != Skills.SkillType.Crossbows) return;
            string id = Id(__instance.m_ammoItem);
            if (!string.IsNullOrEmpty(id))
            {
                // Overwriting the timestamp means repeated shots of one ID count once and only
                // refresh its window.
                fired[id] = Time.time;
                PruneBolts();
                bolts.Enqueue(Time.time);
                LastId = id;
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    static class Fresh
    {
        static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) { fired.Clear(); bolts.Clear(); }
        }
    }
}
