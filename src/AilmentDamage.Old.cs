using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Owns three grouped concerns: damage-component extraction by school, the Frozen Burn rule
    // (tied to frostbite) and the Gripping Chill chance, and Ailment Damage taken by the local player.
    public static class AilmentDamage
    {
        internal static int FrozenTicks;

        /// <summary>
        /// Negative components are clamped to 0. Subjects without a damage school give 0.
        /// </summary>
        public static float Component(HitData.DamageTypes damage, Subject ailment)
        {
            switch (ailment)
            {
                case Subject.Bleeding: return Mathf.Max(0f, damage.m_slash);
                case Subject.Impale: return Mathf.Max(0f, damage.m_pierce);
                case Subject.Corrosion: return Mathf.Max(0f, damage.m_blunt);
                case Subject.Burning: return Mathf.Max(0f, damage.m_fire);
                case Subject.Chill: return Mathf.Max(0f, damage.m_frost);
                case Subject.Shock: return Mathf.Max(0f, damage.m_lightning);
                case Subject.Poisoning: return Mathf.Max(0f, damage.m_poison);
                default: return 0f;
            }
        }

        // Frozen Burn blocks a burn while frostbite is active. Priority runs before
        // most hit reactions and returns false so the normal damage pipeline is skipped.
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class Frozen
        {
            [HarmonyPriority(800)]
            private static bool Prefix(Character __instance, HitData hit)
            {
                if (FrozenBurn(__instance, hit))
                {
                    // Counts blocked hits. The counter is only ever incremented here.
                    FrozenTicks++;
                    return false;
                }

                // Ailment Damage scales incoming burning and poison hits on the local player.
                if (__instance != null && hit != null && __instance == Player.m_localPlayer)
                {
                    if (hit.m_hitType == HitData.HitType.Burning || hit.m_hitType == HitData.HitType.Poisoned)
                    {
                        float scale = OnYou(hit.m_hitType == HitData.HitType.Burning ? Subject.Burning : Subject.Poisoning);
                        // A scale of about 1 skips Modify, so a neutral tree leaves the hit
                        // untouched.
                        if (!Mathf.Approximately(scale, 1f)) hit.m_damage.Modify(scale);
                    }
                }
                return true;
            }
        }

        // A burning hit on a target still carrying frostbite is blocked.
        public static bool FrozenBurn(Character target, HitData hit)
        {
            return target != null && hit != null && hit.m_hitType == HitData.HitType.Burning
                && DamageNet.Has(target, SEMan.s_statusEffectFrost);
        }

        // Ailment Damage: taken by the local player.
        public static float OnYou(Subject ailment)
        {
            var stats = Progress.Current?.Stats;
            // With no progress loaded, the scale is 1, which leaves the hit unchanged.
            if (stats == null) return 1f;
            var subjects = Subjects.Of(ailment, Subject.Self).Require(Subject.Self);
            // Additive percentages are summed onto 1 and floored at 0, so a large negative total
            // cancels the damage rather than healing. The result is then multiplied by the stat's
            // multiplicative part.
            float multiplier = Mathf.Max(0f, 1f + stats.Get(Stat.AilmentDamagePct, subjects));
            return multiplier * stats.MulOf(Stat.AilmentDamagePct, subjects);
        }

        // Gripping Chill: returns the 0-1 chance from a hit's share of base health relative to
        // the threshold, scaled by Increased Gripping Chill.
        public static float Grip(float damage, float baseHealth, float threshold, float increased)
        {
            // Zero or negative damage always gives no chance.
            if (damage <= 0f) return 0f;
            // Health is floored at 1 and the threshold at 0.0001, so zero or negative inputs never
            // divide by zero.
            float hp = Mathf.Max(1f, baseHealth);
            float thresh = Mathf.Max(0.0001f, threshold);
            // Example: 30 damage against 100 base health with a 0.5 threshold gives 30 / 100 / 0.5
            // = 0.6, and 50% increased (0.5) makes it 0.9. Results above 1 are clamped.
            float chance = damage / hp / thresh;
            return Mathf.Clamp01(chance * (1f + Mathf.Max(0f, increased)));
        }
    }
}
