/*
 * Builds and maintains the passive-tree screen: it lays out the tree's link and node objects into
 * position-keyed tiles, dresses each node with its layered graphics, swaps the class artwork and
 * drives the search box and its search text. BuildTree runs once as a coroutine and fills the
 * views dictionary, the links list and the per-tile buckets. RebuildNodes later edits those same
 * collections in place, tearing down and rebuilding only the nodes whose jewel reveal state
 * changed and the links that touch them. Both building paths share one rule for what is shown, and
 * both end with Cull and ApplyLod to settle visibility.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace PassiveTree.UI
{
    /// <summary>
    /// The tree window.
    /// </summary>
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        /// <summary>
        /// Coroutine that builds the whole tree over several frames: it lays the class backdrop
        /// first, then every link and the branch captions, then every node, and yields whenever
        /// Spent reports the frame's work is used up. It then finishes with one forced cull and
        /// level-of-detail pass.
        /// </summary>
        private System.Collections.IEnumerator BuildTree()
        {
            if (root == null || content == null) yield break;
            // The clock and both counters restart so a rebuild starts its progress and per-frame
            // budget from zero.
            buildClock.Restart(); buildDone = 0; stepsInFrame = 0;
            buildTotal = Tree.Nodes.Count;
            foreach (var node in Tree.Nodes.Values) buildTotal += node.Links.Count;
            // The estimate counts nodes plus every link entry, less half the node count, and is
            // floored at 1 so it is never zero or negative.
            buildTotal = Mathf.Max(1, buildTotal - Tree.Nodes.Count / 2);
            BuildAmbienceMotes(true);
            // Class frame and art under every node and link, positioned at (0,0).
            Centred("ClassFrame", UiKit.Frame, TreeR.FrameHalf);
            Centred("ClassArt", UiKit.ClassArt, 458.92102f);
            BuildAmbienceMotes(false);
            BuildPlaque();
            classShown = null;      // force a repaint: the content above is new
            classLayer = null;
            classViews.Clear();
            classLinks.Clear();
            // Runs after the four resets above, so the class art and its views are built fresh
            // against the new content.
            RefreshClassArt();
            var linked = new HashSet<string>();
            // The reveal, oracle and raven arrangements are refreshed before the loops, because
            // the Concealed and HiddenEmpty checks below read their state.
            JewelReveal.Refresh(Progress.Current);
            NornOracle.Arrange(Progress.Current);
            RavenTree.Arrange(Progress.Current);
            int madeLinks = 0, madeNodes = 0;
            foreach (var node in Tree.Nodes.Values)
            {
                foreach (var other in node.Links)
                {
                    // Builds an order-independent key: for ids "b" and "a" both ends produce
                    // "a|b", so the HashSet below catches the second listing and HiddenLinks can
                    // be matched with one lookup.
                    string key = string.CompareOrdinal(node.Id, other) < 0 ? node.Id + "|" + other : other + "|" + node.Id;
                    if (!linked.Add(key)) continue;                 // both ends list each link
                    if (Tree.HiddenLinks.Contains(key)) continue;
                    if (Tree.FreeGates && (node.Size == NodeSize.Centre || Tree.Nodes[other].Size == NodeSize.Centre)) continue;
                    // Outside craft mode, a link is dropped when either end is hidden-empty or
                    // concealed, so no line ever leads to a node that is not drawn.
                    if (!craftMode && (HiddenEmpty(node) || HiddenEmpty(Tree.Nodes[other]))) continue;
                    if (!craftMode && (JewelReveal.Concealed(node) || JewelReveal.Concealed(Tree.Nodes[other]))) continue;
                    var a = node; var b = Tree.Nodes[other];
                    // The end nearer the tree's centre becomes A, so every LinkView runs outward
                    // from the centre whichever node listed it.
                    if (a.Pos.sqrMagnitude > b.Pos.sqrMagnitude) { var t = a; a = b; b = t; }
                    var lv = new LinkView { A = a, B = b };
                    TileAt((a.Pos + b.Pos) * 0.5f);                 // index by midpoint
                    LayPath(lv);
                    links.Add(lv);
                    FileLink(lv);
                    // Each link adds one to the progress count, and the coroutine yields here
                    // whenever Spent says the frame is full.
                    madeLinks++; buildDone++; if (Spent()) yield return null;
                }
            }
            // Each caption sits on a circle of CaptionRadius at its angle in degrees; for an angle
            // of 90, the position is (0, CaptionRadius), straight above the centre.
            foreach (var (branch, angle) in Tree.Captions)
            {
                var col = Tree.BranchColor(branch);
                // The title is upper-cased and drawn in the branch colour at 55% alpha.
                var cap = UiKit.Text(content, "Cap_" + branch, Tree.BranchTitle(branch).ToUpperInvariant(), 30,
                    new Color(col.r, col.g, col.b, 0.55f), TextAlignmentOptions.Center, true);
                cap.characterSpacing = 8f;
                var p = new Vector2(Tree.CaptionRadius * Mathf.Cos(angle * Mathf.Deg2Rad),
                                    Tree.CaptionRadius * Mathf.Sin(angle * Mathf.Deg2Rad));
                UiKit.Rect(cap.gameObject, new Vector2(0.5f, 0.5f), p, new Vector2(420f, 44f));
            }
            foreach (var node in Tree.Nodes.Values)
            {
                // When FreeGates is set, the centre node is never built.
                if (node.Size == NodeSize.Centre && Tree.FreeGates) continue;
                if (!craftMode && HiddenEmpty(node)) continue;
                if (!craftMode && JewelReveal.Concealed(node)) continue; // see the link stage above
                BuildNode(node);
                madeNodes++; buildDone++; if (Spent()) yield return null;
            }
            // Visibility and detail level are applied once here, after every object exists, and
            // are forced with true.
            Cull(true);
            ApplyLod(true);
        }

        // ======================================================================= links

        /// <summary>File one link into the bucket of the tile holding its midpoint.</summary>
        private void BuildLink(Node a, Node b)
        {
            // Unlike the initial build loop, this path marks the midpoint tile dirty, because it
            // runs after the tree is already built and the tile must redraw its links.
            if (a.Pos.sqrMagnitude > b.Pos.sqrMagnitude) { var t = a; a = b; b = t; }
            var lv = new LinkView { A = a, B = b };
            LayPath(lv);
            links.Add(lv);
            FileLink(lv);
            TileAt((a.Pos + b.Pos) * 0.5f).Dirty = true;
        }

        // ======================================================================= jewel reveal

        /// <summary>
        /// The reveal state changed: the affected nodes are rebuilt at once while the window is closed,
        /// or handed to the open window's rebuild wave. Nothing happens in craft mode or before the tree was built.
        /// </summary>
        public static void RevealChanged()
        {
            var w = Instance;
            // Returns early when there is no window, in craft mode, or when views is empty, which
            // means the tree was never built.
            if (w == null || w.craftMode || w.views.Count == 0) return;
            var fresh = new HashSet<string>();
            // Every reveal node is included, along with whatever ids the three sources report as
            // touched since they were last taken.
            foreach (var n in Tree.Nodes.Values) if (JewelReveal.IsRevealNode(n)) fresh.Add(n.Id);
            foreach (var id in FallenRunes.TakeTouched()) fresh.Add(id);
            foreach (var id in NornOracle.TakeTouched()) fresh.Add(id);
            foreach (var id in RavenTree.TakeTouched()) fresh.Add(id);
            if (fresh.Count == 0) return;
            // When the window is closed, the nodes are rebuilt at once; when it is open, the ids
            // are merged into waveRebuild and handled later, and duplicates collapse in the set.
            if (!IsOpen) { w.RebuildNodes(fresh); return; }
            w.waveRebuild.UnionWith(fresh);
        }

        /// <summary>
        /// Replace the given nodes and the links touching them, building back only what is shown right now.
        /// </summary>
        private void RebuildNodes(HashSet<string> ids)
        {
            // The same visibility rule the build loops use outside craft mode. Craft mode is not
            // checked here, because RevealChanged stops before calling this in craft mode.
            bool Shown(Node u) => (u.Size != NodeSize.Centre || !Tree.FreeGates) && !HiddenEmpty(u) && !JewelReveal.Concealed(u); // mirrors the build loops above
            foreach (var id in ids)
            {
                // A missing entry or a destroyed view, which Unity's null check reports as null,
                // is only removed from the dictionary, with nothing to tear down.
                if (!views.TryGetValue(id, out var old) || old == null) { views.Remove(id); continue; }
                // The view is removed from its tile and from the pulse and hover lists first, so
                // none of them keep a reference to an object that is about to be destroyed.
                TileAt(old.Node.Pos).Nodes.Remove(old);
                pulsing.Remove(old);
                hoverAnimations.Remove(old);
                // The mastery back is made with the mastery-back layer rather than under the
                // node's object, so destroying the node would leave it behind; it is destroyed on
                // its own.
                if (old.MasteryBack != null) Destroy(old.MasteryBack.gameObject);
                Destroy(old.gameObject);
                views.Remove(id);
            }
            for (int i = links.Count - 1; i >= 0; i--) // only links that touch one of these nodes can have changed
            {
                var lv = links[i];
                // A link is removed when either end is in the set; its midpoint tile is marked
                // dirty so the tile drops the line when it redraws.
                if (!ids.Contains(lv.A.Id) && !ids.Contains(lv.B.Id)) continue;
                var t = TileAt((lv.A.Pos + lv.B.Pos) * 0.5f);
                t.Links.Remove(lv);
                t.Dirty = true;
                links.RemoveAt(i);
            }
            foreach (var id in ids)
            {
                // Ids missing from the tree, or no longer shown, are not built back.
                if (Tree.Nodes.TryGetValue(id, out var n) && Shown(n)) BuildNode(n);
            }
            // links between two nodes that survived unchanged were never touched.
            var built = new HashSet<string>();
            // A link whose two ends are both in the set is reached from each end; the built key
            // set lets it be made only once, and hidden links are skipped just as in BuildTree.
            foreach (var id in ids)
            {
                if (!Tree.Nodes.TryGetValue(id, out var node) || !Shown(node)) continue;
                foreach (var o in node.Links)
                {
                    if (!Tree.Nodes.TryGetValue(o, out var other) || !Shown(other)) continue;
                    string key = string.CompareOrdinal(node.Id, o) < 0 ? node.Id + "|" + o : o + "|" + node.Id;
                    if (!built.Add(key) || Tree.HiddenLinks.Contains(key)) continue;
                    if (other.Size == NodeSize.Centre && Tree.FreeGates) continue;
                    BuildLink(node, other);
                }
            }
            zoneKey = null;
            MarkVisibleDirty();
            Cull(true);
            ApplyLod(true);
            Refresh();
        }

        // ======================================================================= nodes

        private void BuildNode(Node n)
        {
            // The node is parented to its tile's node container and sized by its NodeSize; while
            // Building is true, it starts inactive and is kept in asleep.
            var t = TileAt(n.Pos);
            var go = UiKit.Go("Node_" + n.Id, t.Nodes_.transform);
            if (Building) { go.SetActive(false); asleep.Add(go); }
            var size = TreeStyle.Size(n.Size);
            UiKit.Rect(go, new Vector2(0.5f, 0.5f), n.Pos, new Vector2(size, size));
            var view = go.AddComponent<NodeView>();
            view.Node = n;
            view.Window = this;
            view.Themed = true;

            // A gate with a start mark is drawn as a fixed 128-unit disc, glow and mark, and
            // returns early, so it gets no DressNode layers and no mastery back.
            if (Tree.IsGate(n.Id) && UiKit.StartMark != null)
            {
                UiKit.Rect(go, new Vector2(0.5f, 0.5f), n.Pos, new Vector2(128f, 128f));
                var disc = UiKit.Image(go.transform, "Disc", UiKit.Circle, new Color(0.17f, 0.17f, 0.16f), Image.Type.Simple);
                UiKit.Stretch(disc.gameObject, CraftButtonHeight, CraftButtonHeight, CraftButtonHeight, CraftButtonHeight);
                disc.raycastTarget = false;
                view.Glow = UiKit.Image(go.transform, "Glow", UiKit.SoftGlow, Color.clear, Image.Type.Simple);
                UiKit.Stretch(view.Glow.gameObject, 16f, 16f, 16f, 16f);
                view.Mark = UiKit.Image(go.transform, "Mark", UiKit.StartMark, Color.white, Image.Type.Simple);
                UiKit.Stretch(view.Mark.gameObject, 0f, 0f, 0f, 0f);
                view.Mark.raycastTarget = false;
                // glyph's rotation comes from the position
                var mrt = view.Mark.rectTransform;
                // The glyph is turned to match the node's angle from the centre. For a node at (0,
                // 500), Atan2 gives 90°, so the rotation is 0; for a node at (500, 0), it is -90°.
                // A glyph drawn pointing up therefore always faces away from the centre.
                mrt.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(n.Pos.y, n.Pos.x) * Mathf.Rad2Deg - 90f);
                // Bg and Ring both point to the mark, so code that tints the background or ring of
                // any node works on the gate glyph too.
                view.Bg = view.Mark;
                view.Ring = view.Mark;
                views[n.Id] = view;
                t.Nodes.Add(view);
                t.Bounds = Grow(t.Bounds, n.Pos);
                return;
            }

            // A portal is drawn from animated frames and returns early. It needs at least one
            // frame, because frame 0 is the fallback when there is no idle sprite.
            if (n.Size == NodeSize.Portal && UiKit.PortalFrames.Length > 0)
            {
                view.Shadow = UiKit.Image(go.transform, "ContactShadow", UiKit.NodeContactShadow, new Color(1f, 1f, 1f, GlowZoom), Image.Type.Simple);
                // A negative inset grows the shadow beyond the node by 16% of its size on each
                // side, and the offset moves it 1 right and 3 down.
                var shadowPad = size * 0.16f;
                UiKit.Stretch(view.Shadow.gameObject, -shadowPad, -shadowPad, -shadowPad, -shadowPad)
                    .anchoredPosition += new Vector2(1f, -3f);
                view.Shadow.raycastTarget = false;
                view.Glow = UiKit.Image(go.transform, "Glow", UiKit.SoftGlow, Color.clear, Image.Type.Simple);
                var pad = TreeStyle.Glow(n.Size);
                UiKit.Stretch(view.Glow.gameObject, -pad, -pad, -pad, -pad);
                view.Glow.raycastTarget = false;
                view.Bg = UiKit.Image(go.transform, "Portal", UiKit.PortalIdle ?? UiKit.PortalFrames[0], Color.white, Image.Type.Simple);
                UiKit.Stretch(view.Bg.gameObject, 0f, 0f, 0f, 0f);
                view.Bg.raycastTarget = true;
                view.Bg.preserveAspect = true;
                view.Ring = view.Bg;
                view.Spin = view.Bg.gameObject.AddComponent<PortalSpin>();
                view.Spin.Frames = UiKit.PortalFrames;
                view.Spin.Idle = UiKit.PortalIdle;
                view.AvailableBadge = UiKit.Image(go.transform, "AvailableCrown", UiKit.AvailabilityCrown(n.Size), Color.white, Image.Type.Simple);
                // The crown is inset to the frame's inner circle. For a size of 100 and a
                // FrameRing of 1.25, the inner circle is 80 across, so the pad is 10 on each side.
                var crownPad = (size - size / UiKit.FrameRing(n.Size)) * 0.5f;
                UiKit.Stretch(view.AvailableBadge.gameObject, crownPad, crownPad, crownPad, crownPad);
                view.AvailableBadge.raycastTarget = false;
                view.AvailableBadge.enabled = false;
                views[n.Id] = view;
                t.Nodes.Add(view);
                t.Bounds = Grow(t.Bounds, n.Pos);
                return;
            }
            // travel steps have no icon of their own, so they take the generic attribute icon
            DressNode(go, view, n, n.Size == NodeSize.Travel ? UiKit.AttributeIcon(-1) : MainIcon(n), size);
            // Mastery backs are made only outside craft mode, and only for mastery notables that
            // have at least one option.
            if (!craftMode && n.IsMasteryNotable && n.Options != null && n.Options.Count > 0)
            {
                // The mastery backs get their own layer, created on demand just beneath the links.
                if (masteryBackLayer == null && linkLayer != null)
                {
                    masteryBackLayer = Layered("MasteryBacks");
                    // Taking the link layer's sibling index pushes the link layer up one place, so
                    // the mastery backs draw beneath the links.
                    masteryBackLayer.SetSiblingIndex(linkLayer.GetSiblingIndex());
                }
                view.MasteryBack = MasteryBacks.Make(masteryBackLayer, n);
            }
            if (n.Size == NodeSize.Centre)
            {
                // gateCount is a single field, so if several centre nodes exist, the last one
                // built owns it. It sits below the node by half its size plus 26; a node of size
                // 120 puts it 86 below.
                gateCount = UiKit.Text(content, "GateCount", "", 22, new Color(0.78f, HelpScale, 0.58f), TextAlignmentOptions.Center, true);
                UiKit.Rect(gateCount.gameObject, new Vector2(0.5f, 0.5f), n.Pos + new Vector2(0, -(size / 2 + 26)), new Vector2(420, 30));
                gateCount.outlineWidth = 0.3f;
                gateCount.outlineColor = new Color32(0, 0, 0, 235);
                gateCount.characterSpacing = 2f;
            }
            views[n.Id] = view;
            t.Nodes.Add(view);
            t.Bounds = Grow(t.Bounds, n.Pos);
        }

        /// <summary>
        /// Always true, so every diamond node is drawn as a square turned on its corner.
        /// </summary>
        internal static bool SquareMastery => true;

        /// <summary>
        /// Loaded on first use and then cached in socketBack.
        /// </summary>
        private static Sprite SocketBack =>
            socketBack ?? (socketBack = UiKit.LoadSprite("PassiveTree.jewel.socket-back.png", 100f));

        /// <summary>Stand a square graphic on its corner.</summary>
        private static void Turn(Graphic g)
        {
            if (g == null) return;
            g.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            // After the 45° turn, the graphic is scaled by 0.7071 × 2, about 1.414.
            g.transform.localScale = Vector3.one * 0.7071f * 2f;
        }

        /// <summary>Shadow, glow, background, icon or socket, frame and availability crown of one node.</summary>
        internal static void DressNode(GameObject go, NodeView v, Node n, Sprite icon, float size)
        {
            // Sockets never take an icon here, so they always fall to the socket branch below,
            // which makes the masked jewel slot.
            if (n.Size == NodeSize.Socket) icon = null;
            bool square = n.IsDiamond && SquareMastery;
            v.Shadow = UiKit.Image(go.transform, "ContactShadow", n.IsDiamond ? UiKit.DiamondContactShadow : UiKit.NodeContactShadow, new Color(1f, 1f, 1f, 0.82f), Image.Type.Simple);
            // The shadow grows 30% of the node size past each edge and is offset 1 right and 3
            // down.
            var shadowPad = size * 0.3f;
            UiKit.Stretch(v.Shadow.gameObject, -shadowPad, -shadowPad, -shadowPad, -shadowPad)
                .anchoredPosition += new Vector2(1f, -3f);
            v.Shadow.raycastTarget = false;
            if (square) Turn(v.Shadow);
            v.Glow = UiKit.Image(go.transform, "Glow", n.IsDiamond ? UiKit.SoftGlow : UiKit.NodeHalo, Color.clear, Image.Type.Simple);
            v.Glow.raycastTarget = false;
            var glowPad = TreeStyle.Glow(n.Size);
            UiKit.Stretch(v.Glow.gameObject, -glowPad, -glowPad, -glowPad, -glowPad);
            bool diamond = n.IsDiamond;
            v.Bg = UiKit.Image(go.transform, "Bg", diamond ? UiKit.Diamond : UiKit.Circle, Color.white, Image.Type.Simple);
            UiKit.Stretch(v.Bg.gameObject, 0f, 0f, 0f, 0f);
            v.Bg.raycastTarget = true;
            // Four ways to show the icon. Square nodes use a plain image that keeps its aspect. A
            // painted icon uses the diamond or round custom graphic. Any other icon uses a plain
            // image.
            if (icon != null)
            {
                if (square)
                {
                    v.Icon = UiKit.Image(go.transform, "Icon", icon, Color.white, Image.Type.Simple);
                    v.Icon.raycastTarget = false;
                    v.Icon.preserveAspect = true;
                }
                else if (diamond && UiKit.IsPainted(icon))
                {
                    // The custom graphic is built on a new object parented with worldPositionStays
                    // false, so it takes the node's local layout and not its world position.
                    var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(DiamondIconGraphic));
                    iconGo.transform.SetParent(go.transform, false);
                    v.Icon = iconGo.GetComponent<DiamondIconGraphic>();
                    v.Icon.sprite = icon;
                    v.Icon.color = Color.white;
                    v.Icon.raycastTarget = false;
                }
                else if (UiKit.IsPainted(icon))
                {
                    var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(RoundIconGraphic));
                    iconGo.transform.SetParent(go.transform, false);
                    v.Icon = iconGo.GetComponent<RoundIconGraphic>();
                    v.Icon.sprite = icon;
                    v.Icon.color = Color.white;
                    v.Icon.raycastTarget = false;
                }
                else
                {
                    v.Icon = UiKit.Image(go.transform, "Icon", icon, Color.white, Image.Type.Simple);
                }
                bool painted = UiKit.IsPainted(icon);
                // The inset depends on shape and on whether the icon is painted. A square node of
                // size 100 gets 6 if painted and 24 if not; a painted large round node gets 0.
                float iconPad = square ? size * (painted ? 0.06f : 0.24f)
                    : n.IsDiamond ? size * (painted ? 0.025f : FlashRest)
                    : n.IsSmall ? size * (painted ? 0.02f : FlatZoom)
                    : size * (painted ? 0f : 0.17f);
                UiKit.Stretch(v.Icon.gameObject, iconPad, iconPad, iconPad, iconPad);
            }
            else if (n.Size == NodeSize.Socket)
            {
                // The jewel slot is sized from the frame's inner circle. For an inner circle of
                // 80, the jewel is 52.8, or 41.6 in a nest socket. The back is then 59.2 across,
                // or 44.1 in a nest socket.
                float inner = size / UiKit.FrameRing(n.Size);
                float jewel = inner * 0.66f;
                bool nest = IsNestSocket(n);
                if (nest) jewel = inner * 0.52f;
                var back = UiKit.Image(go.transform, "SocketBack", SocketBack, Color.white, Image.Type.Simple);
                back.raycastTarget = false;
                UiKit.Rect(back.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero,
                    nest ? new Vector2(jewel * 1.06f, jewel * 1.06f) : new Vector2(inner * 0.74f, inner * 0.74f));
                v.SocketBack = back;
                var mask = UiKit.Go("JewelMask", go.transform);
                UiKit.Rect(mask, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(jewel, jewel));
                var maskImage = mask.AddComponent<Image>();
                maskImage.sprite = UiKit.Circle;
                maskImage.raycastTarget = false;
                // The circular mask hides its own sprite and clips the jewel icon to a circle.
                mask.AddComponent<Mask>().showMaskGraphic = false;
                v.Icon = UiKit.Image(mask.transform, "Icon", null, Color.white, Image.Type.Simple);
                v.Icon.raycastTarget = false;
                v.Icon.preserveAspect = true;
                // Both jewel images start disabled with no sprite, so an empty socket shows only
                // its back and frame.
                v.Icon.enabled = false;
                // The negative inset makes the icon 7.5% of the jewel size larger on each side
                // than the mask, so the mask trims its edge; for a jewel of 52.8, that is about
                // 3.96.
                float bleed = -jewel * 0.075f;
                UiKit.Stretch(v.Icon.gameObject, bleed, bleed, bleed, bleed);
                v.JewelFree = UiKit.Image(go.transform, "JewelFree", null, Color.white, Image.Type.Simple);
                v.JewelFree.raycastTarget = false;
                v.JewelFree.preserveAspect = true;
                v.JewelFree.enabled = false;
                UiKit.Rect(v.JewelFree.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(inner * 0.96f, inner * 0.96f));
            }
            else if (n.IsSmall)
            {
                v.Dot = UiKit.Image(go.transform, "Dot", UiKit.Circle, Color.white, Image.Type.Simple);
                float dotPad = size * GlowZoom;
                UiKit.Stretch(v.Dot.gameObject, dotPad, dotPad, dotPad, dotPad);
            }
            bool mastery = n.IsMasteryNotable;
            // Mastery notables and nest sockets use their own frame when it exists and fall back
            // to the plain frame for their size; all other nodes use the plain frame.
            Sprite frame = mastery ? (UiKit.MasteryNotableFrame(0) ?? UiKit.NodeFrame(n.Size, 0))
                : IsNestSocket(n) ? (UiKit.NestSocketFrame(0) ?? UiKit.NodeFrame(n.Size, 0))
                : UiKit.NodeFrame(n.Size, 0);
            // With a frame, the ring is inset to the frame's inner circle and the background
            // shrinks by 6% of the size on each side, so it sits inside the frame.
            if (frame != null)
            {
                float inner = size / UiKit.FrameRing(n.Size);
                float ringPad = (size - inner) / 2f;
                v.Ring = UiKit.Image(go.transform, "Ring", frame, Color.white, Image.Type.Simple);
                UiKit.Stretch(v.Ring.gameObject, ringPad, ringPad, ringPad, ringPad);
                float bgPad = size * 0.06f;
                UiKit.Stretch(v.Bg.gameObject, bgPad, bgPad, bgPad, bgPad);
                if (square) Turn(v.Bg);
            }
            else
            {
                // Without a frame, a plain ring is drawn just outside the node: 5 out for a
                // diamond and 2 out for a round node.
                v.Ring = UiKit.Image(go.transform, "Ring", diamond ? UiKit.DiamondRing : UiKit.Ring, Color.white, Image.Type.Simple);
                float ringPad = diamond ? -5f : -2f;
                UiKit.Stretch(v.Ring.gameObject, ringPad, ringPad, ringPad, ringPad);
                if (square) { Turn(v.Ring); Turn(v.Bg); }
            }
            v.Framed = frame != null;
            // The crown defaults to the availability sprite for the node's size and starts hidden.
            v.AvailableBadge = UiKit.Image(go.transform, "AvailableCrown", UiKit.AvailabilityCrown(n.Size), Color.white, Image.Type.Simple);
            var crownPad = (size - size / UiKit.FrameRing(n.Size)) * 0.5f;
            UiKit.Stretch(v.AvailableBadge.gameObject, crownPad, crownPad, crownPad, crownPad);
            v.AvailableBadge.raycastTarget = false;
            v.AvailableBadge.enabled = false;
            // A framed mastery notable reuses its frame as the crown, tinted, and returns before
            // any turn.
            if (mastery && frame != null)
            {
                v.AvailableBadge.sprite = frame;
                v.AvailableBadge.color = new Color(AttrScale, 0.88f, 1f, 0.95f);
                return;
            }
            // A framed square node or socket also uses a frame as its crown: the nest frame for a
            // nest socket, and the plain frame otherwise. It returns before the turn below.
            if ((square || n.Size == NodeSize.Socket) && frame != null)
            {
                v.AvailableBadge.sprite = IsNestSocket(n) ? frame : UiKit.NodeFrame(n.Size, 0);
                v.AvailableBadge.color = new Color(AttrScale, 0.88f, 1f, 0.95f);
                return;
            }
            // Only an unframed square node gets its crown turned.
            if (square) Turn(v.AvailableBadge);
        }

        internal static bool IsNestSocket(Node n) =>
            n != null && n.Size == NodeSize.Socket && RavenTree.IsNestSocket(n.Id);

        // ======================================================================= class art

        private void PickClass(Subclasses.Def d)
        {
            if (d == null) return;
            // Picking the class already previewed clears the preview back to the active class's
            // key, or to null when none is active; picking any other class previews it.
            Subclasses.Preview = Subclasses.Preview == d.Key ? Subclasses.Active?.Key : d.Key;
            RefreshClassArt();
            Sfx.Pick();
        }

        private void RefreshClassArt()
        {
            if (classArt == null) return;
            var face = TreePaths.Shown?.Face;
            var cls = Subclasses.Find(Subclasses.Preview) ?? Subclasses.Active;
            // When no classes are shown, no class is found, or the class is legacy, the art falls
            // back to the shown path's face or the default art, and the frame falls back to the
            // default frame.
            if (!ClassesShown || cls == null || cls.Legacy)
            {
                classArt.sprite = face ?? UiKit.ClassArt;
                classArt.color = Color.white;
                if (classFrame != null) classFrame.sprite = UiKit.Frame;
                RefreshClassTree();
                return;
            }
            classArt.sprite = UiKit.ClassArtOf(cls.Key, ClassTrees.Of(cls.Key)?.Art);
            if (classFrame != null) classFrame.sprite = UiKit.FrameOf(ClassTrees.Of(cls.Key)?.Frames);
            bool unlocked = Subclasses.Unlocked(cls);
            // A class that is not unlocked keeps its art but is tinted darker and partly
            // transparent.
            classArt.color = unlocked ? Color.white : new Color(PlaqueMinScale, PlaqueMinScale, 0.48f, 0.85f);
            RefreshClassTree();
        }

        private static bool ClassesShown => Subclasses.Shown.Count > 0;

        // ======================================================================= search

        public void FocusSearch(bool on)
        {
            searchFocused = on;
            if (searchInput != null)
            {
                if (on) searchInput.FocusAll();
                else searchInput.Blur();
            }
            UpdateSearchVisual();
        }

        /// <summary>Command on macOS, Control everywhere else.</summary>
        private static bool ModHeld
        {
            get
            {
                // Both the macOS player and the macOS editor count as Mac, so Command is read
                // there.
                bool mac = Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor;
                return mac
                    ? Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand)
                    : Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            }
        }

        private void SearchEscape()
        {
            // Records the frame the escape happened in. Then it clears the text and the query and
            // drops focus, while ClearSearch below clears them and keeps focus.
            escFrame = Time.frameCount;
            if (searchInput != null) searchInput.ClearQuery();
            query = "";
            searchDirty = true;
            FocusSearch(false);
        }

        private void ClearSearch()
        {
            if (searchInput == null) return;
            searchInput.text = "";
            query = "";
            searchDirty = true;
            FocusSearch(true);
        }

        private void UpdateSearchVisual()
        {
            if (searchInput == null || searchCount == null) return;
            bool empty = string.IsNullOrEmpty(query);
            searchBox.color = searchFocused ? Color.white : new Color(0.82f, 0.88f, 0.9f);
            // The clear button changes only when its active state is wrong, which is when its
            // active flag equals empty; it is shown only when there is a query.
            if (searchClear != null && searchClear.gameObject.activeSelf == empty) searchClear.gameObject.SetActive(!empty);
            // The viewport's second inset switches between RunnerLimit with no query and 134 with
            // one.
            UiKit.Stretch(searchViewport.gameObject, 38f, empty ? RunnerLimit : 134f, 2f, 2f);
            // The count text is empty when there is no query; otherwise it reads, for example,
            // "Found: 12", with an ellipsis added while scanning.
            string count = empty ? "" : string.Format(L.Id("ui.tree.found", "Found: {0}"), hits.Count) + (scanning ? "…" : "");
            // The text is assigned only when it differs from what is already shown.
            if (searchCount.text != count) searchCount.text = count;
        }

        public static string KindWord(NodeSize size)
        {
            string fallback;
            switch (size)
            {
                case NodeSize.Travel: fallback = "step"; break;
                case NodeSize.Small: fallback = "small node"; break;
                case NodeSize.Portal: fallback = "knowledge portal"; break;
                case NodeSize.Socket: fallback = "socket"; break;
                case NodeSize.Cross: fallback = "crossroads"; break;
                case NodeSize.Mastery: fallback = "mastery"; break;
                case NodeSize.Keystone: fallback = "keystone"; break;
                case NodeSize.Notable: fallback = "notable"; break;
                default: fallback = "centre"; break;
            }
            // The key is built from the enum name, so a keystone looks up "ui.tree.kind.Keystone"
            // with "keystone" as the fallback; the default case covers the centre and any other
            // value.
            return L.Id("ui.tree.kind." + size, fallback);
        }

        public static string KindSearchWords(NodeSize size)
        {
            // Only keystones, sockets and notables get extra search words; every other kind adds
            // an empty string.
            switch (size)
            {
                case NodeSize.Keystone: return L.Id("ui.tree.search.Keystone", "keystone, keystones, key node");
                case NodeSize.Socket: return L.Id("ui.tree.search.Socket", "socket, sockets, jewel socket");
                case NodeSize.Notable: return L.Id("ui.tree.search.Notable", "notable, notables, notable node");
                default: return "";
            }
        }

        private void UseIndexOf(bool craft)
        {
            // Switching index drops any pending indexTodo and marks the search dirty, so the query
            // runs again on the chosen index.
            index = craft ? craftIndex : mainIndex;
            indexTodo = null;
            searchDirty = true;
        }

        private void ForgetIndexes()
        {
            mainIndex.Clear();
            craftIndex.Clear();
            indexTodo = null;
            searchDirty = true;
        }

        /// <summary>Add a text and, when it differs, its translation to the search text.</summary>
        private void Both(string source)
        {
            if (string.IsNullOrEmpty(source)) return;
            hay.Append(source).Append('\n');
            // Tries the tree's own wording first and falls back to L.T only when that returns the
            // text unchanged. The text is then written once, or twice when the translation
            // differs, each on its own line.
            string said = TreeWords.Say(source);
            if (string.Equals(said, source, StringComparison.Ordinal)) said = L.T(source);
            if (!string.Equals(said, source, StringComparison.Ordinal)) hay.Append(said).Append('\n');
        }

        /// <summary>Add a line to the search text with its rich-text tags stripped.</summary>
        private void Plain(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            bool inTag = false;
            foreach (char ch in line)
            {
                // Characters from a '<' up to the next '>' are dropped, so "<b>Fire</b> damage"
                // becomes "Fire damage". A '>' outside a tag is also dropped, and an unclosed '<'
                // drops the rest of the line.
                if (ch == '<') inTag = true;
                else if (ch == '>') inTag = false;
                else if (!inTag) hay.Append(ch);
            }
            hay.Append('\n');
        }
    }
}
