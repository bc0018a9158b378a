using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UTooltip = UITooltip;

namespace PassiveTree.UI
{
    // Gives ellipsized TMP labels under a root the game's native hover tooltip with the complete string.
    // The labels under the root are rescanned periodically and on demand; while the pointer is over a label
    // whose text does not fit, the game's tooltip is attached to it and shown.
    public sealed class TruncatedTip : MonoBehaviour
    {
        private readonly List<TMP_Text> texts = new List<TMP_Text>();
        private TMP_Text current;
        private float nextScan;
        /// <summary>
        /// With a one-second interval, a label spawned under a still pointer gets its tip within
        /// about a second, without a manual Rescan.
        /// </summary>
        private const float ScanEvery = 1f; // the tracker's dynamically spawned children appear/disappear under the pointer

        private static readonly HashSet<UTooltip> ours = new HashSet<UTooltip>(); // tooltips we created, so reuse is safe across rebuilds
        private static GameObject prefab;

        public static TruncatedTip Watch(Transform root)
        {
            if (root == null) return null;
            // Reuses an existing hook on the root, so repeated calls never stack components.
            TruncatedTip t = root.GetComponent<TruncatedTip>() ?? root.gameObject.AddComponent<TruncatedTip>();
            t.Rescan();
            return t;
        }

        /// <summary>Re-collect the ellipsized labels under this hook's root and restart the rescan timer.</summary>
        public void Rescan()
        {
            // Unscaled time keeps rescans running while game time is paused.
            nextScan = Time.unscaledTime + ScanEvery;
            texts.Clear();
            foreach (TMP_Text t in GetComponentsInChildren<TMP_Text>(true))
                if (t != null && t.overflowMode == TextOverflowModes.Ellipsis) texts.Add(t);
        }

        /// <summary>True when the label's text does not fit: either TMP reports it truncated, or an unwrapped
        /// label's preferred width exceeds its rect.</summary>
        public static bool Cut(TMP_Text t)
        {
            if (t == null || string.IsNullOrEmpty(t.text)) return false;
            if (t.isTextTruncated) return true;
            Rect r = t.rectTransform.rect;
            // The half-pixel margin keeps rounding noise from marking a fitting label as cut.
            return t.textWrappingMode == TextWrappingModes.NoWrap && t.preferredWidth > r.width + 0.5f;
        }

        private static GameObject Prefab()
        {
            if (prefab != null) return prefab;
            InventoryGui gui = InventoryGui.instance;
            GameObject element = gui != null && gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
            UTooltip tip = element != null ? element.GetComponentInChildren<UTooltip>(true) : null;
            prefab = tip != null ? tip.m_tooltipPrefab : null; // null until the inventory GUI exists — retried per call
            return prefab;
        }

        private static Camera CamOf(TMP_Text t)
        {
            Canvas c = t.canvas;
            // Overlay canvases need a null camera for screen-point tests; other modes use the
            // canvas camera.
            return c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;
        }

        private static bool Under(TMP_Text t, Vector2 p)
        {
            // Inactive or nearly transparent labels are skipped, so an invisible label takes no
            // hover.
            if (!t.isActiveAndEnabled || t.color.a <= 0.01f) return false;
            Camera cam = CamOf(t);
            if (!RectTransformUtility.RectangleContainsScreenPoint(t.rectTransform, p, cam)) return false;
            // A mask clips input too — no tip for a hidden glyph.
            RectMask2D m = t.GetComponentInParent<RectMask2D>();
            return m == null || RectTransformUtility.RectangleContainsScreenPoint(m.rectTransform, p, cam);
        }

        /// <summary>The string to show for a cut label: its full text, or an empty string for no label.</summary>
        public static string FullText(TMP_Text t)
        {
            return t != null ? t.text : "";
        }

        private void Update()
        {
            if (Time.unscaledTime >= nextScan) Rescan();
            Vector2 p = ZInput.pointerPosition;
            TMP_Text hit = null;
            for (int i = 0; i < texts.Count; i++)
            {
                TMP_Text t = texts[i];
                if (t != null && Under(t, p)) { hit = t; break; }
            }
            if (hit != null && !Cut(hit)) hit = null; // labels fit → stock behaviour (no tip)
            // The tip is shown only when the hovered label changes, not every frame; leaving a
            // label just clears current.
            if (hit == current) return;
            current = hit;
            if (hit != null) Show(hit);
        }

        /// <summary>Attaches the game's tooltip to a cut label (unless the label already carries someone else's
        /// tooltip), fills it with the full text and shows it. Returns false when nothing was shown.</summary>
        public static bool Show(TMP_Text t)
        {
            if (t == null || !Cut(t)) return false;
            UTooltip tip = t.GetComponent<UTooltip>();
            // A tooltip this class did not add and that carries text or a topic is left untouched.
            if (tip != null && !ours.Contains(tip) && (tip.m_text != "" || tip.m_topic != "")) return false; // a game tooltip someone else set
            GameObject pf = Prefab();
            if (pf == null) return false; // prefab not available yet — don't cache null into m_tooltipPrefab
            // Added tooltips are recorded in a static set, so a later Show on the same label
            // reuses them even after another instance rescans.
            if (tip == null) { tip = t.gameObject.AddComponent<UTooltip>(); ours.Add(tip); }
            tip.m_tooltipPrefab = pf;
            // Clearing the topic leaves only the full text in the tooltip.
            tip.m_topic = "";
            tip.m_text = FullText(t);
            tip.OnHoverStart(t.gameObject);
            return true;
        }

        private void OnDisable()
        {
            // Clearing current makes the next hover after re-enabling show the tip again.
            current = null;
        }
    }
}
