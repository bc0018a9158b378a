/*
 * Keeps a shield value topped up from combat events and a steady per-second gain, and pulls any
 * amount above a health-based threshold back down with exponential decay. Read caches the player's
 * stats into static fields at most every quarter second. Feeds, the event handlers, Tick and the
 * public readers all call it first, so they share one snapshot. Tick adds the per-second gain and
 * then decays the excess. Equilibrium and Simulate reuse PerSecond and DecayRate, so their
 * estimates follow the same formulas as Tick.
 */
using System;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Raven's Veil (ES Reborn): maintained from what happens, not banked.
    /// </summary>
    public static class RavensVeil
    {
        public static bool On
        {
            get
            {
                int frame = Time.frameCount;
                // The stat lookup runs once per frame; further reads in the same frame return the
                // cached flag.
                if (frame != onFrame)
                {
                    onFrame = frame;
                    on = Progress.Current?.Stats?.Has(Stat.RavensVeil) == true;
                }
                return on;
            }
        }

        public static bool CountsAsShield => On && Progress.Current?.Stats?.Has(Stat.VeilAsShield) == true;

        // The maintained facts are read at most once every quarter second.
        private static bool on;
        /// <summary>
        /// Time.frameCount is never negative, so the first read of On always does the lookup.
        /// </summary>
        private static int onFrame = -1;
        /// <summary>
        /// A negative value means Read has never run, and the guard in Read refuses to skip on it.
        /// </summary>
        private static float readAt = -1f;
        private static float f;            // maintained flat
        private static float r;            // retention
        private static float t;            // threshold
        private static float perSecond;    // from working
        /// <summary>
        /// Kept apart because an event adds fFlat only when its own row is enabled, while fOwn
        /// always counts.
        /// </summary>
        private static float fFlat, fOwn;  // the maintained flat, in the two shapes the events want
        // Indexed OnHit, WhenHit, OnBlock, OnParry, OnKill.
        private static readonly Stat[] EventRows =
            { Stat.VeilOnHit, Stat.VeilWhenHit, Stat.VeilOnBlock, Stat.VeilOnParry, Stat.VeilOnKill };
        /// <summary>
        /// Holds one entry per EventRows entry, in the same order, and is refilled by Read.
        /// </summary>
        private static readonly bool[] byEvent = new bool[5];

        private static void Read()
        {
            // Skips only when a real read happened under a quarter second ago. The last test
            // forces a refresh if Time.time ever moves backwards.
            if (Time.time - readAt < 0.25f && readAt >= 0f && Time.time >= readAt)
                return;

            readAt = Time.time;
            StatSet s = Progress.Current?.Stats;
            Player p = Player.m_localPlayer;

            if (s == null) { f = r = t = perSecond = fFlat = fOwn = 0f; return; }

            bool all = s.Has(Stat.RavensVeil);
            // The RavensVeil stat turns on every component, and VeilFromFlat alone turns on all
            // five events.
            bool anyEnd = all || s.Has(Stat.VeilFromFlat);
            bool anyWork = all || s.Has(Stat.VeilFromRegen);

            for (int i = 0; i < EventRows.Length; i++)
                byEvent[i] = anyEnd || s.Has(EventRows[i]);

            // The capacity the player has built, and their own purchased flat.
            float flat = EnergyShield.FlatPart(s);
            float own = Mathf.Max(0, s.Get(Stat.VeilBase));

            // Which components their rows promise.
            bool anyHit = anyEnd;
            // This is true if any single event row is enabled.
            foreach (bool b in byEvent) anyHit |= b;

            // The built flat counts only if some event or regeneration uses it, while the
            // purchased flat always counts. For example, flat 50, own 10 and no rows gives f = 10.
            f = (anyHit || anyWork ? flat : 0f) + own;
            fFlat = flat;
            fOwn = own;

            // Retentions add.
            r = Mathf.Max(0f,
                (all || s.Has(Stat.VeilFromIncrease) ? s.Get(Stat.ShieldPct) * Tunables.Of("veil.retention-share") : 0f) +
                 s.Get(Stat.VeilRetention));

            // Threshold, with its own faster shield applied.
            float maxHealth = p ? p.GetMaxHealth() : 0f;
            float speedup = all || s.Has(Stat.VeilFromRecharge) ? Speedup(s) : 0f;
            // The extra term is a fraction of max health. For example, max health 100 and
            // VeilThreshold 0.2 add 20 to the threshold.
            t = Threshold(maxHealth, speedup) + Mathf.Max(0, maxHealth * s.Get(Stat.VeilThreshold));

            // What being there accrues, for it.
            float rechargeInc = (anyWork ? s.Get(Stat.ShieldRegenPct) : 0f) + s.Get(Stat.VeilRegenPct);
            // The VeilRegenFlat part accrues even without regeneration rows, and it is scaled by
            // the same recharge increase, never below zero.
            perSecond = (anyWork ? PerSecond(f, EnergyShield.FlatRecharge(s), rechargeInc) : 0f)
                        + Mathf.Max(0, s.Get(Stat.VeilRegenFlat)) * Mathf.Max(0f, 1f + rechargeInc);
        }

        /// <summary>Does the maintained flat take part in this event's accrual?</summary>
        public static bool Feeds(int ev)
        {
            Read();
            // An index outside 0 to 4 returns false instead of throwing.
            return ev >= 0 && ev < byEvent.Length && byEvent[ev];
        }

        /// <summary>Faster Shield Recharge and Faster Start, as the threshold feels them.</summary>
        public static float Speedup(StatSet s)
        {
            if (s == null) return 0f;
            float share = Mathf.Max(0f, -s.Get(Stat.ShieldDelayPct));
            float delayFlat = Mathf.Max(0f, -(s.Flat(Stat.ShieldDelayPct) + s.Get(Stat.ShieldDelayFlat)));
            // Delay reductions are stored as negatives and flipped to positive speedup. The flat
            // seconds are divided by the base delay, which is floored at 0.1. For example, a share
            // of 0.2, a flat of -1 and a delay of 2 give 0.2 + 0.5 = 0.7.
            return share + delayFlat / Mathf.Max(0.1f, Plugin.ShieldDelay.Value);
        }

        public static float Threshold(float maxHealth, float speedup)
        {
            // With no speedup the threshold is zero, so all shield counts as excess.
            return Mathf.Max(0f, maxHealth * Tunables.Of("veil.threshold") * speedup);
        }

        public static float PerSecond(float flat, float flatRecharge, float rechargeInc)
        {
            return Mathf.Max(0f, (Tunables.Of("veil.regen-flat") * flatRecharge + Tunables.Of("veil.second") * flat) *
                                 (1f + rechargeInc));
        }

        /// <summary>Shared by Tick and the tooltip so they can never disagree.</summary>
        public static float DecayRate(float retention)
        {
            // Retention only slows the decay. If veil.retention-soft times retention equals 1, the
            // rate is half of veil.decay.
            return Tunables.Of("veil.decay") / (1f + Tunables.Of("veil.retention-soft") * Mathf.Max(0f, retention));
        }

        // ----------------------------------------------------------- public read

        public static float F { get { Read(); return f; } }
        public static float Retention { get { Read(); return r; } }
        public static float Threshold() { Read(); return t; }
        public static float Gain() { Read(); return perSecond; }

        // ---------------------------------------------------------------- tick

        public static void Tick(float dt)
        {
            // A zero or negative step does nothing.
            if (dt <= 0f) return;

            Read();

            // The gain lands before the decay, so this step's gain is already pulled toward the
            // threshold.
            if (perSecond > 0f) EnergyShield.Gain(perSecond * dt);

            float excess = EnergyShield.Current - t;
            // At or below the threshold nothing decays. For example, an excess of 10, a rate of 1
            // and a dt of 0.1 remove 10 × (1 − e^−0.1), about 0.95.
            if (excess > 0f)
            {
                // exponential, frame-rate independent, and exactly calibratable
                EnergyShield.Current -= excess * (1f - Mathf.Exp(-DecayRate(r) * dt));
            }
        }

        // ----------------------------------------------------------- the events

        internal static float DefenceReadyAt { get; private set; }
        internal static void ResetDefence()
        {
            // Clears the cooldown, so the next defended hit can gain at once.
            DefenceReadyAt = 0f;
        }

        /// <summary>Struck / Blocked / Parried: scales with the flat it has.</summary>
        static float DefenceGain(Trigger outcome)
        {
            Read();

            // byEvent is indexed OnHit, WhenHit, OnBlock, OnParry, OnKill.
            int index = outcome == Trigger.Parry ? 3 : outcome == Trigger.Block ? 2 : 1;
            string row = outcome == Trigger.Parry ? "veil.parry" : outcome == Trigger.Block ? "veil.block" : "veil.struck";

            // Any outcome other than Parry or Block is treated as being struck. Without that
            // event's row, only the purchased flat scales the gain.
            return ((byEvent[index] ? fFlat : 0f) + fOwn) * Tunables.Of(row);
        }

        internal static void Defended(Trigger outcome, HitData hit, float damage)
        {
            Player p = Player.m_localPlayer;
            // Only direct hits from an enemy count, and only while the cooldown has elapsed and
            // the player is alive.
            if (!On || damage <= 0f || Time.time < DefenceReadyAt || p == null || p.IsDead() ||
                !HitKinds.IsDirect(hit) || !PassiveTree.Gems.GemRuntime.Enemy(hit.GetAttacker(), p)) return;

            float gained = EnergyShield.Gain(DefenceGain(outcome));
            // A zero gain leaves the cooldown untouched, so the next defended hit can try again.
            if (gained <= 0f) return;

            DefenceReadyAt = Time.time + Cooldowns.Of(Mathf.Max(0f, Tunables.Of("veil.defence-gap")),
                                                      Subject.PassiveEffect);
            UI.RavensVeilBar.Gained(gained);
        }

        public static void Mark(Trigger e)
        {
            // Only kills are handled here; every other trigger is ignored.
            if (e != Trigger.Kill || !On) return;

            Read();

            // Index 4 is the OnKill row.
            float gained = EnergyShield.Gain(Tunables.Of("veil.kill") * ((byEvent[4] ? fFlat : 0f) + fOwn));
            if (gained > 0f) UI.RavensVeilBar.Gained(gained);
        }

        // The other events: what your weapon does with your damage. The
        // Veil is outside damage, so its events have to come from the hit.

        public static void HitOnce()
        {
            if (!On) return;

            Read();

            // Index 0 is the OnHit row.
            float amount = Tunables.Of("veil.hit") * ((byEvent[0] ? fFlat : 0f) + fOwn);
            if (amount > 0f)
            {
                float gained = EnergyShield.Gain(amount);
                if (gained > 0f) UI.RavensVeilBar.Gained(gained);
            }
        }

        // ----------------------------------------------------------- the model

        /// <summary>The equilibrium: e* = θ + rate / d(r), with rates declared per second.</summary>
        public static float Equilibrium(float flat, float retention, float threshold, float flatRecharge, float rechargeInc,
                                        float hits, float kills)
        {
            // Hits and kills use the full flat here, regardless of rows. For example, a threshold
            // of 20, a rate of 5 and a decay of 0.5 give 30.
            float rate = flat * (hits * Tunables.Of("veil.hit") + kills * Tunables.Of("veil.kill")) +
                         PerSecond(flat, flatRecharge, rechargeInc);
            return threshold + rate / DecayRate(retention);
        }

        /// <summary>
        /// Forward-integrate the controller against a declared rate. Runs the same
        /// exponential the game runs, and reports the mean over the last quarter.
        /// </summary>
        public static float Simulate(float flat, float retention, float threshold,
                                     float flatRecharge, float rechargeInc,
                                     float hits, float kills, float seconds = 120f)
        {
            // The shield starts empty and steps in fixed 0.02 second steps, about 6000 steps over
            // 120 seconds.
            float e = 0f, dt = 0.02f;
            float perSec = PerSecond(flat, flatRecharge, rechargeInc);
            float d = DecayRate(retention);

            float[] rates = { hits, kills };
            float[] k = { Tunables.Of("veil.hit"), Tunables.Of("veil.kill") };
            var accrued = new float[rates.Length];

            double s = 0; int n = 0;
            for (float t = 0f; t < seconds; t += dt)
            {
                for (int i = 0; i < rates.Length; i++)
                {
                    if (rates[i] <= 0f) continue;
                    accrued[i] += rates[i] * dt;
                    // Fractional rates build up until a whole event is due. At 1.5 hits per
                    // second, each step adds 0.03, so a hit lands about every 34 steps.
                    while (accrued[i] >= 1f) { accrued[i] -= 1f; e += k[i] * flat; }
                }
                e += perSec * dt;

                float excess = e - threshold;
                if (excess > 0f) e -= excess * (1f - Mathf.Exp(-d * dt));

                // Only the last quarter is averaged, after 90 of 120 seconds, to leave out the
                // rise from empty.
                if (t > seconds * 0.75f) { s += e; n++; }
            }
            // When seconds is zero or less the loop never runs, and the starting zero is returned.
            return n > 0 ? (float)(s / n) : e;
        }
    }
}
