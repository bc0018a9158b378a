using System.Collections.Generic;

namespace PassiveTree
{
    internal static partial class MeadPotency
    {
        // The scaled effects found live on the player at the last tick; holding them keeps their factor.
        static readonly List<SE_Stats> live = new List<SE_Stats>();

        /// <summary>
        /// Potent scales a mead's numbers in place, but not its resist grades: the scaled share of
        /// each live mead's resist points is added here to the elemental resist stats.
        /// </summary>
        public static void AddStats(StatSet target, Player who)
        {
            if (target == null || who == null) return;
            foreach (var se in who.GetSEMan().GetStatusEffects())
            {
                if (!(se is SE_Stats st) || st.m_mods == null || !given.TryGetValue(st, out var k)) continue;
                foreach (var m in st.m_mods)
                {
                    if (!VanillaResists.IsResist(m.m_modifier)) continue;
                    Stat? stat = m.m_type switch
                    {
                        HitData.DamageType.Fire => Stat.FireResistPct,
                        HitData.DamageType.Frost => Stat.FrostResistPct,
                        HitData.DamageType.Poison => Stat.PoisonResistPct,
                        HitData.DamageType.Lightning => Stat.LightningResistPct,
                        _ => null
                    };
                    if (stat != null) target.Add(stat.Value, (k.Value - 1f) * VanillaResists.Points(m.m_modifier));
                }
            }
        }

        /// <summary>
        /// When the set of live scaled effects changes, drops the hold on the ones gone and rebuilds
        /// the stats so AddStats sees the change.
        /// </summary>
        public static void Tick(Player p)
        {
            if (p == null) return;
            var now = new List<SE_Stats>();
            foreach (var se in p.GetSEMan().GetStatusEffects())
                if (se is SE_Stats st && given.TryGetValue(st, out _)) now.Add(st);
            if (now.Count == live.Count && now.TrueForAll(live.Contains)) return;
            live.Clear();
            live.AddRange(now);
            Progress.Current?.RecomputeStats();
        }
    }
}
