/*
 * Builds the on-screen pieces of a hex gem board. LinkView draws a trimmed, rotated connector
 * between two cell centres, and HexView is one cell that takes clicks, hovers and drags. Positions
 * use board coordinates with y growing downward, so both classes negate y, and LinkView also
 * negates its angle, before writing to anchoredPosition. A HexView needs Init, then Place to size
 * it and pick an art resolution, then Show on each refresh and Tip to set its tooltip. All HexView
 * instances share one static drag ghost and a static dragging id, so the drop target can see which
 * cell a drag started from and report both ends to the panel.
 */
using PassiveTree.Skills;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.Gems
{
    /// A link between two cells. Working links draw brighter, with a
    /// travelling glint showing the direction of flow.
    internal sealed class LinkView
    {
        /// <summary>
        /// Parent of all six images; its rotation makes the local x axis run from the trimmed start
        /// of the link to its trimmed end.
        /// </summary>
        private readonly RectTransform root;
        private readonly UnityEngine.UI.Image halo, core, endA, endB, spark1, spark2;
        private Vector2 from, to;        // hex-cell centres, already trimmed back
        /// <summary>
        /// Copied from the working flag in Set; Animate does nothing while it is false.
        /// </summary>
        private bool live;
        /// <summary>
        /// Random offset in [0,1] so that links do not pulse in step; Animate uses it for both
        /// spark position and halo breathing.
        /// </summary>
        private float phase;
        /// <summary>
        /// Base colour kept so that Animate can rebuild the halo colour with its own alpha.
        /// </summary>
        private Color colour;

        public LinkView(RectTransform parent)
        {
            root = GemBoardPanel.Rect("Link", parent, 0, 0, 10, 10);
            root.pivot = new Vector2(0.5f, 0.5f);
            halo = Part("Halo", GemBoardPanel.Soft);
            core = Part("Core", GemBoardPanel.Soft);
            endA = Part("End", GemBoardPanel.Dot);
            endB = Part("End", GemBoardPanel.Dot);
            spark1 = Part("Spark", GemBoardPanel.Dot);
            spark2 = Part("Spark", GemBoardPanel.Dot);
            phase = Random.value;
        }

        /// <summary>
        /// Child images are centred on the root and take no raycasts, so a link never blocks
        /// pointer events meant for the cells under it.
        /// </summary>
        private UnityEngine.UI.Image Part(string name, Sprite s)
        {
            var g = new GameObject(name, typeof(RectTransform)).AddComponent<UnityEngine.UI.Image>();
            g.transform.SetParent(root, false);
            g.sprite = s;
            g.raycastTarget = false;
            var rt = g.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            return g;
        }

        public void Hide()
        {
            if (root.gameObject.activeSelf) root.gameObject.SetActive(false);
        }

        public bool Shown => root.gameObject.activeSelf;
        /// <summary>
        /// localEulerAngles.z lies in [0,360), and DeltaAngle maps it to (-180,180]; the sign is
        /// flipped to match the y-down input of Set. A link from (0,0) to (0,10) gets z = -90, read
        /// back as 270, giving Angle 90.
        /// </summary>
        public float Angle => -Mathf.DeltaAngle(0f, root.localEulerAngles.z);

        /// <summary>
        /// a and b are cell centres in board space and R is the cell radius. Points less than 1
        /// unit apart hide the link instead of drawing it.
        /// </summary>
        public void Set(Vector2 a, Vector2 b, float R, Color c, bool working, bool lit)
        {
            root.gameObject.SetActive(true);
            Vector2 d = b - a;
            float len = d.magnitude;
            if (len < 1f) { Hide(); return; }

            // Clear both cells rather than run through them.
            Vector2 u = d / len;
            // Each end is trimmed by 0.55R. For centres 100 apart with R = 40, 22 comes off each
            // end and the drawn length is 56.
            from = a + u * R * 0.55f;
            to = b - u * R * 0.55f;
            live = working;
            colour = c;

            Vector2 mid = (from + to) / 2f;
            Vector2 own = to - from;
            float drawn = own.magnitude;
            // y is negated because board y grows downward while anchoredPosition y grows upward.
            root.anchoredPosition = new Vector2(mid.x, -mid.y);
            root.sizeDelta = new Vector2(drawn, R * 0.6f);
            root.localRotation = Quaternion.Euler(0f, 0f, -Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);

            // Alpha scale for the halo and pins: 1 when working and lit, 0.8 when working, 0.32
            // otherwise.
            float a2 = working ? (lit ? 1f : 0.8f) : 0.32f;

            // The halo overhangs each end by 0.15R and is thicker when lit. For working links,
            // Animate later replaces this alpha with its breathing value.
            halo.rectTransform.sizeDelta = new Vector2(drawn + R * 0.3f, R * (lit ? 0.62f : 0.5f));
            halo.color = new Color(c.r, c.g, c.b, 0.55f * a2);

            // Thickness has a floor of 3 units, so the core stays visible on small cells.
            core.rectTransform.sizeDelta = new Vector2(drawn + R * 0.1f, Mathf.Max(3f, R * 0.11f));
            core.color = working
                ? Color.Lerp(c, Color.white, 0.55f)
                : new Color(c.r * 0.6f, c.g * 0.6f, c.b * 0.6f, 0.7f);

            // Pins sit at both trimmed ends in the root's local space, so they turn with the root.
            foreach (var (pin, x) in new[] { (endA, -drawn / 2f), (endB, drawn / 2f) })
            {
                pin.rectTransform.anchoredPosition = new Vector2(x, 0f);
                pin.rectTransform.sizeDelta = Vector2.one * R * 0.42f;
                pin.color = new Color(c.r, c.g, c.b, 0.7f * a2);
            }

            spark1.enabled = spark2.enabled = working;
            foreach (var s in new[] { spark1, spark2 })
            {
                s.rectTransform.sizeDelta = Vector2.one * R * 0.26f;
                s.color = Color.Lerp(c, Color.white, 0.7f);
            }
            // Called at once so the sparks are placed in this frame rather than the next.
            Animate();
        }

        /// <summary>
        /// Uses unscaled time, so it keeps moving while timeScale is 0. Two sparks half a cycle
        /// apart run from -half to +half, which is from a toward b. Each spark fades in and out
        /// with sin(t·π): it is invisible at the ends and fully opaque at the middle.
        /// </summary>
        public void Animate()
        {
            if (!live || !root.gameObject.activeSelf) return;
            float half = root.sizeDelta.x / 2f;
            const float speed = 0.9f;
            float p1 = Time.unscaledTime * speed + phase;
            // Takes the fractional part. With p1 = 2.3, t1 = 0.3 and t2 = 0.8.
            float t1 = p1 - Mathf.Floor(p1), t2 = t1 + 0.5f;
            t2 -= Mathf.Floor(t2);
            spark1.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-half, half, t1), 0f);
            spark2.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-half, half, t2), 0f);
            float f1 = Mathf.Sin(t1 * Mathf.PI), f2 = Mathf.Sin(t2 * Mathf.PI);
            spark1.color = new Color(spark1.color.r, spark1.color.g, spark1.color.b, f1);
            spark2.color = new Color(spark2.color.r, spark2.color.g, spark2.color.b, f2);
            // The halo alpha breathes between 0.30 and 0.60.
            float breath = 0.45f + 0.15f * Mathf.Sin(Time.unscaledTime * 2.2f + phase * 6f);
            halo.color = new Color(colour.r, colour.g, colour.b, breath);
        }
    }

    /// A single board cell: fill, gem art, rim, lock glyph and rank pips.
    internal sealed class HexView : MonoBehaviour,
        IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
    {
        private GemBoardPanel panel;
        public Cell Cell;
        private UnityEngine.UI.Image fill, art, rim, icon, glyph;
        private TMPro.TMP_Text rank;
        private RectTransform rt;

        public Vector2 Centre;
        private float radius, drawn;
        private GemDef shown;
        private int artSide;
        /// <summary>
        /// A single drag image shared by every cell. It is created on the first drag and placed
        /// under the canvas root.
        /// </summary>
        private static RectTransform ghost;
        private static UnityEngine.UI.Image ghostImg;
        /// <summary>
        /// Id of the cell whose gem is being dragged, or null when no drag is active. It is cleared
        /// by whichever of OnDrop or OnEndDrag runs first.
        /// </summary>
        private static string dragging;
        private UITooltip tip;
        /// <summary>
        /// The last key built by Tip, made of the cell contents plus the change counter.
        /// </summary>
        private string tipKey;

        public float Radius => radius;
        public float Drawn => drawn;
        public Vector2 RectCentre => new Vector2(rt.anchoredPosition.x, -rt.anchoredPosition.y);
        public float RimScale => rim.rectTransform.localScale.x;

        /// <summary>
        /// Anchors at the parent's top-left, so Place can give centres measured down from the top.
        /// Creation order sets drawing order: fill, art, rim, icon, lock glyph, then the rank text
        /// on top.
        /// </summary>
        public void Init(GemBoardPanel p, Cell c, RectTransform parent, TMPro.TMP_FontAsset font)
        {
            panel = p;
            Cell = c;
            rt = (RectTransform)transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0.5f, 0.5f);

            fill = Part("Fill", GemBoardPanel.Fill, 1f);
            // The fill is the only raycast target. Pointer events on it reach the handlers on this
            // object for the whole cell.
            fill.raycastTarget = true;
            art = Part("Gem art", null, 1f);
            rim = Part("Rim", GemBoardPanel.Rim, 1f);
            icon = Part("Gem", null, 1f);
            icon.preserveAspect = true;
            art.enabled = icon.enabled = false;
            glyph = Part("Lock", GemBoardPanel.LockGlyph, 0.42f);
            glyph.preserveAspect = true;

            rank = new GameObject("Rank", typeof(RectTransform)).TextOn(font);
            rank.transform.SetParent(rt, false);
            rank.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rank.rectTransform.anchorMin = rank.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rank.rectTransform.sizeDelta = new Vector2(60, 18);
            rank.fontSize = 11;
            rank.alignment = TMPro.TextAlignmentOptions.Center;
            rank.raycastTarget = false;
            rank.color = new Color(1f, 0.9f, 0.7f);
            rank.outlineWidth = 0.30f;
            rank.outlineColor = new Color32(0, 0, 0, 230);
        }

        /// <summary>
        /// share is the fraction of the cell's rect the image covers, kept centred. A share of 0.42
        /// gives anchors from 0.29 to 0.71.
        /// </summary>
        private UnityEngine.UI.Image Part(string name, Sprite s, float share)
        {
            var g = new GameObject(name, typeof(RectTransform)).AddComponent<UnityEngine.UI.Image>();
            g.transform.SetParent(rt, false);
            var rt2 = g.rectTransform;
            rt2.anchorMin = new Vector2((1 - share) / 2f, (1 - share) / 2f);
            rt2.anchorMax = new Vector2((1 + share) / 2f, (1 + share) / 2f);
            rt2.offsetMin = rt2.offsetMax = Vector2.zero;
            g.sprite = s;
            g.raycastTarget = false;
            return g;
        }

        public void Place(Vector2 centre, float R, float gap)
        {
            Centre = centre;
            radius = R;
            // A regular hexagon's flat-side spacing is R * sqrt(3), so two
            // neighbours' flat sides face each other with `gap` between them.
            drawn = R - gap / 1.7320508f;
            // The rect side is drawn / 0.49, so 37.69 gives a side of about 76.9.
            float outer = drawn / 0.49f;
            rt.anchoredPosition = new Vector2(centre.x, -centre.y);
            rt.sizeDelta = new Vector2(outer, outer);
            rank.rectTransform.anchoredPosition = new Vector2(0, -drawn * 0.62f);
            rank.rectTransform.sizeDelta = new Vector2(drawn * 1.3f, 16);
            var canvas = GetComponentInParent<Canvas>();
            float scale = canvas != null ? canvas.rootCanvas.scaleFactor : 1f;
            // Art size in pixels is the rect side times the root canvas scale, with the scale
            // floored at 0.25. A side of 76.9 at scale 1.5 gives 115.
            int side = Mathf.RoundToInt(outer * Mathf.Max(0.25f, scale));
            // On a size change, shown is cleared so that the SetArt below cannot take its early
            // return.
            if (side != artSide)
            {
                artSide = side;
                GemArt.ForgetCells(side);
                shown = null;
            }
            SetArt(GemPlayer.State.At(Cell.Id)?.Def);
        }

        internal int ArtSide => artSide;
        internal bool ArtShown => art.enabled && art.sprite != null;

        /// <summary>
        /// Skips the work when the same gem is already displayed with a sprite. Otherwise it
        /// prefers hex-cell art at artSide and falls back to the cut icon when there is no such art
        /// or artSide is 0. A gem enables at most one of the two images; an empty cell enables
        /// neither.
        /// </summary>
        private void SetArt(GemDef d)
        {
            if (ReferenceEquals(d, shown)
                && (d == null || (art.sprite != null || icon.sprite != null))) return;
            shown = d;
            Sprite sigil = d != null && artSide > 0
                ? GemArt.HexCell(d, artSide) : null;
            art.sprite = sigil;
            art.enabled = sigil != null;
            icon.sprite = d != null && sigil == null ? GemArt.Cut(d) : null;
            icon.enabled = icon.sprite != null;
        }

        public void OnPointerClick(PointerEventData e)
        {
            // Clicks are ignored while any drag is in progress.
            if (dragging == null) panel.Click(Cell.Id, e.button);
        }
        public void OnPointerEnter(PointerEventData e) { panel.Hover(Cell.Id, true); }
        public void OnPointerExit(PointerEventData e) { panel.Hover(Cell.Id, false); }

        public void OnBeginDrag(PointerEventData e)
        {
            // Only left-button drags from occupied cells begin.
            if (e.button != PointerEventData.InputButton.Left || GemPlayer.State.At(Cell.Id) == null) return;
            dragging = Cell.Id;
            if (ghost == null)
            {
                ghost = GemBoardPanel.Rect("Drag", rt.root, 0f, 0f, 56f, 56f);
                ghostImg = ghost.gameObject.AddComponent<UnityEngine.UI.Image>();
                ghostImg.raycastTarget = false;
                ghostImg.preserveAspect = true;
            }
            // Moved to the last sibling so the ghost draws over everything under the root.
            ghost.SetParent(rt.root, false);
            ghost.SetAsLastSibling();
            ghost.gameObject.SetActive(true);
            ghostImg.sprite = GemArt.Cut(GemPlayer.State.At(Cell.Id).Def);
            ghost.sizeDelta = new Vector2(radius * 1.4f, radius * 1.4f);
            // Positions the ghost at the pointer at once, without waiting for the first drag
            // event.
            OnDrag(e);
        }

        public void OnDrag(PointerEventData e)
        {
            if (dragging == null || ghost == null) return;
            // Centred anchors and pivot let the local pointer point be written directly as the
            // ghost position.
            ghost.pivot = new Vector2(0.5f, 0.5f);
            ghost.anchorMin = ghost.anchorMax = new Vector2(0.5f, 0.5f);
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)ghost.parent, e.position, e.pressEventCamera, out var local))
                ghost.anchoredPosition = local;
        }

        /// <summary>
        /// When the gem is released over another cell, that cell's OnDrop has already cleared
        /// dragging, so this returns. When it is released over its own cell, OnDrop returns early
        /// and the raycast here finds a HexView, so Dropped is not called and the gem stays.
        /// </summary>
        public void OnEndDrag(PointerEventData e)
        {
            if (dragging == null) return;
            var from = dragging;
            dragging = null;
            if (ghost) ghost.gameObject.SetActive(false);
            // Let go anywhere else and the gem simply goes home.
            var under = e.pointerCurrentRaycast.gameObject;
            if (under?.GetComponentInParent<HexView>() == null) panel.Dropped(from, null);
        }

        public void OnDrop(PointerEventData e)
        {
            // A drop back onto the source cell is left to OnEndDrag.
            if (dragging == null || dragging == Cell.Id) return;
            var from = dragging;
            dragging = null;
            if (ghost) ghost.gameObject.SetActive(false);
            panel.Dropped(from, Cell.Id);
        }

        /// <summary>
        /// A gem lifted into the hand is treated as absent, so its cell draws as empty. Locked
        /// cells in unlock mode pulse their rim alpha between 0.4 and 1.0.
        /// </summary>
        public void Show(BoardState st, Scheme sc, bool unlockMode, bool focus, bool related)
        {
            bool open = st.IsOpen(Cell.Id);
            var inst = GemHand.Lifted == Cell.Id ? null : st.At(Cell.Id);
            var node = sc.Nodes.TryGetValue(Cell.Id, out var n2) ? n2 : null;
            glyph.enabled = !open;
            SetArt(inst?.Def);
            // Pips are clamped to 1–5. Rank 7 shows five dots and rank 0 shows one.
            rank.text = inst != null ? new string('•', Mathf.Clamp(inst.Rank, 1, 5)) : "";

            Color bg, edge;
            if (!open)
            {
                bg = unlockMode ? new Color(0.35f, 0.28f, 0.12f, 0.95f) : new Color(0.10f, 0.09f, 0.08f, 0.95f);
                edge = unlockMode ? new Color(1f, 0.82f, 0.35f, Mathf.PingPong(Time.unscaledTime * 1.5f, 0.6f) + 0.4f) : new Color(0.30f, 0.27f, 0.24f, 0.9f);
                glyph.color = unlockMode ? new Color(1f, 0.85f, 0.45f) : new Color(0.45f, 0.42f, 0.38f);
            }
            else if (inst == null)
            {
                bg = new Color(0.18f, 0.155f, 0.13f, 0.95f);
                edge = new Color(0.55f, 0.5f, 0.42f, 0.8f);
            }
            else
            {
                var col = GemCatalog.Colour(inst.Def);
                bool works = node != null && node.Works;
                bg = works ? new Color(col.r * 0.32f, col.g * 0.32f, col.b * 0.32f, 0.97f) : new Color(0.16f, 0.14f, 0.13f, 0.97f);
                // Rim colour, in order of priority: the gem colour if working, red if incompatible
                // or over capacity, blue if suspended, otherwise the gem colour dimmed. A cell
                // with no node also gets the dimmed colour.
                edge = works ? col : node != null && (node.State == NodeState.Incompatible || node.State == NodeState.OverCapacity)
                    ? new Color(1f, 0.35f, 0.30f) : node != null && node.State == NodeState.Suspended ? new Color(0.45f, 0.65f, 1f) : new Color(col.r * 0.55f, col.g * 0.55f, col.b * 0.55f);
                art.color = icon.color = works ? Color.white : new Color(0.62f, 0.62f, 0.62f, 1f);
            }
            // Focus takes precedence over related.
            if (focus) edge = Color.Lerp(edge, Color.white, 0.45f);
            else if (related) edge = Color.Lerp(edge, new Color(1f, 0.95f, 0.7f), 0.35f);
            fill.color = bg;
            rim.color = edge;
            // The rim scale is reset on every Show; RimScale reads it back.
            rim.rectTransform.localScale = Vector3.one;
        }

        internal UITooltip TestTip => tip;

        public void Tip(BoardState st)
        {
            // Through the same lift the live state hides, so a gem in the hand
            // does not keep its cell's tooltip stuck open.
            var inst = GemHand.Lifted == Cell.Id ? null : st.At(Cell.Id);
            bool open = st.IsOpen(Cell.Id);
            // Adding GemPlayer.Changes to the key means any change forces a rebuild, even when the
            // cell contents look the same.
            string key = (inst != null ? inst.Raw : open ? "open" : "locked") + "#" + GemPlayer.Changes;
            // Returns early only when a tooltip already exists, so the first call always builds
            // one.
            if (key == tipKey && tip != null) return;
            tipKey = key;
            if (inst != null)
            {
                var it = GemItems.ItemOf(inst);
                if (it != null) tip = ItemTooltip.ForItem(gameObject, it);
            }
            else
            {
                // Reuses a UITooltip already on the cell instead of adding a second one.
                if (!TryGetComponent(out tip)) tip = gameObject.AddComponent<UITooltip>();
                var prefab = ItemTooltip.CellPrefab();
                if (prefab != null) tip.m_tooltipPrefab = prefab;
                // Unbinds any item binding before setting plain text for an empty or locked cell.
                ItemTooltip.Unbind(tip);
                if (open)
                    tip.Set(L.Id("gem.ui.empty", "Open cell"), L.Id("gem.ui.empty-how", "Pick up a gem in the bag and click here."));
                else
                    tip.Set(L.Id("gem.ui.locked", "Locked cell"), L.Id("gem.ui.locked-how", "A Awakening Chisel opens it: right-click the chisel in the bag, then left-click this cell. An open cell adds no capacity."));
            }
            // Unity only shows a UITooltip while it is hovered, so a tip
            // changed under a parked cursor is refreshed here.
            if (tip != null && UITooltip.m_current == tip) ItemTooltip.RefreshCurrent();
        }
    }
}
