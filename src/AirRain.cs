using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// While you are airborne, a cloud of the skill's radius follows you, and anything under it is
/// soaked as rain would soak it. The radius rides the player's ZDO, so fires, fireplaces and
/// pieces all see the same weather.
/// </summary>
public static class AirRain
{
    /// <summary>
    /// Null stats mean the skill is off, so no cloud is declared for that player.
    /// </summary>
    public static bool Has(StatSet s) => s != null && s.Has(Stat.AirRainCloud);

    public const float BaseRadius = 3f;
    private const string Key = "pt.airrain";
    private const float WetEvery = 0.5f;
    // How long you must be airborne before the cloud appears, and how long it lingers after.
    private const float RiseAfter = 0.12f;
    private const float Linger = 0.25f;

    /// <summary>
    /// Negative times mean "not airborne since" and "never airborne"; all three reset when the
    /// scene is destroyed.
    /// </summary>
    private static float airSince = -1f, lastAir = -1f, nextWet;
    private static readonly List<Cloud> clouds = new();
    private static int frame = -1;
    public static bool ForceAir;
    public static Func<Player, float> Extra;
    // Whether that extra rain is left undrawn: it still wets.
    public static Func<Player, bool> ExtraQuiet;

    public static bool Quiet(Player p) => ExtraQuiet != null && ExtraQuiet(p);

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
    private static class Scene_End
    {
        static void Postfix()
        {
            // State is static and outlives a scene, so stale clouds and roof entries keyed by
            // destroyed pieces must go with it.
            clouds.Clear(); roofs.Clear();
            frame = -1; airSince = lastAir = -1f; nextWet = 0f; ForceAir = false;
        }
    }

    public static float RadiusOf(StatSet s)
        => s == null ? BaseRadius : Mathf.Max(0.5f, s.Apply(Stat.AreaPct, BaseRadius, Subjects.None));

    public static float Declared(Player p)
    {
        var v = p != null ? p.m_nview : null;
        return v != null && v.IsValid() ? v.GetZDO().GetFloat(Key, 0f) : 0f;
    }

    private static void Declare(Player p, float radius)
    {
        var v = p != null ? p.m_nview : null;
        // Only the owner may write the ZDO; other clients read the radius through Declared.
        if (v == null || !v.IsValid() || !v.IsOwner()) return;
        var z = v.GetZDO();
        // Writes only on a change of at least 0.01, so an unchanged radius does not dirty the ZDO
        // and resend it every tick.
        if (Mathf.Abs(z.GetFloat(Key, 0f) - radius) < 0.01f) return;
        z.Set(Key, radius);
    }

    public static void Tick(Player p)
    {
        var s = Progress.Current?.Stats;
        bool on = Has(s) && !p.IsDead();
        // Airborne: not on the ground, not swimming and not attached to anything.
        bool air = on && (ForceAir || (!p.IsOnGround() && !p.IsSwimming() && !p.IsAttached()));
        if (air) { if (airSince < 0) airSince = Time.time; lastAir = Time.time; }
        else airSince = -1f;

        // Declare the cloud only after you have been up for a beat; it lingers briefly after
        // touching down.
        bool rising = air && Time.time - airSince >= RiseAfter;
        // Lingering needs a radius already declared, so a short hop that never passed RiseAfter
        // does not open a cloud after landing.
        float radius = on && (rising || (lastAir > 0 && Time.time - lastAir < Linger && Declared(p) > 0f))
            ? RadiusOf(s) : 0f;
        float storm = StormLord.CloudRadius(p);
        // A storm or Extra radius opens the cloud even on the ground, and the larger radius wins.
        if (storm > 0f) { rising = true; radius = Mathf.Max(radius, storm); }
        float extra = Extra != null ? Extra(p) : 0f;
        // Extra is checked against death separately because it bypasses the on flag.
        if (extra > 0f && !p.IsDead()) { rising = true; radius = Mathf.Max(radius, extra); }
        Declare(p, radius);

        // Resetting to zero lets the next open soak at once instead of waiting up to WetEvery.
        if (!rising) { nextWet = 0f; return; }  // first soak fires promptly once the cloud opens
        if (Time.time < nextWet) return;
        nextWet = Time.time + WetEvery;

        LevitateStorm.Soak(p, radius);
        if (storm > 0f) StormLord.SoakSelf(p);
    }

    internal static void Drop(Player p) => Declare(p, 0f);

    // One walk of the players per frame, shared by every check this frame.
    private static void Gather()
    {
        // Many hooks ask per frame; the frame number keeps the player walk to once per frame.
        if (frame == Time.frameCount) return;
        frame = Time.frameCount;
        clouds.Clear();
        foreach (var p in Player.GetAllPlayers())
        {
            float r = Declared(p);
            if (r > 0f) clouds.Add(new Cloud { At = p.transform.position, R = r });
        }
    }

    public static bool Any
    {
        get
        {
            Gather();
            return clouds.Count > 0;
        }
    }

