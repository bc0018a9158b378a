/*
 * Draws an animated glow inside a tooltip frame: four edge strips that fade inward and breathe out
 * of step, and two soft lights that circle the border half a lap apart. Attach makes a clipped
 * host rect, Build creates the child images once, and Update recolours and moves them every frame.
 * The gradient and orb sprites are generated once and shared by every instance.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

internal sealed class LegendaryFrameGlow : MonoBehaviour
{
    /// <summary>
    /// Indexed top, right, bottom, left: even indices are horizontal strips and odd ones vertical,
    /// with 3 on the left edge.
    /// </summary>
    private readonly Image[] edges = new Image[4];
    private readonly RectTransform[] runners = new RectTransform[2];
    private readonly Image[] lights = new Image[2];
    private Color tint;
    private float wide, high, seed;
    internal static int Alive;
    private static Sprite rampAcross, rampDown, orb;

    public static void Attach(Transform parent, Vector2 corner, Vector2 size, float font, Color colour)
    {
        if (parent == null) return;
        var host = UiKit.Go("LegendaryFrameGlow", parent);
        UiKit.Rect(host, new Vector2(0f, 1f), corner, size, new Vector2(0f, 1f));
        host.AddComponent<RectMask2D>();
        host.AddComponent<LegendaryFrameGlow>().Build(size, font, colour);
    }

    private void Build(Vector2 size, float font, Color colour)
    {
        tint = colour;
        wide = size.x;
        high = size.y;
        // A random time offset of up to 10 s keeps several glows from pulsing in step.
        seed = Random.value * 10f;
        // Strips are 2.1 font sizes deep, e.g. 42 units at font 20.
        float strip = font * 2.1f;
        for (int i = 0; i < 4; i++)
        {
            var image = UiKit.Go("edge", transform).AddComponent<Image>();
            image.raycastTarget = false;
            edges[i] = image;
            bool horizontal = i % 2 == 0;
            image.sprite = Ramp(!horizontal);
            var rect = image.rectTransform;
            rect.pivot = new Vector2(0.5f, 0.5f);
            if (horizontal)
            {
                rect.anchorMin = new Vector2(0f, i == 0 ? 1f : 0f);
                rect.anchorMax = new Vector2(1f, i == 0 ? 1f : 0f);
                rect.sizeDelta = new Vector2(0f, strip);
                rect.anchoredPosition = new Vector2(0f, i == 0 ? -strip * 0.5f : strip * 0.5f);
                // The vertical ramp is bright at its top, so flipping the bottom strip puts its
                // bright side on the bottom edge.
                rect.localScale = new Vector3(1f, i == 0 ? 1f : -1f, 1f);
            }
            else
            {
                rect.anchorMin = new Vector2(i == 3 ? 0f : 1f, 0f);
                rect.anchorMax = new Vector2(i == 3 ? 0f : 1f, 1f);
                rect.sizeDelta = new Vector2(strip, 0f);
                rect.anchoredPosition = new Vector2(i == 3 ? strip * 0.5f : -strip * 0.5f, 0f);
                rect.localScale = new Vector3(i == 3 ? 1f : -1f, 1f, 1f);
            }
        }

        for (int i = 0; i < 2; i++)
        {
            var image = UiKit.Go("runner", transform).AddComponent<Image>();
            image.raycastTarget = false;
            image.sprite = Orb();
            lights[i] = image;
            var rect = image.rectTransform;
            rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = Vector2.one * font * 9f;
            runners[i] = rect;
        }

        Alive++;
        // Runs once now so the new images are placed and coloured before the first frame draws.
        Update();
    }

    private void OnDestroy()
    {
        // wide is only set by Build, so a component destroyed before building doesn't lower the
        // count.
        if (wide > 0f) Alive--;
    }

    private void Update()
    {
        float time = Time.unscaledTime + seed;
        for (int i = 0; i < 4; i++)
        {
            if (edges[i] == null) continue;
            // the rune's glow doesn't switch off evenly; it breathes in two phrases
            float alpha = 0.20f + 0.13f * Mathf.Sin(time * 1.5f - i * Mathf.PI * 0.5f) + 0.05f * Mathf.Sin(time * 3.7f + i * 1.3f);
            // Alpha stays between 0.02 and 0.38, and the quarter-turn phase step per side sends
            // the brightest point round the frame.
            var colour = tint;
            colour.a = Mathf.Clamp01(alpha);
            edges[i].color = colour;
        }

        // Each runner laps clockwise from the top-left corner every 7.5 s, and the second starts
        // half a lap ahead. For example, a 200×100 frame has perimeter 600, and travel 250 falls
        // on the right side at (200, -50).
        float perimeter = 2f * (wide + high);
        for (int i = 0; i < 2; i++)
        {
            if (runners[i] == null) continue;
            float travel = Mathf.Repeat(time * perimeter / 7.5f + i * perimeter * 0.5f, perimeter);
            Vector2 at = travel < wide ? new Vector2(travel, 0f)
                : travel < wide + high ? new Vector2(wide, -(travel - wide))
                : travel < 2f * wide + high ? new Vector2(wide - (travel - wide - high), -high)
                : new Vector2(0f, -(high - (travel - 2f * wide - high)));
            runners[i].anchoredPosition = at;
            var colour = Color.Lerp(tint, Color.white, 0.25f);
            // Lights are blended a quarter toward white and pulse between 0.20 and 0.40 alpha.
            colour.a = 0.30f + 0.10f * Mathf.Sin(time * 2.3f + i * 2f);
            lights[i].color = colour;
        }
    }

    private static Sprite Ramp(bool across)
    {
        if (across && rampAcross != null) return rampAcross;
        if (!across && rampDown != null) return rampDown;
        // A 48-pixel, one-pixel-thick strip whose alpha falls with the cube of distance from its
        // bright end, e.g. 0.125 halfway along.
        var texture = new Texture2D(across ? 48 : 1, across ? 1 : 48, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            name = across ? "PT_GlowAcross" : "PT_GlowDown"
        };
        const int count = 48;
        for (int i = 0; i < count; i++)
        {
            float fall = 1f - i / (float)(count - 1);
            float alpha = fall * fall * fall;
            // The across ramp is bright at its left pixel and the down ramp at its top pixel.
            if (across) texture.SetPixel(i, 0, new Color(1f, 1f, 1f, alpha));
            else texture.SetPixel(0, count - 1 - i, new Color(1f, 1f, 1f, alpha));
        }
        texture.Apply();
        UnityEngine.Object.DontDestroyOnLoad(texture);
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        UnityEngine.Object.DontDestroyOnLoad(sprite);
        if (across) rampAcross = sprite;
        else rampDown = sprite;
        return sprite;
    }

    private static Sprite Orb()
    {
        if (orb != null) return orb;
        const int size = 64;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            name = "PT_GlowOrb"
        };
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dx = (x + 0.5f) / size - 0.5f;
                float dy = (y + 0.5f) / size - 0.5f;
                // Alpha is 1 at the centre and 0 at the inscribed circle's edge, then squared for
                // a softer falloff; the corners stay transparent.
                float alpha = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy) * 2f);
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha * alpha));
            }
        texture.Apply();
        UnityEngine.Object.DontDestroyOnLoad(texture);
        orb = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        UnityEngine.Object.DontDestroyOnLoad(orb);
        return orb;
    }
}
