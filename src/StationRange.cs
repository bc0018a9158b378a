/*
 * Both Harmony postfixes read the Stat.StationRangePct bonus from Progress.Current on each call
 * and share no state with each other. The range postfix can only supply a station when the game's
 * own lookup returned none. The marker postfix resizes the circle on every call, so it remembers
 * each circle's first-seen segment count to keep repeated calls from compounding.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    // Station range bonus: when the base game finds no crafting station in range,
    // stations with the requested name are searched again with their build range
    // scaled by Stat.StationRangePct. The station's area marker circle is scaled
    // by the same bonus.
    [HarmonyPatch(typeof(CraftingStation), "HaveBuildStationInRange")]
    internal static class StationRange
    {
        private static void Postfix(string name, Vector3 point,
                                     ref CraftingStation __result)
        {
            // A station the base game already found is kept as is.
            if (__result != null) return;
            float extra = Progress.Current?.Stats?.Get(Stat.StationRangePct) ?? 0f;
            if (extra <= 0f || Player.m_localPlayer == null) return;
            foreach (CraftingStation station in CraftingStation.m_allStations)
            {
                if (station == null || station.m_name != name) continue;
                // Distance is measured horizontally.
                Vector3 flat = point;
                flat.y = station.transform.position.y;
                // With a build range of 20 and an extra of 0.5, a station up to 30 units away
                // counts.
                if (Vector3.Distance(station.transform.position, flat)
                        < station.GetStationBuildRange() * (1f + extra))
                {
                    __result = station;
                    return;
                }
            }
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "ShowAreaMarker")]
    internal static class StationRangeMarker
    {
        private static readonly AccessTools.FieldRef<CraftingStation, CircleProjector> circleOf =
            AccessTools.FieldRefAccess<CraftingStation, CircleProjector>("m_areaMarkerCircle");
        private static readonly Dictionary<CircleProjector, int> baseSegments =
            new Dictionary<CircleProjector, int>();

        private static void Postfix(CraftingStation __instance)
        {
            CircleProjector circle = circleOf(__instance);
            if (circle == null) return;
            float baseRange = __instance.GetStationBuildRange();
            float extra = Progress.Current?.Stats?.Get(Stat.StationRangePct) ?? 0f;
            // Later calls scale from this stored original count rather than from a count already
            // enlarged by an earlier call.
            if (!baseSegments.TryGetValue(circle, out int segments))
                baseSegments[circle] = segments = circle.m_nrOfSegments;
            // A negative bonus is clamped to zero, so the marker never shrinks. At scale 1.5, a
            // 32-segment circle gets 48 segments.
            float scale = 1f + Mathf.Max(0f, extra);
            circle.m_radius = baseRange * scale;
            circle.m_nrOfSegments = Mathf.Max(segments, Mathf.RoundToInt(segments * scale));
        }
    }
}
