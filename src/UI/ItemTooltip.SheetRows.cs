/*
 * Lays out an item card from top to bottom on a Sheet whose Y acts as a shared vertical cursor.
 * Show decides which blocks appear and in what order. Each block method draws its lines at s.Y,
 * moves s.Y down by the measured height of what it drew, and ends with s.Done(). Every block is
 * preceded by s.Open() or s.CompactOpen() in Show or WeaponDps, so the block methods assume that
 * call has already happened. Widths derive from s.W and sizes from the unit s.F. StripTags and
 * PaintNumbers prepare rich text for measuring and colouring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public static partial class ItemTooltip
    {
        /// <summary>
        /// Order of blocks: heading, then either the gem body alone or weight and kind, damage,
        /// weapon DPS, the food tiles or the use, main and property rows, sections, implicit then
        /// explicit affixes, state labels, tags, meta rows, unknown entries and lore. An empty list
        /// or string drops its block, so sparse items produce short cards without gaps.
        /// </summary>
        private static void Show(Sheet s, Model m)
        {
            CardHeading(s, m);
            if (m.GemCard != null)
            {
                // A gem card replaces every other block, and the return keeps the item blocks from
                // drawing beneath it.
                GemBody(s, m.GemCard);
                return;
            }
            if (!string.IsNullOrEmpty(m.Weight) || !string.IsNullOrEmpty(m.Kind))
            {
                // qy keeps the taller of the weight and kind lines, so both share one row and the
                // cursor moves only once.
                float qy = 0;
                if (!string.IsNullOrEmpty(m.Weight))
                {
                    // The weight is right-aligned across the full width, wrapped in the value
                    // colour and linked to the weight token.
                    TextMeshProUGUI mw = s.Line(Linked(
                        "<color=#" + ColorUtility.ToHtmlStringRGB(Val) + ">"
                        + m.Weight + "</color>", "$item_weight"),
                        s.F * 0.85f, Dim, TextAlignmentOptions.TopRight,
                        0, s.W, s.Y);
                    qy = mw.rectTransform.sizeDelta.y;
                    float ic = s.F * 0.9f;
                    // The width is measured on m.Weight without the colour wrapper, so tag
                    // characters don't count. The icon then sits left of the text: with W = 300, F
                    // = 20, text width 40 and icon 18, x = 300 − 40 − 18 − 5 = 237, centred
                    // vertically in the row by (qy − ic) / 2.
                    float mWid = mw.GetPreferredValues(m.Weight, s.W, 0).x;
                    s.Icon("$item_weight", s.W - mWid - ic - s.F * 0.25f,
                        s.Y + (qy - ic) * 0.5f, ic, Dim);
                }
                if (!string.IsNullOrEmpty(m.Kind))
                {
                    // With no weight, the kind is centred across the full width. Otherwise it is
                    // left-aligned and held to 62% of the width so it stays clear of the
                    // right-aligned weight.
                    TextMeshProUGUI kd = string.IsNullOrEmpty(m.Weight)
                        ? s.Line(m.Kind, s.F * 0.85f, Dim,
                            TextAlignmentOptions.Top, 0, s.W, s.Y)
                        : s.Line(m.Kind, s.F * 0.85f, Dim,
                            TextAlignmentOptions.TopLeft, 0, s.W * 0.62f, s.Y);
                    qy = Mathf.Max(qy, kd.rectTransform.sizeDelta.y);
                }
                s.Y += qy + s.F * 0.25f;
                s.Done();
            }
            if (m.Types.Count > 0)
            {
                s.Open();
                DamageBlock(s, m);
            }
            if (IsWeaponCard(m))
                Safe("weapon slot DPS", () => WeaponDps(s, m.Item));
            // Food with any effects or facts uses the compact tiles in place of the use, main and
            // property blocks. Food with neither falls to the else branch, where only its usage
            // entries can still draw.
            if (m.Sort == Sort.Food && (m.Main.Count > 0 || m.Facts.Count > 0))
            {
                s.CompactOpen();
                ConsumableRow(s, m.Main, m.Facts);
            }
            else
            {
                if (m.Usage.Count > 0)
                {
                    s.Open();
                    UsageRow(s, m.Usage);
                }
                List<Core> props = new List<Core>();
                List<Core> mainRest = new List<Core>();
                // Entries whose Token starts with "pov_prop:" go to the property rows, and the
                // rest stay, in order, in the main row. A null Token counts as main.
                foreach (Core c in m.Main)
                    (c.Token != null && c.Token.StartsWith("pov_prop:") ? props
                        : mainRest).Add(c);
                if (mainRest.Count > 0)
                {
                    s.Open();
                    MainRow(s, mainRest);
                }
                if (props.Count > 0)
                {
                    s.Open();
                    PropRows(s, props);
                }
            }
            foreach (Section sec in m.Sections)
            {
                if (sec.Rows.Count == 0) continue;
                s.Open();
                Table(s, sec);
            }
            if (m.Implicits.Count > 0)
            {
                s.Open();
                AffixRows(s, m.Implicits);
            }
            if (m.Affixes.Count > 0)
            {
                s.Open();
                AffixRows(s, m.Affixes);
            }
            if (!string.IsNullOrEmpty(m.Inactive))
            {
                s.Open();
                TextMeshProUGUI ix = s.Line(m.Inactive, s.F, new Color(0.85f, 0.42f, 0.40f),
                    TextAlignmentOptions.Top, 0, s.W, s.Y);
                s.Y += ix.rectTransform.sizeDelta.y + s.F * 0.15f;
                s.Done();
            }
            if (m.Corrupted)
            {
                s.Open();
                // The Corrupted and Reflected labels share the same layout and differ in text,
                // colour and the second argument to CorruptedLabel.Attach. Both can appear on one
                // card.
                TextMeshProUGUI ct = s.Line(L.Id("ui.item.corrupted", "Corrupted"), s.F * 1.3f, new Color(0.92f, 0.23f, 0.26f),
                    TextAlignmentOptions.Top, 0, s.W, s.Y);
                CorruptedLabel.Attach(ct, null);
                s.Y += ct.rectTransform.sizeDelta.y + s.F * 0.15f;
                s.Done();
            }
            if (m.Reflected)
            {
                s.Open();
                TextMeshProUGUI rt = s.Line(L.Id("ui.item.reflected", "Reflected"),
                    s.F * 1.3f, new Color(0.549f, 0.749f, 1f),
                    TextAlignmentOptions.Top, 0, s.W, s.Y);
                CorruptedLabel.Attach(rt, CorruptedLabel.Mirror);
                s.Y += rt.rectTransform.sizeDelta.y + s.F * 0.15f;
                s.Done();
            }
            if (m.Legacy)
            {
                s.Open();
                TextMeshProUGUI ly = s.Line("Legacy", s.F * 0.85f, Dim,
                    TextAlignmentOptions.Top, 0, s.W, s.Y);
                s.Y += ly.rectTransform.sizeDelta.y + s.F * 0.15f;
                s.Done();
            }
            // Tags show only when Details is set, and never on weapon cards.
            if (Details && !IsWeaponCard(m)
                && !string.IsNullOrEmpty(m.Tags))
            {
                s.Open();
                TextMeshProUGUI ty = s.Line("<color=#"
                    + ColorUtility.ToHtmlStringRGB(Label) + ">"
                    + L.Id("ui.item.tags", "Tags") + ":</color> " + m.Tags,
                    s.F * 0.85f, Dim, TextAlignmentOptions.TopLeft,
                    0, s.W, s.Y);
                s.Y += ty.rectTransform.sizeDelta.y + s.F * 0.2f;
                s.Done();
            }
            if (m.Meta.Count > 0 || m.Right != null || m.Potential != null)
            {
                // Food, resources and other items take compact spacing before the meta rows;
                // everything else gets the normal opening.
                if (m.Sort == Sort.Food || m.Sort == Sort.Resource
                    || m.Sort == Sort.Other)
                    s.CompactOpen();
                else s.Open();
                MetaRows(s, m);
            }
            if (m.Unknown.Count > 0)
            {
                s.Open();
                Unknown(s, m.Unknown);
            }
            // The description must still have text after passing through T and trimming, so
            // whitespace-only lore draws nothing. The trimmed text fills the localized quote
            // format, whose fallback wraps it in curly quotes.
            if (!string.IsNullOrEmpty(m.Desc)
                && !string.IsNullOrEmpty(T(m.Desc).Trim()))
            {
                s.Open();
                string quoted = string.Format(
                    L.Id("ui.item.lore-quote", "\u201c{0}\u201d"),
                    T(m.Desc).Trim());
                TextMeshProUGUI dy = s.Line("<i>" + quoted + "</i>",
                    s.F * 0.9f, m.LoreTint, TextAlignmentOptions.Top,
                    0, s.W, s.Y);
                s.Y += dy.rectTransform.sizeDelta.y + s.F * 0.2f;
                s.Done();
            }
        }

        /// <summary>
        /// Equipment whose item type passes HandHeld. This test adds the DPS row, collapses the
        /// damage types to the total unless Details is set, and hides tags.
        /// </summary>
        private static bool IsWeaponCard(Model m)
            => (m.Sort == Sort.Weapon || m.Sort == Sort.Shield || m.Sort == Sort.Armor)
                && HandHeld(m.Item.m_shared.m_itemType);

        /// <summary>
        /// Draws one tile per entry from WeaponSlots for the local player. A "DPS" caption fills a
        /// left gutter 2.5 F wide, and equal columns share the rest. Each entry's first element is
        /// drawn as text under the tile, the sprite sits at the tile's left, and the number follows
        /// the sprite.
        /// </summary>
        private static void WeaponDps(Sheet s, ItemDrop.ItemData item)
        {
            var slots = Gems.SkillStatsText.WeaponSlots(
                Player.m_localPlayer, item);
            s.CompactOpen();
            float gap = 2.5f * s.F;
            // Example: with W = 300, F = 20 and two slots, the gutter is 50 and each column is
            // 125, starting at x = 50 and x = 175.
            float cw = (s.W - gap) / slots.Length;
            float pad = 0.33f * s.F;
            float tile = 1.18f * s.F;
            s.FitLine("DPS", 0.83f * s.F, Dim, TextAlignmentOptions.TopLeft,
                0, gap, s.Y);
            for (int i = 0; i < slots.Length; i++)
            {
                var (icon, spr, dps) = slots[i];
                float tx = gap + i * cw;
                // A 1-pixel rule, 2.15 F tall, marks the left edge of each column.
                s.Box(tx, s.Y, 1f, 2.15f * s.F,
                    new Color(0.62f, 0.51f, 0.34f, 0.32f));
                float cursorX = tx + pad;
                float te = tx + cw - pad;
                if (spr != null)
                {
                    s.Glyph(spr, cursorX, s.Y, tile, Color.white);
                    cursorX += tile + 0.15f * s.F;
                }
                // The "0" format rounds to a whole number, so 123.6 shows as ≈124. A slot without
                // a value shows a dash in the dim colour.
                string num = dps.HasValue
                    ? "\u2248" + dps.Value.ToString("0", L.Numbers) : "\u2014";
                s.FitLine(num, s.F, dps.HasValue ? Val : Dim,
                    TextAlignmentOptions.TopLeft, cursorX, te - cursorX, s.Y);
                s.FitLine(icon, 0.8f * s.F, Label, TextAlignmentOptions.TopLeft,
                    tx + pad, cw - 2 * pad, s.Y + tile);
            }
            // The advance of tile + F covers both the number row and the caption below it.
            s.Y += tile + s.F;
            s.Done();
        }

        // Damage block: total line, then the damage types in two columns.
        private static void DamageBlock(Sheet s, Model m)
        {
            // DAMAGE band
            float band = s.F * 0.78f;
            // The band label takes 40% of the width, and its height sets the minimum row height
            // bh.
            float bh = s.Line(L.Id("ui.item.damage", "DAMAGE"), band, Dim, TextAlignmentOptions.TopLeft,
                0, s.W * 0.4f, s.Y).rectTransform.sizeDelta.y;
            // Totals row: open, summed numeral alone.
            if (!string.IsNullOrEmpty(m.Total))
            {
                // The total line is built from the total in the value colour, then an optional
                // bonus in Bad or Plus depending on BonusBad, then the range in the Second colour.
                string totText = "<color=#" + ColorUtility.ToHtmlStringRGB(Val)
                    + ">" + L.Id("ui.item.total", "Total") + " " + m.Total + "</color>"
                    + (m.Bonus != null
                        ? " <color=#" + ColorUtility.ToHtmlStringRGB(m.BonusBad ? Bad : Plus)
                          + ">" + m.Bonus + "</color>" : "")
                    + "  <color=#" + ColorUtility.ToHtmlStringRGB(Second)
                    + ">" + m.Range + "</color>";
                float tw = s.W * 0.78f;
                // The total is right-aligned in the right 78% of the width and raised by 0.12 F.
                // The same amount is taken off its height, so the cursor advances by the taller of
                // the band and the total as drawn.
                TextMeshProUGUI tot = s.FitLine(Linked(totText, "$inventory_damage"),
                    s.F * 0.95f, Val,
                    TextAlignmentOptions.TopRight, s.W * 0.22f, tw, s.Y - s.F * 0.12f);
                bh = Mathf.Max(bh, tot.rectTransform.sizeDelta.y - s.F * 0.12f);
            }
            s.Y += bh + s.F * 0.15f;
            // Weapon cards show only the total unless details are granted.
            if (IsWeaponCard(m) && !Details)
            {
                s.Done();
                return;
            }
            float gap = s.F;
            // Several types split W minus one F gap into two columns; a lone type spans the full
            // width.
            float cellW = m.Types.Count > 1 ? (s.W - gap) / 2f : s.W;
            for (int r = 0; r < m.Types.Count; r += 2)
            {
                float ry = s.Y;
                float rh = 0;
                for (int c = 0; c < 2 && r + c < m.Types.Count; c++)
                {
                    Core t = m.Types[r + c];
                    float cx = c * (cellW + gap);
                    // The range is appended only beside a lone type; with several types it appears
                    // only on the total line.
                    string val = t.Value + (t.Second != null
                        ? " <color=#" + ColorUtility.ToHtmlStringRGB(t.SecondBad ? Bad : Plus) + ">"
                          + t.Second + "</color>" : "")
                        + (m.Types.Count == 1 && !string.IsNullOrEmpty(m.Range)
                            ? "  <color=#" + ColorUtility.ToHtmlStringRGB(Second) + ">"
                              + m.Range + "</color>" : "");
                    TextMeshProUGUI dv = s.FitLine(Linked(val, t.Token),
                        s.F * 1.05f, t.Own ? Val : Plus,
                        TextAlignmentOptions.TopRight, cx, cellW, ry);
                    // The value's width, measured without tags plus 2, is capped at 60% of the
                    // cell. The label gets what is left after the icon and value, but never less
                    // than 2 F. Example: cell 140 with a 50-wide value gives vw = 52.
                    float vw = Mathf.Min(cellW * 0.6f,
                        dv.GetPreferredValues(StripTags(val), cellW, 0).x + 2);
                    float icw = s.F * 1.10f;
                    Color iconTint = TintOf(t.Token);
                    Image ici = s.Icon(t.Token, cx, ry + s.F * 0.08f, icw,
                        iconTint);
                    // The icon call can return null, and the label then starts at the cell's edge
                    // instead of after the icon.
                    float lx = ici != null ? cx + icw + s.F * 0.22f : cx;
                    TextMeshProUGUI dl = s.Line(Linked(t.Label, t.Token), s.F * 0.95f,
                        iconTint,
                        TextAlignmentOptions.TopLeft, lx,
                        Mathf.Max(s.F * 2f, cellW - (lx - cx) - vw - s.F * 0.15f), ry);
                    if (t.Timed)
                    {
                        float dw = s.F * 0.7f;
                        // Mark hugs its own word, not the far column edge.
                        float lw = dl.GetPreferredValues(StripTags(t.Label),
                            cellW, 0).x;
                        s.Icon("$pt_timed", lx + lw + s.F * 0.2f,
                            ry + s.F * 0.25f, dw, Plus);
                    }
                    // The row height is the tallest of label, value and icon size.
                    rh = Mathf.Max(rh, Mathf.Max(dl.rectTransform.sizeDelta.y,
                        Mathf.Max(dv.rectTransform.sizeDelta.y, icw)));
                    // This divider is drawn only on the second cell, centred in the gap.
                    if (c == 1) s.Box(cellW + gap * 0.5f, ry, 1f, rh, RuleC);
                }
                s.Y = ry + rh + s.F * 0.1f;
            }
            s.Y += s.F * 0.1f;
            s.Done();
        }

        // Usage block: USE heading, then value/label pairs in two columns.
        private static void UsageRow(Sheet s, List<Core> list)
        {
            TextMeshProUGUI uh = s.Line(L.Id("ui.item.use", "USE"), s.F * 0.78f, Dim,
                TextAlignmentOptions.TopLeft, 0, s.W, s.Y);
            s.Y += uh.rectTransform.sizeDelta.y + s.F * 0.12f;
            float gap = s.F;
            for (int r = 0; r < list.Count; r += 2)
            {
                // An odd final entry spans the full width. For example, three entries give a
                // two-column row followed by one full-width row.
                int cols = Mathf.Min(2, list.Count - r);
                float cw = cols > 1 ? (s.W - gap) / 2f : s.W;
                float ry = s.Y;
                float rh = 0;
                for (int c = 0; c < cols; c++)
                {
                    Core t = list[r + c];
                    float cx = c * (cw + gap);
                    TextMeshProUGUI dv = s.Line(Linked(t.Value, t.Token), s.F * 0.95f, Val,
                        TextAlignmentOptions.TopRight, cx, cw, ry);
                    // The value width is capped at half the cell. The label gets the cell minus
                    // that width minus F, with a floor of 2 F.
                    float vw = Mathf.Min(cw * 0.5f,
                        dv.GetPreferredValues(t.Value, cw, 0).x + 2);
                    TextMeshProUGUI dl = s.Line(Linked(t.Label, t.Token), s.F * 0.92f, Label,
                        TextAlignmentOptions.TopLeft, cx, Mathf.Max(s.F * 2f, cw - vw - s.F), ry);
                    rh = Mathf.Max(rh, Mathf.Max(dl.rectTransform.sizeDelta.y,
                        dv.rectTransform.sizeDelta.y));
                    if (c == 1) s.Box(cw + gap * 0.5f, ry, 1f, rh, RuleC);
                }
                s.Y = ry + rh + s.F * 0.1f;
            }
            s.Y += s.F * 0.1f;
            s.Done();
        }

        // Food card: effects as big primary tiles, then vitals and knowledge
        // as small two-column pairs.
        private static void ConsumableRow(Sheet s, List<Core> effects,
            List<Core> facts)
        {
            if (effects.Count > 0)
            {
                float gap = s.F * 0.45f;
                // All effects share one row in equal widths. Example: W = 300, F = 20 and three
                // effects give a gap of 9 and tiles of (300 − 18) / 3 = 94.
                float cw = (s.W - gap * (effects.Count - 1)) / effects.Count;
                float ry = s.Y;
                float rh = 0;
                for (int i = 0; i < effects.Count; i++)
                {
                    Core t = effects[i];
                    float cx = i * (cw + gap);
                    float icw = s.F * 0.9f;
                    Image ici = s.Icon(t.Token, cx, ry + s.F * 0.03f, icw, Dim);
                    float lx = ici != null ? cx + icw + s.F * 0.22f : cx;
                    TextMeshProUGUI dv = s.Line(Linked(t.Value, t.Token), s.F * 1.02f, Val,
                        TextAlignmentOptions.TopRight, cx, cw, ry);
                    float vw = Mathf.Min(cw * 0.36f,
                        dv.GetPreferredValues(t.Value, cw, 0).x + 2);
                    // The small label is midline-aligned and nudged down 0.08 F beside the larger
                    // right-aligned value.
                    TextMeshProUGUI dl = s.Line(Linked(t.Label, t.Token), s.F * 0.78f, Dim,
                        TextAlignmentOptions.MidlineLeft, lx,
                        Mathf.Max(s.F, cw - (lx - cx) - vw - s.F * 0.18f),
                        ry + s.F * 0.08f);
                    rh = Mathf.Max(rh, Mathf.Max(icw, Mathf.Max(dv.rectTransform.sizeDelta.y,
                        dl.rectTransform.sizeDelta.y)));
                    // A divider centred in the gap goes before every tile except the first.
                    if (i > 0) s.Box(cx - gap * 0.5f, ry, 1f, rh, RuleC);
                }
                s.Y = ry + rh + s.F * 0.14f;
            }
            if (facts.Count > 0)
            {
                float gap = s.F;
                for (int r = 0; r < facts.Count; r += 2)
                {
                    int cols = Mathf.Min(2, facts.Count - r);
                    float cw = cols > 1 ? (s.W - gap) / 2f : s.W;
                    float ry = s.Y;
                    float rh = 0;
                    for (int c = 0; c < cols; c++)
                    {
                        Core t = facts[r + c];
                        float cx = c * (cw + gap);
                        // Master entries use MarkText for both value and label. Otherwise Own
                        // picks the regular value and label colours, and other entries use Plus.
                        Color vc = t.Master ? MarkText
                            : (t.Own ? Val : Plus);
                        TextMeshProUGUI dv = s.Line(Linked(t.Value, t.Token), s.F * 0.88f, vc,
                            TextAlignmentOptions.TopRight, cx, cw, ry);
                        float vw = Mathf.Min(cw * 0.56f,
                            dv.GetPreferredValues(t.Value, cw, 0).x + s.F * 0.35f);
                        TextMeshProUGUI dl = s.Line(Linked(t.Label, t.Token), s.F * 0.82f,
                            t.Master ? MarkText : (t.Own ? Label : Plus),
                            TextAlignmentOptions.TopLeft, cx,
                            Mathf.Max(s.F, cw - vw), ry);
                        rh = Mathf.Max(rh, Mathf.Max(dv.rectTransform.sizeDelta.y,
                            dl.rectTransform.sizeDelta.y));
                        if (c == 1) s.Box(cw + gap * 0.5f, ry, 1f, rh, RuleC);
                    }
                    s.Y = ry + rh + s.F * 0.06f;
                }
            }
            s.Done();
        }

        // Property strings, two balanced columns; a long beside a short takes
        // the full line above both instead.
        private static void PropRows(Sheet s, List<Core> list)
        {
            // An entry counts as long when its visible value, with tags removed, exceeds 14
            // characters. A null value counts as empty.
            bool Long(Core p) => Regex.Replace(p.Value ?? "", "<[^>]+>", "").Length > 14;
            string lab = "<color=#" + ColorUtility.ToHtmlStringRGB(Label) + ">";
            float gap = s.F;
            for (int r = 0; r < list.Count; )
            {
                // A long entry takes a full line alone. A short entry whose neighbour is missing
                // or long drops to the single-column path below. For values "12", a long text, "3"
                // and "4", the rows are "12" alone, the long entry on its own line, then "3"
                // beside "4".
                if (Long(list[r]) || (r + 1 >= list.Count || Long(list[r + 1])))
                {
                    Core p = list[r];
                    if (Long(p))
                    {
                        // The label, in its own colour, is followed by two spaces and the value,
                        // left-aligned and wrapping across the full width.
                        TextMeshProUGUI tl = s.Line(Linked(lab + p.Label + "</color>  " + p.Value,
                            p.Token),
                            s.F * 0.88f, Val,
                            TextAlignmentOptions.TopLeft, 0, s.W, s.Y);
                        s.Y += tl.rectTransform.sizeDelta.y + s.F * 0.08f;
                        r++;
                        continue;
                    }
                }
                int cols = r + 1 < list.Count && !Long(list[r + 1]) ? 2 : 1;
                float cw = cols > 1 ? (s.W - gap) / 2f : s.W;
                float ry = s.Y;
                float rh = 0;
                for (int c = 0; c < cols; c++)
                {
                    Core p = list[r + c];
                    float cx = c * (cw + gap);
                    TextMeshProUGUI dv = s.Line(Linked(p.Value, p.Token), s.F * 0.9f, Val,
                        TextAlignmentOptions.TopRight, cx, cw, ry);
                    // The value width is capped at half the cell and padded by 0.3 F. The label
                    // keeps the remainder, with a floor of F.
                    float vw = Mathf.Min(cw * 0.5f,
                        dv.GetPreferredValues(StripTags(p.Value ?? ""), cw, 0).x + s.F * 0.3f);
                    TextMeshProUGUI dl = s.Line(Linked(p.Label, p.Token), s.F * 0.85f, Label,
                        TextAlignmentOptions.TopLeft, cx,
                        Mathf.Max(s.F, cw - vw), ry);
                    rh = Mathf.Max(rh, Mathf.Max(dv.rectTransform.sizeDelta.y,
                        dl.rectTransform.sizeDelta.y));
                    if (c == 1) s.Box(cw + gap * 0.5f, ry, 1f, rh, RuleC);
                }
                s.Y = ry + rh + s.F * 0.08f;
                r += cols;
            }
            s.Y += s.F * 0.05f;
            s.Done();
        }

        // Main facts: up to three weighted columns, label above value;
        // a long value takes its row alone.
        private static void MainRow(Sheet s, List<Core> list)
        {
            // Here the long threshold is 18 visible characters; an empty or null value never
            // counts as long.
            bool Long(Core u) => !string.IsNullOrEmpty(u.Value)
                && Regex.Replace(u.Value, "<[^>]+>", "").Length > 18;
            float gap = s.F * 0.6f;
            for (int r = 0; r < list.Count; )
            {
                int cols = 0;
                // The first entry is always taken. Further entries join, up to three, only while
                // neither the candidate nor the first is long. So a long first entry stands alone,
                // and a long later entry starts the next row. For example, short, short, long,
                // short gives three rows: two shorts, the long, the last short.
                while (cols < 3 && r + cols < list.Count
                    && (cols == 0 || !Long(list[r + cols]))
                    && (cols <= 0 || !Long(list[r]))) cols++;
                // A long value standing alone is drawn at 1 F instead of 1.25 F so it wraps less.
                bool tall = cols == 1 && Long(list[r]);
                float total = 0;
                // Column widths follow each entry's Weight share. Example: W = 300, F = 20 with
                // weights 1 and 2 gives avail = 288 and widths 96 and 192.
                for (int c = 0; c < cols; c++) total += list[r + c].Weight;
                float avail = s.W - gap * (cols - 1);
                float rh = 0;
                float cx = 0;
                for (int c = 0; c < cols; c++)
                {
                    Core t = list[r + c];
                    float cw = avail * t.Weight / total;
                    float by = s.Y;
                    float icon = s.F * 1.15f;
                    Image ici = s.Icon(t.Token, cx, by + s.F * 0.05f, icon, Dim);
                    float lx = ici != null ? cx + icon + s.F * 0.25f : cx;
                    TextMeshProUGUI dl = s.Line(Linked(t.Label, t.Token), s.F * 0.85f,
                        Dim, TextAlignmentOptions.TopLeft, lx,
                        Mathf.Max(s.F, cw - (lx - cx)), by);
                    by += Mathf.Max(dl.rectTransform.sizeDelta.y,
                        ici != null ? icon : 0) + s.F * 0.05f;
                    // The value is drawn below the label, or below the icon where that is taller.
                    TextMeshProUGUI dv = s.Line(Linked(t.Value, t.Token),
                        s.F * (tall ? 1f : 1.25f), Val,
                        TextAlignmentOptions.TopLeft, cx, cw, by);
                    if (!string.IsNullOrEmpty(t.Second))
                    {
                        // The secondary text follows the value's measured width, offset 0.25 F to
                        // the right and 0.32 F down.
                        float vw = dv.GetPreferredValues(t.Value, cw, 0).x;
                        s.Line(t.Second, s.F * 0.8f,
                            Second, TextAlignmentOptions.TopLeft,
                            cx + vw + s.F * 0.25f,
                            Mathf.Max(s.F, cw - vw - s.F * 0.25f), by + s.F * 0.32f);
                    }
                    by += dv.rectTransform.sizeDelta.y;
                    // rh is the tallest label-plus-value stack, measured from the row's top.
                    rh = Mathf.Max(rh, by - s.Y);
                    // A divider centred in the gap goes left of each column after the first.
                    if (c > 0) s.Box(cx - gap * 0.5f, s.Y, 1f, rh, RuleC);
                    cx += cw + gap;
                }
                s.Y += rh + s.F * 0.2f;
                r += cols;
            }
            s.Done();
        }

        // Section table: optional heading, then label/value rows in one or
        // two columns.
        private static void Table(Sheet s, Section sec)
        {
            if (!string.IsNullOrEmpty(sec.Title))
            {
                TextMeshProUGUI st = s.Line(sec.Title, s.F * 0.78f, Dim,
                    TextAlignmentOptions.TopLeft, 0, s.W, s.Y);
                s.Y += st.rectTransform.sizeDelta.y + s.F * 0.15f;
            }
            // Two columns appear only when the section allows them, the width is at least 360 and
            // there are at least four rows.
            int cols = sec.OneColumn || s.W < 360f || sec.Rows.Count < 4
                ? 1 : 2;
            float gap = s.F;
            float cellW = cols == 2 ? (s.W - gap) / 2f : s.W;
            // half is the row count divided by cols, rounded up, and rows fill column by column.
            // Five rows give half = 3: rows 0 to 2 go left, rows 3 and 4 go right.
            int half = (sec.Rows.Count + cols - 1) / cols;
            float top = s.Y;
            float bottom = 0;
            float band = s.F * 0.92f;
            for (int c = 0; c < cols; c++)
            {
                float ry = top;
                float cx = c * (cellW + gap);
                for (int i = c * half; i < Mathf.Min(sec.Rows.Count,
                    (c + 1) * half); i++)
                {
                    Row r = sec.Rows[i];
                    // vw ends up as the label's width: the full cell when there is no value,
                    // otherwise the cell minus the value's width (capped at 55%) minus half F,
                    // with a floor of 2 F.
                    float vw = cellW;
                    if (!string.IsNullOrEmpty(r.Value))
                    {
                        TextMeshProUGUI dv = s.Line(Linked(r.Value, r.Token),
                            band, r.Tone,
                            TextAlignmentOptions.TopRight, cx, cellW, ry);
                        float width = Mathf.Min(cellW * 0.55f,
                            dv.GetPreferredValues(StripTags(r.Value), cellW, 0).x + 2);
                        vw = Mathf.Max(s.F * 2f,
                            cellW - width - s.F * 0.5f);
                    }
                    TextMeshProUGUI dl = s.Line(Linked(r.Label, r.Token), band, Label,
                        TextAlignmentOptions.TopLeft, cx, vw, ry);
                    // Each row advances by the label's height alone.
                    ry += dl.rectTransform.sizeDelta.y + s.F * 0.1f;
                }
                // bottom keeps the height of the taller column, so the divider and the cursor
                // cover both.
                bottom = Mathf.Max(bottom, ry - top);
            }
            if (cols == 2)
                s.Box(cellW + gap * 0.5f, top, 1f, bottom, RuleC);
            s.Y = top + bottom + s.F * 0.15f;
            s.Done();
        }

        // Removes rich-text tags.
        internal static string StripTags(string s)
        {
            // A string without '<' is returned as it is. Otherwise everything from '<' through '>'
            // is dropped, so "<b>12</b> dmg" becomes "12 dmg" and an unclosed '<' drops the rest.
            // The argument must not be null.
            if (s.IndexOf('<') < 0) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            bool tag = false;
            foreach (char c in s)
            {
                if (c == '<') tag = true;
                else if (c == '>') tag = false;
                else if (!tag) sb.Append(c);
            }
            return sb.ToString();
        }
        // Affix blocks: a centred name and an optional effect line; numbers
        // are painted in their own colour.
        private static void AffixRows(Sheet s, List<Affix> list)
        {
            // mx is a side margin, and names and effects are centred in W − 2 mx.
            float mx = s.F * 1.05f;
            for (int i = 0; i < list.Count; i++)
            {
                Affix a = list[i];
                // Name colour priority: warning, then mark, then reflected, then enchanted, then
                // the plain affix colour.
                Color nameTint = a.Warn ? WarnText
                    : a.Mark ? MarkText
                    : a.Reflected ? Rarity.Of(ItemRarity.Legendary).Name
                    : (a.Enchanted ? EnchantTint : AffixText);
                Color numTint = a.Modified ? NumModified : NumWhite;
                float ry = s.Y;
                // Warning names skip Wiki.Mark and number painting and are drawn as given.
                string label = a.Warn ? a.Name : Wiki.Mark(a.Name);
                TextMeshProUGUI dn = s.Line(a.Warn || !a.Modified ? label
                    : PaintNumbers(label, numTint),
                    s.F * 0.95f, nameTint,
                    TextAlignmentOptions.Top, mx, s.W - mx * 2, s.Y);
                if (a.Sealed)
                    SealedLine.Attach(dn, a.SealedAge);
                if (a.Socket != null)
                {
                    // Glyph stands before the centred text.
                    float gs = s.F * 1.15f;
                    // The measured text width is capped so the glyph still fits. The glyph's x is
                    // centre − half text − glyph − 0.3 F, floored at 0. Example: W = 300, F = 20,
                    // text 100 wide gives 150 − 50 − 23 − 6 = 71.
                    float tw = Mathf.Min(dn.GetPreferredValues(dn.text,
                        s.W - mx * 2, 0).x, s.W - mx * 2 - gs);
                    Image gl = s.Glyph(a.Socket,
                        Mathf.Max(0f, s.W * 0.5f - tw * 0.5f - gs - s.F * 0.3f),
                        ry - s.F * 0.05f, gs, Color.white);
                    // The pair is recorded only when a glyph was drawn and a key exists.
                    if (gl != null && a.SocketKey != null)
                        glyphs.Add(new KeyValuePair<Image, string>(
                            gl, a.SocketKey));
                }
                s.Y += dn.rectTransform.sizeDelta.y;
                if (!string.IsNullOrEmpty(a.Effect))
                {
                    // PlainEffect keeps the effect text unpainted.
                    TextMeshProUGUI de = s.Line(a.PlainEffect
                        ? a.Effect
                        : PaintNumbers(a.Effect, numTint),
                        s.F * 0.88f, Dim,
                        TextAlignmentOptions.Top, mx, s.W - mx * 2, s.Y);
                    s.Y += de.rectTransform.sizeDelta.y;
                }
                // When rowSink is set, it receives this affix's vertical span: name plus effect,
                // without the 0.18 F spacing that follows.
                rowSink?.Add(new RowBox
                {
                    Source = a.Source, Top = ry, Height = s.Y - ry
                });
                s.Y += s.F * 0.18f;
            }
            s.Done();
        }

        // Wraps every free-text number in colour tags of its own.
        // Existing tags pass through untouched.
        private static string PaintNumbers(string text, Color c)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            string hex = ColorUtility.ToHtmlStringRGB(c);
            var sb = new System.Text.StringBuilder();
            int pos = 0;
            while (pos < text.Length)
            {
                // A tag is copied whole, so its contents are never matched or coloured. An
                // unclosed '<' copies the rest of the text as it is.
                if (text[pos] == '<')
                {
                    int end = text.IndexOf('>', pos);
                    if (end < 0) end = text.Length - 1;
                    sb.Append(text, pos, end - pos + 1);
                    pos = end + 1;
                    continue;
                }
                // Each plain run between tags goes through the Numbers pattern, and every match is
                // wrapped in its own colour tag using hex.
                int next = text.IndexOf('<', pos);
                if (next < 0) next = text.Length;
                sb.Append(Numbers.Replace(text.Substring(pos, next - pos), m =>
                    "<color=#" + hex + ">" + m.Value + "</color>"));
                pos = next;
            }
            return sb.ToString();
        }
    }
}
