using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// Gem pictures are bitmap art looked up by key: one per gem, one per role's blank
    /// and one per type's hex. Each lookup that finds no art is recorded in `Missing`.
    /// See `Art`.
    public static class GemArt
    {
        private const int Size = 128;

        private static readonly Dictionary<string, Sprite> made = new Dictionary<string, Sprite>();

        /// Every icon key the mod asked for that its art set lacks.
        public static readonly List<string> Missing = new List<string>();

        /// The art registered for a key, or nothing.
        private static Sprite Art(string key)
        {
            var s = UI.IconRegistry.Maybe(key);
            // Each missing key is logged and recorded once; later lookups for it return null
            // without a repeat warning.
            if (s == null && !Missing.Contains(key))
            {
                Missing.Add(key);
                Plugin.Log?.LogWarning($"Gem icon missing: {key} - its role's blank stands in " +
                                       "(tools/import_gem_art.py, tools/icon_registry.py)");
            }
            return s;
        }
        /// The IDs a gem's art set is keyed on:
        /// item:<PrefabId> for the cut, gemhex:<Id> for the hex.

        public static string ItemKey(GemDef g) => $"item:{g.PrefabId}";
        public static string HexKey(GemDef g) => $"gemhex:{g.Id}";

        /// Where a gem's icon comes from: its cut art, else its glyph.
        public static string StatusKey(GemDef g) => UI.IconRegistry.Has(ItemKey(g)) ? ItemKey(g) : g.Glyph;

        /// The blank each role's gems start from.
        public static string UncutPrefab(Role r)
            => r == Role.Support ? "PT_GemUncutSupport" : r == Role.Trigger ? "PT_GemUncutTrigger" : "PT_GemUncutEffect";

        /// The gem's drawing: its art where it exists, else its role's blank.
        public static Sprite Cut(GemDef g)
        {
            if (g == null || Env.Headless) return null;
            string key = "cut:" + g.Id;
            if (made.TryGetValue(key, out var sp) && sp) return sp;
            // Renaming mutates the shared registry sprite, so the registry's own object carries
            // this name afterwards.
            if ((sp = Art(ItemKey(g)))) sp.name = "pt_gem_" + g.Id;
            else sp = Uncut(g.Role);
            if (sp) made[key] = sp;
            return sp;
        }

        /// A role's blank, alone.
        public static Sprite Uncut(Role r)
        {
            if (Env.Headless) return null;
            string key = "uncut:" + r;
            if (made.TryGetValue(key, out var sp) && sp) return sp;
            sp = Art($"item:{UncutPrefab(r)}");
            if (!sp) return null;
            sp.name = "pt_gem_uncut_" + r;
            return made[key] = sp;
        }

        /// The gem's hex art, as registered under its hex key.
        public static Sprite Hex(GemDef g)
        {
            if (g == null || Env.Headless) return null;
            string key = "hex:" + g.Id;
            // Unlike the other lookups, a null result is cached too, so a gem with no hex art is
            // asked for and warned about only once per key.
            if (made.TryGetValue(key, out var sp)) return sp;
            return made[key] = Art(HexKey(g));
        }

        /// The hex fitted to the cell it sits in: `side` px square (clamped to 16..512),
        /// transparent outside the hex, the edge feathered over 1.2px and the art
        /// slightly zoomed. Cached per (size, gem).
        public static Sprite HexCell(GemDef g, int side)
        {
            if (g == null || Env.Headless) return null;
            side = Mathf.Clamp(side, 16, 512);
            string key = $"cell:{side}:{g.Id}";
            // The `&& hit` test skips entries whose sprite Unity has already destroyed, so they
            // are rebuilt instead of returned dead.
            if (made.TryGetValue(key, out var hit) && hit) return hit;
            // Only the source hex's texture and rect are read, so a hex packed in an atlas crops
            // just its own region; unreadable textures give null rather than throwing in
            // GetPixelBilinear.
            var full = Hex(g);
            var srcTex = full != null ? full.texture : null;
            if (srcTex == null || !srcTex.isReadable) return null;
            var sr = full.textureRect;
            const float zoom = 1.0123967f;
            float r = side * 0.49f * 0.8660254f;
            // One feather width in hex-distance units: 1.2px over the inradius. With side 128, r =
            // 128 * 0.49 * 0.866 ≈ 54.3, so inv ≈ 0.022.
            float inv = 1.2f / r;
            var px = new Color[side * side];
            for (int y = 0; y < side; y++)
                for (int x = 0; x < side; x++)
                {
                    float cx = x + 0.5f - side / 2f, cy = y + 0.5f - side / 2f;
                    float v = GemBoardPanel.HexK(cx, cy, side);
                    // Pixels past the outer edge of the feather stay Color.clear from the fresh
                    // array, so only the hex and its soft rim are sampled.
                    if (v >= 1 + inv) continue;
                    // Dividing by zoom maps the cell onto a slightly smaller middle part of the
                    // art, enlarging it a little; u and w run 0..1 across the cell before zoom.
                    float u = cx / zoom / side + 0.5f, w = cy / zoom / side + 0.5f;
                    var c = srcTex.GetPixelBilinear((sr.x + u * sr.width) / srcTex.width,
                                           (sr.y + w * sr.height) / srcTex.height);
                    // Alpha ramps linearly across v from 1 - inv to 1 + inv, so a pixel exactly on
                    // the edge (v = 1) keeps half its alpha and the feather spans 2 * inv.
                    c.a *= Mathf.Clamp01((1 + inv - v) / (2 * inv));
                    px[y * side + x] = c;
                }
            var t = new Texture2D(side, side, TextureFormat.RGBA32, false) { name = "PT_gemcell_" + g.Id };
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            // makeNoLongerReadable is true, so cell textures cannot be read back on the CPU after
            // this.
            t.SetPixels(px); t.Apply(false, true);
            Object.DontDestroyOnLoad(t);
            var sp = Sprite.Create(t, new Rect(0, 0, side, side), new Vector2(0.5f, 0.5f), 100f);
            ((Object)sp).name = ((Object)t).name;
            return made[key] = sp;
        }

        /// Drops cached cell textures of any other size.
        public static void ForgetCells(int keepSide)
        {
            var dead = new List<string>();
            foreach (var kv in made)
                if (kv.Key.StartsWith("cell:", System.StringComparison.Ordinal)
                    && !kv.Key.StartsWith($"cell:{keepSide}:", System.StringComparison.Ordinal)) dead.Add(kv.Key);
            // Entries whose sprite was already destroyed are still removed from the cache, just
            // without a second Destroy.
            foreach (var k in dead) { if (made[k]) { Object.Destroy(made[k].texture); Object.Destroy(made[k]); } made.Remove(k); }
        }

        /// The pattern chisel's icon: the bundled PNG, else a drawn stand-in.
        public static Sprite Chisel()
        {
            if (Env.Headless) return null;
            if (made.TryGetValue("chisel", out var sp) && sp) return sp;
            sp = UI.UiKit.LoadSprite("PassiveTree.item.PT_GemPatternChisel.png", 100f, null);
            if (!sp) sp = Sprite.Create(ChiselTex(), new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            sp.name = "pt_gem_chisel";
            return made["chisel"] = sp;
        }

        /// Distance of `p` from a hex's centre relative to its radius `r` - 1 on the edge, > 1 outside.
        private static float HexDist(Vector2 p, float r)
        {
            p = new Vector2(Mathf.Abs(p.x), Mathf.Abs(p.y));
            // Distance to a hex with flat top and bottom: the larger of the slanted-edge
            // projection and |y|, so it is 1 on the edge.
            return Mathf.Max(p.x * 0.8660254f + p.y * 0.5f, p.y) / r;
        }

        /// A tilted grey bar with a darker rim and three gold hex outlines on it.
        private static Texture2D ChiselTex()
        {
            var px = new Color[Size * Size];
            var gold = new Color(1f, 0.8f, 0.35f);
            var centre = new Vector2(Size / 2f, Size / 2f);
            var gems = new[] { new Vector2(0f, 14f), new Vector2(-12f, -7f), new Vector2(12f, -7f) };
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    var d = new Vector2(x + 0.5f, y + 0.5f) - centre;
                    // Rotates the offset by a 3-4-5 angle (cos 0.8, sin 0.6) so the bar is drawn
                    // tilted.
                    var q = new Vector2(d.x * 0.8f - d.y * 0.6f, d.x * 0.6f + d.y * 0.8f);
                    // The bar's half-extents are 51.2 by 30.72 px, i.e. 0.4 and 0.24 of Size.
                    float body = Mathf.Max(Mathf.Abs(q.x) / 51.2f, Mathf.Abs(q.y) / 30.72f);
                    var c = Color.clear;
                    if (body <= 1f)
                    {
                        float shade = 0.6f + 0.4f * (q.y / 30.72f);
                        c = Color.Lerp(new Color(0.12f, 0.12f, 0.14f), new Color(0.32f, 0.31f, 0.33f), shade);
                        c.a = 1f;
                        // The outer 8% of the bar is darkened to give the rim.
                        if (body > 0.92f) c = new Color(c.r * 0.55f, c.g * 0.55f, c.b * 0.55f, c.a);
                    }
                    foreach (var o in new[] { gems[0], gems[1], gems[2] })
                    {
                        float h = HexDist(d - o, 12.8f);
                        if (h > 0.82f && h < 1f)
                            c = Color.Lerp(c.a > 0f ? c : new Color(0f, 0f, 0f, 1f), gold, 0.95f);
                    }
                    px[y * Size + x] = c;
                }
            var t = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "pt_gem_chisel" };
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.SetPixels(px); t.Apply(false, false);
            Object.DontDestroyOnLoad(t);
            return t;
        }
    }
}
