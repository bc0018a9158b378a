/*
 * Rewrites MineRock.RPC_Hit so that each id read on the attacker just returned by
 * HitData.GetAttacker goes through IdOf, which tolerates a missing or destroyed attacker. The
 * transpiler scans adjacent instruction pairs and swaps only the second call of a match, so the
 * stack shape stays the same. A helper can remove this transpiler for the length of one delegate
 * call and then patch it back in.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Survives a hit whose attacker is already gone.
///
/// Vanilla reads the attacker's id straight off <see cref="HitData.GetAttacker"/>,
/// which throws when no attacker is found. Each such read is rerouted through
/// <see cref="IdOf"/>, which answers <c>ZDOID.None</c> for a missing attacker.
/// </summary>
[HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit))]
internal static class AttackerlessHits
{
    // Number of reads rewritten by the last transpile.
    internal static int Swapped;

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        // If any of these lookups fails, the match below never fires and the method body passes
        // through unchanged.
        var attacker = AccessTools.Method(typeof(HitData), nameof(HitData.GetAttacker));
        var id = AccessTools.Method(typeof(Character), nameof(Character.GetZDOID));
        var safe = AccessTools.Method(typeof(AttackerlessHits), nameof(IdOf));

        Swapped = 0;
        CodeInstruction prev = null;
        foreach (var cur in code)
        {
            // Only an exact adjacent pair matches: a GetAttacker call immediately followed by a
            // GetZDOID call.
            if (prev != null && attacker != null && id != null
                && prev.Calls(attacker) && cur.Calls(id))
            {
                // IdOf is static and takes the Character that GetZDOID would have been called on,
                // so it pops the same stack value and pushes the same ZDOID.
                var guarded = new CodeInstruction(OpCodes.Call, safe);
                // Labels and exception blocks of the replaced call
                // must stay on its replacement.
                guarded.labels.AddRange(cur.labels);
                guarded.blocks.AddRange(cur.blocks);
                Swapped++;
                // Recording the replacement as prev means a new match can only start from a fresh
                // GetAttacker call.
                prev = guarded;
                yield return guarded;
            }
            else
            {
                prev = cur;
                yield return cur;
            }
        }
    }

    /// <summary>
    /// The Character test uses Unity's object truth check, so both a null attacker and a destroyed
    /// one give None.
    /// </summary>
    private static ZDOID IdOf(Character c)
    {
        // None is the id vanilla would have assigned on its own failing
        // branch, so nothing downstream changes its handling of an
        // attackerless hit — it just no longer throws for one.
        return !c ? ZDOID.None : c.GetZDOID();
    }

    /// <summary>
    /// Runs <paramref name="blow"/> with this guard switched off, then on again,
    /// also when <paramref name="blow"/> throws.
    /// </summary>
    internal static void WithoutFix(System.Action blow)
    {
        var hit = AccessTools.Method(typeof(MineRock), nameof(MineRock.RPC_Hit));
        var harmony = new Harmony("prirazo.pathofselnotix");
        // Removes every transpiler registered under this Harmony id on RPC_Hit, not only this one.
        harmony.Unpatch(hit, HarmonyPatchType.Transpiler, "prirazo.pathofselnotix");
        try
        {
            blow();
        }
        finally
        {
            // Patching again runs Transpiler again, so Swapped is recounted afterwards.
            harmony.Patch(
                hit,
                transpiler: new HarmonyMethod(
                    AccessTools.Method(typeof(AttackerlessHits), nameof(Transpiler))));
        }
    }
}
