using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // A declared movement for the local player, driven through the rigidbody's velocity rather than
    // transform.position, which the rigidbody would write back over. It stops the moment something solid lies ahead.
    public static partial class Motion
    {
        static Vector3 velocity;     // the declared planar velocity — metres/second
        static float until;          // the declaration's span
        static float upward;         // a launch's rise, given when the launch is given — read nowhere else
        static bool fed;             // the root-motion postfix already set this tick's velocity

        public static bool Active => Time.time < until;

        // A declared movement forward, over a span.
        public static void Dash(Player p, Vector3 dir, float distance, float seconds)
        {
            // Only the local player is driven; a zero or negative distance or span declares
            // nothing.
            if (p == null || p != Player.m_localPlayer || distance <= 0f || seconds <= 0f) return;
            dir.y = 0f;
            // A direction that is vertical or near zero once flattened has no planar heading, so
            // the dash is dropped.
            if (dir.sqrMagnitude < 1e-4f) return;
            // Speed is distance over span: 6 m over 0.3 s gives 20 m/s.
            velocity = dir.normalized * (distance / seconds);
            until = Time.time + seconds;
            upward = 0f;
            keepsY = true;
        }

        public static void Launch(Player p, Vector3 v, float seconds)
        {
            if (p == null || p != Player.m_localPlayer || seconds <= 0f) return;
            velocity = new Vector3(v.x, 0f, v.z);  // planar half through the rigidbody
            upward = v.y;
            until = Time.time + seconds;
            keepsY = false;
            // an initial upward kick, never lowering a rise already under way
            if (upward > 0f) p.m_body.velocity = new Vector3(p.m_body.velocity.x, Mathf.Max(p.m_body.velocity.y, upward), p.m_body.velocity.z);
        }

        public static void Stop() => until = 0f;

        static bool keepsY;  // the declared upward part keeps its own height; the given travel follows the land

        // Dead, staggered, attached or bodiless ends it; otherwise a short ray at chest height along the route
        // checks for anything solid.
        static bool Blocked(Player p)
        {
            if (p.IsDead() || p.IsStaggering() || p.IsAttached() || p.m_body == null) return true;
            // The probe reaches the player's radius plus 0.25 m ahead and ignores triggers, so
            // only solid colliders end the movement.
            return Physics.Raycast(p.transform.position + Vector3.up * 0.6f, velocity.normalized, p.GetRadius() + 0.25f,
                LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"),
                QueryTriggerInteraction.Ignore);
        }

        // Leaving the world ends any declaration.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class ExitWorld { static void Prefix() => Stop(); }
    }
}
