/*
 * Keeps one name set that starts with the fixed names and grows with materials found in tree and
 * log drop tables. Is and All rescan only when ZNetScene.instance differs from the scene scanned
 * last. Scan first gathers every resource that a Plant's Piece costs as a seed, then passes each
 * TreeBase and TreeLog drop table to Take, which adds the qualifying drops that are not seeds.
 * Names are never removed, so entries from an earlier scene remain.
 */
using System;
using System.Collections.Generic;

namespace PassiveTree
{
    /// <summary>The wood the game knows: a fixed list plus every stacking
    /// material that a tree or log drops, sapling seeds excepted. The prefabs
    /// are scanned once per scene.</summary>
    public static class WoodItems
    {
        private static readonly HashSet<string> Known = new HashSet<string>(StringComparer.Ordinal)
        { "Wood", "RoundLog", "FineWood", "ElderBark", "YggdrasilWood", "Blackwood", "Frostwood" };
        /// <summary>
        /// Seeded with Known and only ever added to.
        /// </summary>
        private static readonly HashSet<string> all = new HashSet<string>(Known, StringComparer.Ordinal);
        /// <summary>
        /// Holds the last scene scanned, so a new ZNetScene instance triggers a fresh scan.
        /// </summary>
        private static ZNetScene scanned;

        public static bool Is(string prefabName) { Scan(); return prefabName != null && all.Contains(prefabName); }
        public static IEnumerable<string> All { get { Scan(); return all; } }

        private static void Scan()
        {
            var scene = ZNetScene.instance;
            // With no scene or no prefab list, only names gathered so far, at least the fixed
            // ones, are available.
            if (scene == null || scene == scanned || scene.m_prefabs == null) return;
            scanned = scene;
            // Seeds are not wood.
            var seeds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var go in scene.m_prefabs)
            {
                // Every resource a plant piece costs counts as a seed, so that item is never added
                // as wood.
                if (go == null || go.GetComponent<Plant>() == null) continue;
                var piece = go.GetComponent<Piece>();
                if (piece?.m_resources == null) continue;
                foreach (var r in piece.m_resources)
                    if (r?.m_resItem != null) seeds.Add(Utils.GetPrefabName(r.m_resItem.gameObject));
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
            foreach (var d in table.m_drops)
            {
                if (d.m_item == null) continue;
                var shared = d.m_item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Material) continue;
                // Only stackable materials weighing at least 1 count, so a stack size of 1 or a
                // weight of 0.5 is rejected.
                if (shared.m_maxStackSize <= 1 || shared.m_weight < 1) continue;
                string name = Utils.GetPrefabName(d.m_item);
                // Each name is added only once, since all is a set.
                if (!seeds.Contains(name)) all.Add(name);
            }
        }
    }
}
