/*
 * Measures how much physical damage armour removed from a hit on the local player. A prefix on
 * RPC_Damage raises a thread-static flag and zeroes the result. A prefix and postfix on ApplyArmor
 * compare blunt, slash and pierce before and after. The finalizer restores the flag even when
 * damage handling throws.
 */
using System;
using HarmonyLib;

namespace PassiveTree;

// What armour prevented on the player's last hit - recorded while the damage is being applied.
public static class DefenceLedger
{
    // Set while RPC_Damage runs on the local player, so only hits on the player are measured.
    [ThreadStatic] static bool incoming;

    // Physical damage that armour took off the player's last hit.
    public static float LastPreventedPhysical { get; private set; }

    static float Physical(HitData h) => h.m_damage.m_blunt + h.m_damage.m_slash + h.m_damage.m_pierce;

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    static class Incoming
    {
        static void Prefix(Character __instance, out bool __state)
        {
            // The old flag is saved in __state, so a nested RPC_Damage restores the outer value.
            __state = incoming;
            incoming = __instance != null && __instance == Player.m_localPlayer;
            // Zeroed for each hit, so a hit that armour never touches reads 0.
            if (incoming) LastPreventedPhysical = 0f;
        }
        static void Finalizer(bool __state) => incoming = __state;
    }

    [HarmonyPatch(typeof(HitData), nameof(HitData.ApplyArmor), new[] { typeof(float) })]
    static class Armour
    {
        // Only the hit that lands on the player counts, and not while the evasion forecast runs.
        static void Prefix(HitData __instance, out float __state) =>
            __state = incoming && !EvasionForecast.Active ? Physical(__instance) : -1f;

        static void Postfix(HitData __instance, float __state)
        {
            // -1 marks a call outside a measured hit. For example, 40 before and 25 after records
            // 15.
            if (__state < 0f) return;
            LastPreventedPhysical = DefenceMath.Safe(__state - Physical(__instance));
        }
    }
}
