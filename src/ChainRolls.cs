using System;
using UnityEngine;

namespace PassiveTree;

// How a chance that can pass one is spent: its whole part is paid whole, and the remainder is rolled,
// each success adding one more and keeping a faded share of the remainder for the next roll.
public static class ChainRolls
{
    // The mechanic's own retention: a raised chance keeps this much of its remainder for the next roll.
    public const float Fade = 0.80f;

    // A negative chance is worth nothing.
    public static float NonNegativeChance(float chance) => Mathf.Max(0f, chance);

    // The forage chance: the crop and comfort bonuses count only when the pod is sown.
    public static float ForageChance(bool sown, float forage, float crop, float comfort) =>
        NonNegativeChance(sown ? forage + crop + comfort : forage);

    // Chance is the number of guaranteed whole results with each fractional point retained by this
    // mechanic.
    public static int Resolve(float chance, Func<float> next)
    {
        float c = NonNegativeChance(chance);

        // Zero, negative and NaN chances give 0.
        if (c <= 0f) return 0;

        // For example, 2.3 pays 2 at once and rolls with 0.3 left.
        int result = Mathf.FloorToInt(c);
        float remainder = c - result;

        if (remainder <= 0f || next == null) return result;

        // Each success shrinks what is left by Fade. From 0.3 the rolls use 0.3, 0.24, 0.192 and
        // so on, stopping once the value falls to 0.005 or below.
        while (remainder > 0.005f)
        {
            // A roll under what is left of the point gains one more.
            if (next() >= remainder) break;

            result++;
            remainder *= Fade;
        }

        return result;
    }

    public static int Roll(float chance) => Resolve(chance, () => UnityEngine.Random.value);

    // The label for a number of results ("+1" / "x2" / "x3").
    public static string Label(int count) => count > 1 ? "x" + count : "+1";

    // The heat of a number of results: none for a single one.
    public static float Heat(int count) => count > 1 ? (count == 2 ? 0.50f : count == 3 ? 0.75f : 1f) : 0f;
}
