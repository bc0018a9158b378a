/*
 * Derives effect-duration multipliers from EffectDurationPct: increased values add, and the "more"
 * value multiplies. With specialised 0.2, inc 0.3 and more 0.1, Factor gives 1.5 × 1.1 = 1.65.
 */
namespace PassiveTree
{
    public static class EffectDuration
    {
        public static float Inc(Player who)
        {
            return ElementalBonuses.ReadInc(who, Stat.EffectDurationPct, Subject.None);
        }

        public static float More(Player who)
        {
            return UnityEngine.Mathf.Max(0f, 1f + ElementalBonuses.ReadMore(
                who, Stat.EffectDurationPct, Subject.None));
        }

        public static float Factor(Player who, float specialisedInc = 0f)
        {
            // Heavy negative increases floor the factor at 0.1, and More never goes below 0.
            return UnityEngine.Mathf.Max(0.1f, 1f + specialisedInc + Inc(who)) * More(who);
        }

        public static float Local(float specialisedInc = 0f)
        {
            return Factor(Player.m_localPlayer, specialisedInc);
        }

        public static float Area(float seconds)
        {
            // With no current progress, the area buff bonus is 0 and only the general factor
            // applies.
            StatSet mine = Progress.Current?.Stats;
            float buff = mine?.Get(Stat.BuffDurationPct,
                Subjects.Of(Subject.Area).Slotted()) ?? 0f;
            return seconds * Local(buff);
        }

    }
}
