/*
 * Each instance is one dodge stream. Roll returns true for a dodge, and Reset makes the next Roll
 * take its starting remainder from the phase again.
 */
using System;

namespace PassiveTree;

// Dodges at a target rate without chance: each trial adds (1 - p) to a running remainder; once it
// reaches one the hit lands and one is taken off, otherwise the hit is dodged. The phase sets the
// starting remainder once, when the stream becomes ready.
public sealed class EvasionSequence
{
    double remaining;
    bool ready;

    public void Reset()
    {
        ready = false;
        remaining = 0;
    }

    public bool Roll(float chance, float phase)
    {
        double p = Math.Min(DefenceMath.Safe(chance), 0.999999);
        // A zero chance never dodges and leaves the state, readiness included, untouched.
        if (p <= 0) return false;
        if (!ready)
        {
            remaining = Math.Max(0, Math.Min(0.999999, (double)DefenceMath.Safe(phase)));
            ready = true;
        }

        // For example, with p=0.25 and phase 0 the remainders run 0.75 (dodge), 1.5→0.5 (hit),
        // 1.25→0.25 (hit), 1.0→0 (hit): one dodge in four.
        remaining += 1 - p;
        if (remaining >= 1)
        {
            remaining -= 1;
            return false;
        }

        return true;
    }
}
