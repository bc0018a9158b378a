using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class RangedFalloff
    {
        // Bow damage falls off with distance between a start and an end range, both stretched by the range stat.

        internal static float LastDistance;

        public static bool Applies(HitData hit) => hit != null && hit.m_ranged && hit.m_skill == Skills.SkillType.Bows;

        /// <summary>
        /// Range multiplier from the range stat on falloff-tagged shooting and bow subjects; never
        /// under 0.1, and 1 with no stats.
        /// </summary>
        public static float Stretch(StatSet s)
        {
            if (s == null) return 1f;
            var sub = Subjects.Of(Subject.Falloff, Subject.Shooting, Subject.Bows).Require(Subject.Falloff, Subject.None);
            return Mathf.Max(0.1f, s.Apply(Stat.RangePct, 1f, sub));
        }

        // Full damage up to the start, down to 80 percent (or the floor if higher) at three eighths of the span, then down to the floor at the end.

        public static float Factor(float distance, float stretch)
        {
            var start = Mathf.Max(0f, Tunables.Of("bow.falloff.start")) * stretch;
            // End is kept at least 0.01 past start so neither segment divides by zero.
            var end = Mathf.Max(start + 0.01f, Tunables.Of("bow.falloff.end") * stretch);
            var floor = Mathf.Clamp01(Tunables.Of("ranged.falloff.floor"));
            if (distance <= start) return 1f;
            if (distance >= end) return floor;
            // Worked numbers: start 20, end 60, floor 0.5 gives full damage to 20, 0.8 at 35, then
            // 0.5 from 60 on.
            var half = Mathf.Lerp(start, end, 0.375f);
            var midFloor = Mathf.Max(floor, 0.8f);
            if (distance <= half) return Mathf.Lerp(1f, midFloor, (distance - start) / (half - start));
            return Mathf.Lerp(midFloor, floor, (distance - half) / (end - half));
        }

        public static void Apply(Character target, HitData hit, StatSet s)
        {
            if (target == null || !Applies(hit)) return;
            var from = CriticalHits.OriginOf(hit);
            var d = Vector3.Distance(target.transform.position, from);
            var f = Factor(d, Stretch(s));
            // Damage is only scaled down here, never up.
            if (f < 1f) hit.m_damage.Modify(f);
            Last = f; LastDistance = d;
        }

        internal static float Last = 1f;
    }
}
