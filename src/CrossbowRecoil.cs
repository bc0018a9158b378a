using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Each bolt of a crossbow burst pushes the local shooter back by the weapon's recoil, unless the shooter holds ground.
public static class CrossbowRecoil
{
  [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
  private static class Burst
  {
    private static void Postfix(Attack __instance)
    {
      Player character = __instance.m_character as Player;
      // Skips non-local shooters, weapons with no recoil, non-crossbows and shooters holding
      // ground.
      if ((UnityEngine.Object) character == (UnityEngine.Object) null || (UnityEngine.Object) character != (UnityEngine.Object) Player.m_localPlayer || __instance.m_weapon == null || (double) __instance.m_recoilPushback == 0.0 || __instance.m_weapon.m_shared.m_skillType != Skills.SkillType.Crossbows || MovementOps.HoldsGround(character))
        return;
      // One push per projectile, but the first burst skips one because the vanilla attack already
      // pushes once; three projectiles give two extra pushes on the first burst, three later.
      int pushes = Mathf.Max(1, __instance.m_projectiles) - (__instance.m_projectileBurstsFired == 0 ? 1 : 0);
      for (int index = 0; index < pushes; ++index)
        ((Character) character).ApplyPushback(-((Component) character).transform.forward, __instance.m_recoilPushback);
    }
  }
}
