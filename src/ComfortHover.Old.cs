/*
 * Four Harmony postfixes append one shared line, built by Line from Effects.Comfort, to hover
 * text. The two smelter hovers add it only when Forge matches the prefab name, while the cooking
 * station and beehive hovers add it with no check.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
///     Adds the player's current comfort level to the hover text of the smelter,
///     blast furnace, charcoal kiln, cooking stations and beehives.
/// </summary>
internal static class ComfortHover
{
    private static string Line()
    {
        // With no local player the line is empty, so every postfix appends nothing.
        if (Player.m_localPlayer == null) return "";
        return "\n<color=#a6a18a>" + L.Id("ui.comfort-here", "Comfort here")
             + ":</color> <color=#efd18b>" + Effects.Comfort + "</color>";
    }

    private static bool Forge(Smelter s)
    {
        // A null smelter gives an empty name, which matches none of the three prefabs, so it gets
        // no line.
        var name = s != null ? Utils.GetPrefabName(s.gameObject) : "";
        return name == "smelter" || name == "blastfurnace" || name == "charcoal_kiln";
    }

    /// <summary>
    /// Any other prefab carrying a Smelter component keeps its ore hover text unchanged, because
    /// Forge rejects it.
    /// </summary>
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

    /// <summary>
    /// There is no prefab check here, so every cooking station's hover text gets the line.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.GetHoverText))]
    private static class Kitchen
    {
        private static void Postfix(ref string __result)
        {
            __result += Line();
        }
    }

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.GetHoverText))]
    private static class Hive
    {
        private static void Postfix(ref string __result)
        {
            __result += Line();
        }
    }
}
