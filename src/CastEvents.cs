using System;
using HarmonyLib;

namespace PassiveTree;

// A spell attack released by the local player marks a Cast event once per attack, fires its gains and grants cast charges.
public static class CastEvents
{
  private static Attack last;

  [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
  private static class Released
  {
    private static void Prefix(Attack __instance)
    {
      // Remembering the last attack stops a multi-trigger attack from firing Cast more than once.
      if (__instance?.m_character != (UnityEngine.Object) Player.m_localPlayer || CastEvents.last == __instance || CombatCategories.For(__instance) != CombatCategory.Spell)
        return;
      CastEvents.last = __instance;
      Events.Mark(Trigger.Cast);
      EventGains.Fire(Trigger.Cast);
      // Mark, gains and charges run in this order for each cast.
      ChargedAttacks.Grant(Trigger.Cast, Subjects.Of(Subject.Cast));
    }
  }
}
