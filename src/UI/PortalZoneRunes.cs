using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// <b>The deep’s own script,</b> set on the rim of every zone of insight.
    ///
    /// <para>Every letter in here is spelled by <see cref="RuneLine"/> from the
    /// zone’s own id, laid round the rim facing along it, and turned slowly.
    /// A zone with an inner edge carries a second pass there, turning the other
    /// way.</para>
    /// </summary>
    public class PortalZoneRunes : MaskableGraphic
    {
        /// <summary>How far inside the rim the inscription sits.</summary>
        internal const float Inset = 1f;

        /// <summary>
        /// The distance between the centres of two neighbouring letters,
        /// measured along the circumference, so the letter size holds for
        /// every ring.
        /// </summary>
        internal const float Step = 150f;

        /// <summary>
        /// How many letters one turn takes.
        /// </summary>
        internal static int CountOn(float r)
        {
            // Letters are spaced by arc length, then capped so tiny or huge rings stay readable. A
            // radius of 300 gives 2π·300/150 ≈ 12.6, so 13 letters; anything under about 1.9
            // letters' worth of radius still gets 12, and past roughly 2290 the count stops at 96.
            return Mathf.Clamp(Mathf.RoundToInt(2f * Mathf.PI * r / Step), 12, 96);
        }

        /// <summary>The size of one letter.</summary>
        internal const float RuneSize = 76f;

        /// <summary>
        /// Where an inscription’s letters live.
        /// </summary>
        public override Texture mainTexture
        {
            get
            {
                // The coloured inscriptions tint white letters through vertex colour, so they need
                // the white sheet; if it fails to load they fall back to the plain atlas.
                if (Crimson || Emerald || Amber)
                {
                    Texture2D letters = UiKit.Zone("abyssal-runes-white", false);
                    if (letters != null) return letters;
                }
                var atlas = UiKit.RuneAtlas;
                return atlas != null ? atlas.texture : base.mainTexture;
            }
        }

        /// <summary>Set by <see cref="TreeWindow"/>.</summary>
        public PortalZoneSet Set;

        /// <summary>
        /// Whether these letters are the red zone’s inscription.
        /// </summary>
        public bool Crimson;

        /// <summary>
        /// Whether these letters are the green half’s inscription: drawn from
        /// the white letters and tinted with that zone’s colours.
        /// </summary>
        public bool Emerald;

        /// <summary>
        /// Whether these letters are the amber half’s inscription: drawn from
        /// the white letters and tinted gold.
        /// </summary>
        public PortalZone.Tinted Palette;
        bool Amber => Palette != null;

        /// <summary>
        /// How fast an inscription turns, in radians a second.
        /// </summary>
        internal const float Turn = 0.018f;

        protected override void Awake()
        {
            base.Awake();
            // Drawn over the tree, so hits must pass through to the nodes beneath.
            raycastTarget = false;  // letters never eat `click`
        }

        /// <summary>
        /// One word per (zone, count), spelled once and kept.
        /// </summary>
        private readonly Dictionary<string, int[]> words = new Dictionary<string, int[]>();
        private int[] Word(PortalZoneSet.Zone z, int count)
        {
            // The count is part of the key because the outer and inner rings of one zone can have
            // different letter counts and so need words of different lengths.
            string key = z.Id + "|" + count;
            int[] w;
            if (words.TryGetValue(key, out w)) return w;
            // The spelling source is the zone id plus a fixed suffix, independent of the count, so
            // both rings of one zone read from the same text.
            return words[key] = RuneLine.Spell(z.Id + "|портал знаний", count);
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // The draw checks the plain atlas even for coloured layers, so with no rune atlas
            // nothing is drawn at all.
            if (Set == null || !Set.Live || UiKit.RuneAtlas == null) return;
            float t = Time.unscaledTime;

            foreach (PortalZoneSet.Zone z in Set.Zones)
            {
                // A zone nearly faded out, or one that belongs to another coloured layer, is
                // skipped.
                if (z.Fade <= 0.002f || !PortalZone.Mine(z, Crimson, Emerald, Palette)) continue;
                float R = z.Rim * Inset;
                // A rim this small would stack the letters on top of one another.
                if (R <= 4f) continue;

                // The inner pass is added only when it sits clear of the outer one by more than
                // two units; otherwise the zone gets a single ring.
                float[] reach = z.Inner > 0f && R > z.Inner + 2f
                    ? new float[] { R, z.Inner }      // two passes, one word
                    : new float[] { R };
                foreach (float r in reach)
                {
                    // Only the inner entry of the reach array is below R, so this singles out the
                    // second pass.
                    bool inner = r < R;
                    // The step is of the circle’s circumference, so a letter
                    // is the same size whichever ring it is carved in; the
                    // radius still places it, because that is the circle.
                    int count = CountOn((inner ? z.Inner : z.Radius) * Inset);
                    // A glyph below zero in the word is left as a gap in the ring.
                    int[] word = Word(z, count);

                    // Against one another if they share a band: read one way
                    // and pass the other, so the two never keep to the same
                    // letters.
                    float a0 = (inner ? -1f : 1f) * t * Turn + z.Phase * Mathf.PI * 2f;
                    // Letters are spaced evenly over a full turn, so the ring always closes
                    // without a seam.
                    for (int i = 0; i < count; i++)
                    {
                        int glyph = word[i];
                        // Negative glyphs are gaps, but their slot stays reserved, so the spacing
                        // does not shift.
                        if (glyph < 0) continue;

                        // Flow along the circumference.
                        float ang = a0 + (i / (float)count) * Mathf.PI * 2f;
                        Vector2 outward = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                        Vector2 tangent = new Vector2(-outward.y, outward.x);
                        Vector2 at = z.At + outward * r;

                        // A bead of brilliance passes round the zone.
                        float bead = Mathf.Clamp01(1f - Mathf.Abs(Mathf.Repeat(Mathf.Repeat(t * 0.12f + z.Phase, 1f) - i / (float)count + 0.5f, 1f) - 0.5f) / 0.1f);
                        // The bead is a window 0.1 of a turn wide on each side, sweeping once
                        // every 1/0.12 ≈ 8.3 seconds. Letters under it rise from 0.55 to full
                        // brightness.
                        float bright = z.Body * (0.55f + 0.45f * bead);

                        // Each coloured half lays a wide, faint energy copy first and the sharper
                        // core letter over it; the order matters because later quads draw on top.
                        if (Emerald)
                        {
                            float flick = 1f + 0.06f * Mathf.Sin(t * 1.1f + z.Phase * 6.28f + i);
                            Color E = PortalZone.EmeraldEnergy;
                            Color C = PortalZone.EmeraldCore;
                            PortalZone.Rune(vh, at, tangent, RuneSize * 0.92f, glyph,
                                new Color(E.r, E.g, E.b, 0.12f * z.Body * flick));
                            PortalZone.Rune(vh, at, tangent, RuneSize * 0.78f, glyph,
                                new Color(C.r, C.g, C.b, Mathf.Clamp01(0.55f * bright * flick)));
                        }
                        else if (Amber)
                        {
                            float flick = 1f + 0.06f * Mathf.Sin(t * 1.0f + z.Phase * 6.28f + i);
                            Color E = Palette.Energy;
                            Color C = Palette.Core;
                            PortalZone.Rune(vh, at, tangent, RuneSize * 1.08f, glyph,
                                new Color(E.r, E.g, E.b, 0.14f * z.Body * flick));
                            PortalZone.Rune(vh, at, tangent, RuneSize * 0.9f, glyph,
                                new Color(C.r, C.g, C.b, Mathf.Clamp01(0.65f * bright * flick)));
                        }
                        else if (Crimson)
                        {
                            // Two passes: the wider, faint glow first, the
                            // core letter over it, flickering.
                            float flick = 1f + 0.08f * Mathf.Sin(t * 1.3f + z.Phase * 6.28f + i);
                            Color E = PortalZone.CrimsonEnergy;
                            Color C = PortalZone.CrimsonCore;
                            PortalZone.Rune(vh, at, tangent, RuneSize * 1.16f, glyph,
                                new Color(E.r, E.g, E.b, 0.18f * z.Body * flick));
                            PortalZone.Rune(vh, at, tangent, RuneSize, glyph,
                                new Color(C.r, C.g, C.b, Mathf.Clamp01(0.75f * bright * flick)));
                        }
                        else
                        {
                            // Squaring the bead keeps the bright colour tight to the centre of the
                            // sweep.
                            Color c = Color.Lerp(PortalZone.Mid, PortalZone.Bright, bead * bead);
                            PortalZone.Rune(vh, at, tangent, RuneSize, glyph,
                                new Color(c.r, c.g, c.b, bright));
                        }
                    }
                }
            }
        }
    }
}
