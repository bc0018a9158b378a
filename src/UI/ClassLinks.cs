/*
 * Bakes and animates the striped texture for class link ribbons, and builds the ribbon geometry.
 * Texture fills a 256×192 atlas with three 64-row bands (spoke, branch, path) by calling Draw once
 * per pixel, and keeps the result under a key made of the style and both colours. Draw stacks
 * Gaussian layers through Over for each style. Ribbon turns a polyline into quads whose U is arc
 * length and whose V covers one band, so the atlas repeats along the link. Every ribbon uses the
 * one Mat, and Tick scrolls that material's texture offset so the pattern flows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// <summary>Animated link connections. Each style is one UV texture tiled along the offset link
/// (TileLen wide) in three widths: hub spokes, branch links and the per-class path into the tree.
/// Closed form, unrolled at one point: y = a·sin(360·x/p + ph) has
/// slope = a·360/p·cos(360·x/p + ph) and unit normal (−slope, 1)/√(1+slope²).</summary>
public static class ClassLinks
{
  public enum Style
  {
    None,
    Weave,
    Runes,
    Molten,
    Honey,
    Souls
  }

  // The style per class key; the lit and dim colours come from the caller.
  public static Style Of(string key) => key switch
  {
    "asc-seeress" => Style.Weave,
    "asc-gatesguard" => Style.Runes,
    "asc-forge-master" => Style.Molten,
    "asc-mead-reaver" => Style.Honey,
    "asc-soulkeeper" => Style.Souls,
    _ => Style.None
  };

  /// <summary>
  /// U advances by 1 every 40 m of link, so the pattern periods below divide 40 (13.333 = 40/3, 8 =
  /// 40/5, 20 = 40/2). That way the pattern joins without a seam at each tile edge.
  /// </summary>
  public const float TileLen = 40f;       // UV length tiled along the link

  // Three widths: hub spokes, the branch off the hub, and the path into the tree.
  private const int TW = 256, BH = 64;    // 40 m of link per texture tile
  private const int TH = 192;             // 3 bands of 64 rows
  private const int Pad = 3;              // transparent rows between bands: bilinear taps never mix glyphs

  /// <summary>
  /// Indexed by band, so Ribbon and Paint need band to be 0, 1 or 2; Paint also scales each band's
  /// painted rows to this width in metres.
  /// </summary>
  public static readonly float[] Widths = { 4f, 6f, 10f }; // hub, branch, path

  // Band-local V range, inset by Pad on both sides.
  public static float V0(int band) => (band * BH + Pad) / (float)TH;
  /// <summary>
  /// Example: band 1 spans V 67/192 to 125/192, which covers exactly the painted rows 67..124.
  /// </summary>
  public static float V1(int band) => ((band + 1) * BH - Pad) / (float)TH;

  // One shared material for every ribbon; the flow comes from its texture offset.
  public static Material Mat
  {
    get
    {
      if (mat == null) mat = new Material(Graphic.defaultGraphicMaterial) { name = "PT_ClassLinkFlow" };
      return mat;
    }
  }
  private static Material mat;

  // Flow speed per style.
  private static float Speed(Style s) => s switch
  {
    Style.Souls => 0.18f,
    Style.Honey => 0.12f,
    Style.Molten => 0.16f,
    Style.Weave => 0.30f,
    _ => 0.08f
  };

  /// <summary>
  /// One offset drives the shared material, so every ribbon scrolls at the speed of the last style
  /// passed in. Example: Weave at t = 5 gives Repeat(1.5, 1) = 0.5 and an offset of −0.5, so the
  /// pattern moves toward higher U, from each link's start toward its end. Nothing happens before
  /// Mat has been read once.
  /// </summary>
  public static void Tick(Style s, float t)
  {
    if (mat == null) return;
    // With reduced motion on, the offset is held at zero; a missing setting counts as off.
    bool still = Plugin.ReducedMotion != null && Plugin.ReducedMotion.Value;
    mat.mainTextureOffset = new Vector2(still ? 0f : -Mathf.Repeat(t * Speed(s), 1f), 0f);
  }

  /// <summary>
  /// Only one baked atlas exists at a time; texFor holds the key it was built for.
  /// </summary>
  private static Texture2D tex;
  private static string texFor;
  private const float TwoPi = 6.2831855f;

  // One ribbon: a quad strip of constant width along the polyline, U measured as arc length
  // from the link start divided by TileLen, V band-local.
  private static readonly List<Vector2> nor = new List<Vector2>();   // per-vertex band normals (reused buffer)

  /// <summary>
  /// Appends to vh without clearing it, so many links can share one mesh; fewer than two points
  /// adds nothing. Each segment gets four vertices of its own, but neighbouring quads still meet
  /// because both use the same mitered normal at the shared point.
  /// </summary>
  public static void Ribbon(VertexHelper vh, Vector2[] p, int band, Color c)
  {
    int n = p.Length;
    if (n < 2) return;
    nor.Clear();
    // Per-vertex normals MITERED between the adjacent segments: per-quad normals open a
    // visible notch at every kink. The miter is bounded (<= 1/0.4 widening at sharp kinks).
    for (int j = 0; j < n; j++)
    {
      // An end point has only one segment next to it, so d0 and d1 both fall back to that segment
      // and the normal there is its plain perpendicular.
      Vector2 d0 = j > 0 ? (p[j] - p[j - 1]).normalized : (p[1] - p[0]).normalized;
      Vector2 d1 = j < n - 1 ? (p[j + 1] - p[j]).normalized : d0;
      Vector2 t = d0 + d1;
      if (t.sqrMagnitude < 1e-6f) t = d0;   // opposite segments: keep the plain normal
      t.Normalize();
      Vector2 m = new Vector2(-t.y, t.x);
      // Dividing by the cosine between the miter and the incoming segment's normal keeps the width
      // constant across the joint. Example: a 90° turn from (1,0) to (0,1) gives t ≈ (0.707,
      // 0.707), m ≈ (−0.707, 0.707) and a dot of 0.707, so the offset grows to about 1.41. The 0.4
      // floor limits it to 2.5.
      nor.Add(m / Mathf.Max(0.4f, Vector2.Dot(m, new Vector2(-d0.y, d0.x))));
    }
    float half = Widths[band] * 0.5f, v0 = V0(band), v1 = V1(band);
    // u is measured from the link's own start and the texture tiles TileLen metres per U.
    float u = 0f;
    for (int j = 0; j + 1 < n; j++)
    {
      // Example: a 20 m segment advances U by 0.5, so the tile repeats every 40 m however the link
      // bends.
      float u2 = u + (p[j + 1] - p[j]).magnitude / TileLen;
      int s = vh.currentVertCount;
      // The side at minus the left-hand normal takes V0 and the side at plus takes V1, so the
      // band's rows run across the link from one side to the other.
      vh.AddVert(p[j] - nor[j] * half, c, new Vector2(u, v0));             // inner
      vh.AddVert(p[j] + nor[j] * half, c, new Vector2(u, v1));             // outer
      vh.AddVert(p[j + 1] + nor[j + 1] * half, c, new Vector2(u2, v1));
      vh.AddVert(p[j + 1] - nor[j + 1] * half, c, new Vector2(u2, v0));
      vh.AddTriangle(s, s + 1, s + 2);
      vh.AddTriangle(s, s + 2, s + 3);
      u = u2;
    }
  }

  // The atlas of all three bands for one style and its lit/dim colours, cached until that key changes.
  public static Texture2D Texture(Style s, Color lit, Color dim)
  {
    // ToHtmlStringRGB drops alpha, so colours that differ only in alpha share one atlas; any
    // change of style or RGB rebuilds it.
    string key = s.ToString() + ColorUtility.ToHtmlStringRGB(lit) + ColorUtility.ToHtmlStringRGB(dim);
    if (tex != null && texFor == key) return tex;
    // Alternating between two styles or palettes destroys the atlas and bakes it again on every
    // switch.
    if (tex != null) UnityEngine.Object.Destroy(tex);
    Color[] buf = new Color[TW * TH]; // default (0,0,0,0)
    for (int b = 0; b < 3; b++) Paint(buf, b, s, lit, dim);
    tex = new Texture2D(TW, TH, TextureFormat.RGBA32, true)
    {
      name = "PT_ClassLinks_" + s,
      filterMode = FilterMode.Trilinear,
      anisoLevel = 4
    };
    tex.wrapModeU = TextureWrapMode.Repeat;   // tiles along the link
    tex.wrapModeV = TextureWrapMode.Clamp;    // never cross into another band
    tex.SetPixels(buf);
    // Rebuilds the mip chain that trilinear filtering samples, and keeps the pixels readable.
    tex.Apply(true, false);
    texFor = key;
    return tex;
  }

  // Paints one band's rows; fully transparent pixels keep the lit colour so filtering does not darken edges.
  private static void Paint(Color[] buf, int band, Style s, Color lit, Color dim)
  {
    float width = Widths[band];
    // Only rows Pad..BH−Pad−1 are painted; the padding rows keep the buffer's transparent default.
    for (int y = Pad; y < BH - Pad; y++)
      for (int x = 0; x < TW; x++)
      {
        float ux = (x + 0.5f) / TW * TileLen;              // tile-local metres along the link
        // Example: row 3 gives lv ≈ −0.491 and row 60 gives ≈ +0.491, so on band 2 (width 10) v
        // runs about ±4.91 m.
        float lv = (y + 0.5f - Pad) / (BH - 2 * Pad) - 0.5f; // -0.5 inner .. +0.5 outer
        float v = lv * width;                              // perpendicular metres
        Color c = new Color(0f, 0f, 0f, 0f);
        Draw(s, band, ux, v, lit, dim, ref c);
        // Over leaves the colour premultiplied by alpha, and dividing by c.a turns it back into
        // straight colour. Pixels with almost no alpha are stored as lit at alpha 0 instead of
        // dividing by nearly nothing.
        buf[(band * BH + y) * TW + x] = c.a > 1e-4f
          ? new Color(c.r / c.a, c.g / c.a, c.b / c.a, Mathf.Clamp01(c.a))
          : new Color(lit.r, lit.g, lit.b, 0f);
      }
  }

  private delegate void Pixel(float x, float y, ref Color c);

  // "Over" blend of one layer into the accumulator.
  private static void Over(ref Color c, Color col, float a)
  {
    // Starting from (0,0,0,0), one layer leaves (col·a, a), which is premultiplied; each later
    // layer scales what lies below by 1 − a. Alpha is clamped to 0..1, and zero alpha changes
    // nothing.
    a = Mathf.Clamp01(a);
    if (a <= 0f) return;
    c.r = col.r * a + c.r * (1f - a);
    c.g = col.g * a + c.g * (1f - a);
    c.b = col.b * a + c.b * (1f - a);
    c.a = a + c.a * (1f - a);
  }
  /// <summary>
  /// Gaussian falloff: 1 at d = 0, about 0.61 at d = s and 0.14 at 2s, so s sets a stroke's
  /// softness in metres.
  /// </summary>
  private static float G(float d, float s) => Mathf.Exp(-d * d / (2f * s * s));
  private static float Wave(float x, float period, float phase = 0f) => Mathf.Sin(TwoPi * x / period + phase);

  // Perpendicular distance to a sine path, derived in the comment at the top.
  private static float ToSine(float x, float y, float a, float p, float ph)
  {
    float w = a * Mathf.Sin(TwoPi * x / p + ph);
    float slope = a * (TwoPi / p) * Mathf.Cos(TwoPi * x / p + ph);
    // Uses the first-order distance: the vertical gap is scaled by 1/√(1+slope²). Example: with a
    // = 2.4 and p = 20 the slope reaches about 0.754 at the crossings, where a gap counts as about
    // 0.80 of its height.
    return Mathf.Abs(y - w) / Mathf.Sqrt(1f + slope * slope);
  }

  private static float Seg(Vector2 p, Vector2 a, Vector2 b)
  {
    Vector2 ab = b - a;
    // t is the projection clamped to the segment, so points beyond either end measure to that end
    // point. The 1e-5 floor stops a zero-length stroke from dividing by zero.
    float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-5f, ab.sqrMagnitude));
    return (p - (a + ab * t)).magnitude;                   // metres from the stroke
  }

  // Distance to the nearest multiple of the period (keeps the tile continuous).
  private static float Periodic(float x, float period)
  {
    float m = Mathf.Repeat(x, period);
    // Example: with period 10 and x = 27, m is 7 and the result is 3, the distance to 30.
    return Mathf.Min(m, period - m);
  }

  // --- The rune palette ---
  private static readonly Vector2[][] Glyphs =
  {
    // each glyph is a run of pen-down segments (a,b pairs), authored in unit square then scaled by the caller
    new[] { new Vector2(-.2f,-.5f), new Vector2(-.2f,.5f), new Vector2(-.2f,.5f), new Vector2(.3f,.25f), new Vector2(-.2f,.1f), new Vector2(.3f,-.15f) }, // ᚱ raido
    new[] { new Vector2(-.25f,-.5f), new Vector2(-.25f,.5f), new Vector2(-.25f,.5f), new Vector2(.25f,.25f), new Vector2(.25f,.25f), new Vector2(-.25f,0), new Vector2(-.25f,0), new Vector2(.3f,-.5f) }, // ᛜ ing
    new[] { new Vector2(0,-.5f), new Vector2(0,.5f), new Vector2(0,.05f), new Vector2(-.35f,.45f), new Vector2(0,.05f), new Vector2(.35f,.45f) }, // ᛉ algiz
    new[] { new Vector2(0,-.5f), new Vector2(0,.5f), new Vector2(0,.5f), new Vector2(-.35f,.15f), new Vector2(0,.5f), new Vector2(.35f,.15f) }, // ᛏ tiwaz
    new[] { new Vector2(-.1f,-.5f), new Vector2(-.1f,.5f), new Vector2(-.35f,.2f), new Vector2(.15f,-.2f) },             // ᛁ isa
    new[] { new Vector2(0,.5f), new Vector2(.3f,.15f), new Vector2(.3f,.15f), new Vector2(0,-.15f), new Vector2(0,-.15f), new Vector2(-.3f,.15f), new Vector2(-.3f,.15f), new Vector2(0,.5f), new Vector2(0,-.15f), new Vector2(-.3f,-.5f), new Vector2(0,-.15f), new Vector2(.3f,-.5f) }, // ᛈ perth
  };

  // How far is this point from the nearest stroke of glyph g?
  private static float ToGlyph(Vector2 p, int g)
  {
    // Strokes are read as consecutive a,b pairs. The starting value 9 is farther than any point in
    // Draw's 0.8 box can lie from a stroke.
    Vector2[] strokes = Glyphs[g % Glyphs.Length];
    float best = 9f;
    for (int i = 0; i + 1 < strokes.Length; i += 2)
      best = Mathf.Min(best, Seg(p, strokes[i], strokes[i + 1]));
    return best;
  }

  // One pixel of one band.
  //   band 0 (hub spoke, w=4): a plain seam, the same for every style.
  //   band 1 (w=6): the style's narrow form.
  //   band 2 (w=10): the style's wide form.
  private static void Draw(Style s, int band, float x, float y, Color lit, Color dim, ref Color c)
  {
    Color wash = Color.white;
    Color hl = Color.Lerp(dim, lit, 0.35f);

    // Band 0 is the same soft seam for every style, using hl (35% of the way from dim to lit);
    // Molten alone uses a grey pulled 40% toward dim.
    if (band == 0) { Over(ref c, s == Style.Molten ? Color.Lerp(dim, new Color(0.35f, 0.3f, 0.3f), 0.4f) : hl, 0.62f * G(y, 0.32f)); return; }  // flame spoke: a coal-grey seam
    bool wide = band == 2;

    switch (s)
    {
      // Two crossing sine threads, violet and gold, over a gold backcloth with bright crossings
      // every quarter tile; the narrow band is a single thread over a dim backcloth.
      case Style.Weave:
      {
        Color vio = Color.Lerp(lit, new Color(1f, 0.55f, 0.85f), 0.65f);
        if (!wide)
        {
          Over(ref c, hl, 0.30f * G(y, 0.22f));
          float wy = ToSine(x, y, 0.9f, 20f, 0f);
          Over(ref c, Color.Lerp(lit, vio, 0.3f), 0.8f * G(wy, 0.26f));
          break;
        }
        float d1 = ToSine(x, y, 2.4f, 20f, 0f);
        // Phases 0 and π make the two threads mirror images, so they cross on the centreline every
        // 10 m.
        float d2 = ToSine(x, y, 2.4f, 20f, Mathf.PI);
        Over(ref c, lit, 0.28f * G(y, 1.6f));                                                    // gold backcloth
        Over(ref c, vio, 0.35f * G(d1, 1.0f));                                                   // violet weft below
        Over(ref c, lit, 0.35f * G(d2, 1.0f));                                                   // gold strand above
        Over(ref c, Color.Lerp(vio, wash, 0.25f), 0.95f * G(d1, 0.32f));                         // bright violet thread
        Over(ref c, Color.Lerp(lit, wash, 0.25f), 0.95f * G(d2, 0.32f));                         // bright gold thread
        Over(ref c, Color.Lerp(lit, wash, 0.6f), 0.75f * G(y, 0.30f));                           // warm centreline
        // TileLen/4 = 10 puts the highlights at 0, 10, 20 and 30 m, exactly where the threads
        // cross.
        float tp = Periodic(x, TileLen / 4f);                                                    // bright gold crossings
        Over(ref c, wash, 0.9f * G(tp, 0.6f) * G(y, 0.7f));
        return;
      }

      // RUNIC STAVE: two rails with a rune every 13.3 m (wide) or 20 m (narrow).
      case Style.Runes:
      {
        // Double stave: two rails flanking, and on the wide band a bright inner rail and thread.
        float off = wide ? 1.9f : 1.0f, w = wide ? 0.26f : 0.20f;
        // Taking the larger of the two Gaussians draws both rails without doubling brightness
        // where they overlap.
        Over(ref c, lit, (wide ? 0.85f : 0.55f) * Mathf.Max(G(y - off, w), G(y + off, w)));
        if (wide)
        {
          Over(ref c, lit, 0.35f * G(y, 1.0f));                           // inner rail
          Over(ref c, Color.Lerp(lit, wash, 0.5f), 0.45f * G(y, 0.3f));  // bright thread between the flanks
        }
        float rPlot = wide ? 13.333f : 20f;                               // rune spacing
        // gi counts runes inside the tile: 0..2 on the wide band and 0..1 on the narrow. So the
        // wide band draws glyphs 1, 3 and 5, and the narrow band draws glyphs 0 and 2.
        int gi = Mathf.FloorToInt(x / rPlot);
        // r is the offset from the rune's centre; dividing by sc maps the glyph's unit square onto
        // 2.8 m (wide) or 1.5 m (narrow), and multiplying the distance by sc turns it back into
        // metres.
        float r = Mathf.Repeat(x, rPlot) - rPlot * 0.5f, sc = wide ? 2.8f : 1.5f;
        Vector2 gp = new Vector2(r / sc, y / sc);
        if (Mathf.Abs(gp.x) < 0.8f && Mathf.Abs(gp.y) < 0.8f)
        {
          float d = ToGlyph(gp, gi * 2 + (wide ? 1 : 0)) * sc;
          if (wide)                                                    // charcoal underlay and a soft halo behind the glyph
          {
            Over(ref c, new Color(0.02f, 0.05f, 0.08f), 0.70f * G(d, 0.45f));
            Over(ref c, lit, 0.5f * G(d, 0.5f));
          }
          Over(ref c, wide ? Color.Lerp(lit, wash, 0.6f) : lit, (wide ? 1f : 0.55f) * G(d, wide ? 0.16f : 0.13f));  // wide glyphs near white
        }
        break;
      }

      // FURNACE VEINS: the wide band is a dark crust under a lava channel whose heat rises and
      // falls along the tile, with a white-hot core and four hot pools. The narrow band is an
      // iron bed with a pulsing molten seam.
      case Style.Molten:
      {
        if (!wide)
        {
          // Period 6.6667 gives six pulses per tile, and squaring the half-wave keeps mt between
          // 0.35 and 1.
          float mt = 0.35f + 0.65f * Mathf.Pow(0.5f + 0.5f * Wave(x, 6.6667f, 0f), 2f);  // glowing cracks
          Over(ref c, Color.Lerp(dim, lit, 0.5f), 0.55f * G(y, 0.42f));                    // iron bulk
          Over(ref c, Color.Lerp(lit, new Color(1f, 0.85f, 0.5f), 0.3f), 0.85f * mt * G(y, 0.26f));
          break;
        }
        // The weights sum to 0.5, so heat stays within 0..1 and repeats seamlessly; it sets the
        // core's colour, its spread (0.36 to 0.54 m) and the white-hot layer.
        float heat = 0.5f + 0.25f * Wave(x, 13.333f, 0f) + 0.15f * Wave(x, 8f, 1.3f) + 0.1f * Wave(x, 5f, 2.1f); // molten bed
        Over(ref c, new Color(0.18f, 0.07f, 0.04f), 0.8f * G(y, 1.45f));                         // solidified crust
        Over(ref c, lit, 0.85f * G(y, 0.85f));                                                   // channel flow
        Over(ref c, Color.Lerp(lit, new Color(1f, 0.92f, 0.6f), heat), 0.95f * G(y, 0.45f * (0.8f + 0.4f * heat)));  // bright lava core
        Over(ref c, Color.Lerp(new Color(1f, 0.95f, 0.75f), wash, heat), 0.6f * heat * G(y, 0.18f));  // white-hot in the hottest belts
        for (int i = 0; i < 4; i++)                                                              // hot pools
        {
          // Pools sit about 10 m apart with a fixed sine jitter, and amp alternates them above and
          // below the centre at 1.6 to 2.5 m.
          float off = 4f + i * 10f + 3.1f * Mathf.Sin(i * 7.3f), amp = (i % 2 == 0 ? 1f : -1f) * (1.6f + 0.9f * Mathf.Abs(Mathf.Sin(i * 3.7f)));
          // Wrapping by TileLen continues a pool that lies near a tile edge onto the other side,
          // so it is not cut off.
          float dx = Periodic(x - off, TileLen), d = Mathf.Sqrt(dx * dx + (y - amp) * (y - amp));
          Over(ref c, new Color(1f, 0.8f, 0.4f), 0.9f * G(d, 0.22f));
        }
        return;
      }

      // Souls: the wide band is a swelling, gently swaying glow with three bright sparkles per
      // tile; the narrow band a thin core with a bright bead every 8 m.
      case Style.Souls:
      {
        Color lit2 = Color.Lerp(lit, wash, 0.5f);
        if (!wide)
        {
          Over(ref c, hl, 0.40f * G(y, 0.20f));
          float wx = Periodic(x, TileLen / 5f);
          float dw = Mathf.Sqrt(wx * wx + y * y);
          Over(ref c, lit, 0.55f * G(dw, 0.55f));
          Over(ref c, lit2, 0.9f * G(dw, 0.22f));
          break;
        }
        // Periods 40/3, 40/7 and 40/11 keep ar within 0..1 and seamless across tiles. The glow's
        // spread sr follows ar from 1.1 to 2.2 m.
        float ar = 0.5f + 0.25f * Wave(x, 13.333f, 0f) + 0.15f * Wave(x, 5.714f, 1.9f) + 0.1f * Wave(x, 3.636f, 0.6f);
        float sr = 1.1f + 1.1f * ar;
        // sy sways up to ±0.5 m; the outer layer follows 60% of it and the middle layer 25%, while
        // the core stays centred.
        float sy = 0.5f * Wave(x, 20f, 0.8f);
        Over(ref c, lit, 0.45f * G(y - sy * 0.6f, sr));
        Over(ref c, Color.Lerp(lit, lit2, 0.4f), 0.6f * G(y - sy * 0.25f, 0.55f));
        Over(ref c, Color.Lerp(lit2, wash, 0.4f), 0.85f * G(y, 0.20f));
        for (int i = 0; i < 3; i++)                                // three sparkles with tails
        {
          float off = 6f + i * 13.333f;
          // Scaling dx² by 0.35 stretches each sparkle about 1.7 times along the link, which draws
          // its tail.
          float dx = Periodic(x - off, TileLen), d = Mathf.Sqrt(dx * dx * 0.35f + y * y);
          Over(ref c, lit, 0.5f * G(d, 0.9f));
          Over(ref c, wash, 0.95f * G(d, 0.30f));
        }
        return;
      }

      // Honey: an amber bed whose edge follows a slow wave, a gold line along it and six bee
      // rings per tile; the narrow band a thin core with a gold bead every 10 m.
      case Style.Honey:
      {
        Color gold = new Color(1f, 0.93f, 0.7f);
        if (!wide)
        {
          Over(ref c, lit, 0.55f * G(y, 0.22f));
          float px = Periodic(x, TileLen / 4f);
          float d = Mathf.Sqrt(px * px * 0.5f + y * y);
          Over(ref c, Color.Lerp(lit, gold, 0.3f), 0.9f * G(d, 0.42f));
          break;
        }
        // cy swings between about 1.13 and 1.87 m; it is the half-width of the amber bed.
        float cy = 1.5f + 0.25f * Wave(x, 20f, 0f) + 0.12f * Wave(x, 8f, 0.7f);        // the slow edge wave
        // fill is 1 while |y| ≤ cy − 0.35 and falls to 0 at |y| = cy; it also gates the gold line
        // and the bees.
        float fill = Mathf.Clamp01((cy - Mathf.Abs(y)) / 0.35f);                        // bed coverage
        Over(ref c, Color.Lerp(lit, new Color(0.75f, 0.35f, 0.05f), 0.35f), 0.85f * fill);
        Over(ref c, lit, 0.3f * G(y, 2.2f));
        Over(ref c, Color.Lerp(lit, gold, 0.5f), 0.7f * G(y - cy * 0.45f, 0.22f) * fill);  // gold line along the wave
        for (int i = 0; i < 6; i++)                                                     // six bees, gold rings
        {
          float off = 3f + i * 6.67f + 2.3f * Mathf.Sin(i * 5.1f);
          float by = 0.9f * Mathf.Sin(i * 2.9f + 0.4f);
          // gg is each ring's radius, 0.28 to 0.46 m; G(d − gg) peaks on the ring, not at its
          // centre.
          float gg = 0.28f + 0.18f * Mathf.Abs(Mathf.Sin(i * 1.7f));
          float dx = Periodic(x - off, TileLen), d = Mathf.Sqrt(dx * dx + (y - by) * (y - by));
          Over(ref c, gold, 0.75f * G(d - gg, 0.09f) * fill);   // only inside the bed
        }
        break;
      }
    }
  }
}
