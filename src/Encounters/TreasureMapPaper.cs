using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Encounters;

// Paints a treasure map's sheet from the terrain generator: water with hatching, a tint and pen
// pattern per biome, relief shading, contours, dashed biome borders, an inked shore, place stamps,
// a north needle and the X, all on aged paper with a torn rim.
public static class TreasureMapPaper
{
    /// <summary>
    /// Side of every sheet in texels. Age's fixed 192, 193 and 383 are the middle and last index of
    /// a 384 side, so they must move with this.
    /// </summary>
    public const int Px = 384;

    // Resolution of the terrain grid sampled under a sheet, in cells a side.
    private const int G = 128;

    // Half-length and half-width of the X's arms, in texels.
    public const float CrossArm = 7.5f;
    /// <summary>
    /// Half-width of each X stroke, measured at right angles to its diagonal.
    /// </summary>
    public const float CrossStroke = 1.6f;

    // Side lengths, in metres, that a fragment may cover, tried smallest first.
    public static readonly float[] Sizes = { 320, 480, 720, 1000 };

    /// <summary>
    /// A read sheet draws the X with this colour lerped 60% toward Paper.
    /// </summary>
    public static readonly Color32 CrossInk = new(178, 24, 18, 255);

    private static readonly Dictionary<string, Texture2D> textures = new();

    private static readonly Color Paper = new Color32(232, 214, 172, 255);
    private static readonly Color Ink = new Color32(74, 52, 34, 255);
    private static readonly Color Contour = new Color32(122, 84, 50, 255);
    private static readonly Color ShoreInk = new Color32(44, 30, 22, 255);
    private static readonly Color WaterShallow = new Color32(164, 184, 176, 255);
    private static readonly Color WaterDeep = new Color32(108, 134, 142, 255);
    private static readonly Color Border = new Color32(70, 46, 30, 255);
    private static readonly Color LavaInk = new Color32(92, 30, 18, 255);
    private static readonly Color Halo = new Color32(240, 226, 192, 255);

    // A place stamp is not a glyph, it is a seal — drawn after the ink has dried and the map has
    // creased, so it is darker and graver than anything else on the sheet, and it carries its own
    // background so it reads against tan paper instead of merging with it.
    public static readonly Color32 MarkInk = new(36, 24, 16, 255);

    // 13x13 glyphs. Each is the ink, and it sits on a halo drawn around it, so a place is always
    // recognisable against any paper, lake or shading behind it.
    private static readonly Dictionary<TreasureMapMarks.Kind, string[]> Glyphs = new()
    {
        [TreasureMapMarks.Kind.Cave] = new[]
        {
            "....#####....",
            "..#########..",
            ".####...####.",
            ".##.......##.",
            "##..#####..##",
            "##.#######.##",
            "##.#######.##",
            "##.#######.##",
            "##.#######.##",
            "##.#######.##",
            "##.#######.##",
            "#############",
            "#############"
        },
        [TreasureMapMarks.Kind.Portal] = new[]
        {
            "..##.###.##..",
            "..#########..",
            "...#######...",
            "...##...##...",
            "...##.#.##...",
            "...##.#.##...",
            "...##...##...",
            "...##...##...",
            "...##...##...",
            "...##...##...",
            "...#######...",
            "..#########..",
            "..#########.."
        },
        [TreasureMapMarks.Kind.CultFire] = new[]
        {
            "......#......",
            ".....###.....",
            "....##.##....",
            "...##...##...",
            "..##.....##..",
            ".##.......##.",
            "#############",
            ".##.......##.",
            ".##..###..##.",
            ".##..###..##.",
            ".##..###..##.",
            ".##..###..##.",
            ".###########."
        },
        [TreasureMapMarks.Kind.SunkenCrypt] = new[]
        {
            "......#......",
            ".....###.....",
            ".....###.....",
            "....##.##....",
            "....##.##....",
            "...##...##...",
            "...##.#.##...",
            "..##..#..##..",
            "..##.###.##..",
            ".##..###..##.",
            ".##.#####.##.",
            "##..#####..##",
            "#############"
        },
        [TreasureMapMarks.Kind.BogWitch] = new[]
        {
            ".....###.....",
            ".....###.....",
            ".##.......##.",
            ".##.......##.",
            ".............",
            "###.......###",
            "###.......###",
            "###.......###",
            ".............",
            ".##.......##.",
            ".##.......##.",
            ".....###.....",
            ".....###....."
        },
        [TreasureMapMarks.Kind.Dvergr] = new[]
        {
            ".....###.....",
            "....#####....",
            "....#####....",
            "....##.##....",
            "....#####....",
            "....#####....",
            "....##.##....",
            "....#####....",
            "....#####....",
            "...#######...",
            "...#######...",
            "..#########..",
            "............."
        },
        [TreasureMapMarks.Kind.Town] = new[]
        {
            "...#######...",
            ".###########.",
            ".###########.",
            ".##...#...##.",
            ".##...#...##.",
            ".###########.",
            "..####.####..",
            "...#######...",
            "...#.#.#.#...",
            "...#.#.#.#...",
            "...#######...",
            ".............",
            "............."
        },
        [TreasureMapMarks.Kind.Fort] = new[]
        {
            "....#####....",
            "..#########..",
            ".###########.",
            ".###########.",
            "####.....####",
            "####.....####",
            "####.....####",
            "####.....####",
            "####.....####",
            ".###########.",
            ".###########.",
            "..#########..",
            "....#####...."
        },
    };

