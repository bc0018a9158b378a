/*
 * Finds and caches the sprites that stand for gems: the cut item icon, the uncut stone by role,
 * the dark hexagon, square hexagon cells cut from it at a given size, and the workbench chisel.
 * Every registry lookup goes through Art, which warns once per missing key. Each getter falls back
 * through shared art so a gem still shows something. Results live in the made dictionary under
 * prefixed keys (cut:, uncut:, hex:, cell:side:, chisel), and ForgetCells frees cells of other
 * sizes. On a headless build every sprite getter returns null.
 */
using System;
using System.Collections.Generic;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>A gem's art. Held gems are the catalog item's own ItemDrop icon; an uncut is the item rejigged in the cut stone's shape, so the import keeps control of the source. Nothing depends on the item having been picked up once</summary>
    public static class GemArt
    {
        const int Size = 128;
        internal const string FallbackItemKey = "item:PT_GemFallback";
        internal const string FallbackHexKey = "gemhex:skill-gem-fallback";
        /// <summary>
        /// Shared by all getters. The per-kind prefix keeps one gem Id from colliding across kinds.
        /// </summary>
        static readonly Dictionary<string, Sprite> made = new Dictionary<string, Sprite>();

        /// <summary>Keys already reported missing, so a wrong name is one warning</summary>
        public static readonly List<string> Missing = new List<string>();

        static Sprite Art(string key)
        {
            var s = IconRegistry.Maybe(key);
            // The check is linear, but the list only ever holds keys that failed to load.
            if (s == null && !Missing.Contains(key)) {
                Missing.Add(key);
                Plugin.Log?.LogWarning($"Gem icon missing: {key} (tools/import_gem_art.py, tools/icon_registry.py)");
            }
            return s;
        }

        /// <summary>A gem's item key in the icon registry</summary>
        public static string ItemKey(GemDef g) => "item:" + g.PrefabId;

        /// <summary>A gem's hexagon key in the icon registry. The action equipment's ItemDrop on a dark hexagon</summary>
        public static string HexKey(GemDef g) => "gemhex:" + g.Id;

        /// <summary>The icon a gem status wears: the cut item's own icon where it loads, then the gem's previous icon, then the printed stand-in</summary>
        public static string StatusKey(GemDef g)
            => IconRegistry.Has(ItemKey(g)) ? ItemKey(g) : (g.ArtStandIn ?? g.Glyph);

        /// <summary>A held equipment gem's uncut item: selecting gems is handled while carrying the uncut version of the gem type, and commands spawn that item</summary>
        public static string UncutPrefab(Role r) => r switch {
            Role.Support => "PT_GemUncutSupport",
            Role.Trigger => "PT_GemUncutTrigger",
            _ => "PT_GemUncutEffect"
        };

        /// <summary>A gem's own world art, with the fallback item, the stand-in and the uncut stone after it</summary>
        public static Sprite Cut(GemDef g)
        {
            if (g == null || Env.Headless) return null;
            string key = "cut:" + g.Id;
            // Only non-null entries count, so a missing or destroyed sprite is looked up again on
            // the next call.
            if (made.TryGetValue(key, out var cached) && cached != null) return cached;
            var s = g.Icon;
            // Registry item art is tried only for gems with no Icon of their own and neither Ext
            // nor ImportedSkill.
            if (s == null && g.Ext == null && g.ImportedSkill == null) {
                s = Art(ItemKey(g));
                if (s != null) s.name = "pt_gem_" + g.Id;
            }
            if (s == null) s = IconRegistry.Maybe(FallbackItemKey) ?? IconRegistry.Maybe(g.ArtStandIn) ?? Uncut(g.Role);
            if (s != null) made[key] = s;
            return s;
        }

        /// <summary>The uncut stone's item icon</summary>
        public static Sprite Uncut(Role r)
        {
            if (Env.Headless) return null;
            string key = "uncut:" + r;
            if (made.TryGetValue(key, out var cached) && cached != null) return cached;
            var tex = Art("item:" + UncutPrefab(r));
            // Nothing is cached when the uncut art is missing, so it is retried later.
            if (tex == null) return null;
            tex.name = "pt_gem_uncut_" + r;
            made[key] = tex;
            return tex;
        }

        /// <summary>The dark hexagon icon a gem shows where it's printed. Gems without one fall back to the shared hexagon when they have no icon of their own</summary>
        public static Sprite Hex(GemDef g)
        {
            if (g == null || Env.Headless) return null;
            string key = "hex:" + g.Id;
            // Unlike Cut, a stored null is returned too, so each gem's hexagon is resolved only
            // once.
            if (made.TryGetValue(key, out var cached)) return cached;
            bool item = g.Ext == null && g.ImportedSkill == null;
            var h = g.HexIcon != null ? g.HexIcon : (item ? Art(HexKey(g)) : null);
            // The shared fallback hexagon is used only when the gem has no hex art, no Icon, and
            // no registry item icon to show instead.
            if (h == null && g.Icon == null && (!item || !IconRegistry.Has(ItemKey(g)))) h = IconRegistry.Maybe(FallbackHexKey);
            return made[key] = h;
        }

        /// <summary>The dark hexagon pasted into its own square texture and antialiased at the hex's edge, so the panel shows a hexagon instead of the work PNG's silhouette</summary>
        public static Sprite HexCell(GemDef g, int side)
        {
            if (g == null || Env.Headless) return null;
            // Clamped: 600 becomes 512 and 8 becomes 16.
            side = Mathf.Clamp(side, 16, 512);
            var src = Hex(g);
            var srcTex = src?.texture;
            // GetPixelBilinear needs a CPU-readable texture, so unreadable art yields no cell.
            if (srcTex == null || !srcTex.isReadable) return null;
            // Gems on the fallback hexagon share one cell per side instead of one each.
            string key = "cell:" + side + ":" + (src == IconRegistry.Maybe(FallbackHexKey) ? FallbackHexKey : g.Id);
            if (made.TryGetValue(key, out var cached) && cached != null) return cached;
            var r = src.textureRect;
            float K = 1.0123967f;
            // The radius is √3/2 of 0.49·side, and soft is a 1.2-pixel band in HexK units. Side 64
            // gives a radius of about 27.2 and a soft of about 0.044.
            float radius = side * 0.49f * 0.866025403784f;
            float soft = 1.2f / radius;
            var px = new Color[side * side];
            for (int y = 0; y < side; y++)
                for (int x = 0; x < side; x++) {
                    float dx = x + 0.5f - side / 2f, dy = y + 0.5f - side / 2f;
                    float k = GemBoardPanel.HexK(dx, dy, side);
                    // Pixels at or beyond 1 + soft stay clear.
                    if (k >= 1f + soft) continue;
                    // Maps the cell's centre to the centre of the source rect, scaled by K.
                    // Sampling stays inside the sprite's textureRect, so neighbouring art in the
                    // texture isn't read.
                    float q = (dx / K) / side + 0.5f, w = (dy / K) / side + 0.5f;
                    var c = srcTex.GetPixelBilinear((r.x + q * r.width) / srcTex.width, (r.y + w * r.height) / srcTex.height);
                    // Alpha ramps across the edge: full at k ≤ 1 − soft, half at k = 1, zero at 1
                    // + soft.
                    c.a *= Mathf.Clamp01((1f + soft - k) / (2f * soft));
                    px[y * side + x] = c;
                }
            var tex = new Texture2D(side, side, TextureFormat.RGBA32, false) { name = "PT_gemcell_" + g.Id, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            // Apply with makeNoLongerReadable true uploads the pixels and drops the CPU copy.
            tex.SetPixels(px); tex.Apply(false, true);
            // Survives scene loads. Only ForgetCells destroys it.
            UnityEngine.Object.DontDestroyOnLoad(tex);
            var sprite = Sprite.Create(tex, new Rect(0, 0, side, side), new Vector2(.5f, .5f), 100f);
            sprite.name = tex.name;
            return made[key] = sprite;
        }

        /// <summary>Drops the cached hexagon cells not of the kept side, each a square on the GPU the panel rebuilds on every resize</summary>
        public static void ForgetCells(int keepSide)
        {
            var drop = new List<string>();
            // The trailing colon keeps side 64 from matching cell:640:. Keys are gathered first
            // because a Dictionary can't be changed while it is enumerated.
            foreach (var kv in made)
                if (kv.Key.StartsWith("cell:", StringComparison.Ordinal) && !kv.Key.StartsWith("cell:" + keepSide + ":", StringComparison.Ordinal)) drop.Add(kv.Key);
            foreach (var key in drop) {
                // The GPU texture and the sprite are destroyed before the entry goes.
                if (made[key] != null) { UnityEngine.Object.Destroy(made[key].texture); UnityEngine.Object.Destroy(made[key]); }
                made.Remove(key);
            }
        }

        /// <summary>The gem workbench's chisel: the imported art, or a drawn stand-in when the import hasn't run</summary>
        public static Sprite Chisel()
        {
            if (Env.Headless) return null;
            if (made.TryGetValue("chisel", out var c) && c != null) return c;
            // The embedded PNG is preferred. The drawn texture is built only when that doesn't
            // load.
            var s = UiKit.LoadSprite("PassiveTree.item.PT_GemPatternChisel.png", 100f) ?? Sprite.Create(ChiselTex(), new Rect(0, 0, Size, Size), new Vector2(.5f, .5f), 100f);
            s.name = "pt_gem_chisel";
            return made["chisel"] = s;
        }

        /// <summary>Distance to a hexagon with radius r, scaled so the edge is 1</summary>
        static float HexDist(Vector2 p, float r)
        {
            p = new Vector2(Mathf.Abs(p.x), Mathf.Abs(p.y));
            // A flat-topped hexagon with apothem r. The point (0, r) gives exactly 1, and values
            // below 1 lie inside.
            return Mathf.Max(p.x * 0.866025404f + p.y * 0.5f, p.y) / r;
        }

        static Texture2D ChiselTex()
        {
            var px = new Color[Size * Size];
            var gold = new Color(1f, .8f, .35f);
            var c = new Vector2(Size / 2f, Size / 2f);
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++) {
                    var d = new Vector2(x + .5f, y + .5f) - c;
                    var p = new Vector2(d.x * .8f - d.y * .6f, d.x * .6f + d.y * .8f); // turned by about 37°
                    float w = 102.4f, h = 61.44f;
                    // The body is a rectangle of 0.8 by 0.48 of Size in the turned frame. e is 1
                    // on its outline, and the outer band with e above 0.92 is darkened.
                    float e = Mathf.Max(Mathf.Abs(p.x) / (w / 2), Mathf.Abs(p.y) / (h / 2));
                    Color col = Color.clear;
                    if (e <= 1f) {
                        // v runs from 0.2 on one long side to 1 on the other, shading the body
                        // dark to light.
                        float v = .6f + .4f * (p.y / (h / 2));
                        col = Color.Lerp(new Color(.12f, .12f, .14f), new Color(.32f, .31f, .33f), v);
                        col.a = 1f;
                        if (e > .92f) col = new Color(col.r * .55f, col.g * .55f, col.b * .55f, col.a);
                    }
                    foreach (var dot in new[] { new Vector2(0, 14), new Vector2(-12, -7), new Vector2(12, -7) }) {
                        // Three hexagonal rings of apothem 12.8 around points set in a triangle.
                        // Only pixels with hex distance between 0.82 and 1 turn gold, over the
                        // body or over black outside it.
                        float dr = 12.8f, dd = HexDist(d - dot, dr);
                        if (dd <= .82f || dd >= 1f) continue;
                        col = Color.Lerp(col.a > 0 ? col : new Color(0, 0, 0, 1), gold, .95f);
                    }
                    px[y * Size + x] = col;
                }
            var t = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "pt_gem_chisel", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            t.SetPixels(px);
            // Left readable, unlike the hexagon cells.
            t.Apply(false, false);
            UnityEngine.Object.DontDestroyOnLoad(t);
            return t;
        }
    }
}
