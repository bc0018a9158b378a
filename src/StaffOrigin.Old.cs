using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// The local player's elemental and blood magic projectiles start a short reach past the right hand and are aimed from there; when that spot would be lower than 0.4 above the player's feet, the vanilla origin stays. Other weapons, facing-based attacks and non-players keep the vanilla origin.
internal static class StaffOrigin
{
  /// <summary>
  /// The literal 0.9 below is this reach.
  /// </summary>
  private const float Reach = 0.9f;

  [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
  private static class SpawnAtStaff
  {
    private static void Postfix(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
    {
      Player character = __instance.m_character as Player;
      // Facing-based attacks keep the vanilla origin because their aim does not come from the
      // spawn point.
      if ((UnityEngine.Object) character == (UnityEngine.Object) null || (UnityEngine.Object) character != (UnityEngine.Object) Player.m_localPlayer || __instance.m_useCharacterFacing || !ProjectileMods.IsProjectileAttack(__instance))
        return;
      WeaponKind kind = WeaponAffixes.For(__instance).Kind;
      if (kind != WeaponKind.ElementalMagic && kind != WeaponKind.BloodMagic)
        return;
      Transform rightHand = (UnityEngine.Object) character.m_visEquipment != (UnityEngine.Object) null ? character.m_visEquipment.m_rightHand : null;
      if ((UnityEngine.Object) rightHand == (UnityEngine.Object) null)
        return;
      Vector3 aimDir1 = character.GetAimDir(rightHand.position);
      Vector3 position = rightHand.position + aimDir1 * 0.9f;
      // Keeps the vanilla origin when the shifted point is under 0.4 above the feet, which could
      // sit in the ground.
      if ((double) position.y < (double) ((Component) character).transform.position.y + 0.40000000596046448)
        return;
      spawnPoint = position;
      // Aim is recomputed from the new origin so the shot still meets the crosshair.
      aimDir = character.GetAimDir(position);
    }
  }
}
