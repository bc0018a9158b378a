/*
 * Keeps one tutorial overlay on top of the inventory GUI's root canvas, redrawn by whichever
 * caller calls Show every frame with a Spot naming the targets, the words, the shape and where the
 * banner goes. Show records the caller as owner and stamps the current frame, then the lazily
 * built Overlay lays out one ring, glow and pair of sparks per target, four dark panes around the
 * union of the targets, a banner and a chevron. A Watch component on the overlay's layer hides it
 * once Show has not run for more than three frames, or when the inventory is not visible, so a
 * caller stops the overlay just by no longer calling Show. Every sprite is generated once in code
 * as a white texture and tinted per Image.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.Gems;

namespace PassiveTree.UI {
  /// <summary>
  /// Draws a persistent tutorial marker over the game's own controls -- a golden ring,
  /// a sweep of sparks, a bobbing arrow, a banner that keeps saying what to do next --
  /// dimming everything else so the player's eye can only go to the thing that matters.
  /// </summary>
  internal static class Tutor {
    /// <summary>The stage being told right now (null when everyone is left alone).</summary>
    public static string Owner { get { return overlay != null && overlay.Active ? owner : null; } }
    /// <summary>What is currently on the banner, so wording is assertable.</summary>
    public static bool Shaded { get { return overlay != null && overlay.Active && overlay.ShadeShown; } }
    /// <summary>What is currently on the banner, so wording is assertable.</summary>
    public static string Words { get { return overlay != null && overlay.Active ? overlay.CurrentWords : null; } }

    /// <summary>Highlight these rects, show these words. Cheap to call every frame -- it tracks geometry, since the controls move as the player scrolls, drags or resizes.
    /// <para>
    /// <paramref name="who"/> says who is asking; Hide(who) only clears what belongs to who
    /// (Hide with no name still clears whatever is there).
    /// </para>
    /// </summary>
    public static void Show(string who, Spot s) {
      var gui = InventoryGui.instance;
      // Hide(who) rather than Hide() so a caller with nothing to show never clears an overlay that
      // another owner is using.
      if (gui == null || s.Targets == null || s.Targets.Count == 0) { Hide(who); return; }
      // Alive tests the layer through Unity's object bool, so a destroyed layer makes a fresh
      // Overlay here.
      if (overlay == null || !overlay.Alive) overlay = new Overlay(gui);
      // The latest caller takes ownership with no check, even from another owner.
      owner = who;
      // This stamp is what Watch compares against; without it the overlay would vanish after three
      // frames.
      shownFrame = Time.frameCount;
      overlay.Show(s);
    }

    public static void Hide(string who = null) {
      if (overlay == null) return;
      // A null name skips this test and clears whatever is showing.
      if (who != null && who != owner) return;    // someone else is speaking
      overlay.Hide();
      owner = null;
    }

    /// <summary>
    /// Hex selects the hexagonal ring, hex glow and six-vertex spark path; Frame selects the
    /// 9-sliced rectangle sprites and the four-side spark path.
    /// </summary>
    public enum Shape { Frame, Hex }

    /// <summary>
    /// Passed by value on every Show; only Targets is required, and Anchor and Point fall back to
    /// the first target still alive.
    /// </summary>
    public struct Spot {
      /// <summary>An ordered set of things to point at; each gets its own mark.</summary>
      public IList<RectTransform> Targets;
      public string Words;
      public Shape Shape;
      public RectTransform Anchor;    // where the banner sits (defaults to the first target)
      public bool Above;              // banner direction, explicit because "up" is not always there
      public RectTransform Point;     // where the chevron sits (defaults to the first target)
      public bool NoShade;            // the room is already dark: assert the FOCUS only
    }

    /// <summary>
    /// One overlay shared by every caller, rebuilt by Show once its layer is destroyed.
    /// </summary>
    static Overlay overlay;
    /// <summary>
    /// Compared by string equality in Hide.
    /// </summary>
    static string owner;
    /// <summary>The single arrowhead every overlay borrows.</summary>
    static UnityEngine.Sprite chevron;

    /// <summary>
    /// The glow texture samples HexK at offsets multiplied by this, and Show draws the hex glow
    /// this much larger than the ring, so a given k value falls on the same screen spot in both
    /// sprites.
    /// </summary>
    const float GlowK = 1.45f;
    /// <summary>
    /// Fades the frame glow over 22 pixels on every side of its 48-pixel texture; the same value is
    /// the 9-slice border, leaving only a transparent 4-pixel centre to stretch.
    /// </summary>
    const int FrameGlowPad = 22;

    static Sprite Chevron() {
      // Unity's bool conversion also treats a destroyed sprite as missing, so it is rebuilt.
      if (chevron) return chevron;
      // Pure arrowhead: a triangle only, no shaft, narrowing to a crisp point.
      const int W = 64, H = 56; var t = new Color32[W * H];
      for (int y = 0; y < H; y++) for (int x = 0; x < W; x++) {
        // Row 0 is the texture's bottom row, so the unrotated arrowhead points down; Show turns it
        // 180 degrees when the banner is below.
        float fy = y / (H - 1f);
        // At the base, half-width 30 of the 32 available pixels leaves a clear 2-pixel margin on
        // each side.
        float half = fy * 30f;    // tip (y=0) half-width 0, widest at the base
        float d = Mathf.Abs(x + .5f - W / 2f);
        // antialias the two slanted edges, the base and the nose
        float over = Mathf.Min(half - d, (H - 2) - y, y + .5f);
        // A 1.5-pixel ramp: over 0.75 gives alpha 127, and over 1.5 or more gives 255.
        byte a = (byte)(255 * Mathf.Clamp01(over / 1.5f));
        // darker at the tip, brighter at the base: depth, without a second colour
        byte g = (byte)(200 + 55 * fy);
        t[y * W + x] = new Color32(g, g, g, a);
      }
      return chevron = Make(W, H, t);
    }

    /// <summary>One crisp hexagonal ring.</summary>
    static Sprite HexRing() {
      if (hexRing) return hexRing;
      const int N = 128; var t = new Color32[N * N];
      for (int y = 0; y < N; y++) for (int x = 0; x < N; x++) {
        float k = GemBoardPanel.HexK(x + .5f - N / 2, y + .5f - N / 2, N);
        // a band between 0.86 and the edge, ramped in over 0.03 on each side
        float d = (k - .86f) / .03f;
        // For k 0.875, d is 0.5 and the outer factor is 1, giving alpha 0.5; from k 1 onward the
        // second factor is 0.
        float a = Mathf.Clamp01(d) * Mathf.Clamp01((1f - k) / .03f);
        t[y * N + x] = new Color32(255, 255, 255, (byte)(255 * a));
      }
      return hexRing = Make(N, N, t);
    }
    /// <summary>The bloom behind the ring, and ONLY the bloom: it stays outside the crisp ring
    /// and fades out there, so it reads as light rather than as a second border.</summary>
    static Sprite HexGlow() {
      if (hexGlow) return hexGlow;
      const int N = 128; var t = new Color32[N * N];
      for (int y = 0; y < N; y++) for (int x = 0; x < N; x++) {
        float k = GemBoardPanel.HexK((x + .5f - N / 2) * GlowK, (y + .5f - N / 2) * GlowK, N);
        // Transparent INSIDE the ring (k<0.97), so the middle of the slot stays readable.
        float a = k < 0.97f ? 0f : Mathf.Pow(Mathf.Clamp01(1f - (k - 0.97f) / 0.48f), 2f);
        t[y * N + x] = new Color32(255, 255, 255, (byte)(255 * a));
      }
      return hexGlow = Make(N, N, t);
    }
    /// <summary>A genuine outline. 9-sliced, which is what gives it a line weight at all:
    /// an unsliced hollow square is just a square.</summary>
    static Sprite Frame() {
      if (frame) return frame;
      // A 24-pixel square with a solid 4-pixel border and a transparent middle.
      const int N = 24, B = 4; var t = new Color32[N * N];
      for (int y = 0; y < N; y++) for (int x = 0; x < N; x++) {
        bool edge = x < B || y < B || x >= N - B || !(y < N - B);
        t[y * N + x] = new Color32(255, 255, 255, edge ? (byte)255 : (byte)0);
      }
      // The 6-pixel slice border keeps the corners whole, so only the middle stretches and the
      // stroke keeps its thickness at any Image size.
      return frame = Make(N, N, t, new Vector4(6, 6, 6, 6));
    }
    /// <summary>Soft, feathered surround for the square stages, 9-sliced so it wraps any rectangle.</summary>
    static Sprite FrameGlow() {
      if (frameGlow) return frameGlow;
      const int N = 48; var t = new Color32[N * N];
      for (int y = 0; y < N; y++) for (int x = 0; x < N; x++) {
        // distance OUTSIDE the central span, per axis, so the falloff is a band around the
        // whole rectangle -- a corner glow that grew from a point would be a spark, not a surround
        float f = Mathf.Max(0, Mathf.Max(FrameGlowPad - (x + .5f), x + .5f - (N - FrameGlowPad)));
        float g = Mathf.Max(0, Mathf.Max(FrameGlowPad - (y + .5f), y + .5f - (N - FrameGlowPad)));
        float d = Mathf.Sqrt(f * f + g * g);
        // A pixel 11.5 from the span on one axis only gets (1 - 11.5/22)^2, about 0.23; the
        // centre, where d is 0, is left clear.
        float a = d <= 0 ? 0f : Mathf.Pow(Mathf.Clamp01(1f - d / FrameGlowPad), 2f);
        t[y * N + x] = new Color32(255, 255, 255, (byte)(255 * a));
      }
      return frameGlow = Make(N, N, t, new Vector4(FrameGlowPad, FrameGlowPad, FrameGlowPad, FrameGlowPad));
    }

    // The chevron and the four ring textures are cached statics, shared by every Overlay.
    static Sprite hexRing, hexGlow, frame, frameGlow;
    static int shownFrame = -100;    // the frame Show() last ran on; a watcher hides the overlay when a frame passes without renewal

    /// <summary>Hides the overlay if nobody called Show lately. Stages are told EVERY
    /// update and back off when it stops; this makes the overlay enforce that.</summary>
    sealed class Watch : MonoBehaviour {
      void LateUpdate() {
        // Shown on frame 100 and not renewed, the overlay hides in frame 104's LateUpdate; Hide()
        // carries no name, so the current owner is cleared.
        if (overlay != null && overlay.Active && (!InventoryGui.IsVisible() || Time.frameCount - shownFrame > 3)) Hide();
      }
    }

    sealed class Overlay {
      /// <summary>
      /// False once the layer object is destroyed, which tells Tutor.Show to rebuild.
      /// </summary>
      public bool Alive { get { return layer; } }
      public bool Active { get { return layer && layer.gameObject.activeSelf; } }
      public string CurrentWords { get { return words; } }
      /// <summary>
      /// All four panes are built together, so shade[0] being alive stands for the whole set.
      /// </summary>
      public bool ShadeShown { get { return shade[0] && (shade[0].gameObject.activeSelf || shade[1].gameObject.activeSelf); } }

      readonly RectTransform layer, plate, arrow;
      readonly TMP_Text text;
      readonly CanvasGroup plateFade;
      readonly Image[] shade = new Image[4];
      /// <summary>
      /// Null forces the next Show to treat its words as new and restart the entrance.
      /// </summary>
      string words;
      /// <summary>
      /// Unscaled time at which the words last changed; drives the entrance value e.
      /// </summary>
      float since;
      /// <summary>
      /// Unscaled time at which the layer was last activated; drives the shade fade.
      /// </summary>
      float shownSince;

      /// <summary>One target's own ring + glow + two sparkles.</summary>
      sealed class Mark {
        public Image Ring, Glow, Spark1, Spark2;
        public float Scale = 1f;
      }
      /// <summary>
      /// Only ever grows; marks beyond the current target count stay inactive.
      /// </summary>
      readonly List<Mark> marks = new List<Mark>();

      public Overlay(InventoryGui gui) {
        var anchor = gui.GetComponentInParent<Canvas>();
        // Without a parent canvas the layer hangs off the GUI's own transform.
        var root = anchor ? anchor.rootCanvas.transform : gui.transform;
        layer = new GameObject("PT Tutor", typeof(RectTransform)).GetComponent<RectTransform>();
        layer.SetParent(root, false);

        // Own canvas, own sorting, well above the GUI.
        var c = layer.gameObject.AddComponent<Canvas>();
        c.overrideSorting = true;
        // Draws 60 orders above the root canvas, or at 660 when no canvas is found.
        c.sortingOrder = (anchor ? anchor.rootCanvas.sortingOrder : 600) + 60;

        // Stretching over the parent makes layer.rect the whole canvas with its origin at the
        // centre, which Bounds, Pane and Clamp all assume.
        layer.anchorMin = Vector2.zero; layer.anchorMax = Vector2.one;
        layer.offsetMin = layer.offsetMax = Vector2.zero;
        // Unity runs LateUpdate only while the layer is active, so Watch works only while
        // something is shown.
        layer.gameObject.AddComponent<Watch>();

        // focus: four panes around the targets instead of one full-screen mask, so the
        // highlighted area itself is never shaded.
        for (int i = 0; i < 4; i++) {
          var m = Node("Shade", layer).gameObject.AddComponent<Image>();
          m.color = new Color(0, 0, 0, 0);
          // Panes and the other pieces ignore raycasts, so clicks still reach the GUI beneath.
          m.raycastTarget = false;
          shade[i] = m;
        }

        // the banner: one gold stroke around a near-black field
        plate = Node("Plate", layer);
        plateFade = plate.gameObject.AddComponent<CanvasGroup>();
        // One CanvasGroup fades stroke, field and text together, without blocking clicks.
        plateFade.blocksRaycasts = false;
        plateFade.interactable = false;
        var plateImg = plate.gameObject.AddComponent<Image>();
        // Only a 2-pixel rim of this shows, because the inner field is inset by 2.
        plateImg.color = new Color(1.00f, 0.78f, 0.30f, 0.95f);
        plateImg.raycastTarget = false;
        var inner = Node("Inner", plate);
        inner.anchorMin = Vector2.zero; inner.anchorMax = Vector2.one;
        inner.offsetMin = new Vector2(2, 2); inner.offsetMax = new Vector2(-2, -2);
        var innerImg = inner.gameObject.AddComponent<Image>();
        innerImg.color = new Color(.09f, .06f, .035f, 0.96f);
        innerImg.raycastTarget = false;
        text = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        text.rectTransform.SetParent(inner, false);
        text.rectTransform.anchorMin = Vector2.zero; text.rectTransform.anchorMax = Vector2.one;
        // Together with the 2-pixel inner inset, the text sits 14 pixels in horizontally and 10
        // vertically, matching the +28 and +20 that Show adds to the measured text.
        text.rectTransform.offsetMin = new Vector2(12, 8); text.rectTransform.offsetMax = new Vector2(-12, -8);
        GemBoardLook.Style(text, gui, GemBoardLook.Text.Body);
        text.fontSize = 17;
        text.color = new Color(1.00f, 0.95f, 0.85f);
        text.alignment = TextAlignmentOptions.Center;
        text.richText = true;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.raycastTarget = false;

        arrow = Node("Arrow", layer);
        var aImg = arrow.gameObject.AddComponent<Image>();
        // A pointing marker: a solid chevron on the place to click.
        aImg.sprite = Chevron();
        aImg.color = new Color(1.00f, 0.82f, 0.28f);
        aImg.raycastTarget = false;
        arrow.sizeDelta = new Vector2(46, 40);
        // Built hidden; the first Show activates it and starts the fades.
        Hide();
      }

      static RectTransform Node(string name, Transform parent) {
        var t = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        t.SetParent(parent, false);
        // Centred anchors and pivot make anchoredPosition relative to the parent's centre, the
        // same frame that Bounds returns.
        t.pivot = t.anchorMin = t.anchorMax = new Vector2(.5f, .5f);
        return t;
      }

      public void Hide() {
        if (layer && layer.gameObject.activeSelf) layer.gameObject.SetActive(false);
        words = null;    // the next Show starts the word fade again
      }

      public void Show(Spot s) {
        // A first Show after a hide resets the words and the shade timer, so both fades replay.
        if (!layer.gameObject.activeSelf) { layer.gameObject.SetActive(true); words = null; shownSince = Time.unscaledTime; }
        // Keeps the layer last among the root's children, on top of siblings in the same canvas.
        layer.SetAsLastSibling();

        float now = Time.unscaledTime;
        // New words restart e, so ring, banner and arrow replay their entrance even on unchanged
        // targets.
        if (s.Words != words) { words = s.Words; since = now; text.text = s.Words; }
        // A cubic ease-out over 0.35 s: at 0.175 s the input is 0.5 and e is 0.875.
        float e = Ease(Mathf.Clamp01((now - since) / 0.35f));
        // Oscillates between 0 and 1 about every 1.75 s.
        float bob = 0.5f + 0.5f * Mathf.Sin(now * 3.6f);

        // Grow the mark set to the largest set any stage has asked for; a stage that points
        // at fewer things simply leaves any extra marks inactive.
        while (marks.Count < s.Targets.Count) {
          var m = new Mark();
          // Glow is created before Ring, and later siblings draw on top, so the ring sits over its
          // bloom and the sparks over both.
          m.Glow = Img("Glow", null);
          m.Ring = Img("Ring", null);
          m.Spark1 = Img("Spark", GemBoardPanel.Dot);
          m.Spark2 = Img("Spark", GemBoardPanel.Dot);
          marks.Add(m);
        }

        bool hex = s.Shape == Shape.Hex, any = false;
        // The extents start inverted so the first present target sets them; if none is present,
        // any stays false and the panes hide.
        float left = float.MaxValue, bottom = float.MaxValue, right = float.MinValue, top = float.MinValue;
        for (int idx = 0; idx < marks.Count; idx++) {
          var mk = marks[idx];
          // A stale or never-set element appears absent: hide that mark's four pieces and skip it.
          bool has = idx < s.Targets.Count && s.Targets[idx] && s.Targets[idx].gameObject.activeInHierarchy;
          mk.Ring.gameObject.SetActive(has); mk.Glow.gameObject.SetActive(has);
          mk.Spark1.gameObject.SetActive(has); mk.Spark2.gameObject.SetActive(has);
          if (!has) continue;

          var b = Bounds(s.Targets[idx]);
          // Hex marks are 8% larger than the target; frames add 4 pixels on each side.
          Vector2 size = hex ? new Vector2(b.width, b.height) * 1.08f : new Vector2(b.width + 8, b.height + 8);
          any = true;
          left = Mathf.Min(left, b.center.x - size.x / 2); right = Mathf.Max(right, b.center.x + size.x / 2);
          bottom = Mathf.Min(bottom, b.center.y - size.y / 2); top = Mathf.Max(top, b.center.y + size.y / 2);
          // The eased entrance lands at scale 1 so the line settles on its exact size.
          float scale = Mathf.Lerp(1.35f, 1f, e);

          mk.Ring.sprite = hex ? HexRing() : Frame();
          mk.Ring.type = hex ? Image.Type.Simple : Image.Type.Sliced;
          mk.Ring.rectTransform.anchoredPosition = b.center;
          mk.Ring.rectTransform.sizeDelta = size * scale;
          mk.Ring.color = new Color(1f, 0.86f, 0.34f, e);

          mk.Glow.sprite = hex ? HexGlow() : FrameGlow();
          mk.Glow.type = hex ? Image.Type.Simple : Image.Type.Sliced;
          // the bloom breathes around the ring
          float bloom = 1f + 0.06f * bob;
          mk.Glow.rectTransform.anchoredPosition = b.center;
          // The 44-pixel frame growth equals twice FrameGlowPad, so the sliced falloff sits just
          // outside the ring.
          mk.Glow.rectTransform.sizeDelta = hex ? size * GlowK * bloom * scale : (size + new Vector2(44, 44) * bloom) * scale;
          // Glow alpha breathes between 0.45 and 0.9, scaled by e.
          mk.Glow.color = new Color(1f, 0.7f, 0.18f, e * (0.45f + 0.45f * bob));

          // sparks travel the ring, so the line is never still
          float t = (now * 0.35f + idx * 0.17f) % 1f;
          Place(mk.Spark1, b.center, size * scale, hex, t, e);
          Place(mk.Spark2, b.center, size * scale, hex, (t + .5f) % 1f, e);
        }

        var half = layer.rect.size / 2;

        // A dark backdrop that fades up around the marks.
        float dim = s.NoShade ? 0 : .6f * Mathf.Clamp01((now - shownSince) / .25f);
        // Top and bottom panes span the full width; the side panes fill only the band between
        // them, so the union of the marks is left clear.
        Pane(shade[0], -half.x, top, half.x, half.y, any, dim);
        Pane(shade[1], -half.x, -half.y, half.x, bottom, any, dim);
        Pane(shade[2], -half.x, bottom, left, top, any, dim);
        Pane(shade[3], right, bottom, half.x, top, any, dim);
        // Moving the panes to the front of the sibling list puts them under every mark, arrow and
        // banner.
        foreach (var pane in shade) pane.transform.SetAsFirstSibling();    // the banner and arrow stay on top

        // the banner, clamped into the view so it never walks off a monitor
        float bw = Mathf.Min(420f, layer.rect.width * .4f);
        // measure against the text's inner width (2px rim plus 12px inset each side)
        var pv = text.GetPreferredValues(s.Words, bw - 28, 0);
        // A 100-pixel text measure gives 128, which is raised to the 180 minimum.
        var width = Mathf.Clamp(pv.x + 28, 180, bw);
        plate.sizeDelta = new Vector2(width, pv.y + 20);
        var b0 = Bounds(s.Anchor ? s.Anchor : First(s.Targets));
        // The banner's near edge sits 50 pixels beyond the anchor's top or bottom.
        Vector2 p = new Vector2(b0.center.x, s.Above ? b0.yMax + 50 + plate.sizeDelta.y / 2 : b0.yMin - 50 - plate.sizeDelta.y / 2);
        // Clamped before the slide offset, so the entrance may start up to 16 pixels past the
        // margin.
        p = Clamp(p, plate.sizeDelta);
        // The prompt slides into place as it fades in; `e` is clamped, so this ends exactly on the resting position.
        p.y += (s.Above ? 1 : -1) * 16 * (1 - e);
        plate.anchoredPosition = p;
        plateFade.alpha = e;

        // The arrowhead points AT the thing to use, bobbing off its edge on the banner's side.
        var bq = Bounds(s.Point ? s.Point : First(s.Targets));
        float wave = 6 * Mathf.Sin(now * 6);
        arrow.localRotation = Quaternion.Euler(0, 0, s.Above ? 0 : 180);
        // The tip sits 26 pixels off the target's edge, swaying by up to 6 pixels.
        arrow.anchoredPosition = s.Above
          ? new Vector2(bq.center.x, bq.yMax + 26 + wave)
          : new Vector2(bq.center.x, bq.yMin - 26 - wave);
        // The arrow grows in with e from zero size.
        arrow.localScale = Vector3.one * e;
        arrow.SetAsLastSibling();
        // Set last, the banner draws over the arrow.
        plate.SetAsLastSibling();
      }

      Image Img(string name, Sprite sp) {
        var m = Node(name, layer).gameObject.AddComponent<Image>();
        m.raycastTarget = false;
        m.sprite = sp;
        return m;
      }
      /// <summary>
      /// Cubic ease-out, 1 - (1 - t)^3, mapping 0 to 0 and 1 to 1.
      /// </summary>
      static float Ease(float t) { t = 1 - t; return 1 - t * t * t; }

      /// <summary>The first target still alive, or the layer itself when none is.</summary>
      RectTransform First(IList<RectTransform> ts) {
        foreach (var t in ts) if (t) return t;
        return layer;
      }

      /// <summary>One focus pane; hidden when there is nothing to shade.</summary>
      void Pane(Image im, float ax, float ay, float bx, float by, bool any, float a) {
        // A pane needs a positive width and height, so a target touching the top edge leaves the
        // top pane hidden.
        bool on = any && a > .001f && bx > ax && by > ay;
        im.gameObject.SetActive(on);
        if (!on) return;
        im.rectTransform.anchoredPosition = new Vector2((ax + bx) / 2, (ay + by) / 2);
        im.rectTransform.sizeDelta = new Vector2(bx - ax, by - ay);
        im.color = new Color(0, 0, 0, a);
      }

      /// <summary>Puts a spark at fraction <paramref name="f"/> of the way around the ring:
      /// along the six vertices of a hexagon, or along the four sides of a rectangle.</summary>
      static void Place(Image im, Vector2 c, Vector2 size, bool hex, float f, float a) {
        // Vertex k sits at 90 - 60k degrees on an ellipse with the ring's half-size as radii; V(6)
        // equals V(0), closing the loop.
        Vector2 V(int k) { float ang = (90 - k * 60) * Mathf.Deg2Rad; return new Vector2(Mathf.Cos(ang) * size.x / 2, Mathf.Sin(ang) * size.y / 2); }
        Vector2 off;
        if (hex) {
          // f 0.6 gives k 3 and r 0.6, part of the way from the bottom vertex to V(4).
          int k = Mathf.FloorToInt(f * 6);
          float r = f * 6 - k;
          off = Vector2.Lerp(V(k), V(k + 1), r);
        } else {
          // The path runs clockwise from the top-left corner; for a 100 by 50 frame, f 0.5 gives d
          // 150, which lands on the bottom-right corner (50, -25).
          float w = size.x, h = size.y, per = 2 * (w + h);
          float d = f * per;
          if (d < w) off = new Vector2(-w / 2 + d, h / 2);
          else if ((d -= w) < h) off = new Vector2(w / 2, h / 2 - d);
          else if ((d -= h) < w) off = new Vector2(w / 2 - d, -h / 2);
          else off = new Vector2(-w / 2, -h / 2 + (d -= w));
        }
        im.rectTransform.anchoredPosition = c + off;
        // Sparks are a fixed 22 pixels, whatever the size of the mark.
        im.rectTransform.sizeDelta = new Vector2(22, 22);
        im.color = new Color(1, .95f, .7f, .9f * a);
      }

      /// <summary>Rect of a child expressed in the overlay's own coordinates. Works at any nesting depth, unlike position + rect.</summary>
      Rect Bounds(RectTransform r) {
        var w = new Vector3[4];
        // Corners 0 and 2 are diagonally opposite, and min/max keeps the rect valid even if the
        // target is rotated or flipped.
        r.GetWorldCorners(w);
        Vector2 lo = layer.InverseTransformPoint(w[0]), hi = layer.InverseTransformPoint(w[2]);
        return Rect.MinMaxRect(Mathf.Min(lo.x, hi.x), Mathf.Min(lo.y, hi.y), Mathf.Max(lo.x, hi.x), Mathf.Max(lo.y, hi.y));
      }

      Vector2 Clamp(Vector2 p, Vector2 size) {
        // keep the whole banner inside the layer, a small margin from its edges
        const float margin = 8;
        var half = layer.rect.size / 2;
        // For a layer half-width of 960 and a banner 300 wide, x is held between -802 and 802.
        p.x = Mathf.Clamp(p.x, -half.x + size.x / 2 + margin, half.x - size.x / 2 - margin);
        p.y = Mathf.Clamp(p.y, -half.y + size.y / 2 + margin, half.y - size.y / 2 - margin);
        return p;
      }
    }

    // ---- sprites, built in code: white, so each Image tints them ----

    /// <summary>Finish a cached tutorial-mark sprite.
    /// border is (left,bottom,right,top) for 9-slicing.
    /// </summary>
    static Sprite Make(int w, int h, Color32[] px, Vector4 border = default) {
      // Clamp wrapping stops bilinear sampling from bleeding one edge of the texture into the
      // other.
      var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
      t.SetPixels32(px);
      t.Apply(false, true);    // no mipmaps; the CPU copy is released
      // Centred pivot, 100 pixels per unit, and a FullRect mesh, which sliced drawing uses; the
      // border is zero for the unsliced sprites.
      var sprite = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(.5f, .5f), 100, 0, SpriteMeshType.FullRect, border);
      return sprite;
    }
  }
}
