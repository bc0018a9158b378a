/*
 * Plays short forge-themed sound and ember effects for named cues and mirrors them on other peers.
 * Play counts a cue, shows it locally through Show, and sends the cue index, position, direction
 * and size over one routed RPC, whose handler calls Show on receiving peers. Show resolves each
 * recipe step to the first sound or effect the game can supply, throttles repeats per cue, and
 * adds a procedural ember burst with a fading point light. Cached lookups (the RPC registration,
 * hum clip and trail material) are cleared at each game start so they are rebuilt for the new
 * session.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The Forge-Master's feedback: one vocabulary of cues, each playing the game's own sounds and an
    /// ember burst, shown locally and relayed to the other peers through a single routed RPC.
    /// </summary>
    public static class ForgeMasterFx
    {
        /// <summary>
        /// At each game start, drops the cached RPC registration, hum lookup flag, hum clip and
        /// trail material so the next use looks them up again. The hum mixer group and HumName keep
        /// their old values until Hum runs again.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class Hook
        {
            static bool Prepare() => true;
            static void Postfix()
            {
                ForgeMasterFx.registered = null;
                ForgeMasterFx.humLooked = false;
                ForgeMasterFx.humClip = null;
                ForgeMasterFx.trailMat = null;
            }
        }

        /// <summary>On the local player's spawn: register the RPC and prewarm the first resolvable
        /// source of every recipe step and strike sound.</summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Join
        {
            /// <summary>
            /// Runs only for the local player. The RPC is registered before the headless check, so
            /// headless instances still receive cues.
            /// </summary>
            static bool Prepare() => true;
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                ForgeMasterFx.Register();
                if (Env.Headless) return;
                // Collects, for every recipe step and every strike sound list, only the first name
                // that resolves, which matches what Show and Sound would spawn. Sparks is wrapped
                // in a one-element array so it goes through the same loop.
                var all = new List<GameObject>();
                foreach (var r in ForgeMasterFx.recipes.Values)
                    foreach (var step in r.Steps)
                        foreach (var n in step)
                        {
                            var go = WaveFx.Resolve(n);
                            if (go != null) { all.Add(go); break; }
                        }
                foreach (var strike in new[] { ForgeMasterFx.LightWhoosh, ForgeMasterFx.HeavyWhoosh,
                                               ForgeMasterFx.LightRing, ForgeMasterFx.HeavyRing,
                                               new[] {ForgeMasterFx.Sparks} })
                {
                    foreach (var n in strike)
                    {
                        var go = WaveFx.Resolve(n);
                        if (go != null) { all.Add(go); break; }
                    }
                }
                Fx.Prewarm(all);
            }
        }

        /// <summary>
        /// The integer value of each cue is what travels over the RPC, so every peer needs the same
        /// order of members. Count is a sentinel that sizes the Played, lastAt and lastPos arrays.
        /// MendFull and Count have no recipe, so Show draws nothing for them, although Play still
        /// counts and sends them.
        /// </summary>
        public enum Cue
        {
            Animate,
            Release,
            Break,
            Order,
            SeriesHit,
            GuardForm,
            GuardCatch,
            RallyLaunch,
            RallyHit,
            RallyArrive,
            Mend,
            Temper,
            Quench,
            Mark,
            MendDone,
            Inherit,
            Kinship,
            MendFull,
            Count,
        }

        /// <summary>The three ember colours a recipe can pick.</summary>
        public static readonly Color Molten  = new Color(1f, 0.48f, 0.12f, 1f);
        /// <summary>
        /// Recipe.Ember picks among these three colours: 1 gives Molten, 2 gives Steel and 3 gives
        /// Cooling.
        /// </summary>
        public static readonly Color Steel   = new Color(0.55f, 0.72f, 1f, 1f);
        public static readonly Color Cooling = new Color(0.95f, 0.28f, 0.08f, 1f);

        /// <summary>
        /// Alternatives are tried in order, and Sound plays the first one that resolves.
        /// </summary>
        public static readonly string[] LightWhoosh = { "sfx_sword_swing", "sfx_knife_swing" };
        public static readonly string[] HeavyWhoosh = { "sfx_battleaxe_swing_wosh", "sfx_sledge_swing" };
        public static readonly string[] LightRing = { "sfx_metalbars_hit", "sfx_sword_hit" };
        public static readonly string[] HeavyRing = { "sfx_sledge_iron_hit", "sfx_metalbars_hit" };
        public const string Sparks = "vfx_HitSparks";

        /// <summary>
        /// Describes how one cue looks and sounds. Steps is a list of steps, and each step is a
        /// list of alternative names. Show plays at most one name per step: the first that
        /// resolves.
        /// </summary>
        private sealed class Recipe
        {
            public string[][] Steps = new string[0][]; // first live one each
            /// <summary>
            /// Volume is passed to each ZSFX volume modifier unless it is about 1. Scale multiplies
            /// the spawned instance, after the size clamp. A negative Repeat means the throttle gap
            /// comes from the "fx.repeat" tunable.
            /// </summary>
            public float Volume = 1f, Scale = 1f, Repeat = -1f;
            /// <summary>0 none; 1 molten; 2 steel-blue; 3 cooling-red.</summary>
            public int Ember = 1;
            /// <summary>
            /// Sparks is the ember burst count. Size is the base ember radius before the size
            /// clamp. Light multiplies the light's intensity and widens its range by its square
            /// root.
            /// </summary>
            public int Sparks = 8;
            public float Size = 0.1f;
            public float Light = 1f;
        }

        /// <summary>
        /// Recipes with no Steps, such as SeriesHit, Mend, Quench, Inherit and Kinship, show only
        /// embers. Every recipe here keeps the default Ember of 1, so all of them add a burst.
        /// </summary>
        static readonly Dictionary<Cue, Recipe> recipes = new Dictionary<Cue, Recipe>
        {
            [Cue.Animate]    = new Recipe { Steps = new[] { new[] { "sfx_build_hammer_metal" } },
                                            Volume = 0.5f, Sparks = 14, Size = 0.12f },
            [Cue.Release]    = new Recipe { Steps = new[] { new[] { "sfx_build_hammer_metal" } },
                                            Volume = 0.3f, Sparks = 6, Size = 0.07f },
            [Cue.Break]      = new Recipe { Steps = new[] { new[] { "sfx_metalbars_break", "sfx_clay_pot_break" } },
                                            Volume = 1f, Ember = 3, Sparks = 22, Size = 0.16f, Light = 1.6f },
            [Cue.Order]      = new Recipe { Steps = new[] { new[] { "fx_forge_hammer", "sfx_build_hammer_metal" } },
                                            Volume = 0.8f, Scale = 0.75f, Repeat = 0.8f, Sparks = 20, Size = 0.17f, Light = 1.8f },
            [Cue.SeriesHit]  = new Recipe { Repeat = 0.05f, Sparks = 5, Size = 0.06f },
            [Cue.GuardForm]  = new Recipe { Steps = new[] { new[] { "sfx_battleaxe_swing_wosh", "sfx_sledge_swing" } },
                                            Volume = 0.6f, Ember = 2, Sparks = 6, Size = 0.1f },
            [Cue.GuardCatch] = new Recipe { Steps = new[] { new[] { "sfx_metal_blocked" } },
                                            Volume = 0.6f, Repeat = 0.15f, Ember = 2, Sparks = 9, Size = 0.1f },
            [Cue.RallyLaunch]= new Recipe { Steps = new[] { new[] { "sfx_battleaxe_swing_wosh", "sfx_sledge_swing" } },
                                            Volume = 0.85f, Sparks = 5, Size = 0.07f, Light = 2.2f },
            [Cue.RallyHit]   = new Recipe { Steps = new[] { new[] { "sfx_sword_hit" } },
                                            Volume = 0.6f, Repeat = 0.05f, Sparks = 9, Size = 0.1f },
            [Cue.RallyArrive]= new Recipe { Steps = new[] { new[] { "sfx_perfectblock", "sfx_build_hammer_metal" },
                                                            new[] { "sfx_sword_swing" } },
                                            Volume = 0.45f, Sparks = 8, Size = 0.08f },
            [Cue.Mend]       = new Recipe { Repeat = 2.5f, Sparks = 8, Size = 0.08f, Light = 1.4f },
            [Cue.MendDone]   = new Recipe { Steps = new[] { new[] { "sfx_build_hammer_metal" } },
                                            Volume = 0.35f, Repeat = 2.5f, Sparks = 8, Size = 0.08f },
            [Cue.Temper]     = new Recipe { Steps = new[] { new[] { "fx_forge_hammer", "sfx_build_hammer_metal" } },
                                            Volume = 0.6f, Scale = 0.55f, Repeat = 2f, Sparks = 14, Size = 0.12f },
            [Cue.Quench]     = new Recipe { Repeat = 0.4f, Sparks = 6, Size = 0.07f },
            [Cue.Mark]       = new Recipe { Steps = new[] { new[] { "fx_forge_hammer", "sfx_build_hammer_metal" } },
                                            Volume = 0.5f, Scale = 0.65f, Repeat = 0.6f, Sparks = 16, Size = 0.14f, Light = 1.6f },
            [Cue.Inherit]    = new Recipe { Repeat = 0.3f, Sparks = 4, Size = 0.05f, Light = 0.6f },
            [Cue.Kinship]    = new Recipe { Repeat = 0.25f, Sparks = 8, Size = 0.1f },
        };

        /// <summary>The names a cue may play: each step's alternatives joined by '|', then the embers.</summary>
        public static System.Collections.Generic.IEnumerable<string> Expected(Cue c)
        {
            // Yields nothing for a cue without a recipe. Otherwise it yields one entry per step,
            // with alternatives joined by "|", then EmberName if embers are enabled. These can be
            // compared with the names Show records in Seen.
            if (!recipes.TryGetValue(c, out var r)) yield break;
            foreach (var step in r.Steps) yield return string.Join("|", step);
            if (r.Ember > 0) yield return EmberName;
        }

        // ── The ledger ────────────────────────────────────────────────────────────────────────────
        /// <summary>Tallies per cue and which names actually played.</summary>
        public static readonly Dictionary<Cue, System.Collections.Generic.List<string>> Seen =
            new Dictionary<Cue, System.Collections.Generic.List<string>>();
        /// <summary>
        /// Indexed by the cue's integer value. Only Play increments it, so cues that arrive over
        /// the RPC are counted in Received instead.
        /// </summary>
        public static readonly int[] Played = new int[(int)Cue.Count];

        /// <summary>How many cues arrived from other peers.</summary>
        public static int Received;

        // ── The one RPC ───────────────────────────────────────────────────────────────────────────
        const string FxRpc = "PT_ForgeFx";
        /// <summary>
        /// Holds the ZRoutedRpc instance the handler was registered on, so Register runs once per
        /// instance and again whenever the game creates a new one.
        /// </summary>
        static ZRoutedRpc registered;

        internal static void Register()
        {
            // With no routed RPC instance yet, this returns quietly. Play calls it again on every
            // cue, so registration happens once an instance exists.
            if (ZRoutedRpc.instance == null || ReferenceEquals(registered, ZRoutedRpc.instance)) return;
            ZRoutedRpc.instance.Register<int, Vector3, Vector3, float>(FxRpc, (sender, cue, at, dir, size) =>
            {
                // If the broadcast comes back to the sending peer, it is dropped here, because
                // Play has already shown it locally.
                if (sender == ZRoutedRpc.instance.m_id) return;
                Received++;
                // The cue integer from the network is cast without a check. Show rejects values
                // outside 0..Count-1.
                Show((Cue)cue, at, dir, size);
            });
            registered = ZRoutedRpc.instance;
        }

        /// <summary>Play a cue locally and broadcast it to every peer. `size` scales the effect with
        /// what was struck.</summary>
        public static void Play(Cue cue, Vector3 at, Vector3 dir = default(Vector3), float size = 1f)
        {
            // The range check guards against cue values that were cast from arbitrary integers.
            if ((int)cue >= 0 && (int)cue < (int)Cue.Count) Played[(int)cue]++;
            Show(cue, at, dir, size);
            // Registering lazily here covers cues played before the local player's spawn hook has
            // run.
            Register();
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, FxRpc, new object[] { (int)cue, at, dir, size });
        }

        // Per-cue throttle: the same cue near the same spot within its repeat gap is skipped.
        static readonly float[] lastAt = new float[(int)Cue.Count];
        static readonly Vector3[] lastPos = new Vector3[(int)Cue.Count];

        /// <summary>
        /// Shows a cue on this client only: no counting and no relaying. It exits early for an
        /// unknown cue, on a headless instance, when the camera is farther than "fx.audible" (a
        /// value of zero or less turns that test off), or when the throttle matches.
        /// </summary>
        static void Show(Cue cue, Vector3 at, Vector3 dir, float size)
        {
            if ((int)cue < 0 || (int)cue >= (int)Cue.Count
                || !recipes.TryGetValue(cue, out var r) || Env.Headless) return;
            var cam = GameCamera.instance;
            float max = Tunables.Of("fx.audible");
            // Compares squared distances to avoid a square root. With max 40, anything more than
            // 1600 squared units from the camera is skipped.
            if (cam != null && max > 0f && (cam.transform.position - at).sqrMagnitude > max * max) return;
            int i = (int)cue;
            float gap = r.Repeat >= 0f ? r.Repeat : Tunables.Of("fx.repeat");
            // Skips the cue only when both tests hold: less than the gap since the last showing,
            // and within 1 unit of that spot. For example, Order has a gap of 0.8: shown at
            // t=10.0, a second Order at t=10.5 half a unit away is skipped, while one at t=10.9,
            // or one 2 units away, plays.
            if (Time.time - lastAt[i] < gap && (lastPos[i] - at).sqrMagnitude < 1f) return;
            lastAt[i] = Time.time;
            lastPos[i] = at;
            // A direction that is zero or tiny gives no rotation, because LookRotation needs a
            // non-zero vector.
            var rot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;
            if (!Seen.TryGetValue(cue, out var names)) Seen[cue] = names = new System.Collections.Generic.List<string>();
            foreach (var step in r.Steps)
                foreach (var n in step)
                {
                    var src = WaveFx.Resolve(n);
                    // When a name does not resolve, the next alternative in the same step is
                    // tried.
                    if (src == null) continue;                      // next alternative
                    var go = Fx.Local(src, at, rot);
                    // Leaving the inner loop moves on to the next step, so a refused spawn does
                    // not stop later steps or the embers.
                    if (go == null) break;                          // instantiation refused: this client heard nothing
                    // The caller's size is clamped to 0.2..3 before the recipe scale is applied.
                    // For Order (Scale 0.75), size 5 gives 0.75 × 3 = 2.25.
                    Scale(go, r.Scale * Mathf.Clamp(size, 0.2f, 3f));
                    if (!Mathf.Approximately(r.Volume, 1f))
                        foreach (var s in go.GetComponentsInChildren<ZSFX>(true)) s.SetVolumeModifier(r.Volume);
                    // Seen keeps at most 64 names per cue, so its memory stays bounded during long
                    // sessions.
                    if (names.Count < 64) names.Add(n);
                    break;
                }
            if (r.Ember > 0)
            {
                var c = r.Ember == 2 ? Steel : r.Ember == 3 ? Cooling : Molten;
                // The ember radius uses a tighter clamp of 0.4..2. For Break (Size 0.16) at size
                // 1, the radius is 0.16.
                Embers(at, c, r.Size * Mathf.Clamp(size, 0.4f, 2f), r.Sparks, dir, r.Light);
                if (names.Count < 64) names.Add(EmberName);
            }
        }

        // ── Scaling a spawned instance ────────────────────────────────────────────────────────────
        // The instance's transform is scaled and its particle systems follow the hierarchy's scale.
        static void Scale(GameObject go, float scale)
        {
            // A scale of about 1 leaves both the transform and the particle scaling mode
            // untouched.
            if (Mathf.Approximately(scale, 1f)) return;
            go.transform.localScale *= scale;
            // Scaling the transform alone does not resize particles in local scaling mode.
            // Switching each system to Hierarchy makes them follow the new localScale.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
        }

        // ── Looks the game already ships ──────────────────────────────────────────────────────────
        /// <summary>Plays the first resolvable sound of `names`, its pitch and volume adjusted.</summary>
        public static void Sound(string[] names, Vector3 at, float pitch, float volume)
        {
            // A volume at or below 0.001 plays nothing, so near-silent calls cost no spawn.
            if (Env.Headless || volume <= 0.001f) return;
            foreach (var n in names)
            {
                var src = WaveFx.Resolve(n);
                if (src == null) continue;
                var go = Fx.Local(src, at, Quaternion.identity);
                // If the spawn is refused, later alternatives are not tried.
                if (go == null) return;
                foreach (var s in go.GetComponentsInChildren<ZSFX>(true))
                {
                    // Centres on the midpoint of the clip's pitch range, multiplies it by pitch,
                    // then spreads it ±8%. A range of 0.9..1.1 with pitch 1.2 becomes
                    // 1.104..1.296.
                    float p = 0.5f * (s.m_minPitch + s.m_maxPitch) * pitch;
                    s.m_minPitch = p * 0.92f; s.m_maxPitch = p * 1.08f; s.SetVolumeModifier(volume);
                }
                return;
            }
        }

        /// <summary>A known emitter, spawned facing `dir` and scaled.</summary>
        public static void Burst(string name, Vector3 at, Vector3 dir, float scale)
        {
            // Unlike Show, this has no throttle, no ledger and no RPC: the emitter appears only on
            // this client.
            if (Env.Headless) return;
            var src = WaveFx.Resolve(name);
            if (src == null) return;
            var go = Fx.Local(src, at, dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity);
            if (go == null) return;
            Scale(go, scale);
        }

        const string EmberName = "PT_ForgeEmbers";

        static readonly string[] humLoops = { "sfx_EternalPyre_Embers_Loop", "sfx_EternalPyre_Drone_Loop",
                                              "sfx_morkhalla_torch_loop", "sfx_fire_loop" };
        static AudioClip humClip;
        static UnityEngine.Audio.AudioMixerGroup humGroup;
        static bool humLooked;
        /// <summary>
        /// Empty until Hum finds a loop. After that it holds the name of the loop that was chosen.
        /// </summary>
        public static string HumName = "";
        /// <summary>The first loop clip the game ships among `humLoops`, with its mixer group; looked
        /// up once per game.</summary>
        public static AudioClip Hum(out UnityEngine.Audio.AudioMixerGroup group)
        {
            if (!humLooked)
            {
                // Set before the search so a failed lookup is not repeated: the result stays null
                // until Game.Start clears the flag.
                humLooked = true;
                foreach (var n in humLoops)
                {
                    var src = WaveFx.Resolve(n);
                    if (src == null) continue;
                    var zs = src.GetComponentInChildren<ZSFX>(true);
                    if (zs == null || zs.m_audioClips == null || zs.m_audioClips.Length == 0
                        || zs.m_audioClips[0] == null) continue;
                    humClip = zs.m_audioClips[0];
                    // The mixer group is read from an AudioSource on the same object as the ZSFX,
                    // or null if none is there.
                    var eq = zs.GetComponent<AudioSource>();
                    humGroup = eq != null ? eq.outputAudioMixerGroup : null;
                    HumName = n;
                    break;
                }
            }
            group = humGroup;
            return humClip;
        }
        /// <summary>
        /// A non-null prefer always wins. Otherwise the cached material is returned, and the cache
        /// lasts until Game.Start clears it.
        /// </summary>
        public static Material TrailMaterial(Material prefer)
        {
            if (prefer != null) return prefer;
            if (trailMat != null) return trailMat;
            // The first trail material of the game's ember rain effect.
            var src = WaveFx.Resolve("fx_ember_rain");
            if (src != null)
                foreach (var pr in src.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    foreach (var m in pr.sharedMaterials)
                    {
                        // The material name is matched with a case-insensitive search for "trail".
                        if (m == null || m.name.IndexOf("trail", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        trailMat = m; break;
                    }
                    if (trailMat != null) break;
                }
            // Otherwise an additive material of our own.
            if (trailMat == null)
            {
                // The three shader names are handed to GameShaders.Find. If it returns null, no
                // material is built and this returns null.
                var add = GameShaders.Find("Legacy Shaders/Particles/Additive", "Particles/Standard Unlit", "Sprites/Default");
                if (add != null)
                {
                    // A render queue of 3002 places the material in the transparent range, just
                    // after the default 3000.
                    trailMat = new Material(add) { name = "PT_ForgeTrail", renderQueue = 3002 };
                    foreach (var p in new[] { "_TintColor", "_Color" })
                        if (trailMat.HasProperty(p)) trailMat.SetColor(p, new Color(1f, 0.6f, 0.25f, 0.55f));
                }
            }
            return trailMat;
        }
        static Material trailMat;
        /// <summary>
        /// Counts ember bursts that were actually built, which excludes headless calls and calls
        /// where no glow material was available.
        /// </summary>
        public static int Drawn;

        /// <summary>A burst of embers thrown up and along `aim` at the struck point, with a glowing
        /// core and a short fading light.</summary>
        public static void Embers(Vector3 at, Color col, float radius, int sparks, Vector3 aim, float lightK = 1f)
        {
            // Builds a one-shot hierarchy: a spark system on the root, with a core glow and a
            // point light as children. The whole hierarchy is destroyed after 1.2 s.
            if (Env.Headless) return;
            var mat = InfusionLook.Glow();
            if (mat == null) return;
            Drawn++;
            var go = new GameObject(EmberName);
            go.transform.position = at;
            // Points the burst halfway between aim and straight up. A horizontal aim (1,0,0) gives
            // (0.5,0.5,0), which is 45° upward. An aim straight down gives the zero vector, so the
            // next line falls back to up.
            var up = (aim.sqrMagnitude > 0.0001f ? aim.normalized : Vector3.up) * 0.5f + Vector3.up * 0.5f;
            go.transform.rotation = Quaternion.LookRotation(up.sqrMagnitude > 0.0001f ? up.normalized : Vector3.up);
            var ps = go.AddComponent<ParticleSystem>();
            // AddComponent starts the system; clear it before configuring.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = false; m.duration = 0.1f; m.playOnAwake = false;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(1.4f, 3.4f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.05f);
            m.startColor = new Color(col.r, col.g, col.b, 1f);
            m.gravityModifier = 0.9f;
            // One slot above the burst count. The burst is clamped to at least one, so a spark
            // count of zero still emits one particle.
            m.maxParticles = sparks + 1;
            // World space: the motes stay where they were cast.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = ps.emission;
            em.rateOverTime = 0f;
            // A single burst at time zero with no continuous rate, so each call emits the spark
            // count once.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Max(1, sparks)) });
            var sh = ps.shape; sh.enabled = true;
            // Sparks leave in a 55° cone from a 0.04-unit disc, along the rotation set above.
            sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 55f; sh.radius = 0.04f;
            // White-hot at the cast point, then the given colour, then a darker ash.
            var grad = new Gradient { }; grad.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.85f, 0.55f), 0f), new GradientColorKey(col, 0.35f), new GradientColorKey(col * 0.45f, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.85f, 0.5f), new GradientAlphaKey(0f, 1f) });
            // The same gradient is reused for the core, so sparks and core fade together from
            // white-hot to the chosen colour and then to transparent.
            var col_ = ps.colorOverLifetime; col_.enabled = true;
            col_.color = new ParticleSystem.MinMaxGradient(grad);
            // The renderer is added together with the ParticleSystem, which is why GetComponent
            // finds it.
            var r = go.GetComponent<ParticleSystemRenderer>();
            // Stretched along their velocity so the sparks read as streaks.
            r.renderMode = ParticleSystemRenderMode.Stretch; r.velocityScale = 0.06f; r.lengthScale = 2f;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.sharedMaterial = mat;
            ps.Play();
            // Core: one shrinking billboard glow at the centre.
            var core = new GameObject("PT_ForgeEmbersCore");
            core.transform.SetParent(go.transform, false);
            var cps = core.AddComponent<ParticleSystem>();
            // Stopped and cleared for the same reason as the spark system, before its modules are
            // set.
            cps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var cm = cps.main;
            cm.loop = false; cm.duration = 0.1f; cm.playOnAwake = false;
            cm.startLifetime = 0.25f; cm.startSpeed = 0f;
            // The core size follows the radius within 0.08..0.5. A radius of 0.16 gives 0.384.
            cm.startSize = Mathf.Clamp(radius * 2.4f, 0.08f, 0.5f); cm.maxParticles = 1;
            cm.startColor = new Color(col.r, col.g * 0.9f, col.b * 0.8f, 0.6f);
            cm.simulationSpace = ParticleSystemSimulationSpace.World;
            var cem = cps.emission;
            cem.rateOverTime = 0f;
            cem.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)1) });
            var csh = cps.shape; csh.enabled = false;
            var size = cps.sizeOverLifetime; size.enabled = true;
            // Shrinks the core linearly to a fifth of its start size over its 0.25 s life.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                UnityEngine.AnimationCurve.Linear(0f, 1f, 1f, 0.2f));
            var ccol = cps.colorOverLifetime; ccol.enabled = true;
            ccol.color = new ParticleSystem.MinMaxGradient(grad);
            var cr = core.GetComponent<ParticleSystemRenderer>();
            cr.renderMode = ParticleSystemRenderMode.Billboard;
            cr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            cr.receiveShadows = false;
            cr.sharedMaterial = mat;
            cps.Play();
            var lgo = new GameObject("PT_ForgeEmbersLight");
            lgo.transform.SetParent(go.transform, false);
            var l = lgo.AddComponent<Light>();
            l.type = LightType.Point; l.shadows = LightShadows.None;
            l.color = col;
            // For Break (radius 0.16, lightK 1.6), the range is 0.16 × 14 × √1.6 ≈ 2.83, inside
            // 1.2..4.5, and the intensity is 2.24.
            l.range = Mathf.Clamp(radius * 14f * Mathf.Sqrt(lightK), 1.2f, 4.5f); l.intensity = 1.4f * lightK;
            // Stronger cues light a wider pool and fade a little slower.
            lgo.AddComponent<Fade>().Set(l, 0.35f + 0.15f * Mathf.Max(0f, lightK - 1f));
            // 1.2 s is longer than the longest spark (0.1 s emission plus 0.7 s life) and than any
            // fade the shown recipes produce, which is at most 0.53 s.
            UnityEngine.Object.Destroy(go, 1.2f);
        }

        /// <summary>
        /// Dims a light linearly from the intensity it had when Set was called down to zero over
        /// the given seconds, and then holds it at zero.
        /// </summary>
        sealed class Fade : MonoBehaviour
        {
            Light light; float from, born, life;
            public void Set(Light l, float seconds) { light = l; from = l.intensity; born = Time.time; life = seconds; }
            void Update()
            {
                // Clamp01 stops the intensity from going negative once the time is up. If the
                // light has already been destroyed, nothing happens.
                if (light != null) light.intensity = from * Mathf.Clamp01(1f - (Time.time - born) / life);
            }
        }
    }
}
