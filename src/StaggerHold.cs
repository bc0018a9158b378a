/*
 * Keeps a player-staggered creature's animation slowed for exactly as long as its stagger runs.
 * The AddStaggerDamage postfix adds a hold when a player with a positive bonus breaks a creature.
 * The local player's Update postfix runs Tick once per frame to reapply each speed and retire
 * finished holds. Leaving the world empties the shared list.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;


namespace PassiveTree
{
    /// <summary>
    /// Stagger holds: a player's 'ailment duration' on staggering slows a
    /// staggered creature's animation while the stagger lasts.
    ///
    /// On a breaking hit the target is recorded with a speed of
    /// 1 / (1 + bonus); every frame while it staggers its animator speed is
    /// set to that, and once the stagger ends the speed goes back to 1.
    /// </summary>
    public static class StaggerHold
    {
        sealed class Hold
        {
            public Character C;
            public float Speed;
            public float Since;   // Time.time on the breaking hit
            public bool Seen;     // the stagger has been seen running
        }

        /// <summary>
        /// Holds at most one entry per creature, which Broke checks before it adds one.
        /// </summary>
        static readonly List<Hold> holds = new List<Hold>();

        // Counted only, never logged.
        public static int Stretched;


        // A held creature that is gone, dead or not owned by this client is
        // dropped quietly.
        static void Tick()
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = holds.Count - 1; i >= 0; i--)
            {
                var h = holds[i];
                var c = h.C;
                // These holds are removed without resetting the animator speed.
                if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner())
                {
                    holds.RemoveAt(i);
                    continue;
                }
                if (c.IsStaggering())
                {
                    h.Seen = true;
                    // The speed is reapplied every frame while the stagger runs, and Seen records
                    // that it has started.
                    c.m_zanim.SetSpeed(h.Speed);
                    continue;
                }
                // A grace window for the frame after the breaking hit, before
                // the stagger shows; once ended, the hold is done.
                if (h.Seen || Time.time - h.Since > 0.5f)
                {
                    c.m_zanim.SetSpeed(1f);
                    holds.RemoveAt(i);
                }
            }
        }


        [HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage))]
        static class Broke
        {
            static void Postfix(Character __instance, HitData hit, bool __result)
            {
                // Only hits that broke the stagger count, and only on non-player creatures struck
                // by a player.
                if (!__result || hit == null || __instance == null || __instance.IsPlayer())
                    return;
                var attacker = hit.GetAttacker() as Player;
                if (attacker == null)
                    return;
                // Example: a total of 0.5 gives a speed of 1/1.5, about 0.67, so the animation
                // runs at two thirds of normal speed.
                float total = ElementalBonuses.Read(attacker, Stat.AilmentDurationPct, Subject.Staggering);
                if (total <= 0f)
                    return;
                // Already held: a second break must not add another hold on the
                // same creature.
                foreach (var h in holds)
                    if (ReferenceEquals(h.C, __instance))
                        return;
                holds.Add(new Hold { C = __instance, Speed = 1f / (1f + total), Since = Time.time });
                Stretched++;
            }
        }


        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        static class Clock
        {
            /// <summary>
            /// Update runs for every player object, so this filter makes Tick run once per frame.
            /// </summary>
            static void Postfix(Player __instance)
            {
                // Once per frame, from the local player's update only.
                if (ReferenceEquals(__instance, Player.m_localPlayer) && holds.Count > 0)
                    Tick();
            }
        }


        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class ExitWorld
        {
            static void Prefix()
            {
                // The list is cleared without resetting any creature's speed.
                holds.Clear();
            }
        }
    }
}
