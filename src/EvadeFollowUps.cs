/*
 * Runs two mastery follow-ups whenever the local player evades an attack. Evaded first forwards
 * the attacker to EnchantZero. With the first mastery, it opens a window in which hits do not
 * restart the rune shield's recovery. With the second, it arms a one-shot counter that stores the
 * time and the attacker's position. The Sidestep postfix spends the counter on the player's next
 * successful primary attack and dashes sideways away from that position. World shutdown disarms
 * it.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Two earned quality-of-life choices triggered only by genuine evasion.
    public static class EvadeFollowUps
    {
        /// <summary>
        /// Static state for the armed counter, shared by Evaded, the attack postfix and shutdown.
        /// </summary>
        static bool counterReady;
        static Vector3 counterFrom;
        static float counterAt;

        public static void Evaded(Character attacker)
        {
            var stats = Progress.Current?.Stats;
            var player = Player.m_localPlayer;
            // Without stats or a local player nothing runs, not even the EnchantZero forward.
            if (stats == null || player == null) return;

            EnchantZero.Evaded(attacker);

            if (stats.Has(Stat.MasteryEvasion1))
            {
                var window = Tunables.Of("evasion.keep-rune");
                EnergyShield.KeepRecoveryUntil = Time.time + window;
                // A duration readout while Keep is up.
                TimedStatus.Show("KeepRune", "Keep the Rune", "Hits do not restart your rune shield's recovery for now.", "v2:rune-shield", window, false, null, false, false,
                    StatusIcons.Stats(Stat.MasteryEvasion1), null);
            }

            // The counter needs the attacker's position, so an evade with no attacker does not arm
            // it.
            if (stats.Has(Stat.MasteryEvasion2) && attacker != null)
            {
                counterReady = true;
                counterAt = Time.time;
                counterFrom = attacker.transform.position;
                // The unspent counter, and how long is left on it: the evade moment is otherwise silent, and a
                // countermove that is still there two seconds later reads as a bug rather than as a window.
                TimedStatus.Show("Countermove", "Countermove", "Your next primary attack sidesteps away from the blow you evaded.", "v2:dodge", Tunables.Of("evasion.countermove-window"),
                    false, null, false, false, StatusIcons.Stats(Stat.MasteryEvasion2), null);
            }
        }

        // The next primary attack (not secondaries, which may be blocks) within the window is a short lunge
        // away from the blow that was evaded.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        static class Sidestep
        {
            static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
            {
                // Only a successful primary attack by the local player counts.
                if (!__result || !counterReady || __instance != Player.m_localPlayer || secondaryAttack)
                    return;
                // The counter is disarmed before the window check, so a late attack still uses it
                // up without dashing.
                counterReady = false;
                TimedStatus.Hide("Countermove");
                if (Time.time - counterAt > Tunables.Of("evasion.countermove-window")) return;

                var player = (Player)__instance;
                var away = player.transform.position - counterFrom;
                away.y = 0;
                // Sideways to the direction away from the blow, or to the player's facing if the
                // attacker stood almost on top of them. With the attacker to the north, away
                // points south and side comes out west.
                var side = Vector3.Cross(Vector3.up, away.sqrMagnitude > 0.01f ? away.normalized : player.transform.forward);
                // The dash follows the side the player is already moving toward, so a player
                // moving east in that example is sent east.
                if (Vector3.Dot(side, player.GetVelocity()) < 0) side = -side;
                // The direction adds a little of the away vector to the sideways one, so the dash
                // also opens distance from the attacker.
                Motion.Dash(player, side + away.normalized * 0.35f, Tunables.Of("evasion.countermove-distance"), 0.18f);
                Fx.Sidestep(player);
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class ExitWorld
        {
            /// <summary>
            /// Clears an armed counter so it cannot carry over into the next world.
            /// </summary>
            static void Prefix() => counterReady = false;
        }
    }
}
