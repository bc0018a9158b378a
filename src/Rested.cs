/*
 * Mirrors the local player's comfort level behind Rested as a stack count and exposes it scaled by
 * RestedPowerPct for other passives. It also stretches and holds the Resting effect. UpdateTTL
 * postfixes ratchet the count upward and stamp the time, UpdateStatusEffect keeps the stamp fresh,
 * and every reader sees zero once the stamp is half a second old. Setup and death reset the count,
 * a HUD postfix refreshes effects when the count changes, and Setup also rescales the regen
 * multipliers. A thread-static flag set around UpdateEnvStatusEffects lets a removal prefix refuse
 * to drop Resting, while an add prefix keeps Resting out of hall runs.
 */
using HarmonyLib;
using UnityEngine;
namespace PassiveTree;

/// <summary>
/// Rest stacks as a currency: the comfort level behind the Rested effect is
/// mirrored while the effect is alive, and passives read it per stack.
///
/// Reading it: SE_Rested.UpdateTTL runs on the local client while the effect
/// lives, and the count is taken from the player's comfort level there.
/// Also keeps Resting for the hearth masteries, and keeps it out of halls.
/// </summary>
public static class Rested
{
    /// <summary>Comfort held right now; 0 once the effect hasn't updated for half a second.</summary>
    public static int Stacks => Active ? stacks : 0;

    /// <summary>Where the count came from — see UpdateTTL below.</summary>
    private static int stacks;

    /// <summary>
    /// Starts far in the past so Active is false before any Rested update: Time.time minus -99 is
    /// at least 99, well past 0.5.
    /// </summary>
    private static float seen = -99f;

    /// <summary>The SE is alive this frame — stacks it reports are yours to read.</summary>
    public static bool Active => Time.time - seen < 0.5f;
    /// <summary>How much each stack is worth: 1 plus RestedPowerPct.</summary>
    public static float Power => 1f + (S?.Get(Stat.RestedPowerPct) ?? 0f);

    /// <summary>Config multiplier on the Rested regen bonuses, clamped to 0.1–1; 1 without the config.</summary>
    public static float Base => Plugin.RestedBaseMultiplier == null
        ? 1f : Mathf.Clamp(Plugin.RestedBaseMultiplier.Value, 0.1f, 1f);

    /// <summary>Config multiplier on Rested's duration, clamped to 0.1–1; 1 without the config.</summary>
    public static float DurationBase => Plugin.RestedDurationMultiplier == null
        ? 1f : Mathf.Clamp(Plugin.RestedDurationMultiplier.Value, 0.1f, 1f);

    /// <summary>Stacks × Power — the only number that should be arithmetic'd with.</summary>
    public static float Points => Active ? stacks * Power : 0f;

    /// <param name="s">The stat, read per stack.</param>
    /// <returns>Its bonus at current comfort, or 0 out in the world.</returns>
    public static float Of(Stat s) => S?.Get(s) is float e && e != 0f ? e * Points : 0f;

    /// <summary>A death wipes comfort, and the offsets that live on it go with it.</summary>
    public static void Forget() { stacks = 0; seen = -99f; }

    /// <summary>Keep Player.UpdateEnvStatusEffects from dropping Resting
    /// while our hearth modes hold the comfort.</summary>
    [System.ThreadStatic]
    internal static bool keepResting;

    private static StatSet S => Progress.Current?.Stats;

    // ---- comfort sources ---------------------------------------------------
    // Sitting or sheltered, with a fire near.
    internal static bool ComfortSources(Player p)
    {
        // Near a fire means the private m_nearFireTimer, read through a field ref, is under 0.25
        // seconds; sitting or being in shelter must also hold.
        return p != null && nearFire.Invoke(p) < 0.25f && (p.IsSitting() || p.InShelter());
    }

    // Time since the player was last near a fire.
    private static readonly AccessTools.FieldRef<Player, float> nearFire =
        AccessTools.FieldRefAccess<Player, float>("m_nearFireTimer");

