/*
 * Launches the local player on a jump whose vertical speed reaches the chosen apex and whose
 * horizontal speed covers the run in the flight's time. The horizontal velocity is then held on
 * every physics step until landing. A single static flight links Begin and the patches. Begin sets
 * it; the FixedUpdate postfix ends it on landing, death, attachment or timeout; leaving the world
 * clears it. The counters and Last record each leap for diagnostics.
 */
using System;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Gems;
namespace PassiveTree {
    // A leap for the local player: a jump on a ballistic arc towards a target
    // point, with the horizontal speed held steady while airborne and a callback
    // on landing that receives the fall height.
    public static class SkillLeap
    {
        /// <summary>
        /// Peak starts at the take-off height and follows the highest point reached, so the fall is
        /// measured from there. Left records that the player has really left the ground.
        /// </summary>
        private sealed class Flight { public Vector3 Dir; public float Speed, Start, Until, Peak; public bool Left; public Action<Player, float> OnLand; }
        /// <summary>
        /// Only one flight exists at a time, and a new leap replaces any running one.
        /// </summary>
        private static Flight flight;

        public static int Leaps, Landings;
        public static string Last = "";
        public static bool Flying { get { return flight != null; } }

        public const float Gravity = 20f;

        public static bool Begin(Player p, Vector3 target, float apex, Action<Player, float> onLand)
        {
            if (p == null || p != Player.m_localPlayer || p.IsDead() || p.IsAttached() || p.IsSwimming()) return false;
            var from = p.transform.position;
            var flat = target - from;
            float rise = flat.y;
            flat.y = 0f;
            float run = flat.magnitude;
            apex = Mathf.Max(apex, rise + 0.4f, 0.5f);            // Above the landing, so it has to come down.
            // Vertical speed comes from v squared = 2gh; an apex of 5 gives the square root of
            // 200, about 14.1 m/s.
            float v = Mathf.Sqrt(2f * Gravity * apex);
            float up = v / Gravity;                               // Up to the apex.
            float down = Mathf.Sqrt(2f * Mathf.Max(0.05f, apex - rise) / Gravity); // Down to the level.
            float total = up + down;
            var dir = run > 0.05f ? flat / run : Vector3.zero;
            // For a 10 m run with apex 5 to a level target, the flight takes 0.71 s up and 0.71 s
            // down, so the horizontal speed is about 7.1 m/s.
            float horiz = run / total;                            // Covered over the whole flight.
            p.ForceJump(dir * horiz + Vector3.up * v, false);
            // Until allows 1.5 s beyond the planned flight before the flight is ended anyway.
            flight = new Flight { Dir = dir, Speed = horiz, Start = Time.time, Until = Time.time + total + 1.5f, Peak = from.y, OnLand = onLand };
            Leaps++;
            Last = string.Format("leap {0:0.#} m, apex {1:0.#}, {2:0.00} s", run, apex, total);
            return true;
        }

        // Holds the flight's horizontal velocity while airborne and ends the flight
        // on landing or once it overruns its time.
        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class Fly
        {
            private static void Postfix(Player __instance)
            {
                var f = flight;
                if (f == null || __instance != Player.m_localPlayer) return;
                var p = __instance;
                if (p.IsDead() || p.IsAttached()) { flight = null; return; }

                // Airborne: keep horizontal travel exact (no compounded multiply) and watch for landing.
                if (!p.IsOnGround())
                {
                    // The player counts as having left only after a tenth of a second, so the
                    // first frames of the jump are ignored.
                    if (Time.time >= f.Start + 0.1f) f.Left = true;
                    f.Peak = Mathf.Max(f.Peak, p.transform.position.y);
                    var v = p.m_body.velocity;
                    v.x = f.Dir.x * f.Speed; v.z = f.Dir.z * f.Speed;
                    p.m_body.velocity = v;
                    if (Time.time < f.Until) return;
                }
                else if (!f.Left && Time.time < f.Start + 0.35f) return;
                // Landed (or flight overran): settle and report fall height.
                flight = null;
                Landings++;
                // The fall counts from the peak; landing above the peak gives zero.
                var dropped = Mathf.Max(0f, f.Peak - p.transform.position.y);
                Last += string.Format(", landed (fall {0:0.0} m)", dropped);
                // The flight is cleared before the callback runs, so the callback may start a new
                // leap.
                try { if (f.OnLand != null) f.OnLand(p, dropped); } catch (Exception e) { Guard.Report("skill landing", e); }
            }
        }

        // While leaping in the air, root motion is replaced by the flight's horizontal velocity.
        [HarmonyPatch(typeof(Character), "ApplyRootMotion")]
        private static class NoWalk
        {
            private static void Postfix(Character __instance, ref Vector3 vel)
            {
                var f = flight;
                if (f == null || __instance != Player.m_localPlayer || __instance.IsOnGround()) return;
                vel.x = f.Dir.x * f.Speed; vel.z = f.Dir.z * f.Speed;
            }
        }

        // A flight must not survive leaving the world.
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ExitWorld
        { private static void Prefix() { flight = null; } }
    }
}
