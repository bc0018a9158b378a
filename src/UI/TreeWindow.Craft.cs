/*
 * Turns the craft tree's nodes and chunks into UI objects and decides when a mouse press and
 * release count as a node click. It also checks that taken nodes stay connected to an anchor.
 * CraftNode and CraftBadge build the views kept in craftViews and craftBadges, and CraftArt and
 * IconOf choose their sprites through CraftNodeArt and UiKit. The reach walks are breadth-first
 * searches over craftAdj that only step onto ids in craftTaken; CraftCanDrop and CraftHanging run
 * a walk with and without some ids and report the taken nodes that only the first walk reaches.
 * CraftSetChunk changes craftFog's open state and drops a closed chunk's nodes before
 * RefreshCraftState runs, and CraftOptionRow builds the text and pick state of one mastery option.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // Craft tree: option rows, reach checks, click tracking, and building of
    // the tree's nodes and chunk badges.
    public partial class TreeWindow
    {
        internal bool TestCraftBuilding { get { return craftBuilding; } }
        /// <summary>
        /// Test hook: it passes -1 as the chosen index, so the row can never come out as Allocated.
        /// </summary>
        internal (RowPick pick, string mark) TestCraftOptionState(Node node, int i) {
            var row = CraftOptionRow(node, i, -1);
            return (row.pick, OptionMark(row.pick));
        }

        // A mastery option row: its linked title, its stat lines and its pick state.
        (string top, string bottom, RowPick pick) CraftOptionRow(Node node, int i, int chosen)
        {
            // i must index node.Options; an index outside it throws.
            var o = node.Options[i]; var wrap = new System.Text.StringBuilder();
            string txt = o.Told;
            Stat t;
            // Text comes from the first source that gives any: the option's Told text, then its
            // flag stat described at 1, then its flag mods joined one per line.
            if (string.IsNullOrEmpty(txt) && CraftMasteries.TryFlag(o, out t))
                txt = StatText.Describe(t, 1f);
            if (string.IsNullOrEmpty(txt))
            {
                var flags = new List<string>();
                // Only flag mods feed this text; the other mods become the stat lines appended
                // further down.
                foreach (var m in o.Mods) if (StatText.IsFlag(m.Key)) flags.Add(StatText.Describe(m.Key, m.Value));
                txt = string.Join("\n", flags);
            }
            string term = CraftTermKey(o.Name);
            string link = null;
            // A wiki entry is made and linked only when the term already exists or there is text
            // for it; otherwise link stays null and the return falls back to the shown name or
            // title.
            if (Wiki.Find(term) != null || !string.IsNullOrEmpty(txt))
            {
                Wiki.Ensure(term, o.Title, txt);
                link = Wiki.Wrap(term, Wiki.Find(term)?.Shown ?? o.Title);
            }
            // The wiki's stored text takes precedence over the text built here when testing for a
            // knob.
            string faithful = Wiki.Find(term)?.Text ?? txt;
            // The flag's description is added in the CGood colour only when the stat has a knob
            // and the chosen text does not already carry one.
            if (CraftMasteries.TryFlag(o, out t) && HasKnob(t) && !KnobIn(faithful))
                wrap.Append('\n').Append("<color=").Append(CGood).Append('>')
                    .Append(Wiki.Live(StatText.Describe(t, 1f))).Append("</color>");
            foreach (var m in o.Mods)
                if (!StatText.IsFlag(m.Key)) wrap.Append('\n').Append(DescribedLinked(AsGiven(m), "#8888FF"));
            // Lines from TryLines follow the option's own non-flag mods, in the same link colour.
            Mod[] written;
            if (CraftMasteries.TryLines(o, out written))
                foreach (var w in written) wrap.Append('\n').Append(DescribedLinked(AsGiven(w), "#8888FF"));
            // The order of tests sets precedence. A broken option reads Broken even if it is
            // the chosen one, a switched-off option reads Disabled before Works is asked, and Elsewhere
            // is checked only when the option is not the chosen one.
            var pick = o.Broken ? RowPick.Broken
                : CraftMasterySwitches.Off(o) ? RowPick.Disabled
                : !CraftMasteries.Works(o) ? RowPick.Broken
                : chosen == i ? RowPick.Here
                : CraftOptionTaken(node, i, node.Id) ? RowPick.Elsewhere
                : RowPick.Free;
            // Every appended line starts with a newline, which Trim removes from the first one.
            return (link ?? Wiki.Find(term)?.Shown ?? o.Title, wrap.ToString().Trim(), pick);
        }

        // Dev check on the fog clearings: glades away from every start and
        // allocated sketched node, corridors whose two ends are not both held,
        // and unallocated nodes inside the start circle are reported.
        void CheckClearings()
        {
            // Without a fog, or outside dev mode, nothing is checked.
            if (craftFog == null || !CraftFog.Dev) return;
            // Kept entries are positions, not ids, because fog shapes are matched to nodes by
            // exact position.
            var keep = new HashSet<Vector2>();
            foreach (var n in CraftTree.Nodes.Values)
                if (IsStart(n) || (craftTaken.Contains(n.Id) && Sketched(n))) keep.Add(n.Pos);
            int shapes = 0, seams = 0, nodes = 0; var report = new System.Text.StringBuilder();
            foreach (var s in craftFog.Shapes)
            {
                // A shape whose two ends are equal is a glade; it counts as extra when no start or
                // sketched allocated node sits at exactly that point.
                if (s.A == s.B) { if (!keep.Contains(s.A)) { shapes++; report.Append($" glade {s.A}"); } continue; }
                string part;
                // A corridor stays only while both nodes it links are held.
                if (craftShapeLink.TryGetValue(s.Id, out part))
                {
                    // The link string holds two ids split on '|'. A shape with no recorded link is
                    // never reported.
                    string[] eh = part.Split('|');
                    if (!(CraftHeld(eh[0]) && CraftHeld(eh[1])))
                    { seams++; report.Append(" corridor " + part); }
                }
            }
            // No unallocated node may sit inside the start circle.
            foreach (var n in CraftTree.Nodes.Values)
                if (!IsStart(n) && !craftTaken.Contains(n.Id) && craftFog.BaseDepth(n.Pos) < 0f)
                { nodes++; report.Append($" in start circle {n.Id}"); }
            // Everything found is written in one warning; a clean pass only writes a dev log line.
            if (shapes + seams + nodes > 0)
                Plugin.Log?.LogWarning("[CraftTree] extra clearing: glades " + shapes
                    + ", corridors " + seams + ", nodes in start circle " + nodes + ":" + report);
            else CraftFog.DevLog("[CraftTree] clearing by rule: only allocated path nodes and anchors");
        }
        // Taken passives reachable from an anchor when the given ids are left
        // out of the walk; the walk does not continue through mastery nodes.
        HashSet<string> CraftReachSet(ICollection<string> without)
        {
            // Anchors seed the walk whether or not they are taken; later nodes join only if they
            // are in craftTaken.
            var reach = new HashSet<string>();
            var q = new Queue<string>();
            foreach (var n in CraftTree.Nodes.Values)
                if (IsAnchor(n)) { reach.Add(n.Id); q.Enqueue(n.Id); }
            while (q.Count > 0)
            {
                string id = q.Dequeue();
                CraftTree.CNode n;
                // A reached mastery is not expanded. For example, with anchor–A–M–B, where M is a
                // mastery and all are taken, A and M are reached but B is not.
                if (CraftTree.Nodes.TryGetValue(id, out n) && n.Size == NodeSize.Mastery) continue;
                List<string> nb;
                // An id with no adjacency entry is a dead end.
                if (!craftAdj.TryGetValue(id, out nb)) continue;
                foreach (string m in nb)
                    if (!without.Contains(m) && craftTaken.Contains(m) && reach.Add(m)) q.Enqueue(m);
            }
            return reach;
        }
        // Passives that removing the given set would strand: taken nodes
        // outside the set that are reachable now but not once the set is gone.
        List<string> CraftHanging(ICollection<string> set)
        {
            // The empty exclusion gives today's reach; the second walk leaves the set out.
            var now = CraftReachSet(new HashSet<string>());
            var faux = CraftReachSet(set);
            var hanging = new List<string>();
            foreach (string id in craftTaken)
                if (!set.Contains(id) && now.Contains(id) && !faux.Contains(id)) hanging.Add(id);
            return hanging;
        }

        /// <summary>
        /// Overload that discards the count; it still resets and fills craftCutName.
        /// </summary>
        bool CraftCanDrop(string id) { int u = 0; return CraftCanDrop(id, out u); }
        // Passives the spent nodes still reach from an anchor when one id is
        // taken out of the walk - the pass the drop check uses.
        HashSet<string> CraftReach(string without)
        {
            // Unlike CraftReachSet, this walk expands mastery nodes, so the two checks can
            // disagree around a mastery.
            var reach = new HashSet<string>();
            var q = new Queue<string>();
            foreach (var n in CraftTree.Nodes.Values)
                if (IsAnchor(n)) { reach.Add(n.Id); q.Enqueue(n.Id); }
            while (q.Count > 0)
            {
                string id = q.Dequeue();
                List<string> nb;
                if (!craftAdj.TryGetValue(id, out nb)) continue;
                foreach (string m in nb)
                    if (m != without && craftTaken.Contains(m) && reach.Add(m)) q.Enqueue(m);
            }
            return reach;
        }

        bool CraftCanDrop(string id, out int cut)
        {
            // a is the full reach, b the reach with id left out.
            var a = CraftReach(null);
            var b = CraftReach(id);
            // craftCutName is cleared on every call, so it names only the first stranded node of
            // this check.
            cut = 0; craftCutName = null;
            foreach (var t in craftTaken)
                if (t != id && a.Contains(t) && !b.Contains(t))
                {
                    cut++;
                    if (craftCutName == null)
                        craftCutName = CraftTree.Nodes[t].Name ?? t;
                }
            // True only when no other taken node loses its path. Example: anchor–A–B taken,
            // dropping A cuts B, so cut is 1 and the result is false.
            return cut == 0;
        }

        internal void CraftToggleChunk(CraftTree.Chunk c)
        {
            // Chunks not in CraftTree.Chunks are ignored; the toggle flips the open state and
            // passes the badge position as the origin.
            int i = CraftTree.Chunks.IndexOf(c);
            if (i >= 0) CraftSetChunk(i, !craftFog.IsOpen(i), craftFog.BadgeAt(i));
        }

        // Opens or closes a chunk; closing one drops every node in it.
        internal void CraftSetChunk(int i, bool open, Vector2 from)
        {
            // Calls for a missing fog, an index out of range, or the state the chunk already has
            // do nothing, so nodes are never dropped twice.
            if (craftFog == null || i < 0 || i >= CraftTree.Chunks.Count || craftFog.IsOpen(i) == open) return;
            var chunk = CraftTree.Chunks[i];
            craftFog.SetOpen(i, open, from);
            if (!open)
            {
                // Every node in the chunk is removed and dropped, taken or not; with Craft null
                // only the local set changes.
                foreach (string id in chunk.Nodes)
                {
                    craftTaken.Remove(id);
                    Craft?.Drop(id);
                }
                Craft?.Close(chunk.Id);
            }
            CraftFog.DevLog("[CraftTree] test: " + (open ? "opened" : "closed") + " chunk " + chunk.Id + " (" + chunk.Name + ")");
            // The state is refreshed once, after the fog and the node set have both changed.
            RefreshCraftState();
        }

        // A press and release of the same button on empty tree, without a drag
        // in between, clicks the node drawn under the pointer.
        void TrackCraftClicks()
        {
            // Only buttons 0 and 1 are tracked, and left and right are told apart at the click.
            for (int btn = 0; btn < 2; btn++)
            {
                if (Input.GetMouseButtonDown(btn))
                {
                    craftDownBtn = btn;
                    craftDownAt = Input.mousePosition;
                    // Whether the press began on empty tree is fixed at press time, because the
                    // pointer may end elsewhere.
                    craftDownFree = CraftPointerOnEmpty();
                }
                // A release counts only for the button pressed last; resetting to -1 keeps a
                // second release from firing.
                if (!Input.GetMouseButtonUp(btn) || craftDownBtn != btn) continue;
                craftDownBtn = -1;
                if (CraftPointerOverTooltip() || !craftDownFree) continue;
                // The distance is in screen pixels: a press at (100,100) and a release at
                // (104,103) move 5 and still click, while a move of 7 does not.
                if ((Input.mousePosition - craftDownAt).magnitude > 6f) continue;  // a drag pans
                // A click on empty tree first dismisses a sticky shared tooltip, then goes on to
                // hit-test.
                if (tipSticky && craftSharedTip)
                {
                    tipSticky = false;
                    tipPinned = false;
                    HideTooltip();
                }
                Vector2 local;
                // The screen point becomes local to craftRoot with a null camera; if conversion
                // fails the release is ignored.
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(craftRoot, Input.mousePosition, null, out local)) continue;
                // A sketched node under the point is preferred over a shown node.
                var hit = CraftSketchAt(local);
                if (hit == null) hit = ShownNodeAt(local);
                if (hit != null) NodeClicked(CraftNodeOf(hit.Id), btn == 0, btn == 1);
            }
        }

        bool CraftPointerOverTooltip()
        {
            // The tooltip counts only when the shared tip is in use and active in the hierarchy.
            return craftSharedTip && tooltip != null && tooltip.gameObject.activeInHierarchy
                && RectTransformUtility.RectangleContainsScreenPoint(tooltip, Input.mousePosition, null);
        }

        // Whether the pointer is over the viewport itself or over part of the
        // tree that is neither a hover target nor a node.
        bool CraftPointerOnEmpty()
        {
            if (CraftPointerOverTooltip()) return false;
            var es = EventSystem.current;
            // Without an event system or root the pointer is never on empty tree, so no click can
            // start.
            if (es == null || craftRoot == null) return false;
            craftHits.Clear();
            // The pointer data object is made once and reused; the hit list is cleared before
            // every raycast.
            if (craftPointer == null) craftPointer = new PointerEventData(es);
            craftPointer.position = Input.mousePosition;
            es.RaycastAll(craftPointer, craftHits);
            if (craftHits.Count == 0) return false;
            // Only the topmost raycast hit decides.
            Transform top = craftHits[0].gameObject.transform;
            if (top == viewportRect) return true;
            // A hit under craftRoot counts as empty only if no CraftHover or NodeView is on it or
            // above it.
            return top.IsChildOf(craftRoot) && top.GetComponentInParent<CraftHover>() == null
                && top.GetComponentInParent<NodeView>() == null;
        }

        // A full-tree drawing layer under the craft root; the stroke layers
        // get a canvas of their own.
        T Layer<T>(string name, float reach) where T : Graphic
        {
            var go = UiKit.Go(name, craftRoot);
            // These five stroke types get a nested Canvas that keeps its parent's sorting instead
            // of overriding it.
            if (typeof(T) == typeof(CraftRunes) || typeof(T) == typeof(CraftSeams) || typeof(T) == typeof(CraftSketch)
                || typeof(T) == typeof(CraftDashes) || typeof(T) == typeof(CraftPlannedGlow))
                go.AddComponent<Canvas>().overrideSorting = false;
            T g = go.AddComponent<T>();
            // Layers never take raycasts, so presses pass to the tree under them.
            g.raycastTarget = false;
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // The square covers reach on every side plus a 600 margin: a reach of 2000 gives 4600.
            rt.sizeDelta = Vector2.one * (reach * 2f + 600f);
            rt.anchoredPosition = Vector2.zero;
            return g;
        }

        // One canvas per sector to hold its nodes, made on first use.
        Transform CraftNodePart(Transform nodes, CraftTree.CNode n)
        {
            // Nodes without a sector share the "core" part.
            string key = string.IsNullOrEmpty(n.Sector) ? "core" : n.Sector;
            Transform part;
            // A cached part is reused unless its object was destroyed, which Unity's null check
            // detects.
            if (craftNodeParts.TryGetValue(key, out part) && part != null) return part;
            var go = UiKit.Go("Nodes_" + key, nodes);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
            go.AddComponent<Canvas>().overrideSorting = false;
            // The raycaster lets nodes in this nested canvas receive pointer events.
            go.AddComponent<GraphicRaycaster>();
            return craftNodeParts[key] = go.transform;
        }

        // A node's view: the object is made at once, its contents only for
        // starts or when asked to populate.
        void CraftNode(Transform parent, CraftTree.CNode n, bool populate = false)
        {
            CraftNodeView view;
            // The view object is made once per id, even when empty, so a later call with populate
            // can fill it.
            if (!craftViews.TryGetValue(n.Id, out view))
            {
                view = new CraftNodeView { Node = n, Go = UiKit.Go("Craft_" + n.Id, parent) };
                craftViews[n.Id] = view;
            }
            // Starts always fill; other nodes fill only when asked, and never twice.
            if (view.Initialized || (!populate && !IsStart(n))) return;
            view.Initialized = true;
            var go = view.Go;
            // When no Node is found for the id, a plain Node built from the craft data stands in.
            var node = CraftNodeOf(n.Id) ?? new Node { Id = n.Id, Name = n.Name ?? "", Size = n.Size, Pos = n.Pos };
            // Entries get the start look only when the start mark sprite exists; otherwise they
            // are drawn like other nodes.
            if (n.Entry && UiKit.StartMark != null)
            {
                float startSize = 128f;
                UiKit.Rect(go, new Vector2(0.5f, 0.5f), n.Pos, new Vector2(startSize, startSize));
                var start = go.AddComponent<NodeView>();
                start.Node = node;
                start.Window = this;
                view.View = start;
                var disc = UiKit.Image(go.transform, "Disc", UiKit.Circle, new Color(0.17f, 0.17f, 0.16f));
                // The inset is 128 × 0.5 / 2 = 32 on each side, so the disc is 64 wide.
                float discInset = startSize * 0.5f / 2f;
                UiKit.Stretch(disc.gameObject, discInset, discInset, discInset, discInset);
                disc.raycastTarget = true;
                start.Glow = UiKit.Image(go.transform, "Glow", UiKit.SoftGlow, Color.clear);
                // The inset is (128 − 96) / 2 = 16, so the glow is 96 wide.
                float glowInset = (startSize - 96f) / 2f;
                UiKit.Stretch(start.Glow.gameObject, glowInset, glowInset, glowInset, glowInset);
                start.Glow.raycastTarget = false;
                start.Mark = UiKit.Image(go.transform, "Mark", UiKit.StartMark, Color.white);
                UiKit.Stretch(start.Mark.gameObject, 0f, 0f, 0f, 0f);
                start.Mark.raycastTarget = false;
                // The start mark points away from the centre.
                start.Mark.rectTransform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(n.Pos.y, n.Pos.x) * Mathf.Rad2Deg - 90f);
                // Bg and Ring both point at the mark, so anything that styles them acts on the
                // mark image.
                start.Bg = start.Mark;
                start.Ring = start.Mark;
                return;
            }
            // The centre node: with centre art it is only an invisible hover target.
            if (n.Size == default(NodeSize) && CraftCentreArt != null)
            {
                // A 128 square with a fully transparent circle that still takes raycasts, held by
                // a hover with no chunk.
                UiKit.Rect(go, new Vector2(0.5f, 0.5f), n.Pos, new Vector2(128f, 128f));
                var hit = UiKit.Image(go.transform, "Hit", UiKit.Circle, new Color(1f, 1f, 1f, 0f));
                UiKit.Stretch(hit.gameObject, 0f, 0f, 0f, 0f);
                hit.raycastTarget = true;
                go.AddComponent<CraftHover>().Set(this, n, null);
                return;
            }
            // A default-size node without centre art is drawn at keystone size.
            float size = n.Size == default(NodeSize) ? TreeStyle.Size(NodeSize.Keystone) : TreeStyle.Size(n.Size);
            UiKit.Rect(go, new Vector2(0.5f, 0.5f), n.Pos, new Vector2(size, size));
            var nv = go.AddComponent<NodeView>();
            nv.Node = node;
            nv.Window = this;
            view.View = nv;
            // The icon falls back from the node's craft art to its group icon, then to the generic
            // attribute icon.
            DressNode(go, nv, node, CraftArt(n) ?? IconOf(n.Icon, n.Name) ?? UiKit.AttributeIcon(-1), size);
            // A themed back is made only for masteries and mastery notables.
            string theme = n.Size == NodeSize.Mastery || node.IsMasteryNotable ? MasteryBacks.CraftTheme(n.Id) : null;
            if (theme != null && craftHaloLayer != null)
            {
                nv.MasteryBack = MasteryBacks.MakeCraft(craftHaloLayer, node, theme, n.Pos);
                if (nv.MasteryBack != null)
                {
                    nv.CraftHalo = theme;
                    go.AddComponent<ShowWith>().Target = nv.MasteryBack.gameObject;
                    // The back starts with the node object's current active state.
                    nv.MasteryBack.gameObject.SetActive(go.activeInHierarchy);
                }
            }
            // The node object is left inactive after building.
            go.SetActive(false);
        }

        // A chunk's badge: icon disc, progress arc, frame and lock, all under
        // one medal object.
        void CraftBadge(Transform parent, CraftTree.Chunk c, Vector2 mid)
        {
            // The badge icon: the first notable's icon, else the most common
            // icon among the chunk's nodes, else the entry icon of its sector.
            string cls = null;
            // The first notable with a real icon wins; empty icons and "attr-plus" are skipped.
            foreach (var id in c.Nodes)
            {
                var n = CraftTree.Nodes[id];
                if (cls == null && n.Size == NodeSize.Notable && !string.IsNullOrEmpty(n.Icon)
                    && n.Icon != "attr-plus")
                    cls = n.Icon;
            }
            if (cls == null)
            {
                // vote counts each icon in the chunk, and secs counts each sector.
                var vote = new Dictionary<string, int>();
                var secs = new Dictionary<string, int>();
                foreach (var id in c.Nodes)
                {
                    var n = CraftTree.Nodes[id];
                    if (!string.IsNullOrEmpty(n.Icon) && n.Icon != "attr-plus")
                        { int old; vote[n.Icon] = vote.TryGetValue(n.Icon, out old) ? old + 1 : 1; }
                    if (!string.IsNullOrEmpty(n.Sector))
                    { int so; secs[n.Sector] = secs.TryGetValue(n.Sector, out so) ? so + 1 : 1; }
                }
                {
                    int best = 0;
                    // The strict > keeps the first icon met at the top count, so a tie goes by
                    // dictionary order.
                    foreach (var p in vote) if (p.Value > best) { best = p.Value; cls = p.Key; }
                    if (cls == null)
                    {
                        var sec = c.Sector; int score = 0;
                        // The chunk's own sector is used when set, otherwise its most common node
                        // sector.
                        if (string.IsNullOrEmpty(sec)) foreach (var p in secs) if (p.Value > score) { score = p.Value; sec = p.Key; }
                        // The badge then takes the icon of the first entry node in that sector.
                        foreach (var n in CraftTree.Nodes.Values)
                            if (n.Entry && n.Sector == sec && !string.IsNullOrEmpty(n.Icon)) { cls = n.Icon; break; }
                    }
                }
            }
            var go = UiKit.Go("Badge_" + c.Id, parent);
            UiKit.Rect(go, new Vector2(0.5f, 0.5f), mid, new Vector2(118f, 118f));
            // Soft halo behind the badge.
            var halo = UiKit.Image(go.transform, "Halo", UiKit.SoftGlow,
                new Color(0.42f, 0.61f, 0.71f, 0.28f));
            // Negative insets draw beyond the 118 badge: 26 a side makes the halo 170 wide.
            UiKit.Stretch(halo.gameObject, -26f, -26f, -26f, -26f);
            halo.raycastTarget = false;
            // Contact shadow under the disc.
            var nd = UiKit.Image(go.transform, "Shadow", UiKit.NodeContactShadow, new Color(1f, 1f, 1f, 0.90f));
            UiKit.Stretch(nd.gameObject, -30f, -30f, -30f, -30f);
            nd.raycastTarget = false;
            var disc = UiKit.Image(go.transform, "Bg", UiKit.Circle, new Color(0.05f, 0.06f, 0.07f, 1f));
            // An 8 inset makes the disc 102 wide.
            UiKit.Stretch(disc.gameObject, 8f, 8f, 8f, 8f);
            disc.raycastTarget = true;  // the disc takes the clicks and the hover
            // Badge art: a notable's painted art, else a mastery's; then the
            // rack art for armorer and tanner chunks, then the chunk's icon.
            Sprite art = null;
            // All notables are tried before any mastery, and within each size the chunk's node
            // order decides.
            foreach (NodeSize want in new[] { NodeSize.Notable, NodeSize.Mastery })
                foreach (var id in c.Nodes)
                    if (art == null && CraftTree.Nodes[id].Size == want)
                        art = CraftNodeArt.Get(CraftNodeArt.ArtOfNode(id));
            // Armorer and tanner chunks try the rack art, then fall back to the chunk icon.
            if (art == null) art = (ChunkProf(c) == "armorer" || ChunkProf(c) == "tanner")
                ? (CraftNodeArt.Get("craft-mastery-armorer-tanner-s-rack") ?? IconOf(cls, c.Name))
                : IconOf(cls, c.Name);
            art = art ?? UiKit.AttributeIcon(-1);
            if (art != null) UiKit.Stretch(IconGraphic(go.transform, art).gameObject, 14f, 14f, 14f, 14f);
            // Progress arc over a dark track, with the keystone frame on top.
            var track = UiKit.Image(go.transform, "ArcTrack", UiKit.ThinRing, new Color(0.10f, 0.14f, 0.18f, 0.95f));
            // A −7 inset draws the ring 132 wide, just outside the disc.
            UiKit.Stretch(track.gameObject, -7f, -7f, -7f, -7f);
            track.raycastTarget = false;
            var arc = UiKit.Image(go.transform, "Arc", UiKit.ThinRing, new Color(0.96f, 0.66f, 0.26f, 1f));
            UiKit.Stretch(arc.gameObject, -7f, -7f, -7f, -7f);
            arc.raycastTarget = false;
            arc.type = Image.Type.Filled;
            arc.fillMethod = Image.FillMethod.Radial360;
            arc.fillOrigin = (int)Image.Origin360.Top;  // the arc fills clockwise from the top
            arc.fillClockwise = true;
            // The arc starts empty.
            arc.fillAmount = 0f;
            var frame = UiKit.NodeFrame(NodeSize.Keystone);
            // With a keystone frame sprite the ring is drawn white; otherwise a plain ring tinted
            // gold.
            var ring = UiKit.Image(go.transform, "Ring", frame ?? UiKit.Ring,
                frame != null ? Color.white : UiKit.Gold);
            UiKit.Stretch(ring.gameObject, 0f, 0f, 0f, 0f);
            ring.raycastTarget = false;
            ring.preserveAspect = true;
            // The lock is added before regrouping so it also moves under Medal.
            Lock(go.transform);
            // Everything so far moves under one Medal child, drawn first.
            var medal = UiKit.Go("Medal", go.transform);
            UiKit.Stretch(medal, 0f, 0f, 0f, 0f);
            // Going downward keeps the indices still to visit valid while children leave; Medal
            // itself stays put.
            for (int hi = go.transform.childCount - 1; hi >= 0; hi--)
            {
                Transform ch = go.transform.GetChild(hi);
                if (ch != medal.transform) ch.SetParent(medal.transform, false);
            }
            // Medal goes first, so anything added to the badge afterwards draws above it.
            medal.transform.SetAsFirstSibling();
            var b = new CraftBadgeView { Chunk = c, Arc = arc, Medal = medal,
                Index = CraftTree.Chunks.IndexOf(c),
                Group = go.AddComponent<CanvasGroup>() };
            PaperBadge(go.transform, c, art, b);
            craftBadges.Add(b);
            // The badge's hover carries the chunk and no node.
            go.AddComponent<CraftHover>().Set(this, null, c);
            ShowBadgeStyle(b);
        }
        // An icon as a graphic: painted or diamond icons get a round or
        // diamond icon graphic, anything else a plain image.
        static Graphic IconGraphic(Transform parent, Sprite icon,
            bool diamond = false)
        {
            // The diamond flag forces the diamond graphic even for an unpainted sprite.
            if (UiKit.IsPainted(icon) || diamond)
            {
                var go = new GameObject("Icon",
                    typeof(RectTransform), diamond ? typeof(DiamondIconGraphic) : typeof(RoundIconGraphic));
                go.transform.SetParent(parent, false);
                // The added icon graphic is fetched as an Image to set its sprite.
                var im = go.GetComponent<Image>();
                im.sprite = icon;
                im.raycastTarget = false;
                return im;
            }
            var g = (Graphic)UiKit.Image(parent, "Icon", icon, Color.white);
            g.raycastTarget = false;
            return g;
        }

        Sprite CraftArt(CraftTree.CNode n)
        {
            Node sn;
            // sn stays null for nodes absent from SearchNodes.
            CraftTree.SearchNodes.TryGetValue(n.Id, out sn);
            // The option index is the chosen one only for taken nodes while Craft exists;
            // otherwise it is −1.
            int art = sn != null && craftTaken.Contains(n.Id) && Craft != null
                ? Craft.ChoiceOf(n.Id) : -1;
            // Two-step nodes always use the lit choice, overriding the chosen index.
            if (sn != null && Progress.TwoStep(sn))
                art = LitChoice(n.Id);
            else if (sn != null && art < 0 && sn.IsMastery && pendingAdd.Contains(n.Id) && Craft != null)
            {
                int pc;
                // A pending mastery shows its pending choice, or else the first free option.
                art = pendingChoice.TryGetValue(n.Id, out pc)
                    ? pc : Craft.FirstFree(sn, n.Id);
            }
            if (n.Size == NodeSize.Travel)
            {
                // Travel nodes take their group's icon first.
                string group = CraftNodeArt.TravelGroup(n);
                var icon = group != null ? IconOf(group, n.Name) : null;
                // A travel node uses its group icon first when one is found.
                if (icon != null) return icon;
            }
            // Painted art for the node, or for its chosen option.
            Sprite painted = CraftNodeArt.Get(sn != null
                ? CraftNodeArt.ArtKey(sn, art)
                : CraftNodeArt.ArtOfNode(n.Id));
            // Painted art found for the node or its option ends the search.
            if (painted != null) return painted;
            if (n.Size == NodeSize.Travel)
            {
                // A travel node without painted art takes the travel sprite.
                return CraftNodeArt.Travel(n);
            }
            // Unpicked armorer and tanner masteries share the rack art.
            if (sn == null) return CraftNodeArt.Get(n.Icon);
            // The rack art applies only while no option is picked, and the name prefixes are
            // matched ordinally, including the trailing space.
            if (sn.IsMastery && art < 0
                && (n.Prof == "armorer" || n.Prof == "tanner" || (n.Name ?? "").StartsWith("Tanner ", System.StringComparison.Ordinal)
                    || (n.Name ?? "").StartsWith("Armorer ", System.StringComparison.Ordinal)))
                return CraftNodeArt.Get("craft-mastery-armorer-tanner-s-rack");
            // Otherwise the key comes from the node and its option index.
            return CraftNodeArt.Get(CraftNodeArt.NodeKey(sn, art));
        }

        // The icon for a group: a painted cut for a craftart-<group> when one
        // exists, otherwise the stock node icon for that group.
        static Sprite IconOf(string group, string name)
        {
            // "craftart-" is 9 characters long, so "craftart-anvil" looks up "art:anvil".
            if (group != null && group.StartsWith("craftart-", System.StringComparison.Ordinal))
            {
                var cut = CraftNodeArt.Get("art:" + group.Substring(9));
                if (cut != null) return cut;
            }
            // A throwaway notable node is built to ask the stock icon for this group.
            return UiKit.NodeIcon(new Node { Id = "craft-probe", Name = name ?? "", Icon = group,
                                             Size = NodeSize.Notable });
        }
    }
}
