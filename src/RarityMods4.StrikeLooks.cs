/*
 * Builds and drives the strike visuals on the client. Assets are made lazily and kept across scene
 * loads: an additive particle material, a soft dot and an axe texture drawn pixel by pixel, a
 * double-sided quad and shared fade gradients. Flash and Puff fire and forget, and Ripple lays
 * three ground marks then removes itself. Heat, Brand and Weave follow a Character every frame
 * until Retire stops their emission and they destroy themselves; Looks.Live goes up when each is
 * created and down when it is destroyed. Colours reach the shared materials only through one
 * static property block, and plates turn toward the main camera each frame.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class RarityMods4
{
    public static partial class Strikes
    {
        internal static partial class Looks
        {
            /// <summary>
            /// Property ids are looked up once. Paint and Mat set both, because which one the
            /// shader reads depends on whether an additive particle shader or the sprite fallback
            /// was found.
            /// </summary>
            private static readonly int IdTint = Shader.PropertyToID("_TintColor");
            private static readonly int IdColor = Shader.PropertyToID("_Color");
            /// <summary>
            /// One block is reused by every Paint call. It is cleared each time, so a colour set
            /// for one plate never carries over to the next.
            /// </summary>
            private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

            /// <summary>
            /// Finds the glow shader on the first call and caches the result, even a null one,
            /// because asked is set before the lookup. It tries the named additive particle
            /// shaders, then any shader whose name matches both words. If none is found it falls
            /// back to the sprite shader.
            /// </summary>
            private static Shader Sh()
            {
                if (Looks.asked)
                {
                    return Looks.shader;
                }

                Looks.asked = true;
                Looks.shader = GameShaders.Find(
                    "Legacy Shaders/Particles/Additive",
                    "Particles/Additive",
                    "Mobile/Particles/Additive",
                    "Legacy Shaders/Particles/Additive (Soft)")
                    ?? GameShaders.FindLike("Particle", "Additive");
                // This is recorded before the fallback, so additive stays false when only the
                // sprite shader exists, and Paint then passes colours at full strength.
                Looks.additive = Looks.shader != null;

                if (Looks.shader == null)
                {
                    Looks.shader = GameShaders.Find("Sprites/Default");
                }

                return Looks.shader;
            }

            /// <summary>
            /// Builds a material into the caller's cache slot on the first request and returns the
            /// cached one afterwards. If there is no shader it returns null and leaves the slot
            /// empty, so every effect that asks must bail on null; later calls retry, but Sh will
            /// not search again.
            /// </summary>
            private static Material Mat(ref Material kept, string name, Func<Texture2D> draw)
            {
                if (kept != null)
                {
                    return kept;
                }

                var s = Looks.Sh();
                if (s == null)
                {
                    return null;
                }

                // draw is called only here, on the first build, so each texture is drawn at most
                // once.
                kept = new Material(s)
                {
                    name = name,
                    mainTexture = draw(),
                };
                kept.renderQueue = 3100;   // after the dome, so the glows sit over it, not under it

                if (kept.HasProperty(Looks.IdColor))
                {
                    kept.SetColor(Looks.IdColor, Color.white);
                }

                if (kept.HasProperty(Looks.IdTint))
                {
                    kept.SetColor(Looks.IdTint, new Color(0.5f, 0.5f, 0.5f, 0.5f));   // the designed 1:1 start
                }

                if (kept.HasProperty("_InvFade"))
                {
                    kept.SetFloat("_InvFade", 1f);
                }

                // Kept across scene loads like the textures and the quad, so the references cached
                // in Looks stay valid.
                UnityEngine.Object.DontDestroyOnLoad(kept);
                return kept;
            }
            private static Material MoteMat() => Mat(ref Looks.moteMat, "PT_StrikesMote", Looks.MoteTexture);
            private static Material AxeMat() => Mat(ref Looks.axeMat, "PT_StrikesAxe", Looks.AxeTexture);

            // A soft dot: full at the middle, gone at the rim - ONE factor squared.
            private static Texture2D MoteTexture()
            {
                // Each pixel centre maps to u,v in -1..1. Alpha is one minus the distance from the
                // middle, clamped, then squared. Example: a pixel at distance 0.5 gives 0.5
                // squared = 0.25, byte 63; the corners lie past distance 1 and come out 0. Colour
                // and alpha carry the same value, so the dot also fades to black under additive
                // blending.
                var n = 48;
                var px = new Color32[n * n];
                for (var y = 0; y < n; y++)
                {
                    for (var x = 0; x < n; x++)
                    {
                        var u = ((x + 0.5f) / n * 2f) - 1f;
                        var v = ((y + 0.5f) / n * 2f) - 1f;
                        var a = Mathf.Clamp01(1f - Mathf.Sqrt((u * u) + (v * v)));
                        var b = (byte)(a * a * 255f);
                        px[(y * n) + x] = new Color32(b, b, b, b);
                    }
                }

                return Looks.Baked("PT_StrikesMote", n, px);
            }

            // The axe, drawn from its proportions: a head, the bound waist, the haft and the
            // pommel. 3x3 supersampling for the edges.
            private static Texture2D AxeTexture()
            {
                // Each of the 128x128 pixels tests nine sub-points inside it, and the hit count k
                // gives its coverage. Row 0 of a Unity texture is its bottom, so v grows upward:
                // the pommel sits low and the head high.
                var n = 128;
                var px = new Color32[n * n];
                for (var py = 0; py < n; py++)
                {
                    for (var x = 0; x < n; x++)
                    {
                        var k = 0;
                        for (var sy = 0; sy < 3; sy++)
                        {
                            for (var sx = 0; sx < 3; sx++)
                            {
                                var u = (x + ((sx + 0.5f) / 3f)) / n;
                                var v = (py + ((sy + 0.5f) / 3f)) / n;
                                if (Looks.InAxe(u, v))
                                {
                                    k++;
                                }
                            }
                        }

                        // The coverage is computed with integers: k = 4 of 9 gives 1020 / 9 = 113,
                        // all nine give 255, and none give 0.
                        var b = (byte)((k * 255) / 9);
                        px[(py * n) + x] = new Color32(b, b, b, b);
                    }
                }

                return Looks.Baked("PT_StrikesAxe", n, px);
            }

            /// <summary>
            /// Tests one point of the unit square against the axe outline in the order haft,
            /// pommel, waist, head, and returns on the first part that holds it. On the centre line
            /// the head runs from v 0.55 (the edge of the lower cut) to 0.77 (the upper cut);
            /// further out the cuts fall away, so the blade flares. Example: u 0.8, v 0.66 lies 0.3
            /// out, inside the 0.37 disc and outside both cuts, so it counts as blade.
            /// </summary>
            private static bool InAxe(float u, float v)
            {
                var x = Mathf.Abs(u - 0.5f);    // an axe is symmetrical: one function draws both sides
                // The haft is a strip 0.064 wide down the middle, running from v 0.07 to 0.95.
                if (x < 0.032f && v > 0.07f && v < 0.95f)
                {
                    return true;    // the haft
                }

                if (Looks.Near(u, v, 0.5f, 0.07f, 0.05f))
                {
                    return true;        // the pommel at its butt
                }

                if (x < 0.075f && v > 0.585f && v < 0.735f)
                {
                    return true;    // the bound waist
                }

                // the head: a disc of radius 0.37, with a circle cut out above and below it.
                return x > 0.032f
                    && Looks.Near(u, v, 0.5f, 0.66f, 0.37f)
                    && !Looks.Near(u, v, 0.5f, 1.07f, 0.3f)
                    && !Looks.Near(u, v, 0.5f, 0.25000003f, 0.3f);
            }

            /// <summary>
            /// Compares squared distances, so no square root is needed. A point exactly on the rim
            /// counts as outside.
            /// </summary>
            private static bool Near(float u, float v, float cu, float cv, float r)
            {
                return ((u - cu) * (u - cu)) + ((v - cv) * (v - cv)) < r * r;
            }

            /// <summary>
            /// Wraps pixel data as a mipmapped RGBA texture, and Clamp keeps edge pixels from
            /// wrapping across. Apply(true, true) builds the mip chain and drops the CPU copy, so
            /// the texture cannot be read or edited afterwards.
            /// </summary>
            private static Texture2D Baked(string name, int n, Color32[] px)
            {
                var t = new Texture2D(n, n, TextureFormat.RGBA32, true)
                {
                    name = name,
                    wrapMode = TextureWrapMode.Clamp,
                };
                t.SetPixels32(px);
                t.Apply(true, true);
                UnityEngine.Object.DontDestroyOnLoad(t);
                return t;
            }

            /// <summary>
            /// Builds the shared unit quad once. It is centred on its origin in the XY plane, with
            /// UV (0,0) at the lower left so textures stand upright.
            /// </summary>
            private static Mesh Quad()
            {
                if (Looks.quad != null)
                {
                    return Looks.quad;
                }

                Looks.quad = new Mesh { name = "PT_StrikesQuad" };
                Looks.quad.SetVertices(new Vector3[]
                {
                    new Vector3(-0.5f, -0.5f, 0f),
                    new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(0.5f, 0.5f, 0f),
                    new Vector3(-0.5f, 0.5f, 0f)
                });
                Looks.quad.SetUVs(0, new Vector2[]
                {
                    new Vector2(0f, 0f),
                    new Vector2(1f, 0f),
                    new Vector2(1f, 1f),
                    new Vector2(0f, 1f)
                });
                // White vertex colours leave the texture and the block colour unchanged in shaders
                // that multiply by vertex colour.
                Looks.quad.SetColors(new[] { Color.white, Color.white, Color.white, Color.white });
                // The triangles are listed in both windings, so the quad shows from either side
                // whatever culling the shader uses.
                Looks.quad.SetTriangles(new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 }, 0);
                Looks.quad.RecalculateBounds();
                UnityEngine.Object.DontDestroyOnLoad(Looks.quad);
                return Looks.quad;
            }

            /// <summary>
            /// Makes a child object that draws the shared quad with a shared material. Its colour
            /// must come from Paint, not the material, or every plate would change together.
            /// </summary>
            private static MeshRenderer Plate(Transform parent, Material m, string name)
            {
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = Looks.Quad();
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                return r;
            }

            // One tint per plate, through the block, so the plates share their materials. The
            // additive shader doubles its tint, so it is given half here.
            private static void Paint(Renderer r, Color c)
            {
                Looks.block.Clear();
                // Example: full red (1,0,0,1) is written to _TintColor as (0.5,0,0,0.5), which the
                // additive shader doubles back to full.
                Looks.block.SetColor(Looks.IdTint, Looks.additive ? new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, c.a * 0.5f) : c);
                Looks.block.SetColor(Looks.IdColor, c);
                r.SetPropertyBlock(Looks.block);
            }

            /// <summary>
            /// Copying the camera's rotation turns the quad's face toward the view. With no main
            /// camera the plate keeps world orientation.
            /// </summary>
            private static Quaternion Facing()
            {
                var cam = Utils.GetMainCamera();
                return cam != null ? cam.transform.rotation : Quaternion.identity;
            }
            // built once each: a gradient is shared, not per-cast state.
            private static Gradient Fade()
            {
                if (Looks.fade != null)
                {
                    return Looks.fade;
                }

                Looks.fade = new Gradient();
                Looks.fade.SetKeys(
                    new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
                return Looks.fade;
            }

            /// <summary>
            /// Seven colour keys sit at times 0, 1/6 and so on up to 1, each with hue i/6 times
            /// 0.92, saturation 0.55 and full value; the last key, at time 1, has hue 0.92. Alpha
            /// is 1 throughout.
            /// </summary>
            private static Gradient Rainbow()
            {
                // 0.92 pulls the end short of red.
                if (Looks.rainbow != null)
                {
                    return Looks.rainbow;
                }

                Looks.rainbow = new Gradient();
                var keys = new GradientColorKey[7];
                for (var i = 0; i < keys.Length; i++)
                {
                    keys[i] = new GradientColorKey(Color.HSVToRGB(i / 6f * 0.92f, 0.55f, 1f), i / 6f);
                }

                Looks.rainbow.SetKeys(
                    keys,
                    new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
                return Looks.rainbow;
            }

            // A particle system, already stopped and ready: WORLD space, so what it has emitted
            // stays where it was born while the parent moves on.
            private static ParticleSystem Motes(Transform parent, string name, int most, float lifeMin, float lifeMax,
                float sizeMin, float sizeMax, Color a, Color b)
            {
                // Returns null when there is no glow material, and callers must check for that
                // before touching the system.
                var m = Looks.MoteMat();
                if (m == null)
                {
                    return null;
                }

                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                var ps = go.AddComponent<ParticleSystem>();
                // A freshly added system plays on awake by default, so it is stopped and cleared
                // at once. Nothing emits until the caller calls Play and then sets a rate or emits
                // a burst.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                var main = ps.main;
                main.playOnAwake = false;
                main.loop = true;
                main.maxParticles = most;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startSpeed = 0f;   // the velocity module below owns the direction (or there is none)
                main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
                main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
                // Each particle's start colour is picked at random between a and b.
                main.startColor = new ParticleSystem.MinMaxGradient(a, b);

                var em = ps.emission;
                em.enabled = true;
                em.rateOverTime = 0f;   // nothing until the caller sets a rate

                var shape = ps.shape; shape.enabled = false;   // all at the origin unless the caller says so

                var fade = ps.colorOverLifetime;   // a quick fade in, a soft out at the end
                fade.enabled = true;
                fade.color = new ParticleSystem.MinMaxGradient(Looks.Fade());

                var r = go.GetComponent<ParticleSystemRenderer>();
                r.sharedMaterial = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                return ps;
            }

            // particles drift up.
            private static void Rise(ParticleSystem ps, float min, float max)
            {
                // Each particle gets an upward speed picked between min and max, in units per
                // second, and no sideways speed. World space keeps the drift vertical however the
                // parent is turned.
                var v = ps.velocityOverLifetime;
                v.enabled = true;
                v.space = ParticleSystemSimulationSpace.World;
                v.x = new ParticleSystem.MinMaxCurve(0f, 0f);   // a float is the scalar curve; MinMaxCurve is what takes the range
                v.y = new ParticleSystem.MinMaxCurve(min, max);
                v.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            }

            /// <summary>
            /// Spreads emission over a sphere of the given radius around the system's origin.
            /// Thickness 0 emits from the surface only; 1 emits from anywhere inside.
            /// </summary>
            private static void Around(ParticleSystem ps, float radius, bool surface)
            {
                var shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = radius;
                shape.radiusThickness = surface ? 0f : 1f;
            }

            // How big a creature reads, from its height and radius.
            private static float Body(Character c) => Mathf.Clamp(Mathf.Max(c.GetHeight() * 1.1f, c.GetRadius() * 2.4f), 1.2f, 10f);

            /// <summary>
            /// Spawns a one-off flare at a point. It does nothing when headless, when
            /// CreatureRarity is not Working, or when there is no glow material. life is floored at
            /// 0.05 s because Glint divides by it, and the Glint destroys its own object when that
            /// life runs out.
            /// </summary>
            internal static void Flash(Vector3 at, float size, Color colour, float life)
            {
                if (Env.Headless || !CreatureRarity.Working)
                {
                    return;
                }

                var m = Looks.MoteMat();
                if (m == null)
                {
                    return;
                }

                var go = new GameObject("PT_StrikesFlash");
                go.transform.position = at;
                var g = go.AddComponent<Glint>();
                g.skin = Looks.Plate(go.transform, m, "flare");
                g.size = size;
                g.colour = colour;
                g.life = Mathf.Max(0.05f, life);
                g.born = Time.time;
                g.LateUpdate();   // paint the frame it lands in
            }

            // A puff of cloud, rising slow and wide.
            internal static void Puff(Vector3 at, float radius, Color colour)
            {
                if (Env.Headless || !CreatureRarity.Working)
                {
                    return;
                }

                var go = new GameObject("PT_StrikesPuff");
                go.transform.position = at;
                // Allows at most 40 particles living 0.6 to 1.2 s, sized from half the radius to
                // 1.1 times it. Their colour lies between the given one and the same colour at
                // half alpha.
                var ps = Looks.Motes(go.transform, "steam", 40, 0.6f, 1.2f, radius * 0.5f, radius * 1.1f,
                    colour, new Color(colour.r, colour.g, colour.b, colour.a * 0.5f));
                if (ps == null)
                {
                    UnityEngine.Object.Destroy(go);
                    return;
                }

                Looks.Around(ps, radius * 0.6f, false);
                Looks.Rise(ps, 0.5f, 1.4f);

                // The glow factor for the spot is read once and passed to ModGlow.Blend twice. The
                // bright end of the start colours uses 0.6 of it and the dim end 0.3.
                var g = ModGlow.Of(at, GlowKind.Effect, radius, 0f);
                var main = ps.main;
                main.startColor = new ParticleSystem.MinMaxGradient(
                    ModGlow.Blend(colour, g * 0.6f),
                    ModGlow.Blend(colour, g * 0.3f));

                ps.Play();
                // The rate stays at 0, so these 18 burst particles are the whole puff. The object
                // is destroyed after 1.6 s, beyond the longest 1.2 s particle life.
                ps.Emit(18);
                UnityEngine.Object.Destroy(go, 1.6f);
            }

            // A short camera-facing flash that grows as it fades.
            private sealed class Glint : MonoBehaviour
            {
                /// <summary>
                /// Flash sets these before the first frame; life is at least 0.05 s and born is the
                /// spawn time.
                /// </summary>
                public MeshRenderer skin;
                public float size;
                public float life;
                public float born;
                public Color colour;

                /// <summary>
                /// u is the fraction of life spent, from 0 to 1. The plate grows from 0.5 to 1.6
                /// times size while brightness falls with (1 - u) squared. Example: at u = 0.5 it
                /// is 1.05 times size at a quarter of the glow factor. RGB and alpha are both
                /// scaled by g.
                /// </summary>
                public void LateUpdate()
                {
                    var u = (Time.time - this.born) / this.life;
                    if (u >= 1f)
                    {
                        UnityEngine.Object.Destroy(this.gameObject);
                        return;
                    }

                    this.transform.rotation = Looks.Facing();
                    this.transform.localScale = Vector3.one * this.size * (0.5f + (1.1f * u));

                    var g = ModGlow.Of(this.transform.position, GlowKind.Effect, this.size, 0f) * (1f - u) * (1f - u);
                    Looks.Paint(this.skin, new Color(this.colour.r * g, this.colour.g * g, this.colour.b * g, g));
                }
            }

            // Three rings spreading out over the ground, one after another.
            internal sealed class Ripple : MonoBehaviour
            {
                /// <summary>
                /// Put sets these fields. drawn counts the rings laid so far, from 0 to 3.
                /// </summary>
                private Vector3 at;
                private float reach;
                private float born;
                private Color colour;
                private int drawn;

                /// <summary>
                /// Starts a ripple and calls Update at once, so the first ring goes down in the
                /// same frame. It does nothing when headless or when CreatureRarity is not Working.
                /// </summary>
                internal static void Put(Vector3 at, float reach, Color colour)
                {
                    if (Env.Headless || !CreatureRarity.Working)
                    {
                        return;
                    }

                    var go = new GameObject("PT_StrikesRipple");
                    var r = go.AddComponent<Ripple>();
                    r.at = at;
                    r.reach = reach;
                    r.colour = colour;
                    r.born = Time.time;
                    r.Update();
                }

                /// <summary>
                /// Ring i is due at 0.07 × i seconds and spans reach × (0.4 + 0.3 × i), giving 0.4,
                /// 0.7 and 1.0 of reach at 0, 0.07 and 0.14 s. The while loop lays every ring
                /// already due, so a long frame still yields all three. The object removes itself
                /// once the third ring is laid.
                /// </summary>
                private void Update()
                {
                    var t = Time.time - this.born;
                    while (this.drawn < 3 && t >= this.drawn * 0.07f)
                    {
                        RarityMods2.Mark.Put(this.at, this.reach * (0.4f + (0.3f * this.drawn)), 0.32f, this.colour, GlowKind.Area);
                        this.drawn++;
                    }

                    if (this.drawn >= 3)
                    {
                        UnityEngine.Object.Destroy(this.gameObject);
                    }
                }
            }

            // A red glow and embers about a creature, growing with its stacks.
            internal sealed class Heat : MonoBehaviour
            {
                private static readonly Color Blood = new Color(1f, 0.09f, 0.03f);
                private static readonly Color EmberA = new Color(1f, 0.16f, 0.05f);
                private static readonly Color EmberB = new Color(1f, 0.5f, 0.12f);

                /// <summary>
                /// on is followed each frame. stacks drives the rate, pulse and brightness. flash
                /// is 1 right after stacks rise and then decays. gone is -1 while live, otherwise
                /// the Time.time of Retire.
                /// </summary>
                private Character on;
                private MeshRenderer halo;
                private ParticleSystem embers;
                private int stacks;
                private float flash;
                private float body;
                private float gone = -1f;

                /// <summary>
                /// Creates the halo and ember source at the creature's centre, or returns null if
                /// there is no glow material or creature. Embers play but emit nothing until Set
                /// gives them a rate. Put raises Looks.Live, and OnDestroy lowers it again.
                /// </summary>
                internal static Heat Put(Character on)
                {
                    var m = Looks.MoteMat();
                    if (m == null || on == null)
                    {
                        return null;
                    }

                    var go = new GameObject("PT_StrikesFrenzy");
                    go.transform.position = on.GetCenterPoint();
                    var h = go.AddComponent<Heat>();
                    h.on = on;
                    // Body is the larger of 1.1 × height and 2.4 × radius, clamped to 1.2..10.
                    // Example: height 1.8 and radius 0.5 give max(1.98, 1.2) = 1.98. Body sizes
                    // both the halo and the ember sphere, whose radius is 0.42 of it.
                    h.body = Looks.Body(on);
                    h.halo = Looks.Plate(go.transform, m, "glow");
                    h.embers = Looks.Motes(go.transform, "embers", 120, 0.5f, 1.1f, 0.06f, 0.2f, Heat.EmberA, Heat.EmberB);
                    Looks.Around(h.embers, h.body * 0.42f, false);
                    Looks.Rise(h.embers, 0.5f, 1.7f);
                    h.embers.Play();
                    Looks.Live++;
                    return h;
                }

                /// <summary>
                /// A repeat of the current count is ignored. A rise sets flash to full and bursts 8
                /// embers per stack now held, so going to 3 stacks emits 24. Any change sets the
                /// rate to 4 + 10 per stack, so 3 stacks emit 34 per second. A fall changes the
                /// rate without a flash.
                /// </summary>
                internal void Set(int now)
                {
                    if (now == this.stacks)
                    {
                        return;
                    }

                    if (now > this.stacks)
                    {
                        this.flash = 1f;
                        this.embers.Emit(8 * now);
                    }

                    this.stacks = now;
                    var em = this.embers.emission;
                    em.rateOverTime = 4f + (10f * now);
                }

                /// <summary>
                /// Stops new embers and stamps the retire time, once only; later calls do nothing,
                /// and LateUpdate fades and removes the object.
                /// </summary>
                internal void Retire()
                {
                    if (this.gone >= 0f)
                    {
                        return;
                    }

                    this.gone = Time.time;
                    var em = this.embers.emission;
                    em.rateOverTime = 0f;
                }

                /// <summary>
                /// k is 1 while live and falls by 1 every 0.4 s after Retire. It is clamped for
                /// drawing, but the object is destroyed only when the unclamped k reaches -2, 1.2 s
                /// after Retire. That leaves embers with lives up to 1.1 s time to die out. If the
                /// creature is destroyed, the effect goes at once.
                /// </summary>
                private void LateUpdate()
                {
                    var k = this.gone < 0f ? 1f : 1f - ((Time.time - this.gone) / 0.4f);
                    if (this.on == null || k <= -2f)
                    {
                        UnityEngine.Object.Destroy(this.gameObject);
                        return;
                    }

                    k = Mathf.Clamp01(k);
                    this.transform.position = this.on.GetCenterPoint();
                    // flash drops by 2.5 per second, so a rise glows for 0.4 s.
                    this.flash = Mathf.Max(0f, this.flash - (Time.deltaTime * 2.5f));
                    // The pulse swings between 0.72 and 1.0, and it speeds up with stacks at 3 +
                    // 2.5 × stacks radians per second.
                    var pulse = 0.86f + (0.14f * Mathf.Sin(Time.time * (3f + (2.5f * this.stacks))));
                    this.halo.transform.rotation = Looks.Facing();
                    this.halo.transform.localScale = Vector3.one * this.body * (1.15f + (0.14f * this.stacks) + (0.25f * this.flash));
                    // Brightness is the glow factor times the fade, the pulse and 0.1 + 0.13 per
                    // stack + 0.5 × flash; 2 stacks with no flash give 0.36 of it. The halo grows
                    // the same way, at body × (1.15 + 0.14 per stack + 0.25 × flash).
                    var g = ModGlow.Of(this.transform.position, GlowKind.Effect, this.body * 0.5f, k) * k * pulse
                        * (0.1f + (0.13f * this.stacks) + (0.5f * this.flash));
                    Looks.Paint(this.halo, new Color(Heat.Blood.r * g, Heat.Blood.g * g, Heat.Blood.b * g, g));
                }

                /// <summary>
                /// Balances the increment in Put on every removal path.
                /// </summary>
                private void OnDestroy()
                {
                    Looks.Live--;
                }
            }

            // A burning axe hung over a creature's head.
            internal sealed class Brand : MonoBehaviour
            {
                private static readonly Color Deep = new Color(1f, 0.1f, 0.04f);
                private static readonly Color Hot = new Color(1f, 0.5f, 0.12f);

                /// <summary>
                /// seed offsets the Perlin flicker, so marks on different creatures flicker out of
                /// step. gone works as it does in Heat.
                /// </summary>
                private Character on;
                private MeshRenderer glyph;
                private MeshRenderer halo;
                private ParticleSystem flames;
                private float born;
                private float size;
                private float seed;
                private float gone = -1f;

                /// <summary>
                /// Needs both the axe and glow materials, and returns null without either or
                /// without a creature. The halo sits behind the axe at 2.3 times its size, pushed
                /// 0.02 along the view direction once the parent faces the camera. Flames burn at
                /// 16 per second from the start. LateUpdate runs once here, so the mark is placed
                /// and coloured before it is first drawn.
                /// </summary>
                internal static Brand Put(Character on)
                {
                    var axe = Looks.AxeMat();
                    var mote = Looks.MoteMat();
                    if (axe == null || mote == null || on == null)
                    {
                        return null;
                    }

                    var go = new GameObject("PT_StrikesHeadsmanMark");
                    var b = go.AddComponent<Brand>();
                    b.on = on;
                    b.born = Time.time;
                    b.seed = UnityEngine.Random.value * 10f;
                    // Example: height 2 gives 0.9. Heights under about 1.56 give 0.7, and heights
                    // above 4 give 1.8.
                    b.size = Mathf.Clamp(on.GetHeight() * 0.45f, 0.7f, 1.8f);
                    b.halo = Looks.Plate(go.transform, mote, "glow");
                    b.halo.transform.localPosition = new Vector3(0f, 0.08f, 0.02f);
                    b.halo.transform.localScale = Vector3.one * 2.3f;
                    b.glyph = Looks.Plate(go.transform, axe, "axe");
                    b.flames = Looks.Motes(go.transform, "flames", 48, 0.35f, 0.8f, 0.05f * b.size, 0.14f * b.size, Brand.Deep, Brand.Hot);
                    Looks.Around(b.flames, 0.32f * b.size, false);
                    Looks.Rise(b.flames, 0.4f, 1.1f);
                    var em = b.flames.emission;
                    em.rateOverTime = 16f;
                    b.flames.Play();
                    b.LateUpdate();
                    Looks.Live++;
                    return b;
                }

                /// <summary>
                /// Retires once, as Heat does: the flames stop and LateUpdate fades the mark over
                /// 0.3 s.
                /// </summary>
                internal void Retire()
                {
                    if (this.gone >= 0f)
                    {
                        return;
                    }

                    this.gone = Time.time;
                    var em = this.flames.emission;
                    em.rateOverTime = 0f;
                }

                private void LateUpdate()
                {
                    // The object is destroyed when k reaches -2, 0.9 s after Retire, which is past
                    // the longest 0.8 s flame life.
                    var k = this.gone < 0f ? 1f : 1f - ((Time.time - this.gone) / 0.3f);
                    if (this.on == null || k <= -2f)
                    {
                        UnityEngine.Object.Destroy(this.gameObject);
                        return;
                    }

                    k = Mathf.Clamp01(k);
                    var age = Time.time - this.born;

                    // pops in past full size, settles back, then breathes
                    var scale = age < 0.16f
                        ? Mathf.Lerp(0f, 1.35f, age / 0.16f)
                        : age < 0.34f
                            ? Mathf.Lerp(1.35f, 1f, (age - 0.16f) / 0.18f)
                            : 1f + (0.04f * Mathf.Sin(age * 5f));

                    // Hangs the mark 0.7 + 0.55 × size above the top point; for size 0.9 that is
                    // about 1.2 units up.
                    this.transform.position = this.on.GetTopPoint() + (Vector3.up * (0.7f + (this.size * 0.55f)));
                    this.transform.rotation = Looks.Facing();
                    this.transform.localScale = Vector3.one * this.size * scale;

                    // Uses the Warn-kind glow factor. The axe's colour runs from Deep to Hot with
                    // the Perlin flicker, at 0.85 to 1.15 of g, while its alpha stays g. The halo
                    // takes 0.28 to 0.40 of g in the deep red.
                    var g = ModGlow.Of(this.transform.position, GlowKind.Warn, this.size, k) * k;
                    var flicker = Mathf.PerlinNoise(age * 7f, this.seed);
                    var c = Color.Lerp(Brand.Deep, Brand.Hot, flicker) * (g * (0.85f + (0.3f * flicker)));
                    Looks.Paint(this.glyph, new Color(c.r, c.g, c.b, g));
                    var h = g * (0.28f + (0.12f * flicker));
                    Looks.Paint(this.halo, new Color(Brand.Deep.r * h, Brand.Deep.g * h, Brand.Deep.b * h, h));
                }

                private void OnDestroy()
                {
                    Looks.Live--;
                }
            }

            // Blue threads circling up about a creature, with knots of light on a shell around it.
            internal sealed class Weave : MonoBehaviour
            {
                private static readonly Color Thread = new Color(0.32f, 0.72f, 1f);
                private static readonly Color Pale = new Color(0.8f, 0.95f, 1f);

                /// <summary>
                /// Retire sets gone once, so emission is stopped and the delayed destroy is
                /// scheduled only once.
                /// </summary>
                private Character on;
                private ParticleSystem threads;
                private ParticleSystem knots;
                private float body;
                private bool gone;

                /// <summary>
                /// Builds two systems at the creature's feet (its transform position, not its
                /// centre). Colours are blended with a glow factor read once here, so they keep the
                /// light of the spawn spot. Returns null if there is no glow material or creature.
                /// </summary>
                internal static Weave Put(Character on)
                {
                    if (Looks.MoteMat() == null || on == null)
                    {
                        return null;
                    }

                    var go = new GameObject("PT_StrikesWardknit");
                    go.transform.position = on.transform.position;
                    var w = go.AddComponent<Weave>();
                    w.on = on;
                    w.body = Looks.Body(on);
                    var g = ModGlow.Of(go.transform.position, GlowKind.Effect, w.body * 0.5f, 0f);

                    w.threads = Looks.Motes(go.transform, "threads", 96, 0.9f, 1.4f, 0.05f, 0.1f,
                        ModGlow.Blend(Weave.Thread, g), ModGlow.Blend(Weave.Pale, g));
                    var shape = w.threads.shape;
                    shape.enabled = true;
                    shape.shapeType = ParticleSystemShapeType.Circle;
                    shape.radius = w.body * 0.5f;
                    shape.radiusThickness = 0f;
                    shape.rotation = new Vector3(90f, 0f, 0f);   // the circle lies flat on the ground
                    Looks.Rise(w.threads, 0.9f, 1.5f);
                    // The orbital Y speed swirls the threads around the vertical axis, and the
                    // small negative radial speed draws them inward as they rise. Stretched
                    // rendering draws each thread as a streak along its motion.
                    var vel = w.threads.velocityOverLifetime;
                    vel.orbitalX = new ParticleSystem.MinMaxCurve(0f);
                    vel.orbitalY = new ParticleSystem.MinMaxCurve(2.6f);
                    vel.orbitalZ = new ParticleSystem.MinMaxCurve(0f);
                    vel.radial = new ParticleSystem.MinMaxCurve(-0.12f);
                    var r = w.threads.GetComponent<ParticleSystemRenderer>();
                    r.renderMode = ParticleSystemRenderMode.Stretch;
                    r.velocityScale = 0.1f;
                    r.lengthScale = 1.6f;
                    var em = w.threads.emission;
                    em.rateOverTime = 30f;
                    w.threads.Play();

                    w.knots = Looks.Motes(go.transform, "knots", 64, 0.3f, 0.55f, 0.1f, 0.22f,
                        ModGlow.Blend(Weave.Pale, g), ModGlow.Blend(Weave.Thread, g));
                    // Knots come only from the surface of a sphere of radius 0.55 × body, centred
                    // 0.5 × body above the feet.
                    w.knots.transform.localPosition = Vector3.up * (w.body * 0.5f);
                    Looks.Around(w.knots, w.body * 0.55f, true);
                    em = w.knots.emission;
                    em.rateOverTime = 7f;
                    w.knots.Play();

                    Looks.Live++;
                    return w;
                }

                /// <summary>
                /// Stops both emitters once; whole adds a burst of 36 knots. The object is
                /// destroyed after 1.6 s, past the longest 1.4 s thread life, so particles in
                /// flight can finish.
                /// </summary>
                internal void Retire(bool whole)
                {
                    if (this.gone)
                    {
                        return;
                    }

                    this.gone = true;
                    var em = this.threads.emission;
                    em.rateOverTime = 0f;
                    em = this.knots.emission;
                    em.rateOverTime = 0f;
                    if (whole)
                    {
                        this.knots.Emit(36);
                    }

                    UnityEngine.Object.Destroy(this.gameObject, 1.6f);
                }

                /// <summary>
                /// Follows the creature's feet. Once the creature is gone it retires without the
                /// burst, and the scheduled destroy ends it.
                /// </summary>
                private void LateUpdate()
                {
                    if (this.on != null)
                    {
                        this.transform.position = this.on.transform.position;
                        return;
                    }

                    if (!this.gone)
                    {
                        this.Retire(false);
                    }
                }

                /// <summary>
                /// Lowers the count raised in Put.
                /// </summary>
                private void OnDestroy()
                {
                    Looks.Live--;
                }
            }

            internal sealed partial class Shell : MonoBehaviour
            {
                /// <summary>
                /// dome caches the material. domeAsked makes a failed lookup final, so later calls
                /// return null without searching again.
                /// </summary>
                private static Material dome;
                private static bool domeAsked;

                private Character on;
                private MeshRenderer skin;
                private ParticleSystem glints;
                private float born;
                private float across;
                private float phase;

                // The runic dome material, made once; null where the shader is missing or unsupported.
                private static Material Dome()
                {
                    if (Shell.dome != null || Shell.domeAsked)
                    {
                        return Shell.dome;
                    }

                    Shell.domeAsked = true;
                    // The shader comes from the mod's bundle. A missing or unsupported shader
                    // gives null, so callers draw no dome.
                    var s = Bundles.Shader("assets/pt/shaders/runicdome.shader", "PoV/RunicDome");
                    if (s == null || !s.isSupported)
                    {
                        return null;
                    }

                    // Queue 3014 draws the dome before the glow materials at 3100, so glows land
                    // over it.
                    Shell.dome = new Material(s)
                    {
                        name = "PT_StrikesPrism",
                        renderQueue = 3014,
                    };
                    // These fixed values feed the dome shader's own properties and are shared by
                    // every Shell, since the material is made only once.
                    Shell.dome.SetTexture("_SurfaceTex", RunicDome.Surface);
                    Shell.dome.SetFloat("_BaseOpacity", 0.03f);
                    Shell.dome.SetFloat("_SurfaceStrength", 0.22f);
                    Shell.dome.SetFloat("_FogStrength", 0.18f);
                    Shell.dome.SetFloat("_RimStrength", 0.95f);
                    Shell.dome.SetFloat("_RimPower", 1.9f);
                    Shell.dome.SetFloat("_RuneStrength", 0.9f);
                    Shell.dome.SetFloat("_Pulse", 0.2f);
                    Shell.dome.SetFloat("_Phase", 0.53f);
                    return Shell.dome;
                }
            }
        }
    }
}
