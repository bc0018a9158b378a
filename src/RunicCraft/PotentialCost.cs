/*
 * Holds the potential cost of one crafting action, built once by Of and then used to check
 * affordability and to resolve the action with a random keep roll and critical roll.
 */
namespace PassiveTree.RunicCraft;

using System;
using UnityEngine;

// The cost of one action on an item's potential, worked out once with the tuning folded
// in. A critical consumes half what a normal outcome would, rounded up, and a kept
// potential consumes none; tuning reduces the stake itself, so it lowers the normal
// branch and the critical one together.
public struct PotentialCost
{
    public int Normal;
    public int Critical;
    public float Crit;
    public float Keep;
    public bool Overdraft;

    // The same number every place a player is shown one and everywhere one is taken:
    // the sum less the share the cut takes off it. The 0.0001 tolerance keeps rounding
    // drift from raising the cost by one.
    public static PotentialCost Of(int sum, float cut, float crit, float keep, bool overdraft)
    {
        cut = Mathf.Clamp(cut, 0f, .9f);
        // Example: a sum of 10 with a cut of .25 gives 7.5, so Normal is 8 and Critical 4; the cut
        // is capped at .9.
        var normal = Mathf.Max(0, Mathf.CeilToInt(sum * (1f - cut) - .0001f));
        return new PotentialCost
        {
            Normal = normal,
            Critical = Mathf.CeilToInt(normal / 2f),
            Crit = Mathf.Clamp01(crit),
            Keep = Mathf.Clamp01(keep),
            Overdraft = overdraft
        };
    }

    /// <summary>
    /// An item at zero can never act; overdraft lets one with less than Normal act.
    /// </summary>
    public bool Affordable(int current) => current > 0 && (Overdraft || current >= Normal);

    // Resolves one committed action: whether the potential was kept outright, and how much
    // was taken off it when it was not.
    public int Roll(System.Random rng, out bool kept, out bool crit)
    {
        // A draw is taken from rng only when its chance is above zero, and the critical draw only
        // when the potential was not kept.
        kept = Keep > 0f && rng.NextDouble() < Keep;
        crit = !kept && Crit > 0f && rng.NextDouble() < Crit;
        return kept ? 0 : (crit ? Critical : Normal);
    }
}
