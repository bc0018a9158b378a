/*
 * One player at a time is moved along a caller's path, written as a function of progress from 0 to
 * 1. Begin stores the path, timing and end callback and turns off the collider and gravity. A
 * postfix on Character.CustomFixedUpdate sets the body to the path point for the elapsed share of
 * the duration each physics step. At the end, or on death or error, End restores collider and
 * gravity and runs the callback once. While untargetable, a high-priority RPC_Damage prefix
 * swallows the listed hit kinds. Clear lets callers shorten a destination in front of obstacles,
 * and shutdown ends any carry.
 */
using System;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree.Ravens
{
    /// <summary>
    /// Being carried from one place to another - the shared drive for every
    /// spell where the ravens take the player with them.
    ///
    /// While carried, the body is set along the path every physics step with
    /// its collider and gravity off; both are put back when the carry ends.
    /// </summary>
    public static class Carry
    {
        // One carry at a time: a second one while one is running is refused.
        static Func<float, Vector3> path;
        /// <summary>
        /// secs is at least 0.05, so the progress division in Drive never divides by zero.
        /// </summary>
        static float t0, secs;
        static Action<Player> done;
        static Player who;
        /// <summary>
        /// When true, the listed hit kinds are swallowed during the carry.
        /// </summary>
        static bool ghost;
        public static bool Active { get { return who != null; } }

        /// <param name="along">the point in the world at a fraction, 0 to 1, of the journey</param>
        /// <param name="onEnd">run once, whether the carry finished or was broken off</param>
        public static bool Begin(Player p, Func<float, Vector3> along, float seconds,
            Action<Player> onEnd, bool untargetable = true)
        {
            // Only the local player with a body can be carried, and never while a carry runs.
            if (p == null || p != Player.m_localPlayer || Active || p.m_body == null) return false;
            Motion.Stop();
            who = p;
            ghost = untargetable;
            path = along;
            t0 = Time.time;
            secs = Mathf.Max(0.05f, seconds);
            done = onEnd;
            if (p.m_collider != null) p.m_collider.enabled = false;
            p.m_body.useGravity = false;
            // Leftover momentum is cleared so physics does not fight the first path step.
            p.m_body.linearVelocity = Vector3.zero;
            return true;
        }

        static void End(bool ok)
        {
            Player p = who;
            // who is cleared first, so Active is false inside the callback, and a second End call
            // finds no player and does nothing; this is what makes onEnd run once.
            who = null;
            if (p == null) return;
            if (p.m_collider != null) p.m_collider.enabled = true;
            if (p.m_body != null)
            {
                p.m_body.useGravity = true;
                p.m_body.linearVelocity = Vector3.zero;
            }
            // The fall starts from where the ravens set the player down, so landing deals no fall damage.
            p.m_maxAirAltitude = p.transform.position.y;
            Carried++;
            Action<Player> f = done;
            done = null;
            path = null;
            // A throwing callback is reported, not rethrown; the body has already been restored.
            try { if (f != null) f(p); }
            catch (Exception e) { Guard.Report("ravens: carry end", e); }
        }

        /// <summary>
        /// Shortens a ride from <paramref name="a"/> to <paramref name="b"/> so it
        /// stops short of anything solid in the way, on the floor there.
        /// </summary>
        public static Vector3 Clear(Vector3 a, Vector3 b, float radius = .4f)
        {
            // Casting from 1 m above both ends keeps the ground under the start from stopping the
            // sweep at once.
            Vector3 from = a + Vector3.up, to = b + Vector3.up, d = to - from;
            float len = d.magnitude;
            if (len < .05f) return b;
            if (Physics.SphereCast(from, radius, d / len, out RaycastHit h, len, RecallThrow.Solids,
                QueryTriggerInteraction.Ignore))
                return Floor.Under(from + (d / len) * Mathf.Max(0, h.distance - .3f), 1.2f, 6);
            return b;
        }

        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        static class Drive
        {
            static void Postfix(Character __instance)
            {
                if (Carry.who == null || __instance != Carry.who) return;
                try
                {
                    if (Carry.who.IsDead()) { Carry.End(false); return; }
                    // Example: a start at 10 s, a 0.6 s ride and a time of 10.3 s give u = 0.5,
                    // the top of a flight arc.
                    float u = Mathf.Clamp01((Time.time - Carry.t0) / Carry.secs);
                    Vector3 at = Carry.path(u);
                    // Body and transform are both set, and velocity is zeroed each step, so the
                    // physics engine cannot drift the player off the path.
                    Carry.who.m_body.position = at;
                    Carry.who.transform.position = at;
                    Carry.who.m_body.linearVelocity = Vector3.zero;
                    // No fall damage for being put down: the ravens brought you down.
                    Carry.who.m_maxAirAltitude = at.y;
                    // The last step puts the player at path(1) before ending.
                    if (u >= 1f) Carry.End(true);
                }
                catch (Exception e) { Guard.Report("ravens: carry", e); Carry.End(false); }
            }
        }

        // While carried, the player takes no blows from enemies, players, impacts,
        // turrets, catapults or falls.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class Pass
        {
            /// <summary>
            /// High priority lets this run ahead of ordinary prefixes; returning false skips the
            /// game's damage handling for that hit.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            static bool Prefix(Character __instance, HitData hit)
            {
                // Hits on other characters, untargetable-off carries and other hit kinds go
                // through unchanged.
                if (Carry.who == null || !Carry.ghost || __instance != Carry.who || hit == null) return true;
                if (hit.m_hitType == HitData.HitType.EnemyHit || hit.m_hitType == HitData.HitType.PlayerHit
                    || hit.m_hitType == HitData.HitType.Impact || hit.m_hitType == HitData.HitType.Turret
                    || hit.m_hitType == HitData.HitType.Catapult || hit.m_hitType == HitData.HitType.Fall)
                {
                    Carry.Dropped++;
                    return false;
                }
                return true;
            }
        }

        /// <summary>Blows that were swallowed because the player was being carried.</summary>
        public static int Dropped;
        /// <summary>Carries that ended, for the diagnostics.</summary>
        public static int Carried;

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class Exit
        {
            /// <summary>
            /// Ending here restores collider and gravity and still runs the end callback.
            /// </summary>
            static void Prefix() { if (Carry.who != null) Carry.End(false); }
        }
    }
}
