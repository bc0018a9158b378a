/*
 * Appends a line showing the current Effects.Comfort value to hover text. It covers the smelter,
 * blast furnace and charcoal kiln on both ore and fuel prompts, and every cooking station and
 * beehive.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    internal static class ComfortHover
    {
        private static string Line()
        {
            // Empty without a local player, so hovers are unchanged then; the label is localised
            // with a fallback text.
            return Player.m_localPlayer == null ? "" : "\n<color=#a6a18a>" + L.Id("ui.comfort-here", "Comfort here") + ":</color> <color=#efd18b>" + Effects.Comfort + "</color>";
        }

        private static bool Forge(Smelter s)
        {
            var name = s != null ? Utils.GetPrefabName(s.gameObject) : "";
            // Matched by prefab name, so other Smelter-based stations get no line.
            return name == "smelter" || name == "blastfurnace" || name == "charcoal_kiln";
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddOre))]
        private static class Ore
        {
            private static void Postfix(Smelter __instance, ref string __result)
            {
                if (Forge(__instance)) __result += Line();
            }
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddFuel))]
        private static class Fuel
        {
            private static void Postfix(Smelter __instance, ref string __result)
            {
                if (Forge(__instance)) __result += Line();
            }
        }

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.GetHoverText))]
        private static class Kitchen
        {
            private static void Postfix(ref string __result) { __result += Line(); }
        }

        [HarmonyPatch(typeof(Beehive), nameof(Beehive.GetHoverText))]
        private static class Hive
        {
            private static void Postfix(ref string __result) { __result += Line(); }
        }
    }
}
