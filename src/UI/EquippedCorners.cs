using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // The equipped mark's own corner sprite, shared by the inventory grid and the hotbar.
    // It is placed right above the rarity cue's outline, or above the icon when there is none.
    internal static class EquippedCorners
    {
        private static UnityEngine.Sprite corners;

        private static UnityEngine.Sprite Corners()
        {
            if (corners == null)
                corners = UiKit.LoadSprite("PassiveTree.rarity-slot.equipped.png", 100f);
            return corners;
        }

        // Swaps in the corner sprite, stretched slightly past the slot, the first time.
        public static void Dress(UnityEngine.UI.Image eq, Transform icon, GameObject host)
        {
            if (eq == null || Corners() == null) return;
            // Checking the sprite makes the restyle run once and still redo itself if the game
            // resets the sprite.
            if (eq.sprite != corners)
            {
                eq.sprite = corners;
                eq.type = UnityEngine.UI.Image.Type.Simple;
                eq.preserveAspect = false;
                eq.raycastTarget = false;
                eq.color = Color.white;
                eq.material = null;
                RectTransform rt = eq.rectTransform;
                // The slightly uneven margins push the mark just past each edge of the slot.
                rt.anchorMin = new Vector2(-0.0327f, -0.0403f);
                rt.anchorMax = new Vector2(1.0327f, 1.0433f);
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.localScale = Vector3.one;
                rt.localRotation = Quaternion.identity;
            }

            // Right above the cue's outline when it shows, else right above the icon.
            Transform emblem = (host != null ? host.GetComponent<RaritySlotFx>() : null)?.Frame ?? icon;
            if (emblem != null && emblem.parent == eq.transform.parent)
            {
                int want = emblem.GetSiblingIndex() + 1;
                // Either index counts as placed, to avoid reordering on every update once the mark
                // sits next to the target.
                if (eq.transform.GetSiblingIndex() != want && eq.transform.GetSiblingIndex() != want - 1)
                    eq.transform.SetSiblingIndex(want);
            }
            // Runs after the mark is moved, since moving it can shift sibling indices.
            UnderIcon(eq.transform.parent, icon);
        }


        // Moves the slot's "magicItem" overlay below the icon when it would otherwise draw
        // over it.
        internal static void UnderIcon(Transform parent, Transform icon)
        {
            if (parent == null || icon == null || icon.parent != parent) return;
            Transform m = parent.Find("magicItem");
            // Returns when the overlay is already below the icon.
            if (m == null || m.GetSiblingIndex() < icon.GetSiblingIndex()) return;
            // Taking the icon's index pushes the icon up by one, so the overlay sits directly
            // beneath it.
            m.SetSiblingIndex(icon.GetSiblingIndex());
        }
    }
}
