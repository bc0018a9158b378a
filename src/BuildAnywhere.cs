/*
 * Lets a local player with the BuildForbidden stat place and remove pieces in no-build locations
 * and in interiors. Prefixes on placement-ghost updates and piece removal raise a thread-static
 * counter, and finalizers lower it again. While the counter is above zero, last-priority postfixes
 * force the location check to false and the interior override to true. Another postfix on the
 * ghost update logs the other patch owners of these methods whenever the status still reports a
 * no-build zone or dungeon.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// No Bounds lets its holder place and remove buildables where building is
/// otherwise refused: inside no-build locations, and in interiors that do not
/// allow building.
///
/// Both refusals come from single game methods: Location for no-build zones
/// and EnvMan for interiors. Overriding their answers while the local player
/// places or removes a piece is the whole change. Other checks still run and
/// can still refuse.
public static class BuildAnywhere
{
  static bool On(Player p)
  {
    return p && p == Player.m_localPlayer && Progress.Current?.Stats?.Has(Stat.BuildForbidden) == true;
  }

  /// <summary>
  /// A counter rather than a flag, so nested calls unwind correctly. Because it is ThreadStatic,
  /// only checks on the same thread see the override.
  /// </summary>
  [ThreadStatic] static int placing;

  [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
  static class Player_UpdatePlacementGhost
  {
    static void Prefix(Player __instance, out bool __state)
    {
      // The ++ only runs when On is true and always yields more than 0, so __state records whether
      // this call raised the counter.
      __state = On(__instance) && ++placing > 0;
    }
    /// <summary>
    /// Finalizers run even when the original method throws, so the counter cannot stay raised.
    /// </summary>
    static void Finalizer(bool __state)
    {
      if (__state) --placing;
    }
  }

  [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
  static class Player_RemovePiece
  {
    static void Prefix(Player __instance, out bool __state)
    {
      __state = On(__instance) && ++placing > 0;
    }
    static void Finalizer(bool __state)
    {
      if (__state) --placing;
    }
  }

  /// No location forbids building while the local player is placing. The
  /// postfix runs last, so it has the final word.
  [HarmonyPatch(typeof(Location), nameof(Location.IsInsideNoBuildLocation))]
  static class Location_IsInsideNoBuildLocation
  {
    [HarmonyPriority(Priority.Last)]
    static void Postfix(ref bool __result)
    {
      if (placing > 0) __result = false;
    }
  }

  /// Interiors allow building while the local player is placing.
  [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.CheckInteriorBuildingOverride))]
  static class EnvMan_CheckInteriorBuildingOverride
  {
    [HarmonyPriority(Priority.Last)]
    static void Postfix(ref bool __result)
    {
      if (placing > 0) __result = true;
    }
  }

  /// When placement is refused anyway, log the other mods that patch the
  /// checks involved.
  [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
  static class StillBanned
  {
    /// <summary>
    /// Computed once and cached, so patches added later are not listed.
    /// </summary>
    static string others;

    [HarmonyPriority(Priority.Last)]
    static void Postfix(Player __instance)
    {
      var status = __instance.m_placementStatus;
      if (status != Player.PlacementStatus.NoBuildZone &&
          status != Player.PlacementStatus.NotInDungeon) return;
      // The log happens only for holders of the perk who have a ghost, that is, when the override
      // should have applied.
      if (!On(__instance) || !__instance.m_placementGhost) return;
      others ??= Others(
        AccessTools.Method(typeof(Location), nameof(Location.IsInsideNoBuildLocation)),
        AccessTools.Method(typeof(EnvMan), nameof(EnvMan.CheckInteriorBuildingOverride)),
        AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacementGhost)),
        AccessTools.Method(typeof(Player), nameof(Player.TryPlacePiece)));
      LogOnce.Say("[No Bounds]",
        string.Format("placement still refused ({0}); other mods on the checks: {1}", status, others), true);
    }

    static string Others(params MethodBase[] methods)
    {
      // Collects the distinct Harmony owners of patches on the given methods, skipping methods
      // with no patches and one fixed owner id.
      var owners = methods.Where(m => m != null).Select(Harmony.GetPatchInfo)
        .Where(i => i != null).SelectMany(i => i.Owners).Distinct()
        .Where(o => o != "prirazo.pathofselnotix").ToList();
      return owners.Count == 0 ? "none" : string.Join(", ", owners);
    }
  }
}
