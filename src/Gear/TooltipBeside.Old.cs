using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree.Gear
{
    /// <summary>
    /// After UITooltip has placed its box at the cursor, moves it beside the character
    /// sheet's portrait when its owner is on the sheet, and keeps it on screen.
    /// </summary>
    [HarmonyPatch(typeof(UITooltip), "LateUpdate")]
    internal static class TooltipBeside
    {
        /// <summary>Which side of the portrait the owner sits on: -1 left, 1 right, 0 when
        /// it is not on the sheet.</summary>
        internal static int Side(UITooltip owner)
        {
            var area = Module.CurrentSheet?.PortraitArea;
            if (owner == null || area == null || !area.gameObject.activeInHierarchy
                || area.parent == null) return 0;
            // Only an owner under the portrait's parent counts as on the sheet.
            if (!(owner.transform is RectTransform t) || !t.gameObject.activeInHierarchy
                || !t.IsChildOf(area.parent)) return 0;
            // Sides are compared in screen pixels, so canvases in different render modes still
            // line up.
            return ScreenRect(t).center.x < ScreenRect(area).center.x ? -1 : 1;
        }

        /// <summary>Align the current tooltip.</summary>
        internal static bool Place() { return Place(UITooltip.m_current); }

        /// <summary>
        /// Running last lets this see where UITooltip and any other patch left the box.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(UITooltip __instance)
        {
            // Only the tooltip currently shown is moved, so stale owners do not fight over it.
            if (__instance != UITooltip.m_current) return;
            ClickThrough(UITooltip.m_tooltip);
            Place(__instance);
            ItemTooltip.Compare.Place();
        }

        /// <summary>The tooltip takes pointer input only while pinned; otherwise clicks
        /// pass through to what lies under it.</summary>
        internal static void ClickThrough(GameObject host)
        {
            if (host == null) return;
            // The CanvasGroup is cached and found again only when the tooltip host changes.
            if (clickThrough == null || clickThrough.gameObject != host)
            {
                clickThrough = host.GetComponent<CanvasGroup>();
                if (clickThrough == null) clickThrough = host.AddComponent<CanvasGroup>();
            }
            bool want = ItemTooltip.Pinned;
            // Raycast blocking is written only on change.
            if (clickThrough.blocksRaycasts != want) clickThrough.blocksRaycasts = want;
            clickThrough.interactable = want;
        }

        private static CanvasGroup clickThrough;

        /// <summary>
        /// Moves the box beside the portrait when the owner is on the sheet, then clamps it
        /// to the screen. Returns false when nothing had to move.
        /// </summary>
        internal static bool Place(UITooltip owner)
        {
            var host = UITooltip.m_tooltip;
            // The visible box is the host's first child; with no child there is nothing to place.
            if (host == null || !host.activeSelf || host.transform.childCount == 0) return false;
            var box = host.transform.GetChild(0) as RectTransform;
            if (box == null) return false;

            var r = ScreenRect(box);
            float slide = 0f;
            int side = Side(owner);
            if (side != 0)
            {
                var paper = ScreenRect(Module.CurrentSheet.PortraitArea);
                // The gap scales with screen height: 8 px at 1080 rows, 16 px at 2160.
                float gap = 8f * Screen.height / 1080f;
                // Left side puts the box's right edge gap pixels left of the portrait; right side
                // puts its left edge gap pixels past it.
                slide = side < 0 ? paper.xMin - gap - r.xMax
                                 : paper.xMax + gap - r.xMin;
            }

            float px = r.xMin + slide;
            // After sliding, the x offset is clamped so the box stays within the screen width; a
            // box wider than the screen is pinned to x = 0.
            slide += Mathf.Clamp(px, 0f, Mathf.Max(0f, Screen.width - r.width)) - px;
            float py = Mathf.Clamp(r.yMin, 0f, Mathf.Max(0f, Screen.height - r.height)) - r.yMin;
            // Taller than the screen: keep its top edge on screen.
            if (r.height > Screen.height) py = Screen.height - r.yMax;
            // Shifts under half a pixel are skipped so the box does not jitter each frame.
            if (Mathf.Abs(slide) < 0.5f && Mathf.Abs(py) < 0.5f) return false;
            MoveOnScreen(host.transform, box, new Vector2(slide, py));
            return true;
        }

        internal static Rect Bounds(RectTransform r)
        {
            // Raw world corners, not screen pixels; corner 0 is bottom-left and 2 is top-right.
            r.GetWorldCorners(tip);
            return Rect.MinMaxRect(tip[0].x, tip[0].y, tip[2].x, tip[2].y);
        }

        /// <summary>The camera whose pixels <see cref="ScreenRect"/> means: none for an
        /// overlay canvas (Screen space - Overlay), this one's own for a camera canvas.</summary>
        private static Camera CameraOf(Transform t)
        {
            var canvas = t.GetComponentInParent<Canvas>()?.rootCanvas;
            return canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
        }

        /// <summary>The rect in screen pixels, whatever the canvas's render mode.</summary>
        internal static Rect ScreenRect(RectTransform r)
        {
            r.GetWorldCorners(tip);
            var cam = CameraOf(r);
            var lo = RectTransformUtility.WorldToScreenPoint(cam, tip[0]);
            var hi = RectTransformUtility.WorldToScreenPoint(cam, tip[2]);
            // Min and max are taken again because a camera can flip the projected corners.
            return Rect.MinMaxRect(Mathf.Min(lo.x, hi.x), Mathf.Min(lo.y, hi.y),
                                   Mathf.Max(lo.x, hi.x), Mathf.Max(lo.y, hi.y));
        }

        /// <summary>Move a transform by a distance in screen pixels, measured in the plane
        /// of the given rect.</summary>
        internal static void MoveOnScreen(Transform what, RectTransform plane, Vector2 pixels)
        {
            var cam = CameraOf(plane);
            var at = RectTransformUtility.WorldToScreenPoint(cam, plane.position);
            // The move is applied only when both screen points hit the rect's plane; otherwise the
            // transform stays put.
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(plane, at, cam, out var from)
                && RectTransformUtility.ScreenPointToWorldPointInRectangle(plane, at + pixels, cam, out var to))
            {
                what.position += to - from;
            }
        }

        /// <summary>Whether the live box overlaps the sheet's portrait.</summary>
        internal static bool Covers()
        {
            var host = UITooltip.m_tooltip;
            var area = Module.CurrentSheet?.PortraitArea;
            if (host == null || area == null || host.transform.childCount == 0
                || !(host.transform.GetChild(0) is RectTransform box)) return false;
            return ScreenRect(box).Overlaps(ScreenRect(area));
        }

        /// <summary>
        /// Shared corner buffer; these methods are not reentrant across threads.
        /// </summary>
        private static readonly Vector3[] tip = new Vector3[4];
    }
}
