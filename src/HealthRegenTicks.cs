using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace PassiveTree;

/// <summary>The one native regeneration cadence, local player only.</summary>
internal static class HealthRegenTicks
{
    /// <summary>Touches the remainder only after a native UpdateFood call has run.</summary>
    [ThreadStatic]
    internal static bool Ticked;

    /// <summary>
    /// Anything but the local player runs at native speed, so a remote copy never changes how often
    /// another client's food heals.
    /// </summary>
    internal static float Factor(Player player)
    {
        // Local perception only; client-side food state never gains authority over server Heal.
        if (player == null || player != Player.m_localPlayer) return 1f;
        // A missing profile or stat set reads as the neutral rate of 1; SafeFactor bounds whatever
        // the stat yields before it divides the interval.
        return HealthRegenClockMath.SafeFactor(Progress.Current?.Stats?.Apply(Stat.HealthRegenTickRatePct, 1f) ?? 1f);
    }
    internal static float Interval(float native, Player player) => HealthRegenClockMath.Interval(native, Factor(player));

    /// <summary>A looping native timer wipes the carried fraction, so the general
    /// multiplier scales that fraction only on the exact frame native code moved
    /// it…</summary>
    internal static float Advance(Player player)
    {
        // Ticked is set before the early return, so the flag always reflects this UpdateFood call
        // alone.
        Ticked = player != null && player == Player.m_localPlayer;
        if (!Ticked) return 0f;
        // Replaces the native reset to zero: the return value is stored into m_foodRegenTimer
        // instead, carrying the scaled overshoot past the 10-second mark.
        return HealthRegenClockMath.Remainder(player.m_foodRegenTimer, 10f, Factor(player));
    }

    /// <summary>…and one native food packet becomes one scaled packet.</summary>
    internal static void HealFood(Character character, float health, bool showText)
        => character.Heal(HealthRegenClockMath.FoodPacket(health, Factor(character as Player)), showText);

    /// <summary>Touches only native UpdateFood, never a visual refresh.</summary>
    [HarmonyPatch(typeof(Player), "UpdateFood")]
    private static class FoodClock
    {
        /// <summary>
        /// Cleared on entry and again in the finalizer, so neither a throw nor an early exit leaves
        /// the thread-static flag set for the next call.
        /// </summary>
        private static void Prefix() => Ticked = false;
        private static void Finalizer() => Ticked = false;

        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // The whole body is buffered so each match can look back at the previous instruction
            // and ahead at the next.
            List<CodeInstruction> codes = [.. instructions];
            FieldInfo timer = typeof(Player).GetField("m_foodRegenTimer",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo heal = typeof(Character).GetMethod("Heal", [typeof(float), typeof(bool)]);
            int intervals = 0, resets = 0, heals = 0;
            for (int i = 0; i < codes.Count; i++)
            {
                CodeInstruction code = codes[i];
                // Only the 10 compared against the loaded timer field is rewritten; any other 10f
                // constant in the method stays.
                if (code.opcode == OpCodes.Ldc_R4 && Equals(code.operand, 10f)
                    && i > 0 && Equals(codes[i - 1].operand, timer))
                {
                    yield return code;
                    // Interval takes the native constant already on the stack plus the player, and
                    // leaves the scaled interval in its place.
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call,
                        typeof(HealthRegenTicks).GetMethod(nameof(Interval), BindingFlags.Static | BindingFlags.NonPublic));
                    intervals++;
                    continue;
                }
                // Matches the pair that stores 0 into the timer; only the constant is swapped, and
                // the following stfld stays to store Advance's result.
                if (code.opcode == OpCodes.Ldc_R4 && Equals(code.operand, 0f) && i + 1 < codes.Count
                    && codes[i + 1].opcode == OpCodes.Stfld && Equals(codes[i + 1].operand, timer))
                {
                    // Entry labels and exception blocks move to the inserted guard, so a jump
                    // to the original reset lands on the replacement.
                    CodeInstruction guard = new(OpCodes.Ldarg_0);
                    guard.labels.AddRange(code.labels);
                    guard.blocks.AddRange(code.blocks);
                    yield return guard;
                    yield return new CodeInstruction(OpCodes.Call,
                        typeof(HealthRegenTicks).GetMethod(nameof(Advance), BindingFlags.Static | BindingFlags.NonPublic));
                    resets++;
                    continue;
                }
                if ((code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt)
                    && Equals(code.operand, heal))
                {
                    // HealFood is static, so a callvirt on the instance Heal must become a plain
                    // call; the receiver and both arguments stay on the stack as its parameters.
                    code.opcode = OpCodes.Call;
                    code.operand = typeof(HealthRegenTicks).GetMethod(nameof(HealFood),
                        BindingFlags.Static | BindingFlags.NonPublic);
                    yield return code;
                    heals++;
                    continue;
                }
                yield return code;
            }
            // A game update that adds or removes any of the three patterns fails the patch
            // outright rather than scaling half a cadence.
            if (intervals != 1 || resets != 1 || heals != 1)
                throw new InvalidOperationException($"Health regeneration cadence requires one native interval/reset/heal; found {intervals}/{resets}/{heals}");
        }
    }
}
