/*
 * Draws ground danger marks as pooled objects that share one material and differ only through a
 * per-mark property block. Windup, Zone and Aura all go through Take, which reuses a released mark
 * or builds one, then drapes a grid mesh over the surface found by GroundSurface. Every
 * LateUpdate, Paint works out opacity, progress and flash from the mark's age; when it reports the
 * mark finished, Release deactivates it and returns it to the pool. Auras also follow their host,
 * re-draping after larger moves and otherwise sliding with an eased height.
 */
#nullable disable warnings
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using PassiveTree.UI;
namespace PassiveTree {
    /// <summary>One living ground danger mark: a wind-up disc that fills, a standing zone,
    /// or an aura that follows its host — all one object, one shader.</summary>
    public sealed class GroundTelegraph : MonoBehaviour {
        public const string ShaderPath = "Assets/PT/Shaders/PoVGroundDanger.shader";
        private static Material material;
        /// <summary>
        /// asked is set before any loading, so a failed setup is never retried and Shared stays
        /// null afterwards.
        /// </summary>
        private static bool asked;
        private static readonly Color[] tones = { Hex(0xE8BD70), Hex(0xFF8A3C), Hex(0x7FC9FF), Hex(0xDCDCFF), Hex(0x96D45A), Hex(0xE6F7FF) };
        private static Color Hex(int rgb) { return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f); }
        /// <summary>
        /// Out-of-range theme values are clamped to the first or last tone.
        /// </summary>
        public static Color Tone(DangerTheme theme) { return tones[Mathf.Clamp((int)theme, 0, tones.Length - 1)]; }
        /// <summary>
        /// Returns null when headless, when the shader is missing or unsupported, or when either
        /// texture fails to load. The property block and shader property ids are set up only here,
        /// so Paint relies on Shared having succeeded, and Take checks Shared before any mark
        /// exists.
        /// </summary>
        public static Material Shared {
            get {
                if (asked) return material;
                asked = true;
                if (Env.Headless) return null;
                Shader shader = Bundles.Shader(ShaderPath, "PoV/GroundDanger");
                if (shader == null || !shader.isSupported) {
                    Plugin.Log?.LogWarning("[Warnings] shader PoV/GroundDanger missing or unsupported - ground marks stay as before");
                    return null;
                }
                Texture2D ring = Texture("danger-rune-ring"), mist = Texture("danger-mist");
                if (ring == null || mist == null) { Plugin.Log?.LogWarning("[Warnings] no ring/haze images"); return null; }
                material = new Material(shader) { name = "PT_GroundDanger" };
                material.SetTexture("_RingTex", ring);
                material.SetTexture("_MistTex", mist);
                block = new MaterialPropertyBlock();
                idColor = Shader.PropertyToID("_Color");
                idProgress = Shader.PropertyToID("_Progress");
                idOpacity = Shader.PropertyToID("_Opacity");
                idMist = Shader.PropertyToID("_MistOpacity");
                idFill = Shader.PropertyToID("_Fill");
                idFlash = Shader.PropertyToID("_Flash");
                idSeed = Shader.PropertyToID("_Seed");
                idRunes = Shader.PropertyToID("_RuneOpacity");
                idPull = Shader.PropertyToID("_DepthPull");
                return material;
            }
        }
        private static Texture2D Texture(string name) {
            // The image is read from the assembly's embedded resource named PassiveTree.telegraph.
            // plus the name plus .png; a missing resource gives null.
            using (Stream stream = typeof(GroundTelegraph).Assembly.GetManifestResourceStream("PassiveTree.telegraph." + name + ".png")) {
                if (stream == null) return null;
                byte[] bytes = new byte[stream.Length];
                int at = 0, n;
                while (at < bytes.Length && (n = stream.Read(bytes, at, bytes.Length - at)) > 0) at += n;
                // A 2x2 placeholder is handed to UiKit.LoadPng, and it is destroyed if loading
                // fails.
                Texture2D raw = new Texture2D(2, 2, TextureFormat.RGBA32, false, true) { name = "PT_" + name + "_raw" };
                if (!UiKit.LoadPng(raw, bytes, false)) { Object.Destroy(raw); return null; }
                // The pixels are copied into a second texture of the same size that has mipmaps,
                // then the placeholder is destroyed.
                Texture2D tex = new Texture2D(raw.width, raw.height, TextureFormat.RGBA32, true, true) { name = "PT_" + name };
                tex.SetPixels32(raw.GetPixels32());
                Object.Destroy(raw);
                tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 4;
                // This builds the mip levels and drops the CPU-side pixel copy, so the texture
                // cannot be read back afterwards.
                tex.Apply(/*updateMipmaps*/ true, /*makeNoLongerReadable*/ true);
                Object.DontDestroyOnLoad(tex);
                return tex;
            }
        }

