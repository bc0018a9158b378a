/*
 * Builds an endurance threshold from a flat stat, Strength and traded carry capacity, then reduces
 * the part of incoming damage, gear wear and stagger that falls below it. The Carry postfix on
 * GetMaxCarryWeight caches capacity before Bearer's trade, and Threshold reads that cache through
 * BearerTrade, so the threshold follows the last carry-weight calculation. ReduceHit and Reduce
 * share metEarly, so a HitData that both see is reduced only once. StaggerGuard scales stagger
 * while Active holds and, when blocking, can pay part of it with stamina through Footing.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The third pillar: a threshold. The part of a hit that takes your checked pool below the
    /// threshold loses a percentage of its damage. The pool is health, or energy shield where the
    /// Rune has been taken and some shield exists.
    /// </summary>
    public static class Endurance
    {
        /// <summary>Carry capacity after all bonuses but before Bearer's trade is taken off.</summary>
        private static float carryBeforeTrade;
        /// <summary>The last hit <see cref="ReduceHit"/> already reduced, so <see cref="Reduce"/>
        /// does not reduce it again. Cleared on first use.</summary>
        private static HitData metEarly;

        private static StatSet S => Progress.Current?.Stats;

        /// <summary>
        /// Sums the flat stat, Strength and traded carry, lets Berserker adjust the total, and
        /// floors it at zero. For example, a flat 20, plus 10 from Strength, plus a trade of 30
        /// with carry-to-threshold 0.5, gives 45 before Berserker.
        /// </summary>
        public static float Threshold(StatSet s)
        {
            if (s == null)
            {
                return 0f;
            }
            float total = s.Get(Stat.SteadfastThresholdFlat);
            if (s.Has(Stat.MasteryAttrs2))
            {
                total += BloodStrength(s);
            }
            if (s.Has(Stat.MasteryCarry1))
            {
                total += BearerTrade(Player.m_localPlayer, s) * Tunables.Of("endurance.carry-to-threshold");
            }
            total = Berserker.EnduranceThreshold(s, total);
            return Mathf.Max(0f, total);
        }

        public static float Reduction(StatSet s)
        {
            if (s == null)
            {
                return 0f;
            }
            // The base reduction is modified by SteadfastReductionPct, then clamped between 0 and
            // endurance.cap.
            return Mathf.Clamp(s.Apply(Stat.SteadfastReductionPct, Tunables.Of("endurance.base")), 0f, Tunables.Of("endurance.cap"));
        }

        /// <summary>The pool the threshold is measured against: the Rune makes that the shield, but only
        /// where the Rune is taken and some shield exists.</summary>
        private static float Checked(Player p, StatSet s, out bool rune)
        {
            // The Rune only switches the pool when the shield has a positive maximum; otherwise
            // health is checked.
            rune = s != null && s.Has(Stat.SteadfastRuneThreshold) && EnergyShield.Max > 0f;
            return rune ? EnergyShield.Current : p.GetHealth();
        }

        /// <summary>Shield and ward the hit would spend before it could touch health.</summary>
        private static float Buffer(Player p) =>
            (Plugin.ShieldEnabled.Value ? Mathf.Max(0f, EnergyShield.Current) : 0f)
            + Mathf.Max(0f, AppliedWard.LeftOn(p));

        /// <summary>The checked pool a hit test rests on. When the Rune applies but the shield reads
        /// zero, the threshold does not work.</summary>
        private static bool Works(Player p, StatSet s, out float now)
        {
            now = Checked(p, s, out bool rune);
            // With the Rune active and the shield at zero, this returns false and endurance
            // switches off, however low health is.
            return !rune || now > 0f;
        }

        /// <summary>
        /// On the health baseline, shield and ward count on top of health. For example, 30 health
        /// plus 40 shield against a threshold of 50 gives 70, so endurance is not active.
        /// </summary>
        public static bool Active(Player p, StatSet s)
        {
            if (p == null || s == null)
            {
                return false;
            }
            float threshold = Threshold(s);
            if (threshold <= 0f || !Works(p, s, out float now))
            {
                return false;
            }
            // The buffer counts only on the health baseline.
            if (!s.Has(Stat.SteadfastRuneThreshold) || EnergyShield.Max <= 0f)
            {
                now += Buffer(p);
            }
            return now < threshold;
        }

        /// <summary>Strength points as flat endurance threshold.</summary>
        public static float BloodStrength(StatSet s) =>
            StatText.Points(s, Stat.AttrStrength) * Tunables.Of("endurance.blood-per-strength");

        /// <summary>The share of carry capacity traded toward the endurance threshold.</summary>
        public static float BearerTrade(Player p, StatSet s)
        {
            if (p == null || s == null)
            {
                return 0f;
            }
            // Reads the cached carryBeforeTrade, which stays 0 until the Carry postfix has run.
            return carryBeforeTrade * Tunables.Of("endurance.carry-share");
        }

        /// <param name="forecast">The projected-damage copy: reduced, but not remembered and not shown.</param>
        internal static void ReduceHit(Player p, HitData hit, StatSet s, bool forecast)
        {
            if (p == null || s == null || hit == null)
            {
                return;
            }
            // A forecast never sets metEarly, so projecting a copy cannot make Reduce skip the
            // real hit.
            if (!forecast)
            {
                metEarly = hit;
            }
            float total = hit.GetTotalDamage();
            float after = DamageAfter(p, s, total, Through(hit));
            if (total <= 0f || after >= total)
            {
                return;
            }
            // Every damage type is scaled by the same ratio, so the mix of damage types is kept.
            hit.m_damage.Modify(Mathf.Clamp01(after / total));
            if (!forecast)
            {
                Show(Threshold(s));
            }
        }

        /// <summary>Reduces a hit that <see cref="ReduceHit"/> did not already meet.
        /// Passes through when <see cref="ReduceHit"/> already met it.</summary>
        public static void Reduce(Player p, HitData hit, StatSet s)
        {
            // Compares by reference and skips once before clearing; a different hit reduced in
            // between leaves metEarly set.
            if (hit != null && hit == metEarly)
            {
                metEarly = null;
                return;
            }
            if (p == null || s == null || hit == null)
            {
                return;
            }
            float total = hit.GetTotalDamage();
            float after = DamageAfter(p, s, total, Through(hit));
            if (total <= 0f || after >= total)
            {
                return;
            }
            hit.m_damage.Modify(Mathf.Clamp01(after / total));
            Show(Threshold(s));
        }

        /// <summary>Spirit and poison damage, which the shield and ward buffer does not absorb.</summary>
        private static float Through(HitData hit) =>
            Mathf.Max(0f, hit.m_damage.m_spirit) + Mathf.Max(0f, hit.m_damage.m_poison);

        /// <summary>
        /// Projected damage after endurance mitigation: the part of the hit that lands below the
        /// threshold is reduced by <see cref="Reduction"/>. On the health baseline, shield and ward
        /// absorb their share first, except for the <paramref name="through"/> part.
        /// </summary>
        internal static float DamageAfter(Player p, StatSet s, float total, float through = 0f)
        {
            if (p == null || s == null || total <= 0f)
            {
                return Mathf.Max(0f, total);
            }
            float threshold = Threshold(s);
            float reduction = Reduction(s);
            if (threshold <= 0f || reduction <= 0f)
            {
                return total;
            }
            if (!Works(p, s, out float now))
            {
                return total;
            }
            // On the health baseline, the buffer is taken off the damage rather than added to now,
            // and through damage always counts. For example, with threshold 60, reduction 0.5, no
            // buffer and a 30-damage hit: at 40 health the whole 30 is below the threshold and 15
            // remains; at 80 health only 10 crosses it and 25 remains.
            float buffer = total;
            if (!s.Has(Stat.SteadfastRuneThreshold) || EnergyShield.Max <= 0f)
            {
                through = Mathf.Clamp(through, 0f, total);
                buffer = through + Mathf.Max(0f, total - through - Buffer(p));
            }
            float shortfall = now <= threshold ? buffer : Mathf.Clamp(buffer - (now - threshold), 0f, buffer);
            return total - shortfall * reduction;
        }

        /// <summary>
        /// The same clause for gear wear: the part of the wear that takes durability below the
        /// threshold is reduced.
        /// </summary>
        internal static float WearAfter(StatSet s, float durability, float wear)
        {
            if (s == null || wear <= 0f || !s.Has(Stat.SteadfastGear))
            {
                return wear;
            }
            float threshold = Threshold(s);
            float reduction = Reduction(s);
            if (threshold <= 0f || reduction <= 0f)
            {
                return wear;
            }
            // For example, with threshold 50, reduction 0.4, durability 60 and wear 20, the 10
            // below the threshold is cut to 6, so the wear is 16.
            float shortfall = durability <= threshold ? wear : Mathf.Clamp(wear - (durability - threshold), 0f, wear);
            return wear - shortfall * reduction;
        }

        /// <summary>
        /// Time before which Show stays silent, so the badge refreshes at most once a second.
        /// </summary>
        private static float nextShow;

        private static void Show(float threshold)
        {
            if (Time.time < nextShow)
            {
                return;
            }
            nextShow = Time.time + 1f;
            TimedStatus.Show("Endurance", "Endurance", "Below your endurance threshold, part of all incoming damage is prevented.",
                "v2:steadfast", 1.2f, false, null, false, false, StatusIcons.Stats(Stat.SteadfastThresholdFlat, Stat.SteadfastReductionPct, Stat.SteadfastRuneThreshold, Stat.SteadfastStaggerGuard, Stat.MasteryAttrs2, Stat.MasteryCarry1));
        }

        /// <summary>Footing's stagger mitigation: the covered share of stagger is paid for with stamina;
        /// what the stamina cannot pay for stands.</summary>
        private static float Footing(Player p, float damage)
        {
            // For example, 40 stagger with footing.share 0.5 covers 20; at 2 stamina per stagger
            // that costs 40, but with only 10 stamina a quarter is paid, so 35 stagger remains.
            float cover = damage * Tunables.Of("footing.share");
            float spend = cover * Tunables.Of("footing.stamina-per-stagger");
            float spent = Mathf.Min(spend, p.GetStamina());
            if (spent <= 0f)
            {
                return damage;
            }
            p.UseStamina(spent);
            return damage - cover * (spent / spend);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage))]
        private static class StaggerGuard
        {
            private static void Prefix(Character __instance, ref float damage, HitData hit)
            {
                // Stagger that ShieldOps.RamStaggersNobody reports for this hit is left untouched.
                if (__instance != Player.m_localPlayer || damage <= 0f || ShieldOps.RamStaggersNobody(__instance, hit))
                {
                    return;
                }
                StatSet s = S;
                if (s == null)
                {
                    return;
                }
                Player p = (Player)__instance;
                // The endurance cut applies first, and Footing then works on the reduced amount.
                if (s.Has(Stat.SteadfastStaggerGuard) && Active(p, s))
                {
                    damage *= 1f - Reduction(s);
                }
                if (s.Has(Stat.MasteryStaggerres2) && p.IsBlocking())
                {
                    damage = Footing(p, damage);
                }
            }
        }

        /// <summary>
        /// Applies the carry capacity bonus, remembers the result for <see cref="BearerTrade"/>, then
        /// takes the trade off.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        private static class Carry
        {
            /// <summary>
            /// For example, if Apply gives 360, then 360 is cached; with carry-share 0.1 the player
            /// keeps 324, and 36 feeds BearerTrade.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Player __instance, ref float __result)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                StatSet s = S;
                if (s == null)
                {
                    return;
                }
                // Clamped at zero: carry capacity never goes negative.
                __result = Mathf.Max(0f, s.Apply(Stat.CarryCapacityPct, __result));
                carryBeforeTrade = __result;
                if (s.Has(Stat.MasteryCarry1))
                {
                    __result = Mathf.Max(0f, __result - BearerTrade(__instance, s));
                }
            }
        }
    }
}
