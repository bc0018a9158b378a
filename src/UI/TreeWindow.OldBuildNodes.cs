/*
 * Builds and rebuilds the passive tree's on-screen elements, and keeps the search box and its text
 * index. BuildTree runs as a coroutine: it resets the class-art state, then lays out links, branch
 * captions and nodes, counting progress in buildDone against the estimate in buildTotal and
 * yielding whenever Spent() reports the frame budget used. RevealChanged gathers ids whose
 * visibility may have changed and passes them to RebuildNodes at once when the window is closed,
 * or adds them to waveRebuild while it is open. RebuildNodes tears down the views and links
 * touching those ids and rebuilds the ones that pass the same visibility test. BuildNode and
 * DressNode build each node's UI hierarchy, and Entry, Lines, Both and Plain fill the shared hay
 * builder with the searchable text of one node.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        /// <summary>
        /// Coroutine that creates the whole tree. Without root or content it ends before touching
        /// any state. It yields null after a link or node whenever Spent() says so, so a large tree
        /// is spread over several frames.
        /// </summary>
        private System.Collections.IEnumerator BuildTree()
        {
            if (root == null || content == null)
            {
                yield break;
            }
            buildClock.Restart();
            buildDone = 0;
            stepsInFrame = 0;
            // The progress estimate is the node count plus every entry in every Links list, minus
            // half the node count. For example, 10 nodes with 2 link entries each give 10 + 20 - 5
            // = 25. Mathf.Max keeps it at least 1, even for an empty tree.
            buildTotal = Tree.Nodes.Count;
            foreach (Node n2 in Tree.Nodes.Values)
            {
                buildTotal += n2.Links.Count;
            }
            buildTotal = Mathf.Max(1, buildTotal - Tree.Nodes.Count / 2);
            Centred("ClassFrame", UiKit.Frame, TreeR.FrameHalf);
            Centred("ClassArt", UiKit.ClassArt, 458.92102f);
            BuildPlaque();
            // Clears the cached class layer, views and links before RefreshClassArt fills them in
            // again for this build.
            classShown = null;
            classLayer = null;
            classViews.Clear();
            classLinks.Clear();
            RefreshClassArt();
            // Holds one key per undirected pair, so a link listed by both of its endpoints is
            // built only once.
            HashSet<string> done = new HashSet<string>();
            JewelReveal.Refresh(Progress.Current);
            int madeLinks = 0;
            int madeNodes = 0;
            foreach (Node n in Tree.Nodes.Values)
            {
                foreach (string to in n.Links)
                {
                    // The smaller id by ordinal order goes first, so ids "b" and "a" give "a|b"
                    // from either side. This is the same form that Tree.HiddenLinks is checked
                    // against.
                    string key = string.CompareOrdinal(n.Id, to) < 0 ? n.Id + "|" + to : to + "|" + n.Id;
                    // Draws a link only on its first sighting and only if it is not hidden. While
                    // FreeGates is on, both endpoints must have a non-zero size. Outside
                    // craftMode, neither endpoint may be hidden-empty or concealed by JewelReveal.
                    if (done.Add(key) && !Tree.HiddenLinks.Contains(key) && ((n.Size != 0 && Tree.Nodes[to].Size != 0) || !Tree.FreeGates) && (craftMode || (!HiddenEmpty(n) && !HiddenEmpty(Tree.Nodes[to]))) && (craftMode || (!JewelReveal.Concealed(n) && !JewelReveal.Concealed(Tree.Nodes[to]))))
                    {
                        Node a = n;
                        Node b = Tree.Nodes[to];
                        // Puts the endpoint nearer the tree centre in A. Comparing squared lengths
                        // gives the same order as true distances without taking a square root.
                        if (a.Pos.sqrMagnitude > b.Pos.sqrMagnitude)
                        {
                            Node swap = a;
                            a = b;
                            b = swap;
                        }
                        LinkView link = new LinkView
                        {
                            A = a,
                            B = b
                        };
                        // The return value is ignored here. The tile at the link's midpoint is the
                        // same tile RebuildNodes later works out when it removes this link.
                        TileAt((a.Pos + b.Pos) * 0.5f);
                        LayPath(link);
                        links.Add(link);
                        FileLink(link);
                        madeLinks++;
                        buildDone++;
                        if (Spent())
                        {
                            yield return null;
                        }
                    }
                }
            }
            // Each caption's angle is in degrees and is turned into radians to place the label on
            // a circle of CaptionRadius. An angle of 90 puts it at (0, CaptionRadius). The label
            // uses the branch colour at 55% alpha.
            foreach (var (branch, angle) in Tree.Captions)
            {
                Color col = Tree.BranchColor(branch);
                TextMeshProUGUI label = UiKit.Text(content, "Cap_" + branch, Tree.BranchTitle(branch).ToUpperInvariant(), 30f, new Color(col.r, col.g, col.b, 0.55f), TextAlignmentOptions.Center);
                label.characterSpacing = 8f;
                Vector2 at2 = new Vector2(Tree.CaptionRadius * Mathf.Cos(angle * ((float)Math.PI / 180f)), Tree.CaptionRadius * Mathf.Sin(angle * ((float)Math.PI / 180f)));
                UiKit.Rect(label.gameObject, new Vector2(0.5f, 0.5f), at2, new Vector2(420f, 44f));
            }
            foreach (Node n in Tree.Nodes.Values)
            {
                // Uses the same per-node test as the link filter above, so no node is drawn
                // without the links that the link loop would also allow.
                if ((n.Size != 0 || !Tree.FreeGates) && (craftMode || (!HiddenEmpty(n) && !JewelReveal.Concealed(n))))
                {
                    BuildNode(n);
                    madeNodes++;
                    buildDone++;
                    if (Spent())
                    {
                        yield return null;
                    }
                }
            }
            // Runs once every element exists, forcing culling and level of detail over the
            // finished tree.
            Cull(force: true);
            ApplyLod(force: true);
        }

        /// <summary>
        /// Builds a single link the way BuildTree's loop does. It also marks the midpoint tile
        /// Dirty, because RebuildNodes adds links after the first build.
        /// </summary>
        private void BuildLink(Node a, Node b)
        {
            if (a.Pos.sqrMagnitude > b.Pos.sqrMagnitude)
            {
                Node swap = a;
                a = b;
                b = swap;
            }
            LinkView link = new LinkView
            {
                A = a,
                B = b
            };
            LayPath(link);
            links.Add(link);
            FileLink(link);
            TileAt((a.Pos + b.Pos) * 0.5f).Dirty = true;
        }

        /// <summary>
        /// Does nothing when there is no window instance, while in craft mode, or before any node
        /// view exists. The ids come from nodes that JewelReveal treats as reveal nodes, plus
        /// whatever FallenRunes.TakeTouched returns.
        /// </summary>
        public static void RevealChanged()
        {
            TreeWindow w = Instance;
            if (w == null || w.craftMode || w.views.Count == 0)
            {
                return;
            }
            HashSet<string> reveal = new HashSet<string>();
            foreach (Node n in Tree.Nodes.Values)
            {
                if (JewelReveal.IsRevealNode(n))
                {
                    reveal.Add(n.Id);
                }
            }
            foreach (string id in FallenRunes.TakeTouched())
            {
                reveal.Add(id);
            }
            if (reveal.Count == 0)
            {
                return;
            }
            // A closed window is rebuilt at once. An open one only adds the ids to waveRebuild, so
            // the rebuild happens later.
            if (!IsOpen)
            {
                w.RebuildNodes(reveal);
            }
            else
            {
                w.waveRebuild.UnionWith(reveal);
            }
        }

        /// <summary>
        /// Works in four passes: destroy the old views, drop every link touching an id, rebuild the
        /// nodes that are shown, then rebuild their links. Shown is BuildTree's node test without
        /// the craftMode bypass.
        /// </summary>
        private void RebuildNodes(HashSet<string> ids)
        {
            bool Shown(Node q) => (q.Size != 0 || !Tree.FreeGates) && !HiddenEmpty(q) && !JewelReveal.Concealed(q);
            TreeWindow window = this;
            foreach (string id in ids)
            {
                // An id with no view, or whose view Unity reports as destroyed, is simply removed
                // from views.
                if (!window.views.TryGetValue(id, out var old) || old == null)
                {
                    window.views.Remove(id);
                    continue;
                }
                // Detaches the view from its tile and from the pulsing and hover lists before
                // destroying it, so nothing keeps a reference to it. Its mastery backing lives
                // under another layer, so it is destroyed separately.
                window.TileAt(old.Node.Pos).Nodes.Remove(old);
                window.pulsing.Remove(old);
                window.hoverAnimations.Remove(old);
                if (old.MasteryBack != null)
                {
                    UnityEngine.Object.Destroy(old.MasteryBack.gameObject);
                }
                UnityEngine.Object.Destroy(old.gameObject);
                window.views.Remove(id);
            }
            // Walks backwards so that RemoveAt does not shift an unvisited link into the index
            // just handled. Each removed link's midpoint tile is marked Dirty.
            for (int i = window.links.Count - 1; i >= 0; i--)
            {
                LinkView link = window.links[i];
                if (ids.Contains(link.A.Id) || ids.Contains(link.B.Id))
                {
                    TreeWindow.Tile tile = window.TileAt((link.A.Pos + link.B.Pos) * 0.5f);
                    tile.Links.Remove(link);
                    tile.Dirty = true;
                    window.links.RemoveAt(i);
                }
            }
            foreach (string id in ids)
            {
                if (Tree.Nodes.TryGetValue(id, out Node n) && Shown(n))
                {
                    window.BuildNode(n);
                }
            }
            // Each link is rebuilt from the side of an id in the set. This restores links to
            // neighbours outside the set, and the done keys stop a link between two ids from being
            // built twice.
            HashSet<string> done = new HashSet<string>();
            foreach (string id in ids)
            {
                if (!Tree.Nodes.TryGetValue(id, out Node n) || !Shown(n))
                {
                    continue;
                }
                foreach (string to in n.Links)
                {
                    if (!Tree.Nodes.TryGetValue(to, out Node to2) || !Shown(to2))
                    {
                        continue;
                    }
                    string key = string.CompareOrdinal(n.Id, to) < 0 ? n.Id + "|" + to : to + "|" + n.Id;
                    if (done.Add(key) && !Tree.HiddenLinks.Contains(key) && (to2.Size != 0 || !Tree.FreeGates))
                    {
                        window.BuildLink(n, to2);
                    }
                }
            }
            // Clears the cached zoneKey and marks visibility dirty. It then forces Cull, ApplyLod
            // and Refresh, so the new views get the same state as the rest of the tree.
            window.zoneKey = null;
            window.MarkVisibleDirty();
            window.Cull(force: true);
            window.ApplyLod(force: true);
            window.Refresh();
        }

        /// <summary>
        /// Builds one node's GameObject under its tile and registers it in views, tile.Nodes and
        /// tile.Bounds. Gates with a start mark and portals with frames return early, after doing
        /// that same registration. While Building, the object starts inactive and is kept in
        /// asleep.
        /// </summary>
        private void BuildNode(Node n)
        {
            Tile tile = TileAt(n.Pos);
            GameObject go = UiKit.Go("Node_" + n.Id, tile.Nodes_.transform);
            if (Building)
            {
                go.SetActive(value: false);
                asleep.Add(go);
            }
            float size = TreeStyle.Size(n.Size);
            UiKit.Rect(go, new Vector2(0.5f, 0.5f), n.Pos, new Vector2(size, size));
            NodeView view = go.AddComponent<NodeView>();
            view.Node = n;
            view.Window = this;
            if (Tree.IsGate(n.Id) && UiKit.StartMark != null)
            {
                // Gate nodes ignore the size from TreeStyle and always take a 128 by 128 rect.
                UiKit.Rect(go, new Vector2(0.5f, 0.5f), n.Pos, new Vector2(128f, 128f));
                Image disc = UiKit.Image(go.transform, "Disc", UiKit.Circle, new Color(0.17f, 0.17f, 0.16f));
                float discSpread = CraftButtonHeight;
                UiKit.Stretch(disc.gameObject, discSpread, discSpread, discSpread, discSpread);
                disc.raycastTarget = false;
                view.Glow = UiKit.Image(go.transform, "Glow", UiKit.SoftGlow, Color.clear);
                float startGlowSpread = 16f;
                UiKit.Stretch(view.Glow.gameObject, startGlowSpread, startGlowSpread, startGlowSpread, startGlowSpread);
                view.Mark = UiKit.Image(go.transform, "Mark", UiKit.StartMark, Color.white);
                UiKit.Stretch(view.Mark.gameObject, 0f, 0f, 0f, 0f);
                view.Mark.raycastTarget = false;
                // Atan2 gives radians, 57.29578 turns them into degrees, and 90 is subtracted. A
                // gate straight above the centre at (0, 100) gets 0 degrees, and one at (100, 0)
                // gets -90.
                view.Mark.rectTransform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(n.Pos.y, n.Pos.x) * 57.29578f - 90f);
                // Bg and Ring both point at the Mark image, so anything written to either field
                // lands on the mark.
                view.Bg = view.Mark;
                view.Ring = view.Mark;
                views[n.Id] = view;
                tile.Nodes.Add(view);
                tile.Bounds = Grow(tile.Bounds, n.Pos);
                return;
            }
            if (n.Size == NodeSize.Portal && UiKit.PortalFrames.Length != 0)
            {
                view.Shadow = UiKit.Image(go.transform, "ContactShadow", UiKit.NodeContactShadow, new Color(1f, 1f, 1f, GlowZoom));
                // The shadow reaches 16% of the node size past each edge and is nudged by (1, -3).
                // For a size of 100, that is 16 units per side.
                float sr = size * 0.16f;
                UiKit.Stretch(view.Shadow.gameObject, -sr, -sr, -sr, -sr).anchoredPosition += new Vector2(1f, -3f);
                view.Shadow.raycastTarget = false;
                view.Glow = UiKit.Image(go.transform, "Glow", UiKit.SoftGlow, Color.clear);
                float pg = TreeStyle.Glow(n.Size);
                UiKit.Stretch(view.Glow.gameObject, -pg, -pg, -pg, -pg);
                view.Glow.raycastTarget = false;
                // The check on PortalFrames.Length keeps index 0 valid. PortalIdle is preferred
                // when it is set.
                view.Bg = UiKit.Image(go.transform, "Portal", UiKit.PortalIdle ?? UiKit.PortalFrames[0], Color.white);
                UiKit.Stretch(view.Bg.gameObject, 0f, 0f, 0f, 0f);
                view.Bg.raycastTarget = true;
                view.Bg.preserveAspect = true;
                view.Ring = view.Bg;
                view.Spin = view.Bg.gameObject.AddComponent<PortalSpin>();
                view.Spin.Frames = UiKit.PortalFrames;
                view.Spin.Idle = UiKit.PortalIdle;
                view.AvailableBadge = UiKit.Image(go.transform, "AvailableCrown", UiKit.AvailabilityCrown(n.Size), Color.white);
                // Gives the badge the same footprint as the frame ring. With size 100 and a
                // FrameRing of 1.25, the ring is 80 and the pad is 10 on each side.
                float pb = (size - size / UiKit.FrameRing(n.Size)) * 0.5f;
                UiKit.Stretch(view.AvailableBadge.gameObject, pb, pb, pb, pb);
                view.AvailableBadge.raycastTarget = false;
                view.AvailableBadge.enabled = false;
                views[n.Id] = view;
                tile.Nodes.Add(view);
                tile.Bounds = Grow(tile.Bounds, n.Pos);
                return;
            }
            // Travel nodes take the icon from AttributeIcon(-1), and every other node takes
            // MasteryIcon.
            DressNode(go, view, n, (n.Size == NodeSize.Travel) ? UiKit.AttributeIcon(-1) : UiKit.MasteryIcon(n), size);
            if (!craftMode && n.IsMasteryNotable && n.Options != null && n.Options.Count > 0)
            {
                // The layer is created on first use. It takes the link layer's sibling index,
                // which moves the link layer one step later, so the mastery backs draw beneath the
                // links.
                if (masteryBackLayer == null && linkLayer != null)
                {
                    masteryBackLayer = Layered("MasteryBacks");
                    masteryBackLayer.SetSiblingIndex(linkLayer.GetSiblingIndex());
                }
                view.MasteryBack = MasteryBacks.Make(masteryBackLayer, n);
            }
            // Puts a count label 26 units below a size-0 node's lower edge. There is a single
            // gateCount field, so if there are several such nodes, the last one built owns it.
            if (n.Size == 0)
            {
                gateCount = UiKit.Text(content, "GateCount", "", 22f, new Color(0.78f, HelpScale, 0.58f), TextAlignmentOptions.Center);
                UiKit.Rect(gateCount.gameObject, new Vector2(0.5f, 0.5f), n.Pos + new Vector2(0f, -(size / 2f + 26f)), new Vector2(420f, 30f));
                gateCount.outlineWidth = 0.3f;
                gateCount.outlineColor = new Color32(0, 0, 0, 235);
                gateCount.characterSpacing = 2f;
            }
            views[n.Id] = view;
            tile.Nodes.Add(view);
            tile.Bounds = Grow(tile.Bounds, n.Pos);
        }

        /// <summary>
        /// This is constant true, so in DressNode every diamond node is drawn as a square.
        /// </summary>
        internal static bool SquareMastery => true;

        /// <summary>
        /// Loaded on the first read and then served from socketBack.
        /// </summary>
        private static Sprite SocketBack => socketBack ?? (socketBack = UiKit.LoadSprite("PassiveTree.jewel.socket-back.png", 100f));

        /// <summary>
        /// Rotates by 45 degrees and scales by 0.7071 × 2, which is about 1.414. A diamond filling
        /// a 100-unit rect turns into a square of side 70.71, and the scale brings it back up to
        /// 100.
        /// </summary>
        private static void Turn(Graphic g)
        {
            if (g != null)
            {
                g.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                g.transform.localScale = Vector3.one * 0.7071f * 2f;
            }
        }

        /// <summary>
        /// Adds children in drawing order: shadow, glow, background, then icon, socket parts or
        /// dot, then ring and availability badge. Later siblings draw over earlier ones in Unity
        /// UI.
        /// </summary>
        internal static void DressNode(GameObject go, NodeView v, Node n, Sprite icon, float size)
        {
            // Sockets drop their icon, so they fall through to the socket branch below.
            if (n.Size == NodeSize.Socket)
            {
                icon = null;
            }
            bool square = n.IsDiamond && SquareMastery;
            v.Shadow = UiKit.Image(go.transform, "ContactShadow", n.IsDiamond ? UiKit.DiamondContactShadow : UiKit.NodeContactShadow, new Color(1f, 1f, 1f, 0.82f));
            float ss = size * 0.3f;
            UiKit.Stretch(v.Shadow.gameObject, -ss, -ss, -ss, -ss).anchoredPosition += new Vector2(1f, -3f);
            v.Shadow.raycastTarget = false;
            if (square)
            {
                Turn(v.Shadow);
            }
            v.Glow = UiKit.Image(go.transform, "Glow", n.IsDiamond ? UiKit.SoftGlow : UiKit.NodeHalo, Color.clear);
            v.Glow.raycastTarget = false;
            float g = TreeStyle.Glow(n.Size);
            UiKit.Stretch(v.Glow.gameObject, -g, -g, -g, -g);
            bool diamond = n.IsDiamond;
            v.Bg = UiKit.Image(go.transform, "Bg", diamond ? UiKit.Diamond : UiKit.Circle, Color.white);
            UiKit.Stretch(v.Bg.gameObject, 0f, 0f, 0f, 0f);
            v.Bg.raycastTarget = true;
            if (icon != null)
            {
                // Square nodes take a plain Image. Painted icons use DiamondIconGraphic or
                // RoundIconGraphic depending on shape. Other icons take a plain Image, which keeps
                // its default raycast setting.
                if (square)
                {
                    v.Icon = UiKit.Image(go.transform, "Icon", icon, Color.white);
                    v.Icon.raycastTarget = false;
                    v.Icon.preserveAspect = true;
                }
                else if (diamond && UiKit.IsPainted(icon))
                {
                    GameObject io = new GameObject("Icon", typeof(RectTransform), typeof(DiamondIconGraphic));
                    io.transform.SetParent(go.transform, worldPositionStays: false);
                    v.Icon = io.GetComponent<DiamondIconGraphic>();
                    v.Icon.sprite = icon;
                    v.Icon.color = Color.white;
                    v.Icon.raycastTarget = false;
                }
                else if (UiKit.IsPainted(icon))
                {
                    GameObject rio = new GameObject("Icon", typeof(RectTransform), typeof(RoundIconGraphic));
                    rio.transform.SetParent(go.transform, worldPositionStays: false);
                    v.Icon = rio.GetComponent<RoundIconGraphic>();
                    v.Icon.sprite = icon;
                    v.Icon.color = Color.white;
                    v.Icon.raycastTarget = false;
                }
                else
                {
                    v.Icon = UiKit.Image(go.transform, "Icon", icon, Color.white);
                }
                bool paintedIcon = UiKit.IsPainted(icon);
                // The inset per side depends on shape and whether the icon is painted. With size
                // 100, a round, non-small painted icon gets 0, an unpainted one gets 17, and a
                // square painted one gets 6.
                float m = (square ? (size * (paintedIcon ? 0.06f : 0.24f)) : ((diamond ? (size * (paintedIcon ? 0.025f : FlashRest)) : (n.IsSmall ? (size * (paintedIcon ? 0.02f : FlatZoom)) : (size * (paintedIcon ? 0f : 0.17f))))));
                UiKit.Stretch(v.Icon.gameObject, m, m, m, m);
            }
            else if (n.Size == NodeSize.Socket)
            {
                // Sizes are fractions of the inner frame (size / FrameRing): the backing is 74%,
                // the circular mask window 66% and the free-jewel image 96%. The icon starts with
                // no sprite and disabled until a jewel is shown.
                float frame = size / UiKit.FrameRing(n.Size);
                float glass = frame * 0.66f;
                Image back = UiKit.Image(go.transform, "SocketBack", SocketBack, Color.white);
                back.raycastTarget = false;
                UiKit.Rect(back.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(frame * 0.74f, frame * 0.74f));
                v.SocketBack = back;
                GameObject window = UiKit.Go("JewelMask", go.transform);
                UiKit.Rect(window, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(glass, glass));
                Image gmask = window.AddComponent<Image>();
                gmask.sprite = UiKit.Circle;
                gmask.raycastTarget = false;
                window.AddComponent<Mask>().showMaskGraphic = false;
                v.Icon = UiKit.Image(window.transform, "Icon", null, Color.white);
                v.Icon.raycastTarget = false;
                v.Icon.preserveAspect = true;
                v.Icon.enabled = false;
                // The negative value reaches 7.5% of the window past each edge, so the icon is
                // larger than the circular mask and its edge is clipped.
                float jg = -glass * 0.075f;
                UiKit.Stretch(v.Icon.gameObject, jg, jg, jg, jg);
                v.JewelFree = UiKit.Image(go.transform, "JewelFree", null, Color.white);
                v.JewelFree.raycastTarget = false;
                v.JewelFree.preserveAspect = true;
                v.JewelFree.enabled = false;
                UiKit.Rect(v.JewelFree.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(frame * 0.96f, frame * 0.96f));
            }
            else if (n.IsSmall)
            {
                // Small nodes with no icon get a dot inset by size × GlowZoom on each side.
                v.Dot = UiKit.Image(go.transform, "Dot", UiKit.Circle, Color.white);
                float dot = size * GlowZoom;
                UiKit.Stretch(v.Dot.gameObject, dot, dot, dot, dot);
            }
            bool masteryV = n.IsMasteryNotable;
            // Mastery notables prefer their own frame and fall back to the regular node frame.
            Sprite frameV = ((!masteryV) ? UiKit.NodeFrame(n.Size, 0) : (UiKit.MasteryNotableFrame(0) ?? UiKit.NodeFrame(n.Size, 0)));
            if (frameV != null)
            {
                // With a frame sprite, the ring gets rs on each side and the background is pulled
                // in by 6% of the size. With size 100 and a FrameRing of 1.25, rs is 10 and the
                // background inset is 6.
                float ring = size / UiKit.FrameRing(n.Size);
                float rs = (size - ring) / 2f;
                v.Ring = UiKit.Image(go.transform, "Ring", frameV, Color.white);
                UiKit.Stretch(v.Ring.gameObject, rs, rs, rs, rs);
                float i = size * 0.06f;
                UiKit.Stretch(v.Bg.gameObject, i, i, i, i);
                if (square)
                {
                    Turn(v.Bg);
                }
            }
            else
            {
                // Without a frame sprite, a plain ring reaches 5 units past a diamond's edge or 2
                // past a circle's. Square nodes turn both the ring and the background.
                v.Ring = UiKit.Image(go.transform, "Ring", diamond ? UiKit.DiamondRing : UiKit.Ring, Color.white);
                UiKit.Stretch(v.Ring.gameObject, diamond ? (-5) : (-2), diamond ? (-5) : (-2), diamond ? (-5) : (-2), diamond ? (-5) : (-2));
                if (square)
                {
                    Turn(v.Ring);
                    Turn(v.Bg);
                }
            }
            v.Framed = frameV != null;
            v.AvailableBadge = UiKit.Image(go.transform, "AvailableCrown", UiKit.AvailabilityCrown(n.Size), Color.white);
            float availablePad = (size - size / UiKit.FrameRing(n.Size)) * 0.5f;
            UiKit.Stretch(v.AvailableBadge.gameObject, availablePad, availablePad, availablePad, availablePad);
            v.AvailableBadge.raycastTarget = false;
            v.AvailableBadge.enabled = false;
            // Framed mastery, square and socket nodes replace the crown with a tinted frame and
            // return before Turn, so those badges stay unrotated. Only a square node on the crown
            // path is turned.
            if (masteryV && frameV != null)
            {
                v.AvailableBadge.sprite = frameV;
                v.AvailableBadge.color = new Color(AttrScale, 0.88f, 1f, 0.95f);
                return;
            }
            if ((square || n.Size == NodeSize.Socket) && frameV != null)
            {
                v.AvailableBadge.sprite = UiKit.NodeFrame(n.Size, 0);
                v.AvailableBadge.color = new Color(AttrScale, 0.88f, 1f, 0.95f);
                return;
            }
            if (square)
            {
                Turn(v.AvailableBadge);
            }
        }

        /// <summary>
        /// Clicking the class already being previewed sets the preview back to the active class's
        /// key, or to null when none is active. Clicking any other class previews that class.
        /// </summary>
        private void PickClass(Subclasses.Def d)
        {
            if (d != null)
            {
                Subclasses.Preview = ((Subclasses.Preview == d.Key) ? Subclasses.Active?.Key : d.Key);
                RefreshClassArt();
                Sfx.Pick();
            }
        }

        /// <summary>
        /// Falls back to the path face, or the default art, in white when no classes are shown or
        /// the class is missing or legacy. Otherwise it shows the class's art, dimmed and partly
        /// transparent while the class is locked. Both paths end in RefreshClassTree.
        /// </summary>
        private void RefreshClassArt()
        {
            if (classArt == null)
            {
                return;
            }
            TreePaths.Def path = TreePaths.Shown;
            Sprite pathFace = path?.Face;
            Subclasses.Def def = Subclasses.Find(Subclasses.Preview) ?? Subclasses.Active;
            if (!ClassesShown || def == null || def.Legacy)
            {
                classArt.sprite = pathFace ?? UiKit.ClassArt;
                classArt.color = Color.white;
                RefreshClassTree();
                return;
            }
            classArt.sprite = UiKit.ClassArtOf(def.Key, ClassTrees.Of(def.Key)?.Art);
            bool held = def == null || Subclasses.Unlocked(def);
            classArt.color = (held ? Color.white : new Color(PlaqueMinScale, PlaqueMinScale, 0.48f, 0.85f));
            RefreshClassTree();
        }

        private static bool ClassesShown => Subclasses.Shown.Count > 0;

        /// <summary>
        /// Sets the focus flag even when there is no input field, so UpdateSearchVisual still
        /// reflects the requested state.
        /// </summary>
        public void FocusSearch(bool on)
        {
            searchFocused = on;
            if (searchInput != null)
            {
                if (on)
                {
                    searchInput.FocusAll();
                }
                else
                {
                    searchInput.Blur();
                }
            }
            UpdateSearchVisual();
        }

        /// <summary>
        /// On macOS players and the editor this reads either Command key. On every other platform
        /// it reads either Control key.
        /// </summary>
        private static bool ModHeld
        {
            get
            {
                if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
                {
                    return Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
                }
                return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            }
        }

        /// <summary>
        /// Records the current frame in escFrame, then clears the field and the query and removes
        /// focus. ClearSearch differs because it keeps focus.
        /// </summary>
        private void SearchEscape()
        {
            escFrame = Time.frameCount;
            if (searchInput != null)
            {
                searchInput.ClearQuery();
            }
            query = "";
            searchDirty = true;
            FocusSearch(on: false);
        }

        private void ClearSearch()
        {
            // Does nothing without an input field, so the query is left as it is in that case.
            if (!(searchInput == null))
            {
                searchInput.text = "";
                query = "";
                searchDirty = true;
                FocusSearch(on: true);
            }
        }

        private void UpdateSearchVisual()
        {
            if (searchInput == null || searchCount == null)
            {
                return;
            }
            bool empty = string.IsNullOrEmpty(query);
            searchBox.color = (searchFocused ? Color.white : new Color(0.82f, 0.88f, 0.9f));
            // Toggles the clear button only when its active state disagrees with the query,
            // avoiding repeated SetActive calls.
            if (searchClear != null && searchClear.gameObject.activeSelf == empty)
            {
                searchClear.gameObject.SetActive(!empty);
            }
            // A non-empty query moves the viewport's right edge in to 134, leaving room for the
            // count and the clear button.
            UiKit.Stretch(searchViewport.gameObject, 38f, (empty ? RunnerLimit : 134), 2f, 2f);
            // Shows, for example, "Found: 3…" while a scan is still running, and nothing for an
            // empty query.
            string status = (empty ? "" : (string.Format(L.Id("ui.tree.found", "Found: {0}"), hits.Count) + (scanning ? "…" : "")));
            if (searchCount.text != status)
            {
                searchCount.text = status;
            }
        }

        /// <summary>
        /// Builds a key such as "ui.tree.kind.Small" and passes an English fallback. Any size not
        /// listed falls back to "centre".
        /// </summary>
        public static string KindWord(NodeSize size)
        {
            string key = "ui.tree.kind." + size.ToString();
            return L.Id(key, size switch
            {
                NodeSize.Travel => "step",
                NodeSize.Small => "small node",
                NodeSize.Portal => "knowledge portal",
                NodeSize.Socket => "socket",
                NodeSize.Cross => "crossroads",
                NodeSize.Mastery => "mastery",
                NodeSize.Keystone => "keystone",
                NodeSize.Notable => "notable",
                _ => "centre",
            });
        }

        /// <summary>
        /// Switches the active index and drops the pending work list, because it belonged to the
        /// other index.
        /// </summary>
        private void UseIndexOf(bool craft)
        {
            index = (craft ? craftIndex : mainIndex);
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

        /// <summary>
        /// Adds the raw text, then the displayed form if it differs. The displayed form comes from
        /// TreeWords.Say, or from L.T when Say leaves the text unchanged. This way a search matches
        /// both the source and the translated wording.
        /// </summary>
        private void Both(string source)
        {
            if (!string.IsNullOrEmpty(source))
            {
                hay.Append(source).Append('\n');
                string shown = TreeWords.Say(source);
                if (string.Equals(shown, source, StringComparison.Ordinal))
                {
                    shown = L.T(source);
                }
                if (!string.Equals(shown, source, StringComparison.Ordinal))
                {
                    hay.Append(shown).Append('\n');
                }
            }
        }

        /// <summary>
        /// Copies the line without anything from '&lt;' to the next '&gt;'. "&lt;b&gt;+10&lt;/b&gt;
        /// Life" becomes "+10 Life", and a lone '&lt;' hides the rest of the line.
        /// </summary>
        private void Plain(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return;
            }
            bool inTag = false;
            foreach (char c in line)
            {
                switch (c)
                {
                    case '<':
                        inTag = true;
                        break;
                    case '>':
                        inTag = false;
                        break;
                    default:
                        if (!inTag)
                        {
                            hay.Append(c);
                        }
                        break;
                }
            }
            hay.Append('\n');
        }

        /// <summary>
        /// Uses the shared hay builder, so it must not be interleaved with another Entry. Outside
        /// English it runs Lines a second time with L.Raw on, so untranslated text is also
        /// searchable. The finally block sets Raw back to false even if Lines throws.
        /// </summary>
        private (string Id, string Text) Entry(Node n)
        {
            hay.Clear();
            Lines(n);
            if (L.CurrentLanguage() != "english")
            {
                L.Raw = true;
                try
                {
                    Lines(n);
                }
                finally
                {
                    L.Raw = false;
                }
            }
            return (n.Id, SearchText.FoldForSearch(hay.ToString()));
        }

        private void Lines(Node n)
        {
            Both(n.Name);
            if (n.Title != n.Name)
            {
                Both(n.Title);
            }
            if (n.Size == NodeSize.Socket)
            {
                // Socket nodes also match the socket phrase, "Jewel Socket" with the English
                // fallbacks, and the name of any jewel held in them.
                hay.Append(string.Format(L.Id("ui.jewel.socket-title-linked", "{0} Socket"), L.Id("ui.jewel.socket-holds-word", "Jewel"))).Append('\n');
                Jewels.Kind held = Jewels.In(n.Id);
                if (held != null)
                {
                    Both(held.Name);
                }
            }
            Plain(n.Description);
            foreach (Mod row2 in NodeMetadata.Rows(n))
            {
                Plain(StatText.DescribeMod(row2));
            }
            if (n.Options != null)
            {
                foreach (NodeOption option in n.Options)
                {
                    Both(option.Name);
                    if (option.Title != option.Name)
                    {
                        Both(option.Title);
                    }
                    Plain(option.Text);
                    // In craft mode each option also adds its crafting words through
                    // CraftOptionWords.
                    if (craftMode)
                    {
                        CraftOptionWords(option);
                    }
                }
            }
            foreach (Mod m in n.Mods)
            {
                // Only mods that StatText treats as abilities add their ability name, beyond the
                // rows already described above.
                if (StatText.IsAbility(m.Key))
                {
                    Plain(StatText.AbilityName(m.Key));
                }
            }
        }

        /// <summary>
        /// In craft mode this counts CraftSearchSource(), which builds that source on each read.
        /// Otherwise it counts every node in the tree.
        /// </summary>
        private int SearchSourceCount => craftMode ? CraftSearchSource().Count : Tree.Nodes.Count;
    }
}
