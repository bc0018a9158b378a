/*
 * Harmony patches that keep positions inside the halls from feeding map exploration, the player's
 * biome and character lava state, each gated on HallsFloor.In for the position involved. A second
 * pair of postfixes runs Tidy after map data is loaded or merged, removing saved pins other than
 * death markers whose position lies in the halls.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Halls;

/// The halls are not the world: no exploration fog lifted for the map, no
/// biome picked up, no lava under your feet. Those paths read the position,
/// so inside the halls they are held back.
public static class HallsNoWorld
{
    /// Vanilla sweeps fog around the player into the map. In the halls
    /// nothing is lifted: the map keeps what the world saw and learns no more.
    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    static class NoFogLifted
    {
        /// <summary>
        /// A null player is let through to the original.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Player player) =>
            player == null || !HallsFloor.In(player.transform.position);
    }

    /// Nor is a biome picked up in the halls: the player keeps the last one.
    [HarmonyPatch(typeof(Player), "UpdateBiome")]
    static class NoBiomeFound
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Player __instance) => !HallsFloor.In(__instance.transform.position);
    }

    /// `Character.UpdateLava` reads the ground at the character's position.
    /// In the halls there is no ground biome and no lava: the lava state
    /// every Character carries cools off instead.
    [HarmonyPatch(typeof(Character), "UpdateLava")]
    static class NoGroundUnder
    {
        static bool Prefix(Character __instance, float dt)
        {
            // Outside the halls the original runs unchanged.
            if (!HallsFloor.In(__instance.transform.position)) { return true; }
            __instance.m_lastBiome = default;
            __instance.m_lastHeightmap = null;
            __instance.m_lavaProximity = 0f;
            __instance.m_aboveOrInLavaTimer += dt;
            // Clearing the cached biome and heightmap means no world data from before is reused;
            // heat then falls at the character's own cooldown rate and is clamped at zero, or
            // drops straight to zero for a fire-tolerant character.
            __instance.m_lavaHeatLevel = __instance.m_tolerateFire ? 0f : Mathf.Clamp01(__instance.m_lavaHeatLevel - (dt * __instance.m_heatCooldownBase));
            return false;
        }
    }

    /// Saved map marks placed inside the halls are taken off the world map
    /// whenever map data is loaded or shared; death markers stay.
    [HarmonyPatch(typeof(Minimap), "SetMapData")]
    static class TidyLoaded
    {
        static void Postfix(Minimap __instance) => Tidy(__instance);
    }

    [HarmonyPatch(typeof(Minimap), "AddSharedMapData")]
    static class TidyShared
    {
        /// <summary>
        /// Running last, the sweep also sees pins that other postfixes on the merge have added.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Minimap __instance) => Tidy(__instance);
    }

    /// <summary>
    /// A pin is stray only if it is saved, is not a death marker and lies inside the halls; unsaved
    /// pins are left alone.
    /// </summary>
    internal static bool Stray(Minimap.PinData pin) =>
        pin != null && pin.m_save && pin.m_type != Minimap.PinType.Death && HallsFloor.In(pin.m_pos);

    internal static int Tidy(Minimap map)
    {
        if (map?.m_pins == null) { return 0; }
        // Strays are collected first and removed afterwards, so RemovePin never changes the list
        // while it is being searched.
        var gone = map.m_pins.FindAll(Stray);
        foreach (var p in gone) { map.RemovePin(p); }
        if (gone.Count > 0)
        {
            Plugin.Log?.LogInfo("[Halls] " + gone.Count + " map mark(s) made inside the halls taken off the world map: "
                + string.Join(", ", gone.ConvertAll(x => x.m_name + " " + x.m_pos.ToString("0"))));
        }
        // Returns how many pins were removed; zero when the map or its pin list is missing.
        return gone.Count;
    }
}
