/*
 * Tracks one banked charge under two spacing rules: a global cooldown since the last grant, and an
 * optional per-source cooldown keyed by an integer id. The caller passes in the current time as a
 * double, so the type keeps no clock of its own. Grant, force and release only flip Ready and
 * record timestamps.
 */
using System.Collections.Generic;

namespace PassiveTree;

/// <summary>
/// Ready charge and its dedicated cooldown bookkeeping, independent of UnityEngine.
/// The clock is passed in by the caller rather than read here.
/// </summary>
public sealed class AttackChargeState
{
    public bool Ready { get; private set; }
    /// <summary>
    /// Starts at negative infinity so the very first grant always passes the spacing check, because
    /// now minus this value is infinite.
    /// </summary>
    private double lastGrant = double.NegativeInfinity;
    private readonly Dictionary<int, double> bySource = new Dictionary<int, double>();

    public bool TryGrant(double now, float cooldown) => TryGrant(now, cooldown, -1, 0f);

    /// <summary>
    /// Grants a charge unless one is already banked or <paramref name="source"/>
    /// spent its charge less than <paramref name="sourceCooldown"/> ago.
    /// </summary>
    public bool TryGrant(double now, float cooldown, int source, float sourceCooldown)
    {
        // A negative cooldown counts as zero. For example, with cooldown 5, a last grant at 10 and
        // now at 14, the gap is 4, which is below 5, so the grant is refused.
        if (Ready || now - lastGrant < System.Math.Max(0f, cooldown)) return false;
        if (source >= 0 && bySource.TryGetValue(source, out double t)
            && now - t < System.Math.Max(0f, sourceCooldown)) return false;

        Ready = true;
        lastGrant = now;
        // Timestamps record when a charge was granted, not when it was spent, so both cooldowns
        // run from the grant.
        if (source >= 0) bySource[source] = now;
        return true;
    }

    /// <summary>Banks a charge that is <em>owed</em> disregarding spacing.</summary>
    public bool Force(double now, int source)
    {
        // Skips both cooldown checks but still stamps both timestamps, which restarts both
        // spacings.
        if (Ready) return false;
        Ready = true;
        lastGrant = now;
        if (source >= 0) bySource[source] = now;
        return true;
    }

    /// <summary>Seconds left on <paramref name="source"/>'s private cooldown.</summary>
    public double SourceLeft(int source, double now, float sourceCooldown)
    {
        if (!bySource.TryGetValue(source, out double t)) return 0;
        // For example, a grant at 10 with cooldown 8, asked at 13, leaves 5. An unknown source
        // gives 0, and the result never goes below 0.
        return System.Math.Max(0, sourceCooldown - (now - t));
    }

    /// <summary>Spends the charge on a finishing stroke.</summary>
    public bool Release(bool eligible)
    {
        if (!eligible || !Ready) return false;
        Ready = false;
        return true;
    }

    public void Clear()
    {
        Ready = false;
        lastGrant = double.NegativeInfinity;
        bySource.Clear();
    }
}
