/*
 * Builds and maintains a scrollable stats card placed beside a skill board, for one skill button
 * of one hotbar row. It has a weapon strip header, and its body is laid out from a single
 * rich-text string. Show or Toggle opens the card for a row and a button index. Tick, called
 * repeatedly with the local player, rebuilds a signature and only on change calls Fill, which
 * reads the text with SkillLens entered and hands it to Show(string). LayoutCard sorts that text
 * into metrics, lead rows, hit rows, delivery rows and summary rows, and draws them with pooled
 * fields and rules. Place then sizes and positions the card against the screen, while TermHost
 * shows glossary or source tips for links hovered in the fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.UI;
using static PassiveTree.UI.ItemTooltip;

namespace PassiveTree.Gems
{
    /// <summary>A card with the stats of one skill button: its skill, the weapon of its hotbar slot,
    /// and the numbers laid into columns and tables.</summary>
    internal sealed class SkillStatsWindow
    {
        /// <summary>
        /// Nothing is built here; the board is both the parent and the reference for placement, and
        /// the GUI supplies fonts and the player grid's canvas on the first Show.
        /// </summary>
        public SkillStatsWindow(RectTransform board, InventoryGui gui, TMP_FontAsset font)
        {
            this.board = board; this.gui = gui; this.font = font;
        }

        /// <summary>
        /// -1 while closed; Close resets it together with Index.
        /// </summary>
        public int Set { get; private set; } = -1;
        /// <summary>
        /// Without a bound skill, 0 and 1 show the weapon's own first and second attack, and Tick
        /// closes the card for any higher index.
        /// </summary>
        public int Index { get; private set; } = -1;
        /// <summary>
        /// Requires both a built, active root and a row, so either a hidden root or a Close makes
        /// it false.
        /// </summary>
        public bool Open => root != null && root.gameObject.activeSelf && Set >= 0;
        public string Text => shown ?? "";
        public string WeaponText => weaponLine != null ? weaponLine.text : "";

        /// <summary>
        /// Clicking the button whose card is already open closes it; any other button, or a closed
        /// card, opens on that button.
        /// </summary>
        public void Toggle(int set, int k) { if (Open && Set == set && Index == k) Close(); else Show(set, k); }

        /// <summary>
        /// Raised by every Show(set, k) and every Fill; nothing in this class reads them.
        /// </summary>
        public static int Opens, Fills;

        public void Show(int set, int k)
        {
            if (root == null) Build();
            // Clearing sig forces the Tick at the end to refill even when the same button is
            // reopened with nothing changed.
            Set = set; Index = k; sig = shown = null; detailsOpen = false;
            // Content's pivot is its top edge, so zero puts the first row at the top of the
            // viewport.
            if (content) content.anchoredPosition = Vector2.zero; // top, of course
            Opens++; // counted per open
            root.gameObject.SetActive(true); root.SetAsLastSibling();
            // Place runs before Tick so the card is positioned even when Tick returns early for a
            // missing player.
            UITooltip.HideTooltip(); Place(); Tick(Player.m_localPlayer);
        }
        /// <summary>
        /// Set at -1 makes Open false, which stops Tick from refilling a hidden card.
        /// </summary>
        public void Close() { Set = Index = -1; sig = null; if (root) root.gameObject.SetActive(false); terms?.HideWikiTip(); }
        internal void TestHover(string key, Vector2 at) { terms?.ShowWikiTip(key, at); }
        /// <summary>
        /// The tip panels live on the root canvas, not under the card, so TermHost must destroy
        /// them separately.
        /// </summary>
        public void Dispose() { if (root) UnityEngine.Object.Destroy(root.gameObject); terms?.Dispose(); }

        readonly RectTransform board; readonly InventoryGui gui; readonly TMP_FontAsset font;
        /// <summary>
        /// Card width in card units before scaling: 400 plus twice FramePadding of the body size,
        /// so larger body text widens the card.
        /// </summary>
        float W => 400f + 2f * FramePadding(bodySize);
        RectTransform root, viewport, content, screenRect;
        TMP_Text name, level, weaponLine, slotLabel, keyLabel;
        UnityEngine.UI.Button details;
        Image icon, weaponIcon, wash, seal;
        static Sprite washMask;

        /// <summary>A soft wash fading out from the card's top-left corner.</summary>
        static Image CornerWash(RectTransform owner)
        {
            // The mask is generated once and shared by every card that later asks for a wash.
            if (!washMask)
            {
                int sz = 96; Texture2D tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false);
                Color32[] px = new Color32[sz * sz];
                for (int y = 0; y < sz; y++) for (int x = 0; x < sz; x++)
                {
                    // Texture row 0 is the bottom, so dy is 1 at the bottom and 0 at the top row;
                    // the fade's origin is the upright sprite's top-left.
                    float dx = x / (float)(sz - 1), dy = 1f - y / (float)(sz - 1);
                    // Vertical distance is weighted by 1.55, so the fade dies sooner downward than
                    // across. At dx 0.5, dy 0.5 the distance is about 0.80, SmoothStep gives about
                    // 0.90, and alpha is about 0.10.
                    float distance = Mathf.Sqrt(dx * dx + dy * dy * 1.55f), alpha = 1f - Mathf.SmoothStep(0f, 1f, distance);
                    px[y * sz + x] = new Color32(255, 255, 255, (byte)(255f * alpha));
                }
                // Clamp stops edge pixels from bleeding across the opposite border, and Apply with
                // true drops the CPU-side pixel copy.
                tex.SetPixels32(px); tex.wrapMode = TextureWrapMode.Clamp; tex.Apply(false, true);
                washMask = Sprite.Create(tex, new Rect(0, 0, sz, sz), Vector2.one * 0.5f, 100f, 0, SpriteMeshType.FullRect);
            }
            Image img = UiKit.Image(owner, "Gem wash", washMask, Color.white);
            img.preserveAspect = false; GemBoardLook.Stretch(img.rectTransform, 6f);
            return img;
        }

        /// <summary>A three-part card from the shipped tooltip art: irregular stock, an outside
        /// shadow, and a recessed metal pass.</summary>
        static Image CardFrame(RectTransform owner)
        {
            // Each layer is a sliced image stretched over the owner and then pulled in by inset on
            // all sides; later layers draw above earlier ones.
            Image Layer(string name, Sprite sprite, float inset, bool fill)
            {
                Image layer = UiKit.Image(owner, name, sprite, Color.white, Image.Type.Sliced);
                layer.preserveAspect = false; layer.fillCenter = fill;
                UiKit.Stretch(layer.gameObject, 0f, 0f, 0f, 0f);
                layer.rectTransform.offsetMin = Vector2.one * inset;
                layer.rectTransform.offsetMax = -Vector2.one * inset;
                return layer;
            }
            // Only the stock fills its centre; stone and metal are edge-only passes, and the stock
            // is returned as the background.
            Image stock = Layer("Stock", CardArt.Stock, 1f, true);
            // A multiplier below 1 draws the sliced borders larger than at native density.
            Layer("Stone", CardArt.Stone, 0f, false).pixelsPerUnitMultiplier = 0.81f;
            Layer("Metal", CardArt.Metal, 4f, false).color = new Color(0.94f, 0.88f, 0.73f);
            return stock;
        }
        /// <summary>
        /// Pools reused by every layout: used and rulesUsed count how many of each the current pass
        /// has taken, and LayoutCard hides the rest at its end.
        /// </summary>
        readonly List<TextMeshProUGUI> fields = new List<TextMeshProUGUI>();
        readonly List<Image> rules = new List<Image>();
        int used, rulesUsed;

        /// <summary>A one-pixel brass rule.</summary>
        static Image Rule(RectTransform rt, float x, float y, float w)
        {
            Image r = UiKit.Image(rt, "Rule", UiKit.White, new Color(0.64f, 0.53f, 0.34f, 0.5f));
            Put(r.rectTransform, x, y, w, 1f); return r;
        }

        /// <summary>
        /// Takes the next pooled rule, creating one only when the pool runs out; the height
        /// argument lets the same pool supply vertical column separators.
        /// </summary>
        void Divider(float x, float y, float width, float height = 1f)
        {
            if (rulesUsed == rules.Count) rules.Add(Rule(content, x, y, width));
            Image r = rules[rulesUsed++];
            r.gameObject.SetActive(true);
            Put(r.rectTransform, x, y, width, height);
        }

        /// <summary>One text field of the card, reused between layouts; returns its height.</summary>
        float Field(string text, float x, float y, float w, float size, Color ink, bool right = false, bool heading = false)
        {
            TextMeshProUGUI f = used < fields.Count ? fields[used] : UiKit.Text(content, "Field", "", size, ink, TextAlignmentOptions.TopLeft, false);
            // The post-increment test is true only for a field created just above, since used
            // equals the count exactly then.
            if (used++ == fields.Count) fields.Add(f);
            f.gameObject.SetActive(true);
            CardType(f, heading); f.fontStyle = heading ? FontStyles.SmallCaps : FontStyles.Normal;
            // Sizes are given for 16-point text and scaled by the body size: at bodySize 16, a
            // size of 16 becomes 13.76.
            f.fontSize = size * (0.86f * bodySize / 16f); f.color = ink;
            f.text = text; f.richText = true; f.alignment = right ? TextAlignmentOptions.TopRight : TextAlignmentOptions.TopLeft;
            f.textWrappingMode = TextWrappingModes.Normal; f.overflowMode = TextOverflowModes.Overflow;
            // Height is measured with the text wrapped at width w and rounded up, so stacked rows
            // never overlap by a fraction; callers add it to their running y.
            float height = Mathf.Ceil(f.GetPreferredValues(text, w, 0).y);
            Put(f.rectTransform, x, y, w, height);
            // the links open the wiki here too
            if (f.GetComponent<TermSense>() || text.Contains("<link="))
            {
                // A recycled field that once held a link keeps its TermSense, so it is reset here
                // even when the new text has none.
                TermSense sense = TermSense.Attach(f, terms); sense.ResetHover(); sense.Underline(true);
            }
            // Only fields with links catch the pointer; plain rows let drags through to the
            // viewport's image for scrolling.
            f.raycastTarget = text.Contains("<link=");
            return height;
        }

        /// <summary>
        /// Splits a stat row at its tab stop marker. "A&lt;pos=58%&gt;B" gives label "A" and value
        /// "B"; a row without the marker gives two empty strings and false.
        /// </summary>
        static bool SplitStat(string row, out string label, out string value)
        {
            int split = row.IndexOf("<pos=58%>", StringComparison.Ordinal);
            label = split >= 0 ? row.Substring(0, split) : "";
            value = split >= 0 ? row.Substring(split + "<pos=58%>".Length) : "";
            return split >= 0;
        }

        /// <summary>
        /// Lays out the body from shown, advancing y from 1 after each element; the local functions
        /// share width and y, so their call order is the card's vertical order.
        /// </summary>
        void LayoutCard()
        {
            string shownText = shown ?? "";
            used = rulesUsed = 0;
            // While the viewport is 100 units wide or less, the width falls back to the card width
            // minus 50.
            float width = viewport.rect.width > 100f ? viewport.rect.width : W - 50f, y = 1f;

            string[] rowsIn = shownText.Split('\n');
            // Metrics are pulled out of the ordinary reading list and presented as an instrument
            // strip because a player asks them directly.
            string[] metricKeys = { L.Id("gem.stats.dps", "About per second"), L.Id("charsheet.gems.hit", "Damage per hit"),
                L.Id("gem.stats.cast-rate", "Cast speed"), L.Id("charsheet.gems.attack-time", "Attack time") };
            Dictionary<string, string> metrics = new Dictionary<string, string>();
            List<string> summary = new List<string>(), rows = new List<string>();
            string tagWord = L.Id("gem.tags", "Tags") + ":";
            // Each non-empty row lands in exactly one place: a grey stat whose label is a metric
            // key goes into metrics, grey small rows and the tags row into summary, and the rest
            // into rows.
            foreach (string row in rowsIn)
            {
                if (row.Length == 0) continue;
                string label, value;
                if (SplitStat(row, out label, out value))
                {
                    string key = metricKeys.FirstOrDefault(k => label == "<color=#9A9080>" + k + "</color>");
                    // A repeated metric label overwrites the earlier value.
                    if (key != null) { metrics[key] = value; continue; }
                }
                if (row.StartsWith("<color=#9A9080><size=85%>") || row.StartsWith("<color=#9A9080>" + tagWord + "</color>")) summary.Add(row);
                else rows.Add(row);
            }

            // All three damage-type headers merge into one Hit section; projectile, area and
            // duration headers open delivery sections that go behind the details toggle.
            string[] damageSections = { Header(L.Id("charsheet.tab.damage", "Damage")), Header(L.Id("charsheet.gems.crit", "Critical hits")), Header(L.Id("gem.stats.dps-head", "Damage per second")) };
            string[] deliverySections = { Header(L.Id("gem.tag.projectile", "Projectile")), Header(L.Id("gem.tag.area", "Area")), Header(L.Id("gem.tag.duration", "Duration")) };
            List<string> hitRows = new List<string>(); bool delivery = false, hitSectionUsed = false;
            List<string> calculation = new List<string>();
            // Rows before the first gold header are lead text drawn full width; with no header,
            // every row is lead text.
            int columnStart = rows.FindIndex(row => row.StartsWith("<color=#E8C06A><b>"));
            if (columnStart < 0) columnStart = rows.Count;
            for (int i = 0; i < columnStart; i++) y += Field(rows[i], 0f, y, width, 16f, Cream) + 3f;
            // delivery holds from one header to the next, so a section's rows follow their header
            // into the same list. Only the first damage-type header is kept, renamed Hit; later
            // ones are dropped, but their rows still join hitRows.
            for (int i = columnStart; i < rows.Count; i++)
            {
                string row = rows[i];
                if (row.StartsWith("<color=#E8C06A><b>"))
                {
                    delivery = deliverySections.Contains(row);
                    if (damageSections.Contains(row))
                    {
                        if (hitSectionUsed) continue;
                        hitSectionUsed = true;
                        row = Header(L.Id("gem.stats.hit-section", "Hit"));
                    }
                }
                (delivery ? calculation : hitRows).Add(row);
            }
            // The seal is created once and shown only when there are metrics.
            if (!seal) seal = UiKit.Image(content, "Metric seal", CardArt.Seal(ItemRarity.Common), Gold);
            seal.gameObject.SetActive(metrics.Count > 0);
            if (metrics.Count > 0)
            {
                // The seal is 7 high and starts 3.5 above the rule, so it sits centred on the
                // line.
                y += 5f; Divider(0f, y, width, 1f);
                Put(seal.rectTransform, width / 2f - 21f, y - 3.5f, 42f, 7f);
                seal.transform.SetAsLastSibling(); y += 7f;
                // Three passes over the same keys in metricKeys order: captions along one top,
                // values below the tallest caption, then separators once the tallest value sets
                // the strip's height.
                float x = 0f, top = y, maxRow = 0f;
                foreach (string key in metricKeys.Where(metrics.ContainsKey))
                {
                    // The first key's caption is replaced by the fuller damage-per-second heading.
                    string cap = key == metricKeys[0] ? L.Id("gem.stats.dps-head", "Damage per second") : key;
                    float w = metricWidth(key);
                    maxRow = Mathf.Max(maxRow, Field(cap, x, top, w - 9f, 14f, Cream));
                    x += w;
                }
                x = 0f; y = top + maxRow;
                foreach (string key in metricKeys.Where(metrics.ContainsKey))
                {
                    // Every coloured span inside the value is shrunk to 74%, leaving the
                    // uncoloured number at full size.
                    string value = metrics[key].Replace("<color=", "<size=74%><color=").Replace("</color>", "</color></size>");
                    float w = metricWidth(key);
                    // The third key is set at 18 against 22 for the others.
                    float rowHeight = Field(value, x, top + maxRow, w - 6f, key == metricKeys[2] ? 18 : 22, Gold);
                    y = Mathf.Max(y, top + maxRow + rowHeight);
                    x += w;
                }
                x = 0f;
                foreach (string key in metricKeys.Where(metrics.ContainsKey))
                {
                    // A separator sits 6 left of each column start except the first, spanning from
                    // the captions to the bottom of the tallest value.
                    if (x > 0f) Divider(x - 6f, top, 1f, y - top);
                    x += metricWidth(key);
                }
                y += 6f; Divider(0f, y, width, 1f); y += 4f;
            }
            // Hit rows are always drawn; delivery rows wait behind the toggle.
            Calculation(hitRows);

            // One small brass toggle opens the tags and the arithmetic shelf together.
            if (details == null)
            {
                // Created once and kept outside the field pool, so hiding leftover fields never
                // hides the toggle.
                TextMeshProUGUI d = UiKit.Text(content, "Calculation details", "", 13f, Gold, TextAlignmentOptions.MidlineLeft, false);
                CardType(d, false); d.raycastTarget = true;
                details = d.gameObject.AddComponent<UnityEngine.UI.Button>();
                // Toggling re-lays out from shown without refilling; open tips are hidden first
                // because the rows under them move.
                details.onClick.AddListener(() => { detailsOpen = !detailsOpen; terms.HideWikiTip(); LayoutCard(); });
            }
            // The toggle appears only when there is something to fold.
            details.gameObject.SetActive(summary.Count + calculation.Count > 0);
            if (summary.Count + calculation.Count > 0)
            {
                y += 7f; Divider(0f, y, width, 1f); y += 4f;
                Put((RectTransform)details.transform, 0f, y, width, 24f);
                details.GetComponent<TMP_Text>().text = (detailsOpen ? "▾ " : "▸ ") + L.Id("gem.stats.details", "Tags and calculation details");
                y += 26f;
                if (detailsOpen) Calculation(calculation);
                if (detailsOpen) foreach (string row in summary) y += Field(row, 0f, y, width, 13f, Cream) + 4f;
            }
            // Pooled objects this pass did not claim are hidden, so a shorter text leaves no stale
            // rows from a longer one.
            for (int i = used; i < fields.Count; i++) fields[i].gameObject.SetActive(false);
            for (int i = rulesUsed; i < rules.Count; i++) rules[i].gameObject.SetActive(false);
            // Place runs again so the card's height follows the new content height.
            content.sizeDelta = new Vector2(0f, y + 6f); Place();

            // Columns share the width evenly, except with exactly three metrics, where the first
            // key takes 36.5%, the second 32% and any other 31.5%. Four metrics at width 380 get
            // 95 each.
            float metricWidth(string key) => metrics.Count != 3 ? width / metrics.Count
                : width * (key == metricKeys[0] ? .365f : key == metricKeys[1] ? .32f : .315f);

            void CalculationRow(string[] cells, bool heading)
            {
                // Column edges at 46%, 64% and 82%; the three number columns are right-aligned,
                // and each cell is 2 narrower than its share. At width 380 the source cell is
                // 172.8 wide.
                float[] parts = { 0f, .46f, .64f, .82f, 1f };
                float row = 0f;
                for (int i = 0; i < 4; i++)
                    row = Mathf.Max(row, Field(cells[i], width * parts[i], y, width * (parts[i + 1] - parts[i]) - 2f, heading ? 13 : 16, Cream, i > 0, false));
                // The row advances by its tallest cell, so a wrapped source name pushes the next
                // row down.
                y += row;
            }

            // Rows found in SkillStatsText.TickRows become table rows, stat rows become label and
            // value pairs, gold headers become captions with a trailing rule, and anything else
            // wraps full width.
            void Calculation(List<string> list)
            {
                // True only right after a table row, so a column heading is drawn once per
                // consecutive run and again after any interruption.
                bool tabular = false;
                for (int i = 0; i < list.Count; i++)
                {
                    string row = list[i];
                    if (SkillStatsText.TickRows.TryGetValue(row, out string[] cells))
                    {
                        if (!tabular)
                        {
                            y += 3f;
                            CalculationRow(new[] { L.Id("gem.stats.source-col", "Source"), L.Id("gem.stats.rate-col", "DPS"),
                                L.Id("gem.stats.time-col", "Time"), L.Id("ui.item.total", "Total") }, true);
                            Divider(0f, y, width, 1f); y += 2f;
                        }
                        CalculationRow(cells, false);
                        tabular = true;
                        continue;
                    }
                    tabular = false;
                    if (SplitStat(row, out string label, out string value))
                    {
                        // the equation sits right-aligned at the end of the row, the label takes what is left
                        float split = Field(value, width * 0.59f, y, width * 0.41f, 16f, Cream, true);
                        // The value field just drawn is the last one taken from the pool. Its
                        // unwrapped width, capped at the value column, limits the label: at width
                        // 380, a value 60 wide leaves the label 380 - 61 - 8 = 311.
                        float measured = Mathf.Min(width * 0.41f, fields[used - 1].GetPreferredValues(value).x + 1f);
                        // Inside the shelf, the label's grey is swapped for a lighter tone.
                        float left = Field(label.Replace("#9A9080", "#C2B59F"), 0f, y, width - measured - 8f, 16f, Cream);
                        y += Mathf.Max(left, split);
                        continue;
                    }
                    if (row.StartsWith("<color=#E8C06A><b>"))
                    {
                        // A section label only introduces the next calculation rows; one with nothing
                        // under it is skipped.
                        if (i + 1 == list.Count || list[i + 1].StartsWith("<color=#E8C06A><b>")) continue;
                        y += 6f;
                        // The gold and bold wrapper is stripped, and the text is redrawn as a
                        // small-caps heading.
                        string heading = row.Substring("<color=#E8C06A><b>".Length).Replace("</b></color>", "");
                        float split = Field(heading, 0f, y, width, 17f, Gold, false, true);
                        float caption = fields[used - 1].GetPreferredValues(heading).x + 10f;
                        // The rule starts 10 past the caption's measured width at 55% of the
                        // heading height, and is left out when that would leave it under 8 long.
                        if (caption < width - 8f) Divider(caption, y + split * .55f, width - caption, 1f);
                        y += split;
                    }
                    else y += Field(row, 0f, y, width, 15f, Cream) + 2f;
                }
            }
        }

        static readonly Color Cream = new Color(0.91f, 0.86f, 0.74f), Gold = new Color(0.93f, 0.79f, 0.55f);
        /// <summary>
        /// Defaults until Build reads them from the inventory cell prefab's text.
        /// </summary>
        float bodySize = 16f; float prefabScale = 1f;
        /// <summary>
        /// sig is the signature of the last filled state and shown the text last laid out; both are
        /// cleared on Show.
        /// </summary>
        string sig, shown; Canvas inventoryCanvas;

        /// <summary>
        /// Runs once: reads text metrics from the cell prefab, then creates the sorted root on the
        /// board with its frame, wash, header strip, labels and a scrolling body. The card is left
        /// hidden.
        /// </summary>
        void Build()
        {
            var grid = gui ? gui.m_playerGrid : null;
            inventoryCanvas = grid ? grid.GetComponentInParent<Canvas>() : null;
            GameObject cell = ItemTooltip.CellPrefab();
            TMPro.TMP_Text body = cell ? Utils.FindChild(cell.transform, "Text")?.GetComponent<TMPro.TMP_Text>() : null;
            // Only a usable font size is adopted; the text's world scale later converts card units
            // into screen size in Place.
            if (body) { if (body.fontSize > 1f) bodySize = body.fontSize; prefabScale = body.transform.lossyScale.x; }
            root = GemBoardPanel.Rect("Skill stats", board, 0f, 0f, W, 500f);
            // A transparent image makes empty areas of the card catch the pointer too.
            root.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            var boardCanvas = board.GetComponentInParent<Canvas>();
            // Two above the board's canvas order keeps the card over the board; tip panels sort
            // one above their own canvas.
            Foreground(root, boardCanvas ? boardCanvas.sortingOrder + 2 : 2);
            CardFrame(root);
            // The frame's layers are children 0 to 2, so index 1 puts the wash right after the
            // stock and beneath the stone and metal.
            wash = CornerWash(root); wash.transform.SetSiblingIndex(1);

            // The strip fills the band between the two rules drawn at 66 and 100 from the top.
            Put(UiKit.Image(root, "Weapon strip", UiKit.White, new Color(0.63f, 0.54f, 0.39f, .068f)).rectTransform,
                20f, 66f, W - 40f, 34f);

            // Edge and face make an inset box at the strip's right end, under the key label placed
            // at the same spot.
            Put(UiKit.Image(root, "Binding edge", UiKit.White, new Color(0.41f, 0.35f, 0.26f, .7f)).rectTransform,
                W - 65f, 72f, 42f, 22f);
            Put(UiKit.Image(root, "Binding face", UiKit.White, new Color(0.09f, 0.082f, 0.07f, 1f)).rectTransform,
                W - 64f, 73f, 40f, 20f);

            weaponIcon = UiKit.Image(root, "Weapon", null, Color.white); weaponIcon.preserveAspect = true;
            icon = UiKit.Image(root, "Icon", null, Color.white); icon.preserveAspect = true; icon.raycastTarget = false;
            name = Label(20, GemBoardLook.Text.Name); level = Label(.85f * bodySize, GemBoardLook.Text.Accent);
            weaponLine = Label(.86f * bodySize, GemBoardLook.Text.Body);
            slotLabel = Label(13, GemBoardLook.Text.Body); keyLabel = Label(13, GemBoardLook.Text.Body);
            slotLabel.alignment = TextAlignmentOptions.MidlineRight; keyLabel.alignment = TextAlignmentOptions.Center;
            weaponLine.alignment = TextAlignmentOptions.MidlineLeft;
            keyLabel.enableAutoSizing = true; keyLabel.fontSizeMin = 9; keyLabel.fontSizeMax = 13;
            name.fontStyle = FontStyles.SmallCaps; name.color = Cream;
            name.enableAutoSizing = true; name.fontSizeMin = 14; name.fontSizeMax = 1.23f * bodySize;
            name.alignment = TextAlignmentOptions.MidlineLeft;
            level.alignment = TextAlignmentOptions.MidlineLeft; level.overflowMode = TextOverflowModes.Overflow;
            level.color = new Color(0.77f, 0.70f, 0.59f);
            weaponLine.richText = true; weaponLine.textWrappingMode = TextWrappingModes.Normal; weaponLine.overflowMode = TextOverflowModes.Overflow;
            TMP_Text close = Label(22, GemBoardLook.Text.Name); close.text = "×"; close.overflowMode = TextOverflowModes.Overflow;
            close.alignment = TextAlignmentOptions.Center; close.raycastTarget = true; close.name = "Close";
            close.color = new Color(0.72f, 0.66f, 0.55f, .8f);
            // Pinned to the top-right corner; clicking calls Close directly.
            close.gameObject.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(Close);
            close.rectTransform.pivot = new Vector2(1, 1); close.rectTransform.anchorMin = close.rectTransform.anchorMax = new Vector2(1, 1);
            close.rectTransform.anchoredPosition = new Vector2(-8f, -6f); close.rectTransform.sizeDelta = new Vector2(28f, 28f);

            RectTransform body0 = GemBoardPanel.Rect("Rows", root, 0f, 0f, 10, 10);
            Rule(root, 20f, 66f, W - 40f);
            Rule(root, 20f, 100f, W - 40f);
            body0.anchorMin = Vector2.zero; body0.anchorMax = Vector2.one; body0.pivot = new Vector2(0, 1);
            // The body fills the card below the header, 105 from the top, with margins of 20 left,
            // 10 right and 12 below.
            body0.offsetMin = new Vector2(20f, 12f); body0.offsetMax = new Vector2(-10f, -105f);
            RectTransform rail = GemBoardLook.Child("Scroll rail", body0);
            Scrollbar bar = rail.gameObject.AddComponent<Scrollbar>();
            rail.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.09f, 0.08f, .3f);
            Image thumb = UiKit.Image(rail, "Thumb", UiKit.White, new Color(.59f, .51f, .37f, .75f)); GemBoardLook.Stretch(thumb.rectTransform, 0);
            thumb.raycastTarget = true; bar.handleRect = thumb.rectTransform; bar.targetGraphic = thumb; bar.direction = Scrollbar.Direction.BottomToTop; bar.transition = Selectable.Transition.None;
            viewport = GemBoardPanel.Rect("Viewport", body0, 0f, 0f, 10, 10);
            viewport.anchorMin = Vector2.zero; viewport.anchorMax = Vector2.one; viewport.pivot = new Vector2(0, 1);
            // Stops 12 short of the right edge, leaving room for the 3-wide scroll rail.
            viewport.offsetMin = new Vector2(0f, 2f); viewport.offsetMax = new Vector2(-12f, -2f);
            // RectMask2D clips rows outside the viewport; the nearly invisible image gives drags
            // and the wheel a target between rows.
            viewport.gameObject.AddComponent<RectMask2D>(); viewport.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .005f);
            content = GemBoardPanel.Rect("Content", viewport, 0f, 0f, 10, 10);
            // Anchored to the viewport's top and stretched across it, so only its height varies,
            // and LayoutCard sets that height.
            content.anchorMin = new Vector2(0f, 1f); content.anchorMax = new Vector2(1f, 1f); content.pivot = new Vector2(.5f, 1f);
            content.offsetMin = content.offsetMax = Vector2.zero;
            ScrollRect scroll = body0.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false; scroll.vertical = true; scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.viewport = viewport; scroll.content = content; scroll.verticalScrollbar = bar; scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            UiKit.Wheel(scroll, 110f);
            if (bar) { RectTransform br = (RectTransform)bar.transform; br.anchorMin = new Vector2(1, 0); br.anchorMax = new Vector2(1, 1); br.pivot = new Vector2(1, .5f); br.anchoredPosition = Vector2.zero; br.sizeDelta = new Vector2(3f, 0f); }

            // The icon is 2.8 body sizes square, with name and level 4 to its right: at bodySize
            // 16 it is 44.8 wide and the text starts at 68.8.
            Put(icon.rectTransform, 20f, 9f, 2.8f * bodySize, 2.8f * bodySize);
            Put(name.rectTransform, 24f + 2.8f * bodySize, 6f, W - 70f - 2.8f * bodySize, 32f);
            Put(level.rectTransform, 24f + 2.8f * bodySize, 34f, W - 60f - 2.8f * bodySize, 29f);
            Put(weaponIcon.rectTransform, 21f, 71f, 24f, 24f);
            Put(weaponLine.rectTransform, 51f, 66f, W - 200f, 34f);
            Put(slotLabel.rectTransform, W - 149f, 68f, 78f, 30f);
            Put(keyLabel.rectTransform, W - 64f, 73f, 40f, 20f);
            var boardSelf = board.GetComponentInParent<Canvas>();
            // Place measures against this root canvas and does nothing without it.
            screenRect = boardSelf ? (RectTransform)boardSelf.rootCanvas.transform : null;
            terms = new TermHost(root);
            root.gameObject.SetActive(false);
        }
        TermHost terms;

        /// <summary>Hosts the glossary articles and the source cards opened from the card's links.</summary>
        sealed class TermHost : IWikiHost
        {
            public TermHost(RectTransform owner) { this.owner = owner; }
            readonly RectTransform owner;
            RectTransform panel, area;
            TextMeshProUGUI title, text;

            /// <summary>
            /// One tip at a time: source keys open the source card; any other key closes the source
            /// card and opens its glossary article, and an unknown key hides both.
            /// </summary>
            public void ShowWikiTip(string key, Vector2 screenPos)
            {
                // a "~src:" key names the sources behind one value, not a glossary term
                if (key != null && key.StartsWith("~src:", StringComparison.Ordinal))
                {
                    // The text after the five-character prefix indexes SkillStatsText.Hovers;
                    // "~src:3" shows entry 3, and unparsable text becomes -1, which hides
                    // everything.
                    ShowSources(int.TryParse(key.Substring(5), out int bind) ? bind : -1, screenPos);
                    return;
                }
                HideSources();
                Wiki.Term term = Wiki.Find(key);
                if (term == null) { HideWikiTip(); return; }
                Canvas canvas = owner ? owner.GetComponentInParent<Canvas>() : null;
                if (!canvas) return;
                RectTransform canvasRect = canvas.rootCanvas.transform as RectTransform;
                if (canvasRect == null) return;
                // The panel lives on the root canvas, so it is rebuilt whenever that canvas
                // changes.
                if (panel == null || area != canvasRect)
                {
                    if (panel != null) UnityEngine.Object.Destroy(panel.gameObject);
                    area = canvasRect;
                    panel = RefinedUI.Plate(canvasRect, "PT_SkillStatsWikiTip", 320f, out title, out text);
                    Foreground(panel, canvas.sortingOrder + 1);
                    // Anchored at the canvas's bottom-left with a top-left pivot, so the panel
                    // hangs down from the point it is moved to.
                    panel.anchorMin = panel.anchorMax = new Vector2(0, 0); panel.pivot = new Vector2(0, 1);
                }
                panel.gameObject.SetActive(true); panel.SetAsLastSibling();
                title.text = term.Shown; text.text = Wiki.Article(term);
                WikiArticleStack.Attach(panel, title, text, area).Open(term);
                RefinedUI.LayoutPlate(panel, title, text, 320f);
                TipSurface.NearPointer(panel, area, screenPos);
                TipSurface.Mark(panel, TipSurface.Readable);
            }

            // a card listing the sources behind one value
            RectTransform srcPanel, srcArea;
            TextMeshProUGUI srcTitle, srcText;
            /// <summary>
            /// Index the source card was last filled for; -1 forces a refill.
            /// </summary>
            int srcShown = -1;
            void ShowSources(int i, Vector2 screenPos)
            {
                if (i < 0 || i >= SkillStatsText.Hovers.Count) { HideWikiTip(); return; }
                Canvas canvas = owner ? owner.GetComponentInParent<Canvas>() : null;
                if (!canvas) return;
                RectTransform canvasRect = canvas.rootCanvas.transform as RectTransform;
                if (canvasRect == null) return;
                if (panel != null && panel.gameObject.activeSelf) HideArticle(); // one card at a time

                if (srcPanel == null || srcArea != canvasRect)
                {
                    if (srcPanel != null) UnityEngine.Object.Destroy(srcPanel.gameObject);
                    srcArea = canvasRect;
                    srcPanel = RefinedUI.Plate(canvasRect, "PT_SkillStatsSources", 300f, out srcTitle, out srcText);
                    Foreground(srcPanel, canvas.sortingOrder + 1);
                    // The plate's own back is replaced by the card frame so both cards look alike;
                    // title and text are moved after the frame layers to draw on top.
                    Transform back = srcPanel.Find("Back"); if (back) back.gameObject.SetActive(false);
                    CardFrame(srcPanel);
                    srcTitle.transform.SetAsLastSibling(); srcText.transform.SetAsLastSibling();
                    CardType(srcTitle, true); CardType(srcText, false);
                    srcPanel.anchorMin = srcPanel.anchorMax = new Vector2(0, 0); srcPanel.pivot = new Vector2(0, 1);
                }
                // Refilled only for a new index or a hidden card, so repeated hovers over one link
                // just reposition it.
                if (srcShown != i || !srcPanel.gameObject.activeSelf)
                {
                    var hover = SkillStatsText.Hovers[i];
                    // Tags are stripped so the title shows as plain text; a null title becomes
                    // empty.
                    srcTitle.text = Regex.Replace(hover.Item1 ?? "", "<[^>]+>", "").Trim();
                    srcText.text = hover.Item2();
                    RefinedUI.LayoutPlate(srcPanel, srcTitle, srcText, 300f);
                    srcShown = i;
                }
                srcPanel.gameObject.SetActive(true); srcPanel.SetAsLastSibling();
                TipSurface.NearPointer(srcPanel, srcArea, screenPos);
                if (srcPanel.GetComponent<TipSurface>() == null) TipSurface.Mark(srcPanel);
            }
            void HideSources()
            {
                if (srcPanel != null) srcPanel.gameObject.SetActive(false);
                // Resetting srcShown makes the next hover of the same link refill.
                srcShown = -1;
            }

            /// <summary>Close the article through its stack when it has one, else hide the panel.</summary>
            void HideArticle()
            {
                if (panel == null) return;
                var stack = panel.GetComponent<WikiArticleStack>();
                if (stack != null) stack.RequestClose(0); else panel.gameObject.SetActive(false);
            }
            public void Dispose() { if (srcPanel) UnityEngine.Object.Destroy(srcPanel.gameObject); if (panel) UnityEngine.Object.Destroy(panel.gameObject); }
            public void HideWikiTip() { HideSources(); HideArticle(); }
        }

        /// <summary>
        /// An own canvas with overridden sorting draws the rect at the given order regardless of
        /// hierarchy; the raycaster lets its buttons and links still receive clicks.
        /// </summary>
        static void Foreground(RectTransform rect, int order)
        {
            Canvas c = rect.gameObject.AddComponent<Canvas>();
            c.overrideSorting = true; c.sortingOrder = order;
            rect.gameObject.AddComponent<GraphicRaycaster>();
        }
        /// <summary>
        /// Places from the parent's top-left with y growing downward: Put(r, 20, 66, 360, 34) sets
        /// the top-left 20 right and 66 down, 360 by 34.
        /// </summary>
        static void Put(RectTransform r, float x, float y, float w, float h) { r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1); r.anchoredPosition = new Vector2(x, -y); r.sizeDelta = new Vector2(w, h); }
        TMP_Text Label(float size, GemBoardLook.Text kind)
        {
            // Labels hang on the root, not the content, so they stay put while the body scrolls;
            // by default they do not wrap and end in an ellipsis.
            TextMeshProUGUI f = UiKit.TextOn(GemBoardPanel.Rect("Label", root, 0f, 0f, 10, 10).gameObject, GemBoardLook.FontOf(gui, kind, font));
            GemBoardLook.Style(f, gui, kind); CardType(f, kind == GemBoardLook.Text.Name); f.color = Cream;
            f.fontStyle = FontStyles.Normal; f.fontSize = size; f.raycastTarget = false; f.textWrappingMode = TextWrappingModes.NoWrap; f.overflowMode = TextOverflowModes.Ellipsis;
            return f;
        }

        /// <summary>
        /// Puts the card beside the board in board space, at the inventory's scale, shrunk to fit
        /// its side and the screen, and with height capped at the screen's.
        /// </summary>
        void Place()
        {
            if (!screenRect) return;
            Vector3 screenBL = board.InverseTransformPoint(screenRect.TransformPoint(screenRect.rect.min));
            Vector3 screenTR = board.InverseTransformPoint(screenRect.TransformPoint(screenRect.rect.max));
            // 1.8% of the screen height: 18 on a screen 1000 board units tall.
            float margin = (screenTR.y - screenBL.y) * 0.018f;

            // Whichever side of the board has the room, with the screen as the only wall; only with
            // neither side clear does the card overlap the board.
            float gap = screenTR.x - screenBL.x - 2f * margin;
            float wishLeft = board.rect.xMin - screenBL.x - margin, wishRight = screenTR.x - board.rect.xMax - margin;
            Transform scaleArea = inventoryCanvas ? inventoryCanvas.transform : screenRect;
            // Length in board units of one prefab-scaled unit of the inventory canvas, so the card
            // matches the inventory's text scale.
            float size = board.InverseTransformVector(scaleArea.TransformVector(Vector3.right * prefabScale)).magnitude;
            // Right if it fits the card plus the 6 gap, or has more room than the left. With 300
            // on the right, 500 on the left and a 440 card at size 1, the left wins.
            bool putRight = wishRight >= W * size + 6f || wishRight > wishLeft;
            float room = (putRight ? wishRight : wishLeft) - 6f;
            // Shrinks only when the side holds at least 72% of the card, and overlaps otherwise.
            // Room 400 for a 440 card at size 1 gives 0.909; room 300 leaves the size at 1.
            if (room > W * size * .72f) size = Mathf.Min(size, room / W);
            size = Mathf.Min(size, gap / W); // the screen is the only wall
            // a card taller than the screen keeps the screen's height; the rest scrolls
            float height = Mathf.Min(Mathf.Max(content.sizeDelta.y + 121f, 160f), (screenTR.y - screenBL.y - 2f * margin) / size);
            float targetX = putRight ? board.rect.xMax + 6f : board.rect.xMin - W * size - 6f;
            // The clamp keeps the card inside the screen even when its side is too narrow, which
            // is how it comes to overlap the board.
            targetX = Mathf.Clamp(targetX, screenBL.x + margin, screenTR.x - margin - W * size);
            // The top lines up with the board's top, moved down to respect the top margin and up
            // when the bottom would pass the lower margin.
            float targetY = Mathf.Clamp(board.rect.yMax, screenBL.y + margin + height * size, screenTR.y - margin);
            var wantSize = new Vector2(W, height);
            var wantPos = new Vector2(targetX - board.rect.xMin, targetY - board.rect.yMax);
            // Written only on change, as Place runs on every Tick.
            if (!Mathf.Approximately(root.localScale.x, size)) root.localScale = Vector3.one * size;
            if (root.sizeDelta != wantSize) root.sizeDelta = wantSize;
            if (root.anchoredPosition != wantPos) root.anchoredPosition = wantPos;
        }

        /// <summary>
        /// LayoutCard recognises headers by this exact prefix and compares sections by equality, so
        /// headers must be built here.
        /// </summary>
        static string Header(string text) => "<color=#E8C06A><b>" + text + "</b></color>";

        bool detailsOpen;

        /// <summary>
        /// Assigns only changed text, sparing labels that repeat between fills.
        /// </summary>
        void Sync(TMP_Text t, string s) { if (t.text != s) t.text = s; }

        public void Tick(Player p)
        {
            if (!Open || p == null) return;
            Place();
            ItemDrop.ItemData w = SkillButtons.ItemOfSet(p, Set); // the weapon THIS row's skills wear
            SkillButtons.Bind? bind = SkillButtons.AtSet(Set, Index);
            // An unbound button still shows the weapon's own attack, but only at index 0 or 1 and
            // only when the row holds a weapon.
            if (bind == null && (w == null || !w.IsWeapon() || Index > 1)) { Close(); return; }
            // Joins progress and gem counters, the row weapon's identity, quality and durability
            // rounded to a whole number, the hand weapon, the bind's Iid and SkillButtons.Binds.
            // Any change refills, but wear that leaves the rounded durability unchanged does not.
            string keyBy = Progress.RecomputeCount + "|" + GemPlayer.Changes + "|" +
                (w != null ? w.GetHashCode() + ":" + w.m_quality + ":" + w.m_durability.ToString("0") : "-") + "|" +
                (((Humanoid)p).GetCurrentWeapon()?.GetHashCode() ?? 0) + "|" + (bind?.Iid) + "|" + SkillButtons.Binds;
            if (keyBy == sig) return;
            sig = keyBy;
            Fill(p, w, bind);
        }

        void Fill(Player p, ItemDrop.ItemData w, SkillButtons.Bind? bind)
        {
            Fills++;
            // In use means held or in the active set; otherwise the strip notes that the figures
            // are counted as if held.
            bool using_ = w != null && (((Humanoid)p).GetCurrentWeapon() == w || SkillButtons.ActiveSet(p) == Set);
            // Rows are zero-based, so Set 0 shows as slot 1.
            Sync(slotLabel, string.Format(L.Id("gem.stats.slot-short", "Slot {0}"), Set + 1)); // the hotbar's number
            Sync(keyLabel, SkillButtons.ButtonName(Index));
            string weapon = w != null ? Localization.instance.Localize(w.m_shared.m_name) + (using_ ? "" : "\n<size=68%><color=#B5A993>" + L.Id("gem.stats.as-if", "counted as if in your hands") + "</color></size>") : "<color=#ff6a5a>" + L.Id("gem.stats.no-weapon", "no weapon") + "</color>";
            weaponIcon.sprite = w?.GetIcon(); weaponIcon.enabled = weaponIcon.sprite;
            // Spells tint the wash blue; everything else, unbound buttons included, gets
            // red-brown.
            wash.color = (bind?.Gem?.IsCastSpell == true) ? new Color(0.29f, 0.42f, 0.51f, 0.18f) : new Color(0.39f, 0.24f, 0.22f, 0.17f);
            Sync(weaponLine, weapon);

            // The values are read in the bind's OWN weapon, lens on - never hardcoded to the right.
            bool lens = w != null && SkillLens.Enter(p, w);
            string value;
            try
            {
                value = bind != null ? SkillText(p, w, bind.Value) : SkillStatsText.Attack(p, w, Index == 1);
                if (bind == null)
                {
                    // w is non-null here, since Tick closes an unbound card whose row holds no
                    // weapon.
                    icon.sprite = w.GetIcon(); icon.enabled = icon.sprite;
                    Sync(name, Index == 0 ? L.Id("charsheet.gems.attack", "Default attack") : L.Id("gem.stats.own-alt", "The weapon's second attack"));
                    Sync(level, L.Id("gem.stats.own-action", "No skill on this button: the weapon's own action"));
                    if (value.Length == 0) value = "<color=#9A9080>" + L.Id("gem.stats.no-action", "This weapon has no such attack.") + "</color>";
                }
            }
            finally { if (lens) SkillLens.Leave(); }
            // Leading line breaks are dropped so the first row starts at the top.
            Show(value.TrimStart('\n'));
        }

        /// <summary>A BOUND skill's own words, for its weapon, lens on: the same SkillStatsText.Gem
        /// text. Empty when the skill has no gem definition.</summary>
        string SkillText(Player p, ItemDrop.ItemData w, SkillButtons.Bind bind)
        {
            GemDef def = bind.Gem;
            BoardState board = GemPlayer.State;
            // The gem at this row and index, or null when it is off the board.
            GemInstance gem = SkillButtons.GemAtSet(board, Set, Index, out _);
            icon.sprite = def != null ? GemArt.Cut(def) : null; icon.enabled = icon.sprite;
            Sync(name, def != null ? GemCatalog.Name(def) : bind.Def);
            if (def == null) { Sync(level, ""); return ""; }
            // the CASCADED rank, not the gem's own: a support socketed in a shape that carries
            // another gem behaves at that gem's higher level, and the card owes the player the
            // numbers the action would actually do
            Node at = gem != null ? GemPlayer.Scheme.Nodes.Values.FirstOrDefault(x => x.Gem != null && x.Gem.Iid == gem.Iid) : null;
            // A missing node falls back to the socketed rank, and a missing gem to 1. A gem
            // socketed at 3 on a node of rank 5 reads "Level 5 (3 +2)".
            int socketed = gem?.Rank ?? 1, cast = at?.Rank ?? socketed;
            string pill = def.IsCastSpell ? L.Id("gem.card.kind.spell", "Spell") : GemCatalog.RoleName(def.Role);
            Sync(level, def.Rankless ? pill : pill + "  ·  " + string.Format(System.Globalization.CultureInfo.InvariantCulture, L.Id("charsheet.gems.level", "Level {0}"), cast) +
                (cast != socketed ? "  <color=#9BD36A>(" + socketed + " +" + (cast - socketed) + ")</color>" : ""));
            string note = "";
            // Only the first matching reason is shown, checked in this order: gem missing, empty
            // slot, item not fitting, no node.
            if (gem == null) note = L.Id("gem.button.gone", "Its gem is not on the skill board: the button waits for it");
            else if (w == null) note = string.Format(L.Id("gem.stats.slot-empty2", "Hotbar slot {0} holds no weapon or shield: the numbers are the skill's own"), Set + 1);
            else if (!SkillButtons.Fits(def, p, w)) note = L.Id("gem.button.no-fit3", "This row's item does not fit this skill: the button does the weapon's own action");
            else if (at == null) note = L.Id("gem.stats.asleep", "The skill does not work with this weapon now: the numbers are the skill's own");
            string noteRow = note.Length > 0 ? "<color=#ff6a5a>" + note + "</color>\n" : "";
            if (at != null) return noteRow + SkillStatsText.Gem(p, at, SkillButtons.UsedBy(def, p, w));
            // The tags row goes to the summary and the description rows to the lead text when
            // LayoutCard sorts them.
            return noteRow + "<color=#9A9080>" + L.Id("gem.tags", "Tags") + ":</color> " + GemCatalog.TagWords(GemCatalog.ShownTags(def)) + "\n\n" + Wiki.Mark(GemCatalog.Describe(def, socketed, true));
        }

        void Show(string text)
        {
            // Open tips may point at links the new text no longer has, so they close before the
            // new layout.
            terms.HideWikiTip();
            shown = text;
            LayoutCard();
        }
    }
}
