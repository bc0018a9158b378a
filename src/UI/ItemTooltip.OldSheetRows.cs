/*
 * Lays out the rows of an item tooltip on a Sheet, one kind of section per method. Every method
 * reads the sheet's running cursor s.Y, places text with s.Line, dividers and images with s.Box,
 * s.Icon or s.Glyph, then advances s.Y by the measured heights. Sizes are multiples of the font
 * unit s.F and fit in the content width s.W. Most section methods end with s.Done(), but Crest
 * does not. Crest instead sets s.HeaderBottom and s.HeaderEdge, and AffixRows adds each socket
 * glyph and its key to the shared glyphs list.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using PassiveTree.Data;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PassiveTree.UI
{
    public static partial class ItemTooltip
    {
        /// <summary>
        /// Draws a USE heading, then the entries in pairs, each pair as one two-column row. A
        /// trailing odd entry spans the whole width; for example, five entries give rows of 2, 2
        /// and 1.
        /// </summary>
        static void UsageRow(Sheet s, List<Core> list)
        {
            TextMeshProUGUI head = s.Line(L.Id("ui.item.use", "USE"), s.F * 0.78f, Dim, TextAlignmentOptions.TopLeft, 0f, s.W, s.Y);
            // The next row starts below the heading's measured height plus a small gap.
            s.Y += head.rectTransform.sizeDelta.y + s.F * 0.12f;

            float gap = s.F;
            for (int i = 0; i < list.Count; i += 2)
            {
                // Column width for a pair with s.W = 400 and s.F = 20 is (400 - 20) / 2 = 190. A
                // lone last entry gets the full 400.
                int cells = Mathf.Min(2, list.Count - i);
                float cw = cells > 1 ? (s.W - gap) / 2f : s.W;
                float top = s.Y, depth = 0f;
                for (int k = 0; k < cells; k++)
                {
                    Core c = list[i + k];
                    float x = k * (cw + gap);
                    // The value is drawn first, right-aligned across the whole cell. Its measured
                    // width then decides how much room the label keeps.
                    TextMeshProUGUI v = s.Line(Linked(c.Value, c.Token), s.F * 0.95f, Val, TextAlignmentOptions.TopRight, x, cw, top);
                    // The value width is the preferred width plus 2, capped at half the cell. With
                    // cw = 190 and a 40-wide value, vw = 42, so the label gets max(40, 190 - 42 -
                    // 20) = 128.
                    float vw = Mathf.Min(cw * 0.5f, v.GetPreferredValues(c.Value, cw, 0f).x + 2f);
                    TextMeshProUGUI l = s.Line(Linked(c.Label, c.Token), s.F * 0.92f, Label, TextAlignmentOptions.TopLeft, x, Mathf.Max(s.F * 2f, cw - vw - s.F), top);
                    depth = Mathf.Max(depth, Mathf.Max(l.rectTransform.sizeDelta.y, v.rectTransform.sizeDelta.y));
                    // When the second cell is placed, depth already covers both cells, so the
                    // divider in the middle of the gap spans the full row.
                    if (k == 1) s.Box(cw + gap * 0.5f, top, 1f, depth, RuleC);
                }
                // Each row begins below the deeper of its two cells.
                s.Y = top + depth + s.F * 0.10f;
            }
            s.Y += s.F * 0.10f;
            s.Done();
        }

        // Effects across with their icons, then the facts in two columns.
        static void ConsumableRow(Sheet s, List<Core> effects, List<Core> facts)
        {
            // Every effect shares a single row, with no wrapping. For example, three effects with
            // s.W = 400 and s.F = 20 give gap = 9 and cw = (400 - 18) / 3 ≈ 127.3.
            if (effects.Count > 0)
            {
                float gap = s.F * 0.45f;
                float cw = (s.W - gap * (effects.Count - 1)) / effects.Count;
                float top = s.Y, depth = 0f;
                for (int i = 0; i < effects.Count; i++)
                {
                    Core c = effects[i];
                    float x = i * (cw + gap), ix = s.F * 0.90f;
                    // When an icon exists for the token, the label starts just right of it;
                    // otherwise it starts at the cell edge.
                    float tx = s.Icon(c.Token, x, top + s.F * 0.03f, ix, Dim) != null ? x + ix + s.F * 0.22f : x;
                    TextMeshProUGUI v = s.Line(Linked(c.Value, c.Token), s.F * 1.02f, Val, TextAlignmentOptions.TopRight, x, cw, top);
                    float vw = Mathf.Min(cw * 0.36f, v.GetPreferredValues(c.Value, cw, 0f).x + 2f);
                    // The label width removes the icon offset, the value width and a small gap,
                    // but never falls below one s.F.
                    TextMeshProUGUI l = s.Line(Linked(c.Label, c.Token), s.F * 0.78f, Dim, TextAlignmentOptions.MidlineLeft, tx, Mathf.Max(s.F, cw - (tx - x) - vw - s.F * 0.18f), top + s.F * 0.08f);
                    // The row depth also counts the icon size, so a short label does not let the
                    // next section overlap the icon.
                    depth = Mathf.Max(depth, Mathf.Max(ix, Mathf.Max(v.rectTransform.sizeDelta.y, l.rectTransform.sizeDelta.y)));
                    // A divider sits in the gap before every effect except the first.
                    if (i > 0) s.Box(x - gap * 0.5f, top, 1f, depth, RuleC);
                }
                s.Y = top + depth + s.F * 0.14f;
            }
            if (facts.Count > 0)
            {
                // Facts are laid out in pairs, as in UsageRow, but the value may take up to 56% of
                // the cell.
                float gap = s.F;
                for (int i = 0; i < facts.Count; i += 2)
                {
                    int n = Mathf.Min(2, facts.Count - i);
                    float cw = n > 1 ? (s.W - gap) / 2f : s.W, top = s.Y, depth = 0f;
                    for (int k = 0; k < n; k++)
                    {
                        Core c = facts[i + k];
                        float x = k * (cw + gap);
                        // Master entries take MarkText. Otherwise Own entries use the normal value
                        // colour, and all other entries use Plus for both value and label.
                        Color vc = c.Master ? MarkText : (c.Own ? Val : Plus);
                        TextMeshProUGUI v = s.Line(Linked(c.Value, c.Token), s.F * 0.88f, vc, TextAlignmentOptions.TopRight, x, cw, top);
                        float vw = Mathf.Min(cw * 0.56f, v.GetPreferredValues(c.Value, cw, 0f).x + s.F * 0.35f);
                        TextMeshProUGUI l = s.Line(Linked(c.Label, c.Token), s.F * 0.82f, (c.Master ? MarkText : (c.Own ? Label : Plus)), TextAlignmentOptions.TopLeft, x, Mathf.Max(s.F, cw - vw), top);
                        depth = Mathf.Max(depth, Mathf.Max(v.rectTransform.sizeDelta.y, l.rectTransform.sizeDelta.y));
                        if (k == 1) s.Box(cw + gap * 0.5f, top, 1f, depth, RuleC);
                    }
                    s.Y = top + depth + s.F * 0.06f;
                }
            }
            s.Done();
        }

        // Up to three properties across, each column as wide as its weight.
        static void MainRow(Sheet s, List<Core> list)
        {
            // Entries are taken up to three per row. Each column's width is the row's free width
            // times its Weight share.
            float gap = s.F * 0.6f;
            for (int i = 0; i < list.Count;)
            {
                int cells = Mathf.Min(3, list.Count - i);
                float weights = 0f;
                // Weights are summed over this row only. For example, with weights 1, 2, 1, s.W =
                // 400 and s.F = 20, gap = 12, avail = 376 and the widths are 94, 188 and 94.
                for (int k = 0; k < cells; k++) weights += list[i + k].Weight;
                float avail = s.W - gap * (cells - 1);
                float deepest = 0f, x = 0f;
                for (int k = 0; k < cells; k++)
                {
                    Core c = list[i + k];
                    float cw = avail * c.Weight / weights;
                    float y = s.Y, ix = s.F * 1.15f;
                    Image icon = s.Icon(c.Token, x, y + s.F * 0.05f, ix, Dim);
                    // When the icon is present, the label is pushed right of it, while the value
                    // below still starts at the column edge.
                    float tx = icon != null ? x + ix + s.F * 0.25f : x;

                    TextMeshProUGUI lb = s.Line(Linked(c.Label, c.Token), s.F * 0.85f, Dim, TextAlignmentOptions.TopLeft, tx, Mathf.Max(s.F, cw - (tx - x)), y);
                    // The label line is at least as tall as the icon, so the value never overlaps
                    // the icon.
                    y += Mathf.Max(lb.rectTransform.sizeDelta.y, icon != null ? ix : 0f) + s.F * 0.05f;
                    TextMeshProUGUI v = s.Line(Linked(c.Value, c.Token), s.F * 1.25f, Val, TextAlignmentOptions.TopLeft, x, cw, y);
                    if (!string.IsNullOrEmpty(c.Second))
                    {
                        float vw = v.GetPreferredValues(c.Value, cw, 0f).x;
                        // The secondary text follows the value's measured width on the same line.
                        // It is shifted down by 0.32 s.F because its font is smaller.
                        s.Line(c.Second, s.F * 0.8f, Second, TextAlignmentOptions.TopLeft, x + vw + s.F * 0.25f, Mathf.Max(s.F, cw - vw - s.F * 0.25f), y + s.F * 0.32f);
                    }
                    y += v.rectTransform.sizeDelta.y;

                    deepest = Mathf.Max(deepest, y - s.Y);
                    // The divider height is the deepest cell drawn so far in this row. A divider
                    // is not stretched by a deeper cell further right.
                    if (k > 0) s.Box(x - gap * 0.5f, s.Y, 1f, deepest, RuleC);
                    x += cw + gap;
                }
                s.Y += deepest + s.F * 0.2f;
                // The loop has no increment clause, so it steps here by the number of cells just
                // placed.
                i += cells;
            }
            s.Done();
        }

        // Columns flow across; label left, value right.
        static void Table(Sheet s, Section sec)
        {
            if (!string.IsNullOrEmpty(sec.Title))
            {
                TextMeshProUGUI t = s.Line(sec.Title, s.F * 0.78f, Dim, TextAlignmentOptions.TopLeft, 0f, s.W, s.Y);
                s.Y += t.rectTransform.sizeDelta.y + s.F * 0.15f;
            }

            // Two columns are used only when the sheet is at least 360 wide and has four or more
            // rows.
            int cols = (s.W >= 360f && sec.Rows.Count >= 4) ? 2 : 1;
            float gap = s.F, cw = cols == 2 ? (s.W - gap) / 2f : s.W;
            // per is the ceiling of rows over columns, and rows fill down the first column before
            // the second. For example, five rows give per = 3, so column 0 holds rows 0 to 2 and
            // column 1 holds rows 3 and 4.
            int per = (sec.Rows.Count + cols - 1) / cols;
            float top = s.Y, deepest = 0f, fs = s.F * 0.92f;
            for (int col = 0; col < cols; col++)
            {
                float y = top, x = col * (cw + gap);
                for (int i = col * per; i < Mathf.Min(sec.Rows.Count, (col + 1) * per); i++)
                {
                    Row rw = sec.Rows[i];
                    // vw ends up as the label's width. A row without a value lets its label use
                    // the whole column.
                    float vw = cw;
                    if (!string.IsNullOrEmpty(rw.Value))
                    {
                        TextMeshProUGUI v = s.Line(Linked(rw.Value, rw.Token), fs, rw.Tone, TextAlignmentOptions.TopRight, x, cw, y);
                        // The width is measured on the value with tags removed, capped at 55% of
                        // the column. It is then turned into the room left for the label, at least
                        // 2 s.F.
                        vw = Mathf.Min(cw * 0.55f, v.GetPreferredValues(StripTags(rw.Value), cw, 0f).x + 2f);
                        vw = Mathf.Max(s.F * 2f, cw - vw - s.F * 0.5f);
                    }
                    TextMeshProUGUI l = s.Line(Linked(rw.Label, rw.Token), fs, Label, TextAlignmentOptions.TopLeft, x, vw, y);
                    y += l.rectTransform.sizeDelta.y + s.F * 0.1f;
                }
                // Each column's height is tracked, and the section advances by the taller column.
                deepest = Mathf.Max(deepest, y - top);
            }
            if (cols == 2) s.Box(cw + gap * 0.5f, top, 1f, deepest, RuleC);
            s.Y = top + deepest + s.F * 0.15f;
            s.Done();
        }

        /// <summary>
        /// Drops every character from a '&lt;' through the next '&gt;'. For example,
        /// "a&lt;b&gt;c&lt;/b&gt;" becomes "ac", and an unclosed '&lt;' drops the rest of the
        /// string. Input without '&lt;' is returned as is, and a null string throws on IndexOf.
        /// </summary>
        internal static string StripTags(string s)
        {
            if (s.IndexOf('<') < 0) return s;
            System.Text.StringBuilder b = new System.Text.StringBuilder(s.Length);
            bool tag = false;
            foreach (char c in s)
            {
                if (c == '<') tag = true;
                else if (c == '>') tag = false;
                else if (!tag) b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>
        /// Draws each affix as a centred name line, plus an optional effect line below it, with a
        /// small gap after each affix.
        /// </summary>
        static void AffixRows(Sheet s, List<Affix> list)
        {
            float fs = s.F, pad = fs * 1.05f;
            for (int i = 0; i < list.Count; i++)
            {
                Affix a = list[i];
                // The colour priority is Warn, then Mark, then Enchanted, then the plain affix
                // colour.
                Color c = a.Warn ? WarnText : (a.Mark ? MarkText : (a.Enchanted ? EnchantTint : AffixText));
                Color nc = a.Modified ? NumModified : NumWhite;
                float y0 = s.Y;
                // Warning names skip Wiki.Mark, and their numbers are never painted. Other names
                // get their numbers painted only when the affix is Modified.
                string nm = a.Warn ? a.Name : Wiki.Mark(a.Name);
                TextMeshProUGUI name = s.Line(a.Warn || !a.Modified ? nm : PaintNumbers(nm, nc), fs * 0.95f, c, TextAlignmentOptions.Top, pad, s.W - pad * 2f, s.Y);
                if (a.Sealed) SealedLine.Attach(name, a.SealedAge);
                if (a.Socket != null)
                {
                    float glyph = fs * 1.15f;
                    // The name's measured text width is capped so the glyph still fits beside it
                    // inside the padded width.
                    float tw = Mathf.Min(name.GetPreferredValues(name.text, s.W - pad * 2f, 0f).x, s.W - pad * 2f - glyph);
                    // The glyph sits just left of the centred name text, clamped so it never
                    // starts left of 0.
                    Image g = s.Glyph(a.Socket, Mathf.Max(0f, s.W * 0.5f - tw * 0.5f - glyph - s.F * 0.3f), y0 - s.F * 0.05f, glyph, UnityEngine.Color.white);
                    // Each placed glyph is recorded with its socket key in the shared glyphs list.
                    if (g != null && a.SocketKey != null) glyphs.Add(new KeyValuePair<Image, string>(g, a.SocketKey));
                }
                s.Y += name.rectTransform.sizeDelta.y;
                if (!string.IsNullOrEmpty(a.Effect))
                {
                    // Unlike the name, the effect gets its numbers painted unless PlainEffect is
                    // set, even when not Modified; it then uses NumWhite.
                    TextMeshProUGUI w = s.Line(a.PlainEffect ? a.Effect : PaintNumbers(a.Effect, nc), fs * 0.88f, Dim, TextAlignmentOptions.Top, pad, s.W - pad * 2f, s.Y);
                    s.Y += w.rectTransform.sizeDelta.y;
                }
                s.Y += fs * 0.18f;
            }
            s.Done();
        }

        // Colours the numbers outside rich-text tags.
        static string PaintNumbers(string text, Color c)
        {
            // Walks the text, copying tag spans as they are and running only the text between tags
            // through Numbers. This keeps colours and digits inside tags untouched.
            if (string.IsNullOrEmpty(text)) return text;
            string hex = ColorUtility.ToHtmlStringRGB(c);
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] == '<')
                {
                    int e = text.IndexOf('>', i);
                    // An unclosed '<' is copied through to the end of the text.
                    if (e < 0) e = text.Length - 1;
                    b.Append(text, i, e - i + 1);
                    i = e + 1;
                    continue;
                }
                int j = text.IndexOf('<', i);
                if (j < 0) j = text.Length;
                // Each match of Numbers in the plain text run is wrapped in a colour tag using the
                // RGB hex of c.
                b.Append(Numbers.Replace(text.Substring(i, j - i), m => "<color=#" + hex + ">" + m.Value + "</color>"));
                i = j;
            }
            return b.ToString();
        }

        // Valued rows, with durability beside the repair level row, then icon notes.
        static void MetaRows(Sheet s, Model m)
        {
            var rows = new List<Core>();
            // Only entries with a non-null Value count as rows. Entries with a null Value are
            // drawn later as icon notes.
            foreach (Core c in m.Meta) if (c.Value != null) rows.Add(c);
            // The durability line goes beside the $item_repairlevel row, or beside the last valued
            // row when there is none.
            int gauge = rows.Count - 1;
            for (int i = 0; i < rows.Count; i++) if (rows[i].Token == "$item_repairlevel") gauge = i;

            for (int i = 0; i < rows.Count; i++)
            {
                Core c = rows[i];
                // The label and value are limited to 60% of the width, leaving the right side free
                // for the right-aligned durability line.
                TextMeshProUGUI line = s.Line(Linked(c.Label, c.Token) + ": <color=#" + ColorUtility.ToHtmlStringRGB(Val) + ">" + c.Value + "</color>",
                    s.F * 0.86f, Dim, TextAlignmentOptions.TopLeft, 0f, s.W * 0.6f, s.Y);
                float h = line.rectTransform.sizeDelta.y;
                // A row that carries durability is as tall as the taller of the two lines.
                if (i == gauge && m.Right != null) h = Mathf.Max(h, Durability(s, m.Right, s.Y));
                s.Y += h + s.F * 0.10f;
            }
            // When there are no valued rows, durability still gets a line of its own.
            if (rows.Count == 0 && m.Right != null) s.Y += Durability(s, m.Right, s.Y) + s.F * 0.10f;

            foreach (Core c in m.Meta)
            {
                if (c.Value != null) continue;
                float ix = s.F * 0.95f, y = s.Y;
                // The note text moves right of its icon when one is found, and each note is at
                // least as tall as the icon.
                float tx = s.Icon(c.Token, 0f, y, ix, Dim) != null ? ix + s.F * 0.35f : 0f;
                TextMeshProUGUI t = s.Line(c.Label, s.F * 0.86f, Dim, TextAlignmentOptions.TopLeft, tx, s.W - tx, y);
                s.Y = y + Mathf.Max(t.rectTransform.sizeDelta.y, ix) + s.F * 0.10f;
            }
            s.Y += s.F * 0.05f;
            s.Done();
        }

        // Name, rarity line and rarity rail, with the rarity's ornaments and backing fog.
        static void Crest(Sheet s, Model m)
        {
            // sc and big scale ornament sizes with the tooltip width, and big is 25% larger.
            float top = s.Y, sc = s.W / 1049f, big = sc * 1.25f;
            Rarity.Style k = Rarity.Of(m.Rare);
            bool legend = k.Kind == ItemRarity.Legendary;
            Image crown = null;
            Image aura = null;
            Image legendL = null;
            Image legendR = null;

            // Legendary names start much lower, leaving room for the crown and aura above them.
            s.Y = top + s.F * (legend ? 0.79f : 0.13f);
            // For Legendary, the side padding must clear the side pieces, which are 28 × big × 1.3
            // wide, plus a margin.
            float pad = legend ? Mathf.Max(s.F * 1.15f, 28f * big * 1.3f + s.F * 0.4f) : s.F * 1.15f;
            TextMeshProUGUI name = s.Line(m.Name + m.Plus, s.F * 1.20f, k.Name, TextAlignmentOptions.Top, pad, s.W - pad * 2f, s.Y);

            s.Y += name.rectTransform.sizeDelta.y + s.F * 0.015f;
            string rarityLabel = m.NoRarity ? RarityLabel(m, k) : Wiki.Mark(RarityLabel(m, k));
            TextMeshProUGUI type = s.Line(rarityLabel, s.F * 0.88f, k.Label, TextAlignmentOptions.Top, 0f, s.W, s.Y);
            s.Y += type.rectTransform.sizeDelta.y + s.F * 0.05f;

            float railY = s.Y;
            HeaderRail(s, k.Kind, railY, big);
            // These heights must match the per-rarity height in HeaderRail, or the rail and the
            // space reserved for it will differ.
            float railH = k.Kind == ItemRarity.Rare ? 41f : legend ? 40f : k.Kind == ItemRarity.Magic ? 34f : k.Kind == ItemRarity.Unique ? 29f : 22f;
            railH *= big;
            s.Y += railH + s.F * 0.11f;

            if (k.Kind == ItemRarity.Unique)
            {
                // The unique side pieces shrink when the 96-high art would not fit between the top
                // and the rail.
                float s1 = Mathf.Min(big, (railY - top - s.F * 0.35f) / 96f);
                HeaderPiece(s, "unique-side-l", new Rect(29f, 822f, 28f, 96f), 0f, top + 2f, 28f * s1, 96f * s1);
                HeaderPiece(s, "unique-side-r", new Rect(1047f, 822f, 29f, 96f), s.W - 29f * s1, top + 2f, 29f * s1, 96f * s1);
                Image watermark = Art(s, k.Watermark, s.W * 0.5f, top + s.F * 1.02f, s.F * 2.65f, true);
                if (watermark != null)
                {
                    watermark.color = new Color(1f, 0.88f, 0.75f, 0.68f);
                    // Moving the watermark to the first sibling draws it behind the rest of the
                    // sheet.
                    watermark.transform.SetAsFirstSibling();
                }
            }
            else if (legend)
            {
                float s1 = big * 1.3f;
                legendL = HeaderPiece(s, "legend-side-l", new Rect(29f, 1093f, 27f, 66f), 0f, top + 1f, 27f * s1, 66f * s1);
                legendR = HeaderPiece(s, "legend-side-r", new Rect(1048f, 1093f, 28f, 66f), s.W - 28f * s1, top + 1f, 28f * s1, 66f * s1);
                float crownW = 294f * sc, crownH = 41f * sc;
                crown = HeaderPiece(s, "legend-crown", new Rect(405f, 1086f, 294f, 41f), (s.W - crownW) * 0.5f, top - 1f, crownW, crownH);
                float cy = top - 1f + crownH * 0.5f;
                // The aura diameter is 1.7 s.F, reduced so it does not reach above the padded top
                // edge around the crown's centre.
                float d = Mathf.Min(s.F * 1.7f, (cy + s.PadY - 1f) * 2f);
                aura = s.Box((s.W - d) * 0.5f, cy - d * 0.5f, d, d, Color.white);
                aura.sprite = UiKit.TooltipSoftGlow;
                if (aura != null)
                {
                    aura.color = new Color(1f, 0.72f, 0.34f, 0.20f);
                    // Taking the crown's sibling index puts the aura just before the crown, so it
                    // draws behind it.
                    if (crown != null) aura.transform.SetSiblingIndex(crown.transform.GetSiblingIndex());
                }
            }
            else if (k.Kind == ItemRarity.Rare)
            {
                HeaderPiece(s, "rare-top-l", new Rect(30f, 561f, 22f, 24f), 0f, top + 1f, 22f * big, 24f * big);
                HeaderPiece(s, "rare-top-r", new Rect(1053f, 561f, 23f, 24f), s.W - 23f * big, top + 1f, 23f * big, 24f * big);
            }

            Color fog = k.Kind == ItemRarity.Magic ? new Color(0.25f, 0.55f, 0.85f, 0.68f) : k.Kind == ItemRarity.Rare ? new Color(0.9f, 0.63f, 0.25f, 0.62f)
                : k.Kind == ItemRarity.Unique ? new Color(0.68f, 0.64f, 0.60f, 1f) : k.Kind == ItemRarity.Legendary ? new Color(0.85f, 0.06f, 0.06f, 0.76f)
                : new Color(0.55f, 0.43f, 0.28f, 0.42f);
            // The header ends at the bottom of the rail.
            s.HeaderBottom = railY + railH;
            s.HeaderEdge = k.Kind == ItemRarity.Legendary ? Hex("#7A0B10") : k.Rail;
            // The fog backing covers the padded area from the top down to the header bottom, inset
            // by 1, and is moved first so everything else draws over it.
            Image backing = s.ArtBox(k.Kind == ItemRarity.Unique ? "unique-fog-v5" : "header-fog-v3", -s.PadX + 1f, -s.PadY + 1f, s.W + s.PadX * 2f - 2f, s.HeaderBottom + s.PadY - 1f, fog);
            if (backing != null) backing.transform.SetAsFirstSibling();
            // The Legendary effects receive the header height, from the top to the bottom of the
            // rail.
            if (legend) LegendaryHeaderFx.Attach(s.Root, s.W, s.F, top, railY + railH - top, name, crown, aura, k.Name, legendL, legendR);
        }

        /// <summary>
        /// Cuts a sprite from the rarity sheet and places it, returning null without drawing when
        /// no sprite is found. Callers check for that null before using the result.
        /// </summary>
        static Image HeaderPiece(Sheet s, string id, Rect source, float x, float y, float w, float h)
        {
            Sprite sprite = UiKit.RarityPiece(id, source, Vector4.zero);
            if (sprite == null) return null;
            Image image = s.Box(x, y, w, h, Color.white);
            image.sprite = sprite;
            // Both cases are matched, because HeaderRail builds ids from kind.ToString(), such as
            // "Unique-end-l-v4". Those rail pieces are tinted like the unique ornaments.
            if (id.StartsWith("unique-", StringComparison.Ordinal) || id.StartsWith("Unique-", StringComparison.Ordinal))
                image.color = new Color(0.80f, 0.78f, 0.74f, 1f);
            image.type = Image.Type.Simple;
            return image;
        }

        // End caps, stretched flanks and a centre piece, cut from the rarity's row of the sheet.
        static void HeaderRail(Sheet s, ItemRarity kind, float y, float scale)
        {
            float src, height, bodyL, bodyR;
            switch (kind)
            {
                case ItemRarity.Magic: src = 412f; height = 34f; bodyL = 538f; bodyR = 567f; break;
                case ItemRarity.Unique: src = 940f; height = 29f; bodyL = 538f; bodyR = 567f; break;
                case ItemRarity.Rare: src = 658f; height = 41f; bodyL = 538f; bodyR = 567f; break;
                case ItemRarity.Legendary: src = 1216f; height = 40f; bodyL = 524f; bodyR = 581f; break;
                default: src = 169f; height = 22f; bodyL = 538f; bodyR = 567f; break;
            }
            // The source row is cut into five slices: a 48-wide cap at 29, a left flank up to
            // bodyL, the centre from bodyL to bodyR, a right flank up to 1030, and a 48-wide cap
            // at 1030.
            float end = 48f * scale, duplicateCore = (bodyR - bodyL) * scale;
            // The flanks stretch to fill whatever the caps and centre leave. With s.W = 400 and
            // scale ≈ 0.4766, the ends are ≈ 22.9 and the centre ≈ 13.8, so each flank is ≈ 170.2
            // and the five pieces sum to 400.
            float flank = (s.W - duplicateCore) * 0.5f - end;
            float h = height * scale;
            string prefix = kind.ToString();
            HeaderPiece(s, prefix + "-end-l-v4", new Rect(29f, src, 48f, height), 0f, y, end, h);
            HeaderPiece(s, prefix + "-rail-l-v4", new Rect(77f, src, bodyL - 29f - 48f, height), end, y, flank, h);
            HeaderPiece(s, prefix + "-rail-c-v4", new Rect(bodyL, src, bodyR - bodyL, height), end + flank, y, duplicateCore, h);
            HeaderPiece(s, prefix + "-rail-r-v4", new Rect(bodyR, src, 1030f - bodyR, height), end + flank + duplicateCore, y, flank, h);
            HeaderPiece(s, prefix + "-end-r-v4", new Rect(1030f, src, 48f, height), s.W - end, y, end, h);
        }

        /// <summary>
        /// Places a rarity sprite at height h, with its width set from the sprite's aspect ratio
        /// and centred on cx.
        /// </summary>
        static Image Art(Sheet s, string name, float cx, float cy, float h, bool centred)
        {
            if (name == null) return null;
            Sprite sp = UiKit.Rarity(name);
            if (sp == null) return null;
            // The height floor of 1 keeps a zero-height sprite from dividing by zero.
            float w = h * (sp.rect.width / Mathf.Max(1f, sp.rect.height));
            // With centred, the image is also centred vertically on cy; otherwise cy is its top
            // edge.
            Image im = s.Box(cx - w * 0.5f, centred ? cy - h * 0.5f : cy, w, h, UnityEngine.Color.white);
            im.sprite = sp;
            im.preserveAspect = true;
            return im;
        }

        /// <summary>
        /// Draws the label and value right-aligned across the full width at y and returns the line
        /// height. It does not move s.Y, so callers add the height.
        /// </summary>
        static float Durability(Sheet s, Core c, float y)
        {
            return s.Line(Linked(c.Label, c.Token) + "  <color=#" + ColorUtility.ToHtmlStringRGB(Second) + ">" + c.Value + "</color>",
                s.F * 0.86f, Dim, TextAlignmentOptions.TopRight, 0f, s.W, y).rectTransform.sizeDelta.y;
        }

        static void Unknown(Sheet s, List<string> rest)
        {
            var b = new System.Text.StringBuilder();
            // Each string is passed through T and joined with newlines into a single text block.
            foreach (string x in rest) { if (b.Length > 0) b.Append('\n'); b.Append(T(x)); }
            TextMeshProUGUI t = s.Line(b.ToString(), s.F * 0.88f, Label, TextAlignmentOptions.TopLeft, 0f, s.W, s.Y);
            s.Y += t.rectTransform.sizeDelta.y + s.F * 0.15f;
            s.Done();
        }
    }
}
