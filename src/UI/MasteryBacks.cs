/*
 * Chooses, loads and caches the halo sprites drawn behind tree nodes, derives a darkened copy of
 * each for locked nodes, and builds and repaints the Images that show them. For picks a per-node
 * v2 halo through V2Halo, else a theme mastery halo. Load and the cache make each resource load
 * once per session. Make and MakeCraft both go through Create, which stores the sprite pair on a
 * HaloSprites component, so Paint can later swap sprite and alpha without repeating the lookup.
 * Span and CraftTheme walk the tree graphs breadth-first to size a halo and to borrow a theme from
 * nearby nodes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// The category-themed halo behind every mastery node, loaded from embedded resources at
    /// 100 px/unit. One derived dim variant per sprite, cached for the session.
    /// </summary>
    public static class MasteryBacks
    {
        /// <summary>Category to halo theme. Health is the fallback for unknown categories.</summary>
        private static readonly Dictionary<string, string> ThemeBack = new Dictionary<string, string>();
        private const string Fallback = "health";
        /// <summary>
        /// The dim alpha is the higher one: locked halos show darkened pixels at near-full opacity,
        /// while lit halos are drawn mostly transparent.
        /// </summary>
        public const float DimAlpha = 0.95f;
        public const float LitAlpha = 0.35f;
        /// <summary>
        /// Multiplies each colour channel and keeps alpha. A channel value of 200 becomes
        /// round(54.0) = 54.
        /// </summary>
        public const float DimBrightness = 0.27f;
        /// <summary>
        /// Both width and height of every halo, in UI units.
        /// </summary>
        public const float Size = 172f;
        /// <summary>
        /// Mastery halos are cached under their theme key. V2 and craft halos are cached under
        /// their full resource name.
        /// </summary>
        private static readonly Dictionary<string, (Sprite lit, Sprite dim)> cache = new Dictionary<string, (Sprite, Sprite)>();
        /// <summary>
        /// Caches manifest lookups for both bare theme ids and full resource names in one
        /// dictionary, so each name is probed only once.
        /// </summary>
        private static readonly Dictionary<string, bool> hasBack = new Dictionary<string, bool>();
        private static bool HasBack(string id)
        {
            if (!hasBack.TryGetValue(id, out var b))
                hasBack[id] = b = typeof(MasteryBacks).Assembly
                    .GetManifestResourceInfo("PassiveTree.masteryback." + id + ".png") != null;
            return b;
        }
        private static bool HasRes(string res)
        {
            if (!hasBack.TryGetValue(res, out var b))
                hasBack[res] = b = typeof(MasteryBacks).Assembly
                    .GetManifestResourceInfo(res) != null;
            return b;
        }

        /// <summary>v2 per-node themed halo. NULL = the mastery halo.</summary>
        private static string V2Halo(Node n)
        {
            // An icon alias wins over the theme. If the alias has no resource, the node falls back
            // to the mastery halo without trying its theme.
            if (n != null && n.Icon != null && HaloAliases.ByIcon.TryGetValue(n.Icon, out var alias))
                return HasRes("PassiveTree.v2.halo." + alias + ".png") ? alias : null;
            if (!UiKit.IsV2(n)) return null;
            var t = UiKit.ThemeOf(n);
            // A v2 node whose theme has no halo resource gets the Fallback theme name.
            return HasRes("PassiveTree.v2.halo." + t + ".png") ? t : Fallback;
        }

        /// <summary>The lit and dim halo sprites for this node: a V2 node's own halo where
        /// there is one, else the mastery halo of its theme.</summary>
        public static (Sprite lit, Sprite dim) For(Node n)
        {
            string theme = UiKit.ThemeOf(n);
            string v2 = V2Halo(n);
            if (v2 != null)
            {
                string vres = "PassiveTree.v2.halo." + v2 + ".png";
                // A missing v2 resource falls back to the health v2 halo. If that is also missing,
                // the mastery path below is used.
                if (!HasRes(vres)) vres = "PassiveTree.v2.halo.health.png";
                if (HasRes(vres))
                    return Load(vres, vres);
            }
            // Order of choice: the node's theme if it has a mastery back, then the ThemeBack
            // mapping of its category, then Fallback.
            string key = theme != null && HasBack(theme) ? theme
                : n != null && n.Category != null && ThemeBack.TryGetValue(n.Category, out var mapped) ? mapped
                : Fallback;
            if (cache.TryGetValue(key, out var pair)) return pair;
            Sprite spr = UiKit.LoadSprite("PassiveTree.masteryback." + key + ".png", 100f);
            // If both loads fail, a (null, null) pair is cached, so the failed loads are not
            // retried this session.
            if (spr == null && key != Fallback) spr = UiKit.LoadSprite("PassiveTree.masteryback." + Fallback + ".png", 100f);
            pair = (spr, spr != null ? Grey(spr) : null);
            cache[key] = pair;
            return pair;
        }

        /// <summary>One cached load per resource.</summary>
        private static (Sprite lit, Sprite dim) Load(string cacheKey, string res)
        {
            if (cache.TryGetValue(cacheKey, out var pair)) return pair;
            Sprite spr = UiKit.LoadSprite(res, 100f);
            pair = (spr, spr != null ? Grey(spr) : null);
            cache[cacheKey] = pair;
            return pair;
        }

        /// <summary>
        /// Needs a CPU-readable texture. If GetPixels32 throws, the lit sprite itself is returned,
        /// so dim and lit are the same. The new sprite covers the whole texture.
        /// </summary>
        private static Sprite Grey(Sprite s)
        {
            var src = s.texture;
            Color32[] px;
            try { px = src.GetPixels32(); } catch { return s; }
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                px[i] = new Color32(
                    (byte)Mathf.RoundToInt(c.r * DimBrightness),
                    (byte)Mathf.RoundToInt(c.g * DimBrightness),
                    (byte)Mathf.RoundToInt(c.b * DimBrightness), c.a);
            }
            var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(px);
            // Uploads the darkened pixels and marks the texture non-readable, which frees the
            // CPU-side copy.
            tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>World-unit halo diameter for a node's BFS-reachable spine span.</summary>
        public static float Span(Node n)
        {
            // Breadth-first from n, at most six hops. The result is twice the farthest reached
            // distance plus 40, clamped. Spans of 100 give 280, raised to 320; spans of 500 give
            // 1080, cut to 1040.
            float span = 0f;
            var seen = new HashSet<string> { n.Id };
            var q = new Queue<(string id, int hops)>();
            q.Enqueue((n.Id, 0));
            while (q.Count > 0)
            {
                var (id, hops) = q.Dequeue();
                // Ids missing from Tree.Nodes are skipped. The start node itself counts with
                // distance 0.
                if (!Tree.Nodes.TryGetValue(id, out var m)) continue;
                span = Mathf.Max(span, (m.Pos - n.Pos).magnitude);
                // Nodes at six hops are measured but not expanded.
                if (hops >= 6) continue;
                foreach (var link in m.Links)
                {
                    if (!seen.Add(link) || !Tree.Nodes.TryGetValue(link, out var next)) continue;
                    // Travel, cross, start and portal nodes do not extend the span.
                    if (next.Size == NodeSize.Travel || next.Size == NodeSize.Cross
                        || next.Size == NodeSize.Start || next.Size == NodeSize.Portal) continue;
                    q.Enqueue((link, hops + 1));
                }
            }
            return Mathf.Clamp((span + 40f) * 2f, 320f, 1040f);
        }

        /// <summary>
        /// Holds the lit and dim pair on the halo's GameObject so Paint can restore either sprite.
        /// </summary>
        public class HaloSprites : MonoBehaviour
        {
            public Sprite Lit;
            public Sprite Dim;
        }

        /// <summary>The single constructor — Make and MakeCraft run the same size and fx;
        /// only the sprite pair, pivot and position differ.</summary>
        private static Image Create(Transform layer, string name, (Sprite lit, Sprite dim) pair,
                                    Vector2 pivot, Vector2 at, string fxTheme)
        {
            // Returns null when there is no lit sprite or no layer to attach to.
            if (pair.lit == null || layer == null) return null;
            // Every halo starts in the locked look: the dim sprite, or the lit one if no dim
            // exists, at DimAlpha.
            var img = UiKit.Image(layer, name, pair.dim ?? pair.lit, new Color(1f, 1f, 1f, DimAlpha), Image.Type.Simple);
            // The halo does not take pointer hits, so clicks reach the node drawn over it.
            img.raycastTarget = false;
            img.preserveAspect = true;
            var sp = img.gameObject.AddComponent<HaloSprites>();
            sp.Lit = pair.lit; sp.Dim = pair.dim;
            var rt = img.rectTransform;
            // Anchored at the parent's centre, so the position is an offset from that centre, and
            // the pivot moves the image around that point.
            var mid = new Vector2(0.5f, 0.5f);
            rt.anchorMax = mid;
            rt.anchorMin = mid;
            rt.pivot = pivot;
            rt.sizeDelta = new Vector2(Size, Size);
            rt.anchoredPosition = at;
            var fx = HaloFx.Attach(img, fxTheme);
            // Keeps the effect's alpha in step with the starting dim state.
            if (fx != null) fx.BaseAlpha = DimAlpha;
            return img;
        }

        public static Image Make(Transform layer, Node n)
        {
            string v2 = V2Halo(n);
            // V2 halos take their pivot from HaloCenters when registered; all others are centred.
            // The v2 name doubles as the effect theme and is null for mastery halos.
            return Create(layer, "MasteryBack " + n.Id, For(n),
                v2 != null && HaloCenters.Pivot.TryGetValue(v2, out var center) ? center : new Vector2(0.5f, 0.5f),
                n.Pos, v2);
        }

        /// <summary>A Crafting node's halo theme: the node's own prof, else the nearest
        /// connected neighbour's within three hops. NULL when no registered craft halo fits.</summary>
        public static string CraftTheme(string nodeId)
        {
            // An unknown node id has no theme.
            if (!CraftTree.Nodes.TryGetValue(nodeId, out var c)) return null;
            string theme = ProfOf(c);
            if (string.IsNullOrEmpty(theme))
            {
                var seen = new HashSet<string> { nodeId };
                var q = new Queue<(string id, int hops)>();
                q.Enqueue((nodeId, 0));
                // Breadth-first over undirected links, up to three hops. It stops at the first
                // neighbour with a profession, so the nearest hop wins, and ties go to link order.
                while (q.Count > 0 && string.IsNullOrEmpty(theme))
                {
                    var (id, hops) = q.Dequeue();
                    if (hops >= 3) continue;
                    foreach (var link in CraftTree.Links)
                    {
                        string other = link.Key == id ? link.Value : link.Value == id ? link.Key : null;
                        if (other == null || !seen.Add(other) || !CraftTree.Nodes.TryGetValue(other, out var m)) continue;
                        // Travel, start and entry nodes neither give a theme nor extend the
                        // search.
                        if (m.Size == NodeSize.Travel || m.Size == NodeSize.Start || m.Entry) continue;
                        theme = ProfOf(m);
                        if (!string.IsNullOrEmpty(theme)) break;
                        q.Enqueue((other, hops + 1));
                    }
                }
            }
            // Only themes registered in CraftHalos are returned; anything else yields null.
            return string.IsNullOrEmpty(theme) || !CraftHalos.Of.ContainsKey(theme) ? null : theme;
        }

        private static string ProfOf(CraftTree.CNode c)
        {
            string p = c.Prof;
            // A node with no profession of its own inherits the profession of its chunk.
            if (string.IsNullOrEmpty(p) && !string.IsNullOrEmpty(c.Chunk))
                foreach (var ch in CraftTree.Chunks)
                    if (ch.Id == c.Chunk) { p = ch.Prof; break; }
            return p;
        }

        /// <summary>Craft-tree halo for a registered theme; the pivot comes from the registry
        /// entry.</summary>
        public static Image MakeCraft(Transform layer, Node n, string theme, Vector2 at)
        {
            if (theme == null) return null;
            string vres = "PassiveTree.v2.crafthalo." + theme + ".png";
            if (!HasRes(vres)) return null;
            // Item1 of the registry entry is used as the pivot.
            return Create(layer, "CraftBack " + n.Id, Load(vres, vres), CraftHalos.Of[theme].Item1, at, "craft:" + theme);
        }

        public static void Paint(Image img, Node n, bool lit)
        {
            if (img == null) return;
            // A Make-owned halo carries its own sprites; a plain Image still needs the
            // per-theme lookup.
            var sp = img.GetComponent<HaloSprites>();
            // A Create-built halo uses its stored pair. Any other Image goes through For to look
            // up the pair by theme.
            var pair = sp != null ? (lit: sp.Lit, dim: sp.Dim) : For(n);
            // Dim falls back to lit when no dim sprite exists. The sprite is only reassigned when
            // it actually changes.
            var spr = lit ? pair.lit : (pair.dim ?? pair.lit);
            if (spr != null && img.sprite != spr) img.sprite = spr;
            // The Image and the attached HaloFx get the same alpha, so the effect and the sprite
            // agree.
            img.color = new Color(1f, 1f, 1f, lit ? LitAlpha : DimAlpha);
            var fx = img.GetComponent<HaloFx>();
            if (fx != null)
            {
                fx.BaseAlpha = lit ? LitAlpha : DimAlpha;
                fx.Lit = lit;
            }
        }
    }
}
