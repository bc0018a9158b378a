/*
 * Drives the local player's horizontal velocity through two Harmony hooks. While a declared
 * movement is active, the ground hook sets velocity to the declared velocity plus root motion and
 * marks the tick fed, so the fixed-update hook skips it. Otherwise that hook writes the declared
 * velocity into the rigidbody and keeps its vertical part. A blocked path stops the movement. With
 * no declaration, a drift set this frame is added on the ground or blended in the air.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Scripted movement of the local player: dashes, launches and a per-frame drift.
    public static partial class Motion
    {
        /// <summary>
        /// Frame of the last SetDrift call; a drift counts only on that frame.
        /// </summary>
        private static int driftFrame;
        private static float rootX;
        private static float rootZ;

        // Set each frame it should apply; it lapses on the next frame otherwise.
        public static Vector3 Drift { get; private set; }

        public static void SetDrift(Vector3 v)
        {
            v.y = 0f;
            Drift = v;
            driftFrame = Time.frameCount;
        }

        private static bool Drifting { get { return Drift.sqrMagnitude > 1e-06f && driftFrame == Time.frameCount; } }

        // On the ground: replace the horizontal velocity, keeping the animation's root motion.
        [HarmonyPatch(typeof(Character), "ApplyRootMotion")]
        private static class Feed
        {
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Character __instance)
            {
                if (!Active || __instance != Player.m_localPlayer) return;
                // Root motion is captured before the original runs, so the postfix can add it back
                // after replacing the velocity.
                Vector3 root = __instance.m_rootMotion * 55f;
                rootX = root.x;
                rootZ = root.z;
            }

            private static void Postfix(Character __instance, ref Vector3 vel)
            {
                if (__instance != Player.m_localPlayer || !__instance.IsOnGround()) return;
                if (!Active)
                {
                    if (Drifting)
                    {
                        vel.x += Drift.x;
                        vel.z += Drift.z;
                    }
                    return;
                }
                // An obstacle ends the declaration; this tick keeps the game's own velocity.
                if (Blocked((Player)__instance))
                {
                    Stop();
                    return;
                }
                vel.x = velocity.x + rootX;
                vel.z = velocity.z + rootZ;
                fed = true;
            }
        }

        // In the air (or when root motion did not run): drive the body directly.
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        private static class Drive
        {
            private static void Postfix(Character __instance)
            {
                var player = __instance as Player;
                if (player == null || player != Player.m_localPlayer) return;
                // The ground hook already set this tick's velocity, and overwriting it here would
                // drop the root motion.
                if (fed)
                {
                    fed = false;
                    return;
                }
                if (!Active)
                {
                    if (!Drifting || player.m_body == null || player.IsOnGround() || player.IsSwimming() || player.IsAttached()) return;
                    Vector3 current = player.m_body.linearVelocity;
                    Vector3 flat = new Vector3(current.x, 0f, current.z);
                    // Blend per tick: a gravity.air of 5 with a 0.02 s step gives 0.1, a tenth of
                    // the way to Drift.
                    float t = Mathf.Clamp01(Tunables.Of("gravity.air") * Time.fixedDeltaTime);
                    flat = Vector3.Lerp(flat, Drift, t);
                    player.m_body.linearVelocity = new Vector3(flat.x, current.y, flat.z);
                    return;
                }
                if (Blocked(player))
                {
                    Stop();
                    return;
                }
                Vector3 v = player.m_body.velocity;
                // Only the horizontal part is replaced, so gravity and jumps still act on the
                // vertical.
                player.m_body.velocity = new Vector3(velocity.x, v.y, velocity.z);
            }
        }
    }
}
