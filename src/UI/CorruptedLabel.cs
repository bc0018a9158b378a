/*
 * Turns a TextMeshPro title into a two-layer effect: the label draws the real letters, and a child
 * RuneOverlay in crimson mode draws runes over the letters not yet shown. All labels share one
 * static clock. It moves at one unit per real second toward a full-reveal time while
 * ItemTooltip.AltHeld is true, and back toward zero when it is not. Each Update, Apply turns that
 * clock into a count of resolved letters and hands the count and the clock to the overlay. It then
 * reshapes the label's own glyphs so each one grows out of a thin line as its rune collapses.
 * Attach must run first, because it sets the label and overlay fields that Update and Apply rely
 * on.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// A title that begins as a line of runes, then resolves letter by letter into the real text
/// while the reveal key is held.
public class CorruptedLabel : MonoBehaviour
{
    /// Seconds between one letter and the next.
    const float Step = 0.06f;
    /// <summary>
    /// Seconds of reveal, shared by every label so that all of them resolve in step.
    /// </summary>
    static float progress;
    /// <summary>
    /// Frame in which progress was last advanced; this stops several labels from each adding the
    /// same frame's time.
    /// </summary>
    static int tickedFrame = -1;
    /// <summary>
    /// Longest Span seen among labels that ran Update, gathered during the current frame and used
    /// as the reveal target in the next one.
    /// </summary>
    static float longestNext;

    public sealed class Style
    {
        public Color32 Ink;
        public Color32 Hot;
        public Color32 Outline;
        public Color32 Glow;
        public Color Halo;
        public Color Energy;
        public Color Core;
    }
    public static readonly Style Corruption = new()
    {
        Ink = new Color32(235, 59, 66, 255),
        Hot = new Color32(255, 178, 161, 255),
        Outline = new Color32(20, 3, 3, 255),
        Glow = new Color32(153, 31, 53, 255),
        Halo = PortalZone.CrimsonHalo, Energy = PortalZone.CrimsonEnergy, Core = PortalZone.CrimsonCore,
    };
    /// The same trick painted in cool steel instead of blood.
    public static readonly Style Mirror = new()
    {
        Ink = new Color32(140, 191, 255, 255),
        Hot = new Color32(244, 249, 255, 255),
        Outline = new Color32(8, 12, 20, 255),
        Glow = new Color32(87, 110, 150, 255),
        Halo = new Color(.341f, .369f, .420f), Energy = new Color(.549f, .749f, 1f), Core = new Color(.957f, .976f, 1f),
    };

    private Style style = Corruption;

    /// Rebuilds a plain label as an animated one. Call once, after the text and size are final.
    public static void Attach(TextMeshProUGUI text, Style style = null)
    {
        if (text == null) return;
        var animator = text.gameObject.AddComponent<CorruptedLabel>();
        animator.label = text;
        // The parameter is reassigned so the rest of the method sees Corruption when no style was
        // given.
        animator.style = style = style ?? Corruption;
        // Use the brand face if it is usable, otherwise step down through the faces already in use.
        TMP_FontAsset display = RuneReveal.Healthy(UiKit.BrandFont) ? UiKit.BrandFont : null;
        // Only faces that RuneReveal.Healthy accepts are used; if none pass, the label keeps its
        // current font.
        if (display == null)
            foreach (var face in new[] { UiKit.Font(true), UiKit.Font(false), UiKit.HudFont(), TMP_Settings.defaultFontAsset })
                if (RuneReveal.Healthy(face)) { display = face; break; }
        if (display != null)
        {
            text.font = display;
            text.fontSharedMaterial = display.material;
        }
        text.fontStyle = FontStyles.Bold;
        text.color = style.Ink;
        // A dark outline keeps the text legible.
        UiKit.TextOutline(text, 0.30f, style.Outline);
        // The glow is what keeps the corruption from looking like a typo.
        var body = text.fontMaterial;
        try
        {
            body.EnableKeyword(ShaderUtilities.Keyword_Glow);
            if (body.HasProperty(ShaderUtilities.ID_GlowColor)) body.SetColor(ShaderUtilities.ID_GlowColor, style.Glow);
            if (body.HasProperty(ShaderUtilities.ID_GlowPower)) body.SetFloat(ShaderUtilities.ID_GlowPower, .7f);
            if (body.HasProperty(ShaderUtilities.ID_GlowOuter)) body.SetFloat(ShaderUtilities.ID_GlowOuter, .4f);
            if (body.HasProperty(ShaderUtilities.ID_GlowInner)) body.SetFloat(ShaderUtilities.ID_GlowInner, .08f);
        }
        catch
        {
            // No glow on this face: the outline still reads.
        }

        var layer = UiKit.Go("Runes", text.transform);
        var over = layer.GetComponent<RectTransform>();
        var src = text.rectTransform;
        // Pinned to the source's own pivot and sized to its rect.
        over.anchorMin = over.anchorMax = src.pivot;
        over.pivot = src.pivot;
        over.anchoredPosition = Vector2.zero;
        // Anchors and pivot sit on the same point of the label and the offset is zero, so a size
        // equal to the label's rect makes the overlay cover the label exactly.
        over.sizeDelta = src.rect.size;
        animator.runes = layer.AddComponent<RuneOverlay>();
        animator.runes.Source = text;
        animator.runes.Crimson = true;
        // The overlay uses this class's step, so its runes collapse on the same schedule that
        // Apply uses for the letters.
        animator.runes.Step = Step;
        animator.runes.Halo = style.Halo;
        animator.runes.Energy = style.Energy;
        animator.runes.Core = style.Core;
        animator.runes.Spell(text.text);
        // Lays out the text now so the letter count is known; the count can still be zero if the
        // label has no layout yet, and Apply handles that case.
        text.ForceMeshUpdate();
        UiKit.SyncAtlas(text);
        animator.letters = text.textInfo.characterCount;
        animator.Apply();
    }

    private TextMeshProUGUI label;
    private RuneOverlay runes;
    int letters;
    /// <summary>
    /// Time to resolve the whole line: the last letter starts after Step times (letters - 1) and
    /// takes 0.45 to finish, so ten letters give 0.45 + 0.54 = 0.99 seconds.
    /// </summary>
    float Span => 0.45f + Step * Mathf.Max(0, letters - 1);

    void Update()
    {
        if (label == null) return;
        if (tickedFrame != Time.frameCount)
        {
            tickedFrame = Time.frameCount;
            // The target is the longest Span among the labels that ran Update in the previous frame.
            var longest = Mathf.Max(longestNext, Span);
            longestNext = 0f;
            var target = ItemTooltip.AltHeld ? longest : 0f;
            // One shared clock, advanced once per frame: forward while the key is held, back when released.
            progress = Mathf.MoveTowards(progress, target, Time.unscaledDeltaTime);
        }
        longestNext = Mathf.Max(longestNext, Span);
        Apply();
    }

    void Apply()
    {
        // Built before this label's first layout: count the letters once the text actually appears.
        if (letters == 0 && label.isActiveAndEnabled)
        {
            label.ForceMeshUpdate();
            letters = label.textInfo.characterCount;
        }
        // The rune layer follows the label's current rect, which may have been empty when it was built.
        var over = (RectTransform)runes.transform;
        var src = label.rectTransform;
        // Comparing sizeDelta with the rect size works because the overlay's anchors collapse to
        // one point, where sizeDelta equals its size.
        if (over.sizeDelta != src.rect.size)
        {
            over.anchorMin = over.anchorMax = src.pivot;
            over.pivot = src.pivot;
            over.anchoredPosition = Vector2.zero;
            over.sizeDelta = src.rect.size;
        }
        // Letters past their midpoint show the real text; the rest stay runes.
        {
            var resolved = 0;
            for (var i = 0; i < letters; i++)
                if (Mathf.Clamp01((progress - i * Step) / 0.45f) >= .5f) resolved = i + 1;
            label.maxVisibleCharacters = resolved;
            runes.Revealed = resolved;
            runes.Progress = progress;
            runes.SetVerticesDirty();
        }
        // The mesh is regenerated every frame before the edits below, so the narrowing always
        // starts from fresh vertices and never compounds.
        label.ForceMeshUpdate();
        UiKit.SyncAtlas(label);
        var info = label.textInfo;
        var touched = false;
        for (var i = 0; i < info.characterCount && i < letters; i++)
        {
            var ch = info.characterInfo[i];
            if (!ch.isVisible) continue;
            var t = Mathf.Clamp01((progress - i * Step) / 0.45f);
            // The real glyph grows in from a thin line as its rune flattens away.
            var m = info.meshInfo[ch.materialReferenceIndex];
            var v = ch.vertexIndex;
            // Between local 0.5 and 1 the width grows from zero to full, so at 0.75 the glyph is
            // half width; below 0.5 it collapses to zero width.
            var narrow = t < 1 ? Mathf.Clamp01((t - .5f) / .5f) : 1f;
            var centre = (ch.bottomLeft.x + ch.topRight.x) * .5f;
            for (var k = 0; k < 4; k++)
            {
                var x = m.vertices[v + k].x;
                m.vertices[v + k].x = centre + (x - centre) * narrow;
            }
            var pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.2f + i * 1.7f);
            // The colour wobbles at most a quarter of the way from Ink toward Hot.
            var corrupt = Color32.Lerp(style.Ink, style.Hot, pulse * .25f);
            for (var k = 0; k < 4; k++) m.colors32[v + k] = corrupt;
            touched = true;
        }
        // Vertex data is pushed only when at least one glyph was edited.
        if (touched)
            label.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices | TMP_VertexDataUpdateFlags.Colors32);
    }
}
