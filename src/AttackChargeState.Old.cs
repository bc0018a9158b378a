using System;
using System.Collections.Generic;

namespace PassiveTree
{
    /// <summary>
    /// A single attack charge, rate-limited overall and per source.
    /// </summary>
    public sealed class AttackChargeState
    {
        double lastGrant = double.NegativeInfinity;
        readonly Dictionary<int, double> bySource = new Dictionary<int, double>();

        public bool Ready { get; private set; }

        public bool TryGrant(double now, float cooldown) => TryGrant(now, cooldown, -1, 0f);

        /// <summary>Rate-limited per thing it counts - a source named twice within its cooldown is not granted twice.</summary>
        public bool TryGrant(double now, float cooldown, int source, float sourceCooldown)
        {
            // A charge already held is never granted again; a negative cooldown counts as zero.
            if (Ready || now - lastGrant < Math.Max(0f, cooldown)) return false;
            // A negative source skips the per-source check and is never recorded.
            if (source >= 0 && bySource.TryGetValue(source, out double q)
                && now - q < Math.Max(0f, sourceCooldown)) return false;
            Ready = true;
            lastGrant = now;
            if (source >= 0) bySource[source] = now;
            return true;
        }

        /// <summary>Grants the charge without checking any cooldown.
        /// It still occupies the clock and the readiness, so it cannot double a charge already held.</summary>
        public bool Force(double now, int source)
        {
            if (Ready) return false;
            Ready = true;
            lastGrant = now;
            // Recording the source here makes it wait its own cooldown after a forced grant as
            // well.
            if (source >= 0) bySource[source] = now;
            return true;
        }

        /// <summary>How long until a given thing may count again - zero when it already may.</summary>
        public double SourceLeft(int source, double now, float sourceCooldown) =>
            bySource.TryGetValue(source, out double q) ? Math.Max(0, sourceCooldown - (now - q)) : 0;

        /// <summary>Spends the charge only when it is ready and the act is eligible.</summary>
        public bool Release(bool eligible)
        {
            if (!eligible || !Ready) return false;
            Ready = false;
            return true;
        }

        public void Clear()
        {
            Ready = false;
            // Negative infinity lets the very next grant pass any cooldown.
            lastGrant = double.NegativeInfinity;
            bySource.Clear();
        }
    }
}
