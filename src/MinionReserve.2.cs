using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Holds back part of the local player's eitr, or health, for each summoned thrall or
    /// construct. The share is released when the minion dies, expires or stays missing.
    /// </summary>
    public static class MinionReserve
    {
        /// <summary>
        /// One held share. Until is in Now() seconds, while Since and Missing are in Time.time.
        /// Missing is below zero whenever the object is currently seen.
        /// </summary>
        private sealed class Hold_
        {
            public float Amount;
            public double Until;
            public float Since;
            public bool Construct;
            public float Missing = -1f;
        }

        /// <summary>
        /// Keyed by the network id of the summoned object. Holding the same id again replaces the
        /// old share rather than adding to it.
        /// </summary>
        private static readonly Dictionary<ZDOID, Hold_> held =
            ZdoSession.Forget(new Dictionary<ZDOID, Hold_>());

        /// <summary>
        /// Seconds an object may be unseen while its ZDO still exists before its share is released.
        /// </summary>
        private const float MissingGrace = 3f;
        /// <summary>
        /// The StarterStaves.PendingReserve() value counted at the last Refresh. Tick compares
        /// against it to notice when the pending amount changes.
        /// </summary>
        private static float pendingSeen;
        private static float total;
        private static float health;
        private static float next;
        private static bool paidHealth;

        /// <summary>
        /// Eitr withheld from the maximum, including the gem reservation, which is used when
        /// judging whether a new cost fits.
        /// </summary>
        public static float Total
        {
            get { return total + GemPlayer.ReservedNow; }
        }

        public static float HealthHeld
        {
            get { return health; }
        }

        /// <summary>
        /// True when a minion share is charged to health instead of eitr. The SoulVessel stat
        /// always turns this off, and having no Progress counts as eitr.
        /// </summary>
        public static bool InHealth
        {
            get
            {
                StatSet set = Progress.Current?.Stats;
                if (set == null || set.Has(Stat.SoulVessel))
                    return false;
                return set.Get(Stat.BloodReserve,
                    Subjects.Of(Subject.Minion).Require(Subject.Minion, Subject.None)) > 0f;
            }
        }

        // Tuned, not read from the tree.
        private static float HealthRate
        {
            get { return Tunables.Of("summon.reserve-health-rate"); }
        }

        /// <summary>
        /// The pool a new cost would charge if the food changed now.
        /// </summary>
        public static float InPool(float cost)
        {
            // Example: cost 20 with rate 0.5 comes to 10 health. In eitr mode the cost is taken as
            // it is.
            return InHealth ? cost * HealthRate : cost;
        }

        /// <summary>
        /// A cost of zero or below is always payable. In eitr mode the current eitr, or a
        /// caller-given free amount, must cover the cost times share, with a 0.01 tolerance for
        /// float rounding, and the reserve must also fit within the maximum. A share below 1 counts
        /// as 1.
        /// </summary>
        internal static bool CanPay(Player p, float cost, float free = -1f, int share = 1)
        {
            if (cost <= 0f)
                return true;
            return InHealth
                ? Reservation.FitsHealth(p.GetMaxHealth(), cost * HealthRate)
                : (free >= 0f ? free : p.GetEitr()) + 0.01f >= cost * Mathf.Max(1, share) &&
                  Reservation.Fits(p.GetMaxEitr() + Total,
                      p.GetMaxEitr(), cost);
        }

        /// <summary>
        /// Tells the player why a summon was refused, flashing the bar of whichever pool the
        /// reserve would have used.
        /// </summary>
        internal static void RefuseCall(Player p)
        {
            if (InHealth)
            {
                Hud.instance?.FlashHealthBar();
                p.Message(MessageHud.MessageType.Center,
                    L.Id("ui.summon.no-health", "Not enough free health to call a thrall"));
                return;
            }
            Hud.instance?.EitrBarEmptyFlash();
            p.Message(MessageHud.MessageType.Center,
                L.Id("ui.summon.no-eitr", "Not enough free eitr to call a thrall"));
        }

        public static int Count
        {
            get { return held.Count; }
        }

        /// <summary>
        /// A negative life means the share never expires. Otherwise it expires one second after the
        /// life ends, so a normal despawn can be seen first.
        /// </summary>
        public static void Hold(ZDOID id, float amount, float life,
            bool construct = false)
        {
            held[id] = new Hold_
            {
                Amount = amount,
                Until = life < 0f ? double.MaxValue : Now() + life + 1.0,
                Since = Time.time,
                Construct = construct
            };
            // Recomputes the pools at once so the held amount shows up before the next Tick.
            Refresh();
        }

        public static void Drop(ZDOID id)
        {
            // Refresh runs only when something was actually removed.
            if (held.Remove(id))
                Refresh();
        }

        public static float AmountOf(ZDOID id)
        {
            Hold_ h;
            return held.TryGetValue(id, out h) ? h.Amount : 0f;
        }

        public static bool Holds(ZDOID id)
        {
            return held.ContainsKey(id);
        }

        // In-game seconds where there is a world; local time otherwise.
        private static double Now()
        {
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        }

        /// <summary>
        /// Runs at most every 0.25 s and skips entirely when there is nothing held and nothing
        /// pending.
        /// </summary>
        public static void Tick(Player p)
        {
            if ((held.Count == 0 && pendingSeen <= 0f) || Time.time < next)
                return;
            next = Time.time + 0.25f;

            bool moved = false;
            double now = Now();
            var gone = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, Hold_> kv in held)
            {
                // Past its own limit: despawned and replaced before anyone
                // saw it die, or expired with no one watching.
                if (now > kv.Value.Until)
                {
                    gone.Add(kv.Key);
                    continue;
                }

                // A new object takes a moment to spawn and come into view.
                // Hold off deciding until it had the time, so a thrall is not
                // refunded while it is still loading in.
                if (Time.time - kv.Value.Since < 1f)
                    continue;

                // A minion can be out of view while it still exists on the network. That is why
                // the ZDO lookup and the grace period come below.
                var go = ZNetScene.instance?.FindInstance(kv.Key);
                // A construct has no Character of its own, so while it is
                // present its reserve stays held.
                if (go != null && kv.Value.Construct)
                {
                    kv.Value.Missing = -1f;
                    continue;
                }
                Character c = go != null ? go.GetComponent<Character>() : null;
                if (c != null)
                {
                    kv.Value.Missing = -1f;
                    if (c.IsDead())
                        gone.Add(kv.Key);
                }
                else if (ZDOMan.instance?.GetZDO(kv.Key) == null)
                    gone.Add(kv.Key);
                else if (kv.Value.Missing < 0f)
                    kv.Value.Missing = Time.time;
                else if (Time.time - kv.Value.Missing > MissingGrace)
                    gone.Add(kv.Key);
            }
            foreach (ZDOID id in gone)
            {
                held.Remove(id);
                moved = true;
            }

            // Also refreshes when the pool switches between eitr and health, or when the pending
            // raise changes, even if no share was released.
            if (moved || paidHealth != InHealth ||
                !Mathf.Approximately(pendingSeen, StarterStaves.PendingReserve()))
                Refresh();
        }

        /// <summary>
        /// Rebuilds both pools from the held shares. Construct shares always stay in eitr. Thrall
        /// shares and any pending raise go to health when InHealth is true, scaled by HealthRate.
        /// </summary>
        public static void Refresh()
        {
            float pool = 0f;
            float flesh = 0f;
            foreach (Hold_ hold in held.Values)
            {
                if (hold.Construct)
                    pool += hold.Amount;
                else
                    flesh += hold.Amount;
            }
            // A raise still pending is held just like a living thrall.
            pendingSeen = StarterStaves.PendingReserve();
            flesh += pendingSeen;

            paidHealth = InHealth;
            // Example: construct 10 and thralls 30 give an eitr total of 40, or in health mode an
            // eitr total of 10 and 30 times the rate in health.
            total = paidHealth ? pool : pool + flesh;
            health = paidHealth ? flesh * HealthRate : 0f;

            Player p = Player.m_localPlayer;
            if (p == null)
                return;
            Apply(p);
        }

        internal static void Apply(Player p)
        {
            // The food totals are patched below, so recomputing them takes the new reserve into
            // account. Excess current eitr is then trimmed to the lowered maximum.
            Effects.RecomputeFood(p);
            if (p.GetEitr() > p.GetMaxEitr())
                p.UseEitr(p.GetEitr() - p.GetMaxEitr());
        }

        public static void Clear()
        {
            held.Clear();
            // Pending raises are also dropped, since they refer to the same ids.
            StarterStaves.pending.Clear();
            total = 0f;
            health = 0f;
            paidHealth = false;
            pendingSeen = 0f;
        }

        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static class Reserve
        {
            /// <summary>
            /// Runs last so the reserve is taken off after other mods have changed the food values.
            /// Only the local player is affected.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance, ref float hp, ref float eitr)
            {
                if (__instance != Player.m_localPlayer)
                    return;

                hp = Reservation.HealthLeft(hp, health);
                eitr = GemPlayer.HoldFrom(eitr, Reservation.Left(eitr, total));
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Ticker
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                    Tick(__instance);
            }
        }

        // A scene going leaves ids that mean nothing, so the reserve is cleared.
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class SceneEnd
        {
            private static void Postfix()
            {
                MinionReserve.Clear();
            }
        }
    }
}
