/*
 * Builds a collapsible controls legend: a header button with a title and a chevron, and a list of
 * key and action rows under it. Build creates everything once and measures the rows to get the
 * open height. Toggle flips expanded, and Apply sets the list's visibility, the panel height and
 * the chevron rotation from that flag. Place rescales the panel and raises it when debug is set.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // Сворачиваемая подсказка по управлению деревом.
    internal sealed class TreeControlsHelp : MonoBehaviour
    {
        public const float Width = 318f;
        public const float HeaderHeight = 36f;
        private RectTransform panel;
        private RectTransform list;
        private Image arrow;
        /// <summary>
        /// Starts expanded; the Apply call at the end of Build uses this value.
        /// </summary>
        private bool expanded = true;
        /// <summary>
        /// The header plus the row heights plus 12 of bottom padding, computed once in Build.
        /// </summary>
        private float openHeight;

        public static TreeControlsHelp Create(Transform parent)
        {
            // Build runs before the component is returned, because Toggle, Apply and Place all use
            // the fields it sets.
            var panel = UiKit.Go("TreeControlsHelp", parent).AddComponent<TreeControlsHelp>();
            panel.Build();
            return panel;
        }

        private void Build()
        {
            panel = GetComponent<RectTransform>();
            // Панель держится в правом нижнем углу дерева.
            UiKit.Rect(gameObject, new Vector2(1, 0), new Vector2(-24f, 116f),
                new Vector2(Width, 220f), new Vector2(1, 0));

            Image background = UiKit.Image(panel, "Background", UiKit.White,
                new Color32(7, 12, 15, 218), Image.Type.Simple);
            background.preserveAspect = false;
            background.raycastTarget = true;
            UiKit.Stretch(background.gameObject, 0, 0, 0, 0);

            Image edge = UiKit.Image(panel, "TopEdge", UiKit.White,
                new Color32(110, 99, 72, 130), Image.Type.Simple);
            edge.preserveAspect = false;
            UiKit.Rect(edge.gameObject, new Vector2(0, 1), Vector2.zero,
                new Vector2(Width, 1f), new Vector2(0, 1));

            // A transparent strip across the full width of the header is the click target for
            // collapsing.
            Image toggle = UiKit.Image(panel, "ToggleHelp", UiKit.White, Color.clear, Image.Type.Simple);
            toggle.raycastTarget = true;
            toggle.preserveAspect = false;
            UiKit.Rect(toggle.gameObject, new Vector2(0, 1), Vector2.zero,
                new Vector2(Width, HeaderHeight), new Vector2(0, 1));
            TextMeshProUGUI title = UiKit.Text(toggle.transform, "Label",
                L.Id("ui.tree-controls-help.controls", "Controls"), 16, RefinedUI.Ink,
                TextAlignmentOptions.Left);
            // The 40 inset on the right leaves room for the chevron.
            UiKit.Stretch(title.gameObject, 14f, 40f, 0f, 0f);
            arrow = UiKit.Image(toggle.transform, "Chevron", UiKit.White, Color.clear,
                Image.Type.Simple);
            arrow.preserveAspect = false;
            UiKit.Rect(arrow.gameObject, new Vector2(1, 0.5f), new Vector2(-20f, 0f),
                new Vector2(18f, 18f));
            // Two 9×1.5 strokes, offset by ∓3 and rotated by ∓45°, form the chevron; Apply turns
            // the whole chevron by 180° when collapsed.
            for (int i = 0; i < 2; i++)
            {
                Image arm = UiKit.Image(arrow.transform, "Stroke" + i, UiKit.White,
                    RefinedUI.Muted, Image.Type.Simple);
                arm.preserveAspect = false;
                UiKit.Rect(arm.gameObject, new Vector2(0.5f, 0.5f),
                    new Vector2(i == 0 ? -3f : 3f, 0f), new Vector2(9f, 1.5f));
                arm.rectTransform.localRotation = Quaternion.Euler(0f, 0f, i == 0 ? -45f : 45f);
            }
            Button button = toggle.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.ColorTint;
            // The title is the tint target, so hover and press colour the text.
            button.targetGraphic = title;
            button.onClick.AddListener(Toggle);
            var colors = button.colors;
            colors.highlightedColor = new Color(1f, .9f, .65f);
            colors.pressedColor = new Color(.65f, .6f, .5f);
            colors.fadeDuration = .1f;
            button.colors = colors;

            // The list starts 36 below the top, directly under the header of HeaderHeight.
            list = UiKit.Rect(UiKit.Go("Commands", panel), new Vector2(0, 1),
                new Vector2(14f, -36f), new Vector2(290f, 180f), new Vector2(0, 1));
            var rows = new[]
            {
                (L.Id("ui.tree-controls-help.lmb", "LMB"), L.Id("ui.tree-controls-help.take-a-node", "Take a node")),
                (L.Id("ui.tree-controls-help.rmb", "RMB"), L.Id("ui.tree-controls-help.refund-a-point", "Refund a point")),
                (L.Id("ui.tree-controls-help.alt", "Alt"), L.Id("ui.tree-controls-help.pin-the-tooltip", "Pin the tooltip")),
                (L.Id("ui.tree-controls-help.wheel", "Wheel / + −"), L.Id("ui.tree-controls-help.zoom-the-tree", "Zoom the tree")),
                (L.Id("ui.tree-controls-help.home", "Home"), L.Id("ui.tree-controls-help.fit-the-tree", "Fit the tree")),
                (L.Id("ui.tree-controls-help.drag", "Drag"), L.Id("ui.tree-controls-help.pan-the-tree", "Pan the tree"))
            };
            float y = 0f;
            for (int i = 0; i < rows.Length; i++)
            {
                var key = UiKit.Text(list, "Key", rows[i].Item1, 13f, RefinedUI.Ink,
                    TextAlignmentOptions.TopLeft);
                var action = UiKit.Text(list, "Action", rows[i].Item2, 13f, RefinedUI.Muted,
                    TextAlignmentOptions.TopLeft);
                // A row is as tall as the larger of 23 and each column's wrapped text height plus
                // 4, at widths 104 and 174. Example: an action text needing 34 px gives a row of
                // 38.
                float rowHeight = Mathf.Max(23f, key.GetPreferredValues(key.text, 104f, 0f).y + 4f,
                    action.GetPreferredValues(action.text, 174f, 0f).y + 4f);
                UiKit.Rect(key.gameObject, new Vector2(0, 1), new Vector2(0f, -y),
                    new Vector2(104f, rowHeight), new Vector2(0, 1));
                UiKit.Rect(action.gameObject, new Vector2(0, 1), new Vector2(116f, -y),
                    new Vector2(174f, rowHeight), new Vector2(0, 1));
                y += rowHeight;
            }
            // Example: six rows of 23 give y=138 and openHeight 36+138+12=186.
            openHeight = HeaderHeight + y + 12f;
            list.sizeDelta = new Vector2(290f, y);
            Apply();
        }

        private void Toggle()
        {
            expanded = !expanded;
            Apply();
        }

        private void Apply()
        {
            list.gameObject.SetActive(expanded);
            panel.sizeDelta = new Vector2(Width, expanded ? openHeight : HeaderHeight);
            arrow.rectTransform.localRotation = Quaternion.Euler(0f, 0f, expanded ? 0f : 180f);
        }

        public void Place(float scale, bool debug)
        {
            panel.localScale = Vector3.one * scale;
            // The debug position raises the panel to 450; otherwise it returns to the 116 used in
            // Build.
            panel.anchoredPosition = new Vector2(-24f, debug ? 450f : 116f);
        }
    }
}
