/*
 * Computes a damage-over-time multiplier as one plus the summed bonus, clamped at zero. The bonus
 * comes either from a StatSet read in a subject context built from damage type and delivery, or
 * from a player's general and type-specific bonus reads.
 */
using UnityEngine;

namespace PassiveTree;

public static class DotMultiplier
{
    public static float Of(StatSet s, DmgType type, Subject delivery = Subject.None)
    {
        if (s == null) return 1f;
        return Of(s, Context(type, delivery));
    }

    public static float Of(StatSet s, Subjects context)
    {
        if (s == null) return 1f;
        float v = s.Get(Stat.DamageOverTimeMultiplier, context);
        // NaN or infinity gives a neutral 1; v=0.25 gives 1.25, and v=-1.3 clamps to 0.
        return float.IsNaN(v) || float.IsInfinity(v) ? 1f : Mathf.Max(0f, 1f + v);
    }

    public static Subjects Context(DmgType type, Subject delivery = Subject.None)
    {
        var result = Subjects.Of(DamageModel.SubjectOf(type));
        if (DamageModel.IsElemental(type)) result.Add(Subject.Elemental);
        if (DamageModel.IsPhysical(type)) result.Add(Subject.Physical);
        result.Add(delivery);
        return result;
    }

    public static float Factor(float general, float typed) => Mathf.Max(0f, 1f + general + typed);

    /// <summary>
    /// Maps an ailment to its damage subject, for example Bleeding to Physical; anything else gives
    /// None.
    /// </summary>
    public static Subject TypeOf(Subject ailment) => ailment switch
    {
        Subject.Burning => Subject.Fire,
        Subject.Poisoning => Subject.Poison,
        Subject.Bleeding => Subject.Physical,
        Subject.Chill => Subject.Frost,
        Subject.Shock => Subject.Lightning,
        _ => Subject.None,
    };

    public static readonly Subject[] Types =
    {
        Subject.Fire, Subject.Frost, Subject.Lightning, Subject.Poison, Subject.Physical,
    };

    public static float Of(Player attacker, Subject damageType)
    {
        if (attacker == null) return 1f;
        float general = ElementalBonuses.Read(attacker, Stat.DamageOverTimeMultiplier);
        // With None the typed read is skipped; general 0.2 and own 0.3 give 1.5.
        float own = damageType == Subject.None ? 0f : ElementalBonuses.Read(attacker, Stat.DamageOverTimeMultiplier, damageType);
        float factor = Factor(general, own);
        return float.IsNaN(factor) || float.IsInfinity(factor) ? 1f : factor;
    }
}
