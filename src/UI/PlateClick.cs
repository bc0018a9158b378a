/*
 * Gives plates a click check polled in Update, an invisible raycast target shaped like a plate's
 * drawn art, and a once-per-frame gate shared by all plates. A click counts on left-button release
 * while the inventory is visible and the mouse is inside the plate's rect.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PassiveTree.UI;

/// <summary>
/// A click inside a plate, checked directly each frame: we don't go through IPointerClickHandler.
/// The action runs when the left button is released over the plate's rect while the inventory is open.
/// </summary>
sealed class PlateClick : MonoBehaviour
{
    public System.Action Act;

    void Update()
    {
        if (Act == null || !Input.GetMouseButtonUp(0) || !InventoryGui.IsVisible()) return;
        RectTransform r = transform as RectTransform;
        if (!r) return;
        Canvas canvas = GetComponentInParent<Canvas>();
        // Overlay canvases are hit-tested with no camera; other modes use the canvas camera.
        Camera cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        if (!RectTransformUtility.RectangleContainsScreenPoint(r, Input.mousePosition, cam)) return;
        Act();
    }

    /// <summary>The empty raycast target under a plate: the shape is the plate's box, the colour none.</summary>
    public static void HitArea(RectTransform plate)
    {
        // The child's name marks a plate that already has one, so repeated calls add nothing.
        if (!plate || plate.Find("PT_Hit")) return;
        GameObject go = new GameObject("PT_Hit", typeof(RectTransform)) { layer = plate.gameObject.layer };
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(plate, false);
        if (!SidePlates.Shown(plate, plate, out Rect r))
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;     // no art to take the shape from - the whole plate
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }
        else
        {
            // Example: plate 100×40 with pivot (0,0) and art filling it: box centre (50,20) minus
            // (50,20) gives anchored position (0,0).
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = r.size;
            // The drawn box is measured from the plate's pivot; the anchored position is measured from its centre.
            rt.anchoredPosition = r.center - Vector2.Scale(plate.rect.size, new Vector2(0.5f, 0.5f) - plate.pivot);
        }
        // The Image is added only after measuring, so the new child isn't counted in the plate's
        // box; a zero-alpha Image still catches raycasts.
        Graphic g = go.AddComponent<Image>();
        g.color = new Color(1f, 1f, 1f, 0f);
        g.raycastTarget = true;
    }

    // one action per frame, though a click may land on several plates at once
    static int frame = -1;
    /// <summary>
    /// Time.frameCount stamps the first call in a frame; later calls in that frame get false.
    /// </summary>
    public static bool Guard()
    {
        if (frame == Time.frameCount) return false;
        frame = Time.frameCount;
        return true;
    }
}
