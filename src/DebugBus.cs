/*
 * Holds per-channel debug switches and passes messages to subscribers of Event. A channel counts
 * as on when its own flag or Record is set. Emit builds its text only then, and only if someone
 * listens. Set stores the latest value for each key in Live, with its channel in LiveChannel. Emit
 * logs failures as warnings; Set drops them silently.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace PassiveTree;

public static class DebugBus
{
    /// <summary>
    /// One flag per Channel, indexed by the enum's integer value, so the members must stay numbered
    /// from zero without gaps.
    /// </summary>
    static readonly bool[] on = new bool[Enum.GetValues(typeof(Channel)).Length];
    public static bool Record;   // the F9 report collects a diagnosing window whether or not the
                                 // modder has switched any channel on themselves

    public enum Channel { Damage, Ailments, Gather, Series, Tree }

    /// <summary>
    /// Reads only the channel's own flag and ignores Record, unlike On.
    /// </summary>
    public static bool Enabled(Channel c) => on[(int)c];
    public static void Enable(Channel c, bool value) => on[(int)c] = value;

    public static event Action<Channel, string> Event;

    // Both surfaces listen here: the F6 panel and the F9 report.
    public static bool On(Channel c) => on[(int)c] || Record;

    public static void Emit(Channel c, Func<string> text)
    {
        // text is called only after both checks pass, so a channel that is off builds no string.
        if (!On(c) || Event == null) return;
        try { Event(c, text()); } catch (Exception e) { Plugin.Log?.LogWarning("[DebugBus] " + e.Message); }
    }

    // The state rides along uncaptured: one lambda per call site, and none at all while off.
    public static void Emit<T>(Channel c, T state, Func<T, string> text)
    {
        if (!On(c) || Event == null) return;
        try { Event(c, text(state)); } catch (Exception e) { Plugin.Log?.LogWarning("[DebugBus] " + e.Message); }
    }

    // -------- live panel ------------------------------------------------------
    //
    // Latest value per key, with the channel it belongs to.

    public static readonly Dictionary<string, string> Live = new();
    public static readonly Dictionary<string, Channel> LiveChannel = new();

    public static void Set(Channel c, string key, Func<string> value)
    {
        if (!On(c)) return;
        // The value is computed before either dictionary is written, so a throw leaves both
        // unchanged. Keys are never removed here.
        try { Live[key] = value(); LiveChannel[key] = c; } catch { }
    }

    // State+value form: the lambda captures nothing, so nothing is allocated when the panel
    // samples every frame with its channel on.
    public static void Set<T>(Channel c, string key, T state, Func<T, string> value)
    {
        if (!On(c)) return;
        try { Live[key] = value(state); LiveChannel[key] = c; } catch { }
    }
}
