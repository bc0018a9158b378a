/*
 * Builds a plantable sapling for each qualifying wild pickable by copying the sapling_carrot
 * prefab and pointing its growth at that pickable. The ZNetScene.Awake postfix runs Build; after
 * the first successful build, later scenes only register the kept saplings again. Sync reads the
 * option and adds or removes the saplings in the Cultivator's piece table, recording the result in
 * inTable so it acts only when something changed. Saplings whose item an existing plant already
 * grows are built but kept out of the table.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Дикий посев: every wild fruiting plant gets a sapling on the cultivator,
    // planted on cultivated ground, while the option is on.

    public static class WildSowing
    {
        /// <summary>
        /// Prefabs whose names start with this prefix are skipped while scanning, so generated
        /// saplings are counted neither as wild pickables nor as existing plants.
        /// </summary>
        internal const string Tag = "PT_wild_";

        /// <summary>
        /// built limits the full scan to one successful run; inTable records whether the saplings
        /// were last put into the Cultivator table.
        /// </summary>
        private static bool built, inTable;
        private static readonly List<GameObject> saplings = new List<GameObject>();
        /// <summary>
        /// Saplings whose item an existing plant already grows; Sync keeps these out of the menu
        /// whether the option is on or off.
        /// </summary>
        private static readonly HashSet<GameObject> vanillaCovered = new HashSet<GameObject>();
        /// <summary>
        /// These pickables are excluded by name even when they pass every other check.
        /// </summary>
        private static readonly HashSet<string> animal = new HashSet<string> { "Pickable_GlowWorm", "Pickable_RoyalJelly" };
        private static readonly HashSet<string> herbs = new HashSet<string> { "Thistle", "Dandelion", "Fiddleheadfern", "MushroomSmokePuff" };
        /// <summary>
        /// Any food value, a listed herb or a seed known to CraftItems makes an item count as a
        /// plant, so an item with no food but a known seed still qualifies.
        /// </summary>
        private static bool IsPlant(string item, ItemDrop.ItemData.SharedData s) =>
            s.m_food > 0 || s.m_foodStamina > 0 || s.m_foodEitr > 0 || herbs.Contains(item) || CraftItems.SeedFor(item) != null;

        private static Transform shelf;

        /// <summary>
        /// Creates one inactive root on first use and keeps it across scene loads; copies placed
        /// under it stay inactive in the hierarchy even when they are set active themselves.
        /// </summary>
        private static Transform Shelf()
        {
            if (shelf != null) return shelf;
            var root = new GameObject("PT_WildSaplings");
            Object.DontDestroyOnLoad(root);
            root.SetActive(false);
            return shelf = root.transform;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake
        {
            private static void Postfix(ZNetScene __instance)
            {
                // Exceptions are logged as a warning so they do not propagate out of the patched
                // Awake.
                try { Build(__instance); }
                catch (System.Exception e) { Plugin.Log?.LogWarning($"wild sowing: {e.Message}"); }
            }
        }

        private static void Build(ZNetScene scene)
        {
            if (scene == null) return;
            // On later scenes the existing saplings are registered again instead of being rebuilt.
            if (built) { Register(scene); return; }
            var template = scene.GetPrefab("sapling_carrot");
            var tplPlant = template != null ? template.GetComponent<Plant>() : null;
            var tplPiece = template != null ? template.GetComponent<Piece>() : null;
            // Without a carrot sapling that has both Plant and Piece there is nothing to copy;
            // built stays false, so the next scene tries again.
            if (tplPlant == null || tplPiece == null)
            {
                Plugin.Log?.LogWarning("wild sowing: no sapling to copy");
                return;
            }
            built = true;
            saplings.Clear();
            vanillaCovered.Clear();

            var all = new List<GameObject>(scene.m_prefabs);

            // Items that existing plants already grow: their wild saplings stay out of the menu.
            var grown = new HashSet<string>();
            foreach (var plant in all)
            {
                // Tagged saplings are ignored here, so only plants that are not generated by this
                // code count toward grown.
                var p = plant != null && !plant.name.StartsWith(Tag) ? plant.GetComponent<Plant>() : null;
                if (p?.m_grownPrefabs == null) continue;
                foreach (var result in p.m_grownPrefabs)
                {
                    var pk = result != null ? result.GetComponent<Pickable>() : null;
                    if (pk?.m_itemPrefab != null) grown.Add(pk.m_itemPrefab.name);
                }
            }

            foreach (var go in all)
            {
                if (go == null || go.name.StartsWith(Tag)) continue;
                var pk = go.GetComponent<Pickable>();
                // Only pickables that are not plants themselves qualify, and pickables with a
                // respawn time of 0 or less are skipped.
                if (pk == null || pk.m_itemPrefab == null || go.GetComponent<Plant>() != null) continue;
                if (pk.m_respawnTimeMinutes <= 0f) continue;
                var drop = pk.m_itemPrefab.GetComponent<ItemDrop>();
                if (drop == null) continue;
                var shared = drop.m_itemData?.m_shared;
                if (shared == null) continue;
                if (animal.Contains(go.name)) continue;
                if (!IsPlant(pk.m_itemPrefab.name, shared)) continue;
                // Skipped if the scene already has a prefab under the sapling's name.
                if (scene.GetPrefab(Tag + go.name) != null) continue;

                var sapling = Object.Instantiate(template, Shelf());
                sapling.name = Tag + go.name;
                var sznv = sapling.GetComponent<ZNetView>();
                // A copy that already has a network object is discarded rather than kept as a
                // prefab.
                if (sznv != null && sznv.GetZDO() != null) { Object.Destroy(sapling); continue; }
                var plant = sapling.GetComponent<Plant>();
                plant.m_name = shared.m_name;
                // The grown result is the wild pickable itself, so a fully grown sapling becomes
                // that pickable.
                plant.m_grownPrefabs = new[] { go };
                plant.m_needCultivatedGround = true;
                plant.m_destroyIfCantGrow = true;
                plant.m_growTime = tplPlant.m_growTime;
                plant.m_growTimeMax = tplPlant.m_growTimeMax;
                // Casting -1 sets every biome flag, so growth is allowed in any biome.
                plant.m_biome = (Heightmap.Biome)(-1);
                plant.m_minScale = 1f;
                plant.m_maxScale = 1f;
                var piece = sapling.GetComponent<Piece>();
                piece.m_name = shared.m_name;
                piece.m_description = L.Id("ui.wild-sowing.wild-growth-planted-on-cultivated", "Wild growth. Planted on cultivated ground.");
                piece.m_icon = drop.m_itemData.GetIcon();
                piece.m_cultivatedGroundOnly = true;
                // The sapling costs the item's seed where it has one, else the wild item itself.
                var seedPrefab = CraftItems.SeedFor(pk.m_itemPrefab.name);
                var seed = seedPrefab?.GetComponent<ItemDrop>() ?? drop;
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = seed, m_amount = 1 } };
                // With a seed, the piece also takes the seed's name and icon, replacing the item's
                // name and icon set above.
                if (seedPrefab != null) { piece.m_name = seed.m_itemData.m_shared.m_name; piece.m_icon = seed.m_itemData.GetIcon(); }
                // No crafting station is needed to place the sapling.
                piece.m_craftingStation = null;
                saplings.Add(sapling);
                // Covered saplings are still built and registered; only Sync keeps them out of the
                // menu.
                if (grown.Contains(pk.m_itemPrefab.name)) vanillaCovered.Add(sapling);
            }
            Register(scene);
            Plugin.Log?.LogInfo($"wild sowing: {saplings.Count} plantable");
        }

        private static void Register(ZNetScene scene)
        {
            // Resetting inTable makes the next Sync apply the table again after a new scene.
            inTable = false;
            foreach (var sapling in saplings)
            {
                if (sapling == null) continue;
                // Saplings are activated before registration, but they stay under the inactive
                // shelf.
                if (!sapling.activeSelf) sapling.SetActive(true);
                Content.Prefab(sapling);
            }
        }

        /// <summary>
        /// Null when ObjectDB is not loaded or when the Cultivator or its build pieces are missing;
        /// both callers then do nothing.
        /// </summary>
        private static PieceTable Table()
        {
            var odb = ObjectDB.instance;
            if (odb == null) return null;
            var tool = odb.GetItemPrefab("Cultivator");
            var item = tool != null ? tool.GetComponent<ItemDrop>() : null;
            return item?.m_itemData?.m_shared?.m_buildPieces;
        }

        /// <summary>Whether a wild pickable's sapling is in the cultivator's bar.</summary>
        internal static bool InMenu(string wildPickable)
        {
            var pieces = Table();
            // Matches by the tagged name, so Pickable_X looks for PT_wild_Pickable_X.
            return pieces != null && pieces.m_pieces.Exists(g => g != null && g.name == Tag + wildPickable);
        }

        public static void Sync()
        {
            bool on = Plugin.WildSowingEnabled.Value;
            // When the option is on but nothing was built, logs a Russian notice through LogOnce
            // that the carrot template was not found on entering the world and that re-entering
            // will gather the saplings again.
            if (on && saplings.Count == 0)
            {
                LogOnce.Say("[Дикий посев]", "посев включён, но саженцев не собрано: образец sapling_carrot не нашёлся при входе в мир. Перезаход в мир соберёт их заново.", true);
                return;
            }
            // Does nothing when the table already matches the option.
            if (on == inTable || saplings.Count == 0) return;
            var pieces = Table();
            // Without a table, inTable is left unchanged, so a later call tries again.
            if (pieces == null) return;
            foreach (var sapling in saplings)
            {
                bool present = pieces.m_pieces.Contains(sapling);
            // Covered saplings are removed if present and never added, whatever the option says.
            if (vanillaCovered.Contains(sapling))
            { if (present) pieces.m_pieces.Remove(sapling); continue; }
            if (on && !present) pieces.m_pieces.Add(sapling);
            else if (!on && present) pieces.m_pieces.Remove(sapling);
            }
            inTable = on;
        }
    }
}