    // North sits near the upper-right corner of the sheet, whatever the map shows.
    public static readonly Vector2 NorthAt = new(344, 320);

    /// <summary>
    /// Maps the record's square box to 0..1 paper space: u follows world x, v follows world z, and
    /// (0,0) is Min. Points outside the box fall outside 0..1.
    /// </summary>
    public static Vector2 WorldToPaper(TreasureMaps.Record r, Vector3 w) =>
        new((w.x - r.Min.x) / r.Size, (w.z - r.Min.y) / r.Size);

    public static Vector3 PaperToWorld(TreasureMaps.Record r, Vector2 uv) =>
        new(r.Min.x + uv.x * r.Size, 0, r.Min.y + uv.y * r.Size);

    // Where the X falls on the 384px sheet.
    public static Vector2 CrossPixel(TreasureMaps.Record r) => WorldToPaper(r, r.Pos) * Px;

    /// <summary>
    /// For example, a 720 m sheet gives 720 / 384 = 1.875 m per texel.
    /// </summary>
    public static float MetresPerTexel(TreasureMaps.Record r) => r.Size / Px;

    // The sizes are tried smallest first with one random offset, so the X never sits in the box's
    // centre. The first box with enough landmarks and a place wins; failing that, the first with
    // enough landmarks.
    public static bool Fragment(Vector3 p, System.Random rng, out Vector2 center, out float size, out int marks)
    {
        // Both offsets lie in [-0.5, 0.5). They are drawn once and reused for every size, so the X
        // keeps the same relative spot in each candidate box.
        var dx = (float)(rng.NextDouble() - 0.5);
        var dz = (float)(rng.NextDouble() - 0.5);
        center = new Vector2(p.x, p.z);
        size = Sizes[0];
        marks = 0;
        var found = false;
        var fx = center; var fs = size; var fm = 0;
        foreach (var s in Sizes)
        {
            // The centre moves by at most a quarter of the side, so p always stays inside the box.
            // For example, s = 320 and dx = 0.4 move the centre 64 m.
            var c = new Vector2(p.x + dx * 0.5f * s, p.z + dz * 0.5f * s);
            // Two landmarks is the cheapest map worth sending.
            var k = Landmarks(c, s, out var what, out var places);
            // Two landmarks is the cheapest map worth sending.
            if (k < 2) continue;
            // A box with at least one place ends the search at once, even if a larger box would
            // score more.
            if (places > 0) { center = c; size = s; marks = k; return true; }
            // Only the first, smallest box that qualified without a place is kept as the fallback.
            if (!found) { found = true; fx = c; fs = s; fm = k; }
        }
        // If nothing qualified, the outputs keep their initial values: p itself as the centre,
        // Sizes[0] and 0 marks.
        if (found) { center = fx; size = fs; marks = fm; }
        return found;
    }

    // What is actually on the ground in the box: shore, biomes, relief, peaks and places.
    public static int Landmarks(Vector2 c, float size, out string what) =>
        Landmarks(c, size, out what, out _);

