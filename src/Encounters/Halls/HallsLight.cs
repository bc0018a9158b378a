using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>
    /// The one brightness model for Halls. Lights are capped to a ceiling and enrolled in a per-frame correction,
    /// glowing effects are calmed, and rooms get an even grid of fill lights.
    /// </summary>
    public static class HallsLight
    {
        /// <summary>Intensity ceiling for corridor lights.</summary>
        public const float Ceiling = 1.3f;

        /// <summary>Intensity ceiling for lights under a layout root.</summary>
        public const float LayoutCeiling = 2.6f;

        /// <summary>
        /// How far a capped light's range may be stretched, at most, to make up for the intensity
        /// taken from it.
        /// </summary>
        public const float RangeBoost = 1.6f;

        /// <summary>Fraction of the crypt's night ambient the exposure floor is set to.</summary>
        public const float ExposureShare = 1.0f;

        public const float FogFloor = 0.15f;

        public const float FogDensityFloor = 0.03f;

        public const float BloomThreshold = 1.1f;

        public const float HaloSize = 1.6f;

        /// <summary>Intensity of each fill light.</summary>
        public const float FillIntensity = 0.75f;

        /// <summary>Spacing of the fill light grid.</summary>
        public const float FillCell = 12f;

        public const float VignetteMax = 0.15f;

        public const float ContrastMax = 1.03f;

        /// <summary>
        /// The exposure floor. Calibrate() replaces it from the crypt's EnvSetup when its night ambient is bright enough.
        /// </summary>
        public static float ExposureFloor = 0.314f;

        private static bool hooked;

        /// <summary>
        /// The light pass counts as on when the tunable is 0.5 or higher.
        /// </summary>
        public static bool Pass => Tunables.Of("halls.light-pass") >= 0.5f;

        /// <summary>Rec. 709 luma.</summary>
        public static float Lum(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

        /// <summary>
        /// Lift a color to a luminance floor, preserving hue. Where the channels run out of headroom the color is
        /// blended toward white to reach the floor.
        /// </summary>
        public static Color Lift(Color c, float floor)
        {
            float l = Lum(c);
            if (l >= floor)
                return c;
            // A near-black color has no hue to keep and would divide by almost zero, so it becomes
            // a grey at the floor.
            if (l < 0.0001f)
                return new Color(floor, floor, floor, 1f);
            // Scaling every channel by the same factor keeps the hue while raising luminance to
            // the floor. Example: a luminance of 0.1 with floor 0.3 gives k = 3.
            float k = floor / l;
            var r = new Color(c.r * k, c.g * k, c.b * k, 1f);
            float m = Mathf.Max(r.r, Mathf.Max(r.g, r.b));
            // If scaling pushes a channel past 1, it is normalised back to 1 and the shortfall is
            // made up by blending toward white. The max guard keeps the divisor nonzero when rl is
            // already near 1.
            if (m > 1f)
            {
                r = new Color(r.r / m, r.g / m, r.b / m, 1f);
                float rl = Lum(r);
                r = Color.Lerp(r, Color.white, Mathf.Clamp01((floor - rl) / Mathf.Max(1e-4f, 1f - rl)));
                r.a = 1f;
            }
            return r;
        }

        /// <summary>
        /// Sets the exposure floor from the crypt's EnvSetup.m_ambColorNight when it is bright enough.
        /// </summary>
        public static void Calibrate(EnvSetup crypt)
        {
            // A dim or missing night ambient leaves the existing floor in place, so the floor
            // never drops toward zero.
            if (crypt != null && Lum(crypt.m_ambColorNight) > 0.05f)
                ExposureFloor = Lum(crypt.m_ambColorNight) * ExposureShare;
        }

        internal static void Add(HallsLightCap c)
        {
            caps.Add(c);
            // The static hook is attached once and never removed; later enrolments only add to the
            // list.
            if (!hooked)
            {
                hooked = true;
                Camera.onPreCull += PreCull;
            }
        }

        internal static void Remove(HallsLightCap c) => caps.Remove(c);

        private static void PreCull(Camera cam)
        {
            // Camera.onPreCull fires for every camera, and the frame check keeps the correction to
            // one run per frame.
            if (Time.frameCount == frame) return; // once per frame, whatever the number of cameras
            frame = Time.frameCount;
            bool pass = Pass;
            // Walking backwards lets destroyed entries be removed in place without skipping any.
            for (int i = caps.Count - 1; i >= 0; i--)
            {
                var c = caps[i];
                if (c == null) { caps.RemoveAt(i); continue; }
                // One failing light must not stop the rest of the list from being corrected.
                try { c.Apply(pass); } catch { }
            }
        }

        /// <summary>
        /// Cap a light and enroll it in the per-frame correction. Returns it so a build site can
        /// route its lights through here.
        /// </summary>
        public static Light Cap(Light li, bool fill = false)
        {
            if (li == null) return null;
            var c = li.GetComponent<HallsLightCap>();
            // An existing cap keeps its Limit; only a new one gets a ceiling, picked from where
            // the light sits in the hierarchy at that moment.
            if (c == null)
            {
                c = li.gameObject.AddComponent<HallsLightCap>();
                c.Limit = OfLayout(li.transform) ? LayoutCeiling : Ceiling;
            }
            // Fill is only ever switched on here, never cleared.
            if (fill) c.Fill = true;
            return li;
        }

        /// <summary>
        /// Whether a light sits under a layout root. Props, traps, fills and wisps count as corridor.
        /// </summary>
        private static bool OfLayout(Transform t)
        {
            // The walk goes from the light upward, and the nearest matching ancestor decides. A
            // prop or prop-like group below a layout root therefore counts as corridor.
            for (var p = t; p != null; p = p.parent)
            {
                if (p.GetComponent<HallsProp>() != null) return false;
                string n = p.name;
                if (n.StartsWith("PT_Halls") && (n.Contains("Props") || n.Contains("Trap") || n.Contains("Fill") || n.Contains("Wisp"))) return false;
                if (n == "PT_HallsStart" || n == "PT_HallsLobby" || n.StartsWith("PT_HallsRoom") || n.StartsWith("PT_HallsBoss") || n.StartsWith("PT_HallsTreasury") || n == "PT_HallsLook") return true;
            }
            return false;
        }

        /// <summary>
        /// Cap every non-directional light under a root, disable its lens flares and stop large additive
        /// particles that are not the mod's own.
        /// </summary>
        public static void Tame(Transform root)
        {
            if (root == null) return;
            foreach (var li in root.GetComponentsInChildren<Light>(true))
            {
                if (li != null && li.type != LightType.Directional && li.GetComponent<HallsLightCap>() == null)
                    Cap(li, false);
            }
            foreach (var f in root.GetComponentsInChildren<LensFlare>(true))
                if (f != null) f.enabled = false;
            foreach (var src in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (src == null) continue;
                var pr = src.GetComponent<ParticleSystemRenderer>();
                if (pr == null || !pr.enabled) continue;
                var pm = pr.sharedMaterial;
                // Particles whose material name starts with "PT " are skipped, so the mod's own
                // effects are never stopped.
                if (pm != null && pm.name.StartsWith("PT ")) continue;
                string ps = pm != null && pm.shader != null ? pm.shader.name.ToLowerInvariant() : "";
                string pn = pm != null ? pm.name.ToLowerInvariant() : "";
                bool additive = ps.Contains("add") || ps.Contains("glow") || ps.Contains("flare") || pn.Contains("glow") || pn.Contains("flare") || pn.Contains("halo");
                // The apparent size is the largest start size times the x world scale. The 0.01
                // floor keeps a zero or negative scale from hiding large particles.
                float visual = src.main.startSize.constantMax * Mathf.Max(src.transform.lossyScale.x, 0.01f);
                if (additive && visual > 1.6f)
                {
                    src.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    pr.enabled = false;
                }
            }
        }

        /// <summary>
        /// Stop large additive particles, disable lens flares and scale down strongly emissive materials on a body.
        /// </summary>
        public static void Calm(GameObject body)
        {
            if (body == null) return;
            foreach (var src in body.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (src == null) continue;
                var pr = src.GetComponent<ParticleSystemRenderer>();
                var pm = pr != null ? pr.sharedMaterial : null;
                string ps = pm != null && pm.shader != null ? pm.shader.name.ToLowerInvariant() : "";
                bool additive = ps.Contains("add") || ps.Contains("glow") || ps.Contains("flare") || (pm != null && pm.name.ToLowerInvariant().Contains("glow"));
                float visual = src.main.startSize.constantMax * Mathf.Max(src.transform.lossyScale.x, 0.01f);
                // Bodies use a lower size threshold, 0.6, than rooms, which use 1.6, so more of
                // their glow is removed.
                if (additive && visual > 0.6f) { src.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); if (pr != null) pr.enabled = false; }
            }
            foreach (var f in body.GetComponentsInChildren<LensFlare>(true))
                if (f != null) f.enabled = false;
            foreach (var r in body.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                // The check reads shared materials so that bodies which are not hot get no
                // per-renderer material copies.
                Material[] mats = r.sharedMaterials;
                bool hot = false;
                foreach (var m in mats)
                    if (m != null && m.HasProperty("_EmissionColor") && Lum(m.GetColor("_EmissionColor")) > 0.4f) { hot = true; break; }
                if (!hot) continue;
                // r.materials gives this renderer its own instances, so dimming does not change
                // other objects that share the material.
                foreach (var m in r.materials)
                {
                    if (m == null || !m.HasProperty("_EmissionColor")) continue;
                    Color e = m.GetColor("_EmissionColor");
                    // Emission is scaled so its luminance ends near 0.35 at most. Example: a
                    // luminance of 2 is multiplied by 0.175, while 0.5 is multiplied by 0.35,
                    // giving about 0.175.
                    m.SetColor("_EmissionColor", e * (0.35f / Mathf.Max(1f, Lum(e))));
                }
            }
        }

        /// <summary>
        /// Place a grid of shadowless point fill lights over a room of the given size, tinted slightly toward the room's hue.
        /// </summary>
        public static GameObject Fill(Transform root, Vector3 size, Color tint)
        {
            // Rooms under 2 units wide or deep get no fill.
            if (root == null || size.x < 2f || size.z < 2f) return null;
            var go = new GameObject("PT_HallsFill");
            go.transform.SetParent(root, false);

            float w = size.x * 0.95f, d = size.z * 0.95f;
            // The grid is capped at 4 by 6 lights. Example: 40 by 60 gives w 38 and d 57, so
            // ceil(38/12) = 4 and ceil(57/12) = 5.
            int nx = Mathf.Clamp(Mathf.CeilToInt(w / FillCell), 1, 4);
            int nz = Mathf.Clamp(Mathf.CeilToInt(d / FillCell), 1, 6);
            float sx = w / nx, sz = d / nz;
            // The height sits 1.2 below the room top but is held between 2.6 and 5.
            float y = Mathf.Clamp(size.y - 1.2f, LayoutCeiling, 5f);
            float m = Mathf.Max(tint.r, Mathf.Max(tint.g, tint.b));
            // Normalising by the brightest channel keeps only the hue of the tint, so a dark tint
            // still colours the light.
            Color hue = m > 0.001f ? new Color(tint.r / m, tint.g / m, tint.b / m) : Color.white;
            Color warm = Color.Lerp(new Color(1f, 0.94f, 0.86f), hue, 0.25f);

            for (int i = 0; i < nx; i++)
            for (int k = 0; k < nz; k++)
            {
                var lgo = new GameObject("fill");
                lgo.transform.SetParent(go.transform, false);
                // The grid is centred on x. On z it starts at 2.5% of the depth, which assumes the
                // room extends forward from the root along z.
                lgo.transform.localPosition = new Vector3(-w / 2f + sx * (i + 0.5f), y, size.z * 0.025f + sz * (k + 0.5f));
                var light = lgo.AddComponent<Light>();
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                light.color = warm;
                // The range spans the larger cell times 1.3 plus the height, so neighbouring
                // lights overlap at floor level.
                light.range = Mathf.Max(sx, sz) * Ceiling + y;
                light.intensity = FillIntensity;
                light.renderMode = LightRenderMode.Auto;
                Cap(light, true);
            }
            return go;
        }

        private static readonly List<HallsLightCap> caps = new List<HallsLightCap>();
        private static int frame = -1;
    }

    /// <summary>
    /// Caps one light every frame. Intensity and range written by anything else are picked up as the new wanted
    /// values; while capped, the range is boosted to make up for the lost intensity.
    /// </summary>
    public sealed class HallsLightCap : MonoBehaviour
    {
        /// <summary>Fill lights are not capped, only switched on and off with the pass.</summary>
        public bool Fill;

        private Light li;
        private LightLod lod;
        private bool capped;

        private void Awake()
        {
            li = GetComponent<Light>();
            lod = GetComponent<LightLod>();
        }

        private void OnEnable() => HallsLight.Add(this);
        private void OnDisable() => HallsLight.Remove(this);

        /// <summary>The intensity ceiling for this light.</summary>
        public float Limit = HallsLight.Ceiling;
        private float want = -1f, baseRange = -1f;
        private float setI = -1f, setR = -1f;

        internal void Apply(bool pass)
        {
            if (li == null) return;
            if (Fill) { if (li.enabled != pass) li.enabled = pass; return; }

            // An intensity that differs from the last value written here was set by something
            // else, so it becomes the new wanted value. This keeps the cap from ratcheting its own
            // output down.
            if (!Mathf.Approximately(li.intensity, setI)) want = li.intensity;
            // The same holds for range, so the boosted range is never taken as the base and
            // compounded frame after frame.
            if (!Mathf.Approximately(li.range, setR)) baseRange = li.range;

            if (!pass || want <= Limit)
            {
                // Wanted values are restored only on the frame the light leaves the capped state,
                // so an uncapped light is otherwise left alone.
                if (capped)
                {
                    li.intensity = want;
                    // A LightLod owns range when it is present; only a bare light has its range restored here.
                    if (lod == null) li.range = baseRange;
                    capped = false;
                }
                // Record what is now on the light so the next frame can tell outside writes apart
                // from these.
                setI = li.intensity; setR = li.range;
                return;
            }

            li.intensity = Limit;
            // Range grows by the square root of how far the wanted intensity exceeds the limit,
            // capped at the 1.6 factor. Example: want 5.2 against Limit 1.3 is a ratio of 4, so
            // sqrt gives 2, clamped to 1.6, and a range of 10 becomes 16.
            if (lod == null) li.range = baseRange * Mathf.Min(1.6f, Mathf.Sqrt(want / Limit));
            setI = li.intensity; setR = li.range;
            capped = true;
        }
    }
}
