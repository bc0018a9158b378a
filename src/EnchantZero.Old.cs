/*
 * Applies passive-tree effects to the local player through Harmony patches on damage, stagger,
 * pushback, carry weight, ghost mode and liquid resistance, each gated on stats read from
 * Progress.Current. The patches share state in static fields: rhythm stacks that outgoing hits
 * build and that a melee swing landing nothing clears, a lightning charge that incoming hits build
 * and the next outgoing hit spends, and ready-times compared against Time.time. On ApplyDamage the
 * anvil prefix runs first and may zero a small hit, and the incoming prefix runs last and skips
 * zero-damage hits. Cruel Eye marks a hit with a flag in the outgoing Damage prefix, and the
 * RPC_Damage postfix acts on that flag. Public counters tally each effect firing.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Tier-zero enchantments: answering heat and rime, grounding, anvil, shade, first blood, rhythm, last breath, cruel eye, antidote, light step.</summary>
    public static class EnchantZero
    {
        /// <summary>
        /// Null while no progress is loaded, so Has then reports false for every stat.
        /// </summary>
        static StatSet S => Progress.Current?.Stats;
        static bool Has(Stat st) { var s = S; return s != null && s.Has(st); }
        static float T(string k) => Tunables.Of(k);

        /// <summary>
        /// A single bit (2^15) ORed into the hit's flags, so the RPC_Damage postfix can recognise
        /// hits marked by the outgoing prefix.
        /// </summary>
        const int CruelFlag = 32768;

        // Rhythm: consecutive hits on the same creature; a miss or another creature resets.
        static ZDOID rhythmOn;
        /// <summary>
        /// Time.time of the last counted hit; both the bonus and the next stack compare against it
        /// using the rhythm window.
        /// </summary>
        static float rhythmAt;
        static int rhythmStacks;
        /// <summary>
        /// Cleared at the start of each local melee swing and set by RhythmHit, so the swing
        /// postfix can tell whether the swing connected.
        /// </summary>
        static bool swingHit;
        public static int RhythmMisses;
        /// <summary>
        /// Reads the bonus as stacks times step, for example 3 stacks at a step of 0.05 gives 0.15.
        /// Expiry happens lazily here: a read after the window has passed also zeroes the stacks.
        /// </summary>
        public static float Rhythm(StatSet s)
        {
            if (s == null || rhythmStacks <= 0 || !s.Has(Stat.EnchantRhythm)) return 0f;
            if (Time.time - rhythmAt > T("t0.rhythm-window")) { rhythmStacks = 0; return 0f; }
            return rhythmStacks * T("t0.rhythm-step");
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        static class RhythmMiss
        {
            /// <summary>
            /// Swings by any other character leave the shared flag alone.
            /// </summary>
            static void Prefix(Attack __instance) { if (__instance.m_character == Player.m_localPlayer) swingHit = false; }
            static void Postfix(Attack __instance)
            {
                // A swing counts as a miss only if no RhythmHit ran during it and there were
                // stacks to lose.
                if (__instance.m_character != Player.m_localPlayer || swingHit || rhythmStacks <= 0) return;
                rhythmStacks = 0; RhythmMisses++;
                TimedStatus.Hide("T0Rhythm");
            }
        }

        static void RhythmHit(Character target)
        {
            ZDOID id = target.GetZDOID();
            // The same creature inside the window adds one stack, capped at the rounded max, so
            // with a max of 5 a sixth hit stays at 5. A new creature or an expired window restarts
            // at 1.
            rhythmStacks = id == rhythmOn && Time.time - rhythmAt <= T("t0.rhythm-window")
                ? Mathf.Min(rhythmStacks + 1, Mathf.RoundToInt(T("t0.rhythm-max")))
                : 1;
            rhythmOn = id; rhythmAt = Time.time; swingHit = true;
            TimedStatus.Show("T0Rhythm", "Rhythm", "Every hit in a row on one enemy adds attack speed.",
                "v2:attack-speed", T("t0.rhythm-window"), false, rhythmStacks.ToString(), false, false, StatusIcons.Stats(Stat.EnchantRhythm));
        }

        /// <summary>
        /// Lightning stored by Grounding from hits taken, added in full to the next qualifying
        /// outgoing hit, then zeroed.
        /// </summary>
        static float charge;
        public static float Charge => charge;

        /// <summary>Extends every ailment and every burning, poison, shock and frost effect on the creature by the given seconds.</summary>
        internal static void Prolong(Character c, float seconds)
        {
            // Prolonged rises at most once per call, however many gauges or effects were extended.
            bool any = false;
            // Walks every value of the Kind enum, so a new ailment kind is extended without
            // changes here.
            foreach (var kind in (AilmentGauges.Kind[])Enum.GetValues(typeof(AilmentGauges.Kind)))
                if (AilmentGauges.Prolong(c, kind, seconds, 30f) > 0f) any = true;
            SEMan man = c.GetSEMan();
            if (man != null)
                foreach (int sid in new[] { SEMan.s_statusEffectBurning, SEMan.s_statusEffectPoison, SEMan.s_statusEffectLightning, SEMan.s_statusEffectFrost })
                {
                    StatusEffect st = man.GetStatusEffect(sid);
                    // Raising m_ttl lengthens the effect's remaining lifetime in place.
                    if (st != null) { st.m_ttl += seconds; any = true; }
                }
            if (any) Prolonged++;
        }

        public static bool Grounded(Character c) => c != null && c == Player.m_localPlayer && Has(Stat.EnchantGrounding);

        /// <summary>
        /// Incremented each time an effect fires and never reset in this class.
        /// </summary>
        public static int FirstBloods, Prolonged, Anvils, Saves, Antidotes, Shades, Answers;

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class Outgoing
        {
            /// <summary>
            /// Low priority places this prefix after default-priority Damage prefixes.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Prefix(Character __instance, ref HitData hit)
            {
                try
                {
                    Player p = Player.m_localPlayer;
                    // Only the local player's hits on other characters qualify.
                    if (p == null || __instance == null || __instance == p || hit == null || hit.GetAttacker() != p) return;
                    if (!HitKinds.IsAttackHit(hit) || Phantoms.Is(hit)) return;
                    StatSet s = S; if (s == null) return;
                    // The 0.01 tolerance lets float rounding still count as full health.
                    if (s.Has(Stat.EnchantFirstBlood) && __instance.GetHealth() >= __instance.GetMaxHealth() - 0.01f)
                    {
                        // Modify multiplies every damage type; the Max keeps a tunable below 1
                        // from weakening the hit.
                        hit.m_damage.Modify(Mathf.Max(1f, T("t0.first-blood")));
                        FirstBloods++;
                    }
                    if (s.Has(Stat.EnchantRhythm)) RhythmHit(__instance);
                    if (charge > 0f)
                    {
                        // Charge is added as flat lightning on top of whatever the hit already
                        // carries.
                        hit.m_damage.m_lightning += charge;
                        charge = 0f;
                        TimedStatus.Hide("T0Grounding");
                    }
                    // Cruel Eye applies after the hit lands — when the roll exists.
                    if (s.Has(Stat.EnchantCruelEye) && CriticalHits.CritOf(hit, out _))
                        HitFlags.Set(hit, HitFlags.Of(hit) | CruelFlag);
                }
                catch (Exception e) { Guard.Report("зачарование T0", e); }
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class CruelEye
        {
            static void Postfix(Character __instance, HitData hit)
            {
                try
                {
                    // Only hits flagged by the outgoing prefix with a crit roll are prolonged.
                    if (hit == null || __instance == null || (HitFlags.Of(hit) & CruelFlag) == 0) return;
                    Prolong(__instance, T("t0.cruel-seconds"));
                }
                catch (Exception e) { Guard.Report("зачарование T0", e); }
            }
        }

        /// <summary>
        /// Ready-times: Last Breath and the answers may fire again once Time.time reaches them.
        /// </summary>
        static float breathReady, answerReady;

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        static class AnvilFirst
        {
            /// <summary>
            /// First priority puts this ahead of Incoming (Last), so a hit zeroed here reaches
            /// Incoming with a total of 0 and is skipped there.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix(Character __instance, HitData hit)
            {
                Player p = Player.m_localPlayer;
                // Hits with no attacker are never absorbed.
                if (p == null || __instance != p || hit == null || !Has(Stat.EnchantAnvil) || hit.GetAttacker() == null) return;
                if (hit.m_hitType == HitData.HitType.Poisoned) return; // poison ticks are not the anvil's business
                float total = hit.GetTotalDamage();
                // With max health 100 and a share of 0.1, any hit of 10 or less is zeroed across
                // all damage types.
                if (total > 0f && total <= p.GetMaxHealth() * T("t0.anvil-share")) { hit.m_damage = default; Anvils++; }
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        static class Incoming
        {
            [HarmonyPriority(Priority.Last)]
            static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    Player p = Player.m_localPlayer;
                    // A dead player gets no heals, answers or saves.
                    if (p == null || __instance != p || hit == null || p.IsDead()) return;
                    StatSet s = S; if (s == null) return;
                    float total = hit.GetTotalDamage();
                    // Also ends handling for hits the anvil already emptied.
                    if (total <= 0f) return;
                    if (hit.m_hitType == HitData.HitType.Poisoned && s.Has(Stat.EnchantAntidote))
                    {
                        // The share is clamped to 0..1. With a share of 0.4 and a 10-damage poison
                        // tick, the player heals 4 and takes 6, and Last Breath then judges the 6.
                        float share = Mathf.Clamp01(T("t0.antidote-share"));
                        p.Heal(total * share, false);
                        hit.m_damage.Modify(1f - share);
                        total *= 1f - share;
                        Antidotes++;
                    }
                    // The answers: every answer grant starts a shared half-second cadence —
                    // otherwise heat refreshes an already-ignited enemy per hit.
                    // Grounding charges each lightning hit regardless.
                    Character attacker = hit.GetAttacker();
                    if (attacker != null && attacker != p)
                    {
                        // Only the answers share the half-second ready-time; Grounding below is
                        // outside this check.
                        if (Time.time >= answerReady)
                        {
                            // Heat needs fire in the hit and scales the ignite by that fire; rime
                            // answers any hit with a fixed chill of 1.
                            bool heat = s.Has(Stat.EnchantAnsweringHeat) && hit.m_damage.m_fire > 0f;
                            bool rime = s.Has(Stat.EnchantRime);
                            if (heat) AilmentOps.Give(attacker, AilmentGauges.Kind.Ignite, hit.m_damage.m_fire * T("t0.answer-heat"), p);
                            if (rime) AilmentOps.Give(attacker, AilmentGauges.Kind.Chill, 1f, p);
                            // The cooldown starts only when something was actually given.
                            if (heat || rime) { answerReady = Time.time + 0.5f; Answers++; }
                        }
                        if (s.Has(Stat.EnchantGrounding) && hit.m_damage.m_lightning > 0f)
                        {
                            // Charge accumulates across hits until an outgoing hit spends it.
                            charge += hit.m_damage.m_lightning * T("t0.grounding");
                            TimedStatus.Show("T0Grounding", "Grounding", "Lightning that hit you charges your next attack.",
                                "v2:lightning", 0f, false, Mathf.RoundToInt(charge).ToString(), true, false, StatusIcons.Stats(Stat.EnchantGrounding));
                        }
                    }
                    // Requires health above 1, so a player already at 1 gets no save. The total
                    // here is after any antidote reduction.
                    if (s.Has(Stat.EnchantLastBreath) && total >= p.GetHealth() && Time.time >= breathReady && p.GetHealth() > 1f)
                    {
                        // Scales the hit to leave exactly 1 health: at 30 health and 50 damage the
                        // factor is 29/50 = 0.58, so 29 damage lands.
                        hit.m_damage.Modify(Mathf.Max(0f, (p.GetHealth() - 1f) / total));
                        breathReady = Time.time + T("t0.last-breath");
                        Saves++;
                        WaveFx.Play(WaveFx.Cue.Heal, p.transform.position, Vector3.up, 1f);
                        TimedStatus.Show("T0LastBreath", "Last Breath", "A lethal hit left you alive. It rests now.", "v2:health",
                            T("t0.last-breath"), false, null, false, false, StatusIcons.Stats(Stat.EnchantLastBreath));
                    }
                }
                catch (Exception e) { Guard.Report("зачарование T0", e); }
            }
        }

        static float shadeUntil;
        /// <summary>
        /// Starts the shade window and drops the attacker's MonsterAI target.
        /// </summary>
        public static void Evaded(Character attacker)
        {
            if (!Has(Stat.EnchantShade)) return;
            shadeUntil = Time.time + T("t0.shade");
            Shades++;
            if (attacker?.GetBaseAI() is MonsterAI ai) ai.m_targetCreature = null;
            TimedStatus.Show("T0Shade", "Shade", "Enemies have lost you for a moment.", "v2:dodge", T("t0.shade"), false, null, false, false,
                StatusIcons.Stats(Stat.EnchantShade));
        }
        [HarmonyPatch(typeof(Player), nameof(Player.InGhostMode))]
        static class Hidden
        {
            static void Postfix(Character __instance, ref bool __result)
            {
                // Only turns false into true; during shade the local player reports ghost mode.
                if (!__result && __instance == Player.m_localPlayer && Time.time < shadeUntil) __result = true;
            }
        }

        static bool Light(Character c) => c != null && c == Player.m_localPlayer && Has(Stat.EnchantLightStep);
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyLiquidResistance))]
        static class NoWater
        {
            /// <summary>
            /// Returning false skips the original method, for the light-stepping local player when
            /// the tar level is at or below the water level.
            /// </summary>
            static bool Prefix(Character __instance) => !(Light(__instance) && __instance.m_tarLevel <= __instance.m_waterLevel);
        }
    }

    /// <summary>Endurance: a flat threshold under which a share of incoming damage is prevented; staggerguard; footing; carry.</summary>
    public static class Endurance
    {
        static StatSet S => Progress.Current?.Stats;

        /// <summary>The flat threshold, raised by the blood-strength mastery and the with-what-you-carry substitution.</summary>
        public static float Threshold(StatSet s)
        {
            if (s == null) return 0f;
            // Built from the flat stat, then raised by masteries and passed through Berserker's
            // adjustment before being floored at 0.
            float t = s.Get(Stat.SteadfastThresholdFlat);
            if (s.Has(Stat.MasteryAttrs2)) t += BloodStrength(s);
            // BearerTrade reads the value cached by the Carry postfix, so this term stays 0 until
            // GetMaxCarryWeight has run for the local player.
            if (s.Has(Stat.MasteryCarry1)) t += BearerTrade(Player.m_localPlayer, s) * Tunables.Of("endurance.carry-to-threshold");
            t = Berserker.EnduranceThreshold(s, t);
            return Mathf.Max(0f, t);
        }
        /// <summary>
        /// The reduction stat is applied to the base tunable and clamped between 0 and the cap
        /// tunable.
        /// </summary>
        public static float Reduction(StatSet s) => s == null ? 0f : Mathf.Clamp(s.Apply(Stat.SteadfastReductionPct, Tunables.Of("endurance.base")), 0f, Tunables.Of("endurance.cap"));

        /// <summary>The quantity the threshold is measured against: the rune shield when the node reads the rune.</summary>
        static float Checked(Player p, StatSet s, out bool rune)
        {
            // Rune mode needs a shield with a positive maximum; otherwise health is measured.
            rune = s != null && s.Has(Stat.SteadfastRuneThreshold) && EnergyShield.Max > 0f;
            return rune ? EnergyShield.Current : p.GetHealth();
        }
        /// <summary>An emptied rune shield switches the trigger off.</summary>
        static bool Works(Player p, StatSet s, out float now)
        {
            bool r; now = Checked(p, s, out r);
            // False only in rune mode with an empty shield; health mode always works.
            return !r || now > 0f;
        }
        public static bool Active(Player p, StatSet s)
        {
            if (p == null || s == null) return false;
            float th = Threshold(s);
            // Active while the measured reading is below the threshold.
            return th > 0f && Works(p, s, out float now) && now < th;
        }

        public static float BloodStrength(StatSet s) => s.Get(Stat.AttrMight) * Tunables.Of("endurance.blood-per-strength");
        public static float BearerTrade(Player p, StatSet s)
        {
            if (p == null || s == null) return 0f;
            return carryBeforeTrade * Tunables.Of("endurance.carry-share");
        }

        /// <summary>
        /// Carry capacity after the percentage stat and before the trade is subtracted, written by
        /// the Carry postfix on each call.
        /// </summary>
        static float carryBeforeTrade;

        /// <summary>
        /// Throttles the status display to at most once per second.
        /// </summary>
        static float nextShow;

        public static void Reduce(Player p, HitData hit, StatSet s)
        {
            if (p == null || s == null || hit == null) return;
            float before = hit.GetTotalDamage();
            float after = DamageAfter(p, s, before);
            // Leaves the hit untouched when nothing was prevented.
            if (before <= 0f || after >= before) return;
            hit.m_damage.Modify(Mathf.Clamp01(after / before));
            Show(Threshold(s));
        }

        /// <summary>What the threshold and reduction leave of a total damage at the player's current reading. Kept apart from the hit so it is checkable without one.</summary>
        internal static float DamageAfter(Player p, StatSet s, float total)
        {
            if (p == null || s == null || total <= 0f) return Mathf.Max(0f, total);
            float th = Threshold(s), red = Reduction(s);
            if (th <= 0f || red <= 0f) return total;
            if (!Works(p, s, out float now)) return total;
            // The variable holds the damage falling below the threshold. Threshold 50, health 80,
            // damage 40: 40 minus the 30 of headroom is 10, so at a 0.5 reduction 35 remains. At
            // health 40 the full 40 counts and 20 remains.
            float ratio = now <= th ? total : Mathf.Clamp(total - (now - th), 0f, total);
            return total - ratio * red;
        }

        /// <summary>Gear taking the damage — a wear amount, read against the piece's own durability rather than the hit's. Kept apart from the item so it is checkable without one.</summary>
        internal static float WearAfter(StatSet s, float durability, float wear)
        {
            if (s == null || wear <= 0f || !s.Has(Stat.SteadfastGear)) return wear;
            float th = Threshold(s), red = Reduction(s);
            if (th <= 0f || red <= 0f) return wear;
            // Same rule as DamageAfter, with the piece's durability in place of health and the
            // wear in place of damage.
            float ratio = durability <= th ? wear : Mathf.Clamp(wear - (durability - th), 0f, wear);
            return wear - ratio * red;
        }

        static void Show(float threshold)
        {
            if (Time.time < nextShow) return;
            nextShow = Time.time + 1f;
            TimedStatus.Show("Endurance", "Endurance", "Below your endurance threshold, part of all incoming damage is prevented.", "v2:steadfast", 1.2f, false, null,
                false, false, StatusIcons.Stats(Stat.SteadfastThresholdFlat, Stat.SteadfastReductionPct, Stat.SteadfastRuneThreshold, Stat.SteadfastStaggerGuard));
        }

        static float Footing(Player p, float damage)
        {
            // With a share of 0.5, a cost of 2, damage 20 and stamina 5: share 10, need 20, got 5,
            // so damage becomes 20 - 10*0.25 = 17.5.
            float share = damage * Tunables.Of("footing.share");
            float need = share * Tunables.Of("footing.stamina-per-stagger");
            float got = Mathf.Min(need, p.GetStamina());
            // With no stamina, the stagger passes through unchanged.
            if (got <= 0f) return damage;
            p.UseStamina(got);
            return damage - share * (got / need);
        }

        // Reduces the stagger the player takes, not the hit's damage.
        [HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage))]
        static class StaggerGuard
        {
            static void Prefix(Character __instance, ref float damage, HitData hit)
            {
                if (__instance != Player.m_localPlayer || damage <= 0f) return;
                // A ram staggers the charger, never the body it hit.
                if (ShieldOps.RamStaggersNobody(__instance, hit)) return;
                StatSet s = S; if (s == null) return;
                // The cast holds because the instance equals the local Player.
                Player p = (Player)__instance;
                // The guard scales first, so Footing works on the already reduced stagger.
                if (s.Has(Stat.SteadfastStaggerGuard) && Active(p, s))
                    damage *= 1f - Reduction(s);
                if (s.Has(Stat.MasteryStaggerres2) && p.IsBlocking())
                    damage = Footing(p, damage);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        static class Carry
        {
            /// <summary>
            /// Low priority places this after default-priority postfixes, so they shape the value
            /// this one reads.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Player __instance, ref float __result)
            {
                if (__instance != Player.m_localPlayer) return;
                StatSet s = S;
                if (s == null) return;
                // The percentage stat applies to the capacity that the original method and earlier
                // postfixes produced.
                __result = Mathf.Max(0f, s.Apply(Stat.CarryCapacityPct, __result));
                // Cached before the trade is subtracted, so Threshold and BearerTrade see the
                // pre-trade capacity.
                carryBeforeTrade = __result;
                if (s.Has(Stat.MasteryCarry1))
                    __result = Mathf.Max(0f, __result - BearerTrade(__instance, s));
            }
        }
    }

    /// <summary>Knockback taken stored for the next shield push.</summary>
    public static class KnockbackTaken
    {
        /// <summary>
        /// Stored counts only while Time.time is below this; a later Take returns 0.
        /// </summary>
        static float storedUntil;
        public static float Stored { get; private set; }
        /// <summary>Takes and clears what a shield push is owed.</summary>
        public static float Take()
        {
            // Reads the owed amount and clears it in one step, so each push collects it only once.
            float amount = Time.time < storedUntil ? Stored : 0f;
            Stored = 0f; storedUntil = 0f;
            if (amount > 0f) TimedStatus.Hide("Braced");
            return amount;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyPushback), new[] { typeof(Vector3), typeof(float) })]
        static class Push
        {
            static void Prefix(Character __instance, ref float pushForce)
            {
                if (__instance != Player.m_localPlayer || pushForce <= 0f) return;
                StatSet s = Progress.Current?.Stats; if (s == null) return;
                Player p = (Player)__instance;
                if (s.Has(Stat.MasteryPushres1) && p.IsBlocking())
                {
                    // An expired window starts a fresh total instead of adding to stale knockback.
                    if (Time.time >= storedUntil) Stored = 0f;
                    // Each blocked push adds its force up to the max tunable and restarts the
                    // window.
                    Stored = Mathf.Min(Stored + pushForce, Tunables.Of("braced.max"));
                    storedUntil = Time.time + Tunables.Of("braced.window");
                    TimedStatus.Show("Braced", "Braced", "Knockback you took behind your shield is added to your next shield push.", "v2:knockback-res", Tunables.Of("braced.window"), false, null,
                        false, false, StatusIcons.Stats(Stat.MasteryPushres1));
                }
                // Resistance is clamped to 0..1 and applied after storing, so Braced stores the
                // full force while the player is pushed by the reduced force.
                float res = Mathf.Clamp01(s.Get(Stat.KnockbackTakenPct));
                if (res > 0f) pushForce *= 1f - res;
            }
        }
    }
}
