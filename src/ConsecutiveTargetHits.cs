using System;

namespace PassiveTree
{
    /// <summary>
    /// Counts consecutive hits on the same target within a time window.
    /// The caller decides whether a zero-damage hit should reset or be ignored; this value keeps no timers and no object references.
    /// </summary>
    public sealed class ConsecutiveTargetHits
    {
        private int target;
        private int count;
        private float last;

        /// <summary>Returns true once the streak reaches the requirement; further hits on the same streak keep returning true.</summary>
        public bool Record(int next, float now, int required, float window)
        {
            // The minimum is two, and the count never exceeds the requirement.
            required = Math.Max(2, required);
            // A different target, time going backwards, a gap longer than the window or a fresh
            // counter starts a new streak at 1. Example: with required 3, hits at t=0, 1 and 2
            // with window 1.5 return false, false, true.
            count = count == 0 || next != target || now < last || now - last > window
                ? 1 : Math.Min(required, count + 1);
            target = next; last = now;
            return count >= required;
        }

        public void Clear()
        {
            // Target 0 is only a reset marker; since count 0 forces a restart, it can never match
            // a real target.
            count = 0; target = 0; last = 0f;
        }
    }
}
