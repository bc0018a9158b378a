using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The length of the parry window, which is a tunable and a skill. The game
    /// opened it for 0.25s and said so in no place the player could reach; it is
    /// 0.25s times one plus the effect duration the player's stats hold for
    /// <see cref="Subject.TimedBlock"/>, kept between 0.2 and 3 times.
    /// Read where the window is opened, so an effect that changes while it is
    /// open is picked up when the next one begins.
    /// </summary>
    public static class ParryWindow
    {
        /// The game's own window, and the base of the skill.
        public const float Base = 0.25f;

        private const float MaxFactor = 3f;

        public static float Seconds(Humanoid h)
        {
            // Other humanoids keep the base window, because only the local player's stats apply.
            if (h == null || h != Player.m_localPlayer) return Base;
            // With no stats loaded yet, the game's own window stays in use.
            StatSet s = Progress.Current?.Stats;
            if (s == null) return Base;
            float f = s.Get(Stat.EffectDurationPct, Rows);
            // Example: an effect duration of 0.5 gives 0.25 × 1.5 = 0.375s; -0.9 is held at 0.2,
            // giving 0.05s; 4 is held at 3, giving 0.75s.
            return Base * Mathf.Clamp(1f + f, 0.2f, MaxFactor);
        }

        private static readonly Subjects Rows = Subjects.Of(Subject.TimedBlock).Require(Subject.TimedBlock, Subject.None);

        /// The game compares the block timer against 0.25s in
        /// <c>BlockAttack</c>; that constant is swapped for <see cref="Seconds"/>.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        private static class GameWindow
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                FieldInfo f = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
                MethodInfo seconds = AccessTools.Method(typeof(ParryWindow), nameof(Seconds));
                List<CodeInstruction> ins = new List<CodeInstruction>(code);
                int n = 0;
                // The loop starts at 1 so that the previous instruction can be checked for loading
                // m_blockTimer.
                for (int i = 1; i < ins.Count; i++)
                {
                    if (ins[i].opcode != OpCodes.Ldc_R4 || !(ins[i].operand is float v)) continue;
                    if (!Mathf.Approximately(v, Base) || !ins[i - 1].LoadsField(f)) continue;

                    // the timer is read with ldc 0.25 straight after it, so
                    // that instruction is replaced by a call that returns ours
                    ins[i] = new CodeInstruction(OpCodes.Ldarg_0) { labels = ins[i].labels, blocks = ins[i].blocks };
                    // Seconds takes the Humanoid from Ldarg_0 and leaves a float where the
                    // constant used to be, so the stack stays balanced.
                    ins.Insert(i + 1, new CodeInstruction(OpCodes.Call, seconds));
                    n++;
                }
                // Any count other than one means the game's code no longer matches; the
                // instructions are still returned, replaced or not.
                if (n != 1)
                    Plugin.Log?.LogWarning("[ParryWindow] the game's window was found " + n + " times in BlockAttack: rows of the parry window only reach our own test");
                return ins;
            }
        }
    }
}
