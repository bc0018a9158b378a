/*
 * Builds the procedural UI meshes that draw jewel zones on the passive tree, and adapts the main
 * and craft allocation states to the ITreeModel interface. The four graphics (fog, ring outline,
 * drifting motes, and glow on links inside zone circles) each clear the VertexHelper in
 * OnPopulateMesh and then append quads, grids or strips. The three JewelZoneGraphic subclasses
 * read shared inputs inherited from JewelZoneGraphic, such as centre C, radius R, Fade, Body,
 * Zoom, Time and Calm. JewelLinkGlow instead uses its own Circles, Links and Zoom fields.
 * MainTreeModel forwards each query to the window's bound allocation and returns neutral answers
 * when none is bound. CraftTreeModel checks ids against CraftTree.Nodes and works through the
 * static TreeWindow.Craft progress and the window's craft helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.UI.Chrome;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        public partial class JewelFog : JewelZoneGraphic
        {
            /// <summary>
            /// In cloud mode, draws each laid-out patch as an 11×11 vertex grid whose alpha comes
            /// from domain-warped Fbm noise. Otherwise it hands off to Disc. drift is Time × 0.045
            /// and is held at 0 when Calm, so Time 100 gives drift 4.5.
            /// </summary>
            protected override void OnPopulateMesh(VertexHelper vh)
            {
                vh.Clear();
                // Skips drawing while the zone is all but faded out or has no radius, leaving the
                // mesh empty.
                if (Fade <= 0.002f || R <= 0f) return;
                float drift = (Calm ? 0f : Time) * 0.045f;
                if (!Clouds) { Disc(vh, drift); return; }
                // Patches are laid once and then reused on every rebuild, so the cloud layout
                // stays stable between frames.
                if (patches == null) Lay();
                foreach (Patch patch in patches)
                {
                    // Wobbles each patch centre by at most 0.03·R per axis, so with R = 200 the
                    // patch moves by up to 6 units.
                    Vector2 center = C + patch.At + new Vector2(Mathf.Sin(drift * 0.9f + patch.Phase), Mathf.Cos(drift * 0.7f + patch.Phase * 1.3f)) * 0.03f * R;
                    int start = vh.currentVertCount;
                    // Emits 121 vertices in row-major order, so vertex (row, col) sits at start +
                    // row·11 + col. The triangle loop below depends on this order.
                    for (int row = 0; row <= 10; row++)
                        for (int col = 0; col <= 10; col++)
                        {
                            float u = col / 10f;
                            float v = row / 10f;
                            Vector2 pos = center + new Vector2(u - 0.5f, v - 0.5f) * patch.Size;
                            // Normalises the position by the zone radius, so the noise pattern
                            // scales with the zone rather than with pixels.
                            Vector2 local = (pos - C) / R;
                            // Two noise samples, centred on zero by subtracting 0.5, warp the
                            // coordinates used for the density sample below.
                            float warpX = Fbm(local.x * 2.4f + drift, local.y * 2.4f - 0.7f * drift) - 0.5f;
                            float warpY = Fbm(local.x * 2.4f + 7.2f - 0.6f * drift, local.y * 2.4f + 3.1f + TreeWindow.HeadBgH * drift) - 0.5f;
                            float density = Fbm(local.x * 3.8f + 2.1f * warpX - 0.32f * drift, local.y * 3.8f + 2.1f * warpY + 0.18f * drift);
                            float tint = Fbm(local.x * 1.6f + 11.3f + 0.2f * drift, local.y * 1.6f + 4.7f - 0.15f * drift);
                            // Shifts the UVs by a small share of the warp plus a slow drift, so
                            // the texture seems to flow with the noise.
                            Vector2 uv = new Vector2(u, v) + new Vector2(warpX, warpY) * 0.09f + new Vector2(0.09f * drift, 0.04f * drift) * 0.3f;
                            // Maps tint to a Low–High blend. For example, tint 0.5 gives 0.5 and
                            // tint 0.15 or less clamps to pure Low.
                            Color color = Color.Lerp(Low, High, Mathf.Clamp01(tint * 1.4f - 0.2f));
                            // Density at or below 0.42 gives no body, and body rises smoothly to 1
                            // at the TreeWindow.HelpScale threshold.
                            float body = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.42f, TreeWindow.HelpScale, density));
                            // dist is 0 at the patch centre, 1 at the middle of each side, and
                            // about 1.41 at the corners.
                            float dist = new Vector2(u - 0.5f, v - 0.5f).magnitude * 2f;
                            // Fades alpha to zero from the HelpScale distance out to the side
                            // midpoints, so the square outline of a patch never shows.
                            float edge = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(TreeWindow.HelpScale, 1f, dist));
                            // The 0.04 floor keeps even density-free areas faintly visible, while
                            // edge and Mask(pos) can still take alpha to zero.
                            color.a = patch.Alpha * Mask(pos) * (0.04f + 1.9f * body) * edge * Body;
                            vh.AddVert(pos, color, uv);
                        }
                    // Each of the 10×10 cells becomes two triangles: idx + 1 is the next column,
                    // idx + 11 is the next row, and idx + 12 is the diagonal.
                    for (int row = 0; row < 10; row++)
                        for (int col = 0; col < 10; col++)
                        {
                            int idx = start + row * 11 + col;
                            vh.AddTriangle(idx, idx + 11, idx + 12);
                            vh.AddTriangle(idx, idx + 12, idx + 1);
                        }
                }
            }

            /// <summary>
            /// The non-cloud fog draws two mist-textured quads that turn in opposite directions.
            /// For Choir zones it uses the Swamp layers instead.
            /// </summary>
            void Disc(VertexHelper vh, float t)
            {
                if (Choir) { Swamp(vh); return; }
                if (MistField() == null) return;
                // If the rim from PortalZone.Rim is 1 unit or less, nothing is drawn.
                float rim = PortalZone.Rim(R, Fade, Grow);
                float time = Calm ? 0f : Time;
                if (rim <= 1f) return;
                // The half-width is rim / 0.84, so rim 84 gives half 100 and a 200-unit square.
                float half = rim / 0.42f * 0.5f;
                // Alpha pulses by ±8% around 0.25. The second layer uses another rate and phase so
                // the two never pulse in step.
                float alphaA = 0.25f * (1f + 0.08f * Mathf.Sin(time * 1.0134194f));
                float alphaB = TreeWindow.HeadBgY * (1f + 0.08f * Mathf.Sin(time * 0.77570367f + 1.3f));
                // The first layer turns forward at 0.25°/s. The second starts at 115° and turns
                // backward at 0.16°/s.
                Quad(vh, half, time * 0.25f, new Color(1f, 1f, 1f, alphaA * Body));
                Quad(vh, half, 115f - time * 0.16f, new Color(1f, 1f, 1f, alphaB * Body));
            }

            /// <summary>
            /// Draws two axis-aligned layers from the choir fog texture. The second layer is 4%
            /// larger and mirrored, and both UV offsets wander slowly by about 0.02.
            /// </summary>
            void Swamp(VertexHelper vh)
            {
                // Draws nothing when the choir fog texture cannot be obtained.
                if (TreeWindow.ChoirFog() == null) return;
                float rim = PortalZone.Rim(R, Fade, Grow);
                float time = Calm ? 0f : Time;
                if (rim <= 1f) return;
                // rim 94 gives half 100.
                float half = rim / 0.94f;
                Vector2 uvA = new Vector2(Mathf.Sin(time * 0.11f), Mathf.Cos(time * 0.08f)) * 0.018f;
                Vector2 uvB = new Vector2(Mathf.Cos(time * 0.07f + 1.7f), Mathf.Sin(time * 0.09f + 0.4f)) * 0.022f;
                float alphaA = 0.2f * (1f + TreeWindow.HeadBgY * Mathf.Sin(time * 0.9f));
                float alphaB = 0.11f * (1f + TreeWindow.HeadBgY * Mathf.Sin(time * 0.7f + 2f));
                Shifted(vh, half, uvA, 1f, new Color(1f, 1f, 1f, alphaA * Body));
                Shifted(vh, half * 1.04f, uvB, -1f, new Color(1f, 1f, 1f, alphaB * Body));
            }

            /// <summary>
            /// Adds one axis-aligned square of half-size half around C with its UVs offset by uv. A
            /// flip of zero or less swaps the u coordinates, which mirrors the texture
            /// horizontally.
            /// </summary>
            void Shifted(VertexHelper vh, float half, Vector2 uv, float flip, Color c)
            {
                int start = vh.currentVertCount;
                float left = flip > 0f ? 0f : 1f;
                float right = 1f - left;
                vh.AddVert(C + new Vector2(-half, -half), c, new Vector2(left, 0f) + uv);
                vh.AddVert(C + new Vector2(-half, half), c, new Vector2(left, 1f) + uv);
                vh.AddVert(C + new Vector2(half, half), c, new Vector2(right, 1f) + uv);
                vh.AddVert(C + new Vector2(half, -half), c, new Vector2(right, 0f) + uv);
                vh.AddTriangle(start, start + 1, start + 2);
                vh.AddTriangle(start, start + 2, start + 3);
            }

            /// <summary>
            /// Adds a square rotated by degrees around C. along and across are perpendicular and
            /// each has length radius, so the corners sit radius·√2 from the centre.
            /// </summary>
            void Quad(VertexHelper vh, float radius, float degrees, Color c)
            {
                float angle = degrees * Mathf.Deg2Rad;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                Vector2 along = new Vector2(cos, sin) * radius;
                Vector2 across = new Vector2(-sin, cos) * radius;
                int start = vh.currentVertCount;
                vh.AddVert(C - along - across, c, new Vector2(0f, 0f));
                vh.AddVert(C - along + across, c, new Vector2(0f, 1f));
                vh.AddVert(C + along + across, c, new Vector2(1f, 1f));
                vh.AddVert(C + along - across, c, new Vector2(1f, 0f));
                vh.AddTriangle(start, start + 1, start + 2);
                vh.AddTriangle(start, start + 2, start + 3);
            }

            /// <summary>
            /// Loads the mist texture lazily into the static mist cache and marks it to survive
            /// unused-asset unloading and scene loads. If loading fails, mist stays null and the
            /// next call tries again.
            /// </summary>
            static Texture2D MistField()
            {
                if (mist != null) return mist;
                Sprite sprite = UiKit.LoadSprite("PassiveTree.jewel.zone.mist-field.png", 100f, null);
                mist = sprite != null ? sprite.texture : null;
                if (mist != null)
                {
                    mist.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    DontDestroyOnLoad(mist);
                }
                return mist;
            }

            /// <summary>
            /// Holds one cloud patch: its offset from C, its side length, its alpha weight and its
            /// drift phase.
            /// </summary>
            class Patch
            {
                public Vector2 At;
                public float Size;
                public float Alpha;
                public float Phase;
            }
        }

        /// <summary>
        /// Draws the zone outline as a faint filled disc plus five concentric bands. Their widths
        /// are in screen units, so the outline looks the same at any zoom.
        /// </summary>
        public class JewelRing : JewelZoneGraphic
        {
            static readonly Color Line = new Color(0.93f, 0.52f, 0.46f);
            static readonly Color Glow = new Color(0.78f, 0.26f, 0.22f);

            protected override void OnPopulateMesh(VertexHelper vh)
            {
                vh.Clear();
                if (Fade <= 0.002f || R <= 0f) return;
                float rim = PortalZone.Rim(R, Fade, Grow);
                // Dividing by Zoom keeps the band widths constant on screen: Zoom 0.5 gives scale
                // 2, which puts the outermost bands 14 units from the rim. The 0.02 floor limits
                // the scale to 50.
                float scale = 1f / Mathf.Max(0.02f, Zoom);
                float body = Body;
                // These are the radial offsets of the five band edges, ordered from the inside out
                // and matched one to one with the colours below.
                float[] offsets = { -7f * scale, -1.5f * scale, 0f, TreeWindow.TreeOverflow * scale, 7f * scale };
                // The two outermost edges are transparent glow, so the band feathers out on both
                // sides of the solid line.
                Color[] colors =
                {
                    new Color(Glow.r, Glow.g, Glow.b, 0f),
                    new Color(Line.r, Line.g, Line.b, 0.85f * body),
                    new Color(Line.r, Line.g, Line.b, 0.95f * body),
                    new Color(Line.r, Line.g, Line.b, 0.85f * body),
                    new Color(Glow.r, Glow.g, Glow.b, 0f)
                };
                Color fill = new Color(Glow.r, Glow.g, Glow.b, 0.09f * body);
                // The fill is a fan: one hub vertex, then 161 rim vertices whose first and last
                // points meet at angle 0, giving 160 triangles.
                int hub = vh.currentVertCount;
                vh.AddVert(C, fill, Vector2.zero);
                // The fill stops TreeOverflow screen units inside the rim and is clamped at 0 for
                // tiny rims.
                float inner = Mathf.Max(0f, rim - TreeWindow.TreeOverflow * scale);
                for (int s = 0; s <= 160; s++)
                {
                    float angle = s / 160f * 6.2832f;
                    vh.AddVert(C + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * inner, fill, Vector2.zero);
                }
                for (int s = 0; s < 160; s++)
                    vh.AddTriangle(hub, hub + 1 + s, hub + 2 + s);
                // Ring vertices are stored spoke by spoke, five per spoke, so vertex (s, b) sits
                // at ring + s·5 + b.
                int ring = vh.currentVertCount;
                for (int s = 0; s <= 160; s++)
                {
                    float angle = s / 160f * 6.2832f;
                    Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    for (int b = 0; b < offsets.Length; b++)
                        vh.AddVert(C + dir * Mathf.Max(0f, rim + offsets[b]), colors[b], Vector2.zero);
                }
                // Every pair of neighbouring spokes and band edges forms one quad, which comes to
                // 160 × 4 × 2 = 1280 triangles.
                for (int s = 0; s < 160; s++)
                    for (int b = 0; b < offsets.Length - 1; b++)
                    {
                        int here = ring + s * offsets.Length + b;
                        int next = ring + (s + 1) * offsets.Length + b;
                        vh.AddTriangle(here, next, next + 1);
                        vh.AddTriangle(here, next + 1, here + 1);
                    }
            }
        }

        /// <summary>
        /// Draws Count glowing motes that drift around random home points in the zone. Each mote
        /// swells in and out over a 4.5 to 7.5 second life and then respawns somewhere new.
        /// </summary>
        public class JewelDots : JewelZoneGraphic
        {
            public Texture Tex;
            /// <summary>
            /// Read only when the dots are first built, so changing it later has no effect on the
            /// existing array.
            /// </summary>
            public int Count = 16;
            Dot[] dots;
            System.Random rnd;

            static readonly Color Core = new Color(0.867f, 1f, 1f);
            static readonly Color Halo = new Color(0.49f, 0.616f, 0.906f);
            static readonly Color ChoirCore = new Color(0.86f, 0.95f, 0.84f);
            static readonly Color ChoirHalo = new Color(0.42f, 0.6f, 0.44f);

            public override Texture mainTexture
            {
                get { return Tex != null ? Tex : base.mainTexture; }
            }

            /// <summary>
            /// Taking the square root of a uniform value spreads homes evenly by area. With Inner
            /// set they fill the annulus from Inner to 0.9R, and otherwise the disc out to 0.9R (R
            /// = 100 gives at most 90).
            /// </summary>
            void Spawn(Dot d, float now, bool first)
            {
                float angle = (float)rnd.NextDouble() * 6.2832f;
                float dist = Inner > 0f
                    ? Mathf.Sqrt(Mathf.Lerp(Inner * Inner, 0.9f * 0.9f * R * R, (float)rnd.NextDouble()))
                    : Mathf.Sqrt((float)rnd.NextDouble()) * 0.9f * R;
                d.Home = C + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * dist;
                d.Life = 4.5f + 3f * (float)rnd.NextDouble();
                // On the first spawn, the birth time is set back by a random share of the life, so
                // the initial motes do not all swell in step.
                d.Born = first ? now - (float)rnd.NextDouble() * d.Life : now;
                d.Phase = (float)rnd.NextDouble() * 6.2832f;
                d.W1 = TreeWindow.FlashRest + 0.3f * (float)rnd.NextDouble();
                d.W2 = 0.5f + TreeWindow.FlashRest * (float)rnd.NextDouble();
                // Wobble amplitudes range from 1.5% to 3.5% of R on each axis.
                d.A1 = (0.015f + 0.02f * (float)rnd.NextDouble()) * R;
                d.A2 = (0.015f + 0.02f * (float)rnd.NextDouble()) * R;
            }

            /// <summary>
            /// Offsets Home by two independent sine waves, so a mote traces a small Lissajous-like
            /// loop.
            /// </summary>
            Vector2 At(Dot d, float age)
            {
                return d.Home + new Vector2(d.A1 * Mathf.Sin(d.W1 * age + d.Phase), d.A2 * Mathf.Sin(d.W2 * age + d.Phase * 1.7f));
            }

            /// <summary>
            /// Builds the motes on first use from an RNG seeded with Seed XOR a constant, so the
            /// same Seed gives the same sequence. Motes that have outlived their lives are
            /// respawned as they are drawn.
            /// </summary>
            protected override void OnPopulateMesh(VertexHelper vh)
            {
                vh.Clear();
                if (Fade <= 0.002f || R <= 0f) return;
                if (dots == null)
                {
                    rnd = new System.Random(Seed ^ 6240089);
                    dots = new Dot[Count];
                    for (int i = 0; i < Count; i++)
                    {
                        dots[i] = new Dot();
                        Spawn(dots[i], Time, true);
                    }
                }
                float scale = 1f / Mathf.Max(0.02f, Zoom);
                // A calm zone shows at most four motes, each frozen at mid-life, where swell
                // reaches its peak of 1.
                int shown = Calm ? Mathf.Min(4, dots.Length) : dots.Length;
                for (int i = 0; i < shown; i++)
                {
                    Dot dot = dots[i];
                    float age = Time - dot.Born;
                    if (!Calm && age > dot.Life)
                    {
                        Spawn(dot, Time, false);
                        age = 0f;
                    }
                    if (Calm) age = dot.Life * 0.5f;
                    // swell squared is 0 at birth and death and 1 at mid-life. For example, age =
                    // life/4 gives sin(π/4)² = 0.5.
                    float swell = Mathf.Sin(Mathf.PI * Mathf.Clamp01(age / dot.Life));
                    // The mask is sampled at the home point rather than at the wobbling position.
                    float glow = swell * swell * (0.5f + 0.16f * Mathf.Sin(1.9f * Time + dot.Phase)) * Body * Mask(dot.Home);
                    if (glow <= 0.004f) continue;
                    Vector2 pos = At(dot, age);
                    if (!Calm)
                        for (int k = 4; k >= 1; k--)
                        {
                            Vector2 trail = At(dot, age - k * 0.11f);
                            Color tint = Choir ? ChoirHalo : Halo;
                            Quad(vh, trail, TreeWindow.MaxZoom * scale * (1f - k * 0.15f), new Color(tint.r, tint.g, tint.b, glow * TreeWindow.FlashRest * (1f - k * 0.22f)));
                        }
                    Color halo = Choir ? ChoirHalo : Halo;
                    Color core = Choir ? ChoirCore : Core;
                    // The halo is 10 screen units wide and the core 2.6. The core alpha is boosted
                    // by 1.6 and capped at 1.
                    Quad(vh, pos, 10f * scale, new Color(halo.r, halo.g, halo.b, glow * TreeWindow.PlaqueMinScale));
                    Quad(vh, pos, 2.6f * scale, new Color(core.r, core.g, core.b, Mathf.Min(1f, glow * 1.6f)));
                }
            }

            /// <summary>
            /// Adds an axis-aligned square of the given side length centred on c, with UVs covering
            /// the full texture.
            /// </summary>
            static void Quad(VertexHelper vh, Vector2 c, float side, Color col)
            {
                float half = side * 0.5f;
                int start = vh.currentVertCount;
                vh.AddVert(c + new Vector2(-half, -half), col, new Vector2(0f, 0f));
                vh.AddVert(c + new Vector2(-half, half), col, new Vector2(0f, 1f));
                vh.AddVert(c + new Vector2(half, half), col, new Vector2(1f, 1f));
                vh.AddVert(c + new Vector2(half, -half), col, new Vector2(1f, 0f));
                vh.AddTriangle(start, start + 1, start + 2);
                vh.AddTriangle(start, start + 2, start + 3);
            }

            /// <summary>
            /// Holds one mote: its home point, birth time and life span, plus the phase, frequency
            /// and amplitude of each wobble axis.
            /// </summary>
            class Dot
            {
                public Vector2 Home;
                public float Born;
                public float Life;
                public float Phase;
                public float W1;
                public float W2;
                public float A1;
                public float A2;
            }
        }

        /// <summary>
        /// Draws a feathered lilac strip along every part of every link path that ClipRing reports
        /// for each zone circle.
        /// </summary>
        public class JewelLinkGlow : MaskableGraphic
        {
            public List<(Vector2, float, float)> Circles;
            public List<LinkView> Links;
            public float Zoom = 0.2f;
            /// <summary>
            /// parts is a reusable buffer that Ring fills and returns on every call.
            /// </summary>
            readonly List<(float, float)> parts = new List<(float, float)>();

            protected override void Awake()
            {
                base.Awake();
                // Turns off raycasting so the overlay never takes clicks meant for the tree below.
                raycastTarget = false;
            }

            protected override void OnPopulateMesh(VertexHelper vh)
            {
                vh.Clear();
                if (Circles == null || Links == null || Circles.Count == 0) return;
                float scale = 1f / Mathf.Max(0.02f, Zoom);
                float width = TreeWindow.HeadBgH * scale;
                float feather = 1.6f * scale;
                Color solid = new Color(TreeWindow.LinkLilac.r, TreeWindow.LinkLilac.g, TreeWindow.LinkLilac.b, 0.16f);
                Color clear = new Color(solid.r, solid.g, solid.b, 0f);
                // Every circle is tested against every segment of every link, so the work grows
                // with the product of the three counts.
                foreach ((Vector2, float, float) circle in Circles)
                    foreach (LinkView link in Links)
                    {
                        Vector2[] path = link?.Path;
                        if (path == null || path.Length < 2) continue;
                        for (int j = 0; j + 1 < path.Length; j++)
                            foreach ((float, float) span in Ring(path[j], path[j + 1], circle))
                            {
                                // The span values serve as interpolation fractions along the
                                // segment, turning each span into its end points.
                                Vector2 from = Vector2.Lerp(path[j], path[j + 1], span.Item1);
                                Vector2 to = Vector2.Lerp(path[j], path[j + 1], span.Item2);
                                Vector2 dir = to - from;
                                // Skips spans that are nearly zero-length, since their normal
                                // could not be normalised.
                                if (dir.sqrMagnitude < 0.0001f) continue;
                                Vector2 normal = new Vector2(-dir.y, dir.x).normalized;
                                float inner = width * 0.5f;
                                float outer = inner + feather;
                                // The eight vertices are two cross-sections, at from and at to,
                                // each ordered outer-clear, inner-solid, inner-solid, outer-clear.
                                int start = vh.currentVertCount;
                                vh.AddVert(from - normal * outer, clear, Vector2.zero);
                                vh.AddVert(from - normal * inner, solid, Vector2.zero);
                                vh.AddVert(from + normal * inner, solid, Vector2.zero);
                                vh.AddVert(from + normal * outer, clear, Vector2.zero);
                                vh.AddVert(to - normal * outer, clear, Vector2.zero);
                                vh.AddVert(to - normal * inner, solid, Vector2.zero);
                                vh.AddVert(to + normal * inner, solid, Vector2.zero);
                                vh.AddVert(to + normal * outer, clear, Vector2.zero);
                                // Joins the matching columns of the two cross-sections: start + v
                                // pairs with start + 4 + v. This gives three bands (feather, core,
                                // feather) of two triangles each.
                                for (int v = 0; v < 3; v++)
                                {
                                    vh.AddTriangle(start + v, start + v + 1, start + 5 + v);
                                    vh.AddTriangle(start + v, start + 5 + v, start + 4 + v);
                                }
                            }
                    }
            }

            /// <summary>
            /// Returns the same parts list on every call, so its contents are only valid until the
            /// next call. The caller finishes iterating it before calling again.
            /// </summary>
            List<(float, float)> Ring(Vector2 a, Vector2 b, (Vector2, float, float) z)
            {
                TreeWindow.ClipRing(a, b, z.Item1, z.Item2, z.Item3, parts);
                return parts;
            }
        }

        /// <summary>
        /// Adapts the window's bound main allocation to ITreeModel. With nothing bound, no node
        /// counts as held, choices are -1, points are 0, and actions report false.
        /// </summary>
        sealed class MainTreeModel : ITreeModel
        {
            readonly TreeWindow w;

            public MainTreeModel(TreeWindow w) { this.w = w; }

            public bool IsHeld(string id) { return w.bound != null && w.bound.IsAllocated(id); }

            /// <summary>
            /// Only the "root" node counts as an anchor in the main tree.
            /// </summary>
            public bool IsAnchor(string id) { return id == "root"; }

            public int ChoiceOf(string id) { return w.bound == null ? -1 : w.bound.ChoiceOf(id); }

            public int Available { get { return w.bound == null ? 0 : w.bound.AvailablePoints; } }

            public int ExtraPendingCost { get { return w.OptionPendingDelta(); } }

            public bool CanQueue(Node n) { return w.MainCanQueue(n); }

            public void DropOrphanPending() { w.MainDropOrphanPending(); }

            public bool OptionTaken(Node n, int index, string except) { return w.MainOptionTaken(n, index, except); }

            public List<string> Hanging(ICollection<string> removing)
            {
                return w.bound == null ? new List<string>() : w.bound.Hanging(removing);
            }

            public bool Commit(List<string> bought) { return w.MainCommit(bought); }

            /// <summary>
            /// Lists every allocated node except "root", which can never be refunded.
            /// </summary>
            public IEnumerable<string> Refundable
            {
                get
                {
                    if (w.bound == null) yield break;
                    foreach (string id in w.bound.Allocated)
                        if (id != "root") yield return id;
                }
            }

            public int RefundCost(ICollection<string> ids)
            {
                if (w.bound == null) return 0;
                // The refund cost adds the bound allocation's node cost to the window's option
                // refund cost.
                return w.bound.RefundCost((IEnumerable<string>)ids) + w.RefundOptCost(ids);
            }

            public void Celebrate(List<string> bought) { w.Celebrate(bought); }

            /// <summary>
            /// The main tree needs no per-node reaction when a node is queued or unqueued.
            /// </summary>
            public void Queued(string id, bool on) { }

            public void Changed() { w.Refresh(); }

            public bool Choose(string id, int index) { return w.bound != null && w.bound.Choose(id, index); }

            /// <summary>
            /// Returns true whenever an allocation is bound, whatever the cycle itself did.
            /// </summary>
            public bool CycleChoice(string id)
            {
                if (w.bound == null) return false;
                w.bound.CycleChoice(id);
                return true;
            }

            /// <summary>
            /// Two-step nodes cost the flat option price to switch; other nodes cost their normal
            /// node price.
            /// </summary>
            public int SwitchCost(Node n) { return Progress.TwoStep(n) ? Progress.OptionCost : Progress.NodeCost(n); }

            public bool TakeNow(string id) { return w.bound != null && w.bound.Allocate(id); }

            public bool CanDropNow(string id)
            {
                return w.bound != null && (w.bound.HasBoughtOption(id) || w.bound.CanDeallocate(id));
            }

            /// <summary>
            /// A node with a bought option gives up only that option. Otherwise the node alone is
            /// deallocated as a one-item set.
            /// </summary>
            public bool DropNow(string id)
            {
                if (w.bound == null) return false;
                return w.bound.HasBoughtOption(id)
                    ? w.bound.DeallocateOption(id)
                    : w.bound.DeallocateSet(new List<string> { id });
            }

            public string TitleOf(Node n) { return n.Title; }

            /// <summary>
            /// Builds a rich-text line in three colours: the branch title, a dim separator dot, and
            /// the kind text.
            /// </summary>
            public string KindLine(Node n, string kind)
            {
                Color branch = Tree.BranchColor(n.Branch);
                return "<color=#" + ColorUtility.ToHtmlStringRGB(branch) + ">" + Tree.BranchTitle(n.Branch)
                    + "</color><color=#" + ColorUtility.ToHtmlStringRGB(TipDimC) + "> · </color><color=#"
                    + ColorUtility.ToHtmlStringRGB(TipKindC) + ">" + kind + "</color>";
            }

            public string ShelfOf(Node n) { return Tree.BranchTitle(n.Branch); }

            /// <summary>
            /// Returns null unless the node is blocked by the gate limit. In that case it returns
            /// the localised limit message with GateLimit filled in.
            /// </summary>
            public string FootNote(Node n)
            {
                if (w.bound == null || !w.bound.GateBlocked(n.Id)) return null;
                return string.Format(L.Id("ui.tree.only-roads-out-of-the", "Only {0} roads out of the centre may be opened."), w.bound.GateLimit);
            }

            /// <summary>
            /// The choice is picked in order: the lit choice for two-step nodes, then a switch
            /// choice on a held node, then the stored choice on a held node, and finally the
            /// pending choice.
            /// </summary>
            public int ChosenFor(Node n)
            {
                if (Progress.TwoStep(n)) return w.LitChoice(n.Id);
                if (IsHeld(n.Id) && w.SwitchChoiceOf(n.Id) >= 0) return w.SwitchChoiceOf(n.Id);
                if (IsHeld(n.Id) && ChoiceOf(n.Id) >= 0) return ChoiceOf(n.Id);
                return w.PendingChoiceOf(n.Id);
            }

            public (string, string, RowPick) OptionRow(Node n, int i, int chosen) { return w.MainOptionRow(n, i, chosen); }

            /// <summary>
            /// Shows the note only when no option has been chosen and Masteries.FirstUnused finds
            /// every option already used elsewhere.
            /// </summary>
            public string AllTakenNote(Node n, int chosen)
            {
                if (chosen >= 0 || w.bound == null
                    || Masteries.FirstUnused(n, w.bound.Allocated, w.bound.Choices, null, n.DefaultChoice) >= 0)
                    return null;
                return L.Id("ui.tree.every-option-of-this-mastery", "Every option of this mastery is already taken elsewhere: here the point only opens the road.");
            }
        }

        sealed partial class CraftTreeModel : ITreeModel
        {
            /// <summary>
            /// The window whose craft state, pending areas and helpers this model reads and
            /// updates.
            /// </summary>
            readonly TreeWindow w;

            public CraftTreeModel(TreeWindow w) { this.w = w; }

            public bool IsHeld(string id) { return CraftTree.Nodes.ContainsKey(id) && w.CraftHeld(id); }

            public bool IsAnchor(string id)
            {
                CraftTree.CNode node;
                return CraftTree.Nodes.TryGetValue(id, out node) && TreeWindow.IsAnchor(node);
            }

            /// <summary>
            /// Returns -1 when there is no craft progress.
            /// </summary>
            public int ChoiceOf(string id) { return TreeWindow.Craft?.ChoiceOf(id) ?? -1; }

            public int Available
            {
                // In dev mode with free allocation, a fixed large count stands in for the
                // available points. Otherwise the window's cached value is used.
                get { return CraftFog.Dev && Progress.FreeAllocation ? 1073741823 : w.CraftAvailableCached(); }
            }

            /// <summary>
            /// Each pending area adds 3 points to the pending cost, on top of the option delta.
            /// </summary>
            public int ExtraPendingCost { get { return w.pendingAreas.Count * 3 + w.OptionPendingDelta(); } }

            public bool CanQueue(Node n)
            {
                CraftTree.CNode node;
                return CraftTree.Nodes.TryGetValue(n.Id, out node) && w.CraftAvailable(node);
            }

            public void DropOrphanPending() { w.CraftDropOrphanPending(); }

            public bool OptionTaken(Node n, int index, string except) { return w.CraftOptionTaken(n, index, except); }

            public List<string> Hanging(ICollection<string> removing) { return w.CraftHanging(removing); }

            public bool Commit(List<string> bought) { return w.CraftCommit(bought); }

            /// <summary>
            /// Walks the window's taken craft nodes, skipping ids missing from CraftTree.Nodes and
            /// anchor nodes.
            /// </summary>
            public IEnumerable<string> Refundable
            {
                get
                {
                    foreach (string id in w.craftTaken)
                    {
                        CraftTree.CNode node;
                        if (CraftTree.Nodes.TryGetValue(id, out node) && !TreeWindow.IsAnchor(node))
                            yield return id;
                    }
                }
            }

            public int RefundCost(ICollection<string> ids)
            {
                return (TreeWindow.Craft?.RefundCost(ids) ?? 0) + w.RefundOptCost(ids);
            }

            /// <summary>
            /// Notifies the window of each known bought node before checking clearings, and only
            /// then runs the shared celebration.
            /// </summary>
            public void Celebrate(List<string> bought)
            {
                foreach (string id in bought)
                {
                    CraftTree.CNode node;
                    if (CraftTree.Nodes.TryGetValue(id, out node)) w.CraftTookNode(node);
                }
                w.CheckClearings();
                w.Celebrate(bought);
            }

            public void Queued(string id, bool on)
            {
                CraftTree.CNode node;
                if (CraftTree.Nodes.TryGetValue(id, out node)) w.CraftQueued(node, on);
            }

            /// <summary>
            /// Refreshes the craft state first, so the confirm bar and header are rebuilt from
            /// current data.
            /// </summary>
            public void Changed()
            {
                w.RefreshCraftState();
                w.RefreshConfirmBar();
                w.CraftHeader();
            }

            /// <summary>
            /// The node is restyled only when the choice succeeds.
            /// </summary>
            public bool Choose(string id, int index)
            {
                bool chosen = TreeWindow.Craft != null && TreeWindow.Craft.Choose(id, index);
                if (chosen) w.RestyleCraft(id);
                return chosen;
            }

            /// <summary>
            /// Tries each other option in turn after the current one, wrapping around, and stops at
            /// the first Choose that succeeds. With 3 options and current 2, it tries 0 and then 1.
            /// With current -1, adding Count keeps the index non-negative, so it starts at 0.
            /// </summary>
            public bool CycleChoice(string id)
            {
                CraftProgress craft = TreeWindow.Craft;
                Node node = TreeWindow.CraftNodeOf(id);
                if (craft == null || node?.Options == null || node.Options.Count < 2) return false;
                int current = craft.ChoiceOf(id);
                for (int step = 1; step < node.Options.Count; step++)
                    if (craft.Choose(id, (current + step + node.Options.Count) % node.Options.Count)) break;
                w.RestyleCraft(id);
                return true;
            }

            /// <summary>
            /// Switching is free while the craft debug-infinite flag is set.
            /// </summary>
            public int SwitchCost(Node n) { return CraftProgress.DebugInfinite ? 0 : CraftProgress.SwitchCost(n); }

            public bool TakeNow(string id) { return w.CraftTakeNow(id); }

            /// <summary>
            /// A node can be dropped if it has a bought option to give up or if the window's craft
            /// check allows it.
            /// </summary>
            public bool CanDropNow(string id)
            {
                return (TreeWindow.Craft?.HasBoughtOption(id) ?? false) || w.CraftCanDrop(id);
            }
        }
    }
}
