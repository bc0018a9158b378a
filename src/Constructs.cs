/*
 * Gives player-owned constructs their owner's defences. Defend rolls evasion, applies armour and
 * drains an energy shield that is kept per construct in a Guard. Limit caps how much of that
 * shield a single hit can take. A construct's mastery rows are the sum of a generic construct row
 * and a kind-specific row, and they feed the durability, decay and effect-duration math. Publish
 * writes the shield's current and maximum values to the construct's ZDO, and Shown reads them
 * back.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Defence, durability and shown shield of constructs.</summary>
    public static class Constructs
    {
        /// <summary>
        /// Counts evasions by all constructs; it is incremented only in Defend.
        /// </summary>
        public static int HitsEvaded;
        #region Defence evaluation

        /// <summary>
        /// Each of these tests is true when the summed rows are above zero.
        /// </summary>
        public static bool LimitsHits(Player owner, Subject kind) { return Rows(owner, Stat.MaxHitLoss, kind) > 0f; }

        public static bool InheritsDefences(Player owner, Subject kind) { return Rows(owner, Stat.InheritDefences, kind) > 0f; }

        public static bool AnswersHits(Player owner, Subject kind) { return LimitsHits(owner, kind) || InheritsDefences(owner, kind); }

        /// <summary>Total stored damage, for costing a loss that the caller substituted for the hit.</summary>
        public static float Sum(in HitData.DamageTypes d, bool tools)
        {
            // With tools false, only the listed fields are added; with true, GetTotalDamage
            // supplies the total.
            if (!tools)
                return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
            return d.GetTotalDamage();
        }

        /// <summary>Mutates incoming damage before the original method computes death. Returns true when the hit is fully evaded.</summary>
        public static bool Defend(Player owner, Subject kind,
            Guard g, HitData hit, ref HitData.DamageTypes d, bool tools, Character shownOn, out float left)
        {
            // `left` is survived damage: incoming minus armour minus shield.
            left = Sum(in d, tools);
            var s = Progress.Current?.Stats;
            // Only the local player's own constructs are defended, and only when the owner has
            // inherit-defence rows. Otherwise the hit is untouched and left stays at the raw sum.
            if (owner == null || owner != Player.m_localPlayer || s == null || g == null || !InheritsDefences(owner, kind)) return false;
            var attacker = hit.HaveAttacker() ? hit.GetAttacker() : null;
            // Self-inflicted hits never evade. On evasion the whole hit is cancelled, and HitAt
            // moves forward to delay recharge unless EnergyShield.KeepRecoveryUntil is still
            // running.
            if (attacker != owner && Evasion.IsHit(hit) && Evasion.Rolls(owner, s, attacker, ref g.Evaded, ref g.EvadeAt))
            { g.Evaded++; HitsEvaded++; left = 0f;
              if (Time.time >= EnergyShield.KeepRecoveryUntil) g.HitAt = Time.time;
              CombatText.Show(hit, shownOn, L.Id("ui.combat.evade", "Evade")); return true; }
            // Armour reduces d in place, so the caller's damage is already mitigated when this
            // returns.
            d.ApplyArmor(ArmorEffect.Against(owner, s, attacker));
            float inc = Sum(in d, tools); left = inc;
            // On first use, g.Fill starts the pool full. Now adds the recharge gained since the
            // last write, and Eat lowers now and returns the amount it absorbed. The new pool is
            // then stored together with PoolAt, so recharge restarts from this moment.
            if (Plugin.ShieldEnabled.Value && EnergyShield.Max > 0f && inc > 0.001f)
            { if (g.For == null) g.Fill(g);
              float now = g.Now(); left = left - EnergyShield.Eat(ref now, inc, d.m_spirit, d.m_poison);
              g.Pool = now; g.PoolAt = Time.time;
              if (Time.time >= EnergyShield.KeepRecoveryUntil) g.HitAt = Time.time; }
            // left is never negative, even if the shield absorbed more than inc.
            left = Mathf.Max(0f, left);
            return false;
        }

        /// <summary>“Can only lose N% of current shield per hit”, applied to the shield loss itself.</summary>
        public static float Limit(float lost, float pool, Player owner, Subject kind)
        {
            if (!LimitsHits(owner, kind)) return lost;
            // Example: lost 50, pool 100 and a hit-limit tunable of 0.3 give min(50, 30) = 30. The
            // tunable is clamped to 0..1, and a negative pool counts as 0.
            return Mathf.Min(lost, Mathf.Max(0f, pool) * Mathf.Clamp01(Tunables.Of("construct.hit-limit")));
        }

        /// <summary>
        /// For stays null until the pool is first filled. Reset clears it without touching Pool, so
        /// the next use refills the shield.
        /// </summary>
        public sealed class Guard
        {
            public int Evaded;
            /// <summary>
            /// These start far in the past, so no evasion or recharge timer is running at first.
            /// </summary>
            public float EvadeAt = -1000f;
            public float Pool;
            public float PoolAt = -999f;
            public float HitAt = -999f;
            public object For;

            public void Reset() { Evaded = 0; EvadeAt = -1000f; For = null; }

            public void Fill(object who) { For = who; Pool = EnergyShield.Max; PoolAt = HitAt = -999f; }

            public float Now()
            {
                if (!Plugin.ShieldEnabled.Value) return 0f;
                float max = EnergyShield.Max;
                if (max <= 0f) return 0f;
                // Recharge runs linearly from the later of the last pool write and the end of the
                // post-hit delay. Example: max 100, rate 0.1, pool 40 and 2 s past that point give
                // 40 + 100*0.1*2 = 60, capped at 100.
                float regen = Mathf.Max(PoolAt, HitAt + EnergyShield.Delay);
                float recharge = Time.time > regen
                    ? max * EnergyShield.RechargeRate(Progress.Current?.Stats) * (Time.time - regen) : 0f;
                return Mathf.Clamp(Pool + recharge, 0f, max);
            }
        }

        #endregion
        #region Shown values, weight factors and durability

        /// <summary>
        /// Hashed ZDO keys under which Publish stores the shown shield and Shown reads it.
        /// </summary>
        private static readonly int ShownMax = "pt.con.shmax".GetStableHashCode();
        private static readonly int ShownCur = "pt.con.sh".GetStableHashCode();

        /// <summary>Current mastery for the construct and its chosen kind. These rows are pre-% weights, not effective.</summary>
        public static float Rows(Player who, Stat stat, Subject kind)
        {
            // The kind-specific row is added only when a kind is given; the default kind reads the
            // generic construct row alone.
            return Spores.Read(who, stat, Subject.Construct)
                 + (kind == default(Subject) ? 0f : Spores.Read(who, stat, kind));
        }
        /// <summary>Strong enough to make zero/negative complete collapse impossible.</summary>
        public static float DurabilityFactor(Player who, Subject kind)
        {
            // Example: rows of -0.6 and -0.5 give 1 - 1.1 = -0.1, which is raised to 0.1.
            return Mathf.Max(0.1f, 1f + Rows(who, Stat.CraftDurabilityPct, kind)
                                      + Rows(who, Stat.MaxHealthPct, kind));
        }
        /// <summary>Final loss multiplier, clamped so an extreme row sum cannot remove the loss.</summary>
        public static float DecayRate(Player who, Subject kind)
        {
            // Example: a row of +2 gives 3, while a row of -2 gives -1, which is clamped to 0.1.
            return Mathf.Clamp(1f + Rows(who, Stat.DurabilityLossPct, kind), 0.1f, 5f);
        }
        public static float Seconds(float basis, Player who, Subject kind, float inc = 0f, float more = 1f)
        {
            // Example: basis 60, a duration factor of 1.5, more 1 and a decay of 2 give 45 s. The
            // result is kept between 0.5 and 3600.
            return Mathf.Clamp(basis * EffectDuration.Factor(who, Rows(who, Stat.EffectDurationPct, kind) + inc)
                               * more / DecayRate(who, kind), 0.5f, 3600f);
        }
        public static float After(float durability, float max, float lifetime, float seconds)
        {
            // Removes the share of max that seconds make up of lifetime. Example: durability 100,
            // max 100, lifetime 200 and seconds 50 give 75. Lifetime is floored at 0.5.
            return durability - max * seconds / Mathf.Max(0.5f, lifetime);
        }
        #endregion
        #region Display

        public static bool Shown(ZDO z, out float cur, out float max)
        {
            cur = max = 0f;
            if (z == null) return false;
            max = z.GetFloat(ShownMax, 0f);
            // A maximum at or below 0.01 means no shield is shown.
            if (max <= 0.01f) return false;
            cur = Mathf.Clamp(z.GetFloat(ShownCur, 0f), 0f, max);
            return true;
        }

        /// <summary>Writes the shown shield to the ZDO only when a value moved by more than 0.05.</summary>
        public static void Publish(ZDO z, Guard g, Player owner, Subject kind)
        {
            if (z == null || g == null) return;
            // Max is 0 when the shield is off or the owner has no inherit-defence rows, which
            // drives the shown values to zero.
            float max = Plugin.ShieldEnabled.Value && InheritsDefences(owner, kind) ? EnergyShield.Max : 0f;
            if (max > 0f && g.For == null) g.Fill(g);
            float cur = max > 0f ? g.Now() : 0f;
            // The 0.05 threshold avoids a ZDO write for every small recharge step.
            if (Mathf.Abs(z.GetFloat(ShownMax, 0f) - max) > 0.05f) z.Set(ShownMax, max);
            if (Mathf.Abs(z.GetFloat(ShownCur, 0f) - cur) > 0.05f) z.Set(ShownCur, cur);
        }
        #endregion
    }
}