    // Sampled over a 24x24 grid whatever the sheet's size, so a fragment costs the same to judge
    // as a full map.
    public static int Landmarks(Vector2 c, float size, out string what, out int places)
    {
        var wet = 0;
        // GridPx is 24, so the list holds at most 576 land heights.
        var land = new List<float>(GridPx * GridPx);
        var biomes = new Dictionary<Heightmap.Biome, int>();
        // When no ZoneSystem exists, the water level is taken as 30.
        var level = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
        const int g = GridPx;

        for (var j = 0; j < g; j++)
        for (var i = 0; i < g; i++)
        {
            // The sample sits at the cell centre, so i = 0 is size/48 in from the box's west edge,
            // not on it.
            var x = c.x - size * 0.5f + (i + 0.5f) / g * size;
            var z = c.y - size * 0.5f + (j + 0.5f) / g * size;
            var h = TreasureMaps.GenHeight(x, z, out var biome, out _);
            if (h < level) { wet++; continue; }
            land.Add(h);
            // Starts a biome's count at zero on first sight, then the next line adds this cell.
            biomes[biome] = biomes.TryGetValue(biome, out var n) ? n : 0;
            biomes[biome]++;
        }

        var count = 0;
        var whatText = new System.Text.StringBuilder();
        var wetshare = (float)wet / (GridPx * GridPx);
        // Shore counts only when water covers more than 4% and less than 90% of the 576 cells,
        // that is 24 to 518 wet cells.
        if (wetshare is > 0.04f and < 0.9f) { count++; whatText.Append("shore "); }

        var visible = 0;
        // A biome is visible only if it covers at least 6% of the grid, which is 35 of 576 cells.
        foreach (var b in biomes) if (b.Value >= (GridPx * GridPx) * 0.06f) visible++;
        // The first visible biome scores nothing. Each further one scores one, capped at 2.
        if (visible > 1) { count += Mathf.Min(2, visible - 1); whatText.Append(visible).Append(" biomes "); }

        // Relief and peak are judged only when more than 10% of the grid, 58 or more cells, is
        // land.
        if (land.Count > g * g * 0.1f)
        {
            land.Sort();
            // The 10th and 90th percentile heights make the relief test ignore a few extreme
            // cells. The peak test compares the single highest cell with the median.
            var low = land[land.Count / 10];
            var high = land[land.Count * 9 / 10];
            var mid = land[land.Count / 2];
            var top = land[land.Count - 1];
            if (high - low > 22f) { count++; whatText.Append("relief "); }
            if (top - mid > 45f) { count++; whatText.Append("peak "); }
        }

        // The third argument is 22 texels expressed in metres at this box's scale. For example, a
        // 720 m box passes 41.25.
        places = TreasureMapMarks.Collect(c - Vector2.one * (size * 0.5f), size, size * 22f / Px).Count;
        // Places add up to 3 to the count, however many are found.
        if (places > 0) { count += Mathf.Min(3, places); whatText.Append(places).Append(" places "); }

        what = whatText.ToString().Trim();
        return count;
    }

    const int GridPx = 24;

    // Drops every cached sheet of a map, in all its states.
    public static void Forget(string id)
    {
        var all = new List<string>();
        // Matching on the id plus ':' keeps a map "ab" from dropping the sheets of "abc".
        foreach (var key in textures.Keys) if (key.StartsWith(id + ":", StringComparison.Ordinal)) all.Add(key);
        // Keys are gathered first because removing from a Dictionary while enumerating it throws.
        // The Unity bool test skips Destroy for a texture that is already destroyed.
        foreach (var key in all) { if (textures[key]) UnityEngine.Object.Destroy(textures[key]); textures.Remove(key); }
        TreasureMapMarks.Forget(id);
    }

