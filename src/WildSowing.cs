/*
 * Lets respawning wild pickables be planted with the cultivator. On the first scene Awake, the
 * carrot sapling is cloned once per qualifying pickable into a hidden, persistent holder, and each
 * clone is rewired to grow that pickable on cultivated ground. Every Awake then hands the clones
 * to Content.Prefab. Sync adds or removes the clones in the cultivator's piece table to follow the
 * enabled setting, always leaving out those whose item an existing plant already grows. The static
 * built, inTable, saplings and vanillaCovered fields carry this state across scenes.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class WildSowing
    {
        private static readonly List<GameObject> saplings = new List<GameObject>();
        /// <summary>
        /// Clones whose item some existing Plant already yields; Sync keeps these out of the menu.
        /// </summary>
        private static readonly HashSet<GameObject> vanillaCovered = new HashSet<GameObject>();
        /// <summary>
        /// Pickables excluded by name even when their item would pass IsPlant.
        /// </summary>
        private static readonly HashSet<string> animal = new HashSet<string> { "Pickable_GlowWorm", "Pickable_RoyalJelly" };
        internal const string Tag = "PT_wild_";
        private static readonly HashSet<string> herbs = new HashSet<string> { "Thistle", "Dandelion", "Fiddleheadfern", "MushroomSmokePuff" };
        /// <summary>
        /// built makes the cloning run once per process; inTable records whether the table holds
        /// the clones for the enabled state, and Register resets it.
        /// </summary>
        private static bool built, inTable;
        private static Transform shelf;

        /// <summary>
        /// An item counts when it has any food, stamina or eitr value, is in the herbs set, or has
        /// a seed from CraftItems.
        /// </summary>
        private static bool IsPlant(string item, ItemDrop.ItemData.SharedData s)
            => s.m_food > 0 || s.m_foodStamina > 0 || s.m_foodEitr > 0 || herbs.Contains(item) || CraftItems.SeedFor(item) != null;

        private static Transform Shelf()
        {
            if (shelf != null) return shelf;
            var holder = new GameObject("PT_WildSaplings");
            // The holder is inactive, so clones parented under it stay inactive in the hierarchy
            // even after Register activates them, and Unity does not run their Awake meanwhile.
            UnityEngine.Object.DontDestroyOnLoad(holder);
            holder.SetActive(false);
            shelf = holder.transform;
            return shelf;
        }


        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake
        {
            private static void Postfix(ZNetScene __instance)
            {
                try { Build(__instance); }
                catch (System.Exception e) { Plugin.Log?.LogWarning("wild sowing: " + e.Message); }
            }
        }

        private static void Build(ZNetScene scene)
        {
            if (scene == null) return;
            // Later scenes reuse the clones built on the first one and only register them again.
            if (built) { Register(scene); return; }
            var sample = scene.GetPrefab("sapling_carrot");
            var model = sample != null ? sample.GetComponent<Plant>() : null;
            var piece = sample != null ? sample.GetComponent<Piece>() : null;
            if (model == null || piece == null)
            {
                Plugin.Log?.LogWarning("wild sowing: no sapling to copy");
                return;
            }
            // Set only after a usable template was found, so a scene without one retries on the
            // next Awake.
            built = true;
            saplings.Clear();
            vanillaCovered.Clear();
            var all = new List<GameObject>(scene.m_prefabs);
            var plants = new HashSet<string>();
            // First pass: names of items already produced by some Plant's grown prefabs, with our
            // own clones excluded by the Tag prefix.
            foreach (var pf in all)
            {
                Plant plant = pf != null && !pf.name.StartsWith(Tag) ? pf.GetComponent<Plant>() : null;
                if (plant?.m_grownPrefabs == null) continue;
                foreach (var g in plant.m_grownPrefabs)
                {
                    var p = g != null ? g.GetComponent<Pickable>() : null;
                    if (p?.m_itemPrefab != null) plants.Add(p.m_itemPrefab.name);
                }
            }
            foreach (var go in all)
            {
                if (go == null || go.name.StartsWith(Tag)) continue;
                Pickable p = go.GetComponent<Pickable>();
                // Only standalone pickables that respawn qualify; anything that is already a Plant
                // or never respawns is skipped.
                if (p == null || p.m_itemPrefab == null || go.GetComponent<Plant>() != null || p.m_respawnTimeMinutes <= 0f) continue;
                ItemDrop drop = p.m_itemPrefab.GetComponent<ItemDrop>();
                if (drop == null) continue;
                var s = drop.m_itemData?.m_shared;
                if (s == null || animal.Contains(go.name) || !IsPlant(p.m_itemPrefab.name, s) || scene.GetPrefab(Tag + go.name) != null) continue;

                var sap = Object.Instantiate(sample, Shelf());
                sap.name = Tag + go.name;
                var view = sap.GetComponent<ZNetView>();
                // A clone that comes up with a network object attached is dropped instead of being
                // kept as a template.
                if (view != null && view.GetZDO() != null) { Object.Destroy(sap); continue; }

                var plant = sap.GetComponent<Plant>();
                plant.m_name = s.m_name;
                plant.m_grownPrefabs = new[] { go };
                plant.m_needCultivatedGround = true;
                plant.m_destroyIfCantGrow = true;
                plant.m_growTime = model.m_growTime;
                plant.m_growTimeMax = model.m_growTimeMax;
                // Casting -1 sets every bit of the biome flags instead of copying the carrot's
                // biomes.
                plant.m_biome = (Heightmap.Biome)(-1);
                plant.m_minScale = 1f;
                plant.m_maxScale = 1f;

                var bld = sap.GetComponent<Piece>();
                bld.m_name = s.m_name;
                bld.m_description = L.Id("ui.wild-sowing.wild-growth-planted-on-cultivated", "Wild growth. Planted on cultivated ground.");
                bld.m_icon = drop.m_itemData.GetIcon();
                bld.m_cultivatedGroundOnly = true;
                var seedPrefab = CraftItems.SeedFor(p.m_itemPrefab.name);
                var seedDrop = seedPrefab?.GetComponent<ItemDrop>();
                // The cost is one seed from CraftItems when one exists, otherwise one of the
                // picked item itself; with a seed, the piece also takes the seed's name and icon.
                bld.m_resources = new[] { new Piece.Requirement { m_resItem = seedDrop ?? drop, m_amount = 1 } };
                if (seedDrop != null) { bld.m_name = seedDrop.m_itemData.m_shared.m_name; bld.m_icon = seedDrop.m_itemData.GetIcon(); }
                bld.m_craftingStation = null;
                saplings.Add(sap);
                if (plants.Contains(p.m_itemPrefab.name)) vanillaCovered.Add(sap);
            }
            Register(scene);
            Plugin.Log?.LogInfo($"wild sowing: {saplings.Count} plantable");
        }

        private static void Register(ZNetScene scene)
        {
            // Reset so that the next Sync adds the pieces again after a scene reload.
            inTable = false;
            foreach (var sap in saplings)
            {
                if (sap == null) continue;
                if (!sap.activeSelf) sap.SetActive(true);
                Content.Prefab(sap);
            }
        }

        private static PieceTable Table()
        {
            var db = ObjectDB.instance;
            if (db == null) return null;
            var cultivator = db.GetItemPrefab("Cultivator");
            var drop = cultivator != null ? cultivator.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            return drop.m_itemData?.m_shared?.m_buildPieces;
        }

        internal static bool InMenu(string wildPickable)
        {
            var table = Table();
            // Matches by the Tag-prefixed name, so any instance of that prefab in the table
            // counts.
            return table != null && table.m_pieces.Exists(g => g != null && g.name == Tag + wildPickable);
        }

        public static void Sync()
        {
            bool on = Plugin.WildSowingEnabled.Value;
            // When sowing is enabled but nothing was built, Sync only writes a log entry through
            // LogOnce and changes nothing.
            if (on && saplings.Count == 0)
            {
                LogOnce.Say("[Wild sowing]", "sowing is on, but no saplings were built: sample sapling_carrot not found on world entry. Re-entering the world will build them again.", true);
                return;
            }
            // Nothing to do when the table already matches the setting. Example: enabled with
            // inTable false adds every uncovered clone and sets inTable true; disabling afterwards
            // removes them again.
            if (on == inTable || saplings.Count == 0) return;
            var table = Table();
            if (table == null) return;
            foreach (var sap in saplings)
            {
                bool has = table.m_pieces.Contains(sap);
                // Covered clones are removed in both states, since an existing plant already
                // offers that item.
                if (vanillaCovered.Contains(sap))
                {
                    if (has) table.m_pieces.Remove(sap);
                    continue;
                }
                if (on && !has) table.m_pieces.Add(sap);
                else if (!on && has) table.m_pieces.Remove(sap);
            }
            inTable = on;
        }
    }
}
