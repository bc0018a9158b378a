/*
 * Adds two effects to a hit that pushes: a stagger when the push is strong and the stagger row is
 * taken, and a wave that sends a share of the push to non-player creatures near the hit point.
 * Wave hits are tagged in a weak table so that IsPush can tell them from ordinary hits.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree
{
    public static class Knockback
    {
        const float Strong = 40f;
        const float WaveRadius = 3.5f;
        static readonly List<Character> near = new List<Character>();
        /// <summary>
        /// Weak keys let a tagged hit be collected along with its HitData; Marker is only the
        /// stored value.
        /// </summary>
        static readonly ConditionalWeakTable<HitData, object> pushes = new ConditionalWeakTable<HitData, object>();
        static readonly object Marker = new object();

        public static bool IsPush(HitData hit) => hit != null && pushes.TryGetValue(hit, out _);

        public static void Apply(HitData hit, StatSet s, Character attacker)
        {
            if (hit == null || s == null || hit.m_pushForce <= 0f) return;
            // Strong knockback staggers when the row is taken.
            if (hit.m_pushForce >= Tunables.Of("knockback.strong") && s.Get(Stat.KnockbackStagger) > 0f)
                hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 100f);

            if (s.Get(Stat.KnockbackWave) <= 0f) return;
            near.Clear();
            // near is reused across calls and cleared before AreaReach fills it.
            AreaReach.InRange(hit.m_point, Tunables.Of("knockback.wave-radius"), near);
            foreach (var c in near)
            {
                if (c == null || c == attacker || c.IsDead() || c.IsPlayer() ||
                    c.m_nview == null || !c.m_nview.IsValid()) continue;
                // Each creature takes its own copy pointing at itself.
                var h = new HitData { m_point = c.GetCenterPoint(), m_dir = hit.m_dir,
                    m_pushForce = hit.m_pushForce * Tunables.Of("knockback.wave-share") };
                // The wave's attacker is set on each copy, so the push is credited to him.
                h.SetAttacker(attacker);
                // Tagged before Damage is called, so handlers of this hit already see IsPush as
                // true.
                pushes.Add(h, Marker);
                c.Damage(h);
            }
        }
    }
}
