/*
 * Tracks which class theme applies and derives its colours. Poll picks the previewed class, or
 * else the local player's chosen class, and drops it if it has neither frames nor a link palette.
 * Version rises only when the key or ClassTrees.Version changes. The colour helpers fall back to
 * TreeStyle defaults, or return their input, when no theme is set. LinkAtlas recolours a bundled
 * atlas on demand, and Poll discards that atlas on every change.
 */
using UnityEngine;

namespace PassiveTree.UI;

/// <summary>The viewed class's theme, polled once per UI refresh: the panels' link textures, class
/// badge and tints derive from the <see cref="ClassTrees.Def"/>. A class without frames or a link
/// palette has no theme.</summary>
public static class ClassTheme
{
  // The previewed class, else the local player's chosen class, else no theme.
  // The version bumps whenever the theme changes, so holders re-skin lazily.
  public static int Version { get; private set; }
  private static string key;
  private static ClassTrees.Def def;
  private static int defsVersion = -1;
  private static Texture2D atlas;   // the link-state atlas recoloured to the current theme

  public static bool Active => def != null;
  public static string Frames => def?.Frames;

  public static void Poll()
  {
    string view = Subclasses.Preview;
    ClassTrees.Def d = view != null ? ClassTrees.Of(view) : null;
    if (d == null)
      d = ClassTrees.Of(ClassTrees.Chosen(Player.m_localPlayer));
    // A def with frames but no LinkLit still counts as a theme; its Lit then falls back to
    // TreeStyle.LinkOn.
    if (d != null && string.IsNullOrEmpty(d.Frames) && d.LinkLit == null)
      d = null;
    string k = d?.Key;
    // Checking ClassTrees.Version as well re-skins when the definitions change while the same key
    // stays selected.
    if (k == key && ClassTrees.Version == defsVersion) return;   // no change: the common case every poll
    key = k;
    def = d;
    defsVersion = ClassTrees.Version;
    ++Version;
    if (atlas != null)   // drop the last theme's recoloured atlas
    {
      Object.Destroy(atlas);
      atlas = null;
    }
  }

  private static Color Lit => def?.LinkLit ?? TreeStyle.LinkOn;
  private static Color Dim => def?.LinkDim ?? TreeStyle.LinkOff;
  public static string Key => def?.Key;
  public static Color LitColor => Lit;            // the resolved palette, for consumers that derive their own tints
  public static Color DimColor => Dim;

  /// <summary>The glow colour of a taken link: LinkGlowTaken by default, or, with a theme link
  /// palette, the lit colour at 1.35 times LinkGlowTaken's alpha.</summary>
  public static Color GlowTaken
  {
    get
    {
      if (def?.LinkLit == null) return TreeStyle.LinkGlowTaken;
      Color c = Lit;
      return new Color(c.r, c.g, c.b, TreeStyle.LinkGlowTaken.a * 1.35f);
    }
  }

  // The lit colour's hue at full brightness.
  private static Color Hue
  {
    get
    {
      Color c = Lit;
      // Example: lit (0.8, 0.4, 0.2) becomes (1, 0.5, 0.25); the 0.01 floor stops black from
      // dividing by zero.
      float mx = Mathf.Max(0.01f, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
      return new Color(c.r / mx, c.g / mx, c.b / mx, 1f);
    }
  }

  /// <summary>A texture tint in the palette: white shifted a third of the way toward the hue,
  /// with the caller's alpha; no theme, plain white with that alpha.</summary>
  public static Color TextureTint(float alpha)
  {
    if (def == null) return new Color(1f, 1f, 1f, alpha);
    // With that hue, the tint is (1, 0.825, 0.74).
    Color hue = Color.Lerp(Color.white, Hue, 0.35f);   // keep details readable: only part of the hue
    hue.a = alpha;
    return hue;
  }

  /// <summary>A deep fill colour moved 52.5% toward the theme hue at the colour's own brightness,
  /// alpha kept; no theme, the caller's own colour.</summary>
  public static Color DeepTint(Color deep)
  {
    if (def == null) return deep;
    Color hue = Hue;
    float mx   = Mathf.Max(deep.r, Mathf.Max(deep.g, deep.b));
    // Example: deep (0.2, 0.2, 0.4) with hue (1, 0.5, 0.25) targets (0.4, 0.2, 0.1) and lands at
    // about (0.305, 0.2, 0.243).
    Color deepened = Color.Lerp(deep, new Color(hue.r * mx, hue.g * mx, hue.b * mx, deep.a), 0.525f);
    deepened.a = deep.a;
    return deepened;
  }

  /// <summary>The current class's start mark; null without a theme.</summary>
  public static Sprite StartBadge => def == null ? null : UiKit.StartMarkOf(def.Frames);

  /// <summary>A colour's brightness under the palette hue, alpha untouched; without a link palette, the colour itself.</summary>
  public static Color Tint(Color c)
  {
    // Unlike TextureTint and DeepTint, this checks LinkLit, so a theme that has only frames leaves
    // colours unchanged.
    if (def?.LinkLit == null) return c;
    Color hue = Hue;
    float v = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
    return new Color(hue.r * v, hue.g * v, hue.b * v, c.a);
  }

  /// <summary>The per-link STATE atlas, built read-write from the bundled master and split into three
  /// panels across its width: each pixel's brightness is recoloured to the lit hue, blended 80% (A),
  /// 85% (B) or fully (C); panel C's brightest pixels are additionally raised toward white.
  /// No theme: the default link body atlas.</summary>
  public static Texture2D LinkAtlas
  {
    get
    {
      if (def == null) return UiKit.LinkBodyAtlas;
      if (atlas != null) return atlas;
      // Built once per theme and kept until Poll destroys it; if loading fails, every get tries
      // again and returns the default atlas.
      atlas = UiKit.LoadStripReadable("PassiveTree.polish.link-state-atlas.png");
      if (atlas == null) return UiKit.LinkBodyAtlas;
      int W = atlas.width, H = atlas.height;
      Color[] px = atlas.GetPixels();
      Color lit = Lit;
      float mx = Mathf.Max(0.01f, Mathf.Max(lit.r, Mathf.Max(lit.g, lit.b)));
      Color hueLit = new Color(lit.r / mx, lit.g / mx, lit.b / mx);
      for (int x = 0; x < W; x++)
      {
        // Example: with W = 300, columns 0..99 are panel 0, 100..199 are panel 1 and 200..299 are
        // panel 2.
        int panel = Mathf.Clamp(x * 3 / W, 0, 2);
        Color hue = hueLit;
        float mix = panel == 2 ? 1.0f : panel == 1 ? 0.85f : 0.8f;
        for (int y = 0; y < H; y++)
        {
          Color c = px[y * W + x];
          float v = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
          Color t = new Color(hue.r * v, hue.g * v, hue.b * v, c.a);
          if (panel == 2)
          {
            // Panel C only: the brightest pixels are raised toward white (0.55·v^5).
            float e = Mathf.Pow(v, 5.0f) * 0.55f;
            t = Color.Lerp(t, new Color(1f, 1f, 1f, c.a), e);
          }
          // mix keeps 20% (A), 15% (B) or none (C) of the original colour; alpha stays the
          // source's, since t copies c.a.
          px[y * W + x] = Color.Lerp(c, t, mix);
        }
      }
      atlas.SetPixels(px);
      atlas.Apply(false, false);
      return atlas;
    }
  }
}
