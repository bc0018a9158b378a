using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public static class RarityKit
    {
        // Always off; Bind registers nothing.
        public static ConfigEntry<bool> Enabled;
        public static bool On => false;

        public static void Bind(ConfigFile config, string section)
        {
        }

        // Strips the slot frame from every slot that carries one while the inventory is up.
        public static void Forget()
        {
            // Without the inventory there are no slots to strip.
            if (InventoryGui.instance == null) return;
            // The true argument includes inactive objects, so hidden slots are stripped as well.
            foreach (InventorySlotFrame f in Object.FindObjectsOfType<InventorySlotFrame>(true))
                if (f != null) InventorySlotFrame.Disable(f.GetComponent<Button>());
        }
    }

    // The rarity cue on a slot: a tinted fill and a glow under the slot's background art, and
    // an outline frame in the rarity's hue.
    internal sealed class RaritySlotFx : MonoBehaviour
    {
        private const float FillOpacity = 0.2f;
        private UnityEngine.UI.Image fill;
        private UnityEngine.UI.Image frame;
        private UnityEngine.UI.Image glow;
        private static UnityEngine.Sprite frameSprite, fillSprite, glowSprite;

        private const float GlowOut = 0.125f;

        // The outline's transform while it is shown; null otherwise.
        public UnityEngine.Transform Frame =>
            frame != null && frame.gameObject.activeSelf ? frame.transform : null;

        // One look per rarity.
        private struct Look { public Color Frame, Back, Tint; public float BackAlpha, Glow; }

        private static Look LookOf(ItemRarity r)
        {
            switch (r)
            {
                case ItemRarity.Magic:
                    return new Look { Frame = Hex("#6BA9D0"), Back = Hex("#102B40"),
                        Tint = Hex("#78C7F4"), BackAlpha = 0.10f, Glow = 0f };
                case ItemRarity.Rare:
                    return new Look { Frame = Hex("#E5C36A"), Back = Hex("#34260D"),
                        Tint = Hex("#E7BE55"), BackAlpha = 0.10f, Glow = 0f };
                case ItemRarity.Unique:
                    return new Look { Frame = Hex("#FF762B"), Back = Hex("#3B1508"),
                        Tint = Hex("#FF762B"), BackAlpha = 0.12f, Glow = 0f };
                case ItemRarity.Legendary:
                    return new Look { Frame = Hex("#FF2A23"), Back = Hex("#0E0202"),
                        Tint = Hex("#FF2A23"), BackAlpha = 0.55f, Glow = 0f };
                default:
                    return new Look { Frame = Hex("#8F8064"), Back = Hex("#2A2318"),
                        Tint = Hex("#E9DDAE"), BackAlpha = 0.03f, Glow = 0f };
            }
        }

        private static Color Hex(string h)
        {
            // A failed parse leaves c at its default, transparent black.
            ColorUtility.TryParseHtmlString(h, out Color c);
            return c;
        }

        // Brought up whenever the slot's rarity is worked out; hidden when there is none.
        public static void Sync(InventoryElement element, UnityEngine.UI.Image background,
            ItemRarity? rarity)
        {
            // The button's object hosts the cue.
            if (element?.m_button == null) return;
            Sync(element.m_button.gameObject, background,
                element.m_icon != null ? element.m_icon.transform : null, rarity);
        }

        // Used by both the inventory grid and the hotbar. Passing the icon puts the cue's
        // outline right above it.
        public static void Sync(GameObject host, UnityEngine.UI.Image background,
            Transform icon, ItemRarity? rarity)
        {
            if (host == null || background == null) return;
            RaritySlotFx fx = host.GetComponent<RaritySlotFx>();
            // With no rarity, any existing layers are hidden and kept for reuse, and no component
            // is added.
            if (!rarity.HasValue)
            {
                if (fx != null) fx.Show(false);
                return;
            }
            if (fx == null) fx = host.AddComponent<RaritySlotFx>();
            // Nothing is painted until all three sprites have loaded.
            if (!fx.Ensure(background, icon)) return;
            fx.Paint(LookOf(rarity.Value));
            fx.Show(true);
        }

        internal static UnityEngine.Sprite SlotFrame => FrameSprite();

        // The layers are rebuilt whenever the fill is not parented to the given background.
        private bool Ensure(UnityEngine.UI.Image background, Transform icon)
        {
            // Returning false leaves any existing layers as they are.
            if (FrameSprite() == null || FillSprite() == null || GlowSprite() == null) return false;
            // A slot reparented or given new background art fails this check, so the layers are
            // rebuilt under the new background.
            if (fill != null && fill.transform.parent == background.transform)
            {
                Order(background, icon);
                return true;
            }
            foreach (UnityEngine.UI.Image old in new[] { fill, frame, glow })
                if (old != null) Object.Destroy(old.gameObject);
            glow = Layer("RarityGlow", background.transform, GlowSprite(), GlowOut);
            fill = Layer("RarityFill", background.transform, FillSprite(), 0f);

            // The outline sits beside the icon when the icon shares the background's parent,
            // taking the background's rect; otherwise it goes under the background.
            bool hasIcon = icon != null && icon.parent == background.transform.parent
                && icon.parent != null;
            frame = Layer("RarityFrame2", hasIcon ? background.transform.parent : background.transform,
                FrameSprite(), 0f);
            // A sibling is not stretched over the background by its anchors, so it takes the
            // background's rect instead.
            if (hasIcon) CopyRect(background.rectTransform, frame.rectTransform);
            Order(background, icon);
            return true;
        }

        // Same anchors, pivot, position, size, scale and rotation as the source rect.
        private static void CopyRect(RectTransform from, RectTransform to)
        {
            to.anchorMin = from.anchorMin;
            to.anchorMax = from.anchorMax;
            to.pivot = from.pivot;
            to.anchoredPosition = from.anchoredPosition;
            to.sizeDelta = from.sizeDelta;
            to.localScale = from.localScale;
            to.localRotation = from.localRotation;
        }

        // Glow and fill go first among the background's children; the outline goes right
        // above the icon when they share a parent, else third.
        private void Order(UnityEngine.UI.Image background, Transform icon)
        {
            // Indices 0 and 1 place glow and fill under the background's own art.
            glow.transform.SetSiblingIndex(0);
            fill.transform.SetSiblingIndex(1);
            // Index plus one puts the outline directly above the icon.
            if (icon != null && icon.parent == frame.transform.parent)
                frame.transform.SetSiblingIndex(icon.GetSiblingIndex() + 1);
            else
                frame.transform.SetSiblingIndex(2);
        }

        // A plain, non-interactive image stretched over its parent, reaching out by the given
        // fraction on every side.
        private static UnityEngine.UI.Image Layer(string name, Transform parent, UnityEngine.Sprite sprite,
            float outside)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer),
                typeof(UnityEngine.UI.Image));
            go.transform.SetParent(parent, false);
            UnityEngine.UI.Image img = go.GetComponent<UnityEngine.UI.Image>();
            img.sprite = sprite;
            img.type = UnityEngine.UI.Image.Type.Simple;
            img.raycastTarget = false;
            img.preserveAspect = false;
            RectTransform rt = img.rectTransform;
            // With outside 0.125 the layer reaches an eighth of the parent's size past each edge,
            // so it is 1.25 times as wide.
            rt.anchorMin = new Vector2(-outside, -outside);
            rt.anchorMax = new Vector2(1f + outside, 1f + outside);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return img;
        }

        private void Paint(Look l)
        {
            fill.color = new Color(l.Tint.r, l.Tint.g, l.Tint.b, FillOpacity);
            frame.color = new Color(l.Frame.r, l.Frame.g, l.Frame.b, 0.9f);
            // Glow is 0 for every rarity, so the glow stays hidden.
            glow.color = new Color(l.Frame.r, l.Frame.g, l.Frame.b, l.Glow);
            // Glow shows only when the fill is shown and the glow is visible.
            glow.gameObject.SetActive(l.Glow > 0f && fill.gameObject.activeSelf);
        }

        private void Show(bool on)
        {
            if (fill != null) fill.gameObject.SetActive(on);
            if (frame != null) frame.gameObject.SetActive(on);
            // Uses the alpha last set by Paint to decide whether the glow shows.
            if (glow != null) glow.gameObject.SetActive(on && glow.color.a > 0f);
        }

        private static UnityEngine.Sprite FrameSprite()
        {
            if (frameSprite == null)
                frameSprite = UiKit.LoadSprite("PassiveTree.rarity-slot.frame.png", 100f);
            return frameSprite;
        }

        private static UnityEngine.Sprite FillSprite()
        {
            if (fillSprite == null)
                fillSprite = UiKit.LoadSprite("PassiveTree.rarity-slot.background.png", 100f);
            return fillSprite;
        }

        private static UnityEngine.Sprite GlowSprite()
        {
            if (glowSprite == null)
                glowSprite = UiKit.LoadSprite("PassiveTree.rarity-slot.glow.png", 100f);
            return glowSprite;
        }
    }
}
