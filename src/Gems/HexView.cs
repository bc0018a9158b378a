/*
 * Draws a hexagonal gem board in Unity UI, building every image in code: one HexView per cell and
 * one LinkView per line between neighbouring cells. LinkView lays a rotated bar between two cell
 * centres in Set and, when Animate is called each frame, slides two motes along it. HexView builds
 * its layers once in Init, is sized by Place or PlaceHome, and is repainted through Show, Energy
 * and Tip from a board snapshot and a scheme. Drag state is static and shared by all cells: one
 * ghost image follows the pointer, and the move is reported to the panel once it is dropped on a
 * cell or off the board.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PassiveTree.UI;

namespace PassiveTree.Gems;

/// <summary>The line between two adjacent cells: a soft golden glow under a small dim bar, with
/// little motes of light running along it. It starts and stops at the cells' rims, so it reads as
/// "these two fit together" rather than a wire across the board.</summary>
internal sealed class LinkView
{
    /// <summary>
    /// Container that is moved, sized and rotated along the link; every part is a child centred on
    /// it, so a part's x position runs along the link axis from its midpoint.
    /// </summary>
    private readonly RectTransform root;
    private readonly Image halo, core, endA, endB, spark1, spark2;
    /// <summary>
    /// The link's ends after they are pulled in from the cell centres, as stored by Set.
    /// </summary>
    private Vector2 from, to;
    /// <summary>
    /// Copied from Set's working flag; Animate does nothing while it is false.
    /// </summary>
    private bool live;
    /// <summary>
    /// A random offset in 0..1 picked once per link, so links move and pulse out of step with one
    /// another.
    /// </summary>
    private float phase;
    /// <summary>
    /// The base colour kept from Set, so Animate can rebuild the halo's colour each frame.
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
        phase = UnityEngine.Random.value;
    }

    /// <summary>
    /// Each part is anchored and pivoted on the root's centre so that its anchoredPosition is
    /// measured from the link's midpoint. Raycasting is off, so a link never takes pointer events
    /// meant for the cells under it.
    /// </summary>
    private Image Part(string name, Sprite s)
    {
        var i = new GameObject(name, typeof(RectTransform)).AddComponent<Image>();
        i.transform.SetParent(root, false);
        i.sprite = s;
        i.raycastTarget = false;
        var t = i.rectTransform;
        t.anchorMax = t.anchorMin = new Vector2(0.5f, 0.5f);
        t.pivot = new Vector2(0.5f, 0.5f);
        return i;
    }

    public void Hide()
    {
        if (root.gameObject.activeSelf) root.gameObject.SetActive(false);
    }

    public bool Shown => root.gameObject.activeSelf;
    /// <summary>
    /// Set writes the negated atan2 angle, so negating again gives that angle back; localEulerAngles
    /// reports 0..360, so it is first brought to -180..180: a link pointing down the board (atan2 =
    /// 90) reads 270 there and returns 90.
    /// </summary>
    public float Angle => -Mathf.DeltaAngle(0f, root.localEulerAngles.z);

    /// <summary>
    /// a and b are cell centres in board coordinates with y growing downward, and R is the cell
    /// radius. Example: a = (0,0), b = (100,0), R = 40 gives ends at x 22 and 78, a span of 56, a
    /// root of 56 by 24, a halo of 68 by 24.8 when lit, a core of 60 by 4.4, and end dots 16.8 wide
    /// at x ±28.
    /// </summary>
    public void Set(Vector2 a, Vector2 b, float R, Color c, bool working, bool lit)
    {
        root.gameObject.SetActive(true);
        var d = b - a;
        float len = d.magnitude;
        // Centres closer than one unit, such as the same cell passed twice, hide the link instead
        // of dividing by a near-zero length.
        if (len < 1f) { Hide(); return; }
        Vector2 dir = d / len;
        // Stop a little short of each rim so the line does not run into the dot.
        from = a + dir * R * 0.55f;
        to = b - dir * R * 0.55f;
        live = working;
        colour = c;

        Vector2 mid = (from + to) / 2;
        float span = (to - from).magnitude;
        // y is negated because board coordinates grow downward while anchoredPosition grows
        // upward; the rotation negates atan2 for the same reason.
        root.anchoredPosition = new Vector2(mid.x, -mid.y);
        root.sizeDelta = new Vector2(span, R * 0.6f);
        root.localRotation = Quaternion.Euler(0, 0, -Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);

        // power scales the alpha of the glow and the end dots: 1 for a working lit link, 0.8 for
        // working, 0.32 for idle. An idle halo therefore gets alpha 0.55 × 0.32 = 0.176.
        float power = working ? (lit ? 1f : 0.8f) : 0.32f;
        halo.rectTransform.sizeDelta = new Vector2(span + R * 0.3f, R * (lit ? 0.62f : 0.5f));
        halo.color = new Color(c.r, c.g, c.b, 0.55f * power);
        core.rectTransform.sizeDelta = new Vector2(span + R * 0.1f, Mathf.Max(3f, R * 0.11f));
        // A working core is blended 55% towards white; an idle one is darkened to 60% of the
        // colour with alpha 0.7.
        core.color = working ? Color.Lerp(c, Color.white, 0.55f) : new Color(c.r * 0.6f, c.g * 0.6f, c.b * 0.6f, 0.7f);
        // The end dots sit exactly on the pulled-in ends, at ±span/2 from the midpoint.
        foreach (var (img, x) in new[] { (endA, -span / 2), (endB, span / 2) })
        {
            img.rectTransform.anchoredPosition = new Vector2(x, 0);
            img.rectTransform.sizeDelta = Vector2.one * R * 0.42f;
            img.color = new Color(c.r, c.g, c.b, 0.7f * power);
        }
        // Sparks show only on working links. Animate also returns early for idle links, so those
        // keep the halo alpha computed here.
        spark1.enabled = spark2.enabled = working;
        foreach (var s in new[] { spark1, spark2 }) { s.rectTransform.sizeDelta = Vector2.one * R * 0.26f; s.color = Color.Lerp(c, Color.white, 0.7f); }
        // Run once now so the motes and halo are placed this frame instead of waiting for the next
        // per-frame call.
        Animate();
    }

    /// <summary>Two motes travelling from one end to the other, so a power currently moving along
    /// the line is something you can see. Called once a frame; does nothing unless the line is
    /// working and on screen.</summary>
    public void Animate()
    {
        if (!live || !root.gameObject.activeSelf) return;
        // The travel length is the root's width, which Set made equal to the span between the
        // pulled-in ends.
        float len = root.sizeDelta.x;
        // Unscaled time keeps the motes moving when the game's time scale is changed or paused; at
        // 0.9 per second one run takes about 1.1 seconds.
        float t = Time.unscaledTime * 0.9f + phase;
        // p1 is the fractional part of t, in 0..1, and p2 trails it by half a cycle. Example: t =
        // 2.3 gives p1 = 0.3 and p2 = 0.8.
        float p1 = t - Mathf.Floor(t);
        float p2 = p1 + 0.5f; p2 -= Mathf.Floor(p2);
        spark1.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-len / 2, len / 2, p1), 0);
        spark2.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-len / 2, len / 2, p2), 0);
        // Alpha follows sin(p·π): zero at either end, full at the midpoint, so each mote fades in
        // and out rather than jumping. For p1 = 0.3 the alpha is about 0.81.
        float a1 = Mathf.Sin(p1 * Mathf.PI), a2 = Mathf.Sin(p2 * Mathf.PI);
        spark1.color = new Color(spark1.color.r, spark1.color.g, spark1.color.b, a1);
        spark2.color = new Color(spark2.color.r, spark2.color.g, spark2.color.b, a2);
        // On a working link the halo's alpha swings between 0.3 and 0.6 and replaces the
        // power-based alpha that Set chose; the phase term keeps neighbouring links out of step.
        float flow = 0.45f + 0.15f * Mathf.Sin(Time.unscaledTime * 2.2f + phase * 6);
        halo.color = new Color(colour.r, colour.g, colour.b, flow);
    }
}

/// <summary>One hexagon: a dim inset dot, a golden rim when it holds something, the gem's engraved
/// rune in its own colour, its rank as dots. Locked cells show a padlock; open cells show the dot
/// only - there is nothing in them to see, and an empty golden ring would read as occupied.</summary>
internal sealed class HexView : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler,
    IPointerExitHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
{
    /// <summary>
    /// The owning panel, which receives this cell's clicks, hovers and drops.
    /// </summary>
    private GemBoardPanel panel;
    public Cell Cell;
    /// <summary>
    /// Layers of the cell: background fill, hexagonal gem face, rim, gem cut icon, and lock glyph.
    /// </summary>
    private Image fill, art, rim, icon, glyph;
    /// <summary>Backing track and fill of the bar at the bottom of a filter cell - a conductor's
    /// charge, shown as gold, or a conduit's hold on a waiting power, shown as blue. Off on every
    /// other cell, so sets that do not use it look exactly as before.</summary>
    private Image energyBack, energyFill;
    private TMP_Text rank;
    private RectTransform rt;
    /// <summary>
    /// The centre in board coordinates, y growing downward, as given to Place.
    /// </summary>
    public Vector2 Centre;
    private float radius;
    // The gem's face: the cell's radius less the share of the gap that falls on its side.
    private float drawn;
    /// <summary>
    /// The definition SetArt last drew, so repeated repaints do not request the sprites again.
    /// </summary>
    private GemDef shown;
    /// <summary>
    /// Pixel side of the last hex face requested; a new side drops the cached faces.
    /// </summary>
    private int artSide;

    public float Radius => radius;
    public float Drawn => drawn;
    /// <summary>
    /// Converts the anchored position back to board coordinates by flipping y again.
    /// </summary>
    public Vector2 RectCentre => new(rt.anchoredPosition.x, -rt.anchoredPosition.y);
    /// <summary>
    /// Show resets this scale to 1 on every board cell repaint.
    /// </summary>
    public float RimScale => rim.rectTransform.localScale.x;

    /// <summary>The inventory slot this cell copies. The backpack is four of the board's own hexes,
    /// so the two are the same object as far as the maths is concerned - they differ only in what
    /// is drawn and in which key they represent.</summary>
    private bool home;
    /// <summary>
    /// Normal and hovered colours of a home cell, copied from the inventory slot button.
    /// </summary>
    private Color homeTint, homeHighlight;
    private static string dragging;                  // which cell a gem is being dragged out of
    private static RectTransform ghost;              // the gem that follows the pointer
    private static Image ghostImg;
    internal static string Dragging => dragging;
    /// <summary>
    /// Ends a drag without reporting a drop. The ghost is only hidden so the next drag can reuse
    /// it; Unity's bool test on ghost is also false for a destroyed object.
    /// </summary>
    internal static void EndDrag()
    {
        dragging = null;
        if (ghost) ghost.gameObject.SetActive(false);
    }

    /// <summary>
    /// Must run once before Place, PlaceHome or Show, because rt and every layer are created here.
    /// Layers are added in drawing order, so later children paint over earlier ones: fill, face,
    /// rim, icon, lock, rank, then the energy bar.
    /// </summary>
    public void Init(GemBoardPanel p, Cell c, RectTransform parent, TMP_FontAsset font)
    {
        panel = p; Cell = c;
        rt = (RectTransform)transform;
        rt.SetParent(parent, false);
        // Anchoring at the parent's top-left makes the (x, -y) positions set in Place measure the
        // board downward from that corner.
        rt.anchorMax = rt.anchorMin = new Vector2(0, 1);
        rt.pivot = new Vector2(0.5f, 0.5f);

        home = GemBoard.IsHome(c.Id);
        // The hex copies the backpack's own plashka: its sprite and its colour.
        var plate = home ? panel.InventorySlotButton : null;
        var plateImg = plate != null ? plate.targetGraphic as Image : null;
        // Home cells take the slot button's sprite, or plain white when the button has no Image;
        // board cells use the panel's hex fill.
        fill = Part("Fill", home ? (plateImg != null ? plateImg.sprite : UiKit.White) : GemBoardPanel.Fill, 1f);
        // The fill is the only layer that takes raycasts, so the whole cell face is the hit area
        // for clicks, hovers, drags and drops.
        fill.raycastTarget = true;
        if (home)
        {
            homeTint = plateImg != null ? plateImg.color : new Color(0.18f, 0.15f, 0.12f);
            // The plashka brightens as a whole when the pointer is on it, so the hex copies that
            // colour tint rather than inventing its own colour for hover. Never scaled.
            homeHighlight = Color.Lerp(homeTint, Color.white, 0.3f);
            // With a colour-tint transition the button multiplies its graphic's colour by the
            // state colour times the multiplier, so both states are rebuilt the same way; a white
            // normal colour with multiplier 1 leaves the plate colour unchanged.
            if (plateImg != null && plate.transition == Selectable.Transition.ColorTint)
            {
                var cb = plate.colors;
                homeHighlight = plateImg.color * (cb.highlightedColor * cb.colorMultiplier);
                homeTint = plateImg.color * (cb.normalColor * cb.colorMultiplier);
            }
            fill.color = homeTint;
            // Keep the plate's own slicing.
            if (plateImg != null) { fill.type = plateImg.type; fill.pixelsPerUnitMultiplier = plateImg.pixelsPerUnitMultiplier; }
        }
        art = Part("Gem art", null, 1f);
        rim = Part("Rim", GemBoardPanel.Rim, 1f);
        // Home cells never show a rim, and Show leaves the rim alone for them.
        rim.enabled = !home;
        icon = Part("Gem", null, home ? 0.9f : 1f);
        icon.preserveAspect = true;
        // Both start off; SetArt turns on whichever has a sprite.
        art.enabled = icon.enabled = false;
        // The lock glyph fills the middle 42% of the cell; Show enlarges it 1.75 times for a
        // cell-specific lock sprite.
        glyph = Part("Lock", GemBoardPanel.LockGlyph, 0.42f); glyph.preserveAspect = true;
        rank = UiKit.TextOn(new GameObject("Rank", typeof(RectTransform)), font);
        rank.transform.SetParent(rt, false);
        rank.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        rank.rectTransform.anchorMax = rank.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        rank.rectTransform.sizeDelta = new Vector2(60, 18);
        rank.fontSize = 11; rank.alignment = TextAlignmentOptions.Center;
        rank.raycastTarget = false; rank.color = new Color(1f, 0.9f, 0.7f);
        // A dark outline keeps the rank readable on both light and dark fills.
        rank.outlineWidth = 0.3f; rank.outlineColor = new Color32(0, 0, 0, 230);
        // The conductor bar, below the hex's centre - a short dark track with the fill growing
        // left to right as the charge does. Built up here but left off: most sets have no
        // filters at all, and those must build exactly as they always have.
        energyBack = new GameObject("Energy", typeof(RectTransform)).AddComponent<Image>();
        energyBack.transform.SetParent(rt, false);
        energyBack.raycastTarget = false;
        energyBack.color = new Color(0f, 0f, 0f, 0.75f);
        var eb = energyBack.rectTransform;
        // Anchors span 22% to 78% of the cell's width at 20% of its height, so the bar follows the
        // cell's size, while sizeDelta gives it a fixed 6-unit height and no extra width.
        eb.anchorMin = new Vector2(0.22f, 0.2f); eb.anchorMax = new Vector2(0.78f, 0.2f);
        eb.pivot = new Vector2(0.5f, 0.5f); eb.sizeDelta = new Vector2(0, 6);
        energyFill = new GameObject("Fill", typeof(RectTransform)).AddComponent<Image>();
        energyFill.transform.SetParent(energyBack.transform, false);
        energyFill.raycastTarget = false;
        // An empty sprite on a filled image draws nothing, so give the fill its own white square
        // and let it be coloured and clipped.
        energyFill.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        energyFill.type = Image.Type.Filled;
        energyFill.fillMethod = Image.FillMethod.Horizontal;
        energyFill.fillOrigin = 0;
        var f = energyFill.rectTransform;
        f.anchorMin = Vector2.zero; f.anchorMax = Vector2.one;
        // The fill is inset one unit inside the track, leaving a dark border round it.
        f.offsetMin = new Vector2(1, 1); f.offsetMax = new Vector2(-1, -1);
        energyBack.gameObject.SetActive(false);
    }

    /// <summary>Drive the charge bar from the scheme. Shown only on cells that have an amount at
    /// all - built-in conductors, charged gems and conduits - so every other cell is untouched;
    /// a lifted gem takes its bar with it, and a cell that can hold nothing right now hides it.</summary>
    public void Energy(Scheme sc)
    {
        Node n = null;
        // Short-circuiting means n is read only after TryGetValue found it. The bar needs a
        // working node that is a filter or has built-in energy, and the cell's gem must not be
        // lifted.
        bool has = sc != null && sc.Nodes.TryGetValue(Cell.Id, out n) && n.Works && (n.Def.Role == Role.Filter || MetaEnergy.BuiltIn(n.Def))
            && GemHand.Lifted != Cell.Id;
        // Active state is changed only when it differs, so repeated repaints cost nothing here.
        if (energyBack.gameObject.activeSelf != has) energyBack.gameObject.SetActive(has);
        if (!has) return;
        energyFill.fillAmount = MetaEnergy.Fill(n);
        // What is held but waiting shows blue, a colour of its own; the gold is what is actually flowing.
        energyFill.color = MetaEnergy.Waiting(n) ? new Color(0.45f, 0.65f, 1f) : GemCatalog.Colour(n.Def);
        // Static, so it holds the fill last written by any cell; it stays -1 until some cell shows
        // a bar.
        EnergyShown = energyFill.fillAmount;
    }

    internal static float EnergyShown = -1f;

    /// <summary>
    /// share is the fraction of the cell taken, centred: 0.42 gives anchors from 0.29 to 0.71, and
    /// zero offsets make the image exactly that box.
    /// </summary>
    private Image Part(string name, Sprite s, float share)
    {
        var i = new GameObject(name, typeof(RectTransform)).AddComponent<Image>();
        i.transform.SetParent(rt, false);
        var r = i.rectTransform;
        r.anchorMin = new Vector2((1 - share) / 2, (1 - share) / 2);
        r.anchorMax = new Vector2((1 + share) / 2, (1 + share) / 2);
        r.offsetMin = r.offsetMax = Vector2.zero;
        i.sprite = s; i.raycastTarget = false;
        return i;
    }

    /// <summary>Place the cell and size the gem's face inside it. <paramref name="R"/> is the cell's
    /// radius - the distance the links step by - and <paramref name="gap"/> the space left between
    /// neighbouring cells.</summary>
    public void Place(Vector2 centre, float R, float gap)
    {
        Centre = centre; radius = R;
        // Example: R = 40 and gap = 6 give drawn = 40 - 6/√3 ≈ 36.54 and a rect side w ≈ 74.57.
        drawn = R - gap / Mathf.Sqrt(3);
        float w = drawn / 0.49f;                     // leave the outline a pixel of margin
        rt.anchoredPosition = new Vector2(centre.x, -centre.y);
        rt.sizeDelta = new Vector2(w, w);
        rank.rectTransform.anchoredPosition = new Vector2(0, -drawn * 0.62f);
        rank.rectTransform.sizeDelta = new Vector2(drawn * 1.3f, 16);
        var cn = GetComponentInParent<Canvas>();
        float s = cn != null ? cn.rootCanvas.scaleFactor : 1f;
        // Pixel side of the art is the rect side times the canvas scale, the scale floored at
        // 0.25: w ≈ 74.57 at scale 1.5 rounds to 112.
        int side = Mathf.RoundToInt(w * Mathf.Max(0.25f, s));
        // On a new size the cached hex faces for that side are dropped and shown is cleared, so
        // SetArt below requests a fresh face instead of skipping.
        if (side != artSide) { artSide = side; GemArt.ForgetCells(side); shown = null; }
        // Art comes from the player's current state, not from the snapshot Show is given.
        SetArt(GemPlayer.State.At(Cell.Id)?.Def);
    }

    /// <summary>Size this plate as a backpack slot rather than a board cell, with the rank in its
    /// bottom-right corner.</summary>
    internal void PlaceHome(Vector2 centre, float side)
    {
        rt.anchoredPosition = new Vector2(centre.x, -centre.y);
        rt.sizeDelta = Vector2.one * side;
        rank.alignment = TextAlignmentOptions.BottomRight;
        // With bottom-right alignment in a box half the slot high, moved down a quarter of the
        // side, the rank sits in the slot's lower-right corner.
        rank.rectTransform.anchoredPosition = new Vector2(-2, -side / 4);
        rank.rectTransform.sizeDelta = new Vector2(side - 4, side / 2 - 2);
        SetArt(GemPlayer.State.At(Cell.Id)?.Def);
    }

    internal int ArtSide => artSide;
    internal bool ArtShown => art.enabled && art.sprite != null;

    /// <summary>The gem's face inside the hex: the hexagonal cut sized to the cell, so the rune
    /// reaches the rim instead of stopping at a circle inscribed in the cell.</summary>
    private void SetArt(GemDef d)
    {
        // Skips only when the definition is unchanged and either there is no gem or a sprite is
        // already on show; a gem with neither sprite is looked up again on every call.
        if (ReferenceEquals(d, shown) && (d == null || art.sprite != null || icon.sprite != null))
            return;
        shown = d;
        // Backpack slots get no hex face; they show the gem's cut instead.
        art.sprite = !home && d != null && artSide > 0 ? GemArt.HexCell(d, artSide) : null;
        art.enabled = art.sprite != null;
        // Without a hex face, the gem's cut icon stands in.
        icon.sprite = d != null && art.sprite == null ? GemArt.Cut(d) : null;
        icon.enabled = icon.sprite != null;
    }

    /// <summary>Repaint for the current snapshot and scheme.</summary>
    public void Show(BoardState st, Scheme sc, bool focus, bool related)
    {
        // A lifted gem's cell is drawn as empty, and n stays null for a cell the scheme does not
        // list.
        bool open = st.IsOpen(Cell.Id);
        var lifted = GemHand.Lifted == Cell.Id;
        var gem = lifted ? null : st.At(Cell.Id);
        sc.Nodes.TryGetValue(Cell.Id, out var n);
        glyph.enabled = !open;
        // A cell-specific lock is looked up only for closed cells that are not sealed; any other
        // closed cell shows the generic glyph at normal size.
        var lock_ = open || Cell.Sealed ? null : CellTasks.LockOf(Cell.Id);
        glyph.sprite = lock_ ?? GemBoardPanel.LockGlyph;
        glyph.rectTransform.localScale = Vector3.one * (lock_ != null ? 1.75f : 1f);
        SetArt(gem?.Def);
        // A skill shows the rank its node was granted; other gems show their rank as dots.
        rank.text = gem == null || gem.Def.Rankless ? "" :
            gem.Def.IsSkill ? (n != null ? n.Rank : gem.Rank).ToString() : new string('•', Mathf.Clamp(gem.Rank, 1, 5));

        // On home cells only the fill reacts to focus; related is ignored and the rim stays off.
        if (home)
        {
            fill.color = focus ? homeHighlight : homeTint;
            icon.color = Color.white;
        }
        else
        {
            Color fillC, rimC;
            // Cases are tried in order: sealed and closed, locked, open and empty, then holding a
            // gem.
            if (!open && Cell.Sealed) { fillC = new Color(0.05f, 0.045f, 0.04f, 0.95f); rimC = new Color(0.38f, 0.16f, 0.14f, 0.85f); glyph.color = new Color(0.5f, 0.2f, 0.18f); }
            else if (!open) { fillC = new Color(0.1f, 0.09f, 0.08f, 0.95f); rimC = new Color(0.3f, 0.27f, 0.24f, 0.9f); glyph.color = lock_ != null ? new Color(0.92f, 0.92f, 0.92f, 1f) : new Color(0.45f, 0.42f, 0.38f); }
            else if (gem == null) { fillC = new Color(0.18f, 0.155f, 0.13f, 0.95f); rimC = new Color(0.55f, 0.5f, 0.42f, 0.8f); }
            else
            {
                var c = GemCatalog.Colour(gem.Def);
                bool unbound = GemText.Unbound(gem.Def, n, gem.Iid);
                // Lit needs a working node and a gem that GemText.Unbound does not report as
                // unbound.
                bool lit = n != null && n.Works && !unbound;
                fillC = lit ? new Color(c.r * 0.32f, c.g * 0.32f, c.b * 0.32f, 0.97f) : new Color(0.16f, 0.14f, 0.13f, 0.97f);
                // Rim colour by priority: the gem's own colour when lit, red for incompatible or
                // over capacity, the waiting blue when suspended, otherwise the gem colour dimmed
                // to 55%.
                rimC = lit ? c :
                    n != null && (n.State == NodeState.Incompatible || n.State == NodeState.OverCapacity) ? new Color(1f, 0.35f, 0.3f) :
                    n != null && n.State == NodeState.Suspended ? new Color(0.45f, 0.65f, 1f) :
                    new Color(c.r * 0.55f, c.g * 0.55f, c.b * 0.55f);
                // && binds tighter than ||, so this reads: not in the scheme but listed as
                // dormant, or unbound.
                bool dormant = n == null && sc.Dormant.ContainsKey(Cell.Id) || unbound;
                // Lit gems draw at full colour, dormant ones grey at half alpha, and any other
                // unlit gem opaque grey.
                art.color = icon.color = lit ? Color.white : dormant ? new Color(0.45f, 0.45f, 0.45f, 0.5f) : new Color(0.62f, 0.62f, 0.62f, 1f);
            }
            // A focused cell's rim brightens towards white; its relations take a warm gold tint.
            if (focus) rimC = Color.Lerp(rimC, Color.white, 0.45f);
            else if (related) rimC = Color.Lerp(rimC, new Color(1f, 0.95f, 0.7f), 0.35f);
            fill.color = fillC;
            rim.color = rimC;
            // The rim's scale is put back to 1 on every repaint.
            rim.rectTransform.localScale = Vector3.one;
        }
    }

    /// <summary>The cell's tooltip: what is in it, or why it is shut. Built once and refilled in
    /// place, because raising a new one every repaint (which happens on every drag-and-drop)
    /// would leave half-built tooltips lying around.</summary>
    public void Tip(BoardState st)
    {
        // A lifted gem's cell gets the empty-cell sheet, matching what Show draws.
        var gem = GemHand.Lifted == Cell.Id ? null : st.At(Cell.Id);
        bool open = st.IsOpen(Cell.Id);
        // The task count is tracked apart from the snapshot, so the two have to agree on when the
        // text is stale or the first repaint after any progress would never be seen.
        string key = (gem != null ? gem.Raw : open ? "open" : Cell.Sealed ? "sealed" : "locked:" + CellTasks.How(Cell.Id)) + "#" + GemPlayer.Changes;
        // Rebuilds only when the key changed or no tooltip exists yet.
        if (key == tipKey && tip != null) return;
        tipKey = key;
        if (gem != null)
        {
            var item = GemItems.ItemOf(gem);
            // When no item is found for the gem, tip keeps whatever it held before.
            if (item != null) tip = ItemTooltip.ForItem(gameObject, item);
        }
        else
        {
            // The cell's little sheet, not the item's: what the cell is, or how to open it.
            if (!TryGetComponent(out tip)) tip = gameObject.AddComponent<UITooltip>();
            var card = ItemTooltip.CellPrefab();
            if (card != null) tip.m_tooltipPrefab = card;
            ItemTooltip.Unbind(tip);
            if (open)
                tip.Set(L.Id("gem.ui.empty", "Open cell"), L.Id("gem.ui.empty-how", "Pick up a gem in the bag and click here."), null, default);
            else if (Cell.Sealed)
                tip.Set(L.Id("gem.ui.sealed", "Sealed cell"), L.Id("gem.ui.sealed-how", "Sealed for good: nothing opens it. Every board has six such cells - choose what goes on the others."), null, default);
            else
                tip.Set(L.Id("gem.ui.locked", "Locked cell"), CellTasks.How(Cell.Id) ?? "", null, default);
        }
        // Refresh the on-screen tooltip only when it is this cell's own and is not pinned.
        if (tip != null && UITooltip.m_current == tip && !ItemTooltip.Pinned) ItemTooltip.RefreshCurrent();
    }
    private string tipKey;
    private UITooltip tip;
    internal UITooltip TestTip => tip;

    // ---- pointer ----

    public void OnPointerClick(PointerEventData e)
    {
        // A click that was really the end of a drag is not an activation.
        if (dragging != null) return;
        // The mouse button is passed on, so the panel can tell left-clicks from right-clicks.
        panel.Click(Cell.Id, e.button);
    }
    public void OnPointerEnter(PointerEventData e) { panel.Hover(Cell.Id, true); }
    public void OnPointerExit(PointerEventData e) { panel.Hover(Cell.Id, false); }

    public void OnBeginDrag(PointerEventData e)
    {
        // Only left-button drags out of an occupied cell start; otherwise dragging stays null and
        // the drag handlers below do nothing.
        if (e.button != PointerEventData.InputButton.Left || GemPlayer.State.At(Cell.Id) == null) return;
        dragging = Cell.Id;
        if (ghost == null)
        {
            // One ghost, created on the first drag and shared by every cell, lives under the
            // topmost transform so it is not clipped by the board.
            ghost = GemBoardPanel.Rect("Drag", rt.root, 0, 0, 56, 56);
            ghostImg = ghost.gameObject.AddComponent<Image>();
            ghostImg.raycastTarget = false; ghostImg.preserveAspect = true;
        }
        // Re-parented and moved to last sibling on every drag, so it draws above everything else
        // under that root.
        ghost.SetParent(rt.root, false);
        ghost.SetAsLastSibling();
        ghost.gameObject.SetActive(true);
        ghostImg.sprite = GemArt.Cut(GemPlayer.State.At(Cell.Id).Def);
        // The ghost is 1.4 times the cell radius wide, the size of the gem under the pointer; a
        // backpack slot has no radius, so half its side stands in.
        float gr = home ? rt.sizeDelta.x / 2 : radius;
        ghost.sizeDelta = new Vector2(gr * 1.4f, gr * 1.4f);
        // Places the ghost under the pointer at once instead of waiting for the first move.
        OnDrag(e);
    }
    public void OnDrag(PointerEventData e)
    {
        if (dragging == null || ghost == null) return;
        ghost.pivot = new Vector2(0.5f, 0.5f);
        ghost.anchorMin = ghost.anchorMax = new Vector2(0.5f, 0.5f);
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
            ghost.parent as RectTransform, e.position, e.pressEventCamera, out var p))
            ghost.anchoredPosition = p;
    }
    public void OnEndDrag(PointerEventData e)
    {
        if (dragging == null) return;
        // The source is copied and the static cleared before the panel is called, so nothing that
        // follows still sees a drag.
        string from = dragging; dragging = null;
        if (ghost) ghost.gameObject.SetActive(false);
        // Dropped where the pointer went: another hex, or somewhere else entirely = sell/remove.
        var hit = e.pointerCurrentRaycast.gameObject;
        // Unity sends drop before end-drag, so a drop on another cell has already cleared dragging
        // by now. Reaching here means the pointer is off the board, or over the source cell, which
        // reports nothing and leaves the gem where it was.
        if ((hit != null ? hit.GetComponentInParent<HexView>() : null) == null)
            panel.Dropped(from, null);
    }
    public void OnDrop(PointerEventData e)
    {
        // A drop back on the source cell is ignored here; OnEndDrag then clears the drag without
        // reporting a move.
        if (dragging == null || dragging == Cell.Id) return;
        string from = dragging; dragging = null;
        if (ghost) ghost.gameObject.SetActive(false);
        panel.Dropped(from, Cell.Id);
    }
}
