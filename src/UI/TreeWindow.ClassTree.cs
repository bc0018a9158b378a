/*
 * Builds and drives the ascendancy ring. DrawClassTree creates one view per node and one of two
 * kinds of link art, filling the dictionary and lists the caller passes in. It makes curve point
 * lists for a ClassLinkMesh when the class has a link style, and chains of rotated image bars
 * otherwise. PaintClassPreview and PaintClassTree only recolor those same collections, so drawing
 * must come first. ClassTipText resets and fills the shared tooltip fields (tipNode, blocksOf,
 * rowsOf), which ShowClassTooltip, ClassPreviewTip and ClassTipSummary read and then clear.
 * PhantomSeat writes a line comparing the shown build with the player, and PlacePhantomSeat makes
 * room for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.Ravens;

namespace PassiveTree.UI
{
    /// Ascendancy half of the window: one extra tree with its own art and its own layout.
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        /// Builds one class tree and returns its rect.
        internal static RectTransform DrawClassTree(Transform parent, string name, ClassTrees.Def d, IClassTreeHost host,
            float nodeScale, Dictionary<string, ClassNodeView> views, List<(Image img, string a, string b)> links,
            List<(Vector2[] pts, string a, string b)> paths, out ClassLinkMesh mesh)
        {
            // Sits square: the ring's art is axis-aligned.
            var go = UiKit.Go(name, parent);
            // The root is a fixed square anchored at the parent's center, so every node position
            // below is an offset from the ring's middle.
            var rt = UiKit.Rect(go, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(917.84204f, 917.84204f));
            // Mesh stays null when the style is Off; the caller can tell from it whether `paths`
            // or `links` was filled.
            mesh = null;
            var style = ClassLinks.Of(d.Key);
            if (style != ClassLinks.Style.None)
            {
                var lg = UiKit.Go("Links", rt);
                UiKit.Stretch(lg, 0f, 0f, 0f, 0f);
                mesh = lg.AddComponent<ClassLinkMesh>();
                mesh.Style = style;
                mesh.Lit = d.LinkLit ?? TreeStyle.GoldLine;   // a class keeps its own link colors, else the gold default
                mesh.Dim = d.LinkDim ?? TreeStyle.GoldDim;
            }
            // Each entry pairs two node ids; a link whose end is missing from ById is skipped
            // without drawing anything.
            foreach (var kv in d.Links)
            {
                if (!d.ById.TryGetValue(kv.Key, out var a) || !d.ById.TryGetValue(kv.Value, out var b)) continue;
                if (mesh != null)
                {
                    // Each link is a quadratic Bézier whose control point is the midpoint pushed
                    // by the ControlOf offset.
                    var ctl = d.ControlOf(a, b);
                    var p0 = a.Node.Pos; var p2 = b.Node.Pos; var ctrl = (p0 + p2) * 0.5f + ctl;
                    // A zero offset means a straight link with one segment; otherwise there is
                    // about one segment per 6 units, clamped to 8..60, so a 300-long curve gets
                    // 50, a 30-long one 8 and a 600-long one 60.
                    int n = ctl == Vector2.zero ? 1 : Mathf.Clamp(Mathf.CeilToInt((p2 - p0).magnitude / 6f), 8, 60);
                    // n+1 samples so that f runs from exactly 0 to exactly 1 and both node centers
                    // are included.
                    var pts = new Vector2[n + 1];
                    for (int s = 0; s <= n; s++)
                    { var f = s / (float)n; pts[s] = (1 - f) * (1 - f) * p0 + 2 * (1 - f) * f * ctrl + f * f * p2; }
                    // The end ids travel with the points so painting can light each curve by which
                    // of its ends are chosen.
                    paths.Add((pts, a.Local, b.Local));
                    // The mesh and image-bar paths are exclusive: with a mesh no Image objects are
                    // made for links.
                    continue;
                }
                var c = d.ControlOf(a, b);
                var pa = a.Node.Pos; var pb = b.Node.Pos;
                // The image fallback samples coarser, one bar per 9 units capped at 40, because
                // every step here is its own Image object; a 450-long curve gives 50, clamped to
                // 40.
                int steps = c == Vector2.zero ? 1 : Mathf.Clamp(Mathf.CeilToInt((pb - pa).magnitude / 9f), 8, 40);
                var ctrlQ = (pa + pb) * 0.5f + c;
                var prev = pa;
                for (int s = 1; s <= steps; s++)
                {
                    var f = s / (float)steps;
                    // With a single step the end point is taken straight from pb rather than from
                    // the curve formula.
                    var pt = steps == 1 ? pb : (1 - f) * (1 - f) * pa + 2 * (1 - f) * f * ctrlQ + f * f * pb;
                    var img = UiKit.Image(rt, "Link", UiKit.White, color: TreeStyle.GoldDim, type: Image.Type.Simple);
                    img.raycastTarget = false;
                    var lr = img.rectTransform;
                    var dd = pt - prev;
                    lr.anchorMin = lr.anchorMax = new Vector2(0.5f, 0.5f); lr.pivot = new Vector2(0.5f, 0.5f);
                    lr.anchoredPosition = (prev + pt) * 0.5f;
                    // Each bar is 4 high and spans prev to pt; on curved links it is lengthened by
                    // TreeOverflow so consecutive bars overlap at the bends.
                    lr.sizeDelta = new Vector2(dd.magnitude + (steps > 1 ? TreeOverflow : 0f), 4f);
                    // Rotating by the segment's angle lines the bar up with the chord between the
                    // two samples.
                    lr.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(dd.y, dd.x) * Mathf.Rad2Deg);
                    // One entry per bar, so a curved link adds many entries that share the same
                    // end ids and are all colored together.
                    links.Add((img, a.Local, b.Local));
                    prev = pt;
                }
            }
            foreach (var cn in d.Nodes)
            {
                var n = cn.Node;
                // A start node uses the Notable size times ArrowMinScale, other nodes their own
                // size times ZoomStep, and both are then scaled by nodeScale.
                float s = (cn.Start ? TreeStyle.Size(NodeSize.Notable) * ArrowMinScale : TreeStyle.Size(n.Size) * ZoomStep) * nodeScale;
                var nodeGo = UiKit.Go("ClassNode_" + cn.Local, rt);
                UiKit.Rect(nodeGo, new Vector2(0.5f, 0.5f), n.Pos, new Vector2(s, s));  // anchored to the ring's center
                var v = nodeGo.AddComponent<ClassNodeView>();
                v.Host = host; v.Def = d; v.Class = cn;
                v.Glow = UiKit.Image(nodeGo.transform, "Glow", UiKit.SoftGlow, Color.clear);
                // Negative insets make the glow reach s * FlashRest beyond the node on every side.
                UiKit.Stretch(v.Glow.gameObject, -s * FlashRest, -s * FlashRest, -s * FlashRest, -s * FlashRest);
                v.Glow.raycastTarget = false;
                // With start art present, the start node takes its background and icon from the
                // class start art and skips the circle, mask and frame.
                if (cn.Start && UiKit.ClassStartArt != null)
                {
                    var (bg, icon) = UiKit.ClassStart(nodeGo.transform, d.Frames);
                    v.Bg = bg; v.Bg.raycastTarget = true;   // tooltips + clicks
                    v.Icon = icon;
                    // The view is registered before the continue so the start node still gets
                    // painted and receives tooltips.
                    views[cn.Local] = v;
                    continue;
                }
                v.Bg = UiKit.Image(nodeGo.transform, "Bg", UiKit.Circle, new Color(0.09f, HeadBgY, HeadBgY, 0.96f));
                // The background circle is inset by 8% of the node size on each side.
                UiKit.Stretch(v.Bg.gameObject, s * 0.08f, s * 0.08f, s * 0.08f, s * 0.08f);
                v.Bg.raycastTarget = true;
                // The node's art, inset inside the frame ring.
                var nodeArt = UiKit.NodeIcon(n);
                if (nodeArt != null)
                {
                    var mg = UiKit.Go("IconMask", nodeGo.transform);
                    // The icon sits 16% in, inside the circle mask, which clips it round;
                    // showMaskGraphic is false so the mask sprite itself is not drawn.
                    UiKit.Stretch(mg, s * 0.16f, s * 0.16f, s * 0.16f, s * 0.16f);
                    var maskImg = mg.AddComponent<Image>();
                    maskImg.sprite = UiKit.Circle;
                    maskImg.raycastTarget = false;
                    mg.AddComponent<Mask>().showMaskGraphic = false;
                    v.Icon = UiKit.Image(mg.transform, "Icon", nodeArt, Color.white);
                    UiKit.Stretch(v.Icon.gameObject, 0, 0, 0, 0);
                    v.Icon.raycastTarget = false; v.Icon.preserveAspect = true;
                }
                // Frames start in the On state; PaintClassTree later swaps taken and phantom nodes
                // to the Chosen frame.
                var frame = UiKit.NodeFrameOf(d.Frames, n.Size, 1);
                if (frame != null)
                {
                    v.Frame = UiKit.Image(nodeGo.transform, "Frame", frame, Color.white);
                    UiKit.Stretch(v.Frame.gameObject, 0, 0, 0, 0);
                    v.Frame.raycastTarget = false;
                }
                // Views are keyed by local id, so a later node with the same id replaces the
                // earlier entry.
                views[cn.Local] = v;
            }
            return rt;
        }

        /// Colors for a class tree preview: everything lit, or dimmed when the class is locked.
        internal static void PaintClassPreview(ClassTrees.Def d, bool locked, Dictionary<string, ClassNodeView> views,
            List<(Image img, string a, string b)> links, List<(Vector2[] pts, string a, string b)> paths, ClassLinkMesh mesh)
        {
            // A locked class tints every icon this grey; otherwise icons are white, and all glows
            // are cleared either way.
            var dim = new Color(0.55f, 0.55f, 0.55f, 1f);
            foreach (var v in views.Values)
            {
                if (v.Icon != null) v.Icon.color = locked ? dim : Color.white;
                if (v.Glow != null) v.Glow.color = Color.clear;
            }
            if (mesh != null)
            {
                mesh.Items.Clear();
                // In a preview every curve gets the same state, 0 when locked and 2 otherwise, in
                // white.
                foreach (var (pts, _, _) in paths) mesh.Items.Add((pts, locked ? 0 : 2, Color.white));
                // Marking the vertices dirty makes the mesh rebuild from the new Items.
                mesh.SetVerticesDirty();
            }
            foreach (var (img, _, _) in links)
                img.color = locked ? new Color(0.5f, 0.5f, 0.5f, 0.6f) : (d.LinkLit ?? TreeStyle.GoldLine);
        }

        /// Colors the class tree's nodes for the chosen class and the trail between them: a picked node is gold, reachable
        /// ones glow, and while the shown build is one of this class its differences are marked.
        private void PaintClassTree(ClassTrees.Def d)
        {
            var me = Player.m_localPlayer;
            // `mine` holds the local ids the player has chosen in this class and drives every
            // state below.
            var mine = ClassTrees.Choices(me, d);
            bool diff = ClassDiffShown(d);
            // A link end is on the tracked build's ring when it is a phantom of it or a start node.
            bool IsRingEnd(string x) => IsClassPhantom(d, x) || IsStart(d, x);
            bool IsLinkRingEnd(string x) => IsClassPhantom(d, x) || IsStart(d, x);
            foreach (var kv in classViews)
            {
                var v = kv.Value; var cn = v.Class;
                var st = ClassTrees.Check(me, d, cn, mine);
                bool taken = st == ClassTrees.Can.Taken, can = st == ClassTrees.Can.Yes, start = cn.Start;
                // A phantom is a node in the shown build that the player has not taken; start
                // nodes never count.
                bool phantom = !taken && !start && IsClassPhantom(d, cn.Local);
                // shownMiss marks a taken node that the shown build lacks, and lost greys every
                // other untaken node while the diff is on.
                bool shownMiss = diff && taken && !IsClassPhantom(d, cn.Local);
                bool lost = diff && !taken && !start && !phantom;
                if (v.Frame != null && !start)
                    v.Frame.sprite = UiKit.NodeFrameOf(d.Frames, cn.Node.Size, taken || phantom ? 2 : 1) ?? v.Frame.sprite;
                if (v.Bg != null && !start) v.Bg.color = phantom ? TreeStyle.DiffAddFill : new Color(0.09f, HeadBgY, HeadBgY, 0.96f);
                // Order matters: phantom beats shownMiss, which beats lost, then taken or start,
                // then reachable, then the default dim grey.
                if (v.Icon != null)
                    v.Icon.color = phantom ? new Color(0.74f, 0.96f, 0.78f, 0.95f)
                        : shownMiss ? new Color(0.98f, HeadBgW, HelpScale, 0.95f)
                        : lost ? new Color(0.32f, 0.32f, 0.32f, HeadBgH)
                        : taken || start ? Color.white
                        : can ? new Color(0.85f, 0.85f, 0.85f, 1f)
                        : new Color(PlaqueMinScale, PlaqueMinScale, PlaqueMinScale, 0.9f);
                // The glow follows the same priority; taken and reachable nodes use the class link
                // colors through ClassGlow.
                if (v.Glow != null) v.Glow.color = phantom ? TreeStyle.DiffAddGlow : shownMiss ? TreeStyle.DiffDropGlow : lost ? Color.clear
                    : taken ? ClassGlow(d.LinkLit, new Color(1f, 0.78f, 0.4f), 0.55f)
                    : can ? ClassGlow(d.LinkDim ?? d.LinkLit, new Color(AttrScale, 0.88f, 1f), FlashRest)
                    : Color.clear;
            }
            if (classLinkMesh != null)
            {
                // The signature records each path's state and ring flag (for example "2-1-0-" for
                // three plain paths), so the mesh rebuilds only when that changes.
                var seen = new StringBuilder();
                classLinkMesh.Items.Clear();
                foreach (var (pts, la, lb) in classLinkPaths)
                {
                    // An end counts as lit when it is chosen or is a start node.
                    bool lit = mine.Contains(la) || IsStart(d, la), lit2 = mine.Contains(lb) || IsStart(d, lb);
                    bool ring = !(lit && lit2) && IsRingEnd(la) && IsRingEnd(lb);
                    // State 2 when both ends are lit, 1 when one is lit or the link is a ring
                    // link, and 0 otherwise.
                    int state = lit && lit2 ? 2 : lit || lit2 || ring ? 1 : 0;
                    var col = ring ? TreeStyle.DiffAddRing : Color.white;
                    classLinkMesh.Items.Add((pts, state, col));
                    seen.Append(state).Append(ring ? 'r' : '-');
                }
                var sig = seen.ToString();
                if (sig != classLinkSig) { classLinkSig = sig; classLinkMesh.SetVerticesDirty(); }
            }
            foreach (var l in classLinks)
            {
                // An image bar is lit only when both ends are chosen or are start nodes.
                bool lit = (mine.Contains(l.a) || IsStart(d, l.a)) && (mine.Contains(l.b) || IsStart(d, l.b));
                bool ring = !lit && IsLinkRingEnd(l.a) && IsLinkRingEnd(l.b);
                l.img.color = ring ? TreeStyle.DiffAddRing : (lit ? d.LinkLit ?? TreeStyle.GoldLine : d.LinkDim ?? TreeStyle.GoldDim);
                // Lit bars are 6 high, ring bars 5 and others 4, with the length left unchanged.
                l.img.rectTransform.sizeDelta = new Vector2(l.img.rectTransform.sizeDelta.x, lit ? 6 : ring ? 5 : 4);
            }
            if (classCounter != null)
                classCounter.text = (Subclasses.Find(d.Key)?.Shown ?? d.Name) + "   ·   " + string.Format(L.Id("ui.class-tree.points", "ascendancy points {0}/{1}"), ClassTrees.Budget(Player.m_localPlayer, d) - ClassTrees.Spent(d, mine), ClassTrees.Budget(Player.m_localPlayer, d));
        }

        /// <summary>
        /// A linear scan over the nodes, true only for a start node with that local id.
        /// </summary>
        private static bool IsStart(ClassTrees.Def d, string local) => d.Nodes.Any(n => n.Local == local && n.Start);

        /// <summary>
        /// The diff shows only outside craft mode, with the compare toggle on and a shown build
        /// whose class matches this tree's key.
        /// </summary>
        public bool ClassDiffShown(ClassTrees.Def d) => !craftMode && phantomDiff && d != null && phantomBuild != null && phantomBuild.Class == d.Key;
        /// <summary>
        /// A node is a phantom only while that diff shows and the shown build lists its local id.
        /// </summary>
        public bool IsClassPhantom(ClassTrees.Def d, string local) => ClassDiffShown(d) && phantomBuild.ClassNodes.Contains(local);

        /// One line on how the shown build sits with your character: its path, its ascendancy, and what it would take to match.
        private string PhantomSeat(bool paint)
        {
            var build = phantomBuild;
            // No shown build gives an empty line, which PlacePhantomSeat treats as nothing to
            // show.
            if (build == null) return "";
            var parts = new List<string>();
            string path = TreePaths.Find(build.Path)?.Shown ?? "";
            // The path part is the path's shown name, annotated by SeatNote when it is not yet set
            // or is not the player's.
            switch (BuildCode.PathFit(build))
            {
                case BuildCode.Seat.Yours:
                    parts.Add(path);
                    break;
                case BuildCode.Seat.Free:
                    parts.Add(SeatNote(paint, path, L.Id("ui.tree.seat-path-free", "no path yet")));
                    break;
                case BuildCode.Seat.Other:
                    parts.Add(SeatNote(paint, path, L.Id("ui.tree.seat-path-other", "not your path")));
                    break;
            }
            string cls = Subclasses.Find(build.Class)?.Shown ?? "";
            switch (BuildCode.ClassFit(build))
            {
                case BuildCode.Seat.Yours:
                {
                    parts.Add(cls);
                    var d = ClassTrees.Of(build.Class);
                    var mine = ClassTrees.Choices(Player.m_localPlayer, d);
                    // Nodes to take are those in the build but neither chosen nor a start; nodes
                    // to drop are chosen but absent from the build. A build of {a,b,c} against
                    // chosen {b,d} gives take 2, drop 1.
                    int take = build.ClassNodes.Count(n => !mine.Contains(n) && !IsStart(d, n));
                    int drop = mine.Count(n => !build.ClassNodes.Contains(n));
                    if (take > 0) parts.Add(SeatTint(paint, TreeStyle.DiffAddRing, string.Format(L.Id("ui.tree.to-take", "to take {0}"), take)));
                    if (drop > 0) parts.Add(SeatTint(paint, TreeStyle.DiffDropRing, string.Format(L.Id("ui.tree.to-drop", "to drop {0}"), drop)));
                    // "matches" is added only when neither count is above zero.
                    if (take == 0 && drop == 0) parts.Add(SeatTint(paint, RefinedUI.Gold, L.Id("ui.tree.matches", "matches")));
                    break;
                }
                case BuildCode.Seat.Free:
                    parts.Add(SeatNote(paint, cls, L.Id("ui.tree.seat-class-free", "taken at the altar")));
                    break;
                case BuildCode.Seat.Other:
                    parts.Add(SeatNote(paint, cls, L.Id("ui.tree.seat-class-other", "not your ascendancy")));
                    break;
                case BuildCode.Seat.WrongPath:
                    parts.Add(SeatNote(paint, cls, L.Id("ui.tree.seat-class-wrong-path", "another path's")));
                    break;
                case BuildCode.Seat.Closed:
                    parts.Add(SeatNote(paint, cls, L.Id("ui.tree.seat-class-closed", "closed")));
                    break;
                case BuildCode.Seat.Gone:
                    parts.Add(SeatTint(paint, new Color32(226, 186, 110, 255), L.Id("ui.tree.seat-class-gone", "ascendancy not in this version")));
                    break;
            }
            // The painted line uses wider separators than the plain one.
            return string.Join(paint ? "   ·   " : "  ·  ", parts);
        }

        private void PlacePhantomSeat(string line)
        {
            // An empty line hides the seat text, keeps the bar at 62 high and leaves the other
            // texts in place.
            bool shown = line.Length > 0;
            phantomSeat.gameObject.SetActive(shown);
            phantomSeat.text = line;
            // A shown line makes the bar 84 high and lifts the title and subtitle by 11 to make
            // room.
            phantomBar.sizeDelta = new Vector2(phantomBar.sizeDelta.x, shown ? 84f : 62f);
            float lift = shown ? 11f : 0f;
            phantomText.rectTransform.anchoredPosition = new Vector2(72f, 2f + lift);
            phantomSub.rectTransform.anchoredPosition = new Vector2(72f, -1f + lift);
        }

        private void ClassNodeClicked(ClassNodeView v, bool right)
        {
            var me = Player.m_localPlayer; var d = v.Def; var cn = v.Class;
            // A click handled by the nest logic stops here, after refreshing the tree and tooltip.
            if (NestNodeClicked(d, cn, right)) { RefreshClassTree(); ShowClassTooltip(v); return; }
            var mine = ClassTrees.Choices(me, d);
            // A left click works only on an untaken node and a right click only on a taken one;
            // any other click just refreshes the tooltip.
            if (mine.Contains(cn.Local) != right) { ShowClassTooltip(v); return; }
            // Only a toggle that succeeds plays the sound, previews this class and refreshes the
            // whole window.
            if (ClassTrees.Toggle(d, cn))
            {
                Sfx.Pick(); Subclasses.Preview = d.Key; Refresh();
            }
            RefreshClassTree(); ShowClassTooltip(v);
        }

        /// Title, kind line and body of an ascendancy node's tooltip.
        internal (string Title, string Kind, string Body) ClassTipText(ClassTrees.Def d, ClassTrees.ClassNode cn)
        {
            // Shared tooltip state is reset first, so blocks and rows from a previous node don't
            // carry over into this one.
            var node = cn.Node;
            tipNode = node;
            tipStats = null;
            trailSocket = null;
            blocksOf.Clear();
            rowsOf.Clear();
            string cls = Subclasses.Find(d.Key)?.Shown ?? d.Name;
            string title = cn.Start ? cls : node.Title;
            string kind = (cn.Start ? L.Id("ui.tree.ascendancy-class", "Ascendancy class") : KindWord(node.Size)) + " · " + cls;
            // ClassContext is set only while the body is built; the finally clears it even when
            // building throws.
            StatText.ClassContext = true;
            string body;
            try
            {
                body = cn.Start ? (Subclasses.Find(d.Key)?.Said ?? d.Sub ?? "") : TooltipBody(node);
            }
            catch
            {
                // If building the body throws, a plain listing of the node's mods takes its place.
                body = StatText.DescribeAll(node.Mods);
            }
            finally
            {
                StatText.ClassContext = false;
            }
            // A non-start node with no mods shows a grey placeholder, or its Told text in italics
            // when Extra is set.
            if (!cn.Start && node.Mods.Count == 0)
                body = string.IsNullOrEmpty(node.Extra)
                    ? "<i><color=#8E8470>" + L.Id("ui.class-tree.no-effect-yet", "Its effect is not in yet.") + "</color></i>"
                    : "<i>" + node.Told + "</i>";
            // The raven class's start node gets an extra paragraph built around
            // RavenPool.BaseFlock.
            if (cn.Start && d.Key == "asc_raven")
                body = body + "\n\n" + string.Format(L.Id("class.asc_raven.start-flock", "Raven’s Shadow and your first equipped raven skill each grant {0} <link=\"ravens\">ravens</link>. Further raven skills share that flock. Ravens have no health and cannot be killed."), RavenPool.BaseFlock);
            return (title, kind, body);
        }

        /// The whole tooltip as one rich-text block, for previews outside the live tree.
        internal string ClassPreviewTip(ClassTrees.Def d, ClassTrees.ClassNode cn, string foot)
        {
            var (title, kind, body) = ClassTipText(d, cn);
            var sb = new StringBuilder();
            // The title, the kind line and the body come first, then each block and row filled by
            // ClassTipText, each under a gold heading.
            sb.Append("<b>").Append(title).Append("</b>\n<size=14><color=#B8A27A>").Append(kind).Append("</color></size>\n").Append(body);
            foreach (var (head, text) in blocksOf)
                sb.Append("\n\n<color=#E8C77E>").Append(head).Append("</color>\n").Append(text);
            foreach (var (head, text, _) in rowsOf)
                sb.Append("\n\n<color=#E8C77E>").Append(head).Append("</color>\n").Append(text);
            // The shared state is cleared once read, so the next tooltip starts empty.
            blocksOf.Clear();
            rowsOf.Clear();
            tipNode = null;
            if (!string.IsNullOrEmpty(foot))
                sb.Append("\n\n<size=14><color=#8E8470>").Append(foot).Append("</color></size>");
            // Trailing whitespace is trimmed before Wiki.Mark runs on the whole block.
            return Wiki.Mark(sb.ToString().TrimEnd());
        }

        /// The first plain line of a node's tooltip, cut to fit a short summary.
        internal string ClassTipSummary(ClassTrees.Def d, ClassTrees.ClassNode cn)
        {
            // Returns the first non-empty trimmed line of the plain text, or "" when there is
            // none.
            string First(string rich) =>
                (PlainText(rich) ?? "").Split('\n').Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0) ?? "";

            string line = First(ClassTipText(d, cn).Body);
            // When the body has no line, or only repeats the first block's heading, the first line
            // of that block's text is used.
            if (blocksOf.Count > 0 && (line.Length == 0 || line == PlainText(blocksOf[0].Item1)))
                line = First(blocksOf[0].Item2);
            blocksOf.Clear();
            rowsOf.Clear();
            tipNode = null;
            // Lines longer than 110 keep their first 107 characters, trimmed, plus an ellipsis, so
            // a 150-character line becomes 108 at most.
            if (line.Length <= 110) return line;
            return line.Substring(0, 107).TrimEnd() + "…";
        }

        private void ShowClassTooltip(ClassNodeView v, string previewFoot = null)
        {
            // Without a tooltip or a view nothing happens.
            if (tooltip == null || v == null) return;
            var d = v.Def; var cn = v.Class;
            // Moving the tooltip to last sibling draws it above the rest of the window.
            tooltip.SetAsLastSibling();
            tooltip.gameObject.SetActive(true);
            var (title, kind, body) = ClassTipText(d, cn);
            tipTitle.text = title;
            tipKind.text = kind;
            tipBody.text = Wiki.Mark(body);
            var me = Player.m_localPlayer;
            var mine = ClassTrees.Choices(me, d);
            // A preview foot replaces the state text and also suppresses the nest note and the
            // phantom line below.
            if (previewFoot != null)
                tipFoot.text = previewFoot;
            else
            {
                switch (ClassTrees.Check(me, d, cn, mine))
                {
                    case ClassTrees.Can.Start:
                        tipFoot.text = L.Id("ui.class-tree.start", "The heart of the class: pick its nodes around it. They cost ascendancy points.");
                        break;
                    case ClassTrees.Can.Taken:
                        // Taking a node back also returns the nodes past it, and the refund price
                        // is for 1 + past nodes.
                        int past = ClassTrees.GoesWith(d, cn, mine);
                        tipFoot.text = L.Id("ui.class-tree.taken", "Taken. RMB - give it back")
                            + (past > 0 ? " " + string.Format(L.Id("ui.class-tree.taken-cascade", "(the {0} node(s) past it go back with it)."), past) : ".")
                            + " " + string.Format(L.Id("ui.class-tree.taken-price", "Refund price: {0}."), ClassTrees.RefundCost(1 + past));
                        break;
                    case ClassTrees.Can.NotChosen:
                        tipFoot.text = L.Id("ui.class-tree.altar", "This class is taken at the altar in the Halls of Oaths.");
                        break;
                    case ClassTrees.Can.Yes:
                        tipFoot.text = L.Id("ui.class-tree.take", "LMB - take it. Class nodes cost ascendancy points.");
                        break;
                    case ClassTrees.Can.NotConnected:
                        tipFoot.text = L.Id("ui.tree.unavailable-not-connected-to-your", "Unavailable: not connected to your allocated nodes.");
                        break;
                    case ClassTrees.Can.NoPointsLeft:
                        tipFoot.text = string.Format(L.Id("ui.class-tree.no-points", "All {0} ascendancy points are spent: give a node back first."), ClassTrees.Budget(Player.m_localPlayer, d));
                        break;
                    default:
                        tipFoot.text = Subclasses.Locked(Subclasses.Find(d.Key)) ?? L.Id("ui.class-tree.locked", "This class is not open to you yet.");
                        break;
                }
            }
            string nest = previewFoot == null ? NestPickFoot(cn) : null;
            // A nest pick note, when there is one, overrides the state text.
            if (nest != null) tipFoot.text = nest;
            tipFoot.text = Wiki.Mark(FootRich(tipFoot.text));
            // A phantom's foot is prefixed with a colored note that the node is in the shown
            // build.
            if (previewFoot == null && !cn.Start && IsClassPhantom(d, cn.Local))
                tipFoot.text = "<color=" + TreeStyle.Hex(TreeStyle.PhantomRing) + ">" + L.Id("ui.tree.present-in-the-shown-build", "Present in the shown build.") + "</color>\n\n" + tipFoot.text;
            // Runes, corruption and damage panels are hidden, since class tooltips don't fill
            // them.
            if (tipRunes != null) tipRunes.gameObject.SetActive(false);
            if (tipCorrupt != null) tipCorrupt.gameObject.SetActive(false);
            if (dmgPanel != null) dmgPanel.gameObject.SetActive(false);
            // The pin state follows tipSticky each time a class tooltip opens.
            tipPinned = tipSticky;
            LayoutTooltip();
            PositionTooltip();
            TintTip();
        }

        private Rect CraftViewport()
        {
            // The visible world area is grown by PaperBadgeD on every side: a 100 by 80 area at
            // (0,0) with a pad of 10 becomes (-10,-10,120,100).
            var world = VisibleWorld();
            float pad = PaperBadgeD;
            return new Rect(world.x - pad, world.y - pad, world.width + pad * 2f, world.height + pad * 2f);
        }
    }
}
