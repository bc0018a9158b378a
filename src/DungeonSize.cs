/*
 * Scales dungeon room counts by a factor chosen from the world's difficulty preset. Factor maps
 * presets 0 to 5 onto a size built from two tunables, and Current reads the chosen preset, using 2
 * when none is set. The Harmony patch on DungeonGenerator.Generate multiplies the generator's
 * minimum and maximum room counts before generation and puts the originals back afterwards. The
 * Rooms object carries those originals from Prefix to Postfix through Harmony's __state, so a null
 * state means nothing was changed.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Dungeons only. One short step smaller than vanilla‑large (+50%), then straight to
/// the biggest we ship.
/// </summary>
public static class DungeonSize
{
    /// <summary>Size factor for a difficulty preset (0..5). Full precision for math.</summary>
    public static float Factor(int preset)
    {
        float normal = Tunables.Of("dungeon.size-normal"), big = Tunables.Of("dungeon.size-merciless");
        switch (preset)
        {
            case 0: return 1f;                  // Small — vanilla size
            // This is halfway from vanilla to the normal size: with a normal size of 1.5 it gives
            // 1 + 0.5 * 0.5 = 1.25.
            case 1: return 1f + (normal - 1f) * 0.5f;  // Medium — one short step
            case 3: return (normal + big) * 0.5f;      // Torturous — halfway
            case 4: return big;                 // Merciless
            // Prefix clamps every factor to MaxFactor, so this value only takes effect up to 3.
            case 5: return big * 2f;            // Torment — double dungeons
            default: return normal;             // Normal and unknown
        }
    }

    /// <summary>The size for the current world's preset.</summary>
    public static float Current => Factor(DifficultyPreset.Chosen?.Value ?? 2);

    private sealed class Rooms { public int Min, Max; }

    /// <summary>
    /// The actual growth: vanilla's room counts for this generation, times the size
    /// factor, restored after. The span is generated each time, so nothing persists.
    /// </summary>
    [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Generate),
        new Type[] { typeof(int), typeof(ZoneSystem.SpawnMode) })]
    private static class Grow
    {
        private const int SafetyRoomCap = 256;
        private const float MaxFactor = 3f;

        private static void Prefix(DungeonGenerator __instance, ZoneSystem.SpawnMode mode, out Rooms __state)
        {
            __state = null;
            if (__instance == null || __instance.m_algorithm != DungeonGenerator.Algorithm.Dungeon) return;
            // Geometry always comes from the host, so the patch is server-only.
            if (mode == ZoneSystem.SpawnMode.Client) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Generators that already ask for this many rooms are left alone.
            if (__instance.m_maxRooms >= SafetyRoomCap) return;
            // A factor below 1 is raised to 1, so dungeons are never shrunk, and anything above 3
            // is capped.
            float f = Mathf.Clamp(DungeonSize.Current, 1f, MaxFactor);
            // Factors within 0.001 of 1 leave the generator untouched, and the null state makes
            // Postfix skip the restore.
            if (f <= 1.001f) return;
            __state = new Rooms { Min = __instance.m_minRooms, Max = __instance.m_maxRooms };
            // This branch only ever grows vanilla's room counts.
            __instance.m_minRooms = Mathf.RoundToInt(__state.Min * f);
            // This keeps max at least one above min: min 10, max 10 and factor 1.5 give min 15 and
            // max 16 rather than 15.
            __instance.m_maxRooms = Mathf.Max(__instance.m_minRooms + 1, Mathf.RoundToInt(__state.Max * f));
        }

        private static void Postfix(DungeonGenerator __instance, Rooms __state)
        {
            if (__state == null || __instance == null) return;
            // Restoring after generation makes the next call scale from vanilla's counts instead
            // of compounding on the grown ones.
            __instance.m_minRooms = __state.Min;
            __instance.m_maxRooms = __state.Max;
        }
    }
}
