/*
 * Shows short visual and audio cues for staff actions on every peer. Play sends a cue, an element
 * index, a position, a direction and a size through a routed RPC, or calls Show directly when no
 * RPC instance exists. Each receiver's Show drops cues that are beyond camera range or repeated
 * nearby. It then builds particle bursts, expanding rings, embers or a game effect, and plays at
 * most one resolved clip per sound layer. Every spawned object gets a timed Destroy, and lights
 * dim through Fade. Harmony postfixes reset and redo the RPC registration when the network or game
 * starts, and prewarm sounds when the local player spawns.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree
{
    /// <summary>
    ///  Client-side staff colour cues: spark bursts, expanding rings, brief lights and sounds,
    ///  broadcast to every peer and shown only within audible range.
    /// </summary>
    public static class WeaverFx
    {
        /// <summary>
        /// Count is not a cue: it sizes Shown and Seen and bounds the check in Show and the loop in
        /// Prewarm, so new cues belong before it. Cues cross the network as ints, so every peer
        /// must agree on this numbering.
        /// </summary>
        public enum Cue
        {
            Charge, Full, Release, ConcordHit,
            Attune, AttuneFull, FlameSurge, StormExtend, ThunderEmbers, Mantle,
            ShiftReady, ShiftCast,
            AttuneGain, AttuneMaximum, ResonanceComplete, ResonanceGain,
            Count,
        }

        /// <summary>
        /// Indexed by the element clamped to 0..2, in the same order as the ElementSfx rows. Full,
        /// Release and ConcordHit draw all three colours in this order.
        /// </summary>
        public static readonly Color[] Colour = { new Color(1f, .48f, .08f), new Color(.45f, .9f, 1f), new Color(.78f, .72f, 1f) };

        /// <summary>
        /// Each row lists alternatives for one layer, and only the first clip that resolves is
        /// played.
        /// </summary>
        private static readonly string[][] ElementSfx =
        {
            new[] { "sfx_FireAddFuel", "sfx_imp_fireball_launch", "sfx_hit" },          // Ember
            new[] { "sfx_ice_hit", "sfx_icestaff_start" },                              // Frost
            new[] { "sfx_weapons_lightning_enable", "sfx_StaffLightning_charge" },       // Storm
        };

        /// <summary>
        /// Both dictionaries are keyed by cue * 4 + clamp(e + 1, 0, 3) and hold the time and
        /// position of the last display, which Show uses to suppress near-identical repeats.
        /// </summary>
        private static readonly Dictionary<int, float> lastAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, Vector3> lastPos = new Dictionary<int, Vector3>();

        private const string Rpc = "PT_WeaverFx";
        /// <summary>
        /// The ZRoutedRpc instance that holds the handler, compared by reference so a new instance
        /// gets a fresh registration. The hooks below reset it to null.
        /// </summary>
        private static ZRoutedRpc registered;

        /// <summary>
        /// Per-cue count of cues that passed the range and repeat filters in Show. It is
        /// incremented before any effect is built, so it also counts cues whose effects failed to
        /// spawn.
        /// </summary>
        public static readonly int[] Shown = new int[(int)Cue.Count];
        /// <summary>
        ///  Names of the effects and sound clips each cue actually produced.
        /// </summary>
        public static readonly HashSet<string>[] Seen = MakeSeen();

        /// <summary>
        /// Gives every cue its own empty set, so Seen[(int)cue] is never null in Show.
        /// </summary>
        private static HashSet<string>[] MakeSeen()
        {
            var s = new HashSet<string>[(int)Cue.Count];
            for (int i = 0; i < s.Length; i++) s[i] = new HashSet<string>();
            return s;
        }

        /// <summary>
        /// Returns sound layers, where each inner array lists alternatives for one layer. The
        /// element is clamped, so e = 5 selects the Storm row and e = -1 the Ember row. ConcordHit,
        /// AttuneGain, AttuneMaximum, ResonanceComplete and ResonanceGain have no case and fall
        /// through to the empty result, so they are silent.
        /// </summary>
        private static string[][] Sounds(Cue cue, int e)
        {
            int n = Mathf.Clamp(e, 0, 2);
            switch (cue)
            {
                case Cue.Charge: return new[] { ElementSfx[n] };
                case Cue.Full: return new[] { new[] { "sfx_runestone_activate", "sfx_StaffLightning_charge" } };
                case Cue.Release: return new[] { new[] { "sfx_stafforbofahri_cast", "sfx_staff_elder_cast" } };
                case Cue.Attune: return new[] { ElementSfx[n] };
                // Two layers, so a full attune can play both an element clip and a runestone or
                // charge clip.
                case Cue.AttuneFull: return new[] { ElementSfx[n], new[] { "sfx_runestone_activate", "sfx_StaffLightning_charge" } };
                // Two layers: a fire clip and an ice clip, each picked from its own alternatives.
                case Cue.FlameSurge: return new[] { new[] { "sfx_imp_fireball_explode", "sfx_FireAddFuel" }, new[] { "sfx_ice_destroyed", "sfx_malicious_ice_break" } };
                case Cue.StormExtend: return new[] { new[] { "sfx_ice_hit" } };
                case Cue.ThunderEmbers: return new[] { new[] { "sfx_weapons_lightning_impact", "sfx_weapons_lightning_chain" } };
                case Cue.Mantle: return new[] { new[] { "sfx_shieldgenerator_hit", "sfx_runestone_activate" } };
                case Cue.ShiftReady: return new[] { new[] { "sfx_StaffLightning_charge", "sfx_runestone_activate" } };
                case Cue.ShiftCast: return new[] { new[] { "sfx_staff_elder_cast", "sfx_stafforbofahri_cast" } };
            }
            return new string[0][];
        }

        /// <summary>
        /// Returns early when there is no RPC instance or the current one already has the handler.
        /// The handler ignores the sender and casts the int back to Cue, and Show then
        /// bounds-checks it.
        /// </summary>
        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            // The generic argument order must match the argument order of InvokeRoutedRPC in Play.
            ZRoutedRpc.instance.Register<int, int, Vector3, Vector3, float>(Rpc,
                (sender, cue, e, at, dir, size) => Show((Cue)cue, e, at, dir, size));
            registered = ZRoutedRpc.instance;
        }

        /// <summary>
        ///  Plays a cue for everybody; without a network the cue is shown locally only.
        ///  <paramref name="dir"/> aims the flash, <paramref name="size"/> scales it.
        /// </summary>
        public static void Play(Cue cue, int e, Vector3 at, Vector3 dir = default, float size = 1f)
        {
            // Register runs first so the handler exists before the broadcast. When an RPC instance
            // exists, Show is not called directly here, and local display goes through that
            // handler.
            Register();
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, (int)cue, e, at, dir, size);
            else Show(cue, e, at, dir, size);
        }

        /// <summary>
        /// Gives corner i of a triangle with radius r, in the plane of the camera's right vector
        /// and world up, starting at the top. For i = 0 the angle is 90°, which gives (0, r)
        /// straight up. For i = 1 it is 210°, which is lower left, and for i = 2 it is 330°, lower
        /// right. World right is used without a camera.
        /// </summary>
        private static Vector3 Tri(int i, float r)
        {
            var cam = GameCamera.instance;
            var right = cam != null ? cam.transform.right : Vector3.right;
            float a = (90f + i * 120f) * Mathf.Deg2Rad;
            return right * (Mathf.Cos(a) * r) + Vector3.up * (Mathf.Sin(a) * r);
        }

        /// <summary>
        ///  A one-shot spark burst with a glowing core and a brief fading point light.
        /// </summary>
        internal static void Burst(Vector3 at, Color col, float radius, int sparks, Vector3 aim, float speed)
        {
            // Without the glow material nothing is created. The spark system sits on the root
            // object, with the core and light as children, so the single Destroy at the end
            // removes all three.
            var mat = InfusionLook.Glow();
            if (mat == null) return;
            var go = new GameObject("PT_WeaverFlash");
            go.transform.position = at;
            // A cone shape emits along local forward, so this rotation aims the sparks. A
            // near-zero aim falls back to up, because LookRotation needs a non-zero vector.
            go.transform.rotation = Quaternion.LookRotation(aim.sqrMagnitude > 1e-4f ? aim : Vector3.up);

            var bang = go.AddComponent<ParticleSystem>();
            // A freshly added ParticleSystem may already be playing, and Unity rejects changing
            // duration on a playing system, so it is stopped and cleared before configuration.
            bang.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = bang.main;
            m.loop = false; m.duration = .1f; m.playOnAwake = false;
            m.startLifetime = new ParticleSystem.MinMaxCurve(.3f, .5f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(speed * .5f, speed);
            m.startSize = new ParticleSystem.MinMaxCurve(.05f, .09f);
            m.startColor = new Color(col.r, col.g, col.b, 1f);
            m.gravityModifier = .35f;
            // The limit leaves room for the whole burst. Sparks arrive doubled from Flash, so 10
            // requested sparks become a burst of 20.
            m.maxParticles = sparks + 1;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = bang.emission; em.rateOverTime = 0f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)sparks) });
            var sh = bang.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 55f; sh.radius = .02f;
            var fade = bang.colorOverLifetime; fade.enabled = true;
            var g = new Gradient();
            // The white colour keys leave startColor unchanged, while alpha runs from 1 down to 0
            // over each particle's life.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            fade.color = new ParticleSystem.MinMaxGradient(g);
            var r = go.GetComponent<ParticleSystemRenderer>();
            // Stretch mode draws sparks as streaks along their velocity, and velocityScale sets
            // how long each streak is.
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = .08f; r.lengthScale = 2.5f;
            r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            r.sharedMaterial = mat;
            bang.Play();

            var coreGo = new GameObject("PT_WeaverCore");
            coreGo.transform.SetParent(go.transform, false);
            var core = coreGo.AddComponent<ParticleSystem>();
            core.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var cm = core.main;
            cm.loop = false; cm.duration = .1f; cm.playOnAwake = false;
            // A single unmoving billboard particle, as wide as the burst diameter, that shrinks to
            // 20% of that size over 0.3 s.
            cm.startLifetime = 0.3f; cm.startSpeed = 0f; cm.startSize = radius * 2f; cm.maxParticles = 1;
            cm.startColor = new Color(col.r, col.g, col.b, .8f);
            cm.simulationSpace = ParticleSystemSimulationSpace.World;
            var ce = core.emission; ce.rateOverTime = 0f;
            ce.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
            var cs = core.shape; cs.enabled = false;
            var sol = core.sizeOverLifetime; sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, .2f));
            var fade2 = core.colorOverLifetime; fade2.enabled = true; fade2.color = new ParticleSystem.MinMaxGradient(g);
            var rr = coreGo.GetComponent<ParticleSystemRenderer>();
            rr.renderMode = ParticleSystemRenderMode.Billboard;
            rr.shadowCastingMode = ShadowCastingMode.Off; rr.receiveShadows = false;
            rr.sharedMaterial = mat;
            core.Play();

            var lg = new GameObject("PT_WeaverLight");
            lg.transform.SetParent(go.transform, false);
            var light = lg.AddComponent<Light>();
            light.type = LightType.Point;
            light.shadows = LightShadows.None;
            light.color = col;
            // For a Flash with radius .12 at size 1, Burst receives .384, so the range is 2.304,
            // inside the clamp of 1.5 to 5.
            light.range = Mathf.Clamp(radius * 6f, 1.5f, 5f);
            light.intensity = 2.2f;
            // Set captures the 2.2 intensity just assigned and lowers it to zero over 0.3 s.
            var fade3 = lg.AddComponent<Fade>(); fade3.Set(light, .3f);

            // One second outlasts the longest spark, which lives up to 0.1 s of emission plus 0.5
            // s of life.
            UnityEngine.Object.Destroy(go, 1f);
        }

        /// <summary>
        ///  A point just in front of the player's right hand, or of the body centre without one.
        /// </summary>
        public static Vector3 Hand(Player p)
        {
            // A null player gives the world origin. The point sits .3 in front of the hand or
            // centre and .1 above it.
            if (p == null) return Vector3.zero;
            var vis = p.m_visEquipment != null ? p.m_visEquipment.m_rightHand : null;
            return (vis != null ? vis.position : p.GetCenterPoint()) + p.transform.forward * .3f + Vector3.up * .1f;
        }

        private static void Show(Cue cue, int e, Vector3 at, Vector3 dir, float size)
        {
            // The cue arrives as an int from the network, so values outside the enum are dropped
            // here. Headless peers show nothing.
            if (cue < Cue.Charge || cue >= Cue.Count || Env.Headless) return;
            var cam = GameCamera.instance;
            // The range check applies only when a camera exists, and it compares squared distances
            // to avoid a square root.
            if (cam != null && (cam.transform.position - at).sqrMagnitude > Tunables.Of("fx.audible") * Tunables.Of("fx.audible")) return;
            // Maps e = -1..2 to slots 0..3 within each cue. For example, Release with e = 1 gives
            // 2 * 4 + 2 = 10, and any e of 2 or more shares slot 3.
            int ck = (int)cue * 4 + Mathf.Clamp(e + 1, 0, 3);
            // A repeat is dropped only when it falls inside the window, which is at least 0.15 s,
            // and also lies within 1 m of the previous position. A cue elsewhere still shows and
            // replaces the stored entry.
            if (lastAt.TryGetValue(ck, out var t) && Time.time - t < Mathf.Max(.15f, Tunables.Of("fx.repeat")))
                if ((lastPos[ck] - at).sqrMagnitude < 1f) return;
            lastAt[ck] = Time.time; lastPos[ck] = at;
            Shown[(int)cue]++;
            // Element for colour only. The unclamped e still goes to Sounds, which clamps it the
            // same way.
            int el = Mathf.Clamp(e, 0, 2);
            var col = Colour[el];
            var seen = Seen[(int)cue];
            // The size is clamped to .3 to 1.5, so a size of 3 draws the same as 1.5.
            float s = Mathf.Clamp(size, .3f, 1.5f);
            var up = Vector3.up;

            switch (cue)
            {
                case Cue.Charge:
                    Flash(at, col, .12f * s, 6, up, 2.2f);
                    Circle(at, col, .7f * s);
                    break;
                case Cue.Full:
                    // One flash per element colour at the triangle corners, regardless of e.
                    for (int i = 0; i < 3; i++) Flash(at + Tri(i, .22f), Colour[i], .08f * s, 5, up, 2.2f);
                    break;
                case Cue.Release:
                {
                    var aim = dir.sqrMagnitude > 1e-4f ? dir.normalized : up;
                    // Corners sit further out than in Full, with the sparks aimed along dir.
                    for (int i = 0; i < 3; i++) Flash(at + Tri(i, .38f), Colour[i], .1f * s, 7, aim, 3f);
                    Circle(at, col, 1.1f * s);
                    break;
                }
                case Cue.ConcordHit:
                {
                    var aim = dir.sqrMagnitude > 1e-4f ? dir.normalized : up;
                    for (int i = 0; i < 3; i++) Flash(at, Colour[i], .08f * s, 4, aim, 2.5f);
                    break;
                }
                case Cue.Attune:
                    Flash(at, col, .09f * s, 4, up, 1.5f);
                    Circle(at, col, .55f * s);
                    break;
                case Cue.AttuneFull:
                    Flash(at, col, .14f * s, 8, up, 2.2f);
                    Circle(at, col, .9f * s);
                    break;
                case Cue.FlameSurge:
                    // The game's fireball hit is shown at half scale under an orange flash and 16
                    // embers, with a small flash in Colour[1].
                    Vanilla("vfx_FireballHit", at, .5f, seen);
                    Flash(at, Colour[0], .16f * s, 10, up, 3f);
                    Embers(at, Colour[0], 16);
                    seen.Add("PT_WeaverEmbers");
                    Flash(at, Colour[1], .04f * s, 5, up, 1.5f);
                    break;
                case Cue.StormExtend:
                    Flash(at, Colour[1], .12f * s, 5, up, 1.2f);
                    Flash(at, Colour[2], .05f * s, 5, up, 3f);
                    break;
                case Cue.ThunderEmbers:
                    Flash(at, Colour[2], .1f * s, 8, up, 3.5f);
                    Flash(at, Colour[0], .05f * s, 4, up, 1.5f);
                    break;
                case Cue.Mantle:
                    Circle(at, col, .7f * s);
                    break;
                case Cue.ShiftReady:
                    // Uses the next element's colour, so el 2 wraps to Colour[0].
                    Circle(at, Colour[(el + 1) % 3], .9f * s);
                    break;
                case Cue.ShiftCast:
                    Flash(at, col, .12f * s, 8, dir.sqrMagnitude > 1e-4f ? dir.normalized : up, 4f);
                    Circle(at, col, .8f * s);
                    break;
            }
            // Sound: per layer, the first clip that resolves plays.
            var rot = dir.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;
            // If the spawn returns null, break abandons the rest of that layer's alternatives
            // instead of trying the next clip. Each played clip is removed after 4 s.
            foreach (var layer in Sounds(cue, e))
                foreach (var name in layer)
                {
                    var clip = WaveFx.Resolve(name); if (clip == null) continue;
                    var go = Fx.Local(clip, at, rot);
                    if (go == null) break;
                    seen.Add(name);
                    UnityEngine.Object.Destroy(go, 4f);
                    break;
                }

            // Every flash is enlarged before it reaches Burst: radius times 3.2, sparks times 2
            // and speed times 1.6. The spark count must stay within short range after doubling.
            void Flash(Vector3 p, Color tint, float radius, int sparks, Vector3 aimAt, float speed = 2.2f)
            {
                Burst(p, tint, radius * 3.2f, sparks * 2, aimAt, speed * 1.6f);
                seen.Add("PT_WeaverFlash");
            }

            // Records the ring name in the cue's Seen set after asking Ring to build it.
            void Circle(Vector3 p, Color tint, float radius)
            {
                Ring.Make(p, tint, radius);
                seen.Add("PT_WeaverRing");
            }
        }

        /// <summary>
        /// Hierarchy scaling mode makes the transform scale reach every particle system in the
        /// effect, so the localScale multiply that follows actually shrinks or grows the particles.
        /// </summary>
        private static void Vanilla(string name, Vector3 at, float scale, HashSet<string> seen)
        {
            var p = WaveFx.Resolve(name); if (p == null) return;
            var go = Fx.Local(p, at, Quaternion.identity);
            if (go == null) return;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var m = ps.main;
                m.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            go.transform.localScale *= scale;
            seen.Add(name);
            UnityEngine.Object.Destroy(go, 3f);
        }

        /// <summary>
        ///  A handful of small rising embers that cool from white to orange and fade out.
        /// </summary>
        private static void Embers(Vector3 at, Color col, int count)
        {
            // The embers have their own root object, removed after 1.5 s, which covers 0.2 s of
            // emission plus up to 1.1 s of life.
            var mat = InfusionLook.Glow();
            if (mat == null) return;
            var go = new GameObject("PT_WeaverEmbers");
            go.transform.position = at;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = false;
            m.duration = 0.2f;
            m.playOnAwake = false;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.6f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.08f);
            m.startColor = new Color(col.r, col.g, col.b, 1f);
            // The negative gravity makes the embers rise, and the noise module adds drift.
            m.gravityModifier = new ParticleSystem.MinMaxCurve(-0.15f);
            m.maxParticles = count;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            var e = ps.emission;
            e.rateOverTime = 0f;
            e.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.35f;
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.6f);
            noise.frequency = 1.5f;
            var col0 = ps.colorOverLifetime;
            col0.enabled = true;
            var gr = new Gradient();
            // The gradient multiplies startColor, going from white to orange while alpha holds
            // near full until 60% of life and then falls to zero.
            gr.SetKeys(new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(new Color(1f, 0.4f, 0.1f), 1f),
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(0.8f, 0.6f),
                    new GradientAlphaKey(0f, 1f),
                });
            col0.color = new ParticleSystem.MinMaxGradient(gr);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.sharedMaterial = mat;
            ps.Play();
            UnityEngine.Object.Destroy(go, 1.5f);
        }

        /// <summary>
        ///  A thin lit circle that grows and fades over its life. Each cast makes its own instance
        ///  with its own colour, and the object removes itself.
        /// </summary>
        internal sealed class Ring : MonoBehaviour
        {
            /// <summary>
            /// Each instance keeps its own centre, colour, radius and birth time, which Step reads
            /// every frame.
            /// </summary>
            private LineRenderer line;
            private Color col;
            private float radius;
            private float born;
            private Vector3 centre;
            private const int Points = 48;
            private const float Life = 0.6f;

            private static Material lineMat;
            /// <summary>
            /// Built once and cached in a static. The 4x32 texture peaks at its middle rows and
            /// falls to zero at its edges through smoothstep: row 0 gives about 0, and row 15 gives
            /// about 254. Stretched across the line width, it gives the ring soft edges.
            /// </summary>
            private static Material LineMat()
            {
                if (lineMat != null) return lineMat;
                var src = InfusionLook.Glow();
                if (src == null) return null;
                var tex = new Texture2D(4, 32, TextureFormat.RGBA32, false) { name = "PT_WeaverLine", wrapMode = TextureWrapMode.Clamp };
                var px = new Color32[128];
                for (int y = 0; y < 32; y++)
                {
                    float d = Mathf.Abs((y + .5f) / 32f * 2f - 1f);
                    float f = Mathf.Clamp01(1f - d);
                    f = f * f * (3f - 2f * f);
                    byte b = (byte)(f * 255);
                    for (int x = 0; x < 4; x++) px[y * 4 + x] = new Color32(b, b, b, b);
                }
                tex.SetPixels32(px);
                // No mipmaps are generated, and the CPU copy of the pixels is released after
                // upload.
                tex.Apply(false, true);
                UnityEngine.Object.DontDestroyOnLoad(tex);
                lineMat = new Material(src) { name = "PT_WeaverLine", mainTexture = tex };
                // The texture is set under both property names, since the source shader may use
                // either one.
                foreach (var prop in new[] { "_MainTex", "_BaseMap" })
                    if (lineMat.HasProperty(prop)) lineMat.SetTexture(prop, tex);
                UnityEngine.Object.DontDestroyOnLoad(lineMat);
                return lineMat;
            }

            /// <summary>
            /// Returns without a ring when no line material can be built. The Destroy at Life + .1
            /// s ends the object just after the fade completes.
            /// </summary>
            public static void Make(Vector3 at, Color c, float r)
            {
                var lm = LineMat();
                if (lm == null) return;
                var go = new GameObject("PT_WeaverRing");
                var ring = go.AddComponent<Ring>();
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.loop = true;
                lr.positionCount = Points;
                lr.alignment = LineAlignment.View;
                lr.widthMultiplier = .27f;
                lr.numCapVertices = 0;
                lr.sharedMaterial = lm;
                lr.textureMode = LineTextureMode.Stretch;
                lr.shadowCastingMode = ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.lightProbeUsage = LightProbeUsage.Off;
                lr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                ring.line = lr;
                ring.col = c;
                ring.radius = r;
                ring.born = Time.time;
                ring.centre = at;
                // Runs Step once right away, so the ring has its positions and colour before its
                // first Update.
                ring.Step();
                var ling = go.AddComponent<Light>();
                ling.type = LightType.Point;
                ling.shadows = LightShadows.None;
                ling.color = c;
                // The light range is three times the radius, clamped to 2 to 6, for example 2.1
                // for a radius of .7.
                ling.range = Mathf.Clamp(r * 3f, 2f, 6f);
                ling.intensity = 2f;
                go.AddComponent<Fade>().Set(ling, Life);
                go.transform.position = at;
                UnityEngine.Object.Destroy(go, Life + .1f);
            }

            private void Update() => Step();

            /// <summary>
            /// Uses a quadratic ease-out from 35% to 100% of the radius, laid out flat in the XZ
            /// plane. At t = .5, eased is .75, so r is about .84 of the radius, and alpha, which is
            /// 1 - t², is .75.
            /// </summary>
            private void Step()
            {
                float t = Mathf.Clamp01((Time.time - born) / Life);
                float eased = 1f - (1f - t) * (1f - t);
                float r = radius * .35f + (radius - radius * .35f) * eased;
                for (int i = 0; i < Points; i++)
                {
                    float a = i * 3.1415927f * 2f / Points;
                    line.SetPosition(i, centre + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
                }
                Color fc = new Color(col.r, col.g, col.b, 1f - t * t);
                line.startColor = fc;
                line.endColor = fc;
            }
        }

        /// <summary>Fade an existing light to off.</summary>
        private sealed class Fade : MonoBehaviour
        {
            private Light light;
            private float from;
            private float born;
            private float life;
            /// <summary>
            /// Must be called after the light's intensity is set, because that value becomes the
            /// starting point of a linear fade to zero over the given seconds.
            /// </summary>
            public void Set(Light l, float seconds)
            {
                light = l;
                from = l.intensity;
                born = Time.time;
                life = seconds;
            }
            private void Update()
            {
                if (light != null) light.intensity = from * Mathf.Clamp01(1f - (Time.time - born) / life);
            }
        }

        #region Wiring

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Prewarm
        {
            private static bool Prepare() => true;

            /// <summary>
            /// Runs only for the local player on a client with graphics. For every cue and element,
            /// it collects the first resolvable clip of each layer, plus the fireball effect, and
            /// passes them on for prewarming. Glow is also called so its material exists before the
            /// first cue. Failures are only logged, so spawning continues.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Env.Headless) return;
                Register();
                try
                {
                    var roots = new List<GameObject>();
                    for (int c = 0; c < (int)Cue.Count; c++)
                        for (int e = 0; e < 3; e++)
                            foreach (var layer in Sounds((Cue)c, e))
                                foreach (var name in layer)
                                {
                                    var clip = WaveFx.Resolve(name); if (clip == null) continue;
                                    roots.Add(clip);
                                    break;
                                }
                    var fire = WaveFx.Resolve("vfx_FireballHit");
                    if (fire != null) roots.Add(fire);
                    Fx.Prewarm(roots);
                    InfusionLook.Glow();
                }
                catch (Exception ex) { Plugin.Log?.LogWarning("[WeaverFx] prewarm: " + ex.Message); }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class HookNet
        {
            private static bool Prepare() => true;

            /// <summary>
            /// Clearing the stored instance makes the next Register call install the handler again.
            /// </summary>
            private static void Postfix() => registered = null;
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class HookGame
        {
            private static bool Prepare() => true;

            private static void Postfix()
            {
                // Forces a fresh registration at game start rather than waiting for the first
                // Play.
                registered = null;
                Register();
            }
        }

        #endregion
    }
}
