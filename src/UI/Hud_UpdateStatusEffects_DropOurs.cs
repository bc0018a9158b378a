/*
 * When the StatusStrip setting is on, this Harmony prefix removes SE_TreeTimed entries from the
 * list before Hud.UpdateStatusEffects processes it.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace PassiveTree.UI
{
    [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
    internal static class Hud_UpdateStatusEffects_DropOurs
    {
        private static void Prefix(List<StatusEffect> statusEffects)
        {
            if (statusEffects == null || Plugin.StatusStrip == null || !Plugin.StatusStrip.Value) return;
            statusEffects.RemoveAll(se => se is TimedStatus.SE_TreeTimed);
        }
    }
}