    // Cached per (id, moved, read, placed). A read copy keeps the same ink with the X faded and
    // ringed.
    public static Texture2D Texture(TreasureMaps.Record r, bool read)
    {
        // The key changes when the map moves, is read, or gains marks, so every state gets its own
        // sheet, and Forget drops them all.
        var key = r.Id + ":" + r.Moved + ":" + (read ? 1 : 0) + ":" + (TreasureMapMarks.Of(r) != null ? 1 : 0);
        // The Unity bool test also rejects a destroyed texture, which is then rebuilt and
        // overwrites the stale entry.
        if (textures.TryGetValue(key, out var cached) && cached) return cached;

        var tex = new Texture2D(Px, Px, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            name = "PoV_TreasurePaper_" + r.Id
        };
        tex.SetPixels32(Pixels(r, read));
        // No mipmaps are regenerated, and the texture stays readable on the CPU.
        tex.Apply(false, false);
        textures[key] = tex;
        return tex;
    }

    // No map behind it: a blank, aged page without a single pen line.
    public static Texture2D Blank()
    {
        const string key = "blank";
        if (textures.TryGetValue(key, out var cached) && cached) return cached;

        var px = new Color32[Px * Px];
        // The same ageing the maps get, so a blank page and a finished one are the same sheet.
        for (var j = 0; j < Px; j++)
        for (var i = 0; i < Px; i++)
            px[j * Px + i] = Age(i, j, Paper, 7);

        var tex = new Texture2D(Px, Px, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            name = "PoV_TreasurePaper_blank"
        };
        tex.SetPixels32(px);
        tex.Apply(false, false);
        return textures[key] = tex;
    }

    // A flat tint per biome under the land; the hatching and the relief pass carry the rest.
    static Color Tint(Heightmap.Biome b)
    {
        switch (b)
        {
            case Heightmap.Biome.Meadows: return new Color32(188, 192, 134, 255);
            case Heightmap.Biome.BlackForest: return new Color32(122, 132, 96, 255);
            case Heightmap.Biome.Swamp: return new Color32(152, 128, 96, 255);
            case Heightmap.Biome.Mountain: return new Color32(226, 224, 216, 255);
            case Heightmap.Biome.Plains: return new Color32(220, 194, 132, 255);
            case Heightmap.Biome.Mistlands: return new Color32(158, 146, 156, 255);
            case Heightmap.Biome.AshLands: return new Color32(170, 120, 98, 255);
            case Heightmap.Biome.DeepNorth: return new Color32(204, 214, 218, 255);
            case Heightmap.Biome.Ocean: return new Color32(214, 200, 150, 255);
            default: return Paper;
        }
    }

    // Each biome's pen pattern: how strongly the stroke at this texel is inked, 0 where none falls.
    static float Hatch(Heightmap.Biome b, int i, int j, float wa, float wb)
    {
        var wob = Mathf.PerlinNoise(i * 0.035f + wa, j * 0.035f + wb) * 2.6f;
        bool Line(float u, float period) => Mathf.Repeat(u + wob, period) < 1f;
        switch (b)
        {
            case Heightmap.Biome.Meadows:
                return j % 8 < 2 && (i + j / 8 % 2 * 5) % 10 == 0 ? 0.55f : 0f;
            case Heightmap.Biome.BlackForest:
                return Line(i + j, 5f) ? 0.62f : 0f;
            case Heightmap.Biome.Swamp:
                return Line(j, 6f) && (i + j / 6 * 3) % 9 < 6 ? 0.6f : 0f;
            case Heightmap.Biome.Mountain:
                return Line(i - j, 11f) ? 0.34f : 0f;
            case Heightmap.Biome.Plains:
                return i % 9 == 0 && (j + i / 9 % 2 * 4) % 8 == 0 ? 0.6f : 0f;
            case Heightmap.Biome.Mistlands:
                return Line(i + j, 8f) || Line(i - j, 8f) ? 0.46f : 0f;
            case Heightmap.Biome.AshLands:
                return Line(i - j, 4f) ? 0.68f : 0f;
            case Heightmap.Biome.DeepNorth:
                return Line(j, 10f) ? 0.28f : 0f;
            default:
                return 0f;
        }
    }

