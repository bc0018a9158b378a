/*
 * Sits on the viewport behind the nodes and turns drag deltas into window panning and wheel steps
 * into zooming. A click on empty ground first offers itself to the nest field; if that field does
 * not take it, the click clears search focus and the tooltip.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree.UI
{
    /// Drag to pan and scroll to zoom, on the tree's viewport behind the nodes. Clicking empty ground ends a
    /// focused search.
    public class PanZoom : MonoBehaviour, IDragHandler, IScrollHandler, IPointerClickHandler
    {
        public TreeWindow window;                          // per-node clicks go by node identity instead

        public void OnDrag(PointerEventData e) { window.Pan(e.delta); }
        public void OnScroll(PointerEventData e) { window.Zoom(e.scrollDelta.y); }
        public void OnPointerClick(PointerEventData e)
        {
            // A left click that didn't drag may be taken by the nest field first; otherwise empty space
            // releases focus.
            if (e.button == PointerEventData.InputButton.Left && !e.dragging && window.NestFieldClick()) return;
            // Drags, right clicks and left clicks the nest field refuses all end up here.
            window.FocusSearch(false);
            window.HideTooltip();
        }
    }
}
