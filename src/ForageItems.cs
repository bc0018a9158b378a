/*
 * Finds the food items that can be picked in the wild, and prepares the gathering code when the
 * local player spawns. Scan reads every prefab of the current ZNetScene once per scene instance
 * and fills a name set that IsWildFood and WildFood query. Each query calls Scan first, so results
 * stay empty until a scene exists. The WarmUp postfix runs Scan, touches WoodItems, and compiles
 * the Harmony patches on Pickable's Interact and RPC_Pick ahead of use.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class ForageItems
    {
        private static readonly HashSet<string> food = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// The scene last scanned; a different instance triggers a new scan, which adds to the
        /// existing set.
        /// </summary>
        private static ZNetScene scanned;

        public static bool IsWildFood(string prefabName)
        {
            Scan();
            return prefabName != null && food.Contains(prefabName);
        }

        public static IEnumerable<string> WildFood
        {
            get
            {
                Scan();
                return food;
            }
        }

        private static void Scan()
        {
            ZNetScene zs = ZNetScene.instance;
            if (zs == null || zs == scanned || zs.m_prefabs == null) return;
            scanned = zs;

            // Names of the grown results of plants that need cultivated ground.
            var grows = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (GameObject go in zs.m_prefabs)
            {
                Plant plant = go != null ? go.GetComponent<Plant>() : null;
                if (plant?.m_grownPrefabs == null || !plant.m_needCultivatedGround) continue;
                foreach (GameObject grown in plant.m_grownPrefabs)
                {
                    if (grown != null) grows.Add(Utils.GetPrefabName(grown));
                }
            }

            foreach (GameObject go in zs.m_prefabs)
            {
                Pickable pick = go != null ? go.GetComponent<Pickable>() : null;
                if (pick?.m_itemPrefab == null) continue;
                // Skips farm produce that does not respawn, so planted crops are not counted as
                // wild food.
                if (grows.Contains(Utils.GetPrefabName(go)) && pick.m_respawnTimeMinutes <= 0f) continue;
                ItemDrop.ItemData.SharedData shared = pick.m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) continue;
                // Excludes consumables that give no health, stamina or eitr.
                if (shared.m_food + shared.m_foodStamina + shared.m_foodEitr <= 0f) continue;
                food.Add(Utils.GetPrefabName(pick.m_itemPrefab));
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class WarmUp
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                try
                {
                    Scan();
                    WoodItems.Is("");
                    MethodBase[] burst =
                    {
                        AccessTools.Method(typeof(Pickable), "Interact"),
                        AccessTools.Method(typeof(Pickable), "RPC_Pick"),
                    };
                    foreach (MethodBase target in burst)
                    {
                        Patches patches = target != null ? Harmony.GetPatchInfo(target) : null;
                        if (patches == null) continue;
                        // PrepareMethod forces JIT compilation of each patch now, so the first
                        // pick does not pay that cost. Generic method definitions are skipped
                        // because they cannot be prepared without type arguments.
                        foreach (ReadOnlyCollection<Patch> set in new[] { patches.Prefixes, patches.Postfixes, patches.Finalizers })
                        {
                            foreach (Patch p in set)
                            {
                                if (p.PatchMethod != null && !p.PatchMethod.IsGenericMethodDefinition)
                                {
                                    RuntimeHelpers.PrepareMethod(p.PatchMethod.MethodHandle);
                                }
                            }
                        }
                    }
                }
                catch (System.Exception err)
                {
                    // A failure only logs a warning, so spawning continues.
                    Plugin.Log?.LogWarning("gathering warm-up: " + err.Message);
                }
            }
        }
    }
}
