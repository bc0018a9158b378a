/*
 * Builds the side-by-side panels that show worn gear next to an item tooltip, and the Sheet helper
 * that draws one tooltip's content as absolutely positioned rows. Each frame, Compare.Tick works
 * out which worn items share the hovered item's slot, builds a fingerprint from them, and rebuilds
 * the panels only when that fingerprint changes or a panel was destroyed. Each panel is a Sheet
 * filled by ItemTooltip.Show, then given a background and an "Equipped" footer. Place then moves
 * the finished panels beside, above or below the tooltip so they stay on screen. The shown and
 * boxes lists are parallel by index and are filled together in Tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // Item hover tooltip, with the equipped gear it would replace shown beside it on demand.
    public static partial class ItemTooltip
    {
        private enum Sort { Weapon, Shield, Armor, Food, Resource, Other }

        // Side-by-side stat comparison of the item you are inspecting against what is already worn or
        // wielded, shown while the compare key is held.
        internal static partial class Compare
        {
            /// <summary>
            /// Panels currently on screen, in build order; Place indexes boxes by the same
            /// position.
            /// </summary>
            private static readonly List<GameObject> shown = [];
            /// <summary>
            /// Each panel's bounding rect in its own local space, including its active direct
            /// children.
            /// </summary>
            private static readonly List<Rect> boxes = [];
            /// <summary>
            /// Fingerprint of the item, the worn items and the detail setting that the current
            /// panels were built for.
            /// </summary>
            private static string signature = "";

            /// <summary>
            /// Returns an empty list when there is no player or the item has no shared data, and
            /// for item types the switch does not list.
            /// </summary>
            internal static List<ItemDrop.ItemData> Worn(Player p, ItemDrop.ItemData item)
            {
                var list = new List<ItemDrop.ItemData>();
                if (p == null || item?.m_shared == null) return list;

                // Compare follows just this item's own slot(s), never the full loadout; a ring fans
                // out over every worn ring.
                void Add(ItemDrop.ItemData w)
                {
                    // Skips empty slots, the hovered item itself and repeats, so an item that is
                    // already worn is not compared with itself.
                    if (w != null && w != item && !list.Contains(w)) list.Add(w);
                }
                // Checked before the switch, so a ring is compared only with worn rings and never
                // takes the utility path.
                if (Gear.State.IsRingItem(item))
                {
                    foreach (var ring in Gear.UtilitySlots.Rings(p)) Add(ring);
                    return list;
                }
                switch (item.m_shared.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Helmet: Add(p.m_helmetItem); break;
                    case ItemDrop.ItemData.ItemType.Chest: Add(p.m_chestItem); break;
                    case ItemDrop.ItemData.ItemType.Legs: Add(p.m_legItem); break;
                    case ItemDrop.ItemData.ItemType.Shoulder: Add(p.m_shoulderItem); break;
                    case ItemDrop.ItemData.ItemType.Trinket:
                        foreach (var t in Trinkets.Worn(p)) Add(t);
                        break;
                    case ItemDrop.ItemData.ItemType.Utility:
                        // The equipped utility item, then any other worn utility items of this type
                        // that are not rings.
                        Add(p.m_utilityItem);
                        foreach (var u in Gear.UtilitySlots.Worn(p))
                            if (!Gear.State.IsRingItem(u) && u.m_shared.m_itemType == item.m_shared.m_itemType) Add(u);
                        break;
                    case ItemDrop.ItemData.ItemType.Shield:
                        // An off-hand that is not a shield passes null, which Add drops.
                        Add(p.m_leftItem != null && p.m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                            ? p.m_leftItem : null);
                        break;
                    case ItemDrop.ItemData.ItemType.Ammo: Add(p.GetAmmoItem()); break;
                    case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    case ItemDrop.ItemData.ItemType.Bow:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    case ItemDrop.ItemData.ItemType.Torch:
                        // Whatever weapons are in either hand, shields excluded.
                        foreach (var w in new[] { p.m_rightItem, p.m_leftItem })
                            if (w != null && w.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield && w.IsWeapon()) Add(w);
                        break;
                }
                return list;
            }

            internal static void Tick(UITooltip owner)
            {
                GameObject tip = UITooltip.m_tooltip;
                // Panels are wanted only while the compare key (or its forced flag) is active, the
                // tooltip is showing, and it belongs to an item.
                bool wanted = ItemTooltip.Wanted && (ShiftHeld || ForceShift) && tip != null && tip.activeSelf
                              && ItemTooltip.OwnerOf(owner) != null;
                if (!wanted)
                {
                    if (shown.Count > 0) Clear();
                    return;
                }

                ItemDrop.ItemData item = ItemTooltip.OwnerOf(owner);
                List<ItemDrop.ItemData> comparing = Worn(Player.m_localPlayer, item);
                // The hash codes of the item and each compared item, plus the Details value,
                // joined as "item:w1,w2:details", for example "123:45,67:True".
                string frame = item.GetHashCode() + ":" + string.Join(",", comparing.ConvertAll(w => w.GetHashCode().ToString()).ToArray())
                    + ":" + ItemTooltip.Details;
                // A panel destroyed from outside makes the set stale even when the fingerprint has
                // not changed.
                bool intact = shown.TrueForAll(g => g != null);
                if (frame == signature && intact) return;

                Clear();
                // Stored before the early return below, so a tooltip with nothing to compare is
                // not rebuilt every frame.
                signature = frame;

                // The tooltip's first child is the panel the comparisons attach to.
                RectTransform ours = tip.transform.childCount > 0 ? tip.transform.GetChild(0) as RectTransform : null;
                if (ours == null || comparing.Count == 0) return;

                TMP_Text ourText = Utils.FindChild(tip.transform, "Text")?.GetComponent<TMP_Text>();
                // Falls back to 16 when the text is missing or reports a size of 1 or less.
                float fontSize = ourText != null && ourText.fontSize > 1f ? ourText.fontSize : 16f;
                float width = 400f;
                float gap = fontSize * 0.8f;
                var corners = new Vector3[4];
                ours.GetWorldCorners(corners);
                var canvas = ours.GetComponentInParent<Canvas>();
                float scale = canvas != null ? canvas.scaleFactor : 1f;
                // True when the tooltip's bottom-left corner leaves room on the screen to its left
                // for every panel; with font 20, scale 1 and two panels, that corner must be right
                // of 840 pixels.
                bool seam = corners[0].x - (width + fontSize) * scale * comparing.Count > 0f;
                // The panels' top edges sit level with ours.
                float top = 0f;

                foreach (ItemDrop.ItemData w in comparing)
                {
                    GameObject go = UiKit.Go("PT_Compare", ours);
                    // Keeps any layout group on the tooltip from resizing or moving the panel.
                    go.AddComponent<LayoutElement>().ignoreLayout = true;
                    var rt = (RectTransform)go.transform;

                    var sheet = new Sheet(go.transform, width, fontSize);
                    // Show fills the sheet first, because Background and Hint size themselves from
                    // the final Y.
                    ItemTooltip.Show(sheet, ItemTooltip.Build(w));
                    float pad = sheet.PadX;
                    sheet.Background();
                    sheet.Hint(L.Id("ui.item.equipped", "Equipped"));
                    rt.anchorMin = rt.anchorMax = seam ? new Vector2(0f, 1f) : new Vector2(1f, 1f);
                    rt.pivot = new Vector2(0f, 1f);
                    // Height covers the content only; the footer drawn by Hint sits below sheet.Y,
                    // so the panel's box is measured from its children instead.
                    rt.sizeDelta = new Vector2(width, sheet.Y);
                    int n = shown.Count;
                    float step = width + pad * 2f + gap;
                    // With width 400, font 20 (pad 8.4) and gap 16, the step is 432.8: on the
                    // right, panels start at 24.4 and 457.2; on the left, the first starts at
                    // -424.4. These are first positions, which Place replaces when it can measure
                    // the screen.
                    float x = seam ? pad - (n + 1) * step : gap + pad + n * step;
                    rt.anchoredPosition = new Vector2(x, top - sheet.PadY);

                    // No graphic in the panels catches the cursor, so hovering them never swaps the tooltip.
                    foreach (Graphic g in go.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;

                    shown.Add(go);
                    // Measured in the panel's own space, so Place can offset it to any position.
                    boxes.Add(LocalBox(rt, rt));
                }
                // Written to the shared spacing value that Place reads for the gaps between
                // panels.
                spacing = gap;
                Place();
            }

            /// <summary>
            /// Bounding rect of root and its active direct children, but not deeper descendants,
            /// expressed in frame's local space. The root is always included, so the result is
            /// never left at the starting extremes.
            /// </summary>
            private static Rect LocalBox(RectTransform root, Transform frame, bool skipCompare = false)
            {
                var c = new Vector3[4];
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                void Take(RectTransform r)
                {
                    r.GetWorldCorners(c);
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 p = frame.InverseTransformPoint(c[i]);
                        x0 = Mathf.Min(x0, p.x); y0 = Mathf.Min(y0, p.y);
                        x1 = Mathf.Max(x1, p.x); y1 = Mathf.Max(y1, p.y);
                    }
                }
                Take(root);
                foreach (Transform child in root)
                {
                    if (child is not RectTransform crt || !child.gameObject.activeSelf) continue;
                    // Lets the tooltip be measured without the panels hanging off it.
                    if (skipCompare && child.name == "PT_Compare") continue; // our own freshly added panels
                    Take(crt);
                }
                return Rect.MinMaxRect(x0, y0, x1, y1);
            }

            // Lays the panels out beside our panel (on the side the gear prefers, else whichever fits),
            // or in a row above or below it when neither side has room.
            internal static void Place()
            {
                // Does nothing until Tick has built a complete set.
                if (shown.Count == 0 || !shown.TrueForAll(g => g != null)) return;
                GameObject tip = UITooltip.m_tooltip;
                RectTransform panel = tip != null && tip.transform.childCount > 0
                    ? tip.transform.GetChild(0) as RectTransform : null;
                if (panel == null || !tip.activeInHierarchy) return;

                // Measured from the panel's own top-left corner.
                var origin = new Vector2(panel.rect.xMin, panel.rect.yMax);
                // Shifted so that (0,0) is the panel's top-left corner and y grows upward.
                Rect main = LocalBox(panel, panel, skipCompare: true);
                main.position -= origin;

                Canvas canvas = panel.GetComponentInParent<Canvas>()?.rootCanvas;
                // An overlay canvas maps to screen pixels without a camera.
                Camera cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                Vector2 Px(Vector2 local) => RectTransformUtility.WorldToScreenPoint(cam, panel.TransformPoint(local + origin));

                // d is the screen pixel of the panel's top-left; e is pixels per local unit,
                // sampled over 100 units. A collapsed or zero scale leaves the current positions
                // alone.
                Vector2 d = Px(Vector2.zero);
                Vector2 e = Px(new Vector2(100f, 100f)) - d;
                e /= 100f;
                if (Mathf.Abs(e.x) < 0.00001f || Mathf.Abs(e.y) < 0.00001f) return;

                // The screen's edges in panel space.
                float sw = Screen.width / e.x;
                float sh = Screen.height / e.y;
                // The screen's bottom-left corner, expressed in panel units relative to the
                // top-left origin.
                Vector2 lo = new Vector2(-d.x / e.x, -d.y / e.y);

                // Starting at minus one spacing gives n-1 gaps for n panels: two boxes 416.8 wide
                // with spacing 16 make a row of 849.6.
                float tallest = 0f, row = -spacing;
                foreach (Rect r in boxes) { tallest = Mathf.Max(tallest, r.height); row += r.width + spacing; }
                var pos = new Vector2[shown.Count];

                // Aligns box i's left edge with x and its top edge with top.
                void Put(int i, float x, float top) => pos[i] = new Vector2(x - boxes[i].xMin, top - boxes[i].yMax);
                // Pushes a top edge down so it stays under the screen's top, and up so the row's
                // bottom stays above the screen's bottom. The upper limit is applied last, so a
                // row taller than the screen keeps its top visible.
                float Lift(float top, float height) => Mathf.Min(Mathf.Max(top, lo.y + height), lo.y + sh);

                // One row beside the panel, level with its top; false when it would leave the screen.
                bool Beside(bool left)
                {
                    // Half a unit of slack absorbs rounding at the screen edge.
                    if (left ? main.xMin - spacing - row < lo.x - 0.5f : main.xMax + spacing + row > lo.x + sw + 0.5f)
                        return false;
                    float x = left ? main.xMin - spacing : main.xMax + spacing;
                    float top = Lift(main.yMax, tallest);
                    for (int i = 0; i < pos.Length; i++)
                    {
                        if (left)
                        {
                            // Going left, the first panel sits closest to the tooltip and later
                            // ones spread outward.
                            x -= boxes[i].width;
                            Put(i, x, top);
                            x -= spacing;
                        }
                        else
                        {
                            Put(i, x, top);
                            x += boxes[i].width + spacing;
                        }
                    }
                    return true;
                }

                // One row above or below the panel, kept on the screen.
                void Stack(bool below)
                {
                    // Starts level with the tooltip's left edge and slides left to fit; a row
                    // wider than the screen starts at the screen's left edge.
                    float x = Mathf.Clamp(main.xMin, lo.x, Mathf.Max(lo.x, lo.x + sw - row));
                    // Above the tooltip, the top is raised by the tallest panel so the row's
                    // bottoms clear the tooltip by one spacing.
                    float top = below ? main.yMin - spacing : main.yMax + spacing + tallest;
                    if (below ? top - tallest < lo.y : top > lo.y + sh) top = Lift(top, tallest);
                    for (int i = 0; i < pos.Length; i++)
                    {
                        Put(i, x, top);
                        x += boxes[i].width + spacing;
                    }
                }

                // A negative side tries only the left, a positive side only the right, and zero
                // tries left then right. If none fits, the row stacks below when there is at least
                // as much room below as above.
                int side = Gear.TooltipBeside.Side(UITooltip.m_current);
                if (!(side < 0 ? Beside(true) : side > 0 ? Beside(false) : Beside(true) || Beside(false)))
                    Stack(main.yMin - lo.y >= lo.y + sh - main.yMax);

                for (int i = 0; i < pos.Length; i++)
                {
                    RectTransform rt = (RectTransform)shown[i].transform;
                    // Re-anchored to the tooltip's top-left, which is the same origin the
                    // positions above were measured from.
                    rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                    rt.anchoredPosition = pos[i];
                }
            }
        }

        /// <summary>
        /// Draws one tooltip body top-down into root. Each element is pinned at a top-left offset,
        /// and Y marks how far the content reaches.
        /// </summary>
        private sealed class Sheet
        {
            private readonly Transform root;
            /// <summary>
            /// W is the content width and F the base font size; padding and rule spacing scale with
            /// F.
            /// </summary>
            public readonly float W, F;
            public float PadX => F * 0.42f;
            public float PadY => F * 0.3f;
            public float Y;
            public Transform Root => root;
            // Level of the header band's lower edge (content space).
            public float HeaderBottom;
            // The header band's rarity colour, used for the rule around the body.
            public Color HeaderEdge;
            /// <summary>
            /// Set by Done once a block has been written; Open and CompactOpen draw no rule before
            /// the first block.
            /// </summary>
            bool has;

            public Sheet(Transform root, float w, float f) { this.root = root; W = w; F = f; Y = 0f; }

            public TextMeshProUGUI Line(string text, float size, Color c, TextAlignmentOptions align, float x, float w, float y)
            {
                var t = UiKit.Text(root, "L", text, size, c, align, false);
                // Texts carrying link tags are recorded in linked.
                if (text.IndexOf("<link=", StringComparison.Ordinal) >= 0) linked.Add(t);
                t.textWrappingMode = TextWrappingModes.Normal;
                // At least 1.05 times the size tall (21 for size 20), or the wrapped height at
                // width w if that is taller. Y is not advanced here; callers move it themselves.
                float h = Mathf.Max(size * 1.05f, t.GetPreferredValues(text, w, 0).y);
                var rt = t.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
                rt.pivot = new Vector2(0, 1);
                rt.anchoredPosition = new Vector2(x, -y);
                rt.sizeDelta = new Vector2(w, h);
                return t;
            }

            // One line that never wraps: auto-sizes down to 72% of `size` (at least 10) and ends in
            // an ellipsis when still too wide.
            public TextMeshProUGUI FitLine(string text, float size, Color c, TextAlignmentOptions align, float x, float w, float y)
            {
                var t = Line(text, size, c, align, x, w, y);
                t.textWrappingMode = TextWrappingModes.NoWrap;
                t.enableAutoSizing = true;
                t.fontSizeMax = size;
                // For size 20 the text can shrink to 14.4; for size 12 the floor of 10 applies.
                t.fontSizeMin = Mathf.Max(10f, size * 0.72f);
                t.overflowMode = TextOverflowModes.Ellipsis;
                t.rectTransform.sizeDelta = new Vector2(w, size * 1.12f);
                return t;
            }

            // Inline icon for a token, registered with its wiki link when it has one. Returns null
            // when the sprite did not resolve.
            public Image Icon(string token, float x, float y, float size, Color c)
            {
                var png = IconOf(token);
                if (png == null) return null;
                var sp = UiKit.TipIcon(png);
                if (sp == null) return null;
                var im = UiKit.Image(root, "I", sp, c);
                im.preserveAspect = true;
                var rt = im.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
                rt.pivot = new Vector2(0, 1);
                rt.anchoredPosition = new Vector2(x, -y);
                rt.sizeDelta = new Vector2(size, size);
                string wiki = WikiOf(token);
                // Only icons that have a wiki link are recorded in glyphs.
                if (wiki != null) glyphs.Add(new KeyValuePair<Image, string>(im, wiki));
                return im;
            }

            // Sprite glyph that never catches the cursor.
            public Image Glyph(Sprite sp, float x, float y, float size, Color c)
            {
                if (sp == null) return null;
                var im = UiKit.Image(root, "G", sp, c);
                im.preserveAspect = true;
                im.raycastTarget = false;
                var rt = im.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
                rt.pivot = new Vector2(0, 1);
                rt.anchoredPosition = new Vector2(x, -y);
                rt.sizeDelta = new Vector2(size, size);
                return im;
            }

            public Image Box(float x, float y, float w, float h, Color c)
            {
                // A solid rectangle from the white sprite tinted c; Open and CompactOpen use it
                // for one-unit rules.
                var i = UiKit.Image(root, "B", UiKit.White, c);
                i.preserveAspect = false;
                var rt = i.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
                rt.pivot = new Vector2(0, 1);
                rt.anchoredPosition = new Vector2(x, -y);
                rt.sizeDelta = new Vector2(w, h);
                return i;
            }

            // Rarity art stretched into a box; null when the art did not resolve.
            public Image ArtBox(string name, float x, float y, float w, float h, Color c)
            {
                var sp = UiKit.Rarity(name);
                if (sp == null) return null;
                var i = UiKit.Image(root, name, sp, c);
                i.preserveAspect = false;
                var rt = i.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
                rt.pivot = new Vector2(0, 1);
                rt.anchoredPosition = new Vector2(x, -y);
                rt.sizeDelta = new Vector2(w, h);
                return i;
            }

            // The body art behind the content, once the text has fixed the height, with a rule in
            // the header's colour around it.
            public void Background()
            {
                var sp = UiKit.Rarity("tooltip-body-fill");
                if (sp == null) return;
                // The surface extends PadX past the content on each side and PadY above and below
                // it.
                float ix = PadX, iy = PadY;
                var i = UiKit.Image(root, "TooltipBodySurface", sp, new Color(0.22f, 0.19f, 0.16f, 1f));
                i.preserveAspect = false;
                var rt = i.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
                rt.pivot = new Vector2(0, 1);
                rt.anchoredPosition = new Vector2(-ix, iy);
                rt.sizeDelta = new Vector2(W + ix * 2f, Y + iy * 2f);
                // Moved to the first sibling so it draws behind everything already on the sheet.
                rt.SetAsFirstSibling();

                // HeaderBottom is in content space; adding the top padding puts it in the
                // surface's space, where the rarity frame is measured.
                float level = HeaderBottom + iy;

                var pg = UiKit.Go("TooltipPerimeter", root);
                UiKit.Rect(pg, new Vector2(0, 1), new Vector2(-ix, iy), new Vector2(W + ix * 2f, Y + iy * 2f), new Vector2(0, 1));
                pg.AddComponent<TooltipRarityFrame>().Configure(HeaderEdge, level, F);
            }

            // A ruled footer band below the sheet holding the given text.
            public void Hint(string text)
            {
                float marginX = PadX, marginY = PadY;
                float footerGap = F * 0.55f;
                // The footer starts below the body's bottom padding plus a gap of 0.55 F; Y itself
                // is not changed.
                float fy = Y + marginY + footerGap;
                var l = UiKit.Text(root, "PT_UseHintText", text, F * 0.82f,
                    new Color(0.83f, 0.8f, 0.72f, 1f), TextAlignmentOptions.Top, false);
                l.textWrappingMode = TextWrappingModes.Normal;
                // At least one base font size tall, or taller if the text wraps at width W.
                float fh = Mathf.Max(F, l.GetPreferredValues(text, W, 0).y);
                var lrt = l.rectTransform;
                lrt.anchorMin = lrt.anchorMax = new Vector2(0, 1);
                lrt.pivot = new Vector2(0, 1);
                lrt.anchoredPosition = new Vector2(0f, -(fy + marginY));
                lrt.sizeDelta = new Vector2(W, fh);

                var fb = UiKit.Rarity("tooltip-body-fill");
                var foot = UiKit.Image(root, "PT_UseHint", fb != null ? fb : UiKit.White, new Color(0.18f, 0.16f, 0.14f, 0.97f));
                foot.preserveAspect = false;
                foot.raycastTarget = false;
                var frt = foot.rectTransform;
                frt.anchorMin = frt.anchorMax = new Vector2(0, 1);
                frt.pivot = new Vector2(0, 1);
                frt.anchoredPosition = new Vector2(-marginX, -fy);
                frt.sizeDelta = new Vector2(W + marginX * 2f, fh + marginY * 2f);
                // Taking the text's sibling index pushes the text one step later, so the fill
                // draws beneath it.
                foot.transform.SetSiblingIndex(l.transform.GetSiblingIndex());

                var edge = UiKit.Go("PT_UseHintEdge", root);
                UiKit.Rect(edge, new Vector2(0, 1), new Vector2(-marginX, -fy), new Vector2(W + marginX * 2f, fh + marginY * 2f), new Vector2(0, 1));
                edge.AddComponent<TooltipRarityFrame>().Configure(RuleC, 0f, F);
            }

            // A separator rule before the next block, once a block has been written.
            public void Open()
            {
                if (!has) return;
                // With F of 20, the cursor moves by 5, then 1 for the rule, then 6, which is 12 in
                // all; CompactOpen moves it by 6.4.
                Y += F * 0.25f;
                Box(0f, Y, W, 1f, RuleC);
                Y += 1f + F * 0.3f;
            }

            public void CompactOpen()
            {
                if (!has) return;
                Y += F * 0.12f;
                Box(0f, Y, W, 1f, RuleC);
                Y += 1f + F * 0.15f;
            }

            /// <summary>
            /// Call after each block so the next Open or CompactOpen draws a separator.
            /// </summary>
            public void Done()
            {
                has = true;
            }
        }
    }
}
