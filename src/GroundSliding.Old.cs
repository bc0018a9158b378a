using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using static PassiveTree.GroundEffects;

namespace PassiveTree;

/// <summary>
/// Makes characters slide on frozen ground by blending the wanted velocity into the body's own.
/// </summary>
public static class GroundSliding
{
    /// <summary>Friction and steering rates are given per physics step at 50 Hz.</summary>
    private const float Reference = 50f;

    private sealed class State
    {
        public float Ice;
    }

    private static readonly ConditionalWeakTable<Character, State> states =
        new ConditionalWeakTable<Character, State>();

    /// <summary>Last time a character stood on ice; keeps the patch active for a second after that.</summary>
    private static float lastIce = -10f;

    /// <summary>Along the direction of travel the body follows the wish by friction,
    /// across it by steering.</summary>
    public static Vector3 Blend(Vector3 desired, Vector3 body, float ice, float dt)
    {
        // Zero or negative ice leaves the wanted velocity untouched, so characters off ice move
        // exactly as before.
        if (ice <= 0f) return desired;
        ice = Mathf.Clamp01(ice);

        float frictionLoss = Mathf.Lerp(1f, Mathf.Clamp01(Tunables.Of("groundfield.sliding-friction")), ice);
        float steering     = Mathf.Lerp(1f, Mathf.Clamp01(Tunables.Of("groundfield.sliding-steering")), ice);
        // Rates are per 50 Hz step, so they are raised to the number of such steps in dt; at dt
        // 0.02 the step is 1 and the tunable applies as is, at dt 0.04 it is 2 and 0.3 becomes
        // 1-0.7² = 0.51. The floor of 0.01 keeps a zero dt from freezing the blend.
        float step = Mathf.Max(0.01f, dt * Reference);
        float keep      = 1f - Mathf.Pow(1f - frictionLoss, step);
        float turn = 1f - Mathf.Pow(1f - steering, step);

        Vector3 b = new Vector3(body.x, 0f, body.z);
        Vector3 wish = new Vector3(desired.x, 0f, desired.z) - b;
        float speed = b.magnitude;
        Vector3 vel;
        // Below this speed there is no reliable direction of travel, so the whole wish is steered.
        if (speed > 0.05f)
        {
            Vector3 travel = b / speed;
            Vector3 along = Vector3.Dot(wish, travel) * travel;
            vel = b + along * keep + (wish - along) * turn;
        }
        else
        {
            vel = b + wish * turn;
        }

        // Only the horizontal plane slides; the vertical part of the wished velocity passes
        // through so jumps and falls are unchanged.
        return new Vector3(vel.x, desired.y, vel.z);
    }

    /// <summary>How much a character is on ice, 0..1.</summary>
    public static float IceOf(Character c)
    {
        return c != null && states.TryGetValue(c, out State s) ? s.Ice : 0f;
    }

    [HarmonyPatch(typeof(Character), "ApplySlippery")]
    private static class Traction
    {
        private static void Postfix(Character __instance, ref Vector3 currentVel, Vector3 bodyVel)
        {
            Character c = __instance;
            if (c == null) return;
            // Skips all work while nothing is chilled and no character has stood on ice within the
            // last second.
            if (!AnyChilled && Time.time - lastIce > 1f) return;

            State s = states.GetValue(c, _ => new State());
            float dt = Time.fixedDeltaTime;

            float target = On(c, GroundType.Frost) ? 1f : 0f;
            // Ice rises to full within BiteSeconds and drains within ReleaseSeconds.
            s.Ice = Mathf.MoveTowards(s.Ice, target, dt / (target > s.Ice
                ? BiteSeconds : ReleaseSeconds));
            if (s.Ice <= 0.001f) return;
            lastIce = Time.time;

            // Ice is still tracked while slipping, unable to move or dodging, so it is ready when
            // control returns, but the velocity is left alone then.
            if (c.m_slipping || !c.CanMove() || c.InDodge()) return;
            currentVel = Blend(currentVel, bodyVel, s.Ice, dt);
        }
    }

    private const float BiteSeconds = 0.15f;
    private const float ReleaseSeconds = 0.5f;
}
