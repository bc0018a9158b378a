using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Stagger Recovery % drains the local player's stagger damage over time. While staggering, a Rested mastery keeps the Rested effect from running down, and fortification is held while staggering or dodging with the matching masteries.
public static class StaggerRecovery
{
  [HarmonyPatch(typeof(Character), "UpdateStagger")]
  private static class Recover
  {
    private static void Postfix(Character __instance, float dt)
    {
      if ((UnityEngine.Object) __instance != (UnityEngine.Object) Player.m_localPlayer)
        return;
      StatSet statSet = Progress.Current?.Stats;
      if (statSet == null)
        return;
      float recovery = statSet.Get(Stat.StaggerRecoveryPct);
      if (recovery > 0.0)
      {
        float staggerTreshold = __instance.GetStaggerTreshold();
        // Drains a fifth of the threshold per second at 100%; threshold 50, 1.0 recovery and dt
        // 0.1 remove 1 stagger damage.
        __instance.m_staggerDamage = Mathf.Max(0.0f, __instance.m_staggerDamage - staggerTreshold / 5f * dt * recovery);
      }
      // Safe cast: the guard above admits only the local player.
      Player player = (Player) __instance;
      bool staggering = ((Character) player).IsStaggering();
      if (staggering && statSet.Has(Stat.MasteryRested2))
      {
        StatusEffect statusEffect = ((Character) player).GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);
        if ((UnityEngine.Object) statusEffect != (UnityEngine.Object) null)
          statusEffect.m_time = Mathf.Max(0.0f, statusEffect.m_time - dt);
      }
      // Holds fortification when staggering with the first mastery or dodging with the second.
      if (!(staggering && statSet.Has(Stat.MasteryStaggerres1)) && (!((Character) player).InDodge() || !statSet.Has(Stat.MasteryFort2)))
        return;
      NewResources.HoldFortification(dt);
    }
  }
}
