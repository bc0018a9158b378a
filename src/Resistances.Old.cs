using UnityEngine;

namespace PassiveTree
{
    /// <summary>Damage-type resistances under the one arithmetic rule every value follows.</summary>
    public static class Resistances
    {
        /// <summary>The hard cap no raising reaches.</summary>
        public const float HardCap = 0.9f;

        /// <summary>One damage type's resistance: the character's own plus the additive pool, under the raised cap, times each multiplier.</summary>
        public static float Of(StatSet s, Subject type, float own)
        {
            if (s == null) return own;
            Subjects group = Of(type);
            float wanted = own + s.Get(Stat.ResistancePct, group);
            // The cap applies before the multipliers. E.g. own 0.5, pool 0.4, cap 0.75 and
            // multiplier 1.1 give 0.825.
            return Mathf.Min(Cap(s, type), wanted) * s.MulOf(Stat.ResistancePct, group);
        }

        /// <summary>How far the pool raises the type's resistance above its cap. Zero at or below the cap.</summary>
        public static float Over(StatSet s, Subject type, float own)
        {
            if (s == null) return 0f;
            // E.g. own 0.5, pool 0.4, cap 0.75 gives 0.15 over the cap; multipliers play no part
            // here.
            return Mathf.Max(0f, own + s.Get(Stat.ResistancePct, Of(type)) - Cap(s, type));
        }

        /// <summary>The base 75% cap raised by cap stats for the type, never above the hard cap.</summary>
        public static float Cap(StatSet s, Subject type) => s == null ? 0.75f : Mathf.Clamp(0.75f + s.Get(Stat.ResistanceCap, Of(type)), 0f, HardCap);

        /// <summary>
        /// The stat groups a damage type reads: the type itself, plus the elemental
        /// or physical group it belongs to.
        /// </summary>
        internal static Subjects Of(Subject type)
        {
            Subjects group = Subjects.Of(type);
            // Elemental and physical pools stack with the type's own, so a fire stat and an
            // elemental stat both count for fire.
            if (type == Subject.Fire || type == Subject.Frost || type == Subject.Lightning) group.Add(Subject.Elemental);
            if (type == Subject.Blunt || type == Subject.Slashing || type == Subject.Piercing) group.Add(Subject.Physical);
            return group;
        }
    }
}
