/*
 * Keeps one timed Fortification pool for the local player and shows it on the HUD. Grants from
 * restore triggers go through AddFortification, which checks for stats and a living local player
 * and then passes the current cap, the scaled duration and a cooldown to the shared TimedResource.
 * Reads and spends pass the current time and the cap of that moment, so a lowered cap applies at
 * once. The Fortification getter clears the pool when there is no local player or the player is
 * dead. A FixedUpdate hook polls that getter to show or hide the status, and world shutdown and
 * local spawn both call Reset so nothing carries over.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>Fortification: a timed resource the player is granted by triggers, can spend, and sees on the HUD while any is held.</summary>
public static class NewResources
{
    // ---------- Fortification ----------
    //
    // Grants add to a timed pool capped at FortMax. The cap is (limit base + FortFlat) scaled by
    // FortPct, and the base only applies once some restore slot or limit modifier exists.
    // FortificationReduction scales the held amount by a tunable and by FortEffectPct.

    /// <summary>The pool of granted Fortification and its timer.</summary>
    private static readonly TimedResource fortification = new TimedResource();

    /// <summary>Remaining Fortification. Cleared while there is no local player or the player is dead.</summary>
    public static float Fortification
    {
        get
        {
            Player player = Player.m_localPlayer;
            // Clearing here means the HUD hook and FortificationReduction also drop to zero on
            // death, since both read through this getter.
            if (player == null || player.IsDead()) { fortification.Clear(); }
            return fortification.Read(Time.time, FortMax);
        }
    }

    /// <summary>(basis + flat) scaled by 1 + pct, never below zero. Zero without stats.</summary>
    private static float Cap(Stat flat, Stat pct, float basis = 0f)
    {
        // With no current progress, as before a character is loaded, every cap is zero and so
        // nothing can be granted.
        StatSet s = Progress.Current?.Stats; if (s == null) { return 0f; }
        // Example: basis 50, flat 10 and pct 0.2 give (50 + 10) * 1.2 = 72, while a pct of -1.5
        // makes the product negative and it clamps to 0.
        return Mathf.Max(0f, (basis + s.Get(flat)) * (1f + s.Get(pct)));
    }

    /// <summary>The most Fortification you can hold.</summary>
    public static float FortMax => Cap(Stat.FortFlat, Stat.FortPct, FortBase);

    /// <summary>The base the limit works over: the tunable limit once a Fortification restore slot or any limit modifier exists, else zero.</summary>
    private static float FortBase
    {
        get
        {
            StatSet s = Progress.Current?.Stats; if (s == null) { return 0f; }
            // With no restore slot and both limit stats at zero the base is zero, so FortMax works
            // out to (0 + 0) * 1 = 0 and grants are capped to nothing.
            return s.HasSlot(Stat.Restore, Subject.OfFortification) || s.Get(Stat.FortFlat) != 0f || s.Get(Stat.FortPct) != 0f ? Tunables.Of( "fortification.limit") : 0f;
        }
    }

    /// <summary>The margin Fortification knocks off a hit.</summary>
    public static float FortificationReduction => Fortification * Tunables.Of("fortification.reduction") * Mathf.Max(0f, 1f + (Progress.Current?.Stats?.Get(Stat.FortEffectPct) ?? 0f));

    /// <summary>Grants the Fortification restore of each given trigger, summed over the triggers.</summary>
    public static void RestoreOn(params Trigger[] triggers)
    {
        StatSet s = Progress.Current?.Stats;
        if (s == null) { return; }
        float restored = 0f;
        // Triggers equal to None are skipped and the rest add up, so passing the same trigger
        // twice counts its restore twice.
        foreach (Trigger trigger in triggers) { if (trigger != Trigger.None) { restored += s.Get(Stat.Restore, Subjects.Of(Subject.OfFortification).Slotted().On(trigger)); } }
        if (restored > 0f) { AddFortification(restored); }
    }

    /// <summary>Grants the Fortification restore of a trigger that requires the given blow.</summary>
    public static void RestoreFrom(Trigger trigger, Subject blow)
    {
        StatSet s = Progress.Current?.Stats;
        // Unlike RestoreOn this takes one trigger, and a None trigger or a None blow grants
        // nothing.
        if (s == null || trigger == Trigger.None || blow == Subject.None) { return; }
        float restored = s.Get(Stat.Restore, Subjects.Of(Subject.OfFortification, blow).Slotted().Require(blow, Subject.None).On(trigger));
        // Only a positive total is granted, so a zero or negative restore never restarts the
        // timer.
        if (restored > 0f) { AddFortification(restored); }
    }

    /// <summary>Grants Fortification and restarts its timer. Nothing without stats, a local player, or while dead. Returns what is actually granted, after the cap.</summary>
    public static float AddFortification(float amount)
    {
        // Same conditions as the getter: without stats, or with an absent or dead player, nothing
        // is added and 0 is returned.
        if (Progress.Current?.Stats == null || Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) { return 0f; }
        return fortification.Add(amount, Time.time, FortMax, Tunables.Of("fortification.duration") * EffectDuration.Local(), Cooldowns.Of(Tunables.Of("fortification.cooldown"), Subject.PassiveEffect));
    }

    /// <summary>Takes from the player's Fortification.</summary>
    public static bool SpendFortification(float amount) => fortification.Spend(amount, Time.time, FortMax);

    /// <summary>Extends the Fortification timer, but only while some Fortification is held.</summary>
    public static void HoldFortification(float seconds) { if (Fortification > 0f) { fortification.Extend(seconds); } }

    /// <summary>Game seconds of Fortification left.</summary>
    public static float FortificationLeft => fortification.Remaining(Time.time, FortMax);

    /// <summary>
    /// Time.time before which the HUD hook skips its work; zero lets the next update refresh at
    /// once, and Reset sets it back to zero.
    /// </summary>
    private static float nextStatus;

    /// <summary>Shows the remaining Fortification on the HUD while any is held, refreshed ten times a second, and hides it once none is left.</summary>
    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    private static class ResourceStatus
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's FixedUpdate drives the status; updates of other players
            // return at once.
            if (__instance != Player.m_localPlayer || Time.time < nextStatus) { return; }
            // Example: an update at 12.03 sets this to 12.13, and every update before then returns
            // early.
            nextStatus = Time.time + 0.1f;

            float fortified = Fortification;
            if (fortified > 0f)
            {
                // The amount is shown with at most one decimal in invariant culture, so 7.5 reads
                // "7.5" and 7 reads "7".
                TimedStatus.Show("Fortification", "Fortification", "Fortification reduces damage taken from hits.", "block", fortification.Remaining(Time.time, FortMax), false, fortified.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), false, false, StatusIcons.Stats(Stat.FortFlat, Stat.FortPct, Stat.FortEffectPct));
                // The flag lets the hook hide the status once when the pool empties, instead of
                // calling Hide on every refresh.
                fortificationShown = true;
                return;
            }
            if (fortificationShown)
            {
                TimedStatus.Hide("Fortification");
                fortificationShown = false;
            }
        }
    }

    /// <summary>
    /// Runs before ZNet shuts down, so leaving a world drops the pool and its status before another
    /// session starts.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    private static class ExitWorld
    {
        private static void Prefix() => Reset();
    }

    /// <summary>Clears every resource when the local player spawns.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class Fresh
    {
        private static void Postfix(Player __instance)
        {
            // Remote players' spawns leave the pool alone.
            if (__instance != Player.m_localPlayer) { return; }
            Reset();
        }
    }

    /// <summary>
    /// True while the status is on screen; set and cleared by the hook and by Reset.
    /// </summary>
    private static bool fortificationShown;

    /// <summary>Drops all Fortification and hides its status.</summary>
    private static void Reset()
    {
        fortification.Clear();
        // Zeroing the throttle lets the HUD refresh on the first FixedUpdate after a reset.
        nextStatus = 0f;

        // Hide is called only when the status was shown, matching the hook's own check.
        if (fortificationShown) { TimedStatus.Hide("Fortification"); }
        fortificationShown = false;
    }
}
