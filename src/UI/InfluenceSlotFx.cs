/*
 * Paints an animated influence effect behind inventory slots, and supplies inline icon tags for
 * TextMeshPro labels. Sync attaches one InfluenceSlotFx per slot, which builds its child graphics
 * once. For glass defs it then picks an atlas cell each LateUpdate from unscaled time; for other
 * defs it hands the def to two InfluenceLayer graphics. InfluenceFog keeps one shared Slot per
 * influence id, holding vertex lists in 0..1 space, and Touch redraws them at most once per frame
 * and 30 times a second while bumping a Version that each slot compares before marking its layers
 * dirty. InfluenceLayer then stretches those quads over its own rect when its mesh is rebuilt.
 */
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
  // Paints an item's influence behind its inventory slot:
  //   * fog styles   -> a fog layer and a spark layer (InfluenceLayer), plus an optional backdrop sprite
  //   * "glass" style -> one animated cell of the looking-glass atlas, no fog and no backdrop
  // The effect is parented under the slot, so it moves with the window and goes when the slot is cleared.
  internal sealed class InfluenceSlotFx : MonoBehaviour
  {
    // ---- the Looking Glass atlas: 16x10 cells of 128px on a 2048x1280 sheet, 160 frames over 8 s -------------------
    public const int GlassColumns = 16;
    public const int GlassRows = 10;
    public const int GlassFrames = 160;
    public const int GlassCell = 128;
    public const int GlassWidth = 2048;
    public const int GlassHeight = 1280;
    public const float GlassCycle = 8f;
    public const float GlassFps = 20f;
    /// <summary>
    /// Shared by every slot. glassTried makes the load a one-time attempt, so after a failure every
    /// later call returns null without reopening the resource.
    /// </summary>
    static Texture2D glassAtlas;
    static bool glassTried;

    // Backdrop sprites, loaded once per key.
    static readonly Dictionary<string, Sprite> backs = new Dictionary<string, Sprite>();
    /// <summary>
    /// Whatever LoadSprite returns, including null, is cached under the key, so each key is loaded
    /// at most once and a null result means no backdrop.
    /// </summary>
    static Sprite Back(string key)
    {
      if (backs.TryGetValue(key, out Sprite s)) return s;
      backs[key] = s = UiKit.LoadSprite("PassiveTree.influence." + key + ".png");
      return s;
    }

    /// <summary>
    /// Last atlas frame written into the glass uvRect. -1 matches no real frame, so the next
    /// LateUpdate always writes a rect; Set resets it whenever a new def is shown.
    /// </summary>
    int glassFrame = -1;

    /// <summary>
    /// Adds the component only when there is something to show. On a slot that already has one, a
    /// null def hides the effect rather than destroying it. The host is re-read on every call, but
    /// only Build uses it, so a host that changes later does not move an existing root.
    /// </summary>
    public static void Sync(InventoryElement element, ItemDrop.ItemData item)
    {
      if (element == null) return;
      // Only the FIRST influence on the item paints the slot.
      List<Influences.Def> placed = Influences.Of(item);
      Influences.Def d = placed.Count > 0 ? placed[0] : null;
      var fx = element.GetComponent<InfluenceSlotFx>();
      if (fx == null && d == null) return;
      if (fx == null) fx = element.gameObject.AddComponent<InfluenceSlotFx>();
      fx.host = element.m_button != null && element.m_button.targetGraphic != null
        ? element.m_button.targetGraphic.transform : element.transform;
      fx.Set(d);
    }

    void Set(Influences.Def def)
    {
      // Build runs lazily on the first non-null def, so slots that never show an influence get no
      // children. Activating root before the same-def check means re-showing the def after a null
      // simply reactivates it without redoing any setup.
      if (def != null && root == null) Build();
      if (root != null) root.gameObject.SetActive(def != null);
      if (def == null || def == shown) return;
      shown = def;
      // Forces LateUpdate to write the uvRect even if the new def's first frame index equals the
      // old one.
      glassFrame = -1;
      bool glass = IsGlass(def);
      // The looking glass is the atlas alone: no fog layers, no backdrop.
      this.glass.enabled = glass;
      fog.enabled = top.enabled = !glass;
      if (glass)
      {
        back.sprite = null;
        back.enabled = false;
        this.glass.texture = GlassAtlas();
        this.glass.color = Color.white;
        // With no atlas the glass cell stays off, and since fog and backdrop are off too the slot
        // draws nothing, while Showing still reports the def because root is active.
        if (this.glass.texture == null) this.glass.enabled = false;
        return;
      }
      back.sprite = def.Background != null ? Back(def.Background) : null;
      back.enabled = back.sprite != null;
      // Ensure creates the shared Slot and its first frame before the layers ask for vertices or a
      // texture; the dirty calls make both layers pick up the new texture and mesh.
      InfluenceFog.Ensure(def);
      fog.Def = def; fog.Layer = 0;
      top.Def = def; top.Layer = 1;
      fog.SetMaterialDirty(); top.SetMaterialDirty();
      fog.SetVerticesDirty(); top.SetVerticesDirty();
    }

    // The id of the influence the slot currently shows, or null.
    public static string Showing(InventoryElement element)
    {
      var fx = element != null ? element.GetComponent<InfluenceSlotFx>() : null;
      // Requires root to be active, so a slot hidden by a null def reports null even though shown
      // still holds the last def.
      return fx != null && fx.shown != null && fx.root != null && fx.root.gameObject.activeSelf ? fx.shown.Id : null;
    }

    // The cell currently in use, as a UV rect into the atlas
    public static Rect? GlassRect(InventoryElement element)
    {
      var fx = element != null ? element.GetComponent<InfluenceSlotFx>() : null;
      // Reads only the RawImage's enabled flag, not whether root is active.
      return fx != null && fx.glass != null && fx.glass.enabled ? fx.glass.uvRect : (Rect?)null;
    }

    static bool IsGlass(Influences.Def d) { return d != null && d.Style == "glass"; }

    public static Texture2D GlassAtlas()
    {
      if (glassAtlas != null || glassTried) return glassAtlas;
      glassTried = true;
      using (Stream s = typeof(UiKit).Assembly.GetManifestResourceStream("PassiveTree.influence.looking-glass-slot-atlas.png"))
      {
        if (s == null) { Plugin.Log?.LogWarning("[Influence] looking-glass-slot-atlas.png missing - the glass cells stay plain"); return null; }
        var buf = new byte[s.Length]; s.Read(buf, 0, buf.Length);
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "PassiveTree.influence.looking-glass-slot-atlas.png" };
        if (!UiKit.LoadPng(tex, buf, false)) { Object.Destroy(tex); return null; }
        tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
        // The static field outlives scene loads, so the texture is kept alive across them too.
        Object.DontDestroyOnLoad(tex);
        return glassAtlas = tex;
      }
    }

    // The frame holds still under reduced motion.
    public static int GlassFrame(float unscaledTime)
    {
      // Example: at t = 19.37 s, Repeat gives 3.37, times 20 is 67.4, floor gives 67. Repeat stays
      // below 8, so the product stays below 160 and the modulo only matters at the float rounding
      // edge.
      if (Plugin.ReducedMotion != null && Plugin.ReducedMotion.Value) return 0;
      int n = Mathf.FloorToInt(Mathf.Repeat(unscaledTime, GlassCycle) * GlassFps) % GlassFrames;
      return n;
    }

    // Frame n of the 16x10 sheet, 16 frames per row, the first row at the top; each cell is inset to 123px
    public static Rect GlassUv(int frame)
    {
      // Example: frame 17 is column 1, row 1, giving x = 130.5/2048 ≈ 0.064 and y = (8·128 +
      // 2.5)/1280 ≈ 0.802. Rows are flipped because UV y runs up from the texture's bottom. The
      // 2.5px inset plus 123px plus 2.5px makes 128, which keeps bilinear sampling off the
      // neighbouring cells.
      frame = Mathf.Clamp(frame, 0, GlassFrames - 1);
      int c = frame % GlassColumns, r = frame / GlassColumns;
      return new Rect((c * GlassCell + 2.5f) / GlassWidth, ((GlassRows - 1 - r) * GlassCell + 2.5f) / GlassHeight, 123f / GlassWidth, 123f / GlassHeight);
    }

    // ---------------------------------------------------------------------------------------------------------------
    // The effect is one GameObject holding the backdrop, the two fog layers and the glass cell, parented under the slot host
    // and sorted to the back.
    RectTransform root;
    Image back;
    InfluenceLayer fog, top;
    RawImage glass;
    Influences.Def shown;
    Transform host;

    void Build()
    {
      var go = new GameObject("InfluenceFx", typeof(RectTransform));
      // Sync sets host before calling Set, so this is normally the button graphic; this transform
      // is the fallback.
      go.transform.SetParent(host != null ? host : transform, false);
      go.transform.SetSiblingIndex(0);  // behind the slot's icon and border
      root = go.GetComponent<RectTransform>();
      // Stretches to fill the parent exactly, so every part below inherits the slot's size.
      root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one; root.offsetMin = root.offsetMax = Vector2.zero;

      // Back is created first, so it is the lowest child and fog, sparks and glass paint over it;
      // it is drawn at 70% alpha.
      back = Part<Image>("Back"); back.preserveAspect = false; back.color = new Color(1, 1, 1, 0.70f);
      fog = Part<InfluenceLayer>("Fog");
      top = Part<InfluenceLayer>("Sparks");
      // Starts disabled; Set enables it only for glass defs.
      glass = Part<RawImage>("Glass"); glass.color = Color.white; glass.enabled = false;
    }

    /// <summary>
    /// Each part is a full-stretch child with its own CanvasRenderer. Raycasting is off, so the
    /// effect never intercepts clicks meant for the slot's button.
    /// </summary>
    T Part<T>(string name) where T : Graphic
    {
      var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
      go.transform.SetParent(root, false);
      var rt = go.GetComponent<RectTransform>();
      rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
      var img = go.AddComponent<T>();
      img.raycastTarget = false;
      return img;
    }

    /// <summary>
    /// Last InfluenceFog version this slot acted on. It starts at -1 so the first real version
    /// triggers a mesh rebuild.
    /// </summary>
    int seen = -1;
    void LateUpdate()
    {
      // Hidden slots return early, so they neither animate nor drive InfluenceFog redraws.
      if (shown == null || root == null || !root.gameObject.activeInHierarchy) return;
      if (IsGlass(shown))
      {
        int f = GlassFrame(Time.unscaledTime);
        // The uvRect is written only when the frame index changes, at most 20 times a second.
        if (f != glassFrame) { glassFrame = f; glass.uvRect = GlassUv(f); }
        return;
      }
      // Any slot's LateUpdate may perform the shared redraw; comparing versions lets every slot
      // showing this def notice it and rebuild its own meshes.
      InfluenceFog.Touch(shown);
      int v = InfluenceFog.Version(shown);
      if (v != seen) { seen = v; fog.SetVerticesDirty(); top.SetVerticesDirty(); }
    }
  }

  // ---------------------------------------------------------------------------------------------------------------
  // The fog itself, as vertex-coloured quads in 0..1 slot space. Layer 0 is two drifting fbm passes on a 10x10 grid,
  // layer 1 five sparks with short trails and a halo. The runic style draws a breathing backdrop and four fading runes
  // instead. Everything is faded out toward an octagonal edge (Inside).
  internal static class InfluenceFog
  {
    sealed class Slot
    {
      /// <summary>
      /// Version counts redraws, Touched holds the frame of the last Touch, and Next the earliest
      /// unscaled time of the next redraw. Verts and Tex hold one entry per layer: index 0 is fog
      /// or the runic backdrop, index 1 is sparks or runes.
      /// </summary>
      public int Version, Touched = -1;
      public float Next;
      public readonly List<UIVertex>[] Verts = { new List<UIVertex>(), new List<UIVertex>() };
      public readonly Texture[] Tex = new Texture[2];
      public Color Tint, Spark, Halo;
      public int Seed;
      public string Style;                                // "runic" draws the runic backdrop, anything else the fog
    }
    /// <summary>
    /// Keyed by def id, so all slots showing one influence share one set of vertices; entries are
    /// never removed here.
    /// </summary>
    static readonly Dictionary<string, Slot> slots = new Dictionary<string, Slot>();

    static Material mat; static Texture fogTex, dotTex;
    const int Size = 128;
    static Texture runicBack, runicRunes;

    public static void Ensure(Influences.Def d)
    {
      // A def id seen before keeps its first colours, seed and style, even if a later def with
      // that id differs.
      if (slots.ContainsKey(d.Id)) return;
      var s = new Slot { Tint = d.Color, Spark = d.Spark, Halo = d.Halo, Seed = d.Id.GetStableHashCode(), Style = d.Style };
      slots[d.Id] = s;
      // Drawing at time 0 gives a first frame before any Touch arrives.
      Draw(s, 0f);
    }

    public static int Version(Influences.Def d) { Slot s; return slots.TryGetValue(d.Id, out s) ? s.Version : -1; }
    public static List<UIVertex> Verts(Influences.Def d, int layer) { Slot s; return d != null && slots.TryGetValue(d.Id, out s) ? s.Verts[layer] : null; }
    public static Texture TexOf(Influences.Def d, int layer) { Slot s; return d != null && slots.TryGetValue(d.Id, out s) ? s.Tex[layer] : null; }

    public static void Touch(Influences.Def d)
    {
      Slot s; if (!slots.TryGetValue(d.Id, out s)) return;
      // Several slots can show the same def: rebuild it at most once per frame.
      if (s.Touched == Time.frameCount) return;
      s.Touched = Time.frameCount;
      float now = Time.unscaledTime;
      // Redrawn at 30 fps at most; under reduced motion the frame holds still.
      if (now < s.Next || (Plugin.ReducedMotion != null && Plugin.ReducedMotion.Value)) return;
      // Next counts from now, not from the previous Next, so a slow frame never causes catch-up
      // redraws.
      s.Next = now + 1f / 30f;
      Draw(s, now);
    }

    /// <summary>
    /// Advances the cursor to the next vertex list and records its texture. It is clamped at 1, so
    /// in the runic style a missing backdrop makes the runes land in layer 0.
    /// </summary>
    static void Layer(Texture tex) { curLayer++; if (curLayer > 1) curLayer = 1; cur.Tex[curLayer] = tex; }

    static bool Ready()
    {
      // Without the fog texture Ready fails and Draw returns before clearing anything, so the
      // vertices and Version stay as they were.
      if (fogTex == null) { Sprite sp = UiKit.LoadSprite("PassiveTree.jewel.zone.fog-cloud.png"); fogTex = sp != null ? sp.texture : null; }
      if (dotTex == null)
      {
        // the spark and the halo are ONE soft circle; the vertex colour is the whole of the difference between them
        var d = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "PT_InfluenceDot" };
        for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
        {
          // Maps the pixel centre to -1..1. Example: at the centre r2 ≈ 0 and alpha ≈ 1; at r2 =
          // 0.5 alpha is e^-3 ≈ 0.05; corner pixels with r2 ≥ 1 are zeroed.
          float u = (x + 0.5f) / 32f * 2f - 1f, v = (y + 0.5f) / 32f * 2f - 1f, r2 = u * u + v * v;
          d.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(Mathf.Exp(-r2 * 6f)) * (r2 < 1f ? 1f : 0f)));
        }
        d.Apply(); Object.DontDestroyOnLoad(d); dotTex = d;
      }
      // dotTex is built in code, so only the fog texture decides readiness.
      return fogTex != null;
    }

    // 3-octave fbm over Perlin noise. Returns ~0..1
    static float Fbm(float x, float y)
    {
      // The weights 0.57, 0.28 and 0.15 sum to 1, and each octave doubles the frequency with its
      // own offset so the octaves don't line up.
      return 0.57f * Mathf.PerlinNoise(x, y)
           + 0.28f * Mathf.PerlinNoise(2f * x + 5.2f, 2f * y + 1.3f)
           + 0.15f * Mathf.PerlinNoise(4f * x + 9.7f, 4f * y + 3.1f);
    }

    // 1 inside the slot's octagon, falling to 0 over a thin band at its square and diagonal edges.
    static float Inside(float u, float v)
    {
      // Example: at (0.5, 0.5) square is 0.5 and diagonal is 1 − 0.1 = 0.9, times 0.7 is 0.63;
      // 0.5/0.07 clamps to 1. At (0.05, 0.05) diagonal is 0.1 − 0.1 = 0, so the corners are cut.
      float square = Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v));
      float diagonal = Mathf.Min(Mathf.Min(u + v, 2f - u - v), Mathf.Min(1f - u + v, 1f + u - v)) - 0.1f;
      return Mathf.Clamp01(Mathf.Min(square, diagonal * 0.7f) / 0.07f);
    }

    /// <summary>
    /// Draw's cursor: the Slot and layer the E emitters append to. It is static, so one Draw must
    /// finish before another starts.
    /// </summary>
    static int curLayer = -1;
    static Slot cur;

    static void Draw(Slot s, float time)
    {
      if (!Ready()) return;
      cur = s;
      curLayer = -1;
      // Both lists are cleared before drawing, so a style that fills only one layer leaves the
      // other empty. The version bump tells every slot showing this def to rebuild.
      s.Verts[0].Clear();
      s.Verts[1].Clear();
      s.Version++;
      if (s.Style == "runic") { DrawRunic(time); return; }

      // ---- layer 0: two fog passes at different scale, drift and strength ----
      Layer(fogTex);
      // Time is slowed to 0.35, so 10 s moves the noise fields by 3.5 units.
      float t = time * 0.35f;
      Color tint = Color.Lerp(s.Tint, Color.white, 0.3f);
      for (int pass = 0; pass < 2; pass++)
      {
        float sc = pass == 0 ? 0.62f : 0.9f;
        float dir = pass == 0 ? 1f : -1f;
        float strength = pass == 0 ? 0.42f : 0.3f;
        Vector2 drift = pass == 0 ? new Vector2(0.035f * t, 0.012f * t) : new Vector2(-0.028f * t + 0.37f, 0.02f * t + 0.23f);
        // Both passes add 100 cells of four corners each to layer 0, 800 vertices in all. Shared
        // corners are recomputed for each cell.
        for (int j = 0; j < 10; j++)
          for (int i = 0; i < 10; i++)
          {
            Vtx(pass, i, j, 10, t, sc, dir, strength, drift, tint, s.Seed);
            Vtx(pass, i, j + 1, 10, t, sc, dir, strength, drift, tint, s.Seed);
            Vtx(pass, i + 1, j + 1, 10, t, sc, dir, strength, drift, tint, s.Seed);
            Vtx(pass, i + 1, j, 10, t, sc, dir, strength, drift, tint, s.Seed);
          }
      }

      // ---- layer 1: five sparks, each reborn at a new place every period, with a short fading trail ----
      Layer(dotTex);
      Color spark = s.Spark, halo = s.Halo;
      for (int n = 0; n < 5; n++)
      {
        // Example: if the hashes for n = 0 are 0.4 and 0.5, period is 3.5 and offset 1.75; at time
        // 10, 11.75/3.5 floors to cycle 3 and age is 11.75 − 10.5 = 1.25. Each new cycle k reseeds
        // origin, heading, turn and speed.
        float period = 2.5f + 2.5f * Hash(s.Seed, n, 0);
        float offset = Hash(s.Seed, n, 1) * period + n * 1.3f;
        float cycle = Mathf.Floor((time + offset) / period);
        float age = time + offset - cycle * period;
        int k = (int)cycle;
        Vector2 origin = new Vector2(0.2f + 0.6f * Hash(s.Seed + k, n, 2), 0.2f + 0.6f * Hash(s.Seed + k, n, 3));
        float heading = Hash(s.Seed + k, n, 4) * 6.2832f;
        float turn = (Hash(s.Seed + k, n, 5) - 0.5f) * 1.6f;
        float speed = 0.05f + 0.04f * Hash(s.Seed + k, n, 6);
        // sin² of the age fraction is 0 at birth and rebirth and 1 mid-period, so each jump to a
        // new origin happens while the spark is invisible.
        float fade = Mathf.Sin(Mathf.PI * age / period);
        fade *= fade;
        if (fade < 0.01f) continue;
        // Trail points are drawn oldest first, so the head lands on top. Each point samples the
        // same path 0.09 s earlier and is skipped before the spark's birth.
        for (int trail = 4; trail >= 0; trail--)
        {
          float at = age - trail * 0.09f;
          if (at < 0f) continue;
          float angle = heading + turn * at;
          Vector2 p = origin + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * speed * at + new Vector2(0f, 0.015f * Mathf.Sin(at * 2.3f + n));
          // Example for trail 2: size is 0.03·0.7 = 0.021 and alpha is fade·0.3·0.6 = 0.18·fade,
          // against 0.055 and 0.95 for the head.
          float size = trail == 0 ? 0.055f : 0.03f * (1f - trail * 0.15f);
          float alpha = fade * (trail == 0 ? 0.95f : 0.3f * (1f - trail * 0.2f)) * Inside(p.x, p.y);
          Dot(p, size, new Color(spark.r, spark.g, spark.b, alpha));
          // The halo reuses dotTex at 2.6 times the head's size and 35% of its alpha, in the halo
          // colour.
          if (trail == 0) Dot(p, size * 2.6f, new Color(halo.r, halo.g, halo.b, alpha * 0.35f));
        }
      }
    }

    // Emitters for the CURRENT layer: set the colour and the UV, then add the vertex.
    static Color eCol;
    static Vector2 eTex;
    /// <summary>
    /// Color and Tex store values that every following Vtx reuses until they change. Vtx appends to
    /// cur's current layer, so Layer must already have been called in this Draw.
    /// </summary>
    static class E
    {
      public static void Color(Color c) { eCol = c; }
      public static void Tex(float u, float v) { eTex = new Vector2(u, v); }
      public static void Vtx(float x, float y, float z)
      {
        UIVertex vert = UIVertex.simpleVert;
        vert.position = new Vector3(x, y, 0f);
        vert.color = eCol;
        vert.uv0 = eTex;
        cur.Verts[curLayer].Add(vert);
      }
    }

    static readonly Color RunicFog = new Color(0.37f, 0.67f, 0.75f);            // the runic turquoise

    // Where the four runes sit: x, y from the top, cell in the 4x4 rune sheet
    static readonly float[,] RunePlaces = { { 0.2f, 0.3f, 0f }, { 0.8f, 0.36f, 5f }, { 0.24f, 0.78f, 8f }, { 0.78f, 0.76f, 12f } };

    static void DrawRunic(float time)
    {
      if (runicBack == null) { Sprite sp = UiKit.LoadSprite("PassiveTree.influence.runic.png"); runicBack = sp != null ? sp.texture : null; }
      if (runicRunes == null) { Sprite sp = UiKit.LoadSprite("PassiveTree.influence.runic-runes.png"); runicRunes = sp != null ? sp.texture : null; }
      // One full turn per 8 s cycle.
      float a = time * 6.2832f / 8f;
      if (runicBack != null)
      {
        Layer(runicBack);
        // Scales opacity between 94% and 100% once per cycle.
        float breathe = 0.97f + 0.03f * Mathf.Sin(a);
        // a 12x12 grid whose UVs wobble slightly, faded out to a circle
        for (int j = 0; j < 12; j++)
          for (int i = 0; i < 12; i++)
          {
            RunicVtx(i, j, 12, a, breathe);
            RunicVtx(i, j + 1, 12, a, breathe);
            RunicVtx(i + 1, j + 1, 12, a, breathe);
            RunicVtx(i + 1, j, 12, a, breathe);
          }
      }

      // ---- the runes: four fixed places, each fading in and out a quarter cycle apart while rising slightly ----
      if (runicRunes != null)
      {
        Layer(runicRunes);
        for (int r = 0; r < 4; r++)
        {
          // Example: at time 2 rune 0 has phase 0.25, giving sin(π/4)²·0.9 = 0.45; rune 1 at phase
          // 0.5 gives 0.9; rune 3 at phase 0 is skipped.
          float phase = Mathf.Repeat(time / 8f + r * 0.25f, 1f);
          float rise = Mathf.Sin(Mathf.PI * phase);
          float alpha = rise * rise * 0.9f;
          if (alpha < 0.01f) continue;
          int cell = (int)RunePlaces[r, 2];
          float x = RunePlaces[r, 0];
          // Flips the table's from-top value into bottom-up slot space, then rises by up to 0.0586
          // of the slot height over the cycle.
          float y = 1f - RunePlaces[r, 1] + 0.05859375f * phase;
          float half = 0.078125f;
          // Example: cell 5 is column 1, row 1, giving u 0.25..0.5 and v 0.5..0.75. Rows count
          // down from the sheet's top because v1 starts at 1.
          float u0 = cell % 4 / 4f, u1 = u0 + 0.25f;
          float v1 = 1f - cell / 4 / 4f, v0 = v1 - 0.25f;
          E.Color(new Color(1f, 1f, 1f, alpha));
          // Corners go bottom-left, top-left, top-right, bottom-right, the same order the grids
          // and Dot use.
          E.Tex(u0, v0); E.Vtx(x - half, y - half, 0f);
          E.Tex(u0, v1); E.Vtx(x - half, y + half, 0f);
          E.Tex(u1, v1); E.Vtx(x + half, y + half, 0f);
          E.Tex(u1, v0); E.Vtx(x + half, y - half, 0f);
        }
      }
    }

    static void RunicVtx(int i, int j, int N, float a, float breathe)
    {
      // Positions span 0..1, but the UVs sample only the middle 0.4 of the texture with a small
      // time wobble. op is 1 out to radius 0.36 and falls smoothly to 0 at 0.5, so the square
      // grid's corners vanish.
      float fi = (float)i / N, fj = (float)j / N;
      float du = fi - 0.5f, dv = fj - 0.5f;
      float u = 0.5f + 0.4f * du + 0.009f * Mathf.Sin(7f * fj + a);
      float v = 0.5f + 0.4f * dv + 0.009f * Mathf.Cos(8f * fi - a);
      float r = Mathf.Sqrt(du * du + dv * dv);
      float op = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.36f, 0.5f, r));
      E.Color(new Color(RunicFog.r, RunicFog.g, RunicFog.b, op * breathe));
      E.Tex(u, v); E.Vtx(fi, fj, 0f);
    }

    // One fog vertex: the UV is domain-warped by two fbm lookups, the alpha follows a third, dips a little at the centre
    // and fades at the octagon's edge.
    static void Vtx(int pass, int i, int j, int N, float t, float sc, float dir, float strength, Vector2 drift, Color tint, int seed)
    {
      float x = (float)i / N, y = (float)j / N;
      // Uses only the low 8 bits of the seed, so the offset runs 0..33.15, plus 4.1 for the second
      // pass.
      float off = (seed & 255) * 0.13f + pass * 4.1f;
      float wx = Fbm(x * 2.4f + t * dir + off, y * 2.4f - 0.7f * t) - 0.5f;
      float wy = Fbm(x * 2.4f + 7.2f - 0.6f * t, y * 2.4f + 3.1f + 0.8f * t * dir + off) - 0.5f;
      float f = Fbm(x * 3.8f + 2.1f * wx - 0.32f * t + off, y * 3.8f + 2.1f * wy + 0.18f * t);
      // Example: for pass 0 at x = y = 0.5, uv = 0.31 + 0.19 = 0.5 before warp and drift, so each
      // pass zooms about the texture centre, and pass 1 at 0.9 covers more of it.
      Vector2 uv = new Vector2(x, y) * sc + new Vector2(0.5f - sc * 0.5f, 0.5f - sc * 0.5f) + new Vector2(wx, wy) * 0.12f + drift;
      // Gives 0.65 at the centre, rising back to 1 at radius 1/2.4 ≈ 0.417.
      float dip = 1f - 0.35f * Mathf.Clamp01(1f - new Vector2(x - 0.5f, y - 0.5f).magnitude * 2.4f);
      // Example: f ≤ 0.28 gives m = 0 and alpha strength·0.25; f ≥ 0.72 gives 1.45·strength, which
      // is 0.609 for pass 0 before dip and edge fade.
      float m = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.28f, 0.72f, f));
      E.Color(new Color(tint.r, tint.g, tint.b, strength * (0.25f + 1.2f * m) * dip * Inside(x, y)));
      E.Tex(uv.x, uv.y); E.Vtx(x, y, 0f);
    }

    static void Dot(Vector2 c, float r, Color col)
    {
      E.Color(col);
      // Full 0..1 UVs stretch the whole soft circle over a square of half-size r around c.
      E.Tex(0f, 0f); E.Vtx(c.x - r, c.y - r, 0f);
      E.Tex(0f, 1f); E.Vtx(c.x - r, c.y + r, 0f);
      E.Tex(1f, 1f); E.Vtx(c.x + r, c.y + r, 0f);
      E.Tex(1f, 0f); E.Vtx(c.x + r, c.y - r, 0f);
    }

    // Stable 0..1 hash of (seed, i, salt)
    static float Hash(int seed, int i, int salt)
    {
      // The multiplies wrap on overflow in the default unchecked context. Keeping the low 24 bits
      // and dividing by 16777216 puts the result in [0, 1).
      int h = seed * 73856093 ^ i * 19349663 ^ salt * 83492791;
      int m = (h ^ (int)((uint)h >> 13)) * 1540483477;
      return (uint)((m ^ (int)((uint)m >> 15)) & 16777215) / 16777216f;
    }
  }

  // One layer of an influence slot: draws the quads InfluenceFog built for it, stretched over its own rect.
  internal sealed class InfluenceLayer : MaskableGraphic
  {
    /// <summary>
    /// Set by InfluenceSlotFx.Set. Layer indexes the Slot arrays and must be 0 or 1.
    /// </summary>
    public Influences.Def Def;
    public int Layer;

    public override Texture mainTexture
    {
      // Falls back to the graphic's default texture while the def has no Slot or the layer has no
      // texture.
      get { return InfluenceFog.TexOf(Def, Layer) ?? base.mainTexture; }
    }

    protected override void Awake()
    {
      base.Awake();
      raycastTarget = false;
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
      // An empty or unready layer clears to no geometry instead of keeping old quads.
      vh.Clear();
      List<UIVertex> verts = InfluenceFog.Verts(Def, Layer);
      if (verts == null || verts.Count < 4) return;
      Rect r = rectTransform.rect;
      var quad = new UIVertex[4];
      // Only whole groups of four are used. Example: in a 64×64 rect centred on its pivot, xMin is
      // −32, so a vertex at x 0.25 lands at −16.
      for (int q = 0; q + 3 < verts.Count; q += 4)
      {
        for (int k = 0; k < 4; k++)
        {
          UIVertex v = verts[q + k];
          v.position = new Vector3(r.xMin + v.position.x * r.width, r.yMin + v.position.y * r.height, 0f);
          quad[k] = v;
        }
        vh.AddUIVertexQuad(quad);
      }
    }
  }

  // Inline sprite tags for TextMeshPro labels. Each icon becomes its own sprite asset, hung as a fallback of one shared
  // root asset that is itself attached to TMP's default sprite asset.
  public static class InlineIcons
  {
    /// <summary>
    /// root is created once by Hook. have records keys already hung under root, so each key's asset
    /// is made at most once. defaultField reaches TMP_Settings' private field through AccessTools
    /// and may be null.
    /// </summary>
    static TMP_SpriteAsset root;
    static Shader shader;
    static readonly HashSet<string> have = new HashSet<string>();
    static readonly System.Reflection.FieldInfo defaultField = AccessTools.Field(typeof(TMP_Settings), "m_defaultSpriteAsset");

    // The tag to prefix onto a label, or "" when the icon cannot be shown.
    public static string Tag(string key, Sprite sp)
    {
      // The trailing space separates the icon from the label text.
      if (!Ensure(key, sp)) return "";
      return "<sprite name=\"" + key + "\"> ";
    }

    static bool Ensure(string key, Sprite sp)
    {
      // A known key returns true whatever sprite is passed now, so the first sprite for a key
      // wins.
      if (string.IsNullOrEmpty(key)) return false;
      if (have.Contains(key)) return true;
      if (sp == null || sp.texture == null) return false;
      try
      {
        if (shader == null) shader = Shader.Find("TextMeshPro/Sprite");
        if (shader == null || !Hook()) return false;
        // Hung under root, TMP finds it as a fallback when the sprite name is not in the default
        // asset.
        TMP_SpriteAsset asset = ItemLinks.Make("PT_Inline_" + key, sp, key);
        root.fallbackSpriteAssets.Add(asset);
        have.Add(key);
        return true;
      }
      catch (System.Exception e)
      {
        // On failure no icon is shown, and the message goes through LogOnce under one shared key.
        LogOnce.Say("inline-icon", "[InlineIcons] " + e.Message, true);
        return false;
      }
    }

    static bool Hook()
    {
      if (root != null) return true;
      TMP_Settings settings = TMP_Settings.instance;
      if (settings == null) return false;
      root = ItemLinks.Make("PT_InlineIcons", null, null);
      TMP_SpriteAsset def = TMP_Settings.defaultSpriteAsset;
      // With no default sprite asset, root becomes the default through reflection; if the field
      // cannot be found, root is dropped so a later call can try again.
      if (def == null)
      {
        if (defaultField == null) { root = null; return false; }
        defaultField.SetValue(settings, root);
      }
      else
      {
        // Otherwise root is appended to the default asset's fallbacks, creating the list if it is
        // missing.
        if (def.fallbackSpriteAssets == null) def.fallbackSpriteAssets = new List<TMP_SpriteAsset>();
        def.fallbackSpriteAssets.Add(root);
      }
      return true;
    }
  }
}
