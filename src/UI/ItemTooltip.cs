/*
 * Replaces the engine's item tooltip text with a card drawn on a Sheet, and manages the state
 * around that card. Render is the entry point: it looks up the item bound to the hovered
 * UITooltip, has Draw build the card body, hides the vanilla text and plate, and restores the
 * vanilla tooltip if drawing fails. CardHeading lays out the title block and sets the sheet's
 * rarity, header colour and top offset, which CardSurface later reads to paint the frame behind
 * everything. Pinning attaches hover sensing to linked terms and icons so they can be looked up,
 * and unpinning removes it. Panel reuses the same build path to draw a standalone card into any
 * parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Loot;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// The item tooltip: the vanilla tooltip text is replaced by a drawn item card.
    /// </summary>
    public static partial class ItemTooltip
    {
        internal static bool Plain;

        /// <summary>
        /// Both stay null until CardFont succeeds; while null, CardType leaves the text's existing
        /// font untouched.
        /// </summary>
        private static TMP_FontAsset cardText;
        private static TMP_FontAsset cardTitle;
        /// <summary>
        /// Set before the first attempt, so fonts are only ever tried once per session, even when
        /// loading throws.
        /// </summary>
        private static bool triedCardFonts;

        /// <summary>
        /// Assigns the title or body card font and its shared material. If CardFont throws on the
        /// first face, the second is never attempted and both fonts stay null.
        /// </summary>
        internal static void CardType(TMP_Text text, bool heading)
        {
            if (!triedCardFonts)
            {
                triedCardFonts = true;
                try
                {
                    cardText = CardFont("Spectral-Regular", UiKit.BodyFont);
                    cardTitle = CardFont("SpectralSC-SemiBold", UiKit.TitleFont);
                }
                catch (Exception raised)
                {
                    Plugin.Log?.LogWarning("Tooltip font: " + raised.Message);
                }
            }
            TMP_FontAsset font = heading ? cardTitle : cardText;
            if (font)
            {
                text.font = font;
                text.fontSharedMaterial = font.material;
            }
        }

        /// <summary>
        /// Copies the embedded font into the cache once, then builds a dynamic SDF font asset from
        /// that file. The folder name is the module version id, so a rebuilt assembly writes into a
        /// fresh folder and never reads a font cached by an older build.
        /// </summary>
        private static TMP_FontAsset CardFont(string faceName, TMP_FontAsset fallback)
        {
            Assembly owner = typeof(ItemTooltip).Assembly;
            string directory = Path.Combine(Paths.CachePath, "PoV", "fonts", owner.ManifestModule.ModuleVersionId.ToString("N"));
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, faceName + ".ttf");
            if (!File.Exists(path))
            {
                // The font is written under a unique staging name and then moved into place, so a
                // reader never opens a half-written file. The finally block deletes the staging
                // copy whenever the move did not happen.
                string staging = path + "." + System.Guid.NewGuid().ToString("N");
                try
                {
                    using (Stream source = owner.GetManifestResourceStream("PassiveTree.cards." + faceName + ".ttf"))
                    using (FileStream destination = File.Create(staging)) source.CopyTo(destination);
                    try { File.Move(staging, path); }
                    // Another writer published the file first; the versioned folder makes it the same file.
                    catch (IOException) when (File.Exists(path)) { }
                }
                finally { if (File.Exists(staging)) File.Delete(staging); }
            }
            TMP_FontAsset asset = TMP_FontAsset.CreateFontAsset(new Font(path), 90, 10,
                UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 1024, 1024, AtlasPopulationMode.Dynamic);
            asset.name = faceName;
            // Glyphs missing from the card face are looked up in the plugin's matching UI font.
            asset.fallbackFontAssetTable = new List<TMP_FontAsset> { fallback };
            // Underlay keeps small type legible.
            asset.material.EnableKeyword("UNDERLAY_ON");
            asset.material.SetColor("_UnderlayColor", new Color(0.035f, 0.025f, 0.018f, 0.36f));
            asset.material.SetFloat("_UnderlayOffsetY", -0.48f);
            asset.material.SetFloat("_UnderlaySoftness", 0.23f);
            return asset;
        }

        /// <summary>
        /// Card art never takes pointer events, so hover sensing on text and icons underneath keeps
        /// working.
        /// </summary>
        private static Image Layer(Sheet s, Sprite art, float x, float y, float w, float h, Color tint, bool sliced)
        {
            Image image = s.Box(x, y, w, h, tint);
            image.sprite = art; image.type = sliced ? Image.Type.Sliced : Image.Type.Simple;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Draws the title block from s.Y downward and leaves s.Y just below the seal for the rows
        /// that follow. Example with F = 10 and W = 300: W is at least 130, so iconSize = 28,
        /// paintedIconRight = 35 and textWidth = 300 - 35 - 4 = 261.
        /// </summary>
        private static void CardHeading(Sheet s, Model m)
        {
            Rarity.Style style = Rarity.Of(m.Rare);
            GemText.GemCard gem = m.GemCard;
            if (gem != null)
            {
                s.GemTint = GemCatalog.Colour(gem.Def);
            }

            // Gems declare their own frame and face; no item rarity wears behind them.
            s.CardRarity = gem == null && !m.NoRarity ? style.Kind : ItemRarity.Common;
            // A gem uses its own icon. Otherwise the item icon is fetched only when the item has
            // at least one icon entry, so items without icons draw no glyph.
            Sprite icon = gem?.Icon ?? (m.Item?.m_shared?.m_icons?.Length > 0 ? m.Item.GetIcon() : null);
            float u = s.F;
            float topMargin = s.Y;
            // Sheets narrower than 13 F get no icon, and the text then starts 0.3 F from the left
            // edge.
            float iconSize = icon && s.W >= 13f * u ? 2.8f * u : 0f;
            if (s.CardRarity == ItemRarity.Unique) topMargin += 0.37f * u;
            float paintedIconRight = iconSize > 0f ? iconSize + 0.7f * u : 0.3f * u;
            float textWidth = s.W - paintedIconRight - 0.4f * u;
            float cursor = topMargin + 0.45f * u;
            TMP_Text title = s.Line(gem?.Title ?? m.Name + m.Plus, 1.23f * u,
                style.Name, TextAlignmentOptions.TopLeft, paintedIconRight, textWidth, cursor);
            CardType(title, true);
            // The plate is at least 1.05 times the font size tall, or taller when the title wraps
            // within textWidth.
            float plateHeight = Mathf.Max(title.fontSize * 1.05f, title.GetPreferredValues(title.text, textWidth, 0).y);
            title.rectTransform.sizeDelta = new Vector2(textWidth, plateHeight); cursor += plateHeight + 0.13f * u;
            string kind = gem?.Kind ?? RarityLabel(m, style);
            if (!string.IsNullOrEmpty(kind))
                cursor += s.Line(Wiki.Mark(kind), 0.85f * u, style.Label,
                    TextAlignmentOptions.TopLeft, paintedIconRight, textWidth, cursor).rectTransform.sizeDelta.y;
            if (!string.IsNullOrEmpty(gem?.Status))
                cursor += s.Line(gem.Status, 0.78f * u, Dim, TextAlignmentOptions.TopLeft,
                    paintedIconRight, textWidth, cursor).rectTransform.sizeDelta.y;
            // The block is as tall as the icon or the text stack, whichever is larger, and the
            // icon is centred vertically within it.
            float heraldicHeight = Mathf.Max(iconSize, cursor - topMargin - 0.45f * u);
            if (iconSize > 0f) s.Glyph(icon, 0.16f * u, topMargin + 0.45f * u + (heraldicHeight - iconSize) / 2f, iconSize, Color.white);
            float heraldicBottom = topMargin + 0.85f * u + heraldicHeight;
            s.HeaderEdge = Color.Lerp(style.Rail, style.Name, 0.65f);
            // A one-pixel rule in the name colour at 0.61 alpha separates the header from the
            // body.
            Image gilded = s.Box(0.25f * u, heraldicBottom, s.W - 0.5f * u, 1f,
                new Color(style.Name.r, style.Name.g, style.Name.b, 0.61f));
            gilded.raycastTarget = false;
            // The seal is 18% of the width, capped at 3.15 F. For W = 300 and F = 10 that is
            // min(54, 31.5) = 31.5, drawn 5.25 tall and centred on the rule.
            float seal = Mathf.Min(s.W * 0.18f, 3.15f * u);
            Layer(s, CardArt.Seal(style.Kind), (s.W - seal) / 2f, heraldicBottom - seal / 12f,
                seal, seal / 6f, style.Name, false);
            s.HeaderBottom = heraldicBottom + 1f;
            s.Y = s.HeaderBottom + 0.55f * u;
        }

        /// <summary>
        /// Paints the card background and frame around everything drawn so far. It needs
        /// HeaderEdge, CardRarity and GemTint from CardHeading, and s.Y at the final content
        /// height. The four layer values extend past the content by the padding on every side and
        /// are passed to Layer as position and size.
        /// </summary>
        private static void CardSurface(Sheet s)
        {
            s.Y += 0.42f * s.F; // breathing above the bottom breadth
            float left = -s.PadX, top = -s.PadY, right = s.W + 2f * s.PadX, bottom = s.Y + 2f * s.PadY;
            Color veneer = s.GemTint.HasValue
                ? Color.Lerp(Color.white, s.GemTint.Value, 0.57f)
                : Color.Lerp(s.HeaderEdge, Color.white, 0.36f);
            // The stock is drawn last but moved to the first sibling, so it sits behind all the
            // content and the other layers.
            Layer(s, CardArt.Stock, left, top, right, bottom, veneer, true).transform.SetAsFirstSibling();
            Layer(s, CardArt.Stone, left, top, right, bottom, Color.white, true).fillCenter = false;
            // Outline only, inset 4.5 on each side, which is why the size shrinks by 9.
            Layer(s, CardArt.Metal, left + 4.5f, top + 4.5f, right - 9f, bottom - 9f,
                Color.Lerp(s.HeaderEdge, new Color(0.85f, 0.76f, 0.62f), 0.16f), true).fillCenter = false;
            // Only Unique and Legendary cards get corner ornaments.
            if (s.CardRarity != ItemRarity.Unique && s.CardRarity != ItemRarity.Legendary) return;
            bool legendary = s.CardRarity == ItemRarity.Legendary;
            float inset = 5.5f, scale = legendary ? Mathf.Min(right * 0.12f, 2.25f * s.F) : Mathf.Min(right * 0.08f, 1.38f * s.F);
            Sprite corner = legendary ? CardArt.EnamelCorner : CardArt.CopperKnot;
            Color tint = legendary ? Color.white : new Color(1f, 0.80f, 0.65f);
            // Bit 0 mirrors the corner horizontally and index 2 and above mirror it vertically.
            // Legendary fills all four corners; Unique runs indexes 0 and 1 only, which are the
            // two top corners.
            for (int index = 0; index < (legendary ? 4 : 2); index++)
            {
                bool mirrorX = (index & 1) != 0, mirrorY = index >= 2;
                RectTransform cornerRect = Layer(s, corner, mirrorX ? left + right - inset : left + inset,
                    mirrorY ? top + bottom - inset : top + inset, scale, scale, tint, false).rectTransform;
                cornerRect.localScale = new Vector3(mirrorX ? -1f : 1f, mirrorY ? -1f : 1f, 1f);
            }
        }

        /// <summary>
        /// Appends one Core row per key/value pair from every registered PropertyRows source, in
        /// registration order. A source that throws is reported and skipped, a null result is
        /// skipped, rows with an empty key are dropped, and a null value becomes an empty string.
        /// </summary>
        private static void PropertyRowsOf(Model m, ItemDrop.ItemData item)
        {
            foreach (Func<ItemDrop.ItemData, IEnumerable<KeyValuePair<string, string>>> source in PropertyRows)
            {
                IEnumerable<KeyValuePair<string, string>> rows = null;
                try { rows = source(item); } catch (Exception raised) { Guard.Report("tooltip property rows", raised); }
                if (rows == null) continue;
                foreach (KeyValuePair<string, string> row in rows)
                {
                    if (string.IsNullOrEmpty(row.Key)) continue;
                    m.Main.Add(new Core
                    {
                        Token = "pov_prop:" + row.Key,
                        Label = Wiki.Mark(row.Key),
                        Value = Wiki.Mark(row.Value ?? ""),
                    });
                }
            }
        }

        /// <summary>The first non-empty contextual hint for the item, or null.</summary>
        public static string UseHintOf(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            // Sources are asked in UseHints order; the first non-empty line wins, and a source
            // that throws is reported and treated as empty.
            foreach (Func<ItemDrop.ItemData, string> hint in UseHints)
            {
                string line = null;
                try { line = hint(item); } catch (Exception raised) { Guard.Report("tooltip use hint", raised); }
                if (!string.IsNullOrEmpty(line)) return line;
            }
            return null;
        }

        // ---- cell->item correlation ---------------------------------------
        private static void SetOwner(UITooltip tooltip, ItemDrop.ItemData item)
        {
            // Creates the Owner entry on first use, then overwrites its Item, so a tooltip is
            // bound to at most one item at a time.
            owners.GetValue(tooltip, _ => new Owner()).Item = item;
        }

        private static ItemDrop.ItemData OwnerOf(UITooltip tooltip)
        {
            // Null for a null tooltip, a tooltip never bound, or one cleared by Unbind.
            return tooltip != null && owners.TryGetValue(tooltip, out Owner owner) ? owner.Item : null;
        }

        /// <summary>Vertical padding as a share of the type size.</summary>
        internal static float FramePadding(float fontSize) => fontSize * 0.42f;

        /// <summary>Repaint the tooltip that is currently shown.</summary>
        public static void RefreshCurrent()
        {
            UITooltip tooltip = UITooltip.m_current;
            // force skips Render's early exit for a pinned card with Alt held, so the card is
            // always redrawn.
            if (tooltip != null && UITooltip.m_tooltip != null) Render(tooltip, true);
        }

        /// <summary>Tie an engine tooltip to the item it describes.</summary>
        internal static void Bind(UITooltip tooltip, ItemDrop.ItemData item)
        {
            if (tooltip == null || item == null) return;
            SetOwner(tooltip, item);
        }

        internal static UITooltip ForItem(GameObject host, ItemDrop.ItemData item)
        {
            // Reuses an existing UITooltip on the host. The inventory cell prefab is preferred;
            // the TooltipPrefabs lookup is used only when no cell prefab exists and the tooltip
            // has none yet.
            if (host == null || item == null) return null;
            UITooltip tooltip = host.GetComponent<UITooltip>() ?? host.AddComponent<UITooltip>();
            GameObject prefab = CellPrefab();
            if (prefab != null) tooltip.m_tooltipPrefab = prefab;          // the client's own font block
            else if (tooltip.m_tooltipPrefab == null) tooltip.m_tooltipPrefab = TooltipPrefabs.Find();

            // The tooltip shows the item's recipe preview.
            item = ItemBaseRolls.RecipePreview(item);
            Bind(tooltip, item);
            // Binding and the vanilla text both use the preview item, so the card and the fallback
            // text describe the same item.
            tooltip.Set(item.m_shared.m_name, item.GetTooltip(), null, Vector2.zero);
            return tooltip;
        }

        private static List<RowBox> rowSink;
        private static GameObject cellPrefab;

        /// <summary>
        /// Draws a standalone card into parent. size is the outer size including padding on both
        /// sides; rect covers the content only, with a top-left pivot, and inset is the offset
        /// between the two.
        /// </summary>
        internal static RectTransform Panel(Transform parent, ItemDrop.ItemData item,
            float font, List<RowBox> rows, out Vector2 size, out Vector2 inset)
        {
            GameObject root = UiKit.Go("PT_ItemPanel", parent);
            RectTransform rect = (RectTransform)root.transform;
            Sheet sheet = new Sheet(root.transform, Wide, font);
            // Rows produced during Show go into the caller's list. The finally block clears the
            // sink even when the build throws, so later tooltips never write into it.
            rowSink = rows;
            try { Show(sheet, Build(item)); }
            finally { rowSink = null; }
            sheet.DrawSurface();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(sheet.W, sheet.Y);
            inset = new Vector2(sheet.PadX, sheet.PadY);
            size = new Vector2(sheet.W + sheet.PadX * 2f, sheet.Y + sheet.PadY * 2f);
            // The panel never takes pointer events, including graphics on inactive children.
            foreach (Graphic graphic in root.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
            return rect;
        }

        /// <summary>The client's own cell tooltip prefab, cached once found.</summary>
        internal static GameObject CellPrefab()
        {
            // Only a found prefab is cached. Before the inventory GUI exists this returns null and
            // searches again on the next call.
            if (cellPrefab != null) return cellPrefab;
            InventoryGui gui = InventoryGui.instance;
            GameObject element = gui != null && gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
            UITooltip prefab = element != null ? element.GetComponentInChildren<UITooltip>(true) : null;
            return cellPrefab = prefab != null ? prefab.m_tooltipPrefab : null;
        }

        internal static ItemDrop.ItemData BoundItem(UITooltip tooltip) => OwnerOf(tooltip);

        internal static void Unbind(UITooltip tooltip)
        {
            // Clears the owner entry's item rather than removing the entry.
            if (tooltip != null) SetOwner(tooltip, null);
        }
        // ---- engine teardown ----------------------------------------------
        /// <summary>Unpin, clear the comparison, remove the card body and hide the tooltip.</summary>
        public static void Forget()
        {
            // Unpinning comes first because it can hide the tooltip itself when a hide was
            // requested while pinned.
            if (pinned) Unpin();
            Compare.Clear();
            GameObject root = UITooltip.m_tooltip;
            if (root != null)
            {
                Transform body = Utils.FindChild(root.transform, BodyName, Utils.IterativeSearchType.DepthFirst);
                if (body != null) UnityEngine.Object.Destroy(body.gameObject);
            }
            UITooltip.HideTooltip();
        }

        // ---- observation ---------------------------------------------------
        internal static bool ForceAlt;
        /// <summary>
        /// Thread-static, so the flag only affects the thread that sets it.
        /// </summary>
        [ThreadStatic] private static bool allShown;
        private static bool detailed;
        private static bool pinned;

        internal static bool AltHeld => ForceAlt || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        internal static bool Details => AltHeld || allShown || probeDetails;
        private static bool Equipment(ItemDrop.ItemData item)
        {
            // Listed gear types count as equipment only when they cannot stack. Any item for which
            // Jewels.Is holds counts, whatever its type.
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Chest: case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Legs: case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return item.m_shared.m_maxStackSize <= 1 || Jewels.Is(item);
                default:
                    return Jewels.Is(item);
            }
        }

        internal static bool Pinned => pinned;
        /// <summary>
        /// Index 0 is the vanilla layout and index 1 the card layout, matching SelectLayout and
        /// LayoutIndex.
        /// </summary>
        internal static string[] LayoutNames => new[] { L.Id("settings.tooltip-vanilla", "Vanilla"), "PoV 2.0" };

        internal static void SelectLayout(int index)
            => Plugin.ItemTooltipStyle.Value = index == 0 ? ItemTooltip.Layout.Vanilla : ItemTooltip.Layout.PoV2;

        internal static int LayoutIndex => Wanted ? 1 : 0;

        /// <summary>
        /// False until the config entry exists, so the vanilla tooltip shows before configuration
        /// is bound.
        /// </summary>
        internal static bool Wanted => Plugin.ItemTooltipStyle != null && Plugin.ItemTooltipStyle.Value != ItemTooltip.Layout.Vanilla;

        internal static bool CardsV2 => Wanted;

        /// <summary>
        /// True only while the card layout is active, Alt is held, identification is not armed, and
        /// both the tooltip and the card sheet exist and are shown.
        /// </summary>
        private static bool Holding() => Wanted && AltHeld && !Identify.Armed && UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeSelf && sheetGo != null;

        private static bool OverTooltip()
        {
            var root = UITooltip.m_tooltip;
            if (root == null || !root.activeSelf || root.transform.childCount == 0) return false;
            // Only the tooltip's first child is tested against the pointer.
            var side = root.transform.GetChild(0) as RectTransform;
            return side != null && RectTransformUtility.RectangleContainsScreenPoint(side, ZInput.pointerPosition);
        }

        // ---- pin + hover sensing ------------------------------------------
        private static void Pin()
        {
            pinned = true;
            // A hide requested earlier is dropped so it does not fire when this pin ends.
            hideAsked = false;
            Attach();
        }

        /// <summary>
        /// Adds hover sensing to the current card's linked terms and icons, skipping destroyed
        /// entries. Render calls it again after each redraw because drawing creates new elements.
        /// </summary>
        private static void Attach()
        {
            foreach (var t in linked)
                if (t != null)
                    TermSense.Attach(t, wiki).Underline(false);
            foreach (var g in glyphs)
                if (g.Key != null) IconSense.Attach(g.Key, g.Value, wiki);
        }

        private static void Unpin()
        {
            pinned = false;
            wiki.HideWikiTip();
            // A hide that was deferred while pinned is carried out now.
            if (hideAsked) { hideAsked = false; UITooltip.HideTooltip(); }
            foreach (var t in linked)
            {
                if (t == null) continue;
                var sense = t.GetComponent<TermSense>();
                if (sense != null) UnityEngine.Object.Destroy(sense);
                // Runs backwards so destroying an underline does not shift the indexes still to be
                // visited.
                for (int i = t.transform.childCount - 1; i >= 0; i--)
                {
                    var child = t.transform.GetChild(i);
                    if (child.name == "Underline") UnityEngine.Object.Destroy(child.gameObject);
                }
                t.raycastTarget = false;
            }
            foreach (var g in glyphs) if (g.Key != null)
            {
                var sense = g.Key.GetComponent<IconSense>();
                if (sense != null) UnityEngine.Object.Destroy(sense);
                g.Key.raycastTarget = false;
            }
        }

        // ---- panel construction -------------------------------------------
        internal const float NaturalWidth = 400f;
        private const float Wide = 400f;           // card width used by Panel

        private static UnityEngine.Color Hex(string h)
        {
            // The parse result is ignored, so an unparsable string returns whatever the out value
            // holds.
            UnityEngine.ColorUtility.TryParseHtmlString(h, out UnityEngine.Color c);
            return c;
        }

        /// <summary>Hide the given plate and give the previously hidden one its alpha back.</summary>
        private static void SetHiddenPlate(Image plate)
        {
            // Repeating the same plate is a no-op; otherwise plateAlpha would be overwritten with
            // the zero alpha already applied.
            if (hiddenPlate == plate) return;
            // Only one plate is hidden at a time: the previous plate gets its saved alpha back
            // before the new plate is cleared. Passing null just restores.
            if (hiddenPlate) { Color c = hiddenPlate.color; c.a = plateAlpha; hiddenPlate.color = c; }
            hiddenPlate = plate;
            if (plate) { Color c = plate.color; plateAlpha = c.a; c.a = 0f; plate.color = c; }
        }

        private static void Render(UITooltip owner, bool force = false)
        {
            GameObject root = UITooltip.m_tooltip;
            if (root == null) return;
            Transform textNode = Utils.FindChild(root.transform, "Text", Utils.IterativeSearchType.DepthFirst);
            if (textNode == null) return;
            TMP_Text text = textNode.GetComponent<TMP_Text>();
            if (text == null) return;
            // While a pinned card is held open with Alt, only the vanilla text is cleared, and
            // only when the card body exists, so the pinned card is not rebuilt under the pointer.
            if (pinned && AltHeld && !force)
            {
                if (!string.IsNullOrEmpty(text.text) && Utils.FindChild(root.transform, BodyName, Utils.IterativeSearchType.DepthFirst) != null)
                    text.text = "";
                return;
            }
            ItemDrop.ItemData item;
            // Vanilla layout or an unbound tooltip: restore the plate and remove any card body so
            // the engine's own tooltip shows.
            if (!Wanted || (item = OwnerOf(owner)) == null)
            {
                SetHiddenPlate(null);
                Transform stale = Utils.FindChild(root.transform, BodyName, Utils.IterativeSearchType.DepthFirst);
                if (stale != null) UnityEngine.Object.Destroy(stale.gameObject);
                return;
            }
            // Saved so the vanilla text can be put back if Draw clears it and then throws.
            string vanilla = text.text;
            try
            {
                Draw(root, text, item);
                if (pinned) Attach();
                // Schedules two settle passes from this frame for this tooltip, unless a settle is
                // already under way.
                if (!settling)
                {
                    settleOwner = owner;
                    settlePasses = 2;
                    settleFrame = Time.frameCount;
                }
            }
            catch (Exception raised)
            {
                Plugin.Log?.LogWarning("item tooltip: " + raised.Message + "\n" + raised.StackTrace);
                SetHiddenPlate(null);
                Transform body = Utils.FindChild(root.transform, BodyName, Utils.IterativeSearchType.DepthFirst);
                if (body != null) UnityEngine.Object.Destroy(body.gameObject);
                // The text is restored only when it had content before and Draw left it empty. The
                // LayoutElement on the text is removed as part of the same recovery.
                if (!string.IsNullOrEmpty(vanilla) && string.IsNullOrEmpty(text.text)) text.text = vanilla;
                LayoutElement layout = text.GetComponent<LayoutElement>();
                if (layout != null) UnityEngine.Object.Destroy(layout);
                // Draw hides the game's title line for the card; the plain tooltip needs it back.
                Transform topic = Utils.FindChild(root.transform, "Topic");
                if (topic != null && !topic.gameObject.activeSelf) topic.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Clears text that the engine writes back into the vanilla field, but only while a card
        /// body is present.
        /// </summary>
        private static void KeepVanillaClear()
        {
            GameObject root = UITooltip.m_tooltip;
            if (root == null || !root.activeSelf) return;
            if (Utils.FindChild(root.transform, BodyName, Utils.IterativeSearchType.DepthFirst) == null) return;
            TMP_Text text = Utils.FindChild(root.transform, "Text", Utils.IterativeSearchType.DepthFirst)?.GetComponent<TMP_Text>();
            if (text != null && !string.IsNullOrEmpty(text.text)) text.text = "";
        }

        private const string BodyName = "PT_ItemBody";
        public const string SocketBoostKey = "pt.view.socket-boost";
        /// <summary>
        /// Owner, remaining pass count and starting frame of the pending settle that Render
        /// schedules after drawing.
        /// </summary>
        private static UITooltip settleOwner;
        private static int settlePasses;
        private static bool settling;
        private static GameObject sheetGo;
        private static bool hideAsked;
        /// <summary>
        /// The one plate currently made transparent by SetHiddenPlate, and its alpha before hiding.
        /// </summary>
        private static Image hiddenPlate;
        private static float plateAlpha;

        // ---- wiring ---------------------------------------------------------
        private static bool dumped;

        // ---- probes -----------------------------------------------------------
        [ThreadStatic] private static bool probeDetails;

        private static ItemDrop.ItemData tipItem;
        private static ItemDrop.ItemData wornItem;
        private static float wornAt;
        private static StatSet wornSet;

        private static string lastTypeKey;
        private const string SigilKey = "pt.sigil:";
        private const string SocketKeyOf = "pt.socket:";
        /// <summary>
        /// An item together with four integers, kept as one tuple so the whole set can be compared
        /// at once.
        /// </summary>
        private static (ItemDrop.ItemData item, int a, int b, int c, int d) heldSig;
        internal const string MarkHex = "#D8C3A0";
    }
}
