using System;
using HarmonyLib;

namespace PassiveTree;

// Eitr Regen % from the tree adds to each worn piece's own positive eitr regen modifier, scaled by the chips slotted on that piece; pieces without chips add nothing.
public static class EquipmentRegen
{
  [HarmonyPatch(typeof(Player), "GetEquipmentEitrRegenModifier")]
  private static class Eitr
  {
    private static void Postfix(Player __instance, ref float __result)
    {
      if ((UnityEngine.Object) __instance != (UnityEngine.Object) Player.m_localPlayer)
        return;
      StatSet statSet = Progress.Current?.Stats;
      if (statSet == null)
        return;
      // Each worn piece is added separately; the left hand counts as well.
      __result += Local(statSet, __instance.m_chestItem) + Local(statSet, __instance.m_legItem) + Local(statSet, __instance.m_helmetItem) + Local(statSet, __instance.m_shoulderItem) + Local(statSet, __instance.m_utilityItem) + Local(statSet, __instance.m_leftItem);
    }

    private static float Local(StatSet s, ItemDrop.ItemData item)
    {
      float? modifier;
      if (item == null)
      {
        modifier = new float?();
      }
      else
      {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        modifier = shared != null ? new float?(shared.m_eitrRegenModifier) : new float?();
      }
      // Missing items, missing shared data and zero or negative modifiers add nothing.
      if ((double) modifier.GetValueOrDefault() <= 0.0)
        return 0.0f;
      Subjects subjects = EquipmentDefences.ChipsOf(EquipmentDefences.SlotOf(item));
      // Example: a piece with 0.2 regen and a 50% total from its chips adds 0.1.
      return subjects.Empty ? 0.0f : modifier.GetValueOrDefault() * s.Get(Stat.EitrRegenPct, subjects.Slotted());
    }
  }
}
