/*
 * Gives each halls floor and room subtype its own environment, post-processing tint, room lights
 * and drifting dust. Ensure clones the Crypt environment (or Caves if Crypt is missing) into named
 * variants for each floor set, each subtype, and with or without the light pass, and registers
 * them with EnvMan; the EnvMan.Awake patch calls it. Apply points a room zone at the right variant
 * name and, only when floor, subtype or light-pass state changes, layers that Look over the saved
 * post-processing baseline through Post. Release undoes both. A throttled Player.Update watcher
 * calls Release when the local player leaves the halls height or has no run, unless Hold is set,
 * and so does the local player's OnDestroy.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace PassiveTree.Encounters.Halls
{
    // Атмосфера этажа: свет, комнаты, пол.
    //
    // Своя среда на этаж и подтип комнаты. Клон готовой Crypt, мокрое/холод выключены,
    // всегда темно. Среда задаётся на зоне комнаты: какая комната, такая и среда.
    // Release снимает нашу форс-среду, если она стоит, и возвращает пост-обработку.
    //
    // Отдельного света для комнат нет: он передаётся в среду комнаты, и это единственный свет там.
    // Его не убавляет ни день, ни непогода.
    public static class HallsAtmosphere
    {
        /// <summary>
        /// The tunable is read on every access, so switching it takes effect at the next Apply or
        /// Dress call rather than only at startup.
        /// </summary>
        public static bool On => Tunables.Of("halls.atmosphere") >= 0.5f;
        /// <summary>
        /// Multiplies red, green and blue by k and forces alpha to 1, so a k below 1 darkens the
        /// colour without making it transparent.
        /// </summary>
        private static Color Hex(string h, float k = 1) { ColorUtility.TryParseHtmlString(h, out Color c); return new Color(c.r * k, c.g * k, c.b * k, 1f); }

        // Палитры по наборам этажей (HallsRooms.SetOf); выше последней — последняя.
        public static readonly Look[] Looks = {
            new Look { Floor=1, Name="timber cave",     Ambient=Hex("#3a3326",0.9f), Fog=Hex("#2a2419"), FogDensity=0.012f, LoopFrom="Crypt",        AmbientVol=0.55f, Bloom=0.2f,  Contrast=1.05f,Saturation=1.0f, Temperature=5f,  Tint=0f,  Vignette=0.18f, DustColor=new Color(0.9f,0.78f,0.55f,0.3f), DustRate=10,  DustSize=0.05f, DustFall=-0.06f, Fx=new string[0] },
            new Look { Floor=2, Name="old stone",      Ambient=Hex("#2c3324",0.85f),Fog=Hex("#1f261b"), FogDensity=0.016f, LoopFrom="SunkenCrypt", AmbientVol=0.55f, Bloom=0.3f,  Contrast=1.04f,Saturation=0.95f,Temperature=2f,  Tint=-6f, Vignette=0.2f,  DustColor=new Color(0.7f,0.95f,0.55f,0.35f), DustRate=9,   DustSize=0.05f, DustFall=-0.03f, Fx=new[]{"FireFlies"} },
            new Look { Floor=3, Name="black marble",   Ambient=Hex("#1e2230",0.8f), Fog=Hex("#141824"), FogDensity=0.008f, LoopFrom="Mistlands",   AmbientVol=0.45f, Bloom=0.35f, Contrast=1.08f,Saturation=0.9f, Temperature=-8f, Tint=2f,  Vignette=0.24f, DustColor=new Color(0.55f,0.85f,1f,0.5f),     DustRate=6,   DustSize=0.04f, DustFall=0.02f,  Fx=new[]{"FireFlies"} },
            new Look { Floor=4, Name="frozen halls",   Ambient=Hex("#243040",1f),   Fog=Hex("#2a3a4c"), FogDensity=0.020f, LoopFrom="SnowStorm",    AmbientVol=0.4f,  Bloom=0.25f, Contrast=1.04f,Saturation=0.85f,Temperature=-14f,Tint=0f,  Vignette=0.22f, DustColor=new Color(0.92f,0.96f,1f,0.8f),   DustRate=30,  DustSize=0.07f, DustFall=-0.5f,  Fx=new string[0] },
            new Look { Floor=5, Name="ember depths",   Ambient=Hex("#3a1a12",0.9f), Fog=Hex("#2a120c"), FogDensity=0.014f, LoopFrom="Ashlands_misty",AmbientVol=0.5f,  Bloom=0.4f,  Contrast=1.1f, Saturation=1.05f,Temperature=12f, Tint=2f,  Vignette=0.3f,  DustColor=new Color(1f,0.45f,0.12f,0.8f),  DustRate=14,  DustSize=0.05f, DustFall=0.35f,  Fx=new string[0] },
        };

        /// <summary>
        /// Ensure builds one environment per entry here, and KindOf only ever returns values from
        /// this list; any other kind string passed to Apply finds no environment and falls back to
        /// the floor's base one.
        /// </summary>
        public static readonly string[] Kinds = { "room", "lobby", "boss", "treasury", "blight", "monolith" };

        // Поправка по подтипу комнаты: лобби — светлее и спокойнее, зал босса — темнее,
        // туман и пыль гуще, сокровищница — теплее и чище, испорченная — своё болотное
        // настроение, монолит — реже туман и пыль поднимается
        public static Look Of(int floor, string kind)
        {
            // Every field is copied into a fresh Look so the subtype tweaks below, and the lifting
            // Ensure applies to the result, never change the shared palette in Looks; only the Fx
            // array reference is shared, and blight replaces it rather than editing it.
            Look l = Of(floor);
            Look x = new Look { Floor = l.Floor, Name = l.Name + " " + kind, Ambient = l.Ambient, Fog = l.Fog, FogDensity = l.FogDensity,
                LoopFrom = l.LoopFrom, AmbientVol = l.AmbientVol, Bloom = l.Bloom, Contrast = l.Contrast, Saturation = l.Saturation,
                Temperature = l.Temperature, Tint = l.Tint, Vignette = l.Vignette, DustColor = l.DustColor, DustRate = l.DustRate,
                DustSize = l.DustSize, DustFall = l.DustFall, Fx = l.Fx };
            // "room" and any unlisted kind match no case, so they return the plain floor palette
            // with only the name changed.
            switch (kind)
            {
                // On floor set 1 a lobby gets fog density 0.012 × 0.6 = 0.0072, bloom 0.2 − 0.1 =
                // 0.1 and dust rate 10 × 0.5 = 5. The added colour has zero alpha, so alpha stays
                // 1.
                case "lobby": x.Ambient += new Color(.1f,.1f,.1f,0); x.FogDensity *= .6f; x.Bloom = Mathf.Max(0,l.Bloom - .1f); x.DustRate = l.DustRate * .5f; break;
                // On floor set 3 a boss hall gets vignette 0.24 + 0.1 = 0.34 and dust rate 6 × 1.5
                // = 9.
                case "boss": x.Ambient -= new Color(.05f,.05f,.05f,0); x.FogDensity *= 1.3f; x.Vignette += .1f; x.DustRate = l.DustRate * 1.5f; break;
                // Bloom is raised to at least 0.5. On floor set 4 the temperature goes from −14 to
                // −10.
                case "treasury": x.Ambient += new Color(.05f,.05f,.05f,0); x.FogDensity *= .7f; x.Bloom = Mathf.Max(l.Bloom,.5f); x.Temperature = l.Temperature + 4; x.DustRate = l.DustRate * .5f; break;
                case "blight":
                    // Blight overrides most of the palette outright instead of adjusting it; the
                    // dust rate is still derived, e.g. floor set 4 gives 30 × 2 + 10 = 70.
                    x.Ambient=Hex("#1c2a1c",.7f); x.Fog=Hex("#12200f"); x.FogDensity=.03f; x.LoopFrom="SunkenCrypt";
                    x.Saturation=.8f; x.Vignette=.35f; x.Tint=-8f; x.DustColor=new Color(.6f,.95f,.45f,.5f); x.DustRate=l.DustRate*2+10; x.DustFall=-.02f; x.Fx=new string[0];
                    break;
                case "monolith":
                    // The bloom choice reads HallsLight.Pass when Of is called. A positive
                    // DustFall makes the dust rise, because Dress uses it as the particles'
                    // vertical speed.
                    x.FogDensity = l.FogDensity * .8f; x.Bloom = HallsLight.Pass ? l.Bloom : Mathf.Max(l.Bloom, .45f); x.DustFall = .06f;
                    break;
            }
            return x;
        }
        /// <summary>
        /// The set number is clamped to 1..Looks.Length before indexing, so a set of 7 uses the
        /// last palette (index 4) and a set of 0 or below uses the first.
        /// </summary>
        public static Look Of(int floor) => Looks[Mathf.Clamp(HallsRooms.SetOf(floor), 1, Looks.Length) - 1];

        // подтип комнаты для атмосферы: сначала по виду комнаты, потом по испытанию
        public static string KindOf(HallsRooms.Kind k, Trial t)
        {
            // The room kind wins over the trial, so a boss room holding a Blight trial still gets
            // "boss".
            switch (k)
            {
                case HallsRooms.Kind.Treasury: return "treasury";
                case HallsRooms.Kind.Boss: return "boss";
                case HallsRooms.Kind.Lobby: return "lobby";
            }
            if (t == Trial.Blight) return "blight";
            if (t == Trial.Monolith) return "monolith";
            return "room";
        }

        /// <summary>
        /// Every environment this code creates starts with this prefix, which is how IsOurs
        /// recognises them.
        /// </summary>
        public const string EnvPrefix = "PT_Halls_f";              // PT_Halls_f1 .. _f5
        /// <summary>
        /// Marks the variants built without the light pass; they keep the palette's unlifted
        /// ambient and fog.
        /// </summary>
        public const string RawSuffix = "~raw";
        // на этаж: базовая + "-подтип"; без прохода света — с RawSuffix
        public static string EnvName(int floor) => EnvPrefix + Mathf.Clamp(HallsRooms.SetOf(floor), 1, Looks.Length);
        /// <summary>
        /// Reads HallsLight.Pass at call time, so Apply selects the lifted or raw variant that
        /// matches the current lighting mode.
        /// </summary>
        public static string EnvName(int floor, string kind) => EnvName(floor, kind, HallsLight.Pass);
        /// <summary>
        /// For a floor whose set is 2: kind "boss" without the pass gives "PT_Halls_f2-boss~raw",
        /// while "room" or an empty kind with the pass gives just "PT_Halls_f2".
        /// </summary>
        public static string EnvName(int floor, string kind, bool pass) => EnvName(floor) + (kind == "room" || string.IsNullOrEmpty(kind) ? "" : "-" + kind) + (pass ? "" : RawSuffix);
        // уровень экспозиции этажа — одна константа на все его комнаты (резать или нет свет,
        // решается в HallsLight.Lift): лобби прибавляется 10%, остальные — base
        public static float FloorFor(string kind) => HallsLight.ExposureFloor * (kind == "lobby" ? 1.1f : 1f);
        /// <summary>
        /// Ordinal prefix test; a null name counts as not ours.
        /// </summary>
        public static bool IsOurs(string env) => env != null && env.StartsWith(EnvPrefix, StringComparison.Ordinal);
        /// <summary>
        /// The null-conditional covers a missing current environment, which then counts as not
        /// ours.
        /// </summary>
        public static bool Current => EnvMan.instance != null && IsOurs(EnvMan.instance.GetCurrentEnvironment()?.m_name);
        /// <summary>
        /// Holds the EnvMan instance the variants were built for, so a new EnvMan instance, as
        /// after its Awake, gets its own set.
        /// </summary>
        private static EnvMan builtFor;
        // Ensure регистрирует среды всех этажей и подтипов, с проходом света и без, ровно
        // один раз на экземпляр EnvMan; уже существующие среды не трогает.
        public static void Ensure(EnvMan em)
        {
            // The instance is recorded before any of the checks below, so later calls for the same
            // EnvMan return at once whatever the outcome.
            if (em == null || builtFor == em) return;
            builtFor = em;
            EnvSetup tmpl = em.GetEnv("Crypt") ?? em.GetEnv("Caves");
            if (tmpl == null) { Plugin.Log?.LogWarning("[Чертоги] нет среды Crypt для атмосферы"); return; }
            // The Crypt lookup is passed as is, even when the template above came from Caves.
            HallsLight.Calibrate(em.GetEnv("Crypt"));
            int n = 0;
            // Floors run to 7 but EnvName clamps the set to 1..5, so several floors can produce
            // the same names; the existence check below skips repeats. At most 5 × 6 × 2 = 60
            // distinct names result.
            for (int floor = 1; floor <= 7; floor++)
                foreach (string kind in Kinds)
                    foreach (bool pass in new[] { true, false })
                    {
                        Look l = Of(floor, kind);
                        string env = EnvName(floor, kind, pass);
                        // Lifting is done on the copy from Of. Fog density rises to at least 0.03,
                        // so floor set 1's 0.012 becomes 0.03 and blight's 0.03 stays.
                        if (pass) // с проходом света: поднимаем окружающий свет и туман до порога
                        {
                            l.Ambient = HallsLight.Lift(l.Ambient, FloorFor(kind));
                            l.Fog = HallsLight.Lift(l.Fog, 0.15f);
                            l.FogDensity = Mathf.Max(l.FogDensity, 0.03f); // дымка держит объём даже в самом ярком этаже
                        }
                        // The check comes after building the Look, so an environment that already
                        // exists under this name is left untouched.
                        if (em.GetEnv(env) != null) continue;
                        // Works on a clone so the template environment itself is never modified.
                        EnvSetup e = tmpl.Clone();
                        e.m_name = env;
                        e.m_default = false;
                        e.m_isWet = e.m_isCold = e.m_isColdAtNight = e.m_isFreezing = e.m_isFreezingAtNight = false;
                        e.m_alwaysDark = true;
                        // Day and night share one ambient colour, and sun colour equals ambient
                        // while light intensity is 0, so time of day leaves the room's light
                        // unchanged.
                        e.m_ambColorNight = e.m_ambColorDay = l.Ambient;
                        e.m_fogColorNight = e.m_fogColorDay = e.m_fogColorMorning = e.m_fogColorEvening = l.Fog;
                        e.m_fogColorSunNight = e.m_fogColorSunDay = e.m_fogColorSunMorning = e.m_fogColorSunEvening = l.Fog;
                        e.m_fogDensityNight = e.m_fogDensityDay = e.m_fogDensityMorning = e.m_fogDensityEvening = l.FogDensity;
                        e.m_sunColorNight = e.m_sunColorDay = e.m_sunColorMorning = e.m_sunColorEvening = l.Ambient;
                        e.m_lightIntensityNight = e.m_lightIntensityDay = 0f;
                        e.m_windMin = e.m_windMax = 0f;     // под землёй ветра не бывает
                        e.m_rainCloudAlpha = 0f;
                        e.m_psystems = new GameObject[0];   // без погодных частиц
                        e.m_envObject = null;               // декор — своими средствами
                        e.m_musicDay = e.m_musicNight = e.m_musicMorning = e.m_musicEvening = "";
                        // The sound loop comes from the LoopFrom environment. If that environment
                        // is missing, or has no loop of its own, the template's loop is used.
                        EnvSetup loop = em.GetEnv(l.LoopFrom) ?? tmpl;
                        e.m_ambientLoop = loop.m_ambientLoop ?? tmpl.m_ambientLoop;
                        e.m_ambientVol = l.AmbientVol;
                        em.AppendEnvironment(e); // name-сопоставление: e используется как есть (не Replace)
                        n++;
                    }
            // n counts only environments added in this call, not ones skipped as already present.
            Plugin.Log?.LogInfo($"[Чертоги] атмосфера: {n} сред этажей добавлены (порог освещённости {HallsLight.ExposureFloor:0.000})");
        }
        /// <summary>
        /// A mutable holder; callers may edit fields freely because Of always hands out a new copy.
        /// </summary>
        public sealed class Look
        {
            public int Floor; public string Name;
            public Color Ambient, Fog;
            public float FogDensity, AmbientVol;
            public string LoopFrom;
            // пост-обработка этажа
            public float Bloom, Contrast, Saturation, Temperature, Tint, Vignette;
            // пыль комнаты
            public Color DustColor; public float DustRate, DustSize, DustFall;
            // эффект-префаб: берётся первый из списка
            public string[] Fx;
        }
        /// <summary>
        /// Remembers the zone, then works out the environment name: the subtype variant, then the
        /// floor's base variant, then plain "Crypt" when the switch is off, EnvMan is absent, or
        /// neither variant exists.
        /// </summary>
        public static void Apply(HallsRun run, EnvZone volume, int floor, string kind = "room")
        {
            zone = volume;
            kind = kind ?? "room";
            // Floor 0 is the internal marker for "no halls look"; it makes the zone use "Crypt"
            // and Post restore the baseline.
            if (!On || EnvMan.instance == null) floor = 0;
            if (floor > 0)
            {
                Ensure(EnvMan.instance);
                if (EnvMan.instance.GetEnv(EnvName(floor, kind)) == null) // нет среды подтипа — базовая этажа, нет и её — без своей
                {
                    if (EnvMan.instance.GetEnv(EnvName(floor)) != null) kind = "room";
                    else floor = 0;
                }
            }
            string want = floor > 0 ? EnvName(floor, kind) : "Crypt";
            // The field is written only when it differs from the wanted name.
            if (volume != null && volume.m_environment != want) volume.m_environment = want;
            bool pass = HallsLight.Pass;
            // Post runs only when floor, kind or pass changes, so calling Apply repeatedly is
            // cheap. Because appliedKind starts as "", the first call always runs Post, and that
            // also captures the baseline.
            if (floor != applied || kind != appliedKind || pass != appliedPass) { applied = floor; appliedKind = kind; appliedPass = pass; Post(floor > 0 ? Of(floor, kind) : null); }
        }
        /// <summary>
        /// A forced environment is cleared only when the name is ours; post-processing is restored
        /// only if a floor look is in place.
        /// </summary>
        public static void Release()
        {
            EnvMan em = EnvMan.instance;
            if (em != null && IsOurs(em.m_forceEnv)) em.SetForceEnvironment("");
            if (applied != 0) { applied = 0; appliedKind = ""; Post(null); }
        }

        /// <summary>
        /// Cached after the first successful lookup; while no profile is found, each call searches
        /// again.
        /// </summary>
        private static PostProcessingProfile profile;
        /// <summary>
        /// The baseline is captured once, on the first Post that finds a profile, and every later
        /// restore returns to that snapshot.
        /// </summary>
        private static bool saved;
        private static BloomModel.Settings bloom0;
        private static ColorGradingModel.Settings grade0;
        private static VignetteModel.Settings vig0;
        private static bool bloomOn0, gradeOn0, vigOn0;
        private static PostProcessingProfile Profile()
        {
            if (profile != null) return profile;
            CameraEffects c = CameraEffects.instance;
            PostProcessingBehaviour b = c != null ? c.GetComponent<PostProcessingBehaviour>() : null;
            return profile = b != null ? b.profile : null;
        }
        // null — снять своё, вернуть сохранённое; иначе — штрихи этажа поверх
        private static void Post(Look l)
        {
            // Any exception is reported through LogOnce instead of propagating into Apply or
            // Release.
            try
            {
                PostProcessingProfile p = Profile();
                if (p == null) return;
                if (!saved)
                {
                    bloom0 = p.bloom.settings; grade0 = p.colorGrading.settings; vig0 = p.vignette.settings;
                    bloomOn0 = p.bloom.enabled; gradeOn0 = p.colorGrading.enabled; vigOn0 = p.vignette.enabled;
                    saved = true;
                }
                // A null Look means no halls look: the saved settings and enabled flags are copied
                // back as they were captured.
                if (l == null)
                {
                    p.bloom.settings = bloom0; p.colorGrading.settings = grade0; p.vignette.settings = vig0;
                    p.bloom.enabled = bloomOn0; p.colorGrading.enabled = gradeOn0; p.vignette.enabled = vigOn0;
                    return;
                }
                // с проходом света блум только поджимаем, а контраст и виньетку ограничиваем;
                // без него — блум, контраст и виньетка по этажу
                bool pass = HallsLight.Pass;
                // Each change starts from the saved baseline rather than the live settings, so
                // repeated calls never stack their tweaks.
                var b = bloom0;
                // With the pass, the threshold becomes at least 1.1, the soft knee at most 0.35,
                // and bloom keeps its original enabled flag. Without it, intensity is at least the
                // floor's Bloom, and bloom is enabled whenever that value is positive.
                if (pass) { b.bloom.threshold = Mathf.Max(bloom0.bloom.threshold, 1.1f); b.bloom.softKnee = Mathf.Min(bloom0.bloom.softKnee, 0.35f); p.bloom.enabled = bloomOn0; }
                else { b.bloom.intensity = Mathf.Max(b.bloom.intensity, l.Bloom); p.bloom.enabled = bloomOn0 || l.Bloom > 0f; }
                p.bloom.settings = b;
                var g = grade0;
                // Contrast multiplies the baseline. With the pass the factor is capped, so floor
                // set 5's 1.1 becomes 1.03.
                g.basic.contrast = grade0.basic.contrast * (pass ? Mathf.Min(l.Contrast, 1.03f) : l.Contrast);
                g.basic.saturation = grade0.basic.saturation * l.Saturation;
                // Temperature and tint are offsets added to the baseline, not replacements.
                g.basic.temperature = grade0.basic.temperature + l.Temperature;
                g.basic.tint = grade0.basic.tint + l.Tint;
                p.colorGrading.settings = g; p.colorGrading.enabled = true;
                var v = vig0;
                // A boss hall on floor set 3 asks for 0.34; with the pass that is capped to 0.15,
                // and the result is never below the baseline intensity.
                v.intensity = Mathf.Max(vig0.intensity, pass ? Mathf.Min(l.Vignette, 0.15f) : l.Vignette); v.smoothness = Mathf.Max(v.smoothness, 0.3f);
                p.vignette.settings = v; p.vignette.enabled = true;
            }
            catch (Exception e) { LogOnce.Say("[Чертоги]", "пост-обработка: " + e.Message, true); }
        }

        // --- Пыль комнаты + эффект-префаб ---
        static Material dustMat;
        /// <summary>
        /// Lights are placed before the switch and floor checks, using at least floor 1's palette,
        /// so rooms stay lit even when the atmosphere is off. Dust and the effect prefab are added
        /// only when it is on.
        /// </summary>
        public static void Dress(Transform root, int floor, Vector3 size, string kind = "room", Layout layout = null)
        {
            List<HallsSuite.Box> suite = HallsSuite.Chambers(layout);
            if (suite.Count > 0) // свет — на каждую камеру анфилады, иначе на всю комнату
                foreach (HallsSuite.Box c in suite)
                {
                    HallsSuite.Box cc = c;
                    GameObject s = new GameObject("PT_HallsChamberLight");
                    s.transform.SetParent(root, false);
                    s.transform.localRotation = Quaternion.Euler(0f, cc.Yaw, 0f);
                    // The origin moves from the chamber centre by half its depth along the
                    // chamber's own −z axis after the yaw, so Fill receives a point on that edge
                    // of the chamber.
                    s.transform.localPosition = cc.Centre - s.transform.localRotation * new Vector3(0f, 0f, cc.Size.z / 2f);
                    HallsLight.Fill(s.transform, cc.Size, Of(Mathf.Max(1, floor), kind ?? "room").Ambient);
                }
            else HallsLight.Fill(root, size, Of(Mathf.Max(1, floor), kind ?? "room").Ambient);
            if (!On || floor <= 0) return;
            Look l = Of(floor, kind);
            GameObject dust = new GameObject("PT_HallsDust");
            dust.transform.SetParent(root, false);
            // Places the emitter box at 60% of the room height and halfway along its depth.
            dust.transform.localPosition = new Vector3(0, size.y * 0.6f, size.z * 0.5f);
            ParticleSystem ps = dust.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true; main.startLifetime = 9f; main.startSpeed = 0f;
            main.startSize = l.DustSize; main.maxParticles = 600; main.startColor = l.DustColor;
            main.simulationSpace = ParticleSystemSimulationSpace.Local; main.gravityModifier = 0f;
            // The rate scales with floor area against 800 m²: a 20 × 40 room keeps DustRate, while
            // a 10 × 10 room gives 0.125, clamped up to 0.4.
            var em = ps.emission; em.rateOverTime = l.DustRate * Mathf.Clamp(size.x * size.z / 800f, 0.4f, 2.5f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The emitter box is inset 1 m from each side wall.
            shape.scale = new Vector3(size.x - 2f, size.y * 0.8f, size.z - 2f);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true; vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);
            // Vertical speed is DustFall ± 0.03, so the palette decides whether dust sinks or
            // rises.
            vel.y = new ParticleSystem.MinMaxCurve(l.DustFall - 0.03f, l.DustFall + 0.03f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);
            var noi = ps.noise;
            noi.enabled = true; noi.strength = 0.15f; noi.frequency = 0.3f;
            var col = ps.colorOverLifetime; col.enabled = true;
            Gradient g = new Gradient();
            // Alpha fades in over the first 20% of a particle's life and out over the last 20%, so
            // particles neither pop in nor vanish abruptly.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                      new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.2f), new GradientAlphaKey(1, 0.8f), new GradientAlphaKey(0, 1) });
            col.color = g;
            var prend = dust.GetComponent<ParticleSystemRenderer>();
            // A single dust material is created on first use and shared by every room.
            if (prend != null) { if (dustMat == null) dustMat = HallsProp.Mat("PT halls dust", Color.white); prend.sharedMaterial = dustMat; prend.renderMode = ParticleSystemRenderMode.Billboard; }
            // игровой префаб — только вид: все его скрипты снимаем
            if (l.Fx != null && l.Fx.Length > 0)
            {
                // Scale follows room width over 24, clamped to 0.8..2; a 12 m wide room gives 0.5,
                // raised to 0.8.
                GameObject go = Decor.Local(l.Fx[0], root, new Vector3(0, 1.5f, size.z * 0.5f), Quaternion.identity, Vector3.one * Mathf.Clamp(size.x / 24f, 0.8f, 2f));
                if (go != null)
                {
                    go.name = "PT_HallsFx";
                    // Destroys every MonoBehaviour on the prefab, including inactive children, so
                    // only its visual parts remain.
                    foreach (MonoBehaviour m in go.GetComponentsInChildren<MonoBehaviour>(true))
                        if (m != null) UnityEngine.Object.DestroyImmediate(m);
                }
            }
        }

        /// <summary>
        /// 0 means no floor look is applied; Apply and Release compare against it to decide whether
        /// Post runs.
        /// </summary>
        static int applied;
        static string appliedKind = "";

        static bool appliedPass = true;

        /// <summary>
        /// Builds the variants as soon as each EnvMan wakes. Low priority orders this postfix after
        /// those of default priority.
        /// </summary>
        [HarmonyPatch(typeof(EnvMan), "Awake")]
        static class OnEnv
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(EnvMan __instance)
            {
                // Errors are logged as warnings and not allowed to escape into EnvMan.Awake.
                try { HallsAtmosphere.Ensure(__instance); }
                catch (Exception e) { Plugin.Log?.LogWarning("[Чертоги] атмосфера: " + e.Message); }
            }
        }

        static EnvZone zone;
        /// <summary>
        /// The next Time.time at which the watcher may check again.
        /// </summary>
        static float next;
        public static bool Hold; // пока держится — Watch атмосферу не снимает
        /// <summary>
        /// True while a floor look is applied.
        /// </summary>
        public static bool PostApplied => applied > 0;
        [HarmonyPatch(typeof(Player), "Update")]
        static class Watch
        {
            static void Postfix(Player __instance)
            {
                // Only the local player is checked, at most every half second.
                if (__instance != Player.m_localPlayer || Time.time < next) return;
                next = Time.time + 0.5f;
                // The throttle timestamp is advanced before Hold is tested, so the half-second
                // spacing holds even while release is suppressed.
                if (Hold) return;
                // ниже чертогов или без своего забега — свои тона снимаем
                if (__instance.transform.position.y < 3000f || HallsRun.Mine == null) Release();
            }
        }
        /// <summary>
        /// A destroyed local player releases the environment and restores the post-processing
        /// baseline.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        static class Gone
        {
            static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) Release();
            }
        }
    }
}
