/*
 * Puts a coloured light column over dropped items according to their rank. A Harmony postfix adds
 * a LootBeam to every ItemDrop, and each LootBeam registers in a static list that one shared
 * Runner walks in LateUpdate. The Runner re-reads each drop's rarity at three fixed ages. Four
 * times a second it uses camera distance to decide which drops get a beam, flare and glow (within
 * 80 units), rune particles (within 40) and a lit point light (within 25, nearest six only),
 * building or destroying child objects to match. Every frame it scrolls the shared beam texture
 * and re-places each built beam at its drop. Materials, textures and the quad mesh are built
 * lazily into statics and kept across scene loads.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree
{
    public sealed class LootBeam : MonoBehaviour
    {
        /// <summary>
        /// The drop this component sits on; if it is null, every rarity check reads Common.
        /// </summary>
        private ItemDrop drop;
        /// <summary>
        /// Rank from the Runner's last check; it starts at the enum's default and only changes at
        /// the ages in CheckAt.
        /// </summary>
        private ItemRarity rarity;
        /// <summary>
        /// Time.time at Awake, the zero point for the CheckAt ages.
        /// </summary>
        private float born;
        /// <summary>
        /// How many CheckAt ages have been checked; once it reaches CheckAt.Length the rank is
        /// fixed for good.
        /// </summary>
        private int checks;
        /// <summary>
        /// Child visuals; each is null until Build or BuildRunes makes it, and again after Clear,
        /// and the Runner treats a null beam as not built.
        /// </summary>
        private LineRenderer beam;
        private LineRenderer tint;
        private Light glow;
        private ParticleSystem runes;
        private Transform flare;
        /// <summary>
        /// Column height from HeightOf; BuildRunes also sizes rune lifetimes from it, so it must
        /// run after Build.
        /// </summary>
        private float height;
        /// <summary>
        /// Base flare scale, multiplied by the shared pulse each frame.
        /// </summary>
        private float flareSize;

        /// <summary>
        /// Distances in world units, compared squared against the camera: beyond BeamRange
        /// everything is torn down, within RuneRange runes are added, and within LightRange a glow
        /// may be lit.
        /// </summary>
        private const float BeamRange = 80f;
        private const float RuneRange = 40f;
        private const float LightRange = 25f;
        /// <summary>
        /// Cap on glows lit at once; only the nearest beams within LightRange get one.
        /// </summary>
        private const int Lights = 6;

        // Shared materials, built once, preferably from an additive particle shader.
        private static Material source;
        private static Material beamMat;
        private static Material runeMat;
        /// <summary>
        /// Set once the shader search has run, even if it found nothing, so a failed search is not
        /// repeated until Reset.
        /// </summary>
        private static bool looked;
        /// <summary>
        /// Whether Source found an additive shader; it is only reported in the log.
        /// </summary>
        private static bool additive;

        private static Material flareMat;
        private static Material tintMat;
        /// <summary>
        /// The same found-or-failed guard as looked, for the tint material; Reset does not clear
        /// it.
        /// </summary>
        private static bool tintLooked;
        /// <summary>
        /// Shared flare quad, built once by Quad.
        /// </summary>
        private static Mesh quad;

        // Settings can be null before init; default on there.
        private static bool On
        {
            // A null setting counts as on, so beams show before the config is bound.
            get { return Plugin.LootBeams == null || Plugin.LootBeams.Value; }
        }

        private void Awake()
        {
            drop = GetComponent<ItemDrop>();
            born = Time.time;
        }

        private void OnEnable()
        {
            // Joining the static list is what makes the Runner see this drop; Ensure creates that
            // Runner on first use.
            all.Add(this);
            Runner.Ensure();
        }

        private void OnDisable()
        {
            all.Remove(this);
            // Tears down the child visuals; because beam is null again afterwards, re-enabling
            // rebuilds them at the next range pass.
            Clear();
        }

        private void Place(Vector3 eye, float pulse)
        {
            // Called every frame by the Runner, only for built beams, with the camera position and
            // the shared pulse; endpoints are in world space because useWorldSpace is set.
            Vector3 foot = transform.position;
            beam.SetPosition(0, foot);
            beam.SetPosition(1, foot + Vector3.up * height);
            if (tint != null)
            {
                tint.SetPosition(0, foot);
                tint.SetPosition(1, foot + Vector3.up * height);
            }

            if (glow != null && glow.enabled)
                glow.transform.position = foot + Vector3.up * 0.35f;

            // Head-on to the eye and breathing: always full, never a sliver.
            if (flare != null)
            {
                flare.position = foot + Vector3.up * 0.12f;
                // LookRotation of the eye-to-flare vector keeps the quad's plane perpendicular to
                // the line of sight.
                flare.rotation = Quaternion.LookRotation(flare.position - eye);
                // With pulse between 0.92 and 1.08, a Rare flare of size 1 swings between 0.92 and
                // 1.08 units.
                flare.localScale = Vector3.one * flareSize * pulse;
            }

            if (runes != null)
            {
                runes.transform.position = foot + Vector3.up * 0.2f;
                // Identity rotation keeps the flat emitter circle level, whatever the drop's
                // rotation.
                runes.transform.rotation = Quaternion.identity;
            }
        }

        private void Light(bool on)
        {
            // Writes only on a change, and does nothing when no glow has been built.
            if (glow != null && glow.enabled != on)
                glow.enabled = on;
        }

        private void Runes(bool on)
        {
            // Below Rare there are never runes, so both building and destroying are skipped.
            if (rarity < ItemRarity.Rare)
                return;

            // Runes are created on entering RuneRange and destroyed on leaving it, rather than
            // paused.
            if (on && runes == null)
                BuildRunes(GlowHue(rarity));
            else if (!on && runes != null)
            {
                Destroy(runes.gameObject);
                runes = null;
            }
        }

        private static float HeightOf(ItemRarity r)
        {
            // Relies on the enum order only through the listed cases; any other rank, Legendary
            // included, falls to the default and gets the tallest column, 11.
            switch (r)
            {
                case ItemRarity.Unique: return 8f;
                case ItemRarity.Rare: return 5.5f;
                case ItemRarity.Magic: return 3.5f;
                default: return 11f;
            }
        }

        private static float WidthOf(ItemRarity r)
        {
            // Same grouping as HeightOf; the default, 0.56, is the widest.
            switch (r)
            {
                case ItemRarity.Unique: return 0.48f;
                case ItemRarity.Rare: return 0.40f;
                case ItemRarity.Magic: return 0.34f;
                default: return 0.56f;
            }
        }

        // Unique and legendary get their hue at full saturation and value.
        private static Color GlowHue(ItemRarity r)
        {
            // The base colour comes from Rarity.Of for the rank; ranks other than Unique and
            // Legendary use it unchanged.
            Color c = Rarity.Of(r).Name;
            if (r != ItemRarity.Unique && r != ItemRarity.Legendary)
                return c;

            float h, s, v;
            // Keeps only the hue; for example, a muted colour with s 0.6 and v 0.7 comes back at s
            // 1 and v 1.
            Color.RGBToHSV(c, out h, out s, out v);
            return Color.HSVToRGB(h, 1f, 1f);
        }

        // Higher ranks are pulled less toward white, so their colour holds.
        private static float Whiten(ItemRarity r, float plain)
        {
            // Relies on the enum's order: ranks below Rare keep the full amount, and Rare and
            // above get 35% of it, so 0.2 becomes 0.07.
            return r < ItemRarity.Rare ? plain : plain * 0.35f;
        }

        /// <summary>
        /// Creates the child visuals for rank r; the Runner calls it only while beam is null.
        /// </summary>
        private void Build(ItemRarity r)
        {
            Color hue = GlowHue(r);
            height = HeightOf(r);

            // Without a beam material there is no beam and no tint, but the flare and glow below
            // are still attempted.
            Material beamMaterial = BeamMaterial();
            if (beamMaterial != null)
            {
                GameObject go = new GameObject("PT_LootBeam");
                go.transform.SetParent(transform, false);

                beam = go.AddComponent<LineRenderer>();
                beam.useWorldSpace = true;
                beam.positionCount = 2;
                beam.alignment = LineAlignment.View;
                beam.textureMode = LineTextureMode.Stretch;
                beam.sharedMaterial = beamMaterial;
                beam.shadowCastingMode = ShadowCastingMode.Off;
                beam.receiveShadows = false;
                // Wider at the foot and narrowing upward: for Rare it is 0.50 at the base, 0.40
                // from 12% up, and 0.32 at the top.
                beam.widthCurve = new AnimationCurve(
                    new Keyframe(0f, WidthOf(r) * 1.25f),
                    new Keyframe(0.12f, WidthOf(r)),
                    new Keyframe(1f, WidthOf(r) * 0.8f));

                // Whitest at the foot, with colour keys at 0, 10% and 100%, while alpha falls from
                // 1 to 0 at the top.
                Gradient g = new Gradient();
                g.SetKeys(
                    new[]
                    {
                        new GradientColorKey(Color.Lerp(hue, Color.white, Whiten(r, 0.2f)), 0f),
                        new GradientColorKey(Color.Lerp(hue, Color.white, Whiten(r, 0.08f)), 0.1f),
                        new GradientColorKey(hue, 1f)
                    },
                    new[]
                    {
                        new GradientAlphaKey(1f, 0f),
                        new GradientAlphaKey(0.75f, 0.12f),
                        new GradientAlphaKey(0.4f, 0.65f),
                        new GradientAlphaKey(0f, 1f)
                    });
                beam.colorGradient = g;

                // A saturated tint layer over the whiter core, so the rarity
                // colour still reads on bright backgrounds.
                Material tintMaterial = TintMaterial();
                // Only Rare and above get the tint layer.
                if (r >= ItemRarity.Rare && tintMaterial != null)
                {
                    GameObject tgo = new GameObject("PT_LootBeamTint");
                    tgo.transform.SetParent(transform, false);

                    tint = tgo.AddComponent<LineRenderer>();
                    tint.useWorldSpace = true;
                    tint.positionCount = 2;
                    tint.alignment = LineAlignment.View;
                    tint.textureMode = LineTextureMode.Stretch;
                    tint.sharedMaterial = tintMaterial;
                    tint.shadowCastingMode = ShadowCastingMode.Off;
                    tint.receiveShadows = false;
                    // Shares the beam's width curve, so the two layers line up exactly.
                    tint.widthCurve = beam.widthCurve;

                    Gradient tg = new Gradient();
                    tg.SetKeys(
                        new[] { new GradientColorKey(hue, 0f), new GradientColorKey(hue, 1f) },
                        new[]
                        {
                            new GradientAlphaKey(0.75f, 0f), new GradientAlphaKey(0.6f, 0.12f),
                            new GradientAlphaKey(0.3f, 0.65f), new GradientAlphaKey(0f, 1f)
                        });
                    tint.colorGradient = tg;

                    // The core steps back where the tint layer sits over it.
                    Gradient tc = new Gradient();
                    // Keeps the same colour keys at lower alpha, for example 0.55 instead of 1 at
                    // the foot.
                    tc.SetKeys(
                        g.colorKeys,
                        new[]
                        {
                            new GradientAlphaKey(0.55f, 0f), new GradientAlphaKey(0.4f, 0.12f),
                            new GradientAlphaKey(0.22f, 0.65f), new GradientAlphaKey(0f, 1f)
                        });
                    beam.colorGradient = tc;
                }
            }

            Material flareMaterial = FlareMaterial();
            if (flareMaterial != null)
            {
                GameObject go = new GameObject("PT_LootFlare");
                go.transform.SetParent(transform, false);

                go.AddComponent<MeshFilter>().sharedMesh = Quad();
                Renderer fr = go.AddComponent<MeshRenderer>();
                fr.sharedMaterial = flareMaterial;
                fr.shadowCastingMode = ShadowCastingMode.Off;
                fr.receiveShadows = false;

                // The flare's core, pulled partly toward white.
                Color core = Color.Lerp(hue, Color.white, Whiten(r, 0.12f));
                MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                mpb.SetColor("_Color", core);
                // Both colour properties are set because which one applies depends on the shader
                // Source found; _TintColor gets half the core colour with alpha 0.5.
                mpb.SetColor("_TintColor", new Color(core.r * 0.5f, core.g * 0.5f, core.b * 0.5f, 0.5f));
                fr.SetPropertyBlock(mpb);

                flare = go.transform;
                flareSize = r >= ItemRarity.Rare ? 1f : 0.75f;
            }

            // Every rank that reaches Build gets a glow, starting disabled; only the Runner's
            // nearest-first pass turns it on.
            GameObject light = new GameObject("PT_LootGlow");
            light.transform.SetParent(transform, false);
            glow = light.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = hue;
            glow.shadows = LightShadows.None;
            // Rare and above get a wider, brighter glow: range 3 and intensity 1.6, against 2.2
            // and 1.1.
            glow.range = r >= ItemRarity.Rare ? 3f : 2.2f;
            glow.intensity = r >= ItemRarity.Rare ? 1.6f : 1.1f;
            glow.enabled = false;
        }

        private void BuildRunes(Color c)
        {
            // Runes need the rune atlas; without it nothing is built, and Runes tries again on the
            // next pass.
            Material m = RuneMaterial();
            if (m == null)
                return;

            GameObject go = new GameObject("PT_LootRunes");
            go.transform.SetParent(transform, false);
            // Inactive while configured, so the modules below never run against
            // a particle system that is already playing.
            go.SetActive(false);

            runes = go.AddComponent<ParticleSystem>();
            var main = runes.main;
            main.loop = true;
            main.playOnAwake = true;
            main.duration = 2f;
            // World space, so emitted glyphs keep rising where they were emitted instead of
            // following the drop.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            // A slow climb of about 1.2 metres a second.
            float rise = 1.2f;
            // Lifetime covers about 80% of the column: for Rare, 5.5 × 0.8 / 1.2 ≈ 3.67 s, so
            // lifetimes run from 2.75 to 3.67 s.
            float life = height * 0.8f / rise;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.75f, life);
            // Start speed is zero; all upward motion comes from velocityOverLifetime below, at
            // 1.02 to 1.38 units a second.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.28f);
            main.startColor = Color.Lerp(c, Color.white, 0.25f);
            main.maxParticles = 24;

            var emission = runes.emission;
            // Legendary emits 2.6 glyphs a second; other ranks emit 1.8.
            emission.rateOverTime = rarity == ItemRarity.Legendary ? 2.6f : 1.8f;

            var shape = runes.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.12f;
            // Turning the circle 90 degrees about X lays it flat, so glyphs spawn in a small ring
            // around the foot.
            shape.rotation = new Vector3(90f, 0f, 0f);

            var vel = runes.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
            vel.y = new ParticleSystem.MinMaxCurve(rise * 0.85f, rise * 1.15f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);

            var col = runes.colorOverLifetime;
            col.enabled = true;
            Gradient fade = new Gradient();
            // Glyphs fade in over the first 15% of their life, hold near full, then fade out at
            // the end.
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(0.85f, 0.6f),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = fade;

            // No spin, so the glyphs stay upright.
            var size = runes.sizeOverLifetime;
            size.enabled = true;
            // Glyphs grow from 0.7 to 1.35 times their start size over their life.
            size.size = new ParticleSystem.MinMaxCurve(
                1f,
                new AnimationCurve(
                    new Keyframe(0f, 0.7f), new Keyframe(0.3f, 1f), new Keyframe(1f, 1.35f)));

            var tex = runes.textureSheetAnimation;
            tex.enabled = true;
            // A 7 by 4 sheet, 28 glyphs; frameOverTime 0 keeps each particle on the frame it
            // starts with.
            tex.numTilesX = 7;
            tex.numTilesY = 4;
            tex.animation = ParticleSystemAnimationType.WholeSheet;
            tex.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            // Just below 1: a start frame of exactly 1 runs off the end of the sheet.
            tex.startFrame = new ParticleSystem.MinMaxCurve(0f, 0.99964285f);

            // Billboards, so every glyph faces the camera.
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = m;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;

            // Activating the object now starts playback, because playOnAwake is set.
            go.SetActive(true);
        }

        private void Clear()
        {
            // Destroy takes effect at frame end, but the fields are nulled now, so the Runner sees
            // the beam as gone straight away.
            if (beam != null) Destroy(beam.gameObject);
            if (tint != null) Destroy(tint.gameObject);
            if (glow != null) Destroy(glow.gameObject);
            if (runes != null) Destroy(runes.gameObject);
            if (flare != null) Destroy(flare.gameObject);

            beam = null;
            tint = null;
            glow = null;
            runes = null;
            flare = null;
        }

        /// <summary>
        /// Frame number of the last texture scroll, so the shared offset is written at most once a
        /// frame.
        /// </summary>
        private static int scrolledAt = -1;
        /// <summary>
        /// Ages in seconds at which rarity is re-read; at most one is used per frame, so after a
        /// long frame the remaining ages are checked on successive frames.
        /// </summary>
        private static readonly float[] CheckAt = { 0.2f, 1.5f, 4f };
        /// <summary>
        /// Every enabled LootBeam, kept current by OnEnable and OnDisable.
        /// </summary>
        private static readonly List<LootBeam> all = new List<LootBeam>();

        // One runner for every beam, driving positions and the nearby
        // lights. LateUpdate, so each beam chases a still-falling drop.
        private sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// Lazily created singleton; Unity's null check also catches a destroyed instance, so
            /// Ensure builds a new one.
            /// </summary>
            private static Runner me;
            /// <summary>
            /// Reused on every range pass; it holds the beams within LightRange.
            /// </summary>
            private readonly static List<LootBeam> near = new List<LootBeam>();
            /// <summary>
            /// Time of the next range pass.
            /// </summary>
            private float nextRange;

            public static void Ensure()
            {
                if (me != null)
                    return;

                GameObject go = new GameObject("PT_LootBeams");
                // Kept across scene loads, so one runner serves every scene.
                DontDestroyOnLoad(go);
                me = go.AddComponent<Runner>();
            }

            private void LateUpdate()
            {
                bool on = On;
                float now = Time.time;
                for (int i = 0; i < all.Count; i++)
                {
                    LootBeam b = all[i];
                    // Skips beams that are finished or whose next age has not come; for a drop
                    // born at 10 s, the first check runs at 10.2 s and the next at 11.5 s.
                    if (b.checks >= CheckAt.Length || now - b.born < CheckAt[b.checks])
                        continue;
                    b.checks++;

                    // 0.2s is often before ItemData exists; a re-rolled drop
                    // must never carry its old colour.
                    ItemRarity now2 = ItemRarity.Common;
                    if (b.drop != null && b.drop.m_itemData != null)
                        now2 = Rarity.Of(b.drop.m_itemData);
                    // A changed rank clears the visuals; the next range pass rebuilds them with
                    // the new rank's colours and sizes.
                    if (now2 != b.rarity)
                    {
                        b.Clear();
                        b.rarity = now2;
                    }
                }

                // Without a camera, nothing is ranged or placed this frame, though the rarity
                // checks above still run.
                Camera cam = Utils.GetMainCamera();
                if (cam == null)
                    return;

                Vector3 eye = cam.transform.position;

                // Range, four times a second.
                if (now >= nextRange)
                {
                    nextRange = now + 0.25f;

                    near.Clear();
                    for (int i = 0; i < all.Count; i++)
                    {
                        LootBeam b = all[i];
                        // Common, switched-off or filtered drops lose any visuals; this is checked
                        // four times a second.
                        if (b.rarity == ItemRarity.Common || !on || LootFilter.Ignored(b.drop != null ? b.drop.m_itemData : null))
                        {
                            if (b.beam != null) b.Clear();
                            continue;
                        }

                        float d = (b.transform.position - eye).sqrMagnitude;
                        if (d > BeamRange * BeamRange)
                        {
                            if (b.beam != null) b.Clear();
                            continue;
                        }

                        // Build runs before Runes, because Runes sizes lifetimes from height.
                        if (b.beam == null) b.Build(b.rarity);
                        b.Runes(d < RuneRange * RuneRange);
                        if (d < LightRange * LightRange)
                            near.Add(b);
                        else
                            b.Light(false);
                    }

                    // Sorted nearest first, so the glows go to the six closest beams and the rest
                    // in range are switched off.
                    near.Sort((x, y) =>
                    {
                        Vector3 a = x.transform.position - eye, c = y.transform.position - eye;
                        return a.sqrMagnitude.CompareTo(c.sqrMagnitude);
                    });
                    for (int i = 0; i < near.Count; i++)
                        near[i].Light(i < Lights);
                }

                // The whole column travels; one offset in the shared material.
                if (beamMat != null && Time.frameCount != scrolledAt)
                {
                    scrolledAt = Time.frameCount;
                    // Moves the texture along the column by one full length every 1/0.12 ≈ 8.3 s;
                    // every beam shares this material, so they all scroll together.
                    beamMat.mainTextureOffset = new Vector2(-Time.time * 0.12f, 0f);
                }

                // One shared swing for all flares, between 0.92 and 1.08, with one cycle about
                // every 2.6 s (2π/2.4).
                float pulse = 1f + 0.08f * Mathf.Sin(now * 2.4f);
                for (int i = 0; i < all.Count; i++)
                {
                    LootBeam b = all[i];
                    if (b.beam != null)
                        b.Place(eye, pulse);
                }
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class Attach
        {
            /// <summary>
            /// Runs after each ItemDrop's Awake; it is skipped on headless instances and never adds
            /// a second LootBeam.
            /// </summary>
            private static void Postfix(ItemDrop __instance)
            {
                if (__instance == null || Env.Headless)
                    return;
                if (__instance.GetComponent<LootBeam>() == null)
                    __instance.gameObject.AddComponent<LootBeam>();
            }
        }

        // A game start drops the cached materials so they are built again.
        [HarmonyPatch(typeof(Game), "Start")]
        private static class Reset
        {
            /// <summary>
            /// Clears the cached shader result and the beam, rune and flare materials, so Source
            /// searches again on next use.
            /// </summary>
            private static void Postfix()
            {
                looked = false;
                source = null;
                beamMat = null;
                runeMat = null;
                flareMat = null;
            }
        }

        // The source material is only read; every piece gets its own copy.
        private static Material Source()
        {
            // Cached, including a null result.
            if (looked)
                return source;

            looked = true;

            // Additive first: the beam reads as light because additive sums.
            // Sprites/Default is only the last resort.
            Shader s = GameShaders.Find(
                           "Legacy Shaders/Particles/Additive",
                           "Particles/Additive",
                           "Mobile/Particles/Additive",
                           "Legacy Shaders/Particles/Additive (Soft)")
                       ?? GameShaders.FindLike("Particle", "Additive");
            // Records only the additive search; the Sprites/Default fallback below does not set
            // it.
            additive = s != null;

            if (s == null)
                s = GameShaders.Find("Sprites/Default");

            if (s != null)
            {
                source = new Material(s);
                Plugin.Log?.LogInfo("[LootBeam] shader " + s.name + (additive ? " (additive)" : ""));
            }
            else
                Plugin.Log?.LogWarning("[LootBeam] no shader - no beams");
            // Null when no shader was found; callers then get a null material from Own and skip
            // their piece.
            return source;
        }

        /// <summary>
        /// Returns a named copy of from, kept across scene loads, with tex as its main texture, or
        /// null when from is null.
        /// </summary>
        private static Material Own(Material from, Texture tex, string name)
        {
            if (from == null)
                return null;

            // Queue 3100 draws these after the default transparent queue of 3000.
            Material m = new Material(from)
            {
                name = name,
                mainTexture = tex,
                // Drawn after ordinary transparent geometry.
                renderQueue = 3100
            };

            // Neutral colour and tint, so the per-renderer colour decides.
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            if (m.HasProperty("_InvFade")) m.SetFloat("_InvFade", 1f);
            // Emission at white where the shader has it.
            foreach (string emissive in new[] { "_EmissionColor", "_EmisColor" })
                if (m.HasProperty(emissive)) m.SetColor(emissive, Color.white);

            Object.DontDestroyOnLoad(m);
            return m;
        }

        private static Material BeamMaterial()
        {
            if (beamMat != null)
                return beamMat;

            return beamMat = Own(Source(), BeamTexture(), "PT_LootBeam");
        }

        // Alpha-blended copy of the beam texture for the tint layer.
        private static Material TintMaterial()
        {
            if (tintLooked)
                return tintMat;

            tintLooked = true;

            // Alpha Blended, not additive: an additive copy would only
            // brighten the core further.
            Shader s = GameShaders.Find(
                "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended", "Sprites/Default");
            // Returns null without setting tintMat, but tintLooked stays set, so the search is not
            // repeated.
            if (s == null)
                return null;

            // Own copies this temporary material again.
            tintMat = Own(new Material(s), BeamTexture(), "PT_LootBeamTint");
            if (tintMat != null)
                tintMat.renderQueue = 3099;

            Plugin.Log?.LogInfo("[LootBeam] tint shader " + s.name);
            return tintMat;
        }

        private static Material FlareMaterial()
        {
            if (flareMat != null)
                return flareMat;

            Material from = Source();

            return flareMat = Own(from, FlareTexture(), "PT_LootFlare");
        }

        // One core, two radii: a hot one and a wide halo, cut off at the
        // edge of the circle.
        private static Texture2D FlareTexture()
        {
            // A new texture is made each time the flare material is rebuilt.
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "PT_LootFlareTex"
            };

            for (int i = 0; i < 64; i++)
                for (int j = 0; j < 64; j++)
                {
                    // Maps pixel centres onto -1..1: pixel 0 sits at -0.984 and pixel 63 at 0.984.
                    float x = (j + 0.5f) / 64f * 2f - 1f;
                    float y = (i + 0.5f) / 64f * 2f - 1f;
                    float r2 = x * x + y * y;
                    float core = 0.7f * Mathf.Exp(-r2 * 14f);
                    float halo = 0.35f * Mathf.Exp(-r2 * 3.5f);
                    // Centre alpha is 0.7 + 0.35, clamped to 1; at the rim, where r² is 1, it is
                    // about 0.01, and beyond it 0, so the corners are clear.
                    t.SetPixel(j, i, new Color(1f, 1f, 1f, Mathf.Clamp01(core + halo) * (r2 < 1f ? 1f : 0f)));
                }

            t.Apply();
            Object.DontDestroyOnLoad(t);
            return t;
        }

        private static Mesh Quad()
        {
            if (quad != null)
                return quad;

            quad = new Mesh { name = "PT_LootFlareQuad" };
            // A unit square centred on the origin in the XY plane, which Place turns to face the
            // camera.
            quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f)
            };
            quad.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f)
            };
            // Two triangles over the four corners.
            quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            quad.RecalculateBounds();
            Object.DontDestroyOnLoad(quad);
            return quad;
        }

        private static Material RuneMaterial()
        {
            if (runeMat != null)
                return runeMat;

            Sprite atlas = UI.UiKit.RuneAtlas;
            // A missing atlas gives null without caching, so the atlas is checked again on each
            // call.
            return runeMat = atlas != null ? Own(Source(), atlas.texture, "PT_LootRunes") : null;
        }

        // A bright thin core with a soft halo, its strength drifting along
        // the column so the scrolling reads as movement.
        private static Texture2D BeamTexture()
        {
            // 64 texels along the column (u) by 128 across it (v), since Stretch maps u along the
            // line's length; Repeat lets the scroll offset wrap.
            Texture2D t = new Texture2D(64, 128, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                name = "PT_LootBeamTex"
            };

            for (int i = 0; i < 64; i++)
            {
                // Position along the column, from 0 to just under 1.
                float seg = i / 64f;

                for (int j = 0; j < 128; j++)
                {
                    float x = (j + 0.5f) / 128f * 2f - 1f;
                    float z = Mathf.Abs(x);

                    // A narrow core: at x = 0.1 it has already fallen to about 0.2.
                    float core = Mathf.Exp(-x * x * 160f);
                    // The halo falls off with distance and is ramped down to 0 across the outer
                    // quarter, reaching zero at the edges.
                    float halo = Mathf.Exp(-z * 4.5f) * 0.42f * Mathf.Clamp01((1f - z) / 0.25f);

                    // Whole sine periods (2 and 3) over seg make the texture join seamlessly where
                    // it repeats; drift stays between 0.5 and 1.
                    float drift = 0.75f
                                  + 0.25f * Mathf.Sin(seg * 6.2832f * 2f + x * 9f)
                                          * Mathf.Sin(seg * 6.2832f * 3f - x * 5f + 1.3f);

                    // Alpha only; the colour comes from the renderer.
                    float a = halo * drift;
                    // Written as (along, across), matching the texture's 64 by 128 layout.
                    t.SetPixel(i, j, new Color(1f, 1f, 1f, Mathf.Clamp01(core + a)));
                }
            }

            t.Apply();
            Object.DontDestroyOnLoad(t);
            return t;
        }
    }
}
