/*
 * Runs a callback when the left mouse button is released over this object's rectangle while the
 * inventory window is visible, testing the pointer position itself in Update instead of relying on
 * UI event handlers. HitArea gives a plate a transparent child Image that catches raycasts, sized
 * to the plate's visible bounds as measured by SidePlates.Shown, or stretched over the whole plate
 * when nothing visible is found. Guard is a static per-frame throttle that every instance and
 * caller shares.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace PassiveTree.UI
{
    /// <summary>
    /// Клик по боковой панели: отпускание левой кнопки мыши над ее прямоугольником ловим сами,
    /// пока открыт инвентарь.
    /// </summary>
    internal sealed class PlateClick : MonoBehaviour
    {
        /// <summary>
        /// Update does nothing while this is null, so a plate without a callback ignores clicks.
        /// </summary>
        public System.Action Act;

        /// <summary>
        /// Holds the Time.frameCount of the last Guard call that returned true; -1 lets the first
        /// call pass.
        /// </summary>
        static int frame = -1;

        /// <summary>
        /// Не больше одного срабатывания за кадр.
        /// </summary>
        public static bool Guard()
        {
            // A second call in the same frame fails: at frame 100 the first caller gets true and
            // stores 100, and the next caller sees 100 and gets false.
            if (frame == Time.frameCount)
                return false;
            frame = Time.frameCount;
            return true;
        }

        static readonly Vector3[] c = new Vector3[4];

        void Update()
        {
            if (Act == null || !Input.GetMouseButtonUp(0) || !InventoryGui.IsVisible())
                return;
            RectTransform rt = transform as RectTransform;
            if (!rt)
                return;
            Canvas canvas = GetComponentInParent<Canvas>();
            // Screen Space Overlay canvases need a null camera for the point test; other render
            // modes use the canvas's world camera.
            Camera cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            if (!RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, cam))
                return;
            Act();
        }

        /// <summary>
        /// Прозрачная цель для лучей по видимой границе панели; если видимого нет - на всю панель.
        /// </summary>
        public static void HitArea(RectTransform plate)
        {
            // A child named PT_Hit means the target already exists, so repeated calls add only
            // one.
            if (!plate || plate.Find("PT_Hit"))
                return;
            GameObject go = new GameObject("PT_Hit", typeof(RectTransform));
            go.layer = plate.gameObject.layer;
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(plate, false);
            Rect box;
            if (!SidePlates.Shown(plate, plate, out box))
            {
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
            }
            else
            {
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = box.size;
                // Shown measures in the plate's local space, whose origin is the pivot, while a
                // center-anchored child is placed from the rect center, so the center-to-pivot
                // offset is subtracted: a 200x100 plate with pivot (0,0) has that offset at
                // (100,50), so a box centered at (100,50) gives anchoredPosition zero.
                rt.anchoredPosition = box.center - Vector2.Scale(plate.rect.size, new Vector2(0.5f, 0.5f) - plate.pivot);
            }
            Graphic hit = go.AddComponent<Image>();
            // Alpha zero keeps the target invisible while still catching rays, and keeps Shown
            // from counting it because that skips alpha below 0.02.
            hit.color = new Color(1f, 1f, 1f, 0f);
            hit.raycastTarget = true;
        }
    }
}
