using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class Heights
{
    /// <summary>Drop of the fall the player is in or has just landed from - 0 otherwise.</summary>
    public static float Fall
    {
        get
        {
            Player p = Player.m_localPlayer;
            if (p == null) return 0;
            // While airborne the drop is measured live from the highest altitude reached so far.
            if (!p.IsOnGround()) return Mathf.Max(0, p.m_maxAirAltitude - p.transform.position.y);
            // After touchdown the recorded drop stays readable for the tuned landing window; the
            // start value of -100 keeps it closed before any landing.
            return Time.time - landedAt <= Tunables.Of("height.landing-window") ? landedFall : 0;
        }
    }

    private static float landedFall;
    private static float landedAt = -100f;

    /// <summary>Clearance below the player, 0 when they stand on something, found downward once a
    /// frame whatever asks. Vehicles count as footing.</summary>
    public static float AboveGround(Player p)
    {
        // Standing counts as zero clearance, and this early return never touches the per-frame
        // cache.
        if (p == null || p.IsOnGround()) return 0;
        // Every caller shares one raycast per frame.
        if (groundFrame == Time.frameCount) return groundCached;
        groundFrame = Time.frameCount;
        // The ray starts 0.1 above the feet so it doesn't begin inside the floor; that 0.1 is
        // taken off the hit distance again.
        Vector3 origin = p.transform.position + Vector3.up * 0.1f;
        float cap = Tunables.Of("height.ground-ray");
        groundCached = Physics.Raycast(origin, Vector3.down, out RaycastHit hit, cap, Mask, QueryTriggerInteraction.Ignore)
            ? Mathf.Max(0f, hit.distance - 0.1f) : cap;
        return groundCached;
    }

    private static int groundFrame = -1;
    private static float groundCached;

    private static int Mask
    {
        get
        {
            // Resolved lazily, at first use, not at type load.
            if (mask == -1) return mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            return mask;
        }
    }
    private static int mask = -1;

    /// <summary>Remembers the height of a fall at the moment of landing - it is gone by the time
    /// anything can check.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateGroundContact))]
    private static class Landing
    {
        /// <summary>
        /// NaN marks a call that doesn't matter: not the local player, or already grounded before
        /// the native update.
        /// </summary>
        private static void Prefix(Character __instance, out float __state)
            => __state = (__instance == Player.m_localPlayer && !__instance.IsOnGround())
                ? __instance.m_maxAirAltitude : float.NaN;
        private static void Postfix(Character __instance, float __state)
        {
            // Local player only: the prefix recorded the altitude while still airborne.
            if (float.IsNaN(__state) || !__instance.IsOnGround()) return;
            // A landing below the peak altitude never yields a negative drop.
            landedFall = Mathf.Max(0, __state - __instance.transform.position.y);
            landedAt = Time.time;
            // Swimming and mounted landings announce nothing.
            if (!__instance.IsSwimming() && !__instance.IsAttached()) EventNet.Local(Trigger.Landed);
        }
    }
}
