/*
 * Keeps tooltip panels from taking the pointer unless their owner's checks allow it, and places
 * panels clear of the pointer. Mark attaches a TipSurface with two checks. Every LateUpdate, Sync
 * copies Takes into the panel's CanvasGroup, and the Harmony filter on GraphicRaycaster drops hits
 * under any live passive surface. The static live set is shared by both paths and lets them stop
 * at once when empty. Clear, Inside and NearPointer do the placement math, and TitleBannerGraphic
 * draws the banner as an outline mesh.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
  /// <summary>
  /// A tooltip panel that paints, but blocks nobody's pointer, unless its owner says otherwise.
  /// <para>
  /// The panel takes the pointer while it has been opened, or while alt is held and its owner's
  /// <c>takes</c> check agrees. Otherwise raycasts pass through it: its <see cref="CanvasGroup"/>
  /// stops blocking them, and the raycaster filter below drops any hit on it.
  /// </para>
  /// </summary>
  public sealed class TipSurface : MonoBehaviour
  {
    /// <summary>
    /// The owner's check, asked only while alt is held.
    /// </summary>
    Func<bool> takes;
    /// <summary>
    /// The owner's check that makes the panel take the pointer without alt.
    /// </summary>
    Func<bool> opened;
    /// <summary>
    /// True only when the caller passed the Readable delegate itself; it only changes the label
    /// Shown prints.
    /// </summary>
    bool       readable;

    // Found, or added, on the first sync.
    CanvasGroup group;

    /// <summary>
    /// Surfaces that are enabled now, added and removed by OnEnable and OnDisable.
    /// </summary>
    static readonly HashSet<TipSurface> live = new HashSet<TipSurface>();

    /// <summary>Always holds: the tooltip may take the pointer whenever alt is held.</summary>
    public static readonly Func<bool> Readable = () => true;

    /// <summary>
    /// Makes a tooltip panel passive, with the checks that decide when it takes the pointer.
    /// </summary>
    public static TipSurface Mark(Component root, Func<bool> takes = null, Func<bool> opened = null)
    {
      // A null root gives null, and nothing is attached.
      if (root == null) return null;

      var t = root.GetComponent<TipSurface>();

      if (t == null) t = root.gameObject.AddComponent<TipSurface>();

      // A second Mark replaces both checks rather than adding to them.
      t.takes    = takes;
      t.opened   = opened;
      t.readable = takes == Readable;

      // Applied at once, so the CanvasGroup is right before the next LateUpdate.
      t.Sync();

      return t;
    }

    /// <summary>Whether the pointer stops here: alt being held, or the body having been opened.</summary>
    public bool Takes
    {
      get
      {
        // opened wins without alt, and takes is not called unless alt is held. For example, with
        // opened null, takes set to Readable and alt held, the result is true. A check that throws
        // counts as false, so the panel stays passive.
        try { return (opened != null && opened()) || (takes != null && ItemTooltip.AltHeld && takes()); }
        catch { return false; }
      }
    }

    /// <summary>
    /// Syncs on enable, so a panel shown again does not block the pointer for a frame with stale
    /// settings.
    /// </summary>
    void OnEnable()  { live.Add(this);    Sync(); }
    void OnDisable() { live.Remove(this); }

    /// <summary>
    /// Re-checked every frame, so pressing or releasing alt takes effect within one frame.
    /// </summary>
    void LateUpdate() => Sync();

    void Sync()
    {
      if (group == null)
      {
        group = GetComponent<CanvasGroup>();

        if (group == null) group = gameObject.AddComponent<CanvasGroup>();
      }

      bool stop = Takes;

      // Written only on a change, so unchanged frames set nothing.
      if (group.blocksRaycasts != stop) group.blocksRaycasts = stop;

      // Interactable only when the owner gave a check that can ever let it take the pointer.
      bool interactable = takes != null || opened != null;

      if (group.interactable != interactable) group.interactable = interactable;
    }

    /// <summary>
    /// Whether <paramref name="go"/> sits under a tip that lets the pointer through. Quick to say no
    /// while no tips are live.
    /// </summary>
    internal static bool Passive(GameObject go)
    {
      // Without any live surface, the parent search is skipped.
      if (go == null || live.Count == 0) return false;

      // Includes go itself; only the nearest surface up the hierarchy decides, even when surfaces
      // are nested.
      TipSurface t = go.GetComponentInParent<TipSurface>();

      return t != null && !t.Takes;
    }

    /// <summary>
    /// The tips that are standing, by name, with whether each takes the pointer and why.
    /// </summary>
    internal static List<string> Shown()
    {
      var names = new List<string>();

      // Skips destroyed and inactive entries; "(read)" marks the Readable check and "(held)" any
      // other reason for taking.
      foreach (TipSurface t in live)
        if (t != null && t.isActiveAndEnabled)
          names.Add(t.name + (t.Takes ? (t.readable ? " (read)" : " (held)") : ""));

      return names;
    }

    /// <summary>
    /// Moves <paramref name="want"/> clear of <paramref name="avoid"/> inside <paramref name="bounds"/>.
    /// <para>
    /// The four sides of <paramref name="avoid"/> are tried, <paramref name="gap"/> apart from it; of
    /// those that land clear, the one nearest to <paramref name="want"/> wins. If none is clear, the
    /// least covered side is taken, unless staying put covers no more.
    /// </para>
    /// </summary>
    public static Rect Clear(Rect want, Rect avoid, Rect bounds, float gap = 8f)
    {
      // Candidates are always clamped into bounds, which can push one back onto avoid.
      Rect home = Inside(want, bounds);

      // An empty avoid rectangle, or a home that already misses it, ends the search at home.
      if (avoid.width <= 0 || avoid.height <= 0 || !home.Overlaps(avoid)) return home;

      // In order: beyond xMax, before xMin, before yMin and past yMax, each keeping want's other
      // coordinate.
      var sides = new[]
      {
        Inside(new Rect(avoid.xMax + gap, want.y, want.width, want.height),        bounds),
        Inside(new Rect(avoid.xMin - gap - want.width, want.y, want.width, want.height), bounds),
        Inside(new Rect(want.x, avoid.yMin - gap - want.height, want.width, want.height), bounds),
        Inside(new Rect(want.x, avoid.yMax + gap, want.width, want.height),        bounds),
      };

      var best      = home;
      var bestBad   = float.MaxValue;
      var foundClear = false;

      foreach (Rect s in sides)
      {
        bool  clear = !s.Overlaps(avoid);
        // Clear candidates score by squared distance from want and covered ones by overlap area;
        // the two are never compared with each other.
        float bad   = clear ? (s.position - want.position).sqrMagnitude : Covered(s, avoid);

        // The first clear candidate replaces any covered best. After that, covered ones are
        // ignored, and a tie keeps the earlier side. With want (100,100,50,40) and avoid
        // (90,90,24,24), the right and top sides both score 484, so the right side at x 122 wins.
        if (clear && !foundClear) { foundClear = true; best = s; bestBad = bad; }
        else if (clear == foundClear && bad < bestBad) { best = s; bestBad = bad; }
      }

      // Nothing was clear, and the other sides were no better than staying put: stay.
      return !foundClear && Covered(home, avoid) <= bestBad ? home : best;
    }

    /// <summary>A square region around <paramref name="point"/>, for when only a point, not a card, is known.</summary>
    public static Rect Around(Vector2 point, float r) => new Rect(point.x - r, point.y - r, r * 2, r * 2);

    /// <summary>
    /// Whether <paramref name="r"/> is a small, non-empty patch of <paramref name="bounds"/>: at most a
    /// quarter of its width and 30% of its height.
    /// </summary>
    public static bool Compact(Rect r, Rect bounds)
      => r.width > 0 && r.height > 0 && r.width <= bounds.width * 0.25f && r.height <= bounds.height * 0.3f;

    static float Covered(Rect a, Rect b)
    {
      float x = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
      float y = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);

      // Rectangles that only touch or lie apart cover 0.
      return x <= 0 || y <= 0 ? 0 : x * y;
    }

    /// <summary>Keeps a rectangle wholly inside a bounds rectangle, shrinking nothing.</summary>
    public static Rect Inside(Rect r, Rect b)
    {
      // Too wide to fit pins the left edge to bounds. For example, bounds from 8 to 192 and a
      // width-50 rect at x 170 clamps to 142.
      float x = r.width  >= b.width  ? b.xMin : Mathf.Clamp(r.x, b.xMin, b.xMax - r.width);
      // Too tall to fit pins the top edge, so the overflow falls below bounds.
      float y = r.height >= b.height ? b.yMax - r.height : Mathf.Clamp(r.y, b.yMin, b.yMax - r.height);

      return new Rect(x, y, r.width, r.height);
    }

    /// <summary>
    /// Puts a tooltip panel beside the screen point it should explain, inside <paramref name="area"/>.
    /// <para>
    /// The panel is offset from the pointer and kept clear of a small square around it, within an
    /// 8-unit margin of the area, sized by the panel's own rect and scale. <paramref name="cam"/> is
    /// the canvas camera, null for a screen-space overlay canvas.
    /// </para>
    /// </summary>
    public static void NearPointer(RectTransform panel, RectTransform area, Vector2 screenPos, Camera cam = null)
    {
      if (panel == null || area == null) return;

      Vector2 p;
      // p is in the area's local space, measured from its pivot.
      RectTransformUtility.ScreenPointToLocalPointInRectangle(area, screenPos, cam, out p);

      Vector2 s = area.rect.size;

      // Measured from the area's bottom-left corner.
      Vector2 p0 = p - area.rect.min;

      // sizeDelta is the panel's size only when its anchors meet at one point.
      Vector2 size = new Vector2(panel.sizeDelta.x * panel.localScale.x,
                                  panel.sizeDelta.y * panel.localScale.y);

      // The wanted spot is 18 right and 14 up from the pointer, and it avoids a 24-unit square
      // centred on the pointer.
      Rect r = Clear(new Rect(p0.x + 18, p0.y + 14, size.x, size.y),
                     Around(p0, 12),
                     new Rect(8, 8, s.x - 16, s.y - 16));

      // The top-left corner, measured from the area's bottom-left, lands right only when the panel
      // pivots at its top-left and anchors at that corner.
      panel.anchoredPosition = new Vector2(r.x, r.yMax);
    }

    // ------------------------------------------------------------------
    // The filter itself

    [HarmonyPatch(typeof(GraphicRaycaster), nameof(GraphicRaycaster.Raycast),
      typeof(PointerEventData), typeof(List<RaycastResult>))]
    static class Filter
    {
      /// <summary>
      /// Counts hits already in the list, so only hits this raycaster appends are examined.
      /// </summary>
      static void Prefix(List<RaycastResult> resultAppendList, out int __state)
        => __state = resultAppendList != null ? resultAppendList.Count : 0;

      static void Postfix(List<RaycastResult> resultAppendList, int __state)
      {
        if (resultAppendList == null || live.Count == 0) return;

        // Runs backwards so removals leave the indices still to be visited unchanged.
        for (int i = resultAppendList.Count - 1; i >= __state; i--)
          if (Passive(resultAppendList[i].gameObject)) resultAppendList.RemoveAt(i);
      }
    }
  }

  /// <summary>
  /// Paints the title banner's picture onto a shape that matches the artwork's own edges.
  /// <para>
  /// The mesh follows the picture's outline instead of its whole rectangle, so the corners outside
  /// the artwork are not drawn at all.
  /// </para>
  /// </summary>
  internal sealed class TitleBannerGraphic : MaskableGraphic
  {
    /// <summary>
    /// Null until SetArtwork; without it a white texture is used.
    /// </summary>
    Sprite artwork;

    /// <summary>The picture's own boundary, in texture pixels, clockwise from the left end.</summary>
    public static readonly Vector2[] Contour = new[]
    {
      new Vector2(5, 339), new Vector2(15, 334), new Vector2(113, 218), new Vector2(129, 231),
      new Vector2(207, 233), new Vector2(221, 220), new Vector2(1818, 220), new Vector2(1835, 233),
      new Vector2(1917, 233), new Vector2(1932, 218), new Vector2(2034, 333), new Vector2(2043, 339),
      new Vector2(2030, 345), new Vector2(1932, 461), new Vector2(1918, 448), new Vector2(1835, 448),
      new Vector2(1820, 461), new Vector2(220, 461), new Vector2(208, 448), new Vector2(130, 448), new Vector2(114, 461), new Vector2(18, 346)
    };

    /// <summary>
    /// The outline's triangles: a fan about its last point, with each notch in the edge cut off as a
    /// triangle of its own.
    /// </summary>
    public static readonly int[] Triangles = new[]
    {
      21, 0, 1,    21, 1, 2,    21, 2, 3,    21, 3, 4,
      4, 5, 6,     21, 4, 6,    21, 6, 7,    21, 7, 8,
      8, 9, 10,    21, 8, 10,   21, 10, 11,  21, 11, 12,
      12, 13, 14,  21, 12, 14,  21, 14, 15,  21, 15, 16,
      16, 17, 18,  21, 16, 18,  21, 18, 19,  19, 20, 21
    };

    public override Texture mainTexture => artwork != null ? artwork.texture : Texture2D.whiteTexture;

    /// <summary>
    /// Marks layout, vertices and material dirty, so both the texture and the mesh are rebuilt.
    /// </summary>
    public void SetArtwork(Sprite sprite) { artwork = sprite; SetAllDirty(); }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
      vh.Clear();

      Rect r = rectTransform.rect;

      // Maps one contour point into the rect and adds it as a vertex, so vertex indices follow
      // Contour order.
      void Add(Vector2 p)
      {
        var v = UIVertex.simpleVert;

        v.color    = color;
        // x spreads 0 to 2048 across the width. y flips so that 461 lands on the bottom edge and
        // 218 on the top, since 461 - 218 = 243. All contour points lie in that range.
        v.position = new Vector3(r.xMin + p.x / 2048f * r.width, r.yMin + (461f - p.y) / 243f * r.height, 0);
        // v is flipped from the contour's downward y, because UVs count from the bottom.
        v.uv0      = new Vector2(p.x / 2048f, 1f - p.y / 684f);

        vh.AddVert(v);
      }

      foreach (Vector2 p in Contour) Add(p);

      // Each triple indexes Contour positions, since vertices were added in that order.
      for (int i = 0; i < Triangles.Length; i += 3)
        vh.AddTriangle(Triangles[i], Triangles[i + 1], Triangles[i + 2]);
    }
  }
}
