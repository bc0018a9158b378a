/*
 * Draws rune glyphs spaced evenly along each visible corrupted zone's seam, drifting forward over
 * time and brightened by a travelling wave. Its static CountOn, Spin, Sweep and Size are also
 * called by the rim band, so the band's dash gaps and glow line up with these runes. Each zone's
 * glyph ids are spelled once, cached by entry, and spelled again when the zone's count changes.
 */
using System;
using System.Collections.Generic;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;
using Random = System.Random;

namespace PassiveTree
{
    /// <summary>
    /// Words of the ancient tongue drifting around each seam, lit one at a time as a slow wave.
    /// </summary>
    public class CorruptMapRunes : CorruptMapGraphic
    {
        const float Meters = 22f;
        /// <summary>
        /// A 500 m seam gives round(22.7) = 23 runes. A 100 m seam would give 5, which is raised to
        /// 10.
        /// </summary>
        public static int CountOn(CorruptMap.Entry e) { return Mathf.Clamp(Mathf.RoundToInt(e.Line.Length / Meters), 10, 72); }

        /// <summary>Where the first rune stands along the seam, in metres.</summary>
        public static float Spin(CorruptMap.Entry e, float t) { return t * Speed + e.Phase * e.Line.Length; }

        /// <summary>The brightness at one rune, count-wide.</summary>
        public static float Sweep(CorruptMap.Entry e, float t, int i, int count)
        { return Mathf.Clamp01(1f - Mathf.Abs(Mathf.Repeat(t * 0.12f + e.Phase, 1f) - (float)i / count) / 0.1f); }

        /// <summary>The glyph size every renderer writes at, zero below seven pixels, clamped to the slot.</summary>
        public static float Size(CorruptMap.Entry e, float pxPerMeter)
        {
            // The slot length times pixels per metre times 0.6, capped at 22. For 500 m over 23
            // slots at 0.5 px/m this is about 6.5 px, so Size returns zero and no rune is drawn.
            float s = Mathf.Min(e.Line.Length / CountOn(e) * pxPerMeter * 0.6f, 22f);
            return s >= 7f ? s : 0f;
        }

        const float Speed = 1.1f;

        /// <summary>
        /// Holds the glyph ids per zone, reused across frames while the count stays the same.
        /// </summary>
        readonly Dictionary<CorruptMap.Entry, int[]> words = new Dictionary<CorruptMap.Entry, int[]>();

        public override Texture mainTexture
        {
            get
            {
                // A dedicated rune texture is preferred, then the rune atlas, then the base
                // texture.
                var hand = UiKit.Zone("abyssal-runes-white", false);
                if (hand != null) return hand;
                var atlas = UiKit.RuneAtlas;
                return atlas != null ? atlas.texture : base.mainTexture;
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (!Begin()) return;

            float t = Time.unscaledTime;
            float pm = PxPerMeter;

            foreach (var e in CorruptMap.Active)
            {
                if (!Visible(e)) continue;
                float size = Size(e, pm);
                if (size <= 0f) continue;
                int count = CountOn(e);
                if (!words.TryGetValue(e, out int[] word) || word.Length != count)
                    words[e] = word = RuneLine.Spell(e.Seed + "|осквернение", count);

                float spin = Spin(e, t);
                float spacing = e.Line.Length / count;
                for (int i = 0; i < count; i++)
                {
                    int id = word[i];
                    // Negative ids mark empty slots.
                    if (id < 0) continue;
                    var o = Gui(e.Line.Point(spin + i * spacing, out Vector2 tan));
                    // The wave repeats about every 8.3 s and fades to nothing a tenth of the ring
                    // away from its centre, so lit runs from 0.55 to 1. The breathe term swings by
                    // 8%, offset by i so neighbouring runes pulse out of step.
                    float lit = 0.55f + 0.45f * Sweep(e, t, i, count);
                    float breathe = 1f + 0.08f * Mathf.Sin(t * 1.3f + e.Phase * 6.28f + i);
                    Color orange = PortalZone.CrimsonEnergy, gold = PortalZone.CrimsonCore;
                    // A dim orange glyph 16% larger is drawn first, so the gold glyph drawn next
                    // sits on a halo.
                    PortalZone.Rune(vh, o, tan, size * 1.16f, id, new Color(orange.r, orange.g, orange.b, 0.3f * breathe));
                    PortalZone.Rune(vh, o, tan, size, id, new Color(gold.r, gold.g, gold.b, Mathf.Clamp01(0.85f * lit * breathe)));
                }
            }
        }
    }
}
