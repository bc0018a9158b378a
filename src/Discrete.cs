/*
 * Turns fractional stat totals into whole counts and lists which stats are counted that way.
 */
using UnityEngine;

namespace PassiveTree;

public static class Discrete
{
    /// <summary>
    /// The epsilon absorbs float error, so 2.99999 becomes 3 instead of 2; negative totals clamp to
    /// 0.
    /// </summary>
    public static int Count(float value) => Mathf.Max(0, Mathf.FloorToInt(value + 1e-5f));

    public static bool IsCount(Stat s) =>
        s == Stat.ExtraStrikes || s == Stat.StrikeTargets || s == Stat.ExtraProjectiles || s == Stat.ExtraArrows
        || s == Stat.ExtraArrowsKeystone || s == Stat.ProjectilePierce || s == Stat.ProjectileChain
        || s == Stat.ProjectileBounce || s == Stat.LoadedBolts;
}
