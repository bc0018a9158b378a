/*
 * Sums one casting gem's support effects: Inc fields add from zero, More fields multiply from one,
 * some shares keep the larger value, and Rows collects stat rows. Add folds another set in, Copy
 * gives a separate weapon share array, and Stats builds a StatSet from Rows the first time it is
 * read.
 */
using System;
using System.Collections.Generic;

namespace PassiveTree.Gems
{
    // The effects a supporting gem fixes, summed across the links around one
    // casting gem. Empty set: every factor is a no-op.
    public sealed class SupportMods
    {
        // One StatSet built on first use from Rows, dropped when rows are added.
        StatSet stats;

        /// <summary>
        /// In Add the Inc fields add, and the More fields start at 1 and multiply.
        /// </summary>
        public float AreaInc, BuildupMore = 1, DamageMore = 1, CostMore = 1, CooldownMore = 1, ChainMore = 1;
        public float EffectInc = 0, CurseEffectInc = 0, CurseEffectMore = 1, CurseDurationMore = 1;
        public float MinionLifeInc = 0, MinionDamageMore = 1;
        public float HeartLifeShare;
        public float HeartSelfShare;
        public float KnockbackInc = 0, DurationInc = 0, ShockMore = 1;
        // The share of weapon damage each borrowed type row takes, by BorrowedTypes row.
        float[] borrowed;

        /// <summary>
        /// No rows gives zero without building Stats.
        /// </summary>
        public int Rolled(Stat flat, Stat chance) => Rows.Count != 0 ? ProjectileMods.Rolled(Stats, flat, chance, WeaponKind.None) : 0;
        public StatSet Stats
        {
            get
            {
                if (stats == null)
                {
                    stats = new StatSet();
                    stats.AddAll(Rows);
                }
                return stats;
            }
        }
        /// <summary>
        /// The row index is a position in BorrowedTypes.All; with no share taken, every row reads
        /// zero.
        /// </summary>
        public float WeaponShare(int row) => borrowed == null ? 0f : borrowed[row];
        // A row two gems both take counts once, at the larger share.
        public void TakeWeapon(int row, float share) { if (borrowed == null) borrowed = new float[BorrowedTypes.All.Length]; borrowed[row] = Math.Max(borrowed[row], share); }
        public SupportMods Copy()
        {
            // The share array is cloned, so taking a share on the copy leaves the original
            // unchanged.
            var c = (SupportMods)MemberwiseClone();
            if (borrowed != null) c.borrowed = (float[])borrowed.Clone();
            c.Rows = new List<Mod>(Rows);
            return c;
        }
        public void Add(SupportMods o)
        {
            if (o.Rows.Count > 0)
            {
                Rows.AddRange(o.Rows);
                // Dropped so the next read of Stats rebuilds from the longer list.
                stats = null;
            }
            AreaInc += o.AreaInc;
            DurationInc += o.DurationInc;
            BuildupMore *= o.BuildupMore;
            DamageMore *= o.DamageMore;
            ChainMore *= o.ChainMore;
            CostMore *= o.CostMore;
            CooldownMore *= o.CooldownMore;
            MinionLifeInc += o.MinionLifeInc;
            MinionDamageMore *= o.MinionDamageMore;
            KnockbackInc += o.KnockbackInc;
            ShockMore *= o.ShockMore;
            EffectInc += o.EffectInc;
            CurseEffectInc += o.CurseEffectInc;
            CurseEffectMore *= o.CurseEffectMore;
            CurseDurationMore *= o.CurseDurationMore;
            HeartLifeShare += o.HeartLifeShare;
            // Life shares add up across summoners; the self transfer takes the largest.
            HeartSelfShare = Math.Max(HeartSelfShare, o.HeartSelfShare);
            if (o.borrowed != null) for (int i = 0; i < o.borrowed.Length; i++) { TakeWeapon(i, o.borrowed[i]); }
            // Burst and echo shares keep the larger one; SelfOnly stays set once any part sets it.
            BurstShare = Math.Max(BurstShare, o.BurstShare);
            EchoShare = Math.Max(EchoShare, o.EchoShare);
            SelfOnly |= o.SelfOnly;
        }

        public List<Mod> Rows = new List<Mod>();

        public float BurstShare = 0, EchoShare = 0;
        public bool SelfOnly;
    }

}
