/*
 * Repositions Valheim's shared tooltip window every frame after UITooltip.LateUpdate, for
 * whichever tooltip owner is current. Anchor measures the owner and the character portrait in
 * screen pixels, then picks a rect to sit beside and a side: -1 for left, +1 for right, 0 for
 * none. Place shifts the window's rect sideways next to that anchor and hands the result to
 * TipSurface to settle against the screen and the slot or cursor. MoveOnScreen then turns the
 * pixel offset into a world move. The window is always the tooltip host's first child, and
 * ScreenRect and Bounds share one static corner buffer.
 */
using System;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree.Gear {
  /// <summary>
  ///   Moves Valheim's tooltip out beside the slot it belongs to, clear of the character
  ///   portrait, and keeps it on screen and off the slot or the cursor.
  /// </summary>
  [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.LateUpdate))]
  internal static class TooltipBeside {

    /// <summary>Marks the tip as soon as a hover starts.</summary>
    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
    private static class MarkOnHover {
      /// <summary>
      /// Marking at hover start gives the host its tip surface from its first frame, before any
      /// LateUpdate runs.
      /// </summary>
      private static void Postfix() => ClickThrough(UITooltip.m_tooltip);
    }

    /// <summary>
    /// One delegate serves every mark, and it reads the pinned state each time it is called rather
    /// than once when the mark is made.
    /// </summary>
    private static readonly Func<bool> pinned = () => ItemTooltip.Pinned;

    /// <summary>
    /// Runs after the other postfixes on LateUpdate, so this placement is the last one applied in
    /// the frame.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(UITooltip __instance) {
      // Every UITooltip runs LateUpdate, but only the current owner moves the shared window.
      if (__instance != UITooltip.m_current) return;

      ClickThrough(UITooltip.m_tooltip);
      Place(__instance);
      ItemTooltip.Compare.Place();
    }

    /// <summary>Marks the tip's host as a tip surface once, tied to whether the tooltip is pinned.</summary>
    internal static void ClickThrough(GameObject host) {
      if (host == null) return;
      // Marking only when no TipSurface is present lets this run every frame without stacking
      // components.
      if (host.GetComponent<TipSurface>() == null) TipSurface.Mark(host.transform, pinned, null);
    }

    /// <summary>Which side the owner's tip opens on, or none.</summary>
    internal static int Side(UITooltip owner) => Anchor(owner, out _);

    /// <summary>
    ///   The rect the owner's tip is placed beside, and the side it opens on.  An element over
    ///   the portrait, or not clear of it, is anchored on the portrait; otherwise the outermost
    ///   ancestor that holds the element's centre and is clear of the portrait is the anchor.
    /// </summary>
    internal static int Anchor(UITooltip owner, out Rect anchor) {
      anchor = default;

      RectTransform portrait = Module.CurrentSheet?.PortraitArea;
      // With no sheet, a hidden portrait, or an owner outside the portrait's parent, there is no
      // anchor and side 0 leaves the tip where Valheim put it.
      if (owner == null || portrait == null || !portrait.gameObject.activeInHierarchy ||
          portrait.parent == null) return 0;

      if (!(owner.transform is RectTransform own) || !own.gameObject.activeInHierarchy ||
          !own.IsChildOf(portrait.parent)) return 0;

      Rect inMenu = ScreenRect(portrait);

      // A rect is clear when it lies wholly to the left or to the right of the portrait.

      bool Clear(Rect glass) => glass.xMin >= inMenu.xMax - 0.5f || glass.xMax <= inMenu.xMin + 0.5f;

      Rect  element = ScreenRect(own);
      // An element on or overlapping the portrait is anchored on the portrait and opens on its
      // centre's side. For example, an element centre at x 400 against a portrait centre at 500
      // gives -1, the portrait's left.
      if (inMenu.Contains(element.center) || !Clear(element)) {
        anchor = inMenu;

        return element.center.x < inMenu.center.x ? -1 : +1;
      }

      anchor = element;

      // Each ancestor up to the portrait's parent that still holds the element's centre and is
      // clear of the portrait replaces the anchor, so the outermost one wins.

      for (RectTransform up = own.parent as RectTransform;
           up != null && up != portrait.parent; up = up.parent as RectTransform) {
        if (!up.gameObject.activeInHierarchy) continue;

        Rect glass = ScreenRect(up);
        // Ancestors under one pixel wide or tall are skipped, as are those that miss the element's
        // centre or overlap the portrait.
        if (glass.width < 1f || glass.height < 1f || !glass.Contains(element.center) || !Clear(glass)) continue;

        anchor = glass;
      }

      // The tip opens toward the portrait: an anchor left of the portrait's centre gets +1, its
      // right side.
      return anchor.center.x < inMenu.center.x ? +1 : -1;
    }

    private static readonly Vector3[] tip = new Vector3[4];

    /// <summary>The rect in screen pixels, seen through its canvas's camera.</summary>
    internal static Rect ScreenRect(RectTransform r) {
      r.GetWorldCorners(tip);
      Camera  camera = CameraOf(r);
      // Corners 0 and 2 are bottom left and top right; min and max are taken again because the
      // camera projection can flip them.
      Vector2 min    = RectTransformUtility.WorldToScreenPoint(camera, tip[0]);
      Vector2 max    = RectTransformUtility.WorldToScreenPoint(camera, tip[2]);
      Rect rect = Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y),
                                  Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));

      return rect;
    }

    internal static Rect Bounds(RectTransform r) {
      r.GetWorldCorners(tip);
      // The same two corners in world units, without any camera projection; depth is dropped.
      Rect rect = Rect.MinMaxRect(tip[0].x, tip[0].y, tip[2].x, tip[2].y);

      return rect;
    }

    private static Camera CameraOf(Transform t) {
      Canvas canvas = t.GetComponentInParent<Canvas>()?.rootCanvas;

      // RectTransformUtility expects a null camera for overlay canvases, and transforms with no
      // canvas are treated the same way.
      return canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay
          ? null
          : canvas.worldCamera;
    }

    /// <summary>
    ///   Moves a transform by an offset in screen pixels, measured as the change between two
    ///   points on the given plane.
    /// </summary>
    internal static void MoveOnScreen(Transform what, RectTransform plane, Vector2 pixels) {
      Camera     camera = CameraOf(plane);
      // Projects the plane's pivot, and the pivot moved by pixels, back onto the plane; their
      // world difference is the move. If either point misses the plane, nothing moves.
      Vector2    at     = RectTransformUtility.WorldToScreenPoint(camera, plane.position);

      if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(plane, at, camera, out Vector3 origin)) return;
      if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(plane, at + pixels, camera, out Vector3 dest)) return;

      what.position += dest - origin;
    }

    /// <summary>True while Valheim's tip overlaps the character portrait.</summary>
    internal static bool Covers() {
      GameObject host = UITooltip.m_tooltip;
      RectTransform portrait = Module.CurrentSheet?.PortraitArea;

      if (host == null || portrait == null) return false;
      if (host.transform.childCount == 0 || host.transform.GetChild(0) is not RectTransform window) return false;

      return ScreenRect(window).Overlaps(ScreenRect(portrait));
    }

    /// <summary>Places the tip of the tooltip currently shown.</summary>
    /// <returns>True when the window is open and has been moved.</returns>
    internal static bool Place() => Place(UITooltip.m_current);

    /// <summary>
    ///   Moves Valheim's tip beside its anchor, keeping it on screen and off the owner's slot,
    ///   or the cursor when the slot is not compact.
    /// </summary>
    /// <returns>True when the window is open and has been moved.</returns>
    internal static bool Place(UITooltip owner) {
      GameObject host = UITooltip.m_tooltip;
      if (host == null || !host.activeSelf || host.transform.childCount == 0) return false;

      if (host.transform.GetChild(0) is not RectTransform window) return false;

      // box keeps the measured rect, so the final offset is taken from where the window is now.
      Rect box = ScreenRect(window);                       // where it IS, and where it is wanted

      Rect goal    = box;

      int  side    = Anchor(owner, out Rect menu);
      if (side != 0) {
        // The margin scales with screen height: 8 pixels at 1080, about 10.7 at 1440.
        float margin = 8f * Screen.height / 1080f;

        // Only x moves. With side -1, menu xMin 500, margin 8 and box spanning 600 to 900, the
        // shift is -408, so the tip spans 192 to 492 and ends 8 pixels left of the anchor.
        goal.x += side < 0 ? menu.xMin - margin - box.xMax : menu.xMax + margin - box.xMin;
      }

      Rect screen = new Rect(0f, 0f, Screen.width, Screen.height);

      Rect best;
      if (ItemTooltip.Pinned || owner == null) {
        // A pinned tip, or one with no owner, is only kept on screen
        best = TipSurface.Inside(goal, screen);
      } else {
        Rect guard  = owner.transform is RectTransform slot ? ScreenRect(slot) : default;

        // A slot TipSurface deems compact is itself the area to avoid; otherwise it is a region
        // around the pointer sized 12 pixels at 1080.
        Rect avoid  = TipSurface.Compact(guard, screen) ? guard :
                      TipSurface.Around(ZInput.pointerPosition,
                                        12f * Screen.height / 1080f); // otherwise the cursor

        best = TipSurface.Clear(goal, avoid, screen, 8f * Screen.height / 1080f);
      }

      float dx = best.x - box.x;
      float dy = best.y - box.y;
      // Offsets under half a pixel on both axes are ignored, so the window does not creep by
      // fractions and false is returned.
      if (Mathf.Abs(dx) < 0.5f && Mathf.Abs(dy) < 0.5f) return false;

      MoveOnScreen(host.transform, window, new Vector2(dx, dy));

      return true;
    }
  }
}
