/*
 * Draws a rune quad over each glyph of a TextMeshPro line that has not been revealed yet. It reads
 * glyph positions from the source's textInfo and the rune index for each character from the array
 * built by Spell. A driver sets Revealed and Progress each frame and marks the vertices dirty, and
 * OnPopulateMesh then rebuilds every quad from scratch. Each rune narrows toward its centre as its
 * own local progress nears one half, and after that it is dropped. Crimson mode changes the
 * texture, the panel shape and the colouring to a swept three-colour ramp.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// A transparent layer over a TextMeshPro line where each visible glyph is drawn as a rune
/// from the rune sheet until the real letter is revealed.
public class RuneOverlay : MaskableGraphic
{
    // Each overlay may have its own step; the default is the shared travel step (RuneReveal.FlipStep).
    public float Step = -1;
    /// <summary>
    /// A negative Step means unset, so an explicit zero is valid and makes every rune flip at the
    /// same moment.
    /// </summary>
    float StepNow => Step >= 0 ? Step : RuneReveal.FlipStep;

    public TMP_Text Source;
    /// <summary>
    /// Index of the first character still drawn as a rune; every earlier character gets no quad at
    /// all.
    /// </summary>
    public int Revealed;
    /// <summary>
    /// Elapsed reveal time in seconds; rune i starts to shrink once Progress passes i times the
    /// step.
    /// </summary>
    public float Progress;
    public bool Crimson;

    // Crimson letters carry a three-colour ramp: a halo, an energy edge and a bright core
    // that sweeps across the line.
    public Color Halo = PortalZone.CrimsonHalo;
    public Color Energy = PortalZone.CrimsonEnergy;
    public Color Core = PortalZone.CrimsonCore;

    public override Texture mainTexture
    {
        get
        {
            // Crimson runes draw from their own white sheet so the vertex colour tints them;
            // otherwise the shared rune atlas is used.
            if (Crimson)
            {
                var zone = UiKit.Zone("abyssal-runes-white", false);
                if (zone != null) return zone;
            }
            var atlas = UiKit.RuneAtlas;
            return atlas != null ? atlas.texture : base.mainTexture;
        }
    }

    // Nothing here is meant to be clicked.
    protected override void Awake()
    {
        base.Awake();
        raycastTarget = false;
    }

    int[] letters = Array.Empty<int>();

    public void Spell(string message)
    {
        // Rebuilds the rune index for each character; a negative entry means that character draws
        // no rune.
        letters = RuneLine.Spell(message, Mathf.Max(1, message.Length));
        if (Crimson)
        {
            // Characters without a rune of their own still get one, picked from the character.
            for (var i = 0; i < letters.Length && i < message.Length; i++)
                if (letters[i] < 0 && message[i] != ' ')
                    letters[i] = (message[i] * 7 + i) % 28;
        }
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        if (Source == null || letters.Length == 0 || UiKit.RuneAtlas == null) return;
        var info = Source.textInfo;
        if (info == null || info.characterCount == 0) return;
        for (var i = Revealed; i < info.characterCount && i < letters.Length; i++)
        {
            var ch = info.characterInfo[i];
            if (ch.character == ' ' || letters[i] < 0) continue;
            // This rune holds while the earlier ones resolve, then flattens to nothing
            // around its centre and the real character comes back in.
            var local = Mathf.Clamp01((Progress - i * StepNow) / 0.45f);
            if (local >= 0.5f) continue;
            var shown = 1f - local / 0.5f;
            var centre = (ch.bottomLeft.x + ch.topRight.x) * 0.5f;
            var halfW = (ch.topRight.x - ch.bottomLeft.x) * 0.5f * shown;
            var bottom = ch.baseLine - (ch.ascender - ch.baseLine) * 0.12f;
            var top = ch.baseLine + (ch.ascender - ch.baseLine) * 0.92f;
            var t = Time.unscaledTime;
            var pulse = 0.75f + 0.25f * Mathf.Sin(t * 5f + i);
            if (Crimson)
            {
                // Crimson runes sit on a square panel centred on the character's full height.
                var mid = (ch.ascender + ch.descender) * 0.5f;
                var body = (ch.ascender - ch.descender) * 1.25f;
                halfW = body * 0.5f * shown;
                bottom = mid - body * 0.5f;
                top = mid + body * 0.5f;
                // Phase places the letter from 0 to 1 along the line; a single letter sits in the
                // middle.
                var phase = letters.Length <= 1 ? 0.5f : i / (float)(letters.Length - 1);
                // Repeat cycles from 0 to 1.5 every 1.5 / 0.34 ≈ 4.4 seconds, so the bright spot
                // travels from -0.25 to 1.25 in phase terms, crossing the line and then idling
                // past both ends; letters within 0.2 of it brighten.
                var sweep = Mathf.Clamp01(1f - Mathf.Abs(Mathf.Repeat(t * 0.34f, 1.5f) - 0.25f - phase) / 0.2f);
                var seam = 0.5f + 0.5f * Mathf.Sin(t * 2.45f + i * 1.3f);
                var live = Color.Lerp(Color.Lerp(Halo, Energy, 0.62f + 0.42f * seam), Core, sweep * sweep);
                // Alpha falls toward 35 percent of the graphic's alpha as the rune narrows to
                // nothing.
                var alpha = color.a * (0.35f + 0.65f * shown);
                Quad(vh, centre - halfW, centre + halfW, bottom, top, letters[i], new Color(live.r, live.g, live.b, alpha));
                // A slightly larger, fainter copy glows around the rune, brighter under the sweep.
                var inflate = halfW * 0.18f;
                var rise = (top - bottom) * 0.09f;
                Quad(vh, centre - halfW - inflate, centre + halfW + inflate, bottom - rise, top + rise, letters[i],
                    new Color(Energy.r, Energy.g, Energy.b, alpha * (0.36f + 0.4f * sweep)));
            }
            else
            {
                var lit = Color.Lerp(RuneLine.Mid, RuneLine.Bright, pulse * 0.6f);
                Quad(vh, centre - halfW, centre + halfW, bottom, top, letters[i],
                    new Color(lit.r, lit.g, lit.b, color.a * (0.35f + 0.65f * shown)));
            }
        }
    }

    // The rune sheet is seven columns by four rows.
    void Quad(VertexHelper vh, float x0, float x1, float y0, float y1, int glyph, Color c)
    {
        // Glyphs count row by row from the top-left cell; glyph 10 gives column 3 and row 1, so u
        // spans 3/7 to 4/7 and v spans 0.75 down to 0.5, because v is flipped to count rows from
        // the top.
        var col = glyph % 7;
        var row = glyph / 7;
        float u0 = col / 7f, u1 = (col + 1) / 7f;
        float v0 = 1 - row / 4f, v1 = 1 - (row + 1) / 4f;
        var i = vh.currentVertCount;
        vh.AddVert(new Vector3(x0, y0), c, new Vector4(u0, v1, 0, 0));
        vh.AddVert(new Vector3(x0, y1), c, new Vector4(u0, v0, 0, 0));
        vh.AddVert(new Vector3(x1, y1), c, new Vector4(u1, v0, 0, 0));
        vh.AddVert(new Vector3(x1, y0), c, new Vector4(u1, v1, 0, 0));
        // Two triangles over the corners, taken as bottom-left, top-left, top-right and
        // bottom-right, close the quad.
        vh.AddTriangle(i, i + 1, i + 2);
        vh.AddTriangle(i, i + 2, i + 3);
    }
}
