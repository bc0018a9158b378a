/*
 * Blends a red weather into whatever weather EnvMan.SetEnv is about to apply, through a Harmony
 * prefix that swaps the incoming EnvSetup for a mix. On each call a shared weight eases toward 1
 * while the local player is outdoors, no weather is forced, and the player is inside a mist zone
 * or a crimson dome; otherwise it eases toward 0, and entering a mist shows a banner. Once the
 * weight is above zero, the red EnvSetup is built on first use from an Ashlands weather and cached
 * per EnvMan, with its particle objects cloned and recoloured through Red and the two Tint
 * overloads. The private blend method and the forced-weather field are reached through delegates
 * bound once when the class initialises.
 */
using System;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// While the local player stands in a Blight Mist the sky turns corrupted red.
/// Only the player's own EnvMan runs the pass, so other players keep their own
/// weather.
///
/// The corrupted sky is built from the game's Ashlands weather: its colours,
/// fog and light are replaced with reds, and its particle sets (plus the rain
/// sets, tinted blood red) are copied and recoloured. The mix is
/// EnvMan.InterpolateEnvironment, the same blend the game uses between two of
/// its own weathers, so everything eases into the red together.
/// </summary>
public static class CorruptSky
{
    private const string EnvName = "PT_Corruption";
    /// <summary>
    /// Seconds for a full change: each SetEnv call moves the weight by dt / Fade.
    /// </summary>
    private const float Fade = 2.5f;

    /// <summary>
    /// Blend amount from 0 (game weather) to 1 (full red), shared by the prefix and the public
    /// Weight property.
    /// </summary>
    private static float weight;
    private static EnvSetup corrupt;
    private static EnvMan builtFor;
    public static float Weight => weight;

    public static string Name => L.Id("blight.mist.name", "Blight Mist");
    /// <summary>
    /// Starts far in the past so the very first entry is announced at once.
    /// </summary>
    private static float announced = -999f;
    private static bool wasInside;
    private static void Announce(bool inside)
    {
        // Shows the banner only on the step from outside to inside, and at most once every 3
        // seconds, so hovering at an edge does not spam it.
        if (inside && !wasInside && Time.time - announced > 3f
            && MessageHud.instance != null)
        {
            announced = Time.time;
            MessageHud.instance.ShowBiomeFoundMsg(Name, true);
        }
        wasInside = inside;
    }

