using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>With the PlantAnyBiome stat, plants may be placed and grow in any biome: the placement ghost's biome
    /// restrictions are lifted, a plant placed by the local player is marked in its ZDO, and marked plants keep
    /// growing in any biome after loading.</summary>
    internal static class AnyBiomePlanting
    {
        private const string Key = "pt_anybiome";
        /// <summary>
        /// Every bit set, so any biome check on the mask passes.
        /// </summary>
        private const Heightmap.Biome Any = (Heightmap.Biome)(-1);   // every biome bit set
        private static bool Has => Progress.Current?.Stats?.Has(Stat.PlantAnyBiome) == true;

        /// <summary>Lifts the biome checks on the local player's placement ghost.</summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class Ghost
        {
            private static void Prefix(Player __instance)
            {
                // Only the local player's ghost, and only with the stat, so other players'
                // placement rules stay as they are.
                if (__instance != Player.m_localPlayer || !Has) return;
                var ghost = __instance.m_placementGhost;
                if (ghost == null) return;
                if (!(ghost.GetComponent<Plant>() is Plant p)) return;
                p.m_biome = Any;
                // Set on the ghost, so the game's own placement check that runs after this prefix
                // sees no restriction.
                if (ghost.GetComponent<Piece>() is Piece pc) pc.m_onlyInBiome = 0;   // no piece-level biome restriction either
            }
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        private static class Planted
        {
            private static void Postfix(Piece __instance, long uid)
            {
                var me = Player.m_localPlayer;
                // Runs on the creator's own client only, so the stat of whoever plants decides and
                // not that of other clients.
                if (me == null || uid != me.GetPlayerID() || !Has) return;
                var p = __instance.GetComponent<Plant>();
                if (p == null) return;
                p.m_biome = Any;
                var zdo = __instance.m_nview != null ? __instance.m_nview.GetZDO() : null;
                // The ZDO flag is what outlasts a reload; the m_biome set just above only lives on
                // this instance.
                zdo?.Set(Key, true);        // the flag is read back in Plant.Awake, see below
            }
        }

        /// <summary>A plant marked at placement keeps growing in any biome once loaded again.</summary>
        [HarmonyPatch(typeof(Plant), "Awake")]
        private static class Loaded
        {
            private static void Postfix(Plant __instance)
            {
                var zdo = __instance.m_nview != null ? __instance.m_nview.GetZDO() : null;
                // The flag is only ever set to true, so unmarked plants keep their prefab's biome.
                if (zdo != null && zdo.GetBool(Key, false)) __instance.m_biome = Any;
            }
        }
    }
}
