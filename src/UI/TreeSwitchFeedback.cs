/*
 * Drives the look of one tree-switch button from its hover, press, selection, chosen and attention
 * flags. Bind supplies the images and label and paints once; each event handler updates a flag and
 * calls Paint, which rebuilds the whole look from all flags. When attention is set on an
 * interactive button that is not chosen, Paint lazily builds a glow halo and a "!" badge, and
 * Update pulses them each frame until the call ends.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public sealed class TreeSwitchFeedback : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
        IPointerUpHandler, ISelectHandler, IDeselectHandler
    {
        private Button button;
        private Image face, warmth, line, focus;
        private TextMeshProUGUI label;
        private bool chosen, hovered, pressed, focused;

        // Attention glow: the in-game equivalent of a blinking terminal input.
        private Image glow;
        private GameObject badge;
        private bool attention;

        /// <summary>
        /// Must run before the button reacts, because Paint does nothing while button is null.
        /// </summary>
        public void Bind(Button b, Image background, Image tint, Image marker, Image focusLine,
            TextMeshProUGUI text)
        {
            button = b; face = background; warmth = tint; line = marker;
            focus = focusLine; label = text; Paint();
        }
        public void SetChosen(bool value) { chosen = value; Paint(); }

        public void SetAttention(bool value)
        {
            // Skips the repaint when the value is unchanged.
            if (attention == value) return;
            attention = value; Paint();
        }

        /// <summary>
        /// The prompt shows only on an interactive button that is not chosen.
        /// </summary>
        private bool Calling { get { return attention && !chosen && button != null && button.IsInteractable(); } }

        private void Ensure()
        {
            // Built once; without a face there is nothing to attach to.
            if (glow != null || face == null) return;
            var g = new GameObject("AttentionGlow", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            g.transform.SetParent(face.transform.parent, false);
            // Taking the face's sibling index places the glow before the face, so it draws behind
            // it.
            g.transform.SetSiblingIndex(face.transform.GetSiblingIndex());
            glow = g.GetComponent<Image>();
            glow.sprite = UiKit.ArtButton("hover");
            glow.type = Image.Type.Sliced;
            glow.raycastTarget = false;
            // Same rect as the face, a touch wider, so it reads as a halo not a decal.
            var fr = face.rectTransform;
            var gr = (RectTransform)g.transform;
            gr.anchorMin = fr.anchorMin; gr.anchorMax = fr.anchorMax; gr.pivot = fr.pivot;
            gr.sizeDelta = fr.sizeDelta + new Vector2(12, 12);
            // Growing by 12 and shifting by (pivot - 0.5) * 12 keeps the halo centred: with pivot
            // (0, 0) it moves by (-6, -6) and so extends 6 units past each edge.
            gr.anchoredPosition = fr.anchoredPosition + new Vector2((fr.pivot.x - 0.5f) * 12, (fr.pivot.y - 0.5f) * 12);

            var mark = new GameObject("AttentionBadge", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            mark.transform.SetParent(face.transform, false);
            var dot = mark.GetComponent<Image>();
            dot.sprite = UiKit.Disc;
            dot.color = RefinedUI.Gold;
            dot.raycastTarget = false;
            var dr = (RectTransform)mark.transform;
            // Anchored at the face's top-right corner, 8 units in and 6 down.
            dr.anchorMax = dr.anchorMin = new Vector2(1, 1);
            dr.pivot = new Vector2(0.5f, 0.5f);
            dr.anchoredPosition = new Vector2(-8, -6);
            dr.sizeDelta = new Vector2(22, 22);
            var t = UiKit.Text(mark.transform, "Mark", "!", 17, new Color(0.12f, 0.08f, 0.03f, 1), TextAlignmentOptions.Center, title: true);
            UiKit.Stretch(t.gameObject, 0, 0, 0, 0);
            t.raycastTarget = false;
            t.fontStyle = FontStyles.Bold;
            badge = mark;
        }

        // Eased rather than flashed: a hard blink is the look of an error, and a
        // "pick one of these" prompt must not read as something having gone wrong.
        private void Update()
        {
            if (!Calling || glow == null) return;
            // a runs from 0 to 1 with a period of about 1.57 s on unscaled time, so it keeps
            // pulsing while the game is paused; glow alpha spans 0.25 to 0.80, warmth 0.08 to
            // 0.22, badge scale 1.0 to 1.1.
            float a = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4f);
            glow.color = new Color(1f, 0.78f, 0.32f, 0.25f + 0.55f * a);
            warmth.color = new Color(0.70f, 0.40f, 0.06f, 0.08f + 0.14f * a);
            badge.transform.localScale = Vector3.one * (1f + 0.1f * a);
        }

        public void OnPointerEnter(PointerEventData e) { hovered = true; Paint(); }
        public void OnPointerExit(PointerEventData e) { hovered = false; Paint(); }
        public void OnPointerDown(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) { pressed = true; Paint(); } }
        public void OnPointerUp(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) { pressed = false; Paint(); } }
        public void OnSelect(BaseEventData e) { focused = true; Paint(); }
        public void OnDeselect(BaseEventData e) { focused = false; Paint(); }
        private void OnEnable() { Paint(); }
        /// <summary>
        /// Resetting the transient flags keeps a re-enabled button from showing a stale hover,
        /// press or focus.
        /// </summary>
        private void OnDisable() { hovered = pressed = focused = false; Paint(); }

        private void Paint()
        {
            if (button == null) return;
            bool interactive = button.IsInteractable();
            // Pressed counts only while the pointer is still over the button, so dragging off
            // shows the unpressed face.
            bool down = interactive && pressed && hovered;
            face.overrideSprite = null;
            // Priority: disabled, then pressed, then hover (also used for chosen or focused), then
            // normal.
            face.sprite = UiKit.ArtButton(!interactive ? "disabled" : down ? "pressed" : chosen || hovered || focused ? "hover" : "normal");
            face.color = Color.white;
            warmth.color = chosen && interactive ? new Color(.70f, .40f, .06f, down ? .100f : .180f) : Color.clear;
            line.enabled = chosen; line.color = interactive ? RefinedUI.Gold : RefinedUI.Muted;
            focus.enabled = focused && interactive;
            label.color = !interactive ? RefinedUI.Muted
                : chosen ? RefinedUI.Gold : RefinedUI.Ink;
            if (attention) Ensure();
            bool calling = Calling;
            // Clearing the colour and resetting the scale removes the last pulse Update left
            // behind.
            if (glow != null) { glow.gameObject.SetActive(calling); if (!calling) glow.color = Color.clear; }
            if (badge != null) { badge.SetActive(calling); badge.transform.localScale = Vector3.one; }
            // While calling, gold overrides the label colour chosen above.
            if (calling) label.color = RefinedUI.Gold;
        }
    }
}
