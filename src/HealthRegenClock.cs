/*
 * Rewrites Player.UpdateFood so the food regeneration clock runs at a rate scaled by the local
 * player's tick rate stat. A transpiler swaps three spots in the native method. The 10 s interval
 * compared against the timer goes through Interval. The reset of the timer to zero becomes
 * Advance, which keeps the overshoot. The Heal call becomes HealFood, which divides each heal by
 * the same factor. All three read the factor through Factor, so every other player stays at factor
 * 1.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // The arithmetic of the food regeneration clock. A factor that is not a finite
    // number counts as 1, and any factor is kept at least 0.01.
    internal static class HealthRegenClockMath
    {
        public static float SafeFactor(float value)
        {
            // NaN and infinities fall back to 1. Finite values below 0.01, including zero and
            // negatives, become 0.01, so a factor of 0 gives a 1000 s interval rather than a
            // division by zero.
            if (!float.IsNaN(value) && !float.IsInfinity(value))
                return Math.Max(0.01f, value);
            return 1f;
        }

        public static float Interval(float native, float factor)
            => native / SafeFactor(factor);

        /// <summary>
        /// Heals are divided by the same factor as the interval, so the healing per second holds:
        /// factor 2 ticks every 5 s for half the packet.
        /// </summary>
        public static float FoodPacket(float health, float factor)
            => health / SafeFactor(factor);

        /// <summary>
        /// Time past the scaled interval carries over; with a 5 s interval and the timer at 5.3,
        /// 0.3 s carries into the next tick.
        /// </summary>
        public static float Remainder(float elapsed, float native, float factor)
            => Math.Max(0f, elapsed - Interval(native, factor));
    }

    // Scales the local player's food health ticks by the tick rate stat. The native 10s
    // interval is divided by the factor, each heal is divided by it too, and the time
    // past the interval carries over to the next tick.
    internal static class HealthRegenTicks
    {
        /// <summary>
        /// Marks that the current UpdateFood call consumed a local tick; it is cleared on entry and
        /// in the finalizer, so an exception cannot leave it set.
        /// </summary>
        [ThreadStatic]
        internal static bool Ticked;

        internal static float Factor(Player player)
        {
            // Only the local player's stats scale the clock; any other player runs at the native
            // rate.
            if (player == null || player != Player.m_localPlayer) return 1f;
            return HealthRegenClockMath.SafeFactor(
                Progress.Current?.Stats?.Apply(Stat.HealthRegenTickRatePct, 1f) ?? 1f);
        }

        internal static float Interval(float native, Player player)
            => HealthRegenClockMath.Interval(native, Factor(player));

        // Native code has just consumed one local countdown. Keep only the clock's
        // accumulated remainder so the authored rate starts aligned with Valheim's tick.
        internal static float Advance(Player player)
        {
            Ticked = player != null && player == Player.m_localPlayer;
            if (!Ticked) return 0f;
            return HealthRegenClockMath.Remainder(player.m_foodRegenTimer,
                10f, Factor(player));
        }

        internal static void HealFood(Character character, float health, bool showText)
            => character.Heal(
                HealthRegenClockMath.FoodPacket(health, Factor(character as Player)),
                showText);

        [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
        private static class FoodClock
        {
            private static void Prefix() { Ticked = false; }
            private static void Finalizer() { Ticked = false; }

            internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var codes = new List<CodeInstruction>(instructions);
                var timer = typeof(Player).GetField("m_foodRegenTimer",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var heal = typeof(Character).GetMethod(nameof(Character.Heal),
                    new[] { typeof(float), typeof(bool) });
                int intervals = 0, resets = 0, heals = 0;
                for (int i = 0; i < codes.Count; i++)
                {
                    var code = codes[i];
                    // Matches the constant 10 loaded right after the timer field. The constant
                    // stays on the stack, and Interval takes it with the player and returns the
                    // scaled interval in its place.
                    if (code.opcode == OpCodes.Ldc_R4 && Equals(code.operand, 10f)
                        && i > 0 && Equals(codes[i - 1].operand, timer))
                    {
                        yield return code;
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return new CodeInstruction(OpCodes.Call,
                            typeof(HealthRegenTicks).GetMethod(nameof(Interval),
                                BindingFlags.Static | BindingFlags.NonPublic));
                        intervals++;
                    }
                    else if (code.opcode == OpCodes.Ldc_R4 && Equals(code.operand, 0f)
                             && i + 1 < codes.Count && codes[i + 1].opcode == OpCodes.Stfld
                             && Equals(codes[i + 1].operand, timer))
                    {
                        // Replaces ldc.r4 0 with ldarg.0 and a call to Advance, so the following
                        // stfld stores the remainder. The original instruction's labels and
                        // exception blocks move to the first new instruction, so branches into
                        // this spot still land.
                        var self = new CodeInstruction(OpCodes.Ldarg_0);
                        self.labels.AddRange(code.labels);
                        self.blocks.AddRange(code.blocks);
                        yield return self;
                        yield return new CodeInstruction(OpCodes.Call,
                            typeof(HealthRegenTicks).GetMethod(nameof(Advance),
                                BindingFlags.Static | BindingFlags.NonPublic));
                        resets++;
                    }
                    else if ((code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt)
                             && Equals(code.operand, heal))
                    {
                        // The static HealFood takes the character, health and showText in the same
                        // stack order as the instance call, so it replaces it directly; call is
                        // used because the target is static.
                        code.opcode = OpCodes.Call;
                        code.operand = typeof(HealthRegenTicks).GetMethod(nameof(HealFood),
                            BindingFlags.Static | BindingFlags.NonPublic);
                        yield return code;
                        heals++;
                    }
                    else yield return code;
                }
                // Each pattern must match exactly once. Otherwise the transpiler throws once it is
                // fully enumerated, and Harmony fails the patch instead of applying a partial
                // rewrite.
                if (intervals != 1 || resets != 1 || heals != 1)
                    throw new InvalidOperationException(
                        "Health regeneration cadence requires one native interval/reset/heal; found "
                        + intervals + "/" + resets + "/" + heals);
            }
        }
    }
}
