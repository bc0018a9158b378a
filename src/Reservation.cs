using UnityEngine;

namespace PassiveTree;

/// <summary>
/// How a share of a pool that a stat holds in reserve is counted.
/// </summary>
/// <remarks>
/// Health is counted like stamina, with one thing added: a reserve may never bring the
/// usable health below one point.
/// </remarks>
public static class Reservation
{
    /// <summary>
    /// The smallest part of health that is worth counting as something left.
    /// </summary>
    private const float LastUnit = 1f;

    /// <summary>Whether a pool is large enough to count as usable: strictly above one point.</summary>
    public static bool HasRoom(float full) => full > 1.0f + 0.001f;

    /// <summary>
    /// Whether a cost fits in what is not reserved yet, in a pool that has room at all.
    /// </summary>
    public static bool Fits(float full, float unreserved, float cost)
        => HasRoom(full) && cost <= unreserved + 0.001f;

    /// <summary>What is left of a pool once what has been reserved is taken out.</summary>
    public static float Left(float pool, float held)
        => Mathf.Max(0f, pool - held);

    /// <summary>
    /// Whether a health reserve fits in what is not reserved yet while leaving at least one
    /// point behind.
    /// </summary>
    public static bool FitsHealth(float unreserved, float cost)
        => HasRoom(unreserved) && unreserved - cost >= LastUnit - 0.001f;

    /// <summary>
    /// What is left of health once what is reserved has been kept out of it, but never lower
    /// than one point, or than the whole pool where it is smaller than that.
    /// </summary>
    public static float HealthLeft(float pool, float held)
        => Mathf.Max(Mathf.Min(pool, LastUnit), pool - held);
}
