/*
 * Turns the unarmed primary into a single palm strike and refunds its stamina when an execution
 * follows it. Swing records when the local player's palm triggered and what stamina it cost.
 * Landed counts each foe struck and shows the hit on it. Executed is subscribed once on spawn and
 * adds that cost back if an execution comes within 1.2 s of the trigger.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>The unarmed primary as one open-hand palm strike in its own timing</summary>
    public static class FinalPalm
    {
        const string Id = "tech-final-palm";

        /// <summary>The technique attack</summary>
        public static readonly AltAttacks.Provider Provider = HandSkills.Technique(Id, false,
            HandSkills.IsFists,
            (it, own) => {
                // One fixed animation with no chain or random variants, so every palm plays the
                // same horizontal swing. Range and angle are only ever widened from the fist's
                // own: a 1.5 range becomes 2.2.
                var a = HandSkills.Plain(own);
                a.m_attackAnimation = "unarmed_attack1";
                a.m_attackChainLevels = 0;
                a.m_attackRandomAnimations = 0;
                a.m_attackType = Attack.AttackType.Horizontal;
                a.m_attackRange = Mathf.Max(own.m_attackRange, 2.2f);
                a.m_attackAngle = Mathf.Max(own.m_attackAngle, 60f);
                return a;
            });
        /// <summary>
        /// An explicit static constructor runs on first use of any static member, so AnimSpeed is
        /// set before the provider is used. The speed is floored at 0.2.
        /// </summary>
        static FinalPalm() { Provider.AnimSpeed = a => Mathf.Max(0.2f, Tunables.Of("palm.speed")); }

        /// <summary>Has this attack the technique</summary>
        public static bool Is(Attack a) {
            return HandSkills.Is(a, Id);
        }

        /// <summary>Palm strikes landed</summary>
        public static int Palms;
        /// <summary>Palm costs handed back</summary>
        public static int Refunds;
        /// <summary>The last refund in stamina</summary>
        public static float LastRefund;
        /// <summary>
        /// Starts far in the past, so no execution can fall inside the refund window before any
        /// palm has triggered.
        /// </summary>
        static float lastPalm = -100f;
        static float palmCost;

        /// <summary>Notes when the palm triggered and what stamina it cost</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        static class Swing
        {
            static void Prefix(Attack __instance)
            {
                if (!(__instance.m_character is Player p) || p != Player.m_localPlayer || !Is(__instance)) return;
                lastPalm = Time.time;
                // Read at the trigger, so the refund returns what this swing cost.
                palmCost = __instance.GetAttackStamina();
            }
        }

        /// <summary>Counts the foes the palm struck and shows the hit on each</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        static class Landed
        {
            static void Postfix(Attack __instance)
            {
                if (!(__instance.m_character is Player p) || p != Player.m_localPlayer || !Is(__instance)) return;
                foreach (Character c in Blasts.Struck) {
                    if (c == null) continue;
                    Palms++;
                    Vector3 away = c.GetCenterPoint() - p.GetCenterPoint();
                    // The vertical offset is damped, and the effect sits at 0.9 of the foe's
                    // radius on the side facing the player.
                    away.y *= 0.3f;
                    WaveFx.Play(WaveFx.Cue.PalmHit, c.GetCenterPoint() - away.normalized * (c.GetRadius() * 0.9f), away, 1f);
                }
            }
        }

        static bool hooked;

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static class Hook
        {
            static void Postfix()
            {
                // The flag keeps later spawns from subscribing Executed again, which would add one
                // refund per extra subscription.
                if (hooked) return;
                HitVerdicts.Executed += Executed;
                hooked = true;
            }
        }

        /// <summary>The refund: an execution shortly after a palm triggered hands its stamina cost back</summary>
        static void Executed()
        {
            var p = Player.m_localPlayer;
            // Every execution inside the window refunds, not just the first. A palm triggered at
            // 20.0 s covers executions up to 21.2 s.
            if (p == null || Time.time - lastPalm > 1.2f || !GemTechniques.On(Id)) return;

            // Clamped so a negative cost never takes stamina away.
            float cost = Mathf.Max(0f, palmCost);
            p.AddStamina(cost);
            Refunds++;
            LastRefund = cost;
            WaveFx.Play(WaveFx.Cue.PalmRefund, p.GetCenterPoint(), Vector3.zero, 0.5f);
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        static class Register
        {
            static void Postfix()
            {
                AltAttacks.Add(Provider, true);
            }
        }
    }
}
