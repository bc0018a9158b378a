/*
 * Runs the tree window's search, link drawing, tile repainting, refund mode and start arrows. The
 * search index is built a few nodes per frame: TickSearch runs any pending RecomputeHits, then
 * TickIndex, then advances SearchScan over the entries, and each entry joins the texts that Lines
 * gathers into the shared hay builder. Any change to a node's hold or mark state ends in
 * RefreshLinkStates and dirty tiles, which TickPaint repaints at most two per frame while no scan
 * is running. Refund mode keeps refundSel and refundOpt, and ToggleRefund, PathBack and
 * Model.Hanging keep marks free of dangling nodes. RefreshArrows rebuilds the gate arrows only
 * when ArrowKey's string changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

public partial class TreeWindow
{
    /// <summary>
    /// Builds one index entry as the node id plus the folded text of everything Lines writes into
    /// the shared hay builder, which is cleared first because entries reuse it.
    /// </summary>
    private (string Id, string Hay) Entry(Node n)
    {
        hay.Clear();
        Lines(n);
        // When the language isn't english, Lines runs a second time with L.Raw set and appends to
        // the same hay, so one entry holds both passes; the finally resets the flag even if a line
        // throws.
        if (L.CurrentLanguage() != "english") { L.Raw = true; try { Lines(n); } finally { L.Raw = false; } }
        return (n.Id, SearchText.FoldForSearch(hay.ToString()));
    }

    /// <summary>
    /// Appends every searchable text of a node to hay: names, socket words, rank words, modifier
    /// texts, option texts and ability names. Entry calls it once or twice per node, so it must
    /// only append and never clear.
    /// </summary>
    private void Lines(Node n)
    {
        Both(n.Name);
        if (n.Title != n.Name) Both(n.Title);
        if (n.Size == NodeSize.Socket)
        {
            // Search words for a socket's own type.
            hay.Append(string.Format(L.Id("ui.jewel.socket-title-linked", "{0} Socket"), L.Id("ui.jewel.socket-holds-word", "Jewel"))).Append('\n');
            var sk = Jewels.In(n.Id);
            if (sk != null) Both(sk.Name);
        }
        // Only Notable, Keystone and Socket nodes get rank words, so typing a rank word never
        // matches small or travel nodes.
        if (n.Size == NodeSize.Notable || n.Size == NodeSize.Keystone || n.Size == NodeSize.Socket)
        {
            // the rank word plus the search words of its kind
            hay.Append(KindWord(n.Size)).Append('\n');
            hay.Append(KindSearchWords(n.Size)).Append('\n');
        }
        // the searched text is the same every other surface renders, so a
        // search can never find something the player can't see
        foreach (var m in n.Mods) { var mm = m; Shown(n, ref mm); Plain(StatText.DescribeMod(mm)); }
        // The test is on Extra but the appended text is n.Told.
        if (!string.IsNullOrEmpty(n.Extra)) Plain(n.Told);
        // every option's modifiers and name join the search
        if (n.Options != null) foreach (var opt in n.Options)
        {
            // Option modifiers pass through Rechipped with the owning node before they are
            // described, the same way the mastery body on the next lines does.
            foreach (var m in opt.Mods) Plain(StatText.DescribeMod(Rechipped(n, m)));
            Both(opt.Name);
            if (opt.Title != opt.Name) Both(opt.Title);
            Plain(MasteryPresentation.Body(opt, m => StatText.DescribeMod(Rechipped(n, m))));
            // Reads the craftMode field, which is why SearchProbe switches that field before it
            // builds entries.
            if (craftMode) CraftOptionWords(opt);
        }
        foreach (var m in n.Mods) if (StatText.IsAbility(m.Key)) Plain(StatText.AbilityName(m.Key));
    }

    /// <summary>How many nodes the search covers right now: the main tree's,
    /// or in craft mode whatever the craft search source holds.</summary>
    private int SearchSourceCount => !craftMode ? Tree.Nodes.Count : CraftSearchSource().Count;

    /// <summary>What paints a node's iconography. A main-tree node with an
    /// elemental icon key that the registry knows uses that icon; everything
    /// else, and every other mode, is the node's normal art.</summary>
    private Sprite MainIcon(Node n)
    {
        // Only main-tree nodes that aren't diamonds or class nodes can take an elemental icon;
        // craft mode always falls through to the mastery icon.
        if (!craftMode && n != null && !n.IsDiamond && Tree.Nodes.ContainsKey(n.Id)
            && !ClassTrees.IsClassNode(n))
        {
            var key = TreeElemental.IconKey(n);
            if (key != null && IconRegistry.Has(key)) return IconRegistry.Get(key);
        }
        return UiKit.MasteryIcon(n);
    }

    /// <summary>
    /// Parse a bounded, time-sliced batch of nodes per frame.
    /// </summary>
    private void TickIndex()
    {
        // Nothing is indexed until the window is built, or while it is rebuilding.
        if (!built || Building) return;
        // A new TreeElemental.Version changes the modifier text of main-tree nodes, so the whole
        // main index is thrown away and the search is marked dirty.
        if (!craftMode && mainIndexRechips != TreeElemental.Version)
        {
            mainIndexRechips = TreeElemental.Version;
            SearchSourceChanged();
        }
        // The same recheck for what the node paints.
        if (!craftMode && mainIconRechips != TreeElemental.Version)
        {
            mainIconRechips = TreeElemental.Version;
            // Every tile's icon is re-picked under the new version. Travel nodes, sockets and
            // nodes no longer in the main tree keep their sprite, and a sprite is assigned only
            // when it differs.
            foreach (var tile in views.Values)
            {
                var n = tile.Node;
                if (tile.Icon == null || n == null || n.Size == NodeSize.Travel
                    || n.Size == NodeSize.Socket || !Tree.Nodes.ContainsKey(n.Id)) continue;
                var art = MainIcon(n);
                if (art != null && tile.Icon.sprite != art) tile.Icon.sprite = art;
            }
        }
        // A new pass starts only when the index holds fewer entries than the source. It works from
        // a snapshot list of the nodes, so the index order matches that snapshot.
        if (indexTodo == null)
        {
            if (Index.Count >= SearchSourceCount) return;
            indexTodo = craftMode
                ? new List<Node>(CraftSearchSource())
                : new List<Node>(Tree.Nodes.Values);
            Index.Clear();
        }

        // The budget is IndexPerFrame entries or 3 ms, whichever comes first. With 100 nodes to
        // do, 40 done and a cap of 25, this frame covers items 40 to 64 at most, and item 40 is
        // always parsed even if the clock has already run out.
        var sw = Stopwatch.StartNew();
        var target = Index;
        int start = target.Count;
        // Always make forward progress: the first item is parsed regardless
        // of elapsed time.
        int end = Mathf.Min(indexTodo.Count, start + IndexPerFrame);
        for (int i = start; i < end && (i == start || sw.Elapsed.TotalMilliseconds < 3.0); i++)
            target.Add(CraftSearchEntry(indexTodo[i], out var rebuilt) ? rebuilt : Entry(indexTodo[i]));
        if (target.Count >= indexTodo.Count) indexTodo = null;
    }

    /// <summary>
    /// Runs a full search synchronously and returns the matching ids, without touching the window's
    /// live index, hits or scan state.
    /// </summary>
    internal System.Collections.Generic.HashSet<string> SearchProbe(bool craft, string query)
    {
        var result = new System.Collections.Generic.HashSet<string>();
        var words = new System.Collections.Generic.List<string>();
        // Terms come from the same rule RecomputeHits uses: fold, split on commas, trim, and keep
        // terms of at least two characters once each. After folding, "ab,c,ab" gives the single
        // term "ab".
        foreach (var w in SearchText.FoldForSearch(query ?? "").Split(','))
        {
            var t = w.Trim();
            if (t.Length >= 2 && !words.Contains(t)) words.Add(t);
        }
        if (words.Count == 0) return result;
        // craftMode is switched for the duration because Lines reads it; the finally restores it
        // and clears the shared hay, even if building an entry throws.
        var was = craftMode;
        craftMode = craft;
        try
        {
            var index = new System.Collections.Generic.List<(string, string)>();
            foreach (var n in craft
                ? (System.Collections.Generic.IEnumerable<Node>)CraftTree.SearchNodes.Values
                : Tree.Nodes.Values)
                index.Add(Entry(n));
            // Step is driven in a loop until the cursor passes the end. The true argument tells it
            // the index is complete, since it was built in full above.
            int at = 0;
            var fresh = new System.Collections.Generic.List<string>();
            while (at < index.Count) SearchScan.Step(index, words, ref at, true, index.Count, result, fresh);
        }
        finally { craftMode = was; hay.Clear(); }
        return result;
    }

    /// <summary>
    /// The search source changed — forget what every node's words were. The
    /// next tick rebuilds them and re-runs the search.
    /// </summary>
    internal void SearchSourceChanged()
    {
        // Clears the cached list in place and drops any half-built pass, so the next TickIndex
        // starts a new pass from the current source.
        Index.Clear();
        indexTodo = null;
        searchDirty = true;  // the next frame's tick recomputes Searching + hits
    }

    /// <summary>
    /// The first read stores the list for the current mode in index; later reads return that cached
    /// list even if craftMode has changed, until the field is null again.
    /// </summary>
    private List<(string Id, string Hay)> Index => index ??= craftMode ? craftIndex : mainIndex;

    /// <summary>
    /// Resets the hit set and the scan cursor and rebuilds the terms from query. scanning stays
    /// false when no term has two or more characters, so an empty or one-letter query leaves no
    /// hits.
    /// </summary>
    private void RecomputeHits()
    {
        hits.Clear();
        scanTerms.Clear();
        foreach (var raw in SearchText.FoldForSearch(query).Split(','))
        {
            var t = raw.Trim();
            if (t.Length >= 2 && !scanTerms.Contains(t)) scanTerms.Add(t);
        }
        scanAt = 0;
        scanning = scanTerms.Count > 0;
        // Craft mode always derives its search marks, even with no text typed.
        if (craftMode) CraftSearchVisual();
        MarkTilesDirty();
        RefreshLinkStates();
        UpdateSearchVisual();
    }

    /// <summary>Parse index and run search a bounded slice. Every frame the
    /// window is open, on purpose: a queued search has to start by itself.</summary>
    private void TickSearch()
    {
        // Without a bound player nothing is scanned, and searchDirty stays set, so the recompute
        // happens once a player is bound.
        if (bound == null) { scanning = false; return; }
        if (searchDirty)
        {
            searchDirty = false;
            RecomputeHits();
        }
        // Indexing runs after the recompute, so a new search starts on whatever entries exist and
        // Step picks up the later ones as they are added.
        TickIndex();
        if (scanning)
        {
            // Step is told whether the index is finished and how large the source is, so it can
            // tell a scan that has merely caught up with indexing from one that is done. When it
            // returns true the scan is treated as finished.
            bool grew = SearchScan.Step(Index, scanTerms, ref scanAt, indexTodo == null,
                SearchSourceCount, hits, newSearchHits);
            // Newly found hits are refreshed at once, without waiting for the next tile repaint.
            foreach (var hid in newSearchHits)
                if (views.TryGetValue(hid, out var bv)) bv.Refresh(bound);
            if (craftMode && newSearchHits.Count > 0) CraftSearchVisual();
            if (grew)
            {
                scanning = false;
                RefreshLinkStates();
                MarkTilesDirty();
                if (craftMode) CraftSearchVisual();
            }
            UpdateSearchVisual();
        }
    }

    /// <summary>
    /// Flags only; TickPaint repaints the flagged tiles a few at a time.
    /// </summary>
    private void MarkTilesDirty()
    {
        for (int i = 0; i < tileList.Count; i++) tileList[i].Dirty = true;
    }

    /// <summary>
    /// Fills lv.Path from the current positions of both ends, so it must run again whenever either
    /// end moves.
    /// </summary>
    private static void LayPath(LinkView lv)
    {
        var a = lv.A.Pos; var b = lv.B.Pos;
        // Straight routes stay two points; bent ones are sampled on the
        // parabola, with the segment count scaled by bend depth.
        var c = Tree.CurveOf(lv.A.Id, lv.B.Id);
        if (c == Vector2.zero) { lv.Path = new Vector2[] { a, b }; return; }
        // Segments grow with the square root of the bend and are clamped to 8..64. If magnitude
        // times MaxZoom over HeadBgH is 400, the curve gets 20 segments and 21 points; if it is
        // 10, ceil(3.16) is 4, which is raised to 8.
        int n = Mathf.Clamp(Mathf.CeilToInt(Mathf.Sqrt(c.magnitude * MaxZoom
                            / HeadBgH)), 8, 64);
        // The control point is the chord's midpoint pushed by the curve offset, and at t = 1 the
        // formula gives exactly b, so the path ends on the far node.
        var ctrl = (a + b) * 0.5f + c;
        var path = new Vector2[n + 1];
        path[0] = a;
        for (int i = 1; i <= n; i++)
        {
            float t = i / (float)n, u = 1f - t;
            path[i] = u * u * a + 2f * u * t * ctrl + t * t * b;
        }
        lv.Path = path;
    }

    /// <summary>Repositions already built nodes in place: each moved node
    /// re-files into its new tile, its links are re-laid, and the touched
    /// tiles redraw. Returns false — caller rebuilds — if the window isn't
    /// built or any id is unknown.</summary>
    public static bool NodesMoved(ICollection<string> ids)
    {
        // Works on the open window instance; callers must rebuild whenever it returns false.
        var win = Instance;
        if (win == null || !win.built || win.Building || ids.Count == 0) return false;
        var dirty = new HashSet<Tile>();
        foreach (var id in ids)
        {
            // An id missing from the tree or from the views returns false at once, and nodes
            // earlier in the loop stay moved.
            if (!Tree.Nodes.TryGetValue(id, out var n)) return false;
            if (!win.views.TryGetValue(id, out var v) || v == null) return false;
            if (v.transform is not RectTransform rt) return false;
            rt.anchoredPosition = n.Pos;
            var t = win.TileAt(n.Pos);
            // The view is taken out of whichever tile held it, and that tile is dirtied, before it
            // joins the tile at its new position, so no tile lists it twice.
            foreach (var x in win.tileList) if (x.Nodes.Remove(v)) dirty.Add(x);
            t.Nodes.Add(v);
            // Bounds only grow here; the old tile's bounds are not shrunk.
            t.Bounds = Grow(t.Bounds, n.Pos);
            dirty.Add(t);
        }
        var set = new HashSet<string>(ids, StringComparer.Ordinal);
        foreach (var lv in win.links)
        {
            // Only links with a moved end are re-laid. The tile at the link's new midpoint is
            // dirtied; other tiles the curve crosses are not.
            if (!set.Contains(lv.A.Id) && !set.Contains(lv.B.Id)) continue;
            LayPath(lv);
            dirty.Add(win.TileAt((lv.A.Pos + lv.B.Pos) * 0.5f));
        }
        foreach (var t in dirty)
        {
            t.Dirty = true;
            if (t.Body != null) t.Body.SetVerticesDirty();
            if (t.Halo != null) t.Halo.SetVerticesDirty();
        }
        // Culling and visibility are flagged for recomputation, since nodes may now sit in
        // different tiles.
        win.cullDirty = true;
        win.visibleDirty = true;
        return true;
    }

    private void PaintTile(Tile t)
    {
        // The flag is cleared even without a bound player, so such a tile stays clean until it is
        // marked dirty again.
        t.Dirty = false;
        if (bound == null) return;
        for (int i = 0; i < t.Nodes.Count; i++) t.Nodes[i].Refresh(bound);
        if (t.Body != null) t.Body.SetVerticesDirty();
        if (t.Halo != null) t.Halo.SetVerticesDirty();
    }

    /// <summary>
    /// Repaints at most two dirty tiles per frame, and only tiles that are on; dirty tiles that are
    /// off keep their flag until they turn on. Nothing is painted while a scan runs, because the
    /// scan is still changing the hits.
    /// </summary>
    private void TickPaint()
    {
        if (bound == null || scanning) return;
        int done = 0;
        for (int i = 0; i < tileList.Count && done < 2; i++)
        {
            var t = tileList[i];
            if (!t.Dirty || !t.On) continue;
            PaintTile(t);
            done++;
        }
    }


    private void RefreshLinkStates()
    {
        if (bound == null) return;
        foreach (var lv in links)
        {
            // Taken = both ends held after pending changes. Exactly one end =
            // half. Neither = phantom when both ends are phantoms.
            {
                // An end counts only if it is held after pending changes and not waiting for
                // confirmation. With A held and B pending confirm, the link is half, not taken.
                bool a = HeldAfterPending(lv.A.Id) && !IsConfirmWaiting(lv.A.Id);
                bool b = HeldAfterPending(lv.B.Id) && !IsConfirmWaiting(lv.B.Id);
                lv.Taken = a && b;
                lv.Half = !lv.Taken && (a || b);
                // Phantom is computed from the ends' phantom state alone, so a half link can also
                // be phantom.
                lv.Phantom = !lv.Taken && IsPhantom(lv.A.Id) && IsPhantom(lv.B.Id);
                // both ends marked = drops on confirm (else it'd dangle)
                lv.Drop = lv.Taken && IsSurplus(lv.A.Id) && IsSurplus(lv.B.Id);
                // a taken edge into a debug node is marked debug
                lv.Debug = lv.Taken && (bound.DebugNodes.Contains(lv.A.Id) || bound.DebugNodes.Contains(lv.B.Id));
                // an edge between allocated ends with a marked end previews the
                // refund — allocated ends only, so pendings don't light it
                lv.Refund = bound.IsAllocated(lv.A.Id) && bound.IsAllocated(lv.B.Id) && (IsMarked(lv.A.Id) || IsMarked(lv.B.Id));
                // Jewel focus overrides the search policy: a link dims unless both ends are focus
                // hits.
                lv.Dim = jewelFocus ? !IsHit(lv.A.Id) || !IsHit(lv.B.Id)
                    : SearchVisualPolicy.DimLink(Searching, IsHit(lv.A.Id), IsHit(lv.B.Id),
                                                 a, b, IsMarked(lv.A.Id) && bound.IsAllocated(lv.B.Id),
                                                 IsMarked(lv.B.Id) && bound.IsAllocated(lv.A.Id));
            }
        }
    }

    public bool JewelFocus => jewelFocus;

    /// <summary>
    /// Needs two characters, the same minimum the term splitter uses, or an active jewel focus.
    /// </summary>
    public bool Searching => query.Length >= 2 || jewelFocus;

    /// <summary>Socket focus view takes precedence over the normal search:
    /// those nodes are hits, everything else dims.</summary>
    public bool IsHit(string id) => jewelFocus ? focusHits.Contains(id) : hits.Contains(id);

    /// <summary>A centred label on the respec plate, anchored at a fraction
    /// (cx, cy) of the plate and sized to the width fraction the caller
    /// reserves.</summary>
    private TextMeshProUGUI PlateText(string name, string text, float cx, float cy,
        float w, float size, Color c, bool title)
    {
        // Parent is the plate, coordinates are 0..1 of it.
        var t = UiKit.Text(respecPanel.transform, name, text, size, c,
            TextAlignmentOptions.Center, title);
        // Anchoring both corners to one point with a centred pivot puts the label's centre at that
        // fraction of the plate, and cy counts down from the top. Width is the window width
        // S(CurW) times w, and height is size times MaxZoom.
        var rt = t.rectTransform;
        var p = new Vector2(cx, 1f - cy);
        rt.anchorMin = p; rt.anchorMax = p; rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = new Vector2(S(CurW) * w, size * MaxZoom);
        return t;
    }

    /// <summary>One half of the currency picker: a textured button with the
    /// currency's icon, its name and a gold ring shown when it's the
    /// selection.</summary>
    private void PlateHalf(string name, float x0, float x1, Progress.RespecPay pay)
    {
        // The same builder serves both currencies; the flag picks icon, label and which set of pay
        // fields receives the created objects.
        bool coin = pay == Progress.RespecPay.Coins;
        var row = UiKit.Image(respecPanel.transform, name, RefinedUI.Row("normal"),
            Color.white, Image.Type.Sliced);
        row.preserveAspect = false;
        row.raycastTarget = true;
        var rt = row.rectTransform;
        // The half fills x0..x1 of the plate's width over its whole height, inset 8 at the sides
        // and bottom and 64 at the top.
        rt.anchorMin = new Vector2(x0, 0f); rt.anchorMax = new Vector2(x1, 1f);
        rt.offsetMin = new Vector2(8f, 8f); rt.offsetMax = new Vector2(-8f, -64f);

        var icon = UiKit.Image(row.transform, "CurrencyIcon",
            UiKit.Icon(coin ? "item:Coins" : "item:GreydwarfEye"));
        UiKit.Rect(icon.gameObject, new Vector2(0f, 0.5f), new Vector2(26f, 0f),
            new Vector2(30f, 30f));

        var text = UiKit.Text(row.transform, "Currency",
            coin ? L.Id("ui.tree.gold", "Gold") : L.Id("ui.tree.greydwarf-eye", "Greydwarf eye"),
            15f, RowTitleC, TextAlignmentOptions.Left);
        UiKit.Stretch(text.gameObject, 50f, 27f, 4f, 4f);
        text.enableAutoSizing = true; text.fontSizeMin = 12f; text.fontSizeMax = 15f;
        // Never a second line
        text.textWrappingMode = TextWrappingModes.NoWrap;

        var ring = UiKit.Image(row.transform, "Selected", UiKit.DiamondRing,
            RefinedUI.Gold, Image.Type.Simple);
        UiKit.Rect(ring.gameObject, new Vector2(1f, 0.5f), new Vector2(-15f, 0f),
            new Vector2(16f, 16f));

        // RefreshPayChoice reads these fields to show the selection, so they must be set before
        // the first refresh.
        if (coin) { payCoinButton = row; payCoinText = text; payCoinMark = ring; }
        else { payEyeButton = row; payEyeText = text; payEyeMark = ring; }

        var b = row.gameObject.AddComponent<Button>();
        b.targetGraphic = row;
        b.transition = Selectable.Transition.ColorTint;
        var co = b.colors;
        co.highlightedColor = new Color(1.0f, 0.96f, 0.86f);
        co.pressedColor = new Color(0.7f, 0.7f, 0.65f);
        co.fadeDuration = HeadBgY;
        b.colors = co;

        // Setting PayWith comes before both refreshes, because they read it to draw the selection
        // and the prices.
        b.onClick.AddListener(() =>
        {
            // Sound only on a real change
            if (Progress.PayWith != pay) Sfx.Pick();
            Progress.PayWith = pay;
            RefreshPayChoice();
            Refresh();
        });
    }

    /// <summary>The strip showing the refund price per point in each
    /// currency, with its "Refund with" caption.</summary>
    private void BuildPayStrip(Transform parent, float bottom)
    {
        payStrip = UiKit.Go("PayStrip", parent);
        UiKit.Rect(payStrip, new Vector2(0.5f, 0f), new Vector2(0f, bottom),
            new Vector2(300f, 30f), new Vector2(0.5f, 0f));
        var cap = UiKit.Text(payStrip.transform, "Caption",
            L.Id("ui.tree.refund-pay-with", "Refund with"),
            13f, RefinedUI.Muted, TextAlignmentOptions.Left);
        UiKit.Rect(cap.gameObject, new Vector2(0f, 0.5f), new Vector2(0f, 0f),
            new Vector2(PlaqueDesignH, 30), new Vector2(0f, 0.5f));
        cap.enableAutoSizing = true;
        cap.fontSizeMin = 10f;
        cap.fontSizeMax = 13f;
        // One line only; auto-sizing shrinks it instead.
        cap.textWrappingMode = TextWrappingModes.NoWrap;

        // PayChip is called once per currency with its horizontal offset, and its results fill the
        // fields that RefreshPayStrip updates.
        payStripCoin = PayChip(true, 78f, out payStripCoinText);
        payStripEye = PayChip(false, 192f, out payStripEyeText);
    }

    /// <summary>Only the selected half is drawn lit, and both amounts follow
    /// the current cost. Hidden while spending or when refunds are free.</summary>
    private void RefreshPayStrip()
    {
        if (payStrip == null) return;
        // Shown only outside refund mode and only when refunds cost something.
        bool show = !respec && !Plugin.RespecFree.Value;
        if (payStrip.activeSelf != show) payStrip.SetActive(show);
        if (!show) return;

        bool eyes = Progress.PayWith == Progress.RespecPay.Eyes;
        var fmt = L.Id("ui.tree.refund-per-point", "{0} / point");
        // A point costs Progress.PointCost in coins but always exactly one eye.
        payStripCoinText.text = string.Format(fmt, Progress.PointCost);
        payStripEyeText.text = string.Format(fmt, 1);
        payStripCoin.sprite = RefinedUI.Row(eyes ? "normal" : "selected");
        payStripEye.sprite = RefinedUI.Row(eyes ? "selected" : "normal");
        ((Graphic)payStripCoinText).color = eyes ? RowTitleC : RowTitleOnC;
        ((Graphic)payStripEyeText).color = eyes ? RowTitleOnC : RowTitleC;
    }

    private void RefreshPayChoice()
    {
        // The strip is refreshed even when the plate doesn't exist, which is why the plate check
        // comes after it.
        RefreshPayStrip();
        if (payPlate == null) return;
        bool eyes = Progress.PayWith == Progress.RespecPay.Eyes;
        // The ring marks the picked half.
        if (payCoinMark != null) payCoinMark.gameObject.SetActive(!eyes);
        if (payEyeMark != null) payEyeMark.gameObject.SetActive(eyes);
        // The picked half also wears the selected row texture.
        if (payCoinButton != null)
            payCoinButton.sprite = RefinedUI.Row(eyes ? "normal" : "selected");
        if (payEyeButton != null)
            payEyeButton.sprite = RefinedUI.Row(eyes ? "selected" : "normal");
        // The picked half's word takes the selected title colour.
        if (payCoinText != null)
            ((Graphic)payCoinText).color = eyes ? RowTitleC : RowTitleOnC;
        if (payEyeText != null)
            ((Graphic)payEyeText).color = eyes ? RowTitleOnC : RowTitleC;
    }

    private void ToggleRespec()
    {
        // Both kinds of refund mark are cleared on entering and on leaving.
        respec = !respec;
        refundSel.Clear(); // selection is per-session — never carries to the next one
        refundOpt.Clear();
        // The panel and the reset button follow the new mode, and the strip hides in refund mode.
        respecPanel.SetActive(respec);
        resetAllBtn.gameObject.SetActive(respec); // RESET is a refund-state verb only
        RefreshPayStrip();
        var l = respecBtn.GetComponentInChildren<TextMeshProUGUI>();
        if (l != null) l.text = respec
            ? L.Id("ui.tree.leave-refund-mode", "Leave refund mode")
            : L.Id("ui.tree.refund-points", "Refund points");
        // Model.Changed propagates the mode switch to everything drawn from the model.
        Model.Changed(); // link phantoms depend on the mode
    }

    private void MarkAllRefunds()
    {
        // Only acts in refund mode with a bound player.
        if (bound == null || !respec) return;
        var model = Model;
        // Every queued add is unqueued first, and a copy of pendingAdd is iterated, so the loop
        // does not depend on Queued leaving the collection untouched.
        foreach (var id in new List<string>(pendingAdd)) model.Queued(id, on: false);
        pendingAdd.Clear(); pendingChoice.Clear();
        refundSel.Clear();
        refundOpt.Clear();
        switchOpt.Clear();
        CraftClearPendingAreas();
        // After all pending work is dropped, every refundable node is marked in one step; the
        // sound plays only if anything was marked.
        foreach (var id in model.Refundable) refundSel.Add(id);
        if (refundSel.Count > 0) Sfx.Unpick();
        model.Changed();
    }

    /// <summary>Drops the queued work and leaves refund mode if it is on.</summary>
    private void CancelRespec()
    {
        // ToggleRespec is called only when the mode is on, since calling it while off would enter
        // the mode.
        CancelPending();
        if (respec) ToggleRespec();
    }

    public bool RespecMode => respec;

    // ---- per-node refund marks -----------------------------------------

    public bool IsMarked(string id) => refundSel.Contains(id);

    /// <summary>Mark or un-mark one allocated node. Every node that would
    /// dangle once it goes is swept along. The anchor can never be marked.</summary>
    public void ToggleRefund(Node n)
    {
        var model = Model;
        // Only nodes held by the bound player can be marked, and the anchor never can.
        if (bound == null || n == null || !model.IsHeld(n.Id) || model.IsAnchor(n.Id)) return;
        switchOpt.Remove(n.Id);
        // Remove one option from this Notable, keeping the rest, and keep its hold.
        if (TwoStepNode(n) && OptBought(n.Id) && !refundSel.Contains(n.Id) && refundOpt.Add(n.Id))
        { Sfx.Unpick(); model.Changed(); return; }
        refundOpt.Remove(n.Id);
        // Un-marking a node also un-marks the marked trail back to the nearest unmarked held node.
        // Hanging then re-marks any node that would still be left without a connection.
        if (refundSel.Remove(n.Id))
        {
            // Un-mark the trail back to the nearest unmarked held node, then
            // re-mark whatever would still dangle.
            foreach (var id in PathBack(n.Id)) refundSel.Remove(id);
            foreach (var id in model.Hanging(refundSel)) refundSel.Add(id);
            Sfx.Pick();
        }
        else
        {
            // every node that would dangle rides along with the pick
            var keepers = new HashSet<string>(refundSel) { n.Id };
            var carried = model.Hanging(keepers);
            refundSel.Add(n.Id);
            foreach (var id in carried) refundSel.Add(id);
            if (carried.Count > 0)
                global::Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    string.Format(L.Id("ui.tree.marked-along-with-it-nodes", "Marked along with it: {0} nodes"), carried.Count), 0, null);
            Sfx.Unpick();
        }
        // Runs on both branches, so pending picks left without a connection after the change are
        // dropped before the model reports it.
        model.DropOrphanPending();
        model.Changed();
    }

    /// <summary>Abandon just the marking, stay in the mode.</summary>
    private void CancelRespecKeepMode()
    {
        refundSel.Clear(); refundOpt.Clear();
        Refresh();
    }


    /// <summary>The marked held nodes between <paramref name="start"/> and the
    /// nearest held node that is not marked, that node's neighbour first.
    /// Empty when no such node is reached. Paths can carry forks and spurs,
    /// so this is a flood fill.</summary>
    private List<string> PathBack(string start)
    {
        // Breadth-first search over held nodes only, so the unmarked node found is the nearest
        // one. Example: held chain U, M1, M2, start with M1 and M2 marked yields [M1, M2, start].
        var model = Model;
        // stop at the first held node that is not marked (BFS, so nearest first)
        var prev = new Dictionary<string, string>{ [start] = null };
        var queue = new Queue<string>();
        queue.Enqueue(start);
        string stop = null;
        while (queue.Count > 0 && stop == null)
        {
            // Ids that aren't tree nodes are skipped rather than ending the search.
            if (!Tree.Nodes.TryGetValue(queue.Dequeue(), out var at) || at == null) continue;
            foreach (var l in Tree.Around(at))
                if (!prev.ContainsKey(l) && model.IsHeld(l))
                {
                    prev[l] = at.Id;
                    // The first held, unmarked neighbour found ends the search; it is recorded in
                    // prev but never queued.
                    if (!refundSel.Contains(l)) { stop = l; break; }
                    queue.Enqueue(l);
                }
        }
        var list = new List<string>();
        if (stop == null) return list; // nothing unmarked reached: nothing to sweep
        // Walks prev from the stop's neighbour back to start, whose entry is null, so the list
        // runs nearest-first and ends with start.
        for (var id = prev[stop]; id != null; id = prev[id]) list.Add(id);
        return list;
    }

    // ---- marked-refund state -------------------------------------------

    /// <summary>Places the start arrows on the nodes the player may open
    /// next. They are rebuilt only when the arrow key changes; otherwise the
    /// existing ones are just placed.</summary>
    private void RefreshArrows(bool force = false)
    {
        // When the key is unchanged, the existing arrows are only placed again.
        var key = ArrowKey();
        if (!force && key == arrowsFor) { PlaceArrows(); return; }
        arrowsFor = key;
        foreach (var a in arrows)
        {
            // Each old arrow is destroyed and its node's glow cleared, so no glow outlives its
            // arrow.
            if (a.Item1 != null) Destroy(a.Item1.gameObject);
            // clear the glow the arrow's node wore
            if (a.Item3 != null && views.TryGetValue(a.Item3, out var av) && av.Glow != null)
                av.Glow.color = Color.clear;
        }
        arrows.Clear();
        if (bound == null || content == null) return;

        // With no chosen path, a preview only reveals its own gate.
        bool lanePick = TreePaths.Chosen == null && TreePaths.Preview != null;
        bool atLimit = !lanePick && !(bound.GatesTaken < bound.GateLimit);
        var opened = bound.JewelGates;
        // At the limit with no jewel-opened gate, nothing can be offered, so no arrows are made.
        if (atLimit && opened.Count == 0) return;
        var picks = new List<Node>();
        foreach (var gid in Tree.Gates)
        {
            if (!Tree.Nodes.TryGetValue(gid, out var gate)) continue;
            // Gates opened by a jewel skip both the limit and the ArrowAt check.
            bool ringJewel = opened.Contains(gid);
            if (atLimit && !ringJewel) continue;
            if (!ringJewel)
            {
                if (lanePick) { if (TreePaths.GateOf(TreePaths.Preview) != gid) continue; }
                else if (!TreePaths.ArrowAt(bound, gid)) continue;
            }
            // With free gates the arrows go on the gate's neighbours, root excluded, until the
            // region is started; otherwise on the gate itself while it isn't allocated.
            if (Tree.FreeGates)
            {
                // The gate's neighbours are offered until the region is
                // started; a preview offers them regardless.
                if (!bound.GateStarted(gid) || lanePick)
                    foreach (var nb in gate.Links)
                    {
                        if (nb == "root") continue;
                        // An already-allocated node is not offered, except in a preview.
                        if (!bound.IsAllocated(nb) || lanePick)
                            if (Tree.Nodes.TryGetValue(nb, out var nbn)) picks.Add(nbn);
                    }
            } else if (!bound.IsAllocated(gid)) picks.Add(gate);
        }
        foreach (var p in picks)
        {
            // Arrows ignore raycasts so they never block clicks on the nodes, and the last sibling
            // draws on top.
            var ga = UiKit.Image(content, "StartArrow_" + p.Id, UiKit.Arrow, Color.white, Image.Type.Simple);
            ga.raycastTarget = false;
            var grt = UiKit.Rect(ga.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(48, 66));
            // Each arrow sits 82 units above its node; the position is kept in the tuple for
            // PlaceArrows.
            var pos = p.Pos + new Vector2(0f, 82f);
            grt.anchoredPosition = pos;
            grt.SetAsLastSibling();
            arrows.Add((grt, pos, p.Id));
        }
        PlaceArrows();
    }

    /// <summary>
    /// Encodes the same selection RefreshArrows makes, with the shown path and the limit state, so
    /// any change to the offered nodes changes the key and forces a rebuild.
    /// </summary>
    private string ArrowKey()
    {
        if (bound == null || content == null) return "none";
        // A preview keys only on the preview, matching RefreshArrows, where a preview shows just
        // its own gate.
        if (TreePaths.Chosen == null && TreePaths.Preview != null)
            return "preview:" + TreePaths.Preview.Key;
        var opened = bound.JewelGates;
        bool atLimit = bound.GatesTaken >= bound.GateLimit;
        if (atLimit && opened.Count == 0) return "full";
        // arrowKey is a reused builder, so it is cleared before every build.
        arrowKey.Clear();
        arrowKey.Append(TreePaths.Shown?.Key).Append(atLimit ? "|full|" : "|");
        foreach (var gid in Tree.Gates)
        {
            if (!Tree.Nodes.TryGetValue(gid, out var gate)) continue;
            bool ringJewel = opened.Contains(gid);
            if (atLimit && !ringJewel) continue;
            if (!ringJewel && !TreePaths.ArrowAt(bound, gid)) continue;
            if (Tree.FreeGates)
            {
                if (!bound.GateStarted(gid))
                    foreach (var nb in gate.Links)
                        if (nb != "root" && !bound.IsAllocated(nb)) arrowKey.Append(nb).Append(',');
            } else if (!bound.IsAllocated(gid)) arrowKey.Append(gid).Append(',');
        }
        return arrowKey.ToString();
    }
}
