/*
 * Turns the game's chained tree swings into a timing game for the local player. A chop hit by a
 * swing whose chain resets on trees makes that swing pending. A window then opens on the swing's
 * chain event, or once the swing has ended, and a mark on the trunk shrinks while the window is
 * open. An attack press inside the window sets the pending swing's next chain level and primes it.
 * Attack.Start then begins the next swing with no delay, records it as the series swing and raises
 * the count. A press outside the window, a closed window, a stall, a pause or any unprimed attack
 * start breaks the series and resets all of this state.
 */
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PassiveTree;

public static class ChopSeries
{
    /// <summary>
    /// The pending swing awaits a press; openAt below zero means its window has not opened yet.
    /// </summary>
    static Attack pending; static int pendingLevel; static Vector3 pendingAt, pendingNormal;
    static bool pendingOnSurface, primed; static float openAt = -1f, closeAt, hitAt;
    // The swing the current series was primed into.
    static Attack seriesAttack;
    static bool logGiven;
    static StatSet S => Progress.Current?.Stats;
    static Attack acceptedAttack; static int acceptedHits;
    static Player seriesPlayer; static int count; static float lastPress;
    static GameObject view; static SurfaceMarks.Ring ring, core;

    // Walk/run speed while chaining.
    public static float SpeedBonus(StatSet s)
    {
        if (s == null || count <= 0) return 0f;

        // Only during the chaining swing — otherwise the bonus would ride a dead
        // game stat around after the series had long broken, and show on the UI.
        var p = Player.m_localPlayer;
        if (p == null || p.m_currentAttack == null || p.m_currentAttack != seriesAttack) return 0f;

        // For example, a stat of 0.05, a count of 4 and a "chopseries.max" of 3 give 0.15.
        return s.Get(Stat.ChopSeriesSpeedPct) * Mathf.Min(count, Mathf.RoundToInt(Tunables.Of("chopseries.max")));
    }

    // Only chained attacks whose chain resets on hitting a tree are taken over.
    static bool Breaks(Attack a)
        => a != null
        && a.m_attackChainLevels > 1
        && (a.m_resetChainIfHit & DestructibleType.Tree) != 0;

    /// <summary>
    /// Resets every piece of series state and removes the mark; the debug message is sent only if a
    /// series was under way.
    /// </summary>
    static void Break(string why)
    {
        if (count > 0) DebugBus.Emit(DebugBus.Channel.Series, why,
            w => $"tree chop series broke ({w}) at {count}");
        count = 0; acceptedHits = 0; acceptedAttack = null; seriesAttack = null;
        pending = null; openAt = -1f; primed = false;
        Hide();
    }

    internal static void TreeHit(HitData hit)
    {
        var p = Player.m_localPlayer;
        // Only chop damage dealt by the local player counts.
        if (p == null || hit == null || hit.GetAttacker() != p || hit.m_damage.m_chop <= 0f) return;
        var attack = p.m_currentAttack;
        if (!Breaks(attack)) return;

        // Any series belonging to another player is dropped before this one starts.
        if (seriesPlayer != p) { Break("player changed"); seriesPlayer = p; }

        // Counted once per swing: one swing can land several hits.
        if (attack != acceptedAttack) { acceptedAttack = attack; acceptedHits++; }

        // Work credit for the chained swing, once per swing.
        if (attack == seriesAttack && !logGiven)
        {
            logGiven = true;
            CraftWorkCredit.Give(p, new CraftWork("woodcutter", "chop-series", "", 1));
        }

        // A swing that lands several hits sets pending once; its later hits stop here.
        if (pending == attack) return;

        pending = attack;
        // The chain level wraps around; for example, with 3 levels and a current level of 2, the
        // next level is 0.
        pendingLevel = (attack.m_currentAttackCainLevel + 1) % attack.m_attackChainLevels;
        Surface(hit);
        hitAt = Time.time;
        openAt = -1f;                      // opens once the wind-up is behind us
    }

    // Onto the tree's actual surface along the strike — the hit point alone is somewhere inside
    // the trunk, hidden inside whatever shows the work.
    static void Surface(HitData hit)
    {
        // The raw hit point is kept when there is no camera or no surface is found.
        pendingAt = hit.m_point;
        pendingOnSurface = false;
        var cam = Utils.GetMainCamera();
        if (cam == null) return;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        if (SurfaceMarks.Find(hit.m_hitCollider, hit.m_point, cam.transform.position, mask,
                false, out var at, out var n))
        { pendingAt = at; pendingNormal = n; pendingOnSurface = true; }
    }

    // Grows with each swing counted in the series, for the current swing only.
    internal static float LogChance(StatSet s)
    {
        var p = Player.m_localPlayer;
        if (s == null || !s.Has(Stat.ChopSeriesLog) || p == null || p != seriesPlayer
            || p.m_currentAttack != acceptedAttack) return 0f;
        return acceptedHits * Tunables.Of("chopseries.logchance");
    }

    // A window opens only once the swing has actually begun; its length can be stretched by stats.
    static void Open()
    {
        var s = S; openAt = Time.time;
        // The stretch factor never falls below 0.3; for example, a stat of -0.9 gives 0.3 of the
        // base window, and 0.5 gives 1.5 of it.
        closeAt = openAt + Tunables.Of("chopseries.window") * Mathf.Max(0.3f, 1f + (s != null ? s.Get(Stat.ChopSeriesWindowPct) : 0f));
        Show();
    }