    /// <summary>
    /// Wider than ComfortSources: it also counts a held torch with MasteryComfort1, a fire near the
    /// position when FireComfortFlat is positive, and comfort an ally shares.
    /// </summary>
    internal static bool AnyComfortSource(StatSet s, Player p)
    {
        if (p == null || s == null) return false;
        if (ComfortSources(p)) return true;
        if (s.Has(Stat.MasteryComfort1) && Effects.TorchHeld(p)) return true;
        if (s.Get(Stat.FireComfortFlat) > 0f && Effects.NearFire(p.transform.position)) return true;
        // Comfort an ally shares counts too.
        return AllyLinks.ReceivedComfort(p) > 0f;
    }

    internal static bool Holds(StatSet s, Player p)
    {
        if (s == null || p == null) return false;
        // True when either hold stat is present; the player argument is only checked for null.
        return s.Has(Stat.RestedHeld) || s.Has(Stat.RestingHeldInFight);
    }

    /// <summary>-1 until the first Hud::Update after a stack change.</summary>
    private static int applied = -1;

    /// <summary>
    /// Reported as ×N after the icon's own word, the way the stats do it.
    /// </summary>
    [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.GetIconText))]
    private static class IconText
    {
        static void Postfix(StatusEffect __instance, ref string __result)
        {
            if (!(__instance is SE_Rested) || __instance.m_character != Player.m_localPlayer) return;
            int n = Stacks;
            if (n <= 0) return;
            // With 3 stacks an empty text becomes ×3 and any other text gets two spaces and ×3
            // appended; zero stacks, an expired effect included, leave the text as it is.
            __result = string.IsNullOrEmpty(__result) ? "×" + n : __result + "  ×" + n;
        }
    }

    // ---- stack-count postfixes ---------------------------------------------

    /// <summary>SE_Rested was alive this frame.</summary>
    [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL))]
    private static class Capture
    {
        static void Postfix(SE_Rested __instance)
        {
            // Only the local player's effect feeds the shared count.
            if (__instance.m_character != Player.m_localPlayer) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // A one-way ratchet: the count only climbs here. It resets on
            // death (Forget) and when a fresh SE_Rested is set up (Fresh).
            stacks = Mathf.Max(stacks, Mathf.Max(0, p.GetComfortLevel()));
            // Comfort going from 5 to 3 keeps the count at 5. The stamp is refreshed on every
            // call, which keeps Active true.
            seen = Time.time;
        }
    }

    /// <summary>SE_Rested is alive and ticking.</summary>
    [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateStatusEffect))]
    private static class Alive
    {
        static void Postfix(SE_Rested __instance, float dt)
        {
            // Keeps Active true on frames where UpdateTTL does not run, without touching the
            // count.
            if (__instance.m_character == Player.m_localPlayer) seen = Time.time;
        }
    }

    /// <summary>While our mode holds the comfort, keep the Resting it comes with:
    /// UpdateEnvStatusEffects would otherwise remove it. Local player only.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
    private static class HearthKeepsComfort
    {
        static void Prefix(Player __instance)
        {
            StatSet s = S;
            // RestingHeldInFight accepts any comfort source, while RestedHeld alone needs sitting
            // or shelter by a fire. The flag is set before the original runs, so the removal
            // prefix below sees it during the call.
            keepResting = __instance == Player.m_localPlayer && Holds(s, __instance) &&
                (s.Has(Stat.RestingHeldInFight) ? AnyComfortSource(s, __instance) : ComfortSources(__instance));
        }

        static void Postfix(Player __instance)
        {
            // If the original still dropped Resting, it is added back; the flag is then cleared so
            // no later removal is refused.
            if (keepResting && !__instance.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting))
                __instance.GetSEMan().AddStatusEffect(SEMan.s_statusEffectResting);
            keepResting = false;
        }

        // The next character's call isn't ours to edit.
        static System.Exception Finalizer(System.Exception __exception) { keepResting = false; return __exception; }
    }

    /// <summary>Refuses the removal of Resting while the patch above holds it.</summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.RemoveStatusEffect), typeof(int), typeof(bool))]
    private static class HearthHoldsResting
    {
        static bool Prefix(int nameHash, ref bool __result)
        {
            // Only the Resting hash is refused, and only while the flag is set on this thread,
            // which is inside the local player's UpdateEnvStatusEffects call; false tells the
            // caller that nothing was removed.
            if (!keepResting || nameHash != SEMan.s_statusEffectResting) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>A fresh SE_Rested starts the count again.</summary>
    [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.Setup))]
    private static class Fresh
    {
        static void Prefix(Character character)
        {
            // Resetting before Setup lets the next UpdateTTL take the count from the current
            // comfort instead of the old high mark.
            if (character == Player.m_localPlayer) stacks = 0;
        }

        // Vanilla's regen multipliers are set by now; scale the part above 1
        // by Power × Base.
        static void Postfix(SE_Rested __instance, Character character)
        {
            if (character != Player.m_localPlayer) return;
            // Only the bonus above 1 is scaled. Example: RestedPowerPct 0.2 and Base 0.5 give m =
            // 0.6, so a multiplier of 2 becomes 1 + 1 × 0.6 = 1.6; multipliers at or below 1 are
            // left alone, and an m of exactly 1 leaves every value untouched.
            float m = Power * Base;
            if (m == 1f) return;
            if (__instance.m_healthRegenMultiplier > 1f)
                __instance.m_healthRegenMultiplier = 1f + (__instance.m_healthRegenMultiplier - 1f) * m;
            if (__instance.m_staminaRegenMultiplier > 1f)
                __instance.m_staminaRegenMultiplier = 1f + (__instance.m_staminaRegenMultiplier - 1f) * m;
            if (__instance.m_eitrRegenMultiplier > 1f)
                __instance.m_eitrRegenMultiplier = 1f + (__instance.m_eitrRegenMultiplier - 1f) * m;
        }
    }

    // ---- refresh -----------------------------------------------------------

    /// <summary>Refresh the effects the instant the stack count moves.</summary>
    [HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
    private static class Watch
    {
        static void Postfix()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            int n = Stacks;
            // applied starts at -1, so the first frame with a player refreshes even at 0 stacks.
            // After that, Effects.Refresh runs only on a change, including the drop to 0 when the
            // effect goes stale.
            if (n == applied) return;
            applied = n;
            Effects.Refresh(p);
        }
    }

    /// <summary>Death takes the comfort (vanilla keeps nothing).</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    private static class Death
    {
        static void Postfix(Player __instance)
        {
            // Forget zeroes the count and pushes the stamp back, so Active turns false at once.
            if (__instance == Player.m_localPlayer) Forget();
        }
    }

    // ---- halls: nothing rests here -----------------------------------------
    //
    // While the local player stands in a hall map or a hall run, Resting is
    // not added to them, and any already there is removed.
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short))]
    private static class NoRestInHalls
    {
        static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result)
        {
            if (nameHash != SEMan.s_statusEffectResting) return true;
            Player p = Player.m_localPlayer;
            // Only the local player's own SEMan is affected, compared by reference through the
            // object cast.
            if (p == null || (object)__instance != p.GetSEMan()) return true;
            Vector3 at = p.transform.position;
            // Outside both kinds of hall, the add proceeds normally.
            if (Encounters.HallMaps.HallMapRun.At(at) == null && Encounters.Halls.HallsRun.At(at) == null) return true;
            // Inside a hall, any existing Resting is removed, the original add is skipped, and
            // callers get null instead of a status effect.
            __instance.RemoveStatusEffect(nameHash, true);
            __result = null;
            return false;
        }
    }
}
