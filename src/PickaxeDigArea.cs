/*
 * Enlarges the terrain edit made by the local player's pickaxe hits. Before Attack spawns its
 * terrain prefab, the pickaxe area stat is rounded to a 10% step, and the prefab is swapped for a
 * clone whose TerrainOp radii are scaled. Clones are cached per prefab name and percentage under
 * an inactive, persistent parent and registered in ObjectDB's terrain op tables. Both ObjectDB
 * patches call Prepare.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class PickaxeDigArea
{
    const int Step = 10;
    const int MaxPct = 150;

    static Transform shelf;
    static readonly Dictionary<(string, int), GameObject> variants = new();

    static Transform Shelf()
    {
        if (shelf != null) return shelf;
        var go = new GameObject("PT_PickaxeDigOps");
        // The inactive parent keeps the clones from running, and DontDestroyOnLoad keeps them
        // across scene loads.
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(go);
        shelf = go.transform;
        return shelf;
    }

    static void Scale(TerrainOp.Settings s, float k)
    {
        s.m_levelRadius *= k; s.m_raiseRadius *= k;
        s.m_smoothRadius *= k; s.m_paintRadius *= k;
    }

    static GameObject Variant(ObjectDB db, GameObject prefab, int pct)
    {
        string name = Utils.GetPrefabName(prefab);
        // A destroyed cached clone compares equal to null and is rebuilt; a live one is registered
        // again in the given ObjectDB.
        if (variants.TryGetValue((name, pct), out var cached) && cached != null)
        {
            Register(db, cached); return cached;
        }
        var copy = UnityEngine.Object.Instantiate(prefab, Shelf());
        copy.name = name + "_pt" + pct;
        foreach (var op in copy.GetComponentsInChildren<TerrainOp>(true))
            Scale(op.m_settings, 1f + pct / 100f);
        variants[(name, pct)] = copy;
        Register(db, copy);
        return copy;
    }

    static void Register(ObjectDB db, GameObject copy)
    {
        if (db == null || copy == null) return;
        var op = copy.GetComponent<TerrainOp>();
        if (op == null) return;
        if (!db.m_terrainOps.Contains(op)) db.m_terrainOps.Add(op);
        // Makes a lookup by the clone's prefab hash resolve to its op.
        db.m_terrainOpsByHash[db.GetPrefabHash(copy)] = op;
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    static class DB_Awake
    {
        static void Postfix(ObjectDB __instance) => Prepare(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    static class DB_Copy
    {
        static void Postfix(ObjectDB __instance) => Prepare(__instance);
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.SpawnOnHitTerrain))]
    static class Attack_SpawnOnHitTerrain
    {
        static void Prefix(Character character, ItemDrop.ItemData weapon, ref GameObject prefab)
        {
            if (prefab == null || character == null || character != Player.m_localPlayer
                || weapon?.m_shared == null) return;
            if (weapon.m_shared.m_skillType != Skills.SkillType.Pickaxes
                || prefab.GetComponent<TerrainOp>() == null) return;
            var stats = Progress.Current?.Stats;
            if (stats == null) return;
            float share = stats.Get(Stat.AreaPct, Subjects.Of(Subject.Pickaxes).Slotted());
            // Rounded to the nearest step and capped: a share of 0.34 gives 30, 0.36 gives 40, and
            // anything above 1.5 gives 150.
            int pct = Mathf.Clamp(Mathf.RoundToInt(share * 100f / Step) * Step, 0, MaxPct);
            if (pct <= 0) return;
            var copy = Variant(ObjectDB.instance, prefab, pct);
            if (copy != null) prefab = copy;
        }
    }
}
