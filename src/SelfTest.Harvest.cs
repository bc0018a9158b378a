/*
 * Helpers for loot tests: one drops an item prefab half a metre above a point, one sums the stacks
 * of loaded item drops near a point, and one counts item ZDOs the world holds above 2800 m around
 * a slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static GameObject HDrop(string prefab, Vector3 at)
        {
            GameObject p = ZNetScene.instance.GetPrefab(prefab);
            if (p == null) return null;
            GameObject g = UnityEngine.Object.Instantiate(p, at + Vector3.up * 0.5f, Quaternion.identity);
            g.name = prefab + "(halls test)";
            ItemDrop d = g.GetComponent<ItemDrop>();
            // Without auto pickup a nearby player wouldn't take the item and change the counts.
            if (d != null) d.m_autoPickup = false;
            return g;
        }

        static int HItemsNear(Vector3 at, float r)
        {
            // A drop without item data counts as a stack of 1.
            return UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d != null && Vector3.Distance(d.transform.position, at) < r)
                .Sum(d => d.m_itemData != null ? d.m_itemData.m_stack : 1);
        }

        /// <summary>
        /// The ZDOs of the items the game's own save holds near a slot, up in the halls' height
        /// (above 2800 m). Walked across the zones within 140 m of the slot on each side.
        /// </summary>
        static int HItemZdos(Vector3 slot)
        {
            List<ZDO> got = new List<ZDO>();
            HashSet<Vector2s> zones = new HashSet<Vector2s>();
            // Steps of 28 m across ±140 m; the set keeps each zone to a single lookup.
            for (float dx = -140f; dx <= 140f; dx += 28f)
                for (float dz = -140f; dz <= 140f; dz += 28f)
                {
                    Vector2s z = ZoneSystem.GetZone(slot + new Vector3(dx, 0, dz));
                    if (zones.Add(z))
                        ZDOMan.instance.FindSectorObjects(z, new SimulationDistance(0, 0, false), got, null);
                }
            // Distinct keeps a ZDO listed twice from being counted twice.
            return got.Distinct().Count(o =>
            {
                GameObject p = ZNetScene.instance.GetPrefab(o.GetPrefab());
                return p != null && p.GetComponent<ItemDrop>() != null && o.GetPosition().y > 2800f;
            });
        }
    }
}
