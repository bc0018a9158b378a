/*
 * Applies two knockback stats to a hit that has push force. KnockbackStagger makes pushes at or
 * above a tunable threshold always stagger. KnockbackWave deals a tunable share of the push to
 * living non-player creatures around the impact point. Those secondary hits are tagged so IsPush
 * can recognise them.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree {
    /// <summary>
    /// Heavy knockback that staggers, and knockback that sends a shockwave pushing the
    /// creatures near the hit.
    /// </summary>
    public static class Knockback {
        /// <summary>
        /// Cleared and refilled on each call to Apply.
        /// </summary>
        private static readonly List<Character> near = new();

        /// <summary>Hits made by the shockwave, so they can be told apart.</summary>
        private static readonly ConditionalWeakTable<HitData, object> pushes = new();
        private static readonly object Marker = new();

        private const float Strong = 40f;
        private const float WaveRadius = 3.5f;

        public static bool IsPush(HitData hit) => hit != null && pushes.TryGetValue(hit, out _);

        public static void Apply(HitData hit, StatSet s, Character attacker) {
            if (hit == null || s == null || hit.m_pushForce <= 0f) {
                return;
            }
            if (hit.m_pushForce >= Tunables.Of("knockback.strong") && s.Get(Stat.KnockbackStagger) > 0f) {
                // Large enough that a strong hit always staggers.
                hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 100f);
            }
            // The stagger above still applies when there is no wave stat.
            if (s.Get(Stat.KnockbackWave) <= 0f) {
                return;
            }
            near.Clear();
            AreaReach.InRange(hit.m_point, Tunables.Of("knockback.wave-radius"), near);
            foreach (var other in near) {
                // The attacker, players and creatures without a valid network view are left out of
                // the wave.
                if (other == null || other == attacker || other.IsDead() || other.IsPlayer() || other.m_nview == null || !other.m_nview.IsValid()) {
                    continue;
                }
                var push = new HitData {
                    m_point = other.GetCenterPoint(),
                    m_dir = hit.m_dir,
                    m_pushForce = hit.m_pushForce * Tunables.Of("knockback.wave-share")
                };
                push.SetAttacker(attacker);
                // The hit is tagged before Damage, so IsPush already holds for it while it is
                // processed.
                pushes.Add(push, Marker);
                other.Damage(push);
            }
        }
    }
}
