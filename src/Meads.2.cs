using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Meads
    {
        /// <summary>
        /// Name hashes of status effects recorded as meads. Until something is remembered, every
        /// query here reports none.
        /// </summary>
        static readonly HashSet<int> meadEffects = new HashSet<int>();
        static readonly Subjects MeadSlot = Subjects.Of(Subject.Mead);

        public static void Remember(StatusEffect se)
        {
            if (se != null)
                meadEffects.Add(se.NameHash());
        }

        public static bool Known(int hash) => meadEffects.Contains(hash);

        /// <summary>
        /// True only for effects that solely restore health, stamina or eitr, with every other
        /// modifier left at its neutral value (0, or 1 for multipliers).
        /// </summary>
        public static bool RestoreOnly(StatusEffect se)
        {
            if (!(se is SE_Stats st))
                return false;
            bool restores = st.m_healthUpFront > 0 || st.m_healthOverTime > 0 || st.m_healthPerTick > 0 ||
                            st.m_staminaUpFront > 0 || st.m_staminaOverTime > 0 ||
                            st.m_eitrUpFront > 0 || st.m_eitrOverTime > 0;
            bool other = st.m_mods.Count > 0 || st.m_addMaxCarryWeight != 0 || st.m_speedModifier != 0 ||
                         st.m_raiseSkillModifier != 0 || st.m_runStaminaDrainModifier != 0 ||
                         st.m_attackStaminaUseModifier != 0 || st.m_jumpStaminaUseModifier != 0 ||
                         st.m_dodgeStaminaUseModifier != 0 || st.m_blockStaminaUseModifier != 0 ||
                         st.m_addArmor != 0 || !Mathf.Approximately(st.m_healthRegenMultiplier, 1f) ||
                         !Mathf.Approximately(st.m_staminaRegenMultiplier, 1f) ||
                         !Mathf.Approximately(st.m_eitrRegenMultiplier, 1f) ||
                         !Mathf.Approximately(st.m_damageModifier, 1f);
            return restores && !other;
        }

        public static int ActiveCount(Player p)
        {
            if (p == null || meadEffects.Count == 0)
                return 0;
            int n = 0;
            foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
                if (se != null && meadEffects.Contains(se.NameHash()) && (se.m_ttl <= 0 || se.m_time < se.m_ttl))
                    n++;
            return n;
        }

        public static bool Active(Player p)
        {
            if (p == null || meadEffects.Count == 0)
                return false;
            foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
                if (se != null && meadEffects.Contains(se.NameHash()) && (se.m_ttl <= 0 || se.m_time < se.m_ttl))
                    return true;
            return false;
        }

        /// <summary>
        /// The general bonus plus the bonus that applies only to the mead slot. A null set gives 0.
        /// </summary>
        public static float Effect(StatSet s)
            => s == null ? 0 : s.Get(Stat.ConsumedBrewEffectPct) + s.Get(Stat.ConsumedBrewEffectPct, MeadSlot.Slotted());

        public static float Duration(StatSet s)
            => s == null ? 0 : s.Get(Stat.ConsumedBrewDurationPct) + s.Get(Stat.ConsumedBrewDurationPct, MeadSlot.Slotted());

        /// <summary>
        /// Turns instant restores into restores over time. For example, 50 up-front health on a 10
        /// s, 5 s-interval effect with measured-seconds at 20 becomes 50 more health over time,
        /// lasting 20 s with ticks every 1 s. Existing over-time values are kept and added to.
        /// </summary>
        public static void Measure(SE_Stats st)
        {
            float secs = Tunables.Of("mead.measured-seconds");
            if (st.m_healthUpFront > 0)
            {
                st.m_healthOverTime += st.m_healthUpFront;
                st.m_healthUpFront = 0;
                st.m_healthOverTimeDuration = Mathf.Max(st.m_healthOverTimeDuration, secs);
                st.m_healthOverTimeInterval = Mathf.Min(st.m_healthOverTimeInterval, 1f);
            }
            if (st.m_staminaUpFront > 0)
            {
                st.m_staminaOverTime += st.m_staminaUpFront;
                st.m_staminaUpFront = 0;
                st.m_staminaOverTimeDuration = Mathf.Max(st.m_staminaOverTimeDuration, secs);
            }
            if (st.m_eitrUpFront > 0)
            {
                st.m_eitrOverTime += st.m_eitrUpFront;
                st.m_eitrUpFront = 0;
                st.m_eitrOverTimeDuration = Mathf.Max(st.m_eitrOverTimeDuration, secs);
            }
        }

        [HarmonyPatch(typeof(StatusEffect), "Stop")]
        static class Ended
        {
            static void Postfix(StatusEffect __instance)
            {
                // Only effects on the local player fire events. Remote characters' meads ending
                // are ignored.
                if (__instance == null || __instance.m_character == null || __instance.m_character != Player.m_localPlayer)
                    return;
                if (Meads.Known(__instance.NameHash()))
                    EventNet.Local(Trigger.MeadEnded, true);
            }
        }

        [HarmonyPatch(typeof(Player), "ConsumeItem")]
        static class Drink
        {
            static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                // Only a successful consume by the local player fires, so a refused drink gives no
                // progress.
                if (!__result || __instance != Player.m_localPlayer || Brewing.Kind(item) != BrewKind.Mead)
                    return;
                Events.Mark(Trigger.MeadConsumed);
                EventGains.Fire(Trigger.MeadConsumed, null);
            }
        }
    }
}