    public static bool Over(Vector3 point)
    {
        Gather();
        for (int i = 0; i < clouds.Count; i++)
        {
            var c = clouds[i];
            // Points more than 0.3 above the player are above the cloud and stay dry; below it any
            // height counts.
            if (point.y > c.At.y + 0.3f) continue;
            float dx = point.x - c.At.x, dz = point.z - c.At.z;
            // Squared distances compare without a square root; e.g. R 3 covers dx 2, dz 2 since 8
            // <= 9.
            if (dx * dx + dz * dz <= c.R * c.R) return true;
        }
        return false;
    }

    private struct Cloud { public Vector3 At; public float R; }

    private static readonly RaycastHit[] rainHits = new RaycastHit[16];
    private static int rainMask;

    // True if the path from the point to the character's center is open: no terrain, wall or
    // piece between them. Colliders tagged "leaky" don't block.
    public static bool Reaches(Vector3 from, Character c)
    {
        if (c == null) return false;
        Vector3 d = c.GetCenterPoint() - from;
        float dist = d.magnitude;
        // Below 0.05 the direction d / dist would be unstable, so the target counts as reached.
        if (dist < 0.05f) return true;  // standing in the cloud
        if (rainMask == 0)
            rainMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                "terrain", "vehicle");
        // Only the first 16 hits are seen; any blocking one among them is enough to return false.
        int n = Physics.RaycastNonAlloc(from, d / dist, rainHits, dist, rainMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            var col = rainHits[i].collider;
            // Hits on the target's own colliders are skipped, otherwise the ray would always end
            // blocked by the target itself.
            if (col == null || col.transform.IsChildOf(c.transform) || col.CompareTag("leaky")) continue;
            return false;  // a solid thing between the cloud and them
        }
        return true;
    }

    // --- Roof checks, cached per WearNTear for a few seconds. HaveRoof is costly and pieces
    // are asked many times. ---

    private static readonly AccessTools.FieldRef<Fireplace, bool> fireplaceWet = AccessTools.FieldRefAccess<Fireplace, bool>("m_wet");
    private static readonly AccessTools.FieldRef<Fire, GameObject> fireRoof = AccessTools.FieldRefAccess<Fire, GameObject>("m_roof");
    private static readonly AccessTools.FieldRef<Fire, ZNetView> fireView = AccessTools.FieldRefAccess<Fire, ZNetView>("m_nview");

    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.CheckWet))]
    private static class FireplaceRain
    {
        static void Postfix(Fireplace __instance)
        {
            // Already wet fireplaces and frames without clouds return before any cover test.
            if (fireplaceWet(__instance) || !Any) return;
            var pt = __instance.transform.position + Vector3.up * __instance.m_coverCheckOffset;
            if (!Over(pt)) return;
            // Being under the cloud is not enough; covered fireplaces stay dry as in real rain.
            Cover.GetCoverForPoint(pt, out _, out bool covered);
            if (!covered) fireplaceWet(__instance) = true;
        }
    }

    [HarmonyPatch(typeof(Fire), nameof(Fire.UpdateFire))]
    private static class FireRain
    {
        static void Postfix(Fire __instance)
        {
            if (!Any || __instance == null) return;
            var net = fireView(__instance);
            // Only the owner destroys the fire, and fires with a roof are left burning.
            if (net == null || !net.IsValid() || !net.IsOwner() || fireRoof(__instance) != null) return;
            if (Over(__instance.transform.position)) ZNetScene.instance.Destroy(__instance.gameObject);
        }
    }

    // Cinders cannot ignite anything under a cloud.
    [HarmonyPatch(typeof(Cinder), nameof(Cinder.CanBurn))]
    private static class EmberRain
    {
        static void Postfix(Vector3 point, ref bool __result)
        {
            if (__result && Any && Over(point)) __result = false;
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.IsWet))]
    private static class PieceRain
    {
        static bool Roofed(WearNTear w)
        {
            // Entries younger than RoofTtl, 4 seconds, are reused.
            if (roofs.TryGetValue(w, out var e) && Time.time - e.Key < RoofTtl) return e.Value;
            // The cap bounds growth from pieces never removed; the whole cache is rebuilt on
            // demand.
            if (roofs.Count > 512) roofs.Clear();  // drop instances destroyed without announcing
            bool b = haveRoof(w);
            roofs[w] = new KeyValuePair<float, bool>(Time.time, b);
            return b;
        }

        static void Postfix(WearNTear __instance, ref bool __result)
        {
            // Pieces already wet are left as is, so this only ever turns a dry result wet.
            if (__result || !Any || __instance == null || !__instance.m_noRoofWear) return;  // pieces that wear without a roof only
            if (!Over(__instance.transform.position) || Roofed(__instance)) return;
            __result = true;
        }
    }

    private static readonly Func<WearNTear, bool> haveRoof = AccessTools.MethodDelegate<Func<WearNTear, bool>>(AccessTools.Method(typeof(WearNTear), "HaveRoof"));
    private static readonly Dictionary<WearNTear, KeyValuePair<float, bool>> roofs = new();
    private const float RoofTtl = 4f;
}