    // The chain bypass can leave our state dangling — a swing that defers forever,
    // an animation that never fires its event, or the player dying mid-window.
    // Whatever state the game is in, we have to be able to tell that the series is
    // over and start again rather than waiting for a window that will never open.
    static void Update(Player p)
    {
        // Before any tree hit has set seriesPlayer, this breaks on every frame, which only resets
        // state that is already empty.
        if (p != seriesPlayer || p.IsDead() || p.IsStaggering()) { Break("player reset"); return; }

        float now = Time.time;

        // A swing that has started but whose chain event never arrived: if it is
        // still going on well past a normal swing, treat it as stalled.
        if (pending != null && openAt < 0f)
        {
            // If the swing has moved on or ended, the window opens anyway; if it is still running
            // 2.5 s after the hit, the series breaks.
            if (p.m_currentAttack != pending || !p.InAttack()) Open();
            else if (now - hitAt > 2.5f) Break("swing stalled");
        }

        // A window that closed without a press ends the series.
        if (pending != null && openAt >= 0f && now > closeAt) Break("too late");

        // Keeps the mark in place and shrinking.
        if (view != null) Paint(now);

        // No window pending and no swing for a while: the series is over.
        if (count > 0 && pending == null && !primed && !p.InAttack() && now - lastPress > 1.5f)
            Break("pause");
    }

    // One mark showing when and where to press.
    static void Show()
    {
        // Hides any earlier mark first, so only one mark exists at a time.
        Hide();
        view = new GameObject("PT_ChopSeries");
        ring = new SurfaceMarks.Ring(view.transform, "ring");
        core = new SurfaceMarks.Ring(view.transform, "core");
        Paint(Time.time);
    }

    static void Hide(bool hit = false)
    {
        if (hit && view != null)
        {
            var at = view.transform.position;
            DamageText.instance?.ShowText(DamageText.TextType.Bonus, at,
                L.Id("ui.chopseries.hit", "Series!") + (count > 1 ? " ×" + count : ""), true);
        }
        if (view != null) Object.Destroy(view);
        view = null; core = null; ring = null;
    }

    // Stands on the struck surface facing back toward the camera, or just in front of the hit
    // point when no surface was found. Shrinks and changes colour over the window.
    static void Paint(float now)
    {
        var cam = Utils.GetMainCamera();
        if (cam == null || ring == null) return;
        // t runs from 0 to 1 across the window, and the 0.05 floor avoids dividing by zero; for
        // example, 0.3 s into a 0.6 s window gives t = 0.5 and a radius of 0.31.
        float t = Mathf.Clamp01((now - openAt) / Mathf.Max(0.05f, closeAt - openAt));
        float radius = Mathf.Lerp(0.5f, 0.12f, t);
        if (pendingOnSurface)
            SurfaceMarks.Place(view.transform, pendingAt, pendingNormal, radius, cam.transform.position);
        else
        {
            var fromCam = (cam.transform.position - pendingAt).normalized;
            // Without a surface, the mark floats 0.3 toward the camera and faces it.
            view.transform.SetPositionAndRotation(pendingAt + fromCam * 0.3f, Quaternion.LookRotation(-fromCam));
        }
        var tint = Color.Lerp(new Color(0.58f, 0.88f, 0.6f, 0.85f), new Color(0.95f, 0.78f, 0.4f, 0.9f), t);
        ring.Set(radius, 0.026f, tint);
        core.Set(0.12f, 0.016f, new Color(0.95f, 0.93f, 0.82f, 0.5f));
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.Chain))]
    static class ChainEvent
    {
        static void Postfix(CharacterAnimEvent __instance)
        {
            var p = Player.m_localPlayer;
            // Opens the window only for the local player's pending swing, and only once.
            if (p == null || __instance.m_character != p || pending == null
                || p.m_currentAttack != pending || openAt >= 0f) return;

            Open();
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    static class Tick
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            try { ChopSeries.Update(__instance); }
            catch (System.Exception e) { Plugin.Log?.LogWarning("[ChopSeries] " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    static class Press
    {
        static void Postfix(Player __instance, bool attack)
        {
            if (!attack || __instance != Player.m_localPlayer || pending == null) return;

            // Presses closer together than 80 ms count once.
            float now = Time.time;
            // Presses closer together than 80 ms count once.
            if (now - lastPress < 0.08f) return;
            lastPress = now;

            // A press before the window opens, or after it has closed, breaks the series.
            if (openAt < 0f || now > closeAt)
            {
                Break("too early");
                return;
            }

            // Clearing pending lets the next swing's tree hit become the new pending swing.
            pending.m_nextAttackChainLevel = pendingLevel;
            primed = true;
            count++;
            DebugBus.Emit(DebugBus.Channel.Series, count, n => $"tree series hit #{n}");
            pending = null;
            openAt = -1f;
            // Hide(true) shows "Series!" with the count at the mark's position before removing it.
            Hide(true);
        }
    }

    // While a chained swing is primed, the local player's attack starts as if no time
    // had passed since the last one.
    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    static class StartSeries
    {
        static void Prefix(Humanoid character, ref float timeSinceLastAttack)
        {
            // Setting the time since the last attack to zero is what lets the primed swing start
            // without delay.
            if (primed && character == Player.m_localPlayer) timeSinceLastAttack = 0f;
        }

        static void Postfix(Attack __instance, Humanoid character, bool __result)
        {
            if (character != Player.m_localPlayer) return;

            // Every attack comes through here, chained or not.
            acceptedAttack = null;

            // An unprimed attack that starts ends the series; one that fails to start leaves the
            // series state as it was.
            if (!primed) { if (__result) Break("new series"); return; }
            primed = false;

            // A primed swing that did not start ends the series.
            if (__result) { seriesAttack = __instance; logGiven = false; }
            else Break("hit did not start");
        }
    }
}
