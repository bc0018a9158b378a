using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Only the owner of a container's network object writes its contents: a non-owner's copy may not hold the real inventory yet, and saving it would empty the chest.
public static class ContainerOwnership
{
  /// <summary>
  /// Counts refused saves across all containers; it is only ever incremented here.
  /// </summary>
  internal static int Refused;

  [HarmonyPatch(typeof(Container), "Save")]
  private static class Container_Save
  {
    private static bool Prefix(Container __instance)
    {
      ZNetView nview = (UnityEngine.Object)__instance != (UnityEngine.Object)null ? __instance.m_nview : null;
      // A missing or invalid view, or owning it, lets the normal save run; only a valid view owned
      // elsewhere is refused.
      if ((UnityEngine.Object)nview == (UnityEngine.Object)null || !nview.IsValid() || nview.IsOwner())
        return true;
      ++Refused;
      LogOnce.Say("[Сундук]", "запись содержимого не-владельцем пропущена: " + Utils.GetPrefabName(((Component)__instance).gameObject));
      // Returning false skips the original Save entirely.
      return false;
    }
  }
}
