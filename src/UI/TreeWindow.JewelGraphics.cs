/*
 * Routes clicks from craft-tree areas and nodes and from custom-board nodes into TreeWindow
 * methods, and builds the meshes that draw the circular jewel zones. JewelZoneGraphic holds the
 * state shared by every zone layer: centre, radius, inner radius, Time, Fade, the palette flags
 * and the rim Mask. Because all layers go through that Mask, the fog, ring and dots fade out at
 * the same edge. JewelFog, JewelRing and JewelDots rebuild their geometry in OnPopulateMesh from
 * those fields. Their animation only moves when the owner updates Time or Fade and Unity rebuilds
 * the graphic. JewelZoneView groups one socket's layers, so they can be faded and positioned
 * together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using UiButton = UnityEngine.UI.Button;
namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        private partial class CraftHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
        {
            /// <summary>
            /// Goes through the cases in order: a missing window, a drag, or a click landing on the
            /// open craft tooltip ends the handler before any button is read. Next comes an area
            /// (chunk) click, then a node click. Only one branch ever runs, because the chunk
            /// branch always returns.
            /// </summary>
            public void OnPointerClick(PointerEventData e)
            {
                if (window == null) {
                    return;
                }
                if (e.dragging) {
                    return;
                }
                if (window.CraftPointerOverTooltip()) {
                    return;
                }
                // A middle click leaves both flags false. On an area it does nothing outside dev
                // mode, and on a node it reaches NodeClicked with both flags false.
                bool left = e.button == PointerEventData.InputButton.Left;
                bool right = e.button == PointerEventData.InputButton.Right;
                if (chunk != null) {
                    // at is -1 when there is no fog layer or the chunk isn't found in it, so a
                    // plain left click then falls through to pinning.
                    int at = window.craftFog != null ? window.craftFog.ChunkIndex(chunk) : -1;
                    // Every plain left click ends inside this block. Only in dev mode with either
                    // Shift key held does a left click go on to the toggle further down.
                    if (left && !(CraftFog.Dev && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))) {
                        // BadgeAt only runs when at is at least 0, which also means craftFog is
                        // non-null. If the dispel is refused, the area's tooltip is pinned
                        // instead.
                        if (at >= 0 && window.DispelChunk(at, window.craftFog.BadgeAt(at))) {
                            // Both tooltip flags are cleared before hiding, so a successful dispel
                            // leaves no pinned or sticky tooltip behind over the area that just
                            // changed.
                            window.tipSticky = false;
                            window.tipPinned = false;
                            window.HideTooltip();
                        } else {
                            window.CraftPinChunk(chunk);
                        }
                        return;
                    }
                    // dev only, past here
                    if (at < 0 || !CraftFog.Dev) {
                        return;
                    }
                    // In dev mode, Shift plus left click toggles the area. Any other left or right
                    // click sets it directly.
                    if (left && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))) {
                        window.CraftToggleChunk(chunk);
                    } else if (left || right) {
                        if (right) {
                            CraftFog.DevLog("[CraftTree] RMB on area icon " + chunk.Id + " - close");
                        }
                        // The second argument is true for left and false for right, so one call
                        // serves both buttons. For example, a right click on area index 2 calls
                        // CraftSetChunk(2, false, badge).
                        window.CraftSetChunk(at, left, window.craftFog.BadgeAt(at));
                    }
                    return;
                }
                // Node clicks pass through CraftNodeOf with the node's Id before reaching the
                // shared NodeClicked handler, together with both button flags.
                if (node != null) {
                    window.NodeClicked(CraftNodeOf(node.Id), left, right);
                }
            }
            
        }
        
        /// <summary>
        /// The widgets of one task line: a follow button, a check mark, the label and count texts,
        /// a reroll button, and the Key string kept with them.
        /// </summary>
        private class TaskRow
        {
            public UiButton Follow;
            public Image Check;
            public TextMeshProUGUI Text;
            public TextMeshProUGUI Count;
            public UiButton Reroll;
            public string Key;
        }
        
        // A node on a custom board. Hover grows it and opens the tooltip.
        public class CustomNodeView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
        {
            public TreeWindow Window;
            public Selnotix.Api.CustomTree Tree;
            public Selnotix.Api.CustomNode Data;
            public NodeSize Size;
            public Image Bg;
            public Image Icon;
            public Image Frame;
            public Image Glow;
            public void OnPointerEnter(PointerEventData e)
            {
                // Scales up by 12 percent around the node's pivot. The exit handler sets the scale
                // straight back to one rather than dividing, so repeated enters never build up.
                this.transform.localScale = Vector3.one * 1.12f;
                Window.ShowCustomTooltip(this);
            }
            
            public void OnPointerExit(PointerEventData e)
            {
                this.transform.localScale = Vector3.one;
                Window.HideTooltipIfFree();
            }
            
            /// <summary>
            /// The second argument of CustomNodeClicked is true only for a right click. Middle
            /// clicks and drags reach nothing.
            /// </summary>
            public void OnPointerClick(PointerEventData e)
            {
                if (e.dragging) {
                    return;
                }
                if (e.button == PointerEventData.InputButton.Left) {
                    Window.CustomNodeClicked(this, false);
                } else if (e.button == PointerEventData.InputButton.Right) {
                    Window.CustomNodeClicked(this, true);
                }
            }
            
        }
        
        private sealed class Lifted
        {
            public Canvas Canvas;
            public bool Override;
            public int Order;
            public bool Added;
            public GraphicRaycaster Ray;
        }
        
        /// <summary>
        /// Per-socket record of one jewel area: its Socket key, centre C, radius R and Inner
        /// radius, the Skin string, and the root object holding the fog, cloud, dot and ring
        /// layers. It also holds the Prints and Runners lists, which are created once and never
        /// reassigned.
        /// </summary>
        private class JewelZoneView
        {
            public string Socket;
            public Vector2 C;
            public float R;
            public float Inner;
            public string Skin;
            public GameObject Root;
            public TreeWindow.JewelFog Base;
            public TreeWindow.JewelFog Clouds;
            public TreeWindow.JewelDots Dots;
            public TreeWindow.JewelRing Ring;
            public float Fade;
            public bool Want;
            public readonly List<TreeWindow.Print> Prints = new List<TreeWindow.Print>();
            public readonly List<TreeWindow.Runner> Runners = new List<TreeWindow.Runner>();
        }
        
        private class Wisp
        {
            public Image Img;
            public Vector2 Home;
            public Vector2 Amp;
            public float Period;
            public float Phase;
            public float Alpha;
            public float Px;
        }
        
        private class Print
        {
            public Image Img;
            public float Period;
            public float Phase;
            public float Peak;
        }
        
        private class Hand
        {
            public Image Img;
            public float Born;
            public float Phase;
            public float Peak;
        }
        
        private class Runner
        {
            public Image Img;
            public Vector2[] Pts;
            public float Len;
            public float At;
            public float Speed;
            public float Alpha;
            public float Px;
        }
        
        // The shared base: one graphic per area, its colours between two tones,
        // faded out at the area's rim (and inside the inner edge of a ring area).
        public abstract class JewelZoneGraphic : MaskableGraphic
        {
            /// <summary>
            /// C and R are the area's centre and radius in the graphic's local space. An Inner
            /// above zero makes it a ring area, which Mask blanks inside that radius.
            /// </summary>
            public Vector2 C;
            public float R;
            public float Inner;
            /// <summary>
            /// Every subclass draws nothing while Fade is at or below 0.002. Above that, Fade sets
            /// the rim through PortalZone.Rim and the overall strength through Body.
            /// </summary>
            public float Time;
            public float Fade;
            public int Seed;
            public bool Calm;
            public bool Choir;
            public bool Red;
            /// <summary>
            /// ring and dots divide their pixel sizes by Zoom, clamped below at 0.02, so a rim line
            /// keeps the same on-screen thickness at any zoom.
            /// </summary>
            public float Zoom = 0.2f;
            public bool Grow = true;
            protected static readonly Color FogLow = new Color(0.38f, 0.31f, 0.51f);
            protected static readonly Color FogHigh = new Color(0.67f, 0.56f, 0.8f);
            protected static readonly Color ChoirLow = new Color(0.16f, 0.21f, 0.13f);
            protected static readonly Color ChoirHigh = new Color(0.45f, 0.58f, 0.42f);
            protected static readonly Color RedLow = new Color(0.4f, 0.14f, 0.13f);
            protected static readonly Color RedHigh = new Color(0.82f, 0.38f, 0.33f);
            /// <summary>
            /// Choir is checked first, so it wins over Red when both are set. With neither set, the
            /// lilac fog pair is used.
            /// </summary>
            protected Color Low
            {
                get
                {
                    if (Choir) {
                        return ChoirLow;
                    }
                    return Red ? RedLow : FogLow;
                }
            }
            
            protected Color High
            {
                get
                {
                    if (Choir) {
                        return ChoirHigh;
                    }
                    return Red ? RedHigh : FogHigh;
                }
            }
            
            protected float Body
            {
                get
                {
                    return PortalZone.Body(Fade);
                }
            }
            
            protected override void Awake()
            {
                base.Awake();
                // With raycastTarget off, Unity's GraphicRaycaster skips this overlay, so clicks
                // pass through the zone to the nodes underneath.
                this.raycastTarget = false;
            }
            
            /// <summary>
            /// Returns an opacity from 0 to 1 for a point. The outer edge eases from full at 0.84
            /// of the rim radius to zero at 1.1 of it. For example, with a rim of 100, a point at
            /// 97 is halfway, InverseLerp gives 0.5, and SmoothStep gives 0.5.
            /// </summary>
            protected float Mask(Vector2 pos)
            {
                float dist = (pos - C).magnitude;
                float rim = PortalZone.Rim(R, Fade, Grow);
                float outer = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.84f * rim, 1.1f * rim, dist));
                if (Inner <= 0f) {
                    return outer;
                }
                // A ring area also fades in across a band of plus or minus 0.13 R around Inner.
                // For example, with R 100 and Inner 40, the mask is zero below 27, full above 53,
                // and multiplied by the outer value.
                float soft = 0.13f * R;
                return outer * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(Inner - soft, Inner + soft, dist));
            }
            
            protected static float Fbm(float x, float y)
            {
                // Three octaves of Perlin noise whose weights sum to 1.0, so the result stays in
                // about the same 0 to 1 range as one PerlinNoise call. The added offsets keep the
                // octaves from lining up.
                return 0.57f * Mathf.PerlinNoise(x, y) + 0.28f * Mathf.PerlinNoise(2f * x + 5.2f, 2f * y + 1.3f) + 0.15f * Mathf.PerlinNoise(4f * x + 9.7f, 4f * y + 3.1f);
            }
        }
        
        // Slow fog over the whole area: either one bitmap disc, or a few soft
        // lobes within the area drifting at different rates. Calm moves nothing.
        public class JewelFog : TreeWindow.JewelZoneGraphic
        {
            public bool Clouds;
            public Texture Tex;
            private List<TreeWindow.JewelFog.Patch> patches;
            private static Texture2D mist;
            /// <summary>
            /// Single-disc mode uses the choir or mist texture. Cloud mode loads FogTexture once
            /// into Tex and reuses it. Either way, a failed load falls back to the graphic's
            /// default texture instead of returning null.
            /// </summary>
            public override Texture mainTexture
            {
                get
                {
                    if (!Clouds) {
                        Texture2D @field = Choir ? TreeWindow.ChoirFog() : MistField();
                        return @field != null ? @field : base.mainTexture;
                    }
                    if (Tex == null) {
                        Tex = TreeWindow.FogTexture();
                    }
                    return Tex != null ? Tex : base.mainTexture;
                }
            }
            
            private class Patch
            {
                public Vector2 At;
                public float Size;
                public float Alpha;
                public float Phase;
            }
            
            /// <summary>
            /// Places the cloud lobes from a Random seeded by Seed, so every rebuild with the same
            /// Seed gives the same layout. It runs only once per instance, so a later change to R,
            /// Inner or Seed doesn't move lobes that are already laid.
            /// </summary>
            private void Lay()
            {
                patches = new List<TreeWindow.JewelFog.Patch>();
                System.Random rnd = new System.Random(Seed);
                if (Inner > 0f) {
                    float band = R - Inner;
                    for (int i = 0; i < TreeWindow.RunnerLimit; i++) {
                        // Angles step through twelfths of a turn with up to 0.6 of a step of
                        // jitter. Radii sit between 25 and 75 percent of the way across the band,
                        // and each lobe is 1.1 to 1.6 band-widths wide, so neighbours overlap.
                        float a = (i + (float)rnd.NextDouble() * 0.6f) / 12f * 6.2832f;
                        float rr = Inner + (0.25f + 0.5f * (float)rnd.NextDouble()) * band;
                        patches.Add(new TreeWindow.JewelFog.Patch{At = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr, Size = (1.1f + 0.5f * (float)rnd.NextDouble()) * band, Alpha = TreeWindow.HeadBgY + 0.06f * (float)rnd.NextDouble(), Phase = (float)rnd.NextDouble() * 100f});
                    }
                } else {
                    // A full area gets one faint central lobe of 0.6 R, then eight lobes round it.
                    // For example, i2 = 3 with jitter 0.3 gives an angle of 3.3/8 of a turn, about
                    // 2.59 rad, at 0.3 to 0.72 R.
                    patches.Add(new TreeWindow.JewelFog.Patch{At = Vector2.zero, Size = 0.6f * R, Alpha = 0.12f, Phase = 0f});
                    for (int i2 = 0; i2 < 8; i2++) {
                        float a2 = (i2 + (float)rnd.NextDouble() * 0.6f) / 8f * 6.2832f;
                        float rr2 = (0.3f + 0.42f * (float)rnd.NextDouble()) * R;
                        patches.Add(new TreeWindow.JewelFog.Patch{At = new Vector2(Mathf.Cos(a2), Mathf.Sin(a2)) * rr2, Size = (0.38f + 0.2f * (float)rnd.NextDouble()) * R, Alpha = TreeWindow.HeadBgY + 0.06f * (float)rnd.NextDouble(), Phase = (float)rnd.NextDouble() * 100f});
                    }
                }
            }
            
            protected override void OnPopulateMesh(VertexHelper vh)
            {
                vh.Clear();
                if (Fade <= 0.002f || R <= 0f) {
                    return;
                }
                // Time is slowed by 0.045 for the noise. Calm pins it at 0, which freezes both the
                // drift and the noise but still draws the fog.
                float t = (Calm ? 0f : Time) * 0.045f;
                if (!Clouds) {
                    Disc(vh, t);
                    return;
                }
                if (patches == null) {
                    // Laid here rather than in Awake, so C, R, Inner and Seed are already set by
                    // the time the first mesh is built.
                    Lay();
                }
                foreach (TreeWindow.JewelFog.Patch p in patches) {
                    // the lobes never share a centre: each one slides a little on
                    // its own slow wander, so the area breathes instead of every
                    // blob turning over at once
                    Vector2 pc = C + p.At + new Vector2(Mathf.Sin(t * 0.9f + p.Phase), Mathf.Cos(t * 0.7f + p.Phase * 1.3f)) * 0.03f * R;
                    // Each lobe is an 11 by 11 grid of vertices, 121 in all, spanning Size around
                    // its centre. i0 marks where this lobe's vertices start in the shared buffer.
                    int i0 = vh.currentVertCount;
                    for (int iy = 0; iy <= 10; iy++) {
                        for (int ix = 0; ix <= 10; ix++) {
                            float u = (float)ix / 10f;
                            float v = (float)iy / 10f;
                            Vector2 pos = pc + new Vector2(u - 0.5f, v - 0.5f) * p.Size;
                            // Noise coordinates are taken relative to the area centre and divided
                            // by R, so the pattern scales with the area instead of with pixels.
                            Vector2 st = (pos - C) / R;
                            // coordinates drift on two frequencies, doubly warped,
                            // three octaves deep
                            float w1 = JewelZoneGraphic.Fbm(st.x * 2.4f + t, st.y * 2.4f - 0.7f * t) - 0.5f;
                            float w2 = JewelZoneGraphic.Fbm(st.x * 2.4f + 7.2f - 0.6f * t, st.y * 2.4f + 3.1f + TreeWindow.HeadBgH * t) - 0.5f;
                            float mass = JewelZoneGraphic.Fbm(st.x * 3.8f + 2.1f * w1 - 0.32f * t, st.y * 3.8f + 2.1f * w2 + 0.18f * t);
                            float tone = JewelZoneGraphic.Fbm(st.x * 1.6f + 11.3f + 0.2f * t, st.y * 1.6f + 4.7f - 0.15f * t);
                            Vector2 suv = new Vector2(u, v) + new Vector2(w1, w2) * 0.09f + new Vector2(0.09f * t, 0.04f * t) * 0.3f;
                            // tone picks the colour between Low and High. For example, tone 0.5
                            // gives 0.5 × 1.4 − 0.2 = 0.5, a mid blend. mass gates density from
                            // 0.42 upward.
                            Color cc = Color.Lerp(Low, High, Mathf.Clamp01(tone * 1.4f - 0.2f));
                            float mask = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.42f, TreeWindow.HelpScale, mass));
                            // d is 0 at the lobe's centre and 1 at the middle of each edge. fall
                            // reaches zero by d = 1, so each square grid shows as a round puff.
                            float d = new Vector2(u - 0.5f, v - 0.5f).magnitude * 2f;
                            float fall = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(TreeWindow.HelpScale, 1f, d));
                            // Opacity multiplies the lobe's own alpha, the area mask at the
                            // vertex, the noise density (never below 0.04), the lobe falloff and
                            // Body.
                            cc.a = p.Alpha * Mask(pos) * (0.04f + 1.9f * mask) * fall * Body;
                            vh.AddVert(pos, cc, suv);
                        }
                    }
                    for (int iy2 = 0; iy2 < 10; iy2++) {
                        for (int ix2 = 0; ix2 < 10; ix2++) {
                            // Vertex (ix, iy) sits at i0 + iy × 11 + ix, so q + 11 is the one
                            // above and q + 12 is above and to the right. That gives two triangles
                            // per cell and 200 per lobe.
                            int q = i0 + iy2 * 11 + ix2;
                            vh.AddTriangle(q, q + 10 + 1, q + 10 + 2);
                            vh.AddTriangle(q, q + 10 + 2, q + 1);
                        }
                    }
                }
            }
            
            /// <summary>
            /// Draws the non-cloud fog as two textured squares sized from the rim, or hands off to
            /// Swamp for choir areas. If the texture is missing or the rim is one unit or less,
            /// nothing is drawn.
            /// </summary>
            private void Disc(VertexHelper vh, float t)
            {
                if (this.Choir) {
                    Swamp(vh);
                    return;
                }
                Texture2D field = MistField();
                if (field == null) {
                    return;
                }
                float boundary = PortalZone.Rim(this.R, this.Fade, this.Grow);
                float time = this.Calm ? 0f : this.Time;
                if (boundary <= 1f) {
                    return;
                }
                // the texture's solid bit holds to about 0.42 of the half-extent
                float half = boundary / 0.42f * 0.5f;
                // The two layers pulse by plus or minus 8 percent at rates that don't divide into
                // each other, so their combined brightness never repeats in step.
                float slowA = 0.25f * (1f + 0.08f * Mathf.Sin(time * 1.0134194f));
                float slowB = TreeWindow.HeadBgY * (1f + 0.08f * Mathf.Sin(time * 0.77570367f + 1.3f));
                // The layers turn in opposite directions: one starts at 0 degrees and gains 0.25
                // per unit of Time, the other starts at 115 degrees and loses 0.16. The mist seems
                // to churn instead of spinning as one sheet.
                Quad(vh, half, time * 0.25f, new Color(1f, 1f, 1f, slowA * Body));
                Quad(vh, half, 115f - time * 0.16f, new Color(1f, 1f, 1f, slowB * Body));
            }
            
            /// <summary>
            /// Choir version: instead of rotating, two unrotated squares slide their texture
            /// coordinates on slow sine paths, and the second is mirrored.
            /// </summary>
            private void Swamp(VertexHelper vh)
            {
                if (TreeWindow.ChoirFog() == null) {
                    return;
                }
                float boundary = PortalZone.Rim(this.R, this.Fade, this.Grow);
                float time = this.Calm ? 0f : this.Time;
                if (boundary <= 1f) {
                    return;
                }
                // For example, a rim of 94 gives a half-extent of 100, so the square spans 200
                // units edge to edge. The lower layer is 4 percent wider.
                float half = boundary / 0.94f;
                Vector2 drift = new Vector2(Mathf.Sin(time * 0.11f), Mathf.Cos(time * 0.08f)) * 0.018f;
                Vector2 aside = new Vector2(Mathf.Cos(time * 0.07f + 1.7f), Mathf.Sin(time * 0.09f + 0.4f)) * 0.022f;
                float base0 = 0.2f * (1f + TreeWindow.HeadBgY * Mathf.Sin(time * 0.9f));
                float under = 0.11f * (1f + TreeWindow.HeadBgY * Mathf.Sin(time * 0.7f + 2f));
                Shifted(vh, half, drift, 1f, new Color(1f, 1f, 1f, base0 * Body));
                Shifted(vh, half * 1.04f, aside, -1f, new Color(1f, 1f, 1f, under * Body));
            }
            
            /// <summary>
            /// A square centred on C. When flip is not positive, its u coordinates are swapped,
            /// which mirrors the texture left to right. uv is added to every corner to scroll the
            /// texture without moving the geometry.
            /// </summary>
            private void Shifted(VertexHelper vh, float half, Vector2 uv, float flip, Color c)
            {
                int i0 = vh.currentVertCount;
                float lo = flip > 0f ? 0f : 1f;
                float hi = 1f - lo;
                vh.AddVert(C + new Vector2(-half, -half), c, new Vector2(lo, 0f) + uv);
                vh.AddVert(C + new Vector2(-half, half), c, new Vector2(lo, 1f) + uv);
                vh.AddVert(C + new Vector2(half, half), c, new Vector2(hi, 1f) + uv);
                vh.AddVert(C + new Vector2(half, -half), c, new Vector2(hi, 0f) + uv);
                vh.AddTriangle(i0, i0 + 1, i0 + 2);
                vh.AddTriangle(i0, i0 + 2, i0 + 3);
            }
            
            /// <summary>
            /// Builds a square of half-extent radius around C, rotated by degrees. ex and ey are
            /// its perpendicular half-axes, and its corners get the full 0 to 1 texture range.
            /// </summary>
            private void Quad(VertexHelper vh, float radius, float degrees, Color c)
            {
                float rad = degrees * Mathf.Deg2Rad;
                float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
                Vector2 ex = new Vector2(cos, sin) * radius;
                Vector2 ey = new Vector2(-sin, cos) * radius;
                int i0 = vh.currentVertCount;
                vh.AddVert(this.C - ex - ey, c, new Vector2(0f, 0f));
                vh.AddVert(this.C - ex + ey, c, new Vector2(0f, 1f));
                vh.AddVert(this.C + ex + ey, c, new Vector2(1f, 1f));
                vh.AddVert(this.C + ex - ey, c, new Vector2(1f, 0f));
                vh.AddTriangle(i0, i0 + 1, i0 + 2);
                vh.AddTriangle(i0, i0 + 2, i0 + 3);
            }
            
            // the area mist: one soft fog texture, loaded once and kept
            private static Texture2D MistField()
            {
                // Loaded once into a static field. A failed load leaves it null, so the next call
                // tries again.
                if (mist != null) {
                    return mist;
                }
                Sprite s = UiKit.LoadSprite("PassiveTree.jewel.zone.mist-field.png", 100f);
                mist = s != null ? s.texture : null;
                if (mist != null) {
                    // DontUnloadUnusedAsset stops Unity's unused-asset sweep from freeing it, and
                    // DontDestroyOnLoad keeps it across scene loads, so the cached reference stays
                    // valid.
                    mist.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    UnityEngine.Object.DontDestroyOnLoad(mist);
                }
                return mist;
            }
        }
        
        // A bright ring along the area's rim, over a faint fill inside it.
        public class JewelRing : TreeWindow.JewelZoneGraphic
        {
            private static readonly Color Line = new Color(0.93f, 0.52f, 0.46f);
            private static readonly Color Glow = new Color(0.78f, 0.26f, 0.22f);
            protected override void OnPopulateMesh(VertexHelper vh)
            {
                vh.Clear();
                if (Fade <= 0.002f || R <= 0f) {
                    return;
                }
                float boundary = PortalZone.Rim(this.R, this.Fade, this.Grow);
                // For example, Zoom 0.5 gives a meshScale of 2, so the offset of −7 becomes −14
                // local units, which shows as 7 screen units.
                float meshScale = 1f / Mathf.Max(0.02f, this.Zoom);
                float body = Body;
                // Five rings of vertices straddle the rim. The outermost pair uses the glow colour
                // at zero alpha, so the bright line fades on both sides.
                float[] offsets = new float[]{-7f * meshScale, -1.5f * meshScale, 0f, TreeWindow.TreeOverflow * meshScale, 7f * meshScale};
                Color[] rim = new Color[]{new Color(Glow.r, Glow.g, Glow.b, 0f), new Color(Line.r, Line.g, Line.b, 0.85f * body), new Color(Line.r, Line.g, Line.b, 0.95f * body), new Color(Line.r, Line.g, Line.b, 0.85f * body), new Color(Glow.r, Glow.g, Glow.b, 0f)};
                Color under = new Color(Glow.r, Glow.g, Glow.b, 0.09f * body);
                int c0 = vh.currentVertCount;
                vh.AddVert(C, under, Vector2.zero);
                // The faint fill stops just inside the rim line and is clamped at zero so a tiny
                // area can't get a negative radius.
                float under_r = Mathf.Max(0f, boundary - TreeWindow.TreeOverflow * meshScale);
                // Has 161 rim vertices for 160 segments. The last one comes back round to about
                // the start angle, closing the fan of 160 triangles around the centre vertex c0.
                for (int s = 0; s <= 160; s++) {
                    float t = (float)s / 160f * 6.2832f;
                    vh.AddVert(C + new Vector2(Mathf.Cos(t), Mathf.Sin(t)) * under_r, under, Vector2.zero);
                }
                for (int i = 0; i < 160; i++) {
                    vh.AddTriangle(c0, c0 + 1 + i, c0 + 2 + i);
                }
                int c1 = vh.currentVertCount;
                for (int s2 = 0; s2 <= 160; s2++) {
                    float t2 = (float)s2 / 160f * 6.2832f;
                    Vector2 dir = new Vector2(Mathf.Cos(t2), Mathf.Sin(t2));
                    for (int k = 0; k < offsets.Length; k++) {
                        // Clamping at zero keeps the inner offsets from crossing through the
                        // centre when the rim is smaller than the offset.
                        vh.AddVert(C + dir * Mathf.Max(0f, boundary + offsets[k]), rim[k], Vector2.zero);
                    }
                }
                for (int s3 = 0; s3 < 160; s3++) {
                    for (int k2 = 0; k2 < offsets.Length - 1; k2++) {
                        // Each spoke holds offsets.Length vertices in a row, so a0 and b are the
                        // same ring on neighbouring spokes. Together they form a quad strip of 160
                        // segments by 4 bands.
                        int a0 = c1 + s3 * offsets.Length + k2;
                        int b = c1 + (s3 + 1) * offsets.Length + k2;
                        vh.AddTriangle(a0, b, b + 1);
                        vh.AddTriangle(a0, b + 1, a0 + 1);
                    }
                }
            }
        }
        
        // Small bright marks over the area, each lifting in, holding near its
        // home for a few seconds with a short trail, then dimming away.
        public class JewelDots : TreeWindow.JewelZoneGraphic
        {
            private static readonly Color Core = new Color(0.867f, 1f, 1f);
            private static readonly Color Halo = new Color(0.49f, 0.616f, 0.906f);
            // the choir colours
            private static readonly Color ChoirCore = new Color(0.86f, 0.95f, 0.84f);
            private static readonly Color ChoirHalo = new Color(0.42f, 0.6f, 0.44f);
            /// <summary>
            /// Read only when the array is first built. A later change to Count doesn't resize it.
            /// </summary>
            public int Count = 16;
            public Texture Tex;
            private TreeWindow.JewelDots.Dot[] dots;
            private System.Random rnd;
            public override Texture mainTexture
            {
                get
                {
                    return Tex != null ? Tex : base.mainTexture;
                }
            }
            
            // A dot lifting out of sight, holding near home a few seconds, and going -
            // replaced in place rather than removed, so the count stays fixed.
            private class Dot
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
            
            /// <summary>
            /// Gives a dot a new home, lifetime and wobble from the shared rnd. On the first pass,
            /// Born is set back by a random part of the life, so the starting dots are spread
            /// across their cycles instead of all rising together.
            /// </summary>
            private void Spawn(TreeWindow.JewelDots.Dot d, float now, bool first)
            {
                float a = (float)rnd.NextDouble() * 6.2832f;
                // on ring areas the dots live on the band only
                float band = Inner > 0f ? Mathf.Sqrt(Mathf.Lerp(Inner * Inner, 0.9f * 0.9f * R * R, (float)rnd.NextDouble())) : Mathf.Sqrt((float)rnd.NextDouble()) * 0.9f * R;
                // Taking the square root of a uniform value spreads homes evenly by area. For
                // example, a ring with R 100, Inner 40 and a draw of 0.5 gives sqrt(lerp(1600,
                // 8100, 0.5)), about 69.6.
                d.Home = C + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * band;
                d.Life = 4.5f + 3f * (float)rnd.NextDouble();
                d.Born = first ? now - (float)rnd.NextDouble() * d.Life : now;
                d.Phase = (float)rnd.NextDouble() * 6.2832f;
                d.W1 = TreeWindow.FlashRest + 0.3f * (float)rnd.NextDouble();
                d.W2 = 0.5f + TreeWindow.FlashRest * (float)rnd.NextDouble();
                // Wobble sizes are 1.5 to 3.5 percent of R on each axis, so the motion scales with
                // the area.
                d.A1 = (0.015f + 0.02f * (float)rnd.NextDouble()) * R;
                d.A2 = (0.015f + 0.02f * (float)rnd.NextDouble()) * R;
            }
            
            /// <summary>
            /// Traces a small Lissajous path around home. With different rates on x and y, the path
            /// doesn't close on a short loop.
            /// </summary>
            private Vector2 At(TreeWindow.JewelDots.Dot d, float age)
            {
                return d.Home + new Vector2(d.A1 * Mathf.Sin(d.W1 * age + d.Phase), d.A2 * Mathf.Sin(d.W2 * age + d.Phase * 1.7f));
            }
            
            protected override void OnPopulateMesh(VertexHelper vh)
            {
                vh.Clear();
                if (Fade <= 0.002f || R <= 0f) {
                    return;
                }
                if (dots == null) {
                    // Built on the first populate, because Seed, C and R aren't known earlier. The
                    // seed is mixed with a fixed value so the dots don't follow the same random
                    // sequence as the fog lobes for the same Seed.
                    rnd = new System.Random(Seed ^ 6240089);
                    dots = new TreeWindow.JewelDots.Dot[Count];
                    for (int i = 0; i < Count; i++) {
                        dots[i] = new TreeWindow.JewelDots.Dot();
                        Spawn(dots[i], Time, true);
                    }
                }
                float meshScale = 1f / Mathf.Max(0.02f, this.Zoom);
                // Calm shows at most four dots, all frozen at the middle of their hold where the
                // envelope is 1, and none is ever respawned.
                int shown = this.Calm ? Mathf.Min(4, dots.Length) : dots.Length;
                for (int i2 = 0; i2 < shown; i2++) {
                    TreeWindow.JewelDots.Dot d = dots[i2];
                    float age = Time - d.Born;
                    if (!this.Calm && age > d.Life) {
                        // A spent dot is re-rolled in place, so the array never shrinks or grows.
                        // rnd only advances while the mesh is being rebuilt.
                        Spawn(d, Time, false);
                        age = 0f;
                    }
                    if (this.Calm) {
                        // the middle of its hold, motionless
                        age = d.Life * 0.5f;
                    }
                    // lift in, hold, drop once
                    float envelope = Mathf.Sin(3.1415927f * Mathf.Clamp01(age / d.Life));
                    // The squared sine lifts in and drops out smoothly. For example, at a quarter
                    // of its life sin(π/4) squared is 0.5. A gentle flicker, Body and the area
                    // mask at its home then scale it, and anything at or below 0.004 is skipped.
                    float hold = envelope * envelope * (0.5f + 0.16f * Mathf.Sin(1.9f * Time + d.Phase)) * Body * Mask(d.Home);
                    if (hold <= 0.004f) {
                        continue;
                    }
                    Vector2 at = At(d, age);
                    if (!this.Calm) {
                        // The trail samples positions 0.11 to 0.44 units of age back, oldest
                        // first, so newer quads draw over older ones. Each step back is 15 percent
                        // smaller and 22 percent fainter.
                        for (int k = 4; k >= 1; k--) {
                            Vector2 trail = At(d, age - (float)k * 0.11f);
                            float flash = TreeWindow.MaxZoom * meshScale * (1f - (float)k * 0.15f);
                            Color tc = Choir ? new Color(ChoirHalo.r, ChoirHalo.g, ChoirHalo.b, hold * TreeWindow.FlashRest * (1f - (float)k * 0.22f)) : new Color(Halo.r, Halo.g, Halo.b, hold * TreeWindow.FlashRest * (1f - (float)k * 0.22f));
                            Quad(vh, trail, flash, tc);
                        }
                    }
                    Color hc = Choir ? ChoirHalo : Halo;
                    Color cc = Choir ? ChoirCore : Core;
                    // Halo and core sizes are divided by zoom like the ring's, so dots keep their
                    // on-screen size. The core's alpha is capped at 1.
                    Quad(vh, at, 10f * meshScale, new Color(hc.r, hc.g, hc.b, hold * TreeWindow.PlaqueMinScale));
                    Quad(vh, at, 2.6f * meshScale, new Color(cc.r, cc.g, cc.b, Mathf.Min(1f, hold * 1.6f)));
                }
            }
            
            /// <summary>
            /// An axis-aligned square of the given side centred on c, with the full 0 to 1 texture
            /// range.
            /// </summary>
            private static void Quad(VertexHelper vh, Vector2 c, float side, Color col)
            {
                float h = side * 0.5f;
                int i0 = vh.currentVertCount;
                vh.AddVert(c + new Vector2(-h, -h), col, new Vector2(0f, 0f));
                vh.AddVert(c + new Vector2(-h, h), col, new Vector2(0f, 1f));
                vh.AddVert(c + new Vector2(h, h), col, new Vector2(1f, 1f));
                vh.AddVert(c + new Vector2(h, -h), col, new Vector2(1f, 0f));
                vh.AddTriangle(i0, i0 + 1, i0 + 2);
                vh.AddTriangle(i0, i0 + 2, i0 + 3);
            }
        }
        
        // A glow graphic drawn over the links; it never takes raycasts.
        public partial class JewelLinkGlow : MaskableGraphic
        {
            public List<ValueTuple<Vector2, float, float>> Circles;
            public List<LinkView> Links;
            protected override void Awake()
            {
                base.Awake();
                // Like the zone layers, it turns raycasting off so the glow never blocks clicks on
                // the links or nodes below.
                this.raycastTarget = false;
            }
        }
    }
}
