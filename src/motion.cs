using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Scripted movement of the local player: dashes, launches and a per-frame drift.
    public static class Motion
    {
        private static Vector3 velocity;
        private static float until;
        private static float upward;
        private static bool keepsY;
        private static int driftFrame;
        private static float rootX;
        private static float rootZ;
        private static bool fed;

        public static bool Active { get { return Time.time < until; } }

        public static void Dash(Player p, Vector3 dir, float distance, float seconds)
        {
            if (p == null || p != Player.m_localPlayer || distance <= 0f || seconds <= 0f) return;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return;
            velocity = dir.normalized * (distance / seconds);
            until = Time.time + seconds;
            upward = 0f;
            keepsY = true;
        }

        public static void Launch(Player p, Vector3 v, float seconds)
        {
            if (p == null || p != Player.m_localPlayer || seconds <= 0f) return;
            velocity = new Vector3(v.x, 0f, v.z);
            upward = v.y;
            until = Time.time + seconds;
            keepsY = false;
            if (upward > 0f)
            {
                var body = p.m_body;
                body.velocity = new Vector3(body.velocity.x, Mathf.Max(body.velocity.y, upward), body.velocity.z);
            }
        }

        public static void Stop()
        {
            until = 0f;
        }

        // Set each frame it should apply; it lapses on the next frame otherwise.
        public static Vector3 Drift { get; private set; }

        public static void SetDrift(Vector3 v)
        {
            v.y = 0f;
            Drift = v;
            driftFrame = Time.frameCount;
        }

        private static bool Drifting { get { return Drift.sqrMagnitude > 1e-06f && driftFrame == Time.frameCount; } }

        private static bool Blocked(Player p)
        {
            if (p.IsDead() || p.IsStaggering() || p.IsAttached() || p.m_body == null) return true;
            return Physics.Raycast(p.transform.position + Vector3.up * 0.6f, velocity.normalized, p.GetRadius() + 0.25f,
                LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"), QueryTriggerInteraction.Ignore);
        }

        // On the ground: replace the horizontal velocity, keeping the animation's root motion.
        [HarmonyPatch(typeof(Character), "ApplyRootMotion")]
        private static class Feed
        {
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Character __instance)
            {
                if (!Active || __instance != Player.m_localPlayer) return;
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
                player.m_body.velocity = new Vector3(velocity.x, v.y, velocity.z);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ExitWorld
        {
            private static void Prefix()
            {
                Stop();
            }
        }
    }
}