    public static Color32[] Pixels(TreasureMaps.Record r, bool read)
    {
        var level = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
        var min = r.Min; var size = r.Size;

        // Source grid: the shared field, sampled exactly as the terrain itself is.
        var heights = new float[(G + 1) * (G + 1)];
        var biome = new Heightmap.Biome[heights.Length];
        var mistland = new float[heights.Length];
        var tint = new Color[heights.Length];
        // There are G + 1 samples per side, 129 by 129, so both far edges of the box are sampled
        // and the upsample always has a right and upper neighbour.
        for (var j = 0; j <= G; j++)
        for (var i = 0; i <= G; i++)
        {
            var k = j * (G + 1) + i;
            heights[k] = TreasureMaps.GenHeight(
                min.x + i / (float)G * size,
                min.y + j / (float)G * size, out biome[k], out mistland[k]);
            tint[k] = Tint(biome[k]);
        }

        // Upsample to the paper, bilinearly.
        var h = new float[Px * Px];
        var b = new Heightmap.Biome[Px * Px];
        var ml = new float[Px * Px];
        var flat = new Color[Px * Px];
        const int se = G;
        for (var j = 0; j < Px; j++)
        for (var i = 0; i < Px; i++)
        {
            // sx runs from just above 0 to just below 128 in grid cells.
            var sx = (i + 0.5f) / Px * se;
            var sz = (j + 0.5f) / Px * se;
            // Clamping to G - 1 keeps i10 and i01 inside the 129-wide grid at the last cell.
            var x0 = Mathf.Min(se - 1, (int)sx);
            var z0 = Mathf.Min(se - 1, (int)sz);
            var fx = sx - x0;
            var fz = sz - z0;
            var i00 = z0 * (se + 1) + x0;
            var i10 = i00 + 1;
            var i01 = i00 + (se + 1);
            var i11 = i01 + 1;
            h[j * Px + i] = Mathf.Lerp(Mathf.Lerp(heights[i00], heights[i10], fx), Mathf.Lerp(heights[i01], heights[i11], fx), fz);
            ml[j * Px + i] = Mathf.Lerp(Mathf.Lerp(mistland[i00], mistland[i10], fx), Mathf.Lerp(mistland[i01], mistland[i11], fx), fz);
            // The biome comes from the nearest grid sample. RoundToInt reaches 128 at most, which
            // is still a valid index.
            b[j * Px + i] = biome[Mathf.RoundToInt(sz) * (se + 1) + Mathf.RoundToInt(sx)];
            // Two categorical fields cannot be lerped (blending Meadows and Mountain gives
            // no biome at all), so the colours ride with the bilinear heights instead.
            flat[j * Px + i] = Color.Lerp(Color.Lerp(tint[i00], tint[i10], fx), Color.Lerp(tint[i01], tint[i11], fx), fz);
        }

        // Metres per texel, used to turn height differences into slopes.
        var pxm = size / Px;
        // The contour spacing in metres grows with the sheet and is clamped to 8..30. 320 m gives
        // 10, 720 m gives 22, and 1000 m gives 32, clamped to 30.
        var band = Mathf.Clamp(Mathf.Round(size / 64f) * 2f, 8, 30);

        // Key light comes from the upper left: a slope facing away from it is shaded, one facing
        // it is lifted a little.
        var sun = new Vector3(-1, 1.6f, 1).normalized;
        // The grain is offset per seed, so no two sheets share it.
        var seed = r.Seed;
        // The seed gives the noise its offsets. The same seed always yields the same grain.
        var wa = seed % 811 * 0.41f;
        var wb = seed % 577 * 0.67f;

        var px = new Color32[Px * Px];
        for (var j = 0; j < Px; j++)
        {
            for (var i = 0; i < Px; i++)
            {
                var idx = j * Px + i;
                var wet = h[idx] < level;

                Color col;
                if (wet)
                {
                    var depth = level - h[idx];
                    // This is 0 at the waterline and 1 at 14 m deep or more.
                    var shallow = Mathf.Clamp01(depth / 14f);
                    col = Paper;
                    // Thin, irregular hatching over the wash: what the eye reads as water.
                    col = Color.Lerp(col, WaterShallow, 0.42f + 0.2f * shallow);
                    var gr = Mathf.PerlinNoise(i * 0.03f + wa, j * 0.03f + wb) * 2.4f;
                    // Hatching is tighter in deeper water.
                    var period = shallow > 0.5f ? 3f : 4f;
                    if (Mathf.Repeat(j + gr, period) < 1f)
                        col = Color.Lerp(col, WaterDeep, 0.55f);
                    // Texels beside the line 2.5 m below the surface, in water shallower than 4 m,
                    // are darkened a little.
                    if (Beyond(h, i, j, level - 2.5f) && depth < 4)
                        col = Color.Lerp(col, WaterDeep * 0.8f, 0.22f);
                } else {
                    col = Color.Lerp(Paper, flat[idx], 0.16f);
                    var hatch = Hatch(b[idx], i, j, wa, wb);
                    if (hatch > 0f)
                        col = Color.Lerp(col, Color.Lerp(Ink, Tint(b[idx]), 0.32f), hatch);

                    // Relief is shaded from the key light.
                    var slope = (h[Row(j) + Col(i + 1)] - h[Row(j) + Col(i - 1)]) / (2 * pxm);
                    var east = (h[Row(j + 1) + Col(i)] - h[Row(j - 1) + Col(i)]) / (2 * pxm);
                    var face = Vector3.Dot(new Vector3(-slope, 1, -east).normalized, sun);
                    // Brightness is 0.86 where the surface faces the light at 0.35 or less, rising
                    // to 1.06 when it faces it fully.
                    col *= Mathf.Lerp(0.86f, 1.06f, Mathf.Clamp01((face - 0.35f) / 0.65f));

                    if (ml[idx] > 0.5f)
                        col = Color.Lerp(col, LavaInk, 0.55f);

                    // Contour lines every band above the water; every fifth one is darker.
                    var here = Mathf.FloorToInt((h[idx] - level) / band);
                    var next = Mathf.FloorToInt((h[Row(j) + Col(i + 1)] - level) / band);
                    var above = Mathf.FloorToInt((h[Row(j + 1) + Col(i)] - level) / band);
                    if (here != next || here != above)
                    {
                        // The higher band decides whether this is an index line, so both sides of
                        // an edge agree on the shade.
                        var line = Mathf.Max(here, Mathf.Max(next, above));
                        col *= line % 5 == 0 ? 0.68f : 0.82f;
                        // Multiplying the colour scaled alpha too, so it is restored.
                        col.a = 1;
                    }

                    // Biome borders on land are drawn dashed.
                    var right = b[Row(j) + Col(i + 1)];
                    var up = b[Row(j + 1) + Col(i)];
                    // A border is drawn only where the differing neighbour is land, so coasts
                    // never get dashes.
                    if (right != b[idx] && h[Row(j) + Col(i + 1)] >= level ||
                        up != b[idx] && h[Row(j + 1) + Col(i)] >= level)
                    {
                        // Dashes are 4 texels on, 4 off, along the diagonal i + j.
                        if ((i + j) / 4 % 2 == 0)
                            col = Color.Lerp(col, Border, 0.4f);
                    }
                }
                // The shore ink goes over water and land alike, after every other pass.
                if (Shore(h, i, j, level, wet))
                    col = Color.Lerp(col, ShoreInk, 0.95f);
                col.a = 1;

                // Ageing runs last on the terrain, so the torn rim clears whatever was drawn
                // beneath it.
                px[idx] = Age(i, j, col, seed);
            }
        }

        // The order sets the stacking: places, then north, then the X over both. Age has already
        // run, so these overlays can cover the transparent rim.
        DrawPlaces(px, r);
        DrawNorth(px);
        var cp = CrossPixel(r);
        if (read)
        {
            // A radius of 12 clears the 7.5 arm, so the ring circles the faded X without touching
            // it.
            Ring(px, cp, 12f, 1.3f, Ink, 0.85f);
            Mark(px, cp, Color.Lerp(CrossInk, Paper, 0.6f));
        }
        else
        {
            Mark(px, cp, CrossInk);
        }
        return px;
    }

