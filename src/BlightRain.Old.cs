using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // ===================================================================
    // Blight rain. Once a second, every player-built piece this client
    // owns that stands inside a live mist takes a share of its health as
    // damage. Ballista pieces are spared.
    // ===================================================================
    public static class BlightRain
    {
        /// <summary>
        /// Harmony field accessors, resolved once and reused on every tick.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTear, ZNetView> viewOf =
            AccessTools.FieldRefAccess<WearNTear, ZNetView>("m_nview");

        /// <summary>
        /// Shared with WearNTear's own instance registry; null if the field is absent, and Rain
        /// then does nothing.
        /// </summary>
        private static readonly List<WearNTear> all =
            AccessTools.StaticFieldRefAccess<List<WearNTear>>(typeof(WearNTear), "s_allInstances");

        /// <summary>
        /// Collected first and damaged in a second pass, because ApplyDamage can destroy a piece
        /// while the registry is being walked.
        /// </summary>
        private static readonly List<WearNTear> doomed = new List<WearNTear>();

        private static float next;

        // Hit effects shown per tick, at most.
        private const int FxPerTick = 8;

        [HarmonyPatch(typeof(Game), "Update")]
        private static class Tick
        {
            private static void Postfix()
            {
                if (Time.time < next) return;
                // Scheduled from now rather than from the previous deadline, so a long frame never
                // causes a burst of catch-up ticks.
                next = Time.time + 1f;
                // A failure is logged once under a fixed key and the next tick still runs.
                try { Rain(); }
                catch (Exception e) { LogOnce.Say("blight-rain", "[Blight] rain: " + e.Message, true); }
            }
        }

        private static void Rain()
        {
            if (CorruptZones.Live.Count == 0 || all == null) return;

            // The share is clamped to 1%..100%, so a bad tunable can neither stop the damage nor
            // overshoot full health.
            float share = Mathf.Clamp(Tunables.Of("blight.rain-share"), 0.01f, 1f);
            doomed.Clear();
            foreach (WearNTear w in all)
            {
                if (w == null) continue;
                ZNetView view = viewOf(w);
                // Only the owner applies damage, so each piece is hit once per second however many
                // clients are in range.
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;

                // Placed by a player, not ground clutter or map dwellers.
                if (view.GetZDO().GetLong(ZDOVars.s_creator, 0L) == 0L) continue;
                if (!CorruptZones.Inside(w.transform.position)) continue;

                // Ballista pieces are left alone.
                if (w.GetComponent<BallistaPiece>() != null) continue;

                doomed.Add(w);
            }

            int fx = 0;
            foreach (WearNTear w in doomed)
            {
                if (w == null) continue;
                Vector3 at = w.transform.position;

                // Effects are capped per tick and skipped on a headless server; the damage still
                // lands on every doomed piece.
                if (fx < FxPerTick && !Env.Headless)
                {
                    fx++;
                    GameObject[] died = w.m_hitEffect.Create(at, Quaternion.identity, null, 1f);
                    if (died != null)
                        foreach (GameObject g in died) BlightBlood.Redden(g);
                }

                // At least one point per tick.
                w.ApplyDamage(Mathf.Max(1f, w.m_health * share), null);
            }
        }
    }
}
