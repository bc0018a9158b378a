/*
 * Marks the slot of the item that QuickSwap reports as marked. Sync adds the component when
 * needed, has Ensure build the layers, and shows or hides them. Update recolours the layers each
 * frame from QuickSwap.Pulsing. Sprites are cached statically and shared by all marks, while each
 * component owns its own two layer objects.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

// Marks the item queued for Quick-Swap with a tinted frame and, when its sprite
// is available, a soft outer glow around the slot.
internal sealed class QuickSwapMark : MonoBehaviour
{
    /// <summary>
    /// Only the RGB channels are used; Update sets the alpha.
    /// </summary>
    private static readonly Color Tint = new Color(0.50f, 0.92f, 1.00f);

    /// <summary>
    /// Loaded lazily and shared by all marks; while the frame sprite is null, each Sync tries again
    /// and draws nothing.
    /// </summary>
    private static Sprite frameSprite;
    private static Sprite glowSprite;
    private Image frame;
    private Image glow;

    // Idempotent. Frame and glow follow the host's background, and sit beside the
    // icon while the icon is the background's sibling.
    public static void Sync(GameObject host, Image background, Transform icon, ItemDrop.ItemData item)
    {
        if (host == null || background == null) return;
        QuickSwapMark mark = host.GetComponent<QuickSwapMark>();
        // Unmarked items never gain a component; an existing one is only hidden, so it can be
        // reused later.
        if (!QuickSwap.IsMarked(item)) { if (mark != null) mark.Show(false); return; }
        if (mark == null) mark = host.AddComponent<QuickSwapMark>();
        if (!mark.Ensure(background, icon)) return;
        mark.Show(true);
    }

    private bool Ensure(Image background, Transform icon)
    {
        if (frameSprite == null) frameSprite = RaritySlotFx.SlotFrame;
        if (glowSprite == null) glowSprite = UiKit.LoadSprite("PassiveTree.rarity-slot.glow.png", 100f);
        if (frameSprite == null) return false;
        // When the icon is a sibling of the background, the layers go beside it,
        // sized to the background; otherwise they are children of the background.
        bool framed = icon != null && icon.parent != null && icon.parent == background.transform.parent;
        Transform parent = framed ? background.transform.parent : background.transform;
        // Layers are rebuilt when missing or when the parent choice changes; the old ones are
        // destroyed first so frames don't stack up.
        if (frame == null || frame.transform.parent != parent)
        {
            if (frame != null) Destroy(frame.gameObject);
            if (glow != null) Destroy(glow.gameObject);
            // The glow is optional; without its sprite only the frame is drawn.
            glow = glowSprite != null ? Layer("QuickSwapGlow", parent, glowSprite, 0.16f) : null;
            frame = Layer("QuickSwapFrame", parent, frameSprite, 0.03f);
            if (framed)
            {
                Fit(background.rectTransform, frame.rectTransform, 0.03f);
                if (glow != null) Fit(background.rectTransform, glow.rectTransform, 0.16f);
            }
        }
        // Reordering on every call keeps the frame above the glow and both above siblings added
        // later.
        if (glow != null) glow.transform.SetAsLastSibling();
        frame.transform.SetAsLastSibling();
        return true;
    }

    private static Image Layer(string name, Transform parent, Sprite sprite, float outside)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(parent, false);
        Image layer = go.GetComponent<Image>();
        layer.sprite = sprite;
        layer.type = Image.Type.Simple;
        layer.raycastTarget = false;
        layer.preserveAspect = false;
        RectTransform rt = layer.rectTransform;
        // Anchors overhang the parent by outside on each edge: 0.03 on a 64-unit slot is about 1.9
        // units.
        rt.anchorMin = new Vector2(-outside, -outside);
        rt.anchorMax = new Vector2(1f + outside, 1f + outside);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return layer;
    }

    private static void Fit(RectTransform from, RectTransform to, float outside)
    {
        to.anchorMin = from.anchorMin; to.anchorMax = from.anchorMax; to.pivot = from.pivot;
        to.anchoredPosition = from.anchoredPosition;
        to.localScale = from.localScale; to.localRotation = from.localRotation;
        Vector2 size = from.rect.size;
        // The size grows by outside times the background's size on each edge: 0.16 on a 100-unit
        // background adds 32 to sizeDelta.
        to.sizeDelta = from.sizeDelta + size * (2f * outside);
    }

    private void Show(bool on) { if (frame != null) frame.gameObject.SetActive(on); if (glow != null) glow.gameObject.SetActive(on); }

    // Pulses the frame and glow while Quick-Swap asks for attention.
    private void Update()
    {
        if (frame == null || !frame.gameObject.activeSelf) return;
        // Unscaled time keeps the pulse running while the game is paused; at 6 rad/s one cycle
        // lasts about 1.05 s.
        float pulse = QuickSwap.Pulsing ? 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f) : 0f;
        // Alpha spans 0.85–1.0 on the frame and 0.35–0.80 on the glow.
        frame.color = new Color(Tint.r, Tint.g, Tint.b, 0.85f + 0.15f * pulse);
        if (glow != null) glow.color = new Color(Tint.r, Tint.g, Tint.b, 0.35f + 0.45f * pulse);
    }
}
