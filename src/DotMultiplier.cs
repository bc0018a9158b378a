/*
 * Computes a non-negative multiplier for over-time damage from Stat.DamageOverTimeMultiplier. The
 * StatSet overloads build a context from the damage type's subject, its elemental or physical
 * group and the delivery, then add the set's value to an optional skill set's value. The Player
 * overload instead adds general and typed values read through ElementalBonuses and passes them to
 * Factor. A NaN or infinite result always becomes 1.
 */
using UnityEngine;

namespace PassiveTree
{
    // MORE DAMAGE OVER TIME — a multiplier on over-time damage, read from
    // Stat.DamageOverTimeMultiplier in the tick's context (damage type,
    // its elemental/physical group, and the delivery).
    public static class DotMultiplier
    {
        // The multiplier for a damage type and delivery off a stat set.
        public static float Of(StatSet s, DmgType type, Subject delivery = Subject.None)
        {
            // A null set gives the neutral 1.
            if (s == null) return 1f;
            return Of(s, Context(type, delivery));
        }

        public static float Of(StatSet s, Subjects context)
        {
            return Of(s, context, null);
        }

        // The set's value and the skill's value summed; a broken sum is 1.
        internal static float Of(StatSet s, Subjects context, StatSet skill)
        {
            // A missing set or skill set counts as 0.
            float more = (s?.Get(Stat.DamageOverTimeMultiplier, context) ?? 0f)
                       + (skill?.Get(Stat.DamageOverTimeMultiplier, context) ?? 0f);
            if (float.IsNaN(more) || float.IsInfinity(more)) return 1f;
            // Example: 0.4 from the set plus 0.2 from the skill gives 1.6. A total of -1.5 is
            // floored to 0, cancelling the damage entirely.
            return Mathf.Max(0f, 1f + more);
        }

        // The subjects a tick of this damage type is read under.
        public static Subjects Context(DmgType type, Subject delivery = Subject.None)
        {
            var ctx = Subjects.Of(DamageModel.SubjectOf(type));
            // The group subjects are added alongside the type's own subject, so stats scoped to
            // either one apply.
            if (DamageModel.IsElemental(type)) ctx.Add(Subject.Elemental);
            if (DamageModel.IsPhysical(type)) ctx.Add(Subject.Physical);
            ctx.Add(delivery);
            return ctx;
        }

        // The damage type an ailment deals over time.
        public static Subject TypeOf(Subject ailment)
        {
            // Unlisted ailments map to None, which the Player overload treats as general only.
            switch (ailment)
            {
                case Subject.Burning: return Subject.Fire;
                case Subject.Poisoning: return Subject.Poison;
                case Subject.Bleeding: return Subject.Physical;
                case Subject.Chill: return Subject.Frost;
                case Subject.Shock: return Subject.Lightning;
                default: return Subject.None;
            }
        }

        // A player's multiplier as read through ElementalBonuses: the
        // general value plus the typed one; a broken factor is 1.
        public static float Of(Player attacker, Subject damageType)
        {
            if (attacker == null) return 1f;
            float general = ElementalBonuses.Read(attacker, Stat.DamageOverTimeMultiplier);
            // Subject.None skips the typed read, so only the general value counts.
            float typed = damageType == Subject.None ? 0f : ElementalBonuses.Read(attacker, Stat.DamageOverTimeMultiplier, damageType);
            var f = Factor(general, typed);
            // Example: general 0.3 and typed 0.2 give 1.5, while general -1 and typed -0.5 give 0.
            return float.IsNaN(f) || float.IsInfinity(f) ? 1f : f;
        }

        // The damage types over-time damage is read for.
        public static readonly Subject[] Types = { Subject.Fire, Subject.Frost, Subject.Lightning, Subject.Poison, Subject.Physical };

        // General and typed increases combined, never below zero.
        public static float Factor(float general, float typed)
        {
            return Mathf.Max(0f, 1f + general + typed);
        }
    }
}
