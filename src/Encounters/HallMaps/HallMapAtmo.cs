/*
 * Works out where the player is in a hall-map run (arena, placed cell or lobby) and sets fog,
 * ambient light and colour grading to match. Apply finds the current section, registers a cloned
 * EnvMan environment for it, and mixes in up to half of a neighbouring section near open passages.
 * The results ease into shared static fields. After every EnvMan.SetEnv, the Blend patch copies
 * fog and ambient into RenderSettings, while Post writes the grade into the camera's
 * post-processing profile. Release restores the saved profile, and Watch calls it once the run is
 * gone. The remaining public methods spawn lights, sky quads and particles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using HarmonyLib;
using UnityEngine.PostProcessing;
using Object = UnityEngine.Object;

namespace PassiveTree.Encounters.HallMaps;

public static class HallMapAtmo
{
    /// <summary>
    /// Ensure builds environment names as this prefix plus the theme key, with "-arena" added for
    /// the arena and "lobby-" plus the key for the lobby.
    /// </summary>
    public const string EnvPrefix = "PT_HMap_";
    private const float FogMax = 0.011f;
    private const float FogMin = 0.003f;
    private const float FogScale = 0.33f;
    /// <summary>
    /// Set from HallMapRun.On on every Apply. The Blend postfix does nothing while this is false.
    /// </summary>
    private static bool active;
    public static bool Active => active;
    /// <summary>
    /// Eased current values that the Blend postfix writes into RenderSettings after each
    /// environment change.
    /// </summary>
    private static Color fog, amb;
    private static float density;
    /// <summary>
    /// False until the first Apply after start or Release. That call uses k = 1, so fog and grade
    /// snap to the target instead of easing from stale values.
    /// </summary>
    private static bool hasBlend;
    /// <summary>
    /// Eased grade: temperature, tint and a saturation multiplier. sat starts at 1 so the original
    /// saturation stays unchanged until Apply moves it.
    /// </summary>
    private static float temp, tint, sat = 1f;
    /// <summary>последняя вычисленная смесь атмосфер, для отладки</summary>
    public static string Last = "";
    /// <summary>
    /// Taken from the PostProcessingBehaviour on CameraEffects and looked up lazily by Post and
    /// Probe. While it stays null, grading is skipped.
    /// </summary>
    private static PostProcessingProfile profile;
    /// <summary>
    /// saved means the original profile settings have been captured; this happens only once and is
    /// never redone, even after Release. posted means our settings are written and not yet
    /// restored.
    /// </summary>
    private static bool saved, posted;
    private static ColorGradingModel.Settings grade0;
    private static BloomModel.Settings bloom0;
    private static bool gradeOn0;
    /// <summary>
    /// Post raises the bloom threshold to at least this value; an original threshold that is
    /// already higher is kept.
    /// </summary>
    public const float BloomThreshold = 1.6f; // только очень яркий след всплеска

    /// <summary>
    /// Scales atmosphere density into a narrow fog range. For example, 0.02 gives 0.0066; 0.05
    /// gives 0.0165, clamped to 0.011; 0.005 gives 0.00165, raised to 0.003.
    /// </summary>
    private static float Thin(float d) => Mathf.Clamp(d * FogScale, FogMin, FogMax);

    private static string EnvName(Theme b, bool arena)
        => EnvPrefix + HallsDefs.ThemeKey(b) + (arena ? "-arena" : "");
    private static string LobbyEnv => "PT_HMap_lobby";

    /// <summary>
    /// Returns the name at once if EnvMan already knows the environment, so the CellAtmo from the
    /// first call for a name is kept and later values are ignored. Returns null when there is no
    /// EnvMan or neither prototype exists.
    /// </summary>
    private static string Ensure(string name, CellAtmo a)
    {
        EnvMan em = EnvMan.instance;
        if (em == null) return null;
        if (em.GetEnv(name) != null) return name;
        EnvSetup proto = em.GetEnv("Crypt") ?? em.GetEnv("Caves");
        if (proto == null) return null;
        // The clone starts from Crypt, or Caves if Crypt is missing, so any field not set below
        // keeps the prototype's value.
        EnvSetup x = proto.Clone();
        x.m_name = name;
        x.m_default = false;
        x.m_isWet = x.m_isCold = x.m_isColdAtNight = x.m_isFreezing = x.m_isFreezingAtNight = false;
        x.m_alwaysDark = true;
        // Uses the same lifted colours and the same Thin density as Apply's targets, so the
        // environment's own values equal the blend result at blend 0.
        Color rim = HallsLight.Lift(a.AmbientLit, HallsLight.ExposureFloor);
        Color mist = HallsLight.Lift(a.Fog, 0.15f);
        x.m_ambColorNight = x.m_ambColorDay = rim;
        x.m_fogColorNight = x.m_fogColorDay = x.m_fogColorMorning = x.m_fogColorEvening = mist;
        x.m_fogColorSunNight = x.m_fogColorSunDay = x.m_fogColorSunMorning = x.m_fogColorSunEvening = mist;
        float dens = Thin(a.FogDensity);
        x.m_fogDensityNight = x.m_fogDensityDay = x.m_fogDensityMorning = x.m_fogDensityEvening = dens;
        x.m_sunColorNight = x.m_sunColorDay = x.m_sunColorMorning = x.m_sunColorEvening = rim;
        // Sun light intensity is zero; the sun colour is the rim colour.
        x.m_lightIntensityNight = x.m_lightIntensityDay = 0f;
        x.m_windMin = x.m_windMax = 0f;
        x.m_rainCloudAlpha = 0f;
        x.m_psystems = new GameObject[0];
        x.m_envObject = null;
        x.m_musicDay = x.m_musicNight = x.m_musicMorning = x.m_musicEvening = "";
        // The ambient loop comes from the environment named by a.Loop. If that environment is
        // missing, or its loop is null, the prototype's loop is used.
        EnvSetup loop = em.GetEnv(a.Loop) ?? proto;
        x.m_ambientLoop = loop.m_ambientLoop ?? proto.m_ambientLoop;
        x.m_ambientVol = 0.5f;
        // Registers the clone so the next GetEnv(name) finds it and Ensure returns early from then
        // on.
        em.AppendEnvironment(x);
        return name;
    }

    /// <summary>
    /// Env is null when Ensure failed. Biome feeds Grade, whose default case covers null.
    /// </summary>
    private struct Region
    {
        public string Env;
        public CellAtmo Air;
        public string Name;
        public Theme? Biome;
    }

    /// <summary>
    /// Classifies a run-local point in priority order: the arena first, then a placed cell, then
    /// the lobby as the fallback. The lobby case also covers a run with no plan.
    /// </summary>
    private static Region Of(HallMapRun run, Vector3 local)
    {
        HallMapPlan plan = run.Plan;
        if (plan != null)
        {
            if (plan.InArena(local))
            {
                // The arena's atmosphere comes from the arena layout for ArenaBiome, not from any
                // cell.
                CellAtmo a = HallMapLayouts.Atmo(HallMapLayouts.Arena(plan.ArenaBiome), plan.ArenaBiome);
                return new Region
                {
                    Env = Ensure(EnvName(plan.ArenaBiome, true), a),
                    Air = a,
                    Name = "arena " + plan.ArenaBiome,
                    Biome = plan.ArenaBiome
                };
            }
            PlacedCell pc = plan.CellAt(local);
            if (pc != null)
            {
                CellAtmo a = HallMapLayouts.Atmo(HallMapLayouts.CellOf(pc), pc.Biome);
                return new Region
                {
                    Env = Ensure(EnvName(pc.Biome, false), a),
                    Air = a,
                    Name = pc.C + "," + pc.R + " " + pc.Biome,
                    Biome = pc.Biome
                };
            }
        }
        CellAtmo lobby = HallMapLayouts.Atmo(HallMapRun.LobbyLayout(run.Theme), run.Theme);
        return new Region
        {
            Env = Ensure(LobbyEnv + "-" + HallsDefs.ThemeKey(run.Theme), lobby),
            Air = lobby,
            Name = "lobby",
            Biome = run.Theme
        };
    }

    /// <summary>
    /// Picks the target atmosphere for a world position and eases the shared state toward it by one
    /// step. blend is the share of the neighbour and never exceeds 0.5, so the current section
    /// always weighs at least half.
    /// </summary>
    public static void Apply(HallMapRun run, EnvZone volume, Vector3 world)
    {
        Vector3 local = run.Local(world);
        Region here = Of(run, local);
        float blend = 0f;
        Region there = here;
        HallMapPlan plan = run.Plan;
        PlacedCell pc = plan?.CellAt(local);

        // у открытого проёма соседняя секция подмешивается до половины
        if (pc != null)
        {
            // The larger axis of the offset from the cell centre picks the side. For example, d =
            // (3, 0, 15) gives side N with into = 15.
            Vector3 d = local - pc.At;
            Side side;
            float into;
            if (Mathf.Abs(d.z) >= Mathf.Abs(d.x)) { side = d.z >= 0 ? Side.N : Side.S; into = Mathf.Abs(d.z); }
            else { side = d.x >= 0 ? Side.E : Side.W; into = Mathf.Abs(d.x); }
            // Mixing starts only past 12 units from the centre, toward an open side. blend is 0 at
            // into 12, 0.25 at into 16 (SmoothStep of 0.5) and 0.5 from into 20. The probe offset
            // scale is 26 - into, e.g. 11 at into 15.
            if (pc.Ctx.IsOpen(side) && into > 12f)
            {
                there = Of(run, local + HallMapPlan.Delta(side) * (20f - into + 6f));
                blend = 0.5f * Mathf.SmoothStep(0f, 1f, (into - 12f) / 8f);
            }
        }
        else if (plan != null && plan.InLobby(local) && plan.Entry != null)
        {
            // In the lobby, mixing with the entry cell starts at d.z = -8 and reaches 0.5 at d.z =
            // 0. For example, d.z = -4 gives 0.25.
            Vector3 d = local - HallMapPlan.Lobby;
            if (d.z > -8f)
            {
                // The probe sits 12 units south of the entry cell's centre.
                there = Of(run, plan.Entry.At + new Vector3(0, 0, -12f));
                blend = 0.5f * Mathf.SmoothStep(0f, 1f, (d.z + 8f) / 8f);
            }
        }
        else if (plan != null && plan.InArena(local))
        {
            // In the arena, the mix fades in as d.z falls from 8 to 0 and holds at 0.5 below 0.
            // The probe is 6 units south of ArenaAt.
            Vector3 d = local - plan.ArenaAt;
            if (d.z < 8f)
            {
                there = Of(run, plan.ArenaAt + new Vector3(0, 0, -6f));
                blend = 0.5f * Mathf.SmoothStep(0f, 1f, (8f - d.z) / 8f);
            }
        }

        // Only the section's own environment is assigned, never the blended one. The volume is
        // left alone when Ensure returned null or the value is already the same.
        if (volume != null && here.Env != null && volume.m_environment != here.Env)
            volume.m_environment = here.Env;

        Color fogTo = Color.Lerp(HallsLight.Lift(here.Air.Fog, 0.15f),
                                 HallsLight.Lift(there.Air.Fog, 0.15f), blend);
        Color ambTo = Color.Lerp(HallsLight.Lift(here.Air.AmbientLit, HallsLight.ExposureFloor),
                                 HallsLight.Lift(there.Air.AmbientLit, HallsLight.ExposureFloor), blend);
        float densTo = Mathf.Lerp(Thin(here.Air.FogDensity), Thin(there.Air.FogDensity), blend);
        // Frame-rate-based easing factor. At 60 fps, 0.0167 * 3 + 0.1 is about 0.15 per call; the
        // first call after Release uses 1.
        float k = hasBlend ? Mathf.Clamp01(Time.deltaTime * 3f + 0.1f) : 1f;
        fog = Color.Lerp(fog, fogTo, k);
        amb = Color.Lerp(amb, ambTo, k);
        density = Mathf.Lerp(density, densTo, k);
        hasBlend = true;
        // active follows HallMapRun.On, but Post(true) below runs either way, so grading is
        // applied even when the fog overrides stay off.
        active = HallMapRun.On;

        (float t, float n, float s) SA = Grade(here.Biome);
        (float t, float n, float s) SB = Grade(there.Biome);
        // Each grade value is first mixed between the two biomes by blend, then eased with the
        // same k as the fog.
        temp = Mathf.Lerp(temp, Mathf.Lerp(SA.t, SB.t, blend), k);
        tint = Mathf.Lerp(tint, Mathf.Lerp(SA.n, SB.n, blend), k);
        sat = Mathf.Lerp(sat, Mathf.Lerp(SA.s, SB.s, blend), k);
        Post(true);

        // Debug summary that Probe appends, showing both section names with their weights.
        Last = $"{here.Name} {1f - blend:0.00} / {there.Name} {blend:0.00}, fog {density:0.000} {fog}, ambient {amb}, "
             + $"grade t{temp:0} n{tint:0} s{sat:0.00}";
    }

    /// <summary>теплее в углях, холоднее на севере</summary>
    private static (float t, float n, float s) Grade(Theme? b) => b switch
    {
        Theme.Ash => (22, 4, 1.12f),
        Theme.Plains => (16, 2, 1.10f),
        Theme.Meadows => (12, -2, 1.08f),
        Theme.Forest => (10, 0, 1.04f),
        Theme.Swamp => (2, -10, 1.00f),
        Theme.Mist => (-8, 12, 1.00f),
        Theme.Mountain => (-14, 0, 0.96f),
        Theme.North => (-24, 4, 0.84f),
        _ => (6, 0, 1.0f),
    };

    /// <summary>
    /// Pushes the eased grade into the camera profile when on is true, and restores the saved
    /// originals when it is false. Exceptions are logged through LogOnce, and flags set before the
    /// throw stay set.
    /// </summary>
    private static void Post(bool on)
    {
        try
        {
            // If CameraEffects or its behaviour is missing, this returns now and retries on the
            // next call.
            if (profile == null)
            {
                CameraEffects ce = CameraEffects.instance;
                PostProcessingBehaviour pb = ce != null ? ce.GetComponent<PostProcessingBehaviour>() : null;
                profile = pb != null ? pb.profile : null;
            }
            if (profile == null) return;
            if (!saved)
            {
                grade0 = profile.colorGrading.settings;
                gradeOn0 = profile.colorGrading.enabled;
                bloom0 = profile.bloom.settings;
                saved = true;
            }
            // Restores only when our settings were written, so repeated Release calls do nothing
            // after the first.
            if (!on)
            {
                if (posted)
                {
                    profile.colorGrading.settings = grade0;
                    profile.colorGrading.enabled = gradeOn0;
                    profile.bloom.settings = bloom0;
                    posted = false;
                }
                return;
            }
            // Bloom is rebuilt from the originals on every call so changes do not compound. An
            // original intensity of 1 always becomes 0.7, never 0.49 on a second call.
            BloomModel.Settings bloom = bloom0;
            bloom.bloom.threshold = Mathf.Max(bloom0.bloom.threshold, BloomThreshold);
            bloom.bloom.softKnee = Mathf.Min(bloom0.bloom.softKnee, 0.3f);
            bloom.bloom.intensity = bloom0.bloom.intensity * 0.7f;
            profile.bloom.settings = bloom;
            // Grading likewise starts from the saved settings. For North, an original saturation
            // of 1 becomes 0.84 while contrast stays as saved.
            ColorGradingModel.Settings g = grade0;
            g.basic.temperature = temp;
            g.basic.tint = tint;
            g.basic.saturation = grade0.basic.saturation * sat;
            g.basic.contrast = grade0.basic.contrast;
            profile.colorGrading.settings = g;
            profile.colorGrading.enabled = true;
            posted = true;
        }
        catch (Exception e)
        {
            LogOnce.Say("[Чертоги/карты]", "цветокоррекция: " + e.Message, true);
        }
    }

    /// <summary>
    /// Builds a debug line from the current environment, the EnvMan field m_forceEnv read through
    /// reflection, the live RenderSettings fog and ambient, the profile grading and Last. Any
    /// exception while reading the profile leaves grading empty.
    /// </summary>
    public static string Probe()
    {
        EnvMan em = EnvMan.instance;
        EnvSetup cur = em != null ? em.GetCurrentEnvironment() : null;
        string grading = "";
        try
        {
            if (profile == null)
            {
                CameraEffects ce = CameraEffects.instance;
                PostProcessingBehaviour pb = ce != null ? ce.GetComponent<PostProcessingBehaviour>() : null;
                profile = pb != null ? pb.profile : null;
            }
            if (profile != null)
            {
                ColorGradingModel.Settings s = profile.colorGrading.settings;
                grading = $"grading {(profile.colorGrading.enabled ? "on" : "off")} "
                        + $"t{s.basic.temperature:0} n{s.basic.tint:0} sat{s.basic.saturation:0.00} con{s.basic.contrast:0.00} "
                        + $"mixer r{s.channelMixer.red} g{s.channelMixer.green} b{s.channelMixer.blue}";
            }
        }
        catch { }
        return $"env {cur?.m_name} (forced {(em != null ? HarmonyLib.AccessTools.Field(typeof(EnvMan), "m_forceEnv").GetValue(em) : null)}), "
             + $"fog {RenderSettings.fogColor} {RenderSettings.fogDensity:0.0000} {RenderSettings.fogMode} on {RenderSettings.fog}, ambient {RenderSettings.ambientLight}, {grading}; blend: {Last}";
    }

    /// <summary>
    /// Clearing hasBlend makes the next Apply snap instead of easing, and Post(false) puts back the
    /// saved profile settings.
    /// </summary>
    public static void Release()
    {
        active = false;
        hasBlend = false;
        Post(false);
    }

    /// <summary>
    /// Keeps a point only while under the cap and more than 3 units (squared distance 9) from every
    /// kept point. Earlier candidates win, so the order of calls decides which spots survive.
    /// </summary>
    private static void AddSpot(Vector3 p, ref Spots a)
    {
        if (a.at.Count < a.cap && a.at.All(q => (q - p).sqrMagnitude > 9f))
            a.at.Add(p);
    }

    private struct Spots { public List<Vector3> at; public int cap; }

    public const float DustShare = 0.5f;

    /// <summary>
    /// One dust material shared by all dust systems, created on first use.
    /// </summary>
    private static Material dustMat;

    /// <summary>
    /// Places up to cap orange point lights and returns how many it placed. Parts below height 1.5
    /// whose prefab name matches ember, lava or broken come first, raised 0.6 with a minimum of
    /// 0.4. Sixteen perimeter points then fill any remaining room; for example, with 5 part spots
    /// and cap 16, 11 perimeter points can follow.
    /// </summary>
    public static int Embers(Transform root, Layout l, CellCtx ctx, int cap = 16)
    {
        Spots a = new Spots { at = new List<Vector3>(), cap = cap };
        foreach (var p in HallMapBuilder.PartsFor(l, ctx, false))
        {
            string n = p.Prefab.ToLowerInvariant();
            if (p.Pos.y >= 1.5f) continue;
            if (n.Contains("ember") || n.Contains("lavarock") || n.Contains("lava_") || n.Contains("broken"))
                AddSpot(new Vector3(p.Pos.x, Mathf.Max(0.4f, p.Pos.y + 0.6f), p.Pos.z), ref a);
        }
        // Four offsets on each of the four walls at ±14 give the sixteen perimeter candidates.
        foreach (float k in new float[] { -11f, -5f, 5f, 11f })
        {
            foreach (var (e, _) in new[] {
                (new Vector3(k, 0.4f, 14f), Side.N),
                (new Vector3(k, 0.4f, -14f), Side.S),
                (new Vector3(14f, 0.4f, k), Side.E),
                (new Vector3(-14f, 0.4f, k), Side.W) })
                AddSpot(e, ref a);
        }
        foreach (Vector3 at in a.at)
        {
            GameObject o = new GameObject("PT_HMapEmber");
            o.transform.SetParent(root, false);
            o.transform.localPosition = at;
            Light li = o.AddComponent<Light>();
            li.type = LightType.Point;
            li.color = new Color(1f, 0.32f, 0.12f);
            li.range = 5f;
            li.intensity = 0.7f;
            li.shadows = LightShadows.None;
            HallsLight.Cap(li, false);
        }
        return a.at.Count;
    }

    /// <summary>
    /// Materials keyed by sky kind and theme. An entry is rebuilt when the cached material has been
    /// destroyed and compares equal to null.
    /// </summary>
    private static readonly Dictionary<string, Material> skyMats = new Dictionary<string, Material>();

    /// <summary>
    /// Builds a colour-only sky: a roof quad 16 above the ceiling and four 16-high wall quads
    /// around the size rectangle between the ceiling and the roof. An empty a.Sky means "day" for
    /// Meadows and Plains and "dark" otherwise. Any value other than "day" or "none" gets the dark
    /// colours.
    /// </summary>
    public static void Sky(Transform root, Theme b, CellAtmo a, float ceiling, Vector2 size)
    {
        string sky = string.IsNullOrEmpty(a.Sky)
            ? (b == Theme.Meadows || b == Theme.Plains ? "day" : "dark")
            : a.Sky;
        if (sky == "none") return;
        Color col = sky == "day"
            ? (b == Theme.Plains ? new Color(0.66f, 0.78f, 0.92f) : new Color(0.58f, 0.74f, 0.95f))
            : (b == Theme.Ash ? new Color(0.06f, 0.02f, 0.015f) : new Color(0.015f, 0.015f, 0.02f));
        string key = sky + ":" + b;
        if (!skyMats.TryGetValue(key, out var mat) || mat == null)
            skyMats[key] = mat = HallsProp.Mat("PT hmap sky " + key, col);
        GameObject ss = GameObject.CreatePrimitive(PrimitiveType.Quad);
        ss.name = "PT_HMapSky";
        Object.Destroy(ss.GetComponent<Collider>());
        ss.transform.SetParent(root, false);
        ss.transform.localPosition = new Vector3(0f, ceiling + 16f, 0f);
        ss.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        ss.transform.localScale = new Vector3(size.x, size.y, 1f);
        Renderer sr = ss.GetComponent<MeshRenderer>();
        sr.sharedMaterial = mat;
        sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        sr.receiveShadows = false;
        foreach (var (e, s) in new[] {
            (new Vector3(0f, ceiling + 8f, size.y / 2f), new Vector3(size.x, 16f, 0.1f)),
            (new Vector3(0f, ceiling + 8f, -size.y / 2f), new Vector3(size.x, 16f, 0.1f)),
            (new Vector3(size.x / 2f, ceiling + 8f, 0f), new Vector3(size.y, 16f, 0.1f)),
            (new Vector3(-size.x / 2f, ceiling + 8f, 0f), new Vector3(size.y, 16f, 0.1f)) })
        {
            GameObject w = GameObject.CreatePrimitive(PrimitiveType.Quad);
            w.name = "PT_HMapSkyWall";
            Object.Destroy(w.GetComponent<Collider>());
            w.transform.SetParent(root, false);
            w.transform.localPosition = e;
            w.transform.localRotation = Quaternion.Euler(0f, e.x > 0f ? 90f : e.x < 0f ? -90f : 0f, 0f);
            w.transform.localScale = s;
            Renderer r = w.GetComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
    }

    /// <summary>
    /// Half-extents come from the layout meta "arena" as "x z", defaulting to 48 and 53. A value
    /// that fails to parse is written as 0 and then lifted to 20 by the clamp. For example, "60 80"
    /// gives 60 and 72.
    /// </summary>
    public static void ArenaLights(Transform root, CellAtmo a, Layout l, float ceiling)
    {
        float hx = 48f, hz = 53f;
        if (l != null && l.Meta.TryGetValue("arena", out string m))
        {
            string[] p = m.Split(' ');
            if (p.Length >= 2)
            {
                float.TryParse(p[0], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out hx);
                float.TryParse(p[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out hz);
            }
        }
        hx = Mathf.Clamp(hx, 20f, 70f);
        hz = Mathf.Clamp(hz, 20f, 72f);

        Color col = Color.Lerp(new Color(1f, 0.93f, 0.82f), a.Light, 0.4f);
        // Light height is 60% of the ceiling, held between 4 and 12. A ceiling of 10 gives 6; a
        // ceiling of 30 gives 12.
        float y = Mathf.Clamp(ceiling * 0.6f, 4f, 12f);
        // Four lights at ±0.25 hx, at 0.3 and 0.7 of hz. Each range is 55% of the larger
        // half-extent.
        foreach (var (jx, jz) in new[] { (-0.25f, 0.3f), (0.25f, 0.3f), (-0.25f, 0.7f), (0.25f, 0.7f) })
        {
            GameObject o = new GameObject("PT_HMapArenaFill");
            o.transform.SetParent(root, false);
            o.transform.localPosition = new Vector3(jx * hx, y, jz * hz);
            Light li = o.AddComponent<Light>();
            li.type = LightType.Point;
            li.shadows = LightShadows.None;
            li.color = col;
            li.range = Mathf.Max(hx, hz) * 0.55f;
            li.intensity = 1.1f;
            HallsLight.Cap(li, true);
        }
    }

    /// <summary>
    /// Always adds one fill light above the centre, at height size.y - 1.5 held between 3 and 12,
    /// with range 0.9 of the larger width. Particles are added only while HallsAtmosphere.On.
    /// </summary>
    public static void Dress(Transform root, CellAtmo a, Vector3 size, Vector3 centre, float fillI = 0.8f)
    {
        GameObject o = new GameObject("PT_HMapFill");
        o.transform.SetParent(root, false);
        o.transform.localPosition = centre
            + new Vector3(0f, Mathf.Clamp(size.y - 1.5f, 3f, 12f), 0f);
        Light l = o.AddComponent<Light>();
        l.type = LightType.Point;
        l.shadows = LightShadows.None;
        l.color = Color.Lerp(new Color(1f, 0.94f, 0.86f), a.Light, 0.35f);
        l.range = Mathf.Max(size.x, size.z) * 0.9f;
        l.intensity = fillI;
        HallsLight.Cap(l, true);
        if (!PassiveTree.Encounters.Halls.HallsAtmosphere.On) return;
        foreach (string effect in a.Particles)
        {
            if (string.IsNullOrEmpty(effect)) continue;
            Color dColor = new Color(0.8f, 0.75f, 0.7f, 0.35f);
            float dRate = 8f, dSize = 0.05f, dDrift = -0.04f;
            // Known names get a built dust system below. Any other name is spawned as a prefab; if
            // it does not spawn, it is skipped.
            switch (effect)
            {
                case "motes":
                    dColor = new Color(0.95f, 0.85f, 0.6f, 0.35f);
                    dRate = 8f; dSize = 0.05f; dDrift = -0.04f;
                    break;
                case "spores":
                    dColor = new Color(0.65f, 0.95f, 0.5f, 0.4f);
                    dRate = 10f; dSize = 0.06f; dDrift = 0.03f;
                    break;
                case "snow":
                    dColor = new Color(0.92f, 0.96f, 1f, 0.8f);
                    dRate = 26f; dSize = 0.07f; dDrift = -0.5f;
                    break;
                case "embers":
                    dColor = new Color(1f, 0.45f, 0.12f, 0.8f);
                    dRate = 12f; dSize = 0.05f; dDrift = 0.35f;
                    break;
                case "wisps":
                    dColor = new Color(0.55f, 0.85f, 1f, 0.5f);
                    dRate = 5f; dSize = 0.06f; dDrift = 0.04f;
                    break;
                default:
                    {
                        GameObject fx = Decor.Local(effect, root,
                            centre + new Vector3(0f, 1.5f, 0f), Quaternion.identity, Vector3.one);
                        if (fx == null) continue;
                        fx.name = "PT_HMapFx";
                        // Removing scripts from the spawned effect leaves its particle systems
                        // running alone, with their emission halved below.
                        foreach (var mb in fx.GetComponentsInChildren<MonoBehaviour>(true))
                            if (mb != null) Object.DestroyImmediate(mb);
                        foreach (var p in fx.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            var em = p.emission;
                            em.rateOverTimeMultiplier *= 0.5f;
                        }
                        continue;
                    }
            }
            GameObject go = new GameObject("PT_HMapDust");
            go.transform.SetParent(root, false);
            go.transform.localPosition = centre + new Vector3(0f, size.y * 0.55f, 0f);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.startLifetime = 9f;
            main.startSpeed = 0f;
            main.startSize = dSize;
            main.maxParticles = 400;
            main.startColor = dColor;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0f;
            var emit = ps.emission;
            // Emission grows with floor area, with the area factor held between 0.5 and 3. For
            // example, snow in a 20×20 room gives 0.5 × 26 × 0.5 = 6.5 per second; in a 40×40 room
            // it gives 26.
            emit.rateOverTime = 0.5f * dRate * Mathf.Clamp(size.x * size.z / 800f, 0.5f, 3f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The emission box is 2 units narrower than the room on each axis, and 80% of the
            // room's height, centred at 55% of that height.
            shape.scale = new Vector3(size.x - 2, size.y * 0.8f, size.z - 2);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);
            // Vertical speed varies ±0.03 around the drift, so snow falls at about 0.5 while
            // embers rise.
            vel.y = new ParticleSystem.MinMaxCurve(dDrift - 0.03f, dDrift + 0.03f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha fades in over the first 20% and out over the last 20% of the 9-second
            // lifetime, about 1.8 seconds each way.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f),
                    new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var r = go.GetComponent<ParticleSystemRenderer>();
            if (r != null)
            {
                if (dustMat == null) dustMat = HallsProp.Mat("PT hmap dust", Color.white);
                r.sharedMaterial = dustMat;
                r.renderMode = ParticleSystemRenderMode.Billboard;
            }
        }
    }

    /// <summary>после каждой смены окружения переписывает туман и фоновый свет смесью секций</summary>
    [HarmonyPatch(typeof(EnvMan), "SetEnv")]
    private static class Blend
    {
        /// <summary>
        /// Runs after SetEnv has written the environment's own values, and replaces them with the
        /// blend. It needs both an Apply since the last Release and an active run.
        /// </summary>
        private static void Postfix()
        {
            if (!active || !hasBlend) return;
            if (Player.m_localPlayer == null || HallMapRun.Mine == null)
            {
                // Without a local player or run, the overrides stop here, and Release restores
                // the colour grading.
                Release();
                return;
            }
            // The ambient colour also goes to the _AmbientColor shader global, so shaders reading
            // it see the blended value.
            RenderSettings.fogColor = fog;
            RenderSettings.fogDensity = density;
            RenderSettings.ambientLight = amb;
            Shader.SetGlobalColor("_AmbientColor", amb);
        }
    }

    /// <summary>раз в полсекунды снимает атмосферу, если карты уже нет</summary>
    [HarmonyPatch(typeof(Player), "Update")]
    private static class Watch
    {
        /// <summary>
        /// One shared timestamp across all players, but only the local player's Update reads or
        /// advances it.
        /// </summary>
        private static float next;

        private static void Postfix(Player __instance)
        {
            // Checks at most every 0.5 seconds, and only for the local player.
            if (__instance != Player.m_localPlayer || Time.time < next) return;
            next = Time.time + 0.5f;
            if (active && HallMapRun.Mine == null)
                Release();
        }
    }
}
