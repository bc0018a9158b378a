/*
 * Keeps one time-limited fortification pool for the local player in a TimedResource. Its cap,
 * FortMax, is recomputed from current stats on every read, add, spend and remaining-time query.
 * Restore stats tied to triggers or blows feed AddFortification, and callers read or consume the
 * pool through Fortification, FortificationReduction, SpendFortification and HoldFortification. A
 * FixedUpdate postfix refreshes the status display about ten times a second. World shutdown or a
 * local spawn clears the pool and hides that display.
 */
namespace PassiveTree;

using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

// timed fortification pool, restored by slotted triggers and by blows
public static class NewResources
{
    static readonly TimedResource fortification = new TimedResource();
    static bool fortificationShown;
    static float nextStatus;

    public static float Fortification
    {
        get
        {
            // empty while dead
            Player self = Player.m_localPlayer;
            // The pool is actually cleared here, not just reported as zero, so any amount held at
            // death is discarded.
            if (self == null || self.IsDead()) fortification.Clear();
            return fortification.Read(Time.time, FortMax);
        }
    }

    // max = (base + flat) * (1 + pct); base is fortification.limit only
    // while a fortification restore is slotted, otherwise zero.
    // +FortFlat is not slot-gated.
    static float Cap(Stat flat, Stat pct, float basis = 0f)
    {
        StatSet s = Progress.Current?.Stats;
        if (s == null) return 0f;
        // Example: basis 20, flat 5 and pct 0.5 give (20 + 5) * 1.5 = 37.5. A pct below -1 would
        // turn negative, so the result is floored at zero.
        return Mathf.Max(0f, (basis + s.Get(flat)) * (1f + s.Get(pct)));
    }

    public static float FortMax => Cap(Stat.FortFlat, Stat.FortPct,
        Progress.Current?.Stats?.HasSlot(Stat.Restore, Subject.OfFortification) == true
            ? Tunables.Of("fortification.limit") : 0f);

    /// <summary>
    /// The reduction grows with the amount currently held. The effect multiplier is floored at
    /// zero, so a large negative FortEffectPct disables it instead of inverting it.
    /// </summary>
    public static float FortificationReduction => Fortification
        * Tunables.Of("fortification.reduction")
        * Mathf.Max(0f, 1f + (Progress.Current?.Stats?.Get(Stat.FortEffectPct) ?? 0f));

    // sum restore per firing trigger over slotted sources, add once
    public static void RestoreOn(params Trigger[] triggers)
    {
        StatSet s = Progress.Current?.Stats;
        if (s == null) return;
        float total = 0f;
        foreach (Trigger t in triggers)
            if (t != Trigger.None)
                total += s.Get(Stat.Restore, Subjects.Of(Subject.OfFortification).Slotted().On(t));
        // Each trigger is queried separately and None is skipped, but the pool receives one
        // combined add rather than one per trigger.
        if (total > 0f) AddFortification(total);
    }

    // blow reward: gate-only subject token adds to the same pool
    public static void RestoreFrom(Trigger trigger, Subject blow)
    {
        StatSet s = Progress.Current?.Stats;
        if (s == null || trigger == Trigger.None || blow == Subject.None) return;
        float v = s.Get(Stat.Restore, Subjects.Of(Subject.OfFortification, blow)
            .Slotted().Require(blow, Subject.None).On(trigger));
        if (v > 0f) AddFortification(v);
    }

    public static float AddFortification(float amount)
    {
        if (Progress.Current?.Stats == null || Player.m_localPlayer == null
            || Player.m_localPlayer.IsDead()) return 0f;
        return fortification.Add(amount, Time.time, FortMax,
            Tunables.Of("fortification.duration") * EffectDuration.Local(),
            Cooldowns.Of(Tunables.Of("fortification.cooldown"),
                Subject.PassiveEffect));
    }

    public static bool SpendFortification(float amount) =>
        fortification.Spend(amount, Time.time, FortMax);

    // used resources keep working briefly instead of vanishing mid-use
    public static void HoldFortification(float seconds)
    {
        if (Fortification > 0f) fortification.Extend(seconds);
    }

    public static float FortificationLeft => fortification.Remaining(Time.time, FortMax);

    [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
    static class ResourceStatus
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Time.time < nextStatus) return;
            // Setting the next due time here limits status updates to one every 0.1 seconds.
            nextStatus = Time.time + 0.1f;
            float f = Fortification;
            if (f > 0f)
            {
                TimedStatus.Show("Fortification", "Fortification",
                    "Fortification reduces damage taken from hits.", "block",
                    fortification.Remaining(Time.time, FortMax), false,
                    f.ToString("0.#", CultureInfo.InvariantCulture),
                    stacks: false, continuous: false,
                    icons: StatusIcons.Stats(Stat.FortFlat, Stat.FortPct, Stat.FortEffectPct));
                fortificationShown = true;
            }
            else if (fortificationShown)
            {
                // The shown flag makes Hide run once when fortification reaches zero, instead of
                // on every throttled tick.
                TimedStatus.Hide("Fortification");
                fortificationShown = false;
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    static class ExitWorld { static void Prefix() => Reset(); }

    // covers the single-player death-respawn too, not just fresh logins
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    static class Fresh
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Reset();
        }
    }

    static void Reset()
    {
        fortification.Clear();
        // Zeroing the throttle lets the status refresh on the very next FixedUpdate after a reset.
        nextStatus = 0f;
        if (fortificationShown) TimedStatus.Hide("Fortification");
        fortificationShown = false;
    }
}
