using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gear;
using PassiveTree.Gems;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.Encounters.Halls
{
    // Halls exit: the player picks an ascendancy class from its medallion and tree.
    public class HallsClassWindow : MonoBehaviour
    {
        static HallsClassWindow inst;
        public static bool IsOpen { get { return inst != null && inst.root != null && inst.root.gameObject.activeSelf; } }
        internal static HallsClassWindow Instance { get { return inst; } }

        Canvas canvas;
        RectTransform root;
        InventoryGui gui;
        TMP_FontAsset font;
        Action<string> done;
        TMP_Text hoverLabel;

        public static void Open(Action<string> confirmed)
        {
            if (inst == null)
            {
                // Built only once and kept across scene loads. Later opens reuse the same object
                // and rebuild only its contents.
                var go = new GameObject("PT_HallsClassChoice");
                DontDestroyOnLoad(go);
                inst = go.AddComponent<HallsClassWindow>();
                inst.Build();
            }
            // Every open resets the callback, preview, focus and hover text, so nothing carries
            // over from the last visit.
            inst.done = confirmed;
            inst.Selected = null;
            inst.focus = 0;
            inst.HoverText = "";
            inst.root.gameObject.SetActive(true);
            inst.Fill();
        }

        /// <summary>
        /// The closing frame is recorded only when the window really was open, so the Escape guard
        /// in the menu patch reacts to a real close and not to a repeat call.
        /// </summary>
        public static void Close() { if (IsOpen) closedFrame = Time.frameCount; if (inst != null && inst.root != null) inst.root.gameObject.SetActive(false); }
        /// <summary>
        /// Starts well in the past so that the first frames of a session never count as "just
        /// closed".
        /// </summary>
        static int closedFrame = -10;

        // Circles laid out centered around the menu's centre, with one
        // selected circle growing bigger than others when expanded.
        readonly List<Medal> medals = new List<Medal>();
        internal string HoverText = "";
        const float W = 1920f, H = 1080f;
        const float Small = 300f, Large = 820f, Gap = 40f;

        internal string Selected;
        int focus;

        internal static List<ClassTrees.Def> Classes
        {
            get
            {
                // Only classes that are shown, fit the current path, and have a tree with at least
                // one node get a medallion.
                return Subclasses.Shown.Where(Subclasses.PathFits)
                    .Select(s => ClassTrees.Of(s.Key))
                    .Where(d => d != null && d.Nodes.Count > 0).ToList();
            }
        }

        // The test sees exactly what the player sees.
        internal static List<ClassTrees.Def> ClassesForTest { get { return Classes; } }
        // Offered at the Halls exit while some class is open and the
        // player has not yet spent points in a chosen class.
        internal static bool Offers(Player p)
        {
            // With no unlocked class there is nothing to pick, so the window is not offered.
            if (!Classes.Exists(d => !Locked(d))) return false;
            var chosen = ClassTrees.Chosen(p);
            if (chosen == null) return true;
            var mine = ClassTrees.Of(chosen);
            // Offered again only while the chosen class has no points spent. If the chosen class
            // has no tree, it is not offered.
            return mine != null && ClassTrees.Spent(mine, ClassTrees.Choices(p, mine)) == 0;
        }
        internal static bool Locked(ClassTrees.Def d)
        {
            var s = Subclasses.Find(d.Key);
            // A class with no subclass entry counts as locked.
            return s == null || !Subclasses.Usable(s);
        }

        void Build()
        {
            gui = InventoryGui.instance;
            font = (gui != null && gui.m_recipeDecription != null) ? gui.m_recipeDecription.font : null;
            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order draws this overlay above the game's own canvases.
            canvas.sortingOrder = 650;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(W, H);
            // Matching on height keeps the 1080 vertical layout on wide screens, and the side
            // margins vary instead.
            scaler.matchWidthOrHeight = 1f;
            gameObject.AddComponent<GraphicRaycaster>();
            root = GemBoardLook.Child("Root", transform);
            GemBoardLook.Stretch(root);
            var bd = root.gameObject.AddComponent<Image>();
            bd.color = new Color(0f, 0f, 0f, 0.78f);
            // The dimmed backdrop catches clicks so they do not reach what lies behind it.
            bd.raycastTarget = true;
            root.gameObject.SetActive(false);
        }

        static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            var r = GemBoardLook.Child(name, parent);
            r.anchorMin = r.anchorMax = r.pivot = anchor;
            r.anchoredPosition = pos;
            r.sizeDelta = size;
            return r;
        }

        TMP_Text Label(Transform parent, string text, Vector2 anchor, Vector2 pos, Vector2 size,
            float fs, TextAlignmentOptions align, GemBoardLook.Text kind)
        {
            var t = UiKit.TextOn(Rect("Label", parent, anchor, pos, size).gameObject, GemBoardLook.FontOf(gui, kind, font));
            GemBoardLook.Style(t, gui, kind);
            t.fontSize = fs;
            t.text = text;
            t.alignment = align;
            t.richText = true;
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }

        Button NativeButton(Transform parent, string text, Vector2 anchor, Vector2 pos, Vector2 size, Action action)
        {
            // Clone the game's Craft button — the same prefab the rest of the
            // inventory uses, so these buttons look native instead of
            // like redrawn colored boxes. Falls back to UiKit's own button.
            if (gui == null || gui.m_craftButton == null)
                return UiKit.Button(parent, text, anchor, pos, size, () => action(), 15);
            var v = new NativeVisual((RectTransform)gui.m_craftButton.transform, parent);
            var g = v.Root; g.name = "Button";
            g.anchorMin = g.anchorMax = g.pivot = anchor;
            g.anchoredPosition = pos; g.sizeDelta = size;
            // The clone is reset to unit scale and activated, since it is copied from a live
            // prefab that may differ in both.
            g.localScale = Vector3.one;
            g.gameObject.SetActive(true);
            var b = v.Button(gui.m_craftButton);
            b.onClick.AddListener(() => action());
            var txt = g.GetComponentInChildren<TMP_Text>(true);
            if (txt != null) { txt.text = text; txt.enabled = true; txt.fontSize = 16; }
            return b;
        }

        internal void ShowHover() { if (hoverLabel != null) hoverLabel.text = HoverText; }

        // What hovering a tree node tells the player, in the same words the
        // rest of the mod uses: TreeWindow.KindWord, Wiki.Mark, and
        // DescribeAll for the game's own numbers.
        // Start nodes are the ascendancy entry — their title is the class
        // itself and there is nothing to read between them.
        internal static string NodeTipText(ClassTrees.Def d, ClassTrees.ClassNode cn)
        {
            var n = cn.Node;
            // The class's own name and sentence — the same place the medallion
            // shows them.
            var sub = Subclasses.Find(d.Key);
            string cls = sub?.Shown ?? d.Name;
            // A start node shows the class name and sentence instead of an effect.
            if (cn.Start)
                return "<b>" + cls + "</b>\n<size=14><color=#B8A27A>" + L.Id("ui.tree.ascendancy-class", "Ascendancy class")
                    + "</color></size>\n" + (sub?.Said ?? d.Sub ?? "");
            string body;
            if (n.Mods.Count == 0)
                // Shown node with no card yet: still explained, in the
                // same place an effect would be, and clearly still to come.
                body = string.IsNullOrEmpty(n.Extra)
                    ? "<i><color=#8E8470>" + L.Id("ui.class-tree.no-effect-yet", "Its effect is not in yet.") + "</color></i>"
                    : n.Told;
            else
            {
                // If describing the node's numbers throws, the body is left empty rather than
                // breaking the tooltip.
                try { body = StatText.DescribeAll(n.Mods); } catch { body = ""; }
                // Mechanics still to come are noted, never silently left blank.
                if (!string.IsNullOrEmpty(n.Extra)) body = body + "\n<i><color=#8E8470>" + n.Told + "</color></i>";
            }
            // Named the way the game names small, notable and keystone, with
            // the class's own name beside it.
            return "<b>" + n.Title + "</b>\n"
                 + "<size=14><color=#B8A27A>" + TreeWindow.KindWord(n.Size) + " · " + cls + "</color></size>\n"
                 + Wiki.Mark(body);
        }

        RectTransform tip;
        TMP_Text tipText;
        internal string TipShown = "";

        internal void ShowNodeTip(ClassTrees.Def d, ClassTrees.ClassNode cn)
        {
            if (tip == null) return;
            if (d == null || cn == null)
            {
                TipShown = "";
                tip.gameObject.SetActive(false);
                return;
            }
            TipShown = NodeTipText(d, cn);
            tipText.text = TipShown;
            // Size the panel to its text before placing it.
            var pv = tipText.GetPreferredValues(TipShown, 400f, 0f);
            // Width is the text plus padding, kept between 200 and 420. A 300-wide text gives 324,
            // and height is the text height plus 22.
            tip.sizeDelta = new Vector2(Mathf.Min(420f, Mathf.Max(200f, pv.x + 24f)), pv.y + 22f);
            tip.gameObject.SetActive(true);
            tip.SetAsLastSibling();
            PlaceTip();
        }

        // Follows the mouse beside the node, kept inside the menu.
        void PlaceTip()
        {
            if (tip == null || !tip.gameObject.activeSelf) return;
            Vector2 local;
            // A null camera is what a screen-space overlay canvas expects. If the point cannot be
            // mapped, the tip stays where it was.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(root, Input.mousePosition, null, out local)) return;
            var s = tip.sizeDelta;
            var half = root.rect.size * 0.5f;
            float x = local.x + 22f, y = local.y - 22f;
            // When the tip would pass the right edge (with 8 units of margin), it flips to the
            // left of the cursor.
            if (x + s.x > half.x - 8f) x = local.x - 22f - s.x;
            // When the tip would pass the bottom edge, it is pushed up so its lower edge sits 8
            // units above it.
            if (y - s.y < -half.y + 8f) y = -half.y + 8f + s.y;
            tip.anchoredPosition = new Vector2(x, y);
        }

        void BuildTip()
        {
            tip = Rect("NodeTip", root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(420f, 120f));
            // The top-left pivot makes anchoredPosition the tip's corner, which PlaceTip's edge
            // checks rely on.
            tip.pivot = new Vector2(0f, 1f);
            var ti = tip.gameObject.AddComponent<Image>();
            ti.color = new Color(0.06f, 0.06f, 0.06f, 0.94f);
            ti.raycastTarget = false;
            var edge = Rect("Edge", tip, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            GemBoardLook.Stretch(edge, -1f);
            edge.gameObject.AddComponent<Outline>().effectColor = new Color(0.72f, 0.6f, 0.38f, 0.8f);
            tipText = Label(tip, "", new Vector2(0f, 1f), new Vector2(12f, -11f), new Vector2(400f, 400f),
                16f, TextAlignmentOptions.TopLeft, GemBoardLook.Text.Body);
            tipText.rectTransform.pivot = new Vector2(0f, 1f);
            // Overflow replaces the ellipsis Label sets, so text that was measured is never cut
            // short.
            tipText.overflowMode = TextOverflowModes.Overflow;
            tip.gameObject.SetActive(false);
        }

        internal void Fill()
        {
            // Clear old
            foreach (Transform child in root) UnityEngine.Object.Destroy(child.gameObject);
            medals.Clear();
            var defs = Classes;

            hoverLabel = Label(root, "", new Vector2(0.5f, 0f), new Vector2(0f, 36f), new Vector2(900f, 40f),
                18f, TextAlignmentOptions.Center, GemBoardLook.Text.Accent);

            foreach (var d in defs) medals.Add(Medallion(d));
            // The tip is built after the medallions, so it starts above them. ShowNodeTip also
            // moves it to the end on every show.
            BuildTip();
            TipShown = "";
            Layout(true);
        }

        Medal Medallion(ClassTrees.Def d)
        {
            var u = Subclasses.Find(d.Key);
            bool locked = Locked(d);

            // Root medallion: circle of the screen's tree background.
            var m = new Medal { Def = d, Size = Small };
            m.Rect = Rect("Medal_" + d.Key, root, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(Small, Small));
            var circle = Rect("Circle", m.Rect, new Vector2(0.5f, 0.5f), Vector2.zero,
                Vector2.one * Small);
            GemBoardLook.Stretch(circle);
            var cImg = circle.gameObject.AddComponent<Image>();
            // The screen's own circle sprite.
            cImg.sprite = UiKit.Circle;
            cImg.raycastTarget = true;
            // Mask this circle's own children (the tree) to its bounds, so
            // artwork does not run out past the medallion.
            circle.gameObject.AddComponent<Mask>().showMaskGraphic = false;

            // The class's own artwork, clipped to the circle behind its tree.
            var art = Rect("Art", circle, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.one);
            GemBoardLook.Stretch(art);
            m.Art = art.gameObject.AddComponent<Image>();
            m.Art.sprite = UiKit.ClassArtOf(d.Key, d.Art);
            m.Art.preserveAspect = false;
            m.Art.raycastTarget = false;
            if (locked) m.Art.color = new Color(0.38f, 0.38f, 0.38f, 1f);

            // Shade the artwork behind the tree.
            var shade = Rect("Shade", circle, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.one);
            GemBoardLook.Stretch(shade);
            var shImg = shade.gameObject.AddComponent<Image>();
            shImg.sprite = UiKit.Circle;
            shImg.color = new Color(0f, 0f, 0f, 0.28f);
            shImg.raycastTarget = false;

            // Nodes holds the number of drawn nodes, read later by PreviewNodes.
            m.Nodes = Tree(circle, d, locked);

            // The screen's own frame, on the medallion. Sits over the circle,
            // under the class name.
            var ring = Rect("Ring", m.Rect, new Vector2(0.5f, 0.5f), Vector2.zero,
                Vector2.one * Small * (TreeR.FrameHalf / 458.92102f));
            ring.name = "Ring";
            m.Ring = ring.gameObject.AddComponent<Image>();
            m.Ring.sprite = UiKit.Frame ?? UiKit.Circle;
            m.Ring.preserveAspect = true;
            m.Ring.raycastTarget = false;
            // Locked classes get a dull rim.
            m.Ring.color = locked ? new Color(0.55f, 0.52f, 0.48f, 1f) : Color.white;

            // Plate for the name above the circle.
            m.Plate = Rect("Plate", m.Rect, new Vector2(0.5f, 1f), new Vector2(0f, 28f),
                new Vector2(210f, Gap));
            var plate = m.Plate;
            var nameTxt = Label(plate, u?.Shown ?? d.Name, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(198f, Gap), 20f, TextAlignmentOptions.Center, GemBoardLook.Text.Header);
            nameTxt.enableAutoSizing = true;
            nameTxt.fontSizeMin = 12f;
            nameTxt.fontSizeMax = 24f;

            var flav = Label(circle, u?.Said ?? d.Sub ?? "",
                new Vector2(0.5f, 0f), new Vector2(0f, Small * 0.09f),
                new Vector2(186f, 48f), 15f, TextAlignmentOptions.Bottom,
                GemBoardLook.Text.Body);
            flav.fontStyle = FontStyles.Italic;
            flav.enableAutoSizing = true;
            flav.fontSizeMin = 9f;
            flav.fontSizeMax = 20f;
            flav.name = "Flavour";

            m.Buttons = Rect("Buttons", m.Rect, new Vector2(0.5f, 0f), new Vector2(0f, -12f),
                new Vector2(Small, 44f));
            m.Ascend = locked
                ? NativeButton(m.Buttons, L.Id("enc.halls.class-early-button", "Early Access"), new Vector2(0.5f, 1f), new Vector2(0f, 0f),
                    new Vector2(170f, 40f), EarlyAccess)
                : NativeButton(m.Buttons, L.Id("enc.halls.class-ascend", "Ascend"),
                    new Vector2(0.5f, 1f), new Vector2(0f, 0f), new Vector2(150f, 40f),
                    () => Ascend(d.Key));
            if (locked)
            {
                // How a locked class is opened: early access through Discord.
                var link = Label(m.Buttons, L.Id("enc.halls.class-early-note", "This class is in early access through our Discord: a subscription and PoV Link open it."),
                    new Vector2(0.5f, 1f), new Vector2(0f, -46f), new Vector2(285f, 40f), 14f,
                    TextAlignmentOptions.Top, GemBoardLook.Text.Accent);
                link.enableAutoSizing = true;
                link.fontSizeMin = 10f;
                link.fontSizeMax = 15f;
                link.name = "EarlyAccessNote";
            }
            // Back on this medallion: mirror of Ascend's style
            m.Back = NativeButton(m.Buttons, L.Id("enc.halls.class-back", "Back"), new Vector2(0.5f, 1f),
                new Vector2(170f, 0f), new Vector2(120f, 40f), new Action(() => Forward(null)));
            // Back stays hidden until this medallion is previewed. Forward shows it only on the
            // Selected one.
            m.Back.gameObject.SetActive(false);

            var hover = circle.gameObject.AddComponent<Hover>();
            hover.W = this; hover.M = m;
            // Only locked classes set hover text. Open classes clear the label on enter.
            hover.Text = locked ? L.Id("enc.halls.class-early2", "Early access — get it on Discord.") : "";
            return m;
        }

        // The class's tree, scaled to the medallion: links first, then
        // each node with its background, icon and frame.
        int Tree(RectTransform circle, ClassTrees.Def d, bool locked)
        {
            var layer = Rect("Tree", circle, new Vector2(0.5f, 0.5f), Vector2.zero,
                Vector2.one);
            GemBoardLook.Stretch(layer);
            layer.name = "TreeLayer";
            foreach (var ln in d.Links)
            {
                ClassTrees.ClassNode a, b;
                // A link is skipped when either end is not a node of this tree.
                if (!d.ById.TryGetValue(ln.Key, out a) || !d.ById.TryGetValue(ln.Value, out b)) continue;
                var delta = b.Node.Pos - a.Node.Pos;
                var img = UiKit.Image(layer, "Link", UiKit.White,
                    locked ? new Color(0.5f, 0.5f, 0.5f, 0.5f) : new Color(0.95f, 0.85f, 0.6f, 0.75f));
                img.raycastTarget = false;
                var rt = img.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                // Each link is a white bar centred between its nodes, as long as their distance, 6
                // units thick, and turned to their angle.
                rt.anchoredPosition = (a.Node.Pos + b.Node.Pos) * 0.5f;
                rt.sizeDelta = new Vector2(delta.magnitude, 6f);
                rt.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
            }
            int drawn = 0;
            foreach (var cn in d.Nodes)
            {
                var n = cn.Node;
                // Start nodes draw at 64 × 1.7 = 108.8 units. Other nodes use their style size ×
                // 1.25 × 1.7.
                float s = (cn.Start ? 64f : TreeStyle.Size(n.Size) * 1.25f) * 1.7f;
                var go = UiKit.Go("Node_" + cn.Local, layer);
                UiKit.Rect(go, new Vector2(0.5f, 0.5f), n.Pos, new Vector2(s, s));
                if (cn.Start && UiKit.ClassStartArt != null)
                {
                    // With start art, the node is resized to 0.75 of a notable's size before the
                    // art is added.
                    float gemS = TreeStyle.Size(NodeSize.Notable) * 0.75f * 1.7f;
                    UiKit.Rect(go, new Vector2(0.5f, 0.5f), n.Pos, new Vector2(gemS, gemS));
                    var (bg, icon) = UiKit.ClassStart(go.transform);
                    if (locked) icon.color = new Color(0.6f, 0.6f, 0.6f, 1f);
                    // The start node gets a hover only when its background exists.
                    if (bg != null) { bg.raycastTarget = true; AddNodeHover(go, d, cn); }
                    drawn++;
                    continue;
                }
                var nodeIcon = UiKit.NodeIcon(n);
                // A node with no icon yet draws smaller, not full-size, so
                // the tree never looks broken while it fills in.
                if (nodeIcon == null) { s *= 0.6f; UiKit.Rect(go, new Vector2(0.5f, 0.5f), n.Pos, new Vector2(s, s)); }
                var bgRect = UiKit.Image(go.transform, "Bg", UiKit.Circle,
                    nodeIcon != null ? new Color(0.07f, 0.08f, 0.08f, 0.95f)
                                     : new Color(0.07f, 0.08f, 0.08f, 0.35f));
                // The background is inset 6% on each side and the icon 16%, so the frame overlaps
                // both.
                UiKit.Stretch(bgRect.gameObject, s * 0.06f, s * 0.06f, s * 0.06f, s * 0.06f);
                bgRect.raycastTarget = true;
                AddNodeHover(bgRect.gameObject, d, cn);
                if (nodeIcon != null)
                {
                    var ic = UiKit.Image(go.transform, "Icon", nodeIcon, locked ? new Color(0.6f, 0.6f, 0.6f, 1f) : Color.white);
                    UiKit.Stretch(ic.gameObject, s * 0.16f, s * 0.16f, s * 0.16f, s * 0.16f);
                    ic.raycastTarget = false;
                    ic.preserveAspect = true;
                }
                var frame = UiKit.NodeFrame(n.Size, 0);
                if (frame != null)
                {
                    var fr = UiKit.Image(go.transform, "Frame", frame, Color.white);
                    UiKit.Stretch(fr.gameObject, 0f, 0f, 0f, 0f);
                    fr.raycastTarget = false;
                }
                drawn++;
            }
            return drawn;
        }

        // Hovering a node shows its description in the tip panel.
        void AddNodeHover(GameObject go, ClassTrees.Def d, ClassTrees.ClassNode cn)
        {
            var h = go.AddComponent<NodeHover>();
            h.W = this; h.Def = d; h.Node = cn;
        }

        internal int PreviewNodes { get; private set; }
        internal void Forward(string key)
        {
            Selected = key;
            // The previewed class takes the front even if it was hidden
            // behind a neighbour, so its tree and name read cleanly.
            if (key != null)
                focus = Mathf.Max(0, medals.FindIndex(m => m.Def.Key == key));
            // Zero when nothing is previewed or the key is not shown.
            PreviewNodes = key == null ? 0 : (medals.FirstOrDefault(m => m.Def.Key == key)?.Nodes ?? 0);
            foreach (var m in medals)
            {
                m.Back.gameObject.SetActive(m.Def.Key == key);
            }
            var targetMedal = medals.FirstOrDefault(m => m.Def.Key == key);
            // Moving the medallion last in the hierarchy draws it above its neighbours. The hover
            // label is then moved after it so it stays on top.
            if (targetMedal != null) targetMedal.Rect.SetAsLastSibling();
            // Hover text stays on top of the medallions.
            hoverLabel?.transform.SetAsLastSibling();
            HallsRun.Fx("sfx_gui_repairitem_forge", Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
        }

        // Unfinished classes hand the player a Discord link for early access.
        internal static int EarlyAccessOpened;
        static void EarlyAccess()
        {
            EarlyAccessOpened++;
            PlayReport.Opened("early-access");
            Application.OpenURL("https://discord.gg/example");
        }
        internal void TestChoose(string key) { Selected = key; Ascend(key); }
        void Ascend(string key)
        {
            var d = ClassTrees.Of(key);
            // Unknown keys and locked classes never confirm.
            if (d == null || Locked(d)) return;
            // The first Ascend on a class that is not previewed only previews it. Confirming takes
            // a second press while that class is Selected.
            if (Selected != key) { Forward(key); return; }
            // Closing comes before the callback, so the callback runs with the window already
            // hidden and may reopen it.
            Close();
            done?.Invoke(key);
        }

        void Layout(bool instant)
        {
            int n = medals.Count;
            if (n == 0) return;
            // Everything is always visible. The picked class takes a big
            // plate and everything else sits as a small reference disc, so
            // the whole screen reads as one composition, never scattered
            // circles.
            float small = Mathf.Min(Small, (1760f - (n - 1) * Gap) / Mathf.Max(1, n));
            float large = Mathf.Min(Large, 842.39996f);
            float total = 0f;
            // The row width counts the previewed class at full size and the others at 80% of
            // small, with gaps only between medallions. With nothing Selected every disc counts at
            // small size.
            foreach (var m in medals) total += ((m.Def.Key == Selected) ? large : (Selected == null ? small : small * 0.8f)) + Gap;
            total -= Gap;
            // The row starts at minus half its width, so it is centred on the menu's centre.
            float x = -total / 2f;
            foreach (var m in medals)
            {
                float target = (m.Def.Key == Selected) ? large : (Selected == null ? small : small * 0.8f);
                float target0 = x + target / 2f;
                x += target + Gap;
                if (instant) { m.Size = target; m.X = target0; }
                else { m.Size = Mathf.Lerp(m.Size, target, 1f - Mathf.Exp(-Time.unscaledDeltaTime / 0.09f)); m.X = Mathf.Lerp(m.X, target0, 1f - Mathf.Exp(-Time.unscaledDeltaTime / 0.09f)); }
                // The previewed medallion sits slightly low, and the others drop by Gap while one
                // is previewed.
                float y = (m.Def.Key == Selected) ? -10f : (Selected != null ? Gap : 0f);
                m.Rect.sizeDelta = new Vector2(m.Size, m.Size);
                m.Rect.anchoredPosition = new Vector2(m.X, y);
                // Readability scale for the enlarged circle.
                float k = m.Size / Small;
                // The frame and the drawn tree scale with the medallion too.
                var frame = m.Rect.Find("Ring") as RectTransform;
                if (frame != null) frame.sizeDelta = Vector2.one * m.Size * (TreeR.FrameHalf / 458.92102f);
                // Scale the tree layer's content with the medallion, so its
                // nodes do not stay at native pixel size.
                var treeLayer = m.Rect.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(r => r.name == "TreeLayer");
                // Tree node positions are in the tree's own units, and this scale fits them to the
                // medallion's current size. The frame uses the same divisor, so tree and ring stay
                // in step.
                if (treeLayer != null) treeLayer.localScale = Vector3.one * (m.Size / 2f / 458.92102f);
                if (m.Plate != null)
                {
                    // Tall enough for its outlined text.
                    m.Plate.sizeDelta = new Vector2(m.Size * 0.7f, Gap * Mathf.Clamp(k, 1f, 1.4f));
                    m.Plate.anchoredPosition = new Vector2(0f, 28f * Mathf.Clamp(k, 1f, 1.4f));
                }
                var flav = m.Rect.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(r => r.name == "Flavour");
                if (flav != null) { flav.sizeDelta = new Vector2(m.Size * 0.62f, m.Size * 0.16f); flav.anchoredPosition = new Vector2(0f, m.Size * 0.09f); }
                if (m.Buttons != null) m.Buttons.sizeDelta = new Vector2(m.Size, 44f);
                // The focused class's ring is tinted while nothing is
                // previewed. Locked classes keep their dull rim.
                bool isFocus = medals.IndexOf(m) == focus && Selected == null;
                if (m.Ring != null && !Locked(m.Def)) m.Ring.color = isFocus
                    ? new Color(1.0f, 0.9f, 0.7f, 1f)
                    : Color.white;
            }
        }

        // ---- input: gamepad + keyboard ----

        void Update()
        {
            if (!IsOpen) return;
            Layout(false);
            PlaceTip();
            if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))
            {
                // Escape or B first leaves the preview and only closes the window from the
                // overview.
                if (Selected != null) Forward(null); else Close();
                return;
            }
            bool left = ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyTabLeft");
            bool right = ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyTabRight");
            // Adding Count before the modulo keeps the index from going negative: with focus 0 and
            // 4 medals, left gives 3. Max(1, …) keeps the modulo off zero when there are no
            // medals.
            if (left) { focus = (focus - 1 + medals.Count) % Mathf.Max(1, medals.Count); if (Selected != null) Forward(medals[focus].Def.Key); }
            if (right) { focus = (focus + 1) % Mathf.Max(1, medals.Count); if (Selected != null) Forward(medals[focus].Def.Key); }
            if (ZInput.GetButtonDown("JoyButtonA") && medals.Count > 0)
            {
                // The clamp keeps the index inside the list if medals changed since focus was set.
                var cur = medals[Mathf.Clamp(focus, 0, medals.Count - 1)];
                if (Selected == null) Forward(cur.Def.Key); else Ascend(cur.Def.Key);
            }
        }

        // TEST_HOOKS
        internal void TestSelect(string key) { Forward(key); Layout(true); }
        /// <summary>
        /// Confirms whatever is Selected without Ascend's lock and preview checks, and passes null
        /// when nothing is Selected.
        /// </summary>
        internal void TestConfirm() { var k = Selected; Close(); done?.Invoke(k); }
        // Diagnostic seam only (never called by the mod itself): how many
        // hover targets currently exist under this window — one per drawn
        // tree node.
        internal int TipTargets => root == null ? 0 : root.GetComponentsInChildren<NodeHover>(true).Length;
        // Diagnostic seam only (never called by the mod itself): the
        // RectTransform of a medallion by class key, if that key is shown.
        internal RectTransform TestMedal(string key) { return medals.FirstOrDefault(m => m.Def.Key == key)?.Rect; }

        sealed class Medal
        {
            public ClassTrees.Def Def;
            public RectTransform Rect;
            public float Size, X;
            public Image Ring, Art;
            public Button Ascend, Back;
            public RectTransform Buttons;
            public RectTransform Plate;   // the class-name plate, for scaling
            public int Nodes;             // shown nodes in its tree
        }

        sealed class Hover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
        {
            public HallsClassWindow W;
            public Medal M;
            public string Text;
            public void OnPointerEnter(PointerEventData e) { W.HoverText = Text ?? ""; W.ShowHover(); }
            public void OnPointerExit(PointerEventData e) { W.HoverText = ""; W.ShowHover(); }
            /// <summary>
            /// Clicking a medallion previews it, and does not confirm.
            /// </summary>
            public void OnPointerClick(PointerEventData e) { W.Forward(M.Def.Key); }
        }

        sealed class NodeHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public HallsClassWindow W;
            public ClassTrees.Def Def;
            public ClassTrees.ClassNode Node;
            public void OnPointerEnter(PointerEventData e) { W.ShowNodeTip(Def, Node); }
            public void OnPointerExit(PointerEventData e) { W.ShowNodeTip(null, null); }
        }

        [HarmonyLib.HarmonyPatch(typeof(Menu), "IsVisible")]
        static class MenuVisible
        {
            /// <summary>
            /// While the window is open the game is told a menu is visible, so the rest of its
            /// input treats the screen as a menu.
            /// </summary>
            static void Postfix(ref bool __result) { if (IsOpen) __result = true; }
        }

        [HarmonyLib.HarmonyPatch(typeof(Menu), "Update")]
        static class EscStops
        {
            static void Prefix(Menu __instance)
            {
                // Holds the game menu's hidden-frame counter at zero while this window is open and
                // for two frames after it closes. The Escape press that closes this window is then
                // not also taken as a press that opens the game menu. It does nothing while the
                // game menu is itself showing.
                if (!IsOpen && Time.frameCount - closedFrame > 2) return;
                if (__instance.m_root != null && __instance.m_root.gameObject.activeSelf) return;
                __instance.m_hiddenFrames = 0;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        static class Cursor
        {
            static bool Prefix()
            {
                // Skipping the camera's own mouse capture keeps the cursor free and shown for as
                // long as the window is open. Once it closes, capture runs as usual again.
                if (!IsOpen) return true;
                ZCursor.LockState = CursorLockMode.None; ZCursor.Show();
                return false;
            }
        }
    }
}