    /// <summary>
    /// Index helpers clamp to the edge, so neighbour lookups at the border read the border texel.
    /// </summary>
    static int Col(int i) => Mathf.Clamp(i, 0, Px - 1);
    static int Row(int j) => Mathf.Clamp(j, 0, Px - 1) * Px;

    // True where the level is crossed between this texel and one of its four neighbours.
    static bool Beyond(float[] h, int i, int j, float level)
    {
        var below = h[Row(j) + Col(i)] < level;
        return h[Row(j) + Col(i + 1)] < level != below || h[Row(j + 1) + Col(i)] < level != below ||
               h[Row(j) + Col(i - 1)] < level != below || h[Row(j - 1) + Col(i)] < level != below;
    }

    static bool Shore(float[] h, int i, int j, float level, bool wet)
    {
        // A band fatter on the sea side than the land side so the pixels pile against
        // the water.
        var r = wet ? 2 : 1;
        for (var dj = -r; dj <= r; dj++)
        for (var di = -r; di <= r; di++)
        {
            if (Mathf.Abs(di) + Mathf.Abs(dj) > r) continue;
            if (h[Row(j + dj) + Col(i + di)] < level != wet) return true;
        }
        return false;
    }

    // Ageing: a mottled stain, a crease each way through the middle, and a torn, darkened rim
    // outside which the sheet is transparent.
    static Color32 Age(int i, int j, Color c, int seed)
    {
        // The seed offsets the noise, so each sheet's stains and rim differ.
        var nx = seed % 997 * 0.37f; var ny = seed % 613 * 0.53f;
        var mottle = Mathf.PerlinNoise(i * 0.012f + nx, j * 0.012f + ny);
        var fine = Mathf.PerlinNoise(i * 0.21f + ny, j * 0.21f + nx);
        c *= 0.93f + mottle * 0.09f + (fine - 0.5f) * 0.035f;
        if (mottle < 0.22f) c *= 0.95f;

        // Creases as a straight pair, not an X: one runs each way through the middle —
        // north-south and east-west.
        if (i == 192 || j == 192) c *= 0.9f;
        else if (i == 193 || j == 193) c *= 1.04f;

        // Distance in texels to the nearest sheet edge. 383 is Px - 1.
        var here = Mathf.Min(Mathf.Min(i, j), Mathf.Min(383 - i, 383 - j));
        var wander = Mathf.PerlinNoise(i * 0.08f + nx + j * 0.013f, j * 0.08f + ny + i * 0.011f) * 11f
            + Mathf.PerlinNoise(i * 0.45f + ny, j * 0.45f + nx) * 3f;
        var rim = 3f + wander * 0.7f;
        // Everything inside the wandering 3..about 13 texel margin is cut away as fully
        // transparent.
        if (here < rim) return new Color32(0, 0, 0, 0);
        // The paper browns toward the rim over 16 texels, up to a half blend.
        var edge = Mathf.Clamp01(1 - (here - rim) / 16f);
        c = Color.Lerp(c, new Color32(150, 116, 74, 255), edge * 0.5f);
        c.a = 1;
        return c;
    }

