/*
 * Marks downed elite enemies and gives each a procedural gravestone that charges up until the
 * stone is broken or the enemy revives. Three Harmony patches on Character act only on non-player
 * characters that RarityMods2.Owner accepts and Fresh.Down reports as down. Damage hits lose push,
 * stagger and effects, death ends the downed state and plays a cue, and the hover name gets a tag.
 * Gravestone.Raise builds one stone per character ZDOID and keeps it in the All registry. Each
 * frame Update draws the rise, runes, cracks, souls and hum from Progress, until Shatter or
 * Release ends the stone and OnDestroy frees its meshes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;

namespace PassiveTree
{
    public static partial class RarityMods4
    {
        public static partial class Fresh
        {
            /// <summary>
            /// Priority.First puts this prefix ahead of other Harmony prefixes on RPC_Damage, so
            /// they already see the cleaned hit.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
            private static class Character_RPC_Damage_Gravestone
            {
                [HarmonyPriority(Priority.First)]
                private static void Prefix(Character __instance, HitData hit)
                {
                    // Players, characters RarityMods2.Owner rejects and characters that are not
                    // down get the hit unchanged.
                    if (hit == null || __instance == null || __instance is Player ||
                        !RarityMods2.Owner(__instance) || !Fresh.Down(__instance)) return;
                    // Zero push, stagger and status-effect hash, so a hit on the downed body
                    // neither moves it, staggers it nor applies an effect.
                    hit.m_pushForce = 0f;
                    hit.m_staggerMultiplier = 0f;
                    hit.m_statusEffectHash = 0;
                    hit.m_backstabBonus = 1f; // so the killing blow does not count as a backstab
                    // A hit that KillCredit.Of credits to nobody has its whole damage struct reset
                    // to default, so it deals nothing and skips the chip cue.
                    if (KillCredit.Of(hit) == null) { hit.m_damage = default; return; }
                    // Fresh.nextChip is one static value shared by every downed character, so chip
                    // cues play at most once per 0.2 s across all of them, and only for hits with
                    // positive RarityMods.Combat.
                    if (Time.time >= Fresh.nextChip && RarityMods.Combat(hit) > 0f)
                    {
                        Fresh.nextChip = Time.time + 0.2f;
                        // A hit point within 0.1 of the world origin counts as unset, so the cue
                        // falls back to the character's centre.
                        Fresh.Cue(CueChip, hit.m_point.sqrMagnitude > 0.01f ? hit.m_point : __instance.GetCenterPoint(), 1f, 0.3f, __instance.GetZDOID());
                    }
                }
            }

            /// <summary>
            /// Runs before other OnDeath prefixes, while the character still reports as down, so
            /// the downed entry can be cleared and counted.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
            private static class Character_OnDeath_Gravestone
            {
                [HarmonyPriority(Priority.First)]
                private static void Prefix(Character __instance)
                {
                    if (__instance == null || __instance is Player || !RarityMods2.Owner(__instance) || !Fresh.Down(__instance)) return;
                    Fresh.Downed.Remove(__instance);
                    Fresh.StonesBroken++;
                    var nview = __instance.m_nview;
                    // The cue plays at the position stored under Fresh.RevAtKey in the ZDO, or at
                    // the character's transform when no value is stored.
                    Fresh.Cue(CueStoneDown, nview.GetZDO().GetVec3(Fresh.RevAtKey, __instance.transform.position), 1.6f, 0.6f, __instance.GetZDOID());
                }
            }

            [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
            private static class Character_GetHoverName_Gravestone
            {
                /// <summary>
                /// The tag is added only while Fresh.Bearer.All has entries and the non-player
                /// character is down.
                /// </summary>
                private static void Postfix(Character __instance, ref string __result)
                {
                    if (Fresh.Bearer.All.Count > 0 && !(__instance is Player) && Fresh.Down(__instance))
                        __result += " (" + L.Id("mod.tag.gravestone", "Gravestone") + ")";
                }
            }

            /// <summary>The stone of a downed affix enemy: risen through its death time, crackling, glowing once its charge is whole.</summary>
            internal sealed partial class Gravestone : MonoBehaviour
            {
                /// <summary>
                /// Character ZDOID, used as the key into All.
                /// </summary>
                private ZDOID of;
                /// <summary>
                /// Time.time the charge counts from; Raise may set it in the past so a late stone
                /// starts partly charged.
                /// </summary>
                private float born;
                /// <summary>
                /// Seconds to full charge, never below 0.5.
                /// </summary>
                private float charge;
                private float height;
                private float width;
                private float thick;
                /// <summary>
                /// Time.time until which the slab jitters after a health drop.
                /// </summary>
                private float shakeUntil;
                private float nextGlow;
                /// <summary>
                /// Set by Shatter when the enemy revived rather than the stone being broken; Break
                /// uses it to choose the look.
                /// </summary>
                private bool risen;

                private Transform slab;
                private Transform left;
                private Transform right;
                private LineRenderer crackFront;
                private LineRenderer crackBack;
                private AudioSource hum;
                private GroundTelegraph ring;
                /// <summary>
                /// Velocities of the two halves while they fly apart in Break.
                /// </summary>
                private Vector3 leftVel, rightVel;
                private float spin;

                private const int Runes = 5;
                private const int Wisps = 8;
                private const int Levels = 12;
                /// <summary>
                /// Seconds the slab takes to rise out of the ground; Update also reuses it as the
                /// glow refresh interval.
                /// </summary>
                private const float RiseFor = 0.4f;
                private const float BreakFor = 1f;

                /// <summary>
                /// Fraction of the charge elapsed, clamped to 0–1; for example charge 4 s and 2 s
                /// since born gives 0.5.
                /// </summary>
                internal float Progress => Mathf.Clamp01((Time.time - born) / charge);
                /// <summary>
                /// A stone counts as breaking once brokeAt is zero or more; Shatter sets it to
                /// Time.time.
                /// </summary>
                internal bool Breaking => brokeAt >= 0f;
                internal int RunesLit
                {
                    get
                    {
                        int lit = 0;
                        float p = Progress;
                        // Counts the runes whose threshold Progress has reached; they light in
                        // order from the bottom.
                        for (int i = 0; i < Runes; i++) if (p >= LightsAt(i)) lit++;
                        return lit;
                    }
                }

                /// <summary>
                /// Thresholds run from 0.6/6.2 ≈ 0.097 for rune 0 to 4.6/6.2 ≈ 0.742 for rune 4, so
                /// all five are lit well before full charge.
                /// </summary>
                private static float LightsAt(int i) => (i + 0.6f) / 6.2f;

                public static Gravestone Of(ZDOID id) => All.TryGetValue(id, out Gravestone g) ? g : null;

                /// <summary>
                /// Returns null when Fresh.Draws is false, and the stone already registered for
                /// that ZDOID if there is one, so repeated calls never stack stones.
                /// </summary>
                public static Gravestone Raise(Character c, Vector3 at, long sinceMs)
                {
                    if (!Fresh.Draws) return null;
                    var id = c.GetZDOID();
                    if (All.TryGetValue(id, out var have) && have != null) return have;
                    var go = new GameObject("PT_Gravestone");
                    // For example ID % 9 = 7 gives a lean of 3 × 1.1 = 3.3 degrees of roll and
                    // 1.98 of pitch.
                    float lean = ((id.ID % 9) - 4) * 1.1f; // never quite square: a stone another hand leant
                    go.transform.SetPositionAndRotation(at, Quaternion.Euler(lean * 0.6f, c.transform.eulerAngles.y, lean));
                    var g = go.AddComponent<Gravestone>();
                    g.of = id;
                    g.charge = Mathf.Max(0.5f, Tunables.Of("revenant.charge"));
                    // Backdates born by the network time since sinceMs, clamped to 0..charge; with
                    // charge 5 s and 3000 ms elapsed the stone starts at Progress 0.6 and its rise
                    // is already over.
                    g.born = Time.time - Mathf.Clamp((Fresh.NetMs() - sinceMs) / 1000f, 0f, g.charge);
                    // Height follows the character, kept within 1.3–3.6; GetHeight 2 gives height
                    // 1.8, width 1.008 and thickness 0.27.
                    g.height = Mathf.Clamp(c.GetHeight() * 0.9f, 1.3f, 3.6f);
                    g.width = g.height * 0.56f;
                    g.thick = g.height * 0.15f;
                    // The stone is registered before Build, so a failing Build is reported and the
                    // partly built stone still stays registered and is returned.
                    All[id] = g;
                    // Seeding from the ZDOID gives the same character the same crack and rune
                    // choice each time it is built.
                    try { g.Build((int)(id.ID % 100000)); }
                    catch (Exception ex) { Guard.Report("revenant: gravestone", ex); }
                    return g;
                }

                /// <summary>
                /// Needs born, charge, height, width and thickness already set by Raise. It builds
                /// the slab and foot, then the runes, cracks and souls, then the hum and ground
                /// ring, and ends with a first Paint.
                /// </summary>
                private void Build(int seed)
                {
                    var rng = new System.Random(seed);
                    var rune = Fresh.StoneLook();
                    slab = new GameObject("slab").transform;
                    slab.SetParent(transform, false);
                    var half = width * 0.5f;
                    var ys = new float[Levels + 1];
                    var xs = new float[Levels + 1];
                    for (int i = 0; i <= Levels; i++)
                    {
                        // Levels follow a quarter sine, so rows get closer together towards the
                        // rounded top; level 6 of 12 sits at sin 45° ≈ 0.707 of the height.
                        ys[i] = height * Mathf.Sin(i / (float)Levels * Mathf.PI * 0.5f);
                        // The crack offset is random within ±0.15 of the width, then clamped to
                        // 70% of the outline's half width at that height, so it stays inside the
                        // rounded top.
                        xs[i] = Mathf.Clamp(((float)rng.NextDouble() - 0.5f) * width * 0.3f, -0.7f * HalfWidth(ys[i]), 0.7f * HalfWidth(ys[i]));
                    }
                    // Both halves use the same ys and xs, so they meet exactly along the crack.
                    left = Part("left", rune, HalfMesh(-1f, ys, xs, half));
                    right = Part("right", rune, HalfMesh(1f, ys, xs, half));
                    // The foot is moved from the slab onto the root transform, so it stays put
                    // while the slab rises, shakes and splits.
                    Part("foot", rune, Box(new Vector3(width * 1.3f, height * 0.1f, thick * 2.4f), new Vector3(0, height * 0.04f, 0)))
                        .SetParent(transform, false);

                    var soft = BondFx.SoftMaterial;
                    var runeMats = Fresh.RuneMaterials();
                    // Runes are made only when Fresh.RuneMaterials returns an array; each of the
                    // five rows picks one material at random from it.
                    if (runeMats != null)
                    {
                        var w = Mathf.Min(width * 0.46f, height * 0.13f);
                        for (int s = 0; s < Runes; s++)
                        {
                            // Rows sit from 0.13 to 0.71 of the height, 0.145 apart.
                            float y = height * (0.13f + 0.145f * s);
                            var mat = runeMats[rng.Next(runeMats.Length)];
                            for (int side = 0; side < 2; side++)
                            {
                                var r = new GameObject("rune").transform;
                                r.SetParent(slab, false);
                                // One copy on each face, 0.015 outside the surface, each turned to
                                // face outward.
                                r.localPosition = new Vector3(0f, y, (side == 0 ? -1f : 1f) * (thick * 0.5f + 0.015f));
                                r.localRotation = Quaternion.LookRotation(side == 0 ? Vector3.back : Vector3.forward, Vector3.up);
                                var line = r.gameObject.AddComponent<LineRenderer>();
                                line.sharedMaterial = mat; line.useWorldSpace = false; line.alignment = LineAlignment.TransformZ;
                                line.positionCount = 2; line.textureMode = LineTextureMode.Stretch; line.numCapVertices = 0;
                                line.SetPosition(0, new Vector3(0f, -w * 0.5f, 0f)); line.SetPosition(1, new Vector3(0f, w * 0.5f, 0f));
                                line.startWidth = w; line.endWidth = w;
                                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
                                // Copies are stored in pairs: index s*2 is the front face and
                                // s*2+1 the back.
                                runes[s * 2 + side] = line;
                            }
                            // -1 means the rune has not lit yet; Paint stores the time it lights.
                            litAt[s] = -1f;
                        }
                    }
                    if (soft != null)
                    {
                        crackFront = CrackLine(soft, ys, xs, -1f);
                        crackBack = CrackLine(soft, ys, xs, 1f);
                        // Soul trails start 0.11 s apart, so they arrive staggered instead of all
                        // at once.
                        for (int i = 0; i < Wisps; i++)
                        {
                            var w = new GameObject("soul").transform;
                            w.SetParent(transform, false);
                            var t = w.gameObject.AddComponent<TrailRenderer>();
                            t.sharedMaterial = soft; t.time = 0.32f; t.startWidth = 0.15f; t.endWidth = 0f; t.minVertexDistance = 0.05f;
                            t.numCapVertices = 2; t.alignment = LineAlignment.View;
                            t.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; t.receiveShadows = false;
                            t.emitting = false;
                            wisps[i] = t; wispStart[i] = Time.time + i * 0.11f; wispFor[i] = 0f;
                        }
                    }
                    Hum();
                    // The age passed in lets a backdated stone's ground ring start partly wound
                    // up, in step with the charge.
                    float age = Mathf.Clamp(Time.time - born, 0f, charge);
                    ring = GroundTelegraph.Windup(transform.position, Mathf.Max(1.5f, width * 1.7f), charge, DangerTheme.Spirit, age, GlowKind.Warn);
                    ring?.Tint(Fresh.SoulHue);
                    // The landing effects and sounds play only for a stone less than 0.5 s into
                    // its charge.
                    if (age < 0.5f)
                    {
                        RarityMods2.Vfx.Sized(transform.position, 1.4f, "fx_footstep_stone_land", "vfx_RockHit", "fx_land");
                        RarityMods2.Vfx.Sound(transform.position, "sfx_rock_hit", "sfx_gdking_stomp");
                    }
                    // Painting once now means the first rendered frame already shows the current
                    // charge.
                    Paint();
                }

                /// <summary>
                /// Each mesh is added to meshes so OnDestroy can destroy it; with a null material
                /// the renderer stays disabled.
                /// </summary>
                private Transform Part(string name, Material m, Mesh mesh)
                {
                    var part = new GameObject(name);
                    part.transform.SetParent(slab, false);
                    meshes.Add(mesh);
                    part.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var r = part.AddComponent<MeshRenderer>();
                    r.sharedMaterial = m; r.enabled = m != null;
                    return part.transform;
                }

                /// <summary>
                /// The back line is turned 180°, which also mirrors local x, so its x values are
                /// negated to keep the same crack path. In the line's own frame z = -(thick/2 +
                /// 0.02) lies just outside its face.
                /// </summary>
                private LineRenderer CrackLine(Material soft, float[] ys, float[] cracks, float side)
                {
                    var go = new GameObject("crack");
                    go.transform.SetParent(slab, false);
                    go.transform.localRotation = Quaternion.LookRotation(side < 0 ? Vector3.back : Vector3.forward, Vector3.up);
                    var l = go.AddComponent<LineRenderer>();
                    l.sharedMaterial = soft; l.useWorldSpace = false; l.alignment = LineAlignment.TransformZ;
                    l.positionCount = Levels + 1; l.textureMode = LineTextureMode.Stretch; l.numCornerVertices = 1;
                    for (int i = 0; i <= Levels; i++)
                        l.SetPosition(i, new Vector3(cracks[i] * (side < 0 ? -1f : 1f), ys[i], -(thick * 0.5f + 0.02f)));
                    l.startWidth = 0.07f; l.endWidth = 0.03f;
                    l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; l.receiveShadows = false;
                    // Starts hidden; Paint shows it once Progress reaches 0.7.
                    l.enabled = false;
                    return l;
                }

                /// <summary>
                /// Returns the full half width below the top, and above it the half width of a
                /// semicircle with radius half. With width 1 and height 2 the top starts at 1.5, y
                /// 1.8 gives √(0.25 − 0.09) = 0.4, and y 2 gives 0.
                /// </summary>
                private float HalfWidth(float y)
                {
                    float half = width * 0.5f;
                    float top = height - half;
                    if (y <= top) return half;
                    float over = y - top;
                    return Mathf.Sqrt(Mathf.Max(0f, half * half - over * over));
                }

                /// <summary>
                /// Per level it adds the front face, the back face, the outer wall and the wall
                /// along the crack, all spanning from the outline edge on the given side to the
                /// crack.
                /// </summary>
                private Mesh HalfMesh(float side, float[] ys, float[] cracks, float r)
                {
                    var v = new List<Vector3>();
                    var uv = new List<Vector2>();
                    var t = new List<int>();
                    float f = thick * 0.5f;
                    for (int i = 0; i < Levels; i++)
                    {
                        float y0 = ys[i], y1 = ys[i + 1];
                        float x0 = side * HalfWidth(y0), x1 = side * HalfWidth(y1);
                        // The crack is clamped again here, so the crack edge never passes the
                        // outer edge even if the caller passes unclamped offsets.
                        float c0 = Mathf.Clamp(cracks[i], -0.7f * HalfWidth(y0), 0.7f * HalfWidth(y0));
                        float c1 = Mathf.Clamp(cracks[i + 1], -0.7f * HalfWidth(y1), 0.7f * HalfWidth(y1));
                        Quad(v, uv, t, new Vector3(x0, y0, -f), new Vector3(c0, y0, -f), new Vector3(c1, y1, -f), new Vector3(x1, y1, -f), false);
                        Quad(v, uv, t, new Vector3(x0, y0, f), new Vector3(c0, y0, f), new Vector3(c1, y1, f), new Vector3(x1, y1, f), false);
                        Quad(v, uv, t, new Vector3(x0, y0, -f), new Vector3(x0, y0, f), new Vector3(x1, y1, f), new Vector3(x1, y1, -f), true);
                        Quad(v, uv, t, new Vector3(c0, y0, -f), new Vector3(c0, y0, f), new Vector3(c1, y1, f), new Vector3(c1, y1, -f), true);
                    }
                    return Make(v, uv, t, "PT_GravestoneHalf");
                }

                /// <summary>
                /// Five faces of a box around centre; the face at negative y is left open.
                /// </summary>
                private Mesh Box(Vector3 size, Vector3 centre)
                {
                    var v = new List<Vector3>();
                    var uv = new List<Vector2>();
                    var t = new List<int>();
                    Vector3 h = size * 0.5f;
                    Vector3 P(float x, float y, float z) { return centre + new Vector3(x * h.x, y * h.y, z * h.z); }
                    Quad(v, uv, t, P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), false);
                    Quad(v, uv, t, P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), false);
                    Quad(v, uv, t, P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), true);
                    Quad(v, uv, t, P(1, -1, -1), P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), true);
                    Quad(v, uv, t, P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), true);
                    return Make(v, uv, t, "PT_GravestoneFoot");
                }

                private void Quad(List<Vector3> v, List<Vector2> uv, List<int> t, Vector3 a, Vector3 b, Vector3 c, Vector3 d, bool wall)
                {
                    // UVs scale with the stone's width, with the width floored at 0.2 so a tiny
                    // stone does not give huge coordinates.
                    float k = 0.9f / Mathf.Max(0.2f, width);
                    // Every quad is added twice with opposite winding, so each face renders from
                    // both sides whatever order its corners come in.
                    for (int side = 0; side < 2; side++)
                    {
                        int o = v.Count;
                        v.Add(a); v.Add(b); v.Add(c); v.Add(d);
                        foreach (var p in new[] { a, b, c, d })
                            uv.Add(wall ? new Vector2((p.z + p.x) * k + 0.5f, p.y * k) : new Vector2(p.x * k + 0.5f, p.y * k));
                        if (side == 0) { t.Add(o); t.Add(o + 1); t.Add(o + 2); t.Add(o); t.Add(o + 2); t.Add(o + 3); }
                        else { t.Add(o); t.Add(o + 2); t.Add(o + 1); t.Add(o); t.Add(o + 3); t.Add(o + 2); }
                    }
                }

                private static Mesh Make(List<Vector3> v, List<Vector2> uv, List<int> t, string name)
                {
                    var m = new Mesh { name = name };
                    m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(t, 0);
                    m.RecalculateNormals(); m.RecalculateBounds();
                    return m;
                }

                private void Hum()
                {
                    // Uses the first loop prefab found among the listed names.
                    var prefab = RarityMods2.Vfx.Get("sfx_shieldgenerator_powered_loop", "sfx_frostcore_idle_loop", "sfx_charred_spawner_loop", "sfx_malicious_ice_loop");
                    var zsfx = prefab != null ? prefab.GetComponentInChildren<ZSFX>(true) : null;
                    var src = prefab != null ? prefab.GetComponentInChildren<AudioSource>(true) : null;
                    // A ZSFX's first clip is preferred over the AudioSource's own clip; without
                    // any clip, hum stays null and Update skips the sound.
                    var clip = zsfx != null && zsfx.m_audioClips != null && zsfx.m_audioClips.Length > 0 ? zsfx.m_audioClips[0]
                        : src != null ? src.clip : null;
                    if (clip == null) return;
                    hum = gameObject.AddComponent<AudioSource>();
                    hum.clip = clip; hum.loop = true; hum.playOnAwake = false;
                    hum.spatialBlend = 1f; hum.rolloffMode = AudioRolloffMode.Linear; hum.minDistance = 3f; hum.maxDistance = 40f; hum.dopplerLevel = 0f;
                    if (src != null)
                    {
                        hum.outputAudioMixerGroup = src.outputAudioMixerGroup;
                        // Volume and mixer group come from the prefab's AudioSource, with the
                        // volume kept within 0.3–1.
                        humVolume = Mathf.Clamp(src.volume, 0.3f, 1f);
                    }
                    // Starts silent at low pitch; Update raises both with the charge.
                    hum.volume = 0f;
                    hum.pitch = 0.55f;
                    hum.Play();
                }

                /// <summary>
                /// Expects the character's current health. A drop of more than 0.01 since the last
                /// reading shakes the slab for 0.22 s, and a lastHealth below zero means no reading
                /// yet, so the first call only records.
                /// </summary>
                internal void Health(float now)
                {
                    if (lastHealth >= 0f && now < lastHealth - 0.01f) shakeUntil = Time.time + 0.22f;
                    lastHealth = now;
                }

                private void Update()
                {
                    float now = Time.time;
                    if (now >= nextGlow)
                    {
                        nextGlow = now + RiseFor;
                        // The glow factor is refreshed from ModGlow every 0.4 s rather than every
                        // frame.
                        glow = ModGlow.Of(transform.position, GlowKind.Warn, 1.5f, 0.3f);
                    }
                    // Once Shatter has run, only the break animation plays.
                    if (Breaking) { Break(now); return; }
                    float t = Mathf.Clamp01((now - born) / RiseFor);
                    float s = Mathf.SmoothStep(0f, 1f, t);
                    // The slab starts a full height underground and rises with a smooth-step over
                    // RiseFor; a backdated stone has t = 1 at once and appears standing.
                    var pos = new Vector3(0f, -height * (1f - s), 0f);
                    if (now < shakeUntil)
                        pos += new Vector3(Mathf.Sin(now * 91f), 0f, Mathf.Cos(now * 77f)) * 0.035f;
                    slab.localPosition = pos;

                    Paint();
                    Souls(now);

                    if (hum != null)
                    {
                        float p = Progress;
                        // Pitch follows p², so it climbs slowly at first and sharply near the end;
                        // p 0.5 gives 0.55 + 1.15 × 0.25 ≈ 0.84.
                        hum.pitch = Mathf.Lerp(0.55f, 1.7f, p * p);
                        // Multiplying by t fades the hum in during the rise.
                        hum.volume = humVolume * Mathf.Lerp(0.25f, 1f, p) * Mathf.Clamp01(t);
                    }
                }

                private void Paint()
                {
                    float p = Progress;
                    float now = Time.time;
                    // hot ramps from 0 at 82% charge to 1 at full, driving the rune pulse and the
                    // whitening.
                    float hot = Mathf.Clamp01((p - 0.82f) / 0.18f);
                    for (int i = 0; i < Runes; i++)
                    {
                        bool lit = p >= LightsAt(i);
                        if (lit && litAt[i] < 0f)
                        {
                            // The lighting time is recorded once, for the 0.3 s flare below.
                            litAt[i] = now;
                            // The chime sounds only for a rune above the highest one lit so far,
                            // and within 0.3 s of born only for rune 0.
                            if (i > lastLit) { lastLit = i; if (now - born > 0.3f || i == 0) RarityMods2.Vfx.Sound(transform.position + Vector3.up, "sfx_runestone_interact", "sfx_lootspawn"); }
                        }
                        float flare = lit ? Mathf.Clamp01(1f - (now - litAt[i]) / 0.3f) : 0f;
                        float beat = hot > 0f ? 0.25f * Mathf.Sin(now * 22f) * hot : 0f;
                        var c = Color.Lerp(Fresh.SoulHue, Color.white, Mathf.Max(flare, hot * 0.7f));
                        // Unlit runes stay faint at 0.07, lit ones near full, and everything is
                        // scaled by glow.
                        float a = (lit ? 0.85f + 0.15f * flare + beat : 0.07f) * glow;
                        for (int k = 0; k < 2; k++) Fresh.Tint(runes[i * 2 + k], c, a);
                    }
                    // Cracks show from 70% charge, and their light ramps to full at 100% with a
                    // flicker.
                    bool cracks = p >= 0.7f;
                    if (crackFront != null && crackFront.enabled != cracks)
                    {
                        crackFront.enabled = cracks; crackBack.enabled = cracks;
                    }
                    if (cracks)
                    {
                        float light = Mathf.Clamp01((p - 0.7f) / 0.3f) * (0.75f + 0.25f * Mathf.Sin(now * 30f)) * glow;
                        Fresh.Tint(crackFront, Color.Lerp(Fresh.SoulHue, Color.white, 0.6f), light);
                        Fresh.Tint(crackBack, Color.Lerp(Fresh.SoulHue, Color.white, 0.6f), light);
                    }
                }

                private void Souls(float now)
                {
                    float p = Progress;
                    // Souls converge on a point 0.55 of the height above the base.
                    var root = transform.position + Vector3.up * (height * 0.55f);
                    for (int i = 0; i < Wisps; i++)
                    {
                        var t = wisps[i];
                        if (t == null || now < wispStart[i]) continue;
                        // A wisp starts a new flight on its first turn (wispFor 0) or when its
                        // last flight is over.
                        if (wispFor[i] <= 0f || now >= wispStart[i] + wispFor[i])
                        {
                            // A fresh soul comes from somewhere around the stone.
                            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                            float far = UnityEngine.Random.Range(2.2f, 3.8f);
                            wispFrom[i] = new Vector3(Mathf.Cos(a) * far, UnityEngine.Random.Range(-height * 0.45f, height * 0.7f), Mathf.Sin(a) * far);
                            wispStart[i] = now;
                            // Flights get shorter as the stone charges, from about 1.15× to 0.5×
                            // of a 0.9–1.3 s base.
                            wispFor[i] = UnityEngine.Random.Range(0.9f, 1.3f) * Mathf.Lerp(1.15f, 0.5f, p);
                            // Emission stops before the jump and the trail is cleared, so the move
                            // to the new start draws no streak.
                            t.emitting = false;
                            t.transform.position = root + wispFrom[i];
                            t.Clear();
                            t.emitting = true;
                        }
                        var k = Mathf.Clamp01((now - wispStart[i]) / wispFor[i]);
                        // The radius factor 1 − k² closes in slowly, then fast, while the offset
                        // turns up to 150° about the vertical and arcs 0.35 m up mid-flight.
                        var age = 1f - k * k;
                        var spot = root + Quaternion.AngleAxis((1f - age) * 150f, Vector3.up) * (wispFrom[i] * age)
                                 + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 0.35f);
                        t.transform.position = spot;
                        // Alpha fades in over the first sixth of the flight and fades to zero
                        // along the trail.
                        var c = Fresh.SoulHue; c.a = Mathf.Clamp01(0.9f * glow * Mathf.Min(1f, k * 6f));
                        t.startColor = c; c.a = 0f; t.endColor = c;
                    }
                }

                /// <summary>
                /// broken true means the stone was destroyed, false that the enemy revived. It runs
                /// once, and removes the stone from All at once, so Of no longer finds it during
                /// the animation.
                /// </summary>
                internal void Shatter(bool broken)
                {
                    if (Breaking) return;
                    brokeAt = Time.time;
                    risen = !broken;
                    All.Remove(of);
                    if (ring != null)
                    {
                        // Only a broken stone releases its ring here; for a revival the reference
                        // is just cleared, so OnDestroy does not release it either.
                        if (broken) ring.Release();
                        ring = null;
                    }
                    if (hum != null) hum.Stop();
                    // A broken stone's halves slump apart gently; a revival bursts them higher and
                    // spins them faster.
                    float force = broken ? 1.2f : 2.4f;
                    leftVel = new Vector3(-force, broken ? 0.6f : 2.6f, UnityEngine.Random.Range(-0.6f, 0.6f));
                    rightVel = new Vector3(force, broken ? 0.9f : 2.2f, UnityEngine.Random.Range(-0.6f, 0.6f));
                    spin = broken ? 70f : 160f;
                    if (crackFront != null) { crackFront.enabled = false; crackBack.enabled = false; }
                    for (int i = 0; i < Wisps; i++)
                        if (wisps[i] != null) { wispStart[i] = Time.time; wispFor[i] = 1f; if (wispFrom[i].sqrMagnitude < 0.01f) wispFrom[i] = UnityEngine.Random.onUnitSphere * 2f; }
                    // Destroyed 1.1 s later, just after the 1 s break animation ends.
                    Destroy(gameObject, 1.1f);
                }

                /// <summary>
                /// Removes the stone with no break animation; does nothing once breaking has begun.
                /// </summary>
                internal void Release()
                {
                    if (Breaking) return;
                    All.Remove(of);
                    if (ring != null) { ring.Release(); ring = null; }
                    Destroy(gameObject);
                }

                private void Break(float now)
                {
                    // t runs 0 to 1 over BreakFor; the halves fall at 9 per second squared and
                    // spin opposite ways.
                    float t = Mathf.Clamp01((now - brokeAt) / BreakFor);
                    float dt = Time.deltaTime;
                    leftVel.y -= 9f * dt; rightVel.y -= 9f * dt;
                    if (left != null) { left.localPosition += leftVel * dt; left.Rotate(0f, 0f, spin * dt, Space.Self); }
                    if (right != null) { right.localPosition += rightVel * dt; right.Rotate(0f, 0f, -spin * dt, Space.Self); }
                    if (t > 0.6f)
                    {
                        // Over the last 40% of the break the halves shrink linearly from full size
                        // to zero.
                        float shrink = 1f - (t - 0.6f) / 0.4f;
                        if (left != null) left.localScale = Vector3.one * shrink;
                        if (right != null) right.localScale = Vector3.one * shrink;
                    }
                    // On a revival the runes flash white and fade over the first 0.35 of the
                    // break; on a broken stone they are switched off at once.
                    float seal = risen ? Mathf.Clamp01(1f - t / 0.35f) : 0f;
                    for (int i = 0; i < runes.Length; i++)
                    {
                        var r = runes[i];
                        if (r == null) continue;
                        if (seal <= 0f) { if (r.enabled) r.enabled = false; continue; }
                        Fresh.Tint(r, Color.white, seal * glow);
                    }
                    var root = transform.position + Vector3.up * (height * 0.55f);
                    for (int i = 0; i < Wisps; i++)
                    {
                        var w = wisps[i];
                        if (w == null) continue;
                        var o = wispFrom[i].normalized;
                        // Wisps fly out from the stone and rise, going 4.5 out for a broken stone
                        // and 2.5 for a revival.
                        w.transform.position = root + o * (0.3f + t * (risen ? 2.5f : 4.5f)) + Vector3.up * (t * 1.2f);
                        var c = risen ? Color.white : Fresh.SoulHue;
                        c.a = Mathf.Clamp01(1f - t) * 0.9f * glow;
                        w.startColor = c; c.a = 0f; w.endColor = c;
                    }
                }

                private void OnDestroy()
                {
                    // The entry is removed only if it still points at this stone, so a newer stone
                    // under the same ZDOID keeps its registration.
                    if (All.TryGetValue(of, out var g) && g == this) All.Remove(of);
                    if (ring != null) { ring.Release(); ring = null; }
                    // The stone's meshes are its own, not the shared stock stone's, so hand them back.
                    foreach (var m in meshes) if (m != null) Destroy(m);
                }
            }
        }
    }
}
