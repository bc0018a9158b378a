using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // Feedback for the painted buttons. The sprite follows the button state, the sign, print and
    // label ease toward their state colours, the label dips while pressed, and controller
    // selection reads the same way as hover.
    public sealed class PaintedButtonFeedback : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler,
        ISelectHandler, IDeselectHandler
    {
        /// <summary>
        /// Multiplies the sign, print and label colours channel by channel; white leaves the state
        /// colours unchanged.
        /// </summary>
        public Color Tint = Color.white;

        private Button button;
        private Image background;
        private Image frame;
        private TextMeshProUGUI label;
        private bool hovered, pressed, focused;
        private bool primary;
        /// <summary>
        /// Label position with no press dip applied; the dip is always measured from here.
        /// </summary>
        private Vector2 labelRest;

        public void Bind(Button b, Image bg, Image edge, TextMeshProUGUI text, bool main)
        {
            button = b;
            background = bg;
            frame = edge;
            label = text;
            primary = main;
            if (label != null)
            {
                labelRest = label.rectTransform.anchoredPosition;
            }
            Paint(1f);
        }

        /// <summary>
        /// Call after moving the label by layout, else the ease pulls it back to the old spot.
        /// </summary>
        public void RefreshLabelRest()
        {
            if (label != null)
            {
                labelRest = label.rectTransform.anchoredPosition;
            }
        }

        public void OnPointerEnter(PointerEventData e) { hovered = true; }

        public void OnPointerExit(PointerEventData e) { hovered = false; }

        /// <summary>
        /// Only the left button counts as a press, so right or middle clicks never dip the label.
        /// </summary>
        public void OnPointerDown(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left)
            {
                pressed = true;
            }
        }

        public void OnPointerUp(PointerEventData e) { pressed = false; }

        public void OnSelect(BaseEventData e) { focused = true; }

        public void OnDeselect(BaseEventData e) { focused = false; }

        /// <summary>
        /// Clears every state and snaps at full weight, so a button shown again never starts in a
        /// stale hover or press look.
        /// </summary>
        private void OnDisable()
        {
            hovered = pressed = focused = false;
            Paint(1f);
        }

        private void Update()
        {
            // Frame-rate independent easing: each frame closes the same share per second, about 1
            // - e^-18 per second; at 60 fps t is about 0.26.
            Paint(1f - Mathf.Exp(-18f * Time.unscaledDeltaTime));
        }

        private void Paint(float t)
        {
            if (button == null)
            {
                return;
            }

            bool live = button.IsInteractable();
            bool lit = live && (hovered || focused);
            // Pressing and dragging off the button shows it raised again until the pointer
            // returns.
            bool down = live && pressed && hovered;

            // The sign is the frame graphic, the print the background graphic; both follow the
            // same state.
            var signTint = !live ? new Color(0.35f, 0.38f, 0.39f) :
                down ? new Color(0.55f, 0.55f, 0.50f) :
                lit ? Color.white :
                primary ? new Color(0.94f, 0.88f, 0.74f) : new Color(0.58f, 0.66f, 0.68f);
            // Pressed has no print tint of its own; the pressed sprite carries that state.
            var printTint = !live ? new Color(0.42f, 0.44f, 0.44f) :
                lit ? Color.white :
                primary ? new Color(0.88f, 0.88f, 0.88f) : new Color(0.92f, 0.94f, 0.94f);

            if (background != null)
            {
                background.sprite = UiKit.ArtButton(
                    !live ? "disabled" : down ? "pressed" : lit ? "hover" : "normal");
            }

            // The caller's tint rides on top of the state colours.
            Color signColor =
                !live ? new Color32(112, 122, 122, 255) :
                lit ? new Color32(255, 237, 190, 255) :
                primary ? new Color32(241, 222, 173, 255) : new Color32(211, 218, 209, 255);

            // Skipped for the default white, where the multiply would change nothing.
            if (Tint != Color.white)
            {
                printTint = new Color(printTint.r * Tint.r, printTint.g * Tint.g, printTint.b * Tint.b, printTint.a);
                signTint = new Color(signTint.r * Tint.r, signTint.g * Tint.g, signTint.b * Tint.b, signTint.a);
                signColor = new Color(signColor.r * Tint.r, signColor.g * Tint.g, signColor.b * Tint.b, signColor.a);
            }

            if (frame != null) { frame.color = Color.Lerp(frame.color, signTint, t); }
            if (background != null) { background.color = Color.Lerp(background.color, printTint, t); }

            if (label != null)
            {
                label.color = Color.Lerp(label.color, signColor, t);
                label.rectTransform.anchoredPosition = Vector2.Lerp(
                    label.rectTransform.anchoredPosition, labelRest + (down ? Vector2.down * 1.5f : Vector2.zero), t);
            }
        }
    }

    // A glow that turns by itself and breathes in strength and size.
    public class Radiance : MonoBehaviour
    {
        public Image Img;
        public float Spin = 9f;     // degrees per second
        public float Speed = 2f;    // breath rate, radians per second
        public float Min = 0.40f;   // dimmest point of the breath, as a share of full strength
        public float Grow = 0.10f;  // extra size at full strength

        private Color rest;
        private float phase;

        private void OnEnable()
        {
            // Falls back to the Image on the same object; with neither, Update does nothing.
            if (Img == null) { Img = GetComponent<Image>(); }
            if (Img != null) { rest = Img.color; }
            // Separate glows do not beat together.
            phase = UnityEngine.Random.value * 6.28f;
        }

        // Puts the resting colour back, so the next enable reads it rather than a breath frame.
        private void OnDisable()
        {
            if (Img != null) { Img.color = rest; }
        }

        // Holders record their own resting colour so the breath never reads a stale one.
        public void Rest(Color c) { rest = c; }

        private void Update()
        {
            if (Img == null) { return; }
            float wave = Time.unscaledTime * Speed + phase;
            // Breath runs from Min to 1; with Min 0.40 it spans 0.40 to 1.00.
            float breath = Min + (1f - Min) * (0.5f + 0.5f * Mathf.Sin(wave));
            Color c = rest;
            c.a = rest.a * breath;
            Img.color = c;
            Transform t = Img.rectTransform;
            t.localRotation = Quaternion.Euler(0f, 0f, Time.unscaledTime * Spin);
            // Size follows the breath, so with Grow 0.10 the scale runs from 1.04 to 1.10.
            t.localScale = Vector3.one * (1f + Grow * breath);
        }
    }
}
