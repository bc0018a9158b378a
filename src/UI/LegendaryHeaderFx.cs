/*
 * Animates a legendary tooltip's header: an orange halo on the title, pulsing corner plates with
 * glow copies, three brief crown glints, rising embers and a light sweep across the title's
 * letters. Attach adds the host right after the parent's first child, and Build creates every
 * piece once from the images passed in. LateUpdate drives all effects from one elapsed clock with
 * a shared 3.2-second pulse.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

internal sealed class LegendaryHeaderFx : MonoBehaviour
{
    /// <summary>
    /// Every fourth ember uses the streak sprite and is larger and dimmer; even indices rise from
    /// the left side, odd ones from the right.
    /// </summary>
    private readonly Ember[] embers = new Ember[12];
    private readonly Image[] glints = new Image[3], corners = new Image[2], cornerLights = new Image[2];
    private Image crownGlow;
    private TextMeshProUGUI title;
    private Material titleMaterial;
    private Color gold;
    /// <summary>
    /// Advanced by scaled frame time, so the header freezes while game time is paused.
    /// </summary>
    private float elapsed;
    private bool ready;

    private struct Ember
    {
        public Image Image;
        public RectTransform Rect;
        public float X, Y, Drift, Rise, Life, Phase, Alpha;
    }

    public static void Attach(Transform parent, float width, float font, float top, float height,
        TextMeshProUGUI title, Image crown, Image glow, Color gold, Image left, Image right)
    {
        if (parent == null || title == null) return;
        var host = UiKit.Go("LegendaryHeaderFx", parent);
        UiKit.Rect(host, new Vector2(0f, 1f), new Vector2(0f, -top), new Vector2(width, height), new Vector2(0f, 1f));
        host.transform.SetSiblingIndex(1);
        host.AddComponent<LegendaryHeaderFx>().Build(width, font, top, height, title, crown, glow, gold, left, right);
    }

    private void Build(float width, float font, float top, float height, TextMeshProUGUI text,
        Image crown, Image glow, Color nameColor, Image left, Image right)
    {
        title = text;
        crownGlow = glow;
        gold = nameColor;
        corners[0] = left;
        corners[1] = right;
        if (title.fontSharedMaterial != null)
        {
            // The shared font material is copied so the halo changes only this title; zero
            // underlay offsets make it an even halo rather than a shadow.
            titleMaterial = new Material(title.fontSharedMaterial);
            if (titleMaterial.HasProperty("_UnderlayColor"))
            {
                titleMaterial.EnableKeyword("UNDERLAY_ON");
                titleMaterial.SetColor("_UnderlayColor", new Color(1f, 0.56f, 0.14f, 0.55f));
                titleMaterial.SetFloat("_UnderlayOffsetX", 0f);
                titleMaterial.SetFloat("_UnderlayOffsetY", 0f);
                titleMaterial.SetFloat("_UnderlayDilate", 0.2f);
                titleMaterial.SetFloat("_UnderlaySoftness", 0.65f);
            }
            if (titleMaterial.HasProperty("_GlowColor"))
            {
                titleMaterial.EnableKeyword("GLOW_ON");
                titleMaterial.SetColor("_GlowColor", new Color(1f, 0.55f, 0.12f, 0.45f));
                if (titleMaterial.HasProperty("_GlowOuter")) titleMaterial.SetFloat("_GlowOuter", 0.22f);
                if (titleMaterial.HasProperty("_GlowPower")) titleMaterial.SetFloat("_GlowPower", 0.6f);
            }
            title.extraPadding = true;
            title.fontSharedMaterial = titleMaterial;
            title.UpdateMeshPadding();
        }

        for (int i = 0; i < corners.Length; i++)
        {
            if (corners[i] == null) continue;
            var rect = corners[i].rectTransform;
            var size = rect.sizeDelta;
            // Treats the plate's anchored position as its top-left corner. Adding half its size
            // finds the centre, and adding top moves that point into this host, which sits top
            // units lower.
            var centre = rect.anchoredPosition + new Vector2(size.x * 0.5f, -size.y * 0.5f + top);
            var cornerGlow = UiKit.RarityShapeGlow(corners[i].sprite);
            if (cornerGlow == null) continue;
            cornerLights[i] = UiKit.Image(transform, "CornerRuneGlow", cornerGlow,
                new Color(1f, 0.62f, 0.16f, 0.40f));
            // The light scales by the size ratio of glow sprite to plate sprite, e.g. a 96-wide
            // glow over a 64-wide plate makes it 1.5 times the plate's width.
            float plateAspectX = cornerGlow.rect.width / Mathf.Max(1f, corners[i].sprite.rect.width);
            float plateAspectY = cornerGlow.rect.height / Mathf.Max(1f, corners[i].sprite.rect.height);
            UiKit.Rect(cornerLights[i].gameObject, new Vector2(0f, 1f), centre,
                new Vector2(size.x * plateAspectX, size.y * plateAspectY));
        }

        var soft = UiKit.TooltipSoftGlow;
        float crownY = font * 0.73f;
        if (crown != null)
            crownY = -crown.rectTransform.anchoredPosition.y - top + crown.rectTransform.sizeDelta.y * 0.5f;
        for (int n = 0; n < glints.Length; n++)
        {
            if (soft == null) break;
            // The middle glint is 1.55 font sizes and the sides 0.72, capped at twice (crownY +
            // 0.3 font − 1); e.g. font 20 and crownY 10 give min(31, 30) = 30.
            float glintSize = Mathf.Min(font * (n == 1 ? 1.55f : 0.72f), Mathf.Max(1f, crownY + font * 0.3f - 1f) * 2f);
            glints[n] = UiKit.Image(transform, "CrownLight", soft, new Color(1f, 0.83f, 0.42f, 0f));
            UiKit.Rect(glints[n].gameObject, new Vector2(0f, 1f),
                new Vector2(width * 0.5f + (n - 1) * font * 0.7f, -crownY),
                new Vector2(glintSize, glintSize));
        }

        var speck = UiKit.Rarity("ember-speck");
        var streak = UiKit.Rarity("ember-streak");
        var bounds = UiKit.Go("AshBounds", transform);
        UiKit.Rect(bounds, new Vector2(0f, 1f), Vector2.zero, new Vector2(width, height), new Vector2(0f, 1f));
        bounds.AddComponent<RectMask2D>();
        for (int i = 0; i < embers.Length; i++)
        {
            var sprite = i % 4 == 0 ? streak : speck;
            if (sprite == null) continue;
            var image = UiKit.Image(bounds.transform, "HeaderEmber", sprite, Color.clear);
            float size = font * (i % 4 == 0 ? 0.56f : 0.34f);
            var rect = UiKit.Rect(image.gameObject, new Vector2(0f, 1f), Vector2.zero, new Vector2(size, size));
            // Pairs start a sixth of a cycle apart, and each right-hand ember runs half a cycle
            // behind its partner, e.g. ember 5 gets 2/6 + 0.5 ≈ 0.83.
            float phase = (i / 2) / 6f + (i % 2) * 0.5f;
            float xFraction = i % 2 == 0 ? 0.07f + (i / 2) * 0.04f : 0.73f + (i / 2) * 0.04f;
            embers[i] = new Ember
            {
                Image = image,
                Rect = rect,
                X = width * xFraction,
                Y = height * (0.70f + (i % 3) * 0.07f),
                Rise = height * 0.58f,
                Drift = font * (i % 2 == 0 ? 0.8f : -0.8f),
                Phase = phase,
                Life = 6.4f + (i / 2 % 3) * 0.6f,
                Alpha = i % 4 == 0 ? 0.5f : 0.65f
            };
        }
    }

    private static void Alpha(Graphic graphic, float a)
    {
        if (graphic == null) return;
        var colour = graphic.color;
        colour.a = a;
        graphic.color = colour;
    }

    private void LateUpdate()
    {
        elapsed += Time.deltaTime;
        // pulse goes 0 to 1 and back every 3.2 s, so the crown glow swings between 0.17 and 0.34
        // alpha.
        float pulse = 0.5f + 0.5f * Mathf.Sin(elapsed * Mathf.PI * 2f / 3.2f);
        Alpha(crownGlow, 0.17f + pulse * 0.17f);
        for (int i = 0; i < corners.Length; i++)
        {
            // The second corner lags 0.24 radians, and each plate tints from dull gold at the
            // trough to white at the peak.
            float corner = 0.5f + 0.5f * Mathf.Sin(elapsed * Mathf.PI * 2f / 3.2f - i * 0.24f);
            Alpha(cornerLights[i], 0.22f + corner * 0.40f);
            if (corners[i] != null)
                corners[i].color = Color.Lerp(new Color(0.80f, 0.66f, 0.40f, 1f), Color.white, corner);
        }
        if (titleMaterial != null && titleMaterial.HasProperty("_UnderlayColor"))
            titleMaterial.SetColor("_UnderlayColor", new Color(1f, 0.56f, 0.14f, 0.42f + pulse * 0.23f));

        for (int i = 0; i < glints.Length; i++)
        {
            // Each glint flashes as a half-sine peaking at 0.45 alpha for 0.85 s of every 4.8 s,
            // with each later glint 0.19 s behind.
            float timeline = Mathf.Repeat(elapsed - i * 0.19f, 4.8f);
            Alpha(glints[i], timeline < 0.85f ? Mathf.Sin(timeline / 0.85f * Mathf.PI) * 0.45f : 0f);
        }
        for (int i = 0; i < embers.Length; i++)
        {
            var e = embers[i];
            if (e.Image == null) continue;
            float t = Mathf.Repeat(elapsed / e.Life + e.Phase, 1f);
            // An ember is visible only in the first half of its cycle. It climbs 2·Rise·t and
            // reaches its full rise at t = 0.5, just as it fades out.
            float alpha = t < 0.5f ? Mathf.Sin(t * Mathf.PI * 2f) * e.Alpha : 0f;
            e.Image.color = new Color(1f, 0.88f, 0.66f, alpha);
            e.Rect.anchoredPosition = new Vector2(e.X + e.Drift * t, -(e.Y - e.Rise * t * 2f));
            e.Rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(elapsed * 0.5f + i) * 12f);
        }

        AnimateTitle(pulse);
    }

    private void AnimateTitle(float pulse)
    {
        if (title == null) return;
        // Rebuilding the text info on the first run and after any text change keeps the vertex
        // arrays coloured below in step with the mesh.
        if (!ready || title.havePropertiesChanged)
        {
            title.ForceMeshUpdate(false, false);
            ready = true;
        }
        var info = title.textInfo;
        if (info.characterCount == 0) return;
        float left = title.textBounds.min.x;
        float centre = Mathf.Max(1f, title.textBounds.size.x);
        // A sweep of light passes once, then the name rests for a moment.
        float travel = Mathf.Repeat(elapsed, 4.6f) / 1.8f;
        // travel goes 0 to 1 over the first 1.8 s of each 4.6 s cycle, then up to about 2.56,
        // which the flash treats as rest. The head runs from 0.2 before the text to 0.2 past it.
        float head = Mathf.Lerp(-0.20f, 1.20f, Mathf.Clamp01(travel));
        var ember = new Color(0.92f, 0.59f, 0.24f, 1f);
        var lift = new Color(1.00f, 0.99f, 0.90f, 1f);
        for (int i = 0; i < info.characterCount; i++)
        {
            var character = info.characterInfo[i];
            if (!character.isVisible) continue;
            var mesh = info.meshInfo[character.materialReferenceIndex];
            for (int v = 0; v < 4; v++)
            {
                int index = character.vertexIndex + v;
                // position is the vertex's 0–1 place across the text bounds, and vertices within
                // 0.15 of the head flash, e.g. 0.075 away gives (1 − 0.5)² × 0.95 ≈ 0.24.
                float position = (mesh.vertices[index].x - left) / centre;
                float beam = Mathf.Abs(position - head) / 0.15f;
                float flash = travel < 1f ? Mathf.Pow(Mathf.Max(0f, 1f - beam), 2f) * 0.95f : 0f;
                // In TMP's quad order vertices 0 and 3 are the bottom corners, so each letter
                // shades from ember-gold at its base to gold at its top.
                Color baseColour = v == 0 || v == 3
                    ? Color.Lerp(ember, gold, 0.58f) : gold;
                var colour = Color.Lerp(baseColour, lift, flash + pulse * 0.035f);
                mesh.colors32[index] = colour;
            }
        }
        title.UpdateVertexData(TMP_VertexDataUpdateFlags.Colors32);
    }

    private void OnDestroy()
    {
        if (titleMaterial != null) Destroy(titleMaterial);
    }
}
