using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class LegacyEvasion
{
    // The old dodge chance becomes increased evasion rating at this rate.
    public const float DodgeToIncreased = 2f;

    // Folds a pre-rename stat into what loads.
    public static void Convert(ref Stat key, ref float value)
    {
        // Only DodgeChance is changed; every other key and value passes through.
        if (key != Stat.DodgeChance) return;
        key = Stat.EvasionRatingPct;
        // A dodge chance of 10 loads as 20 increased evasion rating.
        value = value * DodgeToIncreased;
    }
}
