/*
 * Adds flat stamina, eitr and health regeneration to the living local player after each stat
 * update. Each rate is multiplied by one plus its percentage stat and by the frame time.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Flat regen, which vanilla has no stat for; each amount is scaled by the
    // matching percentage stat.
    [HarmonyPatch(typeof(Player), "UpdateStats", new System.Type[] { typeof(float) })]
    internal static class RegenFlat
    {
        static void Postfix(Player __instance, float dt)
        {
            if (__instance != Player.m_localPlayer || __instance.IsDead()) return;
            var s = Progress.Current?.Stats;
            if (s == null) return;

            float sf = s.Flat(Stat.StaminaRegenPct);
            // Stamina and eitr flow only once the regen delay timer has run out and while below
            // the maximum; eitr also needs a pool above zero. Example: a flat 2, +50% and dt 0.02
            // give 2 × 1.5 × 0.02 = 0.06.
            if (sf > 0.0 && __instance.m_staminaRegenTimer <= 0.0f
                && __instance.GetStamina() < __instance.GetMaxStamina())
                __instance.AddStamina(sf * Mathf.Max(0f, (1.0f + (float)s.Get(Stat.StaminaRegenPct))) * dt);

            float ef = s.Flat(Stat.EitrRegenPct);
            if (ef > 0.0 && __instance.GetMaxEitr() > 0.0f && __instance.m_eitrRegenTimer <= 0.0f
                && __instance.GetEitr() < __instance.GetMaxEitr())
                __instance.AddEitr(ef * Mathf.Max(0f, (1.0f + (float)s.Get(Stat.EitrRegenPct))) * dt);

            float hf = s.Flat(Stat.HealthRegenPct);
            // Health gets no timer or maximum check here. The multiplier floors at 0, so a
            // percentage at or below -100% stops the flat health.
            if (hf > 0.0) Mechanics.FlatHealth(hf * Mathf.Max(0f, (1.0f + (float)s.Get(Stat.HealthRegenPct))) * dt);
        }
    }
}
