/*
 * Runs a full-screen class picker on its own overlay canvas. A single instance is built once and
 * kept across scene loads, and each Open rebuilds one disc per offered class with its tree
 * preview, plus the side panel and the node tooltip. The shared Selected key drives the rest:
 * Forward sets it, Layout eases every disc and the panel toward their slots each frame, and Ascend
 * either brings a class forward or, on a second press of the same class, closes and passes the key
 * to the caller's callback. Three Harmony patches keep the game's pause menu, Escape handling and
 * cursor capture out of the way while it shows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PassiveTree.UI;
namespace PassiveTree.Encounters.Halls
{
    // Ascendancy choice. The classes stand side by side; clicking one brings it forward,
    // larger, with its panel beside it, and the others shrink aside. Back sends them home.
    //
    // It is a screen of its own, on its own canvas, rather than a window in the panel manager.
    public class HallsClassWindow : MonoBehaviour, IClassTreeHost
    {
        /// <summary>
        /// The one instance; Open creates it on first use and reuses it after that.
        /// </summary>
        static HallsClassWindow inst;
        Canvas canvas;
        RectTransform root;
        InventoryGui gui;
        TMP_FontAsset font;
        /// <summary>
        /// Callback given to Open. It receives the key of the class taken, and is replaced on every
        /// Open.
        /// </summary>
        System.Action<string> done;
        TMP_Text hoverLabel;
        /// <summary>
        /// Key of the class standing forward, or null while all stand in the row; Layout, ShowPanel
        /// and Ascend all read it.
        /// </summary>
        internal string Selected;
        /// <summary>
        /// Index into medals of the controller focus. It is kept in range by modulo in Update and
        /// reset to 0 by Open.
        /// </summary>
        int focus;
        /// <summary>
        /// When set, PlaceTip positions the tooltip at this transform instead of the mouse; Open
        /// clears it.
        /// </summary>
        internal RectTransform TipAnchor;
        RectTransform tip;
        TMP_Text tipText;
        RectTransform panel;
        TMP_Text panelText;
        /// <summary>
        /// Panel's current x, carried between frames so Layout can ease it toward its slot.
        /// </summary>
        float panelX;
        const float PanelW = 420f;
        const float Gap = 40f;
        /// <summary>
        /// True only while the instance, its root and the root's active flag all exist; Close only
        /// deactivates the root, so the instance survives.
        /// </summary>
        public static bool IsOpen => inst != null && inst.root != null && inst.root.gameObject.activeSelf;
        internal static HallsClassWindow Instance => inst;
        /// <summary>
        /// Number of node views in the disc brought forward, or 0 when none is forward.
        /// </summary>
        internal int PreviewNodes { get; private set; }

        /// <summary>
        /// Every call resets the callback, selection, tip anchor, focus and hover text, then
        /// rebuilds the contents, so nothing carries over from a previous opening.
        /// </summary>
        public static void Open(System.Action<string> confirmed)
        {
            if (inst == null)
            {
                var go = new GameObject("PT_HallsClassChoice");
                DontDestroyOnLoad(go);
                inst = go.AddComponent<HallsClassWindow>();
                inst.Build();
            }
            inst.done = confirmed; inst.Selected = null; inst.TipAnchor = null; inst.focus = 0;
            inst.HoverText = "";
            // The root is activated before Fill so Layout can read the root's real width rather
            // than falling back to the reference width.
            inst.root.gameObject.SetActive(true);
            inst.Fill();
        }
        /// <summary>
        /// Frame on which the screen last closed. Starting at -10 means the Escape guard in
        /// EscStops is already expired at startup.
        /// </summary>
        static int closedFrame = -10;
        public static void Close()
        {
            // The frame is recorded only when the screen was really open, so a redundant Close
            // does not extend the Escape guard.
            if (IsOpen) closedFrame = Time.frameCount;
            if (inst != null && inst.root != null) inst.root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Recomputed on every read: the shown subclasses that fit their path, mapped to tree
        /// definitions, dropping any without a definition or with no nodes.
        /// </summary>
        internal static List<ClassTrees.Def> Classes => Subclasses.Shown.Where(Subclasses.PathFits)
            .Select(s => ClassTrees.Of(s.Key)).Where(d => d != null && d.Nodes.Count > 0).ToList();
        internal static List<ClassTrees.Def> ClassesForTest => Classes;

        /// <summary>
        /// True when the player may choose now. That is the case if nothing is picked yet, or if
        /// the pick is locked or has had nothing spent in its tree. It is false when no class is
        /// unlocked or the picked key has no definition.
        /// </summary>
        internal static bool Offers(Player p)
        {
            // With every class locked there's nothing to offer: the altar must say so
            // rather than open to a list of padlocks.
            if (!Classes.Exists(d => !Locked(d))) return false;
            var picked = ClassTrees.Chosen(p);
            if (picked == null) return true;
            var d = ClassTrees.Of(picked);
            // For example, a picked open class with one node spent gives false, so the altar no
            // longer offers a change.
            return d == null ? false : Locked(d) || ClassTrees.Spent(d, ClassTrees.Choices(p, d)) == 0;
        }

        /// <summary>
        /// A class counts as locked when its subclass cannot be found or is not usable.
        /// </summary>
        internal static bool Locked(ClassTrees.Def d)
        {
            var s = Subclasses.Find(d.Key);
            return s == null || !Subclasses.Usable(s);
        }

        /// <summary>
        /// Runs once per instance, from Open.
        /// </summary>
        void Build()
        {
            gui = InventoryGui.instance;
            font = gui && gui.m_recipeDecription ? gui.m_recipeDecription.font : null;
            // Overlay canvas with sorting order 650, so it draws above screen-space UI with a
            // lower order.
            canvas = gameObject.AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 650;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales from a 1920x1080 reference and matches height only, so vertical sizes stay
            // fixed and the usable width varies with aspect ratio.
            scaler.referenceResolution = new Vector2(W, H); scaler.matchWidthOrHeight = 1f;
            gameObject.AddComponent<GraphicRaycaster>();
            root = Gems.GemBoardLook.Child("Root", transform);
            Gems.GemBoardLook.Stretch(root);
            // The dim backdrop is a raycast target, so pointer hits anywhere on the screen land on
            // this canvas.
            var dim = root.gameObject.AddComponent<Image>();
            dim.color = new Color(0, 0, 0, 0.78f); dim.raycastTarget = true;
            // Hidden until Open activates it.
            root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Anchors and pivot are set to the same point, so pos is the offset of that point from the
        /// matching point of the parent.
        /// </summary>
        static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            var r = Gems.GemBoardLook.Child(name, parent);
            r.anchorMin = r.anchorMax = r.pivot = anchor; r.anchoredPosition = pos; r.sizeDelta = size;
            return r;
        }

        /// <summary>
        /// Labels never take raycasts, so text over a disc does not steal its hover and click
        /// events.
        /// </summary>
        TMP_Text Label(Transform parent, string text, Vector2 anchor, Vector2 pos, Vector2 size, float fs,
            TextAlignmentOptions align, Gems.GemBoardLook.Text kind = Gems.GemBoardLook.Text.Body)
        {
            var l = UiKit.TextOn(Rect("Label", parent, anchor, pos, size).gameObject,
                Gems.GemBoardLook.FontOf(gui, kind, font));
            Gems.GemBoardLook.Style(l, gui, kind);
            l.fontSize = fs; l.text = text; l.alignment = align; l.richText = true; l.raycastTarget = false;
            l.textWrappingMode = TextWrappingModes.Normal; l.overflowMode = TextOverflowModes.Ellipsis;
            return l;
        }

        // A screen of its own, outside the panel manager, still wears the game's own buttons.
        UnityEngine.UI.Button NativeButton(Transform parent, string text, Vector2 anchor, Vector2 pos, Vector2 size,
            System.Action action)
        {
            // Without the game's inventory GUI or its craft button, a plain UiKit button is built
            // instead.
            if (gui == null || gui.m_craftButton == null) return UiKit.Button(parent, text, anchor, pos, size, () => action(), 15f);
            // Otherwise the button is built from the game's craft button through
            // Gear.NativeVisual, then re-anchored, scaled to one and activated, because the result
            // is placed here rather than where the craft button sits.
            var nat = new Gear.NativeVisual((RectTransform)gui.m_craftButton.transform, parent);
            var r = nat.Root; r.name = "Button";
            r.anchorMin = r.anchorMax = r.pivot = anchor; r.anchoredPosition = pos; r.sizeDelta = size;
            r.localScale = Vector3.one; r.gameObject.SetActive(true);
            // The listener invokes the given action; the label found beneath takes the new text at
            // size 16.
            var button = nat.Button(gui.m_craftButton);
            button.onClick.AddListener(() => action());
            var label = r.GetComponentInChildren<TMP_Text>(true);
            if (label) { label.text = text; label.enabled = true; label.fontSize = 16f; }
            return button;
        }
        /// <summary>
        /// Pushes HoverText to the bottom label. It does nothing before Fill has created that
        /// label.
        /// </summary>
        internal void ShowHover()
        {
            if (hoverLabel != null) hoverLabel.text = HoverText;
        }

        // Hovering a node of a medallion's tree shows its tip; clicking one brings its
        // class forward.
        void IClassTreeHost.ClassNodeEnter(TreeWindow.ClassNodeView v) => ShowNodeTip(v.Def, v.Class);
        /// <summary>
        /// Leaving a node clears and hides the tip.
        /// </summary>
        void IClassTreeHost.ClassNodeExit(TreeWindow.ClassNodeView v)
            => ShowNodeTip(null, null);
        /// <summary>
        /// Only a left click on a node of a class not already forward brings that class forward;
        /// right clicks and repeat clicks do nothing.
        /// </summary>
        void IClassTreeHost.ClassNodeClick(TreeWindow.ClassNodeView v, bool right)
        {
            if (!right && Selected != v.Def.Key) Forward(v.Def.Key);
        }

        // The note in the tooltip's foot: what the preview is, or why the class is closed.
        internal static string PreviewFoot(ClassTrees.Def d)
            => Locked(d)
                ? Subclasses.Locked(Subclasses.Find(d.Key))
                  ?? L.Id("ui.class-tree.locked", "This class is not open to you yet.")
                : L.Id("enc.halls.class-preview-foot",
                    "A look before the choice: ascend, then take its nodes in the tree with ascendancy points.");

        // The node's own tooltip, as the tree window writes it.
        internal static string NodeTipText(ClassTrees.Def d, ClassTrees.ClassNode cn)
        {
            // Makes sure the tree window exists. If it still has no instance, the tip falls back
            // to the node's bare title.
            TreeWindow.Ensure();
            return TreeWindow.Instance == null ? cn.Node.Title
                : TreeWindow.Instance.ClassPreviewTip(d, cn, PreviewFoot(d));
        }

        /// <summary>
        /// A null class or node hides the tip and clears TipShown; otherwise the tip is filled,
        /// sized, raised and placed.
        /// </summary>
        internal void ShowNodeTip(ClassTrees.Def d, ClassTrees.ClassNode cn)
        {
            if (tip == null) return;
            if (d == null || cn == null) { TipShown = ""; tip.gameObject.SetActive(false); return; }
            TipShown = NodeTipText(d, cn);
            tipText.text = TipShown;
            // The text is measured at a 400-wide wrap, the width of the text rect built in
            // BuildTip.
            var text = tipText.GetPreferredValues(TipShown, 400f, 0f);
            // The width is the text width plus 24, kept between 200 and PanelW; the height is the
            // text height plus 22. For example, text 150 wide and 90 tall gives a 200 x 112 box,
            // and text 398 wide gives 420.
            tip.sizeDelta = new Vector2(Mathf.Min(PanelW, Mathf.Max(200f, text.x + 24f)), text.y + 22f);
            tip.gameObject.SetActive(true);
            // Making the tip the last sibling draws it above the discs and the panel.
            tip.SetAsLastSibling(); PlaceTip();
        }

        /// <summary>
        /// Called every frame from Update, so the tip follows the mouse or its anchor.
        /// </summary>
        void PlaceTip()
        {
            if (tip == null || !tip.gameObject.activeSelf) return;
            // A null camera is passed because the canvas is a screen-space overlay.
            var src = TipAnchor != null ? (Vector2)RectTransformUtility.WorldToScreenPoint(null, TipAnchor.position)
                : (Vector2)Input.mousePosition;
            // The point is converted into the root's local space; if it cannot be converted, the
            // tip stays where it was.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(root, src, null, out var p)) return;
            var size = tip.sizeDelta;
            var edge = root.rect.size * 0.5f;
            // The first choice sits 22 right of and 22 below the point. TipSurface.Clear also
            // receives the area around the point and the screen bounds inset by 8 on every side,
            // and the rectangle it returns is used.
            var placed = TipSurface.Clear(new Rect(p.x + 22f, p.y - 22f - size.y, size.x, size.y),
                TipSurface.Around(p, 22f), new Rect(-edge.x + 8f, -edge.y + 8f,
                    edge.x * 2f - 16f, edge.y * 2f - 16f));
            // With a top-left pivot, the position is the rectangle's left edge and top edge.
            tip.anchoredPosition = new Vector2(placed.x, placed.yMax);
        }

        /// <summary>
        /// The pivot is set to top-left so PlaceTip can position the tip by its corner and the box
        /// grows down and right.
        /// </summary>
        void BuildTip()
        {
            tip = Rect("NodeTip", root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(PanelW, 120f));
            tip.pivot = new Vector2(0f, 1f);
            var tipBg = tip.gameObject.AddComponent<Image>(); tipBg.color = new Color(0.06f, 0.06f, 0.06f, 0.94f);
            tipBg.raycastTarget = false;
            var tipEdge = Rect("Edge", tip, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            Gems.GemBoardLook.Stretch(tipEdge, -1f);
            tipEdge.gameObject.AddComponent<Outline>().effectColor = new Color(0.72f, 0.6f, 0.38f, 0.8f);
            tipText = Label(tip, "", new Vector2(0f, 1f), new Vector2(12f, -11f),
                new Vector2(400f, 400f), 16f, TextAlignmentOptions.TopLeft);
            ((RectTransform)tipText.transform).pivot = new Vector2(0f, 1f);
            // Overflow rather than ellipsis, because ShowNodeTip sizes the box to the full text.
            tipText.overflowMode = TextOverflowModes.Overflow;
            tip.gameObject.SetActive(false);
            // Registers the tip with TipSurface, which Clear consults when placing.
            TipSurface.Mark(tip);
        }

        /// <summary>
        /// Tears down and rebuilds every child of the root from the current class list, and Open
        /// calls it each time.
        /// </summary>
        internal void Fill()
        {
            // Destroy takes effect at the end of the frame, while medals is cleared at once so
            // Layout only sees the new discs.
            foreach (Transform c in root) Destroy(c.gameObject);
            medals.Clear();
            var all = Classes;
            // Build order is hover label, discs, panel, then tip. Later siblings draw on top, so
            // the tip is above the panel and the panel above the discs.
            hoverLabel = Label(root, "", new Vector2(0.5f, 0f), new Vector2(0f, 36f), new Vector2(900f, 40f),
                18f, TextAlignmentOptions.Center, Gems.GemBoardLook.Text.Accent);
            foreach (var d in all) medals.Add(Medallion(d));
            // Panel and tip are built after the discs, which reference neither.
            BuildPanel(); BuildTip();
            TipShown = "";
            Layout(true);
        }

        /// <summary>
        /// Builds one disc: portrait, shade, tree, frame, name plate, flavour line and buttons. It
        /// returns the record Layout drives.
        /// </summary>
        Medal Medallion(ClassTrees.Def d)
        {
            var s = Subclasses.Find(d.Key);
            bool locked = Locked(d);
            var m = new Medal { Def = d, Size = Small };
            // Every disc starts at the small size at the centre; Layout(true) in Fill moves it to
            // its slot.
            m.Rect = Rect("Medal_" + d.Key, root, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.one * Small);

            // The disc fills the medallion; the tree is drawn inside it.
            var circle = Rect("Circle", m.Rect, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.one * Small);
            Gems.GemBoardLook.Stretch(circle);
            var disc = circle.gameObject.AddComponent<Image>();
            disc.sprite = UiKit.Circle;
            // The disc takes raycasts so the Hover component added to it at the end receives
            // pointer events.
            disc.raycastTarget = true;
            // The tree inside is drawn only where the disc is, so none of it shows
            // past the medallion's own edge.
            circle.gameObject.AddComponent<Mask>().showMaskGraphic = false;

            // Its portrait fills the disc, clipped round by the mask.
            var art = Rect("Art", circle, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.one);
            Gems.GemBoardLook.Stretch(art);
            m.Art = art.gameObject.AddComponent<Image>();
            m.Art.sprite = UiKit.ClassArtOf(d.Key, d.Art);
            m.Art.preserveAspect = false; m.Art.raycastTarget = false;
            // Locked classes get a greyed portrait and a dulled frame.
            m.Art.color = locked ? new Color(0.38f, 0.38f, 0.38f) : Color.white;

            // A light shade over the portrait, so the tree reads above it.
            var shade = Rect("Shade", circle, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.one);
            Gems.GemBoardLook.Stretch(shade);
            var shadeImg = shade.gameObject.AddComponent<Image>();
            shadeImg.sprite = UiKit.Circle;
            shadeImg.color = new Color(0f, 0f, 0f, 0.28f);
            shadeImg.raycastTarget = false;

            // The class's tree, drawn as a layer over the portrait.
            m.Nodes = Tree(circle, m, locked);

            // The frame, redrawn at the tree's own outer ring's size.
            var ring = Rect("Ring", m.Rect, new Vector2(0.5f, 0.5f), Vector2.zero,
                Vector2.one * Small * (TreeR.FrameHalf / CanvasHalf));
            // Layout finds the frame by this exact name to resize it.
            ring.name = "Ring";
            m.Ring = ring.gameObject.AddComponent<Image>();
            m.Ring.sprite = UiKit.Frame ?? UiKit.Circle;
            m.Ring.preserveAspect = true;
            m.Ring.raycastTarget = false;
            m.Ring.color = locked ? new Color(0.55f, 0.52f, 0.48f) : Color.white;

            // The name stands on a plate above the medallion, the flavour on the disc's bottom.
            m.Plate = Rect("Plate", m.Rect, new Vector2(0.5f, 1f), new Vector2(0, 28f), new Vector2(210f, 40f));
            var name = Label(m.Plate, s?.Shown ?? d.Name, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(198f, 40f), 20f, TextAlignmentOptions.Center, Gems.GemBoardLook.Text.Header);
            // The name shrinks as far as 12 before overflowing the 198-wide plate.
            name.enableAutoSizing = true; name.fontSizeMin = 12; name.fontSizeMax = 24;
            var blurb = Label(circle,
                s?.Said ?? d.Sub ?? "", new Vector2(0.5f, 0f), new Vector2(0f, 27), new Vector2(186f, 48f), 15f,
                TextAlignmentOptions.Bottom);
            blurb.fontStyle = FontStyles.Italic; blurb.enableAutoSizing = true;
            blurb.fontSizeMin = 9; blurb.fontSizeMax = 20; blurb.name = "Flavour";

            // The buttons below the medallion: ascend (or early access) and back.
            m.Buttons = Rect("Buttons", m.Rect, new Vector2(0.5f, 0f), new Vector2(0f, -12f),
                new Vector2(Small, 44f));
            // A locked class gets an early access button in place of Ascend. Both sit at the top
            // centre of the button strip.
            m.Ascend = locked
                ? NativeButton(m.Buttons, L.Id("enc.halls.class-early-button", "Early Access"),
                    new Vector2(0.5f, 1f), new Vector2(0, 0), new Vector2(170f, 40f), EarlyAccess)
                : NativeButton(m.Buttons, L.Id("enc.halls.class-ascend", "Ascend"), new Vector2(0.5f, 1f),
                    new Vector2(0, 0), new Vector2(150f, 40f), () => Ascend(d.Key));
            // A locked class says how it opens.
            if (locked)
            {
                var note = Label(m.Buttons, L.Id("enc.halls.class-early-note",
                    "This class is in early access through our Discord: a subscription and PoV Link open it."),
                    new Vector2(0.5f, 1f), new Vector2(0f, -46f), new Vector2(285f, 40f), 14f,
                    TextAlignmentOptions.Top, Gems.GemBoardLook.Text.Accent);
                note.enableAutoSizing = true; note.fontSizeMin = 10; note.fontSizeMax = 15;
                note.name = "EarlyAccessNote";
            }
            // Back sits 170 to the right of the first button and is hidden until this disc stands
            // forward.
            m.Back = NativeButton(m.Buttons, L.Id("enc.halls.class-back", "Back"),
                new Vector2(0.5f, 1f), new Vector2(170f, 0f), new Vector2(120f, 40f), () => Forward(null));
            m.Back.gameObject.SetActive(false);

            // Hover on the disc shows a note on the bottom label for locked classes only, and a
            // click anywhere on the disc brings it forward.
            var hover = circle.gameObject.AddComponent<Hover>();
            hover.W = this; hover.M = m; hover.Text = locked ? L.Id("enc.halls.class-early2", "Early access — get it on Discord.") : "";
            return m;
        }

        // The tree is drawn through the very builder the tree window uses, at the
        // medallion's scale, and painted as its preview.
        int Tree(RectTransform circle, Medal m, bool locked)
        {
            // Views is filled by the tree window's builder, keyed by the node's local id, and
            // TestView reads it back.
            var d = m.Def;
            var ribbons = new List<(Image, string, string)>();
            var rings = new List<(Vector2[], string, string)>();
            // The layer must be named "TreeLayer", because Layout finds it by that name to scale
            // it.
            var mesh = TreeWindow.DrawClassTree(circle, "TreeLayer", d, this,
                1.7f, m.Views, ribbons, rings, out var links);
            mesh.name = "TreeLayer";
            TreeWindow.PaintClassPreview(d, locked, m.Views, ribbons, rings, links);
            // The view count becomes the disc's Nodes, which Forward reports as PreviewNodes.
            return m.Views.Count;
        }
        /// <summary>
        /// The panel's text, or empty while the panel is hidden or not yet built.
        /// </summary>
        internal string PanelShown => panel != null && panel.gameObject.activeSelf && panelText != null
            ? panelText.text : "";
        /// <summary>
        /// Builds the panel hidden. ShowPanel resizes it to its text each time a class comes
        /// forward.
        /// </summary>
        void BuildPanel()
        {
            panel = Rect("Preview", root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(PanelW, Mathf.Min(760f, 777.6f)));
            Gems.GemBoardLook.Wood(gui, panel);
            panelText = Label(panel, "", new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(PanelW - 44f, panel.sizeDelta.y - 40f), 15f, TextAlignmentOptions.TopLeft);
            panelText.overflowMode = TextOverflowModes.Ellipsis;
            // The notable list grows with every notable the subclass adds: shrink rather
            // than leave part of it out in one class and not the next.
            panelText.enableAutoSizing = true; panelText.fontSizeMin = 10; panelText.fontSizeMax = 15;
            panelText.name = "PreviewText";
            panel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds the panel's rich text in order: the name, the path and access line, optional
        /// flavour, the notables, the binding rule, and then the lock reason or a hint.
        /// </summary>
        internal static string PanelText(ClassTrees.Def d)
        {
            var s = Subclasses.Find(d.Key);
            bool locked = Locked(d);
            var sb = new StringBuilder();
            // Header colour as a hex tag, for example "#RRGGBB", reused for the name and the
            // notables heading.
            var head = "#" + ColorUtility.ToHtmlStringRGB(Gems.GemBoardLook.HeaderC);
            sb.Append("<size=24><color=" + head + ">" + (s?.Shown ?? d.Name) + "</color></size>\n");
            // With no path name the line reads as a generic ascendancy class; otherwise the path
            // name fills the localised pattern.
            var path = TreePaths.Find(Subclasses.PathOf(s))?.Name;
            var pathInfo = (Subclasses.Public(s)
                    ? L.Id("enc.halls.class-preview-common", "open to everyone")
                    : L.Id("enc.halls.class-preview-link", "early access through PoV Link"));
            sb.Append($"<size=14><color=#B8A27A>{(string.IsNullOrEmpty(path) ? L.Id("ui.tree.ascendancy-class", "Ascendancy class") : string.Format(L.Id("enc.halls.class-preview-path", "Ascendancy of the {0}"), path))} · {pathInfo}</color></size>\n");
            var said = s?.Said ?? d.Sub;
            if (!string.IsNullOrEmpty(said)) sb.Append("<i>" + said + "</i>\n");

            // Every notable and keystone: its name, then its summary.
            sb.Append("\n<color=" + head + ">" + L.Id("enc.halls.class-preview-notables", "Its notables") + "</color>\n");
            TreeWindow.Ensure();
            // Start nodes are skipped, and so is any node that is neither a notable nor a
            // keystone.
            foreach (var cn in d.Nodes)
            {
                if (cn.Start || (cn.Node.Size != NodeSize.Notable && cn.Node.Size != NodeSize.Keystone)) continue;
                var sum = "";
                // If the summary call throws, the summary stays empty and the title is still
                // listed on its own.
                if (TreeWindow.Instance != null) try { sum = TreeWindow.Instance.ClassTipSummary(d, cn); } catch { }
                sb.Append("<size=15><color=#E8C77E>" + cn.Node.Title + "</color></size>");
                if (sum.Length > 0) sb.Append("<size=13><color=#D8D2C4> - " + sum + "</color></size>");
                sb.Append("\n");
            }
            // States that the choice binds with the first node taken, matching Offers: once
            // something is spent, the altar offers no more.
            sb.Append("\n<size=14>" + L.Id("enc.halls.class-preview-binds", "The choice binds with the first node you take in its tree. Until then an altar lets you choose again; after that, only giving every class node back (for coins) frees it.") + "</size>");
            if (locked)
            {
                var why = Subclasses.Locked(s) ?? L.Id("ui.class-tree.locked", "This class is not open to you yet.");
                sb.Append("\n\n<size=14><color=#F08269>" + why + " " + L.Id("enc.halls.class-preview-look", "You can look at it, but not take it.") + "</color></size>");
            }
            else sb.Append("\n\n<size=13><color=#8E8470>" + L.Id("enc.halls.class-preview-hint", "Hover a node to read it. «Ascend» takes the class.") + "</color></size>");
            return sb.ToString();
        }

        /// <summary>
        /// Hides the panel when nothing is selected or the key has no definition; otherwise it
        /// fills, sizes and raises it.
        /// </summary>
        void ShowPanel()
        {
            if (panel == null) return;
            var d = Selected != null ? ClassTrees.Of(Selected) : null;
            if (d == null) { panel.gameObject.SetActive(false); return; }
            panelText.text = PanelText(d);
            // Panel sized to its own text.
            var want = Mathf.Min(777.6f, panelText.GetPreferredValues(panelText.text, PanelW - 44f, 0)
                .y + 44f);
            // Panel height is the text's preferred height plus 44, capped at 777.6 with a floor of
            // 220. A 500-tall text gives 544, and a 100-tall text gives 220. The text rect stays
            // 40 shorter.
            panel.sizeDelta = new Vector2(PanelW, Mathf.Max(220f, want));
            ((RectTransform)panelText.transform).sizeDelta = new Vector2(PanelW - 44f, panel.sizeDelta.y - 40f);
            panel.gameObject.SetActive(true);
            // The tip is raised again after the panel so it still draws above it.
            panel.SetAsLastSibling(); tip?.SetAsLastSibling();
        }

        /// <summary>
        /// A null key sends every disc back to the row; otherwise that class stands forward. Layout
        /// then animates the change on the following frames.
        /// </summary>
        internal void Forward(string key)
        {
            Selected = key;
            // The controller focus follows the chosen disc; an unknown key maps to index 0.
            if (key != null) focus = Mathf.Max(0, medals.FindIndex(m => m.Def.Key == key));
            // PreviewNodes is 0 when the key is null or no disc matches.
            PreviewNodes = key == null ? 0 : (medals.FirstOrDefault(m => m.Def.Key == key)?.Nodes ?? 0);
            // Only the forward disc shows Back. With no key, none does.
            foreach (var m in medals) m.Back.gameObject.SetActive(m.Def.Key == key);
            var front = medals.FirstOrDefault(m => m.Def.Key == key);
            // The chosen medal comes forwards, else its own disc paints over the others.
            if (front != null) front.Rect.SetAsLastSibling();
            // While a class is forward, the other discs hide their buttons; with none forward, all
            // show.
            foreach (var m in medals) if (m.Buttons != null) m.Buttons.gameObject.SetActive(key == null || m.Def.Key == key);
            ShowNodeTip(null, null);
            ShowPanel();
            hoverLabel?.transform.SetAsLastSibling();
            // Plays a sound at the local player's position, or at the origin when there is no
            // local player.
            HallsRun.Fx("sfx_gui_repairitem_forge", Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
        }

        /// <summary>
        /// Counts the press, reports it, and opens the early access page in the system browser.
        /// </summary>
        static void EarlyAccess() { EarlyAccessOpened++; PlayReport.Opened("early-access"); Application.OpenURL("https://community.example/invite"); }

        /// <summary>
        /// Selects the key first so Ascend treats the call as a second press and takes the class at
        /// once, unless it is locked.
        /// </summary>
        internal void TestChoose(string key)
        {
            Selected = key;
            Ascend(key);
        }
        /// <summary>
        /// Unknown or locked keys are ignored. A key that is not yet forward is brought forward,
        /// and a key already forward closes the screen and is passed to the callback.
        /// </summary>
        void Ascend(string key)
        {
            var d = ClassTrees.Of(key);
            if (d == null || Locked(d)) return;
            // Picked but not yet confirmed: the medallion stands forward and its panel
            // shows; a second press takes the class.
            if (Selected != key) { Forward(key); return; }
            // Closing before the callback means IsOpen is already false while it runs.
            Close();
            done?.Invoke(key);
        }
        internal static int EarlyAccessOpened;

        /// <summary>
        /// Computes each disc's target size and x, and the panel's x, and then either jumps to them
        /// (instant) or eases toward them.
        /// </summary>
        void Layout(bool instant)
        {
            var count = medals.Count;
            if (count == 0) return;
            // The medallions stand evenly across the space that's left, the chosen one
            // standing larger.
            float w = root != null && root.rect.width > 100 ? root.rect.width : W;
            // Small discs share the width left after 160 of margin and 40 between each pair. At
            // 1920 with 3 classes this gives min(300, 560) = 300.
            var small = Mathf.Min(Small, (w - 160f - (count - 1) * 40f) / Mathf.Max(1, count));
            var large = Mathf.Min(Large, 842.4f);
            // With a class forward, the others shrink to 80% of the small size.
            var chosenSmall = Selected != null ? small * 0.8f : small;
            // The gap between two classes that are neither chosen nor the panel shrinks
            // when the row gets tight.
            var pitch = 40f;
            // Guarded by count > 1 below, because the division by count - 1 needs at least two
            // classes.
            bool panelShown = Selected != null && panel != null;
            if (panelShown && count > 1)
            {
                // At width 1920 with 3 classes: space 1840, and large = min(820, max(480, 1840 -
                // 420 - 80 - 150)) = 820.
                float space = w - 80f;
                large = Mathf.Min(large, Mathf.Max(480f,
                    space - PanelW - 80f - (count - 1) * 75f));
                // Then each = (1840 - 820 - 420 - 80) / 2 = 260, so the others become min(240,
                // 208) = 208, and the pitch is min(40, 52) = 40.
                float each = (space - large - PanelW - 80f) / (count - 1);
                chosenSmall = Mathf.Min(chosenSmall, each * 0.8f);
                pitch = Mathf.Min(40f, each * 0.2f);
            }
            else if (panelShown) large = Mathf.Min(large, w - 80f - PanelW - 40f);

            // The panel stands in the row right after the chosen class, never over it.
            var row = new List<(Medal m, float width)>();
            // A slot is wide when it is the panel or the chosen disc; any gap touching a wide slot
            // is the full Gap.
            bool Wide(int t) => row[t].m == null || row[t].m.Def.Key == Selected;
            foreach (var m in medals)
            {
                bool chosen = m.Def.Key == Selected;
                row.Add((m, chosen ? large : chosenSmall));
                // The panel gets its own slot directly after the chosen disc, so it never overlaps
                // it.
                if (chosen && panelShown) row.Add((null, PanelW));
            }
            float width = 0;
            // Beside the chosen class or the panel the gap stays full; elsewhere it is the pitch.
            for (int i = 0; i < row.Count; i++)
                width += row[i].width + (i + 1 < row.Count ? (Wide(i) || Wide(i + 1) ? Gap : pitch) : 0f);
            // The row is centred on x = 0. Continuing the example, the widths are 208, 820, 420
            // and 208 with three gaps of 40, 1776 in all, so the row starts at -888.
            float at = -width / 2f;
            var target = new Dictionary<Medal, float>();
            for (int i = 0; i < row.Count; i++)
            {
                // Each slot's centre is its left edge plus half its width: the discs land at -784,
                // -230 and 784, and the panel at 430.
                var x = at + row[i].width / 2f;
                at += row[i].width + (i + 1 < row.Count ? (Wide(i) || Wide(i + 1) ? Gap : pitch) : 0f);
                if (row[i].m != null) target[row[i].m] = x;
                else
                {
                    // The factor 1 - exp(-dt / 0.09) eases the value toward its target with a
                    // 0.09-second time constant, whatever the frame rate; at 60 fps it closes
                    // about 17% of the gap per frame.
                    panelX = instant ? x : Mathf.Lerp(panelX, x, 1f - Mathf.Exp(-Time.unscaledDeltaTime / 0.09f));
                    panel.anchoredPosition = new Vector2(panelX, -10f);
                }
            }
            foreach (var m in medals)
            {
                var s = m.Def.Key == Selected ? large : chosenSmall;
                var x = target[m];
                // Size and X are stored on the disc, so each frame's easing starts from where the
                // last one ended.
                if (instant) { m.Size = s; m.X = x; }
                else { m.Size = Mathf.Lerp(m.Size, s, 1f - Mathf.Exp(-Time.unscaledDeltaTime / 0.09f)); m.X = Mathf.Lerp(m.X, x, 1f - Mathf.Exp(-Time.unscaledDeltaTime / 0.09f)); }
                // The forward disc sits 10 below centre; while it shows, the others rise to 40
                // above.
                var y = m.Def.Key == Selected ? -10f : (Selected != null ? 40f : 0f);
                m.Rect.sizeDelta = new Vector2(m.Size, m.Size);
                m.Rect.anchoredPosition = new Vector2(m.X, y);
                // The frame redrawn at the tree's own outer ring's size, which is the size
                // the tree's look is tuned for.
                float k = m.Size / Small;
                // The frame keeps the same ratio to the disc that Medallion gave it at the small
                // size.
                if (m.Rect.Find("Ring") is RectTransform r)
                    r.sizeDelta = Vector2.one * m.Size * (TreeR.FrameHalf / CanvasHalf);
                var layer = m.Rect.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(t => t.name == "TreeLayer");
                // The tree layer is scaled so its drawn half-width, CanvasHalf, maps onto half the
                // disc's current size.
                if (layer != null) layer.localScale = Vector3.one * (m.Size / 2f / CanvasHalf);
                // The name plate hides on discs smaller than 110.
                if (m.Plate != null) m.Plate.gameObject.SetActive(m.Size >= 110f);
                if (m.Plate != null)
                {
                    // The plate grows with the disc up to 1.4 times: at size 820, k is about 2.7
                    // and is clamped to 1.4, so the plate is 574 wide and 56 tall and sits 39.2
                    // above the disc.
                    m.Plate.sizeDelta = new Vector2(m.Size * 0.7f, 40f * Mathf.Clamp(k, 1f, 1.4f));
                    m.Plate.anchoredPosition = new Vector2(0f, 28f * Mathf.Clamp(k, 1f, 1.4f));
                }
                var flavour = m.Rect.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(t => t.name == "Flavour");
                if (flavour != null)
                {
                    // At the small size this gives 186 x 48 raised 27, the same values Medallion
                    // builds with.
                    flavour.sizeDelta = new Vector2(m.Size * 0.62f, m.Size * 0.16f);
                    flavour.anchoredPosition = new Vector2(0f, m.Size * 0.09f);
                }
                if (m.Buttons != null) m.Buttons.sizeDelta = new Vector2(m.Size, 44f);
                // The focus highlight shows only while nothing is forward, and never recolours a
                // locked disc's frame.
                var spot = medals.IndexOf(m) == focus && Selected == null;
                if (m.Ring != null && !Locked(m.Def)) m.Ring.color = spot ? new Color(1f, 0.9f, 0.7f) : Color.white;
            }
        }

        /// <summary>
        /// Half the size of the tree as drawn; frame and tree scale are given as ratios to it.
        /// </summary>
        const float CanvasHalf = 458.92102f;
        const float W = 1920f;
        const float H = 1080f;
        const float Small = 300f;
        const float Large = 820f;

        /// <summary>
        /// Runs every frame while open: it animates the layout, keeps the tip placed, and handles
        /// Escape and controller input.
        /// </summary>
        void Update()
        {
            if (!IsOpen) return;
            Layout(false);
            PlaceTip();
            // Escape or B first sends a forward class back; only a second press closes the screen.
            if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))
            {
                if (Selected != null) { Forward(null); return; }
                Close(); return;
            }
            // A controller moves the focus with the dpad, bringing the class forward when one
            // already stands forward, and the button first brings the focused class forward,
            // then takes it.
            if (ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyTabLeft"))
            { focus = (focus - 1 + medals.Count) % Mathf.Max(1, medals.Count); if (Selected != null) Forward(medals[focus].Def.Key); }
            // Focus wraps around the row, so with 3 classes, left from 0 goes to (0 - 1 + 3) % 3 =
            // 2. When a class is already forward, moving also brings the new focus forward.
            if (ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyTabRight"))
            { focus = (focus + 1) % Mathf.Max(1, medals.Count); if (Selected != null) Forward(medals[focus].Def.Key); }
            // A first press of A brings the focused class forward; a press while a class is
            // forward goes to Ascend.
            if (ZInput.GetButtonDown("JoyButtonA") && medals.Count > 0)
            {
                // The focus is clamped in case the medal list has changed since it was last set.
                var m = medals[Mathf.Clamp(focus, 0, medals.Count - 1)];
                if (Selected == null) Forward(m.Def.Key); else Ascend(m.Def.Key);
            }
        }

        /// <summary>
        /// Brings a class forward and snaps the layout at once, without easing.
        /// </summary>
        internal void TestSelect(string key)
        {
            Forward(key);
            Layout(true);
        }
        /// <summary>
        /// Closes and passes the current selection, which may be null, straight to the callback.
        /// </summary>
        internal void TestConfirm()
        {
            var key = Selected;
            Close();
            done?.Invoke(key);
        }

        // Every node view the medallions carry.
        internal int TipTargets => root == null ? 0
            : root.GetComponentsInChildren<TreeWindow.ClassNodeView>(true).Length;
        /// <summary>
        /// The root rect of the disc for a key, or null.
        /// </summary>
        internal RectTransform TestMedal(string key)
            => medals.FirstOrDefault(m => m.Def.Key == key)?.Rect;
        /// <summary>
        /// The node view with that local id on that class's disc, or null if either is missing.
        /// </summary>
        internal TreeWindow.ClassNodeView TestView(string key, string local)
            => medals.FirstOrDefault(x => x.Def.Key == key) is Medal m && m.Views.TryGetValue(local, out var v) ? v : null;
        /// <summary>
        /// HoverText is what ShowHover writes to the bottom label; medals is rebuilt by every Fill.
        /// </summary>
        internal string HoverText = ""; readonly List<Medal> medals = new();
        internal string TipShown = "";

        /// <summary>
        /// One disc's record: its definition, the parts Layout resizes, its current animated size
        /// and x, and its node views.
        /// </summary>
        sealed class Medal
        {
            public ClassTrees.Def Def;
            public RectTransform Rect;
            public float Size, X;
            public Image Ring;
            public UnityEngine.UI.Image Art;
            public UnityEngine.UI.Button Ascend, Back;
            public RectTransform Buttons;
            public RectTransform Plate;
            public int Nodes;
            public readonly Dictionary<string, TreeWindow.ClassNodeView> Views = new();
        }
        /// <summary>
        /// Sits on each disc and forwards pointer events to the window.
        /// </summary>
        sealed class Hover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
        {
            public HallsClassWindow W;
            public Medal M;
            public string Text;
            /// <summary>
            /// Hover text is set and shown at once; leaving the disc clears it.
            /// </summary>
            public void OnPointerEnter(PointerEventData e) { W.HoverText = Text ?? ""; W.ShowHover(); }
            public void OnPointerExit(PointerEventData e) { W.HoverText = ""; W.ShowHover(); }
            public void OnPointerClick(PointerEventData e) { W.Forward(M.Def.Key); }
        }

        // While the screen shows, the game counts its menu as visible.
        [HarmonyPatch(typeof(Menu), nameof(Menu.IsVisible))]
        static class MenuVisible { static void Postfix(ref bool __result) { if (HallsClassWindow.IsOpen) __result = true; } }
        /// <summary>
        /// Harmony runs the prefix before Menu.Update on every frame.
        /// </summary>
        [HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
        static class EscStops
        {
            static void Prefix(Menu __instance)
            {
                // While open and for two frames after closing, the hidden menu's frame count
                // is reset, so the same Escape doesn't open it.
                if (!HallsClassWindow.IsOpen && Time.frameCount - HallsClassWindow.closedFrame > 2) return;
                // A menu that is actually showing is left alone.
                if (__instance.m_root != null && __instance.m_root.gameObject.activeSelf) return;
                // Zeroing the menu's hidden-frame count holds it back, so the Escape that closed
                // this screen does not also open the menu.
                __instance.m_hiddenFrames = 0;
            }
        }
        /// <summary>
        /// Harmony skips the original when a prefix returns false.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
        static class Cursor
        {
            static bool Prefix()
            {
                // While the screen is open, mouse capture is replaced with an unlocked, visible
                // cursor so the discs can be clicked; otherwise the game's own logic runs.
                if (!HallsClassWindow.IsOpen) return true;
                ZCursor.LockState = CursorLockMode.None; ZCursor.Show();
                return false;
            }
        }
    }
}
