/*
 * Handles an evaded hit for the local player. After passing it to EnchantZero, the first evasion
 * mastery holds rune shield recovery for a tuned window, and the second arms a counter. The
 * StartAttack postfix spends that counter on the next successful primary attack, dashing sideways
 * from where the attacker stood, and world shutdown disarms it.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// What an evaded hit leaves the player with (PoEv3_Evasion_Advanced_Design):
    /// the rune shield's recovery is kept for a while, and a hit from an attacker
    /// readies a sidestep off the next primary attack.
    /// Wired from EnchantZero, whose evade already owns "at an attacker".
    /// </summary>
    public static class EvadeFollowUps
    {
        /// <summary>
        /// Counter state shared by Evaded and Sidestep: the armed flag, the attacker's position and
        /// when the counter was armed.
        /// </summary>
        static bool counterReady;
        static Vector3 counterFrom;
        static float counterAt;

        public static void Evaded(Character attacker)
        {
            var stats = Progress.Current?.Stats;
            var player = Player.m_localPlayer;
            // Without stats or a local player nothing runs, EnchantZero included.
            if (stats == null || player == null) return;
            EnchantZero.Evaded(attacker);
            if (stats.Has(Stat.MasteryEvasion1))
            {
                float window = Tunables.Of("evasion.keep-rune");
                EnergyShield.KeepRecoveryUntil = Time.time + window;
                TimedStatus.Show("KeepRune", "Keep the Rune",
                    "Hits do not restart your rune shield's recovery for now.",
                    "v2:rune-shield", window, false,
                    null, false, false, StatusIcons.Stats(Stat.MasteryEvasion1));
            }
            // This needs an attacker, because the sidestep is aimed from the attacker's position.
            if (stats.Has(Stat.MasteryEvasion2) && attacker != null)
            {
                counterReady = true;
                counterAt = Time.time;
                counterFrom = attacker.transform.position;
                TimedStatus.Show("Countermove", "Countermove",
                    "Your next primary attack sidesteps away from the blow you evaded.",
                    "v2:dodge", Tunables.Of("evasion.countermove-window"), false,
                    null, false, false, StatusIcons.Stats(Stat.MasteryEvasion2));
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        static class Sidestep
        {
            static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
            {
                if (!__result || !counterReady || __instance != Player.m_localPlayer || secondaryAttack) return;
                // Any qualifying attack uses up the counter, even one that comes past the window.
                counterReady = false;
                TimedStatus.Hide("Countermove");
                if (Time.time - counterAt > Tunables.Of("evasion.countermove-window")) return;
                var player = (Player)__instance;
                var away = player.transform.position - counterFrom;
                away.y = 0;
                // Crossing with up turns the flat away-vector sideways. When the attacker stood
                // within 0.1 units, the player's facing is used instead.
                var sideways = Vector3.Cross(Vector3.up, away.sqrMagnitude > 0.01f ? away.normalized : player.transform.forward);
                // Their own strafe picks which side: keep the player's way.
                if (Vector3.Dot(sideways, player.GetVelocity()) < 0) sideways = -sideways;
                // The dash goes mostly sideways, with a 0.35 push away from the attacker.
                Motion.Dash(player, sideways + away.normalized * 0.35f,
                    Tunables.Of("evasion.countermove-distance"), 0.18f);
                Fx.Sidestep(player);
            }
        }

        /// <summary>
        /// Clears an armed counter so it does not carry into the next world.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class ExitWorld { static void Prefix() { counterReady = false; } }
    }
}
