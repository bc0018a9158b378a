using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// A jump that is held rises further. The engine gives a body a single impulse on takeoff and
/// lets gravity have it back, so the extra is added afterwards, while the key is still down,
/// within a short window after takeoff.
/// </summary>
public static class Leap
{
    static float left;      // extra rise still to give
    static float rate;      // per second
    static float until;     // the window in which the key counts

    public const float Window = 0.25f;

    /// <summary>True while the extra is still being given.</summary>
    public static bool Rising => left > 0;

    // Called after the engine's jump, with the vertical speed it gave.
    public static void Begin(Player p, float baseY)
    {
        // Cleared first, so a jump that fails any check below leaves no rise from the previous
        // jump.
        left = 0;
        if (p == null || p != Player.m_localPlayer || baseY <= 0) return;

        var pct = Progress.Current?.Stats?.Get(Stat.JumpPct, Subjects.Of(Subject.Jump)) ?? 0f;
        if (pct <= 0f) return;

        // With baseY 8 and pct 0.2, left is 1.6, given at 6.4 per second across the 0.25 s window.
        left = baseY * pct;          // 0.2 is a fifth again the rise the engine gave
        rate = left / Window;
        until = Time.time + Window;
    }

    // Hands the rest of the rise back.
    public static void Stop() { left = 0; }

    public static void Tick(Player p, float dt)
    {
        if (left <= 0) return;
        // Once the window has passed, whatever is still owed is dropped.
        if (p == null || p != Player.m_localPlayer || Time.time > until) { Stop(); return; }

        // Letting go of jump, or input being taken by something else, ends the extra at once.
        if (!p.TakeInput() || Hud.InRadial() || !JumpInput.Held())
        {
            Stop();
            return;
        }

        // No extra once the body is grounded, swimming, attached or dead, or no longer rising.
        if (p.IsOnGround() || p.IsSwimming() || p.IsAttached() || p.IsDead()) { Stop(); return; }

        var v = p.m_body.linearVelocity;
        // Past the apex, nothing more is added.
        if (v.y <= 0) { Stop(); return; }

        // Only what is still owed this step, so the whole is given within the window.
        var d = Mathf.Min(left, rate * dt);
        v.y += d;
        p.m_body.linearVelocity = v;
        left -= d;
    }

    // Only the local player's jump is boosted; a jump counts when the vertical speed rose
    // across the engine's call.
    [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
    static class Character_Jump
    {
        /// <summary>
        /// The vertical speed before the engine's jump, compared in Postfix; 0 when there is no
        /// body.
        /// </summary>
        static void Prefix(Character __instance, out float __state) =>
            __state = __instance != null && __instance.m_body != null ? __instance.m_body.linearVelocity.y : 0;

        static void Postfix(Character __instance, float __state)
        {
            if (__instance != Player.m_localPlayer || __instance.m_body == null) return;

            var y = __instance.m_body.linearVelocity.y;
            // The 0.1 margin keeps small changes in speed from counting as a takeoff.
            if (y > __state + 0.1f) Leap.Begin(Player.m_localPlayer, y);
        }
    }
}