        private enum Kind { Windup, Zone, Aura }
        /// <summary>
        /// Active marks are in living and released ones wait in spare; a mark is in only one of
        /// them at a time.
        /// </summary>
        private static readonly List<GroundTelegraph> living = new List<GroundTelegraph>();
        private static readonly Stack<GroundTelegraph> spare = new Stack<GroundTelegraph>();

        private Kind kind;
        /// <summary>
        /// life is in seconds and born is the time the mark counts its age from.
        /// </summary>
        private float radius, life, born;
        /// <summary>
        /// fadeFrom below zero means no fade has started. seed is picked at random per mark for the
        /// shader, and pull is chosen by biome in Drape.
        /// </summary>
        private float fadeFrom = -1f, seed, pull = 0.12f;
        private Color tone;
        private Transform follow;
        /// <summary>
        /// The position of the last drape; MoveTo and Follow measure from here to decide when to
        /// re-drape.
        /// </summary>
        private Vector3 drapedAt;

        // ----------------------------------------------------------- the mesh ----
        private Mesh mesh;
        private MeshRenderer skin;
        private const float Cell = 0.42f; // metres per grid cell
        private Vector3[] verts;
        private Vector2[] uvs;
        private readonly List<int> tris = new List<int>();
        /// <summary>
        /// Also the smallest radius Take accepts and the shortest life it gives a mark.
        /// </summary>
        private const float Lift = 0.05f; // metres off the ground
        private const float FlashFor = 0.45f;
        private const float FadeIn = 0.12f;

        public static int Living { get { return living.Count; } }
        public static IReadOnlyList<GroundTelegraph> All { get { return living; } }
        public float Radius { get { return radius; } }
        public Mesh Mesh { get { return mesh; } }
        /// <summary>
        /// Fraction of the windup elapsed, from 0 to 1; it stays 0 for zones and auras.
        /// </summary>
        public float Progress { get; private set; }
        /// <summary>
        /// True for both standing zones and auras.
        /// </summary>
        public bool IsZone { get { return kind != Kind.Windup; } }
        public int Cells { get; private set; }

        /// <summary>The character a living aura on this mark is bound to — null once the mark fades or
        /// is released.</summary>
        public Character Follows {
            // Returns null while inactive or fading, so callers stop treating a dying aura as
            // bound.
            get { return (gameObject.activeSelf && fadeFrom < 0f) ? followed : null; }
        }
        private Character followed;
        public int Triangles { get { return tris.Count / 3; } }

        /// <summary>
        /// Earliest time a following aura may re-drape for a small move.
        /// </summary>
        private float nextDrape;
        /// <summary>Beyond this horizontal distance from where it was draped, a mark is re-draped.</summary>
        private const float RedrapeFar = 0.6f;
        /// <summary>How often a following aura may re-drape for small moves.</summary>
        private const float RedrapeEvery = 0.2f;
        /// <summary>How far from where it was drawn an aura gets before a timed re-drape is done at all.</summary>
        private const float RedrapeNear = 0.12f;

        /// <summary>
        /// Multiplies opacity after clamping to 0..1. Take resets it to 1 for every reuse.
        /// </summary>
        public float Dim = 1f;

        /// <summary>
        /// When set, ModGlow scales the tint and opacity in Paint.
        /// </summary>
        private GlowKind? glow;

        /// <summary>
        /// seconds is the time until the blow. elapsed starts the mark partway through, which is
        /// clamped into its life.
        /// </summary>
        public static GroundTelegraph Windup(Vector3 at, float radius, float seconds, DangerTheme theme,
                float elapsed = 0f, GlowKind? glow = null) {
            return Take(Kind.Windup, at, radius, seconds, theme, elapsed, glow);
        }

        public static GroundTelegraph Zone(Vector3 at, float radius, float seconds, DangerTheme theme,
                float elapsed = 0f, GlowKind? glow = null) {
            return Take(Kind.Zone, at, radius, seconds, theme, elapsed, glow);
        }

