/*
 * Safe turns NaN, infinity and negative values into zero. Chance turns rating, accuracy, hit
 * factor and cap into an evasion probability.
 */
using System;

namespace PassiveTree;

public enum DefenceBase { Armour, Evasion, RuneShield, ArmourEvasion, ArmourRuneShield, EvasionRuneShield }

// One chance rule for every place the game decides whether a hit evades: rating beating the
// attacker's accuracy, limited by the hit type's factor and by the skill's own ceiling.
public static class DefenceMath
{
    public static float Safe(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, value);

    public static float Chance(float rating, float accuracy, float hitFactor, float cap)
    {
        double e = Safe(rating), accuracyValue = Math.Max(1f, Safe(accuracy));
        double factor = Math.Max(1f, Safe(hitFactor));
        // For example, rating 300, accuracy 100 and factor 1 give 1 - 100/400 = 0.75; factor 2
        // gives 0.5. Accuracy and factor are at least 1, and the result is clamped to zero through
        // min(cap, 0.999999).
        double raw = 1 - factor * accuracyValue / (accuracyValue + e);
        return (float)Math.Max(0, Math.Min(Math.Min(0.999999, Safe(cap)), raw));
    }
}
