/*
 * Keeps a bank of per-cue recipes, which are ordered steps of prefab names with fallbacks, and
 * plays them on every machine. Play packs a cue into a routed RPC after Register has installed the
 * handler on the current ZRoutedRpc. Each receiver unpacks the cue into Show, which first runs any
 * listener for that cue and then, unless headless, spawns the first resolving prefab of each step.
 * Show throttles repeats of a cue near the same point and drops cues far from the camera. Area
 * sends a radius as a negative size. The Prewarm postfix warms the prefabs once the local player
 * spawns. Game and network start-up clear the registration so the handler is installed again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace PassiveTree.RangedGroup
{
    /// <summary>
    /// THE SOUND AND VISUAL BANK of the ranged cards.
    ///
    /// Every entry has a cue and a fallback: a step plays the first prefab that resolves.
    /// A cue is RPC'd once and every machine plays it, so prewarm is per machine, and a
    /// headless server skips the visual.
    /// </summary>
    public static class RangedFx
    {
        /// <summary>
        /// Count is not a cue: it sizes the per-cue arrays and bounds the check in Show. Values
        /// travel as ints, so the order must agree on every machine.
        /// </summary>
        public enum Cue
        {
            BarrageSnap = 0, BarrageVolley, EscapeTakeoff, EscapeLand, EscapeHit,
            ScatterMuzzle, ApShot, PitchSplash, PitchIgnite, PitchGone,
            ClusterSplit, BombletPop, FlashBurst, CookStart, CookEnd,
            CookBlow, HallowStart, HallowTick, HallowHeal, HallowEnd,
            BannerPlant, BannerPulse, BannerGone, SporePlant,
            Count,
        }

        /// <summary>
        /// One beat: a list of STEPS, each a list of prefabs with FALLBACKS. A step
        /// plays the first prefab that resolves, so content cannot break a pitch.
        /// </summary>
        private sealed class Recipe
        {
            /// <summary>
            /// Steps play in order; within a step the names are alternatives, tried until one
            /// resolves.
            /// </summary>
            public string[][] Steps;
            /// <summary>
            /// Applied only to prefabs whose names start with vfx_ or fx_.
            /// </summary>
            public Color? Tint;
            /// <summary>A broadcast cue: the size is metres, not a scale.</summary>
            public bool Area;
            /// <summary>Small on-casts: thinned, dimmed and shrunk.</summary>
            public bool Modest;
            /// <summary>
            /// Multiplied by the caller's size in Show; the modest path passes it to WaveFx.Shrink
            /// instead.
            /// </summary>
            public float Scale = 1f;
        }

        /// <summary>
        /// Recipes with empty Steps (CookStart, CookEnd, HallowEnd) make no effect of their own;
        /// Show returns before spawning anything for them, so only a listener reacts.
        /// </summary>
        private static readonly Dictionary<Cue, Recipe> recipes = new Dictionary<Cue, Recipe>
        {
            { Cue.BarrageSnap, new Recipe { Steps = new[] { new[] { "vfx_bow_fire" }, new[] { "sfx_bow_fire_silent", "sfx_bow_fire" } }, Scale = 0.5f } },
            { Cue.BarrageVolley, new Recipe { Steps = new[] { new[] { "vfx_bow_fire" }, new[] { "sfx_charred_archer_volley_release", "sfx_bow_fire" } }, Scale = 0.6f } },
            { Cue.EscapeTakeoff, new Recipe { Steps = new[] { new[] { "fx_perfectdodge" }, new[] { "sfx_dodge" }, new[] { "sfx_bow_fire" } } } },
            { Cue.EscapeLand, new Recipe { Steps = new[] { new[] { "fx_footstep_stone_land", "fx_footstep_grass_land" }, new[] { "sfx_land" } } } },
            { Cue.EscapeHit, new Recipe { Steps = new[] { new[] { "vfx_frostarrow_hit", "vfx_ice_hit" }, new[] { "sfx_ice_hit" } }, Scale = 0.6f } },
            { Cue.ScatterMuzzle, new Recipe { Steps = new[] { new[] { "vfx_arbalest_fire" }, new[] { "fx_clusterbombstaff_splinter_hit" }, new[] { "sfx_staff_grenade_impact_small" } }, Scale = 1.3f } },
            { Cue.ApShot, new Recipe { Steps = new[] { new[] { "vfx_arbalest_fire" } }, Scale = 0.7f } },
            // A broadcast cue: played through Area, sized to the landing.
            { Cue.PitchSplash, new Recipe { Steps = new[] { new[] { "vfx_BombBlob_explode_tar" }, new[] { "sfx_oozebomb_explode" } }, Area = true } },
            { Cue.PitchIgnite, new Recipe { Steps = new[] { new[] { "sfx_FireAddFuel" } } } },
            { Cue.PitchGone, new Recipe { Steps = new[] { new[] { "vfx_bush_leaf_puff" } }, Scale = 0.5f } },
            { Cue.ClusterSplit, new Recipe { Steps = new[] { new[] { "fx_clusterbombstaff_hit", "fx_clusterbombstaff_splinter_hit" }, new[] { "sfx_staff_grenade_cast" } }, Scale = 0.6f } },
            { Cue.BombletPop, new Recipe { Steps = new[] { new[] { "sfx_staff_grenade_impact_small" } } } },
            { Cue.FlashBurst, new Recipe { Steps = new[] { new[] { "fx_backstab" }, new[] { "vfx_HitSparks" }, new[] { "sfx_firework_explode" } }, Scale = 1.3f } },
            { Cue.CookStart, new Recipe { Steps = new string[0][] } },
            { Cue.CookEnd, new Recipe { Steps = new string[0][] } },
            { Cue.CookBlow, new Recipe { Steps = new[] { new[] { "vfx_player_hit" } } } },
            { Cue.HallowStart, new Recipe { Steps = new[] { new[] { "fx_lightningweapon_hit", "fx_chainlightning_hit" }, new[] { "sfx_runestone_activate" } }, Tint = RangedLook.Gold } },
            { Cue.HallowTick, new Recipe { Steps = new[] { new[] { "fx_lightningweapon_hit", "fx_chainlightning_hit" }, new[] { "sfx_weapons_lightning_impact" } }, Tint = RangedLook.Gold, Scale = 0.4f } },
            { Cue.HallowHeal, new Recipe { Steps = new[] { new[] { "vfx_HealthUpgrade" } }, Scale = 0.3f, Modest = true } },
            { Cue.HallowEnd, new Recipe { Steps = new string[0][] } },
            { Cue.BannerPlant, new Recipe { Steps = new[] { new[] { "vfx_Place_wood_pole" }, new[] { "sfx_build_hammer_wood" } } } },
            { Cue.BannerPulse, new Recipe { Steps = new[] { new[] { "fx_guardstone_shield", "vfx_StaffShield" }, new[] { "sfx_shieldgenerator_hit" } }, Tint = RangedLook.Gold, Scale = 0.4f } },
            { Cue.BannerGone, new Recipe { Steps = new[] { new[] { "vfx_Place_wood_pole" } } } },
            { Cue.SporePlant, new Recipe { Steps = new[] { new[] { "sfx_Poison_Start" } }, Scale = 0.6f } },
        };

        /// <summary>
        /// The time and place each cue last played on this machine, used by Show's repeat throttle;
        /// the time starts at zero.
        /// </summary>
        private static readonly float[] lastAt = new float[(int)Cue.Count];
        private static readonly Vector3[] lastPos = new Vector3[(int)Cue.Count];
        /// <summary>How often each cue has been shown on this machine.</summary>
        public static readonly int[] Shown = new int[(int)Cue.Count];

        /// <summary>A LISTENER may hang off a cue; it runs before the bank makes the noise.</summary>
        public static readonly Dictionary<Cue, Action<Vector3, Vector3, float, float, long>> Listeners
            = new Dictionary<Cue, Action<Vector3, Vector3, float, float, long>>();

        // ---------- network ----------
        private const string Rpc = "PT_RangedFx";
        /// <summary>
        /// The ZRoutedRpc instance the handler was installed on; a different or null value makes
        /// Register install it again.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// Counter behind NewId; it increases on every call.
        /// </summary>
        private static int lastId;

        /// <summary>Whether the look classes' static setup has run.</summary>
        private static bool looks;
        /// <summary>The player who sent the cue being handed to a listener right now,
        /// 0 outside a listener.</summary>
        public static long From;

        /// <summary>
        /// Forces the static constructors of the four look classes to run once, since the runtime
        /// otherwise runs them only when a class is first touched. This call comes before any RPC
        /// handler is installed.
        /// </summary>
        private static void Looks()
        {
            if (looks) return;
            looks = true;
            foreach (var t in new[] { typeof(PitchLook), typeof(CookLook), typeof(HallowLook), typeof(BannerLook) })
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
        }

        /// <summary>
        /// Mixes the local player's id with the counter. For example, player id 5 on the first call
        /// gives 5*31 + 1*1000003 = 1000158. Without a local player, only the counter part remains.
        /// </summary>
        public static long NewId()
        {
            return (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L) * 31L
                 + (lastId = lastId + 1) * 1000003L;
        }

        private static void Register()
        {
            Looks();
            // Skips installing the handler when there is no network or when it is already on this
            // instance.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, (sender, pkg) =>
            {
                try
                {
                    int cue = pkg.ReadInt();
                    var at = pkg.ReadVector3();
                    var dir = pkg.ReadVector3();
                    float size = pkg.ReadSingle();
                    float value = pkg.ReadSingle();
                    long who = pkg.ReadLong();
                    // The sender id is optional at the end of the package; a package that stops
                    // after who gives 0.
                    long from = pkg.GetPos() < pkg.Size() ? pkg.ReadLong() : 0L;
                    Show((Cue)cue, at, dir, size, value, who, from);
                }
                catch (Exception e) { LogOnce.Say("[RangedFx]", "message: " + e.Message, true); }
            });
            // Recorded only after Register succeeds.
            registered = ZRoutedRpc.instance;
        }

        /// <summary>Play a cue on every machine; locally only when there is no network.</summary>
        public static void Play(Cue cue, Vector3 at, Vector3 dir = default, float size = 1f, float value = 0f, long who = 0L)
        {
            // Registering here as well as on spawn means the first Play installs the handler on a
            // fresh network instance.
            Register();
            long from = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            // Offline there is nothing to route, so the cue is shown directly.
            if (ZRoutedRpc.instance == null)
            {
                Show(cue, at, dir, size, value, who, from);
                return;
            }
            var pkg = new ZPackage();
            pkg.Write((int)cue);
            pkg.Write(at);
            pkg.Write(dir);
            pkg.Write(size);
            pkg.Write(value);
            pkg.Write(who);
            pkg.Write(from);
            // Target 0 addresses everyone, and nothing else calls Show here, so this machine also
            // plays the cue through the same broadcast. Writes match the read order in Register.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
        }

        /// <summary>A broadcast cue sized in metres: the radius travels as a negative size.</summary>
        public static void Area(Cue cue, Vector3 at, float radius, float value = 0f, long who = 0L)
        {
            // Radius is floored at 0.1 and negated; for example, radius 4 sends size -4, and Show
            // reads it back as radius 4 with area true.
            Play(cue, at, Vector3.up, -Mathf.Max(0.1f, radius), value, who);
        }

        private static void Show(Cue cue, Vector3 at, Vector3 dir, float size, float value, long who, long from)
        {
            // The cue arrives as a raw int off the network, so out-of-range values are dropped
            // before they index the arrays.
            if ((int)cue < 0 || cue >= Cue.Count) return;

            // Listeners run on every machine, headless included, before the distance and repeat
            // checks, so those checks never skip them.
            if (Listeners.TryGetValue(cue, out var listener))
            {
                // From exposes the sender only while the listener runs; finally resets it even
                // when the listener throws.
                From = from;
                try { listener(at, dir, size, value, who); }
                catch (Exception e) { LogOnce.Say("[RangedFx]", cue + " listener: " + e.Message, true); }
                finally { From = 0L; }
            }

            // A headless server, or a cue with no recipe or no steps, stops after the listener.
            if (Env.Headless || !recipes.TryGetValue(cue, out var recipe) || recipe.Steps.Length == 0) return;

            var cam = GameCamera.instance;
            if (cam != null)
            {
                // Without a camera, the distance check is skipped and the cue always plays.
                float audible = Tunables.Of("fx.audible");
                if ((cam.transform.position - at).sqrMagnitude > audible * audible) return;
            }

            int i = (int)cue;
            // For example, with fx.repeat at 0.1, the same cue again within 0.1 s and less than 1
            // m from the last one is dropped; elsewhere it plays.
            if (Time.time - lastAt[i] < Tunables.Of("fx.repeat") && (lastPos[i] - at).sqrMagnitude < 1f) return;
            lastAt[i] = Time.time;
            lastPos[i] = at;
            // Counts only cues that passed both checks.
            Shown[i]++;

            // A zero or near-zero direction gives the identity rotation instead of an invalid look
            // rotation.
            var rot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;
            // A negative size marks an Area call; its magnitude is the radius in metres.
            bool area = size < 0f;
            float radius = -size;
            // Starts at -1 because it is incremented at the top of each step, so the first step is
            // 0.
            int step = -1;
            foreach (var choices in recipe.Steps)
            {
                step++;
                foreach (var name in choices)
                {
                    var prefab = WaveFx.Resolve(name);
                    if (prefab == null) continue;
                    var go = Fx.Local(prefab, at, rot, null);
                    // A spawn that returns null ends this step; the remaining fallbacks are not
                    // tried.
                    if (go == null) break;

                    // The name prefix decides whether the prefab is treated as sound, which picks
                    // volume scaling over transform scaling below.
                    bool sfx = name.StartsWith("sfx_", StringComparison.Ordinal);
                    if (recipe.Tint.HasValue && (name.StartsWith("vfx_", StringComparison.Ordinal) || name.StartsWith("fx_", StringComparison.Ordinal)))
                        VanillaLook.Recolour(go, recipe.Tint.Value, 1f);

                    // The modest treatment touches only visuals; sounds of a modest recipe fall
                    // through to the normal scaling branch.
                    if (recipe.Modest && !sfx)
                    {
                        try
                        {
                            VanillaLook.Thin(go, 0.3f, 0.4f);
                            VanillaLook.Dim(go, 0.4f);
                            WaveFx.Shrink(go, recipe.Scale);
                            VanillaLook.Cut(go, 0.25f, 0.35f);
                        }
                        catch (Exception e) { LogOnce.Say("[RangedFx]", "modest " + name + ": " + e.Message, true); }
                    }
                    else if (area && step == 0)
                    {
                        // Only the first step is fitted to the radius; later steps, such as
                        // PitchSplash's sound, take the scale branch with a size factor of 1.
                        try { AreaLook.Fit(go, radius, AreaLook.Natural(name), 0f); }
                        catch (Exception e) { LogOnce.Say("[RangedFx]", "area " + name + ": " + e.Message, true); }
                    }
                    else
                    {
                        // For example, BarrageSnap (Scale 0.5) at size 1 gives 0.5, and size 10 is
                        // clamped to 4, giving 2. A scale within 0.01 of 1 is left untouched.
                        float scale = recipe.Scale * (area ? 1f : Mathf.Clamp(size, 0.2f, 4f));
                        if (Mathf.Abs(scale - 1f) > 0.01f)
                        {
                            if (sfx)
                            {
                                // Sound is scaled by volume, kept between 0.1 and 1.5 times the
                                // prefab's own modifier.
                                foreach (var z in go.GetComponentsInChildren<ZSFX>(true))
                                    z.SetVolumeModifier(z.GetVolumeModifier() * Mathf.Clamp(scale, 0.1f, 1.5f));
                            }
                            else
                            {
                                // Hierarchy scaling lets the transform scale below resize the
                                // particles too.
                                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                                {
                                    var main = ps.main;
                                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                                }
                                go.transform.localScale *= scale;
                            }
                        }
                    }

                    // For sounds, a value above 0.01 becomes the pitch directly; 0 leaves the
                    // prefab's pitch alone.
                    if (value > 0.01f && sfx)
                        foreach (var source in go.GetComponentsInChildren<AudioSource>(true))
                            source.pitch = value;
                    // One prefab per step: after the first successful spawn, the remaining
                    // fallbacks are skipped.
                    break;
                }
            }
        }

        /// <summary>A short-lived point light. Nothing on a dedicated server.</summary>
        public static void Light(Vector3 at, Color c, float range, float intensity, float seconds)
        {
            // A headless server renders nothing, so no light object is made.
            if (Env.Headless) return;
            var go = new GameObject("PT_RangedLight");
            go.transform.position = at;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = c;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            // Destroyed after at least 0.05 s, so a zero or negative duration still gives a brief
            // flash.
            UnityEngine.Object.Destroy(go, Mathf.Max(0.05f, seconds));
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Prewarm
        {
            static void Postfix(Player __instance)
            {
                // Runs for every spawned player, so the handler is installed even on machines that
                // never warm anything.
                Register();
                // Warming is done once per local spawn, and only where something is drawn.
                if (__instance != Player.m_localPlayer || Env.Headless) return;
                try
                {
                    // Collects the first resolving prefab of every recipe step, mirroring what
                    // Show would spawn.
                    var warm = new List<GameObject>();
                    foreach (var recipe in recipes.Values)
                        foreach (var choices in recipe.Steps)
                            foreach (var name in choices)
                            {
                                var go = WaveFx.Resolve(name);
                                if (go != null) { warm.Add(go); break; }
                            }
                    // Also warms the effects RangedLook attaches and others played outside the
                    // recipes, all of which are optional.
                    foreach (var name in new[] { "vfx_Cold", "vfx_Poison", "vfx_Firework_Sparkler", "vfx_Smoked", "vfx_Tared", "vfx_Burning", "fx_HotGround", "fx_tar_bubbles" })
                    {
                        var go = WaveFx.Resolve(name);
                        if (go != null) warm.Add(go);
                    }
                    Fx.Prewarm(warm);
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning("[RangedFx] prewarm: " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class HookGame
        {
            /// <summary>
            /// Clearing the record makes the next Register install the handler again, even on the
            /// same instance.
            /// </summary>
            static void Postfix() { registered = null; }
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class HookNet
        {
            /// <summary>
            /// Same reset on network start-up, so a new session gets the handler on its own
            /// ZRoutedRpc.
            /// </summary>
            static void Postfix() { registered = null; }
        }
    }
}