    private static EnvSetup Build(EnvMan em)
    {
        // The cache is keyed on the EnvMan instance, so a new EnvMan gets a fresh build.
        if (corrupt != null && builtFor == em) return corrupt;
        builtFor = em;
        // If no basis is found, corrupt stays null, so the next call tries again; LogOnce keeps
        // the log quiet.
        corrupt = null;
        // Falls back to the storm variant when the ash-rain weather is not registered.
        var basis = em.GetEnv("Ashlands_ashrain") ?? em.GetEnv("Ashlands_storm");
        if (basis == null)
        {
            LogOnce.Say("corrupt-sky-base", "[Corruption] no Ashlands weather to build from");
            return null;
        }

        var c = basis.Clone();
        c.m_name = EnvName;
        c.m_default = false;
        // Cleared so the mix never makes the player wet or cold.
        c.m_isWet = false;
        c.m_isCold = c.m_isColdAtNight = c.m_isFreezing = c.m_isFreezingAtNight = false;
        c.m_ambColorDay = new Color(0.62f, 0.24f, 0.21f);
        c.m_ambColorNight = new Color(0.58f, 0.20f, 0.18f);
        c.m_fogColorDay = new Color(0.40f, 0.04f, 0.03f);
        c.m_fogColorMorning = c.m_fogColorEvening = new Color(0.42f, 0.07f, 0.05f);
        c.m_fogColorNight = new Color(0.34f, 0.07f, 0.06f);
        c.m_fogColorSunDay = new Color(0.88f, 0.14f, 0.06f);
        c.m_fogColorSunMorning = c.m_fogColorSunEvening = new Color(0.78f, 0.11f, 0.06f);
        c.m_fogColorSunNight = new Color(0.40f, 0.05f, 0.04f);
        c.m_fogDensityDay = 0.030f;
        c.m_fogDensityMorning = c.m_fogDensityEvening = 0.028f;
        c.m_fogDensityNight = 0.022f;
        c.m_sunColorDay = new Color(1.0f, 0.30f, 0.24f);
        c.m_sunColorMorning = c.m_sunColorEvening = new Color(0.92f, 0.24f, 0.18f);
        c.m_sunColorNight = new Color(0.95f, 0.30f, 0.25f);
        c.m_lightIntensityDay = 1.5f;
        c.m_lightIntensityNight = 1f;
        c.m_rainCloudAlpha = 1.2f;
        c.m_ambientOcclusionColor = new Color(0.16f, 0.00f, 0.02f);
        c.m_auroraIntensityDay = c.m_auroraIntensityNight
            = c.m_auroraIntensityMorning = c.m_auroraIntensityEvening = 0f;
        // Drops the basis weather's attached object so only the recoloured particle sets below
        // appear.
        c.m_envObject = null;
        // No music from the basis weather.
        c.m_musicDay = c.m_musicNight = c.m_musicMorning = c.m_musicEvening = "";

        // The basis weather's particle sets, darkened and tinted red.
        var sky = new System.Collections.Generic.List<GameObject>();
        if (basis.m_psystems != null)
        {
            foreach (var src in basis.m_psystems)
            {
                var copy = Recolored(src, false);
                if (copy != null) sky.Add(copy);
            }
        }
        // Plus the rain's particle sets, tinted blood red.
        var lightning = em.GetEnv("Rain") ?? em.GetEnv("ThunderStorm");
        if (lightning?.m_psystems != null)
            foreach (var src in lightning.m_psystems)
            {
                var copy = Recolored(src, true);
                if (copy != null) sky.Add(copy);
            }
        c.m_psystems = sky.ToArray();
        // The red particles show only outdoors.
        c.m_psystemsOutsideOnly = true;
        Plugin.Log?.LogInfo($"[Corruption] weather built: {sky.Count} particle sets");
        return corrupt = c;
    }

