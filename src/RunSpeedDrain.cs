/*
 * Raises the local player's run stamina drain in proportion to the run speed bonus granted by
 * status effects. SpeedBonus measures that bonus by letting SEMan apply its speed modifiers to a
 * neutral speed of 1. A Harmony postfix on SEMan.ModifyRunStaminaDrain then hands the game's
 * already-reduced drain, the bonus and a tunable coefficient to RunSpeedDrainMath, which scales
 * the drain and floors it.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Scales the local player's run stamina drain with the speed bonus from
    // status effects.
    public static class RunSpeedDrain
    {
        public static float SpeedBonus(Character c)
        {
            var seMan = c != null ? c.GetSEMan() : null;
            if (seMan == null) return 0f;
            float speed = 1f;
            // Only the surplus above 1 counts, and slowing mods clamp to zero; e.g. mods yielding
            // 1.25 give a bonus of 0.25, while 0.8 gives 0.
            seMan.ApplyStatusEffectSpeedMods(ref speed, c.transform.forward);
            return Mathf.Max(0f, speed - 1f);
        }

        // factor = 1 + coefficient * speedBonus
        public static float Factor(Character c)
        {
            return RunSpeedDrainMath.Factor(SpeedBonus(c), Tunables.Of("run.speed.drain"));
        }

        [HarmonyPatch(typeof(SEMan), "ModifyRunStaminaDrain")]
        static class SEMan_ModifyRunStaminaDrain
        {
            static void Postfix(SEMan __instance, float baseDrain, ref float drain)
            {
                var c = __instance.m_character as Player;
                // Other characters, and a base drain of zero or less, keep the drain the game
                // computed.
                if (c == null || c != Player.m_localPlayer || baseDrain <= 0f) return;
                // The last argument is the floor fraction of the base drain; e.g. base 10, reduced
                // 4, bonus 0.3, coefficient 2 gives factor 1.6, so 4 * 1.6 = 6.4, which is above
                // the floor of about 1.5.
                drain = RunSpeedDrainMath.Drain(baseDrain, drain, SpeedBonus(c),
                    Tunables.Of("run.speed.drain"), 0.14999998f);
            }
        }
    }

    /// <summary>Pure drain math: the reduced drain scaled by the speed factor,
    /// never below a fraction of the base drain.</summary>
    public static class RunSpeedDrainMath
    {
        public const float DefaultCoefficient = 3f + 1f / 3f;

        public static float Factor(float speedBonus, float coefficient)
        {
            // Negative inputs count as zero, so the factor never drops below 1.
            return 1f + System.Math.Max(0f, coefficient) * System.Math.Max(0f, speedBonus);
        }

        public static float Drain(float baseDrain, float reducedDrain, float speedBonus,
            float coefficient, float floor)
        {
            return System.Math.Max(baseDrain * floor,
                System.Math.Max(0f, reducedDrain) * Factor(speedBonus, coefficient));
        }
    }
}
