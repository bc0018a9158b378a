/*
 * Spawns networked hazes (clouds, tornadoes and fogs) whose settings live on synced ZDO fields,
 * and turns the local player's time inside them into a hold that slows, veils and finally kills.
 * Each Haze reads its ZDO, places itself every frame (wandering, drifting or fixed) and rewrites a
 * fixed set of particles from per-particle seeds, so every client draws the same shape without
 * syncing particles. A Game.Update postfix finds the haze holding the player and moves the shared
 * Dread value up or down. Dread feeds a movement-slowing status effect and a screen veil, and at 1
 * it deals a lethal hit, while the Inside flag refuses jump and dodge. The prefab only exists
 * after the ZNetScene.Awake postfix has run, and while a graded mirror room is active a second
 * camera draws the particles over the graded picture.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Encounters;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Encounters.Mirror;

public static class MirrorHaze
{
    public enum Kind
    {
        Cloud,          // stand in it and the sight closes, slowly, and you die
        Storm,          // a tornado that grows from a narrow foot to its full width
        /// <summary>
        /// Fog never holds: Holds excludes it, and it only feeds Fogged through InFog and thins
        /// around a player inside it.
        /// </summary>
        Fog,
    }

    /// <summary>
    /// Name of the registered prefab and of each haze's mist material.
    /// </summary>
    public const string Id = "PoV_MirrorHaze";

    // Synced fields the haze lives on, replicated through its ZDO to every client.
    private const string KindKey = "pt.haze.kind";
    /// <summary>
    /// Radius at spawn; the first radius of a growing haze.
    /// </summary>
    private const string RadiusKey = "pt.haze.r";
    /// <summary>
    /// Radius it grows to; Spawn never writes less than RadiusKey, so a missing or smaller growTo
    /// means no growth.
    /// </summary>
    private const string GrowToKey = "pt.haze.r2";
    private const string GrowKey = "pt.haze.grow";
    private const string LifeKey = "pt.haze.life";
    /// <summary>
    /// Spawn time on the Now clock, stored as float; Age is Now minus this.
    /// </summary>
    private const string BornKey = "pt.haze.born";
    private const string BossKey = "pt.haze.boss";
    private const string OriginKey = "pt.haze.origin";
    /// <summary>
    /// The three drift fields are written only by Drift; DriftAtKey reads -1 until then, which
    /// Place takes as not drifting.
    /// </summary>
    private const string DriftDirKey = "pt.haze.drift";
    private const string DriftAtKey = "pt.haze.driftat";
    private const string DriftSpeedKey = "pt.haze.driftv";

    // Held fraction, 0..1. `Show` drives the screen from it and the status effect the slow.
    public static float Dread;
    /// <summary>
    /// Set by Tick each frame, true only while a haze holds the living local player; NoJump and
    /// NoDodge read it.
    /// </summary>
    public static bool Inside;
    /// <summary>
    /// Counts lethal hits dealt by Tick.
    /// </summary>
    public static int Killed;
    /// <summary>
    /// Counts jumps and dodges refused by the patches.
    /// </summary>
    public static int Refused;

    /// <summary>
    /// Built once in Register and reused on every later ZNetScene.Awake.
    /// </summary>
    private static GameObject prefab;
    /// <summary>
    /// Inactive, scene-surviving parent of the template, so the template's Haze never wakes and
    /// never joins All.
    /// </summary>
    private static Transform shelf;

    /// <summary>
    /// Whether the held message has shown during this hold; cleared once the player is out and
    /// Dread drops below 0.1.
    /// </summary>
    private static bool told;
    // How much the fog veils the screen, up to FogVeil.
    public static float Fogged;
    public const float FogVeil = 0.42f;

    // The tunables the haze reads. They are here, beside the effect that spends them,
    // and Plugin registers the set.
    internal static readonly Tunables.Knob[] Knobs =
    {
        new Tunables.Knob("mirror.haze.death", Stat.ItemQuantityPct,
            "Reflection's haze: seconds inside a cloud until the sight closes and the player dies",
            9f, false, "s"),
        new Tunables.Knob("mirror.haze.recover", Stat.ItemQuantityPct,
            "Reflection's haze: seconds out of a cloud until the hold is fully gone",
            6f, false, "s"),
    };

    /// <summary>
    /// Inner and outer smoke tones; cloud particles blend between them by the square of their
    /// distance share.
    /// </summary>
    public static readonly Color Smoke = new Color(0.15f, 0.16f, 0.20f);
    public static readonly Color SmokeEdge = new Color(0.34f, 0.36f, 0.41f);
    public static readonly Color FogTone = new Color(0.46f, 0.49f, 0.54f);

    /// <summary>
    /// Every live Haze, added in Awake and removed in OnDestroy; readers skip null entries.
    /// </summary>
    public static readonly List<Haze> All = new List<Haze>();

    // How much of a cloud is left drawn around a player standing inside it: the rim
    // and the core of it.
    public static float InsideRim = 0.55f;
    /// <summary>
    /// With k at 1, particles at or inside 0.55 of the radius keep this share of their alpha, and
    /// those past 0.95 keep InsideRim.
    /// </summary>
    public static float InsideCore = 0.12f;
    /// <summary>
    /// Set as the global shader float _PoVSoftFlip each frame the haze camera renders.
    /// </summary>
    public static float SoftFlip = 0f;
    /// <summary>
    /// The material's _Soft while drawn over the grade; 0 otherwise.
    /// </summary>
    public static float SoftDepth = 1.6f;

    public static float DeathSeconds
    {
        // Floored at 2 s, so Dread rises at most 0.5 per second; at the default 9 s and 60 fps it
        // gains about 0.00185 a frame and reaches 1 after 9 s inside.
        get { return Mathf.Max(2f, Tunables.Of("mirror.haze.death")); }
    }

    public static float RecoverSeconds
    {
        // Floored at 1 s; at the default 6 s a Dread of 0.5 takes 3 s outside to clear.
        get { return Mathf.Max(1f, Tunables.Of("mirror.haze.recover")); }
    }

    public static double Now
    {
        // The clock that born stamps, ages and drift times are all measured against.
        get { return MirrorBoss.Now; }
    }

    public const string StatusName = "PoV_MirrorHazeHold";
    /// <summary>
    /// Used both to find the running effect and to remove it.
    /// </summary>
    private static readonly int statusHash = StringExtensionMethods.GetStableHashCode(StatusName);
    /// <summary>
    /// One template instance, built lazily in Status and passed to AddStatusEffect whenever the
    /// player lacks the effect.
    /// </summary>
    private static SE_MirrorHaze made;

    // ---- spawning ----

    public static Haze Spawn(Vector3 at, Kind kind, float radius, float life, float growTo = 0f,
        float growSeconds = 0f, Character boss = null)
    {
        // Returns null before Register has built the prefab or when there is no scene, so callers
        // must handle a null haze.
        if (prefab == null || ZNetScene.instance == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
        ZNetView v = go.GetComponent<ZNetView>();
        // Without a valid ZDO there is nowhere to store the settings, so the object is destroyed
        // at once.
        if (v == null || !v.IsValid()) { UnityEngine.Object.Destroy(go); return null; }
        ZDO z = v.GetZDO();
        z.Set(KindKey, (int)kind);
        z.Set(RadiusKey, radius);
        // Example: radius 6 with growTo 0 writes 6 here, so Radius stays 6 even with growth
        // seconds set.
        z.Set(GrowToKey, growTo > radius ? growTo : radius);
        // Negative growth time becomes 0, which Radius and Growth treat as fully grown.
        z.Set(GrowKey, Mathf.Max(0f, growSeconds));
        z.Set(LifeKey, life);
        z.Set(BornKey, (float)Now);
        z.Set(OriginKey, at);
        // The boss id is stored only for a valid networked boss; Tick uses it to credit the kill.
        if (boss != null && boss.m_nview != null && boss.m_nview.IsValid()) z.Set(BossKey, boss.GetZDOID());
        // MirrorRules.Stamp gets the ZDO before the object's Start runs Read, which later asks
        // MirrorRules.HomeOf and Seen about the same ZDO.
        MirrorRules.Stamp(z, boss);
        return go.GetComponent<Haze>();
    }

    // Lets go of the local player: no hold, no veil, no status, no screen.
    public static void Release()
    {
        // Clears every piece of local hold state, including told, so the next hold shows its
        // message again.
        Dread = 0f;
        Fogged = 0f;
        Inside = false;
        told = false;
        Player pl = Player.m_localPlayer;
        SEMan se = pl != null ? pl.GetSEMan() : null;
        // Removed only when present, so calling this with no hold does nothing to the status list.
        if (se != null && se.GetStatusEffect(statusHash) != null) se.RemoveStatusEffect(statusHash, false);
        Screen.Show(0f);
    }

    // Particles close to the camera fade out, so the haze never fills the view from
    // between the camera and the player.
    private static float NearFade(Vector3 p)
    {
        GameCamera gc = GameCamera.instance;
        // Without a camera nothing is faded.
        if (gc == null) return 1f;
        // The fade span is at least 4.5 m, or the camera-to-chest distance plus 1.5 m; with the
        // camera 6 m from the chest the span is 7.5, a particle 4.95 m from the camera gets (4.95
        // − 1.2) / 7.5 = 0.5, smoothed to 0.5, and anything within 1.2 m is invisible.
        float span = 4.5f;
        Player pl = Player.m_localPlayer;
        if (pl != null)
            span = Mathf.Max(span, (pl.transform.position + Vector3.up * 1.5f - gc.transform.position).magnitude + 1.5f);
        return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(((p - gc.transform.position).magnitude - 1.2f) / span));
    }

    private static float InsideThin(Vector3 centre, float radius, float floor = 0.04f)
    {
        // Multiplier from 1 outside the footprint down to floor fully inside; fog passes 0.15.
        return Mathf.Lerp(1f, floor, InsideK(centre, radius));
    }

    // How deep the local player (or the camera) is inside a footprint, 0..1.
    private static float InsideK(Vector3 centre, float radius)
    {
        Player pl = Player.m_localPlayer;
        // Falls back to the camera, and with neither to a point 1000 m away so the result is 0.
        Vector3 at = pl != null ? pl.transform.position
            : GameCamera.instance != null ? GameCamera.instance.transform.position
            : centre + Vector3.forward * 1000f;
        // k is 1 within radius − 0.5 and 0 beyond radius + 2; with radius 5 and the player 5.75 m
        // away, (5.75 − 5 + 0.5) / 2.5 = 0.5 smooths to k = 0.5.
        return 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Utils.DistanceXZ(at, centre) - radius + 0.5f) / 2.5f));
    }

    private static float InsideAlpha(float k, float rim01)
    {
        // At k 0 every particle keeps full alpha; at k 1 it keeps InsideCore through InsideRim by
        // rim share, so at rim01 0.75 the smoothed 0.5 gives about 0.335.
        return Mathf.Lerp(1f, Mathf.Lerp(InsideCore, InsideRim,
            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.95f, rim01))), k);
    }

    private static bool InFog(Vector3 at)
    {
        // A fog counts only while seen, older than 0.3 s, with over 0.3 s left, and within its
        // radius on the ground plane; height is not checked.
        foreach (Haze h in All)
            if (h != null && h.Kind == Kind.Fog && h.Seen && h.Age > 0.3f && h.Left > 0.3f
                && Utils.DistanceXZ(at, h.Centre) < h.Radius)
                return true;
        return false;
    }

    public static int Count(Kind kind)
    {
        int n = 0;
        foreach (Haze h in All)
            if (h != null && h.Kind == kind) n++;
        return n;
    }

    private static SE_MirrorHaze Status(Player pl)
    {
        SEMan se = pl.GetSEMan();
        if (se == null) return null;
        SE_MirrorHaze have = se.GetStatusEffect(statusHash) as SE_MirrorHaze;
        if (have != null) return have;
        if (made == null)
        {
            made = StatusTemplates.New<SE_MirrorHaze>(StatusName);
            made.m_name = L.Id("status.mirror-haze.name", "Held by the haze");
            made.m_tooltip = L.Id("status.mirror-haze.tip",
                "The Reflection's haze holds you: slower and blinder each moment inside, no jump, no dodge. Walk out before it holds you for good.");
            made.m_ttl = 0f;
            // Borrows the icon of the game's Smoked effect when ObjectDB has it; otherwise the
            // status shows no icon.
            StatusEffect icon = ObjectDB.instance != null
                ? ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode("Smoked")) : null;
            if (icon != null) made.m_icon = icon.m_icon;
        }
        return se.AddStatusEffect(made, false) as SE_MirrorHaze;
    }

    // ---- the network object ----

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class Register
    {
        // It becomes a prefab there and reaches the client with the rest of the prefab list.
        [HarmonyPriority(Priority.Low)]
        private static void Postfix()
        {
            // Any failure is logged as a warning instead of escaping into ZNetScene.Awake.
            try
            {
                // The template is built once; later Awake calls, as on a new scene, only hand it
                // to Content again.
                if (prefab == null)
                {
                    if (shelf == null)
                    {
                        GameObject s = new GameObject("PoV_MirrorHaze_Template");
                        s.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(s);
                        shelf = s.transform;
                    }
                    prefab = new GameObject(Id);
                    prefab.transform.SetParent(shelf, false);
                    // The ZNetView is what lets Spawn write settings to a ZDO; it is marked not
                    // persistent.
                    ZNetView v = prefab.AddComponent<ZNetView>();
                    v.m_persistent = false;
                    v.m_distant = true;
                    v.m_type = ZDO.ObjectType.Default;
                    // Every spawned copy carries a Haze, which Spawn returns.
                    prefab.AddComponent<Haze>();
                }
                Content.Prefab(prefab);
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Mirror] haze: " + e.Message); }
        }
    }

    // ---- one cloud ----

    // While the room is grading, the haze is drawn by a second camera of its own, after
    // the main one, on a layer nothing else uses, so it lands over the graded picture
    // rather than behind it. Outside the grade there is no second camera at all.
    private static class Over
    {
        /// <summary>
        /// Created on the first graded frame and kept across scenes; disabled whenever the room is
        /// not grading.
        /// </summary>
        private static Camera cam;
        /// <summary>
        /// Chosen once on the first graded frame and cached; -1 until then.
        /// </summary>
        private static int layer = -1;
        /// <summary>
        /// Hazes whose visuals were built; PreCull switches their renderers and layers.
        /// </summary>
        private static readonly List<Haze> hazes = new List<Haze>();
        /// <summary>
        /// Keeps PreCull subscribed only once however many hazes are added.
        /// </summary>
        private static bool hooked;

        public static void Add(Haze h)
        {
            if (!hazes.Contains(h)) hazes.Add(h);
            if (!hooked)
            {
                hooked = true;
                Camera.onPreCull += PreCull;
            }
        }

        public static void Remove(Haze h)
        {
            hazes.Remove(h);
        }

        // A layer nothing else draws on: the first unnamed layer from 8 up that the main
        // camera does not cull, else the first it does not cull, else 31.
        private static int Layer(Camera main)
        {
            // Cached, so later changes to the main camera's mask do not move the layer.
            if (layer >= 0) return layer;
            // The listing of layers 8 to 31 is built only for the log line below.
            StringBuilder line = new StringBuilder();
            for (int i = 8; i < 32; i++)
            {
                string name = LayerMask.LayerToName(i);
                bool on = (main.cullingMask & (1 << i)) != 0;
                line.Append(i).Append(':').Append(name.Length > 0 ? name : "-").Append(on ? "" : "(off)").Append(' ');
                // First choice: an unnamed layer the main camera does not draw.
                if (layer < 0 && !on && name.Length == 0) layer = i;
            }
            if (layer < 0)
            {
                // Second choice: any layer the main camera does not draw, named or not.
                for (int i = 8; i < 32; i++)
                    if ((main.cullingMask & (1 << i)) == 0) { layer = i; break; }
            }
            // Last resort 31, even if the main camera draws it; the log then says so.
            if (layer < 0) layer = 31;
            Plugin.Log?.LogInfo($"[Mirror] haze over the grade: layer {layer} " +
                $"({LayerMask.LayerToName(layer)}), the game camera {((main.cullingMask & (1 << layer)) == 0 ? "leaves it alone" : "DRAWS IT TOO")}, " +
                $"hdr {main.allowHDR}, msaa {main.allowMSAA}, depth {main.depthTextureMode}; layers: {line}");
            return layer;
        }

        private static void PreCull(Camera c)
        {
            Camera main = Utils.GetMainCamera();
            if (main == null) return;
            // Runs before every camera culls; for cameras other than the main one, while the haze
            // camera is on, renderers are enabled only when that camera is the haze camera, so
            // other cameras never draw the graded haze.
            if (c != main)
            {
                // While the haze camera runs, only it shows the haze.
                if (cam != null && cam.enabled)
                    foreach (Haze h in hazes)
                        if (h != null) h.Show(c == cam);
                return;
            }

            // Destroyed hazes compare equal to null and are dropped here.
            hazes.RemoveAll(h => h == null);
            bool graded = MirrorRoom.Active != null && hazes.Count > 0;
            // While grading, the main camera sees no haze; the haze camera's own pre-cull turns
            // the renderers back on for itself.
            foreach (Haze h in hazes) h.Show(!graded);

            if (graded)
            {
                if (cam == null)
                {
                    GameObject g = new GameObject("PoV_MirrorHazeCamera");
                    UnityEngine.Object.DontDestroyOnLoad(g);
                    cam = g.AddComponent<Camera>();
                    cam.enabled = false;
                }
                int l = Layer(main);
                // CopyFrom takes position, projection and target from the main camera; the lines
                // after override what must differ.
                cam.CopyFrom(main);
                // Clears nothing, so the haze lands on top of the graded picture.
                cam.clearFlags = CameraClearFlags.Nothing;
                cam.cullingMask = 1 << l;
                // One depth above the main camera, so it renders after it.
                cam.depth = main.depth + 1f;
                cam.depthTextureMode = DepthTextureMode.None;
                cam.useOcclusionCulling = false;
                cam.renderingPath = RenderingPath.Forward;
                // The room's picture is already graded; HDR would grade it twice.
                cam.allowHDR = false;
                cam.allowMSAA = false;
                cam.targetTexture = main.targetTexture;
                cam.transform.SetPositionAndRotation(main.transform.position, main.transform.rotation);
                // CopyFrom copied the main camera's jitter too; the mist projects unjittered.
                cam.ResetProjectionMatrix();
                // A flipped room mirrors the main view, so the haze camera is mirrored too to line
                // up.
                if (MirrorRoom.Flipped) MirrorRoom.Mirror(cam);
                if (!cam.enabled) cam.enabled = true;
                Shader.SetGlobalFloat("_PoVSoftFlip", SoftFlip);
            }
            else if (cam != null && cam.enabled)
            {
                cam.enabled = false;
            }
            // While graded, each renderer moves to the chosen layer and gets soft depth; otherwise
            // it goes back to layer 0 with no softening.
            foreach (Haze h in hazes) h.DrawOver(graded, graded ? layer : 0);
        }
    }

    // A cloud, a tornado or a fog, replicated through its ZDO; the owner destroys it
    // when its life runs out.
    public sealed class Haze : MonoBehaviour
    {
        private ZNetView view;
        private Kind kind;
        /// <summary>
        /// radius0 is the spawn radius and radius1 the grown one, both read from the ZDO.
        /// </summary>
        private float radius0;
        private float radius1;
        /// <summary>
        /// Growth time in seconds; 0 means the haze is full size from the start.
        /// </summary>
        private float grow;
        private float life;
        private float born;
        private ZDOID boss;
        /// <summary>
        /// Spawn point; home and reach come from MirrorRules.HomeOf, or fall back to origin and 0.
        /// </summary>
        private Vector3 origin;
        private Vector3 home;
        private float reach;
        /// <summary>
        /// True until the first Update asks MirrorRules.Seen; an unseen haze neither draws, sounds
        /// nor holds.
        /// </summary>
        private bool seen = true;

        /// <summary>
        /// WanderSwing scales the wander offset in metres; WanderSlow and WanderFast bound its
        /// angular speeds in radians per second, periods of about 57 to 105 s.
        /// </summary>
        public static float WanderSwing = 7f;
        public static float WanderSlow = 0.06f;
        public static float WanderFast = 0.11f;

        // Where it is while it wanders: a slow swing around where it was put, kept within
        // its home's reach and dropped to the ground.
        private Vector3 Wander()
        {
            // Seeded from the ZDO id, so every client computes the same path for the same cloud
            // without syncing its position.
            uint s = view.GetZDO().m_uid.ID;
            // a and b are the top 24 bits of two hashes of the id divided by 2^24, so both fall in
            // [0, 1).
            float a = (float)((s * 2654435761u) >> 8) / 16777216f;
            float b = (float)(((s ^ 0x5BD1E995u) * 2246822519u) >> 8) / 16777216f;
            float w0 = Mathf.Lerp(WanderSlow, WanderFast, a);
            float w1 = Mathf.Lerp(WanderSlow, WanderFast, b);
            float p0 = b * Mathf.PI * 2f;
            float p1 = a * Mathf.PI * 2f;
            float t = Mathf.Max(0f, Age);
            // Subtracting the sine at t = 0 starts the cloud exactly at origin; each axis then
            // stays within twice WanderSwing, 14 m at the default.
            Vector3 p = origin + new Vector3(Mathf.Sin(w0 * t + p0) - Mathf.Sin(p0), 0f,
                Mathf.Sin(w1 * t + p1) - Mathf.Sin(p1)) * WanderSwing;
            // With a home reach, the cloud keeps reach − 2.5 − radius0 from home, at least 1 m:
            // reach 30 and radius0 3.5 give 24 m; without one the limit is 28 m.
            float offRoad = reach > 0f ? Mathf.Max(1f, reach - 2.5f - radius0) : WanderSwing * 2f;
            Vector3 d = p - home;
            d.y = 0f;
            // Past the limit the point is pulled back onto the circle around home in the same
            // direction.
            if (d.magnitude > offRoad) p = home + d.normalized * offRoad;
            p.y = origin.y;
            // Dropped to ground height where the zone system knows it; otherwise it keeps the
            // origin's height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float gy)) p.y = gy;
            return p;
        }

        public float Age
        {
            get { return (float)(Now - born); }
        }

        public bool Seen
        {
            get { return seen; }
        }

        public Kind Kind
        {
            get { return kind; }
        }

        // How big it is this frame: from its first radius to the one it grows to, over
        // its growth time.
        public float Radius
        {
            get
            {
                if (grow <= 0f) return radius0;
                // Example: radius0 4, radius1 12, grow 6 s, age 3 s gives a smoothed 0.5 and a
                // radius of 8.
                return Mathf.Lerp(radius0, radius1, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Age / grow)));
            }
        }

        public float Growth
        {
            get
            {
                if (grow <= 0f) return 1f;
                return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Age / grow));
            }
        }

        // The tornado's foot as a share of its radius; it widens as it grows.
        public float FootK
        {
            // 0.3 of the radius at birth, 0.85 when fully grown.
            get { return Mathf.Lerp(0.3f, 0.85f, Growth); }
        }

        public float HoldRadius
        {
            // Only a tornado holds at its foot: with Radius 8 and Growth 0.5, FootK is 0.575 and
            // the hold radius 4.6.
            get { return kind == Kind.Storm ? Radius * FootK : Radius; }
        }

        public float Left
        {
            // Goes negative once life is spent; the owner destroys the haze at 0 or below.
            get { return life - Age; }
        }

        public ZDOID Boss
        {
            get { return boss; }
        }

        public Vector3 Centre
        {
            get { return transform.position; }
        }

        // ---- visuals ----

        private ParticleSystem ps;
        /// <summary>
        /// skin is the particle renderer; null when Build bailed, which every visual step checks.
        /// </summary>
        private ParticleSystemRenderer skin;
        /// <summary>
        /// One slot per particle, rewritten every frame and handed whole to the particle system.
        /// </summary>
        private ParticleSystem.Particle[] buf;
        /// <summary>
        /// Four fixed fractions per particle that decide its place, size, tone and motion.
        /// </summary>
        private Vector4[] seeds;
        private AudioSource loop;
        private Light lamp;
        /// <summary>
        /// Set before any early return, so a headless client or a missing shader tries Build only
        /// once and keeps a haze with no visuals.
        /// </summary>
        private bool built;

        internal void DrawOver(bool over, int layer)
        {
            // A haze without visuals has nothing to move between layers.
            if (skin == null) return;
            if (skin.gameObject.layer != layer) skin.gameObject.layer = layer;
            Material m = skin.sharedMaterial;
            if (m != null) m.SetFloat("_Soft", over ? SoftDepth : 0f);
        }

        internal void Show(bool on)
        {
            // An unseen haze is never drawn, whatever the camera asks.
            on &= seen;
            if (skin != null && skin.enabled != on) skin.enabled = on;
        }

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            // Joins All as soon as it exists, before Read has filled its settings.
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            Over.Remove(this);
            // The sound loop's object is destroyed along with the haze.
            if (loop != null) Destroy(loop.gameObject);
        }

        private void Start()
        {
            Read();
        }

        private void Read()
        {
            // Without a valid view the defaults stay.
            if (view == null || !view.IsValid()) return;
            ZDO z = view.GetZDO();
            // Missing fields fall back to a 3.5 m cloud living 20 s, born now.
            kind = (Kind)z.GetInt(KindKey, 0);
            radius0 = z.GetFloat(RadiusKey, 3.5f);
            radius1 = z.GetFloat(GrowToKey, radius0);
            grow = z.GetFloat(GrowKey, 0f);
            life = z.GetFloat(LifeKey, 20f);
            born = z.GetFloat(BornKey, (float)Now);
            boss = z.GetZDOID(BossKey);
            origin = z.GetVec3(OriginKey, transform.position);
            // Without a home from MirrorRules, the cloud's own origin is home and reach 0 selects
            // the fixed wander limit.
            if (!MirrorRules.HomeOf(z, out home, out reach))
            {
                home = origin;
                reach = 0f;
            }
        }

        // Sends it off in a straight line for the given seconds, after which it ends.
        public void Drift(Vector3 dir, float speed, float seconds)
        {
            if (view == null || !view.IsValid()) return;
            // Takes ownership so this client's writes stand and its Update destroys the haze when
            // the new life ends.
            if (!view.IsOwner()) view.ClaimOwnership();
            ZDO z = view.GetZDO();
            // Flattened to the ground plane; a straight-up or zero direction normalizes to zero
            // and the haze stays put.
            dir.y = 0f;
            z.Set(DriftDirKey, dir.normalized);
            z.Set(DriftSpeedKey, speed);
            z.Set(DriftAtKey, (float)Now);
            // Life becomes the current age plus seconds: at age 10 s, a 4 s drift sets life to 14
            // s.
            z.Set(LifeKey, (float)(Now - born) + seconds);
            life = z.GetFloat(LifeKey, life);
        }

        private void Place()
        {
            ZDO z = view.GetZDO();
            // -1 means it has never been sent off.
            float driftAt = z.GetFloat(DriftAtKey, -1f);
            Vector3 at = origin;
            if (driftAt >= 0f)
            {
                Vector3 d = z.GetVec3(DriftDirKey, Vector3.zero);
                // Measured from origin, not from the wandered point: speed 3 for 2 s puts it 6 m
                // from origin along the drift line.
                at = origin + d * (z.GetFloat(DriftSpeedKey, 0f) * (float)Math.Max(0d, Now - driftAt));
                float gy;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out gy)) at.y = gy;
            }
            else if (kind == Kind.Cloud)
            {
                at = Wander();
            }
            transform.position = at;
            // Picks up a life changed by another client's Drift.
            if (life != z.GetFloat(LifeKey, life)) life = z.GetFloat(LifeKey, life);
        }

        private void Build()
        {
            built = true;
            // A headless client builds no visuals but still places, holds and destroys.
            if (Env.Headless) return;
            Shader sh = Bundles.Shader("Assets/PT/Shaders/PoVMirrorMist.shader", "PoV/MirrorMist");
            // Without the mist shader the haze is invisible yet still holds.
            if (sh == null || !sh.isSupported) return;

            // Sized from the final radius, so particle count, light and sound fit the grown haze.
            float r = radius1;
            // Fog always 520; a tornado of r 28 gets 640·2^1.3 ≈ 1576 within 640 to 1600; a cloud
            // of r 7 gets about 158 within 48 to 200.
            int n = kind == Kind.Fog ? 520
                : kind == Kind.Storm ? Mathf.Clamp(Mathf.RoundToInt(640f * Mathf.Pow(r / 14f, 1.3f)), 640, 1600)
                : Mathf.Clamp(Mathf.RoundToInt(64f * Mathf.Pow(r / 3.5f, 1.3f)), 48, 200);

            GameObject go = new GameObject("smoke");
            go.transform.SetParent(transform, false);
            // Off while it is being made, so the particle system is set up before it wakes.
            go.SetActive(false);
            ps = go.AddComponent<ParticleSystem>();
            var mm = ps.main;
            // No looping, no emission and a near-endless lifetime: particles exist only through
            // SetParticles in Update.
            mm.loop = false;
            mm.playOnAwake = false;
            // World space, so the positions Update writes are world positions.
            mm.simulationSpace = ParticleSystemSimulationSpace.World;
            mm.maxParticles = n;
            mm.startSpeed = 0f;
            mm.startLifetime = 100000f;
            var em = ps.emission;
            em.enabled = false;

            skin = go.GetComponent<ParticleSystemRenderer>();
            skin.renderMode = ParticleSystemRenderMode.Billboard;
            // Back to front by distance.
            skin.sortMode = ParticleSystemSortMode.Distance;
            // Each haze has its own material, since DrawOver sets _Soft per haze.
            var blob = new Material(sh) { name = Id };
            blob.SetFloat("_Strength", kind == Kind.Fog ? 1.5f : 1.4f);
            skin.sharedMaterial = blob;
            skin.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            skin.receiveShadows = false;
            // Only hazes with a renderer are handed to Over.
            Over.Add(this);

            go.SetActive(true);

            // Each particle is placed every Update from its own fixed seed.
            buf = new ParticleSystem.Particle[n];
            seeds = new Vector4[n];
            // Seeded from the ZDO id so every client lays out the same particles; 1 when no id is
            // available.
            System.Random rng = new System.Random(view != null && view.IsValid() ? (int)(view.GetZDO().m_uid.ID & 0x7fffffff) : 1);
            for (int i = 0; i < n; i++) seeds[i] = new Vector4((float)rng.NextDouble(), (float)rng.NextDouble(), (float)rng.NextDouble(), (float)rng.NextDouble());

            // Clouds and tornadoes carry a light; fog has none.
            if (kind != Kind.Fog)
            {
                GameObject dg = new GameObject("dark");
                dg.transform.SetParent(transform, false);
                dg.transform.localPosition = Vector3.up * 1.5f;
                lamp = dg.AddComponent<Light>();
                lamp.type = LightType.Point;
                lamp.color = new Color(0.55f, 0.62f, 0.75f);
                lamp.intensity = 0f; // set per frame from the fade
                lamp.range = r * 1.5f;
                lamp.shadows = LightShadows.None;
            }

            // Each kind has its own loop; the loop may be null, and every use checks.
            loop = MirrorSound.Loop(kind == Kind.Storm ? MirrorSound.StormLoop : kind == Kind.Fog
                ? MirrorSound.Far : MirrorSound.HazeLoop, transform);
            if (loop != null)
            {
                // The cloud and the tornado are placed in the world; the fog fills the arena.
                loop.spatialBlend = kind == Kind.Fog ? 0f : 1f;
                loop.minDistance = 3f;
                loop.maxDistance = Mathf.Max(20f, r * 2.5f);
                loop.rolloffMode = AudioRolloffMode.Linear;
            }
        }

        // One frame of the haze: where it is, how it looks, and how loud and bright it is.
        private void Update()
        {
            if (view == null || !view.IsValid()) return;
            // Read again right before Build, so fields set after Start are used.
            if (!built)
            {
                Read();
                Build();
            }

            // Asked every frame, so a haze can vanish and return.
            seen = MirrorRules.Seen(view.GetZDO());
            Place();

            float age = Age;
            float r = Radius;
            // Fades in over the first 1.2 s and out over the last 1.5 s: at age 5 s with 0.75 s
            // left, fade is 0.5.
            float fade = Mathf.Clamp01(Left / 1.5f) * Mathf.Clamp01(age / 1.2f);
            // Only the owner destroys, through ZNetScene, which removes the haze on every client.
            if (view.IsOwner() && Left <= 0f)
            {
                ZNetScene.instance.Destroy(gameObject);
                return;
            }
            // Position and life run even without visuals; the particle work below needs buf.
            if (Env.Headless || buf == null) return;

            float t = Time.time;
            Vector3 c0 = transform.position;
            float ink = 0f; // how deep the player is in it
            if (kind == Kind.Fog)
            {
                // Thinned around a player standing inside it.
                fade *= InsideThin(c0, r, 0.15f);
            }
            else
            {
                // ink uses the hold footprint, so a tornado opens up only when the player is in
                // its foot.
                ink = InsideK(c0, HoldRadius);
            }
            if (kind == Kind.Storm) Tornado(c0, r, age, fade, t, ink);
            else
            {
                // Base spin in degrees per second; each particle turns at 0.7 to 1.3 times it,
                // either way by its fourth seed.
                float fockeyness = 5f;
                float lift = kind == Kind.Fog ? 9f : Mathf.Clamp(r * 0.9f, 2.6f, 6f);
                for (int i = 0; i < buf.Length; i++)
                {
                    Vector4 s = seeds[i];
                    // The square root spreads particles evenly over the disc; cloud particles stay
                    // within 0.96 of the radius.
                    float frac = Mathf.Sqrt(s.x) * (kind == Kind.Fog ? 1f : 0.96f);
                    float theta = s.y * 360f + t * fockeyness * (0.7f + s.z * 0.6f) * (s.w > 0.5f ? 1f : -1f);
                    // Height runs from 0.3 m up to lift, with a 0.25 m bob; lift is 9 m for fog
                    // and 0.9 r clamped to 2.6..6 m for clouds.
                    float y = 0.3f + s.z * lift + 0.25f * Mathf.Sin(t * (0.6f + s.w) + s.x * 9f);
                    Vector3 p = c0 + Quaternion.Euler(0f, theta, 0f) * Vector3.forward * (frac * r) + Vector3.up * y;
                    float size = kind == Kind.Fog ? 8f + s.w * 7f : 1.5f + s.w * 1.5f + r * 0.08f;
                    Color col = kind == Kind.Fog ? FogTone : Color.Lerp(Smoke, SmokeEdge, frac * frac);
                    // Alpha thins toward the cloud's edge, then scales by the fade in and out, by
                    // how far the player is inside and by nearness to the camera.
                    col.a = ((kind == Kind.Fog ? 0.8f : Mathf.Lerp(1f, 0.8f, frac))) * fade * InsideAlpha(ink, frac)
                        * NearFade(p);
                    buf[i].position = p;
                    buf[i].startColor = col;
                    buf[i].startSize = size;
                    buf[i].rotation = s.z * 360f + t * (8f + s.x * 14f) * (s.y > 0.5f ? 1f : -1f);
                    // A huge remaining lifetime keeps the system from retiring particles between
                    // frames.
                    buf[i].remainingLifetime = 50000f;
                    buf[i].startLifetime = 100000f;
                    buf[i].velocity = Vector3.zero;
                }
            }
            ps.SetParticles(buf, buf.Length);
            // Unseen hazes go dark and silent; their renderer is already off through Show.
            if (!seen) fade = 0f;
            if (lamp != null) { lamp.range = r * 1.6f; lamp.intensity = 0.35f * fade; }
            if (loop != null)
            {
                // A tornado's loop scales with size, r 10 at 1 and clamped to 0.6..1.6.
                loop.volume = (kind == Kind.Storm ? MirrorSound.StormLoop.Volume * Mathf.Clamp(r / 10f, 0.6f, 1.6f)
                    : kind == Kind.Fog ? MirrorSound.Far.Volume : MirrorSound.HazeLoop.Volume) * fade;
            }
        }

        // The tornado: a dark core of the first sixth of the particles around its foot,
        // and a spinning wall that widens as it grows and rises with height.
        private void Tornado(Vector3 c0, float r, float age, float fade, float t, float ink)
        {
            // Height of the funnel: 1.1 r, clamped to 5..24 m.
            float a = Mathf.Clamp(r * 1.1f, 5f, 24f);
            int ribbons = buf.Length / 6;
            float foot = FootK;
            for (int i = 0; i < buf.Length; i++)
            {
                Vector4 s = seeds[i];
                bool core = i < ribbons;
                // Core particles sit within 0.75 of the foot; wall particles run from the foot to
                // the full radius, biased to the foot by the square of s.z: r 10, foot 0.575, s.z
                // 0.5, s.x 0.5 gives 10·(0.575 + 0.425·0.25)·0.95 ≈ 6.47 m.
                float radius = core
                    ? r * foot * 0.75f * (0.35f + 0.65f * s.z) * Mathf.Sqrt(s.x)
                    : r * (foot + (1f - foot) * s.z * s.z) * (0.9f + 0.1f * s.x);
                // It spins slower as it grows.
                float spin = (core ? 150f : 115f) * (1.25f - 0.6f * s.z) * Mathf.Lerp(1f, 0.45f, Growth);
                float theta = s.y * 360f + t * spin;
                // s.z also sets height, so higher particles sit further out and the wall widens as
                // it rises.
                float rise = s.z * a + 0.4f * Mathf.Sin(t * 1.3f + s.w * 6f);
                Vector3 p = c0 + Quaternion.Euler(0f, theta, 0f) * Vector3.forward * radius
                    + Vector3.up * rise;
                float size = core
                    ? (1.1f + r * 0.1f) + s.w * (0.9f + r * 0.04f)
                    : (1.3f + r * 0.1f) + s.w * (0.9f + r * 0.04f);
                Color col = core ? new Color(0.07f, 0.08f, 0.10f) : Color.Lerp(Smoke, SmokeEdge, s.z * 0.9f);
                // Wall particles pass their radius share as the rim, so inside the foot the wall
                // keeps more alpha than the core, which passes 0.
                col.a = (core ? 0.8f : Mathf.Lerp(0.55f, 0.3f, s.z)) * fade * InsideAlpha(ink, core ? 0f : radius / Mathf.Max(0.1f, r)) * NearFade(p);
                buf[i].position = p;
                buf[i].startColor = col;
                buf[i].startSize = size;
                buf[i].rotation = s.z * 360f - t * (30f + s.x * 40f);
                buf[i].remainingLifetime = 50000f;
                buf[i].startLifetime = 100000f;
                buf[i].velocity = Vector3.zero;
            }
        }

        // Whether it holds a player standing at `at`: a seen cloud or tornado, past its
        // first moments and not in its last, within its hold radius and height.
        public bool Holds(Vector3 at)
        {
            // Also requires being within 6 m of the haze's height, so passing well above or below
            // holds no one.
            return seen && kind != Kind.Fog && Age > 0.6f && Left > 0.3f
                && Utils.DistanceXZ(at, transform.position) < HoldRadius
                && Mathf.Abs(at.y - transform.position.y) < 6f;
        }
    }

    // ---- the kill, on whoever fires it ----

    public sealed class SE_MirrorHaze : StatusEffect
    {
        /// <summary>
        /// Set to Dread each frame by Tick.
        /// </summary>
        public float Slow;

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Multiplier 1 − 0.95·Slow^1.5, floored at 0.04: Slow 0.5 gives about 0.66, Slow 1
            // gives 0.05.
            speed = speed * Mathf.Clamp(1f - 0.95f * Mathf.Pow(Mathf.Clamp01(Slow), 1.5f), 0.04f, 1f);
        }
    }

    [HarmonyPatch(typeof(Game), "Update")]
    private static class Tick
    {
        private static void Postfix()
        {
            Player pl = Player.m_localPlayer;
            // With no local player or on a headless client all hold values reset and the screen
            // hides; the status effect is left alone.
            if (pl == null || Env.Headless) { Dread = 0f; Fogged = 0f; Inside = false; Screen.Show(0f); return; }

            Haze cloud = null;
            if (All.Count > 0)
            {
                // The first haze that holds wins; it is also the one credited for the kill.
                foreach (Haze h in All)
                    if (h != null && h.Holds(pl.transform.position)) { cloud = h; break; }
            }
            Inside = cloud != null && !pl.IsDead();

            float dt = Time.deltaTime;
            if (pl.IsDead()) { Dread = 0f; }
            else if (Inside) { Dread = Mathf.Min(1f, Dread + dt / DeathSeconds); }
            else { Dread = Mathf.Max(0f, Dread - dt / RecoverSeconds); }

            // The effect is created only while Dread is above 0; otherwise an existing one is just
            // looked up so it can be cleared.
            SE_MirrorHaze ef = Dread > 0f ? Status(pl) : pl.GetSEMan()?.GetStatusEffect(statusHash) as SE_MirrorHaze;
            if (ef != null)
            {
                ef.Slow = Dread;
                // Removed the frame Dread returns to 0.
                if (Dread <= 0f) pl.GetSEMan().RemoveStatusEffect(statusHash, false);
            }

            // The fog veils the screen up to FogVeil while the player is in it, and lets go after.
            Fogged = !pl.IsDead() && All.Count > 0 && InFog(pl.transform.position)
                ? Mathf.Min(FogVeil, Fogged + dt / 3f)
                : Mathf.Max(0f, Fogged - dt / 2f);

            // The screen shows whichever is greater, the hold or the fog veil.
            Screen.Show(Mathf.Max(Dread, Fogged));

            // The message shows once per hold, once Dread passes 0.25.
            if (Inside && !told && Dread > 0.25f)
            {
                told = true;
                pl.Message(MessageHud.MessageType.Center, L.Id("enc.mirror.haze.held", "The haze is holding you"));
            }
            if (!Inside && Dread < 0.1f) told = false;

            // Reaching 1 while alive kills.
            if (Dread >= 1f && !pl.IsDead())
            {
                Killed++;
                HitData hit = new HitData { m_hitType = HitData.HitType.EnemyHit, m_blockable = false,
                    m_dodgeable = false, m_point = pl.GetCenterPoint() };
                // Spirit damage far beyond any health, unblockable and undodgeable.
                hit.m_damage.m_spirit = 1e7f;
                // The boss is credited as attacker only when its instance is still found in the
                // scene.
                GameObject atk = cloud != null && cloud.Boss != ZDOID.None && ZNetScene.instance != null
                    ? ZNetScene.instance.FindInstance(cloud.Boss) : null;
                Character c = atk != null ? atk.GetComponent<Character>() : null;
                if (c != null) hit.SetAttacker(c);
                MirrorSound.Play(MirrorSound.ShatterTail, pl.transform.position, 1f, 0.7f);
                pl.Damage(hit);
                // Reset so the kill fires only once.
                Dread = 0f;
            }
        }
    }

    // Standing in the cloud is to be held: a held player loses the jump and the dodge,
    // which the slow alone left them with.
    [HarmonyPatch(typeof(Character), "Jump")]
    private static class NoJump
    {
        private static bool Prefix(Character __instance)
        {
            // Only the local player is affected, and only while held; returning false skips the
            // game's jump.
            if (__instance != Player.m_localPlayer || !Inside) return true;
            Refused++;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "Dodge")]
    private static class NoDodge
    {
        private static bool Prefix(Player __instance)
        {
            // Same rule as the jump: only the local player's dodge, only while held.
            if (__instance != Player.m_localPlayer || !Inside) return true;
            Refused++;
            return false;
        }
    }

    // ---- the screen ----

    // A smoke over the screen that thickens with the hold: a full-screen veil drawn
    // with its own shader, or, without that shader, a closing ring and a dark lid.
    private static class Screen
    {
        private static Canvas canvas;
        private static RawImage ring;
        private static RawImage lid;
        private static RawImage veil;
        private static Texture2D tex;
        private static Material smoke;

        private static void Make()
        {
            GameObject host = new GameObject("PoV_MirrorHazeScreen");
            UnityEngine.Object.DontDestroyOnLoad(host);
            canvas = host.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // An overlay canvas that starts disabled; Show enables it only for a hold above 0.001.
            canvas.sortingOrder = 3;

            Shader sh = Bundles.Shader("Assets/PT/Shaders/PoVMirrorHazeScreen.shader", "PoV/MirrorHazeScreen");
            if (sh != null && sh.isSupported)
            {
                smoke = new Material(sh) { name = "PoV_MirrorHazeScreen" };
                // A random seed per session for the veil shader.
                smoke.SetFloat("_Seed", UnityEngine.Random.Range(0f, 50f));
                veil = Image(host, "veil", Texture2D.whiteTexture);
                veil.material = smoke;
                // Slightly larger than the screen, so no edge of it shows.
                RectTransform vrt = veil.rectTransform;
                vrt.anchorMin = Vector2.zero; vrt.anchorMax = Vector2.one;
                // Stretched to the screen and 8 px larger, so no edge shows.
                vrt.sizeDelta = new Vector2(8f, 8f);

                canvas.enabled = false;
                return;
            }

            Plugin.Log?.LogWarning("[Mirror] haze screen: no PoV/MirrorHazeScreen in the bundle - the plain ring");
            // Fallback ring: alpha 0 within 0.22 of the texture's half-width from its centre,
            // rising to 1 past 0.88.
            tex = new Texture2D(256, 256, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            Color32[] px = new Color32[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float u = (x - 127.5f) / 127.5f;
                    float v = (y - 127.5f) / 127.5f;
                    float d = Mathf.Sqrt(u * u + v * v);
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.22f, 0.88f, d));
                    px[y * 256 + x] = new Color32(2, 2, 4, (byte)(255 * a));
                }
            tex.SetPixels32(px);
            tex.Apply(false, true);

            ring = Image(host, "ring", tex);
            lid = Image(host, "lid", Texture2D.whiteTexture);
            // The lid starts fully transparent; Show darkens it only near the end.
            lid.color = new Color(0.01f, 0.01f, 0.015f, 0f);
            canvas.enabled = false;
        }

        private static RawImage Image(GameObject under, string name, Texture t)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(under.transform, false);
            RawImage im = go.AddComponent<RawImage>();
            im.texture = t;
            // Not a raycast target, so the overlay never blocks clicks.
            im.raycastTarget = false;
            RectTransform rt = im.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            return im;
        }

        public static void Show(float dread)
        {
            // At 0.001 or below the canvas is hidden, and nothing is built until a hold first
            // appears.
            if (dread <= 0.001f)
            {
                if (canvas != null) canvas.enabled = false;
                return;
            }
            if (canvas == null) Make();
            canvas.enabled = true;

            float w = UnityEngine.Screen.width;
            float h = UnityEngine.Screen.height;
            // The screen diagonal sizes the ring so it covers any aspect.
            float span = Mathf.Sqrt(w * w + h * h);

            // A zero height falls back to a 16:9 aspect.
            float aspect = h > 0 ? w / h : 1.78f;
            if (smoke != null)
            {
                // With the shader, the veil is driven by these two values alone and the ring and
                // lid are never made.
                smoke.SetFloat("_Hold", Mathf.Clamp01(dread));
                smoke.SetFloat("_Aspect", aspect);
                return;
            }

            float d = Mathf.Pow(Mathf.Clamp01(dread), 1.1f);
            // The ring shrinks from 4.8 diagonals to 0.46: at dread 0.5, d ≈ 0.467 and the ring is
            // about 2.77 diagonals wide.
            float ccw = span * Mathf.Lerp(4.8f, 0.46f, d);
            ring.rectTransform.sizeDelta = new Vector2(ccw, ccw);
            ring.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.85f, 1f, d));
            lid.rectTransform.sizeDelta = new Vector2(w + 8f, h + 8f);
            // The lid darkens only between dread 0.9 and 1, and goes fully opaque at 1.
            lid.color = new Color(0.01f, 0.01f, 0.015f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.9f, 1f, dread)));
        }
    }
}
