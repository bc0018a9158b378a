using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Winter's Debt: a slice of every enemy hit you take is set aside and landed over
    /// <c>winter-debt.seconds</c> instead of all at once. The rest lands with the hit itself.
    /// <c>winter-debt.share</c> is the slice that waits.
    ///
    /// Only enemy hits are deferred, and only while the jewel's stat is on.
    /// </summary>
    public static class WintersDebt
    {
        /// <summary>
        /// One hit's held-back damage and the seconds left to spread it over.
        /// </summary>
        private sealed class Packet
        {
            public HitData.DamageTypes Left;
            public float Seconds;
        }

        private static readonly List<Packet> packets = new List<Packet>();
        /// <summary>
        /// Damage already drained from packets but not yet applied; it is paid in batches.
        /// </summary>
        private static HitData.DamageTypes owed;
        private static float nextPay;

        /// <summary>True while a payment is being applied, so its own hit is not deferred again.</summary>
        public static bool Paying { get; private set; }

        /// <summary>Total damage set aside so far.</summary>
        public static float DeferredTotal;
        public static float PaidTotal;
        public static int Open => packets.Count;

        public static void Reset()
        {
            packets.Clear();
            owed = default;
            DeferredTotal = PaidTotal = 0f;
        }

        public static void Defer(Player p, HitData hit)
        {
            // Payments, non-enemy hits and a missing stat are passed through, so a payment is
            // never deferred again.
            if (Paying || p == null || hit == null || hit.m_hitType != HitData.HitType.EnemyHit
                || Progress.Current?.Stats?.Has(Stat.DeferredBlows) != true) return;

            // A share of 0.3 on a 100-damage hit lands 70 now and spreads 30 over the seconds.
            // Seconds are at least 0.1.
            float share = Mathf.Clamp01(Tunables.Of("winter-debt.share"));
            float seconds = Mathf.Max(0.1f, Tunables.Of("winter-debt.seconds"));

            float total = hit.GetTotalDamage();
            if (share <= 0f || total <= 0f) return;

            // The slice that waits.
            HitData.DamageTypes wave = hit.m_damage;
            wave.Modify(share);

            // What lands now.
            hit.m_damage.Modify(1f - share);

            packets.Add(new Packet { Left = wave, Seconds = seconds });
            DeferredTotal += total * share;
            TimedStatus.Show("WintersDebt", "Winter's Debt", "Part of a hit you took is still to come.", "jewel:winter-debt",
                             seconds, true, null, false, false, StatusIcons.Stats(Stat.DeferredBlows));
        }

        private static void Pay(Player p)
        {
            float total = owed.GetTotalDamage();
            // Amounts up to 0.11 carry over until they add up; the total is cleared only once
            // nothing is left to add.
            if (total <= 0.11f)
            {
                if (packets.Count == 0) owed = default;
                return;
            }

            HitData payment = new HitData
            {
                m_point = p.GetCenterPoint(),
                m_hitType = HitData.HitType.Undefined,
                m_damage = owed,
            };

            // Cleared before applying, so a reentrant path cannot pay the same damage twice.
            owed = default;
            PaidTotal += total;

            // Stays set only for the ApplyDamage call; the finally clears it even if that call
            // throws.
            Paying = true;

            try { p.ApplyDamage(payment, true, false); }
            finally { Paying = false; }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Tick
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || (packets.Count == 0 && owed.GetTotalDamage() <= 0f)) return;
                // The debt is held during teleport and resumes afterwards.
                if (__instance.IsTeleporting()) return;

                float dt = Time.deltaTime;

                // Walks backwards so RemoveAt does not skip an entry.
                for (int i = packets.Count - 1; i >= 0; i--)
                {
                    Packet p = packets[i];
                    // Takes dt over the seconds left each frame, so the packet drains evenly and
                    // is finished by its deadline. With 2 s left and dt 0.5, a quarter moves to
                    // owed.
                    float frac = dt >= p.Seconds ? 1f : dt / p.Seconds;

                    HitData.DamageTypes part = p.Left;
                    part.Modify(frac);
                    owed.Add(part);
                    p.Left.Modify(1f - frac);
                    p.Seconds -= dt;

                    if (p.Seconds <= 0f || frac >= 1f) packets.RemoveAt(i);
                }

                // Pays at most every 0.25 s, but at once when the last packet has just emptied.
                if (packets.Count > 0 && Time.time < nextPay) return;

                nextPay = Time.time + 0.25f;
                Pay(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static class Death
        {
            private static void Postfix(Player __instance)
            {
                // The debt dies with her.
                if (__instance == Player.m_localPlayer) Reset();
            }
        }

        /// <summary>The debt ends with the scene, so nothing carries over to the next session.</summary>
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
        private static class SceneEnd
        {
            private static void Postfix() { Reset(); }
        }
    }

    public static class Rage
    {
        private static float current;
        /// <summary>
        /// Starts long past, so the hold delay counts as already over.
        /// </summary>
        private static float lastFed = -100f;

        private static bool shown;
        private static float nextShow;
        public static float Current => current;

        public static float Max
        {
            get
            {
                StatSet stats = Progress.Current?.Stats;
                if (stats == null || !Has(stats)) return 0f;

                // RagePct scales the rage.base value; the result is never below zero.
                return Mathf.Max(0f, stats.Apply(Stat.RagePct, Tunables.Of("rage.base")));
            }
        }

        /// <summary>
        /// Mentioning RageGain gives the bar; without it, Max is 0 and Gain does nothing.
        /// </summary>
        public static bool Has(StatSet s) => s != null && s.Mentions(Stat.RageGain);

        /// <summary>
        /// Damage multiplier from the rage currently banked; spells get none.</summary>
        public static float DamageMore(WeaponProfile profile)
        {
            if (current <= 0f || profile.Combat == CombatCategory.Spell) return 1f;

            // Rage effect scales the per-point bonus up or down.
            StatSet stats = Progress.Current?.Stats;
            float perPoint = Tunables.Of("rage.more-per-point")
                             * Mathf.Max(0f, 1f + (stats?.Get(Stat.RageEffectPct) ?? 0f));

            perPoint *= Berserker.FrenzyMore;

            // Linear in banked rage: 50 rage at 0.01 per point gives 1.5 times the damage.
            return 1f + (current * perPoint);
        }

        public static void Gain(float amount, bool fromHit = false)
        {
            // Frenzied never banks rage.
            if (amount <= 0f || Berserker.Frenzied) return;

            float max = Max;
            if (max <= 0f) return;

            if (fromHit)
            {
                // One swing can connect several times in a row: gain from hits at most once per interval.
                if (Time.time - lastHitGain < Tunables.Of("rage.hit-gain-interval")) return;
                lastHitGain = Time.time;
            }

            float before = current;
            // Gains are capped at Max; the effect only plays when the value actually rose.
            current = Mathf.Min(max, current + amount);
            lastFed = Time.time;

            if (current > before && Berserker.OwnsRageLook)
            {
                BerserkerFx.RageRise(Player.m_localPlayer, current >= max);
            }
            else if (current > before)
            {
                Fx.RageGain(Player.m_localPlayer, current >= max);
            }
        }

        /// <summary>Spends all held rage and returns how much it was.</summary>
        public static float Spend()
        {
            float was = current;
            current = 0f;
            return was;
        }

        /// <summary>Taking a hit holds the bar the same way gaining rage does.</summary>
        public static void Hurt()
        {
            if (current > 0f) lastFed = Time.time;
        }

        /// <summary>How long rage holds once fed.</summary>
        public static float Delay
        {
            get
            {
                // Flat seconds, added to rage.loss-delay.
                StatSet s = Progress.Current?.Stats;
                return Mathf.Max(0f, Tunables.Of("rage.loss-delay") + (s?.Get(Stat.RageLossDelaySeconds) ?? 0f));
            }
        }

        /// <summary>How fast rage drains once the delay is over.</summary>
        public static float LossPerSecond
        {
            get
            {
                StatSet s = Progress.Current?.Stats;
                return Mathf.Max(0f, s != null
                    ? s.Apply(Stat.RageLossRatePct, Tunables.Of("rage.loss-rate"))
                    : Tunables.Of("rage.loss-rate"));
            }
        }

        private static void Tick(Player p, float dt)
        {
            float max = Max;
            // Max can fall when stats change, so the bar is clamped down to it first.
            if (current > max) current = max;

            // Frenzied: the frenzy drains the bar itself.
            if (Berserker.FrenzyDrain(ref current, max, dt))
            {
                Show(max);
                return;
            }

            if (current > 0f && Time.time - lastFed >= Delay)
            {
                current = Mathf.Max(0f, current - LossPerSecond * dt);
            }

            Show(max);
        }

        private static void Show(float max)
        {
            // The status refreshes ten times a second at most.
            if (Time.time < nextShow) return;
            nextShow = Time.time + 0.1f;

            // Values at or below 0.01 count as empty, so a tiny leftover does not keep the status
            // on screen.
            if (current <= 0.01f || max <= 0f)
            {
                if (shown)
                {
                    TimedStatus.Hide("Rage");
                }
                shown = false;
                return;
            }

            // Seconds left before draining starts; zero or less means it is draining now.
            float held = Delay - (Time.time - lastFed);
            string value = Mathf.FloorToInt(current).ToString(System.Globalization.CultureInfo.InvariantCulture);

            // While it holds, the timer shows how long; once it drains, the status says so.
            if (held > 0f)
            {
                TimedStatus.Show("Rage", "Rage",
                                 "Rage: more attack damage. It starts draining when the timer runs out; "
                                 + "taking damage or gaining rage restarts it.",
                                 "tree:berserk", held, false, value, false, false, StatusIcons.Stats(Stat.RageGain, Stat.RagePct, Stat.RageEffectPct));
            }
            else
            {
                TimedStatus.Show("Rage", "Rage", "Rage is draining. Taking damage or gaining rage stops it.",
                                 "tree:berserk", 0f, true, value, true, false, StatusIcons.Stats(Stat.RageGain, Stat.RagePct, Stat.RageEffectPct));
            }

            shown = true;
        }

        public static void Reset()
        {
            current = 0f;
            lastFed = -100f;
            lastHitGain = -100f;
            if (shown)
            {
                TimedStatus.Hide("Rage");
            }
            shown = false;
        }

        /// <summary>
        /// Kept apart from lastFed, so hits can only gain rage once per interval, while other
        /// feeding keeps the bar held.
        /// </summary>
        private static float lastHitGain = -100f;

        [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        private static class Ticker
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || __instance.IsDead()) return;
                // Uses the fixed step because this runs in FixedUpdate.
                Tick(__instance, Time.fixedDeltaTime);
            }
        }

        /// <summary>Leaving the world ends the bar.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class ExitWorld
        {
            private static void Prefix() { Reset(); }
        }

        /// <summary>A respawned character starts with an empty bar.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class Fresh
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) Reset();
            }
        }

        /// <summary>Death empties the bar.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static class Died
        {
            /// <summary>
            /// Runs as a prefix so the bar is empty before the game's own death handling.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                if (__instance == Player.m_localPlayer) Reset();
            }
        }
    }
}
