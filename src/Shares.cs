/*
 * Moves resources between linked allies in both directions. Outgoing, ShareTrinket, ShareMead and
 * the Heal prefix take a share of a value, scale it by AllyLinks.Efficiency, and pass it to
 * AllyLinks.ToLinked. Incoming, Received applies one kind to the local player, with a cleanse
 * going through Cleanse.RemoveOne. DeliveryDepth is the shared state between the two directions:
 * it keeps a heal that arrived from being counted as excess and passed on again.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // What linked allies hand each other: heals, trinket time, stamina, eitr, shield and cleanses.
    public static class Shares
    {
        public enum Kind
        {
            Heal = 1,
            Trinket = 2,
            Cleanse = 3,
            Stamina = 4,
            Eitr = 5,
            Shield = 6,
        }

        // Set while a delivery is being applied, so a heal that arrived is not passed on again.
        [ThreadStatic]
        internal static int DeliveryDepth;

        public static void Received(Kind kind, float value, int extra)
        {
            // The counter is raised before applying and lowered in finally, so it returns to zero
            // even if applying throws; nested deliveries only raise it further.
            DeliveryDepth++;
            try { ReceivedInner(kind, value, extra); }
            finally { DeliveryDepth--; }
        }

        static void ReceivedInner(Kind kind, float value, int extra)
        {
            var me = Player.m_localPlayer;
            if (me == null || me.IsDead()) return;
            switch (kind)
            {
                case Kind.Heal:
                    if (value > 0f)
                    {
                        me.Heal(value, true);
                        WaveFx.Play(WaveFx.Cue.Heal, me.GetCenterPoint(), Vector3.up, 0.5f);
                    }
                    break;
                case Kind.Trinket:
                {
                    // For a trinket, extra carries the status effect's name hash, and value
                    // becomes the remaining time on the added effect, replacing its own duration.
                    var se = ObjectDB.instance?.GetStatusEffect(extra);
                    if (se == null || value <= 0f) return;
                    var added = me.GetSEMan().AddStatusEffect(se, true, 0, 0f, -1);
                    if (added != null) added.m_ttl = value;
                    break;
                }
                case Kind.Stamina:
                    if (value > 0f) me.AddStamina(value);
                    break;
                case Kind.Eitr:
                    if (value > 0f) me.AddEitr(value);
                    break;
                case Kind.Shield:
                    if (value > 0f) EnergyShield.Feed(value);
                    break;
                case Kind.Cleanse:
                    if (Cleanse.RemoveOne(me)) WaveFx.Play(WaveFx.Cue.Cleanse, me.GetCenterPoint(), Vector3.up, 0.6f);
                    break;
            }
        }

        public static void ToCreature(Character c, Kind kind, float value)
        {
            if (c == null || c.IsDead()) return;
            if (kind == Kind.Heal && value > 0f) c.Heal(value, true);
        }

        static float Eff { get { return AllyLinks.Efficiency; } }

        public static float ComfortGift(StatSet s)
        {
            if (s == null || !s.Has(Stat.MasteryComfort2)) return 0f;
            return Mathf.Floor(Effects.LastComfortTotal * Tunables.Of("link.comfort-share"));
        }

        public static void ShareTrinket(Player me, StatusEffect live)
        {
            if (AllyLinks.Count == 0 || live == null || live.m_ttl <= 0f) return;
            float share = Tunables.Of("link.trinket-share");
            // Example: with ttl 600 and a share of 0.3, allies are offered 180 times Eff, and 420
            // is left on the caster's own effect.
            float given = live.m_ttl * share * Eff;
            live.m_ttl *= 1f - share;
            AllyLinks.ToLinked(Kind.Trinket, given, live.NameHash(), 99);
        }

        public static void ShareMead(SE_Stats st)
        {
            if (AllyLinks.Count == 0 || st == null) return;
            float share = Tunables.Of("link.mead-share");
            float total = st.m_healthUpFront + st.m_healthOverTime;
            if (total <= 0f) return;
            st.m_healthUpFront *= 1f - share;
            st.m_healthOverTime *= 1f - share;
            // Example: with 40 up front, 60 over time and a share of 0.25, the mead keeps 30 and
            // 45, and with Eff 1 and two allies each is sent 12.5.
            AllyLinks.ToLinked(Kind.Heal, total * share * Eff / Mathf.Max(1, AllyLinks.Count), 0, 99);
        }

        // Healing beyond full health goes to the linked allies instead.
        [HarmonyPatch(typeof(Character), "Heal")]
        static class Excess
        {
            [HarmonyPriority(Priority.Last)]
            static void Prefix(Character __instance, float hp)
            {
                if (DeliveryDepth > 0 || __instance != Player.m_localPlayer || hp <= 0f || AllyLinks.Count == 0) return;
                var s = Progress.Current?.Stats;
                if (s == null || !s.Has(Stat.MasteryHealing1)) return;
                // Example: healing 50 at 80 of 100 health gives 30 excess, sent as 30 times Eff
                // split across the linked allies; the caller still applies the full heal.
                float excess = hp - (__instance.GetMaxHealth() - __instance.GetHealth());
                if (excess > 0.5f)
                    AllyLinks.ToLinked(Kind.Heal, excess * Eff / Mathf.Max(1, AllyLinks.Count), 0, 99);
            }
        }
    }
}
