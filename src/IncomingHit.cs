using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class IncomingHit
    {
        /// <summary>True when the hit being applied right now belonged to something that was avoided.</summary>
        [ThreadStatic] private static bool avoided;
        public static bool Avoided => avoided;

        internal static int Dodged, Evaded;

        public static bool Dodging(Character target, HitData hit) =>
            target && hit != null && hit.m_dodgeable
            && !target.IsDead() && target.GetHealth() > 0f
            && target.IsDodgeInvincible();

        /// <summary>Empties the hit in place.</summary>
        internal static void Empty(HitData hit)
        {
            hit.m_damage = default;
            hit.m_staggerMultiplier = 0f;
            hit.m_pushForce = 0f;
            hit.m_statusEffectHash = 0;
            hit.m_eitrAdd = 0f;
            hit.m_healthReturn = 0f;
        }

        /// <summary>
        /// Skips the damage RPC on the local player while dodge-invincible, emptying the hit and
        /// marking it as avoided.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Gate
        {
            [HarmonyPriority(900)]
            private static bool Prefix(Character __instance, HitData hit, out bool __state, bool __runOriginal)
            {
                // Saved and cleared first, so a nested RPC_Damage starts clear and the outer value
                // comes back in the finalizer.
                __state = avoided;
                avoided = false;
                // When another prefix has already cancelled the call, that result is passed on;
                // only the local player's hits are gated.
                if (!__runOriginal || hit == null || !__instance || __instance != Player.m_localPlayer) return __runOriginal;
                if (!__instance.m_nview || !__instance.m_nview.IsValid()
                    || !__instance.m_nview.IsOwner()) return true;
                if (!Dodging(__instance, hit)) return true;
                avoided = true;
                Dodged++;
                Empty(hit);
                return false;
            }

            /// <summary>Restores the flag, so a hit processed under it is not mistaken for this one.</summary>
            static void Finalizer(bool __state) => avoided = __state;
        }

        /// <summary>Gives the local player a chance to evade a hit, after the dodge gate.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class EvadeGate
        {
            // After the dodge gate, which may already have emptied the hit and set avoided.
            [HarmonyPriority(700)]
            private static bool Prefix(Character __instance, HitData hit, bool __runOriginal)
            {
                if (!__runOriginal || avoided || hit == null || !__instance || __instance != Player.m_localPlayer)
                    return __runOriginal && !avoided;
                if (!__instance.m_nview || !__instance.m_nview.IsValid()
                    || !__instance.m_nview.IsOwner()) return true;
                // These hits are left to run the original without an evade roll.
                if (Combat.GameWillDrop(__instance, hit) || ShieldOps.IsRam(hit)) return true;
                var stats = Progress.Current?.Stats;
                var attacker = hit.HaveAttacker() ? hit.GetAttacker() : null;
                if (stats == null || !Evasion.TryEvade(__instance, hit, attacker, stats)) return true;
                avoided = true;
                Evaded++;
                Evasion.MarkEvaded(hit);
                if (Plugin.NotifyCombat.Value)
                    __instance.Message(MessageHud.MessageType.TopLeft, L.Id("ui.effects.evaded", "Evaded!"), 0, null, false);
                Empty(hit);
                return false;
            }
        }
    }
}
