/*
 * Builds a display-only copy of a RectTransform hierarchy under a new parent. It copies each
 * node's layout and any Image or TMP_Text settings, and records which copy belongs to which source
 * transform and graphic. Callers then use those maps to find copies, hide copied nodes, or put a
 * Button on a copied node that mirrors a source Button. Only the constructor's recursive copy
 * fills the maps, so anything outside the source tree looks up as null.
 */
using System.Collections.Generic;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Gear
{
    internal sealed class NativeVisual
    {
        public RectTransform Root;
        /// <summary>
        /// Both maps are keyed by the source objects, so passing a copy to a lookup finds nothing.
        /// </summary>
        private readonly Dictionary<Transform, RectTransform> nodes = new();
        private readonly Dictionary<Graphic, Graphic> graphics = new();

        public NativeVisual(RectTransform source, Transform parent)
        {
            Root = Copy(source, parent)!;
        }

        private RectTransform? Copy(RectTransform source, Transform parent)
        {
            var clone = new GameObject(source.name, typeof(RectTransform)).GetComponent<RectTransform>();
            clone.SetParent(parent, false);
            clone.gameObject.layer = parent.gameObject.layer;
            clone.anchorMin = source.anchorMin;
            clone.anchorMax = source.anchorMax;
            clone.pivot = source.pivot;
            clone.sizeDelta = source.sizeDelta;
            clone.anchoredPosition = source.anchoredPosition;
            clone.localScale = source.localScale;
            clone.localRotation = source.localRotation;
            nodes[source] = clone;

            // The Unity bool check on the component skips a destroyed Image as well as a missing
            // one.
            if (source.GetComponent<Image>() is Image image && image)
            {
                var visual = clone.gameObject.AddComponent<Image>();
                // overrideSprite is read so the copy shows the sprite the source is displaying
                // right now, override included.
                visual.sprite = image.overrideSprite;
                visual.type = image.type;
                visual.color = image.color;
                visual.material = image.material;
                visual.preserveAspect = image.preserveAspect;
                visual.fillCenter = image.fillCenter;
                visual.pixelsPerUnitMultiplier = image.pixelsPerUnitMultiplier;
                // Copies ignore pointer hits; Button turns this back on only for its target
                // graphic.
                visual.raycastTarget = false;
                visual.enabled = image.enabled;
                graphics[image] = visual;
            }

            if (source.GetComponent<TMP_Text>() is TMP_Text text && text)
            {
                // When the source text has no font asset, UiKit.Font(false) supplies one.
                var visual = UiKit.TextOn(clone.gameObject, text.font ? text.font : UiKit.Font(false));
                visual.fontSharedMaterial = text.fontSharedMaterial;
                visual.fontSize = text.fontSize;
                visual.fontStyle = text.fontStyle;
                visual.alignment = text.alignment;
                visual.color = text.color;
                visual.text = text.text;
                visual.margin = text.margin;
                visual.raycastTarget = false;
                visual.enabled = text.enabled;
                graphics[text] = visual;
            }

            // Children that are not RectTransforms are skipped together with their whole subtrees.
            foreach (Transform child in source)
                if (child is RectTransform rect)
                    Copy(rect, clone);
            // Only the source's own active flag is copied, so an inactive source parent still
            // hides its copied children.
            clone.gameObject.SetActive(source.gameObject.activeSelf);
            return clone;
        }

        public T? Get<T>(T source) where T : Graphic =>
            source && graphics.TryGetValue(source, out var visual) ? (T)visual : null;

        public RectTransform? Node(Transform source) =>
            source && nodes.TryGetValue(source, out var node) ? node : null;

        public void Hide(GameObject source)
        {
            if (source && nodes.TryGetValue(source.transform, out var node))
                node.gameObject.SetActive(false);
        }

        public Button Button(Button source)
        {
            // This throws KeyNotFoundException if the source button's transform was not part of
            // the copied tree.
            var button = nodes[source.transform].gameObject.AddComponent<Button>();
            button.targetGraphic = Get(source.targetGraphic);
            if (button.targetGraphic)
                button.targetGraphic.raycastTarget = true;
            button.colors = source.colors;
            button.spriteState = source.spriteState;
            // The copy gets no Animator component, so Animation transitions fall back to
            // ColorTint.
            button.transition = source.transition == Selectable.Transition.Animation
                ? Selectable.Transition.ColorTint
                : source.transition;
            // Navigation is switched off so keyboard or gamepad focus never moves to the copied
            // button.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.interactable = true;
            return button;
        }
    }
}
