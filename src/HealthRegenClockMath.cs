using System;

namespace PassiveTree;

/// <summary>
/// Pure math for the health-regeneration clock; it uses no game types.
/// </summary>
internal static class HealthRegenClockMath
{
    public static float SafeFactor(float value)
    {
        // NaN or infinite factors count as 1, and factors are kept at 0.01 or more so division
        // never blows up; a factor of 0 gives 100 times the native interval.
        return float.IsNaN(value) || float.IsInfinity(value) ? 1f : Math.Max(0.01f, value);
    }

    /// <summary>
    /// The native interval divided by the speed factor.
    /// </summary>
    public static float Interval(float native, float factor)
    {
        return native / SafeFactor(factor);
    }

    /// <summary>
    /// The food health divided by the speed factor.
    /// </summary>
    public static float FoodPacket(float health, float factor)
    {
        return health / SafeFactor(factor);
    }

    /// <summary>
    /// The time left over past one interval, never below zero.
    /// </summary>
    public static float Remainder(float elapsed, float native, float factor)
    {
        // With native 10, factor 2 and elapsed 6, the interval is 5 and 1 second carries over;
        // elapsed 4 gives 0.
        return Math.Max(0f, elapsed - Interval(native, factor));
    }
}
