/*
 * Runs small hit-driven perks for the local player, all kept in static state that Harmony patches
 * on melee swings, outgoing damage, incoming damage, ghost-mode checks and liquid resistance
 * share. An outgoing attack hit passes through one prefix that applies the riposte Pierce flag,
 * the First Blood bonus, Rhythm stacking, stored Grounding lightning and the Cruel Eye flag; the
 * CruelEye postfix reads that flag after RPC_Damage and extends the target's ailments. Incoming
 * hits meet Anvil at first priority, which can zero a small hit, and then a last-priority prefix
 * for Antidote, answering ignite and chill, Grounding charge and Last Breath. Rhythm depends on
 * the melee prefix clearing swingHit before the swing's hits set it and the postfix reading it
 * afterwards.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// 0.x.x · cheap effects that add feel without taking a pillar: <see cref="FirstBloods"/>,
    /// <see cref="RhythmMisses"/>, <see cref="Prolonged"/>, <see cref="Anvils"/>, <see cref="Saves"/>,
    /// <see cref="Antidotes"/>, <see cref="Shades"/>, <see cref="Answers"/> and <see cref="Charge"/> are the tells.
    /// </summary>
    public static class EnchantZero
    {
        /// <summary>
        /// Riposte is armed against one attacker for one owner; the first qualifying hit clears
        /// both, otherwise riposteUntil ends it.
        /// </summary>
        private static Character riposteTarget;
        private static Player riposteOwner;
        private static float riposteUntil;
        /// <summary>
        /// The target of the current Rhythm run; rhythmAt is the time of its last hit and
        /// rhythmStacks the run length.
        /// </summary>
        private static ZDOID rhythmOn;
        private static float rhythmAt;
        private static int rhythmStacks;
        /// <summary>
        /// Set by any counted outgoing hit while Rhythm is taken, and cleared at the start of each
        /// local melee swing.
        /// </summary>
        private static bool swingHit;
        public static int RhythmMisses;
        /// <summary>
        /// Lightning banked from incoming hits by Grounding; the next counted attack hit takes all
        /// of it and sets it back to zero.
        /// </summary>
        private static float charge;
        public static int FirstBloods;
        public static int Prolonged;
        public static int Anvils;
        public static int Saves;
        public static int Antidotes;
        public static int Shades;
        public static int Answers;
        /// <summary>
        /// Time.time gates: breathReady and answerReady mark the end of cooldowns, and shadeUntil
        /// marks the end of hiding.
        /// </summary>
        private static float breathReady;
        private static float answerReady;
        private static float shadeUntil;

        /// <summary>
        /// Null until progress is loaded; Has is then false, so every perk in this class stays off.
        /// </summary>
        private static StatSet S => Progress.Current?.Stats;
        private static bool Has(Stat st) => S != null && S.Has(st);
        private static float T(string k) => Tunables.Of(k);

        /// <summary>
        /// Arms the riposte for 3 seconds, and a later call replaces the earlier attacker and
        /// owner.
        /// </summary>
        internal static void ReadyRiposte(Player owner, Character attacker)
        {
            if (attacker == null || !Has(Stat.EnchantRiposte))
            {
                return;
            }
            riposteOwner = owner;
            riposteTarget = attacker;
            riposteUntil = Time.time + 3f;
        }

        /// <summary>
        /// Gives 0.75 for hits carrying the Pierce flag, which a riposte hit gets, and 1 for every
        /// other hit.
        /// </summary>
        internal static float ArmourShare(HitData hit) =>
            (HitFlags.Of(hit) & HitFlags.Pierce) != 0 ? 0.75f : 1f;

        /// <summary>
        /// Gives stacks times the rhythm step while the last hit is inside the window; for example,
        /// 3 stacks with a step of 0.05 give 0.15. Once the window has lapsed, reading this also
        /// resets the stacks to zero, so the run expires on the first read after the timeout.
        /// </summary>
        public static float Rhythm(StatSet s)
        {
            if (s == null || rhythmStacks <= 0 || !s.Has(Stat.EnchantRhythm))
            {
                return 0f;
            }
            if (Time.time - rhythmAt > T("t0.rhythm-window"))
            {
                rhythmStacks = 0;
                return 0f;
            }
            return rhythmStacks * T("t0.rhythm-step");
        }

        /// <summary>A hit on the same target within the window keeps the run going; any other hit
        /// starts it over at one.</summary>
        private static void RhythmHit(Character target)
        {
            // With a rounded rhythm-max of 5, six quick hits on one target give stacks 1, 2, 3, 4,
            // 5, 5; a hit on another target, or one after the window, drops the count to 1.
            ZDOID id = target.GetZDOID();
            rhythmStacks = id == rhythmOn && Time.time - rhythmAt <= T("t0.rhythm-window")
                ? Mathf.Min(rhythmStacks + 1, Mathf.RoundToInt(T("t0.rhythm-max")))
                : 1;
            rhythmOn = id;
            rhythmAt = Time.time;
            swingHit = true;
            // The badge lasts one window and shows the current stack count.
            TimedStatus.Show("T0Rhythm", "Rhythm", "Every hit in a row on one enemy adds attack speed.",
                "v2:attack-speed", T("t0.rhythm-window"), false, rhythmStacks.ToString(), false, false,
                StatusIcons.Stats(Stat.EnchantRhythm));
        }

        /// <summary>Damage Grounding has stored, waiting for the next attack.</summary>
        public static float Charge => charge;

        /// <summary>Roll every ailment the target currently has forward. Never applies anything new.
        /// Counts towards <see cref="Prolonged"/> when something was lengthened.</summary>
        internal static void Prolong(Character c, float seconds)
        {
            // Counts any positive return from AilmentGauges.Prolong for each gauge kind, and also
            // adds the seconds to the TTL of whichever vanilla burning, poison, lightning and
            // frost effects are present. Prolonged counts calls, not ailments, so lengthening
            // three ailments in one call adds one.
            bool any = false;
            foreach (AilmentGauges.Kind kind in (AilmentGauges.Kind[])Enum.GetValues(typeof(AilmentGauges.Kind)))
            {
                if (AilmentGauges.Prolong(c, kind, seconds, 30f) > 0f)
                {
                    any = true;
                }
            }
            SEMan sem = c.GetSEMan();
            if (sem != null)
            {
                foreach (int hash in new[] { SEMan.s_statusEffectBurning, SEMan.s_statusEffectPoison, SEMan.s_statusEffectLightning, SEMan.s_statusEffectFrost })
                {
                    StatusEffect se = sem.GetStatusEffect(hash);
                    if (se != null)
                    {
                        se.m_ttl += seconds;
                        any = true;
                    }
                }
            }
            if (any)
            {
                Prolonged++;
            }
        }

        /// <summary>True for the local player while Grounding is taken.</summary>
        public static bool Grounded(Character c) =>
            c != null && c == Player.m_localPlayer && Has(Stat.EnchantGrounding);

        /// <summary>
        /// Each evade restarts Shade for t0.shade seconds and clears the target of a MonsterAI
        /// attacker; other AI kinds keep theirs. The Hidden patch below reads shadeUntil.
        /// </summary>
        public static void Evaded(Character attacker)
        {
            if (!Has(Stat.EnchantShade))
            {
                return;
            }
            shadeUntil = Time.time + T("t0.shade");
            Shades++;
            if (attacker?.GetBaseAI() is MonsterAI ai)
            {
                ai.m_targetCreature = null;
            }
            TimedStatus.Show("T0Shade", "Shade", "Enemies have lost you for a moment.", "v2:dodge", T("t0.shade"),
                false, null, false, false, StatusIcons.Stats(Stat.EnchantShade));
        }

        /// <summary>
        /// True only for the local player with Light Step taken.
        /// </summary>
        private static bool Light(Character c) => c != null && c == Player.m_localPlayer && Has(Stat.EnchantLightStep);

        /// <summary>
        /// A melee swing that hits nothing ends the run.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        private static class RhythmMiss
        {
            /// <summary>
            /// Clears swingHit so that only hits from this swing can keep the Rhythm run alive.
            /// </summary>
            private static void Prefix(Attack __instance)
            {
                if (__instance.m_character == Player.m_localPlayer)
                {
                    swingHit = false;
                }
            }

            private static void Postfix(Attack __instance)
            {
                // Ends the run only when one exists and no counted hit set swingHit during the
                // swing; RhythmMisses counts these breaks.
                if (__instance.m_character != Player.m_localPlayer || swingHit || rhythmStacks <= 0)
                {
                    return;
                }
                rhythmStacks = 0;
                RhythmMisses++;
                TimedStatus.Hide("T0Rhythm");
            }
        }

        /// <summary>Everything the player wants done to what they just hit, in one place.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Outgoing
        {
            /// <summary>
            /// Low priority makes this prefix run after normal-priority prefixes on Damage, so it
            /// sees the hit as they shaped it.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Character __instance, ref HitData hit)
            {
                try
                {
                    Player p = Player.m_localPlayer;
                    // Only the local player's own attack hits on other characters count, and
                    // Phantoms hits are excluded.
                    if (p == null || __instance == null || __instance == p || hit == null ||
                        hit.GetAttacker() != p || !HitKinds.IsAttackHit(hit) || Phantoms.Is(hit))
                    {
                        return;
                    }
                    StatSet s = S;
                    if (s == null)
                    {
                        return;
                    }
                    // Only a melee hit on the armed attacker, by the same living owner and inside
                    // the window, gets Pierce; the riposte is then disarmed, so only the first
                    // such hit gets it. Ranged hits leave it armed.
                    if (riposteTarget == __instance && riposteOwner == p && Time.time < riposteUntil &&
                        !p.IsDead() && s.Has(Stat.EnchantRiposte) && HitKinds.IsMeleeAttackHit(hit))
                    {
                        HitFlags.Set(hit, HitFlags.Of(hit) | HitFlags.Pierce);
                        riposteTarget = null;
                        riposteOwner = null;
                    }
                    // Full health is tested with a 0.01 tolerance for float drift, and the
                    // multiplier is floored at 1, so First Blood never lowers damage.
                    if (s.Has(Stat.EnchantFirstBlood) && __instance.GetHealth() >= __instance.GetMaxHealth() - 0.01f)
                    {
                        hit.m_damage.Modify(Mathf.Max(1f, T("t0.first-blood")));
                        FirstBloods++;
                    }
                    if (s.Has(Stat.EnchantRhythm))
                    {
                        RhythmHit(__instance);
                    }
                    // Any stored charge is spent on this hit whole, whether or not Grounding is
                    // still taken, and its badge is hidden.
                    if (charge > 0f)
                    {
                        hit.m_damage.m_lightning += charge;
                        charge = 0f;
                        TimedStatus.Hide("T0Grounding");
                    }
                    // Only sets the flag here; the CruelEye patch acts on it once RPC_Damage has
                    // run.
                    if (s.Has(Stat.EnchantCruelEye) && CriticalHits.CritOf(hit, out _))
                    {
                        HitFlags.Set(hit, HitFlags.Of(hit) | HitFlags.CruelEye);
                    }
                }
                catch (Exception e)
                {
                    // The exception is reported and swallowed, so vanilla Damage still runs with
                    // whatever changes were already made.
                    Guard.Report("enchant T0", e);
                }
            }
        }

        /// <summary>A Cruel Eye crit rolls the target's ailments forward once the hit has landed.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class CruelEye
        {
            private static void Postfix(Character __instance, HitData hit)
            {
                try
                {
                    if (hit == null || __instance == null || (HitFlags.Of(hit) & HitFlags.CruelEye) == 0)
                    {
                        return;
                    }
                    Prolong(__instance, T("t0.cruel-seconds"));
                }
                catch (Exception e)
                {
                    Guard.Report("enchant T0", e);
                }
            }
        }

        /// <summary>Anvil runs first, so a small enough hit is cancelled before anything else reads it.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class AnvilFirst
        {
            /// <summary>
            /// First priority puts Anvil ahead of Incoming and other prefixes. Hits with no
            /// attacker and poison ticks never qualify. For example, with 200 max health and an
            /// anvil-share of 0.05, hits of 10 or less lose all damage types, and a hit of 10.5
            /// passes unchanged.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, HitData hit)
            {
                Player p = Player.m_localPlayer;
                if (p == null || __instance != p || hit == null || !Has(Stat.EnchantAnvil))
                {
                    return;
                }
                if (hit.GetAttacker() == null || hit.m_hitType == HitData.HitType.Poisoned)
                {
                    return;
                }
                float total = hit.GetTotalDamage();
                if (total > 0f && total <= p.GetMaxHealth() * T("t0.anvil-share"))
                {
                    hit.m_damage = default;
                    Anvils++;
                }
            }
        }

        /// <summary>
        /// Handles incoming hits on the living local player. Antidote runs before Last Breath, so
        /// Last Breath tests the damage left after the heal.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class Incoming
        {
            /// <summary>
            /// Runs last, after every other prefix has shaped the incoming hit.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    Player p = Player.m_localPlayer;
                    if (p == null || __instance != p || hit == null || p.IsDead())
                    {
                        return;
                    }
                    StatSet s = S;
                    if (s == null)
                    {
                        return;
                    }

                    // A hit already zeroed, for example by Anvil, skips every effect below.
                    float total = hit.GetTotalDamage();
                    if (total <= 0f)
                    {
                        return;
                    }

                    // Clamp01 keeps the share within 0 to 1. For example, a 20-damage poison tick
                    // with a share of 0.25 heals 5, the hit drops to 15, and total becomes 15.
                    if (hit.m_hitType == HitData.HitType.Poisoned && s.Has(Stat.EnchantAntidote))
                    {
                        float healed = Mathf.Clamp01(T("t0.antidote-share"));
                        p.Heal(total * healed, false);
                        hit.m_damage.Modify(1f - healed);
                        total *= 1f - healed;
                        Antidotes++;
                    }

                    Character attacker = hit.GetAttacker();
                    if (attacker != null && attacker != p)
                    {
                        // Heat and Rime share one 0.5-second cooldown, which starts only if at
                        // least one of them fired. Ignite strength is the fire damage times
                        // t0.answer-heat, and Chill is given at 1.
                        if (Time.time >= answerReady)
                        {
                            bool heat = s.Has(Stat.EnchantAnsweringHeat) && hit.m_damage.m_fire > 0f;
                            bool rime = s.Has(Stat.EnchantRime);
                            if (heat)
                            {
                                AilmentOps.Give(attacker, AilmentGauges.Kind.Ignite,
                                    hit.m_damage.m_fire * T("t0.answer-heat"), p);
                            }
                            if (rime)
                            {
                                AilmentOps.Give(attacker, AilmentGauges.Kind.Chill, 1f, p);
                            }
                            if (heat || rime)
                            {
                                answerReady = Time.time + 0.5f;
                                Answers++;
                            }
                        }
                        // The charge adds up across hits with no cap; the badge has no duration
                        // and shows the rounded charge.
                        if (s.Has(Stat.EnchantGrounding) && hit.m_damage.m_lightning > 0f)
                        {
                            charge += hit.m_damage.m_lightning * T("t0.grounding");
                            TimedStatus.Show("T0Grounding", "Grounding", "Lightning that hit you charges your next attack.",
                                "v2:lightning", 0f, false, Mathf.RoundToInt(charge).ToString(), true, false,
                                StatusIcons.Stats(Stat.EnchantGrounding));
                        }
                    }

                    // Scales the hit so that exactly 1 health remains. For example, with 30 health
                    // and a 90-damage hit, the factor is 29/90 and the hit deals 29. The health >
                    // 1 test keeps the factor positive, and t0.last-breath sets the cooldown.
                    if (s.Has(Stat.EnchantLastBreath) && total >= p.GetHealth() && Time.time >= breathReady && p.GetHealth() > 1f)
                    {
                        hit.m_damage.Modify(Mathf.Max(0f, (p.GetHealth() - 1f) / total));
                        breathReady = Time.time + T("t0.last-breath");
                        Saves++;
                        WaveFx.Play(WaveFx.Cue.Heal, p.transform.position, Vector3.up, 1f);
                        TimedStatus.Show("T0LastBreath", "Last Breath", "A lethal hit left you alive. It rests now.",
                            "v2:health", T("t0.last-breath"), false, null, false, false,
                            StatusIcons.Stats(Stat.EnchantLastBreath));
                    }
                }
                catch (Exception e)
                {
                    Guard.Report("enchant T0", e);
                }
            }
        }

        /// <summary>While Shade lasts, the local player counts as hidden to everything that looks.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.InGhostMode))]
        private static class Hidden
        {
            /// <summary>
            /// Only turns a false result into true, and only for the local player, so it never
            /// un-hides anyone.
            /// </summary>
            private static void Postfix(Character __instance, ref bool __result)
            {
                if (!__result && __instance == Player.m_localPlayer && Time.time < shadeUntil)
                {
                    __result = true;
                }
            }
        }

        /// <summary>Light Step skips liquid resistance unless tar stands above the water level.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyLiquidResistance))]
        private static class NoWater
        {
            /// <summary>
            /// Returning false skips vanilla ApplyLiquidResistance, so Light Step only removes the
            /// slowdown where tar is at or below the water level.
            /// </summary>
            private static bool Prefix(Character __instance) =>
                !(Light(__instance) && __instance.m_tarLevel <= __instance.m_waterLevel);
        }
    }
}