    private static GameObject Recolored(GameObject src, bool blood)
    {
        if (src == null) return null;
        // The clone sits under the same parent as the source.
        var copy = UnityEngine.Object.Instantiate(src, src.transform.parent);
        copy.name = "PT_Corrupt_" + src.name;
        foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Each copy starts with emission off and no live particles.
            var em = ps.emission; em.enabled = false; ps.Clear();
            var low = ps.name.ToLowerInvariant();
            // Distortion particles are left as they are.
            if (!low.Contains("distortion"))
            {
                // Picks a brightness factor by name: 0.55 for every rain particle; for basis
                // particles 0.32 for ash or smoke, 0.6 for mist or cloud, otherwise 1.
                float dark = blood ? 0.55f : low.Contains("ash") || low.Contains("smoke") ? 0.32f
                    : low.Contains("mist") || low.Contains("cloud") ? 0.6f : 1f;
                var main = ps.main;
                main.startColor = Tint(main.startColor, dark);
                var col = ps.colorOverLifetime;
                // Factor 1 changes only the hue here, so darkening comes from the start colour
                // alone.
                if (col.enabled) col.color = Tint(col.color, 1f);
                var r = ps.GetComponent<ParticleSystemRenderer>();
                if (r != null)
                {
                    // Material edits have to be on their own instances or the
                    // source (and the other weather) would change too.
                    var mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] == null) continue;
                        var m = new Material(mats[i]) { name = "PT_Corrupt_" + mats[i].name };
                        foreach (var prop in new[] { "_Color", "_TintColor", "_EmissionColor" })
                            if (m.HasProperty(prop)) m.SetColor(prop, Red(m.GetColor(prop), 1f));
                        mats[i] = m;
                    }
                    // sharedMaterials hands back an array copy, so the edited array must be
                    // assigned back to take effect.
                    r.sharedMaterials = mats;
                }
            }
        }
        // Mist emitters inside the copy are switched off.
        foreach (var mist in copy.GetComponentsInChildren<MistEmitter>(true))
            mist.enabled = false;
        return copy;
    }

    // Blood red at the colour's brightest channel, scaled by dark.
    private static Color Red(Color c, float dark)
    {
        // Example: (0.5, 0.8, 0.2) with dark 0.55 gives l = 0.44 and returns (0.44, 0.044, 0.0308)
        // with the original alpha.
        float l = Mathf.Max(c.r, c.g, c.b) * dark;
        return new Color(l, l * 0.10f, l * 0.07f, c.a);
    }

    private static Gradient Tint(Gradient g, float dark)
    {
        if (g == null) return null;
        // colorKeys is a copy, so edits here do not touch g; the result is a new Gradient with the
        // same mode and alpha keys.
        var keys = g.colorKeys;
        for (int i = 0; i < keys.Length; i++) keys[i].color = Red(keys[i].color, dark);
        var copy = new Gradient { mode = g.mode };
        copy.SetKeys(keys, g.alphaKeys);
        return copy;
    }

    private static ParticleSystem.MinMaxGradient Tint(ParticleSystem.MinMaxGradient g, float dark)
    {
        switch (g.mode)
        {
            case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Red(g.color, dark));
            case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Red(g.colorMin, dark), Red(g.colorMax, dark));
            case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(Tint(g.gradient, dark));
            case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Tint(g.gradientMin, dark), Tint(g.gradientMax, dark));
            // Modes not listed, such as random colour, pass through unchanged.
            default: return g;
        }
    }
    /// <summary>
    /// Reads EnvMan's private forced-weather name; while it is set, the red sky stays off.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnvMan, string> forceEnv
        = AccessTools.FieldRefAccess<EnvMan, string>("m_forceEnv");
    /// <summary>
    /// Bound once to the private blend method, so each call avoids reflection.
    /// </summary>
    private static readonly Func<EnvMan, EnvSetup, EnvSetup, float, EnvSetup> interpolate
        = AccessTools.MethodDelegate<Func<EnvMan, EnvSetup, EnvSetup, float, EnvSetup>>(
            AccessTools.Method(typeof(EnvMan), "InterpolateEnvironment",
                new[] { typeof(EnvSetup), typeof(EnvSetup), typeof(float) }));

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv))]
    private static class Mix
    {
        private static void Prefix(EnvMan __instance, ref EnvSetup env, float dt)
        {
            // Skipped on a headless host, which has no sky to draw.
            if (Env.Headless || env == null) return;
            var p = Player.m_localPlayer;
            bool own = p != null && !p.InInterior() && string.IsNullOrEmpty(forceEnv(__instance));
            bool inside = own && CorruptZones.Inside(p.transform.position);
            // A crimson runic dome reddens the sky above the player too.
            bool want = inside || (own && RunicDome.InCrimson(p.transform.position));
            // Example: with dt = 0.02, weight rises by 0.008 per call and takes 2.5 s of game time
            // to go from 0 to 1.
            weight = Mathf.MoveTowards(weight, want ? 1f : 0f, dt / Fade);
            // Called on every pass, including the early return below, so wasInside keeps track
            // even while the weight is zero.
            Announce(inside);
            // At zero weight the game's weather passes through untouched, and nothing is built
            // until the red is first needed.
            if (weight <= 0.001f) return;
            var red = Build(__instance);
            if (red == null) return;
            try
            {
                var mixed = interpolate(__instance, env, red, weight);
                // Keeps the game's weather name so code that looks up the current environment
                // still sees the real weather.
                mixed.m_name = env.m_name;
                // Particle sets cannot be blended, so they switch all at once when the weight
                // passes 0.5.
                mixed.m_psystems = weight >= 0.5f ? red.m_psystems : env.m_psystems;
                mixed.m_psystemsOutsideOnly = weight >= 0.5f ? red.m_psystemsOutsideOnly : env.m_psystemsOutsideOnly;
                env = mixed;
            }
            catch (Exception e) { LogOnce.Say("corrupt-sky", $"[Corruption] sky mix: {e.Message}"); }
        }
    }
}
