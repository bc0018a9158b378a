/*
 * Turns a named combat cue into the game's own prefab effects on every client. Play and Area send
 * the cue id, position, direction and a signed size over a routed RPC. Each receiver's Show drops
 * the cue when it is far from the camera, repeated within 1 m, or refused by the frame gate;
 * otherwise it runs any drawn part and spawns one prefab per recipe layer. Each layer plays the
 * first of its names that Resolve finds, and lookups are cached per ZNetScene. Spawned instances
 * are dressed from the style table, then fitted to a radius for area cues, or shrunk or scaled by
 * the strength otherwise. Harmony postfixes reset the RPC mark and the prefab cache on a new game
 * or ZNet, register the RPC on spawn, and prewarm one prefab per layer for the local player.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    // The tell beside every mechanic. Native prefabs, no asset. One entry point,
    // `WaveFx.Cue`, so no call site names a prefab. A named prefab the running build
    // lacks is a miss here, never a raise. Effects only, no damage/status.
    // Play(cue,at,dir) sends the cue to every peer over a routed RPC; each peer
    // resolves the recipe, spawns it through Fx.Local, range-gates on camera
    // proximity (fx.audible tunable) and repeat-throttles (fx.repeat, within 1 m).
    public static partial class WaveFx
    {
        // The style overlay. Only DRESSING may be restyled - colour, particle
        // count and life, volume, pitch. Pure tables.
        private sealed class Style
        {
            /// <summary>
            /// When set, the cue's non-sound rows not listed in Untinted are recoloured through
            /// VanillaLook.Recolour at strength 1; null leaves every colour alone.
            /// </summary>
            public Color? Tint;
            /// <summary>
            /// Marks the cue's non-sound rows for Shrink in Show, with the strength size clamped to
            /// 0.2..2 as the factor; sound rows are never shrunk by this flag.
            /// </summary>
            public bool Shrink;
            /// <summary>
            /// Matched by exact prefab name with Array.IndexOf, so every fallback name that should
            /// keep its colour must be listed, as StormBolt does for both of its landing rows.
            /// </summary>
            public string[] Untinted; // never tinted, whatever the rule
            /// <summary>
            /// Multiplies the current volume modifier of every ZSFX under the instance; a value
            /// within 0.01 of 1 is skipped entirely.
            /// </summary>
            public float Volume = 1;
            /// <summary>
            /// Multiplies the minimum and maximum ZSFX pitch and every AudioSource pitch, so 1.4 on
            /// a source at pitch 1 plays it at 1.4.
            /// </summary>
            public float Pitch = 1;
            /// <summary>
            /// Scales particle caps, emission rates and burst counts through Thin; it is applied
            /// only to non-sound rows, and only when this value or ThinLife is below 1.
            /// </summary>
            public float ThinCount = 1;
            /// <summary>
            /// Scales particle start lifetime through Thin, so 0.5 halves how long each particle
            /// lives.
            /// </summary>
            public float ThinLife = 1;
        }

        /// <summary>
        /// StormGrey tints the storm cues, FireOrange tints CryRoar, and MetalGrey serves both
        /// ResonatePulse here and the ArmourBreak tint in Show.
        /// </summary>
        private static readonly Color StormGrey = new Color(0.85f, 0.87f, 0.90f);
        private static readonly Color FireOrange = new Color(1f, 0.54f, 0.24f);
        private static readonly Color MetalGrey = new Color(0.66f, 0.68f, 0.71f);

        /// <summary>
        /// Cues without a row here are left untouched by Dress and are never Shrunk; any shrinking
        /// they get comes only from the fixed cue checks in Show.
        /// </summary>
        private static readonly Dictionary<Cue, Style> styles =
            new Dictionary<Cue, Style>
            {
                { Cue.StormFist, new Style { Tint = StormGrey, Shrink = true } },
                { Cue.StormBolt, new Style { Tint = StormGrey, Volume = 0.6f,
                    Untinted = new[] { "fx_footstep_stone_land", "fx_land" } } },
                { Cue.PalmHit, new Style { Volume = 0.6f } },
                { Cue.PalmRefund, new Style { Volume = 0.4f, Shrink = true } },
                { Cue.BreathStart, new Style { Volume = 0.35f } },
                { Cue.BreathEnd, new Style { Volume = 0.25f } },
                { Cue.CryRoar, new Style { Tint = FireOrange, Volume = 0.5f, Pitch = 1.4f } },
                { Cue.SpikeRise, new Style { Volume = 0.5f, Shrink = true } },
                { Cue.SpikeSink, new Style { Volume = 0.4f, Shrink = true } },
                { Cue.WallSlam, new Style { Shrink = true, ThinCount = 0.3f, ThinLife = 0.5f } },
                { Cue.WallRise, new Style { Volume = 0.5f, Shrink = true } },
                { Cue.WallBurst, new Style { ThinCount = 0.4f, ThinLife = 0.6f } },
                { Cue.CryBurst, new Style { ThinCount = 0.5f, ThinLife = 0.6f, Volume = 0.7f } },
                { Cue.ResonatePulse, new Style { Tint = MetalGrey, Volume = 0.6f,
                    // the perfect block keeps its own colour
                    Untinted = new[] { "vfx_perfectblock" } } },
            };

        // cue -> drawn part(at,dir,size), run alongside the cue's recipe.
        private static readonly Dictionary<Cue, Action<Vector3, Vector3, float>> drawn =
            new Dictionary<Cue, Action<Vector3, Vector3, float>>();
        /// <summary>
        /// Replaces any part already set for the cue. The part runs before the recipe layers on
        /// every client whose Show passes the gates, so a cue with a part and no recipe still
        /// plays. The part gets the radius for area plays and the bare size otherwise.
        /// </summary>
        public static void Draw(Cue cue, Action<Vector3, Vector3, float> part)
        {
            drawn[cue] = part;
        }

        /// <summary>
        /// Every peer registers the same handler under this name, so senders and receivers must
        /// agree on it and on the int, Vector3, Vector3, float argument order.
        /// </summary>
        private const string Rpc = "PT_WaveFx";

        // per cue: when and where it last played, and how often it was shown
        private static readonly float[] lastAt = new float[(int)Cue.Count];
        /// <summary>
        /// Starts at the origin, like lastAt at zero, and changes only after a play has passed
        /// every gate in Show.
        /// </summary>
        private static readonly Vector3[] lastPos = new Vector3[(int)Cue.Count];
        /// <summary>
        /// Counts plays that passed all gates. The count rises before any prefab is resolved, so a
        /// cue whose every layer misses is still counted.
        /// </summary>
        internal static readonly int[] Shown = new int[(int)Cue.Count];
        /// <summary>
        /// Every play that clears the distance and repeat checks goes through Pass with its cue
        /// index and position; a false result drops it before lastAt, lastPos or Shown change.
        /// SlamImpact and Ridge are the only indices given to the constructor.
        /// </summary>
        private static readonly FxFrameGate frameGate =
            new FxFrameGate((int)Cue.Count, new[] { (int)Cue.SlamImpact, (int)Cue.Ridge });

        // the newest area instance fitted on this client
        internal static GameObject LastArea;
        /// <summary>
        /// Holds what AreaLook.Fit returned for LastArea. All four fields are set only when Fit
        /// returns without throwing, and each fitted area overwrites them, including areas sent by
        /// other peers.
        /// </summary>
        internal static float LastAreaK;
        /// <summary>
        /// The radius after Area's floor, so it is never below 0.1 m.
        /// </summary>
        internal static float LastAreaRadius;
        /// <summary>
        /// The name that actually played in layer 0, which may be a fallback rather than the first
        /// name in the recipe.
        /// </summary>
        internal static string LastAreaPrefab;

        /// <summary>
        /// Maps a prefab name to its prefab or to null, so misses are cached as well as hits. It is
        /// cleared when the scene changes and on Game.Start.
        /// </summary>
        private static readonly Dictionary<string, GameObject> found = new Dictionary<string, GameObject>();
        /// <summary>
        /// The ZNetScene the cache was filled from. Resolve compares it by reference to notice a
        /// new scene.
        /// </summary>
        private static ZNetScene foundIn;

        // The paint job. Called on every INSTANCE Fx.Local made, never on the shared
        // prefab. Untinted rows are left exactly as they were.
        private static void Dress(Cue cue, string name, GameObject go)
        {
            // Cues with no style row return at once; go is null when Fx.Local spawned nothing.
            if (go == null || !styles.TryGetValue(cue, out var s)) return;
            // Only an ordinal "sfx_" prefix marks a sound row, so "fx_" and "vfx_" rows count as
            // visuals even when they carry audio of their own.
            bool sound = name.StartsWith("sfx_", StringComparison.Ordinal);
            // A row is tinted only with a colour set, a visual name, and a name absent from
            // Untinted. For StormBolt, "fx_land" keeps its colour while "fx_chainlightning_hit"
            // turns StormGrey.
            if (s.Tint.HasValue && !sound && (s.Untinted == null || Array.IndexOf(s.Untinted, name) < 0))
            {
                VanillaLook.Recolour(go, s.Tint.Value, 1f);
            }
            // Thin runs when either factor is below 1. The other factor passes through as 1 and
            // changes nothing, because Thin only multiplies.
            if (!sound && (s.ThinCount < 1f || s.ThinLife < 1f))
            {
                Thin(go, s.ThinCount, s.ThinLife);
            }
            // Volume reaches sound and visual rows alike. Any ZSFX under the instance, inactive
            // children included, has its current modifier multiplied, so 0.6 on a modifier of 1
            // gives 0.6.
            if (Mathf.Abs(s.Volume - 1f) > 0.01f)
                foreach (var z in go.GetComponentsInChildren<ZSFX>(true))
                    z.SetVolumeModifier(z.GetVolumeModifier() * s.Volume);
            // Both ZSFX pitch bounds and plain AudioSources are scaled, each once by the same
            // factor.
            if (Mathf.Abs(s.Pitch - 1f) > 0.01f)
            {
                foreach (var z in go.GetComponentsInChildren<ZSFX>(true))
                { z.m_minPitch *= s.Pitch; z.m_maxPitch *= s.Pitch; }
                foreach (var a in go.GetComponentsInChildren<AudioSource>(true)) a.pitch *= s.Pitch;
            }
        }

        private static bool Shrunk(Cue cue)
        {
            // True only for cues whose style row sets Shrink; a missing row counts as false.
            return styles.TryGetValue(cue, out var s) && s.Shrink;
        }

        // The RPC is registered once per ZRoutedRpc instance; a new game or a new
        // ZNet clears the mark so the next spawn registers again.
        private static ZRoutedRpc registered;
        /// <summary>
        /// Keeps one registration per ZRoutedRpc object, compared by reference. A repeat call on
        /// the same instance returns early, and a null instance leaves the mark unchanged so a
        /// later call tries again.
        /// </summary>
        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            // The int is cast back to Cue unchecked; Show's bounds test then drops any value
            // outside 0..Count-1.
            ZRoutedRpc.instance.Register<int, Vector3, Vector3, float>(Rpc,
                (sender, cue, at, dir, size) => Show((Cue)cue, at, dir, size));
            registered = ZRoutedRpc.instance;
        }

        /// <summary>
        /// A POSITIVE size is a bare strength multiplier; a NEGATIVE size is an area
        /// radius in metres.
        /// </summary>
        public static void Play(Cue cue, Vector3 at, Vector3 dir = default(Vector3), float size = 1f)
        {
            // Registering before sending gives this client a handler even if the spawn hook has
            // not yet run for the current ZRoutedRpc.
            Register();
            // With a routed RPC, the cue goes to ZRoutedRpc.Everybody and is shown through the
            // handler. Without one, Show runs on this client only.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc,
                    (int)cue, at, dir, size);
            else
                Show(cue, at, dir, size);
        }
        // same path the RPC uses, for draws the attacker alone can see (a weapon
        // held in their own hand/a blink of their own light)
        public static void Local(Cue cue, Vector3 at, Vector3 dir = default(Vector3), float size = 1f)
        {
            // Skips the RPC, so only this client sees the cue, yet it still passes the same
            // distance, repeat and frame gates and still raises Shown.
            Show(cue, at, dir, size);
        }

        // An AREA cue: centre + radius. The first layer's art is fitted to the radius
        // and recorded as LastArea. The send carries the sign, so every client fits it.
        public static void Area(Cue cue, Vector3 at, Vector3 dir, float radius)
        { Play(cue, at, dir, -Mathf.Max(0.1f, radius)); }
        /// <summary>
        /// Negates the radius with the same 0.1 m floor as Area but shows it on this client only. A
        /// radius of 0 becomes size -0.1 and is read back in Show as a 0.1 m radius.
        /// </summary>
        public static void AreaLocal(Cue cue, Vector3 at, Vector3 dir, float radius)
        { Show(cue, at, dir, -Mathf.Max(0.1f, radius)); }

        // The cap handed to AreaLook.Fit for a cue's area art; 0 for cues without one.
        internal static float PuffCap(Cue cue)
        {
            // The three ground-shock cues get 0.7, LeapImpact gets 1, and every other cue gets 0.
            if (cue == Cue.SlamImpact || cue == Cue.Aftershock || cue == Cue.QuakeShock) return 0.7f;
            return cue == Cue.LeapImpact ? 1f : 0f;
        }

        // arts that lie on the ground
        private static bool Ground(Cue cue)
        {
            // Show lays these cues flat when their direction is nearly vertical; a cue whose art
            // lies on the ground must be listed here to get that treatment.
            return cue == Cue.SlamImpact || cue == Cue.LeapImpact
                || cue == Cue.Aftershock || cue == Cue.QuakeShock
                || cue == Cue.Ridge || cue == Cue.BellLand
                || cue == Cue.ParryStun;
        }

        /// <summary>
        /// Steps run in a fixed order: bounds, lookup, headless, camera distance, repeat, frame
        /// gate, bookkeeping, drawn part, then layers. Any gate that fails returns before the
        /// bookkeeping, so a dropped play never blocks the next one.
        /// </summary>
        private static void Show(Cue cue, Vector3 at, Vector3 dir, float size)
        {
            // Guards the array indexing below against ints from the RPC that name no cue.
            if ((int)cue < 0 || (int)cue >= (int)Cue.Count) return;
            recipes.TryGetValue(cue, out var layers);
            drawn.TryGetValue(cue, out var part);
            // A cue with neither a recipe nor a drawn part does nothing and is not counted.
            if (layers == null && part == null) return;
            // Headless processes return before any bookkeeping, so lastAt, lastPos and Shown never
            // change there.
            if (Env.Headless) return;

            var cam = GameCamera.instance;
            if (cam != null)
            {
                float audible = Tunables.Of("fx.audible");
                // The comparison uses squared lengths. With fx.audible at 40, the limit is 1600,
                // so a cue 45 m from the camera (2025) is dropped. With no camera, this test is
                // skipped.
                if ((cam.transform.position - at).sqrMagnitude > audible * audible) return;
            }

            int index = (int)cue;
            // A play is dropped only when it comes within fx.repeat seconds of the last one and
            // also lies within 1 m of it. With fx.repeat at 0.1, a second play 0.05 s later and
            // 0.5 m away is dropped, while one 2 m away still plays.
            if (Time.time - lastAt[index] < Tunables.Of("fx.repeat")
                && (lastPos[index] - at).sqrMagnitude < 1f) return;
            if (!frameGate.Pass(index, at)) return;
            // Time and place are recorded only after every gate has passed, so the repeat window
            // measures from the last play actually shown.
            lastAt[index] = Time.time;
            lastPos[index] = at;
            Shown[index]++;

            // A direction whose length is below 0.01 counts as none and gives identity rotation;
            // otherwise the art faces along the normalised direction.
            var rot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;
            // a ground art aimed straight up or down lies flat instead
            if (Ground(cue) && Mathf.Abs(dir.normalized.y) > 0.99f) rot = Quaternion.identity;

            // The sign of size selects the mode. For a strength play, radius is negative and is
            // not used below.
            bool area = size < 0f;
            float radius = -size;

            if (part != null)
            {
                // A part that throws is logged and the recipe layers still play.
                try { part(at, dir, area ? radius : size); }
                catch (Exception e) { LogOnce.Say("[WaveFx]", "drawn " + cue + ": " + e.Message, true); }
            }
            if (layers == null) return;

            // each layer plays the first of its names the game has
            int layer = -1;
            foreach (var names in layers)
            {
                layer++;
                foreach (var name in names)
                {
                    var prefab = Resolve(name);
                    // A name the game lacks falls through to the next fallback in the same layer;
                    // if none resolves, the layer plays nothing.
                    if (prefab == null) continue;
                    var go = Fx.Local(prefab, at, rot, null);
                    // Dressing runs on the spawned instance before any fitting or scaling, so tint
                    // and thinning are already set when Fit or Shrink runs.
                    Dress(cue, name, go);

                    // Area cues take no ArmourBreak handling and no shrink or scale. Only layer
                    // 0's instance is fitted, and later layers play as spawned and dressed.
                    if (area)
                    {
                        if (go != null && layer == 0)
                        {
                            try
                            {
                                // Fit gets the radius, the prefab's natural size from
                                // AreaLook.Natural, and the cue's PuffCap. The bookkeeping fields
                                // follow, so a throw from Fit leaves the previous LastArea values
                                // in place.
                                LastAreaK = AreaLook.Fit(go, radius, AreaLook.Natural(name), PuffCap(cue));
                                LastArea = go;
                                LastAreaRadius = radius;
                                LastAreaPrefab = name;
                                // QuakeShock is thinned again after fitting, on top of any style:
                                // particle counts fall to 0.2 and lifetimes to 0.35.
                                if (cue == Cue.QuakeShock) Thin(go, 0.2f, 0.35f);
                            }
                            catch (Exception e) { LogOnce.Say("[WaveFx]", "area " + name + ": " + e.Message, true); }
                        }
                        // Stops at the first resolved name for area layers too, even when Fx.Local
                        // returned null.
                        break;
                    }

                    if (go != null && cue == Cue.ArmourBreak)
                    {
                        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            var main = ps.main;
                            // Hierarchy scaling lets the transform scale set below reach these
                            // particles, since the ArmourBreak cue has no shrink rule.
                            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                        }
                        // Every ArmourBreak row except the spark row is tinted MetalGrey, sound
                        // rows included.
                        if (name != "vfx_HitSparks") Smite.Tint(go, MetalGrey);
                    }

                    bool sound = name.StartsWith("sfx_", StringComparison.Ordinal);
                    // BellLand shrinks only its "vfx_" rows, and Shrunk cues shrink only their
                    // visual rows. The ordinal range BladeHitPhysical..BladeEndBlood (66-79)
                    // covers the hit and end cues but no launch cues, so that block of the enum
                    // must stay contiguous.
                    bool shrink = cue == Cue.SlamImpact || cue == Cue.LeapImpact
                        || cue == Cue.Aftershock || cue == Cue.Ridge
                        || (cue == Cue.BellLand && name.StartsWith("vfx_", StringComparison.Ordinal))
                        || (Shrunk(cue) && !sound)
                        || ((int)cue >= (int)Cue.BladeHitPhysical && (int)cue <= (int)Cue.BladeEndBlood && !sound);
                    if (go != null && shrink)
                    {
                        // The factor is the strength clamped to 0.2..2, so a size of 5 shrinks by
                        // 2 and a size of 0.1 shrinks by 0.2.
                        try { Shrink(go, Mathf.Clamp(size, 0.2f, 2f)); }
                        catch (Exception e) { LogOnce.Say("[WaveFx]", "shrink " + name + ": " + e.Message, true); }
                    }
                    else if (go != null && Mathf.Abs(size - 1f) > 0.01f)
                    {
                        go.transform.localScale *= Mathf.Clamp(size, 0.2f, 4f);
                    }
                    // Only one name plays per layer. This break also fires when Fx.Local returned
                    // null, so no later fallback is tried.
                    break;
                }
            }
        }

        // fewer, shorter-lived particles
        internal static void Thin(GameObject go, float count, float life)
        {
            // Inactive children are included, and every value is multiplied, so repeated calls
            // compound: QuakeShock can be thinned by its style and again after fitting.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startLifetimeMultiplier *= life;
                // A cap of 1000 with count 0.3 becomes 300, and never drops below 1.
                main.maxParticles = Mathf.Max(1, Mathf.RoundToInt(main.maxParticles * count));
                var emission = ps.emission;
                emission.rateOverTimeMultiplier *= count;
                emission.rateOverDistanceMultiplier *= count;
                // Each burst is replaced by a constant of its old constant times count, with a
                // floor of 1; a burst of 10 at 0.4 becomes 4.
                for (int i = 0; i < emission.burstCount; i++)
                {
                    var burst = emission.GetBurst(i);
                    burst.count = new ParticleSystem.MinMaxCurve(Mathf.Max(1f, burst.count.constant * count));
                    emission.SetBurst(i, burst);
                }
            }
        }

        // scales particle size, speed, shape and lights by k, then restarts the systems
        internal static void Shrink(GameObject go, float k)
        {
            // Start size and speed scale by k, so a factor of 0.5 also halves how far particles
            // travel.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startSizeMultiplier *= k;
                main.startSpeedMultiplier *= k;
                // Lifetime scales less than size: k 0.5 gives ×0.775, k 0.2 gives ×0.64, and any k
                // of 1 or more leaves it unchanged.
                main.startLifetimeMultiplier *= Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(k));
                var shape = ps.shape;
                if (shape.enabled)
                {
                    // The emitter shape scales only when the shape module is enabled, so a
                    // disabled shape keeps its radius and scale.
                    shape.radius *= k;
                    shape.scale *= k;
                }
                var overLife = ps.sizeOverLifetime;
                // Size over lifetime is capped at 1 + k but never raised, so k 0.5 limits it to
                // 1.5.
                if (overLife.enabled)
                    overLife.sizeMultiplier = Mathf.Min(overLife.sizeMultiplier, 1f + k);
            }
            foreach (var light in go.GetComponentsInChildren<Light>(true))
                light.range *= Mathf.Max(0.3f, k);
            var systems = go.GetComponentsInChildren<ParticleSystem>(true);
            // Clearing drops particles already emitted at the old size; only play-on-awake systems
            // that are not playing restart, each without touching its children.
            foreach (var ps in systems) ps.Clear(false);
            foreach (var ps in systems)
                if (ps.main.playOnAwake && !ps.isPlaying) ps.Play(false);
        }

        // prefab by name, cached per ZNetScene; a miss is logged once and cached too
        public static GameObject Resolve(string name)
        {
            // A cached entry is returned when it holds a prefab, when no scene exists, or when it
            // came from the current scene. A cached miss is retried once a different scene
            // appears.
            if (found.TryGetValue(name, out var go)
                && (go != null || ZNetScene.instance == null || foundIn == ZNetScene.instance))
                return go;
            // A new scene empties the whole cache before lookup, so prefabs from an earlier scene
            // are never returned.
            if (foundIn != ZNetScene.instance)
            {
                found.Clear();
                foundIn = ZNetScene.instance;
            }
            // Lookup tries the scene first, then Jotunn's PrefabManager cache; any exception from
            // that cache counts as a miss.
            go = ZNetScene.instance?.GetPrefab(name);
            if (go == null)
            {
                try { go = PrefabManager.Cache.GetPrefab<GameObject>(name); }
                catch { go = null; }
            }
            // The miss is reported through LogOnce, not as an error, and the null is cached below
            // so later calls in the same scene skip the lookup.
            if (go == null) LogOnce.Say("[WaveFx]", "no effect prefab " + name, false);
            found[name] = go;
            return go;
        }

        // Every effect a mechanic calls is a cue.
        public enum Cue
        {
            /// <summary>
            /// Values double as array indices and travel as ints over the RPC, so all peers need
            /// the same order, and new cues belong before Count.
            /// </summary>
            RageGain, RageFull, Sidestep,                                   // 0-2
            KeepRune, SlamImpact, Aftershock, StrikeContact,                // 3-6
            SporeBorn, SporeBurst, CrystalBorn, CrystalShatter,             // 7-10
            ShardBorn, ShardBurst, LinkStart, LinkBreak, AuraPulse,         // 11-15
            ShieldThrow, ShieldReturn, ParryResponse, ParryStun,            // 16-19
            CompanionAssign, CompanionCommand, Cleanse, Heal, Recoil,       // 20-24
            Launch, Hover, Ridge, BleedPool, EmberTrail,                    // 25-29
            BombStick, Redirect, ArmourBreak, MinionBurst, Phantom, Throw,  // 30-35
            GemFrostWave, GemFireBurst, GemCorpseFire, GemCurse, GemSummon, // 36-40
            GemEcho, GemMirror, GemRend, Execute,                           // 41-44 (gems)
            ShieldRecharge, Restoration, BallistaMend,                      // 45-47
            BellFall, BellLand, BellStruck, BellWaveHit, BellGone, BellToll,// 48-53
            LeapImpact,                                                    // 54
            RecallStick, RecallCall, RecallCatch,                          // 55-57
            Whirl,                                                         // 58
            BladeLaunchPhysical, BladeLaunchFire, BladeLaunchFrost,        // 59-61
            BladeLaunchLightning, BladeLaunchPoison, BladeLaunchSpirit,    // 62-64
            BladeLaunchBlood,                                              // 65
            BladeHitPhysical, BladeHitFire, BladeHitFrost,                 // 66-68
            BladeHitLightning, BladeHitPoison, BladeHitSpirit,             // 69-71
            BladeHitBlood,                                                 // 72
            BladeEndPhysical, BladeEndFire, BladeEndFrost,                 // 73-75
            BladeEndLightning, BladeEndPoison, BladeEndSpirit,             // 76-78
            BladeEndBlood,                                                 // 79
            CutArc, CutCross, FlurrySlash, FlurryStage, FlurryRelease,     // 80-84
            SplinterLaunch, SplinterHit, SplinterImpale,                   // 85-87
            FanLaunch, FanHit, DashStart, DashPass, DashEnd,               // 88-92
            FangBite, CleaveSwing, CleaveHit, HaulThrow, HaulHook,        // 93-97
            HaulArrive, HaulTaut, WhirlStart, WhirlTick, QuakeShock,      // 98-102
            StormFist, StormBolt, PalmHit, PalmRefund, BreathStart,       // 103-107
            BreathEnd, CryRoar, SpikeRise, SpikeShatter, SpikeSink,       // 108-112
            WallSlam, WallRise, WallBurst, WallHit, ResonatePulse,        // 113-117
            CryBurst,                                                     // 118
            BellSilenced, Bloodtoll, CrystalEnd, CrystalMade, CrystalUse,  // 119-123
            Hellfire, RageFragmentGain, RageMaxGain, ShardMade, SpikeMade, // 124-128
            SporePuff, StrikePhysical, WallEnd, WallMade, WaveLaunch00,    // 129-133
            WaveVanishPhysical,                                            // 134
            /// <summary>
            /// Sizes every per-cue array and bounds the range check in Show.
            /// </summary>
            Count                                                         // 135
        }

        // cue -> layers played together; each layer lists prefab names, and the
        // first one the game has is the one that plays
        private static readonly Dictionary<Cue, string[][]> recipes =
            new Dictionary<Cue, string[][]>
            {
                { Cue.RageGain, new[] { new[] { "vfx_BloodHit" } } },
                { Cue.ShieldRecharge, new[] { new[] { "fx_StaffShield_Hit" },
                    new[] { "sfx_dverger_heal_finish" } } },
                { Cue.Restoration, new[] { new[] { "vfx_Potion_health_medium", "vfx_HealthUpgrade" },
                    new[] { "sfx_dverger_heal_finish" } } },
                { Cue.BallistaMend, new[] { new[] { "vfx_Place_wood_pole" },
                    new[] { "sfx_build_hammer_metal", "sfx_build_hammer_default" } } },
                { Cue.BellFall, new[] { new[] { "sfx_frozenking_charge_whoosh",
                    "sfx_Abomination_Attack2_slam_whoosh", "sfx_goblinbrute_clubswing" } } },
                { Cue.BellLand, new[]
                    {
                        new[] { "vfx_troll_groundslam", "vfx_lox_groundslam" },
                        new[] { "vfx_RockHit" },
                        new[] { "sfx_gdking_stomp", "sfx_seeker_brute_groundslam_impact" },
                        new[] { "sfx_jotunwarrior_impact_ground", "sfx_seeker_brute_groundslam_impact" },
                        new[] { "fx_hit_camshake" }
                    } },
                { Cue.BellStruck, new[] { new[] { "vfx_HitSparks" },
                    new[] { "sfx_metal_blocked", "sfx_hit" } } },
                { Cue.BellWaveHit, new[] { new[] { "vfx_HitSparks" } } },
                { Cue.BellToll, new[] { new[] { "sfx_fader_bell", "sfx_metal_shield_blocked" } } },
                { Cue.BellGone, new[] { new[] { "vfx_RockHit" }, new[] { "sfx_rock_hit" } } },

                // the gems' voices. An unknown or missing prefab is a miss, never a raise.
                { Cue.GemFrostWave, new[] { new[] { "fx_fenring_icenova", "fx_DvergerMage_Nova_ring" },
                    new[] { "sfx_dverger_ice_aoe_start", "sfx_dragon_coldball_explode" } } },
                { Cue.GemFireBurst, new[] { new[] { "fx_fireball_staff_explosion",
                    "fx_DvergerMage_Fire_hit" } } },
                { Cue.GemCorpseFire, new[] { new[] { "fx_Fader_CorpseExplosion",
                    "fx_fireball_staff_explosion" } } },
                { Cue.GemCurse, new[] { new[] { "fx_DvergerMage_Support_hit",
                    "fx_DvergerMage_Support_start" },
                    new[] { "sfx_charred_mage_spawn_staff", "sfx_dverger_heal_finish" } } },
                { Cue.GemSummon, new[] { new[] { "fx_DvergerMage_MistileSpawn", "fx_bat_death" },
                    new[] { "sfx_bat_alerted" } } },
                { Cue.GemEcho, new[] { new[] { "fx_DvergerMage_Mistile_attack",
                    "fx_lightningweapon_hit" },
                    new[] { "sfx_bow_fire_silent", "sfx_bow_fire" } } },
                { Cue.GemMirror, new[] { new[] { "fx_StaffShield_Hit" }, new[] { "sfx_metal_blocked" } } },
                { Cue.GemRend, new[] { new[] { "fx_bloodweapon_hit", "vfx_BloodHit" } } },
                { Cue.Execute, new[] { new[] { "vfx_BloodDeath", "vfx_BloodHit" },
                    new[] { "vfx_HitSparks" },
                    new[] { "sfx_sledge_hit", "sfx_club_hit", "sfx_hit" },
                    new[] { "fx_hit_camshake" } } },
                { Cue.RageFull, new[] { new[] { "vfx_BloodHit" },
                    new[] { "sfx_weapons_blood_enable" } } },
                { Cue.Sidestep, new[] { new[] { "sfx_dodge" }, new[] { "fx_footstep_run", "vfx_player_hit" } } },
                { Cue.KeepRune, new[] { new[] { "fx_StaffShield_Hit" } } },
                { Cue.SlamImpact, new[] { new[] { "vfx_troll_groundslam", "vfx_lox_groundslam" },
                    new[] { "sfx_seeker_brute_groundslam_impact", "sfx_gdking_stomp" } } },
                { Cue.LeapImpact, new[] { new[] { "vfx_troll_groundslam", "vfx_lox_groundslam" },
                    new[] { "sfx_seeker_brute_groundslam_impact", "sfx_gdking_stomp" } } },
                { Cue.QuakeShock, new[] { new[] { "vfx_troll_groundslam", "vfx_seekerbrute_groundslam" },
                    new[] { "sfx_jotunwarrior_impact_ground", "sfx_seeker_brute_groundslam_impact" },
                    new[] { "fx_hit_camshake" } } },
                { Cue.Aftershock, new[] { new[] { "vfx_troll_groundslam", "vfx_seekerbrute_groundslam" },
                    new[] { "sfx_jotunwarrior_impact_ground", "sfx_seeker_brute_groundslam_impact" },
                    new[] { "fx_hit_camshake" } } },
                { Cue.MinionBurst, new[] { new[] { "fx_fireball_staff_explosion", "vfx_BombBlob_explode_lava",
                    "fx_lavabomb_explosion" } } },
                { Cue.StrikeContact, new[] { new[] { "vfx_HitSparks" }, new[] { "sfx_hit" } } },
                { Cue.Phantom, new[] { new[] { "vfx_HitSparks" },
                    new[] { "sfx_wraith_hit", "sfx_ghost_attack_hit", "sfx_hit" } } },
                { Cue.SporeBorn, new[] { new[] { "vfx_bush_leaf_puff", "fx_ashvine_leaf_puff" },
                    new[] { "sfx_Poison_Start" } } },
                { Cue.SporeBurst, new[] { new[] { "vfx_BombBlob_explode_poison" },
                    new[] { "sfx_oozebomb_explode", "sfx_blob_hit" } } },
                { Cue.CrystalBorn, new[] { new[] { "fx_iceshard_launch", "vfx_ice_hit" },
                    new[] { "sfx_icestaff_start", "sfx_ice_hit" } } },
                { Cue.CrystalShatter, new[] { new[] { "vfx_ice_destroyed", "vfx_icecube_destroyed" },
                    new[] { "sfx_ice_destroyed" } } },
                { Cue.ShardBorn, new[] { new[] { "vfx_RockHit" }, new[] { "sfx_metal_blocked" } } },
                { Cue.ShardBurst, new[] { new[] { "fx_clusterbombstaff_splinter_hit", "vfx_HitSparks" },
                    new[] { "sfx_staff_grenade_impact_small" } } },
                { Cue.LinkStart, new[] { new[] { "fx_lightningstaff_charge", "fx_chainlightning_hit" },
                    new[] { "sfx_StaffLightning_charge", "sfx_staff_lightning_charge" } } },
                { Cue.LinkBreak, new[] { new[] { "fx_chainlightning_spread" },
                    new[] { "sfx_weapons_lightning_chain" } } },
                { Cue.AuraPulse, new[] { new[] { "fx_guardstone_shield", "vfx_StaffShield" },
                    new[] { "sfx_shieldgenerator_hit" } } },
                { Cue.ShieldThrow, new[] { new[] { "sfx_spear_throw", "sfx_bomb_throw" } } },
                { Cue.Throw, new[] { new[] { "sfx_spear_throw", "sfx_bomb_throw" },
                    new[] { "sfx_spear_poke" } } },
                { Cue.ShieldReturn, new[] { new[] { "vfx_perfectblock", "vfx_blocked" },
                    new[] { "sfx_metal_shield_blocked", "sfx_wood_blocked" } } },
                { Cue.ParryResponse, new[] { new[] { "vfx_perfectblock" }, new[] { "sfx_perfectblock" } } },
                { Cue.ParryStun, new[] { new[] { "vfx_gdking_stomp", "vfx_troll_groundslam" },
                    new[] { "sfx_gdking_stomp" } } },
                { Cue.CompanionAssign, new[] { new[] { "fx_creature_tamed" } } },
                { Cue.CompanionCommand, new[] { new[] { "fx_wolf_pet", "fx_boar_pet" } } },
                { Cue.Cleanse, new[] { new[] { "vfx_Potion_health_medium" }, new[] { "sfx_dverger_heal_finish" } } },
                { Cue.Heal, new[] { new[] { "vfx_Potion_health_medium", "vfx_HealthUpgrade" },
                    new[] { "sfx_dverger_heal_start" } } },
                { Cue.Recoil, new[] { new[] { "fx_perfectdodge" } } },
                { Cue.Launch, new[] { new[] { "fx_perfectdodge" },
                    new[] { "fx_footstep_stone_land", "fx_footstep_grass_land" } } },
                { Cue.RecallStick, new[] { new[] { "sfx_axe_hit", "sfx_spear_hit", "sfx_arrow_hit" } } },
                { Cue.RecallCall, new[] { new[] { "sfx_frozenking_charge_whoosh",
                    "sfx_fallenvalkyrie_attack_spin_charge", "sfx_battleaxe_swing_start" } } },
                { Cue.RecallCatch, new[] { new[] { "sfx_fist_metal_blocked", "sfx_metal_blocked" } } },
                { Cue.Whirl, new[] { new[] { "sfx_battleaxe_swing_wosh", "sfx_axe_swing" } } },
                { Cue.BombStick, new[] { new[] { "sfx_arrow_hit" }, new[] { "sfx_bombdynamite_fuse" } } },
                { Cue.Redirect, new[] { new[] { "vfx_HitSparks" }, new[] { "sfx_arrow_hit" } } },
                { Cue.ArmourBreak, new[] { new[] { "fx_GoblinShieldBreak", "fx_StaffShield_Break" },
                    new[] { "vfx_HitSparks" }, new[] { "sfx_metal_shield_blocked", "sfx_metal_blocked" } } },
                { Cue.Hover, new[] { new[] { "vfx_FernAshlands_puff", "vfx_bush_leaf_puff" } } },
                { Cue.Ridge, new[] { new[] { "vfx_troll_log_hitground", "vfx_RockHit" },
                    new[] { "sfx_rock_hit" } } },
                { Cue.BleedPool, new[] { new[] { "vfx_BloodDeath", "vfx_BloodHit" } } },
                { Cue.EmberTrail, new[] { new[] { "fx_Cinder_hit", "vfx_FireballHit" } } },
                { Cue.StormFist, new[] { new[] { "fx_lightningweapon_hit" } } },
                { Cue.StormBolt, new[] { new[] { "fx_chainlightning_hit" }, new[] { "fx_himminafl_hit", "vfx_FireWork_ThunderStone" },
                    new[] { "fx_footstep_stone_land", "fx_land" }, new[] { "sfx_weapons_lightning_impact" },
                    new[] { "sfx_thunder" } } },
                { Cue.PalmHit, new[] { new[] { "fx_backstab", "vfx_HitSparks" },
                    new[] { "sfx_unarmed_hit" }, new[] { "sfx_club_hit" } } },
                { Cue.PalmRefund, new[] { new[] { "vfx_StaminaUpgrade" }, new[] { "sfx_Potion_stamina_Start" } } },
                { Cue.BreathStart, new[] { new[] { "sfx_fire_ignite" } } },
                { Cue.BreathEnd, new[] { new[] { "fx_FoodSteam" } } },
                { Cue.CryRoar, new[] { new[] { "fx_Fader_Roar", "fx_DvergerMage_Nova_ring" },
                    new[] { "sfx_trollfire_roar" } } },
                { Cue.SpikeRise, new[] { new[] { "vfx_RockHit" }, new[] { "sfx_fader_fissure_pillar", "sfx_rock_hit" } } },
                { Cue.SpikeShatter, new[] { new[] { "vfx_RockDestroyed" }, new[] { "sfx_rock_destroyed" } } },
                { Cue.SpikeSink, new[] { new[] { "vfx_RockHit" }, new[] { "sfx_rock_hit" } } },
                { Cue.WallSlam, new[] { new[] { "vfx_RockHit" }, new[] { "fx_hit_camshake" },
                    new[] { "sfx_metal_shield_blocked" }, new[] { "sfx_jotunwarrior_impact_ground", "sfx_seeker_brute_groundslam_impact" } } },
                { Cue.WallRise, new[] { new[] { "vfx_RockHit" }, new[] { "sfx_rock_wall_crumble", "sfx_rock_hit" } } },
                { Cue.WallBurst, new[] { new[] { "vfx_RockDestroyed", "vfx_RockHit" }, new[] { "sfx_rock_destroyed" } } },
                { Cue.CryBurst, new[] { new[] { "fx_fireball_staff_explosion", "vfx_FireballHit" },
                    new[] { "sfx_imp_fireball_explode" } } },
                { Cue.WallHit, new[] { new[] { "vfx_RockHit" } } },
                { Cue.ResonatePulse, new[] { new[] { "fx_DvergerMage_Nova_ring" }, new[] { "vfx_perfectblock" }, new[] { "sfx_metal_shield_blocked_overlay", "sfx_metal_shield_blocked" } } },
                { Cue.BladeLaunchPhysical, new[] { new[] { "sfx_kromsword_swing", "sfx_sword_swing" } } },
                { Cue.BladeLaunchFire, new[] { new[] { "sfx_firestaff_launch" } } },
                { Cue.BladeLaunchFrost, new[] { new[] { "fx_iceshard_launch" }, new[] { "sfx_icestaff_start" } } },
                { Cue.BladeLaunchLightning, new[] { new[] { "sfx_weapons_lightning_chain" } } },
                { Cue.BladeLaunchPoison, new[] { new[] { "sfx_Poison_Start" } } },
                { Cue.BladeLaunchSpirit, new[] { new[] { "sfx_wraith_attack" } } },
                { Cue.BladeLaunchBlood, new[] { new[] { "sfx_weapons_blood_impact" } } },
                { Cue.BladeHitPhysical, new[] { new[] { "vfx_HitSparks" }, new[] { "sfx_sword_hit", "sfx_hit" } } },
                { Cue.BladeHitFire, new[] { new[] { "fx_Cinder_hit", "vfx_FireballHit" }, new[] { "sfx_imp_fireball_explode" } } },
                { Cue.BladeHitFrost, new[] { new[] { "fx_iceshard_hit", "vfx_ice_hit" }, new[] { "sfx_ice_hit" } } },
                { Cue.BladeHitLightning, new[] { new[] { "fx_lightningweapon_hit" }, new[] { "sfx_weapons_lightning_impact" } } },
                { Cue.BladeHitPoison, new[] { new[] { "vfx_poisonarrow_hit" }, new[] { "sfx_blob_hit" } } },
                { Cue.BladeHitSpirit, new[] { new[] { "vfx_ghost_hit" }, new[] { "sfx_ghost_attack_hit" } } },
                { Cue.BladeHitBlood, new[] { new[] { "fx_bloodweapon_hit", "vfx_BloodHit" }, new[] { "sfx_weapons_blood_impact" } } },
                { Cue.BladeEndPhysical, new[] { new[] { "vfx_RockHit" }, new[] { "sfx_rock_hit" } } },
                { Cue.BladeEndFire, new[] { new[] { "fx_Cinder_hit", "vfx_FireballHit" } } },
                { Cue.BladeEndFrost, new[] { new[] { "fx_iceshard_hit" }, new[] { "sfx_ice_destroyed" } } },
                { Cue.BladeEndLightning, new[] { new[] { "fx_chainlightning_hit" } } },
                { Cue.BladeEndPoison, new[] { new[] { "vfx_BombBlob_explode_poison" } } },
                { Cue.BladeEndSpirit, new[] { new[] { "vfx_ghost_death" } } },
                { Cue.BladeEndBlood, new[] { new[] { "vfx_BloodHit" } } },
                { Cue.CutArc, new[] { new[] { "sfx_sword_swing", "sfx_kromsword_swing" } } },
                { Cue.CutCross, new[] { new[] { "vfx_BloodHit" },
                    new[] { "sfx_weapons_blood_impact", "sfx_sword_hit" } } },
                { Cue.FlurrySlash, new[] { new[] { "sfx_sword_swing" } } },
                { Cue.FlurryStage, new[] { new[] { "sfx_metal_blocked", "sfx_hit" } } },
                { Cue.FlurryRelease, new[] { new[] { "fx_crit", "vfx_HitSparks" },
                    new[] { "sfx_kromsword_swing", "sfx_sword_swing" }, new[] { "sfx_sword_hit" } } },
                { Cue.SplinterLaunch, new[] { new[] { "sfx_spear_throw", "sfx_bomb_throw" }, new[] { "sfx_metal_blocked" } } },
                { Cue.SplinterHit, new[] { new[] { "vfx_HitSparks" }, new[] { "sfx_arrow_hit" }, new[] { "sfx_metal_blocked" } } },
                { Cue.SplinterImpale, new[] { new[] { "fx_bloodweapon_hit", "vfx_BloodHit" },
                    new[] { "vfx_HitSparks" }, new[] { "sfx_sword_hit" }, new[] { "sfx_weapons_blood_impact" } } },
                { Cue.FanLaunch, new[] { new[] { "sfx_knife_swing" }, new[] { "sfx_bow_fire_silent", "sfx_bow_fire" } } },
                { Cue.FanHit, new[] { new[] { "vfx_HitSparks" }, new[] { "vfx_BloodHit" }, new[] { "sfx_arrow_hit" } } },
                { Cue.DashStart, new[] { new[] { "fx_perfectdodge" }, new[] { "sfx_dodge" }, new[] { "sfx_knife_swing" } } },
                { Cue.DashPass, new[] { new[] { "vfx_HitSparks" }, new[] { "vfx_BloodHit" }, new[] { "sfx_arrow_hit" } } },
                { Cue.DashEnd, new[] { new[] { "fx_footstep_stone_land", "fx_footstep_grass_land" }, new[] { "sfx_land" } } },
                { Cue.FangBite, new[] { new[] { "vfx_poisonarrow_hit", "vfx_Poison" }, new[] { "sfx_asksvin_bite", "sfx_knife_swing" },
                    new[] { "sfx_Poison_Start" } } },
                { Cue.CleaveSwing, new[] { new[] { "sfx_battleaxe_swing_wosh", "sfx_axe_swing" } } },
                { Cue.CleaveHit, new[] { new[] { "vfx_clubhit", "vfx_HitSparks" }, new[] { "sfx_axe_hit" } } },
                { Cue.HaulThrow, new[] { new[] { "sfx_grapplinghook_fire", "sfx_spear_throw" } } },
                { Cue.HaulHook, new[] { new[] { "fx_backstab", "vfx_HitSparks" },
                    new[] { "sfx_grapplinghook_hit", "sfx_arrow_hit" }, new[] { "sfx_grapplinghook_pull" } } },
                { Cue.HaulArrive, new[] { new[] { "vfx_HitSparks" }, new[] { "fx_footstep_stone_land", "fx_footstep_grass_land" },
                                          new[] { "vfx_clubhit" }, new[] { "sfx_axe_hit" },
                                          new[] { "fx_hit_camshake" } } },
                { Cue.HaulTaut, new[] { new[] { "vfx_HitSparks" }, new[] { "sfx_metal_blocked" } } },
                { Cue.WhirlStart, new[] { new[] { "vfx_BloodHit" }, new[] { "sfx_weapons_blood_enable" },
                    new[] { "sfx_fallenvalkyrie_attack_spin_charge", "sfx_battleaxe_swing_start" },
                    new[] { "sfx_fallenvalkyrie_attack_spin_release", "sfx_battleaxe_swing_wosh" } } },
                { Cue.WhirlTick, new[] { new[] { "vfx_BloodHit" }, new[] { "sfx_axe_hit" } } },
            };

        // loads one prefab per recipe layer when the local player spawns
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Prewarm
        {
            /// <summary>
            /// Runs only for the local player on a process with graphics, and gathers one prefab
            /// per recipe layer before handing the list to Fx.Prewarm.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Env.Headless) return;
                try
                {
                    var prefabs = new List<GameObject>();
                    var scene = ZNetScene.instance;
                    foreach (var layers in recipes.Values)
                    {
                        foreach (var names in layers)
                        {
                            GameObject prefab = null;
                            foreach (var name in names)
                            {
                                // Tries each name against the scene directly, without touching the
                                // Resolve cache, and keeps the first one found.
                                prefab = scene != null ? scene.GetPrefab(name) : null;
                                if (prefab != null) break;
                            }
                            // If no name is in the scene, only the first name goes through
                            // Resolve, which also tries Jotunn's cache and records a miss.
                            if (prefab == null && names.Length != 0) prefab = Resolve(names[0]);
                            if (prefab != null) prefabs.Add(prefab);
                        }
                    }
                    // The list can contain the same prefab more than once, because many recipes
                    // share rows.
                    Fx.Prewarm(prefabs);
                }
                catch (Exception e)
                {
                    // A failure here is only logged, so spawning goes on without prewarm.
                    Plugin.Log?.LogWarning("[WaveFx] prewarm: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Game.Start clears both the RPC mark and the prefab cache, so the next Play or spawn
        /// registers again and names resolve afresh.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class Hook
        {
            private static void Postfix()
            {
                registered = null;
                found.Clear();
            }
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class HookNet
        {
            private static void Postfix()
            {
                // A new ZNet clears only the registration mark; cached prefabs stay until the
                // scene changes.
                registered = null;
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class HookSpawn
        {
            private static void Postfix()
            {
                // Registers as soon as a player spawns, so cues from peers are handled before this
                // client sends any cue of its own.
                Register();
            }
        }
    }
}
