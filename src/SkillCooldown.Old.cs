namespace PassiveTree
{
    /// <summary>
    /// One skill, polarised. Cooldown reduction reads naturally as a percentage
    /// where a positive value shortens the cooldown; it is applied as cooldown
    /// recovery, so a node's cooldown is turned into CooldownRecoveryPct before
    /// it is used.
    /// </summary>
    public static class SkillCooldown
    {
        public static bool Is(Stat s) => s == Stat.CooldownPct;

        /// <summary>
        /// Turn an intended CooldownPct into CooldownRecoveryPct: a More value v
        /// becomes 1/(1+v) - 1 (99 when 1+v is not above 0.01), any other form is
        /// negated and made Native. The mod also applies over the passive effect,
        /// unless it already names it or the Forsaken power.
        /// </summary>
        public static Mod Live(Mod m)
        {
            if (!Is(m.Key)) return m;
            m.Key = Stat.CooldownRecoveryPct;

            // Example: v = 0.25 gives 1/1.25 - 1 = -0.2. For v = -0.995, 1+v is 0.005, so 99 is
            // used instead of a huge or infinite value.
            if (m.Form == Form.More) m.Value = 1f + m.Value > 0.01f ? 1f / (1f + m.Value) - 1f : 99f;
            else { m.Value = -m.Value; m.Form = Form.Native; }

            // No subjects means the passive effect alone. Otherwise the passive effect is added
            // once, unless it or the Forsaken power is already named.
            if (m.Overs == null || m.Overs.Length == 0)
                m.Overs = new[] { Subject.PassiveEffect };
            else if (System.Array.IndexOf(m.Overs, Subject.PassiveEffect)   < 0 &&
                     System.Array.IndexOf(m.Overs, Subject.ForsakenPower) < 0)
            {
                var all = new Subject[m.Overs.Length + 1];
                m.Overs.CopyTo(all, 0);
                all[m.Overs.Length] = Subject.PassiveEffect;
                m.Overs = all;
            }
            return m;
        }
    }
}
