/*
 * Decides which item prefab names count as wood. The fixed Known names are always included. On
 * first use for each ZNetScene instance, Scan adds the stackable, heavy-enough material drops of
 * trees and logs, leaving out any item that a Plant piece consumes as a resource. Is and All both
 * run the scan first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static class WoodItems
    {
        private static readonly HashSet<string> Known = new HashSet<string>(System.StringComparer.Ordinal)
        {
            "Wood", "RoundLog", "FineWood", "ElderBark", "YggdrasilWood", "Blackwood", "Frostwood"
        };
        private static readonly HashSet<string> all = new HashSet<string>(Known, System.StringComparer.Ordinal);
        /// <summary>
        /// Compared by reference, so a new scene triggers a rescan; names added earlier are never
        /// removed.
        /// </summary>
        private static ZNetScene scanned;

        public static bool Is(string prefabName) { Scan(); return prefabName != null && all.Contains(prefabName); }
        public static IEnumerable<string> All { get { Scan(); return all; } }

        private static void Scan()
        {
            var scene = ZNetScene.instance;
            if (scene == null || scene == scanned || scene.m_prefabs == null) return;
            scanned = scene;
            // Items spent to place plant pieces, collected so that tree drops used for planting
            // are not counted as wood.
            var seeds = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var go in scene.m_prefabs)
            {
                if (go == null || go.GetComponent<Plant>() == null) continue;
                var piece = go.GetComponent<Piece>();
                if (piece?.m_resources == null) continue;
                foreach (var need in piece.m_resources)
                    if (need?.m_resItem != null) seeds.Add(Utils.GetPrefabName(need.m_resItem.gameObject));
            }
            foreach (var go in scene.m_prefabs)
            {
                if (go == null) continue;
                var tree = go.GetComponent<TreeBase>();
                if (tree != null) Take(tree.m_dropWhenDestroyed, seeds);
                var log = go.GetComponent<TreeLog>();
                if (log != null) Take(log.m_dropWhenDestroyed, seeds);
            }
        }

        private static void Take(DropTable table, HashSet<string> seeds)
        {
            if (table?.m_drops == null) return;
            foreach (var row in table.m_drops)
            {
                if (row.m_item == null) continue;
                var shared = row.m_item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                // Requires material type, a stack size above 1 and a weight of at least 1; for
                // example, a material weighing 0.5 is skipped.
                if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Material || shared.m_maxStackSize <= 1) continue;
                if (shared.m_weight < 1) continue;
                string id = Utils.GetPrefabName(row.m_item);
                if (!seeds.Contains(id)) all.Add(id);
            }
        }
    }
}
