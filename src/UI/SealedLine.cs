/*
 * Plays a one-off reveal on a TextMeshPro label. Attach adds the component, records the label's
 * starting colour and the current time, outlines the text and paints the first frame; Update then
 * repaints every frame from the elapsed age. Apply turns that age into a colour, a glow power and
 * a scale. For the first 1.4 s the colour blends toward crimson through a brief flash while the
 * label swells slightly; after that the colour stays fixed and only the glow pulses. The component
 * destroys the material it edits when it is destroyed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// <summary>One reveal for a freshly sealed line: a bright flash first, then it
/// settles to crimson after about 1.4 s and keeps a slow glow pulse.</summary>
public class SealedLine : MonoBehaviour
{
    private static readonly Color Crimson = new Color32(0xE8, 0x3A, 0x42, 0xFF);
    private static readonly Color Flash   = new Color32(0xFF, 0xD6, 0xC4, 0xFF);
    private static readonly Color GlowColor = new Color32(0xAA, 0x16, 0x28, 0xFF);
    private const float Morph = 1.4f;

    private TextMeshProUGUI label;
    private Material mat;
    private Color from;
    private float born;
    private float age0;

    /// <summary>sealedAge = seconds already played (zero when first sealed).</summary>
    public static void Attach(TextMeshProUGUI text, float sealedAge)
    {
        if (text == null) return;
        var c = text.gameObject.AddComponent<SealedLine>();
        c.label = text;
        c.from = text.color;
        c.born = Time.unscaledTime;
        // The starting age lets the reveal resume part-way: a sealedAge of 2 s is already past
        // Morph and goes straight to the settled pulse, and a negative value counts as zero.
        c.age0 = Mathf.Max(0f, sealedAge);
        c.mat = text.fontMaterial; // per-instance
        // If enabling the glow keyword throws, the error is ignored; Apply still checks each glow
        // property before it sets it.
        try { c.mat.EnableKeyword(ShaderUtilities.Keyword_Glow); } catch { }
        // dark halo keeps the text legible against the glow
        UiKit.TextOutline(text, 0.18f, new Color32(0x1E, 0x04, 0x06, 0xFF));
        c.Apply(c.age0);
    }

    private void Update()
    {
        // Unscaled time keeps the reveal running while Time.timeScale is 0.
        if (label != null) Apply(age0 + (Time.unscaledTime - born));
    }

    private void Apply(float age)
    {
        float t = Mathf.Clamp01(age / Morph);
        // settle swings between 0.35 and 0.75, one cycle about every 2.9 s.
        float settle = 0.55f + 0.2f * Mathf.Sin(Time.unscaledTime * 2.2f); // living pulse once settled
        Color c;
        float g;
        float k = 1f;
        if (t < 1f)
        {
            // flash is a triangle that peaks at t = 0.18 (age 0.252 s) and is zero at t = 0 and
            // from t = 0.36 on; at the peak the colour sits 80% of the way to Flash.
            float flash = Mathf.Clamp01(1f - Mathf.Abs(t - 0.18f) / 0.18f);
            c = Color.Lerp(Color.Lerp(from, Crimson, Mathf.SmoothStep(0, 1, t)), Flash, flash * 0.8f);
            // Glow ramps up over the first 40% of the reveal and then hands over to the pulse: at
            // t = 0.4, g = 1 × 0.6 + settle × 0.4.
            g = Mathf.Lerp(0f, 1f, Mathf.Clamp01(t * 2.5f)) * (1f - t) + settle * t;
            // Scale bump, for example at t = 0.5: k = 1 + 0.12 × 1 × 0.75 = 1.09; the else branch
            // resets it to 1.
            k = 1f + 0.12f * Mathf.Sin(t * Mathf.PI) * (1f - t * 0.5f);
        }
        else
        {
            c = Crimson;
            g = settle;
        }
        label.color = c;
        label.rectTransform.localScale = new Vector3(k, k, 1f);
        if (mat == null) return;
        try
        {
            if (mat.HasProperty(ShaderUtilities.ID_GlowColor)) mat.SetColor(ShaderUtilities.ID_GlowColor, GlowColor);
            if (mat.HasProperty(ShaderUtilities.ID_GlowPower)) mat.SetFloat(ShaderUtilities.ID_GlowPower, g);
            if (mat.HasProperty(ShaderUtilities.ID_GlowOuter)) mat.SetFloat(ShaderUtilities.ID_GlowOuter, 0.35f);
            if (mat.HasProperty(ShaderUtilities.ID_GlowInner)) mat.SetFloat(ShaderUtilities.ID_GlowInner, 0.06f);
        }
        catch { }
    }

    private void OnDestroy()
    {
        if (mat != null) Destroy(mat);
    }
}
