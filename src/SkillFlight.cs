/*
 * Flight helpers for the skill-shots: aim direction, the gravity and lifetime that arc a shot over
 * its range, and the player's shot-speed modifier. SkillVolleys' Launch uses all three for each
 * shot.
 */
using HarmonyLib;
using UnityEngine;
using PassiveTree.Gems;

namespace PassiveTree
{
    // What the two skill-shots share on their way to the target.
    public static class SkillFlight
    {
        // The local player's aim direction; otherwise the given direction,
        // then the body's facing, then world forward.
        public static Vector3 Aim(Player me, Vector3 from, Vector3 or)
        {
            // Only the local player's aim is used. A squared length below 0.0001 (speed under
            // 0.01) counts as no direction and falls through to the next choice.
            Vector3 dir = me != null && me == Player.m_localPlayer ? me.GetAimDir(from) : or;
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = or.sqrMagnitude > 0.0001f ? or : me != null ? me.transform.forward : Vector3.forward;
            }

            return dir.normalized;
        }

        // The gravity (m/s^2) that makes a skill-shot drop about the
        // "skillshot.drop" metres by the time it reaches its range.
        public static float Gravity(float speed, float range)
        {
            // From drop = g t^2 / 2, with t the travel time: range 30 at speed 20 gives t = 1.5,
            // so a drop of 1 gives g = 2 / 2.25, about 0.89.
            float t = Mathf.Max(0.05f, range / Mathf.Max(1f, speed));
            return 2f * Mathf.Max(0f, Tunables.Of("skillshot.drop")) / (t * t);
        }

        // Set a projectile's flight to fall: its gravity for the range, and
        // a lifetime of the travel time scaled by the fall factor. Returns
        // that lifetime.
        public static float Arc(Projectile p, float range, float baseSpeed)
        {
            float speed = Mathf.Max(1f, baseSpeed);
            p.m_gravity = Gravity(speed, range);
            // Range 30 at speed 20 with a fall factor of 1.5 lives 2.25 s; a factor below 1 counts
            // as 1.
            p.m_ttl = range / speed * Mathf.Max(1f, Tunables.Of("skillshot.fall"));
            return p.m_ttl;
        }

        // The player's shot-speed modifier over a skill-shot; without stats
        // the speed is untouched (x1).
        public static float SpeedOf(Attack a)
        {
            StatSet s = Progress.Current?.Stats;
            // Gives x1 when there is no current progress or no attack.
            return s != null && a != null ? ProjectileMods.ShotSpeed(a, s, WeaponAffixes.For(a).Kind) : 1f;
        }
    }
}
