/*
 * Rewrites Character.RPC_Damage so that the multiplier of 2 applied to hits on a staggering
 * character becomes 1. Transpiler hands Rewrite a separate copy of the instruction list. Rewrite
 * patches the first ldc.r4 2 that follows an IsStaggering call and feeds ApplyModifier directly.
 * Any exception returns the original sequence instead.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace PassiveTree
{
    /// Убирает ВАНИЛЬНОЕ усиление урона по оглушённым целям.
    ///
    /// В `Character.RPC_Damage` стоит
    /// `if (this.IsStaggering()) { hit.ApplyModifier(2f); }` - множитель заменяется на 1.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class NoStaggerBonus
    {
        public const float BaseIncrease = 0.15f;

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var list = new List<CodeInstruction>(code);
            try { return Rewrite(new List<CodeInstruction>(list)); }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[NoStaggerBonus] не встал, урон по оглушённым ванильный (x2): " + e.Message);
                return list;
            }
        }

        private static IEnumerable<CodeInstruction> Rewrite(List<CodeInstruction> list)
        {
            var stagger = AccessTools.Method(typeof(Character), "IsStaggering", Type.EmptyTypes);
            var apply = AccessTools.Method(typeof(HitData), "ApplyModifier", new[] { typeof(float) });

            bool done = false;
            for (int i = 0; i < list.Count && !done; i++)
            {
                // For an IsStaggering call at index 40, indices 41 to 52 are searched. The
                // constant must sit right before the ApplyModifier call, so an unrelated 2f in
                // that window is skipped.
                if (!list[i].Calls(stagger)) continue;
                for (int j = i + 1; j < list.Count && j <= i + 12; j++)
                {
                    if (list[j].opcode != OpCodes.Ldc_R4) continue;
                    if (!(list[j].operand is float f)) continue;
                    if (f != 2f) continue;
                    if (j + 1 >= list.Count || !list[j + 1].Calls(apply)) continue;

                    list[j].operand = 1f;
                    // Setting done ends both loops, so at most one constant is changed.
                    done = true;
                    break;
                }
            }

            if (!done)
            {
                Plugin.Log?.LogWarning("[NoStaggerBonus] ванильная прибавка по оглушённым не найдена - урон по ним остаётся ванильным");
            }
            return list;
        }
    }
}
