/*
 * Rewrites MineRock.RPC_Hit so that each GetAttacker call immediately followed by GetZDOID instead
 * passes the attacker to IdOf, which returns ZDOID.None for a null attacker. WithoutFix removes
 * the transpiler while a callback runs and puts it back afterwards, even if the callback throws.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// <c>MineRock.RPC_Hit</c> reads <c>hit.GetAttacker().GetZDOID()</c> with no null check, so a hit without an
    /// attacker would fail there; the call is swapped for one that tolerates a missing attacker.
    /// </summary>
    [HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit))]
    internal static class AttackerlessHits
    {
        /// <summary>
        /// Replacements made in the latest transpiler run; zero means no matching pair was found.
        /// </summary>
        internal static int Swapped;

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var attacker = AccessTools.Method(typeof(HitData), nameof(HitData.GetAttacker));
            var id = AccessTools.Method(typeof(Character), nameof(Character.GetZDOID));
            var safe = AccessTools.Method(typeof(AttackerlessHits), nameof(IdOf));
            Swapped = 0;
            CodeInstruction prev = null;
            foreach (var c in code)
            {
                // Only a direct adjacent pair matches; the GetAttacker call stays, and its result
                // becomes IdOf's argument.
                if (prev != null && attacker != null && id != null
                    && prev.Calls(attacker) && c.Calls(id))
                {
                    var s = new CodeInstruction(OpCodes.Call, safe);
                    // Labels and exception blocks are carried over so jumps and regions that
                    // targeted the replaced call still land on it.
                    s.labels.AddRange(c.labels);
                    s.blocks.AddRange(c.blocks);
                    Swapped++;
                    // The new call becomes prev, so it can never count as a GetAttacker call
                    // itself.
                    prev = s;
                    yield return s;
                    continue;
                }
                prev = c;
                yield return c;
            }
        }

        private static ZDOID IdOf(Character c) => c != null ? c.GetZDOID() : ZDOID.None;

        internal static void WithoutFix(System.Action blow)
        {
            var m = AccessTools.Method(typeof(MineRock), nameof(MineRock.RPC_Hit));
            var h = new Harmony("prirazo.pathofselnotix");
            // Removes only the transpilers registered under this Harmony id.
            h.Unpatch(m, HarmonyPatchType.Transpiler, h.Id);
            try { blow(); }
            finally
            {
                // Reapplied in finally so the patch returns even when the callback fails.
                h.Patch(m, transpiler: new HarmonyMethod(AccessTools.Method(
                    typeof(AttackerlessHits), nameof(Transpiler))));
            }
        }
    }
}
