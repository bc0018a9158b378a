/*
 * Works out per-element resistance: the element's own value plus ResistancePct summed over its
 * lane and parent lane, capped at that element's cap, then multiplied by the ResistancePct
 * multiplier. The cap starts at 0.75 plus ResistanceCap and stays within 0 and HardCap.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Resistance outside the pillars: the per-element sums and the cap they settle under.
    /// </summary>
    public static class Resistances
    {
        /// <summary>Real mitigation may not reach 100%: every cap from <see cref="Cap"/> stays at or
        /// below this.</summary>
        public const float HardCap = 0.9f;

        /// <summary>The global % layer applies once, after the element lanes and their shared parents —
        /// so a flat ward share (which passes through <c>Of</c> as <c>own</c>) is multiplied too.</summary>
        public static float Of(StatSet s, Subject type, float own)
        {
            if (s == null)
            {
                return own;
            }
            Subjects path = Of(type);
            float sum = own + s.Get(Stat.ResistancePct, path);
            // For example, own 0.2 plus 0.7 from stats gives 0.9, which is capped at 0.75; a
            // multiplier of 1.1 then gives 0.825.
            return Mathf.Min(Cap(s, type), sum) * s.MulOf(Stat.ResistancePct, path);
        }

        /// <summary>
        /// How far the summed resistance for this element goes past its cap; zero when it does not.
        /// </summary>
        public static float Over(StatSet s, Subject type, float own)
        {
            if (s == null)
            {
                return 0f;
            }
            // Ignores the multiplier; for example, a summed 0.95 against a cap of 0.75 gives 0.2.
            return Mathf.Max(0f, own + s.Get(Stat.ResistancePct, Of(type)) - Cap(s, type));
        }

        public static float Cap(StatSet s, Subject type)
        {
            if (s == null)
            {
                return 0.75f;
            }
            // Without stats the base cap of 0.75 is returned unclamped.
            return Mathf.Clamp(0.75f + s.Get(Stat.ResistanceCap, Of(type)), 0f, HardCap);
        }

        /// <summary>The lanes one per-element mitigation path reads: its own element, plus Elemental
        /// for fire, frost and lightning, and Physical for blunt, slashing and piercing.</summary>
        internal static Subjects Of(Subject type)
        {
            // Starts with the element's own lane; any type outside the two groups below reads only
            // that lane.
            Subjects path = Subjects.Of(type);
            if (type == Subject.Fire || type == Subject.Frost || type == Subject.Lightning)
            {
                path.Add(Subject.Elemental);
            }
            if (type == Subject.Blunt || type == Subject.Slashing || type == Subject.Piercing)
            {
                path.Add(Subject.Physical);
            }
            return path;
        }
    }
}
