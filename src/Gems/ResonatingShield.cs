/*
 * Runs a pulse aura from a postfix on the local player's FixedUpdate. Each tick, Run decides
 * whether the guard is ringing: the block must be held, the gem on and a shield in hand, with no
 * attack, death or stagger. When a pulse is due, Run charges stamina and calls Pulse, which hits
 * every hostile in range with blunt damage and push scaled by the shield's power. The dry flag,
 * set when stamina runs out, keeps the ring off until the block is let go, and logout resets the
 * state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    // Resonating Shield (tech-resonating-shield): while the block is held with a
    // shield, a pulse goes out around the player every beat for stamina, hitting
    // everything close by with the shield's power.
    public static class ResonatingShield
    {
        private const string Id = "tech-resonating-shield";

        public static bool Ringing { get; private set; }
        public static bool TestHold;   // `pt_test held` rides the guard without the button

        private static float heldAt = -10f;
        public static int Pulses;
        public static int LastStruck;
        public static float LastRadius;
        internal static readonly Subject[] Chips = { Subject.BlockAlt, Subject.Channeling };
        private static readonly List<Character> near = new List<Character>();
        /// <summary>
        /// Set when a pulse could not be paid for, and cleared only once the player stops holding
        /// the block.
        /// </summary>
        private static bool dry;

        public static bool Applies(Player p, ItemDrop.ItemData item) => HandSkills.IsShield(item);

        /// <summary>
        /// The press only stamps the time; the pulsing is driven from FixedUpdate.
        /// </summary>
        public static bool Press(Node n, Player p, ItemDrop.ItemData shield)
        {
            heldAt = Time.time;
            return true;
        }

        // While the guard holds, the pulse rings every beat; running out of stamina
        // stops it until the guard is released.
        private static float nextPulse;

        private static void Run(Player me)
        {
            var shield = me.GetCurrentBlocker();
            // Under TestHold, the forced m_blocking flag counts as holding the block.
            bool holding = me.IsBlocking() || (TestHold && me.m_blocking);
            if (!holding) dry = false;
            bool should = !dry && GemTechniques.On(Id) && HandSkills.IsShield(shield) && holding
                          && !me.InAttack() && !me.IsDead()
                          && !me.IsStaggering();
            if (should != Ringing)
            {
                Ringing = should;
                // The first pulse comes 0.1 s after ringing starts, not on the same tick.
                if (should) nextPulse = Time.time + 0.1f;
            }
            if (!Ringing || Time.time < nextPulse) return;
            // A cost of zero or less makes pulses free and skips the stamina check below.
            float cost = Tunables.Of("resonate.stamina") * GemCost.OfGem(Id);
            if ((cost > 0f) && !me.HaveStamina(cost + 0.1f))
            {
                Hud.instance?.StaminaBarEmptyFlash();
                Ringing = false;
                dry = true;
                return;
            }
            me.UseStamina(cost);
            // Pulses are at least 0.1 s apart, even if resonate.every is set lower.
            nextPulse = Time.time + Mathf.Max(0.1f, Tunables.Of("resonate.every"));
            Pulse(me, shield);
        }

        private static void Pulse(Player me, ItemDrop.ItemData shield)
        {
            Series.Pulse();
            // Power is read on every pulse, so a change of shield takes effect at the next beat.
            float power = ShieldOps.Power(HandSkills.S, shield);
            float radius = HandSkills.Area(Tunables.Of("resonate.radius"), Chips);
            Pulses++;
            LastRadius = radius;
            LastStruck = 0;
            WaveFx.Area(WaveFx.Cue.ResonatePulse, me.transform.position + Vector3.up * 0.4f,
                Vector3.zero, radius);
            near.Clear();
            Blasts.Touching(me.GetCenterPoint(), radius, near);
            foreach (var c in near)
            {
                if (c == me || !HitBuilder.Hostile(me, c)) continue;
                var d = c.transform.position - me.transform.position;
                d.y = 0f;
                // A target standing exactly at the player's position is pushed along the player's
                // facing rather than along a zero direction.
                var hit = new HitData
                {
                    m_point = c.GetCenterPoint(),
                    m_dir = d.sqrMagnitude > 0.0001f ? d.normalized : me.transform.forward,
                    m_hitType = HitData.HitType.PlayerHit,
                    m_staggerMultiplier = Tunables.Of("resonate.stagger"),
                    m_skill = Skills.SkillType.Blocking,
                    m_skillRaiseAmount = 0.5f,
                    m_pushForce = power * Tunables.Of("resonate.push")
                };
                // Damage is power × resonate.damage, never below 1.
                hit.m_damage.m_blunt = Mathf.Max(1f, power * Tunables.Of("resonate.damage"));
                hit.SetAttacker(me);
                // The previous action subject is restored in finally, even if the delivery throws.
                var was = HitContext.ActionChip;
                HitContext.ActionChip = Subject.BlockAlt;
                try
                {
                    HitBuilder.Outgoing(me, c, hit, shield, HitTag.Area | HitTag.Channelled);
                    HitBuilder.Deliver(c, hit, HitTag.Area | HitTag.Channelled);
                    LastStruck++;
                }
                finally { HitContext.ActionChip = was; }
            }
            near.Clear();
        }

        // The test hold forces the block before the player's update; the pulse is
        // run after it, for the local player only.
        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class Hold
        {
            private static void Prefix(Player __instance)
            {
                // Setting m_blocking before the update makes the test hold act as a held block
                // during that tick.
                if (TestHold && (__instance == Player.m_localPlayer)) __instance.m_blocking = true;
            }

            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                try { Run(__instance); }
                catch (Exception e) { Guard.Report("resonating shield", e); }
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Logout))]
        private static class Out
        {
            private static void Prefix()
            {
                // Clears the ring, the test hold and the dry lock, so the next character starts
                // idle.
                Ringing = false;
                TestHold = false;
                heldAt = -10f;
                dry = false;
            }
        }
    }
}
