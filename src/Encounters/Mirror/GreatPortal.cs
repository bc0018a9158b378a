/*
 * Builds and animates a stone gate around the great mirror from the game's portal_stone prefab,
 * from its frame mesh, collider, fracture chips, material and ground fog. Raise creates the
 * component and Build either starts a timed flight of the chips (when the change is seen) or makes
 * the gate stand at once. Update then drives one of two phases: Assemble flies the chips to their
 * seats until Stand swaps them for the whole frame, and after that the glow follows whether the
 * encounter is closed. When the mirror or its MirrorFloat is gone or breaking, BeginLeave and
 * Leave scatter the chips back out and destroy the object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    // <summary>
    // The Great Looking-Glass's own gate. The spikes fly to their seats with the game's stone-portal
    // material; when it lands the whole gate is there together — Valheim's frame, its stone material
    // with the runes in grey, the game's own gate collider, and the game's ground fog in our silver.
    // Remove it and it shatters in place.
    // </summary>
    internal sealed class GreatPortal : MonoBehaviour
    {
        const string GatePrefab = "portal_stone";
        public static readonly Color Rune = new Color(0.80f, 0.84f, 0.88f);
        static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Chip i starts flying at Lead + i*Stagger seconds and lands Flight seconds later; for
        /// example chip 3 flies from 1.155 s to 2.205 s. Settle is also reused as the dust height
        /// and the amplitude of the open glow's slow swing.
        /// </summary>
        const float Lead = 0.9f, Flight = 1.05f, Stagger = 0.085f, Settle = 0.3f;
        /// <summary>
        /// Leave spreads the scatter over Going seconds and destroys the object 2.5 s after that,
        /// at 3.9 s; Build also uses it as the opening flare.
        /// </summary>
        const float Going = 1.4f; // it shatters, and the pieces fall, before they're removed

        /// <summary>
        /// These six lists run in parallel, one entry per chip in base-first order, so every index
        /// must be added to all of them together.
        /// </summary>
        readonly List<Transform> spikes = new List<Transform>();
        readonly List<Renderer> spikeDraw = new List<Renderer>();
        readonly List<Vector3> seats = new List<Vector3>();
        readonly List<Vector3> from = new List<Vector3>();
        readonly List<float> spin = new List<float>();
        readonly List<float> lit = new List<float>();
        readonly List<ParticleSystem> runes = new List<ParticleSystem>();
        MirrorEncounter record;
        GameObject mirror;
        MirrorFloat hang;
        GameObject whole;
        Material stone;
        MeshCollider solid;
        MaterialPropertyBlock block;
        Light lamp;
        ParticleSystem wisps;
        /// <summary>
        /// leaving stays negative until BeginLeave sets it to 0, and that is what sends Update into
        /// Leave; standAt stays -1 until Stand records the age.
        /// </summary>
        float age, flare, glow, leaving = -1f, trail, standAt = -1f;
        bool turning, stood, regated, wasShut;
        int landed;

        /// <summary>
        /// The grey rune texture is made at most once per process and shared by every gate;
        /// greyAsked stays set even when the attempt gave nothing, so later gates then keep the
        /// game's runes too.
        /// </summary>
        static Texture2D greyRunes;
        static bool greyAsked;

        internal bool Stood { get { return stood; } }
        /// <summary>
        /// Reports chips landed so far while assembling and all of them once the gate stands, since
        /// Stand sets landed to the full count.
        /// </summary>
        internal int Seated { get { return stood ? spikes.Count : landed; } }
        internal bool Round { get { return regated; } }

        // -------------------------------------------------------- construction

        internal static GreatPortal Raise(GameObject glass, MirrorEncounter mirror, bool turning)
        {
            GameObject g = new GameObject("Gate of the Great Looking-Glass");
            // The gate hangs under the encounter's transform, not under the glass it surrounds.
            g.transform.SetParent(mirror.transform, false);
            GreatPortal gate = g.AddComponent<GreatPortal>();
            gate.record = mirror;
            gate.mirror = glass;
            gate.hang = glass.GetComponent<MirrorFloat>();
            gate.turning = turning;
            // Build needs record, mirror, hang and turning already set, because it reads the seed
            // and may start the shut and toll at once.
            gate.Build();
            return gate;
        }

        void Build()
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(GatePrefab) : null;
            Transform sp = prefab != null ? prefab.transform.Find("New/small_portal") : null;
            MeshFilter mf = sp != null ? sp.GetComponent<MeshFilter>() : null;
            MeshRenderer mr = sp != null ? sp.GetComponent<MeshRenderer>() : null;
            // Without the small_portal mesh and material, stone stays null, and Update then
            // returns straight away every frame.
            if (mf == null || mf.sharedMesh == null || mr == null || mr.sharedMaterial == null)
            {
                Plugin.Log?.LogWarning("[Great mirror] the game's stone gate (portal_stone) is not found: "
                    + "the Great Looking-Glass stands without its gate");
                return;
            }

            // THE GATE'S OWN MATERIAL, unaltered bar one thing: the runes. The carved side is *emission*,
            // so the glyphs are taken from `_EmissiveTex` and turned grey. Everything else is the game's
            // own, running on our mesh.
            stone = new Material(mr.sharedMaterial) { name = "PoV_GreatGateStone" };
            Texture runeMap = GreyRunes(stone.HasProperty("_EmissiveTex") ? stone.GetTexture("_EmissiveTex") : null);
            if (runeMap != null) stone.SetTexture("_EmissiveTex", runeMap);
            // Update writes the real emission each frame once the gate stands, so until then the
            // frame does not glow.
            stone.SetColor(Emission, Color.black); // the glyphs glow in ours once it has taken the runes

            block = new MaterialPropertyBlock();
            int layer = LayerMask.NameToLayer("piece");
            // When no layer is called "piece", the default layer 0 is used instead.
            if (layer < 0) layer = 0;

            // The gate stands slightly behind the glass; "stones" holds the gate and its chips.
            GameObject stones = new GameObject("stones");
            stones.transform.SetParent(transform, false);
            stones.transform.localPosition = new Vector3(0f, 0f, -0.05f);

            // The gate itself, hidden until it stands, on the "piece" layer.
            whole = new GameObject("gate") { layer = layer };
            whole.transform.SetParent(stones.transform, false);
            whole.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
            whole.AddComponent<MeshRenderer>().sharedMaterial = stone;

            // The game's own collider, on the invisible "Mesh collider" sub-mesh: it is the shape the
            // gate occupies in the world, scaled and sunk exactly as the prefab has it.
            Transform mc = prefab.transform.Find("Mesh collider");
            MeshCollider gateCollider = mc != null ? mc.GetComponent<MeshCollider>() : null;
            if (gateCollider != null && gateCollider.sharedMesh != null)
            {
                GameObject so = new GameObject("solid") { layer = layer };
                so.transform.SetParent(whole.transform, false);
                so.transform.localPosition = mc.localPosition;
                so.transform.localRotation = mc.localRotation;
                so.transform.localScale = mc.localScale;
                solid = so.AddComponent<MeshCollider>();
                solid.sharedMesh = gateCollider.sharedMesh;
            }
            whole.SetActive(false);

            // The gate's own chips, set apart on their runners, each gathering where its seat is.
            Transform frac = prefab.transform.Find("Portal_Metal_Fracture");
            List<(Mesh mesh, Vector3 c)> pieces = new List<(Mesh, Vector3)>();
            if (frac != null)
                foreach (MeshFilter f in frac.GetComponentsInChildren<MeshFilter>(true))
                    if (f.sharedMesh != null) pieces.Add((f.sharedMesh, f.transform.localPosition + f.sharedMesh.bounds.center));
            // Sorting by height makes the lowest chips take the lowest indices, so through Stagger
            // the base lands first and the top last.
            pieces.Sort((x, y) => x.c.y.CompareTo(y.c.y)); // the base first

            // Seeding from the encounter gives every client the same flight paths; 7 is used only
            // when no record is set.
            System.Random rng = new System.Random(record != null ? record.Seed : 7);
            foreach ((Mesh mesh, Vector3 c) in pieces)
            {
                GameObject holder = new GameObject("stone");
                holder.transform.SetParent(stones.transform, false);
                holder.transform.localPosition = c; // the runner is where the chip is found

                GameObject part = new GameObject("mesh");
                part.transform.SetParent(holder.transform, false);
                // The holder sits at the centre and the mesh is shifted back by the same amount,
                // so rotating the holder turns the chip about its middle rather than about the
                // stones' origin.
                part.transform.localPosition = -c; // centred, so it spins about its own middle
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer pr = part.AddComponent<MeshRenderer>();
                pr.sharedMaterial = stone;

                spikes.Add(holder.transform);
                spikeDraw.Add(pr);
                seats.Add(c);
                lit.Add(0f);
                Vector3 away = c - MirrorBuild.GateMiddle;
                away.z = 0f;
                // A seat almost on the gate's middle has no outward direction, so it is sent
                // straight up instead.
                if (away.sqrMagnitude < 0.01f) away = Vector3.up;
                away.Normalize();
                // The start point is 7 to 12 m outward in the gate's plane, 2 to 6 m higher and up
                // to 4.5 m forward or back. With outward (1,0,0) and three draws of 0.5, a seat at
                // c starts at c + (9.5, 4, 0).
                from.Add(c + away * (7f + (float)rng.NextDouble() * 5f)
                    + new Vector3(0f, 2f + (float)rng.NextDouble() * 4f,
                        ((float)rng.NextDouble() - 0.5f) * 9f));
                // This is the starting tumble in degrees, 300 to 800, and it unwinds to zero as
                // the chip lands.
                spin.Add(300f + (float)rng.NextDouble() * 500f);
                holder.SetActive(false);
            }

            GameObject lg = new GameObject("Gate light");
            lg.transform.SetParent(transform, false);
            lg.transform.localPosition = MirrorBuild.GateMiddle + new Vector3(0f, 0f, 0.5f);
            lamp = lg.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = Rune;
            lamp.range = 11f;
            // The lamp starts dark and Update sets it every frame from glow, flare and the landed
            // count.
            lamp.intensity = 0f;
            lamp.shadows = LightShadows.None;

            Wisps();
            // It is planted at once (MirrorFloat.Grounded).
            if (hang != null) hang.Grounded = true;
            // With no chips, even a seen change goes the unseen way, because Assemble would have
            // nothing to land and the gate could never stand.
            if (turning && spikes.Count > 0)
            {
                // And closed while the stones fly in; it opens when it stands round.
                if (hang != null) hang.Shut = true;
                MirrorSound.Play(MirrorSound.GreatToll, transform.position);
                MirrorSound.Play(MirrorSound.Fold, transform.position + Vector3.up * 2f, 0.8f, Lead, 0.1f);
                // This opening flare lights the lamp, then Update lets it decay at 1.5 per second.
                flare = Going;
                if (wisps != null) wisps.Emit(50);
            }
            else
            {
                // Unseen: the gate simply stands.
                turning = false;
                if (hang != null) hang.Settle();
                // When unseen, the regate is tried at once instead of waiting for the glass to
                // shrink in Update.
                regated = MirrorBuild.Regate(mirror);
                Stand(false);
            }
        }

        // The normal gate's carving in grey: each pixel takes its brightest channel, and the hue is
        // taken out.
        static Texture GreyRunes(Texture src)
        {
            // Only the first call does any work; later calls return the cached texture or null,
            // whatever src is.
            if (greyAsked) return greyRunes;
            greyAsked = true;
            if (src == null) return null;
            int w = Mathf.Min(2048, src.width);
            int h = Mathf.Min(2048, src.height);

            // Blitting into a temporary render texture makes a GPU-only source readable; the size
            // is capped at 2048 on each side.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture was = RenderTexture.active;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                Texture2D grey = new Texture2D(w, h, TextureFormat.RGBA32, true, false)
                {
                    name = "PoV_GreatGateRunes",
                    wrapMode = src.wrapMode,
                    filterMode = src.filterMode,
                    anisoLevel = src.anisoLevel
                };
                // ReadPixels copies from RenderTexture.active, which is why rt is made active just
                // before.
                grey.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                Color32[] px = grey.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    byte v = px[i].r;
                    if (px[i].g > v) v = px[i].g;
                    if (px[i].b > v) v = px[i].b;
                    // Each pixel takes its brightest channel on all three and keeps its alpha, so
                    // (200, 80, 40, 255) becomes (200, 200, 200, 255).
                    px[i] = new Color32(v, v, v, px[i].a);
                }
                grey.SetPixels32(px);
                // This builds the mipmaps and frees the CPU copy, so the texture can't be read
                // again afterwards.
                grey.Apply(true, true);
                greyRunes = grey;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Great mirror] the gate's runes keep the game's colour: " + e.Message);
            }
            finally
            {
                // The previously active render texture is put back and the temporary one released
                // even when reading fails.
                RenderTexture.active = was;
                RenderTexture.ReleaseTemporary(rt);
            }
            return greyRunes;
        }

        // The gate's mist, for while it stands or turns, on PoV's own additive shader from our bundle;
        // quiet once it is at rest.
        void Wisps()
        {
            Shader mistShader = Bundles.Shader("Assets/PT/Shaders/PoVMirrorMist.shader", "PoV/MirrorMist");
            // Without the bundle's mist shader there is no wisps system, and Puff and every Emit
            // call on wisps are skipped.
            if (mistShader == null || !mistShader.isSupported) return;

            GameObject m = new GameObject("Gate wisps");
            m.transform.SetParent(transform, false);
            m.transform.localPosition = MirrorBuild.GateMiddle;
            // The object stays inactive while the system is set up, so playOnAwake starts it only
            // when it is switched on at the end with its final settings.
            m.SetActive(false);
            wisps = m.AddComponent<ParticleSystem>();

            var main = wisps.main;
            main.loop = true;
            main.playOnAwake = true;
            // World space leaves puffs where they were emitted even if the gate moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 420;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 3.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.9f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.86f, 0.9f, 0.94f, 0.4f), new Color(0.66f, 0.70f, 0.75f, 0.24f));
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.02f); // a faint, cool rise

            var emission = wisps.emission;
            // No steady mist comes at first; chips and bursts use Emit, and Update turns on a
            // steady rate only after the gate stands.
            emission.rateOverTime = 0f;

            var shape = wisps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle; // across the surface, not out of a point
            shape.radius = 2.5f;
            shape.radiusThickness = 0.25f;

            var vel = wisps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);
            vel.y = new ParticleSystem.MinMaxCurve(0.15f, 0.6f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);

            var size = wisps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, 1.7f)));

            var col = wisps.colorOverLifetime;
            col.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(fade);

            ParticleSystemRenderer r = m.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.material = new Material(mistShader) { name = "PoV_GreatGateWisps" };
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            m.SetActive(true);
        }

        /// <summary>
        /// This emits count particles at one world point, leaving out the circle shape, each sized
        /// between 0.7 and 1.3 times size; for size 0.55 that gives 0.385 to 0.715.
        /// </summary>
        void Puff(Vector3 world, int count, float size = 0.7f)
        {
            if (wisps == null) return;
            var p = new ParticleSystem.EmitParams
            {
                position = world,
                startSize = size * (0.7f + 0.6f * UnityEngine.Random.value),
                applyShapeToPosition = false
            };
            wisps.Emit(p, count);
        }

        // ----------------------------------------------------- the game's gate

        // The game's own gate particles from its `_target_found_red` pattern: the ground fog, copied
        // over the gate, its colours turned to our silver and its own materials recoloured per object.
        void GameRunes()
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(GatePrefab) : null;
            if (prefab == null) return;
            // Each named child is copied from the prefab's _target_found_red particle group; a
            // name that is missing or has no ParticleSystem is skipped.
            foreach (string name in new[] { "GroundFog" })
            {
                Transform o = prefab.transform.Find("_target_found_red/Particle System/" + name);
                if (o == null || o.GetComponent<ParticleSystem>() == null) continue;

                GameObject g = UnityEngine.Object.Instantiate(o.gameObject, transform);
                g.name = "Gate " + name;
                // The copy is lifted 2.402 m and set 0.05 m back from the gate's origin, on top of
                // its offset in the prefab.
                g.transform.localPosition = new Vector3(0f, 2.402f, -0.05f) + o.localPosition;
                g.transform.localRotation = o.localRotation;
                // The copy's scripts are removed, so only its particle system and renderer stay on
                // this gate.
                foreach (var b in g.GetComponents<MonoBehaviour>()) UnityEngine.Object.Destroy(b);
                ParticleSystem ps = g.GetComponent<ParticleSystem>();
                ParticleSystem.MainModule main = ps.main;
                bool mist = name == "GroundFog";
                main.startColor = mist
                    ? new ParticleSystem.MinMaxGradient(new Color(0.70f, 0.74f, 0.78f, 0.15f),
                        new Color(0.92f, 0.94f, 0.96f, 0.30f))
                    : new ParticleSystem.MinMaxGradient(new Color(Rune.r, Rune.g, Rune.b, 0.57f),
                        new Color(1f, 1f, 1f, 1f));
                // keeps the game's own fade, in grey
                var col = ps.colorOverLifetime;
                if (col.enabled)
                {
                    // Only the alpha keys of the game's fade are kept and the colour keys are set
                    // to white, so startColor alone decides the hue.
                    Gradient gg = col.color.gradient ?? col.color.gradientMax;
                    if (gg != null)
                    {
                        Gradient kept = new Gradient();
                        kept.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                            gg.alphaKeys);
                        col.color = new ParticleSystem.MinMaxGradient(kept);
                    }
                }
                // each material's own colours are recoloured to the rune silver by their brightness
                ParticleSystemRenderer pr = g.GetComponent<ParticleSystemRenderer>();
                if (pr != null && pr.sharedMaterial != null)
                {
                    // The "PoV_GreatGate" prefix is what OnDestroy looks for to find and free
                    // these copied materials.
                    Material m = new Material(pr.sharedMaterial) { name = "PoV_GreatGate" + name };
                    foreach (string p in new[] { "_Color", "_TintColor", "_EmissionColor" })
                        if (m.HasProperty(p))
                        {
                            Color c = m.GetColor(p);
                            // Each colour becomes the rune silver scaled by its brightest channel;
                            // for example (1.0, 0.5, 0.2) becomes 1.0 times Rune, with its alpha
                            // kept.
                            float b = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                            m.SetColor(p, new Color(b * Rune.r, b * Rune.g, b * Rune.b, c.a));
                        }
                    pr.sharedMaterial = m;
                }
                g.SetActive(true);
                ps.Play(true);
                runes.Add(ps);
            }
        }

        // -------------------------------------------------------- standing up

        void Stand(bool seen)
        {
            // This runs once: later calls, or calls when the frame never built, do nothing.
            if (stood || whole == null) return;
            stood = true;
            standAt = age;
            // Once it stands, all chips count as landed, and they are hidden because the whole
            // frame now takes their place.
            landed = spikes.Count;
            whole.SetActive(true);
            foreach (Transform t in spikes) t.gameObject.SetActive(false);
            GameRunes();

            // An unseen gate just starts at its resting glow, with no flare, sound, dust, shake or
            // step-out.
            if (!seen) { glow = 1.5f; return; }

            flare = 2.6f;
            // These start high and Update eases glow down to its target and flare to zero, so the
            // frame flashes as it stands.
            glow = 3.4f;
            MirrorSound.Play(MirrorSound.ArchDone, transform.position);
            MirrorSound.Play(MirrorSound.GrowGlass, transform.position, 0.8f, 1.2f, 0.25f);
            if (wisps != null) wisps.Emit(140);
            for (int i = 0; i < 14; i++)
                Puff(transform.TransformPoint(new Vector3(UnityEngine.Random.Range(-3.6f, 3.6f), 0.35f,
                    UnityEngine.Random.Range(-1.6f, 2.2f))), 2, 1.6f);
            GameObject dust = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_Place_stone_floor") : null;
            // The dust is made by a local Instantiate only when the prefab has no ZNetView.
            if (dust != null && dust.GetComponent<ZNetView>() == null)
                UnityEngine.Object.Instantiate(dust, transform.position + Vector3.up * Settle, transform.rotation);
            if (GameCamera.instance != null) GameCamera.instance.AddShake(transform.position, 24f, 1.1f, false);
            // The collider is now active, so a player caught in the frame is moved out at once.
            StepOut();
        }

        // It was built around the player: a player inside the new gate is moved out of its stone.
        void StepOut()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Vector3 p = transform.InverseTransformPoint(player.transform.position);
            // The player's position is taken in the gate's local frame; anyone outside a box of
            // 4.7 m each side, 2.1 m behind to 2.7 m in front and -3 to 7 m high is left alone.
            if (Mathf.Abs(p.x) > 4.7f || p.z < -2.1f || p.z > 2.7f || p.y < -3f || p.y > 7f) return;
            // Inside the frame's slab (|z| < 1.3) and off the central opening (|x| > 0.9), the
            // player is set just in front or behind; for example (3, 1, 0.4) goes to (2.5, 0.5,
            // 3.1). Anywhere else only the height is raised to at least 0.45.
            Vector3 to = Mathf.Abs(p.z) < 1.3f && Mathf.Abs(p.x) > 0.9f
                ? new Vector3(Mathf.Clamp(p.x, -2.5f, 2.5f), 0.5f, p.z >= 0f ? 3.1f : -2.6f)
                : new Vector3(p.x, Mathf.Max(p.y, 0.45f), p.z);
            Vector3 world = transform.TransformPoint(to);
            player.transform.position = world;
            Rigidbody rb = player.GetComponent<Rigidbody>();
            // The rigidbody is moved and stopped too, and the transforms are synced so physics
            // sees the new position this frame.
            if (rb != null) { rb.position = world; rb.velocity = Vector3.zero; }
            Physics.SyncTransforms();
        }

        // -------------------------------------------------------- the frame

        void Update()
        {
            // Losing the encounter removes the gate at once, with no shatter.
            if (record == null) { Destroy(gameObject); return; }
            if (stone == null) return; // the gate failed to build
            float dt = Time.deltaTime;
            age += dt;

            if (leaving >= 0f) { Leave(dt); return; }

            // If anything of the gate is showing, a missing or breaking mirror makes it shatter;
            // otherwise it simply goes.
            if (mirror == null || hang == null || hang.Breaking)
            {
                if (stood || landed > 0) BeginLeave();
                else Destroy(gameObject);
                return;
            }

            if (!regated)
            {
                // only once the glass has shrunk away, or straight away when it was not seen turning
                if (hang.Size <= 0.06f || !turning) regated = MirrorBuild.Regate(mirror);
            }
            if (turning && !stood) Assemble(dt);

            // The mirror is held shut until the gate stands, the regate is done and, when seen,
            // 0.25 s more have passed; for example with standAt 3.0 it opens once age is above
            // 3.25.
            hang.Shut = !stood || !regated || !(age > standAt + (turning ? 0.25f : 0f));

            bool quiet = record.Closed;
            if (stood)
            {
                // When the encounter goes from closed to open, a new flare and burst of mist mark
                // the change.
                if (wasShut && !quiet)
                {
                    flare = Mathf.Max(flare, 1.8f);
                    if (wisps != null) wisps.Emit(60);
                }
                // Closed, the glow sinks to 0.08; open, it swings between about 1.08 and 1.92 on
                // two sine waves.
                float target = quiet ? 0.08f : 1.5f + Settle * Mathf.Sin(Time.time * 1.3f) + 0.12f * Mathf.Sin(Time.time * 3.1f + 1f);
                // Glow falls at 1.6 per second and rises at 0.9, so the stand flash of 3.4 needs
                // over a second to settle.
                glow = Mathf.MoveTowards(glow, target, dt * (glow > target ? 1.6f : 0.9f));
                // Flare is added on top, so standing with glow 3.4 and flare 2.6 gives 5.48 times
                // Rune.
                stone.SetColor(Emission, Rune * (glow + flare * 0.8f));
                // the gate's own particles go out with it, as the normal portal's do
                foreach (ParticleSystem r in runes)
                    if (r != null)
                    {
                        var em = r.emission;
                        // Emission is only written when it differs, and while closed the copied
                        // ground fog stops emitting.
                        if (em.enabled == quiet) em.enabled = !quiet;
                    }
                if (wisps != null)
                {
                    var em = wisps.emission;
                    em.rateOverTime = quiet ? 1.5f : 6f;
                }
            }
            // This keeps the closed state so the next frame can catch an opening.
            wasShut = quiet;
            flare = Mathf.MoveTowards(flare, 0f, dt * 1.5f);
            // Before standing the lamp grows by 0.1 for each landed chip, so with 5 landed and no
            // flare it gives 0.85.
            if (lamp != null) lamp.intensity = (stood ? glow * 0.75f : 0.35f + 0.10f * landed) + flare * 2.4f;
        }

        void Assemble(float dt)
        {
            int landedNow = 0;
            trail -= dt;
            bool drop = trail <= 0f;
            // Chip trail puffs are limited to one drop every 0.05 s, shared by all the chips.
            if (drop) trail = 0.05f;
            for (int i = 0; i < spikes.Count; i++)
            {
                Transform t = spikes[i];
                // x is the chip's flight progress from 0 to 1; below 0 the chip has not set off
                // and stays hidden.
                float x = Mathf.Clamp01((age - Lead - i * Stagger) / Flight);
                if (x <= 0f) continue;
                if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                // The cubic ease-out makes chips rush in and slow near their seats; the sine bulge
                // sends even chips 1.6 m forward and odd ones 1.6 m back at mid flight.
                float e = 1f - Mathf.Pow(1f - x, 3f);
                Vector3 at = Vector3.Lerp(from[i], seats[i], e) + Vector3.forward * (Mathf.Sin(e * Mathf.PI) * (i % 2 == 0 ? 1.6f : -1.6f));
                if (x >= 1f)
                {
                    // A landed chip bobs 2.5 cm around its seat, each with its own phase, until
                    // the whole frame replaces it.
                    at = seats[i] + Vector3.up * (0.025f * Mathf.Sin(Time.time * 2.2f + i));
                    landedNow++;
                }
                t.localPosition = at;
                t.localRotation = Quaternion.Euler((1f - e) * spin[i], (1f - e) * spin[i] * 0.6f, (1f - e) * spin[i] * 0.3f);
                // Scale grows from 0.2 to full over the first 45% of the flight, since x*2.2
                // reaches 1 at about x = 0.45.
                t.localScale = Vector3.one * Mathf.Lerp(0.2f, 1f, Mathf.SmoothStep(0f, 1f, x * 2.2f));
                if (x < 1f && drop) Puff(t.position, 1, 0.55f);
                // lit is 0 only before landing, so this burst, light and sound happen once per
                // chip; sound plays for even chips only, with pitch rising by index.
                if (x >= 1f && lit[i] <= 0f)
                {
                    // the moment of landing: it lights where it came to rest
                    lit[i] = 3.2f;
                    Puff(t.position, 5, 0.8f);
                    if (i % 2 == 0) MirrorSound.Play(MirrorSound.ArchStone, t.position, 0.8f, 0.85f + 0.02f * i);
                }
                else if (lit[i] > 0.9f) lit[i] = Mathf.MoveTowards(lit[i], 0.9f, dt * 3.5f);
                block.SetColor(Emission, Rune * lit[i]);
                // A single block is reused; each SetPropertyBlock call gives its renderer the
                // block's current values.
                spikeDraw[i].SetPropertyBlock(block);
            }
            landed = Mathf.Max(landed, landedNow);
            // The literals equal Lead and Stagger, so this is when the last chip lands; with 20
            // chips it is 0.9 + 1.615 + 1.05 = 3.565 s, and the gate stands Settle later, at 3.865
            // s.
            float done = 0.9f + Mathf.Max(0, spikes.Count - 1) * 0.085f + Flight;
            if (age >= done + Settle) Stand(true);
        }

        void BeginLeave()
        {
            // Setting leaving to 0 makes every later Update call go to Leave and nothing else.
            leaving = 0f;
            flare = 2f;
            if (whole != null) whole.SetActive(false);
            foreach (ParticleSystem r in runes)
                if (r != null) r.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // the chips take the gate's place in their seats, then fly apart
            for (int i = 0; i < spikes.Count; i++)
            {
                // Chips are reset to their seats at full size, so the scatter starts from the
                // shape of the standing frame.
                spikes[i].gameObject.SetActive(true);
                spikes[i].localPosition = seats[i];
                spikes[i].localRotation = Quaternion.identity;
                spikes[i].localScale = Vector3.one;
            }
            if (wisps != null)
            {
                wisps.Emit(120);
                var em = wisps.emission;
                // Mist stops after this burst, leaving what is already in the air to fade.
                em.rateOverTime = 0f;
            }
            MirrorSound.Play(MirrorSound.Fold, transform.position + Vector3.up * 2f, 0.9f, 0.8f);
        }

        void Leave(float dt)
        {
            leaving += dt;
            float x = Mathf.Clamp01(leaving / Going);
            // The quadratic ease-in starts the scatter slowly and then speeds it up, sending each
            // chip back out along its flight path while its tumble winds up again.
            float e = x * x;
            trail -= dt;
            bool drop = trail <= 0f;
            if (drop) trail = 0.07f;
            for (int i = 0; i < spikes.Count; i++)
            {
                Transform t = spikes[i];
                t.localPosition = Vector3.Lerp(seats[i], from[i], e);
                t.localRotation = Quaternion.Euler(e * spin[i], e * spin[i] * 0.6f, e * spin[i] * 0.3f);
                // Chips shrink to 5% and their glow fades from 1.5 to 0 over Going seconds.
                t.localScale = Vector3.one * Mathf.Lerp(1f, 0.05f, x);
                block.SetColor(Emission, Rune * (1.5f * (1f - x)));
                spikeDraw[i].SetPropertyBlock(block);
                // Every 0.07 s, every third chip drops one puff.
                if (drop && i % 3 == 0) Puff(t.position, 1, 0.5f);
            }
            flare = Mathf.MoveTowards(flare, 0f, dt * 1.6f);
            if (lamp != null) lamp.intensity = flare * 2.4f;
            // The object lasts 2.5 s past the end of the scatter so the last puffs, which live up
            // to 3.2 s, can fade before they are removed.
            if (leaving > Going + 2.5f) { Destroy(gameObject); return; }
            // Once the scatter is done the chips are hidden, and the object waits only for its
            // mist to fade.
            if (x >= 1f) foreach (Transform t in spikes) if (t.gameObject.activeSelf) t.gameObject.SetActive(false);
        }

        void OnDestroy()
        {
            // The copied stone material belongs to this gate, but the grey rune texture is shared
            // by all gates and is kept.
            if (stone != null) Destroy(stone);
            // the mist's own material (Wisps) leaves with the gate too
            if (wisps != null)
            {
                ParticleSystemRenderer wr = wisps.GetComponent<ParticleSystemRenderer>();
                if (wr != null && wr.sharedMaterial != null) Destroy(wr.sharedMaterial);
            }
            // the gate's recoloured particle materials (GameRunes) leave with the gate
            foreach (ParticleSystem r in runes)
                if (r != null)
                {
                    ParticleSystemRenderer pr = r.GetComponent<ParticleSystemRenderer>();
                    if (pr != null && pr.sharedMaterial != null && pr.sharedMaterial.name.StartsWith("PoV_GreatGate"))
                        Destroy(pr.sharedMaterial);
                }
        }
    }
}
