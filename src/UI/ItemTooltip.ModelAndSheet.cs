/*
 * Builds and places the item tooltip's comparison cards and keeps the plain data records those
 * cards are filled from. GearHint counts, per player, how many times the Shift and Alt keys were
 * pressed over an equipment tooltip, and stores the counts in the player's custom data.
 * Compare.Tick runs each frame: it finds the equipped items that match the hovered one and
 * rebuilds one card per item only when that set changes. Compare.Place then moves the cards
 * beside, above or below the main panel so they stay on screen. Sheet lays out a card from the top
 * down, using a running Y cursor that callers advance.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public static partial class ItemTooltip
    {
        private sealed partial class Desc
        {
            /// <summary>
            /// Stores the token; icon, wiki and short name are optional and stay null when left
            /// out.
            /// </summary>
            public Desc(string token, string icon = null, string wiki = null, string shortName = null)
            {
                Token = token;
                Icon = icon;
                Wiki = wiki;
                Short = shortName;
            }
        }

        /// <summary>
        /// One labelled value with an optional second value; Weight starts at 1 and Own starts
        /// true, while every other flag starts false.
        /// </summary>
        private sealed class Core
        {
            public string Token;
            public string Label;
            public string Value;
            public string Second;
            public bool Timed;
            public bool SecondBad;
            public bool Master;
            public float Weight = 1f;
            public bool Own = true;
        }

        /// <summary>
        /// One row of a Section: token, label, value and the colour it is drawn in.
        /// </summary>
        private sealed class Row
        {
            public string Token;
            public string Label;
            public string Value;
            public Color Tone;
            public Row(string token, string label, string value, Color tone)
            {
                Token = token;
                Label = label;
                Value = value;
                Tone = tone;
            }
        }

        /// <summary>
        /// The Rows list is readonly, so its reference never changes; callers only add to it.
        /// </summary>
        private sealed class Section
        {
            public string Title;
            public readonly List<Row> Rows = new List<Row>();
            public bool OneColumn;
        }

        /// <summary>
        /// SealedAge starts at 999 rather than 0; the other flags start false and the sprite and
        /// source start null.
        /// </summary>
        private sealed class Affix
        {
            public string Name;
            public string Effect;
            public string Kind;
            public object Source;
            public Color Tint;
            public Color Accent;
            public bool Glow;
            public bool Modified;
            public bool Warn;
            public bool PlainEffect;
            public bool Mark;
            public bool Enchanted;
            public bool Reflected;
            public Sprite Socket;
            public string SocketKey;
            public bool Sealed;
            public float SealedAge = 999f;
        }

        /// <summary>
        /// Every list is created with the model and is readonly, so builders can add entries
        /// without null checks.
        /// </summary>
        private sealed class Model
        {
            public string Kind;
            public string Weight;
            public string Desc;
            public string Name;
            public string Tags;
            public string Plus;
            public Color LoreTint;
            public string UseHint;
            public bool NoRarity;
            public bool Legacy;
            public bool Reflected;
            public string Inactive;
            public bool Corrupted;
            public string TypeKey;
            public string TypeWord;
            public ItemRarity Rare;
            public Sort Sort;
            public float Durability;
            public float MaxDurability;
            public string Potential;
            public string Total;
            public string Bonus;
            public string Range;
            public bool BonusBad;
            public Core Right;
            public ItemDrop.ItemData Item;
            public Gems.GemText.GemCard GemCard;
            public readonly List<Core> Types = new List<Core>();
            public readonly List<Core> Usage = new List<Core>();
            public readonly List<Core> Main = new List<Core>();
            public readonly List<Core> Facts = new List<Core>();
            public readonly List<Section> Sections = new List<Section>();
            public readonly List<Affix> Implicits = new List<Affix>();
            public readonly List<Affix> Affixes = new List<Affix>();
            public readonly List<Core> Meta = new List<Core>();
            public readonly List<string> Unknown = new List<string>();
        }

        /// <summary>
        /// Reduced, string-only view of a card: name, type word, description, rarity and the
        /// implicit and affix texts.
        /// </summary>
        internal sealed class CardInfo
        {
            public string Name;
            public string TypeWord;
            public string Desc;
            public bool NoRarity;
            public ItemRarity Rare;
            public readonly List<string> Implicits = new List<string>();
            public readonly List<string> Affixes = new List<string>();
        }

        /// <summary>
        /// A text tagged with a block number; Taken starts false.
        /// </summary>
        private sealed class Line
        {
            public string Text;
            public int Block;
            public bool Taken;
            public Line(string text, int block)
            {
                Text = text;
                Block = block;
            }
        }

        /// <summary>
        /// Decides whether the "hold Shift / hold Alt" hint still shows by counting key presses in
        /// Player.m_customData. The counts persist with the player, and the hint stops once both
        /// counts reach Need.
        /// </summary>
        internal static class GearHint
        {
            /// <summary>
            /// The hint keeps showing while either count is below this, e.g. Shift used 12 times
            /// and Alt 4 times still shows it.
            /// </summary>
            private const int Need = 10;
            private const string ShiftKey = "pt.hint.shift";
            private const string AltKey = "pt.hint.alt";
            /// <summary>
            /// Previous-frame key states, shared by every tooltip because they are static, so that
            /// Tick counts only the frame a key goes down.
            /// </summary>
            private static bool shiftWas, altWas;

            /// <summary>
            /// A missing entry or an unparseable value reads as 0, so a damaged entry starts the
            /// count again from zero.
            /// </summary>
            private static int Uses(Player p, string key)
            {
                string v;
                int n;
                return p.m_customData.TryGetValue(key, out v) && int.TryParse(v, out n) ? n : 0;
            }

            /// <summary>
            /// Read-increment-write as a string: a stored "3" becomes "4", and a missing entry
            /// becomes "1".
            /// </summary>
            private static void Used(Player p, string key)
            {
                p.m_customData[key] = (Uses(p, key) + 1).ToString();
            }

            internal static string Text =>
                L.Id("ui.item.gear-hint", "Hold Shift to compare · Hold Alt for details");

            /// <summary>
            /// True only with a local player and an item with shared data that passes Equipment and
            /// is not a Jewels item, and only while at least one counter is below Need.
            /// </summary>
            internal static bool For(ItemDrop.ItemData item)
            {
                Player player = Player.m_localPlayer;
                return player != null && item?.m_shared != null && Equipment(item) && !Jewels.Is(item) &&
                       (Uses(player, ShiftKey) < Need || Uses(player, AltKey) < Need);
            }

            /// <summary>
            /// Call once per frame; a press is recorded only on the frame the key goes down while
            /// an equipment tooltip is open.
            /// </summary>
            internal static void Tick(UITooltip owner)
            {
                bool shift = Compare.ShiftHeld;
                bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                Player player = Player.m_localPlayer;
                var item = OwnerOf(owner);
                var open = UITooltip.m_tooltip;
                if (player != null && item?.m_shared != null && open != null && open.activeSelf &&
                    Equipment(item) && !Jewels.Is(item))
                {
                    // A Shift press counts only when something is worn to compare against, because
                    // Compare shows nothing otherwise; an Alt press always counts.
                    if (shift && !shiftWas && Compare.Worn(player, item).Count > 0) Used(player, ShiftKey);
                    if (alt && !altWas) Used(player, AltKey);
                }

                // Updated even when the tooltip conditions fail, so a key already held before the
                // tooltip opens is not counted when it appears.
                shiftWas = shift;
                altWas = alt;
            }
        }

        /// <summary>
        /// Owns the spawned cards (shown) and their bounds (boxes), kept in the same order so index
        /// i refers to the same card in both. It also keeps the spacing from the last build and a
        /// signature used to skip rebuilds.
        /// </summary>
        internal static class Compare
        {
            private static readonly List<GameObject> shown = new List<GameObject>();
            private static readonly List<Rect> boxes = new List<Rect>();
            private static float spacing;
            private static string signature = "";
            /// <summary>
            /// Lets callers show comparisons without Shift being held.
            /// </summary>
            internal static bool ForceShift;

            internal static bool ShiftHeld =>
                Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            internal static int Count => shown.Count;

            /// <summary>
            /// Destroys the cards, empties both lists together, and resets the signature so the
            /// next Tick rebuilds.
            /// </summary>
            internal static void Clear()
            {
                foreach (var g in shown)
                    if (g != null) UnityEngine.Object.Destroy(g);
                shown.Clear();
                boxes.Clear();
                signature = "";
            }

            /// <summary>
            /// Never contains the hovered item itself or a duplicate, and it is empty when the
            /// player or the item's shared data is null.
            /// </summary>
            internal static List<ItemDrop.ItemData> Worn(Player p, ItemDrop.ItemData item)
            {
                var list = new List<ItemDrop.ItemData>();
                if (p == null || item?.m_shared == null) return list;

                void Add(ItemDrop.ItemData w)
                {
                    if (w != null && w != item && !list.Contains(w)) list.Add(w);
                }

                // The ring check comes before the item-type switch, so ring items are compared
                // against every ring slot whatever their item type.
                if (Gear.State.IsRingItem(item))
                {
                    foreach (var w in Gear.UtilitySlots.Rings(p)) Add(w);
                    return list;
                }

                switch (item.m_shared.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Helmet: Add(p.m_helmetItem); break;
                    case ItemDrop.ItemData.ItemType.Chest: Add(p.m_chestItem); break;
                    case ItemDrop.ItemData.ItemType.Legs: Add(p.m_legItem); break;
                    case ItemDrop.ItemData.ItemType.Shoulder: Add(p.m_shoulderItem); break;
                    case ItemDrop.ItemData.ItemType.Trinket:
                        foreach (var w in Trinkets.Worn(p)) Add(w);
                        break;
                    // Compares against the utility slot plus any extra utility slots holding
                    // non-ring items of the same item type.
                    case ItemDrop.ItemData.ItemType.Utility:
                        Add(p.m_utilityItem);
                        foreach (var w in Gear.UtilitySlots.Worn(p))
                            if (!Gear.State.IsRingItem(w) && w.m_shared.m_itemType == item.m_shared.m_itemType)
                                Add(w);
                        break;
                    // Compares only against a left-hand shield; otherwise it passes null, which
                    // Add ignores.
                    case ItemDrop.ItemData.ItemType.Shield:
                        Add(p.m_leftItem != null && p.m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                            ? p.m_leftItem
                            : null);
                        break;
                    case ItemDrop.ItemData.ItemType.Ammo: Add(p.GetAmmoItem()); break;
                    // Compares against both hands, skipping shields and anything IsWeapon rejects;
                    // for example, a hovered bow with a sword in the right hand and a shield in
                    // the left compares only against the sword.
                    case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    case ItemDrop.ItemData.ItemType.Bow:
                    case ItemDrop.ItemData.ItemType.Torch:
                    {
                        foreach (var w in new[] { p.m_rightItem, p.m_leftItem })
                            if (w != null && w.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield && w.IsWeapon())
                                Add(w);
                        break;
                    }
                }

                return list;
            }

            /// <summary>
            /// Runs each frame: it hides the cards when they are not wanted and builds one card per
            /// worn item only when the signature changes.
            /// </summary>
            internal static void Tick(UITooltip owner)
            {
                var sp = UITooltip.m_tooltip;
                bool want = Wanted && (ShiftHeld || ForceShift) && sp != null && sp.activeSelf && OwnerOf(owner) != null;
                if (!want)
                {
                    if (shown.Count > 0) Clear();
                    return;
                }

                var item = OwnerOf(owner);
                Player player = Player.m_localPlayer;
                List<ItemDrop.ItemData> worn = Worn(player, item);
                // Joins the hovered item's hash, the worn items' hashes in order, and the Details
                // value, such as "123:45,67:False"; the cards are rebuilt when any of these change
                // or when a card was destroyed elsewhere.
                string sig = (item.GetHashCode() + ":" +
                              string.Join(",", worn.ConvertAll(w => w.GetHashCode().ToString()).ToArray())) + ":" +
                             Details.ToString();
                bool intact = shown.TrueForAll(g => g != null);
                if (sig == signature && intact) return;
                Clear();
                // The signature is stored before the early return below, so a hover with nothing
                // worn does not retry on every frame.
                signature = sig;

                // The tooltip's first child is taken as the main panel; cards are parented to it
                // so they move and hide with it.
                var owned = sp.transform.childCount > 0 ? sp.transform.GetChild(0) as RectTransform : null;
                if (owned == null || worn.Count == 0) return;

                var t = Utils.FindChild(sp.transform, "Text")?.GetComponent<TMP_Text>();
                // Uses the Text child's font size, or 16 when that is missing or at most 1; the
                // spacing is 0.8 of the font size, e.g. 16 for a 20 pt font.
                float f = t != null && t.fontSize > 1f ? t.fontSize : 16f;
                float w = 400f;
                float spacing = f * 0.8f;
                Vector3[] corners = new Vector3[4];
                owned.GetWorldCorners(corners);
                var mine = owned.GetComponentInParent<Canvas>();
                float scale = mine != null ? mine.scaleFactor : 1f;
                // Tests in screen units whether all cards fit left of the panel's bottom-left
                // corner: with 2 cards, f=16 and scale 1, x must exceed 832. Place later overrides
                // this first placement.
                bool left = corners[0].x - ((w + f) * scale) * worn.Count > 0f;
                float cursor = 0f;

                foreach (var equipped in worn)
                {
                    var go = UiKit.Go("PT_Compare", owned);
                    // ignoreLayout keeps the panel's layout groups from resizing the panel to
                    // include the card.
                    go.AddComponent<LayoutElement>().ignoreLayout = true;
                    var rt = (RectTransform)go.transform;

                    // Content is filled first and the surface drawn after it; the "Equipped" hint
                    // comes last because Hint places itself below the final Y.
                    var sheet = new Sheet(go.transform, w, f);
                    Show(sheet, Build(equipped));
                    float padX = sheet.PadX;
                    sheet.DrawSurface();
                    sheet.Hint(L.Id("ui.item.equipped", "Equipped"));

                    rt.anchorMin = rt.anchorMax = left ? new Vector2(0f, 1f) : new Vector2(1f, 1f);
                    rt.pivot = new Vector2(0f, 1f);
                    rt.sizeDelta = new Vector2(sheet.W, sheet.Y);
                    int index = shown.Count;
                    float step = sheet.W + padX * 2f + spacing;
                    // This provisional position steps each later card further out by its width,
                    // both paddings and the spacing.
                    rt.anchoredPosition = new Vector2(left ? padX - (index + 1) * step : spacing + padX + index * step,
                        cursor - sheet.PadY);

                    // With raycasts off, the cards cannot catch the pointer away from the tooltip
                    // or the items under it.
                    foreach (var g in go.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;

                    shown.Add(go);
                    // The bounds are taken in the card's own space and include its children, such
                    // as the hint below Y, so Place can offset by xMin and yMax.
                    boxes.Add(LocalBox(rt, rt, false));
                }

                Compare.spacing = spacing;
                // Place recomputes every card's final position using this spacing.
                Compare.Place();
            }

            /// <summary>
            /// Bounding rect, in frame's local space, of root and its active direct RectTransform
            /// children, one level deep; skipCompare leaves the cards out so they don't enlarge the
            /// main panel's bounds.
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
                        var p = frame.InverseTransformPoint(c[i]);
                        x0 = Mathf.Min(x0, p.x); y0 = Mathf.Min(y0, p.y);
                        x1 = Mathf.Max(x1, p.x); y1 = Mathf.Max(y1, p.y);
                    }
                }

                Take(root);
                foreach (Transform ch in root)
                {
                    var r = ch as RectTransform;
                    if (r == null || !ch.gameObject.activeSelf) continue;
                    if (skipCompare && ch.name == "PT_Compare") continue;
                    Take(r);
                }

                return Rect.MinMaxRect(x0, y0, x1, y1);
            }

            /// <summary>
            /// Works in the panel's local space, measured from its top-left corner. It returns
            /// early if any card was destroyed or if the panel is missing or inactive.
            /// </summary>
            internal static void Place()
            {
                if (shown.Count == 0 || !shown.TrueForAll(g => g != null)) return;
                var sp = UITooltip.m_tooltip;
                var panel = sp != null && sp.transform.childCount > 0
                    ? sp.transform.GetChild(0) as RectTransform
                    : null;
                if (panel == null || !sp.activeInHierarchy) return;

                // main is the panel's bounds shifted so that the panel's top-left corner is (0,0),
                // the same frame as the final anchoredPositions.
                var origin = new Vector2(panel.rect.xMin, panel.rect.yMax);
                Rect main = LocalBox(panel, panel, true);
                main.position -= origin;

                var display = panel.GetComponentInParent<Canvas>()?.rootCanvas;
                // Screen-space overlay canvases map to screen without a camera, so null is passed.
                Camera cam = display == null || display.renderMode == RenderMode.ScreenSpaceOverlay
                    ? null
                    : display.worldCamera;
                var pos = new Vector2[shown.Count];

                Vector2 Px(Vector2 local) =>
                    RectTransformUtility.WorldToScreenPoint(cam, panel.TransformPoint(local + origin));

                // d is the screen pixel of the origin and e is pixels per local unit, measured
                // over 100 units, which assumes a scale-only mapping with no rotation; e.g. a
                // canvas scale of 2 gives e=(2,2).
                Vector2 d = Px(Vector2.zero);
                Vector2 e = (Px(new Vector2(100f, 100f)) - d) / 100f;
                // Guards the divisions below against a collapsed or degenerate mapping.
                if (Mathf.Abs(e.x) < 1e-5f || Mathf.Abs(e.y) < 1e-5f) return;
                float sw = Screen.width / e.x, sh = Screen.height / e.y;
                // sw and sh are the screen size in local units and lo is the screen's bottom-left
                // corner; e.g. d=(300,700) and e=(2,2) give lo=(-150,-350), and a 1920 px wide
                // screen gives sw=960.
                var lo = new Vector2(-d.x / e.x, -d.y / e.y);

                // row is the total width of the cards with spacing between them, starting at
                // -spacing so n cards get n-1 gaps; e.g. widths 400 and 380 with spacing 16 give
                // 796.
                float tallest = 0f, row = -spacing;
                foreach (var box in boxes)
                {
                    tallest = Mathf.Max(tallest, box.height);
                    row += box.width + spacing;
                }

                // Turns a wanted top-left point into an anchoredPosition by removing the card's
                // own bounds offset.
                void Put(int i, float x, float top) => pos[i] = new Vector2(x - boxes[i].xMin, top - boxes[i].yMax);
                // Keeps a card of the given height on screen vertically; if it is taller than the
                // screen, the top edge wins because Min is applied last.
                float Lift(float top, float height) => Mathf.Min(Mathf.Max(top, lo.y + height), lo.y + sh);

                bool Beside(bool left)
                {
                    // Fails when the whole row would leave the screen on that side, allowing half
                    // a unit of slack.
                    if (left ? main.xMin - spacing - row < lo.x - .5f : main.xMax + spacing + row > lo.x + sw + .5f)
                        return false;
                    float x = left ? main.xMin - spacing : main.xMax + spacing;
                    float top = Lift(main.yMax, tallest);
                    for (int i = 0; i < pos.Length; i++)
                    {
                        // On the left, the cards are laid right to left, so the first card sits
                        // next to the panel.
                        if (left)
                        {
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

                void Stack(bool below)
                {
                    // The row starts at the panel's left edge, clamped to the screen; when the row
                    // is wider than the screen, Max pins it to the screen's left edge.
                    float x = Mathf.Clamp(main.xMin, lo.x, Mathf.Max(lo.x, lo.x + sw - row));
                    // Below: the cards' top sits a gap under the panel. Above: the top is raised
                    // so the tallest card's bottom clears the panel by the spacing.
                    float top = below ? main.yMin - spacing : main.yMax + spacing + tallest;
                    if (below ? top - tallest < lo.y : top > lo.y + sh) top = Lift(top, tallest);
                    for (int i = 0; i < pos.Length; i++)
                    {
                        Put(i, x, top);
                        x += boxes[i].width + spacing;
                    }
                }

                // A negative side forces left, a positive side forces right, and zero tries left
                // and then right; if none fits, the cards stack below when there is at least as
                // much room below the panel as above it.
                int side = Gear.TooltipBeside.Side(UITooltip.m_current);
                if (!(side < 0 ? Beside(true) : side > 0 ? Beside(false) : Beside(true) || Beside(false)))
                    Stack(main.yMin - lo.y >= lo.y + sh - main.yMax);

                for (int i = 0; i < pos.Length; i++)
                {
                    var rt = (RectTransform)shown[i].transform;
                    // The anchors are reset to the top-left so the positions are read relative to
                    // the panel's top-left, matching origin.
                    rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
                    rt.anchoredPosition = pos[i];
                }
            }
        }

        private sealed partial class Sheet
        {
            /// <summary>
            /// Appends one card's visuals under root; the element methods place an item at a given
            /// y, and callers advance Y themselves.
            /// </summary>
            private readonly Transform root;
            public readonly float W;
            public readonly float F;
            public readonly float ContentInsetX;
            public float Y;
            public float HeaderBottom;
            public Color HeaderEdge;
            public Color FrameGlow;
            private bool has;
            public ItemRarity CardRarity;
            public Color? GemTint;

            public Transform Root => root;
            /// <summary>
            /// Horizontal frame padding plus the content inset; the vertical padding is 0.3 of the
            /// font size.
            /// </summary>
            public float PadX => FramePadding(F) + ContentInsetX;
            public float PadY => F * .3f;

            public Sheet(Transform root, float w, float f)
            {
                this.root = root;
                F = f;
                // With CardsV2 the inset is the smaller of 0.85 font and 5% of width: f=16 and
                // w=400 give 13.6, so W=372.8.
                ContentInsetX = CardsV2 ? Mathf.Min(f * .85f, w * .05f) : 0f;
                W = w - ContentInsetX * 2f;
            }

            /// <summary>
            /// Places wrapped text at (x,-y) from the top-left; its height is at least 1.05×size,
            /// or more if the wrapped text needs it. Text with link tags is registered in linked.
            /// </summary>
            public TextMeshProUGUI Line(string text, float size, Color c, TextAlignmentOptions align, float x, float w, float y)
            {
                var t = UiKit.Text(root, "L", text, size, c, align, false);
                if (CardsV2) CardType(t, false);
                if (text.IndexOf("<link=", StringComparison.Ordinal) >= 0) linked.Add(t);
                t.textWrappingMode = TextWrappingModes.Normal;
                float h = Mathf.Max(size * 1.05f, t.GetPreferredValues(text, w, 0f).y);
                var rt = t.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(x, -y);
                rt.sizeDelta = new Vector2(w, h);
                return t;
            }

            /// <summary>
            /// A single line that shrinks to 72% of size, but never below 10, before showing an
            /// ellipsis; its height is fixed at 1.12×size, e.g. size 12 has a 10 minimum.
            /// </summary>
            public TextMeshProUGUI FitLine(string text, float size, Color c, TextAlignmentOptions align, float x, float w, float y)
            {
                var t = Line(text, size, c, align, x, w, y);
                t.textWrappingMode = TextWrappingModes.NoWrap;
                t.enableAutoSizing = true;
                t.fontSizeMax = size;
                t.fontSizeMin = Mathf.Max(10f, size * .72f);
                t.overflowMode = TextOverflowModes.Ellipsis;
                t.rectTransform.sizeDelta = new Vector2(w, size * 1.12f);
                return t;
            }

            /// <summary>
            /// Returns null when the token has no icon or the sprite is missing; icons that have a
            /// wiki entry are registered in glyphs.
            /// </summary>
            public Image Icon(string token, float x, float y, float size, Color c)
            {
                string f = IconOf(token);
                if (f == null) return null;
                var sp = UiKit.TipIcon(f);
                if (sp == null) return null;
                var img = UiKit.Image(root, "I", sp, c);
                img.preserveAspect = true;
                var rt = img.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(x, -y);
                rt.sizeDelta = new Vector2(size, size);
                string wk = WikiOf(token);
                if (wk != null) glyphs.Add(new KeyValuePair<Image, string>(img, wk));
                return img;
            }

            /// <summary>
            /// Draws the given sprite without raycasts, and returns null for a null sprite.
            /// </summary>
            public Image Glyph(Sprite sp, float x, float y, float size, Color c)
            {
                if (sp == null) return null;
                var img = UiKit.Image(root, "G", sp, c);
                img.preserveAspect = true;
                img.raycastTarget = false;
                var rt = img.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(x, -y);
                rt.sizeDelta = new Vector2(size, size);
                return img;
            }

            /// <summary>
            /// A solid rectangle from the white sprite, tinted c.
            /// </summary>
            public Image Box(float x, float y, float w, float h, Color c)
            {
                var img = UiKit.Image(root, "B", UiKit.White, c);
                img.preserveAspect = false;
                var rt = img.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(x, -y);
                rt.sizeDelta = new Vector2(w, h);
                return img;
            }

            /// <summary>
            /// Returns null when no rarity sprite has that name.
            /// </summary>
            public Image ArtBox(string name, float x, float y, float w, float h, Color c)
            {
                var sp = UiKit.Rarity(name);
                if (sp == null) return null;
                var img = UiKit.Image(root, name, sp, c, Image.Type.Simple);
                img.preserveAspect = false;
                var rt = img.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(x, -y);
                rt.sizeDelta = new Vector2(w, h);
                return img;
            }

            public void Background()
            {
                CardSurface(this);
            }

            public void DrawSurface()
            {
                CardSurface(this);
            }

            /// <summary>
            /// Adds a text strip below the current Y, after a gap of 0.55 F plus padding, with a
            /// backing box widened by PadX on each side to reach the frame's edges. Y is not
            /// advanced.
            /// </summary>
            public void Hint(string text)
            {
                float visualMargin = PadX;
                float padding = PadY;
                float gap = F * .55f;
                float top = Y + padding + gap;
                var line = UiKit.Text(root, "PT_UseHintText", text, F * .82f,
                    new Color(.83f, .80f, .72f, 1f), TextAlignmentOptions.Top, false);
                line.textWrappingMode = TextWrappingModes.Normal;
                float h = Mathf.Max(F, line.GetPreferredValues(text, W, 0f).y);
                var rt = line.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(0f, -(top + padding));
                rt.sizeDelta = new Vector2(W, h);

                var fill = UiKit.Rarity("tooltip-body-fill");
                var bg = fill != null ? fill : UiKit.White;
                var box = UiKit.Image(root, "PT_UseHint", bg, new Color(.18f, .16f, .14f, .97f));
                box.preserveAspect = false;
                box.raycastTarget = false;
                var brt = box.rectTransform;
                brt.anchorMin = brt.anchorMax = new Vector2(0f, 1f);
                brt.pivot = new Vector2(0f, 1f);
                brt.anchoredPosition = new Vector2(-visualMargin, -top);
                brt.sizeDelta = new Vector2(W + visualMargin * 2f, h + padding * 2f);
                // Taking the text's sibling index puts the box before the text, so it draws behind
                // it.
                box.transform.SetSiblingIndex(line.transform.GetSiblingIndex());
                var edge = UiKit.Go("PT_UseHintEdge", root);
                UiKit.Rect(edge, new Vector2(0f, 1f), new Vector2(-visualMargin, -top),
                    new Vector2(W + visualMargin * 2f, h + padding * 2f), new Vector2(0f, 1f));
                edge.AddComponent<TooltipRarityFrame>().Configure(RuleC, 0f, F);
            }

            /// <summary>
            /// Draws a divider only when has is set: 0.25 F of space, a 1-unit rule across W, then
            /// 1+0.3 F more; F=20 adds 12 to Y in total.
            /// </summary>
            public void Open()
            {
                if (!has) return;
                Y += F * .25f;
                Box(0f, Y, W, 1f, RuleC);
                Y += 1f + F * .3f;
            }
        }
    }
}
