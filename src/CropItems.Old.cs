/*
 * Decides whether an item prefab name is a cultivated-ground crop item, using a fixed name set
 * plus names gathered from the live ZNetScene. Is and All both call Scan first, and Scan runs once
 * for each new scene instance that has prefabs. Names it finds are added to the shared set and to
 * an ordered list. The set only grows, while the list is rebuilt on each scan, so All yields only
 * names a scan produced.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Cultivated-ground crop drops: a known list, extended by a scan of ZNetScene
    public static class CropItems
    {
        private static readonly HashSet<string> Known = new HashSet<string>(System.StringComparer.Ordinal)
            { "Carrot", "Turnip", "Onion", "Barley", "Flax",
              "CarrotSeeds", "TurnipSeeds", "OnionSeeds",
              "JotunPuffs", "Magecap", "Fiddleheadfern", "Vineberry", "SmokePuff" };
        private static readonly HashSet<string> all = new HashSet<string>(Known, System.StringComparer.Ordinal);
        private static readonly List<string> stacked = new List<string>();
        /// <summary>
        /// Scene instance last scanned; comparing against it keeps Scan from repeating work while
        /// the same scene stays loaded.
        /// </summary>
        private static ZNetScene scanned;

        public static bool Is(string prefabName)
        {
            Scan();
            return prefabName != null && all.Contains(prefabName);
        }
        public static IEnumerable<string> All { get { Scan(); return stacked; } }

        private static void Scan()
        {
            ZNetScene current = ZNetScene.instance;
            // Returns without recording the scene while it has no prefabs yet, so a later call can
            // still scan once they load.
            if (current == null || current == scanned || current.m_prefabs == null || current.m_prefabs.Count == 0) return;
            scanned = current;
            stacked.Clear();
            HashSet<string> grown = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (GameObject prefab in current.m_prefabs)
            {
                Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
                // Only plants that need cultivated ground count: their grown prefab names feed the
                // second pass, and their piece's build requirements are added directly.
                if (plant == null || plant.m_grownPrefabs == null || !plant.m_needCultivatedGround) continue;
                foreach (GameObject product in plant.m_grownPrefabs) if (product != null) grown.Add(Utils.GetPrefabName(product));
                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null && piece.m_resources != null)
                    foreach (Piece.Requirement requirement in piece.m_resources)
                        if (requirement != null && requirement.m_resItem != null) Add(Utils.GetPrefabName(requirement.m_resItem.gameObject));
            }
            foreach (GameObject prefab in current.m_prefabs)
            {
                Pickable pickable = prefab != null ? prefab.GetComponent<Pickable>() : null;
                if (pickable == null || pickable.m_itemPrefab == null) continue;
                if (!grown.Contains(Utils.GetPrefabName(prefab))) continue;
                // Pickables with a positive respawn time are skipped, so only picks that do not
                // regrow in place contribute their item.
                if (pickable.m_respawnTimeMinutes > 0f) continue;
                Add(Utils.GetPrefabName(pickable.m_itemPrefab));
            }
        }

        private static void Add(string n)
        {
            if (string.IsNullOrEmpty(n)) return;
            all.Add(n);
            // The list check keeps All free of duplicates while keeping discovery order.
            if (!stacked.Contains(n)) stacked.Add(n);
        }
    }
}
