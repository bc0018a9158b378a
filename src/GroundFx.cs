using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public sealed class GroundFxSpec
    {
        public string Name;
        public string[] From;
        public float Rate;
        public float Cap;
        public float Side;
        public float Lift;
        public float Gravity;
        public float Edge;
        public Vector2 Life;
        public Vector2 Size;
        public Vector2 Up;
        public float Far = 45f;
        public Color Tint = Color.white;

        internal ParticleSystem Template;
        internal bool Tried;
        internal string Source;
        internal readonly Stack<ParticleSystem> Spare = new Stack<ParticleSystem>();
    }

    /// Crystal blades grown on a patch's skin - glassy and unmoving.
    public sealed class GroundShardSpec
    {
        public string[] From;
        public float PerM2 = 0.8f;
        public float Max = 22f;
        public float Min = 4f;
        public Vector2 Length = new Vector2(0.22f, 0.7f);
        public Color Tint = Color.white;
        public Color Emission = Color.black;

        internal Mesh Mesh;
        internal Material Material;
        internal bool Tried;
        internal string Source;
        internal int Axis;
        internal Vector3 Centre;
        internal Vector3 Extent;
    }

    /// What does the ground itself say - light, sound, little motes - so a patch you walk onto
    /// stops being a sticker on the ground's hide and becomes part of it. Effect prefabs are mined
    /// from Valheim the same way the auras are, and the one place that destroys what it makes is
    /// the teardown.
    public static class GroundFx
    {
        static Transform shelf;
        static int generation;
        static readonly Light[] lights = new Light[2];
        static readonly GroundPatchRenderer[] lit = new GroundPatchRenderer[2];
        static readonly AudioSource[] loops = new AudioSource[3];
        static readonly GroundPatchRenderer[] voiced = new GroundPatchRenderer[3];
        static readonly AudioSource[] shots = new AudioSource[3];
        static ParticleSystem.EmitParams ep;
        static Driver driver;

        const int Voices = 3;
        const int Shots = 3;

        static Transform Shelf()
        {
            if (shelf != null) return shelf;
            GameObject go = new GameObject("PT_GroundFxTemplates");
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            return shelf = go.transform;
        }

        internal static void Wake() { Ensure(); }

        /// Copied before anything moves, because the source is a hit effect and its velocities,
        /// colour over lifetime and sub-emitters are violent things that only make sense on one.
        /// What is kept is what the source is made of; what the ground says is decided here.
        static ParticleSystem Template(GroundFxSpec s)
        {
            // Tried is set before any work, so a spec whose sources all fail is searched once and
            // then returns null until Forget resets it.
            if (s.Tried) return s.Template;
            s.Tried = true;
            if (s.From == null) return null;
            foreach (string from in s.From)
            {
                int slash = from.IndexOf('/');
                string prefabName = slash < 0 ? from : from.Substring(0, slash);
                string childName = slash < 0 ? null : from.Substring(slash + 1);
                GameObject source = WaveFx.Resolve(prefabName);
                if (source == null) continue;
                ParticleSystem src = null;
                foreach (ParticleSystem ps in source.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystemRenderer rend = ps.GetComponent<ParticleSystemRenderer>();
                    if (rend == null || rend.sharedMaterial == null) continue;
                    // A name after the slash, as in "prefab/child", picks that child; without one
                    // the first particle system that has a renderer material is used.
                    if (childName != null && ps.name != childName) continue;
                    src = ps;
                    break;
                }
                if (src == null) continue;

                // The copy is made with network init suppressed, and the template is tucked
                // inside this mod's own switched-off root.
                GameObject held;
                // The flag is cleared in finally so a throwing Instantiate cannot leave network
                // init switched off for every later spawn in the game.
                ZNetView.m_forceDisableInit = true;
                try { held = Object.Instantiate(src.gameObject, Shelf()); } finally { ZNetView.m_forceDisableInit = false; }
                held.name = "PT_GroundFx_" + s.Name;
                held.SetActive(true);
                held.transform.localPosition = Vector3.zero;
                held.transform.localRotation = Quaternion.identity;
                held.transform.localScale = Vector3.one;

                // Children are walked from the end because DestroyImmediate removes each one at
                // once and would shift the indices of the rest.
                for (int i = held.transform.childCount - 1; i >= 0; i--)
                    Object.DestroyImmediate(held.transform.GetChild(i).gameObject);

                // MonoBehaviours go before the other components, since some built-in components
                // cannot be removed while a script that requires them is still attached.
                foreach (MonoBehaviour mb in held.GetComponents<MonoBehaviour>())
                    Object.DestroyImmediate(mb);
                foreach (Component c in held.GetComponents<Component>())
                {
                    // Only the transform, the particle system and its renderer survive, so the
                    // template carries no game logic, sound or light from the hit effect.
                    if (c is Transform || c is ParticleSystem || c is ParticleSystemRenderer) continue;
                    Object.DestroyImmediate(c);
                }

                ParticleSystem ps2 = held.GetComponent<ParticleSystem>();
                ParticleSystem.MainModule main = ps2.main;
                main.loop = true;                                            // the ground says it for the life of the patch
                main.playOnAwake = false;
                main.prewarm = false;
                main.startDelay = 0f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;  // set where it grew, not where the player is
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                // At least 4, so a Cap below 1 still leaves room to show something; a Cap of 2.3
                // rounds up to 3 and is then raised to 4.
                main.maxParticles = Mathf.Max(4, Mathf.CeilToInt(s.Cap));    // the cap a patch may never pay past
                main.gravityModifier = s.Gravity;
                main.startSize3D = false;

                // Emission is off because motes come only through Emit, one at a time, at the
                // points the patch chooses.
                ParticleSystem.EmissionModule em = ps2.emission; em.enabled = false;
                ParticleSystem.ShapeModule shape = ps2.shape; shape.enabled = false;   // the emitter sits on the patch and says where
                ParticleSystem.CollisionModule coll = ps2.collision; coll.enabled = false;
                ParticleSystem.SubEmittersModule sub = ps2.subEmitters; sub.enabled = false;
                ParticleSystem.LightsModule lights = ps2.lights; lights.enabled = false;
                ParticleSystem.TrailModule trail = ps2.trails; trail.enabled = false;
                ParticleSystem.TriggerModule trig = ps2.trigger; trig.enabled = false;
                ParticleSystem.ExternalForcesModule ext = ps2.externalForces; ext.enabled = false;
                ParticleSystem.InheritVelocityModule inh = ps2.inheritVelocity; inh.enabled = false;
                ParticleSystem.VelocityOverLifetimeModule vol = ps2.velocityOverLifetime; vol.enabled = false;
                ParticleSystem.ForceOverLifetimeModule fol = ps2.forceOverLifetime; fol.enabled = false;
                ParticleSystem.LimitVelocityOverLifetimeModule lol = ps2.limitVelocityOverLifetime; lol.enabled = false;

                ParticleSystem.TextureSheetAnimationModule tex = ps2.textureSheetAnimation;
                // An FPS-timed flipbook would run at the same speed whatever the lifetime;
                // Lifetime mode stretches it over each mote's randomised life.
                if (tex.enabled && tex.timeMode == ParticleSystemAnimationTimeMode.FPS) tex.timeMode = ParticleSystemAnimationTimeMode.Lifetime;

                ParticleSystemRenderer rd = held.GetComponent<ParticleSystemRenderer>();
                rd.shadowCastingMode = ShadowCastingMode.Off;
                rd.receiveShadows = false;
                rd.lightProbeUsage = LightProbeUsage.Off;
                rd.reflectionProbeUsage = ReflectionProbeUsage.Off;
                GroundLooks.BelowParticles(rd.sharedMaterial.renderQueue);

                s.Template = ps2;
                s.Source = from;
                return ps2;
            }
            LogOnce.Say("[GroundFx]", "no particle source for " + s.Name + ": " + string.Join(", ", s.From), false);
            return null;
        }

        /// One copy of a template - pooled.
        public static ParticleSystem Take(GroundFxSpec s)
        {
            // Null entries are skipped, since a pooled copy can be destroyed by the engine while
            // it waits in the stack.
            while (s.Spare.Count > 0)
            {
                ParticleSystem p = s.Spare.Pop();
                // Play(false) starts only this system, with no children, which matches the
                // template after its children were stripped.
                if (p != null) { p.gameObject.SetActive(true); p.Play(false); return p; }
            }
            ParticleSystem src = Template(s);
            if (src == null) return null;
            GameObject go;
            ZNetView.m_forceDisableInit = true;
            try { go = Object.Instantiate(src.gameObject); } finally { ZNetView.m_forceDisableInit = false; }
            go.name = "PT_GroundFx_" + s.Name;
            // Copies outlive scene loads, so Forget and Give, not the scene, decide when they die.
            Object.DontDestroyOnLoad(go);
            go.AddComponent<Tag>().Generation = generation;
            ParticleSystem p2 = go.GetComponent<ParticleSystem>();
            p2.Play(false);
            return p2;
        }

        public static void Give(GroundFxSpec s, ParticleSystem ps)
        {
            if (ps == null) return;
            Tag tag = ps.GetComponent<Tag>();
            // A copy from before the last scene teardown, or one whose template has since been
            // dropped, is destroyed rather than pooled, so the pool only ever holds copies of the
            // current template.
            if (tag == null || tag.Generation != generation || s.Template == null) { Object.Destroy(ps.gameObject); return; }
            ps.Clear(false);
            ps.gameObject.SetActive(false);
            s.Spare.Push(ps);
        }

        /// One mote at `at`, drifting sideways and up by the spec's ranges, faded by `fade`.
        public static void Emit(ParticleSystem ps, GroundFxSpec s, Vector3 at, float fade)
        {
            // Side is a radius: a Side of 0.5 gives a sideways speed anywhere inside a 0.5 m/s
            // circle, while the upward part is drawn from Up.x to Up.y.
            Vector2 r = UnityEngine.Random.insideUnitCircle * s.Side;
            ep.position = at;
            ep.velocity = new Vector3(r.x, UnityEngine.Random.Range(s.Up.x, s.Up.y), r.y);
            ep.startLifetime = UnityEngine.Random.Range(s.Life.x, s.Life.y);
            ep.startSize = UnityEngine.Random.Range(s.Size.x, s.Size.y);
            // Only alpha is faded, and fade is clamped to 0..1, so a fade above 1 never brightens
            // the tint.
            Color c = s.Tint; c.a *= Mathf.Clamp01(fade);
            ep.startColor = c;
            ep.applyShapeToPosition = false;
            ps.Emit(ep, 1);
        }

        // --- Crystals --------------------------------------------------------

        /// The mesh is borrowed outright - it is immutable and lives for the whole run. The
        /// material is not: its tint and emission are per-kind, so each spec gets its own copy.
        public static bool Ready(GroundShardSpec s)
        {
            // On a repeat call a missing mesh is the answer; a spec that failed once stays failed
            // until Forget.
            if (s.Tried) return s.Mesh != null;
            s.Tried = true;
            if (s.From == null) return false;
            foreach (string from in s.From)
            {
                GameObject source = WaveFx.Resolve(from);
                if (source == null) continue;
                foreach (MeshFilter mf in source.GetComponentsInChildren<MeshFilter>(true))
                {
                    MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                    if (mf.sharedMesh == null || mr == null || mr.sharedMaterial == null) continue;
                    s.Mesh = mf.sharedMesh;
                    s.Source = from + "/" + mf.name;
                    // The ice material takes priority over the source's own material when it
                    // exists; either way it is a new instance, so setting tint and emission never
                    // touches a shared asset.
                    Material m = GroundLooks.Ice != null
                        ? new Material(GroundLooks.Ice)
                        : new Material(mr.sharedMaterial);
                    m.name = "PT_GroundShard";
                    if (m.HasProperty("_Color")) m.SetColor("_Color", s.Tint);
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.92f);
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.05f);
                    if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", s.Emission); }
                    Object.DontDestroyOnLoad(m);
                    s.Material = m;
                    Bounds b = s.Mesh.bounds;
                    s.Centre = b.center;
                    s.Extent = b.extents;
                    // Long axis decides where it grows from - blades stand up off a skin, so the
                    // half along the long axis has to sit below the point it is grown from.
                    s.Axis = b.extents.z >= b.extents.x && b.extents.z >= b.extents.y ? 2
                           : b.extents.y >= b.extents.x ? 1 : 0;
                    return true;
                }
            }
            LogOnce.Say("[GroundFx]", "no crystal mesh: " + string.Join(", ", s.From), false);
            return false;
        }

        // --- Light and sound -------------------------------------------------

        static AudioSource Src(GameObject host, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(host.transform, false);
            AudioSource s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 2.5f;
            s.maxDistance = 22f;
            s.dopplerLevel = 0f;
            s.priority = 210;
            return s;
        }

        static void Ensure()
        {
            // With no driver nothing ticks, so the lights and voices are never built on a headless
            // server.
            if (driver != null || Env.Headless) return;
            GameObject go = new GameObject("PT_GroundFx");
            Object.DontDestroyOnLoad(go);
            driver = go.AddComponent<Driver>();
            for (int i = 0; i < lights.Length; i++)
            {
                GameObject l = new GameObject("PT_GroundLight");
                l.transform.SetParent(go.transform, false);
                Light lt = l.AddComponent<Light>();
                lt.type = LightType.Point;
                lt.shadows = LightShadows.None;       // the player, the buildings and the mobs are what throw shadows
                lt.enabled = false;
                lt.renderMode = LightRenderMode.Auto;
                lights[i] = lt;
            }
            for (int i = 0; i < Voices; i++)
            {
                loops[i] = Src(go, "PT_GroundLoop");
                loops[i].loop = true;                 // hum and crackle are loops; pops are one-shots
            }
            for (int i = 0; i < Shots; i++) shots[i] = Src(go, "PT_GroundShot");
        }

        /// The clips of the first named prefab that carries any, remembered once the scene is up.
        static Sound FindSound(string[] names)
        {
            if (names == null) return null;
            if (sounds.TryGetValue(names, out Sound hit)) return hit;
            Sound found = null;
            foreach (string from in names)
            {
                GameObject source = WaveFx.Resolve(from);
                if (source == null) continue;
                List<AudioClip> clips = new List<AudioClip>();
                ZSFX zfx = source.GetComponentInChildren<ZSFX>(true);
                if (zfx != null && zfx.m_audioClips != null)
                    foreach (AudioClip c in zfx.m_audioClips) if (c != null) clips.Add(c);
                AudioSource src = source.GetComponentInChildren<AudioSource>(true);
                if (clips.Count == 0 && src != null && src.clip != null) clips.Add(src.clip);
                if (clips.Count == 0) continue;
                found = new Sound { Clips = clips.ToArray(), Name = from,
                                     Mixer = src != null ? src.outputAudioMixerGroup : null };
                break;
            }
            // A miss is cached as null too, but only once the scene exists; before that, prefab
            // lookups may fail only because nothing is loaded yet, so they are retried next time.
            if (ZNetScene.instance != null) sounds[names] = found;
            return found;
        }

        internal static string SoundName(string[] names)
            => FindSound(names)?.Name ?? "none";

        /// A discrete instant as a short voice at `at`, heard only within 20 m of the camera and
        /// no more often than every 0.2 s.
        public static void Shot(string[] names, Vector3 at, float volume)
        {
            Ensure();
            // One shot per 0.2 s across all callers, so a burst of strikes plays once, not once
            // per strike.
            if (driver == null || Time.time < shotQuiet) return;
            GameCamera cam = GameCamera.instance;
            if (cam == null || (cam.transform.position - at).sqrMagnitude > 20f * 20f) return;
            Sound sound = FindSound(names);
            if (sound == null) return;
            // The quiet window starts only once a sound is known to exist, so an out-of-range or
            // silent call does not hold back the next one.
            shotQuiet = Time.time + 0.2f;
            // The three shot sources are used round-robin, so a new pop replaces the oldest
            // instead of cutting off the one just started.
            AudioSource v = shots[nextShot++ % Shots];
            v.transform.position = at;
            v.outputAudioMixerGroup = sound.Mixer;
            v.pitch = UnityEngine.Random.Range(0.9f, 1.1f);
            v.PlayOneShot(sound.Clips[UnityEngine.Random.Range(0, sound.Clips.Length)], volume);
        }

        static int nextShot;
        static float shotQuiet;

        // The two nearest lit patches within 40 m get the lights; patches within 20 m that have
        // a loop get one of the voices.
        static void Tick()
        {
            GameCamera cam = GameCamera.instance;
            IReadOnlyList<GroundPatchRenderer> patches = GroundPatchRenderer.Living;
            Vector3 cp = cam != null ? cam.transform.position : Vector3.zero;
            // The slots are rebuilt from scratch every frame, so a light leaves a patch as soon as
            // a nearer one turns up.
            for (int i = 0; i < lit.Length; i++) lit[i] = null;
            for (int i = 0; i < patches.Count; i++)
            {
                GroundPatchRenderer p = patches[i];
                if (p == null || p.LightLevel <= 0.01f || cam == null) continue;
                float d = (p.transform.position - cp).sqrMagnitude;
                if (d > 1600f) continue;           // 40 m
                for (int j = 0; j < lit.Length; j++)
                {
                    if (lit[j] == null) { lit[j] = p; break; }
                    // Insertion into a two-slot list sorted by distance: the farther entries shift
                    // down one, and the last one falls off.
                    if (d < (lit[j].transform.position - cp).sqrMagnitude)
                    {
                        for (int k = lit.Length - 1; k > j; k--) lit[k] = lit[k - 1];
                        lit[j] = p;
                        break;
                    }
                }
            }
            for (int i = 0; i < lights.Length; i++)
            {
                Light l = lights[i];
                if (l == null) continue;
                // One patch per light - the cap is two.
                GroundPatchRenderer p = lit[i];
                // A slot with no patch switches its light off; the patch itself sets up every
                // light it is given.
                if (p == null) l.enabled = false; else p.Light(l);
            }

            for (int i = 0; i < Voices; i++)
            {
                if (loops[i] == null) continue;
                GroundPatchRenderer keep = voiced[i];
                // A voice holds its patch out to 24 m but is only handed one inside 20 m; the 4 m
                // gap keeps it from flickering at the boundary.
                if (keep != null && keep.isActiveAndEnabled && keep.LoopNames != null && cam != null
                    && (keep.transform.position - cp).sqrMagnitude < 24f * 24f)
                    continue;
                voiced[i] = null;
            }
            if (cam != null)
            {
                for (int p = 0; p < patches.Count; p++)
                {
                    GroundPatchRenderer patch = patches[p];
                    if (patch == null || patch.LoopNames == null || patch.LoopLevel <= 0.01f) continue;
                    if ((patch.transform.position - cp).sqrMagnitude > 20f * 20f) continue;
                    bool has = false;
                    // A patch already holding a voice is not given a second one.
                    for (int i = 0; i < Voices; i++) if (voiced[i] == patch) has = true;
                    if (has) continue;
                    for (int i = 0; i < Voices; i++)
                    {
                        // A voice that is still fading out stays busy until it is silent, so its
                        // clip is never swapped while still audible.
                        if (voiced[i] != null || loops[i].isPlaying) continue;
                        voiced[i] = patch;
                        break;
                    }
                }
            }
            // A voice stops through its volume and not a cut, so nothing jumps when the walk
            // moves the sound from one patch to the next.
            for (int i = 0; i < Voices; i++)
            {
                AudioSource v = loops[i];
                if (v == null) continue;
                GroundPatchRenderer p = voiced[i];
                float vol = 0f;
                if (p != null)
                {
                    v.transform.position = p.transform.position + Vector3.up * 0.3f;
                    vol = p.LoopLevel * p.LoopVolume;
                    if (!v.isPlaying)
                    {
                        Sound sound = FindSound(p.LoopNames);
                        // When no sound is found the slot is freed again; the failure is cached
                        // once the scene exists, so this does not search the prefabs every frame.
                        if (sound == null) { voiced[i] = null; continue; }
                        v.clip = sound.Clips[0];
                        v.outputAudioMixerGroup = sound.Mixer;
                        v.volume = 0f;
                        // A random start point keeps several patches playing the same loop from
                        // sounding in lockstep.
                        v.time = UnityEngine.Random.Range(0f, Mathf.Max(0f, v.clip.length - 0.1f));
                        v.Play();
                    }
                }
                if (v.isPlaying)
                {
                    // At 0.8 per second, going from full volume 1 to silence takes about 1.25 s.
                    v.volume = Mathf.MoveTowards(v.volume, vol, Time.deltaTime * 0.8f);
                    // The slot is freed only when the voice is both unwanted and almost silent.
                    if (vol <= 0f && v.volume <= 0.002f) { v.Stop(); voiced[i] = null; }
                }
            }
        }

        /// For the diagnostic.
        public static string Describe()
        {
            StringBuilder sb = new System.Text.StringBuilder();
            foreach (GroundType t in (GroundType[])Enum.GetValues(typeof(GroundType)))
            {
                GroundLooks.Look l = GroundLooks.Of(t);
                sb.Append(t).Append(": ");
                // Calling Template here can build a template as a side effect, so running the
                // diagnostic also warms the cache.
                if (l.Fx != null) foreach (GroundFxSpec f in l.Fx)
                { Template(f); sb.Append(f.Name).Append('=').Append(f.Source ?? "MISSING").Append(' '); }
                if (l.Shards != null) { Ready(l.Shards); sb.Append("crystals=").Append(l.Shards.Source ?? "MISSING").Append(' '); }
                if (l.Loop != null) sb.Append("loop=").Append(SoundName(l.Loop)).Append(' ');
                if (l.Pops != null) sb.Append("pops=").Append(SoundName(l.Pops)).Append(' ');
                sb.Append("| ");
            }
            return sb.ToString();
        }

        /// Build the emitter templates for every element ahead of time, so the first patch a player
        /// stands on does not hitch while its motes are cloned off a prefab.
        /// Skipped on a headless server and before the scene is up.
        public static void Prewarm()
        {
            if (Env.Headless || ZNetScene.instance == null) return;
            Ensure();
            foreach (GroundType t in (GroundType[])Enum.GetValues(typeof(GroundType)))
            {
                GroundLooks.Look l = GroundLooks.Of(t);
                if (l.Fx != null) foreach (GroundFxSpec f in l.Fx) Template(f);
                if (l.Shards != null) Ready(l.Shards);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static class Spawned
        {
            static void Postfix(Player __instance)
            {
                // Other players spawning in the scene do not prewarm again.
                if (__instance != Player.m_localPlayer) return;
                try { Prewarm(); } catch (Exception ex) { Guard.Report("эффекты земли: заготовки", ex); }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        static class SceneEnd
        {
            static void Postfix() => Forget();
        }

        sealed class Tag : MonoBehaviour { public int Generation; }

        sealed class Sound
        {
            public AudioClip[] Clips;
            public string Name;
            public AudioMixerGroup Mixer;
        }

        /// On scene teardown everything built from the game's prefabs is dropped: templates,
        /// pooled copies, shard materials and found sounds. The generation moves on, so a copy
        /// still out in use is destroyed when it is given back.
        static void Forget()
        {
            // Bumping the generation first is what makes Give destroy copies that are still out
            // when the scene ends.
            generation++;
            foreach (GroundType t in (GroundType[])Enum.GetValues(typeof(GroundType)))
            {
                GroundLooks.Look l = GroundLooks.Of(t);
                if (l.Fx != null) foreach (GroundFxSpec s in l.Fx)
                {
                    while (s.Spare.Count > 0) { var p = s.Spare.Pop(); if (p != null) Object.Destroy(p.gameObject); }
                    if (s.Template != null) Object.Destroy(s.Template.gameObject);
                    s.Template = null; s.Tried = false; s.Source = null;
                }
                if (l.Shards != null)
                {
                    // The material was made here, so it is destroyed; the mesh belongs to the
                    // game's prefab and is only dropped.
                    if (l.Shards.Material != null) Object.Destroy(l.Shards.Material);
                    l.Shards.Tried = false; l.Shards.Mesh = null; l.Shards.Material = null; l.Shards.Source = null;
                }
            }
            sounds.Clear();
        }

        sealed class Driver : MonoBehaviour
        {
            void LateUpdate()
            {
                try { Tick(); }
                catch (Exception ex) { Guard.Report("эффекты земли: свет и звук", ex); }
            }
        }

        /// <summary>
        /// Keyed by array reference, not contents: two equal name lists in different arrays are
        /// looked up and cached separately.
        /// </summary>
        static readonly Dictionary<string[], Sound> sounds = new Dictionary<string[], Sound>();
    }
}
