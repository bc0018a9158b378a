/*
 * Tracks which status effects are meads and answers questions about them for the local player.
 * Known, ActiveCount and Active match effects against the hashes Remember collected, so nothing
 * counts as a mead until something has been remembered. RestoreOnly, Effect, Duration and Measure
 * classify a mead's stats, read mead bonuses or reshape the stats. Two patches turn the end of a
 * known mead effect, and a successful mead drink, into events.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class Meads
    {
        // the name hashes of mead status effects, learned through Remember
        static readonly HashSet<Int32> meadEffects = new HashSet<Int32>();

        /// <summary>
        /// Gems slotted under the mead subject add to the global mead percentages.
        /// </summary>
        static readonly Subjects MeadSlot = Subjects.Of(Subject.Mead);

        /// <summary>
        /// Null is ignored, and the HashSet makes repeats harmless.
        /// </summary>
        public static void Remember(StatusEffect se) { if (se != null) { meadEffects.Add(se.NameHash()); } }

        public static Boolean Known(Int32 hash) => meadEffects.Contains(hash);

        // healing and nothing else - no raise, mods, speed, carry
        public static Boolean RestoreOnly(StatusEffect se)
        {
            if (!(se is SE_Stats se_stats)) { return false; }
            // Any positive restore amount counts as vitals.
            var vitals = se_stats.m_healthUpFront > 0f || se_stats.m_healthOverTime > 0f ||
                    se_stats.m_healthPerTick > 0f || se_stats.m_staminaUpFront > 0f ||
                    se_stats.m_staminaOverTime > 0f || se_stats.m_eitrUpFront > 0f ||
                    se_stats.m_eitrOverTime > 0f;
            // Anything beyond restoring disqualifies: modifiers, carry, speed, skill raise,
            // stamina-use changes, armor, or a multiplier not about 1. For example, 50 health over
            // time passes, but adding a 1.1 damage multiplier fails.
            var other = se_stats.m_mods.Count > 0 || se_stats.m_addMaxCarryWeight != 0f ||
                    se_stats.m_speedModifier != 0f || se_stats.m_raiseSkillModifier != 0f ||
                    se_stats.m_runStaminaDrainModifier != 0f ||
                    se_stats.m_attackStaminaUseModifier != 0f ||
                    se_stats.m_jumpStaminaUseModifier != 0f ||
                    se_stats.m_dodgeStaminaUseModifier != 0f ||
                    se_stats.m_blockStaminaUseModifier != 0f ||
                    se_stats.m_addArmor != 0f ||
                    !Mathf.Approximately(se_stats.m_healthRegenMultiplier, 1f) ||
                    !Mathf.Approximately(se_stats.m_staminaRegenMultiplier, 1f) ||
                    !Mathf.Approximately(se_stats.m_eitrRegenMultiplier, 1f) ||
                    !Mathf.Approximately(se_stats.m_damageModifier, 1f);
            return vitals && !other;
        }

        public static Int32 ActiveCount(Player p)
        {
            // An empty set returns early without walking the player's status effects.
            if (p == null || meadEffects.Count == 0) { return 0; }

            var n = 0;
            foreach (var s in p.GetSEMan().GetStatusEffects())
            {
                if (s == null || !meadEffects.Contains(s.NameHash())) { continue; }
                // An effect with no positive time to live counts as lasting. Otherwise it counts
                // until its elapsed time reaches that limit.
                if (s.m_ttl <= 0f || s.m_time < s.m_ttl) { n++; }
            }

            return n;
        }

        public static Boolean Active(Player p)
        {
            if (p == null || meadEffects.Count == 0) { return false; }

            foreach (var s in p.GetSEMan().GetStatusEffects())
            {
                // Uses the same test as ActiveCount but stops at the first match.
                if (s != null && meadEffects.Contains(s.NameHash()) && (s.m_ttl <= 0f || s.m_time < s.m_ttl)) { return true; }
            }

            return false;
        }

        // "Effect of meads: X%" / "Duration of meads: X%", global plus mead-slot gems
        public static Single Effect(StatSet s) => s == null ? 0 : s.Get(Stat.ConsumedBrewEffectPct) + s.Get(Stat.ConsumedBrewEffectPct, MeadSlot.Slotted());

        public static Single Duration(StatSet s) => s == null ? 0 : s.Get(Stat.ConsumedBrewDurationPct) + s.Get(Stat.ConsumedBrewDurationPct, MeadSlot.Slotted());

        // Moves a mead's up-front health, stamina and eitr into its over-time amounts,
        // spread over at least the tuned number of seconds; health ticks at least every second.
        public static void Measure(SE_Stats st)
        {
            var durationSeconds = Tunables.Of("mead.measured-seconds");

            if (st.m_healthUpFront > 0f)
            {
                // For example, 40 up front plus 20 over time across 5 s, with a tuned value of 10,
                // becomes 60 over time across 10 s. Durations only grow and never shrink.
                st.m_healthOverTime += st.m_healthUpFront;
                st.m_healthUpFront = 0f;
                st.m_healthOverTimeDuration = Mathf.Max(st.m_healthOverTimeDuration, durationSeconds);
                // The tick interval only ever shortens, down to one second.
                st.m_healthOverTimeInterval = Mathf.Min(st.m_healthOverTimeInterval, 1f);
            }

            if (st.m_staminaUpFront > 0f)
            {
                st.m_staminaOverTime += st.m_staminaUpFront;
                st.m_staminaUpFront = 0f;
                // Stamina and eitr get the longer duration but keep their interval.
                st.m_staminaOverTimeDuration = Mathf.Max(st.m_staminaOverTimeDuration, durationSeconds);
            }

            if (st.m_eitrUpFront > 0f)
            {
                st.m_eitrOverTime += st.m_eitrUpFront;
                st.m_eitrUpFront = 0f;
                st.m_eitrOverTimeDuration = Mathf.Max(st.m_eitrOverTimeDuration, durationSeconds);
            }
        }

        [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Stop))]
        static class Ended
        {
            static void Postfix(StatusEffect __instance)
            {
                // Only the local player's effects are reported.
                if (__instance == null || __instance.m_character == null ||
                    !ReferenceEquals(__instance.m_character, Player.m_localPlayer)) { return; }
                if (Meads.Known(__instance.NameHash()))
                { EventNet.Local(Trigger.MeadEnded,true); }
            }
        }

        // the local player drinking a mead
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        static partial class Drink
        {
            static void Postfix(Player __instance, ItemDrop.ItemData item, Boolean __result)
            {
                // Only a consume the game reports as successful, by the local player, of an item
                // Brewing classes as a mead.
                if (!__result || !ReferenceEquals(__instance, Player.m_localPlayer) ||
                    Brewing.Kind(item) != BrewKind.Mead) { return; }

                Events.Mark(Trigger.MeadConsumed);
                // Unlike WaveHits, no stat set is passed here.
                EventGains.Fire(Trigger.MeadConsumed, null);
            }
        }
    }
}
