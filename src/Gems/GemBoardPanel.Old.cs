using System.Collections.Generic;
using PassiveTree.Gear;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.Gems
{

/// <summary>The hex board inside Skills. The panel starts at 400 x 600 and is sized by its owner; a new size lays the board out again.
/// Built of the game's own wood around a sunken board, with native buttons and theme texts; the hexes are a sprite drawn inside it.
///
/// Right-click takes a gem on the cursor and left-click puts it down, so a left click can act on a node without touching the bag.
/// The state lives in BoardState and GemPlayer, which this class only displays. An Awakening Chisel opens a locked cell.</summary>
internal sealed class GemBoardPanel
{
    // sqrt(3), hex maths
    internal const float Sqrt3 = 1.7320508f;

    // template sprites, built once; the board only recolours and sizes them. HexShare is the hex's circumradius as a share of the sprite.
    internal const float HexShare = 0.49f;
    private static Sprite hexFill, hexRim, lockGlyph, soft, dot;

    private readonly RectTransform root;
    private readonly TMP_FontAsset font;
    private readonly InventoryGui gui;
    private Vector2 size = new Vector2(400f, 600f);

    private RectTransform board, boardBox, links, header, separator;
    private Image braidL, braidR;
    private TMP_Text title, budget, banner;

    private float nextRefresh;
    private string hover, selected;
    private readonly Dictionary<string, HexView> hexes = new Dictionary<string, HexView>();
    private readonly List<LinkView> lines = new List<LinkView>();
    private int seenChanges = -1;

    /// <summary>The frame the unlock mode was armed on: the click that armed it is still being delivered then, so cancelling
    /// waits for a later frame.</summary>
    private static int armedFrame = -10;
    public GemBoardPanel(RectTransform parent, TMP_FontAsset font, InventoryGui gui)
    {
        this.font = font;
        this.gui = gui;
        root = Rect("Skill board", parent, 0, 0, 400, 600);
        Current = this;
        Build();
    }

    /// <summary>The panel's root; its owner places it.</summary>
    public RectTransform Root => root;
        public static void ArmUnlock()
        {
            UnlockMode = true;
            armedFrame = Time.frameCount;
        }

        /// <summary>Shows or hides; being shown again redraws from the scheme. Hiding ends the unlock mode unless it was armed this frame.</summary>
    public void Show(bool on)
    {
        root.gameObject.SetActive(on);
        if (on)
        {
            // redraw from the scheme on the next tick
            seenChanges = -1;
            Layout();
        }
        else if (Time.frameCount > armedFrame)
        {
            UnlockMode = false;
        }

    }
        public bool Shown => root && root.gameObject.activeSelf;

        /// <summary>Places and sizes the panel. The layout reruns only when the size moved by more than two pixels, so repeated
        /// calls with an unchanged size don't redo it.</summary>
    public void Fit(Vector2 pos, Vector2 sz)
    {
        root.anchoredPosition = pos;
        // A squared distance of 4 is a two pixel move, so small jitter in the owner's sizing
        // doesn't rebuild the board each frame.
        if ((sz - size).sqrMagnitude > 4f)
        {
            size = sz;
            root.sizeDelta = sz;
            Layout();
        }
    }

        public void Dispose()
        {
            // Only clears the shared reference when it still points at this panel, so a newer
            // panel isn't unhooked.
            if (Current == this)
            {
                Current = null;
            }
            if (root)
            {
                UnityEngine.Object.Destroy(root.gameObject);
            }
        }

        private void Build()
        {
            MakeSprites();
            // a transparent image on the root, with the game's wood around it
            root.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
            GemBoardLook.Wood(gui, root);

            // the header measures its title and breathes around it, the braids following the host's own mirrored art
            header = Rect("Header", root, 0, 0, 400, 96);
            braidL = GemBoardLook.Braid(gui, Rect("Braid left", header, 0, 0, 10, 10), "BraidLineHorisontalMediumHalfL");
            braidR = GemBoardLook.Braid(gui, Rect("Braid right", header, 0, 0, 10, 10), "BraidLineHorisontalMediumHalfR");
            title = Label(header, L.Id("gem.tab", "Skills"), 16, 10, 368, 38, 30, TextAlignmentOptions.Center, GemBoardLook.Text.Header);
            title.textWrappingMode = TextWrappingModes.NoWrap; // the breathing box measures it
            // capacity, reserve and the stamina surcharges
            budget = Label(header, "", 16, 52, 368, 42, 15, TextAlignmentOptions.Center, GemBoardLook.Text.Body);
            budget.richText = true;

            // a parchment line under the header, then the banner hints
            separator = Rect("Separator", root, 0, 0, 400, 14);
            GemBoardLook.Separator(gui, separator);
            banner = Label(root, "", 16, 112, 368, 22, 15, TextAlignmentOptions.Center, GemBoardLook.Text.Accent);

            boardBox = Rect("Board box", root, 0, 0, 400, 400);
            GemBoardLook.Sunken(gui, boardBox);
            board = Rect("Board", root, 0, 0, 400, 400);
            links = Rect("Links", root, 0, 0, 400, 400);

            var pixel = GemBoardLook.FontOf(gui, GemBoardLook.Text.Body, font);
            foreach (var c in GemBoard.Cells)
            {
                var hex = new GameObject("Cell " + c.Id, typeof(RectTransform)).AddComponent<HexView>();
                hex.Init(this, c, board, pixel);
                hexes[c.Id] = hex;
            }

        }

        /// <summary>Centre of a pointy-top hex cell from its axial coordinates, at circumradius R.
        /// Defined here once so board placement, links and tooltips agree on pixel positions.</summary>
        internal static Vector2 HexCentre(Cell c, float R) => new Vector2(R * Sqrt3 * (c.Q + c.R / 2f), R * 1.5f * c.R);

        private void Layout()
        {
            if (!root)
            {
                return;
            }
            // the chrome is designed for 400x600 and keeps its pixel size; the board inside it grows and shrinks.
            float W = Mathf.Max(300f, root.sizeDelta.x), H = Mathf.Max(400f, root.sizeDelta.y);

            // the chrome: header breathes around the title, budget lines just above the separator; then the board
            Place(header, 0, 0, W, 96);
            Place(title.rectTransform, 16, 10, W - 32f, 38);
            // Half the title's width plus a 10 pixel breath, kept between 40 and a quarter of the
            // panel so the braids always have room either side.
            float half = Mathf.Clamp(title.GetPreferredValues(title.text).x / 2f + 10f, 40f, W / 4f);
            // Each braid is at most 241 pixels and stops 12 pixels short of the panel's edge.
            float span = Mathf.Min(241f, W / 2f - half - 12f);
            Place(braidL.rectTransform, W / 2f - half - span, 13, span, 32f);
            Place(braidR.rectTransform, W / 2f + half, 13, span, 32f);
            Place(budget.rectTransform, 16, 50, W - 32f, 44);
            Place(separator, 12, 96, W - 24f, 14);
            Place(banner.rectTransform, 16, 112, W - 32f, 22);

            // the board fills what's left between the banner and the bottom line; the hex size follows the bag's icon,
            // smaller when the panel has no room for it.
            float top = 138f, avail = H - top - 10f, width = W - 20f;
            float side = BagIconSide() * HexShare;
            hexGap = Mathf.Clamp(side * 0.08f, 2f, 4f);
            // Each cell is at most the height or width share of the space: five cell widths of
            // sqrt(3)·R fit the width and eight radii fit the height, with 24 and 16 pixels of box
            // padding.
            float rSide = Mathf.Min((width - 24f) / (5f * Sqrt3), (avail - 16f) / 8f);
            // The gap is added back so the drawn hex, not the spacing, matches the bag icon; with
            // a 64 pixel icon the side is 31.36, the gap 2.5 and R about 32.8, unless the panel is
            // smaller.
            hexR = Mathf.Min(rSide, side + hexGap / Sqrt3);
            // The box hugs the board at the chosen radius, so it shrinks with small icons instead
            // of filling the panel.
            float boxW = 5f * Sqrt3 * hexR + 24f, boxH = 8f * hexR + 16f;
            // The board is centred horizontally, and vertically only when there is spare height;
            // it never starts above the banner.
            float ox = 10f + (width - boxW) / 2f, oy = top + Mathf.Max(0f, (avail - boxH) / 2f);
            Place(boardBox, ox, oy, boxW, boxH);
            Place(board, ox, oy, boxW, boxH);
            Place(links, ox, oy, boxW, boxH);
            var bc = new Vector2(boxW / 2f, boxH / 2f);
            foreach (var kv in hexes)
            {
                kv.Value.Place(bc + HexCentre(kv.Value.Cell, hexR), hexR, hexGap);
            }
            // the cells re-read their own sizes when the next scheme goes through
            seenChanges = -1;

        }

        /// <summary>The edge of the bag's icon cell at the scale it's currently drawn at, so the hex matches it at whatever
        /// UI scale setting is in effect. Falls back to a default icon size when no icon can be measured.</summary>
        private float BagIconSide()
        {
            // No inventory means no icon to measure, and the default size applies.
            var grid = gui != null ? gui.m_playerGrid : null;
            RectTransform icon = null;
            if (grid != null)
            {
                foreach (var t in grid.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == "icon" && t is RectTransform r)
                    {
                        // a live element that has already been laid out
                        if (r.rect.width > 1f) { icon = r; break; }
                    }
                }

                // no live element yet - fall back to the prefab's own, then a default size
                if (icon == null && grid.m_elementPrefab != null)
                {
                    icon = grid.m_elementPrefab.transform.Find("icon") as RectTransform;
                }

            }
            // The prefab's icon may be unsized too; then 64 pixels stands in.
            if (icon == null || icon.rect.width < 1f)
            {
                return 64f;
            }

            float side = icon.rect.width;
            // different transforms can have different accumulated scale; board geometry is local to this panel,
            // so the bag side is converted with that ratio.
            if (icon.gameObject.scene.IsValid() && root != null && root.lossyScale.x > 0.0001f)
            {
                // The icon's on-screen width is converted into this panel's local units by the
                // ratio of their world scales.
                side *= icon.lossyScale.x / root.lossyScale.x;
            }

            // The side is kept between 24 and 160 so an odd measurement can't collapse or flood
            // the board.
            return Mathf.Clamp(side, 24f, 160f);
        }
        private float hexR, hexGap; // set at layout time, read by the hexes, lines and board geometry tests
        /// <summary>
        /// The drawn size divided by the sprite share gives the hex side the layout aimed for.
        /// </summary>
        internal float TestHexSide => hexes.Count > 0 ? System.Linq.Enumerable.First(hexes.Values).Drawn / HexShare : 0f;
        internal float TestBagIconSide => BagIconSide();

        private static void Place(RectTransform r, float x, float y, float w, float h)
        {
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
        }

        // ---- refresh -----------------------------------------------------------

        /// <summary>Runs while the board is shown; redraws when the gem state or a hover changed, and on a slow clock for the
        /// values that live elsewhere. The unlock mode ends on Escape, on a right click with the mouse over no cell, or when
        /// the last chisel is gone.</summary>
        public void Tick(Player p)
        {
            if (!Shown || p == null)
            {
                return;
            }
            // The arming click is still down on its own frame, so only a later frame's Escape or
            // right click over no cell cancels.
            if (UnlockMode && Time.frameCount > armedFrame && (Input.GetKeyDown(KeyCode.Escape)
                || Input.GetMouseButtonDown(1) && hover == null))
            {
                UnlockMode = false;
                // Forcing the next tick's redraw so the banner and cells drop the unlock look at
                // once.
                seenChanges = -1;
            }
            // With no chisels left the mode can do nothing, so it ends even if the player never
            // cancels.
            if (UnlockMode && GemPlayer.Chisels(p) <= 0)
            {
                UnlockMode = false;
                seenChanges = -1;
            }
            // the links animate every tick; the redraw waits for a change or the slow clock
            Animate();
            // Without a change in the gem state the redraw waits for the half second clock, which
            // picks up chisel counts, queues and capacity held elsewhere.
            if (GemPlayer.Changes == seenChanges && Time.unscaledTime < nextRefresh)
            {
                return;
            }
            seenChanges = GemPlayer.Changes;
            nextRefresh = Time.unscaledTime + 0.5f;
            Refresh(p);
        }

        private void Refresh(Player p)
        {
            var bs = GemPlayer.State;
            var sc = GemPlayer.Scheme;
            string over = sc.OverCapacity ? "#ff6a5a" : "#e8c06a";
            var sb = new System.Text.StringBuilder();
            // Used capacity is rounded up and the limit down, so the shown numbers never read as
            // fitting when the board is over.
            sb.Append(Wiki.Wrap("gem:capacity", L.Id("gem.ui.capacity", "Capacity"))).Append(": <color=").Append(over).Append('>').Append(Mathf.CeilToInt(sc.CapacityUsed))
              .Append(" / ").Append(Mathf.FloorToInt(sc.Capacity)).Append("</color>");
            sb.Append("    ").Append(Wiki.Wrap("gem:reserve", L.Id("gem.ui.reserved", "Reserved eitr"))).Append(": <color=#7fb8ff>").Append(Mathf.CeilToInt(sc.Reserved)).Append("</color>");
            // The surcharges are fractions; 0.25 shows as +25%.
            sb.Append('\n').Append(L.Id("gem.ui.attack-cost", "Attack stamina")).Append(": <color=#e8c06a>+").Append(Mathf.RoundToInt(sc.AttackSurcharge * 100f)).Append("%</color>")
              .Append("    ").Append(L.Id("gem.ui.block-cost", "Block stamina")).Append(": <color=#e8c06a>+").Append(Mathf.RoundToInt(sc.BlockSurcharge * 100f)).Append("%</color>");
            budget.text = sb.ToString();
            int chisels = GemPlayer.Chisels(p);
            // The banner shows the single most pressing state: unlock mode, then over capacity,
            // then queued items, then a carried gem, then the plain help.
            banner.text = UnlockMode ? string.Format(L.Id("gem.ui.unlock-mode", "Choose a locked cell to open - Awakening Chisels: {0}. Escape cancels."), chisels)
                : sc.OverCapacity ? L.Id("gem.ui.over", "Over capacity: the board does not work until gems leave it or capacity grows.")
                : GemPlayer.Queued(p) > 0 ? string.Format(L.Id("gem.ui.queued", "{0} items wait for room in the bag"), GemPlayer.Queued(p))
                : GemHand.Lifted != null ? L.Id("gem.ui.carrying", "Left-click a cell to put the gem there; a bag cell or the ground takes it too.")
                : L.Id("gem.ui.help-short", "Right-click a gem to take it on the cursor; left-click a cell to put a gem there.");
            foreach (var kv in hexes)
            {
                // The cell under the pointer and the selected one are both lit; related cells are
                // those linked to whichever of those two is in focus.
                kv.Value.Show(bs, sc, UnlockMode, kv.Key == hover || kv.Key == selected, Related(sc, kv.Key));
            }
            DrawLinks(sc);
            // Tooltips are built after every cell has been shown, so each can read the final state
            // of the board.
            foreach (var kv in hexes)
            {
                kv.Value.Tip(bs);
            }
        }

        // a node's potential partners - input, what it supports, aura range, the curse
        private bool Related(Scheme sc, string cell)
        {
            // Hover wins over selection, so moving the pointer previews another node's partners
            // without losing the selection.
            string f = hover ?? selected;
            if (f == null || f == cell)
            {
                return false;
            }
            if (!sc.Nodes.TryGetValue(f, out var a) || !sc.Nodes.TryGetValue(cell, out var b))
            {
                return false;
            }
            // The relation is checked both ways for inputs and supports, so a partner lights up
            // from either end.
            return a.Input == b || b.Input == a || a.Supports.Contains(b) || a.Supporting.Contains(b) || a.Effects.Contains(b) || a.Curses.Contains(b);
        }

        /// <summary>The active graph over the board: input links and support links. Pooled, and the lines past the ones this
        /// scheme has are hidden.</summary>
        private void DrawLinks(Scheme sc)
        {
            int used = 0;
            string focus = hover ?? selected;
            foreach (var n in sc.Nodes.Values)
            {
                if (n.Input != null)
                {
                    // A link is live only when both of its ends work.
                    Line(ref used, n.Input.Cell, n.Cell, GemCatalog.Colour(n.Input.Def), n.Works && n.Input.Works, focus);
                }
                foreach (var s in n.Supporting)
                {
                    // a gifting support colours its own link; otherwise the link takes this node's colour
                    Line(ref used, n.Cell, s.Cell, GemCatalog.Colour(s.Def.Gifts ? s.Def : n.Def), n.Works && s.Works, focus);
                }
            }
            // Lines are pooled and never removed; the ones this scheme didn't reuse are only
            // hidden.
            for (int i = used; i < lines.Count; i++)
            {
                lines[i].Hide();
            }
        }

        /// <summary>A link whose ends don't both have a cell on the board isn't drawn.</summary>
        private void Line(ref int used, Cell a, Cell b, Color c, bool live, string focus)
        {
            if (!hexes.TryGetValue(a.Id, out var ha) || !hexes.TryGetValue(b.Id, out var hb))
            {
                return;
            }
            // The pool only grows, by one line at a time, when this scheme needs more than any
            // before.
            if (used >= lines.Count)
            {
                lines.Add(new LinkView(links));
            }
            // focus: one node under the pointer, so the rest fade back and its own work stands out
            bool focused = focus != null && (focus == a.Id || focus == b.Id);
            lines[used++].Set(ha.Centre, hb.Centre, ha.Radius, c, live, focused);
        }

        // the links' animation, run each tick while the board is shown
        private void Animate()
        {
            foreach (var l in lines)
            {
                l.Animate();
            }
        }

        internal void TestHover(string cell) { hover = cell; seenChanges = -1; }
        internal void Hover(string cell, bool on)
        {
            if (on)
            {
                hover = cell;
            }
            else if (hover == cell)
            {
                hover = null;
            }
            seenChanges = -1;
        }
        internal void Click(string cell, PointerEventData.InputButton button)
        {
            var p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }
            var bs = GemPlayer.State;
            if (button == PointerEventData.InputButton.Right)
            {
                // a right click cancels the unlock mode, puts a carried gem back, or lifts the gem in the cell
                if (UnlockMode)
                {
                    UnlockMode = false;
                    seenChanges = -1;
                }
                else if (GemHand.Lifted != null)
                {
                    GemHand.PlaceAt(GemHand.Lifted);
                    seenChanges = -1;
                }
                else
                {
                    // not while the bag has an item on the cursor
                    var held = gui != null ? gui.m_dragItem : null;
                    // A gem is lifted only when the cell holds one and the bag cursor is empty, so
                    // two items are never held at once.
                    if (bs.At(cell) != null && held == null)
                    {
                        GemHand.Lift(cell);
                    }
                    seenChanges = -1;
                }
                return;
            }
            // A locked cell takes nothing else: with the unlock mode it is opened, otherwise the
            // player is told why it refused.
            if (!bs.IsOpen(cell))
            {
                if (UnlockMode)
                {
                    // The key ties the request to this cell and the board revision, so a repeated
                    // click on the same revision is the same request.
                    GemPlayer.Unlock(cell, "u" + cell + "@" + bs.Revision);
                    // The mode ends with the last chisel; otherwise it stays armed for further
                    // cells.
                    if (GemPlayer.Chisels(p) <= 0)
                    {
                        UnlockMode = false;
                    }

                }
                else
                {
                    p.Message(MessageHud.MessageType.Center, L.Id("gem.refuse.locked", "The cell is locked: a Awakening Chisel opens it"));
                }
                seenChanges = -1;
                return;
            }
            // A carried gem takes precedence over the bag's dragged item and over the plain click.
            if (GemHand.Lifted != null)
            {
                GemHand.PlaceAt(cell);
                seenChanges = -1;
                return;
            }
            var drag = gui != null ? gui.m_dragItem : null;
            if (drag != null && GemItems.IsGem(drag))
            {
                // The bag's drag is cleared only when insertion returned null; otherwise the item
                // stays on the cursor.
                if (GemPlayer.Insert(drag, cell) == null)
                {
                    gui.SetupDragItem(null, null, 1);
                }
                seenChanges = -1;
                return;
            }
            // a plain click toggles an aura, or moves an effect on to its next input when it has more than one; it also selects
            var n = bs.At(cell);
            // Auras toggle on click; effects with several possible inputs cycle through them; both
            // also select the cell.
            if (n != null && n.Def.IsAura)
            {
                GemPlayer.Toggle(cell);
            }
            else if (n != null && n.Def.Role == Role.Effect && GemPlayer.InputOptions(cell) > 1)
            {
                GemPlayer.NextInput(cell);
            }
            // Clicking the selected cell again clears the selection.
            selected = selected == cell ? null : cell;
            seenChanges = -1;
        }

        /// <summary>A drag ends over a cell, over the panel but off the board (null), or outside the panel. Dropping into the panel
        /// but not on a cell leaves the gem where it was; only a drop outside the panel removes it.</summary>
        internal void Dropped(string from, string to)
        {
            // A drag that began on no cell carries nothing to move.
            if (from == null)
            {
                return;
            }
            if (to == null)
            {
                // The test uses a null camera, as for an overlay canvas; a drop inside the panel
                // but off the board keeps the gem.
                if (!RectTransformUtility.RectangleContainsScreenPoint(root, Input.mousePosition, null))
                {
                    GemPlayer.Remove(from);
                }

                return;
            }
            GemPlayer.Move(from, to);
        }

        // ---- construction ------------------------------------------------------

        internal static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var r = go.GetComponent<RectTransform>();
            // Parented without keeping world position, so the local coordinates below are taken as
            // given.
            r.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            // Anchored top-left so x and y count right and down from the parent's corner; y is
            // stored negated.
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            return r;
        }

        private TMP_Text Label(Transform parent, string text, float x, float y, float w, float h, float size, TextAlignmentOptions align, GemBoardLook.Text kind)
        {
            var t = UiKit.TextOn(Rect("Label", parent, x, y, w, h).gameObject, GemBoardLook.FontOf(gui, kind, font));
            GemBoardLook.Style(t, gui, kind);
            t.fontSize = size;
            t.text = text;
            t.alignment = align;
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }

        private GameObject Button(Transform parent, string text, float x, float y, float w, float h, System.Action action)
        {
            // The button is a copy of the game's craft button, so it matches the native look.
            var native = new NativeVisual((RectTransform)gui.m_craftButton.transform, parent);
            var r = native.Root;
            r.name = "Button";
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            r.localScale = Vector3.one;
            r.gameObject.SetActive(true);
            native.Button(gui.m_craftButton).onClick.AddListener(() => action());
            var t = r.GetComponentInChildren<TMP_Text>(true);
            if (t)
            {
                t.text = text;
                t.enabled = true;
                t.fontSize = 13f;
            }

            return r.gameObject;
        }

        private static void MakeSprites()
        {
            // The sprites are shared by every panel and built once; the glow sprites are built
            // separately on first use.
            if (hexFill != null)
            {
                return;
            }
            hexFill = HexSprite(false);
            hexRim = HexSprite(true);
            lockGlyph = UiKit.IconByKey("v2:skill-limit");
        }
        internal static Sprite Fill => hexFill;
        internal static Sprite Rim => hexRim;
        internal static Sprite LockGlyph => lockGlyph;

        /// <summary>Set while a left click on a locked cell should open it.</summary>
        public static bool UnlockMode;
        public static GemBoardPanel Current;

        // soft glow sprites, built on first use: a wide bar and a round dot
        internal static Sprite Soft => soft != null ? soft : soft = Glow(64, 32, false);
        internal static Sprite Dot => dot != null ? dot : dot = Glow(32, 32, true);
        private static Sprite Glow(int w, int h, bool round)
        {
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // fade against the normalized distance to the edge, through a smoothstep
                    float dy = Mathf.Abs((y + 0.5f) / h * 2f - 1f), dx = Mathf.Abs((x + 0.5f) / w * 2f - 1f);
                    // The bar fades across its height and only in the last sixth of its width, so
                    // it reads as a soft line with rounded ends.
                    float a = round ? Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy)) : Mathf.Clamp01(1f - dy) * Mathf.Clamp01((1f - dx) * 6f);
                    // Smoothstep softens the linear fade at both ends.
                    a = a * a * (3f - 2f * a);
                    px[y * w + x] = new Color(1, 1, 1, a);
                }
            }
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            t.SetPixels(px);
            t.Apply(false, true);
            // The textures outlive scene loads, matching the static fields that hold them.
            Object.DontDestroyOnLoad(t);
            return Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>A normalised hex coordinate for a pointy-top hex: 1 on the edge, over 1 outside. Max over the edge directions,
        /// 60 degrees apart, divided by the apothem.</summary>
        internal static float HexK(float x, float y, int S)
        {
            float ax = Mathf.Abs(x), ay = Mathf.Abs(y);
            // 0.8660254 is sqrt(3)/2; with S of 128 the apothem is about 54.3 pixels.
            float R = S * 0.49f * 0.8660254f; // apothem of a hex whose circumradius is HexShare of the sprite
            // For a pointy-top hex the two distinct edge normals in one quadrant are at 0 and 60
            // degrees; the larger projection over the apothem gives the scale.
            return Mathf.Max(ax, ax * 0.5f + ay * 0.8660254f) / R;
        }

        private static Sprite HexSprite(bool rim)
        {
            const int S = 128;
            var px = new Color[S * S];
            // the fill fades out just inside the edge; the rim is a band along the edge
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    float k = HexK(x + 0.5f - S / 2f, y + 0.5f - S / 2f, S);
                    // The rim is opaque for k from about 0.91 to 0.97 and fades out by 1, so it
                    // sits just inside the fill's own edge.
                    float aa = rim ? Mathf.Clamp01((k - 0.86f) / 0.05f) * Mathf.Clamp01((1f - k) / 0.03f) : Mathf.Clamp01((1f - k) / 0.03f);
                    // the fill shades slightly darker towards the edge
                    float c = rim ? 1f : Mathf.Lerp(1f, 0.78f, Mathf.Clamp01(k));
                    px[y * S + x] = new Color(c, c, c, aa);
                }
            }
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = rim ? "pt_hex_rim" : "pt_hex" };
            t.SetPixels(px);
            t.Apply(false, true);
            Object.DontDestroyOnLoad(t);
            return Sprite.Create(t, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
        }
        internal float TestR => hexR;
        internal float TestGap => hexGap;
        internal IEnumerable<(Cell Cell, Vector2 Centre, Vector2 RectCentre, float Drawn, float RimScale)> TestCells()
        {
            foreach (var h in hexes.Values)
            {
                yield return (h.Cell, h.Centre, h.RectCentre, h.Drawn, h.RimScale);
            }
        }
        internal IEnumerable<float> TestLinkAngles()
        {
            foreach (var l in lines)
            {
                if (l.Shown)
                {
                    yield return l.Angle;
                }
            }
        }
        internal UITooltip TestHexTip(string cell) { return hexes.TryGetValue(cell, out var h) ? h.TestTip : null; }
        internal void TestRefresh()
        {
            seenChanges = -1;
            var p = Player.m_localPlayer;
            if (p != null)
            {
                Refresh(p);
            }
        }
        internal IEnumerable<(string Cell, GemDef Def, bool ArtShown, int Side)> TestArt()
        {
            foreach (var h in hexes.Values)
            {
                yield return (h.Cell.Id, GemPlayer.State.At(h.Cell.Id)?.Def, h.ArtShown, h.ArtSide);
            }
        }
        internal void TestSelect(string cell) { selected = cell; seenChanges = -1; }
    }
}
