/*
 * Tracks the local player's fall and distance above ground. A patch around
 * Character.UpdateGroundContact notes the highest air altitude before the update. When the player
 * turns grounded, it stores the fall and its time and raises the landed trigger. Fall reads that
 * stored value during a short window after landing, and the live drop while airborne. AboveGround
 * casts down at most once per frame.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // How far the local player has fallen, and how high above the ground they are.
    public static class Heights
    {
        // The fall measured at the last landing, and when it happened. The height below
        // the player is cast once per frame and cached.
        private static float landedFall;
        /// <summary>
        /// Starts far in the past so the landing window is closed before any landing happens.
        /// </summary>
        private static float landedAt = -100f;
        private static int groundFrame = -1;
        private static float groundCached;
        private static int mask = -1;

        // How far the player has fallen, in metres. In the air it is measured from the
        // highest point reached; just after a landing the landed fall stands for a short
        // window, and zero after that.
        public static float Fall
        {
            get
            {
                var p = Player.m_localPlayer;
                if (p == null) return 0f;
                if (!p.IsOnGround())
                    return Mathf.Max(0f, p.m_maxAirAltitude - p.transform.position.y);
                // If the window were 0.5 s, a 6 m landing would read 6 for half a second and then
                // 0.
                return Time.time - landedAt <= Tunables.Of("height.landing-window") ? landedFall : 0f;
            }
        }

        // Distance down to the ground while airborne, capped at the ray length.
        public static float AboveGround(Player p)
        {
            if (p == null || p.IsOnGround()) return 0f;
            // The cache is keyed by frame only, so a second call in the same frame returns the
            // first result.
            if (groundFrame == Time.frameCount) return groundCached;
            groundFrame = Time.frameCount;
            // The ray starts 0.1 m above the feet so it does not begin inside the ground, and that
            // 0.1 m is taken off the hit distance; no hit returns the full ray length.
            var from = p.transform.position + Vector3.up * .1f;
            float ray = Tunables.Of("height.ground-ray");
            groundCached = Physics.Raycast(from, Vector3.down, out var hit, ray, Mask,
                QueryTriggerInteraction.Ignore)
                ? Mathf.Max(0f, hit.distance - .1f) : ray;
            return groundCached;
        }

        private static int Mask
        {
            get
            {
                if (mask == -1) mask = LayerMask.GetMask("Default", "static_solid",
                    "Default_small", "piece", "terrain", "vehicle");
                return mask;
            }
        }

        // Records the fall when the local player touches ground after being airborne.
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateGroundContact))]
        private static class Landing
        {
            private static void Prefix(Character __instance, out float __state)
            {
                // NaN marks a call that cannot be a landing: another character, or a player who
                // was already on the ground.
                __state = __instance == Player.m_localPlayer && !__instance.IsOnGround()
                    ? __instance.m_maxAirAltitude : float.NaN;
            }

            private static void Postfix(Character __instance, float __state)
            {
                // Only a change from airborne to grounded during this update records a landing.
                if (float.IsNaN(__state) || !__instance.IsOnGround()) return;
                landedFall = Mathf.Max(0f, __state - __instance.transform.position.y);
                landedAt = Time.time;
                // No landing trigger while swimming or attached.
                if (!__instance.IsSwimming() && !__instance.IsAttached())
                    EventNet.Local(Trigger.Landed, true, Subject.None, 0);
            }
        }
    }
}
