using System;
using UnityEngine;

namespace PassiveTree.UI
{
    // Distance fields over a boolean mask by a two-pass 8-neighbour chamfer
    // sweep (1 for a cardinal step, √2 for a diagonal one).
    internal static class CraftFogUnion
    {
        // Distance in texels from each texel to the nearest texel whose mask
        // value equals `target`.
        public static float[] DistanceTo(bool[] mask, int w, int h, bool target)
        {
            // Neither mask nor field is clamped or validated here. The mask must hold exactly w*h
            // entries in row-major order.
            return Distance(mask, w, h, target);
        }

        static float[] Distance(bool[] mask, int w, int h, bool target)
        {
            var field = new float[mask.Length];
            // 1e6 marks "not reached yet". If no texel equals target, every value stays 1e6.
            for (int i = 0; i < field.Length; i++) field[i] = mask[i] == target ? 0f : 1e6f;
            const float Diagonal = 1.41421356f;
            // Forward pass: carries distances from the left and from the row above, including both
            // upper diagonals.
            for (int v = 0; v < h; v++)
                for (int u = 0; u < w; u++)
                {
                    int i = v * w + u;
                    float best = field[i];
                    if (u > 0) best = Math.Min(best, field[i - 1] + 1f);
                    if (v > 0)
                    {
                        best = Math.Min(best, field[i - w] + 1f);
                        if (u > 0) best = Math.Min(best, field[i - w - 1] + Diagonal);
                        if (u + 1 < w) best = Math.Min(best, field[i - w + 1] + Diagonal);
                    }
                    field[i] = best;
                }
            // Backward pass: carries distances from the right and from below. Without it, texels
            // above or left of a seed would keep 1e6. For example, one texel right of a seed and
            // one row up gets 1 only from this pass.
            for (int v = h - 1; v >= 0; v--)
                for (int u = w - 1; u >= 0; u--)
                {
                    int i = v * w + u;
                    float best = field[i];
                    if (u + 1 < w) best = Math.Min(best, field[i + 1] + 1f);
                    if (v + 1 < h)
                    {
                        best = Math.Min(best, field[i + w] + 1f);
                        if (u > 0) best = Math.Min(best, field[i + w - 1] + Diagonal);
                        if (u + 1 < w) best = Math.Min(best, field[i + w + 1] + Diagonal);
                    }
                    field[i] = best;
                }
            return field;
        }

        // Fills pockets of the field: texels within `radius` of the inside
        // (negative values) that lie deeper than `radius` from the rest, are
        // not locked and keep clear of the border become inside, and every
        // inside texel is pushed down to at least its capped distance to the
        // outside, in world units via `texel`.
        public static void Clean(float[] field, bool[] locked, int w, int h, float texel, int radius)
        {
            if (field.Length != w * h || locked.Length != field.Length)
                throw new ArgumentException("Fog field dimensions");
            var insideRaw = new bool[field.Length];
            for (int i = 0; i < insideRaw.Length; i++)
                insideRaw[i] = field[i] < 0f;
            var distInside = Distance(insideRaw, w, h, true);
            var keep = new bool[insideRaw.Length];
            for (int i = 0; i < keep.Length; i++) keep[i] = distInside[i] <= radius;
            var distOutside = Distance(keep, w, h, false);
            // Texels within 2*radius of any edge are never filled. When w or h is 4*radius or
            // less, no texel is filled at all.
            for (int v = radius * 2; v < h - radius * 2; v++)
                for (int u = radius * 2; u < w - radius * 2; u++)
                {
                    int i = v * w + u;
                    // Locked texels stay as they are. A texel is filled only if it sits in the
                    // grown inside region and lies more than radius from everything outside it,
                    // which closes narrow gaps and holes.
                    if (!locked[i] && keep[i] && distOutside[i] > radius)
                        insideRaw[i] = true;
                }
            var distToFilled = Distance(insideRaw, w, h, false);
            for (int i = 0; i < field.Length; i++)
                if (insideRaw[i])
                    field[i] = Math.Min(field[i], -(Math.Min(distToFilled[i], 64f) - 0.5f) * texel);
        }
    }
}