    // The X: two diagonal strokes of CrossStroke half-width inside a CrossArm square.
    static void Mark(Color32[] px, Vector2 cp, Color c)
    {
        Color32 ink = c;
        ink.a = 255;
        // The box is padded by 2 texels past the arm so rounding never clips a stroke.
        var x0 = Mathf.FloorToInt(cp.x - CrossArm - 2f);
        var x1 = Mathf.CeilToInt(cp.x + CrossArm + 2f);
        var y0 = Mathf.FloorToInt(cp.y - CrossArm - 2f);
        var y1 = Mathf.CeilToInt(cp.y + CrossArm + 2f);
        for (var y = y0; y <= y1; y++)
        for (var x = x0; x <= x1; x++)
        {
            if (x < 0 || y < 0 || x >= Px || y >= Px) continue;
            var dx = x + 0.5f - cp.x;
            var dy = y + 0.5f - cp.y;
            if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) > CrossArm) continue;
            // Dividing by √2 turns |dx ∓ dy| into the perpendicular distance to each diagonal.
            if (Mathf.Min(Mathf.Abs(dx - dy), Mathf.Abs(dx + dy)) / 1.41421f <= CrossStroke)
                px[y * Px + x] = ink;
        }
    }

    static void Ring(Color32[] px, Vector2 cp, float radius, float width, Color c, float alpha)
    {
        var reach = Mathf.CeilToInt(radius + width + 1f);
        // The int casts truncate, so the scanned box can be one texel off centre. reach includes a
        // 1-texel margin for that.
        for (var y = (int)cp.y - reach; y <= (int)cp.y + reach; y++)
        for (var x = (int)cp.x - reach; x <= (int)cp.x + reach; x++)
        {
            if (x < 0 || y < 0 || x >= Px || y >= Px) continue;
            if (Mathf.Abs(new Vector2(x + 0.5f - cp.x, y + 0.5f - cp.y).magnitude - radius) > width) continue;
            var k = y * Px + x;
            px[k] = Color.Lerp(px[k], c, alpha);
        }
    }

    // Place stamps, drawn after the ink and the creases, so they lie over both.
    static void DrawPlaces(Color32[] px, TreasureMaps.Record r)
    {
        foreach (var p in TreasureMapMarks.Layout(r, TreasureMapMarks.Of(r)))
        {
            var m = p;
            if (!Glyphs.TryGetValue(m.Kind, out var g)) continue;

            var cx = Mathf.RoundToInt(m.Px.x);
            var cy = Mathf.RoundToInt(m.Px.y);
            const int half = 6;
            for (var dy = -half - 2; dy <= half + 2; dy++)
            for (var dx = -half - 2; dx <= half + 2; dx++)
            {
                var x = cx + dx;
                var y = cy + dy;
                if (x < 0 || y < 0 || x >= Px || y >= Px) continue;
                var gx = dx + half;
                // Paper rows grow upward, so glyph row 0, the top, maps to the largest dy.
                var gy = half - dy; // rows are written top-down
                // Out-of-range glyph coordinates count as blank, which lets the halo probe step
                // past the 13 by 13 edge.
                bool Set(int ix, int iy) => ix >= 0 && iy >= 0 && ix < 13 && iy < 13 && g[iy][ix] == '#';
                if (Set(gx, gy)) px[y * Px + x] = MarkInk;
                else
                {
                    // The halo reaches up to two texels out of the ink, so a glyph stroked at one
                    // pixel still rings cleanly instead of merging with the ground.
                    var near = false;
                    for (var hy = -2; hy <= 2 && !near; hy++)
                    for (var hx = -2; hx <= 2; hx++)
                    {
                        // The probe is a 5 by 5 square with its corners, where |hx| + |hy| is 4,
                        // left out.
                        if (Mathf.Abs(hx) + Mathf.Abs(hy) <= 3 && Set(gx + hx, gy + hy)) { near = true; break; }
                    }
                    if (!near) continue;
                    var i = y * Px + x;
                    px[i] = Color.Lerp(px[i], Halo, 0.82f);
                }
            }
        }
    }

    // Whether a square of the given half-size overlaps the north needle and its cleared patch.
    public static bool OverNorth(Vector2 p, int half) =>
        p.x + half >= NorthAt.x - 12f && p.x - half <= NorthAt.x + 12f &&
        p.y + half >= NorthAt.y - 6f && p.y - half <= NorthAt.y + 64f;

    // North: a needle with an arrowhead at its tip, on a cleared patch of paper.
    static void DrawNorth(Color32[] px)
    {
        var x = (int)NorthAt.x;
        var y = (int)NorthAt.y;
        const int length = 28;
        // The cleared patch fades in over its outer 3 texels, so it has no hard edge.
        for (var j = y - 8; j <= y + 50; j++)
        for (var i = x - 13; i <= x + 12; i++)
        {
            if (i < 0 || j < 0 || i >= Px || j >= Px) continue;
            float inset = Mathf.Min(Mathf.Min(i - (x - 13), x + 12 - i), Mathf.Min(j - (y - 8), y + 50 - j));
            px[j * Px + i] = Color.Lerp(px[j * Px + i], Halo, 0.8f * Mathf.Clamp01(inset / 3f));
        }

        // The shaft is 2 texels wide and runs 28 texels upward from NorthAt.
        for (var j = y; j < y + length; j++)
        for (var i = x - 1; i <= x; i++)
            px[j * Px + i] = Color.Lerp(px[j * Px + i], Ink, 0.9f);

        // The arrowhead is 10 rows that widen downward from the tip at y + 28. The tip row is 2
        // texels wide and the lowest row is 10.
        for (var k = 0; k < 10; k++)
        {
            var row = y + length - k;
            var w = k / 2 + 1;
            for (var i = x - w; i <= x + w - 1; i++)
            {
                if (i >= 0 && i < Px && row < Px)
                    px[row * Px + i] = Color.Lerp(px[row * Px + i], Ink, 0.92f);
            }
        }
    }
}
