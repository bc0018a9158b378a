/*
 * Rewrites cooldown-reduction affixes as cooldown-recovery affixes: Live passes every other stat
 * through unchanged and, for the cooldown stat, swaps the key, converts the value and makes sure
 * passive effects are covered.
 */
using System;

namespace PassiveTree
{
    // "Reduced cooldown" affixes (Stat.CooldownPct) are applied as
    // cooldown recovery (Stat.CooldownRecoveryPct).
    public static class SkillCooldown
    {
        public static bool Is(Stat s) { return s == Stat.CooldownPct; }

        // Converts a cooldown affix to its recovery form: a "more" value v
        // becomes 1/(1+v) - 1 (99 when 1+v is not above 0.01), any other
        // form is negated and becomes native. The result always applies to
        // passive effects unless it already covers them or forsaken powers.
        public static Mod Live(Mod m)
        {
            if (!Is(m.Key)) return m;
            m.Key = Stat.CooldownRecoveryPct;
            if (m.Form == Form.More)
            {
                float g = 1f + m.Value;
                // Example: v = 0.25 gives g = 1.25 and 0.8 - 1 = -0.2; v = -0.5 gives g = 0.5 and
                // 1; v = -1 gives g = 0, so the 99 branch avoids dividing by zero or a tiny
                // number.
                m.Value = g > 0.01f ? 1f / g - 1f : 99f;
            }
            else { m.Value = -m.Value; m.Form = Form.Native; }
            if (m.Overs == null || m.Overs.Length == 0) m.Overs = new[] { Subject.PassiveEffect };
            else if (Array.IndexOf(m.Overs, Subject.PassiveEffect) < 0
                && Array.IndexOf(m.Overs, Subject.ForsakenPower) < 0)
            {
                var o = new Subject[m.Overs.Length + 1];
                m.Overs.CopyTo(o, 0);
                o[m.Overs.Length] = Subject.PassiveEffect;
                m.Overs = o;
            }
            return m;
        }
    }
}
