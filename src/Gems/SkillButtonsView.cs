/*
 * Draws the three skill buttons above each hotbar row, the chooser list that binds a board gem to
 * one of them, the row heads that take a row's item in hand, and a No Entry mark on hotbar-row
 * items that fit none of their row's bound skills. Harmony postfixes on the bag grid and the HUD
 * hotbar call Grid and Bar. Those ask UnfitOf, whose per-item cache is cleared when the bindings,
 * the board or the hands change, and then place or hide a Mark on each slot. Clicks and drops on a
 * ButtonCell go to Put, Choose or Empty, which close the shared static Picker and then write to
 * SkillButtons. The Picker is shut by its Watch component, by the Escape prefix and on network
 * shutdown. All sprites are drawn in code once and kept in static fields.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Jotunn.Managers;
using PassiveTree.UI;
using TMPro;

namespace PassiveTree.Gems
{
    /// <summary>
    /// The view of skill buttons: the three buttons above each hotbar row, the chooser that puts a skill of the board on one, and the
    /// mark on a bag or hotbar item that does not fit the skills of its row.
    /// </summary>
    internal static class SkillButtonsView
    {
        /// <summary>
        /// Counters that this file only ever increments and never resets. Puts counts skills set by
        /// Choose, Unbinds counts buttons that really held a skill when cleared, and Opens counts
        /// every opening of the chooser.
        /// </summary>
        public static int Puts;
        public static int Unbinds;
        public static int Opens;
        /// <summary>The ring that frames a button, a row head and the chooser.</summary>
        private static Sprite ring;
        /// <summary>
        /// Drawn once by NoEntry and shared by every Mark and every button badge.
        /// </summary>
        private static Sprite noEntry;
        /// <summary>
        /// The weapon and the left-hand item seen when the unfit cache was last cleared. They are
        /// compared by reference, so swapping to another item of the same kind still clears the
        /// cache.
        /// </summary>
        private static ItemDrop.ItemData cacheHand;
        private static ItemDrop.ItemData cacheLeft;

        /// <summary>The skill of the hand, if there is one, else the one being dragged.</summary>
        private static string Carried
        {
            // When a gem is both lifted and being dragged, the lifted one is returned.
            get { return GemHand.Lifted ?? HexView.Dragging; }
        }

        /// <summary>
        /// This does not depend on which button asks, so while a bindable gem is carried every
        /// ButtonCell's frame blinks at once.
        /// </summary>
        public static bool CanTake
        {
            get
            {
                // The carried id is read at the board state, and Bindable is handed whatever Def
                // that lookup yields, null included.
                string iid = Carried;
                return iid != null && SkillButtons.Bindable(GemPlayer.State.At(iid)?.Def);
            }
        }

        // --- what rules -----------------------------------------------------------------------------------------------

        /// <summary>
        /// The skills that can go on a button: the gems on the open cells of the board that can be bound, leaving out the ones
        /// <see cref="GemBoard.Fed"/> reports.
        /// </summary>
        public static List<KeyValuePair<string, GemInstance>> Choices(BoardState st)
        {
            // Entries come out in GemBoard.Cells order, keyed by cell id, so the chooser lists
            // skills in board order.
            var kept = new List<KeyValuePair<string, GemInstance>>();
            foreach (var c in GemBoard.Cells)
            {
                // A closed cell is skipped without its gem being read, even if a gem sits on it.
                GemInstance g = st.IsOpen(c.Id) ? st.At(c.Id) : null;
                if (g?.Def != null && SkillButtons.Bindable(g.Def) && !GemBoard.Fed(st, c, g.Def)) kept.Add(new KeyValuePair<string, GemInstance>(c.Id, g));
            }
            return kept;
        }

        /// <summary>Puts the skill on the button and closes whatever is open. The gem does not move.</summary>
        public static void Choose(int set, int k, GemInstance g)
        {
            // Nothing happens without a local player or a gem definition, so the counter, the
            // sound and the tutorial step only follow a real set.
            Player p = Player.m_localPlayer;
            if (p == null || g?.Def == null) return;
            // The chooser is closed before the binding is written, so a click on one of its rows
            // ends the list in the same call.
            Picker.Close();
            SkillButtons.Set(set, k, g);
            Puts++;
            JewelSfx.Place();
            GemTutorial.Learnt(p, g.Def, set, k);
        }

        /// <summary>
        /// Puts the carried gem on the button. A gem that is not yet on the board is first placed on a free open cell; if that is
        /// refused, nothing is put.
        /// </summary>
        public static void Put(int set, int k)
        {
            // Nothing is put without a player and a bindable carried gem. Only the non-bindable
            // case tells the player why.
            Player p = Player.m_localPlayer;
            if (p == null) return;
            BoardState st = GemPlayer.State;
            string iid = Carried;
            GemInstance g = iid != null ? st.At(iid) : null;
            if (g?.Def == null) return;
            if (!SkillButtons.Bindable(g.Def)) { p.Message(MessageHud.MessageType.Center, L.Id("gem.button.not-skill", "Only an active skill's gem goes on a skill button")); return; }

            // This is read before any placing, so the choice between PlaceAt and Move rests on how
            // the gem was carried when the call began.
            bool hand = GemHand.Lifted != null;
            // For a gem not yet on the board, the first open empty cell in GemBoard.Cells order is
            // used. A lifted gem is set down with GemHand.PlaceAt and a dragged one with
            // GemPlayer.Move. Either returning non-null means the move was refused, and then
            // nothing is bound.
            if (GemBoard.IsHome(iid))
            {
                string free = null;
                foreach (var c in GemBoard.Cells) if (st.IsOpen(c.Id) && st.At(c.Id) == null) { free = c.Id; break; }
                if (free == null) { p.Message(MessageHud.MessageType.Center, L.Id("gem.refuse.no-free", "No free open cell on the board")); return; }
                bool refused = (hand ? GemHand.PlaceAt(free) : GemPlayer.Move(iid, free)) != null;
                if (refused) return;
                // From here the free cell's id is the key the board is read at.
                iid = free;
            }
            else if (hand) GemHand.PlaceAt(iid);

            // The state is read again rather than reusing g, because the placing above may have
            // changed what sits at that id.
            GemInstance held = GemPlayer.State.At(iid);
            if (held == null) return;
            Choose(set, k, held);
        }

        /// <summary>Frees the button. The gem goes nowhere; the key goes back to doing what the weapon does alone.</summary>
        public static void Empty(int set, int k)
        {
            // The chooser closes even when the button was already empty. The counter and the sound
            // only follow a real clear.
            Picker.Close();
            if (SkillButtons.AtSet(set, k) == null) return;
            SkillButtons.Clear(set, k);
            Unbinds++;
            JewelSfx.Lift();
        }

        /// <summary>A ring, white on clear, three pixels wide, sliced so it frames any size.</summary>
        internal static Sprite Ring()
        {
            // The sprite is built on first use and then reused by every frame, row head and
            // chooser.
            if (ring != null) return ring;
            const int d = 32;
            const int th = 3;
            var px = new Color[d * d];
            for (int y = 0; y < d; y++)
                for (int x = 0; x < d; x++)
                {
                    // r is the pixel's distance to the nearest texture edge. With th = 3, x = 2
                    // gives r = 2, which is opaque, and x = 3 gives r = 3, which is clear. That
                    // makes a band three pixels wide around a transparent middle.
                    int r = Mathf.Min(Mathf.Min(x, y), Mathf.Min(d - 1 - x, d - 1 - y));
                    px[y * d + x] = new Color(1f, 1f, 1f, r < th ? 1f : 0f);
                }
            var tex = new Texture2D(d, d, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "pt_button_ring" };
            tex.SetPixels(px);
            // The second argument makes the texture unreadable from script once it is uploaded,
            // and DontDestroyOnLoad keeps it alive across scene loads to match the static cache.
            tex.Apply(false, true);
            Object.DontDestroyOnLoad(tex);
            // The 9-slice border of th + 1 = 4 on every side keeps the 3-pixel band unstretched,
            // so Sliced images keep a thin ring at any size.
            return ring = Sprite.Create(tex, new Rect(0, 0, d, d), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(th + 1, th + 1, th + 1, th + 1));
        }

        /// <summary>A crimson circle cut by a bar, drawn on a row whose weapon the skill's gem does not fit.</summary>
        internal static Sprite NoEntry()
        {
            if (noEntry != null) return noEntry;
            const int d = 48;
            // With d = 48 the radius is 23, one pixel inside the texture edge.
            float r = d / 2f - 1f;
            var px = new Color[d * d];
            for (int y = 0; y < d; y++)
                for (int x = 0; x < d; x++)
                {
                    // Pixel centres are offset by half a pixel so the circle is centred exactly at
                    // (24, 24). Pixel (24, 24) itself gives dx = dy = 0.5.
                    float dx = x + 0.5f - d / 2f, dy = y + 0.5f - d / 2f;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // This is an antialiased edge. Alpha is 1 out to a distance of 22.5 and falls
                    // to 0 by 23.5.
                    float a = Mathf.Clamp01(r - dist + 0.5f);
                    // The bar is white where |dy| < 4.8 and |dx| < 14.4, which is 0.3 of 48. It is
                    // a horizontal stripe about ten pixels tall across the middle.
                    bool bar = Mathf.Abs(dy) < 4.8f && Mathf.Abs(dx) < d * 0.3f;
                    // Beyond a distance of 20, the outer three pixels are a darker red rim and the
                    // inside is brighter red.
                    Color c = bar ? Color.white : (dist > r - 3f ? new Color(0.35f, 0.02f, 0.02f) : new Color(0.86f, 0.1f, 0.08f));
                    px[y * d + x] = new Color(c.r, c.g, c.b, a);
                }
            var tex = new Texture2D(d, d, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "pt_button_noentry" };
            tex.SetPixels(px);
            tex.Apply(false, true);
            Object.DontDestroyOnLoad(tex);
            return noEntry = Sprite.Create(tex, new Rect(0, 0, d, d), new Vector2(0.5f, 0.5f), 100f);
        }

        // --- the view -------------------------------------------------------------------------------------------------

        internal static readonly Color Gold = new Color(1f, 0.84f, 0.42f);

        /// <summary>Whether a bag item can lead a hotbar row.</summary>
        private static bool Weapon(ItemDrop.ItemData it)
        {
            // This is also the test that decides whether an item can have unfit skills at all, as
            // UnfitOf shows.
            return SkillButtons.RowItem(it);
        }

        /// <summary>Which skill buttons an item fits badly, cached per item for at most a second, or until the buttons, the board or the hands change.</summary>
        private static readonly List<KeyValuePair<int, GemDef>> none = new List<KeyValuePair<int, GemDef>>();
        /// <summary>
        /// Keyed by the item's reference. The shared empty list above is returned for every item
        /// with nothing to mark, so callers only read it. The starting values of -1 and -10 make
        /// the first call always clear the cache.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, List<KeyValuePair<int, GemDef>>> unfitCache = new Dictionary<ItemDrop.ItemData, List<KeyValuePair<int, GemDef>>>();
        private static int cacheRevision = -1;
        private static int cacheChanges = -1;
        private static float cacheAt = -10f;

        private static List<KeyValuePair<int, GemDef>> UnfitOf(Player p, ItemDrop.ItemData it)
        {
            // These early returns skip the cache entirely. They apply when the gem system is off,
            // when the item cannot lead a row, and when no button has a binding.
            if (!GemSystem.On || !Weapon(it) || SkillButtons.Bound == 0) return none;
            ItemDrop.ItemData hand = p.GetCurrentWeapon();
            ItemDrop.ItemData left = ((Humanoid)p).m_leftItem;
            // Any change clears the whole cache at once: the bindings' revision, the board's
            // change count, either hand, or more than a second of unscaled time. Unscaled time
            // keeps the one-second expiry running while the game's time scale is zero.
            if (cacheRevision != SkillButtons.Revision || cacheChanges != GemPlayer.Changes || !ReferenceEquals(cacheHand, hand) || !ReferenceEquals(cacheLeft, left) || Time.unscaledTime - cacheAt > 1f)
            {
                unfitCache.Clear();
                cacheRevision = SkillButtons.Revision;
                cacheChanges = GemPlayer.Changes;
                cacheHand = hand;
                cacheLeft = left;
                cacheAt = Time.unscaledTime;
            }
            // Within one cached second, the bag pass and the HUD pass asking about the same item
            // share one computed list.
            if (!unfitCache.TryGetValue(it, out List<KeyValuePair<int, GemDef>> bad)) unfitCache[it] = bad = SkillButtons.Unfit(p, it);
            return bad;
        }

        /// <summary>How many bag items are being marked.</summary>
        public static int Marked;

        private static void Grid(InventoryGrid grid, Player p)
        {
            Inventory inv = grid.GetInventory();
            if (inv == null) return;
            int w = inv.GetWidth();
            // Reset on each bag pass, so it counts only the items marked by the latest pass. The
            // HUD pass does not add to it.
            Marked = 0;
            // Only inventory row 0, the bag's hotbar row, is visited. The column x is both the
            // element's index and the item's slot.
            for (int x = 0; x < w; x++)
            {
                InventoryElement el = grid.GetElement(x, 0, w);
                if (el == null) continue;
                var rt = (RectTransform)el.transform;
                List<KeyValuePair<int, GemDef>> bad = UnfitOf(p, inv.GetItemAt(x, 0));
                // A slot with nothing to mark and no mark yet is left untouched, so no object is
                // made for it. A slot that already has a mark is still shown with the empty list,
                // which hides it.
                if (bad.Count == 0 && rt.Find("PT skill fit") == null) continue;
                Mark m = Mark.On(rt, false);
                m.Fit(rt);
                m.Show(bad);
                if (bad.Count > 0) Marked++;
            }
        }

        /// <summary>The hotbar of the hud; any other hotbar is left alone.</summary>
        private static HotkeyBar mainBar;

        private static void Bar(HotkeyBar bar, Player p)
        {
            // The HUD's bar is found lazily, inactive children included, on the first call after
            // the Hud exists.
            if (mainBar == null && Hud.instance != null) mainBar = Hud.instance.GetComponentInChildren<HotkeyBar>(true);
            if (bar != mainBar || bar?.m_elements == null) return;
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            // The element index i is taken as the inventory column, so element i shows the item at
            // slot (i, 0).
            for (int i = 0; i < bar.m_elements.Count; i++)
            {
                HotkeyBar.ElementData el = bar.m_elements[i];
                if (el?.m_go == null) continue;
                var rt = (RectTransform)el.m_go.transform;
                List<KeyValuePair<int, GemDef>> bad = UnfitOf(p, inv.GetItemAt(i, 0));
                if (bad.Count == 0 && rt.Find("PT skill fit") == null) continue;
                Mark m = Mark.On(rt, true);
                m.Fit(rt);
                m.Show(bad);
            }
        }

        /// <summary>A No Entry sign on the corner of a row that has a skill on one of its buttons but an item that does not fit one.</summary>
        internal sealed class Mark : MonoBehaviour
        {
            private RectTransform rt;
            private Image img;
            private UITooltip tip;
            private string tipKey;
            private float side;
            private bool hud;

            public bool Shown => gameObject.activeSelf;

            /// <summary>
            /// The child's name is the same one Grid and Bar look for, so one Mark per slot is
            /// reused rather than stacked.
            /// </summary>
            public static Mark On(RectTransform host, bool hud)
            {
                Transform existing = host.Find("PT skill fit");
                var m = existing != null ? existing.GetComponent<Mark>() : null;
                if (m != null) return m;
                m = UiKit.Go("PT skill fit", host).AddComponent<Mark>();
                // On the HUD the mark neither catches the pointer nor carries a tooltip. In the
                // bag it does both.
                m.hud = hud;
                m.Build();
                return m;
            }

            private void Build()
            {
                rt = (RectTransform)transform;
                img = gameObject.AddComponent<Image>();
                img.sprite = NoEntry();
                img.color = Color.white;
                img.raycastTarget = !hud;
                if (!hud) tip = gameObject.AddComponent<UITooltip>();
                // A new mark starts hidden, and Show turns it on.
                gameObject.SetActive(false);
            }

            /// <summary>Sizes it to the host, and changes nothing when nothing did.</summary>
            public void Fit(RectTransform host)
            {
                Rect r = host.rect;
                // The side is 30% of the slot's shorter edge, clamped to 12 to 28 and rounded. A
                // 70 by 70 slot gives 21, and a 100 wide slot gives 30, clamped to 28. The side
                // field starts at 0, so the first call always lays it out.
                float x = Mathf.Round(Mathf.Clamp(Mathf.Min(r.width, r.height) * 0.3f, 12f, 28f));
                if (Mathf.Abs(x - side) < 0.5f) return;
                side = x;
                // Anchored and pivoted at the slot's bottom-left corner, two pixels in.
                rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
                rt.anchoredPosition = new Vector2(2f, 2f);
                rt.sizeDelta = new Vector2(x, x);
            }

            public void Show(List<KeyValuePair<int, GemDef>> unfit)
            {
                bool on = unfit != null && unfit.Count > 0;
                if (gameObject.activeSelf != on)
                {
                    gameObject.SetActive(on);
                    // Brought to the front when it is switched on, so it draws above the slot's
                    // icon and other children.
                    if (on) transform.SetAsLastSibling();
                }
                // HUD marks have no tooltip and stop after the visibility change.
                if (!on || tip == null) return;
                // One line per unfit button, as the button's name, a colon, and the gem's name.
                // Comparing the joined text with the last one set skips rebuilding the tooltip
                // when nothing changed.
                string text = string.Join("\n", unfit.Select(x => SkillButtons.ButtonName(x.Key) + ": " + GemCatalog.Name(x.Value)).ToArray());
                if (text == tipKey) return;
                tipKey = text;
                GameObject pf = ItemTooltip.CellPrefab();
                if (pf != null) tip.m_tooltipPrefab = pf;
                tip.Set(L.Id("gem.button.item-no-fit", "This item does not fit these skill buttons"), text);
            }
        }

        /// <summary>One click on a skill button's knob: opens that button's stats window, or closes it if it is the one already open.</summary>
        internal sealed class StatsKnob : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
        {
            private ButtonCell cell;
            private RectTransform rt;
            private Image disc;
            private Image ring;
            private TMP_Text glyph;
            private bool hover;

            public static StatsKnob Make(RectTransform parent, ButtonCell cell, TMP_FontAsset font)
            {
                var go = UiKit.Go("Stats", parent);
                var k = go.AddComponent<StatsKnob>();
                k.cell = cell;
                var rt = k.rt = (RectTransform)go.transform;
                // The anchor is the button's bottom-right corner, and Place offsets from there.
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
                rt.pivot = new Vector2(0.5f, 0.5f);

                k.disc = go.AddComponent<Image>();
                k.disc.sprite = Disc();
                k.disc.color = new Color(0.1f, 0.08f, 0.06f, 0.95f);

                // A gold rim image over the dark disc, stretched to the knob's full size and kept
                // from catching the pointer, so clicks reach the knob itself.
                k.ring = UiKit.Image(rt, "Ring", Disc(rimOnly: true), SkillButtonsView.Gold, Image.Type.Simple);
                UiKit.Stretch(k.ring.gameObject, 0f, 0f, 0f, 0f);
                k.ring.raycastTarget = false;

                k.glyph = UiKit.TextOn(UiKit.Go("Glyph", rt), font);
                UiKit.Stretch(k.glyph.gameObject, 0f, 0f, 0f, 1f);
                k.glyph.text = "i";
                k.glyph.fontStyle = FontStyles.Bold;
                k.glyph.alignment = TextAlignmentOptions.Center;
                k.glyph.raycastTarget = false;
                k.glyph.color = SkillButtonsView.Gold;

                var tip = go.AddComponent<UITooltip>();
                GameObject pf = ItemTooltip.CellPrefab();
                if (pf != null) tip.m_tooltipPrefab = pf;
                tip.Set(L.Id("gem.stats.knob", "Skill stats"), L.Id("gem.stats.knob-tip", "All of this button's numbers with the weapon of its row: base, flat and increased bonuses, linked supports"));
                return k;
            }

            /// <summary>Anchored to the button's bottom-right corner, a little inside it.</summary>
            public void Place(float side)
            {
                rt.sizeDelta = new Vector2(side, side);
                // The centre sits 30% of the side in from the corner on both axes. A side of 16
                // puts the centre 4.8 pixels in, so the knob overhangs the button's edge by 3.2
                // pixels.
                rt.anchoredPosition = new Vector2(-side * 0.3f, side * 0.3f);
                glyph.fontSize = side * 0.78f;
            }

            public void Show(bool on)
            {
                if (gameObject.activeSelf != on) gameObject.SetActive(on);
            }

            /// <summary>True while the window of this button is the one open, whether or not there is its weapon to show it.</summary>
            public bool Lit
            {
                get
                {
                    SkillStatsWindow w = GemBoardPanel.Current?.Stats;
                    // This compares only the window's set and index with this button's, so exactly
                    // one knob is lit while a stats window is open.
                    return w != null && w.Open && w.Set == cell.Set && w.Index == cell.Index;
                }
            }

            private void Update()
            {
                bool lit = Lit;
                // Being lit wins over hover, and hover wins over the idle colour.
                disc.color = lit ? new Color(0.55f, 0.4f, 0.12f, 0.98f) : hover ? new Color(0.25f, 0.19f, 0.1f, 0.98f) : new Color(0.1f, 0.08f, 0.06f, 0.95f);
                glyph.color = lit ? Color.white : SkillButtonsView.Gold;
            }

            public void OnPointerClick(PointerEventData e)
            {
                if (e.button != PointerEventData.InputButton.Left) return;
                Click();
            }

            public void OnPointerEnter(PointerEventData e) { hover = true; }
            public void OnPointerExit(PointerEventData e) { hover = false; }

            internal void Click()
            {
                // This toggles the window on this button's set and index. Without a current panel
                // nothing happens.
                GemBoardPanel.Current?.Stats.Toggle(cell.Set, cell.Index);
            }
        }

        /// <summary>
        /// One of the three buttons above a row: the skill that sits there if there is one, taken off with the right button, its tooltip
        /// ready the next hover.
        /// </summary>
        internal sealed class ButtonCell : MonoBehaviour, IPointerClickHandler, IDropHandler
        {
            public int Index;
            public int Set;

            private RectTransform rt;
            private Image back;
            private Image icon;
            private Image frame;
            private Image badge;
            private TMP_Text caption;
            private UITooltip tip;
            private string tipKey;
            private TMP_FontAsset font;
            private StatsKnob knob;

            public StatsKnob Knob => knob;

            /// <summary>What the button shows right now.</summary>
            public SkillButtons.Look Shown => look;
            private SkillButtons.Look look;

            public RectTransform Rect => rt;
            public bool BadgeShown => badge != null && badge.enabled;

            public static ButtonCell Make(Transform parent, int set, int k, TMP_FontAsset font)
            {
                // The object's name carries the set and index, for example "Skill button 1.2".
                var cell = UiKit.Go("Skill button " + set + "." + k, parent).AddComponent<ButtonCell>();
                cell.Set = set;
                cell.Index = k;
                cell.Build(font);
                return cell;
            }

            private void Build(TMP_FontAsset font)
            {
                this.font = font;
                rt = (RectTransform)transform;
                // Anchored and pivoted at the parent's top-left, which is why Place negates y.
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);

                back = gameObject.AddComponent<Image>();
                back.sprite = UiKit.White;
                back.color = new Color(0.07f, 0.06f, 0.05f, 0.92f);

                icon = UiKit.Image(rt, "Gem", null, Color.white, Image.Type.Simple);
                // The gem icon is inset four pixels, and the sliced ring below is stretched one
                // pixel beyond the button so it frames the edge.
                UiKit.Stretch(icon.gameObject, 4f, 4f, 4f, 4f);
                icon.preserveAspect = true;
                icon.raycastTarget = false;

                frame = UiKit.Image(rt, "Frame", Ring(), SkillButtonsView.Gold, Image.Type.Sliced);
                UiKit.Stretch(frame.gameObject, -1f, -1f, -1f, -1f);
                frame.raycastTarget = false;

                badge = UiKit.Image(rt, "No fit", NoEntry(), Color.white, Image.Type.Simple);
                badge.raycastTarget = false;
                RectTransform br = badge.rectTransform;
                // The badge's centre sits on the button's top-right corner. Place sets its size.
                br.anchorMin = br.anchorMax = new Vector2(1f, 1f);
                br.pivot = new Vector2(0.5f, 0.5f);

                // This first layout puts the caption under the button. Place moves it above the
                // button and changes its size and alignment.
                caption = UiKit.TextOn(UiKit.Go("Caption", rt), font);
                RectTransform cr = caption.rectTransform;
                cr.anchorMin = new Vector2(0.5f, 0f);
                cr.anchorMax = new Vector2(0.5f, 0f);
                cr.pivot = new Vector2(0.5f, 1f);
                caption.fontSize = 12;
                caption.alignment = TextAlignmentOptions.Top;
                caption.raycastTarget = false;
                caption.color = new Color(0.85f, 0.8f, 0.68f);
                caption.textWrappingMode = TextWrappingModes.NoWrap;
                caption.overflowMode = TextOverflowModes.Overflow;

                // The tooltip's text is filled in later by SetTip, on each Show.
                tip = gameObject.AddComponent<UITooltip>();
                knob = StatsKnob.Make(rt, this, font);
            }

            public void Place(float x, float y, float side, float captionW)
            {
                // A side of 44 gives a badge of 18 (17.6 rounded) and a knob of 18 (17.6 clamped
                // and rounded). A side of 30 gives a knob of 12 raised to the 15 minimum.
                rt.anchoredPosition = new Vector2(x, -y);
                rt.sizeDelta = new Vector2(side, side);
                ((RectTransform)badge.transform).sizeDelta = Vector2.one * Mathf.Round(side * 0.4f);
                knob.Place(Mathf.Round(Mathf.Clamp(side * 0.4f, 15f, 20f)));
                RectTransform cr = caption.rectTransform;
                // Anchored to the button's top centre with a bottom pivot, so the caption sits 3
                // pixels above the button. Only the buttons of set 0 show it.
                cr.anchorMin = cr.anchorMax = new Vector2(0.5f, 1f);
                cr.pivot = new Vector2(0.5f, 0f);
                cr.anchoredPosition = new Vector2(0f, 3f);
                cr.sizeDelta = new Vector2(captionW, 16f);
                caption.alignment = TextAlignmentOptions.Bottom;
                caption.fontSize = 13f;
                caption.gameObject.SetActive(Set == 0);
            }

            public void Show(Player p)
            {
                // The look is stored so that Update and SetTip read the same state the colours
                // were chosen from.
                this.look = SkillButtons.LookOf(p, Set, Index);
                SkillButtons.Bind? b = SkillButtons.AtSet(Set, Index);
                GemDef def = b?.Gem;
                Sprite art = def != null ? GemArt.Cut(def) : null;
                if (icon.sprite != art) icon.sprite = art;
                icon.enabled = art != null;
                // The icon's tint and alpha fall with the look: Live is full white, Ready slightly
                // faded, Waiting greyer, NoFit dimmer, and any other look dimmest.
                icon.color = look == SkillButtons.Look.Live ? Color.white :
                    look == SkillButtons.Look.Ready ? new Color(0.9f, 0.9f, 0.9f, 0.85f) :
                    look == SkillButtons.Look.NoFit ? new Color(0.55f, 0.55f, 0.55f, 0.6f) :
                    look == SkillButtons.Look.Waiting ? new Color(0.75f, 0.75f, 0.75f, 0.8f) : new Color(0.45f, 0.45f, 0.45f, 0.35f);
                badge.enabled = look == SkillButtons.Look.NoFit;
                caption.text = SkillButtons.ButtonName(Index);
                // The knob shows for any button with a gem. It also shows for buttons 0 and 1 when
                // their row's item is a weapon, because && binds before ||.
                knob.Show(def != null || Index < 2 && SkillButtons.ItemOfSet(p, Set)?.IsWeapon() == true);
                SetTip(def);
            }

            private void Update()
            {
                //  the frame blinks while the button can take the carried gem or its chooser is open
                float blink = (Mathf.Sin(Time.unscaledTime * 3.6f) + 1f) * 0.5f;
                // blink runs from 0 to 1 with a period of about 1.75 seconds. The frame of a
                // target button pulses between 0.55 and 1 alpha. A button is a target when it can
                // take the carried gem or when its chooser is open.
                bool target = SkillButtonsView.CanTake || SkillButtonsView.Picker.Of(this);
                // A target's blink overrides every look. Of the rest, NoFit gets red, Gone gets
                // grey, Empty and Ready get faint gold, and Live and Waiting fall through to
                // strong gold.
                frame.color = target ? new Color(SkillButtonsView.Gold.r, SkillButtonsView.Gold.g, SkillButtonsView.Gold.b, 0.55f + 0.45f * blink)
                    : look == SkillButtons.Look.NoFit ? new Color(0.85f, 0.25f, 0.2f, 0.9f)
                    : look == SkillButtons.Look.Gone ? new Color(0.35f, 0.33f, 0.3f, 0.8f)
                    : look == SkillButtons.Look.Empty ? new Color(SkillButtonsView.Gold.r, SkillButtonsView.Gold.g, SkillButtonsView.Gold.b, 0.35f)
                    : look == SkillButtons.Look.Ready ? new Color(SkillButtonsView.Gold.r, SkillButtonsView.Gold.g, SkillButtonsView.Gold.b, 0.6f)
                    : new Color(SkillButtonsView.Gold.r, SkillButtonsView.Gold.g, SkillButtonsView.Gold.b, 0.9f);
            }

            private void SetTip(GemDef def)
            {
                // This local string shadows the field of the same name. The switch reads the field
                // through this.look.
                string look;
                switch (this.look)
                {
                    case SkillButtons.Look.Empty: look = L.Id("gem.button.empty-tip2", "No skill: this button does the weapon's own action. Left-click: choose a skill of the board for it (or drag a gem here)."); break;
                    case SkillButtons.Look.Live: look = L.Id("gem.button.live", "This button uses this skill"); break;
                    case SkillButtons.Look.NoFit: look = "<color=#ff6a5a>" + L.Id("gem.button.no-fit3", "This row's item does not fit this skill: the button does the weapon's own action") + "</color>"; break;
                    case SkillButtons.Look.Ready: look = string.Format(L.Id("gem.button.ready", "Works while the weapon of hotbar slot {0} is in your hands"), Set + 1); break;
                    case SkillButtons.Look.Waiting: look = L.Id("gem.button.waiting", "Another skill button uses the same action of this weapon: pressing this button switches to this skill"); break;
                    // Gone and any look without a case of its own get this text.
                    default: look = L.Id("gem.button.gone", "Its gem is not on the skill board: the button waits for it"); break;
                }
                // The requirement line and the click hints are added only when a gem is bound. An
                // empty button's text already explains the left click.
                if (def != null)
                {
                    string req = GemWeapons.RequiresWord(def);
                    if (req.Length > 0) look += "\n<color=#9A9A9A>" + L.Id("gem.prop.requires", "Requires") + ":</color> " + req;
                    look += "\n<color=#c9dca8>" + L.Id("gem.button.lmb-choose", "Left-click: choose another skill") + "</color>";
                    look += "\n<color=#c9dca8>" + L.Id("gem.button.rmb-clear", "Right-click: take the skill off this button") + "</color>";
                }
                string title = def != null ? GemCatalog.Name(def) + " - " + SkillButtons.PlaceName(Set, Index) : SkillButtons.PlaceName(Set, Index);
                string key = title + "|" + look;
                // The title and text are joined into one key, so the tooltip is rebuilt only when
                // either one changes. If it is the tooltip on screen, it is refreshed in place.
                if (key == tipKey) return;
                tipKey = key;
                GameObject pf = ItemTooltip.CellPrefab();
                if (pf != null) tip.m_tooltipPrefab = pf;
                tip.Set(title, look);
                if (UITooltip.m_current == tip) ItemTooltip.RefreshCurrent();
            }

            /// <summary>Left click puts the carried gem or opens the chooser, right click empties the button.</summary>
            public void OnPointerClick(PointerEventData e)
            {
                // A right click always reaches Empty, which closes the chooser even on an empty
                // button.
                if (e.button == PointerEventData.InputButton.Right) { Empty(Set, Index); return; }
                if (e.button != PointerEventData.InputButton.Left) return;
                Click();
            }

            private void Click()
            {
                // Only a lifted gem is put by a click; a dragged gem is put by OnDrop. A lifted
                // gem that cannot be bound goes to Put too, which tells the player why.
                if (GemHand.Lifted != null) { Put(Set, Index); return; }
                // A second click on the button whose chooser is open closes it.
                if (Picker.Of(this)) { Picker.Close(); return; }
                Picker.Open(this, font);
            }

            /// <summary>Dropping a skill gem from the board (or the hand) on a button puts it there.</summary>
            public void OnDrop(PointerEventData e)
            {
                if (HexView.Dragging == null) return;
                // The drag is ended whether or not the gem was taken, so a refused drop does not
                // leave it hanging.
                if (CanTake) Put(Set, Index);
                HexView.EndDrag();
            }

            /// <summary>
            /// Lets other code run the same left-click path without a pointer event.
            /// </summary>
            internal void TestClick() { Click(); }
        }

        /// <summary>
        /// The chooser: every skill of the board, one per line — its icon, name and requirement — listed under the button that was
        /// clicked. Skills the row's item does not fit are dimmed and marked; choosing one of those still works, the button does the
        /// weapon's action for it. Clicking the button again closes it.
        /// </summary>
        internal static class Picker
        {
            /// <summary>
            /// Shared static state: one list box, the button it belongs to, and its rows in display
            /// order, all rebuilt by Open and cleared by Close.
            /// </summary>
            private static RectTransform box;
            private static ButtonCell owner;
            private static readonly List<KeyValuePair<string, RectTransform>> rows = new List<KeyValuePair<string, RectTransform>>();
            private static TMP_FontAsset font;

            /// <summary>
            /// The list's width, the height of one line, and the inner padding, in pixels.
            /// </summary>
            private const float W = 290f;
            private const float H = 40f;
            private const float Pad = 4f;

            public static bool IsOpen => box != null && box.gameObject.activeSelf;
            /// <summary>
            /// Both read -1 while the list is closed or has no owner.
            /// </summary>
            public static int Button => IsOpen && owner != null ? owner.Index : -1;
            public static int Set => IsOpen && owner != null ? owner.Set : -1;
            public static bool Of(ButtonCell c) => IsOpen && owner == c;
            public static RectTransform Box => IsOpen ? box : null;
            /// <summary>The row of one skill in the open list.</summary>
            public static RectTransform RowOf(string iid)
            {
                if (!IsOpen) return null;
                // A linear search over the shown rows. The "No skill" line has the empty string as
                // its id.
                foreach (var r in rows) if (r.Key == iid) return r.Value;
                return null;
            }
            /// <summary>The skills the open list is showing, in order.</summary>
            public static List<string> Shown => rows.Select(r => r.Key).ToList();

            public static void Close()
            {
                // The box is only hidden, not destroyed, so the next Open reuses it under the same
                // parent.
                if (box != null) box.gameObject.SetActive(false);
                owner = null;
                rows.Clear();
            }

            public static void Open(ButtonCell cell, TMP_FontAsset f)
            {
                Player p = Player.m_localPlayer;
                if (p == null || cell == null) return;
                var parent = cell.transform.parent as RectTransform;
                if (parent == null) return;
                // The font is kept across openings, so a later call with a null font still draws
                // text.
                if (f != null) font = f;

                // The box lives beside the buttons under their parent, so it is rebuilt when
                // opened from buttons under a different parent. The Watch component goes on the
                // new box.
                if (box == null || !ReferenceEquals(box.parent, parent))
                {
                    if (box != null) Object.Destroy(box.gameObject);
                    box = GemBoardPanel.Rect("Skill list", parent, 0f, 0f, W, 10f);
                    Image back = box.gameObject.AddComponent<Image>();
                    back.sprite = UiKit.White;
                    back.color = new Color(0.06f, 0.05f, 0.04f, 0.97f);
                    Image frame = UiKit.Image(box, "Frame", Ring(), new Color(SkillButtonsView.Gold.r, SkillButtonsView.Gold.g, SkillButtonsView.Gold.b, 0.8f), Image.Type.Sliced);
                    UiKit.Stretch(frame.gameObject, -1f, -1f, -1f, -1f);
                    frame.raycastTarget = false;
                    box.gameObject.AddComponent<Watch>();
                }

                owner = cell;
                Opens++;
                // Every line and the empty-list text are named with "Row", so they are removed
                // while the frame is kept. Destroy takes effect at the end of the frame, so the
                // new lines are built alongside the old ones until then.
                foreach (Transform child in box)
                    if (child.name.StartsWith("Row", System.StringComparison.Ordinal)) Object.Destroy(child.gameObject);
                rows.Clear();
                BoardState st = GemPlayer.State;
                SkillButtons.Bind? current = SkillButtons.AtSet(cell.Set, cell.Index);
                bool watched = SkillButtons.ActiveSet(p) == cell.Set;         //  the row that rules while the weapon is in the hand
                // For the row in hand no item is passed. For any other row, its own item is
                // passed.
                ItemDrop.ItemData item = watched ? null : SkillButtons.ItemOfSet(p, cell.Set);
                float y = Pad;
                // The line that takes the skill off is offered only when the button holds one.
                if (current != null)
                {
                    Row("", null, L.Id("gem.button.list-none", "No skill"), L.Id("gem.button.list-none-sub", "The weapon's own action"), false, false, y);
                    y += H;
                }
                List<KeyValuePair<string, GemInstance>> list = Choices(st);
                foreach (var kv in list)
                {
                    GemDef def = kv.Value.Def;
                    // && binds before ||. Outside the row in hand, a row with no item counts every
                    // skill as fitting. Otherwise Fits decides, with a null item for the row in
                    // hand.
                    bool fits = !watched && item == null || SkillButtons.Fits(def, p, item);
                    bool on = current != null && current.Value.Iid == kv.Value.Iid;
                    string req = GemWeapons.RequiresWord(def);
                    string[] others = SkillButtons.PlacesOf(kv.Value.Iid)                           //  the other skill buttons it is on
                        .Where(x => x.Key != cell.Set || x.Value != cell.Index)
                        .Select(x => SkillButtons.PlaceName(x.Key, x.Value)).ToArray();
                    // The sub-line becomes the requirement, then " · also on" and the other
                    // places. For example, "Requires X · also on A, B".
                    if (others.Length > 0) req = (req.Length > 0 ? req + " · " : "") + string.Format(L.Id("gem.button.list-also", "also on {0}"), string.Join(", ", others));
                    // The red no-fit notice goes first, so it is the first thing read on a dimmed
                    // line.
                    if (!fits) req = "<color=#ff6a5a>" + L.Id("gem.button.list-no-fit3", "This row's item does not fit it") + "</color>" + (req.Length > 0 ? " · " + req : "");
                    Row(kv.Value.Iid, GemArt.Cut(def), GemCatalog.Name(def), req, on, !fits, y);
                    y += H;
                }
                if (list.Count == 0)
                {
                    Text(box, L.Id("gem.button.list-empty", "No active skill on the board: put an attack, a spell or a movement gem on it"), Pad + 6f, y, W - 20f, H + 20f, 14f, new Color(0.75f, 0.7f, 0.6f)).gameObject.name = "Row empty";
                    y += H + 20f;
                }

                // The height is everything laid out plus four pixels. With a "No skill" line and
                // two skills, y = 4 + 3 × 40 = 124, so the box is 128 pixels tall.
                float h = y + 4f;
                float width = parent.rect.width;
                Vector2 at = cell.Rect.anchoredPosition;
                float side = cell.Rect.sizeDelta.x;
                // The box is centred under the button and then kept 4 pixels inside the parent. A
                // button at x = 100 with side 40 gives 100 + 20 - 145 = -25, clamped to 4. Max
                // keeps the upper bound at 4 or more when the parent is narrower than the box.
                float x = Mathf.Clamp(at.x + side / 2f - W / 2f, 4f, Mathf.Max(4f, width - W - 4f));
                // Its anchored y is the button's own, lowered by the button's side plus 20 pixels.
                box.anchoredPosition = new Vector2(x, at.y - side - 20f);
                box.sizeDelta = new Vector2(W, h);
                box.gameObject.SetActive(true);
                // Moved to the front so it draws over the buttons and row heads beside it.
                box.SetAsLastSibling();
                JewelSfx.Lift();
            }

            private static TMP_Text Text(RectTransform parent, string text, float x, float y, float w, float h, float size, Color c)
            {
                var t = UiKit.TextOn(GemBoardPanel.Rect("Text", parent, x, y, w, h).gameObject, font);
                t.text = text;
                t.fontSize = size;
                t.color = c;
                t.raycastTarget = false;
                t.richText = true;
                t.alignment = TextAlignmentOptions.Left;
                t.textWrappingMode = TextWrappingModes.Normal;
                t.overflowMode = TextOverflowModes.Ellipsis;
                return t;
            }

            /// <summary>
            /// One line: the skill's icon with its name above its requirement, or, with an empty id, the line that takes the skill off
            /// the button. Clicking it does the choosing or the taking off and closes the list.
            /// </summary>
            private static void Row(string iid, Sprite icon, string name, string sub, bool current, bool dim, float y)
            {
                // Each line is 2 pixels shorter than the step of H, which leaves a gap between
                // lines. The "No skill" line is named "Row none".
                RectTransform row = GemBoardPanel.Rect("Row " + (iid.Length > 0 ? iid : "none"), box, Pad, y, W - Pad * 2f, H - 2f);
                Image back = row.gameObject.AddComponent<Image>();
                back.sprite = UiKit.White;
                RowView hit = row.gameObject.AddComponent<RowView>();
                hit.Iid = iid;
                hit.Back = back;
                hit.Current = current;
                // The row starts in its resting colour: dark gold for the bound skill, a
                // near-clear tint otherwise.
                hit.Paint(false);

                float left = 8f;
                if (icon != null)
                {
                    Image mark = UiKit.Image(row, "Icon", icon, dim ? new Color(0.6f, 0.6f, 0.6f, 0.7f) : Color.white, Image.Type.Simple);
                    mark.preserveAspect = true;
                    mark.raycastTarget = false;
                    RectTransform mr = mark.rectTransform;
                    mr.pivot = new Vector2(0f, 1f);
                    mr.anchorMin = mr.anchorMax = new Vector2(0f, 1f);
                    mr.anchoredPosition = new Vector2(4f, -3f);
                    mr.sizeDelta = new Vector2(32f, 32f);
                    // With an icon, the text starts at 40 pixels, clearing the 32-pixel icon
                    // placed 4 pixels in.
                    left = H;
                }
                // The bound skill's name is gold. A skill the row's item does not fit gets a
                // greyer name to match its dimmed icon.
                Text(row, name, left, 2f, W - Pad * 2f - left - 4f, 19f, 15f, current ? SkillButtonsView.Gold : (dim ? new Color(0.7f, 0.68f, 0.62f) : new Color(0.93f, 0.88f, 0.76f)));
                if (!string.IsNullOrEmpty(sub)) Text(row, sub, left, 20f, W - Pad * 2f - left - 4f, 17f, 11.5f, new Color(0.62f, 0.6f, 0.55f));
                rows.Add(new KeyValuePair<string, RectTransform>(iid, row));
            }

            internal static void Pick(string iid)
            {
                ButtonCell cell = owner;
                if (cell == null) return;
                // The empty id is the "No skill" line. Empty clears the button and closes the
                // list.
                if (string.IsNullOrEmpty(iid)) { Empty(cell.Set, cell.Index); return; }
                BoardState st = GemPlayer.State;
                // The gem is looked up again by id. If it left the board after the list opened,
                // the list just closes and nothing is bound.
                string c = SkillButtons.CellOf(st, iid);
                GemInstance g = c != null ? st.At(c) : null;
                if (g == null) { Close(); return; }
                Choose(cell.Set, cell.Index, g);
            }

            /// <summary>Closes the list on any click that lands outside it and its button, and whenever the board is not shown.</summary>
            private sealed class Watch : MonoBehaviour
            {
                private void Update()
                {
                    GemBoardPanel panel = GemBoardPanel.Current;
                    // Checked every frame. The list closes when it has no owner, when the
                    // inventory or the board panel is not shown, or as soon as a gem is lifted.
                    if (owner == null || !InventoryGui.IsVisible() || panel == null || !panel.Shown || GemHand.Lifted != null) { Close(); return; }
                    if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1)) return;
                    Vector3 p = Input.mousePosition;
                    // Clicks on the owner button are let through, so its own Click can toggle the
                    // list. Closing here would make that click reopen it.
                    if (RectTransformUtility.RectangleContainsScreenPoint(box, p, null) || RectTransformUtility.RectangleContainsScreenPoint(owner.Rect, p, null)) return;
                    Close();
                }
            }

            private sealed class RowView : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
            {
                public string Iid;
                public Image Back;
                public bool Current;

                public void Paint(bool hover)
                {
                    // Hover wins over marking the bound skill, and other rows rest at almost clear
                    // white.
                    Back.color = hover ? new Color(0.35f, 0.28f, 0.14f, 0.9f) : Current ? new Color(0.22f, 0.18f, 0.09f, 0.9f) : new Color(1f, 1f, 1f, 0.03f);
                }

                public void OnPointerEnter(PointerEventData e) { Paint(true); }
                public void OnPointerExit(PointerEventData e) { Paint(false); }
                public void OnPointerClick(PointerEventData e)
                {
                    if (e.button == PointerEventData.InputButton.Left) { Picker.Pick(Iid); return; }
                    // A right click on a line closes the list without choosing anything.
                    if (e.button == PointerEventData.InputButton.Right) Picker.Close();
                }
            }
        }

        /// <summary>
        /// The head of a hotbar row beside its skill buttons: a left click takes the row's item in hand, and the tooltip says what its
        /// row's buttons do. It lights up when its row is the one in hand.
        /// </summary>
        internal sealed class RowHead : MonoBehaviour, IPointerClickHandler
        {
            public int Set;
            public bool InHand { get; private set; }

            private RectTransform rt;
            private RectTransform strip;
            private Image back;
            private Image icon;
            private Image frame;
            private Image stripImg;
            private TMP_Text number;
            private UITooltip tip;
            private string tipKey;
            /// <summary>
            /// Counts hotbar uses made by clicking a row head, and is never reset here.
            /// </summary>
            public static int Takes;

            public RectTransform Rect => rt;

            public static RowHead Make(Transform parent, RectTransform strip, int set, TMP_FontAsset font)
            {
                // Row heads are named by their 1-based slot number, for example "Skill row 1" for
                // set 0.
                var head = UiKit.Go("Skill row " + (set + 1), parent).AddComponent<RowHead>();
                head.Set = set;
                head.strip = strip;
                head.Build(font);
                return head;
            }

            private void Build(TMP_FontAsset font)
            {
                rt = (RectTransform)transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                // The strip is a separate rectangle handed in by the caller. Its image is tinted
                // by Show and kept from catching the pointer.
                stripImg = strip.gameObject.AddComponent<Image>();
                stripImg.sprite = UiKit.White;
                stripImg.raycastTarget = false;

                back = gameObject.AddComponent<Image>();
                back.sprite = UiKit.White;
                back.color = new Color(0.07f, 0.06f, 0.05f, 0.92f);

                icon = UiKit.Image(rt, "Item", null, Color.white, Image.Type.Simple);
                UiKit.Stretch(icon.gameObject, 5f, 5f, 5f, 5f);
                icon.preserveAspect = true;
                icon.raycastTarget = false;

                frame = UiKit.Image(rt, "Frame", Ring(), SkillButtonsView.Gold, Image.Type.Sliced);
                UiKit.Stretch(frame.gameObject, -1f, -1f, -1f, -1f);
                frame.raycastTarget = false;

                number = UiKit.TextOn(UiKit.Go("Number", rt), font);
                RectTransform nr = number.rectTransform;
                nr.pivot = new Vector2(0f, 1f);
                nr.anchorMin = nr.anchorMax = new Vector2(0f, 1f);
                nr.anchoredPosition = new Vector2(3f, -1f);
                nr.sizeDelta = new Vector2(20f, 18f);
                // The set is 0-based, and the shown number is the 1-based hotbar slot.
                number.text = (Set + 1).ToString();
                number.fontSize = 15f;
                number.alignment = TextAlignmentOptions.TopLeft;
                number.raycastTarget = false;
                number.outlineWidth = 0.25f;
                number.outlineColor = new Color32(0, 0, 0, 255);

                tip = gameObject.AddComponent<UITooltip>();
            }

            public void Place(float x, float y, float side, float stripX, float stripW)
            {
                rt.anchoredPosition = new Vector2(x, -y);
                rt.sizeDelta = new Vector2(side, side);
                RectTransform sr = strip;
                sr.pivot = new Vector2(0f, 1f);
                sr.anchorMin = sr.anchorMax = new Vector2(0f, 1f);
                // The strip starts 3 pixels above the head and is 6 pixels taller, so it reaches 3
                // pixels past the head's top and bottom.
                strip.anchoredPosition = new Vector2(stripX, -(y - 3f));
                strip.sizeDelta = new Vector2(stripW, side + 6f);
            }

            public void Show(Player p)
            {
                // The raw slot item is used for the icon and the name. The row item from ItemOfSet
                // decides dimming and the tooltip.
                ItemDrop.ItemData item = (p as Humanoid)?.GetInventory()?.GetItemAt(Set, 0);
                ItemDrop.ItemData def = SkillButtons.ItemOfSet(p, Set);
                // The head is lit when SkillButtons reports this set as the active one.
                InHand = SkillButtons.ActiveSet(p) == Set;
                Sprite art = item?.GetIcon();
                if (icon.sprite != art) icon.sprite = art;
                icon.enabled = art != null;
                // With no row item, even an item that sits in the slot is shown faded.
                icon.color = def == null ? new Color(0.5f, 0.5f, 0.5f, 0.45f) : (InHand ? Color.white : new Color(0.85f, 0.85f, 0.85f, 0.9f));
                number.color = InHand ? SkillButtonsView.Gold : new Color(0.8f, 0.76f, 0.66f);
                frame.color = InHand ? SkillButtonsView.Gold : new Color(SkillButtonsView.Gold.r, SkillButtonsView.Gold.g, SkillButtonsView.Gold.b, 0.35f);
                stripImg.color = InHand ? new Color(SkillButtonsView.Gold.r, SkillButtonsView.Gold.g, SkillButtonsView.Gold.b, 0.16f) : new Color(0f, 0f, 0f, 0.18f);

                string title = string.Format(L.Id("gem.row.title", "Hotbar slot {0}"), Set + 1);
                string name = item != null && Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : null;
                // The tooltip has four cases: no row item (an empty slot or a non-weapon item),
                // this row in hand, its item held while another row leads, or a row that a left
                // click takes in hand.
                string text = def == null
                    ? (name == null ? L.Id("gem.row.empty2", "Empty. Put a weapon or a shield here: this row's buttons work while it is in your hands.") : string.Format(L.Id("gem.row.not-row", "{0} is not a weapon, and no skill uses it. Put a weapon or a shield here: this row's buttons work while it is in your hands."), name))
                    : InHand
                        ? "<color=#ffd36a>" + name + "</color>\n" + L.Id("gem.row.in-hand", "In your hands: these three buttons work now.")
                        : Held(p, def) ? "<color=#ffd36a>" + name + "</color>\n" + string.Format(L.Id("gem.row.led2", "In your hands, but the row of hotbar slot {0} leads: the weapon that swings comes first, then the left hand. That row works now."), SkillButtons.ActiveSet(p) + 1)
                        : "<color=#ffd36a>" + name + "</color>\n" + L.Id("gem.row.other", "These three buttons work while it is in your hands.") + "\n<color=#c9dca8>" + L.Id("gem.row.click", "Left-click: take it in hand") + "</color>";
                // As with the buttons, the tooltip is rebuilt only when the title or text changes,
                // and refreshed if it is on screen.
                string key = title + "|" + text;
                if (key == tipKey) return;
                tipKey = key;
                GameObject pf = ItemTooltip.CellPrefab();
                if (pf != null) tip.m_tooltipPrefab = pf;
                tip.Set(title, text);
                if (UITooltip.m_current == tip) ItemTooltip.RefreshCurrent();
            }

            public void OnPointerClick(PointerEventData e)
            {
                if (e.button != PointerEventData.InputButton.Left) return;
                Player p = Player.m_localPlayer;
                ItemDrop.ItemData it = p != null ? SkillButtons.ItemOfSet(p, Set) : null;
                // Nothing happens when the row has no item, when it is already in hand, or when
                // its item is already held in either hand. A click there would otherwise use the
                // item again.
                if (it == null || InHand || Held(p, it)) return;
                // The hotbar is used with the 1-based slot, so set 0 uses slot 1.
                p.UseHotbarItem(Set + 1);
                Takes++;
            }

            private static bool Held(Player p, ItemDrop.ItemData it)
            {
                // Both hands are compared by reference, so a second copy of the same item in the
                // bag does not count as held.
                return p != null && it != null && (ReferenceEquals(it, ((Humanoid)p).m_leftItem) || ReferenceEquals(it, ((Humanoid)p).m_rightItem));
            }
        }

        /// <summary>A white disc of antialiased edges, whole or cut in to its ring.</summary>
        private static Sprite Disc(bool rimOnly = false)
        {
            // The whole disc and the rim-only disc are cached separately, and each is built on its
            // first request.
            if (rimOnly ? rimSprite != null : discSprite != null) return rimOnly ? rimSprite : discSprite;
            const int d = 64;
            var tex = new Texture2D(d, d, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[d * d];
            // On a 64-pixel texture the centre is 31.5, so the disc is symmetric about the pixel
            // centres, and the radius of 31 leaves a one-pixel margin.
            float c = d / 2f - 0.5f, r = d / 2f - 1f;
            for (int y = 0; y < d; y++)
                for (int x = 0; x < d; x++)
                {
                    float dist = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    // As in NoEntry, alpha is 1 out to 30.5 from the centre and falls to 0 by
                    // 31.5, an antialiased edge.
                    float a = Mathf.Clamp01(r - dist + 0.5f);
                    // The rim cuts away everything within 26.5 of the centre, which leaves a ring
                    // about 4 pixels wide. At a distance of 20 the factor is 0, and at 28 it is 1.
                    if (rimOnly) a *= Mathf.Clamp01(dist - (r - 4f) + 0.5f);
                    px[y * d + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            tex.SetPixels32(px);
            tex.Apply();
            var s = Sprite.Create(tex, new Rect(0, 0, d, d), new Vector2(0.5f, 0.5f), 100f);
            if (rimOnly) rimSprite = s; else discSprite = s;
            return s;
        }

        private static Sprite discSprite;
        private static Sprite rimSprite;

        // --- reading --------------------------------------------------------------------------------------------------

        /// <summary>Marks the items of the bag's hotbar row that do not fit their row's skills.</summary>
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static class GridPaint
        {
            /// <summary>
            /// Low priority runs this after postfixes of normal priority, so the marks are set over
            /// what those have drawn.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(InventoryGrid __instance, Player player)
            {
                // Only the local player's own bag grid is marked, not container grids or other
                // players'.
                if (player == null || player != Player.m_localPlayer || InventoryGui.instance == null || __instance != InventoryGui.instance.m_playerGrid) return;
                // Errors are reported and kept from leaving the postfix, so the grid update still
                // completes for the game.
                try { Grid(__instance, player); }
                catch (System.Exception e) { Guard.Report("skill buttons: bag", e); }
            }
        }

        /// <summary>The HUD's own hotbar, marked the same way.</summary>
        [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
        private static class BarPaint
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(HotkeyBar __instance, Player player)
            {
                // Bar itself narrows this to the HUD's own bar, so other hotbars are left
                // unmarked.
                if (player == null || player != Player.m_localPlayer) return;
                try { Bar(__instance, player); }
                catch (System.Exception e) { Guard.Report("skill buttons: hud", e); }
            }
        }

        /// <summary>Escape closes the list first, the inventory behind it second, like every popup of the game.</summary>
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class Keys
        {
            /// <summary>
            /// High priority lets this prefix see Escape before the inventory's own Update does.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static bool Prefix()
            {
                // With the list closed, the inventory's Update runs as usual.
                if (!SkillButtonsView.Picker.IsOpen) return true;
                if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))
                {
                    // The gamepad button is reset so the same press is not read again as closing
                    // the inventory.
                    ZInput.ResetButtonStatus("JoyButtonB");
                    SkillButtonsView.Picker.Close();
                    // Skipping the inventory's Update for this frame keeps the same Escape from
                    // also closing the inventory.
                    return false;
                }
                return true;
            }
        }

        /// <summary>Disconnecting closes the list; a player who logs into another world finds nothing open.</summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class Exit
        {
            /// <summary>
            /// Closing before the network shuts down clears the owner and rows, so nothing points
            /// at the old session's buttons.
            /// </summary>
            private static void Prefix() { SkillButtonsView.Picker.Close(); }
        }
    }
}
