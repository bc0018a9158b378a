using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// A ballista that fires from the head instead of standing as a placed piece. The crossbow the player
// carries on the hotbar is the one that fires - same bolt loop, same quiver, same effects as the static piece -
// just smaller, aimed at the nearest enemy in sight, and kicking on every shot.
public static partial class SiegeHead
{
    private static readonly int Mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
}
