/*
 * After a local player loads, remembers their health for 30 s and, whenever max health is raised
 * in that window, restores health back toward the remembered value. Damage taken in the window
 * lowers the remembered value, and reaching it or the window ending clears it.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    internal static class LoadHealthKeep
    {
        const float Grace = 30f;
        static float until, held = -1f;

        [HarmonyPatch(typeof(Player), nameof(Player.Load))]
        static class Loaded
        {
            static void Postfix(Player __instance)
            {
                // Runs for the local player, or for any player while no local player exists yet.
                if (__instance != Player.m_localPlayer && Player.m_localPlayer != null) return;
                held = __instance.GetHealth();
                until = Time.time + Grace;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.SetMaxHealth), new System.Type[] { typeof(float) })]
        static class MaxChanged
        {
            static void Postfix(Character __instance, float health)
            {
                if (held <= 0f || !(__instance is Player p) || p != Player.m_localPlayer) return;
                if (Time.time > until || p.IsDead()) { held = -1f; return; }
                float now = p.GetHealth();
                // Example: loaded at 180 health with max briefly 100; when max rises to 150 health
                // becomes 150, at 200 it becomes 180 and the memory clears.
                if (now < held && health > now) p.SetHealth(Mathf.Min(held, health));
                if (p.GetHealth() >= held) held = -1f;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.SetHealth))]
        static class HealthSet
        {
            static float before;
            static void Prefix(Character __instance) => before = __instance.GetHealth();

            static void Postfix(Character __instance, float health)
            {
                if (held <= 0f || __instance != Player.m_localPlayer) return;
                // Drops that land exactly on max health are not subtracted from the remembered
                // value.
                if (health < before && Mathf.Abs(health - __instance.GetMaxHealth()) > 0.01f)
                    held = Mathf.Max(0f, held - (before - health));
            }
        }
    }
}
