/*
 * Sends adrenaline the local player gains to TrinketAdrenaline and skips the game's own handling;
 * other characters keep the vanilla behaviour.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class Adrenaline
{
  [HarmonyPatch(typeof(Player), "AddAdrenaline")]
  private static class Gain
  {
    private static bool Prefix(Player __instance, float v)
    {
      if ((UnityEngine.Object) __instance != (UnityEngine.Object) Player.m_localPlayer)
        return true;
      TrinketAdrenaline.Add(__instance, v);
      return false;
    }
  }
}
