/*
 * Reskins the textured, non-particle renderers under a root object with a grid of rune glyphs.
 * Apply makes a readable copy of the rune atlas, then builds one replacement material per distinct
 * source material. Build copies the albedo through Readable, measures the existing inscription
 * with InscriptionArea and Ink, stamps runes around it with PaintRunes, then paints the same
 * glyphs into a fresh emission map. Both passes use one seed value, so the glow lines up with the
 * painted ink. The atlas copy is destroyed after the loop, while the new textures and materials
 * are kept across scene loads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace PassiveTree
{
    public static class MonolithSurface
    {
        /// <summary>
        /// Albedo rune colour; PaintRunes takes only its RGB and keeps each texel's own alpha.
        /// </summary>
        static readonly Color32 RuneInk = new Color32(26, 194, 255, 255);
        /// <summary>
        /// Emission rune colour, used with its full alpha on the black emission map.
        /// </summary>
        static readonly Color32 RuneGlow = new Color32(150, 246, 255, 255);
        public static void Apply(GameObject root)
        {
            if (root == null)
            {
                return;
            }
            // A missing sprite, or an atlas texture outside 2..4096 texels, gives null here and
            // ends the call with nothing changed.
            var source = UI.UiKit.RuneAtlas;
            var atlas = source != null ? Readable(source.texture, "PT_MonolithRuneAtlas") : null;
            if (atlas == null)
            {
                return;
            }
            // Several renderers may share a material: build one replacement per source material.
            var materials = new Dictionary<Material, Material>();
            // Advances only when a material is built, so each new replacement gets a distinct seed
            // while cache hits reuse the existing one.
            var serial = 0;
            // Passing true includes inactive children, so hidden parts are reskinned too.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }
                // The sharedMaterials getter returns an array copy, so the edited array must be
                // assigned back after the slot loop.
                var shared = renderer.sharedMaterials;
                for (var i = 0; i < shared.Length; i++)
                {
                    var material = shared[i];
                    // Slots without a material or main texture keep their original entry.
                    if (material == null || material.mainTexture == null)
                    {
                        continue;
                    }
                    if (!materials.TryGetValue(material, out var replacement))
                    {
                        replacement = Build(material, atlas, 0x8a31d2f5u + (uint)(serial++ * 0x9e3779b9u));
                        materials[material] = replacement;
                    }
                    shared[i] = replacement;
                }
                renderer.sharedMaterials = shared;
            }
            UnityEngine.Object.Destroy(atlas); // The readable 7x4 atlas copy is only needed while painting.
        }

        static Material Build(Material source, Texture2D atlas, uint seed)
        {
            // The copy inherits the source shader and properties; only textures and a few
            // properties change below.
            var material = new Material(source) { name = "PT_MonolithStone_" + source.name };
            Texture2D texture = null;
            var reserved = new Rect(0f, 0f, 0f, 0f);
            // If the albedo cannot be read back, the material keeps the source texture and
            // reserved stays empty, so emission runes cover the whole surface.
            if (Readable(source.mainTexture, "PT_MonolithAlbedo_" + source.mainTexture.name) is Texture2D copy)
            {
                // Must run before PaintRunes: the rune ink colour itself passes the Ink test, so
                // measuring afterwards would stretch the reserved area over the new glyphs.
                reserved = InscriptionArea(copy);
                PaintRunes(copy, atlas, seed, false, reserved);
                // Uploads the painted pixels and drops the CPU-side copy, making the texture no
                // longer readable.
                copy.Apply(false, true);
                material.mainTexture = copy;
                UnityEngine.Object.DontDestroyOnLoad(copy);
                texture = copy;
            }
            // Matching the painted albedo's size lets the same seed place the glyph grid on the
            // same texels.
            var width = texture != null ? texture.width : source.mainTexture.width;
            var height = texture != null ? texture.height : source.mainTexture.height;
            if (material.HasProperty("_EmissionMap") && width > 1 && height > 1)
            {
                var emission = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    name = "PT_MonolithEmission_" + source.mainTexture.name,
                    wrapMode = source.mainTexture.wrapMode,
                    filterMode = source.mainTexture.filterMode,
                    anisoLevel = source.mainTexture.anisoLevel
                };
                // Starts opaque black so only glyph texels emit light.
                var black = new Color32[width * height];
                for (var i = 0; i < black.Length; i++)
                {
                    black[i] = new Color32(0, 0, 0, 255);
                }
                emission.SetPixels32(black);
                // Passing the same seed value repeats the albedo's glyph choices and jitter, since
                // PaintRunes advances only its own copy of the seed.
                PaintRunes(emission, atlas, seed, true, reserved);
                emission.Apply(false, true);
                material.SetTexture("_EmissionMap", emission);
                UnityEngine.Object.DontDestroyOnLoad(emission);
            }
            // Emission is switched on whenever the shader has an emission colour, even if no
            // emission map was assigned above.
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", new Color(1.1f, 3.2f, 5.2f));
            }
            if (material.HasProperty("_Glossiness"))
            {
                // Smoothness is capped at 0.12, never raised.
                material.SetFloat("_Glossiness", Mathf.Min(0.12f, material.GetFloat("_Glossiness")));
            }
            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", Mathf.Min(0.12f, material.GetFloat("_Smoothness")));
            }
            UnityEngine.Object.DontDestroyOnLoad(material);
            Plugin.Log?.LogInfo("monolith skin: native shader=" + (source.shader != null ? source.shader.name : "<none>") +
                ", albedo=" + source.mainTexture.name + " " + source.mainTexture.width + "x" + source.mainTexture.height +
                ", emissionMap=" + source.HasProperty("_EmissionMap") + ", emissionColor=" + source.HasProperty("_EmissionColor") + ", protectedUv=" + reserved);
            return material;
        }

        // Stamps a grid of glyphs from the rune atlas onto the texture, each cell with a random
        // glyph and a small jitter, skipping the reserved inscription area.
        static void PaintRunes(Texture2D target, Texture2D atlas, uint seed, bool emission, Rect reserved)
        {
            // Works on a CPU array and writes it back once at the end.
            var pixels = target.GetPixels32();
            // About nine texels per cell, between 24 and 64 cells per side.
            var columns = Mathf.Clamp(target.width / 9, 24, 64);
            var rows = Mathf.Clamp(target.height / 9, 24, 64);
            // Example: a 512-texel width gives 512/9 = 56 columns of 9.14 texels; a 128-texel
            // width gives 14, clamped up to 24 columns of 5.33.
            var cellW = target.width / (float)columns;
            var cellH = target.height / (float)rows;
            // The atlas is read as 7 columns by 4 rows, matching the 28 glyph choices below.
            var glyphW = atlas.width / 7;
            var glyphH = atlas.height / 4;
            // Glyph square side, 78% of the smaller cell side and at least 5: a 9.14 cell gives 7,
            // a 5.33 cell gives 4 raised to 5, a 16 cell gives 12.
            var radius = Mathf.Max(5, Mathf.RoundToInt(Mathf.Min(cellW, cellH) * 0.78f));
            for (var y = 0; y < rows; y++)
            {
                for (var x = 0; x < columns; x++)
                {
                    // One draw per cell feeds the glyph (value modulo 28) and both jitters (bits
                    // 8-15 and 16-23).
                    var r = Rnd(ref seed);
                    var glyph = (int)(r % 28u);
                    // Shifts the glyph centre by up to 9% of the cell width either way.
                    var jitterX = ((r >> 8 & 255u) / 255f - 0.5f) * cellW * 0.18f;
                    var jitterY = ((r >> 16 & 255u) / 255f - 0.5f) * cellH * 0.18f;
                    var x0 = Mathf.RoundToInt((x + 0.5f) * cellW + jitterX - radius * 0.5f);
                    var y0 = Mathf.RoundToInt((y + 0.5f) * cellH + jitterY - radius * 0.5f);
                    var gx = (glyph % 7) * glyphW;
                    // Atlas rows are counted from the top while v starts at the bottom: glyph 9 is
                    // column 2, row 1 from the top, so gy = 2 * glyphH.
                    var gy = (4 - glyph / 7 - 1) * glyphH;
                    for (var yy = 0; yy < radius; yy++)
                    {
                        for (var xx = 0; xx < radius; xx++)
                        {
                            // Adding the size before the modulo wraps negative offsets, so a glyph
                            // crossing an edge continues on the opposite side.
                            var tx = (x0 + xx + target.width) % target.width;
                            var ty = (y0 + yy + target.height) % target.height;
                            // Tests the texel centre in UV; an empty rect of width 0 protects
                            // nothing.
                            if (reserved.width > 0f && reserved.Contains(new Vector2((tx + 0.5f) / target.width, (ty + 0.5f) / target.height)))
                            {
                                continue;
                            }
                            // Scales the glyph's atlas cell to radius texels, sampling at texel
                            // centres.
                            var u = (gx + (xx + .5f) * glyphW / radius) / atlas.width;
                            var v = (gy + (yy + .5f) * glyphH / radius) / atlas.height;
                            var mask = atlas.GetPixelBilinear(u, v).a;
                            // Nearly transparent atlas texels leave the target unchanged.
                            if (mask < 0.015f)
                            {
                                continue;
                            }
                            var i = ty * target.width + tx;
                            var ink = emission ? RuneGlow : new Color32(RuneInk.r, RuneInk.g, RuneInk.b, pixels[i].a);
                            // Blends toward the ink by the atlas alpha, so glyph edges fade
                            // smoothly.
                            pixels[i] = Color32.Lerp(pixels[i], ink, mask);
                        }
                    }
                }
            }
            target.SetPixels32(pixels);
        }

        // The padded bounds of the stone's existing inscription pixels, in UV space.
        static Rect InscriptionArea(Texture2D texture)
        {
            // Starts from an inverted box so the first ink pixel sets all four bounds.
            int minX = texture.width, minY = texture.height, maxX = -1, maxY = -1;
            var pixels = texture.GetPixels32();
            for (var y = 0; y < texture.height; y++)
            {
                for (var x = 0; x < texture.width; x++)
                {
                    if (Ink(pixels[y * texture.width + x]))
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
            }
            // No ink pixel gives an empty rect, which PaintRunes treats as nothing reserved.
            if (maxX < minX || maxY < minY)
            {
                return new Rect(0f, 0f, 0f, 0f);
            }
            // Padding is 1/64 of the size, at least 3 texels: 512 gives 8, 128 gives 3.
            var padX = Mathf.Max(3, texture.width / 64);
            var padY = Mathf.Max(3, texture.height / 64);
            minX = Mathf.Max(0, minX - padX); minY = Mathf.Max(0, minY - padY);
            maxX = Mathf.Min(texture.width - 1, maxX + padX); maxY = Mathf.Min(texture.height - 1, maxY + padY);
            // Inclusive bounds: ink from x 10 to 20 on a 512 texture with pad 8 becomes x 2/512,
            // width 27/512.
            return new Rect(minX / (float)texture.width, minY / (float)texture.height,
                (maxX - minX + 1) / (float)texture.width, (maxY - minY + 1) / (float)texture.height);
        }

        /// <summary>
        /// Advances the caller's state in place and returns it; a zero state would stay zero.
        /// </summary>
        static uint Rnd(ref uint state)
        {
            // XorShift32: deterministic for a given seed.
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return state;
        }

        // Fills the existing inscription pixels from their neighbouring stone pixels, pass by pass.
        static void RemoveOldInscription(Texture2D texture)
        {
            var width = texture.width;
            var height = texture.height;
            var pixels = texture.GetPixels32();
            var mask = new byte[pixels.Length];
            var remaining = 0;
            for (var i = 0; i < pixels.Length; i++)
            {
                if (Ink(pixels[i]))
                {
                    mask[i] = 1;
                    remaining++;
                }
            }
            for (var pass = 0; pass < 32 && remaining > 0; pass++)
            {
                var next = (Color32[])pixels.Clone();
                var nextMask = (byte[])mask.Clone();
                var done = 0;
                for (var y = 1; y < height - 1; y++)
                {
                    for (var x = 1; x < width - 1; x++)
                    {
                        var i = y * width + x;
                        if (mask[i] == 0)
                        {
                            continue;
                        }
                        var red = 0;
                        var green = 0;
                        var blue = 0;
                        var alpha = 0;
                        var count = 0;
                        for (var dy = -1; dy <= 1; dy++)
                        {
                            for (var dx = -1; dx <= 1; dx++)
                            {
                                if (dx == 0 && dy == 0)
                                {
                                    continue;
                                }
                                var j = (y + dy) * width + x + dx;
                                if (mask[j] != 0)
                                {
                                    continue;
                                }
                                var p = pixels[j];
                                red += p.r; green += p.g; blue += p.b; alpha += p.a; count++;
                            }
                        }
                        if (count == 0)
                        {
                            continue;
                        }
                        next[i] = new Color32((byte)(red / count), (byte)(green / count), (byte)(blue / count), (byte)(alpha / count));
                        nextMask[i] = 0;
                        done++;
                    }
                }
                pixels = next;
                mask = nextMask;
                remaining -= done;
                if (done == 0)
                {
                    break;
                }
            }
            texture.SetPixels32(pixels);
        }

        /// <summary>
        /// Ink is either blue and green above fixed floors and exceeding red by 32% and 18%, or red
        /// above its floor and over 1.62 times both others; (40, 100, 120) passes the first test.
        /// </summary>
        static bool Ink(Color32 p)
        {
            return (p.b > 72 && p.g > 58 && p.b > p.r * 1.32f && p.g > p.r * 1.18f) ||
                   (p.r > 76 && p.r > p.g * 1.62f && p.r > p.b * 1.62f);
        }

        // Native textures are not readable: blit into a temporary render texture and read back
        // a copy of the same size and sampling settings.
        static Texture2D Readable(Texture source, string name)
        {
            if (source == null || source.width < 2 || source.height < 2 || source.width > 4096 || source.height > 4096)
            {
                return null;
            }
            // ReadPixels reads from the active render texture, so the caller's target is saved
            // here and restored in finally.
            var previous = RenderTexture.active;
            var temp = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            try
            {
                Graphics.Blit(source, temp);
                RenderTexture.active = temp;
                var copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false)
                {
                    name = name,
                    wrapMode = source.wrapMode,
                    filterMode = source.filterMode,
                    anisoLevel = source.anisoLevel
                };
                copy.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
                // The copy stays readable, which GetPixels32 in Build and bilinear sampling of the
                // atlas rely on.
                copy.Apply();
                return copy;
            }
            finally
            {
                // Runs even when the blit or read throws, so the temporary is released on every
                // path.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temp);
            }
        }
    }
}