        public static GroundTelegraph Aura(Character owner, float radius, DangerTheme theme, GlowKind? glow = null) {
            if (owner == null) return null;
            // The aura gets an endless life. follow and followed are set after Take returns,
            // because Take clears them on every reuse.
            GroundTelegraph mark = Take(Kind.Aura, owner.transform.position, radius, float.MaxValue, theme, 0f, glow);
            if (mark != null) { mark.follow = owner.transform; mark.followed = owner; }
            return mark;
        }

        private static GroundTelegraph Take(Kind kind, Vector3 at, float radius, float seconds, DangerTheme theme,
                float elapsed, GlowKind? glow) {
            // Gives null when the material is unavailable or the radius is 0.05 m or less.
            if (Shared == null || radius <= Lift) return null;
            GroundTelegraph mark = null;
            while (spare.Count > 0 && mark == null) mark = spare.Pop();
            if (mark == null) {
                GameObject go = new GameObject("PT_GroundDanger");
                Object.DontDestroyOnLoad(go);
                mark = go.AddComponent<GroundTelegraph>();
                mark.mesh = new Mesh { name = "PT_GroundDanger" };
                // Marked dynamic because each drape rewrites the mesh.
                mark.mesh.MarkDynamic();
                go.AddComponent<MeshFilter>().sharedMesh = mark.mesh;
                mark.skin = go.AddComponent<MeshRenderer>();
                mark.skin.sharedMaterial = material;
                mark.skin.shadowCastingMode = ShadowCastingMode.Off;
                mark.skin.receiveShadows = false;
                mark.skin.lightProbeUsage = LightProbeUsage.Off;
                mark.skin.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
            mark.kind = kind;
            mark.radius = radius;
            mark.life = Mathf.Max(Lift, seconds);
            // born is backdated by elapsed. With seconds 2 and elapsed 0.5, born is now minus 0.5,
            // so progress starts at 0.25.
            mark.born = Time.time - Mathf.Clamp(elapsed, 0f, mark.life);
            mark.tone = Tone(theme);
            mark.seed = Random.Range(0f, 100f);
            mark.fadeFrom = -1f;
            mark.Dim = 1f;
            mark.follow = null;
            mark.followed = null;
            mark.glow = glow;
            mark.gameObject.SetActive(true);
            // Drape must run before Paint, since it sets pull and the mesh the shader draws.
            mark.Drape(at);
            living.Add(mark);
            // Painting here sets the property block before the mark is first drawn.
            mark.Paint();
            return mark;
        }

        public void Release() {
            // The activeSelf check stops a mark from being pushed onto spare twice.
            if (!gameObject.activeSelf) return;
            living.Remove(this);
            follow = null;
            followed = null;
            gameObject.SetActive(false);
            spare.Push(this);
        }
        public void Tint(Color c) { tone = c; if (gameObject.activeSelf) Paint(); }

        /// <summary>Move the mark to a new centre, re-draping it once it has moved far enough.</summary>
        public void MoveTo(Vector3 at) {
            // Inactive marks and NaN positions are ignored.
            if (!gameObject.activeSelf || float.IsNaN(at.x)) return;
            Vector3 d = at - drapedAt;
            d.y = 0f;
            // Moving more than 0.6 m sideways or 0.4 m in height rebuilds the mesh. Smaller moves
            // only shift the mesh sideways and keep its height and shape.
            if (d.sqrMagnitude > RedrapeFar * RedrapeFar || Mathf.Abs(at.y - drapedAt.y) > 0.4f) {
                Drape(at);
                return;
            }
            transform.position = new Vector3(at.x, transform.position.y, at.z);
        }

        /// <summary>Start fading and let the instance recycle itself when the alpha reaches zero.</summary>
        public void FadeOut() { if (fadeFrom < 0f) fadeFrom = Time.time; }

        private void OnDestroy() {
            // Removing it here keeps living free of destroyed marks.
            living.Remove(this);
            if (mesh != null) Object.Destroy(mesh);
        }

        // ---------------------------------------------------------- stride ----
        private void Drape(Vector3 at) {
            // The mesh is built around the reference height under the point, and every vertex
            // height is stored relative to it.
            GroundSurface basis = GroundSurface.At(at);
            Vector3 c = new Vector3(at.x, basis.Reference, at.z);
            transform.SetPositionAndRotation(c, Quaternion.identity);
            drapedAt = at;
            WorldGenerator world = WorldGenerator.instance;
            // Without a WorldGenerator the biome counts as Meadows. Mountain and DeepNorth set
            // pull to 0.4, every other biome to 0.03, and Paint passes it to the shader.
            Heightmap.Biome there = world != null ? world.GetBiome(c.x, c.z, 0.02f, false) : Heightmap.Biome.Meadows;
            pull = there == Heightmap.Biome.Mountain || there == Heightmap.Biome.DeepNorth ? 0.4f : 0.03f;
            float reach = radius * 2f;
            // Cells per side come from the diameter over 0.42 m, clamped to 8..40, or 8..22 for
            // auras. A radius of 3 gives 6 / 0.42 ≈ 14.3, which rounds up to 15 cells and 256
            // vertices.
            int n = Mathf.Clamp(Mathf.CeilToInt(reach / Cell), 8, kind == Kind.Aura ? 22 : 40);
            int want = (n + 1) * (n + 1);
            // The arrays are reused when the vertex count is unchanged.
            if (verts == null || verts.Length != want) { verts = new Vector3[want]; uvs = new Vector2[want]; }
            // A node whose ground is unreadable stays NaN, so no triangle is laid across it.
            float step = reach / n;
            for (int z = 0; z <= n; z++) for (int x = 0; x <= n; x++) {
                int i = z * (n + 1) + x;
                // Local x and z run from -radius to +radius in equal steps.
                float wx = -radius + x * step, wz = -radius + z * step;
                float y = basis.Height(c + new Vector3(wx, 0f, wz));
                verts[i] = new Vector3(wx, float.IsNaN(y) ? float.NaN : y - c.y + Lift, wz);
                uvs[i] = new Vector2((float)x / n, (float)z / n);
            }
            // This is the largest height range a triangle may span. A step of 0.4 gives 0.88 m, so
            // triangles bridging a ledge or wall are dropped.
            float spread = step * 1.7f + 0.2f;
            // A cell is kept when its centre lies within the radius plus one and a half steps.
            float bound = (radius + step * 1.5f) * (radius + step * 1.5f);
            // Only cells inside the circle, with a margin, are triangulated.
            tris.Clear();
            int cells = 0;
            for (int row = 0; row < n; row++) for (int col = 0; col < n; col++) {
                // a and b are the cell's near corners and c2 and d the corners one row further on.
                int a = row * (n + 1) + col, b = a + 1, c2 = a + n + 1, d = c2 + 1;
                float cellX = -radius + (col + 0.5f) * step, cellZ = -radius + (row + 0.5f) * step;
                if (cellX * cellX + cellZ * cellZ > bound) continue;
                cells++;
                Tri(a, c2, b, spread); Tri(b, c2, d, spread);
            }
            Cells = cells;
            // Unreadable vertices get the centre's height so the bounds stay finite.
            for (int i = 0; i < verts.Length; i++) if (float.IsNaN(verts[i].y)) verts[i].y = 0f;
            // The mesh is cleared first, because the old triangles may refer to vertices the new
            // array no longer has.
            mesh.Clear();
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
        }

        /// <summary>One triangle, kept only where its three corners are readable and lie within
        /// <paramref name="spread"/> of each other in height.</summary>
        private void Tri(int a, int b, int c, float spread) {
            float low = verts[a].y, mid = verts[b].y, high = verts[c].y;
            if (float.IsNaN(low) || float.IsNaN(mid) || float.IsNaN(high)) return;
            // The triangle is dropped when the gap between its highest and lowest corner exceeds
            // spread.
            if (Mathf.Max(low, Mathf.Max(mid, high)) - Mathf.Min(low, Mathf.Min(mid, high)) > spread) return;
            tris.Add(a); tris.Add(b); tris.Add(c);
        }

        private void LateUpdate() {
            // When CreatureRarity.Working is false, zones and auras are released at once, while
            // windups keep running.
            if (!CreatureRarity.Working && kind != Kind.Windup) { Release(); return; }
            if (kind == Kind.Aura) {
                // An aura whose host is gone or dead fades out instead of vanishing.
                if (follow == null || followed == null || followed.IsDead()) FadeOut();
                else Follow();
            }
            // Paint returns false once a mark has finished, and the mark then goes back to the
            // pool.
            if (!Paint()) Release();
        }

        private void Follow() {
            Vector3 at = follow.position;
            Vector3 d = at - drapedAt;
            d.y = 0f;
            // Re-drape once the host has moved far enough, or on a timer for smaller moves;
            // otherwise only chase XZ and ease the height.
            if (d.sqrMagnitude > RedrapeFar * RedrapeFar || Mathf.Abs(at.y - drapedAt.y) > 0.4f
                || (Time.time >= nextDrape && d.sqrMagnitude > RedrapeNear * RedrapeNear)) {
                Drape(at);
                nextDrape = Time.time + RedrapeEvery;
                return;
            }
            Vector3 c = transform.position;
            float floor = GroundSurface.At(at).Reference;
            if (float.IsNaN(floor)) floor = c.y;
            // Damped, not snapped.
            floor = Mathf.Lerp(c.y, floor, 1f - Mathf.Exp(-18f * Time.deltaTime));
            transform.position = new Vector3(at.x, floor, at.z);
        }

        // ----------------------------------------------------------- shader ----
        private static MaterialPropertyBlock block;
        private static int idColor, idProgress, idOpacity, idMist, idFill, idFlash, idSeed, idRunes, idPull;
        /// <summary>
        /// Computes the shader inputs from the mark's age and returns false once the mark should be
        /// released.
        /// </summary>
        private bool Paint() {
            float now = Time.time, a = now - born;
            float opacity = 1f, progress = 0f, mist = 0.18f, fill = 0f, flash = 0f, runes = 0.72f;
            switch (kind) {
                case Kind.Windup:
                    // During the windup, progress climbs from 0 to 1 and opacity fades in over
                    // 0.12 s.
                    if (a < life) { progress = a / life; opacity = Mathf.Clamp01(a / FadeIn); }
                    else {
                        // After the windup, the flash decays over 0.45 s while opacity falls as 1
                        // - k². Halfway, at k 0.5, flash is 0.5 and opacity 0.75.
                        float k = (a - life) / FlashFor;
                        if (k >= 1f) return false;
                        progress = 1f; flash = 1f - k;                 // the blow: everything, then gone
                        opacity = 1f - k * k;
                    }
                    break;

                case Kind.Zone:
                    if (a >= life) return false;
                    fill = 1f; progress = 0f; mist = 0.3f;
                    // A zone fades in over 0.25 s and fades out over the last 1.2 s of its life.
                    opacity = Mathf.Clamp01(a / 0.25f) * Mathf.Clamp01((life - a) / 1.2f);
                    break;

                case Kind.Aura:
                    fill = 0.7f; mist = 0.24f; runes = 0.55f;
                    // An aura never ends by age; it fades in over 0.4 s and is capped at 0.85
                    // opacity.
                    opacity = Mathf.Clamp01(a / 0.4f) * 0.85f;
                    break;
            }

            if (fadeFrom >= 0f) {
                // FadeOut takes 0.35 s, multiplies the kind's own opacity, and ends the mark when
                // it completes.
                float k = (Time.time - fadeFrom) / 0.35f;
                if (k >= 1f) return false;
                opacity *= 1f - k;
            }
            opacity *= Mathf.Clamp01(Dim);
            Color tint = tone;
            if (glow.HasValue) {
                // ModGlow.Of gives a factor that scales the tint's colour, the runes and the
                // flash. ModGlow.Opacity of that factor scales opacity and mist.
                float m = ModGlow.Of(transform.position, glow.Value, radius, opacity);
                tint = new Color(tone.r * m, tone.g * m, tone.b * m, tone.a);
                opacity *= ModGlow.Opacity(m);
                mist *= ModGlow.Opacity(m);
                runes *= m;
                flash *= m;
            }
            Progress = progress;
            // The one static block is cleared and refilled for each mark before it is set on that
            // mark's renderer.
            block.Clear();
            block.SetColor(idColor, tint);
            block.SetFloat(idProgress, progress);
            block.SetFloat(idOpacity, opacity);
            block.SetFloat(idMist, mist);
            block.SetFloat(idFill, fill);
            block.SetFloat(idFlash, flash);
            block.SetFloat(idSeed, seed);
            block.SetFloat(idRunes, runes);
            block.SetFloat(idPull, pull);
            skin.SetPropertyBlock(block);
            return true;
        }
    }
}
