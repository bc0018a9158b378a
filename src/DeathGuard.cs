/*
 * Keeps non-player creatures from lingering after death or at zero health. Tick sweeps every
 * character at most once a second. A zero-health creature owned on this peer is forced through the
 * game's CheckDeath, called by reflection. Dead creatures, and zero-health ones owned elsewhere,
 * go to Stuck, which times them and then claims ownership or removes them. Sweep state is
 * double-buffered, so creatures that leave the list are forgotten. A finalizer on OnDeath removes
 * creatures whose death threw, and Listen keeps the latest Unity exception for the warning text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace PassiveTree;

public static class DeathGuard
{
    /// <summary>
    /// Set once the zero-health warning has been logged, so it appears only once while the game
    /// runs.
    /// </summary>
    static bool said;
    /// <summary>
    /// Time.time before which Tick does nothing; each sweep moves it one second ahead.
    /// </summary>
    static float nextSweep;
    /// <summary>
    /// Guards Listen so the log handler is attached only once.
    /// </summary>
    static bool listening;
    /// <summary>
    /// Seconds a stuck creature may stand before Stuck acts on it.
    /// </summary>
    const float StuckAfter = 5f;
    // Longer grace for a dead creature that is still playing its death animation.
    const float StuckAfterAnimation = 60f;
    /// <summary>
    /// Like said, but for the left-standing warning in Stuck.
    /// </summary>
    static bool saidStuck;

    // Reports the exception, tries to finish a zero-health creature's death, and passes the
    // exception on.
    static readonly MethodInfo check = AccessTools.Method(typeof(Character), "CheckDeath");
    static Exception Rescue(Character c, Exception e, string where)
    {
        // A null exception returns null at once, so nothing is reported. A failure inside the
        // recovery is reported but never replaces e.
        if (e == null) return null;
        Guard.Report(where, e);
        try
        {
            // Only a living, non-player creature at zero or less health that this peer owns is
            // finished, the same case Tick forces on its second sighting.
            if (c != null && !c.IsPlayer() && !c.IsDead() && c.GetHealth() <= 0 && c.m_nview != null && c.m_nview.IsValid()
                && c.m_nview.IsOwner())
                check?.Invoke(c, null);
        }
        catch (Exception other) { Guard.Report("death check", other); }
        return e;
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    static class Net
    {
        // Runs first among finalizers: a failed death is reported, the creature removed, and the
        // exception swallowed.
        [HarmonyPriority(Priority.First)]
        static Exception Finalizer(Character __instance, Exception __exception)
        {
            if (__exception == null) return null;
            Guard.Report("creature death", __exception);
            try
            {
                // Players and creatures owned by another peer are left alone. Removal also needs a
                // scene, because Remove goes through ZNetScene.
                if (__instance != null && !__instance.IsPlayer() && __instance.m_nview != null && __instance.m_nview.IsValid()
                    && __instance.m_nview.IsOwner() && ZNetScene.instance != null)
                    Remove(__instance);
            }
            catch (Exception e) { Guard.Report("creature death: cleanup", e); }
            return null;
        }
    }

    /// <summary>
    /// Message and first stack line of the latest Unity exception, written by Listen's handler;
    /// empty until one arrives.
    /// </summary>
    static string lastError = "";
    /// <summary>
    /// Restarted on each exception so Tick can tell how old lastError is.
    /// </summary>
    static readonly Stopwatch since = new();
    /// <summary>
    /// Count of dead creatures Stuck has removed; nothing here resets it.
    /// </summary>
    internal static int StuckRemoved;

    // Creatures at zero health seen on the previous sweep, and how long each stuck one has stood.
    static HashSet<Character> zeroSeen = new(), zeroNow = new();
    /// <summary>
    /// stuckSince maps each stuck creature to the Time.time it was first seen stuck. stuckNow is
    /// refilled each sweep and swapped in, so one sweep without the creature resets its clock.
    /// </summary>
    static Dictionary<Character, float> stuckSince = new(), stuckNow = new();
    /// <summary>
    /// Optional predicate. When it returns true for a living zero-health creature owned elsewhere,
    /// Stuck leaves it alone.
    /// </summary>
    internal static System.Func<Character, bool> MayStandAtZero;
    /// <summary>
    /// An owned zero-health creature must be seen on two sweeps in a row before CheckDeath is
    /// forced. The first sweep puts it in zeroNow, and the swap at the end makes that zeroSeen. For
    /// example, a creature dropped to zero at t=10.2 is noted on the sweep at 10.5 and finished at
    /// 11.5 if it is still alive.
    /// </summary>
    public static void Tick()
    {
        // Attached before any warning can be written, so later warnings can include the last
        // exception.
        Listen();
        if (Time.time < nextSweep) return;
        nextSweep = Time.time + 1;
        List<Character> all = Character.GetAllCharacters();
        zeroNow.Clear();
        stuckNow.Clear();
        if (all != null) for (int n = 0; n < all.Count; n++)
        {
            Character c = all[n];
            if (c == null || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsValid()) continue;
            bool dead = c.IsDead();
            bool owner = c.m_nview.IsOwner();
            // Living creatures with health above zero are skipped. Everything past this point is
            // dead or at zero.
            if (!dead && c.GetHealth() > 0) continue;
            // These are timed by Stuck instead of being forced here.
            if (dead || !owner) { Stuck(c, dead, owner); continue; }
            // A first sighting is only recorded; it is acted on at the next sweep.
            if (!zeroSeen.Contains(c)) { zeroNow.Add(c); continue; }
            if (!said)
            {
                said = true;
                // The last exception is attached only when it is under 30 seconds old.
                string detail = lastError.Length > 0 && since.Elapsed.TotalSeconds < 30
                    ? "\nlast game exception (" + (int)since.Elapsed.TotalSeconds + " s ago): " + lastError : "";
                Plugin.Log?.LogWarning("Path of Selnotix: a creature with zero health stayed alive (" + c.m_name + ") - finishing it ourselves" + detail);
            }
            // A failure of the forced death is reported and the sweep moves on to the next
            // creature.
            try { check?.Invoke(c, null); }
            catch (Exception e) { Guard.Report("death check", e); }
        }
        (zeroSeen, zeroNow) = (zeroNow, zeroSeen);
        (stuckSince, stuckNow) = (stuckNow, stuckSince);
    }

    // A dead creature, or one at zero health that another peer owns, still in the list: after a
    // grace period the owner is claimed, and once owned a dead one is removed.
    static void Stuck(Character c, bool dead, bool owner)
    {
        if (!dead && MayStandAtZero != null && MayStandAtZero(c)) return;
        float since;
        // The first sighting starts the clock. Copying the start into stuckNow carries it into the
        // next sweep.
        if (!stuckSince.TryGetValue(c, out since)) since = Time.time;
        stuckNow[c] = since;
        // Dead creatures that have a death animation get 60 s, all others 5 s. For example, a
        // plain creature first seen at t=100 is handled from the first sweep at or after t=105.
        if (Time.time - since < (dead && c.m_deathAnimation ? StuckAfterAnimation : StuckAfter)) return;
        if (!saidStuck)
        {
            saidStuck = true;
            Plugin.Log?.LogWarning("Path of Selnotix: a creature was left standing after its death ("
                + c.m_name
                + ", dead " + dead + ", owner " + owner + ") - removing it");
        }
        try
        {
            // A non-owner only claims ownership. Once ownership is local, a later sweep removes a
            // dead creature; a living zero-health one then falls to Tick's two-sweep forced death.
            if (!owner) c.m_nview.ClaimOwnership();
            else if (dead) { ++StuckRemoved; Remove(c); }
        }
        catch (Exception e) { Guard.Report("death check", e); }
    }

    // Destroys the creature through the scene; if that throws, its network registration is
    // undone by hand and the object destroyed directly.
    static void Remove(Character c)
    {
        try { ZNetScene.instance.Destroy(c.gameObject); return; }
        catch (Exception e) { Guard.Report("creature death: cleanup", e); }
        ZNetView nview = c.m_nview;
        // The Unity object test makes a destroyed view count as missing.
        ZDO zdo = nview ? nview.GetZDO() : null;
        if (zdo != null)
        {
            // The view is detached first and the scene forgets the instance. The ZDO itself is
            // destroyed only if this peer owns it.
            nview.ResetZDO();
            ZNetScene.instance.m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(c.gameObject);
    }

    // Remembers the last logged exception and its first stack line for the zero-health warning.
    static void Listen()
    {
        if (listening) return;
        listening = true;
        // Unity may call this handler from any thread; it only writes the two fields and restarts
        // the stopwatch.
        Application.logMessageReceivedThreaded += delegate (string msg, string stack, LogType type)
        {
            if (type != LogType.Exception) return;
            // Only the text before the first newline of the stack is kept. A stack with no
            // newline, or one that starts with a newline, is kept whole and trimmed.
            int first = stack != null ? stack.IndexOf('\n') : -1;
            lastError = msg + (string.IsNullOrEmpty(stack) ? "" : "\n  at " + (first > 0 ? stack.Substring(0, first) : stack).Trim());
            since.Restart();
        };
    }

    // Fills in a missing character before LevelEffects reads it.
    [HarmonyPatch(typeof(LevelEffects), "GetColorChanges")]
    static class ColorBeforeStart
    {
        static void Prefix(LevelEffects __instance)
        {
            // The Character is searched on this object and then its parents, and only when the
            // field is still unset.
            if (__instance != null && __instance.m_character == null)
                __instance.m_character = __instance.GetComponentInParent<Character>();
        }
    }
}
