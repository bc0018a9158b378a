/*
 * Splits a defence basis into armour, evasion and rune shield by the item's base kind, turns a
 * rating into a capped evade chance, and makes repeated rolls at that chance evade on a fixed
 * schedule instead of at random. Safe cleans every input first.
 */
using System;

namespace PassiveTree;

public struct DefenceValues
{
    public float Armour, Evasion, RuneShield;

    public static DefenceValues Split(float basis, DefenceBase kind, float evasion, float shield,
        float kept = 0f)
    {
        // Safe turns NaN, infinities and negatives into 0, so every product below is finite and
        // never negative.
        basis = DefenceMath.Safe(basis); evasion = DefenceMath.Safe(evasion);
        shield = DefenceMath.Safe(shield); kept = DefenceMath.Safe(kept);
        switch (kind)
        {
            case DefenceBase.Evasion:
                // kept is the share of the basis that stays armour: basis 100, evasion 1.2, kept
                // 0.3 gives Armour 30 and Evasion 120.
                return new DefenceValues { Armour = basis * kept, Evasion = basis * evasion };
            case DefenceBase.RuneShield:
                return new DefenceValues { Armour = basis * kept, RuneShield = basis * shield };
            case DefenceBase.ArmourEvasion:
                // Hybrid bases halve the basis: basis 100, kept 0.2, evasion 1.5 gives Armour 50 +
                // 10 = 60 and Evasion 75.
                return new DefenceValues { Armour = basis * 0.5f + basis * 0.5f * kept,
                    Evasion = basis * 0.5f * evasion };
            case DefenceBase.ArmourRuneShield:
                return new DefenceValues { Armour = basis * 0.5f + basis * 0.5f * kept,
                    RuneShield = basis * 0.5f * shield };
            case DefenceBase.EvasionRuneShield:
                return new DefenceValues { Armour = basis * kept, Evasion = basis * 0.5f * evasion,
                    RuneShield = basis * 0.5f * shield };
            default:
                // Plain armour and any other kind ignore the three factors.
                return new DefenceValues { Armour = basis };
        }
    }

    public void Add(DefenceValues value)
    {
        Armour += value.Armour; Evasion += value.Evasion; RuneShield += value.RuneShield;
    }
}

public static class DefenceMath
{
    public static float Safe(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f
        : Math.Max(0f, value);

    public static float Chance(float rating, float accuracy, float hitFactor, float cap)
    {
        // Accuracy and hit factor are raised to at least 1, so the division is never by zero.
        // Rating 300, accuracy 100, factor 1 gives 1 - 100/400 = 0.75; factor 2 gives 0.5. The
        // result is then capped by both cap and 0.999999.
        double rating0 = Safe(rating),
            accuracy0 = Math.Max(1f, Safe(accuracy)),
            factor = Math.Max(1f, Safe(hitFactor)),
            raw = 1.0 - factor * accuracy0 / (accuracy0 + rating0);
        return (float)Math.Max(0.0, Math.Min(Math.Min(0.999999, Safe(cap)), raw));
    }
}

public sealed class EvasionSequence
{
    private double remaining;
    private bool ready;

    public void Reset() { ready = false; remaining = 0.0; }

    /// <summary>
    /// Each roll adds 1 - chance to remaining, and a roll that brings it to 1 or more is a hit
    /// (false). At chance 0.75 and phase 0, remaining goes 0.25, 0.5 and 0.75 (evades), then 1.0 (a
    /// hit), so one roll in four hits.
    /// </summary>
    public bool Roll(float chance, float phase)
    {
        double c = Math.Min(0.999999, DefenceMath.Safe(chance));
        // A zero chance returns before seeding, so the phase is kept for the first roll that can
        // evade.
        if (c <= 0.0) return false;
        if (!ready) { remaining = Math.Max(0.0, Math.Min(0.999999, DefenceMath.Safe(phase))); ready = true; }
        remaining += 1.0 - c;
        if (remaining >= 1.0) { remaining -= 1.0; return false; }
        return true;
    }
}
